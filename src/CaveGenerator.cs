/*
 * Carves caves into rock that the base RockGenerator has already filled. GenerateCubes fills the
 * 20×20×20 cube cache through the base class, then calls GenerateCaves. GenerateCaves samples two
 * Perlin fields for the segment and turns every cell whose cave noise reaches a density threshold
 * into air. Two further passes then decorate cave surfaces, reading the same noise and the cubes
 * the dig pass left behind. The threshold comes from the world's cave size setting, and in
 * survival mode the cave noise is damped near the spawn point before any digging.
 * GenerateCavesBroken is a separate path that stamps sphere-shaped volumes over several cave
 * layers.
 */
using UnityEngine;

public class CaveGenerator : RockGenerator 
{
	/// <summary>
	/// The feature types are existing cube type values under these names; the passes below store
	/// and compare them only through these constants.
	/// </summary>
	private const ushort CubeTypeStalactite = eCubeTypes.Crystal;
	private const ushort CubeTypeCalcite = eCubeTypes.AlienPlant;
	private const ushort CubeTypeMushroom = eCubeTypes.ArachnidRock;
	private const ushort CubeTypeMulti = eCubeTypes.HiveSpawn;

	public override void GenerateCubes(Segment s,TerrainGenerator parent, PerlinCache cache) 
	{
		base.GenerateCubes(s,parent,cache);
		// Runs after the base fill so that the dig pass has rock to remove.
		this.GenerateCaves(s,parent,cache, WorldScript.mDefaultOffset);
	}

	public void GenerateCaves(Segment s, TerrainGenerator parent, PerlinCache cache, long surfaceLevel)
	{
		if(parent == null)
			Debug.LogError("Missing parent in GenerateCubes");

		if(cache == null)
			Debug.LogError("Missing parent in GenerateCubes");


		// Noise is sampled from two cubes before the segment base, so index 0 lines up with baseX
		// - 2, matching the -2 used for world positions below. The mask keeps the low 30 bits so
		// the origin fits in a non-negative int.
		int sx = (int)((s.baseX -2L) & 0x3FFFFFFF);
		int sy = (int)((s.baseY -2L) & 0x3FFFFFFF);
		int sz = (int)((s.baseZ -2L) & 0x3FFFFFFF);


		int xTest = sx;
		int yTest = sy;
		int zTest = sz;

		if(cache.mCaves == null)
			Debug.LogError("Missing cave cache");

		// Both fields must be filled for this segment before the loops below, which read them by
		// the same [x, y, z] indices as the cube arrays.
		parent.PerformPerlinRange(cache.mCaves,xTest,yTest, zTest);


		if(cache.mCavesDetail == null)
			Debug.LogError("Missing cave detail cache");

		parent.PerformPerlinRange(cache.mCavesDetail,xTest,yTest, zTest);



		// Reset here and set again only when a solid cell survives the dig pass, so a segment dug
		// out completely is reported as empty.
		cache.mbHasContent =  false;
		// A lower threshold digs more. With eLarge the threshold is 0.65, so a cell with cave
		// noise 0.7 becomes air; under eSmall (0.725) the same cell stays solid. Any other cave
		// type keeps 1.0, so only noise of at least 1.0 is dug.
		float mfCaveDensityStandard = 1.0f;

		if(WorldData.meCaveType == WorldData.eCaveType.eSmall)
		{
			mfCaveDensityStandard *= 0.725f;;
		}

		if(WorldData.meCaveType == WorldData.eCaveType.eMedium)
		{
			mfCaveDensityStandard *= 0.675f;;
		}

		if(WorldData.meCaveType == WorldData.eCaveType.eLarge)
		{
			mfCaveDensityStandard *= 0.65f;;
		}
		if(WorldData.meCaveType == WorldData.eCaveType.eInsane)
		{
			mfCaveDensityStandard *= 0.55f;;
		}

		float spawnRadInner = 16;
		float spawnRadOuter = 32;
		float spawnRadInnerSqu = Mathf.Pow(spawnRadInner, 2);
		float spawnRadOuterSqu = Mathf.Pow(spawnRadOuter, 2);
		for(int ii=0;ii<20;ii++) 
		{
			for(int j=0;j<20;j++) 
			{
				for(int k=0;k<20;k++) 
				{
					// Spawn protection rewrites the cave noise in place, so the later decoration
					// passes also see the damped values. Within 16 cubes of the offset origin the
					// noise becomes 0 and nothing is dug. Between 16 and 32, positive noise is
					// scaled linearly by (distance - 16) / 16, so at distance 24 a value of 0.8
					// falls to 0.4.
					if(WorldScript.meGameMode == eGameMode.eSurvival)
					{
						long ffx = s.baseX + ii - 2;
						// Here k is the vertical index: the arrays are laid out [x, y, z], with j
						// on z.
						long ffy = s.baseY + k - 2;
						long ffz = s.baseZ + j - 2;
						long xSpawn = ffx - WorldScript.mDefaultOffset;
						long zSpawn = ffz - WorldScript.mDefaultOffset;
						long ySpawn = ffy - WorldScript.mDefaultOffset;
						//skip anything in the radius of spawn
						float spawnDist = Mathf.Pow(xSpawn, 2)
							+ Mathf.Pow(zSpawn, 2)
								+ Mathf.Pow(ySpawn, 2);
						// Squared distance is compared with the squared radii, so the square root
						// is taken only inside the fade band.
						if (spawnDist < spawnRadInnerSqu)
						{
							cache.mCaves.maData[ii, k, j] = 0.0f;
						}
						else if (spawnDist < spawnRadOuterSqu)
						{
							float spawnDistance = Mathf.Sqrt(spawnDist);
							float innerDist = spawnRadOuter - spawnRadInner;
							float outerDist = spawnDistance - spawnRadInner;
							if(cache.mCaves.maData[ii, k, j] > 0)
								cache.mCaves.maData[ii, k, j] = Mathf.Lerp(0, cache.mCaves.maData[ii, k, j], outerDist/innerDist);
						}
					}

					float cavePerlin = cache.mCaves.maData[ii, k, j];

					//'Dig' section
					if(cavePerlin >= mfCaveDensityStandard) 
					{
						// A dug cell gets value 0 as well as the air type.
						cache.maCubes[ii,k,j] = eCubeTypes.Air;
						cache.maCubeValues[ii,k,j] = (ushort) 0;
					}
					else 
					{
						if(cache.maCubes[ii,k,j] != eCubeTypes.Air)
							cache.mbHasContent =  true;
					}
				}
			}
		}

		for(int ii=0;ii<20;ii++) 
		{
			for(int k=0;k<20;k++) 
			{
				// In this pass j walks the vertical (middle) index and k walks z. j stops at 18 so
				// that j + 1 stays inside the 20-cube array.
				for(int j=0;j<19;j++) 
				{
					// A cell qualifies when it is solid, the cell above it is air and its own
					// noise stayed under the threshold, which makes it an exposed cave floor.
					float fCaveDensity = cache.mCaves.maData[ii,j,k];
					//Add detail to the carved out caves
					if(cache.maCubes[ii,j+1,k] == eCubeTypes.Air && cache.maCubes[ii,j,k] != eCubeTypes.Air && fCaveDensity < mfCaveDensityStandard)
					{
						// Only cells within 0.5/9000 (about 5.6e-5) below the threshold are
						// decorated. With threshold 0.65 that band is roughly [0.649944, 0.65).
						float fDetailLevel = 0.5f/9000.0f; //Drip amount
						if(fCaveDensity >= mfCaveDensityStandard - fDetailLevel)
						{
							//Do feature density
							float fFeatureDensity = cache.mCavesDetail.maData[ii,j,k];

							// The detail noise picks exactly one feature type, so at most one of
							// the branches below runs.
							ushort lFeature = GetCaveFeatureFromFeatureDensity(fFeatureDensity);

							//Add it in
							int segmentHeight = (int)((s.baseY) - WorldScript.mDefaultOffset);

							if(lFeature == CubeTypeStalactite)
							{
								cache.maCubes[ii,j,k] = CubeTypeStalactite; 
								segmentHeight += (int)ii - 32; 
								segmentHeight -= (int)k - 32;

								int currStalactiteLength = -segmentHeight / 125;
								if(currStalactiteLength > 5)
								{
									currStalactiteLength = 5;
								}
								cache.maCubeValues[ii,j,k] = (ushort)(currStalactiteLength);
							}
							if(lFeature == CubeTypeCalcite)
							{
								cache.maCubes[ii,j,k] = CubeTypeCalcite; 
								cache.maCubeValues[ii,j,k] = (ushort)65535;
							}
							if(lFeature == CubeTypeMushroom)
							{
								cache.maCubes[ii,j,k] = CubeTypeMushroom; 
								cache.maCubeValues[ii,j,k] = (ushort)0;
							}
						}
					}
				}
			}
		}
		// This second decoration pass marks solid cells that have solid cells above them and noise
		// within 4e-7 below the threshold. Cells decorated by the first pass had air above, so
		// this pass leaves them as they are.
		for(int ii=0;ii<20;ii++) 
		{
			for(int ij=0;ij<20;ij++) 
			{
				for(int j=0;j<19;j++) 
				{
					float fCaveDensity = cache.mCaves.maData[ii,j,ij];

					if(cache.maCubes[ii,j+1,ij] != eCubeTypes.Air && cache.maCubes[ii,j,ij] != eCubeTypes.Air && fCaveDensity < mfCaveDensityStandard)
					{
						float fDetailLevel = 4e-07f; // Drip amount
						if(fCaveDensity >= mfCaveDensityStandard - fDetailLevel)
						{
							cache.maCubes[ii,j,ij] = CubeTypeMulti;
							cache.maCubeValues[ii,j,ij] = (ushort) 0;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Maps a detail density expected in [0, 1] to a feature by scaling it by 1.65 and cutting at
	/// 0.55 and 1. Raw values below 1/3 give the stalactite type, below about 0.606 calcite, and
	/// below 1 mushroom. Example: 0.5 scales to 0.825 and returns calcite. Out-of-range input is
	/// only logged and is still classified; anything that scales to 1.65 or more logs and falls
	/// back to calcite.
	/// </summary>
	public ushort GetCaveFeatureFromFeatureDensity(float lrDensity)
	{
		if(lrDensity < 0)
		{
			Debug.LogError ("Error, your assumptions about detail density were incorrect!" + (lrDensity));	
		}

		if(lrDensity > 1)
		{
			Debug.LogError ("Error, your assumptions about detail density were incorrect!" + (lrDensity));	
		}
		lrDensity *= 1.65f;

		if(lrDensity < .55f)
			return CubeTypeStalactite;
		else if(lrDensity < 1)
			return CubeTypeCalcite;
		else if(lrDensity < 1.65f)
			return CubeTypeMushroom;

		Debug.LogError ("Error, didn't get a CaveFeature at density " +(lrDensity));	
		return CubeTypeCalcite;
	}

	/// <summary>
	/// Stamps cave volumes from several layered noise maps instead of thresholding one field. Each
	/// of the mnCaveCount layers has its own height and layout maps, filled here for this segment,
	/// plus one shared removal map that can veto a spot.
	/// </summary>
	public void GenerateCavesBroken(Segment s, TerrainGenerator parent, PerlinCache cache, long surfaceLevel)
	{

		if(parent == null)
		Debug.LogError("Missing parent in GenerateCubes");
		
		if(cache == null)
		Debug.LogError("Missing parent in GenerateCubes");
		
		
		int sx = (int)((s.baseX -2L) & 0x3FFFFFFF);
		int sy = (int)((s.baseY -2L) & 0x3FFFFFFF);
		int sz = (int)((s.baseZ -2L) & 0x3FFFFFFF);
		
		
		int xTest = sx;
		int yTest = sy;
		int zTest = sz;

		if(cache.mCaves == null)
			Debug.LogError("Missing cave cache (broken)");
		
		parent.PerformPerlinRange(cache.mCaves,xTest,yTest, zTest);



		if(cache.mCaves == null)
			Debug.LogError("Missing global cave cache");
	
		parent.PerformPerlinRange(cache.mGlobalCaveRemoval,xTest,yTest, zTest);

		for(int i = 0; i < cache.mnCaveCount; i ++)
		{		
			parent.PerformPerlinRange(cache.mCaveHeightMap[i],xTest,yTest, zTest);

			parent.PerformPerlinRange(cache.mCaveLayout[i],xTest,yTest, zTest);

		}

		// Carving writes straight into the cache's cube arrays through these aliases.
		ushort[,,] laCubes =  cache.maCubes;
		ushort[,,] laCubeValue = cache.maCubeValues;

		if(cache == null)
			Debug.LogError("Null cache in cave gen");
		
		float[,,] gr = cache.mGlobalCaveRemoval.maData;
		
		// Layout and height maps are scanned over 26 by 26 columns at y = 0, which is wider than
		// the 20-cube segment.
		int cacheSize = 26;
		
		int layoutSize = 26;

		bool[,,] sphere = cache.mabCaveSphere;

		Debug.Log("Cache has " + cache.mnCaveCount + " caves");

		for(int i = 0; i < cache.mnCaveCount; i ++)
		{
			// first, layout where the cave should go
			float[,,] caveHeight = cache.mCaveHeightMap[i].maData;
			float[,,] caveLayout = cache.mCaveLayout[i].maData;
			
			// The first layer starts its height range at -10 and the last at 10; with a single
			// layer, the last-layer value wins. The range tops out at surfaceLevel - 10, or at
			// surfaceLevel + 30 for the last layer, and the height map value places the spot
			// within that range.
			float caveMinHeight = 0;


			//extra offsets for the first and last cave layer
			if(i == 0)
				caveMinHeight = -10;
			if(i == cache.mnCaveCount-1)
				caveMinHeight = 10;
			
			float caveMinHeightActual = surfaceLevel - 10;
			if(i == cache.mnCaveCount-1)
				caveMinHeightActual = surfaceLevel + 30;


			float caveHeightRange = caveMinHeightActual - caveMinHeight;
			for(int ii=0;ii<cacheSize;ii++) 
			{
				for(int j=0; j< layoutSize;j++) 
				{
					// A column hosts a cave spot only where the layout noise exceeds 0.92 and the
					// removal noise is at most 0.5. The spot's vertical centre is caveMinHeight +
					// height × range.
					if(caveLayout[ii, 0, j] > 0.92f)
					{
						int volumeCenter = (int)(caveMinHeight + caveHeight[ii, 0, j] * caveHeightRange);
						
						if(gr[ii, 0, j] > 0.5f)
							continue;
						
						const int halfSize = 5;
						const int excess = 2;
						const int cs = 20;
						
						
						// x covers the five cells ii - 5 .. ii - 1, and z covers j - 5 .. j - 1,
						// both clamped to 1..18. y covers volumeCenter ± 2, clamped to 2..18. If a
						// clamp pushes a bound past its partner, the range is empty and nothing is
						// carved.
						int xMin = ii - halfSize + excess - 2;
						if(xMin < 1) 
							xMin = 1;
						int xMax = ii - halfSize + excess + 2;
						if(xMax > cs - 2) 
							xMax = cs - 2;
						
						int zMin = j - halfSize + excess - 2;
						if(zMin < 1)
							zMin = 1;
						int zMax = j - halfSize + excess + 2;
						if(zMax > cs - 2) 
							zMax = cs - 2;
						
						int yMin = volumeCenter - 2;
						if(yMin < 2) 
							yMin = 2;
						int yMax = volumeCenter + 2;
						if(yMax > cs - 2) 
							yMax = cs - 2;
						
						
						for(int x = xMin; x <= xMax; x++)
						{
							for(int z = zMin; z <= zMax; z++)
							{
								for(int y = yMin; y <= yMax; y++)
								{
									// These offsets map each candidate cell to 0..4 on every axis
									// of the precomputed sphere mask, so only cells inside the
									// mask become air.
									if(sphere[x - ii + halfSize + excess - 2,
									          y - volumeCenter + 2,
									          z - j + halfSize + excess - 2])
									{
										
										laCubes[x,y,z] = eCubeTypes.Air;
										laCubeValue[x,y,z] = (ushort) 0;
									}
								}
							}
						}
						
					}
				}
			}
		}

		
	}
}
