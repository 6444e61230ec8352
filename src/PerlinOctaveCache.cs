/*
 * Fills a window of pseudo-random lattice values for one octave and one node position, plus the
 * per-sample data needed to read them. The node position is divided by the axis zoom and
 * multiplied by 2 to the octave index, so each higher octave has twice as many lattice cells over
 * the same samples. Generate hashes every lattice point touched by the node's samples into
 * mRandomCache. It then records each sample's fractional position inside its cell, and, per cell,
 * the first and last sample index that falls in it. The constructor sizes every buffer, and
 * Generate must follow it before any buffer is read.
 */
using UnityEngine;

public class PerlinOctaveCache
{
	private bool mbConfigured;

	public int mnOctaveIndex;

	public int mnZoomX;

	public int mnZoomY;

	public int mnZoomZ;

	public int mnXSize;

	public int mnYSize;

	public int mnZSize;

	public int mnSeed;

	/// <summary>
	/// Lattice coordinate of mRandomCache[0,0,0] after the last Generate; all relative cell indices
	/// below are measured from it.
	/// </summary>
	public int mnFloorX;

	public int mnFloorY;

	public int mnFloorZ;

	public int mnCacheSizeX;

	public int mnCacheSizeY;

	public int mnCacheSizeZ;

	/// <summary>
	/// Indexed relative to mnFloorX/Y/Z; holds values from the floor cell up to one past the cell
	/// of the last sample on each axis.
	/// </summary>
	public float[,,] mRandomCache;

	/// <summary>
	/// Per relative cell, the index of the first sample lying in it, or -1 when no sample lies in
	/// that cell.
	/// </summary>
	public int[] mnaRandomX;

	public int[] mnaRandomY;

	public int[] mnaRandomZ;

	/// <summary>
	/// Per relative cell, the index of the last sample in it. Generate does not clear these, so
	/// read only entries whose matching start entry is not -1.
	/// </summary>
	public int[] mnaRandomXEnd;

	public int[] mnaRandomYEnd;

	public int[] mnaRandomZEnd;

	/// <summary>
	/// Per sample, its fractional position within its lattice cell, in [0,1) for non-negative
	/// coordinates.
	/// </summary>
	public float[] mraXProp;

	public float[] mraYProp;

	public float[] mraZProp;

	public PerlinOctaveCache(int octaveIndex, int zoom, int xSize, int ySize, int zSize, int seed)
	{
		this.mnOctaveIndex = octaveIndex;
		this.mnZoomX = zoom;
		this.mnZoomY = zoom;
		this.mnZoomZ = zoom;
		this.mnXSize = xSize;
		this.mnYSize = ySize;
		this.mnZSize = zSize;
		this.mnSeed = seed;
		float lrOctaveScale = (float)System.Math.Pow(2.0, octaveIndex);
		// Two extra entries cover the cell past the last sample and a window that straddles one
		// more cell boundary. Example: xSize 20, zoom 50, octave 3 gives 20*8/50 = 3.2, rounded up
		// to 4, plus 2 = 6.
		int lnCacheSizeX = (int)System.Math.Ceiling(xSize * (lrOctaveScale / (float)zoom)) + 2;
		int lnCacheSizeY = (int)System.Math.Ceiling(ySize * (lrOctaveScale / (float)zoom)) + 2;
		int lnCacheSizeZ = (int)System.Math.Ceiling(zSize * (lrOctaveScale / (float)zoom)) + 2;
		this.mRandomCache = new float[lnCacheSizeX, lnCacheSizeY, lnCacheSizeZ];
		this.mnaRandomX = new int[lnCacheSizeX];
		this.mnaRandomY = new int[lnCacheSizeY];
		this.mnaRandomZ = new int[lnCacheSizeZ];
		this.mnaRandomXEnd = new int[lnCacheSizeX];
		this.mnaRandomYEnd = new int[lnCacheSizeY];
		this.mnaRandomZEnd = new int[lnCacheSizeZ];
		this.mraXProp = new float[xSize];
		this.mraYProp = new float[ySize];
		this.mraZProp = new float[zSize];
		this.mnCacheSizeX = lnCacheSizeX;
		this.mnCacheSizeY = lnCacheSizeY;
		this.mnCacheSizeZ = lnCacheSizeZ;
		this.mbConfigured = true;
		Debug.LogError("Possible error, perlin octave cache left in null state by call of wrong constructor?");
	}

	public PerlinOctaveCache(int octaveIndex, int zoomX, int zoomY, int zoomZ, int xSize, int ySize, int zSize, int seed)
	{
		this.mnOctaveIndex = octaveIndex;
		this.mnZoomX = zoomX;
		this.mnZoomY = zoomY;
		this.mnZoomZ = zoomZ;
		this.mnXSize = xSize;
		this.mnYSize = ySize;
		this.mnZSize = zSize;
		this.mnSeed = seed;
		float lrOctaveScale = (float)System.Math.Pow(2.0, octaveIndex);
		int lnCacheSizeX = (int)System.Math.Ceiling(xSize * (lrOctaveScale / (float)zoomX)) + 2;
		int lnCacheSizeY = (int)System.Math.Ceiling(ySize * (lrOctaveScale / (float)zoomY)) + 2;
		int lnCacheSizeZ = (int)System.Math.Ceiling(zSize * (lrOctaveScale / (float)zoomZ)) + 2;
		this.mRandomCache = new float[lnCacheSizeX, lnCacheSizeY, lnCacheSizeZ];
		this.mnaRandomX = new int[lnCacheSizeX];
		this.mnaRandomY = new int[lnCacheSizeY];
		this.mnaRandomZ = new int[lnCacheSizeZ];
		this.mnaRandomXEnd = new int[lnCacheSizeX];
		this.mnaRandomYEnd = new int[lnCacheSizeY];
		this.mnaRandomZEnd = new int[lnCacheSizeZ];
		this.mraXProp = new float[xSize];
		this.mraYProp = new float[ySize];
		this.mraZProp = new float[zSize];
		this.mnCacheSizeX = lnCacheSizeX;
		this.mnCacheSizeY = lnCacheSizeY;
		this.mnCacheSizeZ = lnCacheSizeZ;
		this.mbConfigured = true;
	}

	public void Generate(int nodeX, int nodeY, int nodeZ)
	{
		if (!this.mbConfigured)
		{
			Debug.LogError("Error, Perlin Cache cannot generate until constructor has been called!");
		}
		if (this.mRandomCache == null)
		{
			Debug.Log("Missing mRandomCache from PerlinCache?");
		}
		// Same 2^octave factor as the constructor, computed as an integer shift; octave 2 gives 4.
		float lrOctaveScale = (float)(1 << this.mnOctaveIndex);
		double ldStartX = (double)nodeX / (double)this.mnZoomX;
		double ldStartY = (double)nodeY / (double)this.mnZoomY;
		double ldStartZ = (double)nodeZ / (double)this.mnZoomZ;
		double ldScaledStartX = ldStartX * (double)lrOctaveScale;
		double ldScaledStartY = ldStartY * (double)lrOctaveScale;
		double ldScaledStartZ = ldStartZ * (double)lrOctaveScale;
		// Lattice cell of the first sample, which becomes the origin of every relative index in
		// this call.
		int lnFloorX = (int)ldScaledStartX;
		int lnFloorY = (int)ldScaledStartY;
		int lnFloorZ = (int)ldScaledStartZ;
		this.mnFloorX = lnFloorX;
		this.mnFloorY = lnFloorY;
		this.mnFloorZ = lnFloorZ;
		double ldEndX = ((double)nodeX + (double)this.mnXSize - 1.0) / (double)this.mnZoomX;
		double ldEndY = ((double)nodeY + (double)this.mnYSize - 1.0) / (double)this.mnZoomY;
		double ldEndZ = ((double)nodeZ + (double)this.mnZSize - 1.0) / (double)this.mnZoomZ;
		double ldScaledEndX = ldEndX * (double)lrOctaveScale;
		double ldScaledEndY = ldEndY * (double)lrOctaveScale;
		double ldScaledEndZ = ldEndZ * (double)lrOctaveScale;
		// The cell holding the last sample, plus one, so the far corner of that cell is also
		// hashed. Example: nodeX 100, zoom 50, octave 1, xSize 20 gives start 100/50*2 = 4 and end
		// 119/50*2 = 4.76, so cells 4 and 5 are filled at indices 0 and 1.
		int lnEndCellX = (int)ldScaledEndX + 1;
		int lnEndCellY = (int)ldScaledEndY + 1;
		int lnEndCellZ = (int)ldScaledEndZ + 1;
		for (int i = 0; i <= lnEndCellX - lnFloorX; i++)
		{
			for (int j = 0; j <= lnEndCellY - lnFloorY; j++)
			{
				for (int k = 0; k <= lnEndCellZ - lnFloorZ; k++)
				{
					int lnWrappedX = i + lnFloorX;
					int lnWrappedY = j + lnFloorY;
					int lnWrappedZ = k + lnFloorZ;
					// Lattice coordinates at or above this bound are shifted down by it once
					// before hashing.
					lnWrappedX = ((lnWrappedX >= 1073741823) ? (lnWrappedX - 1073741823) : lnWrappedX);
					lnWrappedY = ((lnWrappedY >= 1073741823) ? (lnWrappedY - 1073741823) : lnWrappedY);
					lnWrappedZ = ((lnWrappedZ >= 1073741823) ? (lnWrappedZ - 1073741823) : lnWrappedZ);
					// The value depends only on the seed and the lattice coordinate, so
					// neighbouring nodes that share a lattice point get the same value for it. The
					// multiplications rely on unchecked int overflow, and the final mask keeps the
					// result non-negative.
					int lnHash = this.mnSeed + lnWrappedX * 73 + lnWrappedY * 179 + lnWrappedZ * 283;
					lnHash = ((lnHash << 13) ^ lnHash);
					int lnRandom = (lnHash * (lnHash * lnHash * 60493 + 19990303) + 1376312589) & 0x7FFFFFFF;
					// A masked hash of 0 gives 1, and larger hashes give smaller values.
					this.mRandomCache[i, j, k] = 1f - (float)lnRandom / 1.07374182E+09f;
				}
			}
		}
		// Start entries are reset so that cells with no sample read as -1.
		for (int l = 0; l < this.mnCacheSizeX; l++)
		{
			this.mnaRandomX[l] = -1;
		}
		for (int m = 0; m < this.mnCacheSizeY; m++)
		{
			this.mnaRandomY[m] = -1;
		}
		for (int n = 0; n < this.mnCacheSizeZ; n++)
		{
			this.mnaRandomZ[n] = -1;
		}
		// Tracks the first relative cell not yet given a start index. Samples are visited in
		// increasing order, so each cell's start is the first sample that reaches it.
		int lnNextUnsetCell = 0;
		for (int lnX = 0; lnX < this.mnXSize; lnX++)
		{
			double ldZoomedX = (double)(nodeX + lnX) / (double)this.mnZoomX;
			double ldScaledX = ldZoomedX * (double)lrOctaveScale;
			int lnCellX = (int)ldScaledX;
			// In the example above, sample 10 lies at 110/50*2 = 4.4, so its cell is 4 (relative
			// 0) and its fraction is 0.4; sample 19 gives 0.76. All 20 samples land in relative
			// cell 0, so mnaRandomX[0] = 0 and mnaRandomXEnd[0] = 19.
			this.mraXProp[lnX] = (float)(ldScaledX - (double)lnCellX);
			if (lnCellX - this.mnFloorX >= lnNextUnsetCell)
			{
				this.mnaRandomX[lnCellX - this.mnFloorX] = lnX;
				lnNextUnsetCell = lnCellX - this.mnFloorX + 1;
			}
			// Every sample in the cell overwrites this, so it ends holding the last one.
			this.mnaRandomXEnd[lnCellX - this.mnFloorX] = lnX;
		}
		lnNextUnsetCell = 0;
		// The same pass runs for Y and then Z, each with its own reset of the start tracker.
		for (int lnY = 0; lnY < this.mnYSize; lnY++)
		{
			double ldZoomedY = (double)(nodeY + lnY) / (double)this.mnZoomY;
			double ldScaledY = ldZoomedY * (double)lrOctaveScale;
			int lnCellY = (int)ldScaledY;
			this.mraYProp[lnY] = (float)(ldScaledY - (double)lnCellY);
			if (lnCellY - this.mnFloorY >= lnNextUnsetCell)
			{
				this.mnaRandomY[lnCellY - this.mnFloorY] = lnY;
				lnNextUnsetCell = lnCellY - this.mnFloorY + 1;
			}
			this.mnaRandomYEnd[lnCellY - this.mnFloorY] = lnY;
		}
		lnNextUnsetCell = 0;
		for (int lnZ = 0; lnZ < this.mnZSize; lnZ++)
		{
			double ldZoomedZ = (double)(nodeZ + lnZ) / (double)this.mnZoomZ;
			double ldScaledZ = ldZoomedZ * (double)lrOctaveScale;
			int lnCellZ = (int)ldScaledZ;
			this.mraZProp[lnZ] = (float)(ldScaledZ - (double)lnCellZ);
			if (lnCellZ - this.mnFloorZ >= lnNextUnsetCell)
			{
				this.mnaRandomZ[lnCellZ - this.mnFloorZ] = lnZ;
				lnNextUnsetCell = lnCellZ - this.mnFloorZ + 1;
			}
			this.mnaRandomZEnd[lnCellZ - this.mnFloorZ] = lnZ;
		}
	}
}
