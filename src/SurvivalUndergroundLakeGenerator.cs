/*
 * Builds the cubes of an underground lake layer the same way as the cavern generator, but with a
 * magma tint and with every open lower-half cell filled with type 168. Caves run afterward when
 * enabled. Crystal ores with add type 93 are added only for the layer whose bottom is exactly
 * -1160.
 */
using UnityEngine;

public class SurvivalUndergroundLakeGenerator : LayerGenerator {
    
    public static ushort BASE_COLOR = 4095;
    public static ushort MAGMA_CAVERN_COLOR = 3953;
    private CaveGenerator caveGenerator = new CaveGenerator();
    private CrystalOreGenerator crystalOreGenerator = new CrystalOreGenerator();

    public override void SetLayer(BiomeLayer layer) {
        base.SetLayer(layer);
        crystalOreGenerator.SetLayer(layer);
        // Set here alongside the layer, so SetLayer must run before GenerateCubes for the ores to
        // use type 93.
        crystalOreGenerator.mAddType = 93;
    }

    public SurvivalUndergroundLakeGenerator() { }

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

        // The layer is split at halfway, and the upper half mirrors the lower one.
        long lrHalfWay = miHeightDelta / 2;

        ushort lCavernColor = MAGMA_CAVERN_COLOR;

        for (int iX = 0; iX < 20; iX++) {
            for (int iZ = 0; iZ < 20; iZ++) {
                for (int iY = 0; iY < 20; iY++) {
                    ushort lType = 1;
                    ushort lValue = 0;

                    long llSegHeight = s.baseY + iY - lStart - mlMinHeight;

                    float lrDens = 1;
                    // In the lower half, density goes from 1.0 at the bottom toward the noise at
                    // halfway, less 0.3 times the height fraction. The color weight is three times
                    // that fraction, capped at 1.
                    if (llSegHeight < lrHalfWay) {
                        lrDens = TerrainGenerator.LerpDensity(1.0f, perlin[iX, iY, iZ], llSegHeight, 0L, lrHalfWay);
                        float lrHeight = (float)llSegHeight / (float)lrHalfWay;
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

                        // Cells under 0.35 become 168, but the 0.3 check below turns the 0.3 to
                        // 0.35 range into 200. In effect every lower-half cell at or under 0.3 is
                        // 168 and none stays type 1; for example, density 0.32 ends as 200 and 0.2
                        // as 168.
                        if (lrDens < 0.35) {
                            lType = 168;
                        }
                    } else {
                        // The upper half has no 168 fill, so its open cells stay type 1.
                        lrDens = TerrainGenerator.LerpDensity(perlin[iX, iY, iZ], 1.0f, llSegHeight, lrHalfWay, lrHalfWay * 2);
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

                    if (lrDens > 0.3f) {
                        lType = 200;
                    }

                    laCubes[iX, iY, iZ] = lType;
                    laCubeValues[iX, iY, iZ] = lValue;

                    // Type 168 cells also count as content.
                    if (lType != 1) {
                        cache.mbHasContent = true;
                    }
                }
            }
        }

        if (WorldData.meCaveType != WorldData.eCaveType.eNone) {
            caveGenerator.GenerateCaves(s, parent, cache, lStart);
        }

        // Only the layer whose bottom is exactly -1160 gets crystal ores.
        if (mLayer.minY == -1160) {
            crystalOreGenerator.GenerateOres(s, parent, cache, lStart);
        }
    }

}
