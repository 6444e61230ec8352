/*
 * Holds user settings and identity in static fields that live across scenes, with one surviving
 * instance driving per-frame setup. Awake caches Unity application values, keeps the first
 * instance, and switches to headless server mode when the command line contains -batchmode.
 * PersistentInit runs its body once: it seeds randomness, loads the INI into the static fields and
 * sets up managers, while SaveBetterSettings writes those fields back to the same INI. Update
 * fills in the user name and ID when they become available and, on its first run, imports a legacy
 * binary settings file from the per-user directory, deletes it and marks settings dirty.
 */
using UnityEngine;
using System;
using System.IO;
using Common;
using System.Collections.Generic;
using System.Text;
using Ionic.Zlib;
using Ionic.Zip;

/// <summary>
/// This script is used to store user specific settings data
/// that should remain persistent between game sessions.
/// </summary>
public class PersistentSettings : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance whose Awake runs; any later instance destroys its own component.
    /// </summary>
    public static PersistentSettings instance;

    public static bool CameFromFrontEnd = false;

    public static bool mbHeadlessServer = false;

    /// <summary>
    /// Both names are resolved under the persistent data path: the settings file inside the
    /// per-user folder of PLAYERS_DIR.
    /// </summary>
    public static string SETTINGS_FILE = "Settings.dat";
    public static string PLAYERS_DIR = "PlayerStats";

    public static string WorldsPath = string.Empty;


    //  * * *  Settings

    public static bool InvertMouse = false;
    public static bool LowDetailSky = false;
    public static bool AutoBalanceFrameRate = true;
    public static int TargetFrameRate = 25;
    public static bool DisableTectonicRise = false;
    /// <summary>
    /// These start at -1 and are replaced in ApplyIniSettings, whose INI defaults come from
    /// QualitySettings or fixed values.
    /// </summary>
    public static float MinShadowDist = -1;
    public static float MaxShadowDist = -1;
    public static float MaxDD = -1;
    public static float LodBias = -1;

    public static int NumCascades = 4;
	public static int AnisForce = 0;
    public static int DefaultFOV = 80;
    public static bool MusicEnabled =true;

    public static float MasterVolume = -1;

    public static int TextureRes = 0;

    public static int Vsync = 0;

    // * * * User start data

    public static string IPAddress = "?.?.?.?";

    public static bool ManyThreadedComputer = true;

    public static string UserName = string.Empty;
    public static ulong UserID = ulong.MinValue;
    public static string DisplayName = string.Empty;
    public static WorldData SelectedWorld;
    public static ModSettings NewWorldModSettings;
    public static ModSettings ClientModSettings = null;

    public static int MouseXSensitivity = 5;
    public static int MouseYSensitivity = 5;

    /// <summary>
    /// Loaded in PersistentInit; ApplyIniSettings, SaveBetterSettings and SelectSection all
    /// dereference it, so they can only run after that load.
    /// </summary>
    public static Ini settingsIni;
    /// <summary>
    /// Set true after a legacy binary settings file is imported and cleared again by
    /// SaveBetterSettings.
    /// </summary>
    public static bool mbSettingsDirty = false;

    public static CacheUsageType cacheUsage = CacheUsageType.CompressDuringPlay;


    /// <summary>
    /// Cleared by Update on the first frame the operation reports it is done.
    /// </summary>
    public static AsyncOperation mAsyncOperation = null;


    public static string mPersistentDataPath;
    public static string companyName = "ERROR COMPANY";
    public static string productName = "ERROR PRODUCT";

    void Awake()
    {
        // Cached into statics from Awake, which Unity runs on the main thread.
        mPersistentDataPath = Application.persistentDataPath;
        companyName = Application.companyName;
        productName = Application.productName;
		
        try
        {
            // Runs before the singleton check, so a duplicate instance still makes this call;
            // failures are logged and not rethrown, so Awake carries on.
            ModManager.GetModPath();
        }
        catch (Exception e)
        {
            Debug.LogError("Error creating mod path. " + e.Message);
        }
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            // Destroy(this) removes only this component, not its GameObject.
            Destroy(this);
            return;
        }

        Debug.Log("Graphics ID is " + SystemInfo.graphicsDeviceID);

        string lsResult = Environment.CommandLine;
        
        // Any command line containing -batchmode, Unity's flag for running without graphics, marks
        // a headless server and attaches a server console.
        if (lsResult.Contains("-batchmode"))
        {
            Debug.LogWarning("*** PERSISTENT SERVER INITIALISED DUE TO BATCHMODE COMMAND LINE ***");
            mbHeadlessServer = true;
            gameObject.AddComponent<ServerConsole>();
        }
    }

    void Start()
    {
        UserName = "Not Attached To Steam";
        // Applied to the component, this keeps its GameObject alive across scene loads.
        DontDestroyOnLoad(this);
    }

    bool ObtainedUserData;

    void Update()
    {
        // Retried every frame until a user is known: a headless server takes a fixed name at once,
        // otherwise it waits for Steam data to be grabbed.
        if (!ObtainedUserData)
        {
            
            if (mbHeadlessServer)
            {
                UserName = "_InvisibleDedicatedServerHost";
                ObtainedUserData = true;
            }
            else if (SteamWorksIntegration.mbGrabbedSteamData)
            {
                UserName = SteamWorksIntegration.UserName;
                DisplayName = SteamWorksIntegration.UserName;
                UserID = SteamWorksIntegration.SteamID;
                Debug.LogWarning("Persistent Settings now configured for player " + UserName);
                ObtainedUserData = true;
            }
            else
            {
                UserName = "Not Attached to Steam";
            }
        }

        // Does its work only on the first Update, right after the block above, so the player
        // folder is named from whatever UserID holds at that moment, 0 if no ID was obtained yet.
        LoadSettings();

        if (mAsyncOperation != null  && mAsyncOperation.isDone)
        {
            mAsyncOperation = null;
        }

        // GetKeyDown is true only on the press frame, so holding Ctrl+T toggles tectonic rise
        // once.
        if(Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.T))
        {
            DisableTectonicRise = !DisableTectonicRise;
        }
    }


    static bool persistentInitPerformed = false;
    /// <summary>
    /// The flag is set after setup but before the game-mode override, so the mode check also runs
    /// only on the first call; the INI must load before ApplyIniSettings because that reads
    /// settingsIni.
    /// </summary>
    public static void PersistentInit()
    {
        if (persistentInitPerformed)
            return;

        InitBadChars();
        
        // Casting the tick count to int keeps its low 32 bits as the seed.
        WorldScript.random = new System.Random((int)DateTime.Now.Ticks);

        settingsIni = IniHandler.LoadSettingsIni();
        ApplyIniSettings();
        
        DoSteamCheck();
        
        CustomObjectPreviewManager.Instantiate();
        
        NetworkManager.InitInstance();
        
        persistentInitPerformed = true;

        // Game mode overrides the loaded value: creative leaves tectonic rise enabled (flag
        // false), survival disables it.
        if (WorldScript.meGameMode == eGameMode.eCreative)
        {
            DisableTectonicRise = false;
        }

        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            DisableTectonicRise = true;
        }
    }

    /// <summary>
    /// Builds a regex character class of characters to strip: a fixed set, the platform's invalid
    /// path and file-name characters, path separators, and every code from 0 to 32, which includes
    /// the space.
    /// </summary>
    private static void InitBadChars()
    {
        List<char> charList = new List<char>();
        charList.AddRange("\"#%&*/:<>?\\{|}~\b\t\0;$".ToCharArray());
        charList.AddRange(System.IO.Path.GetInvalidPathChars());
        charList.AddRange(System.IO.Path.GetInvalidFileNameChars());
        charList.AddRange(new char[] { System.IO.Path.PathSeparator, System.IO.Path.AltDirectorySeparatorChar});
        for(int i = 0; i < 33; i++)
        {
            charList.Add((char)i);
        }

        StringBuilder pattern = new StringBuilder();
        for(int i = 0; i < charList.Count; i++)
        {
            // Each character is escaped with a backslash so none is read as regex syntax inside
            // the class; duplicates across the lists do no harm in a class.
            pattern.Append('\\');
            pattern.Append(charList[i]);
        }
        
        // Stored on Util; the log line after it runs MakeDiskSafe on a sample string.
        Util.InvalidCharsPattern = "[" + pattern.ToString() +"]";

        Debug.Log("disk safe test: " + Util.MakeDiskSafe("t://<e>?!s+t.*"));
    }

    private static void DoSteamCheck()
    {
    }
    
    /// <summary>
    /// Checks players directory, creating and migrating when neccessary 
    /// </summary>
    /// <returns>return the created path</returns>
    public static string CheckAndCreatePlayerDirectory()
    {
        // Builds persistentData/PlayerStats/UserID-in-hex; e.g. ID 255 gives folder FF. If that
        // folder is missing, an old name-based folder is moved into place before a new one is
        // created.
        string lPlayerDir = Application.persistentDataPath
                    + Path.DirectorySeparatorChar + PLAYERS_DIR;
        if (!Directory.Exists(lPlayerDir))
        {
            Directory.CreateDirectory(lPlayerDir);
        }

        string playerStatsPath = lPlayerDir
            + Path.DirectorySeparatorChar + UserID.ToString("X");

        if (!Directory.Exists(playerStatsPath))
        {
            if (SearchOldDir(playerStatsPath))
            {
                UnityEngine.Debug.Log("Converted old player dir to steam ID dir");
            }
            else
            {
                Directory.CreateDirectory(playerStatsPath);
                UnityEngine.Debug.Log("PlayerStats created :"+ playerStatsPath);
            }
        }

        return playerStatsPath;
    }

    /// <summary>
    /// Renames old directory based on user name to new directory based on user ID
    /// </summary>
    /// <param name="newPath">new path</param>
    /// <returns>return true when relocated</returns>
    private static bool SearchOldDir(string newPath)
    {
        // Without Steam initialised, UserName is overwritten with a fixed name, so the old folder
        // looked for is Player_ plus that disk-safe name; the caller only gets here when newPath
        // does not exist, so the move has a free target.
        if (!SteamManager.Initialized)
        {
            UserName = "NamelessUser";
        }
        string disksafeUsername = Util.MakeDiskSafe(UserName);
        string oldPlayerPath = Application.persistentDataPath
                    + Path.DirectorySeparatorChar + "Player_" + disksafeUsername;
        if (Directory.Exists(oldPlayerPath))
        {
            Directory.Move(oldPlayerPath, newPath);
            return true;
        }
        return false;
    }

    bool mbLoadedSettings = false;
    /// <summary>
    /// Runs its body only once per instance: checks DLC, then if the file exists reads three bools
    /// and four ints in that fixed order. A read error stops at that field, keeping the values read
    /// so far.
    /// </summary>
    void LoadSettings()
    {
        if (mbLoadedSettings)
            return;
        mbLoadedSettings = true;
        DLCOwnership.CheckDLC();

        string playerStatsPath = CheckAndCreatePlayerDirectory() + Path.DirectorySeparatorChar + SETTINGS_FILE;

        if (!File.Exists(playerStatsPath))
        {
            return;
        }

        Stream lsStream = File.Open(playerStatsPath, FileMode.Open);


        if (lsStream == null)
            return;

        BinaryReader lrBinaryReader = new BinaryReader(lsStream);


        Debug.Log("Loading Player Persistent Settings");
        // Starts as the current mode so a failed read leaves cacheUsage unchanged when it is
        // assigned below.
        int cacheuse = (int)cacheUsage;
        try
        {
            InvertMouse = lrBinaryReader.ReadBoolean();
            LowDetailSky = lrBinaryReader.ReadBoolean();
            AutoBalanceFrameRate = lrBinaryReader.ReadBoolean();
            TargetFrameRate = lrBinaryReader.ReadInt32();
            MouseXSensitivity = lrBinaryReader.ReadInt32();
            MouseYSensitivity = lrBinaryReader.ReadInt32();
            cacheuse = lrBinaryReader.ReadInt32();
        }
        catch (Exception e)
        {
            Debug.Log("Error reading stats file. Did the version just change?" + e.Message);
        }

        // The file is deleted after reading, even when reading failed, so a given file is imported
        // at most once.
        lrBinaryReader.Close();
        lsStream.Close();
        mbSettingsDirty = true;
        File.Delete(playerStatsPath);
        cacheUsage = (CacheUsageType)cacheuse;
    }

    /// <summary>
    /// Reads each setting with its current or a fixed value as default. SelectSection changes the
    /// current section, so the graphics, audio and FOV keys after the multiplayer selection are
    /// read from that section, matching where SaveBetterSettings writes them.
    /// </summary>
    private static void ApplyIniSettings()
    {
        SelectSection("config");
        WorldsPath = settingsIni.GetString("world path", WorldsPath);
        InvertMouse = settingsIni.GetBoolean("InvertMouse", InvertMouse);
        LowDetailSky = settingsIni.GetBoolean("LowDetailSky", LowDetailSky);
        MusicEnabled = settingsIni.GetBoolean("MusicEnabled", MusicEnabled);
        AutoBalanceFrameRate = settingsIni.GetBoolean("AutoBalanceFrameRate", AutoBalanceFrameRate);
        TargetFrameRate = settingsIni.GetInteger("TargetFrameRate", TargetFrameRate);
        // With auto-balance on, a 30 target waits two vblanks and 60 waits one; other rates leave
        // vSyncCount as it was. With auto-balance off vSync is disabled.
        if (TargetFrameRate == 30 && AutoBalanceFrameRate)
        {
            QualitySettings.vSyncCount = 2;
        }
        if (TargetFrameRate == 60 && AutoBalanceFrameRate)
        {
            QualitySettings.vSyncCount = 1;
        }
        if (!AutoBalanceFrameRate)
        {
            QualitySettings.vSyncCount = 0;
        }
        MouseXSensitivity = settingsIni.GetInteger("MouseXSensitivity", MouseXSensitivity);
        MouseYSensitivity = settingsIni.GetInteger("MouseYSensitivity", MouseYSensitivity);
        
        cacheUsage = (CacheUsageType)settingsIni.GetInteger("CacheMode", (int)cacheUsage);

        SelectSection("multiplayer");
        // Falls back to the default game port; the ushort cast wraps an out-of-range INI value,
        // e.g. 65537 becomes 1.
        NetworkServerThread.UserOverridePort = (ushort)settingsIni.GetInteger("Port", 
			NetworkServerThread.GAME_PORT);
        NetworkManager.mbUseWhiteList = settingsIni.GetBoolean("Whitelist", false);
        MainMenuCamScript.LastNetworkAddress = settingsIni.GetString("LastAddress", string.Empty);
        ServerManagementPanelScript.mbDisplayHostname = settingsIni.GetBoolean("DisplayHostName", true);
        
        // Both shadow distances default to the current quality setting's shadow distance.
        MinShadowDist = settingsIni.GetFloat("MinShadowDist", QualitySettings.shadowDistance);
        MaxShadowDist = settingsIni.GetFloat("MaxShadowDist", QualitySettings.shadowDistance);
        MaxDD = settingsIni.GetFloat("Max_DD", 512);
        LodBias = settingsIni.GetFloat("LodBias", 2);
        NumCascades = settingsIni.GetInteger("NumCascades", 4);
        MasterVolume = settingsIni.GetFloat("MasterVolume", 1.0f);
        // The volume is applied to the audio listener as soon as it is read.
        AudioListener.volume = MasterVolume;
		AnisForce = settingsIni.GetInteger("AnisForce", 2);
		TextureRes = settingsIni.GetInteger("TextureRes", 3);
		Vsync = settingsIni.GetInteger("Vsync", 0);

        DefaultFOV = settingsIni.GetInteger("DefaultFOV", 80);
        DefaultFOV = settingsIni.GetInteger("DefaultFOV", 80);

        // The loaded draw distance is pushed to the camera detail setting.
        CamDetail.UserDrawDistance = MaxDD;

        Debug.Log("Loaded previous address: \"" + MainMenuCamScript.LastNetworkAddress+"\"");
    }

    /// <summary>
    /// Mirrors ApplyIniSettings key by key and section by section, then writes the file and clears
    /// the dirty flag; settingsIni must already be loaded.
    /// </summary>
    public static void SaveBetterSettings()
    {
        SelectSection("config");
        settingsIni.SetString("world path", WorldsPath);
        settingsIni.SetBoolean("InvertMouse", InvertMouse);
        settingsIni.SetBoolean("LowDetailSky", LowDetailSky);
        settingsIni.SetBoolean("MusicEnabled", MusicEnabled);
        settingsIni.SetBoolean("AutoBalanceFrameRate", AutoBalanceFrameRate);
        settingsIni.SetInteger("TargetFrameRate", TargetFrameRate);
        settingsIni.SetInteger("MouseXSensitivity", MouseXSensitivity);
        settingsIni.SetInteger("MouseYSensitivity", MouseYSensitivity);
        settingsIni.SetInteger("CacheMode", (int)cacheUsage);

        SelectSection("multiplayer");
        settingsIni.SetString("LastAddress", MainMenuCamScript.LastNetworkAddress);
		settingsIni.SetInteger("Port", NetworkServerThread.UserOverridePort);
        settingsIni.SetBoolean("Whitelist", NetworkManager.mbUseWhiteList);
        settingsIni.SetBoolean("DisplayHostName", ServerManagementPanelScript.mbDisplayHostname);

        settingsIni.SetFloat("MinShadowDist", MinShadowDist);
        settingsIni.SetFloat("MaxShadowDist", MaxShadowDist);
        settingsIni.SetFloat("Max_DD", MaxDD);        
        settingsIni.SetFloat("LodBias", LodBias);
        settingsIni.SetInteger("NumCascades", NumCascades);
        settingsIni.SetFloat("MasterVolume", MasterVolume);
		settingsIni.SetInteger("AnisForce", AnisForce);
		settingsIni.SetInteger("TextureRes", TextureRes);
		settingsIni.SetInteger("Vsync", Vsync);

        settingsIni.SetInteger("DefaultFOV", DefaultFOV);

        Debug.LogWarning("Saving INI file...");
        settingsIni.WriteToDisk();
        Debug.LogWarning("Saved INI file.");

        mbSettingsDirty = false;
    }

    /// <summary>
    /// Creates the section when missing, then makes it current for the Get and Set calls that
    /// follow.
    /// </summary>
    private static void SelectSection(string section)
    {
        if (!settingsIni.ContainsSection(section))
        {
            settingsIni.AddSection(section);
        }
        settingsIni.SetSection(section);
    }
}
