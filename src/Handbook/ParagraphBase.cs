using System.Collections.Generic;
using System.Xml.Serialization;

namespace Handbook
{
    public abstract class   ParagraphBase
    {
		/// <summary>
		/// Each paragraph can list its own research requirements as Research elements.
		/// </summary>
		[XmlArray]
		[XmlArrayItem( "Research" )]
		public	List<string>	ResearchRequirements;
    }
}
