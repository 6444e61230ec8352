/*
 * Manages one segment ZIP archive plus a cache folder of loose files named after the archive path
 * with .cache added, where segment writes go. Reads try the cache first and then the open ZipFile,
 * checking CRC files and moving corrupt files into a timestamped Recovery folder under the current
 * world. CompressCache later merges CRC-checked cache files into a copy of the archive, puts that
 * copy in place of the original with a new CRC, and deletes the cache. A per-instance lock
 * serialises opening, closing, recreating, segment counting and compression. When the segment
 * count reaches zero, mbUnused is set and the segment manager thread is woken.
 */
using System;
using System.IO;
using System.Threading;
using Ionic.Zip;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class ZipArchive {
	public const float ARCHIVE_COMPRESS_DELAY	= 300f;
	public const float ARCHIVE_BACKUP_DELAY		= 150f;
	
	/// <summary>
	/// Suffix that turns the archive path into its cache folder path.
	/// </summary>
	public static string CACHE_ADDITION = ".cache";

	private object mLockObject = null;			// Lock to prevent more work on this archive
	private int mnSegmentCount = 0;				// Track whether this archive is in use, by counting the number of segments depending on it.
	public bool mbCompressing = false;			// Should be read only, don't modify this from outside. mutable variable for indicating whether compression is in use
	public bool mbUnused = false;				// See above. If this is true, it CAN be compressed or deleted without any issues
	
	public ZipFile mZip = null;					// If not null then a ZIP is open.
	public string mPathname;					// THis is the filename for the ZIP file, will always exist.
	
	public bool mbHasCache = false;
	public string cachePathname;						// This is the cache path, it might not exist and it should have .cache appended to the pathname.
	
	public bool mbBackedUp = true;					// Indicates whether this zip file was fully backed up
	/// <summary>
	/// Starts at float.MaxValue. OpenZip sets it to 0 and CompressCache sets it to
	/// GameManager.time.
	/// </summary>
	public float mrPreviousCompressTime = float.MaxValue; // The last time this arcive finished a compress, and then blocked itself.

	/// <summary>
	/// CheckCache finds a cache folder that is already on disk, so its files are seen by Exists and
	/// LoadSegmentIntoMemory.
	/// </summary>
	public ZipArchive(string pathname) {
		mPathname = pathname;
		cachePathname = pathname + CACHE_ADDITION;
		
		mLockObject = new object();
		
		mbUnused = false;
		
		mbBackedUp = true; // Before anything has happened, we can safely say there is nothing to backup
		
		CheckCache();
	}

	/// <summary>
	/// Reached only through RegisterSegment, which holds mLockObject.
	/// </summary>
	void IncreaseSegmentCount() {
		mnSegmentCount++;
		mbUnused = false;
	}
	/// <summary>
	/// Only the step that brings the count exactly to zero sets mbUnused and wakes the segment
	/// manager thread.
	/// </summary>
	void DecreaseSegmentCount() {
		mnSegmentCount--;
		if (mnSegmentCount == 0) {
			mbUnused = true;
			SegmentManagerThread.instance.KickThread();
		}
	}

	/// <summary>
	/// Checks the archive against its .crc file, then opens it for reading. On a failed check with
	/// lbAllowBackup set, the bad pair is moved into Recovery and the BAK copy is restored. In that
	/// case it returns false with mZip unset. Otherwise it returns true.
	/// </summary>
	public bool OpenZip(bool lbAllowBackup) {
		Monitor.Enter(mLockObject);
		
		try {
			
			string crcPath		= this.mPathname + ".crc";
			if (System.IO.File.Exists(mPathname)) {
				if (System.IO.File.Exists(crcPath)) {
					string	crcExpected	= System.IO.File.ReadAllText(crcPath);
					string	crcActual	= DiskUtils.CalculateCrc32(this.mPathname);
					
					if (crcExpected != crcActual) {
						throw new Exception("ZIP file " + this.mPathname + " has CRC '" + crcActual + "' expected '" + crcExpected + "'");
					}
				}
				else {

					throw new Exception("ZIP file " + this.mPathname + " is missing its CRC file.");

				}
			}
			
			mZip = new ZipFile(mPathname); /* This opens for reading. */
		} catch(OutOfMemoryException e) {
			Debug.LogWarning("Ionic ran out of ram " + e);
		} catch(Exception e) {

			Debug.LogWarning("Ionic threw exception " + e);

			// The backup sits beside the archive as the path plus BAK, with no dot, and has its
			// own .crc.
			string backupPath = mPathname + "BAK";
			string backupCrc  =  backupPath + ".crc";

			if (lbAllowBackup) {
				Debug.LogWarning("Failed to open zip: " + e.Message);

				//copy broken file to recovery

				string crcPath		= this.mPathname + ".crc";

				// The Recovery path is built from the current world in WorldScript, so a world
				// must be loaded.
				string recoveryPath	= DiskWorld.GetWorldsDir() + Path.DirectorySeparatorChar + WorldScript.instance.mWorldData.mPath;
				recoveryPath = Path.Combine(recoveryPath, "Recovery" + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"));
				recoveryPath = Path.Combine(recoveryPath, "Segments");

				if(!Directory.Exists(recoveryPath))
				{
					Directory.CreateDirectory(recoveryPath);
				}

				string badPath = Path.Combine(recoveryPath, Path.GetFileName(this.mPathname));
				DiskUtils.MoveFile(this.mPathname, badPath, 3);

				string badCrc = Path.Combine(recoveryPath, Path.GetFileName(crcPath));
				DiskUtils.MoveFile(crcPath, badCrc, 3);



				if (File.Exists(backupPath)) {
					Debug.LogWarning("Warning, attempting to recover from backup file");
					if (!DiskUtils.CopyFile(backupPath, this.mPathname,3)) {
						throw new Exception("Erorr coping file " + backupPath + " to " + this.mPathname);
					}

					if (File.Exists(backupCrc)) {
						DiskUtils.CopyFile(backupCrc, crcPath, 3);
					}

					// The restored copy is not opened here. A later OpenZip call would check its
					// CRC.
					return false;
				}
				else
				{
					Debug.LogError("Error, failed to find a backup file!");
				}
			}
			else {
				Debug.LogError("Error, failed to recover world even using backup");
			}

			// Reached when backups are not allowed or none exists: a last open with no CRC check.
			// A ZipException becomes a fatal AssertException, and other exception types pass
			// through unchanged.
			try {
				mZip = new ZipFile(mPathname); /* This opens for reading. */
			} catch(ZipException e2) {
				throw new AssertException("Failed to open zip archive. Can't continue", e2);
			}
		} finally {
			Monitor.Exit(mLockObject);
		}

		// Set only on the paths that reach this point, including the out-of-memory path.
		mrPreviousCompressTime = 0f;

		return true;
	}

	/// <summary>
	/// Disposes and clears the open ZipFile under the lock. Does nothing if no archive is open.
	/// </summary>
	public void CloseZip() {
		Monitor.Enter(mLockObject);
		
		try {
			if (mZip != null) {
				mZip.Dispose();
				mZip = null;
			}
		} finally {
			Monitor.Exit(mLockObject);
		}
	}
	
	/// <summary>
	/// Creates a new zip file object without messing around with segment counting, this is used to recover from exceptions.
	/// </summary>
	public void Recreate() {
		Monitor.Enter(mLockObject);
		
		try {
			if (mZip == null) {
				throw new Exception("Can't recreate unopened zip!");
			}
			
			mZip.Dispose();
			// Reopens from disk, so a file replaced since the last open is picked up.
			mZip = new ZipFile(mPathname);
		} finally {
			Monitor.Exit(mLockObject);
		}
	}

	/// <summary>
	/// The segment argument is unused; only the count changes.
	/// </summary>
	public void RegisterSegment(Segment s) {
		Monitor.Enter(mLockObject);
		
		try {
			IncreaseSegmentCount();
		} finally {
			Monitor.Exit(mLockObject);
		}
	}

	public void DropSegment(Segment s) {
		Monitor.Enter(mLockObject);
		
		try {
			DecreaseSegmentCount();
		} finally {
			Monitor.Exit(mLockObject);
		}
	}

	public void Dispose() {
		Monitor.Enter(mLockObject);
		
		try {
			if (mZip != null) {
				mZip.Dispose();
				mZip = null;
			}
		} finally {
			Monitor.Exit(mLockObject);
		}
	}
	
	/* Updates has cache.... */
	public void CheckCache() {
		// mbHasCache reflects only whether the cache folder exists, not whether it holds any
		// files.
		mbHasCache = System.IO.Directory.Exists(cachePathname);
	}

	public void CreateCache() {
		if (!System.IO.Directory.Exists(cachePathname)) {
			System.IO.Directory.CreateDirectory(cachePathname);
		}
		mbHasCache = true;
	}

	/// <summary>
	/// Checks the cache first, then the open archive. With no cache and no open ZipFile the result
	/// is false. A cache hit does not check the file's CRC.
	/// </summary>
	public bool Exists(string filename) {
		if (mbHasCache) {
			string cacheFilePath = cachePathname + Path.DirectorySeparatorChar + filename;

			if (System.IO.File.Exists(cacheFilePath)) {
				return true;
			}
		}

		if (mZip != null) {
			ZipEntry entry = mZip[filename];
			if (entry != null) {
				return true;
			}
		}
		
		return false;
	}
	/* Gets a stream for writing to the cache. */
	public FileStream GetCacheStream(string filename, bool tempFile) {
		// Creating the cache adds one unit of pending compress work to the HUD counter, which
		// CompressCache later reduces.
		if (!mbHasCache) {
			CreateCache();
			HUDManager.mnCompressWorkRemaining++;
		}

		string cacheFilePath = cachePathname + Path.DirectorySeparatorChar + filename;

		// Temp-suffixed files are skipped by CompressCache, so they never enter the archive, and
		// they are deleted along with the cache after a successful merge.
		if (tempFile) {
			cacheFilePath += "temp";
		}

		return System.IO.File.Create(cacheFilePath);
	}

	/// <summary>
	/// Fills the caller's buffers with one segment file: from the cache when a CRC-valid copy
	/// exists, otherwise from the archive. Returns false when no archive is open or the entry is
	/// missing. resaveImmediately is set when the archive entry has no CRC entry or fails it, but
	/// the data is still returned.
	/// </summary>
	public bool LoadSegmentIntoMemory(string filename, System.IO.MemoryStream	memStream, byte[] diskBuffer,
	                                  System.IO.MemoryStream crcMemStream, byte[] crcDiskBuffer, 
	                                  out bool resaveImmediately) {
		resaveImmediately = false;
		
		if (mbHasCache) {
			string cacheFilePath = cachePathname + Path.DirectorySeparatorChar + filename;

			if (File.Exists(cacheFilePath)) {
				string expectedCrc = null;
				string lCrcFilename = cacheFilePath + ".crc";
				bool lbErrorExtracting = false;

				if (System.IO.File.Exists(lCrcFilename)) {
					expectedCrc = System.IO.File.ReadAllText(lCrcFilename);
					FileStream stream = File.OpenRead(cacheFilePath);
					
					// The size limit is memStream's length, while the data is read into diskBuffer
					// with one Read call of at most diskBuffer.Length bytes.
					if (stream.Length > memStream.Length) {
						throw new Exception("Segment file too big for buffer!");
					}
					
					int read = stream.Read(diskBuffer, 0, diskBuffer.Length);
					if (read == 0) {
						Debug.Log("Warning, read 0 bytes from " + cacheFilePath);
					}
					
					stream.Close();
					memStream.Seek(0, 0);

					if (expectedCrc != null) {
						string actual = DiskUtils.CalculateCrc32(diskBuffer, 0, read);
						
						// On a mismatch, the cache file and its CRC are moved into recovery and
						// the archive copy is tried next.
						if (actual != expectedCrc) {
							// Argh, cache file was corrupt.
							
							string recoveryPath = GetAndCreateCacheRecoveryFolder(cachePathname);

							// Move files to recovery.
							string badPath = Path.Combine(recoveryPath, Path.GetFileName(cacheFilePath));
							
							DiskUtils.MoveFile(cacheFilePath, badPath, 3);
							
							string badCrc = Path.Combine(recoveryPath, Path.GetFileName(lCrcFilename));
							
							DiskUtils.MoveFile(lCrcFilename, badCrc, 3);

							lbErrorExtracting = true;
						}
					}
				}
				else {
					// A cache file with no CRC file is treated as corrupt and moved to recovery,
					// then the archive is tried.
					string recoveryPath = GetAndCreateCacheRecoveryFolder(cachePathname);

					// Move files to recovery.
					string badPath = Path.Combine(recoveryPath, Path.GetFileName(cacheFilePath));
					DiskUtils.MoveFile(cacheFilePath, badPath, 3);
					lbErrorExtracting = true;
				}
			
				
				if (!lbErrorExtracting) {
					return true;
				}
			}
		}
		
		if (mZip == null) {
			return false;
		}
		ZipEntry entry = mZip[filename];
		if (entry == null) {
			Debug.LogWarning("Warning, could not find " + filename + " in zip " + this.mZip.Name);
			return false;
		}
		
		// An entry larger than the caller's buffer throws rather than being truncated.
		if (entry.UncompressedSize > memStream.Length) {
			throw new Exception("LoadSegmentIntoMemory error : Segment file too big for buffer!");
		}
		
		
		memStream.Seek(0, 0);
		
		entry.Extract(memStream);
		
		// The CRC is computed over the first memStream.Position bytes of diskBuffer, so it
		// reflects the extracted data only when memStream writes into diskBuffer.
		string currentFileCrc = DiskUtils.CalculateCrc32(diskBuffer, 0, (int)memStream.Position);
		
		
		ZipEntry crcEntry = mZip[filename + ".crc"];
		if (crcEntry == null) {
			Debug.LogWarning("Extracting file " + filename + " from zip " + this.mPathname + " has a missing CRC file. This should not happen!");
			resaveImmediately = true;
		}
		
		if (crcEntry != null) {
			//Using crc memory stream as a non zip one for this comparison.
			System.Array.Clear(crcDiskBuffer, 0, crcDiskBuffer.Length);
			// The CRC text is decoded from crcDiskBuffer over crcMemStream.Position bytes, so the
			// same pairing applies to crcMemStream and crcDiskBuffer.
			crcMemStream.Seek(0, 0);
			
			crcEntry.Extract(crcMemStream);
			
			string expectedCrc = System.Text.Encoding.UTF8.GetString(crcDiskBuffer, 0, (int)crcMemStream.Position);
			
			if (expectedCrc != currentFileCrc) {
				Debug.LogWarning("Extracting file " + filename + " from zip " + mPathname + " failed the CRC check, even though the zip itself passed CRC check. This should not happen!");
				resaveImmediately = true;
			}
		}
		
		
		// Rewound so the caller reads the segment from its start.
		memStream.Seek(0, 0);
		
		return true;
	}

	/// <summary>
	/// Builds the path Recovery, then a timestamp to the second, then Segments, then the cache
	/// folder name, all under the current world, and creates it. Calls within the same second share
	/// one folder.
	/// </summary>
	public string GetAndCreateCacheRecoveryFolder(string regularCachePath) {
		string recoveryPath = DiskWorld.GetWorldsDir() + Path.DirectorySeparatorChar + WorldScript.instance.mWorldData.mPath;
		recoveryPath = Path.Combine(recoveryPath, "Recovery" + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"));
		recoveryPath = Path.Combine(recoveryPath, "Segments");
		recoveryPath = Path.Combine(recoveryPath, Path.GetFileName(regularCachePath));

		if(!Directory.Exists(recoveryPath))
		{
			Directory.CreateDirectory(recoveryPath);
		}

		return recoveryPath;
	}
	

	/* Attempts to compress the cache, if it does not exist then it will attempt to delete; */
	public void CompressCache() {
		// With no cache there is nothing to merge. The archive is only marked unused if no
		// segments hold it.
		if (!mbHasCache) {
			if (this.mnSegmentCount == 0) {
				this.mbUnused = true;
				SegmentManagerThread.instance.KickThread();
			}
			return;
		}

		// Set before taking the lock, so it already reads true while this thread waits.
		mbCompressing = true;

		Monitor.Enter(mLockObject);

		try {
			Stopwatch watch = new Stopwatch();
			watch.Start();
			
			// A return inside try still runs finally, so the compress time and mbBackedUp are
			// updated even when nothing was merged.
			if (!System.IO.Directory.Exists(cachePathname)) {
				this.mbHasCache = false;
				return;
			}

			// The open ZipFile is closed so its file can be copied and replaced. The early returns
			// and the normal path below reopen it.
			bool reopenZipNeeded = false;
			if (mZip != null) {
				mZip.Dispose();
				mZip = null;
				reopenZipNeeded = true;
			}

			// The work copy is named after the cache folder path plus latest_cache.zip, so it sits
			// beside the cache folder and is not listed among the cache files.
			string tempPathname = this.cachePathname + "latest_cache.zip";

			// Any leftover work copy is removed first. If DeleteFile reports failure, the merge is
			// abandoned.
			if (!DiskUtils.DeleteFile(tempPathname,3)) {
				if (reopenZipNeeded) {
					mZip = new ZipFile(mPathname); /* This opens for reading. */
				}
				return;
			}

			if (System.IO.File.Exists(mPathname)) {
				if (!DiskUtils.CopyFile(mPathname, tempPathname, 3)) {
					if (reopenZipNeeded) {
						mZip = new ZipFile(mPathname); /* This opens for reading. */
					}
					return;
				}
			}
			ZipFile zip = new ZipFile(tempPathname); /* This opens for reading. */
			
			string[] files = System.IO.Directory.GetFiles(cachePathname);
			
			foreach (string currentFilePath in files) {
				// Temp files and CRC files are not added on their own. Each CRC file is added
				// together with its data file below.
				if (currentFilePath.EndsWith("temp", StringComparison.InvariantCultureIgnoreCase) ||
				    currentFilePath.EndsWith("crc", StringComparison.InvariantCultureIgnoreCase)) {
					continue;
				}
				
				string crcPath = currentFilePath + ".crc";

				// A cache file whose CRC is missing or wrong is deleted rather than merged, so any
				// older version already in the archive stays.
				if (System.IO.File.Exists(crcPath)) {
					string expectedCrc = System.IO.File.ReadAllText(crcPath);
					string currentCrc = DiskUtils.CalculateCrc32(currentFilePath);
					if (expectedCrc != currentCrc) {
						DiskUtils.DeleteFile(currentFilePath, 3);
						DiskUtils.DeleteFile(crcPath, 3);
						continue;
					}
					else {
						zip.UpdateFile(crcPath, ".");
					}
				}
				else {
					DiskUtils.DeleteFile(currentFilePath,3);
					continue;
				}

				zip.UpdateFile(currentFilePath, ".");
			}
			
			try {
				// The swap runs in this order: save the work copy, take its CRC, delete the old
				// archive and its CRC, move the copy into place, then write the new CRC.
				zip.Save();
				
				string lCompressedCrc = DiskUtils.CalculateCrc32(tempPathname);

				string crcFilename = mPathname + ".crc";

				if (!DiskUtils.DeleteFile(mPathname, 3)) {
					throw new Exception("Failed to delete file " + mPathname);
				}

				if (!DiskUtils.DeleteFile(crcFilename, 3)) {
					throw new Exception("Failed to delete file " + crcFilename);
				}

				if (!DiskUtils.MoveFile(tempPathname, mPathname, 3)) {
					throw new Exception("Failed to rename file " + tempPathname + " to " + this.mPathname);
				}

				System.IO.File.WriteAllText(mPathname + ".crc", lCompressedCrc);


				Thread.Sleep(500);
				
				// Deletes every file listed before the merge, including skipped temp and CRC
				// files. The non-recursive folder delete throws an IOException if new files
				// appeared in the meantime; that exception is caught below and mbHasCache stays
				// true.
				foreach (string file in files) {
					DiskUtils.DeleteFile(file, 3);
				}
				
				System.IO.Directory.Delete(cachePathname);
				mbHasCache = false;
			} catch (IOException e) {
				Debug.LogWarning("IO Exception during Compress Cache, is there another process accessing the zip files, like an AV?");
				Debug.LogWarning("Exception message: " + e.Message);
			}
			
			zip.Dispose();
			
			if (reopenZipNeeded) {
				mZip = new ZipFile(mPathname); /* This opens for reading. */
			}
			
			
			HUDManager.mnLastCompressTime = (int)(watch.Elapsed.TotalMilliseconds);
			HUDManager.mnArchiveCompressedCount++;
		} finally {
			Monitor.Exit(mLockObject);

			mbCompressing = false;

			// mbBackedUp becomes false after every attempt, whether or not it succeeded.
			mrPreviousCompressTime = GameManager.time;
			mbBackedUp = false;
		}

		// Checked after the lock is released, in the same way as the no-cache path above.
		if (mnSegmentCount == 0) {
			this.mbUnused = true;
			SegmentManagerThread.instance.KickThread();
		}
		
		// Balances the increment GetCacheStream made when it created the cache. The guard keeps
		// the counter from going below zero.
		if (HUDManager.mnCompressWorkRemaining > 0)
			HUDManager.mnCompressWorkRemaining--;
	}


}
