/*
 * Builds a surface terrain layer from one Perlin field and a 2D roughness value, then dresses the
 * top of each column and places entities on it. GenerateCubes first decides whether each cell of
 * the 20×20×20 cache is rock or air, using a height-blended density. It then rewrites the topmost
 * rock cell in every column as sand, the climate block, rock or snow. Next it calls
 * InjectFeatures, which reads the finished cubes to find exposed surfaces, and finally turns all
 * water into air. The layer's minY and maxY, set through SetLayer, bound the vertical range the
 * density blends across.
 */
using UnityEngine;

public class CreativeSurfaceGenerator : LayerGenerator
{
		public static float RoughnessMod = 2.0f;
		/// <summary>
		/// Placed on the top rock cell of a column above the lowest two rows unless the density
		/// there calls for rock or snow. Because the field is static, changing it affects every
		/// instance.
		/// </summary>
		public static ushort climateBlock = (ushort)2;

		#region LayerGenerator Implementation
		override public void GenerateCubes(Segment s,TerrainGenerator parent, PerlinCache cache)
		{
				if (cache == null) {
						Debug.LogError ("Null cache in GenerateCubes!");	
				}
				if (s == null) {
						Debug.LogError ("Null Segment in GenerateCubes!");	
				}
				if (parent == null) {
						Debug.LogError ("Null parent in GenerateCubes!");	
				}
		float[,,] StandardData = null;
				// The noise origin sits two cubes before the segment base on each axis and is
				// masked to a non-negative 30-bit value.
				int sx = (int)((s.baseX - 2L) & 0x3FFFFFFF);
				int sy = (int)((s.baseY - 2L) & 0x3FFFFFFF);
				int sz = (int)((s.baseZ - 2L) & 0x3FFFFFFF);
				
				int xTest = sx;
				int yTest = sy;
				int zTest = sz; 
				
				cache.mbHasContent = false;
				if (cache.mStandard == null) {
						Debug.LogError ("missing standard cache");
				}
				if (cache.mStandard.maData == null) {
						Debug.LogError ("missing standard cache data");	
				}

				StandardData = cache.mStandard.maData;
				parent.PerformPerlinRange (cache.mStandard, xTest, yTest, zTest);

				ushort[,,] laCubes = cache.maCubes;
				ushort[,,] laCubeValue = cache.maCubeValues;
				if (laCubes == null)
						Debug.Log ("Missing laCubes in GenerateCubes in SurfaceGenerator");
				if (laCubeValue == null)
						Debug.Log ("Missing laCubeValues in GenerateCubes in SurfaceGenerator");
		
				long originUnit = WorldScript.mDefaultOffset;
				bool bPartialGen = false;
				bool bFullGen = false;
				
				FloatIntUnion fiu;
				fiu.f = 0.0f;
				fiu.tmp = 0;
				
				long minY = mLayer.minY;
				long maxY = mLayer.maxY;
				long surfaceValueRange = maxY - minY;
				
				for(int ii=0;ii<20;ii++)
				{
						for(int j=0;j<20;j++)
						{
								for(int k=0;k<20;k++)
								{
										ushort lCube = eCubeTypes.Air;
										ushort lValue = 0; // lighting
										// Height relative to the world's offset origin, the same
										// scale that the layer's minY and maxY use.
										long currYPos = s.baseY + k - originUnit;
				
										if(!bPartialGen && !bFullGen)
										{
												float lCombinedPerlin = 1.0f;

												// The blend partner depends on which side of the
												// origin the cell lies: 1.0 below it and 0 above it.
												if(currYPos < 0L)
												{
														lCombinedPerlin = TerrainGenerator.LerpDensity(1.0f, 
		                                                                               cache.mStandard.maData[ii,k,j],
		                                                                               currYPos, minY, -minY);
												}
												else
												{
														lCombinedPerlin = TerrainGenerator.LerpDensity(cache.mStandard.maData[ii,k,j],
		                                                                               0,
		                                                                               currYPos,
		                                                                               0,
		                                                                               maxY);
												}

												// Roughness bands scale the density and choose the
												// cell's value. The scale is continuous across
												// bands: 0 below 0.2, rising as (r - 0.2) × 2 to 0.5
												// at 0.45, flat at 0.5 until 0.55, rising as (r -
												// 0.55) × 6 + 0.5 to 2 at 0.8, and 2 from there up.
												// Each band also sets its own lValue, which is
												// written even for air cells.
												float roughness = SurfaceBiomeGenerator.GetRoughness(ii + s.baseX, j + s.baseZ);
												float intensity = 0;
												lValue = 0xFFF;
												if(roughness < 0.2f)
												{
														intensity = 0;
														lValue = 0xF00;
												}
												if(roughness >= 0.2f && roughness < 0.45f)
												{
														intensity = roughness;
														intensity -= 0.2f;
														intensity *= 2f;
														lValue = 0xFA0;
												}
												if(roughness >= 0.45f && roughness < 0.55f)
												{
														intensity = 0.5f;
														lValue = 0x00F;
												}
												if(roughness >= 0.55f && roughness < 0.8f)
												{
														intensity = roughness;
														intensity -= 0.55f;
														intensity *= 6f;
														intensity += 0.5f;
														lValue = 0xF0F;
												}
												if(roughness >= 0.8f)
												{
														intensity = 2f;
														lValue = 0x0F0;
												}
												lCombinedPerlin *= intensity;

												// The cell is rock when density × scale + 2r - 2h is
												// positive, where h runs from 0 at minY to 1 at
												// maxY. Example: r = 0.6 gives scale 0.8, so a
												// blended density of 0.5 contributes 0.4, plus 1.2.
												// At h = 0.5 the sum is 0.6 (rock); at h = 0.9 it is
												// -0.2 (air). Rougher columns therefore reach
												// higher.
												float y = (float)(currYPos - minY) / (float)surfaceValueRange;
												lCombinedPerlin += (roughness*2);
												lCombinedPerlin -= y*2;
												if(lCombinedPerlin > 0.3f)
												{
														lCube = eCubeTypes.RoughHewnRockOld;
												}
					
												if(lCombinedPerlin > 0f)
												{
														lCube = eCubeTypes.RoughHewnRockOld;
												}
										}
										else if(bFullGen)
										{
												if(currYPos <= 0L)
												{
														lCube = eCubeTypes.RoughHewnRockOld;
												}
										}
										else if(bPartialGen)
										{
												lCube = eCubeTypes.RoughHewnRockOld;
										}
										
										laCubes[ii,k,j] = lCube;
										laCubeValue[ii,k,j] = lValue;
										if(lCube != eCubeTypes.Air)
												cache.mbHasContent = true;
								}
						}
				}
		
				if(!bPartialGen) //only do this for fully generated segments
				{
						// Each column is scanned from the top down, skipping air and water, and
						// only the first other cell is handled. Rock there becomes sand in the two
						// lowest rows. Otherwise it becomes the climate block, replaced by rock
						// above density 0.7 and by snow above 0.725. Any other solid cell ends the
						// scan unchanged.
						int fillDepth = 1;
						for(int ii=0;ii<20;ii++)
						{
								for(int j=0;j<20;j++)
								{
										for(int k=19;k >=0;k--)
										{
												ushort cube = laCubes[ii,k,j];
												if(cube == eCubeTypes.RoughHewnRockOld)
												{
														if(k <= fillDepth)
														{
																laCubes[ii,k,j] = eCubeTypes.Sand;
														}
														else
														{
																laCubes[ii,k,j] = climateBlock;
																if(cache.mStandard.maData[ii, k, j] > 0.7f)
																	laCubes[ii, k, j] = eCubeTypes.RoughHewnRockOld;
																if(cache.mStandard.maData[ii, k, j] > 0.725f)
																	laCubes[ii, k, j] = eCubeTypes.Snow;
														}
														//Fill edges so there isnt a bunch of abrupt drops
														if(k > 1 && laCubes[ii, k - 1, j] == eCubeTypes.RoughHewnRockOld && laCubes[ii, k - 2, j] == eCubeTypes.RoughHewnRockOld)
														{
																// Only the cell directly under the new top changes,
																// and only when it and the cell below it are both
																// rock. The k > 1 test keeps k - 2 in range.
																laCubes[ii,k-1, j] = eCubeTypes.Dirt;
														}
														break;
												}
												else if(cube == eCubeTypes.Air || cube == eCubeTypes.Water) //Air or water
												{
														continue;
												}
												else
												{
														break;
												}
												
										}
								}
						}
				}
		// Runs before water is cleared, so InjectFeatures still counts water as a non-air surface
		// when looking for air above a cell.
		InjectFeatures(parent, s, cache, sx, sy, sz);
				if(!bPartialGen)
				{
						// Every water cell in the segment becomes air once features are placed.
						for(int i = 0; i < 20; i ++)
						{
								for(int j = 0; j < 20; j ++)
								{
										for(int k = 0; k < 20; k ++)
										{
												if(laCubes[i, k, j] == eCubeTypes.Water)
												{
														laCubes[i, k, j] = eCubeTypes.Air;
												}
										}
								}
						}
				}
		}
		
	/// <summary>
	/// Places entities on exposed surfaces in the segment's interior, indices 2..17 on x and z. A
	/// cell qualifies when the cell above it is air, it is not air itself, its standard density
	/// lies strictly between 0.24 and 0.865, and the column's tree-location noise exceeds 0.997.
	/// Each column is scanned top-down without stopping, so one column can receive entities on more
	/// than one ledge.
	/// </summary>
	public void InjectFeatures(TerrainGenerator parent, Segment s, PerlinCache cache, int segmentX, int segmentY, int segmentZ)
	{
				//2D Now!
				parent.PerformPerlinRange(cache.mTreeLocation, segmentX - 5, 0, segmentZ - 5);
				for(int i = 2; i < 18; i ++)
				{
						for(int j = 2; j < 18; j ++)
						{
								for(int k = 17; k >= 2; k --)
								{
										if(cache.maCubes[i, k + 1, j] == eCubeTypes.Air && cache.maCubes[i, k, j] != eCubeTypes.Air && cache.mStandard.maData[i, k, j] > 0.24f && cache.mStandard.maData[i, k, j] < 0.865f)
										{
												float fLocationCheck = 0.997f;
												
												float[,,] data = cache.mTreeLocation.maData;
												if(data[i,0,j] > fLocationCheck)
												{
														float fTreeTypeCheck = parent.PerlinNoise3D(segmentX + i, segmentY + k, segmentZ + j, 1000, 3, 2.0f, 10);
														// The position subtracts 2 so that index 0 maps to
														// base - 2, as in the noise origin. A 3D noise value
														// sampled at the cell is passed along with it.
														GameManager.instance.mInjectionManager.InjectEntity(s, s.baseX + i - 2, s.baseY + k - 2, s.baseZ + j - 2, fTreeTypeCheck);

												}
										}
								}
						}
			
				}
		}
	#endregion
}
