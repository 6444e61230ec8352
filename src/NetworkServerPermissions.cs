/*
 * Holds shared static server permission settings, which start as invite-only access with
 * muted-visitor build rights.
 */
using UnityEngine;

public class NetworkServerPermissions
{
    /// <summary>
    /// These labels are public and not readonly, so other code can reassign them.
    /// </summary>
    public static string ACCESS_PERMISSION_ID_STRING = "Access Permission";
    public static string BUILD_ACCESS_LEVEL_ID_STRING = "Access Build Level";

    public static eBuildPermission BuildAccessLevel = eBuildPermission.MutedVisitor;

    public static eAccessPermission AccessPermission = eAccessPermission.InviteOnly;
}
