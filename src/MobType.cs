/// <summary>
/// Mob kinds with fixed, consecutive integer values, from TestMob at 0 to CargoLift at 22.
/// </summary>
public enum MobType : int {
    TestMob = 0,
    PowerLeech = 1,
    CamoBot = 2,
    Wasp = 3,
    OozeBlob = 4,
    HiveConveyorMynock = 5,
    Minecart = 6,
    TD_Wasp = 7,
    TD_Wasp_Fast = 8,
    TD_Wasp_Heavy = 9,
    TD_Wasp_Boss = 10,
    Minecart_T2 = 11,
    Minecart_T3 = 12,
    MoleMachine_T1 = 13,
    MoleMachine_T2 = 14,
    MoleMachine_T3 = 15,
    LilDigger = 16,
    TD_RobotWasp = 17,
    TD_TunnelNuker = 18,
    ArachnidRock = 19,
    WormBoss = 20,
    WormBossLava = 21,
    CargoLift = 22,
    /// <summary>
    /// Equals the count of kinds above it, 23, so it can size arrays or bound loops over mob kinds.
    /// </summary>
    NumMobs = 23,
}
