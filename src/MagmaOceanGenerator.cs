/*
 * Fills every cell of the segment with one cube type and gives each cell a colour blended between
 * BASE_COLOR and DARK_COLOR, so the whole segment is solid and the cache is marked as having
 * content.
 */
using UnityEngine;

public class MagmaOceanGenerator : LayerGenerator 
{
		public static ushort BASE_COLOR = 4095;
		public static ushort DARK_COLOR = 0x222;

		override public void GenerateCubes(Segment s, TerrainGenerator parent, PerlinCache cache)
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
				
				for(int i=0;i<20;i++) 
				{
						for(int j=0;j<20;j++) 
						{
								for(int k=0;k<20;k++) 
								{
										// Every cell gets cube type 42 regardless of noise. Only
										// the colour varies, and it repeats along planes of equal
										// i + j + k.
										laCubes[i,j,k] = 42;
										// Sin gives -1..1, so the blend factor ranges from 0
										// to 1, banding colour diagonally.
										float perlin = ((Mathf.Sin ((float)(i+j+k)) + 1.0f)/2.0f);
										laCubeValue[i,j,k] =  PlayerPainter.LerpColor(BASE_COLOR, DARK_COLOR, perlin);
								}
						}
				}
		}
}
