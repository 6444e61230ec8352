/*
 * Holds segment-size constants and static helpers that name a cube type and round a world
 * coordinate to its segment base; the protected constructor limits use to static members and
 * subclasses.
 */
using UnityEngine;

public abstract class WorldHelper
{
	protected WorldHelper()
	{ }

	public static Vector3 DefaultBlockOffset = new Vector3( 0.5f, 0.5f, 0.5f);

	public const int SegmentX = 16;
	public const int SegmentY = 16;
	public const int SegmentZ = 16;
	
	public const int SegmentYShift = 8;
	public const int SegmentZShift = 4;
	public const int SegmentVolume = 4096;
	/// <summary>
	/// Clears the low four bits, so masking rounds a coordinate down to its segment base.
	/// </summary>
	public const long SegmentBaseCoordMask = unchecked((long)0xfffffffffffffff0);

	public static string GetCubeName(ushort cubeType)
	{
		if (CubeHelper.IsCustom(cubeType))
		{
			int designId = CustomObjectManager.instance.GetDesignIDFromCube(cubeType);
			CustomObjectDesign design = CustomObjectManager.instance.GetDesign(designId);
			if (design != null)
			{
				if (design.mbInited == false)
				{
					return "Detail block loading...";
				}
				else
				{
					if (string.IsNullOrEmpty(design.mName))
					{
						return "Unnamed";
					}
					else
					{
						return design.mName;
					}
				}
			}
			else if (designId == -1)
			{
				return "Empty Detail slot";
			}
			else
			{
				return "Error loading detail block";
			}
		}

		if (cubeType < TerrainData.mEntries.Length)
			return TerrainData.mEntries[cubeType].Name;

		return "No name";
	}

	/// <summary>
	/// Shifting right then left by 4 clears the low four bits; the arithmetic shift floors
	/// negatives, so -1 gives -16 and 17 gives 16.
	/// </summary>
	public static void GetSegmentCoords( long x, long y, long z, out long segX, out long segY, out long segZ )
	{
		segX = x>>4<<4;
		segY = y>>4<<4;
		segZ = z>>4<<4;
	}
}
