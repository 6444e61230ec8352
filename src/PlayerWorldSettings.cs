/*
 * Keeps one player's per-world saved state on the server: absolute world position, facing, weapon,
 * skin and gender, plus a creative hotbar and a survival hotbar, each a 7×10 grid. The constructor
 * registers a managed file with the world's disk thread, handing it WriteFileData and ReadFileData
 * as callbacks and ConvertPlayerDirectory as the directory preparer, so loads and saves happen
 * when the disk thread calls back. The server calls RequestLoad, then polls CheckReady until the
 * file leaves the NotLoaded state, and CleanUp queues a final save and deregisters the file. On
 * disk the data is a versioned header followed by tagged blocks, each with its own version.
 */
using UnityEngine;
using System.IO;
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;

public class PlayerWorldSettings
{
    /// <summary>
    /// Master format version; ReadFileData throws on any other value because no conversion path
    /// exists.
    /// </summary>
    public const int SETTINGS_VERSION = 0;
	
	/// <summary>
	/// Version written into the WorldPosition block header: 1 adds forward, look and weapon, and 2
	/// adds skin and gender, as LoadWorldPosition's checks show.
	/// </summary>
	public const int WORLDPOSITION_VERSION = 2;
	/// <summary>
	/// Written as the block version for both hotbar blocks; neither hotbar loader branches on it.
	/// </summary>
	public const int HOTBARCONFIG_VERSION = 0;

    /// <summary>
    /// Block tags are written as Int32 before each block, so these integer values are part of the
    /// file format and must not be renumbered.
    /// </summary>
    private enum DataBlock
    {
        WorldPosition = 0,
  		HotbarConfig = 1,
    	SurvivalHotbarConfig = 2,
    }

    /// <summary>
    /// Subdirectory of the world path that holds one folder per player, named by the user id in
    /// hexadecimal.
    /// </summary>
    public static string PLAYERS_DIR = "Players";
	public static string SETTINGS_FILE = "settings.dat";
	
	/// <summary>
	/// Raw position from the last load, kept even when the zero-axis check rejects it and leaves
	/// the player's own position untouched.
	/// </summary>
	public long mnLoadedX;
	public long mnLoadedY;
	public long mnLoadedZ;

    /// <summary>
    /// Creative hotbar grid indexed [row 0-6, slot 0-9]. These arrays are only written out when
    /// HotBarManager is not initialised or the player is not local, so they carry the stored config
    /// through a save unchanged.
    /// </summary>
    public ushort[,] maHotbarConfigCubeTypes;
    public ushort[,] maHotbarConfigCubeValues;
    /// <summary>
    /// Survival grid; a slot whose item type is below zero and whose cube type is 0 counts as
    /// empty.
    /// </summary>
    public int[,] maSurvivalHotbarConfigItemTypes;
    public ushort[,] maSurvivalHotbarConfigCubeTypes;
    public ushort[,] maSurvivalHotbarConfigCubeValues;
	
	/// <summary>
	/// Set by LoadWorldPosition on a zero axis and read by CheckReady to withhold mbDataLoaded.
	/// </summary>
	bool mbLoadFail;
	public bool mbDataLoaded;
	public bool mbReady;
	/// <summary>
	/// Managed file handle, assigned only on the server, so each method that uses it without a null
	/// check is server-only.
	/// </summary>
	IFCFileHandler mFile;

	public Player mPlayer;

	public PlayerWorldSettings(Player player)
	{
		mPlayer = player;
		
		maHotbarConfigCubeTypes = new ushort[7, 10];
		maHotbarConfigCubeValues = new ushort[7, 10];
		
		maSurvivalHotbarConfigItemTypes = new int[7, 10];
		maSurvivalHotbarConfigCubeTypes = new ushort[7, 10];
		maSurvivalHotbarConfigCubeValues = new ushort[7, 10];
		
		for (int i = 0; i < 7; ++i)
		{
			for (int j = 0; j < 10; ++j)
			{
				// Item type -1 with cube 0 is the empty-slot encoding that
				// LoadSurvivalHotbarConfig counts as blank.
				maSurvivalHotbarConfigItemTypes[i, j] = -1;
				maSurvivalHotbarConfigCubeTypes[i, j] = 0;
				maSurvivalHotbarConfigCubeValues[i, j] = 0;
			}
		}
		
        // Clients never register a file, so mFile stays null there and loading and saving happen
        // only on the server.
        if (WorldScript.mbIsServer)
        {
            // For user id 255 this is the FF folder under Players, plus settings.dat.
            string playerSettingsFile = GetPlayerDirectory() + System.IO.Path.DirectorySeparatorChar + SETTINGS_FILE;
			if (WorldScript.mbIsServer)
				mFile = WorldScript.instance.mDiskThread.RegisterManagedFile(WriteFileData, ReadFileData, ConvertPlayerDirectory, playerSettingsFile);
        }
	}

	public void MarkDirty()
	{
		if (mFile != null)
			mFile.MarkDirty();
	}
	
	/// <summary>
	/// Passes the delay through to the managed file; does nothing on clients, where no file exists.
	/// </summary>
	public void MarkDirtyDelayed(int delaySeconds)
	{
		if (mFile != null)
			mFile.MarkDirty(delaySeconds);
	}

	/// <summary>
	/// Client-side counterpart to the server's file-driven readiness: clients have no file, so
	/// CheckReady just returns this flag once it is set here.
	/// </summary>
	public void MarkClientReady()
	{
		if (WorldScript.mbIsServer)
			throw new AssertException("PlayerWorldSettings MarkClientReady should not be called on the server!");
		mbReady = true;
	}
	
	#region player directory / folder handling
	
	/// <summary>
	/// Given to the disk thread at registration; it makes sure the player's directory exists,
	/// moving a folder named after the user name into place when one is found.
	/// </summary>
	void ConvertPlayerDirectory()
	{
		CheckAndCreatePlayerDirectory();
	}

	public string GetPlayerDirectory()
	{
		string playerDirectory = WorldScript.GetWorldPath() + PLAYERS_DIR + Path.DirectorySeparatorChar;
		// ToString("X") gives uppercase hex without padding, so user id 255 becomes "FF".
		string playerPath = playerDirectory + mPlayer.mUserID.ToString("X");
		return playerPath;
	}
	
	/// <summary>
	/// Builds the same path as GetPlayerDirectory but creates it on demand. An existing folder
	/// named after the disk-safe user name is moved into place; otherwise an empty folder is made.
	/// It also makes sure a bracketed name subfolder exists, and it returns the id path without a
	/// trailing separator.
	/// </summary>
	public string CheckAndCreatePlayerDirectory()
	{		
		string playerDirectory = WorldScript.GetWorldPath() + PLAYERS_DIR + Path.DirectorySeparatorChar;
		string playerPath = playerDirectory + mPlayer.mUserID.ToString("X");
		
		if (!Directory.Exists(playerPath))
        {
            if (SearchOldDir(playerDirectory, playerPath))
            {
                UnityEngine.Debug.Log("Converted old player dir to new steam id dir");
            }
            else
            {
                Directory.CreateDirectory(playerPath);
            }
        }

		string playerName = mPlayer.mUserName;
		playerName = Util.MakeDiskSafe(playerName);
		// After MakeDiskSafe, a user named Bob gets a [Bob] subfolder inside the id folder.
		playerName = "[" + playerName + "]";
		
		if (!Directory.Exists(playerPath + Path.DirectorySeparatorChar + playerName))
		{
			Directory.CreateDirectory(playerPath + Path.DirectorySeparatorChar + playerName);
		}
		
		return playerPath;
	}

    /// <summary>
    /// Looks for dir plus the disk-safe user name and, if that folder exists, moves it to newPath.
    /// It returns true only when a move happened, and an empty or null name returns false at once.
    /// </summary>
    private bool SearchOldDir(string dir, string newPath)
    {
        string pname = mPlayer.mUserName;
        if (string.IsNullOrEmpty(pname))
            return false;
        string safe = Util.MakeDiskSafe(pname);
        ulong jackyChan;
		// A disk-safe name that parses as hexadecimal, such as "1A2B", is logged and never moved,
		// since it could match another player's hex-id folder.
		if (UInt64.TryParse(safe, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out jackyChan))
        {
            UnityEngine.Debug.LogWarning("Hack attempt: steam username set to a steam id: '" + safe + "'");
            return false;
        }
        else
        {
            string path = dir + safe;
            if (Directory.Exists(path))
            {
                Directory.Move(path, newPath);
                return true;
            }

            return false;
        }
    }
	#endregion
	
	/// <summary>
	/// Server-only; loading runs asynchronously and its outcome shows up through CheckReady.
	/// </summary>
	public void RequestLoad()
	{
		if (!WorldScript.mbIsServer)
			throw new AssertException("PlayerWorldSettings RequestLoad should not be called on a client!");
		mFile.RequestLoad();
	}
	
	/// <summary>
	/// Once true, mbReady latches and the file status is not examined again. Any status other than
	/// NotLoaded counts as ready, including FailedToLoad, so being ready does not mean data
	/// arrived; callers check mbDataLoaded for that.
	/// </summary>
	public bool CheckReady()
	{
		if (!WorldScript.mbIsServer)
			return mbReady;

		if (mbReady)
			return true;
		
        mbReady = mFile.LoadStatus != FCFileLoadStatus.NotLoaded;
        // This must run before the next line reassigns mbLoadFail, because the flag set by
        // LoadWorldPosition for a zero axis is what keeps a parsed but rejected position from
        // counting as loaded.
        mbDataLoaded = mFile.LoadStatus == FCFileLoadStatus.Loaded && !mbLoadFail;
        mbLoadFail = mFile.LoadStatus == FCFileLoadStatus.FailedToLoad;

        // MarkReady is called on the file only on the transition to ready, because later calls
        // return early above.
        if (mbReady)
            mFile.MarkReady();

        return mbReady;
	}
	
	/// <summary>
	/// Layout: an Int32 master version and an Int32 reserved value, then blocks until the end of
	/// the stream, each an Int32 tag, an Int32 block version and a payload. With the current writer
	/// the file is 932 bytes: 8 header + (8+60) position + (8+280) hotbar + (8+560) survival.
	/// </summary>
	FCFileLoadAttemptResult ReadFileData(BinaryReader reader, bool isBackup)
	{
		int fileVersion = reader.ReadInt32();

		if (fileVersion != SETTINGS_VERSION)
			throw new NotImplementedException("PlayerWorldSettings Conversion from older version " + fileVersion + " to newer version " + SETTINGS_VERSION + " not implemented");

		reader.ReadInt32(); // reserved
		// Loading blocks - the individual load methods will handle their own versioning to allow modification of blocks without bumping the master version
		while(reader.BaseStream.Position != reader.BaseStream.Length)
		{
			// Payloads carry no length prefix, so each loader must consume exactly the bytes its
			// writer produced, or the next tag is read from the wrong offset.
			DataBlock blockID = (DataBlock)reader.ReadInt32();
			int blockVersion = reader.ReadInt32();
			
			if (blockID == DataBlock.WorldPosition)
				LoadWorldPosition(reader, blockVersion);
			
			if (blockID == DataBlock.HotbarConfig)
				LoadHotbarConfig(reader, blockVersion);
			
			if (blockID == DataBlock.SurvivalHotbarConfig)
				LoadSurvivalHotbarConfig(reader, blockVersion);
		}

        return FCFileLoadAttemptResult.Successful;
	}
	
	/// <summary>
	/// A version 0 payload is three Int64 coordinates (24 bytes); version 2, which the current
	/// writer produces, adds six floats and three Int32 values for 60 bytes in total.
	/// </summary>
	void LoadWorldPosition(BinaryReader reader, int blockVersion)
	{
		mnLoadedX = reader.ReadInt64();
		mnLoadedY = reader.ReadInt64();
		mnLoadedZ = reader.ReadInt64();
        if (blockVersion >= 1)
        {
            Vector3 forward; forward.x = reader.ReadSingle(); forward.y = reader.ReadSingle(); forward.z = reader.ReadSingle();
            mPlayer.mForward = forward;
            Vector3 look; look.x = reader.ReadSingle(); look.y = reader.ReadSingle(); look.z = reader.ReadSingle();
            mPlayer.mLook = look;

            // Stored as Int32 and cast straight back to eWeaponType with no range check.
            mPlayer.mCurrentWeapon = (eWeaponType)reader.ReadInt32();
        }
        
        if (blockVersion >= 2)
        {
            // Read into the "next" skin and gender fields, from the current skin and gender the
            // writer saved.
            mPlayer.mnNextSkin = reader.ReadInt32();
            mPlayer.mnNextGender = reader.ReadInt32();
        
            UnityEngine.Debug.LogWarning("Player loading off of disk with Skin ID " +mPlayer.mnNextSkin);
        }
		
		// A zero on any axis is treated as an unset position: it is not copied to the player, and
		// mbLoadFail keeps CheckReady from reporting the data as loaded. The method does not throw.
		if (mnLoadedX == 0 || mnLoadedY == 0 || mnLoadedZ == 0)
		{
			mbLoadFail = true;
			UnityEngine.Debug.Log("Broken world position, failing load");
		}
		else
		{
			mPlayer.mnWorldX = mnLoadedX;
			mPlayer.mnWorldY = mnLoadedY;
			mPlayer.mnWorldZ = mnLoadedZ;
		}
	}

    /// <summary>
    /// Reads 70 slots of two UInt16 values (280 bytes) row by row into the fallback arrays.
    /// </summary>
    void LoadHotbarConfig(BinaryReader reader, int blockVersion)
    {
        for (int i = 0; i < 7; ++i)
		{
            for (int j = 0; j < 10; ++j)
            {
                ushort cubeType = reader.ReadUInt16();
                ushort cubeValue = reader.ReadUInt16();
                maHotbarConfigCubeTypes[i, j] = cubeType;
                maHotbarConfigCubeValues[i, j] = cubeValue;
            }
        }
    }

    /// <summary>
    /// Reads 70 slots of an Int32 item type plus two UInt16 values (560 bytes); the blank and used
    /// counts only feed the log line.
    /// </summary>
    void LoadSurvivalHotbarConfig(BinaryReader reader, int blockVersion)
    {
        int numBlank = 0, numUsed = 0;
        for (int i = 0; i < 7; ++i)
		{
            for (int j = 0; j < 10; ++j)
            {
                int itemType = reader.ReadInt32();
                ushort cubeType = reader.ReadUInt16();
                ushort cubeValue = reader.ReadUInt16();
                maSurvivalHotbarConfigItemTypes[i, j] = itemType;
                maSurvivalHotbarConfigCubeTypes[i, j] = cubeType;
                maSurvivalHotbarConfigCubeValues[i, j] = cubeValue;

                if (itemType < 0 && cubeType == 0)
                    numBlank++;
                else
                    numUsed++;
            }
        }

        UnityEngine.Debug.Log("Loaded " + numUsed + " survival hotbar slots for player " + mPlayer.mUserName + "(" + numBlank + " slots were empty)");
    }

	/// <summary>
	/// On the server the current state is marked for saving before the file is flagged for
	/// deregistration; on clients only the log runs.
	/// </summary>
	public void CleanUp()
	{
		if (WorldScript.mbIsServer)
		{
			mFile.MarkDirty();
			mFile.FlagForDeregistration();
        }
			
		// Logged coordinates are relative to UNIVERSE_ORIGIN_CUBES, so a player standing at the
		// origin logs (0, 0, 0).
		UnityEngine.Debug.Log("Player position at CleanUp: (" + (mPlayer.mnWorldX - UniverseAddress.UNIVERSE_ORIGIN_CUBES) + ", " +
							                                   (mPlayer.mnWorldY - UniverseAddress.UNIVERSE_ORIGIN_CUBES) + ", " +
							                                    (mPlayer.mnWorldZ - UniverseAddress.UNIVERSE_ORIGIN_CUBES) + ")");
	}
	
	/// <summary>
	/// Writes all three blocks in tag order every time. The reader accepts blocks in any order and
	/// dispatches on each tag.
	/// </summary>
	bool WriteFileData(BinaryWriter writer)
	{
		writer.Write(SETTINGS_VERSION);
		// This Int32 fills the reserved slot, which ReadFileData reads and discards, so its value
		// does not affect loading.
		writer.Write(3); // No reserved data - bumping version, added hotbar & survival inventory stuff
		
		WriteWorldPosition(writer);
		WriteHotbarConfig(writer);
        WriteSurvivalHotbarConfig(writer);
		
		return true;
	}
	
	/// <summary>
	/// Writes the Player's current fields, not mnLoaded*, so a position rejected on load is
	/// replaced by wherever the player is now.
	/// </summary>
	void WriteWorldPosition(BinaryWriter writer)
	{
		writer.Write((int)DataBlock.WorldPosition);
		writer.Write(WORLDPOSITION_VERSION);
		
		writer.Write(mPlayer.mnWorldX);
		writer.Write(mPlayer.mnWorldY);
		writer.Write(mPlayer.mnWorldZ);
		writer.Write(mPlayer.mForward.x);
		writer.Write(mPlayer.mForward.y);
		writer.Write(mPlayer.mForward.z);
		writer.Write(mPlayer.mLook.x);
		writer.Write(mPlayer.mLook.y);
		writer.Write(mPlayer.mLook.z);
        writer.Write((int)mPlayer.mCurrentWeapon);

        writer.Write(mPlayer.mnCurrentSkin);
        writer.Write(mPlayer.mnCurrentGender);
	}

    void WriteHotbarConfig(BinaryWriter writer)
    {
		writer.Write((int)DataBlock.HotbarConfig);
		writer.Write(HOTBARCONFIG_VERSION);

        UnityEngine.Debug.Log("Surv Inited:" + SurvivalHotBarManager.mbInited);
        UnityEngine.Debug.Log("Inited:" + HotBarManager.mbInited);
        UnityEngine.Debug.Log("LocalPlayer:" + mPlayer.mbIsLocalPlayer);
        for (int i = 0; i < 7; ++i)
		{
            for (int j = 0; j < 10; ++j)
            {
                // Live data from HotBarManager is used only for the local player once that manager
                // is initialised; otherwise the arrays loaded from disk are written back so the
                // stored config is kept.
                if (HotBarManager.mbInited && mPlayer.mbIsLocalPlayer)
                {
                    int cubeType = HotBarManager.maBlocks[i, j];
                    // Negative block ids are clamped to 0 before the ushort cast, so -1 is saved
                    // as 0 rather than 65535.
                    if (cubeType < 0)
                        cubeType = 0;
                    writer.Write((ushort)cubeType);
                    writer.Write(HotBarManager.maBlockValues[i, j]);
                }
                else
                {
                    writer.Write((ushort)maHotbarConfigCubeTypes[i,j]);
                    writer.Write((ushort)maHotbarConfigCubeValues[i, j]);
               }
            }
        }
    }

    void WriteSurvivalHotbarConfig(BinaryWriter writer)
    {
		writer.Write((int)DataBlock.SurvivalHotbarConfig);
		writer.Write(HOTBARCONFIG_VERSION);

        for (int i = 0; i < 7; ++i)
		{
            for (int j = 0; j < 10; ++j)
            {
                // Same live-or-fallback choice as the creative hotbar. Each slot must serialise as
                // Int32, UInt16, UInt16 to match LoadSurvivalHotbarConfig.
                if (SurvivalHotBarManager.mbInited && mPlayer.mbIsLocalPlayer)
                {
                    SurvivalHotBarManager.HotBarEntry e = SurvivalHotBarManager.instance.maEntries[i, j];
                    writer.Write(e.itemType);
                    writer.Write(e.cubeType);
                    writer.Write(e.cubeValue);
                }
                else
                {
                    writer.Write(maSurvivalHotbarConfigItemTypes[i, j]);
                    writer.Write((ushort)maSurvivalHotbarConfigCubeTypes[i,j]);
                    writer.Write((ushort)maSurvivalHotbarConfigCubeValues[i, j]);
                }
            }
        }
    }
}
