/*
 * Fills a segment with solid rock whose type comes from noise and whose colour comes from sine
 * shading. Two Perlin fields are filled for the segment: mStandard picks the base cube in bands,
 * and mRockFeatures overrides it with cube 169 wherever it lies strictly between 0.1 and 0.25.
 */
using UnityEngine;

public class RockGenerator : LayerGenerator 
{
	public static ushort BASE_COLOR = 4095;
	public static ushort DARK_COLOR = 0x222;

	#region LayerGenerator Implementation
	override public void GenerateCubes(Segment s,TerrainGenerator parent, PerlinCache cache)
	{
		ushort[,,] laCubes =  cache.maCubes;
		ushort[,,] laCubeValue = cache.maCubeValues;
		cache.mbHasContent =  true;
		if(laCubes == null)
			Debug.Log("Missing laCubes in GenerateCubes");
		if(laCubeValue == null)
			Debug.Log("Missing laCubeValues in GenerateCubes");

		int sx = (int)((s.baseX -2L) & 0x3FFFFFFF);
		int sy = (int)((s.baseY -2L) & 0x3FFFFFFF);
		int sz = (int)((s.baseZ -2L) & 0x3FFFFFFF);
		
		int xTest = sx;
		int yTest = sy;
		int zTest = sz; 
		
		
		parent.PerformPerlinRange(cache.mStandard,xTest,yTest, zTest);
		
		if(cache.mRockFeatures == null)
			Debug.LogError("Missing rock cache");
		
		parent.PerformPerlinRange(cache.mRockFeatures,xTest,yTest, zTest);

		for(int i=0;i<20;i++) 
		{
			for(int j=0;j<20;j++) 
			{
				for(int k=0;k<20;k++) 
				{
					float perlinRand = cache.mStandard.maData[i,k,j];
					// Below 0.125 gives cube 4, below 0.5 gives cube 3, and every higher value
					// gives 12.
					if(perlinRand < 0.125f)
					{
						laCubes[i,k,j] =  4;
					}
					else if(perlinRand < 0.5f)
					{
						laCubes[i,k,j] =  3;
						
					}
					else if(perlinRand < 0.5f)
					{
						laCubes[i,k,j] =  199;
					}
					else
					{
						laCubes[i,k,j] =  12;
					}

					if(cache.mRockFeatures.maData[i,k,j] > 0.1f && cache.mRockFeatures.maData[i,k,j] < 0.25f)
					{
						laCubes[i,k,j] =  169;
					}
					//shading
					float sinSeed = (s.baseX % 256000L + i) / 1.6f;
					sinSeed += (s.baseY % 256000L + k)/ 4.25f;
					sinSeed += (s.baseZ % 256000L + j)/ 1.2f;
					
					float perlinSeed = ((Mathf.Sin (sinSeed) + 1.0f)/ 4.0f);
					
					sinSeed = (s.baseX % 256000L  + i) / 1.45f;
					sinSeed += (s.baseZ % 256000L  + j)/ 1.75f;
					perlinSeed += (Mathf.Sin (sinSeed) + 1.0f)/ 4.0f;
					// Headless servers skip the varied shading and always use blend factor 1.
					if(PersistentSettings.mbHeadlessServer)
						perlinSeed = 1;
					
					laCubeValue[i,k,j] =  PlayerPainter.LerpColor(2191, 3581, perlinSeed);
				}
			}
		}
		
	}
	#endregion
}
