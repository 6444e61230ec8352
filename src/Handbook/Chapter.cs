using System.Collections.Generic;
using System.Xml.Serialization;

namespace Handbook
{
    /// <summary>
    /// The root element is Chapter; the handle is the key used for lookups and overrides.
    /// </summary>
    [XmlRoot( ElementName = "Chapter" )]
    public class    Chapter
    {
        public	string			Handle;
        public	string			Title;
		public	string			Icon;
		public	bool			Hidden;
		/// <summary>
		/// Each requirement is written as a Research element.
		/// </summary>
		[XmlArray]
		[XmlArrayItem( "Research" )]
		public	List<string>	ResearchRequirements;
        [XmlArray]
        [XmlArrayItem( "Page" )]
        public	Page[]			Pages;
    }
}
