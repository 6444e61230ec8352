/// <summary>
/// One build command at long coordinates, with a value, a type and byte flags.
/// </summary>
public struct SuperBuildCommand {
    public long x;
    public long y;
    public long z;
    public ushort Val;
    public ushort Type;
    public byte Flags;
}
