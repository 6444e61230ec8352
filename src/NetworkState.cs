/// <summary>
/// Five connection states, from Connecting at 0 to Closing at 4.
/// </summary>
public enum NetworkState : int {
    Connecting = 0,
    Handshake = 1,
    Loading = 2,
    Playing = 3,
    Closing = 4,
}
