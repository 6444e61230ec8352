namespace Handbook
{
    public class Link : ParagraphBase
    {
        /// <summary>
        /// Target says which chapter, page, anchor or material the link opens.
        /// </summary>
        public	LinkTarget		Target;
        public	string			Text;
    }
}
