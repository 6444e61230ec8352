/*
 * Fills a segment with the base rock generator's output, then carves caves when the world's cave
 * setting allows it and adds ores, both relative to the default world offset.
 */
using UnityEngine;

public class SurvivalUnderGroundGenerator : RockGenerator {
    private CaveGenerator caveGenerator = new CaveGenerator();
    private OreGenerator oreGenerator = new OreGenerator();

    public SurvivalUnderGroundGenerator() { }

    public override void GenerateCubes(Segment s, TerrainGenerator parent, PerlinCache cache) {
        base.GenerateCubes(s, parent, cache);

        if (WorldData.meCaveType != WorldData.eCaveType.eNone) {
            caveGenerator.GenerateCaves(s, parent, cache, WorldScript.mDefaultOffset);
        }

        oreGenerator.GenerateOres(s, parent, cache, WorldScript.mDefaultOffset);
    }
}
