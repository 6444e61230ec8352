public class PerlinCacheConfig
{
	/// <summary>
	/// The noise methods a PerlinCacheInstance can use, as stored in its mMethod byte.
	/// </summary>
	public static class Method
	{
		public const byte Standard = 0;
		public const byte MultiRidge = 1;
	}
}
