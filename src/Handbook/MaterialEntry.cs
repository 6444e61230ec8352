using System.Xml.Serialization;

namespace Handbook
{
    [XmlRoot( ElementName = "MaterialEntry" )]
    public class	MaterialEntry
    {
        /// <summary>
        /// These three fields are filled in after loading from the item and terrain tables, never
        /// read from XML.
        /// </summary>
        [XmlIgnore]
        public	int			ItemType;
        [XmlIgnore]
        public	ushort		CubeType;
        [XmlIgnore]
        public	ushort		CubeValue;
        /// <summary>
        /// Either Key or Name identifies the material; Key is tried first.
        /// </summary>
        public	string		Key;
        public	string		Name;
		[XmlArray]
		[XmlArrayItem( "Page" )]
        public	Page[]		Pages;
    }
}
