namespace Handbook
{
    public class Icon : ParagraphBase
    {
        public	string			Name;
        public	LinkTarget		Target;
		/// <summary>
		/// Size and the colour channels all default to 1, which means full scale and white.
		/// </summary>
		public	float			Size = 1.0f;
        public	AlignmentEnum	Alignment = AlignmentEnum.Center;
		public	float			Red = 1.0f;
		public	float			Green = 1.0f;
		public	float			Blue = 1.0f;
    }
}
