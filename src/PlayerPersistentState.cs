using System.IO;
using UnityEngine;

/// <summary>
/// Per-player state kept between sessions. Only the server owns the file, which is read and written
/// through the disk thread. A client fills these fields from the server's info packet and then
/// calls MarkClientReady.
/// </summary>
public class PlayerPersistentState
{
    public const string PERSISTENT_FILE = "persistent.dat";
    public const int VERSION = 1;

    /// <summary>
    /// -1 means "not loaded yet" until ReadFileData or SetDefaultsForClient replaces it.
    /// </summary>
    public float mrSuitPower = -1f;
    public float mrMaxSuitPower = 1f;
    public float mrArtherPower = -1f;
    public float mrHealth = -1f;

    public long mnSpiderLoadX;
    public long mnSpiderLoadY;
    public long mnSpiderLoadZ;
    public long mnSpiderPosX;
    public long mnSpiderPosY;
    public long mnSpiderPosZ;
    public bool mbSpiderDocked;
    public bool mbUnderBlastersFitted;
    public bool mbFrontBlastersFitted;
    public bool mbPulseRifle;
    public float mrSpiderPower;
    public int mnPowerUpgradeLevel;
    /// <summary>
    /// Always four slots, because the read, write and default loops all assume exactly 4.
    /// </summary>
    public int[] mnMissileTypes = new int[4];

    private Player mPlayer;

    // NOT SAVED VARIABLES
    public bool mbReady;  // Set to true once the persistent data is available (client: via MarkClientReady).

    // FILE
    private IFCFileHandler mFile;

    #region CONSTRUCTION

    // Constructor
    //
    public PlayerPersistentState(Player player)
    {
        mPlayer = player;

        // SERVER ONLY:
        if (WorldScript.mbIsServer)
        {
            string file = mPlayer.mSettings.GetPlayerDirectory() + Path.DirectorySeparatorChar + PERSISTENT_FILE;
            // The disk thread gets the write and read callbacks plus the directory preparation.
            // Clients never register, so mFile stays null there and every use of it must check for
            // null.
            mFile = WorldScript.instance.mDiskThread.RegisterManagedFile(WriteFileData, ReadFileData, ConvertPlayerDirectory, file);
        }
    }

    #endregion

    #region PUBLIC METHODS

    // Use this to mark the file as needing to be saved!
    // This will instruct the disk thread to save out the file during its next save step
    //
    public void MarkDirty()
    {
        // This is a no-op on clients, where mFile is null.
        if (mFile != null)
        {
            mFile.MarkDirty();
        }
    }


    // Similar to MarkDirty, but it allows you to add a delay before the file is actually saved out.
    // This can be useful to prevent thrashing of disk IO when a serialized variable is being rapidly altered.
    //
    public void MarkDirtyDelayed(int delaySeconds)
    {
        if (mFile != null)
        {
            mFile.MarkDirty(delaySeconds);
        }
    }


    // This is called on the client when the info packet comes in from the server
    // Until this flag is set to true, the client can pause player spawning while it awaits
    // the information it needs to populate the persistent settings class.
    //
    public void MarkClientReady()
    {
        if (WorldScript.mbIsServer) { throw new AssertException("PlayerPersistentSettings MarkClientReady should not be called on the server!"); }
        mbReady = true;
    }


    // Makes sure the player directory exists before the file is used.
    //
    private void ConvertPlayerDirectory()
    {
        mPlayer.mSettings.CheckAndCreatePlayerDirectory();
    }


    // Call this as early as possible to kick off the file loading process.
    // Once this routine is called the file system will start loading this file in the background.
    // To check if it's finished poll the CheckReady() routine.
    //
    public void RequestLoad()
    {
        if (!WorldScript.mbIsServer) { throw new AssertException("PlayerPersistentSettings RequestLoad should not be called on a client!"); }
        mFile.RequestLoad();
    }


    // Returns true when the file has been loaded and is ready to use, or has failed to load.
    // ONLY REQUEST FILE LOAD ONCE, so call RequestLoad() to trigger the initial load and poll CheckReady() to wait for it to be finished!
    //
    public bool CheckReady()
    {
        // On a client, readiness comes only from MarkClientReady, never from the file.
        if (!WorldScript.mbIsServer) { return mbReady; }
        if (mbReady) { return true; }

        // If file didn't exist or failed to load, assume that it's missing because the server doesn't have saved data.
        // Fill in the default data ourselves!
        if (mFile.LoadStatus == FCFileLoadStatus.DoesNotExist || mFile.LoadStatus == FCFileLoadStatus.FailedToLoad)
        {
            string path = mPlayer.mSettings.GetPlayerDirectory() + Path.DirectorySeparatorChar + PERSISTENT_FILE;
            Debug.LogWarning("PSS unable to find " + path + " - assuming defaults");
            SetDefaultsForClient();
        }

        // NotLoaded means the background load is still running, so the caller keeps polling.
        mbReady = (mFile.LoadStatus != FCFileLoadStatus.NotLoaded);
        if (mbReady) { mFile.MarkReady(); }
        return mbReady;
    }


    // Fills in the default values used when no saved data exists
    //
    public void SetDefaultsForClient()
    {
        mrMaxSuitPower = 256;
        // For example, 256 * 0.25 = 64, so a new player starts at a quarter of max suit power.
        mrSuitPower = mrMaxSuitPower * 0.25f;
        mrHealth = 100f;
        mrArtherPower = 256;

        mnSpiderLoadX = WorldScript.mDefaultOffset;
        mnSpiderLoadY = WorldScript.mDefaultOffset;
        mnSpiderLoadZ = 4611686017890517056;
        mnSpiderPosX = WorldScript.mDefaultOffset;
        mnSpiderPosY = WorldScript.mDefaultOffset;
        mnSpiderPosZ = 4611686017890517056;

        mbSpiderDocked = false;
        mbUnderBlastersFitted = false;
        mbFrontBlastersFitted = false;
        mbPulseRifle = false;
        mrSpiderPower = 0;
        mnPowerUpgradeLevel = 0;

        for (var n=0;n<4;n++)
        {
            mnMissileTypes[n] = -1;
        }

    }

    // Flag the persistent settings file for removal during cleanup
    //
    public void CleanUp()
    {
        if (WorldScript.mbIsServer && mFile != null)
        {
            mFile.FlagForDeregistration();
        }
    }
    #endregion


    #region LOAD/SAVE FILE CALLBACKS

    // LOAD
    // This is the routine called on the worker thread when the file is read in.
    //
    private FCFileLoadAttemptResult ReadFileData(BinaryReader reader, bool isBackup)
    {
        // Files newer than VERSION are rejected. Older files are read only as far as the fields
        // they contain.
        int fileVersion= reader.ReadInt32();
        if (fileVersion > VERSION) { throw new AssertException("Persistent file version mismatch" + fileVersion + " should have been " + VERSION); }

        mrSuitPower =  reader.ReadSingle() ;
        mrMaxSuitPower =  reader.ReadSingle() ;
        mrArtherPower =  reader.ReadSingle() ;
        mrHealth = reader.ReadSingle() ;
        // Time of day lives in this file but goes to the weather system's static start time, not
        // to this object, and only from the local player's file.
        float timeOfDay = reader.ReadSingle();
        if (mPlayer.mbIsLocalPlayer)
        {
            Debug.LogWarning("PlayerPersistentSettlings loaded TimeOfDay" + timeOfDay + " and has instructed UniStorm to override");
            UniStormWeatherSystem_C.mrInitialTimeOfDay = timeOfDay;
        }
        // Setting current to -1 makes it differ from the next value, so skin and helmet get
        // applied again.
        mPlayer.mnCurrentSkin = -1; // force reinitialize
        mPlayer.mnCurrentHelmet = -1;
        // This order must match WriteFileData: skin, helmet, then gender, all after time of day.
        mPlayer.mnNextSkin = reader.ReadInt32();
        mPlayer.mnNextHelmet = reader.ReadInt32();
        mPlayer.mnNextGender = reader.ReadInt32();

        // Load in saved Spider Drone stuff:

        if (fileVersion >= 1)
        {           
            mnSpiderLoadX = reader.ReadInt64();
            mnSpiderLoadY = reader.ReadInt64();
            mnSpiderLoadZ = reader.ReadInt64();
            mbSpiderDocked = reader.ReadBoolean();
            mbUnderBlastersFitted = reader.ReadBoolean();
            mbFrontBlastersFitted = reader.ReadBoolean();
            mbPulseRifle = reader.ReadBoolean();
            mrSpiderPower = reader.ReadSingle();
            mnPowerUpgradeLevel = reader.ReadInt32();

            for (var n = 0; n < 4; n++)
            {
                mnMissileTypes[n] = reader.ReadInt32();
            }
        }
        
        return FCFileLoadAttemptResult.Successful;
    }


    // SAVE
    // This is the routine called on the worker thread after the file my database has verified that this file needs to be written out.
    //
    private bool WriteFileData(BinaryWriter writer)
    {
        if (mPlayer == null) { return false; }
        if (mPlayer.mSettings == null) { return false; }

        // The write order is the file format. Any change must match ReadFileData and be gated by
        // VERSION there.
        writer.Write(VERSION);
        writer.Write(mrSuitPower);
        writer.Write(mrMaxSuitPower);
        writer.Write(mrArtherPower);
        writer.Write(mrHealth);
        writer.Write(UniStormWeatherSystem_C.instance.currentTimeOfDay);
        writer.Write(mPlayer.mnCurrentSkin);
        writer.Write(mPlayer.mnCurrentHelmet);
        writer.Write(mPlayer.mnCurrentGender);
        Debug.LogWarning("Saving ARTHER power of " + mrArtherPower);

        // SAVE OUT SPIDER DRONE INFO:

        writer.Write(mnSpiderLoadX);
        writer.Write(mnSpiderLoadY);
        writer.Write(mnSpiderLoadZ);
        writer.Write(mbSpiderDocked);
        writer.Write(mbUnderBlastersFitted);
        writer.Write(mbFrontBlastersFitted);
        writer.Write(mbPulseRifle);
        writer.Write(mrSpiderPower);
        writer.Write(mnPowerUpgradeLevel);

        for (var n = 0; n < 4; n++)
        {
            writer.Write(mnMissileTypes[n]);
        }

        return true;
    }

    #endregion
}
