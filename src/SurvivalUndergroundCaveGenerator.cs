/*
 * Builds the cubes of an underground cavern layer. Density is pulled toward solid at the layer's
 * bottom and top and left to the noise in between. Cells are painted from a base color at the
 * edges to a cavern color in the middle. A second pass places plants on floors in the lower half,
 * then caves and one of two ore generators run on the same cache grid. SetLayer passes the layer
 * to both ore generators so that they work in the same height range.
 */
using UnityEngine;

public class SurvivalUndergroundCaveGenerator : LayerGenerator {
    
    public static ushort BASE_COLOR = 4095;
    public static ushort FIRST_CAVERN_COLOR = 639;
    public static ushort SECOND_CAVERN_COLOR = 1782;
    private CaveGenerator caveGenerator = new CaveGenerator();
    private CrystalOreGenerator crystalOreGenerator = new CrystalOreGenerator();
    private BioMassOreGenerator bioMassOreGenerator = new BioMassOreGenerator();

    public override void SetLayer(BiomeLayer layer) {
        base.SetLayer(layer);
        crystalOreGenerator.SetLayer(layer);
        bioMassOreGenerator.SetLayer(layer);
    }

    public SurvivalUndergroundCaveGenerator() { }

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
        
        long mlMinHeight = mLayer.minY;
        long mlMaxHeight = mLayer.maxY;

        long miHeightDelta = mlMaxHeight - mlMinHeight;

        // The layer is split at its halfway height, and the upper half mirrors the lower one.
        long lrHalfWay = miHeightDelta / 2;

        ushort lCavernColor = FIRST_CAVERN_COLOR;

        // Layers whose bottom is below -500 use the second cavern color and, at the end, the
        // bio-mass ores instead of the crystal ores.
        if (mLayer.minY < -500) {
            lCavernColor = SECOND_CAVERN_COLOR;
        }

        for (int iX = 0; iX < 20; iX++) {
            for (int iZ = 0; iZ < 20; iZ++) {
                for (int iY = 0; iY < 20; iY++) {
                    ushort lType = 1;
                    ushort lValue = 0;

                    // Height above the layer's bottom, so minY maps to 0.
                    long llSegHeight = s.baseY + iY - lStart - mlMinHeight;

                    float lrDens = 1;
                    // In the lower half, LerpDensity gets 1.0 and the noise over heights 0 to
                    // halfway. Subtracting 0.3 times the height fraction then thins density toward
                    // the middle.
                    if (llSegHeight < lrHalfWay) {
                        lrDens = TerrainGenerator.LerpDensity(1.0f, perlin[iX, iY, iZ], llSegHeight, 0L, lrHalfWay);
                        float lrHeight = (float)llSegHeight / (float)lrHalfWay;
                        lrDens -= (lrHeight * 0.3f);

                        // The color weight is the height fraction times 3, capped at 1, so the
                        // tint reaches the cavern color a third of the way to the middle. For
                        // example, with a halfway of 150, a cell 25 up has a fraction of 1/6 and a
                        // weight of 0.5.
                        lrHeight *= 3.0f;
                        if (lrHeight > 1.0f) {
                            lrHeight = 1.0f;
                        }

                        if (lrHeight > 0.0f) {
                            lValue = PlayerPainter.LerpColor(BASE_COLOR, lCavernColor, lrHeight);
                        } else {
                            lValue = BASE_COLOR;
                        }
                    } else {
                        lrDens = TerrainGenerator.LerpDensity(perlin[iX, iY, iZ], 1.0f, llSegHeight, lrHalfWay, lrHalfWay * 2);
                        // The fraction here is 1 at the middle and 0 at the top, so color and
                        // density thinning mirror the lower half around halfway.
                        float lrHeight = ((float)(llSegHeight - lrHalfWay) / (float)lrHalfWay);
                        lrHeight = 1.0f - lrHeight;
                        lrDens -= (lrHeight * 0.3f);

                        lrHeight *= 3.0f;
                        if (lrHeight > 1.0f) {
                            lrHeight = 1.0f;
                        }

                        if (lrHeight > 0.0f) {
                            lValue = PlayerPainter.LerpColor(BASE_COLOR, lCavernColor, lrHeight);
                        } else {
                            lValue = BASE_COLOR;
                        }
                    }

                    // A color value is set for every cell, including those left as type 1.
                    if (lrDens > 0.3f) {
                        lType = 200;
                    }

                    laCubes[iX, iY, iZ] = lType;
                    laCubeValues[iX, iY, iZ] = lValue;

                    if (lType != 1) {
                        cache.mbHasContent = true;
                    }
                }
            }
        }

        // Plant pass over the lower half only, rebuilding the same density as the fill pass. iY
        // stops at 18 so that the cell above is always in range.
        float lrCutoff = 0.3f;
        for (int iX = 0; iX < 20; iX++) {
            for (int iZ = 0; iZ < 20; iZ++) {
                for (int iY = 0; iY < 19; iY++) {
                    if (cache.maCubes[iX, iY, iZ] == 162) {
                        continue;
                    }

                    long llSegHeight = s.baseY + iY - lStart - mlMinHeight;
                    if (llSegHeight > lrHalfWay) {
                        continue;
                    }

                    float lrDens = TerrainGenerator.LerpDensity(1.0f, perlin[iX, iY, iZ], llSegHeight, 0L, lrHalfWay);
                    float lrHeight = (float)llSegHeight / (float)lrHalfWay;
                    lrDens -= (lrHeight * 0.3f);

                    // A plant (165, value 65535) goes only on a non-open cell with an open cell
                    // above whose density lies in a narrow band just over the 0.3 cutoff, at most
                    // about 0.00009 above it. The log reports denser floor cells, which that band
                    // excludes.
                    if (cache.maCubes[iX, iY + 1, iZ] == 1 && cache.maCubes[iX, iY, iZ] != 1 && lrDens > lrCutoff) {
                        if (lrDens > 0.8f) {
                            Debug.Log("Potential plant in cavern! @ density " + lrDens.ToString("F2"));
                        }
                        float lrMax = 9.00009e-05f;
                        if (lrDens <= lrCutoff + lrMax) {
                            cache.maCubes[iX, iY, iZ] = 165;
                            cache.maCubeValues[iX, iY, iZ] = 65535;
                        }
                    }
                }
            }
        }

        // Caves run after plants are placed, on the same grid.
        if (WorldData.meCaveType != WorldData.eCaveType.eNone) {
            caveGenerator.GenerateCaves(s, parent, cache, lStart);
        }

        if (mLayer.minY < -500) {
            bioMassOreGenerator.GenerateOres(s, parent, cache, lStart);
        } else {
            crystalOreGenerator.GenerateOres(s, parent, cache, lStart);
        }
    }
}
