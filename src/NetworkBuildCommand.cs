/// <summary>
/// Values 0 to 6 match BuildOrder's constants, but CreateEntity is 12 here and 7 there.
/// </summary>
public enum NetworkBuildCommand : int {
    Build = 0,
    Delete = 1,
    Source = 2,
    Replace = 3,
    Model = 4,
    Regen = 5,
    UpdateFlags = 6,
    Cube = 7,
    Sphere = 8,
    Cylinder = 9,
    SurvivalSuperDig = 10,
    SurvivalDig = 11,
    CreateEntity = 12,
}
