/*
 * Builds the cubes of a surface segment from 3D density noise. It flattens the terrain around the
 * world origin column into a spawn area, turns density into rock with banded paint values, runs
 * caves and ores, dresses the top solid cell of each column, places plants and entities, and
 * finally settles water markers. Every pass works on the same 20x20x20 cube and value grids in the
 * PerlinCache, so each one sees the results of those before it and the order matters. GenTrees
 * separately computes a spaced-out 26x26 tree candidate grid from three 2D noise fields.
 */
using UnityEngine;
using System;

public class SurvivalSurfaceGenerator : LayerGenerator {

    private CaveGenerator caveGenerator = new CaveGenerator();
    private OreGenerator oreGenerator = new OreGenerator();
    
    public SurvivalSurfaceGenerator() { }

    public override void GenerateCubes(Segment s, TerrainGenerator parent, PerlinCache cache) {
        if (cache == null) {
            Debug.LogError("Null cache in GenerateCubes!");
        }

        if (s == null) {
            Debug.LogError("Null Segment in GenerateCubes!");
        }

        if (parent == null) {
            Debug.LogError("Null parent in GenerateCubes!");
        }

        float[,,] perlin = null;

        // Subtracting the 2-cell border lines noise index 0 up with cube index 0. The mask keeps
        // the low 30 bits, so the value is non-negative and fits in an int even for negative
        // segment positions.
        int segmentPerlinX = (int)((s.baseX - 2) & 0x3fffffff); //1073741824 - 1 == 0x3fffffff
        int segmentPerlinY = (int)((s.baseY - 2) & 0x3fffffff);
        int segmentPerlinZ = (int)((s.baseZ - 2) & 0x3fffffff);

        int x = segmentPerlinX;
        int y = segmentPerlinY;
        int z = segmentPerlinZ;

        cache.mbHasContent = false;

        if (cache.mStandard == null) {
            Debug.LogError("missing standard cache");
        }

        if (cache.mStandard.maData == null) {
            Debug.LogError("missing standard cache data");
        }
        perlin = cache.mStandard.maData;

        // Fills the standard noise field for the 20-cell block that starts at the bordered corner;
        // everything below reads from it.
        parent.PerformPerlinRange(cache.mStandard, x, y, z);
        ushort[,,] laCubes = cache.maCubes;
        ushort[,,] laCubeValues = cache.maCubeValues;

        if (laCubes == null) {
            Debug.Log("Missing laCubes in GenerateCubes in SurfaceGenerator");
        }

        if (laCubeValues == null) {
            Debug.Log("Missing laCubeValues in GenerateCubes in SurfaceGenerator");
        }

        long lStart = WorldScript.mDefaultOffset;

        bool firstRock = false;
        bool firstMass = false;

        FloatIntUnion lfiu;
        lfiu.f = 0.0f;
        lfiu.tmp = 0;


        long mlMinHeight = mLayer.minY;
        long mlMaxHeight = mLayer.maxY;

        long miHeightDelta = mlMaxHeight - mlMinHeight;

        // Within 16 blocks of the origin column the noise is pinned to 0.535. Between 16 and 32
        // blocks it is blended back to the raw noise, giving a flat spawn area with a smooth rim.
        float lrBeachSize = 16;
        float lrLandSize = 32;

        float lrBeachSize2 = Mathf.Pow(lrBeachSize, 2);
        float lrLandSize2 = Mathf.Pow(lrLandSize, 2);

        for (int iX = 0; iX < 20; iX++) {
            for (int iZ = 0; iZ < 20; iZ++) {
                for (int iY = 0; iY < 20; iY++) {
                    long llX = s.baseX + iX - 2;
                    long llY = s.baseY + iY - 2;
                    long llZ = s.baseZ + iZ - 2;

                    long llcX = llX - lStart;
                    long llcY = llY - lStart;
                    long llcZ = llZ - lStart;

                    // Squared horizontal distance from the origin column, compared against squared
                    // radii so that most cells need no square root.
                    float lrDist2 = Mathf.Pow(llcX, 2) + Mathf.Pow(llcZ, 2);

                    if (lrDist2 < lrBeachSize2) {
                        perlin[iX, iY, iZ] = 0.535f;
                    } else if (lrDist2 < lrLandSize2) {
                        float lrDist = Mathf.Sqrt(lrDist2);
                        float lrDeltaSize = lrLandSize - lrBeachSize;

                        // Both branches give 0.535 at 16 blocks and the raw value at 32. For
                        // example, at 24 blocks the weight is 0.5, so a raw 0.7 becomes 0.6175 and
                        // a raw 0.4 becomes 0.4675.
                        if (perlin[iX, iY, iZ] > 0.535f) {
                            float lrInterp = (lrDist - lrBeachSize);
                            perlin[iX, iY, iZ] = Mathf.Lerp(0.535f, perlin[iX, iY, iZ], lrInterp / lrDeltaSize);
                        } else {
                            float lrInterp = lrLandSize - lrDist;
                            perlin[iX, iY, iZ] = Mathf.Lerp(perlin[iX, iY, iZ], 0.535f, lrInterp / lrDeltaSize);
                        }
                    }

                    ushort lType = 1;
                    ushort lValue = 0;

                    long llSegHeight = s.baseY + iY - lStart;

                    // Below height zero, LerpDensity is given 1.0 and the noise as its end values
                    // over the range minY to -minY. Above zero it is given the noise and 0.0 over
                    // the range 0 to maxY.
                    float lrDens = 1;
                    if (llSegHeight < 0) {
                        lrDens = TerrainGenerator.LerpDensity(1.0f, perlin[iX, iY, iZ], llSegHeight, mlMinHeight, -mlMinHeight);

                        if (firstRock) {
                            lrDens = 1.0f;
                        }
                    } else {
                        lrDens = TerrainGenerator.LerpDensity(perlin[iX, iY, iZ], 0.0f, llSegHeight, 0L, mlMaxHeight);

                        if (firstRock) {
                            lrDens = 0.0f;
                        }
                    }

                    // Height as a fraction of the layer, 0 at minY and 1 at maxY. Subtracting
                    // twice that fraction makes high cells much less likely to pass the 0.3
                    // threshold; for example, a cell halfway up loses 1.0 of density.
                    float lrHeight = (float)(llSegHeight - mlMinHeight) / (float)miHeightDelta;

                    lrDens -= (lrHeight * 2.0f);

                    // Density above 0.3 gives type 199. Every other cell stays type 1, which the
                    // later passes treat as open.
                    if (lrDens > 0.3f) {
                        lType = 199;

                        // Headless servers get a fixed value halfway between the two color
                        // endpoints and skip the sine work.
                        if (PersistentSettings.mbHeadlessServer) {
                            lValue = PlayerPainter.LerpColor(2191, 3581, 0.5f);
                        } else {

                            // Two sine terms over position give diagonal bands. Each term lies
                            // between 0 and 0.5, so their sum lies between 0 and 1; density is
                            // then added and the total capped at 1. Base coordinates are taken
                            // modulo 256000 to keep the float argument small.
                            float lrX = (s.baseX % 256000 + iX) / 1.6f;
                            lrX += (s.baseY % 256000 + iY) / 4.25f;
                            lrX += (s.baseZ % 256000 + iZ) / 1.2f;
                            float lrLerp = ((float)Mathf.Sin(lrX) + 1) / 4;
                            lrX = (s.baseX % 256000 + iX) / 1.45f;
                            lrX += (s.baseZ % 256000 + iZ) / 1.75f;
                            lrLerp += ((float)Mathf.Sin(lrX) + 1) / 4;

                            lrLerp += lrDens;
                            if (lrLerp > 1) {
                                lrLerp = 1;
                            }

                            lValue = PlayerPainter.LerpColor(2191, 3581, lrLerp);
                        }
                    }

                    laCubes[iX, iY, iZ] = lType;
                    laCubeValues[iX, iY, iZ] = lValue;

                    // Any cell other than type 1 marks the segment as having content.
                    if (lType != 1) {
                        cache.mbHasContent = true;
                    }
                }
            }
        }

        // Caves and ores run after the density fill and before surface dressing, so the top-cell
        // pass below sees the carved result.
        if (WorldData.meCaveType != WorldData.eCaveType.eNone) {
            caveGenerator.GenerateCaves(s, parent, cache, lStart);
        }

        oreGenerator.GenerateOres(s, parent, cache, lStart);

        // For each column, scans down from the top to the first cell that is not type 1 and
        // replaces only that cell. At y 0 or 1 it becomes 13; higher up it becomes 21, upgraded to
        // 199 when the noise there exceeds 0.7 and to 3 above 0.725. If the two cells under it are
        // both 199, the upper of them becomes 4.
        if (!firstMass) {
            float lrSandDepth = 1;
            ushort liOffType = 21;
            for (int iX = 0; iX < 20; iX++) {
                for (int iZ = 0; iZ < 20; iZ++) {
                    for (int iY = 19; iY >= 0; iY--) {

                        ushort lType = laCubes[iX, iY, iZ];

                        if (lType != 1) {
                            if (iY <= lrSandDepth) {
                                laCubes[iX, iY, iZ] = 13;
                            } else {
                                laCubes[iX, iY, iZ] = liOffType;
                                if (cache.mStandard.maData[iX, iY, iZ] > 0.7f) {
                                    laCubes[iX, iY, iZ] = 199;
                                }
                                if (cache.mStandard.maData[iX, iY, iZ] > 0.725f) {
                                    laCubes[iX, iY, iZ] = 3;
                                }
                            }

                            if (iY > 1 && laCubes[iX, iY - 1, iZ] == 199 && laCubes[iX, iY - 2, iZ] == 199) {
                                laCubes[iX, iY - 1, iZ] = 4;
                            }

                            break;
                        } else if (lType == 1) {
                            continue;
                        } else if (lType == 62) {
                            continue;
                        }
                        break;
                    }
                }
            }
        }



        // Entities and plants are kept 21 blocks from the origin column, 5 past the radius that is
        // fully flattened.
        InjectFeatures(parent, s, cache, segmentPerlinX, segmentPerlinY, segmentPerlinZ, lrBeachSize + 5);



        // At most one water marker 62 is promoted to 63. If cell [2,2,2] at the segment's base
        // corner is 62, that cell is promoted. Otherwise the first 62 found on the bottom layer,
        // scanning interior columns 2 to 17, is promoted.
        if (!firstRock && !firstMass) {
            if (laCubes[2, 2, 2] == 62) {
                laCubes[2, 2, 2] = 63;
            } else {
                bool lbWaterInjected = false;
                for (int iX = 2; iX < 18; iX++) {
                    for (int iZ = 2; iZ < 18; iZ++) {
                        if (laCubes[iX, 0, iZ] == 62) {
                            laCubes[iX, 0, iZ] = 63;
                            lbWaterInjected = true;
                            break;
                        }
                    }

                    // The inner break only leaves the Z loop, so this flag is needed to stop the X
                    // loop as well.
                    if (lbWaterInjected) {
                        break;
                    }
                }
            }
        }

        // Any 62 still left after promotion is cleared to type 1.
        if (!firstMass) {
            for (int iX = 0; iX < 20; iX++) {
                for (int iZ = 0; iZ < 20; iZ++) {
                    for (int iY = 0; iY < 20; iY++) {
                        if (laCubes[iX, iY, iZ] == 62) {
                            laCubes[iX, iY, iZ] = 1;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the 2D tree location noise, sampled from 5 cells before the bordered corner, as a score
    /// for each column. For each of the 16x16 interior columns outside primarySpawnAdjustDistance
    /// of the origin, it walks Y from 17 down to 2 and tests each cell against the cells above and
    /// below it.
    /// </summary>
    public void InjectFeatures(TerrainGenerator parent, Segment s, PerlinCache cache, int segmentPerlinX, int segmentPerlinY, int segmentPerlinZ, float primarySpawnAdjustDistance) {
        parent.PerformPerlinRange(cache.mTreeLocation, segmentPerlinX - 5, 0, segmentPerlinZ - 5);

        float[,,] data = cache.mTreeLocation.maData;

        float lrDistOffset2 = Mathf.Pow(primarySpawnAdjustDistance, 2);

        for (int i = 2; i < 18; i++) {
            for (int j = 2; j < 18; j++) {
                long llX = s.baseX + i - 2;
                long llZ = s.baseZ + j - 2;

                long llcX = llX - WorldScript.mDefaultOffset;
                long llcZ = llZ - WorldScript.mDefaultOffset;

                float lrDist2 = Mathf.Pow(llcX, 2) + Mathf.Pow(llcZ, 2);

                // With a distance of 21 the squared limit is 441, so a column 10 and 15 blocks
                // from the origin (100 + 225 = 325) is skipped.
                if (lrDist2 < lrDistOffset2) {
                    continue;
                }

                for (int k = 17; k >= 2; k--) {
                    // An open cell above a non-open one gets block 165 with value 65535 when the
                    // column score exceeds 0.9965. This can happen at several heights in one
                    // column when the column has overhangs.
                    if (cache.maCubes[i, k - 1, j] != 1 && cache.maCubes[i, k, j] == 1) {
                        float lrCutoff = 0.9965f;
                        if (data[i, 0, j] > lrCutoff) {
                            cache.maCubes[i, k, j] = 165;
                            cache.maCubeValues[i, k, j] = 65535;
                        }
                    }

                    // A non-open cell with an open cell above, not itself 165, and with standard
                    // noise between 0.24 and 0.565 gets an entity when the score passes the lower
                    // 0.9935 cutoff. Because Y runs downward, a 165 placed one step earlier sits
                    // directly above the next cell, so no entity is injected right under a new
                    // plant.
                    if (cache.maCubes[i, k + 1, j] == 1 && cache.maCubes[i, k, j] != 1 && cache.maCubes[i, k, j] != 165 && cache.mStandard.maData[i, k, j] > 0.24f && cache.mStandard.maData[i, k, j] < 0.565f) {
                        float lrCutoff = 0.9935f;
                        if (data[i, 0, j] > lrCutoff) {
                            // The cell's 3D noise value goes to the injection manager together
                            // with the cell's world coordinates, with the 2-cell border removed.
                            float result = parent.PerlinNoise3D(segmentPerlinX + i, segmentPerlinY + k, segmentPerlinZ + j, 1000, 3, 2.0f, 10);

                            GameManager.instance.mInjectionManager.InjectEntity(s, s.baseX + i - 2, s.baseY + k - 2, s.baseZ + j - 2, result);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fills three 2D noise fields over a 26-cell square (the 16-cell segment plus 5 on each side)
    /// and returns them, along with the cache's candidate grid, through the ref parameters. It
    /// marks a candidate where both location fields beat a threshold that depends on density, then
    /// thins the candidates in the central 16x16.
    /// </summary>
    private void GenTrees(TerrainGenerator parent, PerlinCache cache, int segmentX, int segmentZ, ref bool[,] treeLocations, ref float[,,] treeDensity, ref float[,,] treeLocation, ref float[,,] treeLocation2) {
        if (cache == null) {
            Debug.LogError("Cache is null?");
        }

        if (cache.mTreeDensity == null) {
            Debug.LogError("mTreeDensity is null?");
        }

        if (cache.mTreeLocation == null) {
            Debug.LogError("mTreeLocation is null?");
        }

        if (cache.mTreeLocation2 == null) {
            Debug.LogError("mTreeLocation2 is null?");
        }

        parent.PerformPerlinRange(cache.mTreeDensity, segmentX - 5, 0, segmentZ - 5);
        parent.PerformPerlinRange(cache.mTreeLocation, segmentX - 5, 0, segmentZ - 5);
        parent.PerformPerlinRange(cache.mTreeLocation2, segmentX - 5, 0, segmentZ - 5);

        int liWidth = 26;   //16+5*2
        treeLocations = cache.mabTreeLocations;

        treeDensity = cache.mTreeDensity.maData;
        treeLocation = cache.mTreeLocation.maData;
        treeLocation2 = cache.mTreeLocation2.maData;

        Array.Clear(treeLocations, 0, liWidth * liWidth);

        // The tree level lowers the base threshold: 0.95 for few, 0.9 for normal, 0.8 for many and
        // 0.75 for forest. Any other level keeps 1.0.
        float lrDensityTreeBase = 1.0f;
        if (WorldData.meTreeLevel == WorldData.eTreeLevel.eFew) {
            lrDensityTreeBase *= 0.95f;
        } else if (WorldData.meTreeLevel == WorldData.eTreeLevel.eNormal) {
            lrDensityTreeBase *= 0.9f;
        } else if (WorldData.meTreeLevel == WorldData.eTreeLevel.eMany) {
            lrDensityTreeBase *= 0.8f;
        } else if (WorldData.meTreeLevel == WorldData.eTreeLevel.eForest) {
            lrDensityTreeBase *= 0.75f;
        }

        float lrDensityTreeMod = 1 - lrDensityTreeBase;

        for (int i = 0; i < liWidth; i++) {
            for (int j = 0; j < liWidth; j++) {
                // The threshold rises from the base toward 1 as density falls. For example, at the
                // normal level (base 0.9, mod 0.1) a density of 0.3 gives 0.9 + 0.7 * 0.1 = 0.97,
                // and both location noises must exceed it.
                float lrDensityTree2 = lrDensityTreeBase + (1 - treeDensity[i, 0, j]) * lrDensityTreeMod;
                if (treeLocation[i, 0, j] > lrDensityTree2 && treeLocation2[i, 0, j] > lrDensityTree2) {
                    treeLocations[i, j] = true;
                }
            }
        }

        // Each candidate scans the 11x11 window around it and is cleared if any set cell there has
        // a smaller row or column index. The 5-cell margin keeps the window inside the 26-cell
        // grid. The break ends only the innermost loop; further hits would just clear the same
        // cell again.
        for (int i = 5; i < 16 + 5; i++) {
            for (int j = 5; j < 16 + 5; j++) {
                if (treeLocations[i, j] == true) {
                    for (int a = i - 5; a <= i + 5; a++) {
                        for (int b = j - 5; b <= j + 5; b++) {
                            if (a < i || b < j) {
                                if (treeLocations[a, b]) {
                                    treeLocations[i, j] = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
