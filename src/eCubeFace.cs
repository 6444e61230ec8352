/// <summary>
/// Face bits of CubeData.meFlags, the same values as CubeHelper.TOP..WEST. Top/Bottom are +y/-y,
/// Left/Right the faces towards +x/-x and Backwards/Forwards the faces towards +z/-z, as the
/// renderer draws them; North..West are the block picker's face directions.
/// </summary>
public static class eCubeFace
{
	public const byte Top = 1;
	public const byte Bottom = 2;
	public const byte North = 4;
	public const byte South = 8;
	public const byte East = 16;
	public const byte West = 32;

	public const byte Forwards = 4;
	public const byte Backwards = 8;
	public const byte Left = 16;
	public const byte Right = 32;
}
