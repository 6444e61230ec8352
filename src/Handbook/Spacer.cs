namespace Handbook
{
    /// <summary>
    /// Adds empty space and holds no content.
    /// </summary>
    public class    Spacer : ParagraphBase
    {
    }
}
