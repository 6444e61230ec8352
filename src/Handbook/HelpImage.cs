namespace Handbook
{
    public class	HelpImage : ParagraphBase
    {
        public	string				Name;
		/// <summary>
		/// Size is a scale factor that defaults to 1.
		/// </summary>
		public	float				Size = 1.0f;
        public	AlignmentEnum		Alignment = AlignmentEnum.Center;
    }
}
