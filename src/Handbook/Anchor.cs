namespace Handbook
{
	/// <summary>
	/// Marks a jump point on a page; its handle is searched for ignoring case.
	/// </summary>
	public class	Anchor : ParagraphBase
	{
		public string	Handle;
	}
}
