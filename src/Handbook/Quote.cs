namespace Handbook
{
    public class    Quote : ParagraphBase
    {
        /// <summary>
        /// Quoted text block.
        /// </summary>
        public	string	Text;
    }
}
