/// <summary>
/// Whole values for CubeData.meFlags.
/// </summary>
public static class eCubeFlags
{
	public const byte None = 0;
}
