using System.Xml.Serialization;

namespace Handbook
{
    public class    Page
    {
        /// <summary>
        /// The element name chooses the paragraph subclass; an element not listed here fails to
        /// deserialize, so each new paragraph type must be added.
        /// </summary>
        [XmlArray]
        [XmlArrayItem( "Link", typeof( Link ) )]
        [XmlArrayItem( "Header", typeof( Header ) )]
        [XmlArrayItem( "Quote", typeof( Quote ) )]
        [XmlArrayItem( "HelpImage", typeof( HelpImage ) )]
        [XmlArrayItem( "TwoColumnParagraph", typeof( TwoColumnParagraph ) )]
        [XmlArrayItem( "Paragraph", typeof( Paragraph ) )]
        [XmlArrayItem( "Icon", typeof( Icon ) )]
        [XmlArrayItem( "Spacer", typeof( Spacer ) )]
        [XmlArrayItem( "BulletList", typeof( BulletList ) )]
        [XmlArrayItem( "Title", typeof( Title ) )]
        [XmlArrayItem( "Anchor", typeof( Anchor ) )]
        public	ParagraphBase[]		Paragraphs;
    }
}
