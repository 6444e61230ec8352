/*
 * Builds terrain data from seeded value noise. A pure integer hash (random) supplies lattice
 * corner values to three standalone samplers (3D, stretched 3D, 2D). It also feeds two routines
 * that fill a PerlinCacheInstance's density grid for a node: plain weighted octave summing, or
 * chained ridge octaves. Each routine rescales its grid by bounds it computes, and
 * PerformPerlinRange picks between them by the cache's method. GenerateSegmentFromPerlin has the
 * segment's biome layer generator fill a PerlinCache, copies the 16³ interior into the segment,
 * derives per-cube face flags from the cache's border, spawns entities and updates segment state
 * and HUD counters.
 */
using System;
using UnityEngine;

// ReSharper disable ForCanBeConvertedToForeach

public class TerrainGenerator
{
	public const int MAGMA_LEVEL = -64;

	public const int doublePerlinBorder = 4;

	public float mrAverageHeight;
	
	/// <summary>
	/// Sums octaves+1 layers of value noise. Layer ii samples the lattice at 2^ii times the zoomed
	/// coordinates, trilinearly blends the eight hashed corners by the fractional position and
	/// weights the result by persistence^ii. Nothing is normalised, so with corners in [-1,1] the
	/// result stays within ±(1+p+…+p^octaves); persistence 0.5 with octaves 2 gives ±1.75.
	/// </summary>
	public float PerlinNoise3D(int lx, int ly, int lz, int seed, int octaves, float persistence, int zoom)
	{
		int lxDiv;
		int lyDiv;
		int lzDiv;
		float denominator1;
		float denominator2;
		float denominator3;
		float denominator4;
		float denominator5;
		float denominator6;
		float denominator7;
		float denominator8;
		float d9;
		float d10;
		float d11;
		float d12;
		float d13;
		float d14;
		float d15;
		float lxFrac;
		float lyFrac;
		float lzFrac;
		int lxDivPlus1;
		int lyDivPlus1;
		int lzDivPlus1;
		float octavePow;
		float localPersistence;
		float retVal = 0;
		// Integer inputs are divided as floats, so lx 10 with zoom 4 gives 2.5, not 2.
		float fX = (float)lx/zoom;
		float fY = (float)ly/zoom;
		float fZ = (float)lz/zoom;
		for (int ii = 0; ii <= octaves; ii++)
		{
			// Frequency doubles per octave; 1<<31 is negative and larger shifts wrap, so octaves
			// above 30 stop doubling.
			octavePow = 1<<ii;
			localPersistence = Mathf.Pow(persistence, ii);

			lxFrac = fX * octavePow;
			lzFrac = fY * octavePow;
			lyFrac = fZ * octavePow;
			
			// FloorToInt rounds toward negative infinity, so -0.5 falls in cell -1 with fraction
			// 0.5 and the blend stays continuous across zero.
			lxDiv = Mathf.FloorToInt(lxFrac);
			lyDiv = Mathf.FloorToInt(lyFrac);
			lzDiv = Mathf.FloorToInt(lzFrac);

			lxDivPlus1 = lxDiv + 1;
			lyDivPlus1 = lyDiv + 1;
			lzDivPlus1 = lzDiv + 1;
			
			// The eight corners of the enclosing lattice cube, each a deterministic hash of seed
			// and corner, so samples sharing a corner see the same value.
			denominator1 = random( seed, lxDiv, lyDiv, lzDiv );
			denominator2 = random( seed, lxDivPlus1, lyDiv, lzDiv );
			denominator3 = random( seed, lxDiv, lyDivPlus1, lzDiv );
			denominator4 = random( seed, lxDivPlus1, lyDivPlus1, lzDiv );
			denominator5 = random( seed, lxDiv, lyDiv, lzDivPlus1 );
			denominator6 = random( seed, lxDivPlus1, lyDiv, lzDivPlus1 );
			denominator7 = random( seed, lxDiv, lyDivPlus1, lzDivPlus1 );
			denominator8 = random( seed, lxDivPlus1, lyDivPlus1, lzDivPlus1 );

			// Blend along x on four edges, then between those pairs, then between the two faces;
			// each fraction already lies in [0,1).
			d9 = Mathf.Lerp( denominator1, denominator2, lxFrac - lxDiv );
			d10 = Mathf.Lerp( denominator3, denominator4, lxFrac - lxDiv );
			d11 = Mathf.Lerp( denominator5, denominator6, lxFrac - lxDiv );
			d12 = Mathf.Lerp( denominator7, denominator8, lxFrac - lxDiv );

			d13 = Mathf.Lerp( d9, d10, lyFrac - lyDiv );
			d14 = Mathf.Lerp( d11, d12, lyFrac - lyDiv );
			
			d15 = Mathf.Lerp( d13, d14, lzFrac - lzDiv);
			retVal += d15 * localPersistence;
		}

		return retVal;
	}

	/// <summary>
	/// Same octave sum as PerlinNoise3D, but x and z are divided by zoomHor and y by zoomVert.
	/// zoomHor 64 with zoomVert 16 gives features four times longer across x and z than along y.
	/// </summary>
	public float PerlinNoiseStretch3D( int lx, int ly, int lz, int seed, int octaves, float persistence, float zoomHor, float zoomVert )
	{
		int lxDiv;
		int lyDiv;
		int lzDiv;
		float denominator1;
		float denominator2;
		float denominator3;
		float denominator4;
		float denominator5;
		float denominator6;
		float denominator7;
		float denominator8;
		float d9;
		float d10;
		float d11;
		float d12;
		float d13;
		float d14;
		float d15;
		float lxFrac;
		float lyFrac;
		float lzFrac;
		int lxDivPlus1;
		int lyDivPlus1;
		int lzDivPlus1;
		float octavePow;
		float localPersistence;
		float retVal = 0;
		// Float zooms allow fractional scales; only the y input uses the vertical zoom.
		float fX = (float)lx/zoomHor;
		float fY = (float)ly/zoomVert;
		float fZ = (float)lz/zoomHor;
		for (int ii = 0; ii <= octaves; ii++)
		{
			octavePow = 1<<ii;
			localPersistence = Mathf.Pow(persistence, ii);

			lxFrac = fX * octavePow;
			lzFrac = fY * octavePow;
			lyFrac = fZ * octavePow;
			
			lxDiv = Mathf.FloorToInt(lxFrac);
			lyDiv = Mathf.FloorToInt(lyFrac);
			lzDiv = Mathf.FloorToInt(lzFrac);

			lxDivPlus1 = lxDiv + 1;
			lyDivPlus1 = lyDiv + 1;
			lzDivPlus1 = lzDiv + 1;
			
			denominator1 = random( seed, lxDiv, lyDiv, lzDiv );
			denominator2 = random( seed, lxDivPlus1, lyDiv, lzDiv );
			denominator3 = random( seed, lxDiv, lyDivPlus1, lzDiv );
			denominator4 = random( seed, lxDivPlus1, lyDivPlus1, lzDiv );
			denominator5 = random( seed, lxDiv, lyDiv, lzDivPlus1 );
			denominator6 = random( seed, lxDivPlus1, lyDiv, lzDivPlus1 );
			denominator7 = random( seed, lxDiv, lyDivPlus1, lzDivPlus1 );
			denominator8 = random( seed, lxDivPlus1, lyDivPlus1, lzDivPlus1 );

			d9 = Mathf.Lerp( denominator1, denominator2, lxFrac - lxDiv );
			d10 = Mathf.Lerp( denominator3, denominator4, lxFrac - lxDiv );
			d11 = Mathf.Lerp( denominator5, denominator6, lxFrac - lxDiv );
			d12 = Mathf.Lerp( denominator7, denominator8, lxFrac - lxDiv );

			d13 = Mathf.Lerp( d9, d10, lyFrac - lyDiv );
			d14 = Mathf.Lerp( d11, d12, lyFrac - lyDiv );
			
			d15 = Mathf.Lerp( d13, d14, lzFrac - lzDiv);
			retVal += d15 * localPersistence;
		}

		return retVal;
	}
	
	/// <summary>
	/// Two-dimensional octave sum: bilinear blend of four hashed corners on the z = 0 lattice
	/// plane, weighted by persistence^ii for ii from 0 through octaves.
	/// </summary>
	public float PerlinNoise2D(int lx, int ly, int seed, float octaves, float persistence, int zoom)
	{
		float total = 0;        
		for (int ii = 0; ii <= octaves; ii++)
		{
			// Because octaves is a float, a fractional bound stops the loop at its floor: octaves
			// 2.5 runs ii 0, 1, 2.
			float octavePow = Mathf.Pow(2, ii);     
			
			float localPersistence = Mathf.Pow(persistence, ii);        
			// Scaled before dividing: lx 3 at ii 2 (factor 4) with zoom 8 gives 1.5.
			float fX = lx * octavePow / zoom;   
			float fY = ly * octavePow / zoom;   
       			
			int x1 = Mathf.FloorToInt(fX);       
			int y1 = Mathf.FloorToInt(fY);      
			
			float denominator1 = random( seed, x1, y1, 0 );               
			float denominator2 = random( seed, x1+1, y1, 0 );
			float denominator3 = random( seed, x1, y1+1, 0 );
			float denominator4 = random( seed, x1+1, y1+1, 0 );

			float errMap1 = Mathf.Lerp( denominator1, denominator2, fX - x1 );
			float errMap2 = Mathf.Lerp( denominator3, denominator4, fX - x1 );

			float errDenominator = Mathf.Lerp( errMap1, errMap2, fY - y1);   
			total += errDenominator * localPersistence;
		}       

		// The octaves+1 weighted terms are divided by octaves; with octaves 0 this float division
		// yields infinity or NaN rather than throwing.
		total /= octaves;

		return total;
    }

	/// <summary>
	/// Stateless hash from seed and integer lattice position to a float. Coordinates are mixed with
	/// distinct multipliers, then scrambled by a shift-xor and a polynomial, relying on int
	/// arithmetic wrapping on overflow. Equal inputs always give equal output, which keeps noise
	/// continuous between separately generated regions.
	/// </summary>
	public static float random(int seed, int x, int y, int z)
	{
		int n = seed + x * 73 + y * 179 + z * 283;
		n = (n << 13) ^ n;
		// Masking with int.MaxValue clears the sign bit, so nn lies in [0, int.MaxValue].
		int nn = (n * (n * n * 60493 + (int)19990303) + (int)1376312589) & int.MaxValue;
		// The divisor is about half of int.MaxValue, so the quotient is in [0, about 2] and the
		// result in about [-1, 1]: nn 0 gives 1 and nn int.MaxValue gives about -1.
		return 1.0f - ((float)nn/1.0737418e+009f);
	}

	/// <summary>
	/// Maps a height within span levels above minHeight onto min..max. With min 0, max 10,
	/// minHeight 100, span 20 and height 105, lerp is 0.25 and the result is 2.5. Mathf.Lerp
	/// clamps, so heights below minHeight return min and heights above minHeight+span return max.
	/// </summary>
	public static float LerpDensity( float min, float max, long height, long minHeight, long span )
	{
		long levelsIn = height - minHeight;
		float lerp = (float)levelsIn / (float)span;
		return Mathf.Lerp(min,max,lerp);
	}
	
	/// <summary>
	/// Fills a segment's cubes, face flags and entities from a PerlinCache, then marks generation
	/// done. Returns false without finishing when the segment is destroyed (checked before and
	/// during the copy), already has entities, cannot get a memory block, or a
	/// NullReferenceException occurs; other exceptions propagate. With a null cache no cubes are
	/// written, but the segment is still marked generated with no faces.
	/// </summary>
	public bool GenerateSegmentFromPerlin( Segment s, PerlinCache perlinCache )
	{
		if (s.mbDestroyed)
			return false;

		if (s.HasEntities())
		{
			Debug.LogError("Segment in perlin already had entities WTFBBQ");
			return false;
		}

		try
		{
			// Counted before any work, so segments that later fail are still included.
			HUDManager.mnSegmentsGenerated++;
			// Assumed solid until an air cube or any flagged facet is found.
			s.mbSegmentIsSolid = true;
			var faces = false;
			if(perlinCache!=null)
			{
				// The segment's biome layer supplies the generator; it writes into perlinCache,
				// and mbHasContent then chooses between the copy below and the empty path.
				var t = BiomeLayer.GetLayer( s );
				t.mGenerator.GenerateCubes( s, this, perlinCache );

				if(perlinCache.mbHasContent)
				{
					if(!s.GetMemoryBlock())
						return false;

					// The cache arrays carry a two-cube border: indexes 2..17 hold the segment's
					// 16 cubes per axis and the ±1 neighbour reads reach 1..18. Smaller arrays
					// would throw IndexOutOfRangeException, which the catch below does not handle.
					var source = perlinCache.maCubes;
					var data = perlinCache.maCubeValues;
					// go cube by cube, converting to true value and generating flags
					var x = 2;
					for(var xx=0;xx<16;xx++)
					{
						var z = 2;
						for(var zz=0;zz<16;zz++)
						{
							var y = 2;

							for(var yy=0;yy<16;yy++)
						 	{
								ushort thisCube = source[x, y, z];
								ushort thisValue = data[x, y, z];

								// Checked per cube so a destroyed segment stops mid-copy; cubes
								// already written stay, and the version is not bumped.
								if (s.mbDestroyed)
									return false;

								if(thisCube == eCubeTypes.Air)
									s.mbSegmentIsSolid = false;

								s.SetCubeTypeNoChecking( xx,yy,zz, thisCube, thisValue );

								// set the flags
								byte thisFlags = 0;
								// Each neighbour accepted by ShouldGenerateFacet sets one bit: 2
								// for y-1, 1 for y+1, 32 for x-1, 16 for x+1, 4 for z-1, 8 for
								// z+1. A cube open above and at x+1 gets 1|16 = 17.
								int cubeCheck;
								cubeCheck = source[x, y - 1, z];
								if (CubeHelper.ShouldGenerateFacet(thisCube, cubeCheck))
									thisFlags |= 2;
								cubeCheck = source[x, y + 1, z];
								if (CubeHelper.ShouldGenerateFacet(thisCube, cubeCheck))
									thisFlags |= 1;
								cubeCheck = source[x - 1, y, z];
								if (CubeHelper.ShouldGenerateFacet(thisCube, cubeCheck))
									thisFlags |= 32;
								cubeCheck = source[x + 1, y, z];
								if (CubeHelper.ShouldGenerateFacet(thisCube, cubeCheck))
									thisFlags |= 16;
								cubeCheck = source[x, y, z - 1];
								if (CubeHelper.ShouldGenerateFacet(thisCube, cubeCheck))
									thisFlags |= 4;
								cubeCheck = source[x, y, z + 1];
								if (CubeHelper.ShouldGenerateFacet(thisCube, cubeCheck))
									thisFlags |= 8;

								// Orientation-using cubes have all facet bits replaced by 1, so
								// each such cube counts as having faces.
								if (CubeHelper.UsesOrientation(thisCube))
									thisFlags = 1;

								// Any nonzero flag makes the whole segment non-solid and records
								// that it has faces.
								if (thisFlags != 0)
								{
									s.mbSegmentIsSolid = false;
									faces = true;
								}

								// Flags are stored only when cube data exists; the cube type was
								// already written above either way.
								if (s.maCubeData != null)
									s.SetFlagsNoChecking( xx,yy,zz, thisFlags );

								// create entity here
								if (CubeHelper.HasEntity(thisCube))
								{
									// Entities are placed at world coordinates (segment base plus
									// local offset), with mbAddFauna and mbAddRoids false.
									EntityManager.instance.CreateSegmentEntityFromCube(s, s.baseX + xx, s.baseY + yy, s.baseZ + zz, thisCube, thisFlags, thisValue, mbAddFauna:false, mbAddRoids:false );
								}

								y++;

							}

							z++;
						}

						x++;

					}

					// A segment with content but no flagged cube is fully enclosed and is counted
					// as solid.
					if (!faces)
						HUDManager.mnSolidSegments++;

				}
				else
				{
					// No content: the segment is marked empty and non-solid, and its memory block
					// is released. Layer types up to Surface in enum order count as sunlit, so
					// reordering BiomeLayerType changes which empty segments are lit.
					s.mbIsEmpty = true;
					s.mbSegmentIsSolid = false;
					if ( t.mType <= BiomeLayerType.Surface )
						s.mbSunLit = true;

					s.DropMemoryBlock();
				}

			}
			
			// Reached from the content path, the empty path and the null-cache case alike.
			s.mnVersion++;
			s.SetIntialGenerationComplete();
			s.mbDoPerlin = false;
			// faces = true indicates this segment is not completely surrounded by opaque blocks
			s.mbPerlinSaysHasFaces = faces;
			s.mbHasFaces = faces;
			// Non-empty segments need lighting; empty ones skip it and are queued for saving
			// instead.
			if(!s.mbIsEmpty)
				s.mbLightingDirty = true;
			else
				s.RequestSave( );

			if(s.mbIsEmpty && s.mbGraphicsDirty)
			{
				// Only logs the unexpected combination; the segment's state is left unchanged.
				Debug.LogError("Bad segment state - empty is "+s.mbIsEmpty+"and dirty is "+s.mbGraphicsDirty);
			}

			return true;
		}
		catch (System.NullReferenceException e)
		{
			// Flags already set, such as mbSegmentIsSolid or the HUD counter, are not rolled back.
			Debug.Log("NullReferenceException: " + e.Message + ":" + e.StackTrace);
			return false;
		}
	}
	
	/// <summary>
	/// Runs the cache's configured method; any other method value leaves the cache untouched.
	/// </summary>
	public void PerformPerlinRange(PerlinCacheInstance cache, int nodeX, int nodeY, int nodeZ)
	{
		if(cache==null)
		{
			Debug.LogError("Cache was null in Perform Perlin Range?");
			return;
		}
		if (cache.mMethod == PerlinCacheConfig.Method.Standard)
			PerformStandardPerlinRange(cache, nodeX, nodeY, nodeZ);
		else if (cache.mMethod == PerlinCacheConfig.Method.MultiRidge)
			PerformMultiRidgePerlinRange(cache, nodeX, nodeY, nodeZ);
	}

	
	/// <summary>
	/// Fills cache.maData for the node at nodeX/Y/Z by summing the cache's octaves, each weighted
	/// by persistence^octave, then rescales every cell by the bounds of that weighted sum.
	/// cache.Generate is called before any octave table is read.
	/// </summary>
	public void PerformStandardPerlinRange(PerlinCacheInstance cache, int nodeX, int nodeY, int nodeZ)
	{
		float denom1;
		float denom2;
		float denom3;
		float denom4;
		float denom5;
		float denom6;
		float denom7;
		float denom8;
		float interpolate12;
		float interpolate34;
		float interpolate56;
		float interpolate78;
		float interpolate1234;
		float interpolate5678;
		int denom2x;
		int denom2y;
		int denom2z;
		float xPropRipoguts;
		float yPropRipoguts;
		float zPropRipoguts;

		float[,,] perlinData = cache.maData;

		float offsetMax = 0f;
		float offsetMin = 0f;

		// Generate original values
		cache.Generate(nodeX, nodeY, nodeZ);
	
		// Bounds of the weighted sum when every corner value lies in [-1,1]: persistence 0.5 with
		// 3 octaves gives offsetMax 1.75 and offsetMin -1.75.
		for(int octave = 0; octave < cache.mnOctaveCount; ++octave)
		{
			float octavePow = Mathf.Pow( cache.mrPersistence, octave );

			offsetMax += octavePow;
			offsetMin -= octavePow;
		}

		for(int octave = 0; octave < cache.mnOctaveCount; ++octave)
		{
			float octavePow = Mathf.Pow( cache.mrPersistence, octave );
			// Each octave holds its corner values, the first and last output index each lattice
			// cell covers on each axis, and a per-output interpolation proportion.
			PerlinOctaveCache currentOctave = cache.mOctaves[octave];

			float[ , , ] cacheValues = currentOctave.mRandomCache;
			int[] xCacheInitial = currentOctave.mnaRandomX;
			int[] yCacheInitial = currentOctave.mnaRandomY;
			int[] zCacheInitial = currentOctave.mnaRandomZ;
			int[] xCacheEnd = currentOctave.mnaRandomXEnd;
			int[] yCacheEnd = currentOctave.mnaRandomYEnd;
			int[] zCacheEnd = currentOctave.mnaRandomZEnd;
			float[] xPropRipogutsArr = currentOctave.mraXProp;
			float[] yPropRipogutsArr = currentOctave.mraYProp;
			float[] zPropRipogutsArr = currentOctave.mraZProp;

			for(int denom1x = 0; denom1x < currentOctave.mnCacheSizeX - 1; ++denom1x)
			{
				// A negative start entry skips the cell on that axis; loops stop one short of the
				// size because each cell also reads its +1 corner.
				if(xCacheInitial[denom1x]>=0)
				{
					for(int denom1y = 0; denom1y < currentOctave.mnCacheSizeY - 1; ++denom1y)
					{
						if(yCacheInitial[denom1y]>=0)
						{
							for(int denom1z = 0; denom1z < currentOctave.mnCacheSizeZ - 1; ++denom1z)
							{
								if(zCacheInitial[denom1z]>=0)
								{
									// Here we don't have any fractions, however and are just using these as integer indicies to the perlin cache array
									int xStart = xCacheInitial[denom1x];
									int yStart = yCacheInitial[denom1y];
									int zStart = zCacheInitial[denom1z];
									int xEnd = xCacheEnd[denom1x];
									int yEnd = yCacheEnd[denom1y];
									int zEnd = zCacheEnd[denom1z];

									denom2x = denom1x + 1;
									denom2y = denom1y + 1;
									denom2z = denom1z + 1;

									denom1 = cacheValues[denom1x,denom1y,denom1z];          // near cache value
									denom2 = cacheValues[denom2x,denom1y,denom1z];    // next x value
									denom3 = cacheValues[denom1x,denom2y,denom1z];    // next y value
									denom4 = cacheValues[denom2x,denom2y,denom1z];// next diagonal
									denom5 = cacheValues[denom1x,denom1y,denom2z];// next z value
									denom6 = cacheValues[denom2x,denom1y,denom2z];// next x-z value
									denom7 = cacheValues[denom1x,denom2y,denom2z];// next y-z value
									denom8 = cacheValues[denom2x,denom2y,denom2z];//last

									// Trilinear interpolation is written as a + (b - a) * t with
									// differences hoisted out of inner loops; the octave weight is
									// folded into origValue and scaledDiff so the z loop needs one
									// multiply-add.
									float diff12 = denom2 - denom1;
									float diff34 = denom4 - denom3;
									float diff56 = denom6 - denom5;
									float diff78 = denom8 - denom7;


									// Octave 0 assigns and later octaves add, so octave 0 must
									// reach every output cell or values from an earlier run
									// remain; the branches are otherwise the same.
									if(octave==0)
									{
										for(int xx=xStart;xx<=xEnd;++xx)
										{
											xPropRipoguts = xPropRipogutsArr[xx]; // For x...
											interpolate12 = denom1 + diff12 * xPropRipoguts;
											interpolate34 = denom3 + diff34 * xPropRipoguts;
											interpolate56 = denom5 + diff56 * xPropRipoguts;
											interpolate78 = denom7 + diff78 * xPropRipoguts;

											float diff34_12 = interpolate34 - interpolate12;
											float diff78_56 = interpolate78 - interpolate56;

											for(int yy=yStart;yy<=yEnd;++yy)
											{
												yPropRipoguts = yPropRipogutsArr[yy];
												interpolate1234 = interpolate12 + diff34_12 * yPropRipoguts;
												interpolate5678 = interpolate56 + diff78_56 * yPropRipoguts;

												float diff_12345678 = (interpolate5678 - interpolate1234);

												float scaledDiff = diff_12345678 * octavePow;
												float origValue =  interpolate1234 * octavePow;

												for( int zz = zStart; zz <= zEnd; ++zz ) // For z...
												{
													zPropRipoguts = zPropRipogutsArr[zz];

													perlinData[ xx, yy, zz ] = origValue + scaledDiff * zPropRipoguts;
												}
											}


										}
									}
									else
									{
										for(int xx=xStart;xx<=xEnd;++xx)
										{
											xPropRipoguts = xPropRipogutsArr[xx]; // For x...
											interpolate12 = denom1 + diff12 * xPropRipoguts;
											interpolate34 = denom3 + diff34 * xPropRipoguts;
											interpolate56 = denom5 + diff56 * xPropRipoguts;
											interpolate78 = denom7 + diff78 * xPropRipoguts;

											float diff34_12 = interpolate34 - interpolate12;
											float diff78_56 = interpolate78 - interpolate56;

											for(int yy=yStart;yy<=yEnd;++yy)
											{
												yPropRipoguts = yPropRipogutsArr[yy];
												interpolate1234 = interpolate12 + diff34_12 * yPropRipoguts;
												interpolate5678 = interpolate56 + diff78_56 * yPropRipoguts;

												float diff_12345678 = (interpolate5678 - interpolate1234);

												float scaledDiff = diff_12345678 * octavePow;
												float origValue =  interpolate1234 * octavePow;

												for( int zz = zStart; zz <= zEnd; ++zz ) // For z...
												{
													zPropRipoguts = zPropRipogutsArr[zz];

													perlinData[ xx, yy, zz ] += origValue + scaledDiff * zPropRipoguts;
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
		}

		// Maps [offsetMin, offsetMax] onto [0,1] over the whole grid: with bounds ±1.75, a sum of
		// 0 becomes 0.5 and 1.75 becomes 1.
		float invMax = 1 / (offsetMax - offsetMin);
		
		for(int x = 0; x < cache.mnXSize; ++x)
		{
			for(int y = 0; y < cache.mnYSize; ++y)
			{
				for( int z = 0; z < cache.mnZSize; ++z)
				{
					perlinData[ x, y, z ] = (perlinData[ x, y, z ]-offsetMin)*invMax;
				}
			}
		}
	}


	/// <summary>
	/// Ridged octave fill. Each octave's trilinear noise n becomes (offset - |n|)^2; octave 0
	/// stores that value, and each later octave adds its ridge value times the previous octave's at
	/// the same cell, held in cache.maPrevDensity. Output ranges come from lattice coordinates and
	/// zoom rather than per-octave tables, then the grid is rescaled by bounds of that chained sum.
	/// </summary>
	public void PerformMultiRidgePerlinRange(PerlinCacheInstance cache, int nodeX, int nodeY, int nodeZ)
	{
		float denom1;
		float denom2;
		float denom3;
		float denom4;
		float denom5;
		float denom6;
		float denom7;
		float denom8;
		float interpolate12;
		float interpolate34;
		float interpolate56;
		float interpolate78;
		float interpolate1234;
		float interpolate5678;
		int denom2x;
		int denom2y;
		int denom2z;
		float xPropRipoguts;
		float yPropRipoguts;
		float zPropRipoguts;

		float[,,] perlinData = cache.maData;
		float[,,] origData = cache.maPrevDensity;

		float offset = cache.mrOffset;

		// Generate original values
		cache.Generate(nodeX, nodeY, nodeZ);
		float total2 = 0;
		float total3 = 0;
		float freqMin = 1f;
		float freqMax = 1f; 
	
		for(int octave = 0; octave < cache.mnOctaveCount; ++octave)
		{
			float octaveStep = 1 << octave;
			float octavePow = Mathf.Pow( cache.mrPersistence, octave );
			octavePow = 1f;
			PerlinOctaveCache currentOctave = cache.mOctaves[octave];

			float[ , , ] cacheValues = currentOctave.mRandomCache;
			
			// total2 and total3 accumulate chained products of offset^2 and (offset-1)^2, the
			// ridge values at |n| 0 and 1; for offset ≥ 1 and |n| ≤ 1 they bound the sum. Offset
			// 1.5 with 2 octaves gives total2 2.25 + 5.0625 = 7.3125 and total3 0.25 + 0.0625 =
			// 0.3125.
			freqMin = offset*offset*octavePow*freqMin;
            freqMax = (offset-1)*(offset-1)*octavePow*freqMax;
            total2 += freqMin;
            total3 += freqMax;

			for(int denom1x = 0; denom1x < currentOctave.mnCacheSizeX - 1; ++denom1x)
			{
				for(int denom1y = 0; denom1y < currentOctave.mnCacheSizeY - 1; ++denom1y)
				{
					for(int denom1z = 0; denom1z < currentOctave.mnCacheSizeZ - 1; ++denom1z)
					{

						// Lattice coordinate of the cell's low corner in octave space; dividing by
						// 2^octave and multiplying by the zoom gives its first output index in
						// world cells.
						int xStart  = currentOctave.mnFloorX + denom1x;
						int yStart  = currentOctave.mnFloorY + denom1y;
						int zStart  = currentOctave.mnFloorZ + denom1z;

						float xStartFrac = xStart/octaveStep;
						float yStartFrac = yStart/octaveStep;
						float zStartFrac = zStart/octaveStep;

						int xCacheStart = (int)(xStartFrac*cache.mnZoomX);
						int yCacheStart = (int)(yStartFrac*cache.mnZoomY);
						int zCacheStart = (int)(zStartFrac*cache.mnZoomZ);

						int xEnd = xStart+1;
						int yEnd = yStart+1;
						int zEnd = zStart+1;

						float xEndFrac = xEnd/octaveStep;
						float yEndFrac = yEnd/octaveStep;
						float zEndFrac = zEnd/octaveStep;

						// Octave 1, zoom 32, lattice x 5 to 6: 2.5*32 = 80 to 3*32 = 96; with
						// nodeX 64 the cell covers local 16 through 31, the end minus one keeping
						// the next cell's start from being written twice.
						int xCacheEnd = (int)(xEndFrac*cache.mnZoomX);
						int yCacheEnd = (int)(yEndFrac*cache.mnZoomY);
						int zCacheEnd = (int)(zEndFrac*cache.mnZoomZ);

						int xCacheStart2 = xCacheStart - nodeX;
						int yCacheStart2 = yCacheStart - nodeY;
						int zCacheStart2 = zCacheStart - nodeZ;

						// Unclamped starts and ends are kept so proportions span the full cell
						// even when the written range is clipped to the node.
						int xCacheStart3 = xCacheStart2;
						int yCacheStart3 = yCacheStart2;
						int zCacheStart3 = zCacheStart2;

						if(xCacheStart2<0)
							xCacheStart2 = 0;
						if(yCacheStart2<0)
							yCacheStart2 = 0;
						if(zCacheStart2<0)
							zCacheStart2 = 0;

						int xCacheEnd2 = xCacheEnd - nodeX - 1;
						int yCacheEnd2 = yCacheEnd - nodeY - 1;
						int zCacheEnd2 = zCacheEnd - nodeZ - 1;

						int xCacheEnd3 = xCacheEnd2;
						int yCacheEnd3 = yCacheEnd2;
						int zCacheEnd3 = zCacheEnd2;

						if(xCacheEnd2>=cache.mnXSize)
							xCacheEnd2 = cache.mnXSize -1;
						if(yCacheEnd2>=cache.mnYSize)
							yCacheEnd2 = cache.mnYSize -1;
						if(zCacheEnd2>=cache.mnZSize)
							zCacheEnd2 = cache.mnZSize -1;

						// Cells whose clipped range is empty lie outside this node and are
						// skipped.
						if(xCacheStart2<=xCacheEnd2 && yCacheStart2<=yCacheEnd2
							&& zCacheStart2<=zCacheEnd2)
						{
						denom2x = denom1x + 1;
						denom2y = denom1y + 1;
						denom2z = denom1z + 1;

						denom1 = cacheValues[denom1x,denom1y,denom1z];          // near cache value
						denom2 = cacheValues[denom2x,denom1y,denom1z];    // next x value
						denom3 = cacheValues[denom1x,denom2y,denom1z];    // next y value
						denom4 = cacheValues[denom2x,denom2y,denom1z];// next diagonal
						denom5 = cacheValues[denom1x,denom1y,denom2z];// next z value
						denom6 = cacheValues[denom2x,denom1y,denom2z];// next x-z value
						denom7 = cacheValues[denom1x,denom2y,denom2z];// next y-z value
						denom8 = cacheValues[denom2x,denom2y,denom2z];//last
						// Step per output cell, reaching exactly 1 at the cell's last index: 1/(31
						// - 16) = 1/15 in the example above.
						float xDiff = 1.0f/(xCacheEnd3 - xCacheStart3);
						float yDiff = 1.0f/(yCacheEnd3 - yCacheStart3);
						float zDiff = 1.0f/(zCacheEnd3 - zCacheStart3);

						float diff12 = denom2 - denom1;
						float diff34 = denom4 - denom3;
						float diff56 = denom6 - denom5;
						float diff78 = denom8 - denom7;


						if(octave==0)
						{
							for(int xx=xCacheStart2;xx<=xCacheEnd2;++xx)
							{
								xPropRipoguts = (xx-xCacheStart3)*xDiff; // For x...
								interpolate12 = denom1 + diff12 * xPropRipoguts;
								interpolate34 = denom3 + diff34 * xPropRipoguts;
								interpolate56 = denom5 + diff56 * xPropRipoguts;
								interpolate78 = denom7 + diff78 * xPropRipoguts;

								float diff34_12 = interpolate34 - interpolate12;
								float diff78_56 = interpolate78 - interpolate56;

								for(int yy=yCacheStart2;yy<=yCacheEnd2;++yy)
								{
									yPropRipoguts = (yy-yCacheStart3)*yDiff;
									interpolate1234 = interpolate12 + diff34_12 * yPropRipoguts;
									interpolate5678 = interpolate56 + diff78_56 * yPropRipoguts;

									float diff_12345678 = (interpolate5678 - interpolate1234);

									for( int zz = zCacheStart2; zz <= zCacheEnd2; ++zz ) // For z...
									{
										zPropRipoguts = (zz-zCacheStart3)*zDiff;

										float newValue = interpolate1234 + diff_12345678 * zPropRipoguts;
										// Ridge transform: |n| near 0 gives the peak offset^2;
										// offset 1.5 with n -0.2 gives 1.3^2 = 1.69.
										newValue = newValue < 0 ? -newValue : newValue;
										newValue = offset - newValue;
										newValue *= newValue;

										// Octave 0 overwrites both grids, so it must cover every
										// node cell for later octaves to read valid previous
										// values.
										perlinData[ xx, yy, zz ] = newValue * octavePow;
										origData[ xx, yy, zz ] = newValue;
									}
								}


							}
						}
						else {
							for(int xx=xCacheStart2;xx<=xCacheEnd2;++xx)
							{
								xPropRipoguts = (xx-xCacheStart3)*xDiff; // For x...
								interpolate12 = denom1 + diff12 * xPropRipoguts;
								interpolate34 = denom3 + diff34 * xPropRipoguts;
								interpolate56 = denom5 + diff56 * xPropRipoguts;
								interpolate78 = denom7 + diff78 * xPropRipoguts;

								float diff34_12 = interpolate34 - interpolate12;
								float diff78_56 = interpolate78 - interpolate56;

								for(int yy=yCacheStart2;yy<=yCacheEnd2;++yy)
								{
									yPropRipoguts = (yy-yCacheStart3)*yDiff;
									interpolate1234 = interpolate12 + diff34_12 * yPropRipoguts;
									interpolate5678 = interpolate56 + diff78_56 * yPropRipoguts;

									float diff_12345678 = (interpolate5678 - interpolate1234);

									for( int zz = zCacheStart2; zz <= zCacheEnd2; ++zz ) // For z...
									{
										zPropRipoguts = (zz-zCacheStart3)*zDiff;

										float newValue = interpolate1234 + diff_12345678 * zPropRipoguts;
										newValue = newValue < 0 ? -newValue : newValue;
										newValue = offset - newValue;
										newValue *= newValue;

										// The previous octave's ridge value is read here before
										// being replaced below, so this order must stay.
										perlinData[ xx, yy, zz ] = perlinData[ xx, yy, zz ] +  newValue*octavePow*origData[ xx, yy, zz];
										origData[ xx, yy, zz ] = newValue;
									}
								}
							}
						}
					}
					}
				}
			}
			

		}

		// Rescales [total3, total2] onto [0,1]; with 0.3125 and 7.3125, invMax is 1/7 and a sum of
		// 3.8125 becomes 0.5.
		float invMax = (1/(total2-total3));
		for(int x = 0; x < cache.mnXSize; ++x) {
			for(int y = 0; y < cache.mnYSize; ++y) {
				for( int z = 0; z < cache.mnZSize; ++z)
				{
					perlinData[x,y,z] = (perlinData[x,y,z]-total3)*invMax;
				}
			}
		}
	}
	
}
