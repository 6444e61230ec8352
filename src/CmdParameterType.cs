/// <summary>
/// Tags a command parameter's kind, from None at 0 through Vector2 at 6.
/// </summary>
public enum CmdParameterType : int {
    None = 0,
    Integer = 1,
    String = 2,
    Float = 3,
    GameObject = 4,
    Vector3 = 5,
    Vector2 = 6,
}
