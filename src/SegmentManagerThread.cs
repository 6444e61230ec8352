/*
 * Runs a background thread that keeps world frustrums filled with segments and serves segment
 * requests for machine frustrums. It also owns a lock-guarded map of open zip archives keyed by
 * region coordinates. Other code enqueues creation or drop requests, or adds frustrums, then calls
 * KickThread to signal an AutoResetEvent. Each loop pass tries frustrum shifting and population,
 * then archive disposal, then queued requests, and waits on the event only when none of them found
 * work. On leaving the world the thread clears frustrums and may push cached archives to the disk
 * thread's compression queue. UnityUpdate drains the drop and cleanup queues within a small time
 * budget per call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using UnityEngine;

public class SegmentManagerThread
{
	/// <summary>
	/// Singleton set by the constructor and cleared at the end of CleanUp; a second construction
	/// while it is set throws.
	/// </summary>
	public static SegmentManagerThread instance;
	/// <summary>
	/// Reset to 0 by the manager thread on every loop pass; nothing in this class advances it.
	/// </summary>
	public static float WatchDogTimer;
	/// <summary>
	/// False while the LeavingWorld pass clears frustrums and flushes, set true once that pass has
	/// finished.
	/// </summary>
	public static bool mbLeavingComplete;
	/// <summary>
	/// Guards the archives map; every method here that reads or changes archives enters it through
	/// Monitor.
	/// </summary>
	public object mLock;
	/// <summary>
	/// Holds the exception that ended InternalUpdate, other than a thread abort.
	/// </summary>
	public static Exception ThreadCrashException;

	public Thread mThread;

	/// <summary>
	/// Wake signal for the thread. Each Set releases one WaitOne, and a Set made while the thread
	/// is busy stays signalled, so the next wait returns at once and no kick is lost.
	/// </summary>
	private AutoResetEvent ewh;
	private bool mbQuit; 
	/// <summary>
	/// Times each UnityUpdate queue drain against its 2 ms budget.
	/// </summary>
	private Stopwatch mWatch = new Stopwatch();

	/// <summary>
	/// Open archives by region x, then y, then z. Region coords are segment base coords shifted
	/// right by 8, so each archive spans 256 units per axis.
	/// </summary>
	private Dictionary<long, Dictionary<long, Dictionary<long, ZipArchive>>> archives; 
	/// <summary>
	/// Scratch list of z keys reused by ManageArchives, because entries can't be removed from a
	/// dictionary while it is being enumerated.
	/// </summary>
	private List<long> unusedArchives = new List<long>();

	private ConcurrentQueue<SegmentCreationRequest> mCreationRequestQueue;
	private ConcurrentQueue<SegmentDropRequest> mDropRequestQueue;
	public ConcurrentQueue<Segment> mDropGameObjectsQueue;
	/// <summary>
	/// Segments for UnityUpdate to clean up; one still in a low-frequency update is put back at the
	/// tail.
	/// </summary>
	public ConcurrentQueue<Segment> mCleanUpQueue;
	
	public List<WorldFrustrum> mWorldFrustrums;
	public List<MachineFrustrum> mMachineFrustrums;

	/// <summary>
	/// Single counter for both world and machine frustrum ids, so ids given out here don't repeat
	/// across the two lists, which GetFrustrum relies on.
	/// </summary>
	private int mnCurrentFrustrumID = 0;

	public SegmentManagerThread(){
		mLock = new object();
		mWorldFrustrums = new List<WorldFrustrum>(64);
		mMachineFrustrums = new List<MachineFrustrum>();
		archives = new Dictionary<long, Dictionary<long, Dictionary<long, ZipArchive>>>();
		mCreationRequestQueue = new ConcurrentQueue<SegmentCreationRequest>();
		mDropRequestQueue = new ConcurrentQueue<SegmentDropRequest>();
		mCleanUpQueue = new ConcurrentQueue<Segment>();
		mDropGameObjectsQueue = new ConcurrentQueue<Segment>();
		// The singleton check comes after the containers are built; a second construction throws
		// and leaves the existing instance in place.
		if(instance != null){
			throw new Exception("attempting to create more than one singleton object!");
		}
		instance = this;
	}
	
	public void Start(){
		// Only CleanUp nulls mThread, so Start can be called again only after CleanUp.
		if(mThread != null){
			throw new Exception("SegmentManager Thread not closed before restart");
		}
		ewh = new AutoResetEvent(false);
		// Reset here because CleanUp leaves mbQuit true.
		mbQuit = false;
		mThread = new Thread(InternalUpdate);
		mThread.Start();
	}
	/*
	 * Blocking function that terminates thread
	 */
	public void CleanUp(){
		// Set before signalling, so the woken thread leaves its loop instead of starting another
		// pass. If the thread was never started, the method returns below without disposing
		// archives or clearing instance.
		mbQuit = true;
		if(ewh == null)
			return;
		if(mThread == null)
			return;
		ewh.Set();
		try{
			// Waits up to 10 seconds for a clean exit before aborting; a ThreadStateException from
			// Join or Abort is ignored.
			if(!mThread.Join(10000)){
				mThread.Abort();
				UnityEngine.Debug.Log("Failed to close segment manager thread, aborting");
			}
		}
		catch(ThreadStateException){
		}
		ewh = null;
		mThread = null;
		// Archives are disposed under mLock only after the thread has stopped. archives is then
		// nulled, so this object can't serve archive calls afterwards, and clearing instance lets
		// a new manager be constructed.
		Monitor.Enter(mLock);
		try{
		
			foreach(KeyValuePair<long, Dictionary<long, Dictionary<long, ZipArchive>>> kvp in archives){
				foreach(KeyValuePair<long, Dictionary<long, ZipArchive>> kvp2 in kvp.Value){
					foreach(KeyValuePair<long, ZipArchive> kvp3 in kvp2.Value){
						kvp3.Value.Dispose();
					}
					kvp2.Value.Clear();
				}
				kvp.Value.Clear();
			}
			archives.Clear();
			archives = null;
		}
		finally{
			Monitor.Exit(mLock);
		}
		instance = null;
	}
	
	public void KickThread(){
		if(mThread == null)
			return;
		// Has no effect before Start or after CleanUp, since mThread is null then.
		ewh.Set();
	}
	
	/*
	 * 
	 * END CONTROL INTERFACE. START THREAD SECTION
	 * 
	 */
	void InternalUpdate(){
		
		try{
			UnityEngine.Debug.Log("SegmentManager Thread started");
			while(!mbQuit){
				WatchDogTimer = 0;
				UpdateState();
			}
			UnityEngine.Debug.Log("SegmentManager Thread terminated");
		}
		catch(ThreadAbortException){
			UnityEngine.Debug.Log("SegmentManager Thread killed with FIRE.");
		}
		catch(Exception e){
			UnityEngine.Debug.LogError("Exception in SegmentManager Thread");
			UnityEngine.Debug.LogException(e);
			ThreadCrashException = e;
		}
	}
	
	void UpdateState(){
		if(GameState.State == GameStateEnum.LoadingWorld || GameState.State == GameStateEnum.Playing){
			/*
			 * Normal update
			 */
			if(!ManageFrustrums() && !ManageArchives() && !ManageRequests()){
				ewh.WaitOne();
			}
		}
		else if(GameState.State == GameStateEnum.LeavingWorld){
			UnityEngine.Debug.Log("[SegmentManager] Clearing frustrums and flushing cache");
			mbLeavingComplete = false;
			ClearFrustrums();
			if(PersistentSettings.cacheUsage == CacheUsageType.CompressDuringPlay || PersistentSettings.cacheUsage == CacheUsageType.CompressOnExit){
				FlushCache();
			}
			mbLeavingComplete = true;
			// Waits for a kick; if the state is still LeavingWorld when woken, the clear and flush
			// run again.
			ewh.WaitOne();
		}
	}
	
	/// <summary>
	/// Calls CleanUp on every active machine and world frustrum; null entries are skipped only in
	/// the world list.
	/// </summary>
	void ClearFrustrums(){
		for(int i = 0; i < mMachineFrustrums.Count; i++){
			MachineFrustrum frustrum = mMachineFrustrums[i];
			if(frustrum.mbActive){
				frustrum.CleanUp();
			}
		}
		for(int i = 0; i < SegmentManagerThread.instance.mWorldFrustrums.Count; i++){
			WorldFrustrum frustrum = SegmentManagerThread.instance.mWorldFrustrums[i];
			if(frustrum == null || !frustrum.mbActive)
				continue;
			frustrum.CleanUp();
		}
	}
	
	/*
	 * Functions running on the SegmentManager thread!!
	 */
	bool ManageFrustrums(){
		bool foundWork = false;
		for(int i = 0; i < SegmentManagerThread.instance.mWorldFrustrums.Count; i++){
			WorldFrustrum frustrum = SegmentManagerThread.instance.mWorldFrustrums[i];
			if(frustrum == null || !frustrum.mbActive)
				continue;
			
			// A pending shift is carried out here on the manager thread; for a player frustrum
			// that isn't the local player's, mbSendNetworkShift is raised as well.
			if(frustrum.mbDoShift){
				frustrum.Shift();
				if(frustrum.mbIsPlayerFrustrum && !frustrum.mbLocalPlayerFrustrum)
					frustrum.mbSendNetworkShift = true;
				
				foundWork = true;
			}
			// Populate runs every pass after any shift, so slots emptied by the shift are refilled
			// in the same pass; only entries after the first are logged.
			if(Populate(frustrum)){
				foundWork = true;
				if(i > 0) 
					UnityEngine.Debug.Log("Populated client world frustrum!");
			}
		}
		return foundWork;
	}
	
	public void RequestSegmentForMachineFrustrum(MachineFrustrum frustrum, long x, long y, long z){
		SegmentCreationRequest request = new SegmentCreationRequest();
		request.frustrum = frustrum;
		// Clearing the low 4 bits rounds down to a multiple of 16, so 37 becomes 32 and -1 becomes
		// -16 in two's complement.
		request.x = x & ~15L;
		request.y = y & ~15L;
		request.z = z & ~15L;
		mCreationRequestQueue.Enqueue(request);
		KickThread();
	}
	public void RequestSegmentWithoutFrustrum(long x, long y, long z){
		SegmentCreationRequest request = new SegmentCreationRequest();
		// Uses the disk thread's orphan frustrum as owner; on a server, CheckOrphanFrustrum later
		// drops its finished segments one at a time.
		request.frustrum = WorldScript.instance.mDiskThread.mOrphanFrustrum;
		request.x = x & ~15L;
		request.y = y & ~15L;
		request.z = z & ~15L;
		mCreationRequestQueue.Enqueue(request);
		KickThread();
	}
	
	public void RequestSegmentDropForMachineFrustrum(MachineFrustrum frustrum, Segment segment){
		SegmentDropRequest request = new SegmentDropRequest();
		request.frustrum = frustrum;
		request.segment = segment;
		mDropRequestQueue.Enqueue(request);
		KickThread ();
	}
	/// <summary>
	/// Drains every creation request before any drop request, so a drop queued in the same batch
	/// runs after the creation. Null entries are skipped but still count as work, and a failed
	/// dequeue ends that queue's drain.
	/// </summary>
	bool ManageRequests(){
		bool foundWork = false;
		while(mCreationRequestQueue.Count > 0){
			SegmentCreationRequest result;
			if(!mCreationRequestQueue.TryDequeue(out result)){
				break;
			}
			if(result != null)
				CreateOrFindSegment(result);
			foundWork = true;
		}
		while(mDropRequestQueue.Count > 0){
			SegmentDropRequest result;
			if(!mDropRequestQueue.TryDequeue(out result)){
				break;
			}
			if(result != null)
				DropSegment(result);
			foundWork = true;
		}
		return foundWork;
	}
	
	/// <summary>
	/// Returns at once if the machine frustrum already holds the segment. Otherwise it reuses the
	/// world's segment when one exists, else builds a new one, and adds it to the frustrum. Only a
	/// new segment gets an archive and is marked for a disk load or terrain generation, with the
	/// matching thread kicked.
	/// </summary>
	void CreateOrFindSegment(SegmentCreationRequest request){
		Segment s = request.frustrum.GetSegment(request.x, request.y, request.z);
		if(s != null){
			return;
		}
		
		s = WorldScript.instance.GetSegment(request.x, request.y, request.z);
		bool newSegment = false;
		if(s == null){
			s = new Segment(request.x, request.y, request.z);
			newSegment = true;
		}
		
		request.frustrum.AddSegment(s);
		
		if(newSegment){
			
			if(s.mArchive == null){
				s.mArchive = GetArchive(s);
				s.mArchive.RegisterSegment(s);
			}
			try{
				if(s.CheckDiskPresence()){
					s.mbLoadRequested = true;
					request.frustrum.mbRequiresLoading = true;
					WorldScript.instance.mDiskThread.KickDiskThread();
				}
				else{
					s.mbDoPerlin = true;
					request.frustrum.mbRequiresGen = true;
					WorldScript.instance.mTerrainGenThread.KickThread();
				}
			}
			catch(NullReferenceException e){
				UnityEngine.Debug.LogError("CheckDiskPresence NullReferenceException. Archive was null?");
				UnityEngine.Debug.LogException(e);
			}
		}
		
	}
	
	void DropSegment(SegmentDropRequest request){
		request.frustrum.RemoveSegment(request.segment);
	}
	
	/// <summary>
	/// Disposes every archive flagged unused and not compressing, then removes its z entry and
	/// lowers the HUD count. Emptied x and y maps are kept.
	/// </summary>
	bool ManageArchives(){
		bool foundWork = false;
		int dropped = 0;
		Monitor.Enter(mLock);
		try{
			foreach(KeyValuePair<long, Dictionary<long, Dictionary<long, ZipArchive>>> kvp in archives){
				foreach(KeyValuePair<long, Dictionary<long, ZipArchive>> kvp2 in kvp.Value){
					unusedArchives.Clear();
					foreach(KeyValuePair<long, ZipArchive> kvp3 in kvp2.Value){
						ZipArchive zip = kvp3.Value;
						if(zip.mbUnused && !zip.mbCompressing){
							unusedArchives.Add(kvp3.Key);
							zip.Dispose ();
							foundWork = true;
						}
					}
					foreach(long z in unusedArchives){
						kvp2.Value.Remove(z);
						dropped++;
						HUDManager.mnCurrentArchiveCount--;
					}
				}
			}
		}
		finally{
			Monitor.Exit(mLock);
		}
		if(dropped > 0)
			UnityEngine.Debug.Log("Segment manager closed " + dropped + " archives");
		return foundWork;
	}
	
	/// <summary>
	/// Registers a zip opened elsewhere at region coords, building maps on demand. An empty slot
	/// takes it and counts it, and the same object already there is a no-op. A different archive in
	/// the slot is kept; if that one is still in use an AssertException is thrown, worded by
	/// whether the two paths match.
	/// </summary>
	public void AddArchive(ZipArchive zip, long x, long y, long z){
		Monitor.Enter(mLock);
		try{
			Dictionary<long, Dictionary<long, ZipArchive>> yMap;
			if(!archives.TryGetValue(x, out yMap)){
				yMap = new Dictionary<long,Dictionary<long, ZipArchive>>();
				archives.Add(x, yMap);
			}
			Dictionary<long, ZipArchive> zMap;
			if(!yMap.TryGetValue(y, out zMap)){
				zMap = new Dictionary<long, ZipArchive>();
				yMap.Add(y, zMap);
			}
			ZipArchive archive;
			if(!zMap.TryGetValue(z, out archive)){
				zMap.Add(z, zip);
				HUDManager.mnCurrentArchiveCount++;
			}
			else if(!object.ReferenceEquals(archive, zip)){
				if(!archive.mbUnused){
					if(zip.mPathname.Equals(archive.mPathname)){ throw new AssertException("archive matches temp zip but wasn't found: " + archive.mPathname); }
					throw new AssertException("temp zip incorrectly setup, doesn't match given coords. " + zip.mPathname + " != " + archive.mPathname);
				}
			}
		}
		finally{
			Monitor.Exit(mLock);
		}
	}
	
	public ZipArchive GetArchive(Segment segment){
		// >> 8 is an arithmetic shift, so baseX 300 gives region 1 and baseX -16 gives region -1.
		long x = segment.baseX >> 8;
		long y = segment.baseY >> 8;
		long z = segment.baseZ >> 8;
		return GetArchive(x, y, z);
	}
	
	/// <summary>
	/// Returns the open archive for the region, or opens one at the archiver's path, counts it for
	/// the HUD and adds to compression work when it reports a cache. A missing file is only logged,
	/// and OpenZip(false) is tried when OpenZip(true) fails. Monitor is re-entrant, so callers
	/// already holding mLock, such as FlushCache, can call this.
	/// </summary>
	public ZipArchive GetArchive(long x, long y, long z){
		Monitor.Enter(mLock);
		try{
			Dictionary<long, Dictionary<long, ZipArchive>> yMap;
			if(!archives.TryGetValue(x, out yMap)){
				yMap = new Dictionary<long, Dictionary<long, ZipArchive>>();
				archives.Add(x, yMap);
			}
			Dictionary<long, ZipArchive> zMap;
			if(!yMap.TryGetValue(y, out zMap)){
				zMap = new Dictionary<long, ZipArchive>();
				yMap.Add(y, zMap);
			}
			ZipArchive archive;
			if(!zMap.TryGetValue(z, out archive)){
				string archivePath = WorldScript.instance.mDiskThread.mDiskProcessor.mArchiver.GetArchivePath(x, y, z);
				if(!File.Exists(archivePath)){
					UnityEngine.Debug.Log("Creating new archive: " + archivePath);
				}
				archive = new ZipArchive(archivePath);
				if(!archive.OpenZip(true)){
					archive.OpenZip(false);
				}

				zMap.Add(z, archive);
				HUDManager.mnCurrentArchiveCount++;
				if(archive.mbHasCache){
					HUDManager.mnCompressWorkRemaining++;
				}
			}
			return archive;
		}
		finally{
			Monitor.Exit(mLock);
		}
	}
	
	/// <summary>
	/// Visits the frustrum's cells by taxicab distance from the centre cell, nearest first. For
	/// distance d, x runs over ±min(d, halfDim), y over ±min(d-|x|, halfDim), and z takes what
	/// remains, tried as +z and, when nonzero, as -z; a z beyond ±halfDim is skipped. With d 1 this
	/// visits the six cells next to the centre.
	/// </summary>
	public bool Populate(WorldFrustrum frustrum){
		Stopwatch watch = new Stopwatch();
		watch.Start();
		bool foundWork = false;
		bool foundPerlinWork = false;
		bool foundDiskWork = false;
		int populated = 0;
		int halfDim = (int)(frustrum.mnLoadDim / 2);
		int center = halfDim;
		for(int taxDistance = 0; taxDistance < halfDim * 3; taxDistance++){
			int xMax = ((taxDistance >= halfDim) ? halfDim : taxDistance);
			for(int x = -xMax; x <= xMax; x++){
				int xAbs = Mathf.Abs(x);
				int yMax = ((taxDistance - xAbs >= halfDim) ? halfDim : taxDistance - xAbs);
				for(int y =  -yMax; y <= yMax; y++){
					int yAbs = Mathf.Abs(y);
					int z = (taxDistance-xAbs) - yAbs;
					if(z < -halfDim || z > halfDim)
						continue;
					
					{
						int segX = center + x;
						int segY = center + y;
						int segZ = center + z;
						
						if(CreateOrFindSegment(frustrum, segX, segY, segZ, ref foundPerlinWork, ref foundDiskWork)){
							foundWork = true;
							populated++;
						}
					
					}
					if(z != 0){
						int segX = center + x;
						int segY = center + y;
						int segZ = center - z;
						if(CreateOrFindSegment(frustrum, segX, segY, segZ, ref foundPerlinWork, ref foundDiskWork)){
							foundWork = true;
							populated++;
						}
					}
				}
			}
		}
		// Flags and kicks happen again after the loop, so the other threads are kicked both when
		// the first work is found and once every cell has been queued.
		if(foundPerlinWork){
			frustrum.mbRequiresGen = true;
			WorldScript.instance.mTerrainGenThread.KickThread();
		}
		if(foundDiskWork){
			frustrum.mbRequiresLoading = true;
			WorldScript.instance.mDiskThread.KickDiskThread();
		}
		if(populated > 0){
			UnityEngine.Debug.Log("Segment Manager populated " + populated + " segments in " + watch.Elapsed);
		}
		return foundWork;
	}
	
	/// <summary>
	/// Returns true only when the slot was empty and the frustrum created or found a segment for
	/// it; an occupied slot returns false and is left alone. Slots are indexed y*mnLoadDimSquare +
	/// z*mnLoadDim + x.
	/// </summary>
	bool CreateOrFindSegment(WorldFrustrum frustrum, int segX, int segY, int segZ, ref bool foundPerlinWork, ref bool foundDiskWork){
		if(frustrum == null || !frustrum.mbActive){
			return false;
		}
		
		Segment s = frustrum.maSegments[segY * frustrum.mnLoadDimSquare + segZ * frustrum.mnLoadDim + segX];
		if(s == null){
			bool isNewSegment = frustrum.CreateOrFindSegment(segX, segY, segZ, out s);
			// The returned segment's base must equal the slot index times 16 plus the frustrum's
			// array offset on each axis; any mismatch throws.
			if(s.baseX != (segX * 16 + frustrum.mArrayOffsetX) || s.baseY != (segY * 16 + frustrum.mArrayOffsetY) || s.baseZ != (segZ * 16 + frustrum.mArrayOffsetZ)){
				throw new Exception("segment object creation failed");
			}
			if(isNewSegment){
				if(s.mArchive == null){
					s.mArchive = GetArchive(s);
					s.mArchive.RegisterSegment(s);
				}
				if(s.CheckDiskPresence()){
					s.mbLoadRequested = true;
					
					// The ref flags let each other thread be kicked at most once per Populate call
					// from here.
					if(!foundDiskWork)
						WorldScript.instance.mDiskThread.KickDiskThread();
					foundDiskWork = true;
				}
				else{
					s.mbDoPerlin = true;
					
					if(!foundPerlinWork)
						WorldScript.instance.mTerrainGenThread.KickThread();
					foundPerlinWork = true;
				}
			}
			else if(frustrum.mbIsPlayerFrustrum){
				if(frustrum.mbLocalPlayerFrustrum && s.mbHasFaces && !s.mbHasGameObject){
					s.RequestRegenerateGraphics();
				}
				else if(!frustrum.mbLocalPlayerFrustrum && s.mbHasCustoms){
					NetworkManager.instance.QueueCustomDesignFromSegment(frustrum.mPlayer, s);
				}
			}
			return true;
		}
		return false;
	}
	
	public void DiskUpdate(){
		
	}
	
	/// <summary>
	/// Queues every in-memory archive that has a cache for compression, then scans the segment
	/// folder for *.cache directories. Empty ones are deleted; the others are mapped to their
	/// archive (opening it if needed), rechecked, and queued unless already queued above. A failure
	/// on one directory is logged and the scan goes on.
	/// </summary>
	public void FlushCache(){

		Monitor.Enter(mLock);
		try{
			List<ZipArchive> archivesBeingSaved = new List<ZipArchive>();
			foreach(KeyValuePair<long, Dictionary<long, Dictionary<long, ZipArchive>>> kvp in archives){
				foreach(KeyValuePair<long, Dictionary<long, ZipArchive>> kvp2 in kvp.Value){
					foreach(KeyValuePair<long, ZipArchive> kvp3 in kvp2.Value){
						ZipArchive zip = kvp3.Value;
						if(zip.mbHasCache){
							WorldScript.instance.mDiskThread.mCompressionQueue.Enqueue(zip);
							archivesBeingSaved.Add(zip);
						}
					}
				}
			}
			string dir = DiskArchiver.GetCurrentSegmentPath();
			if(dir != null){
				string[] cacheDirs = Directory.GetDirectories(dir, "*.cache");
				foreach(string d in cacheDirs){
					try{
						DirectoryInfo di = new DirectoryInfo(d);
						// Takes the name before the last .cache, so a directory named N.cache
						// gives N, which GetCoordsFromName turns into region coords.
						string dirZipName = di.Name.Substring(0, di.Name.LastIndexOf(".cache"));
						if(!Directory.Exists(d))
							continue;
						string[] files = Directory.GetFiles(d);
						if(files.Length == 0){
							Directory.Delete(d);
							continue;
						}
					
						long x, y, z;
						DiskArchiver.GetCoordsFromName(dirZipName, out x, out y, out z);
						ZipArchive archive = GetArchive(x, y, z);
						archive.CheckCache();
						if(!archive.mbHasCache){
							UnityEngine.Debug.LogWarning("Found a cachedir but no zip? zipname: " + dirZipName + " file: " + d);
							continue;
						}
						bool getsCompressed = false;
						foreach(ZipArchive carchive in archivesBeingSaved){
							if(object.ReferenceEquals(archive, carchive)){
								getsCompressed = true;
								break;
							}
						}
						if(!getsCompressed){
							WorldScript.instance.mDiskThread.mCompressionQueue.Enqueue(archive);
						}
					}
					catch(Exception e){
						UnityEngine.Debug.LogError("Error during FlushCache! " + e.Message + ":" + e.InnerException );
					}
				}
			}
		}
		finally{
			Monitor.Exit(mLock);
		}
	}
	
	/// <summary>
	/// Backs up at most one archive per call: the first not yet backed up whose last compression is
	/// over 150 GameManager.time units old and whose file exists. It rotates BAK to BAKPrevious,
	/// copies the live file and its .crc over BAK, marks it backed up, then deletes the Previous
	/// copies. A failed move or copy throws and leaves mbBackedUp false, so a later call tries it
	/// again.
	/// </summary>
	public void BackupArchives(){
		Monitor.Enter(mLock);
		try{
		
			List<ZipArchive> archivesBeingSaved = new List<ZipArchive>();
			foreach(KeyValuePair<long, Dictionary<long, Dictionary<long, ZipArchive>>> kvp in archives){
				foreach(KeyValuePair<long, Dictionary<long, ZipArchive>> kvp2 in kvp.Value){
					foreach(KeyValuePair<long, ZipArchive> kvp3 in kvp2.Value){
						ZipArchive zip = kvp3.Value;
						if(!zip.mbBackedUp && zip.mrPreviousCompressTime < (GameManager.time - 150)){
							string pathname = zip.mPathname;
							string crcPath = pathname + ".crc";
							if(!File.Exists(pathname))
								continue;
							string bakPath = zip.mPathname + "BAK";
							string bakCrcPath = zip.mPathname + "BAK.crc";
							string bakPath2 = bakPath + "Previous";					//just a backup of the backup so we don't lose any worlds when saving
							string bakCrcPath2 = bakCrcPath + "Previous";
							// The old BAKPrevious is removed first so BAK can be moved onto that
							// name.
							if(File.Exists(bakPath2))
								File.Delete(bakPath2);
							if(!DiskUtils.MoveFile(bakPath, bakPath2, 3)){
								throw new Exception("Error renamed file " + bakPath);
							}
							if(File.Exists(bakCrcPath) && !DiskUtils.MoveFile(bakCrcPath, bakCrcPath2, 3))
								throw new Exception("Error renamed file " + bakCrcPath);
							if(!DiskUtils.CopyFile(pathname, bakPath, 3))
								throw new Exception("Error renamed file " + pathname);
							if(File.Exists(crcPath) && !DiskUtils.CopyFile(crcPath, bakCrcPath, 3))
								throw new Exception("Error renamed file " + crcPath );
							zip.mbBackedUp = true;
					
							DiskUtils.DeleteFile(bakPath2, 3);
							DiskUtils.DeleteFile(bakCrcPath2, 3);
							return;
						}
					}
				}
			}
		
		
		}
		finally{
			Monitor.Exit(mLock);
		}
	}
	
	/*
	 * Runs during play to compress existing caches in the background
	 */
	public void SearchForCacheArchive(){
		Monitor.Enter(mLock);
		try{
			//maintain a list of archives that are cached in memory because
			//if they have a cache on disk then its outdated
			List<ZipArchive> archivesBeingSaved = new List<ZipArchive>();
			foreach(KeyValuePair<long, Dictionary<long, Dictionary<long, ZipArchive>>> kvp in archives){
				foreach(KeyValuePair<long, Dictionary<long, ZipArchive>> kvp2 in kvp.Value){
					foreach(KeyValuePair<long, ZipArchive> kvp3 in kvp2.Value){
						ZipArchive zip = kvp3.Value;	
						//will put cached archives to disk during game... but we'll wait a bit first
						if(zip.mbHasCache){
							if(zip.mrPreviousCompressTime < (GameManager.time - 300)){			//if last compression was more than 5 minutes
								WorldScript.instance.mDiskThread.mCompressionQueue.Enqueue(zip);
								return;
							}
							archivesBeingSaved.Add(zip);
						}
					}
				}
			}
			
			string dir = DiskArchiver.GetCurrentSegmentPath();
			if(dir != null){
				string[] cacheDirs = Directory.GetDirectories(dir, "*.cache");
				// Resets the HUD compression count to the number of cache directories, empty ones
				// included.
				HUDManager.mnCompressWorkRemaining = cacheDirs.Length;
				foreach(string d in cacheDirs){
					DirectoryInfo di = new DirectoryInfo(d);
					string dirZipName = di.Name.Substring(0, di.Name.LastIndexOf(".cache"));
					string[] files = Directory.GetFiles(d);
					if(files.Length == 0){
						continue;
					}
						
					long x, y, z;
					DiskArchiver.GetCoordsFromName(dirZipName, out x, out y, out z);
					if(x == -1){
						continue;
					}
					ZipArchive archive = GetArchive(x, y, z);
					if(archivesBeingSaved.Contains(archive)){
						continue;
					}
					if(archive.mrPreviousCompressTime >= (GameManager.time - 300)){			//if last compression was less than 5 minutes
						continue;
					}
					archive.CheckCache();
					if(!archive.mbHasCache){
						UnityEngine.Debug.LogWarning("Found a cachedir but no zip? zipname: " + dirZipName + " file: " + d);
						// A directory with files whose archive reports no cache ends the whole
						// search for this call, not just this directory.
						return;
					}
					WorldScript.instance.mDiskThread.mCompressionQueue.Enqueue(archive);

					return;
				}
			}
		}
		finally{
			Monitor.Exit(mLock);
		}
	}
	
	/// <summary>
	/// Takes an id from the shared counter, adds the frustrum to the list ManageFrustrums walks,
	/// and kicks the thread so it is populated on the next pass.
	/// </summary>
	public WorldFrustrum RequestWorldFrustrum(int dim, long originX, long originY, long originZ, bool isPlayerFrustrum, bool isLocalPlayerFrustrum){
		WorldFrustrum frustrum = new WorldFrustrum(dim, mnCurrentFrustrumID++, originX, originY, originZ, isPlayerFrustrum, isLocalPlayerFrustrum);
		mWorldFrustrums.Add(frustrum);
		KickThread();
		UnityEngine.Debug.Log("World Frustrum added of dimension " + dim + ". We now have " + mWorldFrustrums.Count + " frustrums in the world");
		if(!isPlayerFrustrum){
			UnityEngine.Debug.Log("Frustrum is NOT a player frustrum");
		}
		return frustrum;
	}
	/// <summary>
	/// Only calls CleanUp; the frustrum stays in mWorldFrustrums, where loops skip entries whose
	/// mbActive is false.
	/// </summary>
	public void DropWorldFrustrum(WorldFrustrum mFrustrum){
		mFrustrum.CleanUp();
	}
	
	/// <summary>
	/// Reuses the first inactive machine frustrum, setting it active, or else creates one with a
	/// new id. The else branch resets the candidate so that a list with every entry active ends
	/// with a new frustrum.
	/// </summary>
	public MachineFrustrum RequestMachineFrustrum(){
		MachineFrustrum frustrum = null;
		for(int i = 0; i < mMachineFrustrums.Count; i++){
			frustrum = mMachineFrustrums[i];
			if(!frustrum.mbActive){
				frustrum.mbActive = true;
				break;
			}
			else{
				frustrum = null;
			}
		}
		if(frustrum == null){
			frustrum = new MachineFrustrum(mnCurrentFrustrumID++);
			mMachineFrustrums.Add(frustrum);			
		}
		KickThread();
		return frustrum;
	}
	public void DropMachineFrustrum(MachineFrustrum mFrustrum){
		if(mFrustrum == null){
			UnityEngine.Debug.LogError("Error, Frustum was null in DropMachineFrustrum");
			return;
		}
		mFrustrum.CleanUp();
	}
	
	/// <summary>
	/// World frustrums are searched before machine ones; an id found in neither list throws
	/// AssertException.
	/// </summary>
	public FrustrumBase GetFrustrum(int frustrumID){
		for(int i = 0; i < instance.mWorldFrustrums.Count; i++){
			FrustrumBase frustrum = instance.mWorldFrustrums[i];
			if(frustrum.mnFrustrumID == frustrumID){
				return frustrum;
			}
		}
		for(int i = 0; i < instance.mMachineFrustrums.Count; i++){
			FrustrumBase frustrum = instance.mMachineFrustrums[i];
			if(frustrum.mnFrustrumID == frustrumID){
				return frustrum;
			}
		}
		throw new AssertException("Requested unknown frustrum " + frustrumID + "!");
	}
	
	/// <summary>
	/// Skips a frustrum with no player, and the local player's frustrum until the player has
	/// spawned. Others are re-centred once their player is more than 40 units from the middle on
	/// any axis.
	/// </summary>
	void CheckPlayerShift(WorldFrustrum frustrum){
		if(frustrum == null)
			return;
		if(frustrum.mPlayer == null){
			return;
		}
		if(frustrum.mbLocalPlayerFrustrum && !GameState.PlayerSpawned)
			return;
		CheckCenterShift(frustrum, frustrum.mPlayer.mnWorldX, frustrum.mPlayer.mnWorldY, frustrum.mPlayer.mnWorldZ, 40);
	}
	
	/// <summary>
	/// The middle of the loaded area is halfDim segments of 16, plus 8, past the array offset; | 8
	/// acts as + 8 because the low 4 bits are zero. With mnLoadDim 9, halfDim is 4 and the middle
	/// is 72. An offset of 0 and a player at x 120 give xOff 48, past 40, so the new offset is 112
	/// - 64 = 48 and the middle becomes 120. Only PrepShift is called here; Shift runs later in
	/// ManageFrustrums.
	/// </summary>
	public void CheckCenterShift(WorldFrustrum frustrum, long checkX, long checkY, long checkZ, long shiftLimit){
		long nHalfDim = (long)(frustrum.mnLoadDim >> 1);
		long xMiddle = nHalfDim << 4 | 8;
		long yMiddle = nHalfDim << 4 | 8;
		long zMiddle = nHalfDim << 4 | 8;
		long xOff = checkX - (frustrum.mArrayOffsetX + xMiddle);
		long yOff = checkY - (frustrum.mArrayOffsetY + yMiddle);
		long zOff = checkZ - (frustrum.mArrayOffsetZ + zMiddle);
		//for performance reasons I wanted to move the player more than 16 voxels from the center
		if(xOff < -shiftLimit || xOff > shiftLimit || 
			yOff < -shiftLimit || yOff > shiftLimit || 
			zOff < -shiftLimit || zOff > shiftLimit){
			
			// Shifting right then left by 4 floors the coordinate to a multiple of 16, for
			// negative values too.
			long newOffsetX = ((long)(checkX >> 4) << 4) - (nHalfDim << 4);
			long newOffsetY = ((long)(checkY >> 4) << 4) - (nHalfDim << 4);
			long newOffsetZ = ((long)(checkZ >> 4) << 4) - (nHalfDim << 4);
			
			HUDManager.mnWorldShifts++;
			frustrum.PrepShift(newOffsetX, newOffsetY, newOffsetZ);
		}
	}

	/// <summary>
	/// Drops at most one orphan segment per call, the first whose initial generation is complete
	/// and which isn't destroyed.
	/// </summary>
	void CheckOrphanFrustrum(){
		if(!GameState.GameStarted || WorldScript.instance.mDiskThread == null) {
			return;
		}
		MachineFrustrum orphan = WorldScript.instance.mDiskThread.mOrphanFrustrum;
		if(orphan == null)
			return;
		for(int i = 0; i < orphan.mSegments.Count; i++){
			Segment segment = orphan.mSegments[i];
			if(segment != null && segment.mbInitialGenerationComplete && !segment.mbDestroyed){
				orphan.DropSegment(segment);
				break;
			}
		}
	}
	
	/*
	 * Things that need doing a few times per second
	 */
	public void LowFrequencyUpdate(){
		for(int i = 0; i < instance.mWorldFrustrums.Count; i++){
			WorldFrustrum frustrum = instance.mWorldFrustrums[i];
			CheckPlayerShift(frustrum);
		}
		if(WorldScript.mbIsServer){
			CheckOrphanFrustrum();
		}
	}
	
	/// <summary>
	/// Each queue gets its own 2 ms budget, checked before each item, so one slow item can overrun
	/// it. ElapsedMilliseconds counts whole milliseconds, so work continues until more than 2 have
	/// passed. The longest drain time is kept in the HUD.
	/// </summary>
	public void UnityUpdate(){
		int maxMS = 2;
		double nms;
		if(!mDropGameObjectsQueue.IsEmpty){
			mWatch.Reset();
			mWatch.Start();
			int count = 0;
			while(!mDropGameObjectsQueue.IsEmpty){
				if(mWatch.ElapsedMilliseconds > maxMS){
					break;
				}
				Segment segment;
				if(mDropGameObjectsQueue.TryDequeue(out segment)){
					segment.DropGameObjects(true);
					count++;
				}
				else{
					break;
				}
			}
			HUDManager.mnNodesCleaned += count;
			mWatch.Stop();
			nms = mWatch.Elapsed.TotalMilliseconds;
			if(nms > HUDManager.mrMaxCleanupTime){
				HUDManager.mrMaxCleanupTime = nms;
			}
		}
		if(!mCleanUpQueue.IsEmpty){
			mWatch.Reset();
			mWatch.Start();
			int count = 0;
			while(!mCleanUpQueue.IsEmpty){
				if(mWatch.ElapsedMilliseconds > maxMS){
					break;
				}
				Segment segment;
				if(mCleanUpQueue.TryDequeue(out segment)){
					if(segment.mbDoingLowFrequencyUpdate){
						// A segment busy with a low-frequency update goes to the back and is
						// retried within the same budget; if every queued segment is busy, the
						// loop runs until the budget ends.
						mCleanUpQueue.Enqueue(segment);
						continue;
					}
					segment.CleanUp();
					count++;
				}
				else{
					break;
				}
			}
			HUDManager.mnNodesCleaned += count;
			mWatch.Stop();
			nms = mWatch.Elapsed.TotalMilliseconds;
			if(nms > HUDManager.mrMaxCleanupTime){
				HUDManager.mrMaxCleanupTime = nms;
			}
		}
	}
	
	/// <summary>
	/// True when no world or machine frustrum is active; null entries count as cleared.
	/// </summary>
	public bool CheckAllFrustrumsCleared(){
		for(int i = 0; i < instance.mWorldFrustrums.Count; i++){
			WorldFrustrum frustrum = instance.mWorldFrustrums[i];
			if(frustrum == null || !frustrum.mbActive)
				continue;
			return false;
		}
		for(int i = 0; i < instance.mMachineFrustrums.Count; i++){
			MachineFrustrum frustrum = instance.mMachineFrustrums[i];
			if(frustrum == null || !frustrum.mbActive)
				continue;
			return false;
		}
		return true;
	}
	
}
