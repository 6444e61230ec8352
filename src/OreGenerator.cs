/*
 * Scatters ore types through rock produced by RockGenerator. GenerateOres visits every cell except
 * those of type 1 and hands each to AddOres, which tries a fixed list of ores in order. Each ore
 * has its own seed offset from the world seed, its own depth band and its own noise zoom, and the
 * first ore whose test passes claims the cell. A changed cell gets the ore type and a value of
 * 1280 (2560 with easy resources), and marks the cache as having content.
 */
using UnityEngine;

public class OreGenerator : RockGenerator 
{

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
										
										if(t == 1)	//skip the air
												continue;
										
										ushort original = t;
										
										// The starting 4095 never reaches the cache, because a
										// changed cell always takes its value from AddOres.
										ushort lValue = 4095;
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
				float trueY = s.baseY + y - WorldScript.mDefaultOffset;
				// Clearing t makes order matter: each AddOre returns at once if an earlier call
				// has already set t, so ores listed first take priority where bands overlap.
				t = 0;
				int seed = WorldScript.instance.mWorldData.mnWorldSeed;

				#region 300m chances
				float bottomCutoff = -300.0f;
				float topCutoff = -1500;

				float thickness = 300;
				float magicNumber = 250;
				float allStonePlacement = -1200.0f;

				// Arguments map to AddOre in this order: ore floor (-1200), base range (250),
				// depth divisor (thickness, 300), seed, ore type, depth, upper depth limit
				// (bottomCutoff), lower depth limit (topCutoff), then zoom.
				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness,seed + 9876,
				       86, trueY, bottomCutoff, topCutoff, 130);

				bottomCutoff = -5.0f;
				topCutoff = -850.0f;

				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness, seed + 37821,
				       88, trueY, bottomCutoff, topCutoff,129);
			
				bottomCutoff = -5.0f;
				topCutoff = -850.0f;

				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness, seed + 8425,
				       89, trueY, bottomCutoff, topCutoff,127);


				bottomCutoff = -120.0f;
				topCutoff = -850.0f;

				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness, seed + 8423,
				       85, trueY, bottomCutoff, topCutoff, 126);
			
				bottomCutoff = -65.0f;
				topCutoff = -850.0f;

				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness, seed + 8422,
				       84, trueY, bottomCutoff, topCutoff, 125);

				bottomCutoff = 65.0f;
				topCutoff = -1220.0f;

				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness, seed + 8424,
				       87, trueY, bottomCutoff, topCutoff, 60);


				#endregion
				#region 2300m chances

				bottomCutoff = -350.0f;
				topCutoff = -1500;
				
				thickness = 300;
				magicNumber = 250;
				allStonePlacement = -1200.0f;
				
				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness,seed + 6231,
				       151, trueY, bottomCutoff, topCutoff, 130);
				
				
				bottomCutoff = -400.0f;
				topCutoff = -1500;
				
				thickness = 300;
				magicNumber = 250;
				allStonePlacement = -1200.0f;
				
				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness,seed + 1976,
				       150, trueY, bottomCutoff, topCutoff, 130);
				
				
				topCutoff = -2500.0f;
				bottomCutoff = -700.0f;
				
				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness,seed + 1977,
				       90, trueY, bottomCutoff, topCutoff,175);
				bottomCutoff = -750.0f;
				
				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness,seed + 1978,
				       91, trueY, bottomCutoff, topCutoff,175);
				bottomCutoff = -900.0f;
				
				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness,seed + 1979,
				       92, trueY, bottomCutoff, topCutoff,175);
				
				bottomCutoff = -1200.0f;
				topCutoff = -5500.0f;
				
				AddOre(parent,segmentX,segmentY,segmentZ,x,y,z,ref t, allStonePlacement, magicNumber,thickness,seed + 1980,
				       94, trueY, bottomCutoff, topCutoff,256);

				#endregion
				// If no ore matched, the original cube is restored and GenerateOres writes
				// nothing. Otherwise the value is set, doubled under easy resources.
				if(t == 0)
				{
						t = defaultI;
				}
				else
				{
						lValue = 1280;
						if(DifficultySettings.mbEasyResources) {
								lValue = 2560;
						}
				}
		}
		
		/// <summary>
		/// Depth must lie within [lrMaxDepth, lrMinDepth], inclusive. The window widens by half
		/// under easy resources and narrows with depth. With the values used here, a cell at depth
		/// -600 has range 250 + (-600 / 300) = 248; easy resources makes it 375 - 2 = 373.
		/// </summary>
		private void AddOre(TerrainGenerator parent,int segmentX, int segmentY, int segmentZ, int x, int y, int z, ref ushort t, float lrOreMin, float lrOreRange, float lrProbabilityScalar, int lnSeed, ushort lType, float lrDepth, float lrMinDepth, float lrMaxDepth, int lnZoom)
		{
				if(t != 0)	//don't overwrite glass
						return;
				if(lrDepth > lrMinDepth)
						return;
				if(lrDepth < lrMaxDepth)
						return;
				if(DifficultySettings.mbEasyResources)
						lrOreRange *= 1.5f; //50% bonus!
				lrOreRange += lrDepth / lrProbabilityScalar;
				if(lrOreRange > 0)
				{

						// Coordinates wrap at 65536. Ore needs the noise times 128 strictly
						// between the floor and floor + range, for example between -1200 and -952
						// at depth -600.
						float lrOre = parent.PerlinNoise3D((segmentX + x) % 65536, (segmentY + y) % 65536, (segmentZ + z) % 65536, lnSeed, 3, 2.0f, lnZoom) * 128.0f;
						if(lrOre > lrOreMin && lrOre < lrOreMin + lrOreRange)
						{
								t = lType;
						}
				}
		}
}
