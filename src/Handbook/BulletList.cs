using System.Xml.Serialization;

namespace Handbook
{
    public class    BulletList : ParagraphBase
    {
        /// <summary>
        /// Each entry is written as an Item element inside the list.
        /// </summary>
        [XmlArray]
        [XmlArrayItem( "Item" )]
        public	string[]	Items;
    }
}
