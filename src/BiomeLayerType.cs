/// <summary>
/// Numbers seventeen layer kinds in order, from Space at 0 through Hell at 13 to Void at 16.
/// </summary>
public enum BiomeLayerType : int {
    Space = 0,
    Air = 1,
    SkyRealm = 2,
    Surface = 3,
    UpperUnderground = 4,
    Cavern1 = 5,
    BetweenCavern = 6,
    Cavern2 = 7,
    LowerUnderground = 8,
    UndergroundOcean = 9,
    DeepLayers = 10,
    MagmaOcean = 11,
    HotLayers = 12,
    Hell = 13,
    BelowHell = 14,
    Bedrock = 15,
    Void = 16,
}
