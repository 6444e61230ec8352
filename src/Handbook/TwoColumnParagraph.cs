namespace Handbook
{
    public class TwoColumnParagraph : ParagraphBase
    {
        /// <summary>
        /// Text for the left and right columns.
        /// </summary>
        public	string	Left;
        public	string	Right;
    }
}
