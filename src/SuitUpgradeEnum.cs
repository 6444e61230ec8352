/// <summary>
/// Suit upgrade kinds with None at 0; Num at 11 counts every value before it, None included.
/// </summary>
public enum SuitUpgradeEnum : int {
    None = 0,
    SolarCell = 1,
    Cooler = 2,
    Heater = 3,
    HeadLight = 4,
    PowerPack = 5,
    BuildModule = 6,
    CollectionModule = 7,
    Insulation = 8,
    BuildGunV2 = 9,
    JetPack = 10,
    Num = 11,
}
