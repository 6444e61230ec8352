namespace Handbook
{
    /// <summary>
    /// A plain text paragraph.
    /// </summary>
    public class    Paragraph : ParagraphBase
    {
        public	string	Text;
    }
}
