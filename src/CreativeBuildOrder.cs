/// <summary>
/// One build request at long world coordinates, carrying a type and a value.
/// </summary>
public struct CreativeBuildOrder {
    public long mnX;
    public long mnY;
    public long mnZ;
    public ushort mType;
    public ushort mValue;
}
