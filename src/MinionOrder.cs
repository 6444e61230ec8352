/// <summary>
/// One order at long world coordinates that names a cube type.
/// </summary>
public struct MinionOrder {
    public long mnX;
    public long mnY;
    public long mnZ;
    public eCubeTypes meType;
}
