/// <summary>
/// Five access levels, from Private at 0 to Open at 4.
/// </summary>
public enum eAccessPermission : int {
    Private = 0,
    InviteOnly = 1,
    FriendsOnly = 2,
    BuildPermissionLevel = 3,
    Open = 4,
}
