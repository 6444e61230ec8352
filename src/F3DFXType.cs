/// <summary>
/// Twelve effect kinds with fixed integer values, from Vulcan at 0 to LaserImpulse at 11.
/// </summary>
public enum F3DFXType : int {
    Vulcan = 0,
    SoloGun = 1,
    Sniper = 2,
    ShotGun = 3,
    Seeker = 4,
    RailGun = 5,
    PlasmaGun = 6,
    PlasmaBeam = 7,
    PlasmaBeamHeavy = 8,
    LightningGun = 9,
    FlameRed = 10,
    LaserImpulse = 11,
}
