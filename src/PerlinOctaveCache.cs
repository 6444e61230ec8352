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

	public int mnFloorX;

	public int mnFloorY;

	public int mnFloorZ;

	public int mnCacheSizeX;

	public int mnCacheSizeY;

	public int mnCacheSizeZ;

	public float[,,] mRandomCache;

	public int[] mnaRandomX;

	public int[] mnaRandomY;

	public int[] mnaRandomZ;

	public int[] mnaRandomXEnd;

	public int[] mnaRandomYEnd;

	public int[] mnaRandomZEnd;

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
		float num = (float)System.Math.Pow(2.0, octaveIndex);
		int num2 = (int)System.Math.Ceiling(xSize * (num / (float)zoom)) + 2;
		int num3 = (int)System.Math.Ceiling(ySize * (num / (float)zoom)) + 2;
		int num4 = (int)System.Math.Ceiling(zSize * (num / (float)zoom)) + 2;
		this.mRandomCache = new float[num2, num3, num4];
		this.mnaRandomX = new int[num2];
		this.mnaRandomY = new int[num3];
		this.mnaRandomZ = new int[num4];
		this.mnaRandomXEnd = new int[num2];
		this.mnaRandomYEnd = new int[num3];
		this.mnaRandomZEnd = new int[num4];
		this.mraXProp = new float[xSize];
		this.mraYProp = new float[ySize];
		this.mraZProp = new float[zSize];
		this.mnCacheSizeX = num2;
		this.mnCacheSizeY = num3;
		this.mnCacheSizeZ = num4;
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
		float num = (float)System.Math.Pow(2.0, octaveIndex);
		int num2 = (int)System.Math.Ceiling(xSize * (num / (float)zoomX)) + 2;
		int num3 = (int)System.Math.Ceiling(ySize * (num / (float)zoomY)) + 2;
		int num4 = (int)System.Math.Ceiling(zSize * (num / (float)zoomZ)) + 2;
		this.mRandomCache = new float[num2, num3, num4];
		this.mnaRandomX = new int[num2];
		this.mnaRandomY = new int[num3];
		this.mnaRandomZ = new int[num4];
		this.mnaRandomXEnd = new int[num2];
		this.mnaRandomYEnd = new int[num3];
		this.mnaRandomZEnd = new int[num4];
		this.mraXProp = new float[xSize];
		this.mraYProp = new float[ySize];
		this.mraZProp = new float[zSize];
		this.mnCacheSizeX = num2;
		this.mnCacheSizeY = num3;
		this.mnCacheSizeZ = num4;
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
		float num = (float)(1 << this.mnOctaveIndex);
		double num2 = (double)nodeX / (double)this.mnZoomX;
		double num3 = (double)nodeY / (double)this.mnZoomY;
		double num4 = (double)nodeZ / (double)this.mnZoomZ;
		double num5 = num2 * (double)num;
		double num6 = num3 * (double)num;
		double num7 = num4 * (double)num;
		int num8 = (int)num5;
		int num9 = (int)num6;
		int num10 = (int)num7;
		this.mnFloorX = num8;
		this.mnFloorY = num9;
		this.mnFloorZ = num10;
		double num11 = ((double)nodeX + (double)this.mnXSize - 1.0) / (double)this.mnZoomX;
		double num12 = ((double)nodeY + (double)this.mnYSize - 1.0) / (double)this.mnZoomY;
		double num13 = ((double)nodeZ + (double)this.mnZSize - 1.0) / (double)this.mnZoomZ;
		double num14 = num11 * (double)num;
		double num15 = num12 * (double)num;
		double num16 = num13 * (double)num;
		int num17 = (int)num14 + 1;
		int num18 = (int)num15 + 1;
		int num19 = (int)num16 + 1;
		for (int i = 0; i <= num17 - num8; i++)
		{
			for (int j = 0; j <= num18 - num9; j++)
			{
				for (int k = 0; k <= num19 - num10; k++)
				{
					int num20 = i + num8;
					int num21 = j + num9;
					int num22 = k + num10;
					num20 = ((num20 >= 1073741823) ? (num20 - 1073741823) : num20);
					num21 = ((num21 >= 1073741823) ? (num21 - 1073741823) : num21);
					num22 = ((num22 >= 1073741823) ? (num22 - 1073741823) : num22);
					int num23 = this.mnSeed + num20 * 73 + num21 * 179 + num22 * 283;
					num23 = ((num23 << 13) ^ num23);
					int num24 = (num23 * (num23 * num23 * 60493 + 19990303) + 1376312589) & 0x7FFFFFFF;
					this.mRandomCache[i, j, k] = 1f - (float)num24 / 1.07374182E+09f;
				}
			}
		}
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
		int num25 = 0;
		for (int num26 = 0; num26 < this.mnXSize; num26++)
		{
			double num27 = (double)(nodeX + num26) / (double)this.mnZoomX;
			double num28 = num27 * (double)num;
			int num29 = (int)num28;
			this.mraXProp[num26] = (float)(num28 - (double)num29);
			if (num29 - this.mnFloorX >= num25)
			{
				this.mnaRandomX[num29 - this.mnFloorX] = num26;
				num25 = num29 - this.mnFloorX + 1;
			}
			this.mnaRandomXEnd[num29 - this.mnFloorX] = num26;
		}
		num25 = 0;
		for (int num30 = 0; num30 < this.mnYSize; num30++)
		{
			double num31 = (double)(nodeY + num30) / (double)this.mnZoomY;
			double num32 = num31 * (double)num;
			int num33 = (int)num32;
			this.mraYProp[num30] = (float)(num32 - (double)num33);
			if (num33 - this.mnFloorY >= num25)
			{
				this.mnaRandomY[num33 - this.mnFloorY] = num30;
				num25 = num33 - this.mnFloorY + 1;
			}
			this.mnaRandomYEnd[num33 - this.mnFloorY] = num30;
		}
		num25 = 0;
		for (int num34 = 0; num34 < this.mnZSize; num34++)
		{
			double num35 = (double)(nodeZ + num34) / (double)this.mnZoomZ;
			double num36 = num35 * (double)num;
			int num37 = (int)num36;
			this.mraZProp[num34] = (float)(num36 - (double)num37);
			if (num37 - this.mnFloorZ >= num25)
			{
				this.mnaRandomZ[num37 - this.mnFloorZ] = num34;
				num25 = num37 - this.mnFloorZ + 1;
			}
			this.mnaRandomZEnd[num37 - this.mnFloorZ] = num34;
		}
	}
}
