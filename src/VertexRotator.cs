/// <summary>
/// Rotation of a cube in place: only the cube's flags change, so the node worker regenerates its
/// flags (eBuildOrderCommand.RotateCubeData) and nothing else.
/// </summary>
public static class VertexRotator
{
	public enum BlockCommand : byte
	{
		Rotate = (byte)eBuildOrderCommand.RotateCubeData,
	}
}
