namespace Handbook
{
    /// <summary>
    /// Header paragraph holding a single line of text.
    /// </summary>
    public class	Header : ParagraphBase
    {
        public	string	Text;
    }
}
