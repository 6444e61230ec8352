/*
 * Finds the root folder for saved worlds, and reads, writes, creates, renames and converts each
 * world's settings. Settings are kept as a binary file, a CRC text file beside it, and an optional
 * .bak copy of both. GetWorldsDir resolves the root once and caches it, and every other path here
 * is built from that root plus a world's mPath. ReadWorldDataDir checks which files exist and
 * whether their CRCs match, then chooses the primary file, the backup or fresh defaults, and
 * passes the chosen path to ReadWorldData, which calls ReadWorldSettings. WriteWorldSettings and
 * ReadWorldSettings must keep the same field order, because the format has no field tags.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;


public class DiskWorld
{
	/// <summary>
	/// Cached root for all world folders. It is null until the first GetWorldsDir call, and the
	/// resolved path is then reused even if the configured path later changes.
	/// </summary>
	private static string WorldsDir = null;
	public static string GetWorldsDir()
	{
		if (WorldsDir == null)
		{
			string NewDir = null;

			// A configured path is used if it exists or can be created. A creation failure is only
			// logged, which leaves NewDir null so the default below applies.
			if (!string.IsNullOrEmpty(PersistentSettings.WorldsPath))
			{
				string trimmedPath = PersistentSettings.WorldsPath.Trim();
				if (!string.IsNullOrEmpty(trimmedPath))
				{
					if (System.IO.Directory.Exists(trimmedPath))
					{
						NewDir = trimmedPath;
					}
					else
					{
						try
						{
							System.IO.Directory.CreateDirectory(trimmedPath);
							Debug.Log("Disk thread: created path " + trimmedPath);

							NewDir = trimmedPath;
						}
						catch (Exception e)
						{
							Debug.LogWarning("Could not create path defined in ini file: " + trimmedPath);
							Debug.LogWarning("Reason:" + e.Message);
						}
					}
				}
			}


			// If any of the custom stuff failed, default to this.
			if (NewDir == null)
			{
				// The fallback is a subfolder of Unity's persistentDataPath. A CreateDirectory
				// failure here is not caught and reaches the caller.
				NewDir = Application.persistentDataPath + System.IO.Path.DirectorySeparatorChar + DiskArchiver.WORLDS_DIR;
				if (!System.IO.Directory.Exists(NewDir)) {
					System.IO.Directory.CreateDirectory(NewDir);
					Debug.Log("Disk thread: created path " + NewDir);
				}
			}

			WorldsDir = NewDir;
			Debug.Log("Worlds loaded from: " + NewDir);
		}
		return WorldsDir;
	}
	/// <summary>
	/// Treats each immediate subfolder of the root as a world. ReadWorldDataDir returns null only
	/// for a folder that no longer exists, so every existing subfolder yields an entry.
	/// </summary>
	public static WorldData[] ReadAvailableWorlds() {
		string[] directories = System.IO.Directory.GetDirectories(GetWorldsDir());

		List<WorldData> results = new List<WorldData>();
		foreach (string wdir in directories) {
			WorldData worldData = ReadWorldDataDir(wdir);
			if (worldData != null) {
				results.Add(worldData);
			}
		}

		return results.ToArray();
	}
	/// <summary>
	/// Returns settings for one world folder, or null only when the folder is missing. Every other
	/// case returns a WorldData, using defaults named after the folder when nothing readable is
	/// found.
	/// </summary>
	public static WorldData ReadWorldDataDir(string dir) {
		if (!Directory.Exists(dir) ) {
			return null;
		}

		string path = dir + Path.DirectorySeparatorChar + DiskArchiver.WORLD_SETTINGS_FILE;

		string worldCrcFile = path + ".crc";

		string backupFile = path + ".bak";
		string backupCrcFile = path + ".crc.bak";

		bool lbWorldDataExists 			= File.Exists(path);
		bool lbWorldDataCrcFileExists 	= File.Exists(worldCrcFile);
		bool lbWorldDataBackupExists	= File.Exists(backupFile);
		bool lbWorldDataBackupCrcExists	= File.Exists(backupCrcFile);

		bool lbTriedRecovery = false;

		// With neither a primary nor a backup settings file but with a segment folder present, a
		// placeholder named after the folder is returned. Its mnVersion is 0, the same marker
		// CreateWorldData uses for a world to be treated as old.
		if (!lbWorldDataExists && !lbWorldDataBackupExists) {
			string[] lSegmentFiles = Directory.GetDirectories(dir, DiskArchiver.SEGMENT_DIR);
			if (lSegmentFiles.Length > 0) {
				DirectoryInfo dirInfo = new DirectoryInfo(dir);
				
				WorldData unknownWorld = new WorldData();
				unknownWorld.mName = unknownWorld.mPath = dirInfo.Name;
				unknownWorld.mnVersion = 0;
				return unknownWorld;
			}
		}

		// Sets lbTriedRecovery, which skips the primary file, in three cases: its CRC does not
		// match, it is missing, or it has no CRC file while both backup files exist. A primary
		// with no CRC file and no complete backup pair is read without any check.
		if (lbWorldDataExists && lbWorldDataCrcFileExists) {
			string lWorldDataCrc = DiskUtils.CalculateCrc32(path);
			string lWorldCrcFileValue = File.ReadAllText(worldCrcFile);

			if (lWorldDataCrc != lWorldCrcFileValue) {
				Debug.LogWarning("Error '" + path + "' CRC of " + lWorldDataCrc + "' does not match expected CRC '" + lWorldCrcFileValue + "'");
				lbTriedRecovery = true;
			}
		}
		else if (!lbWorldDataExists) {
			Debug.LogError("Error '" + path + "' does not exist, trying backup.");
			lbTriedRecovery = true;
		}
		else if (lbWorldDataBackupExists && lbWorldDataBackupCrcExists)
		{
			lbTriedRecovery = true;
		}


		// If the primary was chosen but fails to parse, control falls through to the backup.
		if (!lbTriedRecovery) {
			WorldData data = ReadWorldData(path);
			if (data != null) {
				return data;
			}
		}

		// A backup whose CRC does not match is never parsed. Survival defaults named after the
		// folder are returned instead.
		if (lbWorldDataBackupExists && lbWorldDataBackupCrcExists)
		{
			string backupCrc = DiskUtils.CalculateCrc32(backupFile);
			string backupRead = System.IO.File.ReadAllText(backupCrcFile);

			if (backupCrc != backupRead)
			{
				Debug.LogWarning("Error '" + backupFile + "' CRC of " + backupCrc + "' does not match expected CRC '" + backupRead + "'");

				WorldData newWorldData = new WorldData();
				newWorldData.meGameMode = eGameMode.eSurvival;
				newWorldData.mPath = Path.GetFileName(dir);
				newWorldData.mName = Path.GetFileName(dir);

				return newWorldData;
			}
		}

		// Reached when the backup passed its CRC check or has no CRC file. A null result falls
		// through to the defaults.
		if (lbWorldDataBackupExists) {
			WorldData data = ReadWorldData(backupFile);
			if (data != null) {
				return data;
			}
		}

		Debug.LogError("Error '" + backupFile + "' does not exist, cannot recover world settings, picking defaults.");
		{
			// Final fallback: survival mode, with name and path taken from the folder.
			WorldData newWorldData = new WorldData();
			newWorldData.meGameMode = eGameMode.eSurvival;
			newWorldData.mPath = Path.GetFileName(dir);
			newWorldData.mName = Path.GetFileName(dir);

			return newWorldData;
		}

	}
	/// <summary>
	/// Opens a settings file and fills a new WorldData, taking mPath from the containing folder's
	/// name. It returns null when the file is missing, when ReadWorldSettings rejects the version,
	/// or when reading throws before a version was stored. A throw after that returns the partly
	/// filled data.
	/// </summary>
	public static WorldData ReadWorldData(string path) {

		Debug.Log("ReadWorldData : [" + path +"]");

		if (!File.Exists(path)) {
			Debug.LogError("Error, WorldData can't find [" + path + "]");
			return null;
		}

		FileStream fs = File.OpenRead(path);
		BinaryReader reader = new BinaryReader(fs);

		WorldData data = new WorldData();
		FileInfo fInfo = new FileInfo(path);
		data.mPath = fInfo.Directory.Name;
		data.mnVersion = -1;
		try {
			if (!ReadWorldSettings(data, reader)) {
				reader.Close();
				fs.Close();
				return null;
			}

		}
		catch (Exception e) {
			if (e == null) {
				Debug.LogWarning("Error, WorldData didn't load [" + path + "]");
			} else {
				Debug.LogWarning("Error, WorldData didn't load " + e.Message + "[" + path + "]" + e.StackTrace);
			}
			reader.Close();
			fs.Close();

			if (data.mnVersion == -1) {
				// this indicates the world was never loaded, meaning the file was bad before anything happened.
				return null;
			}
			else {
				// If it did do something, then we will return the data, because we want to keep the settings at least, even if the load threw an exception
				// while reading world segments.
				return data;
			}
		}



		reader.Close();
		fs.Close();

		Debug.Log("Read world data for directory: <" + data.mPath + "> (" + data.meGameMode + " style world)");

		return data;
	}
	/// <summary>
	/// Only version 1 is read. A value of 0 (a zeroed file), any negative value and any value above
	/// 1 all return false before other fields are touched.
	/// </summary>
	public static bool ReadWorldSettings(WorldData data, BinaryReader reader) {
		int version = reader.ReadInt32();

		if (version < 0) {
			Debug.LogWarning("Error, WorldData had stupid version of " + version);
			return false;
		}
		if (version > 1) {
			Debug.LogWarning("Error, WorldData had stupid version of " + version);
			return false;
		}
		if (version != 1) {
			if (version == 0) {
				Debug.LogWarning("Error, world.dat is full of zeros!");
				return false;
			}
			else {
				Debug.LogError("Error, world.dat needs conversion!");
			}
		}
		else {
			// target version.
			data.mnVersion = reader.ReadInt32();
			// The int just stored in mnVersion is the format value that WriteWorldSettings writes
			// (2). The fields after it follow the writer's order exactly, so reordering either
			// side misaligns every later field.
			data.mName					= reader.ReadString();
			data.mnWorldSeed			= reader.ReadInt32();
			data.mrGravity				= reader.ReadSingle();
			data.mrMovementSpeed		= reader.ReadSingle();
			data.mrJumpSpeed			= reader.ReadSingle();
			data.mrMaxFallingSpeed		= reader.ReadSingle();
			data.meGameMode 			= (eGameMode)reader.ReadInt32();
			data.mInjectionSet			= reader.ReadString();
			data.mnResourceLevel		= reader.ReadInt32();
			data.mnPowerLevel			= reader.ReadInt32();
			data.mnConveyorLevel		= reader.ReadInt32();
			data.mnDayLevel				= reader.ReadInt32();
			data.meDeathEffect			= (DifficultySettings.DeathEffect)reader.ReadInt32();
			data.mSpawnX				= reader.ReadInt64();
			data.mSpawnY				= reader.ReadInt64();
			data.mSpawnZ				= reader.ReadInt64();
			data.mbIntroCompleted		= reader.ReadBoolean();
			data.mnMobLevel				= reader.ReadInt32();
			data.mbTutorialCompleted	= reader.ReadBoolean();
			data.mbRushMode				= reader.ReadBoolean();
			data.mrWorldTimePlayed		= reader.ReadSingle();
			data.mnSharedResearchMode	= reader.ReadInt32();
			data.mrCurrentTimeOfDay		= reader.ReadSingle();
			// The loaded time of day is pushed into the weather system singleton on every
			// successful read, including reads made by ReadAvailableWorlds.
			UniStormWeatherSystem_C.instance.currentTimeOfDay = data.mrCurrentTimeOfDay;
			data.mCPHCoordX				= reader.ReadInt64();
			data.mCPHCoordY				= reader.ReadInt64();
			data.mCPHCoordZ				= reader.ReadInt64();
		}

		return true;
	}
	/// <summary>
	/// Makes sure both the worlds root and this world's own folder exist. Folders that already
	/// exist are left as they are.
	/// </summary>
	public static void CreateWorldDirectory(WorldData data) {
		string worldDir = GetWorldsDir();
		if (!System.IO.Directory.Exists(worldDir)) {
			System.IO.Directory.CreateDirectory(worldDir);
			Debug.Log("Disk thread: created path " + worldDir);
		}
		
		string dir = worldDir + Path.DirectorySeparatorChar + data.mPath;
		if (!System.IO.Directory.Exists(dir)) {
			System.IO.Directory.CreateDirectory(dir);
		}
	}
	/// <summary>
	/// Builds WorldData from a name, which is made disk-safe and then used as both display name and
	/// folder. A new folder gets initialised settings written to disk. For an existing folder, its
	/// settings file is read and replaces everything set here, including the survival options.
	/// </summary>
	public static WorldData CreateWorldData(string path, eGameMode gameMode) {
		// A null or empty name throws before anything touches the disk.
		if (string.IsNullOrEmpty(path)) {
			throw new Exception("Empty path received for world creation");
		}

		WorldData data = new WorldData();

		path = Util.MakeDiskSafe(path);
		data.mName = path;
		data.mPath = path;
		data.meGameMode = gameMode; 
		data.mbIntroCompleted = false;
		data.mbTutorialCompleted = false;

		// Survival options are copied from the world-select panel's static fields. Other modes
		// keep the WorldData defaults.
		if (gameMode == eGameMode.eSurvival) {
			data.meDeathEffect 	= (DifficultySettings.DeathEffect)WorldSelectPanelScript.SurvivalDeathEffect;
			data.mnResourceLevel = WorldSelectPanelScript.SurvivalResourceOption;
			data.mnPowerLevel 	= WorldSelectPanelScript.SurvivalPowerOption;
			data.mnConveyorLevel = WorldSelectPanelScript.SurvivalConveyorOption;
			data.mnDayLevel 	= WorldSelectPanelScript.SurvivalDayNightOption;
			data.mnMobLevel 	= WorldSelectPanelScript.SurvivalMobOption;
			data.mbRushMode		= false;

			if (WorldSelectPanelScript.RushModeOption == 1) {
				data.mbRushMode = true;
			}
		}

		if (!System.IO.Directory.Exists(DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + data.mPath)) {
			//Brand new world, setup the directory and all its settings.
			data.InitNewWorld();

			DiskWorld.CreateWorldDirectory(data);
			DiskWorld.WriteWorldSettings(data, false);
		}
		else {
			// Old world exists:
			WorldData newData = ReadWorldData(GetWorldsDir()
			                                  + System.IO.Path.DirectorySeparatorChar
			                                  + path
			                                  + System.IO.Path.DirectorySeparatorChar + DiskArchiver.WORLD_SETTINGS_FILE);
			if (newData != null) {
				data = newData;
			}
			else {
				data.mnVersion = 0; // Indicates we should treat this world as old.
				Debug.LogWarning("Loading world " + data.mPath + " without a world.dat file");
			}
		}

		return data;
	}
	/// <summary>
	/// Returns null before the game has started or while no world data is loaded. Otherwise returns
	/// the current world's folder under the worlds root.
	/// </summary>
	public static string GetCurrentWorldDir() {
		if (!GameState.GameStarted) {
			return null;
		}
		
		if (WorldScript.instance.mWorldData == null) {
			return null;
		}
		WorldData data = WorldScript.instance.mWorldData;

		return DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + data.mPath;
	}
	/// <summary>
	/// Writes the settings file and its CRC text file. With lbBackup it writes the .bak and
	/// .crc.bak pair instead, which ReadWorldDataDir falls back to.
	/// </summary>
	public static void WriteWorldSettings(WorldData data, bool lbBackup = false) {

		Debug.Log("Writing World Settings");
		string dir = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + data.mPath
			+ System.IO.Path.DirectorySeparatorChar + DiskArchiver.WORLD_SETTINGS_FILE;

		string crcPath = dir + ".crc";

		if (lbBackup) {
			dir += ".bak";
			crcPath += ".bak";
		}

		Debug.Log("World Settings Target : " + dir);
		// File.Create truncates any existing file. The same open stream is rewound after writing,
		// so the CRC covers the bytes just written, and the CRC file is written before the stream
		// closes.
		using(FileStream fs = File.Create(dir)) {
			using (BinaryWriter writer = new BinaryWriter(fs)) {
				WriteWorldSettings(data, writer);
				fs.Position = 0;
				string lFileCrc = DiskUtils.CalculateCrc32(fs);

				File.WriteAllText(crcPath, lFileCrc);
				writer.Close();
			}
			fs.Close();
		}

		DiskUtils.CalculateCrc32(dir);

		Debug.Log("Saved world settings for " + data.meGameMode + " mode " + data.mPath + " (movement speed: " + data.mrMovementSpeed + ")");
	}
	/// <summary>
	/// Writes the fields in a fixed order: a version int of 1, a format int of 2, then each field.
	/// ReadWorldSettings must mirror this order exactly.
	/// </summary>
	public static void WriteWorldSettings(WorldData data, BinaryWriter writer) {
		
		int kVersion = 1;
		writer.Write(kVersion);
		
		int kSaveFormat = 2;
		writer.Write(kSaveFormat);
		
		// A null or empty name is replaced with placeholder text before writing, which also
		// changes the caller's object.
		if (data.mName == null || data.mName == string.Empty) {
			data.mName = "Error saving name!";
		}

		writer.Write(data.mName);
		writer.Write(data.mnWorldSeed);
		
		writer.Write(data.mrGravity);
		writer.Write(data.mrMovementSpeed);
		writer.Write(data.mrJumpSpeed);
		writer.Write(data.mrMaxFallingSpeed);
		writer.Write((int)data.meGameMode);
		
		writer.Write(data.mInjectionSet);
		
		writer.Write(data.mnResourceLevel);
		writer.Write(data.mnPowerLevel);
		writer.Write(data.mnConveyorLevel);
		writer.Write(data.mnDayLevel);
		writer.Write(((int)data.meDeathEffect));
		
		writer.Write(data.mSpawnX);
		writer.Write(data.mSpawnY);
		writer.Write(data.mSpawnZ);
		
		writer.Write(data.mbIntroCompleted);
		writer.Write(data.mnMobLevel);
		writer.Write(data.mbTutorialCompleted);
		
		writer.Write(data.mbRushMode);
		writer.Write(data.mrWorldTimePlayed);
		
		writer.Write(data.mnSharedResearchMode);
		writer.Write(data.mrCurrentTimeOfDay);
		writer.Write(data.mCPHCoordX);
		writer.Write(data.mCPHCoordY);
		writer.Write(data.mCPHCoordZ);
	}

	/// <summary>
	/// Packs each segment subfolder whose name starts with d into a .zip beside it, then rewrites
	/// the settings file. If any .zip already exists in the segment folder, the world counts as
	/// converted and false is returned with nothing changed.
	/// </summary>
	public static bool Convert(WorldData data) {
		
		string targetDir = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + data.mPath + System.IO.Path.DirectorySeparatorChar + DiskArchiver.SEGMENT_DIR;
		
		//Do no conversion if there are zips here.
		string[] existingZips = System.IO.Directory.GetFiles(targetDir, "*.zip");
		if (existingZips.Length > 0) {
			Debug.Log("World " + data.mPath + " already converted.");
			return false;
		}

		string[] segmentSubDirectories = System.IO.Directory.GetDirectories(targetDir, "d*");

		Debug.Log("Converting world " + data.mPath + ", " + segmentSubDirectories.Length + " directories to convert");
		
		foreach (string subDir in segmentSubDirectories) {
			ConvertCompress(subDir);
		}
		DiskWorld.WriteWorldSettings(data);

		Debug.Log("Conversion complete!");
		return true;
	}
	/// <summary>
	/// Adds every file in one segment subfolder to the archive root and saves it as the folder path
	/// plus .zip. The source folder is kept.
	/// </summary>
	static void ConvertCompress(string segmentSubDir) {
		Debug.Log("Creating converted zip file " + segmentSubDir + ".zip");
		Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile();
		
		string[] directoryFiles = System.IO.Directory.GetFiles(segmentSubDir);
		
		foreach (string file in directoryFiles) {
			zip.AddFile(file, ".");
		}
		
		zip.Save(segmentSubDir + ".zip");
	}
	
	/// <summary>
	/// Moves the world folder, then updates mPath and mName. If Directory.Move throws, data is left
	/// unchanged. The settings file inside is not rewritten here.
	/// </summary>
	public static void RenameWorld(WorldData data, string newName) {
		string originalPath = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + data.mPath;
		string targetPath = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + newName;
		System.IO.Directory.Move(originalPath, targetPath);
		
		data.mPath = newName;
		data.mName = newName;
	}
}
