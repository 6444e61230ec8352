namespace Handbook
{
    /// <summary>
    /// Any mix of fields may be set to pick the destination of a link.
    /// </summary>
    public class    LinkTarget
    {
        public	string	Chapter;
        public	int		Page;
        public	string	Anchor;
        public	string	Material;
    }
}
