/// <summary>
/// Labels six kinds of stored block data, numbered 0 through 5.
/// </summary>
public enum DiskBlockTypes : int {
    CubeData = 0,
    Entities = 1,
    Lighting = 2,
    Biome = 3,
    Items = 4,
    Mobs = 5,
}
