/// <summary>
/// A ring buffer of BuildOrder entries, tied to an owning Segment and an allocation flag.
/// </summary>
public struct OrderBlock {
    public RingBuffer<BuildOrder> maBuildOrders;
    public Segment mOwner;
    public bool mbAllocated;
}
