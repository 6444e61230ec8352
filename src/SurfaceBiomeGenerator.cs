/*
 * Picks a surface climate for a segment from two large-scale noise fields sampled at its base X
 * and Z, maps that climate to a block id, and hands cube generation to a newly built surface
 * generator. The block id and a roughness of 2 are written to static fields on
 * CreativeSurfaceGenerator before that generator is created and run. They therefore act as shared
 * global input and stay in place until the next call overwrites them.
 */
using UnityEngine;

public class SurfaceBiomeGenerator : LayerGenerator {

    public SurfaceBiomeGenerator() { }

    public override void GenerateCubes(Segment s, TerrainGenerator parent, PerlinCache cache) {
        // The second coordinate passed is the segment's Z, so temperature and rainfall vary across
        // the horizontal plane only.
        float temp = this.GetTemp(s.baseX, s.baseZ);
        float rain = this.GetRain(s.baseX, s.baseZ);
        // Rain is passed first and temperature second, matching the parameter order.
        eSurfaceBiome biome = this.GetBiomeFromTempAndRain(rain, temp);

        CreativeSurfaceGenerator.RoughnessMod = 2.0f;

        // Reset to 0 so that a biome with no case below is caught by the check at the end instead
        // of keeping the previous segment's block. Error is the only such biome that
        // GetBiomeFromTempAndRain can return.
        CreativeSurfaceGenerator.climateBlock = 0;

        if (biome == eSurfaceBiome.Desert) {
            CreativeSurfaceGenerator.climateBlock = 13;
        }

        if (biome == eSurfaceBiome.Tundra) {
            CreativeSurfaceGenerator.climateBlock = 21;
        }

        if (biome == eSurfaceBiome.Forest) {
            CreativeSurfaceGenerator.climateBlock = 2;
        }

        if (biome == eSurfaceBiome.SeasonalForest) {
            CreativeSurfaceGenerator.climateBlock = 106;
        }

        if (biome == eSurfaceBiome.RainForest) {
            CreativeSurfaceGenerator.climateBlock = 31;
        }

        if (biome == eSurfaceBiome.GrassDesert) {
            CreativeSurfaceGenerator.climateBlock = 101;
        }

        if (biome == eSurfaceBiome.Savanna) {
            CreativeSurfaceGenerator.climateBlock = 38;
        }

        if (biome == eSurfaceBiome.Woods) {
            CreativeSurfaceGenerator.climateBlock = 2;
        }

        if (biome == eSurfaceBiome.Taiga) {
            CreativeSurfaceGenerator.climateBlock = 96;
        }

        if (biome == eSurfaceBiome.Swamp) {
            CreativeSurfaceGenerator.climateBlock = 97;
        }

        if (CreativeSurfaceGenerator.climateBlock == 0) {
            Debug.LogError("Missing ClimateBlock for " + biome.ToString());
        }


        CreativeSurfaceGenerator scg = new CreativeSurfaceGenerator();
        // The surface layer spans Y from -64 to 500. SetLayer has to run before GenerateCubes,
        // because the generator reads its bounds from that layer.
        BiomeLayer testSurfaceLayer = new BiomeLayer(BiomeLayerType.Surface, -64L, 500L, scg);
        scg.SetLayer(testSurfaceLayer);

        scg.GenerateCubes(s, parent, cache);
    }

    private enum eSurfaceBiome {
        Error = 0,
        Desert = 1,
        GrassDesert = 2,
        Tundra = 3,
        Savanna = 4,
        Woods = 5,
        Taiga = 6,
        SeasonalForest = 7,
        Forest = 8,
        RainForest = 9,
        Swamp = 10,
        RockyMountain = 11,
        SnowyMountain = 12,
        Ocean = 13
    }

    /// <summary>
    /// Samples Unity Perlin noise at coordinates taken relative to the world's default offset and
    /// divided by about 745, so temperature changes over hundreds of blocks. Each sample is also
    /// logged.
    /// </summary>
    private float GetTemp(long lX, long lY) {
        float lrX = lX - WorldScript.mDefaultOffset;
        float lrY = lY - WorldScript.mDefaultOffset;

        lrX /= 745.2345f;
        lrY /= 744.2345f;

        float lrTemp = Mathf.PerlinNoise(lrX, lrY);

        Debug.Log("Temp at " + lrX.ToString("F2") + ":" + lrY.ToString("F2") + " is " + lrTemp.ToString("F2"));

        return lrTemp;
    }

    /// <summary>
    /// Works like GetTemp but with a scale near 1245, so rainfall regions are broader, and it does
    /// not log.
    /// </summary>
    private float GetRain(long lX, long lY) {
        float lrX = lX - WorldScript.mDefaultOffset;
        float lrY = lY - WorldScript.mDefaultOffset;

        lrX /= 1245.2345f;
        lrY /= 1246.2345f;

        float lrRain = Mathf.PerlinNoise(lrX, lrY);

        return lrRain;
    }

    /// <summary>
    /// Rainfall selects one of four bands at the thresholds 0.75, 0.5, 0.25 and 0, tested from
    /// highest down, and the first match returns. Within a band, temperature below 0.25 or above
    /// 0.75 picks the cold or hot variant. For example, rain 0.6 with temperature 0.8 gives
    /// SeasonalForest. Error is returned only when rainfall is below zero.
    /// </summary>
    private eSurfaceBiome GetBiomeFromTempAndRain(float lrRain, float lrTemp) {
        eSurfaceBiome lBiome = eSurfaceBiome.Error;

        if (lrRain > 0.75f) {
            //desert-ish

            lBiome = eSurfaceBiome.GrassDesert;
            if (lrTemp < 0.25f) {
                lBiome = eSurfaceBiome.Tundra;
            }
            if (lrTemp > 0.75f) {
                lBiome = eSurfaceBiome.Desert;
            }

            return lBiome;
        }

        if (lrRain > 0.5f) {
            //seasonal forest-ish

            lBiome = eSurfaceBiome.Woods;
            if (lrTemp < 0.25f) {
                lBiome = eSurfaceBiome.Taiga;
            }
            if (lrTemp > 0.75f) {
                lBiome = eSurfaceBiome.SeasonalForest;
            }

            return lBiome;
        }

        if (lrRain > 0.25f) {
            //forest

            lBiome = eSurfaceBiome.Forest;
            if (lrTemp < 0.25f) {
                lBiome = eSurfaceBiome.Taiga;
            }
            if (lrTemp > 0.75f) {
                lBiome = eSurfaceBiome.Savanna;
            }

            return lBiome;
        }

        // In this band only temperatures at or below 0.25 stay RainForest; anything warmer becomes
        // Swamp. For example, rain 0.1 with temperature 0.3 gives Swamp.
        if (lrRain >= 0.0f) {
            //jungle/rainforest

            lBiome = eSurfaceBiome.RainForest;
            if (lrTemp > 0.25f) {
                lBiome = eSurfaceBiome.Swamp;
            }

            return lBiome;
        }

        if (lBiome == eSurfaceBiome.Error) {
            Debug.LogError("Error, R:" + lrRain + ".T:" + lrTemp + " gave error!");
        }

        return lBiome;
    }

    /// <summary>
    /// Samples a broader field than rain or temperature, dividing each offset coordinate by roughly
    /// 5300, and returns the Unity Perlin noise at that point.
    /// </summary>
    public static float GetHeight(long lX, long lY) {
        float lrX = lX - WorldScript.mDefaultOffset;
        float lrY = lY - WorldScript.mDefaultOffset;

        lrX /= 5323.2344f;
        lrY /= 5233.2344f;

        float lrHeight = Mathf.PerlinNoise(lrX, lrY);

        return lrHeight;
    }

    /// <summary>
    /// Uses the same sampling at a scale near 1500 per axis.
    /// </summary>
    public static float GetRoughness(long lX, long lY) {
        float lrX = lX - WorldScript.mDefaultOffset;
        float lrY = lY - WorldScript.mDefaultOffset;

        lrX /= 1523.2345f;
        lrY /= 1513.2345f;

        float lrRoughness = Mathf.PerlinNoise(lrX, lrY);

        return lrRoughness;
    }
}
