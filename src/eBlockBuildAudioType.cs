/// <summary>
/// Declares enums for block build, destroy and walk sounds, build permissions, custom object
/// behaviours, load order types, non-buildable kinds, usage states, game modes, game object wrapper
/// kinds and handbook context kinds.
/// </summary>
public enum eBlockBuildAudioType : int {
    Canvas = 0,
    Metal = 1,
    Stone = 2,
    Wood = 3,
    Dirt = 4,
    /// <summary>
    /// Equals the count of build sounds, 5; the destroy enum orders materials differently, so Metal
    /// is 1 here but 3 there.
    /// </summary>
    NumTypes = 5,
}

public enum eBlockDestroyAudioType : int {
    None = 0,
    Dirt = 1,
    Stone = 2,
    Metal = 3,
    Wood = 4,
    Canvas = 5,
    /// <summary>
    /// None takes 0, so Num at 6 counts None plus the five materials.
    /// </summary>
    Num = 6,
}

public enum eBlockWalkAudioType : int {
    Dirt = 0,
    Concrete = 1,
    Sand = 2,
    Gravel = 3,
    Wood = 4,
    Metal = 5,
    Num = 6,
    /// <summary>
    /// An alias of Dirt at 0, not a separate value, so a None check also matches Dirt.
    /// </summary>
    None = Dirt,
}

public enum eBuildPermission : int {
    Admin = 0,
    TrustedBuilder = 1,
    Builder = 2,
    GamePlayer = 3,
    Visitor = 4,
    MutedVisitor = 5,
}

public enum eCustomObjectBehaviours : int {
    RotateCCW = 0,
    RotateCW = 1,
    Wind = 2,
    Twizzle = 3,
    Squish = 4,
    Planetary = 5,
    Piston = 6,
    Orbit = 7,
    Jiggle = 8,
    GrowShrink = 9,
    Dervish = 10,
    Dangle = 11,
    RandomiseFacing = 12,
    Small = 13,
    Big = 14,
    Unified = 15,
    Fountain = 16,
    Smoke = 17,
    Fire = 18,
    GreenSmoke = 19,
    Invisible = 20,
    SlowFall = 21,
    Passable = 22,
    Ladder = 23,
    Conveyor = 24,
    JumpPad = 25,
    FaceForwards = 26,
    Door = 27,
    Factory = 28,
    /// <summary>
    /// Equals the count of behaviours 0 through 28, which is 29.
    /// </summary>
    Num = 29,
}

public enum eCustomObjectLoadOrderType : int {
    Buildable = 0,
    NonBuildable = 1,
    Interface = 2,
    Network = 3,
    Import = 4,
}

public enum eCustomObjectNonBuildable : int {
    Sawblade = 0,
    Braain = 1,
    MonsterEmitter = 2,
    AutoTurret = 3,
    AutoTurretBase = 4,
    ZombieHead = 5,
    ZombieBody = 6,
    ZombieArm = 7,
    ZombieLeg = 8,
    HealthStation = 9,
    HealthStationStack = 10,
    SolarPanel = 11,
    SolarStack = 12,
    Capacitor = 13,
    CapacitorStack = 14,
    Metal = 15,
    MetalStack = 16,
    Harvester = 17,
    HarvesterStack = 18,
    Wasp = 19,
    WaspStack = 20,
    Num = 21,
}

public enum eCustomObjectUsageState : int {
    Normal = 0,
    HighPoly = 1,
    OverUsed = 2,
    Dynamic = 3,
}

public enum eGameMode : int {
    eCreative = 0,
    eSurvival = 1,
    eUnknown = 2,
    // Modes that nothing sets yet.
    eArena = 3, eFirstPerson = 4, eMiniWorld = 5, eSingleplayer = 6, eTutorial = 7,
}

public enum eGameObjectWrapperType : int {
    StaticModel = 0,
    Entity = 1,
    DynamicCustom = 2,
    Item = 3,
    Mob = 4,
}

public enum eHandbookContextType : int {
    Guide = 0,
    Material = 1,
    EligibleProject = 2,
    CompletedProject = 3,
    /// <summary>
    /// An alias of Guide, so both are 0 and compare equal.
    /// </summary>
    Chapter = Guide,
}
