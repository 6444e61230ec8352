/// <summary>
/// The user's Steam identity for PersistentSettings: the persona name and the Steam ID, with
/// mbGrabbedSteamData set once both have been read from Steam. With no Steam client nothing is
/// grabbed and PersistentSettings keeps its "Not Attached to Steam" name.
/// </summary>
public static class SteamWorksIntegration
{
	public static bool mbGrabbedSteamData;
	public static string UserName;
	public static ulong SteamID;
}
