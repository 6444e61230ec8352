/// <summary>
/// Pairs the cube data and cube arrays with an owning Segment and an allocation flag.
/// </summary>
public struct MemoryBlock {
    public CubeData[] maCubeData;
    public ushort[] maCubes;
    public Segment mOwner;
    public bool mbAllocated;
}
