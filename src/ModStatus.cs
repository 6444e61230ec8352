/// <summary>
/// Five mod statuses, from Optional at 0 to NotSupported at 4.
/// </summary>
public enum ModStatus : int {
    Optional = 0,
    Required = 1,
    Missing = 2,
    ServerSide = 3,
    NotSupported = 4,
}
