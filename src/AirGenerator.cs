/*
 * Layer generator that fills nothing: it only logs if the cache arrays are null and marks the
 * cache as holding no content.
 */
using UnityEngine;

public class AirGenerator : LayerGenerator
{
    public override void GenerateCubes(Segment s, TerrainGenerator parent, PerlinCache cache)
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

        cache.mbHasContent = false;
    }
}
