public static class BlockTypes
{
	/// <summary>
	/// The empty cube type (eCubeTypes.NULL): no ore loaded.
	/// </summary>
	public const ushort Null = eCubeTypes.NULL;
}
