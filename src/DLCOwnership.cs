/*
 * Keeps static flags for which DLC the local Steam user has, each paired with its app id. CheckDLC
 * fills the flags in. Callers should check mbLoaded before relying on the flags.
 */
using UnityEngine;

public abstract class DLCOwnership {
    public static Steamworks.AppId_t mMPDLC = new Steamworks.AppId_t(0u);
    public static bool mbLoaded = false;
    public static bool mbHasMP = false;

    public static Steamworks.AppId_t mTrainDLC = new Steamworks.AppId_t(0); // this doesn't exist yet
    public static bool mbHasTrains = false;

    public static Steamworks.AppId_t mSteamHeroes = new Steamworks.AppId_t(0u);
    public static bool mbHasSteamHeroes = false;

    public static Steamworks.AppId_t mAmpuTea = new Steamworks.AppId_t(0u);
    public static bool mbHasAmpuTea = false;

    public static Steamworks.AppId_t mDapperDLC = new Steamworks.AppId_t(0u);
    public static bool mbHasDapperDLC = false;

    public static Steamworks.AppId_t mSkinDLC = new Steamworks.AppId_t(0u);
	public static Steamworks.AppId_t mT4DLC = new Steamworks.AppId_t(0u);
	public static Steamworks.AppId_t mPatreonDLC = new Steamworks.AppId_t(0u);
    public static bool mbHasT4 = false;
    public static bool mbHasSkinPack1 = false;
    public static bool mbHasPatreon = false;

    public static void CheckDLC()
    {
        // Headless servers skip Steam, so every flag and mbLoaded keep whatever values they
        // already had.
        if (PersistentSettings.mbHeadlessServer)
        {
            return;
        }
        // The first three are tested with BIsDlcInstalled, which checks that the DLC is installed.
        // The rest use BIsSubscribedApp, which checks that the user owns the app.
        mbHasMP = Steamworks.SteamApps.BIsDlcInstalled(mMPDLC);
        mbHasTrains = Steamworks.SteamApps.BIsDlcInstalled(mTrainDLC);
        mbHasDapperDLC = Steamworks.SteamApps.BIsDlcInstalled(mDapperDLC);

        mbHasAmpuTea = Steamworks.SteamApps.BIsSubscribedApp(mAmpuTea);
        mbHasSteamHeroes = Steamworks.SteamApps.BIsSubscribedApp(mSteamHeroes);
		mbHasT4 = Steamworks.SteamApps.BIsSubscribedApp(mT4DLC);
        mbHasSkinPack1 = Steamworks.SteamApps.BIsSubscribedApp(mSkinDLC);
		mbHasPatreon = Steamworks.SteamApps.BIsSubscribedApp(mPatreonDLC);

        // Set last, so a true value means every flag above has been read from Steam at least once.
        mbLoaded = true;
    }

}
