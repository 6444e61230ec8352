/// <summary>
/// Two enums: a segment's custom render state and five terrain render layer kinds.
/// </summary>
public enum SegmentCustomRenderState : int {
    Static = 0,
    NotLoaded = 1,
    NoDesign = 2,
    Skipped = 3,
    Dynamic = 4,
}

public enum SegmentRendererLayerType : int {
    PrimaryTerrain = 0,
    SecondaryTerrain = 1,
    Transparent = 2,
    Water = 3,
    Lava = 4,
}
