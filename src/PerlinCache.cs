/*
 * Holds the per-segment working state that the terrain layer generators share: noise field
 * instances for the terrain generator to fill, the cube type and value grids the generators write
 * into, and a flag they set when a segment has any cell other than type 1. The constructor builds
 * a fixed 5x5x5 cave mask once, so each cache holds its own copy.
 */
using UnityEngine;

public class PerlinCache {
    /// <summary>
    /// STANDARD_PERLIN_BORDER matches the 2 cells the generators subtract from a segment's base
    /// coordinates. TREE_PERLIN_BORDER and MINIMUM_TREE_SPACING match the 5-cell margin and the
    /// spacing window used in tree placement.
    /// </summary>
    public const int SEABED_DEPTH = 5;
    public const int STANDARD_PERLIN_BORDER = 2;
    public const int TREE_PERLIN_BORDER = 5;
    public const int CAVE_PERLIN_BORDER = 5;
    public const int MINIMUM_TREE_SPACING = 5;
    public PerlinCacheInstance mStandard;
    public byte mnStandardBaseY;
    
    public PerlinCacheInstance mCaves;
    public PerlinCacheInstance mCavesDetail;
    public PerlinCacheInstance mRockFeatures;
    public PerlinCacheInstance[] mCaveHeightMap;
    public PerlinCacheInstance[] mCaveLayout;
    public PerlinCacheInstance mGlobalCaveRemoval;

    public PerlinCacheInstance mTreeDensity;
    public PerlinCacheInstance mTreeLocation;
    public PerlinCacheInstance mTreeLocation2;

    /// <summary>
    /// Tree candidate grid, cleared as 26 by 26 cells and indexed the same way as the 2D tree noise
    /// fields.
    /// </summary>
    public bool[,] mabTreeLocations;
    public bool mbHasContent;
    
    /// <summary>
    /// The generators shown index both grids as [x, y, z] with 20 cells per axis: a 16-cell segment
    /// plus a 2-cell border on each side.
    /// </summary>
    public ushort[,,] maCubes;
    public ushort[,,] maCubeValues;
    public int mnCaveCount;
    
    public bool[,,] mabCaveSphere;

    public PerlinCache() {
        CreateCaveSphere();
    }

    public void CreateCaveSphere() {
        // The mask is built layer by layer in y. The bottom and top layers are a 5-cell plus.
        // Layers 1 and 3 keep the centre 3x3 and the four edge midpoints, 13 cells each. Layer 2
        // loses only its four corners and keeps 21. That makes 57 cells in all.
        mabCaveSphere = new bool[5, 5, 5];

        bool[,,] caveSphere = mabCaveSphere;

        caveSphere[2, 0, 1] = true;
        caveSphere[2, 0, 2] = true;
        caveSphere[2, 0, 3] = true;
        caveSphere[1, 0, 2] = true;
        caveSphere[3, 0, 2] = true;

        // This fill must run before the clears below, or it would overwrite them.
        for (int liX = 0; liX < 5; liX++) {
            for (int liZ = 0; liZ < 5; liZ++) {
                caveSphere[liX, 1, liZ] = true;
                caveSphere[liX, 2, liZ] = true;
                caveSphere[liX, 3, liZ] = true;
            }
        }

        caveSphere[0, 2, 0] = false;
        caveSphere[0, 2, 4] = false;
        caveSphere[4, 2, 4] = false;
        caveSphere[4, 2, 0] = false;

        caveSphere[0, 3, 0] = false;
        caveSphere[0, 3, 4] = false;
        caveSphere[4, 3, 4] = false;
        caveSphere[4, 3, 0] = false;

        caveSphere[1, 1, 0] = false;
        caveSphere[3, 1, 0] = false;
        caveSphere[1, 1, 4] = false;
        caveSphere[3, 1, 4] = false;
        caveSphere[0, 1, 1] = false;
        caveSphere[0, 1, 3] = false;
        caveSphere[4, 1, 1] = false;
        caveSphere[4, 1, 3] = false;

        caveSphere[1, 3, 0] = false;
        caveSphere[3, 3, 0] = false;
        caveSphere[1, 3, 4] = false;
        caveSphere[3, 3, 4] = false;
        caveSphere[0, 3, 1] = false;
        caveSphere[0, 3, 3] = false;
        caveSphere[4, 3, 1] = false;
        caveSphere[4, 3, 3] = false;

        caveSphere[0, 1, 0] = false;
        caveSphere[0, 1, 4] = false;
        caveSphere[4, 1, 4] = false;
        caveSphere[4, 1, 0] = false;

        caveSphere[2, 4, 1] = true;
        caveSphere[2, 4, 2] = true;
        caveSphere[2, 4, 3] = true;
        caveSphere[1, 4, 2] = true;
        caveSphere[3, 4, 2] = true;
    }
}
