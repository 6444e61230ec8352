/*
 * Runs terrain generation on one background thread that repeatedly picks a segment needing
 * generation and fills it from noise. Selection cycles through world frustums round-robin: it
 * searches outward from each cube's centre for a pending segment, then works down the column above
 * that point from the top. Only when no world frustum has work does it take the first pending
 * segment of a machine frustum. The chosen frustum, target cell and segment live in instance
 * fields that persist between loop passes. Generated segments are queued for saving and the disk
 * and node worker threads are kicked; when idle, the thread sleeps on an event that KickThread and
 * the shutdown methods signal.
 */
using System;
using System.Threading;
using UnityEngine;

public class TerrainGenThread
{
	/// <summary>
	/// Set by the constructor, so it refers to the most recently constructed object.
	/// </summary>
	public static TerrainGenThread instance;

	/// <summary>
	/// Reset to 0 on every pass of the generation loop.
	/// </summary>
	public static float WatchDogTimer;

	private AutoResetEvent ewh;

	/// <summary>
	/// Holds the exception that ended the thread, for other code to read. It is not set by a normal
	/// exit or an abort.
	/// </summary>
	public static Exception ThreadCrashException;

	private Thread thread;

	private bool mbQuit;

	/// <summary>
	/// Index of the world frustum that last supplied a target; the next search starts one after it.
	/// </summary>
	private int mnFrustrumRoundRobinPosition;

	public WorldFrustrum internalFrustrum;

	public Segment internalSegment;

	public int internalTargetX;

	public int internalTargetY;

	public int internalTargetZ;

	public TerrainGenerator mTerrainGenerator;

	public bool mbGenerating;

	public TerrainGenThread()
	{
		TerrainGenThread.instance = this;
		this.mTerrainGenerator = new TerrainGenerator();
	}

	/// <summary>
	/// Throws if a thread already exists, so CleanUp or KillWithFire must run before starting
	/// again.
	/// </summary>
	public void Start()
	{
		if (this.thread != null)
		{
			throw new Exception("TerrainGen Thread not closed before restart");
		}
		this.mbQuit = false;
		this.ewh = new AutoResetEvent(false);
		this.thread = new Thread(InternalUpdate);
		this.thread.Start();
	}

	/// <summary>
	/// An AutoResetEvent stays signalled until one wait consumes it, so a kick while the thread is
	/// busy makes its next idle wait return at once.
	/// </summary>
	public void KickThread()
	{
		if (this.thread != null)
		{
			this.ewh.Set();
		}
	}

	/// <summary>
	/// Called once on the generation thread, and the result is used for every segment.
	/// </summary>
	private PerlinCache GeneratePerlinCache()
	{
		int mnWorldSeed = WorldScript.instance.mWorldData.mnWorldSeed;
		PerlinCache perlinCache = new PerlinCache();
		perlinCache.maCubes = new ushort[20, 20, 20];
		perlinCache.maCubeValues = new ushort[20, 20, 20];
		perlinCache.mnStandardBaseY = 0;
		perlinCache.mStandard = new PerlinCacheInstance(20, 20, 20, 4, 0.5f, 50, mnWorldSeed);
		// Writes the static cave type, so survival mode replaces whatever cave setting was held
		// before this call.
		if (WorldScript.meGameMode == eGameMode.eSurvival)
		{
			WorldData.meCaveType = WorldData.eCaveType.eLarge;
		}
		// Its seed is fixed rather than taken from the world seed, so this layer is the same in
		// every world; the cave detail layer below does the same.
		perlinCache.mRockFeatures = new PerlinCacheInstance(20, 20, 20, 3, 0.5f, 80, 150276);
		if (WorldData.meCaveType != 0)
		{
			perlinCache.mCaves = new PerlinCacheInstance(20, 20, 20, 3, 0.5f, 40, mnWorldSeed);
			perlinCache.mCavesDetail = new PerlinCacheInstance(20, 20, 20, 3, 0.5f, 40, 150276);
			// Any non-zero cave type not listed keeps this default of 3, while large and insane
			// raise it to 4.
			perlinCache.mnCaveCount = 3;
			if (WorldData.meCaveType == WorldData.eCaveType.eSmall)
			{
				perlinCache.mnCaveCount = 3;
			}
			if (WorldData.meCaveType == WorldData.eCaveType.eMedium)
			{
				perlinCache.mnCaveCount = 3;
			}
			if (WorldData.meCaveType == WorldData.eCaveType.eLarge)
			{
				perlinCache.mnCaveCount = 4;
			}
			if (WorldData.meCaveType == WorldData.eCaveType.eInsane)
			{
				perlinCache.mnCaveCount = 4;
			}
			perlinCache.mCaveLayout = new PerlinCacheInstance[perlinCache.mnCaveCount];
			perlinCache.mCaveHeightMap = new PerlinCacheInstance[perlinCache.mnCaveCount];
			int lnCaveMapSize = 26;
			for (int i = 0; i < perlinCache.mnCaveCount; i++)
			{
				// Each cave layer has a single-row 26 by 26 map with one octave, and seeds are
				// offset from the world seed so the layers differ. The layout maps use the offset
				// constructor, which sets method 1.
				perlinCache.mCaveHeightMap[i] = new PerlinCacheInstance(lnCaveMapSize, 1, lnCaveMapSize, 1, 0.5f, 20, mnWorldSeed + 10 + i);
				perlinCache.mCaveLayout[i] = new PerlinCacheInstance(lnCaveMapSize, 1, lnCaveMapSize, 1, 0.5f, 20, mnWorldSeed + 30 + i, 1f);
			}
			perlinCache.mGlobalCaveRemoval = new PerlinCacheInstance(lnCaveMapSize, 1, lnCaveMapSize, 1, 0.5f, 60, mnWorldSeed + 72);
		}
		if (WorldData.meTreeLevel != 0)
		{
			int lnTreeMapSize = 26;
			perlinCache.mabTreeLocations = new bool[lnTreeMapSize, lnTreeMapSize];
			perlinCache.mTreeDensity = new PerlinCacheInstance(lnTreeMapSize, 1, lnTreeMapSize, 1, 0.5f, 60, mnWorldSeed + 73);
			perlinCache.mTreeLocation = new PerlinCacheInstance(lnTreeMapSize, 1, lnTreeMapSize, 1, 0.5f, 1, mnWorldSeed + 74);
			perlinCache.mTreeLocation2 = new PerlinCacheInstance(lnTreeMapSize, 1, lnTreeMapSize, 1, 0.5f, 1, mnWorldSeed + 75);
		}
		return perlinCache;
	}

	/// <summary>
	/// Any exception other than an abort is logged and stored in ThreadCrashException, and the
	/// thread then ends.
	/// </summary>
	private void InternalUpdate()
	{
		try
		{
			Debug.Log("Terrain gen thread started");
			this.internalSegment = null;
			this.internalFrustrum = null;
			PerlinCache perlinCache = null;
			perlinCache = GeneratePerlinCache();
			// Raised only while the cache is built; each loop pass drops it back to below normal.
			this.thread.Priority = System.Threading.ThreadPriority.Highest;
			while (!this.mbQuit)
			{
				WatchDogTimer = 0f;
				this.thread.Priority = System.Threading.ThreadPriority.BelowNormal;
				if (GameState.State == GameStateEnum.LoadingWorld || GameState.State == GameStateEnum.Playing)
				{
					// A held frustum means the column above the last target may still have pending
					// segments, so it is scanned again before a new search.
					if (this.internalFrustrum != null)
					{
						this.SelectSegmentFromTop();
					}
					if (this.internalFrustrum == null)
					{
						this.DetermineSegment();
						if (this.internalFrustrum != null)
						{
							this.SelectSegmentFromTop();
						}
					}
				}
				else
				{
					this.internalSegment = null;
					this.internalFrustrum = null;
				}
				if (this.internalFrustrum == null && this.internalSegment == null)
				{
					this.mbGenerating = false;
					// Nothing to generate: wait up to five seconds or until kicked, then search
					// again.
					this.ewh.WaitOne(5000);
				}
				else if (this.internalSegment != null)
				{
					this.mbGenerating = true;
					// On failure the segment is dropped and the thread pauses briefly before
					// searching again, instead of retrying at once.
					if (!this.mTerrainGenerator.GenerateSegmentFromPerlin(this.internalSegment, perlinCache))
					{
						this.mbGenerating = false;
						this.internalSegment = null;
						this.ewh.WaitOne(250);
						continue;
					}
					this.internalSegment.RequestSave();
					WorldScript.instance.mDiskThread.KickDiskThread();
					// The node worker is kicked only when it exists, is not already processing a
					// segment, and the new segment needs lighting.
					if (this.internalSegment.mbLightingDirty && WorldScript.instance.mNodeWorkerThread != null && !WorldScript.instance.mNodeWorkerThread.mbSegmentProcessing)
					{
						WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
					}
				}
			}
			Debug.Log("Terrain gen thread terminated");
		}
		catch (ThreadAbortException)
		{
			Debug.LogWarning("Terrain gen thread killed with FIRE.");
		}
		catch (Exception ex)
		{
			Debug.LogError("Exception in TerrainGen thread");
			Debug.LogException(ex);
			ThreadCrashException = ex;
		}
	}

	/// <summary>
	/// Clears the current target first, so on return one of three states holds: a frustum and
	/// target cell are set, a machine segment alone is set, or both are null.
	/// </summary>
	private void DetermineSegment()
	{
		this.internalFrustrum = null;
		this.internalSegment = null;
		for (int i = 0; i < SegmentManagerThread.instance.mWorldFrustrums.Count; i++)
		{
			// Round-robin: with 3 frustums and last position 1, indices 2, 0 and 1 are tried in
			// that order. With a single frustum the index is forced to 0, because the position
			// plus one would be out of range.
			int index = i + this.mnFrustrumRoundRobinPosition + 1;
			if (SegmentManagerThread.instance.mWorldFrustrums.Count > 1)
			{
				index %= SegmentManagerThread.instance.mWorldFrustrums.Count;
			}
			else
			{
				index = 0;
			}
			WorldFrustrum worldFrustrum = SegmentManagerThread.instance.mWorldFrustrums[index];
			if (worldFrustrum == null || !worldFrustrum.mbActive || !worldFrustrum.mbRequiresGen || worldFrustrum.mbShifting)
			{
				continue;
			}
			// For mnLoadDim 9 the half is 4, so the centre cell is (4,4,4).
			int lnHalfDim = worldFrustrum.mnLoadDim >> 1;
			int lnCentre = lnHalfDim;
			Segment segmentLocal = worldFrustrum.GetSegmentLocal(lnCentre, lnCentre, lnCentre);
			if (segmentLocal == null)
			{
				continue;
			}
			if (segmentLocal.mbDoPerlin && !segmentLocal.mbDestroyed)
			{
				this.PickSegment(worldFrustrum, lnCentre, lnCentre, lnCentre);
				this.mnFrustrumRoundRobinPosition = index;
				return;
			}
			// Visits shells of increasing Manhattan distance j from the centre, nearest first, up
			// to 3*half - 1. Each axis offset is limited to plus or minus half, and the Z offset
			// takes the remaining distance on both sides of the centre. At j = 1 this yields the
			// six face neighbours.
			for (int j = 1; j < lnHalfDim * 3; j++)
			{
				int lnMaxXOffset = ((j >= lnHalfDim) ? lnHalfDim : j);
				for (int k = -lnMaxXOffset; k <= lnMaxXOffset; k++)
				{
					int lnXDistance = Mathf.Abs(k);
					int lnMaxYOffset = ((j - lnXDistance >= lnHalfDim) ? lnHalfDim : (j - lnXDistance));
					for (int l = -lnMaxYOffset; l <= lnMaxYOffset; l++)
					{
						int lnZOffset = j - lnXDistance - Mathf.Abs(l);
						if (lnZOffset >= -lnHalfDim && lnZOffset <= lnHalfDim)
						{
							int lnX = lnCentre + k;
							int lnY = lnCentre + l;
							int lnZ = lnCentre + lnZOffset;
							segmentLocal = worldFrustrum.GetSegmentLocal(lnX, lnY, lnZ);
							if (segmentLocal != null && segmentLocal.mbDoPerlin && !segmentLocal.mbDestroyed)
							{
								this.PickSegment(worldFrustrum, lnX, lnY, lnZ);
								this.mnFrustrumRoundRobinPosition = index;
								return;
							}
							if (lnZOffset != 0)
							{
								lnZ = lnCentre - lnZOffset;
								segmentLocal = worldFrustrum.GetSegmentLocal(lnX, lnY, lnZ);
								if (segmentLocal != null && segmentLocal.mbDoPerlin && !segmentLocal.mbDestroyed)
								{
									this.PickSegment(worldFrustrum, lnX, lnY, lnZ);
									this.mnFrustrumRoundRobinPosition = index;
									return;
								}
							}
						}
					}
				}
			}
			// No pending segment was found in this frustum, so later searches skip it until
			// mbRequiresGen is set again.
			worldFrustrum.mbRequiresGen = false;
		}
		if (SegmentManagerThread.instance == null)
		{
			return;
		}
		if (SegmentManagerThread.instance.mMachineFrustrums == null)
		{
			return;
		}
		// Reached only when no world frustum supplied a target. Machine frustums are searched in
		// list order, and the segment found is set without a frustum.
		for (int m = 0; m < SegmentManagerThread.instance.mMachineFrustrums.Count; m++)
		{
			MachineFrustrum machineFrustrum = SegmentManagerThread.instance.mMachineFrustrums[m];
			if (machineFrustrum == null)
			{
				continue;
			}
			if (machineFrustrum.mbActive && machineFrustrum.mbRequiresGen)
			{
				for (int n = 0; n < machineFrustrum.mSegments.Count; n++)
				{
					Segment segment = machineFrustrum.mSegments[n];
					if (segment != null && segment.mbDoPerlin && !segment.mbDestroyed)
					{
						this.internalSegment = segment;
						return;
					}
				}
				machineFrustrum.mbRequiresGen = false;
			}
		}
	}

	/// <summary>
	/// Throws AssertException when the cell lies outside the loaded cube, which lets
	/// SelectSegmentFromTop use the unchecked accessor at these X and Z.
	/// </summary>
	private void PickSegment(WorldFrustrum frustrum, int x, int y, int z)
	{
		if (x < 0 || x >= frustrum.mnLoadDim || y < 0 || y >= frustrum.mnLoadDim || z < 0 || z >= frustrum.mnLoadDim)
		{
			throw new AssertException("Alex can't do math");
		}
		this.internalFrustrum = frustrum;
		this.internalTargetX = x;
		this.internalTargetY = y;
		this.internalTargetZ = z;
	}

	/// <summary>
	/// Scans the column at the target X and Z from the top of the cube down to the target row and
	/// takes the first segment with mbDoPerlin set, so segments above the target are generated
	/// first. Unlike DetermineSegment, it does not check mbDestroyed.
	/// </summary>
	private void SelectSegmentFromTop()
	{
		if (!this.internalFrustrum.mbActive)
		{
			this.internalSegment = null;
			this.internalFrustrum = null;
			return;
		}
		this.internalSegment = null;
		int lnY = this.internalFrustrum.mnLoadDim - 1;
		while (lnY >= this.internalTargetY)
		{
			Segment segmentLocalNoChecking = this.internalFrustrum.GetSegmentLocalNoChecking(this.internalTargetX, lnY, this.internalTargetZ);
			if (segmentLocalNoChecking != null && segmentLocalNoChecking.mbDoPerlin)
			{
				this.internalSegment = segmentLocalNoChecking;
				return;
			}
			lnY--;
		}
		// Reaching here means no pending segment remains in that column, so the frustum is dropped
		// and the next pass calls DetermineSegment.
		if (lnY <= this.internalTargetY)
		{
			this.internalFrustrum = null;
		}
	}

	/// <summary>
	/// Signals the event so a waiting thread sees mbQuit, then waits up to ten seconds before
	/// aborting it. It resets the thread field so Start can run again.
	/// </summary>
	public void CleanUp()
	{
		this.mbQuit = true;
		if (this.ewh == null)
		{
			return;
		}
		if (this.thread == null)
		{
			return;
		}
		this.ewh.Set();
		// Join throws ThreadStateException if the thread was never started; that case is ignored
		// and cleanup continues.
		try
		{
			if (!this.thread.Join(10000))
			{
				this.thread.Abort();
				Debug.Log("Failed to close Perlin thread, aborting");
			}
		}
		catch (ThreadStateException)
		{
		}
		this.thread = null;
		this.internalSegment = null;
		this.internalFrustrum = null;
	}

	/// <summary>
	/// Sets the quit flag and aborts at once without waiting; the thread's own handler logs a
	/// warning for the abort.
	/// </summary>
	internal void KillWithFire()
	{
		this.mbQuit = true;
		if (this.ewh != null)
		{
			this.ewh.Set();
		}
		if (this.thread != null)
		{
			this.thread.Abort();
		}
		this.thread = null;
		this.internalSegment = null;
		this.internalFrustrum = null;
	}
}
