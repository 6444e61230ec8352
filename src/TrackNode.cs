/// <summary>
/// A track node contract: connection checks, registering and removing TrackSection links, network
/// and station access, and coordinates returned through out parameters.
/// </summary>
public interface TrackNode {
    bool IsPoint();
    bool IsTerminus();
    bool CanConnect(MachineEntity machine);
    bool RegisterConnection(MachineEntity machine, TrackSection section);
    void RemoveConnection(TrackSection oldSection);
    TrackNetwork GetNetwork();
    void SetNetwork(TrackNetwork network);
    TrackStation GetStation();
    void GetCoords(out long x, out long y, out long z);
}
