/*
 * Places ore blocks into a 20×20×20 cube cache after the base class's rock pass has filled it.
 * GenerateOres walks every cell not of type 1 and asks AddOres for a replacement. AddOres first
 * tries a bio-mass ore whose noise threshold peaks mid-layer, and keeps it only when AirCheck
 * finds a neighbouring type-1 cell. It then tries three Perlin ores in a fixed order. Changed
 * cells get the new type and value and mark the cache as having content.
 */
using System;

using UnityEngine;

using Random = UnityEngine.Random;

public class BioMassOreGenerator : RockGenerator
{
    public override void GenerateCubes(Segment s, TerrainGenerator parent, PerlinCache cache)
    {
        // Runs the rock pass first, so the ore pass below works on the cells it produced.
        base.GenerateCubes(s, parent, cache);

        GenerateOres(s, parent, cache, 0x3FFFFFFFE0000000L);
    }

    public void GenerateOres(Segment s, TerrainGenerator parent, PerlinCache cache, long surfaceLevel)
    {
        ushort[,,] laCubes = cache.maCubes;
        ushort[,,] laCubeValues = cache.maCubeValues;
        if (laCubes == null)
        {
            Debug.Log("Missing laCubes in GenerateCubes");
        }
        if (laCubeValues == null)
        {
            Debug.Log("Missing laCubeValues in GenerateCubes");
        }
        if (parent == null)
        {
            Debug.Log("Missing parent in GenerateCubes");
        }

        if (cache.mStandard.maData == null)
        {
            UnityEngine.Debug.LogError("missing standard cache data");
        }

        // The mask keeps the low 30 bits, giving a non-negative int. Subtracting 2 makes cache
        // index 0 map to baseX-2, so indices 0..19 cover baseX-2 through baseX+17.
        int segmentX = (int)(((s.baseX - 2L) & 0x3fffffffL));
        int segmentY = (int)(((s.baseY - 2L) & 0x3fffffffL));
        int segmentZ = (int)(((s.baseZ - 2L) & 0x3fffffffL));
        for (int x = 0; x < 20; x++)
        {
            for (int z = 0; z < 20; z++)
            {
                for (int y = 0; y < 20; y++)
                {
                    ushort lOrigType = laCubes[x, y, z];
                    ushort lType = lOrigType;
                    // Cells of type 1 are never replaced; AirCheck also looks for this type as the
                    // neighbour that an exposed bio-mass ore needs.
                    if (lType == 1)
                    {

                    }
                    else
                    {
                        ushort lValue = 0;
                        AddOres(parent, s, laCubes, segmentX, segmentY, segmentZ, x, y, z, ref lType, ref lValue);
                        // AddOres restores the original type when nothing was placed, so this is
                        // true only when an ore was chosen.
                        if (lType != lOrigType)
                        {
                            laCubes[x, y, z] = lType;
                            laCubeValues[x, y, z] = lValue;
                            cache.mbHasContent = true;
                        }
                    }
                }
            }
        }
    }

    private void AddOres(TerrainGenerator parent, Segment s, ushort[,,] laCubes, int segmentX, int segmentY, int segmentZ, int x, int y, int z, ref ushort t, ref ushort lValue)
    {
        ushort lOrigType = t;
        ushort lOrigValue = lValue;

        float lrOreMin;
        float lrOreRange;
        float lrProbabilityScalar;
        float lrMinDepth, lrMaxDepth;

        // Subtracts the same constant that BiomeLayer.GetLayer removes, so lrPosY is on the same
        // scale as mLayer.minY and maxY.
        float lrPosY = (s.baseY + y) - 0x3FFFFFFFE0000000L;

        // Zeroing t tells the Add calls that no ore is placed yet, since each of them returns
        // early when t is non-zero.
        t = 0;

        lrMaxDepth = mLayer.maxY;
        lrMinDepth = mLayer.minY;

        lrProbabilityScalar = 300;
        lrOreRange = 500;
        lrOreMin = -1200;

        // The bounds are passed as lrMaxDepth then lrMinDepth, so inside AddBioMassOre the
        // parameter named lrMinDepth holds this layer's maxY and lrMaxDepth holds its minY.
        AddBioMassOre(parent, segmentX, segmentY, segmentZ, x, y, z, ref t, ref lValue, lrOreMin, lrOreRange, lrProbabilityScalar, 2545, 153, lrPosY, lrMaxDepth, lrMinDepth, 130);

        // A bio-mass ore survives only next to a type-1 cell; otherwise it is cleared and the
        // other ores get a chance.
        if (t != 0)
        {
            if (!AirCheck(laCubes, x, y, z))
            {
                t = 0;
                lValue = 0;
            }
            else
            {
                return;
            }
        }

        // All three ores use the depth window -1500 to -300 inclusive. The first whose noise falls
        // in its band wins, because later calls return once t is set.
        lrMaxDepth = -300;
        lrMinDepth = -1500;

        lrProbabilityScalar = 300;
        lrOreRange = 250;
        lrOreMin = -1200;

        AddOre(parent, segmentX, segmentY, segmentZ, x, y, z, ref t, ref lValue, lrOreMin, lrOreRange, lrProbabilityScalar, 6231, 151, lrPosY, lrMaxDepth, lrMinDepth, 80);
        lrMaxDepth = -300;
        lrMinDepth = -1500;

        lrProbabilityScalar = 300;
        lrOreRange = 250;
        lrOreMin = -1200;

        AddOre(parent, segmentX, segmentY, segmentZ, x, y, z, ref t, ref lValue, lrOreMin, lrOreRange, lrProbabilityScalar, 1976, 150, lrPosY, lrMaxDepth, lrMinDepth, 80);

        lrMaxDepth = -300;
        lrMinDepth = -1500;

        lrProbabilityScalar = 300;
        lrOreRange = 250;
        lrOreMin = -1200;

        AddOre(parent, segmentX, segmentY, segmentZ, x, y, z, ref t, ref lValue, lrOreMin, lrOreRange, lrProbabilityScalar, 9876, 86, lrPosY, lrMaxDepth, lrMinDepth, 80);

        // Nothing was placed, so the incoming type and value are restored and GenerateOres sees no
        // change.
        if (t == 0)
        {
            t = lOrigType;
            lValue = lOrigValue;
        }
    }

    /// <summary>
    /// The range is 500 at the layer's midpoint and falls linearly to 0 at either edge. For bounds
    /// -280..-200 and depth -240, lr0To1 goes 0.5 → 0 → 0, giving range 500; at depth -210 it goes
    /// 0.875 → 0.375 → 0.75, giving range 125. Ore is placed when the scaled noise is below -1200
    /// plus that range, so deposits thin out toward the layer's edges.
    /// </summary>
    private void AddBioMassOre(TerrainGenerator parent, int segmentX, int segmentY, int segmentZ, int x, int y, int z, ref ushort t, ref ushort lValue, float lrOreMin, float lrOreRange, float lrProbabilityScalar, int lnSeed, ushort lType, float lrDepth, float lrMinDepth, float lrMaxDepth, int lnZoom)
    {
        if (t != 0)
        {
            return;
        }
        if (lrDepth > lrMinDepth)
        {
            return;
        }
        if (lrDepth < lrMaxDepth)
        {
            return;
        }

        lrOreRange = 500;

        float lr0To1 = (lrDepth - lrMaxDepth) / (lrMinDepth - lrMaxDepth);
        lr0To1 -= 0.5f;
        lr0To1 *= 2;
        lr0To1 = Mathf.Abs(lr0To1);

        lrOreRange -= lr0To1 * 500;

        if (lrOreRange > 0)
        {
            // The coordinates are non-negative, so % 65536 keeps the noise input in 0..65535.
            float lrOre = parent.PerlinNoiseStretch3D((segmentX + x) % 65536, (segmentY + y) % 65536, (segmentZ + z) % 65536, lnSeed, 3, 2, 200, 50) * 128;

            if (lrOre < lrOreMin + lrOreRange)
            {
                t = lType;
                lValue = 32 * 40;
            }
        }
    }

    private void AddOre(TerrainGenerator parent, int segmentX, int segmentY, int segmentZ, int x, int y, int z, ref ushort t, ref ushort lValue, float lrOreMin, float lrOreRange, float lrProbabilityScalar, int lnSeed, ushort lType, float lrDepth, float lrMinDepth, float lrMaxDepth, int lnZoom)
    {
        if (t != 0)
        {
            return;
        }
        if (lrDepth > lrMinDepth)
        {
            return;
        }
        if (lrDepth < lrMaxDepth)
        {
            return;
        }

        if (lrOreRange > 0)
        {
            float lrOre = parent.PerlinNoise3D((segmentX + x) % 65536, (segmentY + y) % 65536, (segmentZ + z) % 65536, lnSeed, 3, 2, lnZoom) * 128;

            // Ore needs scaled noise strictly between lrOreMin and lrOreMin + lrOreRange, which is
            // -1200 to -950 for the calls in AddOres.
            if (lrOre > lrOreMin && lrOre < lrOreMin + lrOreRange)
            {
                t = lType;
                lValue = 900;
            }
        }
    }

    private bool AirCheck(ushort[,,] laCubes, int x, int y, int z)
    {
        // Only cells at indices 2..17 can pass, so every neighbour index stays within 1..18 and
        // the outermost ring is never read.
        if (x < 2 || x > 17 || y < 2 || y > 17 || z < 2 || z > 17)
        {
            return false;
        }

        for (int dx = -1; dx < 2; dx++)
        {
            for (int dy = -1; dy < 2; dy++)
            {
                for (int dz = -1; dz < 2; dz++)
                {
                    // Skips the eight corners, whose offset sum is 3, and checks the centre plus
                    // the six face and twelve edge neighbours.
                    if (Mathf.Abs(dx) + Mathf.Abs(dy) + Mathf.Abs(dz) > 2)
                        continue;

                    if (laCubes[x + dx, y + dy, z + dz] == 1)
                        return true;
                }
            }
        }
        return false;
    }
}
