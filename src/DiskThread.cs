/*
 * Runs a background thread that does the disk work for the loaded world. Each loop pass saves or
 * loads registered settings files and hands one world frustrum and one machine frustrum needing
 * load or save to a DiskProcessor. It also drains a queue of segments awaiting cleanup, compresses
 * queued zip archives and, on a server, periodically copies key world files into a timestamped
 * backup folder. Other threads register file handlers and flip flags on them, and the disk thread
 * acts on those flags on its next pass. Start must run before KickDiskThread, and CleanUp stops
 * the loop.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections.Generic;
using System.Threading;

public class DiskThread
{
	/// <summary>
	/// Multiplied by 1000 to seed mrTimeUntilWorldBackup; the backup log message treats that
	/// counter divided by 1000 as seconds.
	/// </summary>
	public const int WORLD_BACKUPTIME = 3600;

	/// <summary>
	/// Serves two thresholds: passes since the last compression before another may run, and
	/// consecutive passes the cleanup queue head may stay busy before its state is forced.
	/// </summary>
	public const int CLEANUP_MAX_COUNTER = 2000;
	public Thread mDiskThread;
	public DiskProcessor mDiskProcessor;
	public WorldScript mWorld;
	/// <summary>
	/// Segments waiting to be written. Only the head is examined, and after processing each segment
	/// is handed on to SegmentManagerThread's own cleanup queue.
	/// </summary>
	public ConcurrentQueue<Segment> mCleanUpQueue;
	public MachineFrustrum mOrphanFrustrum;
	/// <summary>
	/// Archives awaiting compression; CompressArchiveQueue pops and compresses at most one per
	/// call.
	/// </summary>
	public ConcurrentQueue<ZipArchive> mCompressionQueue;

	// the event used for kicking the disk thread.
	private AutoResetEvent ewh;
	
	/// <summary>
	/// Set by CleanUp and polled by the loop in InternalUpdate; Start resets it to false.
	/// </summary>
	public static volatile bool mbQuit;
	public bool mbCompressionAllowed;
	public volatile bool mReportValidationResults;

	/// <summary>
	/// Reset to zero at the top of every disk loop iteration.
	/// </summary>
	public static float WatchDogTimer;

	/// <summary>
	/// Counts consecutive passes in which the cleanup queue head was still processing or dirty;
	/// reset to zero as soon as the head can be dequeued.
	/// </summary>
	private int mnCleanUpStuckCounter;
	/// <summary>
	/// Index of the world frustrum last returned by SelectFrustrum; the next search starts one past
	/// it.
	/// </summary>
	private int mnFrustrumRoundRobinPosition;
	/// <summary>
	/// Set true when the loop ends without a thread abort, when leaving with saving disabled, or
	/// after a leaving-world pass that found nothing left to do.
	/// </summary>
	public static bool mbLeavingComplete;
		
	// file registration data.
	private Dictionary<int, FCFileHandler> mManagedFiles;
	/// <summary>
	/// Last id handed out by RegisterManagedFile.
	/// </summary>
	private int mLastManagedFileId;
	/// <summary>
	/// Guards mManagedFiles and mLastManagedFileId, which registering threads and the disk thread
	/// both touch.
	/// </summary>
	private readonly object mManagedFileLock = new object();
	
	/// <summary>
	/// Duration of the last loop iteration in milliseconds, clamped to at least 1; anything over
	/// 60000 is replaced by 1000.
	/// </summary>
	private float mrPreviousUpdateTime;
	/// <summary>
	/// The same duration in seconds, used to count down each file handler's delay timer.
	/// </summary>
	private float mrPreviousUpdateTimeStep;

	/// <summary>
	/// 3600 * 1000 = 3,600,000 to start with.
	/// </summary>
	private float mrTimeUntilWorldBackup = (float)WORLD_BACKUPTIME*1000.0f;

	/// <summary>
	/// When set, backups, file writes, extra disk updates and compression are skipped, and leaving
	/// the world completes at once.
	/// </summary>
	public static bool mbDisableSaving;

	private WorldData mData;

	public float mrWorldConversionPercentage;

	/// <summary>
	/// Builds the queues and the processor and binds to the current WorldScript instance; the
	/// thread itself is not started until Start. Init runs last, after every field is set.
	/// </summary>
	public DiskThread(WorldData data)
	{
		mManagedFiles = new Dictionary<int, FCFileHandler>();
		mDiskProcessor = new DiskProcessor(this);
		mCleanUpQueue = new ConcurrentQueue<Segment>();
		mCompressionQueue = new ConcurrentQueue<ZipArchive>();
		mWorld = WorldScript.instance;
		mData = data;
		mDiskProcessor.Init(data);
	}

    /// <summary>
    /// Holds the exception that ended the disk loop, if one other than a thread abort was caught.
    /// </summary>
    public static Exception ThreadCrashException = null;

	/// <summary>
	/// Passes a null conversion method, so a load request on this handler skips the conversion
	/// step.
	/// </summary>
	public IFCFileHandler RegisterManagedFile(ManagedFileSaveMethod saveMethod, ManagedFileLoadMethod loadMethod, string baseFileName)
	{
		return RegisterManagedFile(saveMethod, loadMethod, null, baseFileName);
	}
	
	/// <summary>
	/// Picks the next id under the lock, stepping past any id still present in the dictionary. The
	/// returned handler starts neither ready nor dirty, so the disk thread leaves it alone until
	/// RequestLoad or MarkReady is called.
	/// </summary>
	public IFCFileHandler RegisterManagedFile(ManagedFileSaveMethod saveMethod, ManagedFileLoadMethod loadMethod, ManagedFileConversionMethod conversionMethod, string baseFileName)
	{
		lock(mManagedFileLock)
		{
			mLastManagedFileId++;
			while(mManagedFiles.ContainsKey(mLastManagedFileId))
			{
				mLastManagedFileId++;
			}
			
			FCFileHandler fileHandler = new FCFileHandler(saveMethod, loadMethod, conversionMethod, baseFileName, mLastManagedFileId);
			mManagedFiles.Add(mLastManagedFileId, fileHandler);
			return fileHandler;
		}
	}
	
	/// <summary>
	/// Ignores ids that are not registered; the disk thread calls this when a flagged handler is
	/// dropped.
	/// </summary>
	public void RemoveManagedFile(int fileId)
	{
		lock(mManagedFileLock)
		{
			if(mManagedFiles.ContainsKey(fileId))
			{
				mManagedFiles.Remove(fileId);
			}
		}
	}

	/// <summary>
	/// Throws if a thread object still exists, because only CleanUp clears it. A fresh event is
	/// created on every start, so a kick sent before Start is lost.
	/// </summary>
	public void Start()
	{
		if (this.mDiskThread != null)
		{
			throw new Exception("Disk Thread not closed before restart");
		}
		mbQuit = false;
		ewh = new AutoResetEvent(false);
		mDiskThread = new Thread(new ThreadStart(InternalUpdate));
		mDiskThread.Start();
	}

	/// <summary>
	/// mbQuit is set first so the loop stops even when one of the early returns is taken. Setting
	/// the event wakes the thread from WaitOne so it sees the flag without waiting out its timeout.
	/// The thread gets ten seconds to finish before it is aborted, and only then is the processor
	/// cleaned up.
	/// </summary>
	public void CleanUp()
	{
		mbQuit = true;
		if (ewh == null)
		{
			return;
		}
		if (mDiskThread == null)
		{
			return;
		}
		ewh.Set();
		try
		{
			if (!mDiskThread.Join(10000))
			{
				mDiskThread.Abort();
				UnityEngine.Debug.Log("Failed to close disk thread, aborting");
			}
		}
		catch (ThreadStateException)
		{
			// already not running, do nothing.
		}
		mDiskProcessor.CleanUp();
		mDiskThread = null;
	}

	/// <summary>
	/// Wakes the thread from its current wait early. Because the event is auto-reset, a kick with
	/// no waiter satisfies only the next single wait.
	/// </summary>
	public void KickDiskThread()
	{
		this.ewh.Set();
	}

	/// <summary>
	/// Thread body. It steps the world load state from DiskThreadStarting and CheckWorldVersion; a
	/// failed version check breaks out of the loop, ending the thread. The state is re-read after
	/// the check so the okay notice is sent only if no other transition happened meanwhile.
	/// Non-abort exceptions are logged and stored in ThreadCrashException.
	/// </summary>
	private void InternalUpdate()
	{
		System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

		try
		{
			UnityEngine.Debug.Log("Disk thread started");
			while (!mbQuit)
			{
				sw.Reset();
				sw.Start();
				DiskThread.WatchDogTimer = 0f;
				if(WorldLoadState.State == WorldLoadStateEnum.DiskThreadStarting)
				{
					WorldLoadState.NotifyDiskThreadStarted();
				}
				if(WorldLoadState.State == WorldLoadStateEnum.CheckWorldVersion)
				{
					if(!mDiskProcessor.mArchiver.CheckWorldVersion(mData))
					{
						break;
					}
					if(WorldLoadState.State == WorldLoadStateEnum.CheckWorldVersion)
					{
						WorldLoadState.NotifyWorldVersionOkay();
					}
				}
				UpdateState(DiskThread.counter);
				// Example: an iteration of 75000 ms is stored as 1000, one of 0.3 ms as 1, and
				// 1000 ms gives a step of 1 second.
				mrPreviousUpdateTime = (float)(sw.Elapsed.TotalMilliseconds);
				if(this.mrPreviousUpdateTime > 60000.0f)
				{
					mrPreviousUpdateTime = 1000.0f;
				}
				if(this.mrPreviousUpdateTime < 1f)
				{
					this.mrPreviousUpdateTime = 1f;
				}
				this.mrPreviousUpdateTimeStep = this.mrPreviousUpdateTime / 1000f;
				DiskThread.counter++;
			}
			UnityEngine.Debug.Log("Disk thread terminated");
			
			// Runs after the loop exits, warning about segments that still qualified for saving.
			int segmentsLeft = CountSegmentsToBeSaved();
			if(segmentsLeft > 0)
			{
				UnityEngine.Debug.LogWarning("WARNING! THERE WERE "+segmentsLeft+" SEGMENTS LEFT THAT NEEDED SAVING WHEN THE GAME ENDED!");
			}
		}
		catch (ThreadAbortException)
		{
			UnityEngine.Debug.LogWarning("Disk thread killed with FIRE.");
		}
		catch (Exception ex)
		{
			UnityEngine.Debug.LogError("Exception in Disk thread");
			UnityEngine.Debug.LogException(ex);
			DiskThread.ThreadCrashException = ex;
		}
		DiskThread.mbLeavingComplete = true;
	}

	/// <summary>
	/// LoadingWorld and Playing share UpdatePlaying, and LeavingWorld uses UpdateLeavingWorld; in
	/// any other game state a pass does neither.
	/// </summary>
	private void UpdateState(int counter)
	{
		if (GameState.State == GameStateEnum.LoadingWorld || GameState.State == GameStateEnum.Playing)
		{
			UpdatePlaying(counter);
		}
		if (GameState.State == GameStateEnum.LeavingWorld)
		{
			UpdateLeavingWorld();
		}
	}

	/// <summary>
	/// Settings files are serviced on every pass, even before the world is ready. Until
	/// WorldLoadState reaches Playing or SpawnPlayer the pass waits up to one second and stops
	/// there. Each later pass does at most one world frustrum, one machine frustrum and one cleanup
	/// step.
	/// </summary>
	private void UpdatePlaying(int counter)
	{
		this.SaveAllDirtySettingsFiles(false);
		
		if(WorldLoadState.State != WorldLoadStateEnum.Playing && WorldLoadState.State != WorldLoadStateEnum.SpawnPlayer)
		{
			ewh.WaitOne(1000);
			return;
		}

		// if there is a frustrum selected, do not sleep, as the player is waiting for things to happen
		bool disknotsleeping = this.ProcessFrustrum();
		if(this.ProcessMachineFrustrum())
		{
			disknotsleeping = true;
		}
		if(ProcessCleanUpQueue())
		{
			disknotsleeping = true;
		}
		
		DiskThread.mnUpdateSinceCompression++;
		
		bool disknotcompressing = false;
		// Compression runs only after more than 2000 passes since the last one, on a pass where no
		// other work happened, and when allowed.
		if(DiskThread.mnUpdateSinceCompression > DiskThread.CLEANUP_MAX_COUNTER && !disknotsleeping && this.mbCompressionAllowed)
		{
			disknotcompressing = CompressArchives();
			DiskThread.mnUpdateSinceCompression = 0;
		}
		// The server backup countdown drops by 1 per pass and by a further 5000 after each idle
		// wait. At zero it resets to 3,600,000 and backs up.
		if (WorldScript.mbIsServer)
		{
			mrTimeUntilWorldBackup--;
			if (mrTimeUntilWorldBackup <= 0)
			{
				mrTimeUntilWorldBackup = DiskThread.WORLD_BACKUPTIME * 1000;
				BackupWorldFolder();
				UnityEngine.Debug.LogWarning("Completed backup of world. Next backup in " + (mrTimeUntilWorldBackup / 1000) + " seconds");
  			}
		}
		// Only sleep if nothing has been done, we don't want to sleep if there is still stuff to do.
		if(!disknotsleeping && !disknotcompressing)
		{
			// After an idle wait of up to five seconds the compression counter is set to 5000,
			// above the 2000 threshold, so the next idle pass may compress.
			ewh.WaitOne(5000);
			mnUpdateSinceCompression = 5000;
			mrTimeUntilWorldBackup -= 5000;
		}
		else
		{
			// While work remains, the wait is only 1 ms, unless a kick ends it sooner.
			ewh.WaitOne(1);
		}
	}

	/// <summary>
	/// Names the folder from the local time to the second, on a 12-hour clock with AM/PM. Each data
	/// file is copied with its .crc companion so the copy can be verified later, using up to three
	/// attempts, and missing sources are skipped. The players directory is then copied recursively.
	/// </summary>
	private void BackupWorldFolder()
	{
		if(mbDisableSaving)
		{
			return;
		}

		string worldDir = WorldScript.GetWorldPath();
		string time = String.Format("{0:yyyy-MM-dd_hh-mm-ss-tt}", DateTime.Now);
		string backupFolder = worldDir + "Backups" + Path.DirectorySeparatorChar + time;
		if(!Directory.Exists(backupFolder))
		{
			Directory.CreateDirectory(backupFolder);
		}
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + "scans.dat", backupFolder + Path.DirectorySeparatorChar + "scans.dat", 3);
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + "research.dat", backupFolder + Path.DirectorySeparatorChar + "research.dat", 3);
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + DiskArchiver.WORLD_SETTINGS_FILE, backupFolder + Path.DirectorySeparatorChar + DiskArchiver.WORLD_SETTINGS_FILE, 3);
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + "Survival_TD.dat", backupFolder + Path.DirectorySeparatorChar + "Survival_TD.dat", 3);
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + CustomObjectFile.SLOT_FILE, backupFolder + Path.DirectorySeparatorChar + CustomObjectFile.SLOT_FILE, 3);
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + "scans.dat.crc", backupFolder + Path.DirectorySeparatorChar + "scans.dat.crc", 3);
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + "research.dat.crc", backupFolder + Path.DirectorySeparatorChar + "research.dat.crc", 3);
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + DiskArchiver.WORLD_SETTINGS_FILE + ".crc", backupFolder + Path.DirectorySeparatorChar + DiskArchiver.WORLD_SETTINGS_FILE + ".crc", 3);
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + "Survival_TD.dat.crc", backupFolder + Path.DirectorySeparatorChar + "Survival_TD.dat.crc", 3);
		DiskUtils.CopyFile(worldDir + Path.DirectorySeparatorChar + CustomObjectFile.SLOT_FILE + ".crc", backupFolder + Path.DirectorySeparatorChar + CustomObjectFile.SLOT_FILE + ".crc", 3);
		
		string playerDir = WorldScript.GetWorldPath()+PlayerWorldSettings.PLAYERS_DIR+Path.DirectorySeparatorChar;
		string playerBackupFolder = backupFolder + Path.DirectorySeparatorChar + PlayerWorldSettings.PLAYERS_DIR;
		DiskUtils.CopyDirectory(playerDir, playerBackupFolder, 3);
	}

	/// <summary>
	/// Every pass flushes all dirty files, ignoring delay timers. Compression waits until cleanup
	/// reports nothing left, and completion needs a pass in which cleanup found nothing and no
	/// archive was compressed.
	/// </summary>
	private void UpdateLeavingWorld()
	{
		if(mbDisableSaving)
		{
			DiskThread.mbLeavingComplete = true;
			return;
		}

		this.SaveAllDirtySettingsFiles(true);
		bool diskNotSleeping;
		diskNotSleeping = ProcessCleanUpQueue();
		
		bool diskNotCompressing = false;
		if(!diskNotSleeping && this.mbCompressionAllowed)
		{
			diskNotCompressing = CompressArchiveQueue();
		}
		if (!diskNotSleeping && !diskNotCompressing)
		{
			DiskThread.mbLeavingComplete = true;
		}
		else
		{
			DiskThread.mbLeavingComplete = false;
		}
	}

	/// <summary>
	/// Handlers are copied under the lock so the file work and RemoveManagedFile can run without
	/// holding it while the dictionary is walked. Per handler, a pending load is serviced and
	/// nothing else that pass; otherwise a handler that is not ready is skipped, and a ready one
	/// has its timers stepped and is saved if dirty.
	/// </summary>
	private void SaveAllDirtySettingsFiles(bool ignoreDelayTimers)
	{
		List<FCFileHandler> registeredFilesCopy = new List<FCFileHandler>();
		lock(mManagedFileLock)
		{
			foreach(KeyValuePair<int, FCFileHandler> handlerPair in mManagedFiles)
			{
				registeredFilesCopy.Add(handlerPair.Value);
			}
		}
		
		foreach(FCFileHandler managedFile in registeredFilesCopy)
		{
			// Picks which copy to load. A main file whose CRC matches is tried first. A CRC
			// mismatch, a missing main file, or a main file with no CRC while a backup and its CRC
			// exist, goes straight to the backup. A primary result of FailedTryBackup falls
			// through to the backup only if one exists.
			if(managedFile.mbLoadRequested)
			{
				if(managedFile.mConversionMethod != null)
				{
					// Runs before any file is opened.
					managedFile.mConversionMethod();
				}
				
				managedFile.mbLoadRequested = false;
				string fileName = managedFile.mBaseFileName;
				string crcFileName = fileName + ".crc";
				string backupFileName = managedFile.mBaseFileName + ".bak";
				string backupCrcFileName = fileName + ".crc.bak";
				
				bool mainFileExists = File.Exists(fileName);
				bool mainCrcExists = File.Exists(crcFileName);
				bool backupFileExists = File.Exists(backupFileName);
				bool backupCrcExists = File.Exists(backupCrcFileName);
				bool triedBackup = false;
				
				/* Find and load file */
				if(!mainFileExists && !backupFileExists)
				{
					managedFile.meLoadStatus = FCFileLoadStatus.DoesNotExist;
				}
				else
				{
					/* If main file exists, make sure it's not corrupt */
					if(mainFileExists && mainCrcExists)
					{
						string actualCrc = DiskUtils.CalculateCrc32(fileName);
						string expectedCrc = File.ReadAllText(crcFileName);
						if(actualCrc != expectedCrc)
						{
							UnityEngine.Debug.LogWarning("Error '"+fileName+"' CRC of "+actualCrc+"' does not match expected CRC '"+expectedCrc+"'");
							triedBackup = true;
						}
					}
					else if(!mainFileExists)
					{
						UnityEngine.Debug.LogError("Error '"+fileName+"' does not exist, trying backup.");
						triedBackup = true;
					}
					else if(backupFileExists && backupCrcExists)
					{
						// assume file saving was still in progress, so move on to backup file.
						triedBackup = true;
					}
					
					/* Try both the primary and backup files, to be safe. */
					if(!triedBackup)
					{
						FCFileLoadAttemptResult primaryLoadResult = LoadManagedFile(managedFile, fileName, false);
						if(primaryLoadResult == FCFileLoadAttemptResult.Successful)
						{
							managedFile.meLoadStatus = FCFileLoadStatus.Loaded;
							continue;
						}
						else if(primaryLoadResult == FCFileLoadAttemptResult.FailedAbort || 
						        (primaryLoadResult == FCFileLoadAttemptResult.FailedTryBackup && !backupFileExists))
						{
							managedFile.meLoadStatus = FCFileLoadStatus.FailedToLoad;
							continue;
						}
					}
					// The backup is CRC-checked only when its .crc.bak exists; a backup without
					// one is loaded unchecked.
					if(backupFileExists && backupCrcExists)
					{
						string actualCrc = DiskUtils.CalculateCrc32(backupFileName);
						string expectedCrc = File.ReadAllText(backupCrcFileName);
						if(actualCrc != expectedCrc)
						{
							UnityEngine.Debug.LogWarning("Error '"+backupFileName+"' CRC of "+actualCrc+"' does not match expected CRC '"+expectedCrc+"'");
							managedFile.meLoadStatus = FCFileLoadStatus.FailedToLoad;
							continue;
						}
					}
					if(backupFileExists)
					{
						FCFileLoadAttemptResult backupLoadResult = LoadManagedFile(managedFile, backupFileName, true);
						if(backupLoadResult == FCFileLoadAttemptResult.Successful)
						{
							managedFile.meLoadStatus = FCFileLoadStatus.Loaded;
						}
						else
						{
							managedFile.meLoadStatus = FCFileLoadStatus.FailedToLoad;
						}
					}
					else
					{
						managedFile.meLoadStatus = FCFileLoadStatus.FailedToLoad;
					}
				}
				// A handler serviced for loading is not saved or backed up in the same pass.
				continue;
			}
			// An unready handler is removed here if flagged, so files that never finished loading
			// can still be deregistered.
			if(!managedFile.mbReady)
			{
				if(managedFile.mbDeregister)
				{
					RemoveManagedFile(managedFile.Id);
				}
				continue;
			}
			
			// The delay timer is in seconds, counted down by the last iteration's duration.
			managedFile.mrDelayTime -= this.mrPreviousUpdateTimeStep;
			
			// After a successful save sets mbBackupRequired, the next expiry of the delay copies
			// the current file and its CRC to .bak. This does not happen during a leaving pass or
			// when deregistering. It then starts another 60-second delay before the next save.
			if(managedFile.mbBackupRequired && !ignoreDelayTimers && !managedFile.mbDeregister && managedFile.mrDelayTime <= 0)
			{
				if(!mbDisableSaving)
				{
					// Back up the previous saved version, assuming that the
					// save worked last time, just to be safe.
					string fileName = managedFile.mBaseFileName;
					string crcFileName = fileName+".crc";
					if(File.Exists(managedFile.mBaseFileName) && File.Exists(crcFileName))
					{
						File.Copy(managedFile.mBaseFileName, managedFile.mBaseFileName+".bak", true);
						File.Copy(crcFileName, crcFileName+".bak", true);
					}
				}
				
				managedFile.mbBackupRequired = false;
				managedFile.mrDelayTime = 60.0f;
				managedFile.mrRequestedDelay = 0f;
			}
			// A delay requested through MarkDirty(int) lengthens the timer only when no backup is
			// pending. Example: timer 10, request 30 gives timer 30.
			if(!managedFile.mbBackupRequired && managedFile.mrRequestedDelay > managedFile.mrDelayTime)
			{
				managedFile.mrDelayTime = managedFile.mrRequestedDelay;
				managedFile.mrRequestedDelay = 0f;
			}
			
			if(managedFile.mbDirty)
			{
				// Saves once the delay has run out, or at once when leaving or deregistering.
				if(managedFile.mrDelayTime <= 0f || ignoreDelayTimers || managedFile.mbDeregister)
				{
					string fileName = managedFile.mBaseFileName;
					string crcFileName = fileName+".crc";
					string tempFileName = fileName+".temp";
					string tempCrcFileName = fileName+".crc.temp";
					
					// The dirty flag is cleared before writing, so a MarkDirty from another thread
					// during the save keeps the file dirty for a later pass.
					managedFile.mrDelayTime = 60.0f;
					managedFile.mbDirty = false;
					
					try
					{
						if(!mbDisableSaving)
						{
							// Make sure destination directory exists
							string directoryName = Path.GetDirectoryName(managedFile.mBaseFileName);
							if(!Directory.Exists(directoryName))
							{
								Directory.CreateDirectory(directoryName);
							}
							
							// Writes to .temp files first, and the CRC is taken over that stream
							// after rewinding it. The old file and CRC are replaced only after
							// both temp files are written.
							using (FileStream uncompressedfs = new FileStream(tempFileName, FileMode.Create, FileAccess.ReadWrite))
							{
								using (BinaryWriter writer = new BinaryWriter(uncompressedfs))
								{
									managedFile.mSaveMethod(writer);
									
									uncompressedfs.Position = 0;
									string crc = DiskUtils.CalculateCrc32(uncompressedfs);
									File.WriteAllText(tempCrcFileName, crc);
									
									writer.Close();
								}
							}
							
							if(File.Exists(fileName))
							{
								File.Delete(fileName);
							}
							if(File.Exists(crcFileName))
							{
								File.Delete(crcFileName);
							}
							File.Move(tempFileName, fileName);
							File.Move(tempCrcFileName, crcFileName);
						}
						
						if(managedFile.mbDeregister)
						{
							RemoveManagedFile(managedFile.Id);
						}
						// Also reached when saving is disabled, so the handler is still treated as
						// saved.
						managedFile.mbBackupRequired = true;
						managedFile.mnFailedSaveCounter = 0;
					}
					catch (Exception e)
					{
						// Marks the file dirty again for retry. The counter resets on any success,
						// and the fifth failure in a row throws, which ends the disk loop through
						// InternalUpdate's catch.
						UnityEngine.Debug.LogError("Error saving file '"+managedFile.mBaseFileName+"'. "+e.Message);
						managedFile.mbDirty = true;
						managedFile.mnFailedSaveCounter++;
						if(managedFile.mnFailedSaveCounter >= 5)
						{
							throw (new Exception("Game aborted due to repeated failure to save file '"+managedFile.mBaseFileName+". "+e.Message, e));
						}
					}
				}
			}
		}

		// Custom objects, persistent settings and network settings share this pass and are skipped
		// when saving is disabled.
		if(!mbDisableSaving)
		{
			/// Manage CustomObject Saves
			CustomObjectManager.instance.DiskUpdate();
			
			/// Manage BetterSettings.xml saving
			if(PersistentSettings.mbSettingsDirty)
			{
				PersistentSettings.SaveBetterSettings();
			}
			
			/// Manage Network verbosity settings
			if(NetworkManager.instance != null)
			{
				NetworkManager.instance.DiskUpdate();
			}
		}

		if(NetworkManager.mbHostingServer)
		{
			List<NetworkServerConnection> connections = NetworkManager.instance.mServerThread.GetConnections();
		}
	}
	
	/// <summary>
	/// Opens the file for reading and passes the loader a BinaryReader and whether this is the
	/// backup copy. The loader's result decides whether the caller falls back. Callers check that
	/// the file exists first.
	/// </summary>
	private FCFileLoadAttemptResult LoadManagedFile(FCFileHandler managedFile, string fileName, bool isBackup)
	{
		FCFileLoadAttemptResult loadResult;
		using(FileStream fileStream = File.OpenRead(fileName))
		{
			using(BinaryReader reader = new BinaryReader(fileStream))
			{
				loadResult = managedFile.mLoadMethod(reader, isBackup);
				reader.Close();
			}
			fileStream.Close();
		}
		return loadResult;
	}

	/// <summary>
	/// A true result means work was done, which keeps the thread from taking its long wait.
	/// </summary>
	private bool ProcessFrustrum()
	{
		WorldFrustrum f = this.SelectFrustrum();
		if (f != null)
		{
			this.mDiskProcessor.ProcessFrustrum(f);
			return true;
		}
		return false;
	}

	private bool ProcessMachineFrustrum()
	{
		MachineFrustrum f = this.SelectMachineFrustrum();
		if (f != null)
		{
			this.mDiskProcessor.ProcessMachineFrustrum(f);
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Handles only the queue head, one segment per call. It returns true whenever the queue is
	/// non-empty, even if the head is busy. After more than 2000 busy passes, EndProcessing is
	/// called until the segment stops processing and its dirty flag is cleared, so a later pass can
	/// dequeue it. With an empty queue while leaving, it stays true until every frustrum is
	/// cleared.
	/// </summary>
	private bool ProcessCleanUpQueue()
	{
		if (this.mCleanUpQueue.Count > 0)
		{
			Segment s;
			if(mCleanUpQueue.TryPeek(out s))
			{
				if(!s.IsProcessing() && !s.mbDirty)
				{
					mnCleanUpStuckCounter = 0;
					if(mCleanUpQueue.TryDequeue(out s))
					{
						this.mDiskProcessor.ProcessSegment(s);
                        SegmentManagerThread.instance.mCleanUpQueue.Enqueue(s);
					}
					else
					{
						UnityEngine.Debug.Log("ProcessCleanUpQueue:Dequeue fail!");
					}
				}
				else
				{
					mnCleanUpStuckCounter++;
					if(mnCleanUpStuckCounter > DiskThread.CLEANUP_MAX_COUNTER)
					{
						UnityEngine.Debug.LogWarning ("disk thread: clean up queue has items, but head item is not done processing. Forcing segment state");
						while (s.IsProcessing()  )
						{
							s.EndProcessing();
						}
						s.mbDirty = false;
					}
				}
			}
			return true;
		}
		if(GameState.State == GameStateEnum.LeavingWorld)
		{
			return !SegmentManagerThread.instance.CheckAllFrustrumsCleared();
		}
		return false;
	}

	/// <summary>
	/// Returns true only when an archive was dequeued and compressed.
	/// </summary>
	private bool CompressArchiveQueue()
	{
		if (mbDisableSaving)
		{
			return false;
		}

		if (this.mCompressionQueue.Count > 0)
		{
			ZipArchive a;
			if(mCompressionQueue.TryDequeue(out a))
			{
				a.CompressCache();
                return true;
			}
		}
		return false;
	}

    /// <summary>
    /// Both counters are static, so every DiskThread instance shares them.
    /// </summary>
    public static int counter = 0;
    public static int mnUpdateSinceCompression = 0;

	/// <summary>
	/// With an empty queue and CompressDuringPlay caching, it first asks the segment manager to
	/// search for a cache archive. Once GameManager.time exceeds 1800, BackupArchives is also
	/// called on every run.
	/// </summary>
	private bool CompressArchives()
	{
		if (mbDisableSaving)
		{
			return false;
		}

		if(mCompressionQueue.Count == 0)
		{
			if(PersistentSettings.cacheUsage == CacheUsageType.CompressDuringPlay)
			{
				SegmentManagerThread.instance.SearchForCacheArchive();
			}
		}
		if(GameManager.time > 1800)
		{
			SegmentManagerThread.instance.BackupArchives();
		}

		return CompressArchiveQueue();
	}
	
	/// <summary>
	/// Counts a segment only when it sits in an active frustrum that has pending shift, load or
	/// save work. The segment must have requested a save and be owned by that frustrum, must not be
	/// processing or queueing orders, and must pass IsEligibleForSave.
	/// </summary>
	public static int CountSegmentsToBeSaved()
	{
		int counter = 0;
		for (int i = 0; i < SegmentManagerThread.instance.mWorldFrustrums.Count; i++)
		{
			WorldFrustrum f = SegmentManagerThread.instance.mWorldFrustrums[i];
			if(f == null || !f.mbActive)
			{
				continue;
			}
			if(f.mbDoShift || f.mbRequiresLoading || f.mbRequiresSaving)
			{
				for (int p = 0; p < f.maSegments.Length; p++)
				{
					Segment s = f.maSegments[p];
					if(s == null || !(s.mbSaveRequested && f.mbActive && s.mMasterFrustrum == f))
					{
						continue;
					}
					if (!s.IsProcessing() && !s.mbOrdersQueueing)
					{
						if(s.IsEligibleForSave())
						{
							counter++;
						}
					}
				}
			}
		}
		for (int j = 0; j < SegmentManagerThread.instance.mMachineFrustrums.Count; j++)
		{
			MachineFrustrum f = SegmentManagerThread.instance.mMachineFrustrums[j];
			if(!f.mbActive)
			{
				continue;
			}
			if(f.mbRequiresLoading || f.mbRequiresSaving)
			{
				for (int p = 0; p < f.mSegments.Count; p++)
				{
					Segment s = f.mSegments[p];
					if(s == null || !(s.mbSaveRequested && f.mbActive && s.mMasterFrustrum == f))
					{
						continue;
					}
					if (!s.IsProcessing() && !s.mbOrdersQueueing)
					{
						if(s.IsEligibleForSave())
						{
							counter++;
						}
					}
				}
			}
		}
		return counter;
	}

	/// <summary>
	/// Round-robin search starting one past the last pick. Example: with 4 frustrums and last
	/// position 2 it checks 3, 0, 1, 2. A single frustrum is always index 0, and the position moves
	/// only when a frustrum is returned.
	/// </summary>
	private WorldFrustrum SelectFrustrum()
	{
		for (int i = 0; i < SegmentManagerThread.instance.mWorldFrustrums.Count; i++)
		{
			int pos = i + this.mnFrustrumRoundRobinPosition + 1;
			if(SegmentManagerThread.instance.mWorldFrustrums.Count > 1)
			{
				pos %= SegmentManagerThread.instance.mWorldFrustrums.Count;
			}
			else
			{
				pos = 0;
			}

			WorldFrustrum f = SegmentManagerThread.instance.mWorldFrustrums[pos];
			if(f==null || !f.mbActive)
			{
				continue;
			}

			if(f.mbRequiresLoading || f.mbRequiresSaving)
			{
				this.mnFrustrumRoundRobinPosition = pos;
				return f;
			}
		}
		return null;
	}

	/// <summary>
	/// Always scans from index 0, so earlier machine frustrums are served first; a null entry ends
	/// the scan with no frustrum for that pass.
	/// </summary>
	private MachineFrustrum SelectMachineFrustrum()
	{
		for (int i = 0; i < SegmentManagerThread.instance.mMachineFrustrums.Count; i++)
		{
			MachineFrustrum f = SegmentManagerThread.instance.mMachineFrustrums[i];
			if(f == null)
			{
				UnityEngine.Debug.LogWarning("Error, machine frustrum "+i+" is null! (Probably user just made a REALLY BIG machine?!");
				return null;
			}
			if(!f.mbActive)
			{
				continue;
			}
			if(f.mbRequiresLoading || f.mbRequiresSaving)
			{
				return f;
			}
		}
		return null;
	}

    /// <summary>
    /// A server defers the write to the disk thread through the dirty flag; otherwise settings are
    /// saved at once on the calling thread.
    /// </summary>
    public static void MarkSettingsDirty()
    {
        if(WorldScript.mbIsServer)
        {
            PersistentSettings.mbSettingsDirty = true;
        }
        else
        {
            PersistentSettings.SaveBetterSettings();
        }
    }
	
	/// <summary>
	/// Per-file state shared between the owning code, which sets flags through the interface, and
	/// the disk thread, which reads and clears them in SaveAllDirtySettingsFiles.
	/// </summary>
	private class FCFileHandler : IFCFileHandler
	{
		public int mnId;
		public ManagedFileSaveMethod mSaveMethod;
		public ManagedFileLoadMethod mLoadMethod;
		public ManagedFileConversionMethod mConversionMethod;
		
		public string mBaseFileName;
		
		/// <summary>
		/// Seconds requested through MarkDirty(int); applied and zeroed by the disk thread.
		/// </summary>
		public float mrRequestedDelay;
		/// <summary>
		/// Seconds until the next save or backup may happen. It starts at 0, so the first save of a
		/// ready dirty file is not delayed.
		/// </summary>
		public float mrDelayTime;
		
		public volatile bool mbDirty;
		public volatile bool mbDeregister;
		public volatile bool mbLoaded;
		public volatile bool mbReady;
		public volatile bool mbLoadRequested;
		
		/// <summary>
		/// Set after each successful save so the saved file is copied to .bak once the delay runs
		/// out.
		/// </summary>
		public bool mbBackupRequired;

		public int mnFailedSaveCounter;

		public FCFileLoadStatus meLoadStatus;
		
		public FCFileHandler(ManagedFileSaveMethod saveMethod, ManagedFileLoadMethod loadMethod, ManagedFileConversionMethod conversionMethod, string baseFileName, int id)
		{
			this.mSaveMethod = saveMethod;
			this.mLoadMethod = loadMethod;
			this.mConversionMethod = conversionMethod;
			this.mBaseFileName = baseFileName;
			this.mnId = id;
		}
		
		public int Id
		{
			get
			{
				return mnId;
			}
		}
		
		/// <summary>
		/// Drops any pending save and backup so nothing is written before the load. The disk thread
		/// services the load on its next pass even if the handler is not ready.
		/// </summary>
		public void RequestLoad()
		{
			meLoadStatus = FCFileLoadStatus.NotLoaded;
			this.mbDirty = false;
			this.mbBackupRequired = false;
			mbLoadRequested = true;
		}
		
		public FCFileLoadStatus LoadStatus
		{
			get
			{
				return meLoadStatus;
			}
		}
		
		/// <summary>
		/// With no requested delay, the save happens once the current timer runs out.
		/// </summary>
		public void MarkDirty()
		{
			this.mrRequestedDelay = 0f;
			this.mbDirty = true;
		}
		
		/// <summary>
		/// delay is in seconds, for example 30 keeps this file from saving for at least 30 seconds
		/// if no backup is pending.
		/// </summary>
		public void MarkDirty(int delay)
		{
			this.mrRequestedDelay = (float)delay;
			this.mbDirty = true;
		}
		
		/// <summary>
		/// Until this is called, the disk thread neither saves nor backs up this file.
		/// </summary>
		public void MarkReady()
		{
			this.mbReady = true;
		}
		
		/// <summary>
		/// On the next pass an unready handler is removed, and a ready dirty one is saved at once
		/// and then removed.
		/// </summary>
		public void FlagForDeregistration()
		{
			this.mbDeregister = true;
		}
	}
}
