// Stands in for Steamworks.NET, the Steam client API. No Steam client is attached here: DLC and
// subscriptions answer not owned, stats and achievements answer false, the overlay and rich
// presence do nothing.
namespace Steamworks
{
	public struct AppId_t
	{
		public uint m_AppId;

		public AppId_t(uint value)
		{
			m_AppId = value;
		}
	}

	public static class SteamApps
	{
		public static bool BIsDlcInstalled(AppId_t appID) { return false; }
		public static bool BIsSubscribedApp(AppId_t appID) { return false; }
	}

	public static class SteamFriends
	{
		public static void ActivateGameOverlayToWebPage(string pchURL) { }
		public static string GetPersonaName() { return ""; }
		public static bool SetRichPresence(string pchKey, string pchValue) { return false; }
	}

	public static class SteamUserStats
	{
		public static bool GetAchievement(string pchName, out bool pbAchieved) { pbAchieved = false; return false; }
		public static bool SetAchievement(string pchName) { return false; }
		public static bool IndicateAchievementProgress(string pchName, uint nCurProgress, uint nMaxProgress) { return false; }
		public static bool SetStat(string pchName, int nData) { return false; }
		public static bool SetStat(string pchName, float fData) { return false; }
		public static bool StoreStats() { return false; }
	}
}
