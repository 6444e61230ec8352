public static class BlockType
{
	/// <summary>
	/// The empty cube type (eCubeTypes.NULL); a hotbar slot holding it holds no block.
	/// </summary>
	public const ushort BlockTypeNull = eCubeTypes.NULL;
}
