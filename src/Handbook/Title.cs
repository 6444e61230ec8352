namespace Handbook
{
    public class    Title : ParagraphBase
    {
        /// <summary>
        /// A title line within a page.
        /// </summary>
        public	string	Text;
    }
}
