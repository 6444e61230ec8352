/*
 * Adds crystal ore veins to rock produced by RockGenerator. After the base fill, GenerateOres
 * offers every cell, air included, to AddOres, which tests one vein noise field limited to the
 * layer's minY..maxY band. A cell that changes gets mAddType as its cube and mAddValue as its
 * value, and marks the cache as having content.
 */
using UnityEngine;

public class CrystalOreGenerator : RockGenerator 
{
		public ushort mAddValue = 100;
		public ushort mAddType = eCubeTypes.OreCrystal;

		public override void GenerateCubes(Segment s,TerrainGenerator parent, PerlinCache cache) 
		{
				base.GenerateCubes(s,parent,cache);
				this.GenerateOres(s,parent,cache, WorldScript.mDefaultOffset);
		}
		public void GenerateOres(Segment s, TerrainGenerator parent, PerlinCache cache, long surfaceLevel)
		{
				ushort[,,] laCubes =  cache.maCubes;
				ushort[,,] laCubeValue = cache.maCubeValues;
				
				if(laCubes == null)
						Debug.Log("Missing laCubes in GenerateCubes");
				if(laCubeValue == null)
						Debug.Log("Missing laCubeValues in GenerateCubes");
				if(parent == null)
						Debug.Log("Missing parent in GenerateCubes");
				
				if(cache.mStandard.maData == null)
						Debug.LogError("missing standard cache data");	
				
				int sx = (int)((s.baseX -2L) & 0x3FFFFFFF);
				int sy = (int)((s.baseY -2L) & 0x3FFFFFFF);
				int sz = (int)((s.baseZ -2L) & 0x3FFFFFFF);
				
				for(int i=0;i<20;i++) 
				{
						for(int j=0;j<20;j++) 
						{
								for(int k=0;k<20;k++) 
								{
										ushort t = laCubes[i,k,j];
										
										ushort original = t;
										
										ushort lValue = 0;

										
										// t comes in as the current cube and lValue as 0; both
										// come back unchanged unless ore was placed.
										AddOres(parent,s,sx,sy,sz,i,k,j,ref t, ref lValue);
										if(t != original)
										{
												laCubes[i,k,j] = t;
												laCubeValue[i,k,j] = lValue;
												cache.mbHasContent =  true;
										}
								}
						}
				}
		}
		
		
	private void AddOres(TerrainGenerator parent, Segment s, int segmentX, int segmentY, int segmentZ, int x, int y, int z, ref ushort t, ref ushort lValue)
	{
				ushort defaultI = t;
				ushort ltValue = lValue;
				//Bottom Layer
				float topCutoff, bottomCutoff, thickness, magicNumber, chance;
				
				float trueY = s.baseY + y - WorldScript.mDefaultOffset;
				// Clearing t lets AddCrystalOre's guard against existing content pass. If nothing
				// is placed, the original cube and value are restored below.
				t = 0;
				// The layer's maxY and minY become the upper and lower depth limits, so only cells
				// whose height from the offset origin lies between them can take ore.
				bottomCutoff = mLayer.maxY;
				topCutoff = mLayer.minY;
				chance = 300.0f;
				thickness = 500.0f;
				magicNumber = -1200.0f;
				
				
				AddCrystalOre(parent, segmentX, segmentY, segmentZ, x, y, z, ref t, ref lValue, magicNumber, thickness,
				              chance, /*seed*/2545, /*crystalType*/ mAddType, trueY, bottomCutoff, topCutoff,130);
				if(t == 0)
				{
						t = defaultI;
						lValue = ltValue;
				}

		}
	private void AddCrystalOre(TerrainGenerator parent,int segmentX, int segmentY, int segmentZ, int x, int y, int z, ref ushort t, ref ushort lValue, float lrOreMin, float lrOreRange, float lrProbabilityScalar, int lnSeed, ushort lType, float lrDepth, float lrMinDepth, float lrMaxDepth, int lnZoom)
	{
				if(t != 0)	//don't overwrite glass
						return;
				if(lrDepth > lrMinDepth)
						return;
				if(lrDepth < lrMaxDepth)
						return;
				// The passed range applies at mid-depth and drops by 300 toward either layer edge,
				// e.g. with 500 at a quarter of the depth it is 500 - 0.5*300 = 350.
				float depthNorm = (lrDepth - lrMaxDepth)/(lrMinDepth - lrMaxDepth);
				depthNorm -= 0.5f;
				depthNorm *= 2;
				depthNorm = Mathf.Abs (depthNorm);
				lrOreRange -= depthNorm * 300f;
				if(lrOreRange > 0)
				{
						

						// Noise coordinates wrap at 65536. A cell becomes ore when the stretched
						// noise times 128 is below lrOreMin + range; there is no lower bound. With
						// the values from AddOres that limit is -700 at mid-depth and -1000 at the
						// layer edges.
						float lrOre = parent.PerlinNoiseStretch3D((segmentX + x) % 65536, (segmentY + y) % 65536, (segmentZ + z) % 65536, lnSeed, 3, 2.0f, 50.0f, 500.0f) * 128.0f;
						if(lrOre < lrOreMin + lrOreRange)
						{
								t = lType;
								lValue = mAddValue;
						}
				}
		}
}
