/*
 * Holds shared types: load attempt results and load status, a float/int overlay union, game
 * states, and item, light, JSON-tag and material enums. It also declares inventory and
 * file-handler contracts, plus delegates for converting, loading and saving managed files. A load
 * delegate reads from a BinaryReader, is told whether it reads a backup, and returns an
 * FCFileLoadAttemptResult. A save delegate writes to a BinaryWriter and returns a bool.
 */
using System.Runtime.InteropServices;

public enum FCFileLoadAttemptResult : int {
    Successful = 0,
    FailedTryBackup = 1,
    FailedAbort = 2,
}

public enum FCFileLoadStatus : int {
    NotLoaded = 0,
    DoesNotExist = 1,
    Loaded = 2,
    FailedToLoad = 3,
}

/// <summary>
/// Both fields start at byte offset 0, so writing f and reading tmp gives the float's raw 32-bit
/// pattern as an int, and the reverse also holds; for example, f = 1.0f reads back as tmp =
/// 1065353216 under IEEE 754.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct FloatIntUnion {
    [FieldOffset(0)]
    public float f;
    [FieldOffset(0)]
    public int tmp;
}

public enum GameStateEnum : int {
    IntroScreen = 0,
    LoadingMenu = 1,
    MainMenu = 2,
    LoadingWorld = 3,
    Playing = 4,
    LeavingWorld = 5,
    UnloadingWorld = 6,
    Exiting = 7,
}

public delegate System.Collections.Generic.List<HandbookContextEntry> HandbookContextHandler();

/// <summary>
/// MarkDirty has a second form that takes a delay in seconds, and LoadStatus reports one
/// FCFileLoadStatus value.
/// </summary>
public interface IFCFileHandler {
    int Id { get; }
    void MarkDirty();
    void MarkDirty(int delaySeconds);
    FCFileLoadStatus LoadStatus { get; }
    void MarkReady();
    void RequestLoad();
    void FlagForDeregistration();
}

public enum IMGFormat : int {
    Tga = 0,
    Jpg = 1,
}

public interface InputInventoryInterface {
    int GetStackRoom(ItemBase item);
    bool Add(ItemBase item, int amount);
}

public enum ItemActions : int {
    None = 0,
    BuildBlock = 1,
    OrePing = 2,
    ThrowGlowStick = 3,
    GainPower = 4,
    MarkLocation = 5,
    Consume = 6,
    Custom = 7,
}

public enum ItemType : int {
    ItemSingle = 0,
    ItemStack = 1,
    ItemCubeStack = 2,
    ItemDurability = 3,
    ItemCharge = 4,
    ItemLocation = 5,
}

public enum JSONBinaryTag : int {
    Array = 1,
    Class = 2,
    Value = 3,
    IntValue = 4,
    DoubleValue = 5,
    BoolValue = 6,
    FloatValue = 7,
}

public enum LightOperation : int {
    Block = 0,
    Hole = 1,
    Source = 2,
    None = 3,
}

public struct LightOrder {
    public byte x;
    public byte y;
    public byte z;
    public byte operation;
}

public struct LightSource {
    public long x;
    public long y;
    public long z;
    public LightSourceChannel channel;
    public byte brightness;
}

public enum LightSourceChannel : int {
    Sun = 0,
    Torch = 1,
    Lava = 2,
}

public delegate void ManagedFileConversionMethod();
public delegate FCFileLoadAttemptResult ManagedFileLoadMethod(System.IO.BinaryReader reader, bool isBackup);
public delegate bool ManagedFileSaveMethod(System.IO.BinaryWriter writer);

public enum MaterialCategories : int {
    Material = 0,
    Ore = 1,
    CraftingIngredient = 2,
    SuitUpgrade = 3,
    ArtherUpgrade = 4,
    Machine = 5,
    MachineUpgrade = 6,
    Consumable = 7,
    Minecarts = 8,
    Manufacturing = 9,
    Rockets = 10,
    Num = 11,
    Cube = Material,
}
