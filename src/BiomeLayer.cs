/*
 * Divides the world's height into named bands, each with the generator that fills segments in it.
 * LoadBiomeLayers builds the static list from the top down, choosing creative or survival
 * generators from the game mode. The constructor hands each layer to its own generator. GetLayer
 * then maps a segment's base height onto the first band that contains it.
 */
using System.Collections.Generic;

public class BiomeLayer
{
    /// <summary>
    /// Cavern bounds shared by both layouts. Each ceiling lies above its floor, and a band runs
    /// from its floor (minY) up to its ceiling (maxY).
    /// </summary>
    public const int CavernColdCeiling = -200;
    public const int CavernColdFloor = -280;
    public const int Cavern2Ceiling = -480;
    public const int Cavern2Floor = -640;
    public const int CavernMagmaCeiling = -1000;
    public const int CavernMagmaFloor = -1160;

    /// <summary>
    /// Null until LoadBiomeLayers runs, and GetLayer depends on it.
    /// </summary>
    public static List<BiomeLayer> Layers;

    public BiomeLayerType mType;
    public List<Biome> mBiomes;
    /// <summary>
    /// GetLayer treats minY as inclusive and maxY as exclusive.
    /// </summary>
    public long minY, maxY;

    public LayerGenerator mGenerator;

    public BiomeLayer(BiomeLayerType type, long minValue, long maxValue, LayerGenerator generator)
    {
        minY = minValue;
        maxY = maxValue;
        mType = type;
        mGenerator = generator;
        // Hands this layer to the generator before it is used; BioMassOreGenerator later reads the
        // band's bounds through mLayer.
        mGenerator.SetLayer(this);
        mBiomes = new List<Biome>();
    }

    public static void LoadBiomeLayers()
    {
        // Replaces any earlier list, and each call creates new generator instances.
        Layers = new List<BiomeLayer>();

        // Bands run from highest to lowest, and GetLayer takes the first match, so where bands
        // overlap the earlier one wins. In the survival list, y = 0 lies in both Surface
        // (-64..500) and UpperUnderground (-200..64) and resolves to Surface.
        if (WorldScript.meGameMode == eGameMode.eCreative)
        {
            { Layers.Add(new BiomeLayer(BiomeLayerType.Space, 5000, long.MaxValue, new AirGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Air, 1500, 5000, new AirGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.SkyRealm, 500, 1500, new AirGenerator())); }

            { Layers.Add(new BiomeLayer(BiomeLayerType.Surface, -64, 500, new CreativeSurfaceGenerator())); }

            { Layers.Add(new BiomeLayer(BiomeLayerType.UpperUnderground, CavernColdCeiling, -64, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Cavern1, CavernColdFloor, CavernColdCeiling, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.BetweenCavern, Cavern2Ceiling, CavernColdFloor, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Cavern2, Cavern2Floor, Cavern2Ceiling, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.LowerUnderground, CavernMagmaCeiling, Cavern2Floor, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.UndergroundOcean, CavernMagmaFloor, CavernMagmaCeiling, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.DeepLayers, -4000, CavernMagmaFloor, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.MagmaOcean, -4160, -4000, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.HotLayers, -5000, -4160, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Hell, -5500, -5000, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.BelowHell, -6500, -5500, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Bedrock, -7000, -6500, new RockGenerator())); }

            { Layers.Add(new BiomeLayer(BiomeLayerType.Void, long.MinValue, -7000, new RockGenerator())); }
        }
        else
        {
            { Layers.Add(new BiomeLayer(BiomeLayerType.Space, 5000, long.MaxValue, new AirGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Air, 1500, 5000, new AirGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.SkyRealm, 500, 1500, new AirGenerator())); }

            { Layers.Add(new BiomeLayer(BiomeLayerType.Surface, -64, 500, new SurvivalSurfaceGenerator())); }

            { Layers.Add(new BiomeLayer(BiomeLayerType.UpperUnderground, CavernColdCeiling, 64, new SurvivalUnderGroundGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Cavern1, CavernColdFloor, CavernColdCeiling, new SurvivalUndergroundCaveGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.BetweenCavern, -380, CavernColdFloor, new SurvivalUnderGroundGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Cavern2, Cavern2Floor - 100, -380, new SurvivalUndergroundCaveGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.LowerUnderground, CavernMagmaCeiling, Cavern2Floor - 100, new SurvivalUnderGroundGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.UndergroundOcean, CavernMagmaFloor, CavernMagmaCeiling, new SurvivalUndergroundLakeGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.DeepLayers, -4000, CavernMagmaFloor, new SurvivalUnderGroundGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.MagmaOcean, -4160, -4000, new MagmaOceanGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.HotLayers, -5000, -4160, new CaveGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Hell, -5500, -5000, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.BelowHell, -6500, -5500, new RockGenerator())); }
            { Layers.Add(new BiomeLayer(BiomeLayerType.Bedrock, -7000, -6500, new RockGenerator())); }

            { Layers.Add(new BiomeLayer(BiomeLayerType.Void, long.MinValue, -7000, new RockGenerator())); }
        }
    }

    public static BiomeLayer GetLayer(Segment segment)
    {
        // Removes the same offset that the ore generator removes, giving a signed height
        // comparable with minY and maxY.
        long yPos = segment.baseY - 0x3FFFFFFFE0000000L;
        for (int i = 0; i < Layers.Count; i++)
        {
            BiomeLayer layer = Layers[i];
            // Example: yPos -240 fails every band above Cavern1 and matches Cavern1, because -280
            // <= -240 < -200.
            if (yPos < layer.maxY && yPos >= layer.minY)
            {
                return layer;
            }
        }

        // With the lists built above, this is reached only when yPos equals long.MaxValue, because
        // Space excludes its maxY.
        UnityEngine.Debug.LogWarning("No layer found! using first layer");
        return Layers[0];
    }
}
