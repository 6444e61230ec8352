/// <summary>
/// Console message severities; Default is an alias equal to Log, with value 0.
/// </summary>
public enum ConsoleMessageType : int {
    Log = 0,
    Warning = 1,
    Error = 2,
    Trace = 3,
    Special = 4,
    Default = Log,
}
