/*
 * Runs one background thread that keeps picking a segment that needs work and processing it. A
 * segment with build orders gets them applied, a dirty one without orders gets its dirty flag
 * cleared and graphics refreshed, and lighting runs next if flagged; a save is requested when the
 * orders succeeded. A server scans active world frustrums nearest-first from each centre and then
 * machine frustrums; a client scans only its player's frustrum. During processing, the 26
 * neighbours sit in a 27-slot cache filled under the frustrum array locks. When nothing is found
 * and no frustrum is shifting, the thread waits on an AutoResetEvent until signalled.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Threading;
using System;

public class NodeWorkerThread
{
    public Thread				mNodeWorkerThread;
	/// <summary>
	/// Signalled by KickNodeWorkerThread, CleanUp and KillWithFire; being auto-reset, a signal sent
	/// while the loop is busy stays set and releases the next wait once.
	/// </summary>
	private AutoResetEvent		ewh;
	/// <summary>
	/// Only read at the top of each loop pass, so setting it must be followed by a Set on the event
	/// to reach a waiting thread.
	/// </summary>
	private bool				mbQuit;
	public NodeWorker			mNodeWorker; 
    public LightWorker          mLightWorker;

    /// <summary>
    /// Set by the select methods when a frustrum is mid-shift; while it is true and nothing was
    /// chosen, the loop goes round again instead of waiting.
    /// </summary>
    private bool                mbShiftInProgress;
    /// <summary>
    /// True from just after BeginProcessing until the start of the next loop pass.
    /// </summary>
    public bool                 mbSegmentProcessing;

    /// <summary>
    /// Reused list of the frustrums whose array locks are held while the neighbour cache is filled.
    /// </summary>
    public List<FrustrumBase> frustrumList;
    
    /// <summary>
    /// Seconds of GameManager.time the same segment may be picked pass after pass before its flags
    /// are forcibly cleared.
    /// </summary>
    public const float STUCK_TIMEOUT = 15f;
    /// <summary>
    /// Reset to zero at the start of every loop pass; nothing in this class increases it.
    /// </summary>
    public static float WatchDogTimer;
    /// <summary>
    /// True only while the loop has found no work and is about to wait or is waiting; cleared when
    /// the next pass starts.
    /// </summary>
    public static bool mbLeavingComplete;
	/// <summary>
	/// Holds the exception that ended the loop, other than an abort; this class never clears it.
	/// </summary>
	public static Exception ThreadCrashException;

    /// <summary>
    /// Both workers get a back reference to this object, and the node worker is handed the light
    /// worker as well.
    /// </summary>
    public NodeWorkerThread() {
        mNodeWorker = new NodeWorker(this);
        mLightWorker = new LightWorker(this);
        mNodeWorker.lightWorker = mLightWorker;
        frustrumList = new List<FrustrumBase>();
    }

    public void Start()
    {
		// Throws while a thread is still recorded, so CleanUp or KillWithFire must run before a
		// restart; each start makes a fresh event and an empty neighbour cache.
		if ( mNodeWorkerThread != null ) {
			throw new Exception( "NodeWorker Thread not closed before restart" );
		}

		ewh = new AutoResetEvent( false );
		
		mbQuit = false;
		// 27 slots for a 3x3x3 block of segments, laid out as GetNeighbourSegment indexes them.
		segmentCache = new Segment[27];
        mNodeWorkerThread = new Thread(InternalUpdate);
        mNodeWorkerThread.Start();
    }

    public void CleanUp()
    {
        // If Start never ran, this returns early with only the quit flag set. Otherwise the loop
        // is woken and given ten seconds to finish its current pass before it is aborted.
        mbQuit = true;
        
		if ( ewh == null ) {
			return;
		}

        if (mNodeWorkerThread == null)
        {
            return;
        }
		
		ewh.Set();
        try
        {
            if (!mNodeWorkerThread.Join(10000))
            {
                mNodeWorkerThread.Abort();
				UnityEngine.Debug.Log( "Failed to close node worker thread, aborting");
            }
        }
        catch (System.Threading.ThreadStateException) { }
        // Clearing the reference is what lets Start be called again.
        mNodeWorkerThread = null;
    }
	
	public void KickNodeWorkerThread() {
		if ( ewh == null ) {
			Debug.LogError( "Error, ewh was null in KickNodeWorkerThread");
			return;
		}
		// Several kicks before the next wait count as one, since the event is auto-reset.
		ewh.Set ();
	}

	private void InternalUpdate()
	{
        Segment segment = null;
        // Base coordinates of the previous segment, used to spot the same segment being picked
        // repeatedly; they start at zero, so a first segment based at 0,0,0 counts as a repeat.
        long lastX = 0;
        long lastY = 0;
        long lastZ = 0;

        try
        {
            Debug.Log("Node Worker thread started");
            while (!mbQuit)
            {
                mbLeavingComplete = false;
                WatchDogTimer = 0;
                mbSegmentProcessing = false;

                if (WorldScript.mbIsServer)
                {
                    segment = SelectSegment();
                }
                else 
                {
                    segment = SelectClientSegment();
                }

                if (segment != null)
                {
                    // Same segment as last pass means its flags survived processing.
                    // mTimeSinceDuplicate still holds the time the run began, so a segment first
                    // picked at time 100 and still picked at 115.5 exceeds STUCK_TIMEOUT and has
                    // its flags cleared before this pass.
                    if (lastX == segment.baseX && lastY == segment.baseY && lastZ == segment.baseZ)
                    {
                        HUDManager.mnDuplicatesProcessed++;
                        float timeDuplicated = (GameManager.time - mTimeSinceDuplicate);
                        if (timeDuplicated > STUCK_TIMEOUT)
                        {
                            AttemptResolveStuck(segment);
                        }
                    }
                    else
                    {
                        HUDManager.mnNodesProcessed++;
                        mTimeSinceDuplicate = GameManager.time;
                    }

                    // Processing is bracketed by BeginProcessing and EndProcessing; the select
                    // methods pass over segments whose IsProcessing is true.
                    segment.BeginProcessing();

                    mbSegmentProcessing = true;

                    // Filled before any build or lighting work so lookups through
                    // GetNeighbourSegment during this pass see the neighbours.
                    CacheNeighbourSegments(segment);
                    bool bSave = false;
                    // Build orders take priority over a plain dirty flag; only a successful
                    // ProcessBuildOrders marks the segment for saving.
                    if (segment.maBuildOrders != null && segment.maBuildOrders.Count > 0)
                    {
                        mLightWorker.maLightOrders.Reset();
                        if (mNodeWorker.ProcessBuildOrders(segment))
                        {
                            bSave = true;
                        }
                        else
                        {
                            Debug.LogError("failed to process build orders");
                        }
                    }
                    else if (segment.mbDirty)
                    {
                        // The flag and the order queue are read again while mQueueLock is held, so
                        // dirty is cleared only if no orders exist at that moment; graphics are
                        // regenerated only for segments in the local frustrum.
                        Monitor.Enter(segment.mQueueLock);
                        try 
                        {
                            if (segment.mbDirty)
                            {
                                if (segment.maBuildOrders == null || segment.maBuildOrders.Count == 0)
                                {
                                    segment.mbDirty = false;
                                    if (segment.mbInLocalFrustrum)
                                    {
                                        segment.RequestRegenerateGraphics();
                                    }
                                }
                            }
                        }
                        finally
                        {
                            Monitor.Exit(segment.mQueueLock);
                        }
                    }

                    // Runs in the same pass, after any build orders, whenever the lighting flag is
                    // still set.
                    if (segment.mbLightingDirty)
                    {
                        mLightWorker.ProcessLighting(segment);
                        HUDManager.mnNodesLit++;
                    }
                    

                    // Nulling the slots keeps no neighbour reference past this pass.
                    ClearSegmentCache();

                    segment.EndProcessing();

                    if (bSave)
                    {
                        segment.RequestSave();
                    }
                        
                    lastX = segment.baseX;
                    lastY = segment.baseY;
                    lastZ = segment.baseZ;
                }

                // Wait only when nothing was found and no frustrum is mid-shift; during a shift
                // the loop rescans at once. The duplicate timer restarts after waking so time
                // spent asleep never counts toward STUCK_TIMEOUT.
                if (segment == null && mbShiftInProgress == false)
                {
                    mbLeavingComplete = true;
                    ewh.WaitOne();
                    mTimeSinceDuplicate = GameManager.time;
                }
            }

            Debug.Log("Nodeworker thread terminated");
        }
        catch (ThreadAbortException) {
			Debug.Log( "Nodeworker thread killed with FIRE." );
        }
		catch( Exception e ) {
			Debug.LogError( "Exception in NodeWorker thread");
			Debug.LogException( e );
			ThreadCrashException = e;
		}
	}
	
	/// <summary>
	/// Clears the flags that keep this segment being picked: dirty, after dropping all queued build
	/// orders if any exist, and lighting dirty. The caller then processes the segment in the same
	/// pass with those flags already cleared.
	/// </summary>
	private void AttemptResolveStuck( Segment segment) {
		if (segment.mbDirty) {
			if (segment.maBuildOrders.Count > 0) {
				segment.maBuildOrders.DumpAll();
				Debug.LogWarning( "Stuck segment dumping build orders to avoid getting stuck" );
			}
			else {
				Debug.LogWarning( "Stuck segment was incorrectly dirty" );
			}
			segment.mbDirty = false;
		}
		if (segment.mbLightingDirty) {
			segment.mbLightingDirty = false;
			Debug.LogWarning( "Stuck segment ignoring lighting dirty" );
			
		}
	}
	
	/// <summary>
	/// World frustrums are tried in list order and, within one, dirty beats unlit beats lighting
	/// dirty; the first hit ends the search. Machine frustrums are scanned with the same priority
	/// only when no world frustrum had work.
	/// </summary>
	private Segment SelectSegment( ) {
		Segment segment = null;
 
        // Recomputed on every call; each shifting frustrum sets it and is skipped.
        mbShiftInProgress = false;             

		for (int i = 0; i < SegmentManagerThread.instance.mWorldFrustrums.Count; i++ ) {
			
			
			
			WorldFrustrum frustrum = SegmentManagerThread.instance.mWorldFrustrums[i];

            if (frustrum == null || !frustrum.mbActive)
            {
                continue;
            }

            if (frustrum.mbShifting)
            {
                mbShiftInProgress = true;
                continue;
            }
            

			try {
				// break on the first segment we hit, don't want to interleave lists or we'll end up shifting things
				
				segment = SelectDirtySegment( frustrum );
 				
				if (segment == null) {
					segment = SelectUnlitSegment( frustrum );
				}

                if (segment == null) {
					segment = SelectLightingDirtySegment( frustrum );
				}
				
			}
			catch ( ArgumentOutOfRangeException e ) {
				// If the frustrum was out of bounds while still active, this is bad, re-throw exception
				if (!frustrum.mbActive) {
				}
				else {
					throw e;
				}
			}

			if (segment != null) {
				break;
			}
		}
		
		if ( segment == null ) {
            // Machine frustrums hold a plain segment list, searched linearly rather than by
            // distance.
            for (int i = 0; i < SegmentManagerThread.instance.mMachineFrustrums.Count; i++)
            {
                MachineFrustrum frustrum = SegmentManagerThread.instance.mMachineFrustrums[i];
                if (frustrum == null)
                {
                    continue;
                }

                if (!frustrum.mbActive)
                {
                    continue;
                }


                segment = SelectDirtyMachineSegment(frustrum);

                if (segment == null)
                {
                    segment = SelectUnlitMachineSegment(frustrum);
                }

                if (segment == null)
                {
                    segment = SelectLightingDirtyMachineSegment(frustrum);
                }

                if (segment != null)
                {
                    break;
                }
            }
		}
 
		return segment;
	}
	
	// Client version of selectsegment
	private Segment SelectClientSegment() {

        // Outside the WaitingOnWorldData and Playing states no segment is chosen.
        if (!NetworkManager.mbClientRunning || NetworkManager.instance.mClientThread == null || 
            (NetworkManager.instance.mClientThread.mConnectionState != eNetworkConnectionState.WaitingOnWorldData &&
            NetworkManager.instance.mClientThread.mConnectionState != eNetworkConnectionState.Playing))
        {
            return null;
        }
		Segment segment = null;
        
        mbShiftInProgress = false;              

		// break on the first segment we hit, don't want to interleave lists or we'll end up shifting things
		
		WorldFrustrum frustrum = NetworkManager.instance.mClientThread.mPlayer.mFrustrum;
        // A shifting frustrum yields nothing, and the flag keeps the loop rescanning instead of
        // waiting.
        if (frustrum.mbShifting)
        {
            mbShiftInProgress = true;

            return null;
        }
		
		segment = SelectDirtySegment( frustrum );
			
		if (segment == null) {
			segment = SelectUnlitSegment( frustrum );
		}

		if (segment == null) {
			segment = SelectLightingDirtySegment( frustrum );
		}
		
        return segment;
	}	
	
	
	
	// the following three are very very similar

	// return first dirty segment in load range spiral
	private Segment SelectDirtySegment( WorldFrustrum frustrum ) {

		// Walks the local grid in shells of growing Manhattan distance k from the centre cell, so
		// the nearest match wins. Widths are clamped to nMaxDepth, and the z offset is what
		// remains of k after |i| and |j|, tried on both sides. For mnLoadDim 5: nMaxDepth 2,
		// centre 2,2,2; k 0 checks only the centre, k 1 its six face neighbours.
		int nMaxDepth = frustrum.mnLoadDim >> 1;

		int nFrustrumCentreX = nMaxDepth;
		int nFrustrumCentreY = nMaxDepth;
		int nFrustrumCentreZ = nMaxDepth;

		for ( int k = 0; k < nMaxDepth * 3; k++ ) {

			int nWidthX = ( k >= nMaxDepth ) ? nMaxDepth : k;

			for ( int i = -nWidthX; i <= nWidthX; i++ ) {

				int aI = Mathf.Abs( i );
				int nWidthY = ( k - aI >= nMaxDepth ) ? nMaxDepth : k - aI;

				for ( int j = -nWidthY; j <= nWidthY; j++ ) {

					int nWidthZ = k - aI - Mathf.Abs( j );
					// |i| and |j| never exceed k, so nWidthZ is never negative here; only the
					// upper bound can skip a cell.
					if ( nWidthZ < -nMaxDepth || nWidthZ > nMaxDepth ) {
						continue;
					}

					int x = nFrustrumCentreX + i;
					int y = nFrustrumCentreY + j;
					int z = nFrustrumCentreZ + nWidthZ;

					Segment segment = frustrum.GetSegmentLocal( x, y, z );

					if ( segment != null ) {

						// Dirty segments still receiving orders, marked by mbOrdersQueueing, are
						// passed over.
						if ( segment.mbDirty && !segment.IsProcessing () && !segment.mbOrdersQueueing && !segment.mbDestroyed ) {
							return segment;
						}
					}
					// With nWidthZ 0 both sides are the same cell, so it is checked once.
					if ( nWidthZ != 0 ) {
						z = nFrustrumCentreZ - nWidthZ;
						
						segment = frustrum.GetSegmentLocal( x, y, z );

						if ( segment != null ) {

							if ( segment.mbDirty && !segment.IsProcessing () && !segment.mbOrdersQueueing && !segment.mbDestroyed ) {
								return segment;
							}
						}
					}
				}
			}
		}

		return null;
	}


	// return first unlit segment in load range spiral
	private Segment SelectUnlitSegment( WorldFrustrum frustrum ) {

		// Same shell walk as SelectDirtySegment; only the match test differs.
		int nMaxDepth = frustrum.mnLoadDim >> 1;

		int nFrustrumCentreX = nMaxDepth;
		int nFrustrumCentreY = nMaxDepth;
		int nFrustrumCentreZ = nMaxDepth;

		for ( int k = 0; k < nMaxDepth * 3; k++ ) {

			int nWidthX = ( k >= nMaxDepth ) ? nMaxDepth : k;

			for ( int i = -nWidthX; i <= nWidthX; i++ ) {

				int aI = Mathf.Abs( i );
				int nWidthY = ( k - aI >= nMaxDepth ) ? nMaxDepth : k - aI;

				for ( int j = -nWidthY; j <= nWidthY; j++ ) {
					int nWidthZ = k - aI - Mathf.Abs( j );
					if ( nWidthZ < -nMaxDepth || nWidthZ > nMaxDepth ) {
						continue;
					}

					int x = nFrustrumCentreX + i;
					int y = nFrustrumCentreY + j;
					int z = nFrustrumCentreZ + nWidthZ;

					Segment segment = frustrum.GetSegmentLocal( x, y, z );

					if ( segment != null ) {

						// Takes lighting-dirty segments without light status 1, so these come
						// before the remaining lighting-dirty ones that SelectLightingDirtySegment
						// picks up.
						if ( segment.mbLightingDirty && !segment.HasLightStatus (1) && !segment.IsProcessing () && !segment.mbDestroyed ) {
							return segment;
						}
					}
					if ( nWidthZ != 0 ) {
						z = nFrustrumCentreZ - nWidthZ;
						
						segment = frustrum.GetSegmentLocal( x, y, z );

						if ( segment != null ) {

							if ( segment.mbLightingDirty && !segment.HasLightStatus (1) && !segment.IsProcessing () && !segment.mbDestroyed ) {
								return segment;
							}
						}
					}
				}
			}
		}

		return null;
	}


	// return first lightingdirty segment in load range spiral
	private Segment SelectLightingDirtySegment( WorldFrustrum frustrum ) {

		// Same shell walk; any lighting-dirty segment not being processed or destroyed matches.
		int nMaxDepth = frustrum.mnLoadDim >> 1;

		int nFrustrumCentreX = nMaxDepth;
		int nFrustrumCentreY = nMaxDepth;
		int nFrustrumCentreZ = nMaxDepth;

		for ( int k = 0; k < nMaxDepth * 3; k++ ) {

			int nWidthX = ( k >= nMaxDepth ) ? nMaxDepth : k;

			for ( int i = -nWidthX; i <= nWidthX; i++ ) {

				int aI = Mathf.Abs( i );
				int nWidthY = ( k - aI >= nMaxDepth ) ? nMaxDepth : k - aI;

				for ( int j = -nWidthY; j <= nWidthY; j++ ) {
					int nWidthZ = k - aI - Mathf.Abs( j );
					if ( nWidthZ < -nMaxDepth || nWidthZ > nMaxDepth ) {
						continue;
					}

					int x = nFrustrumCentreX + i;
					int y = nFrustrumCentreY + j;
					int z = nFrustrumCentreZ + nWidthZ;

					Segment segment = frustrum.GetSegmentLocal( x, y, z );

					if ( segment != null ) {

						if ( segment.mbLightingDirty && !segment.IsProcessing () && !segment.mbDestroyed ) {
							return segment;
						}
					}
					if ( nWidthZ != 0 ) {
						z = nFrustrumCentreZ - nWidthZ;
						
						segment = frustrum.GetSegmentLocal( x, y, z );

						if ( segment != null ) {

							if ( segment.mbLightingDirty && !segment.IsProcessing () && !segment.mbDestroyed ) {
								return segment;
							}
						}
					}
				}
			}
		}

		return null;
	}
	
	
	


	private Segment SelectDirtyMachineSegment(MachineFrustrum frustrum ) {

        // First matching segment in list order; there is no distance ordering here.
        for (int i=0;i<frustrum.mSegments.Count;i++)
        {
            Segment segment = frustrum.mSegments[i];

            if (segment != null)
            {
                if (segment.mbDirty && !segment.IsProcessing() && !segment.mbOrdersQueueing && !segment.mbDestroyed)
                {
                    return segment;
                }
            }
        }


		return null;
	}


	
	
	private Segment SelectUnlitMachineSegment( MachineFrustrum frustrum) {
	
        // Same unlit test as SelectUnlitSegment, applied to the list.
        for (int i = 0; i < frustrum.mSegments.Count; i++)
        {
            Segment segment = frustrum.mSegments[i];

            if (segment != null)
            {

                if (segment.mbLightingDirty && !segment.HasLightStatus(1) && !segment.IsProcessing() && !segment.mbDestroyed)
                {

                    return segment;
                }
            }
		}

		return null;
	}
	
	
	
	// return first lightingdirty segment in the machine frustrum
	private Segment SelectLightingDirtyMachineSegment(MachineFrustrum frustrum ) {



        if (frustrum == null)
        {
            return null;
        }

        if (frustrum.mSegments == null)
        {
            return null;
        }

        // Any lighting-dirty segment in the list matches, with the same exclusions.
        for (int i = 0; i < frustrum.mSegments.Count; i++)
        {
            Segment segment = frustrum.mSegments[i];

            if (segment != null)
            {

                if (segment.mbLightingDirty && !segment.IsProcessing() && !segment.mbDestroyed)
                {

                    return segment;
                }
            }
        }

		return null;
	}
	
	
	



    // Segment lookup cache
    // Avoid doing lots of lookups in segment manager for physics functions
    public Segment[] segmentCache;
    /// <summary>
    /// World coordinates of the low corner of the cached 3x3x3 block, one segment (16 units) below
    /// the current segment's base on each axis.
    /// </summary>
    public long segmentCacheX;
    public long segmentCacheY;
    public long segmentCacheZ;

    /// <summary>
    /// GameManager.time when the segment currently being repeated was first picked, or when the
    /// thread last woke.
    /// </summary>
    public float mTimeSinceDuplicate;

    // pre-populates the segment lookup cache for all 26 neighbouring segments
    // - this means no locking or sorted list lookup during physics solver
    private void CacheNeighbourSegments(Segment segment)
    {
        // The server locks every active frustrum holding the segment, and the first frustrum that
        // has a given neighbour supplies it; the client uses only the master frustrum. All locks
        // stay held for the whole fill and are released in finally.
        frustrumList.Clear();

        if (WorldScript.mbIsServer)
        {
            for (int i = 0; i < segment.maFrustrums.Count; i++)
            {
                FrustrumBase frustrum = segment.maFrustrums[i];

                if (frustrum == null || !frustrum.mbActive)
                {
                    continue;
                }

                frustrumList.Add(frustrum);
                Monitor.Enter(frustrum.mArrayLock);
            }
        }
        else
        {
            FrustrumBase frustrum = segment.mMasterFrustrum;

            if (frustrum == null || !frustrum.mbActive)
            {
            }
			else {
	            frustrumList.Add(frustrum);
	            Monitor.Enter(frustrum.mArrayLock);
			}
        }

        // Origin used by GetNeighbourSegmentLong; a segment based at 32,48,64 gives 16,32,48.
        segmentCacheX = segment.baseX - 16;
        segmentCacheY = segment.baseY - 16;
        segmentCacheZ = segment.baseZ - 16;

        try
        {
            for (long dx = -1; dx < 2; dx++)
            {
                for (long dy = -1; dy < 2; dy++)
                {
                    for (long dz = -1; dz < 2; dz++)
                    {
                        if (dx != 0 || dy != 0 || dz != 0)
                        {

                            for (int i = 0; i < frustrumList.Count; i++)
                            {
                                FrustrumBase frustrum = frustrumList[i];

                                // GetSegment takes x,y,z, so dz is the Y offset and dy the Z
                                // offset; the index puts Y in the stride-9 place and Z in the
                                // stride-3 place, matching GetNeighbourSegment.
                                Segment cacheSegment = frustrum.GetSegment(segment.baseX + dx * 16, segment.baseY + dz * 16, segment.baseZ + dy * 16);

                                // Written for each frustrum tried, so the slot ends as the first
                                // hit, or null when no frustrum has that segment.
                                segmentCache[(dz + 1) * 9 + (dy + 1) * 3 + (dx + 1)] = cacheSegment;

                                if (cacheSegment != null)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // dx=dy=dz=0 is slot 13, the centre, holding the segment itself.
                            segmentCache[(dz + 1) * 9 + (dy + 1) * 3 + (dx + 1)] = segment;
                        }
                    }
                }
            }
        }
        finally
        {
            for (int i = 0; i < frustrumList.Count; i++)
            {
                FrustrumBase frustrum = frustrumList[i];
                Monitor.Exit(frustrum.mArrayLock);
            }
        }
    }

    // lookup a segment from the lookup table
    public Segment GetNeighbourSegment(int x, int y, int z)
    {
        // Each index is 0..2 with 1 as the current segment; 1,2,1 is the segment above, slot
        // 2*9+1*3+1 = 22.
        return segmentCache[(y) * 9 + (z) * 3 + (x) ];
    }

    // lookup a segment from the lookup table using long indexes
    public Segment GetNeighbourSegmentLong(long x, long y, long z)
    {
        // Subtracting the cache origin and shifting right by 4 turns world units into 0..2 segment
        // steps. With origin 16,32,48, x 50 gives 34>>4 = 2, the +X neighbour, and x 31 gives 0;
        // coordinates outside the 48-unit block give indexes outside 0..2.
        int indexX = (int)(x - segmentCacheX);
        int indexY = (int)(y - segmentCacheY);
        int indexZ = (int)(z - segmentCacheZ);
        return GetNeighbourSegment(indexX >> 4, indexY >> 4, indexZ >> 4);
    }


    // clears the segment lookup cache - do this after each segment update
    // - this means setting null in cache for next segment calculation
    private void ClearSegmentCache()
    {
        for (int i = 0; i < 27; i++)
        {
            segmentCache[i] = null;
        }
    }

	internal void KillWithFire()
	{
		// Unlike CleanUp, aborts at once without waiting for the current pass; clearing the
		// reference lets Start run again.
		mbQuit = true;

		if ( ewh != null )
		{
			ewh.Set();
		}

		if ( mNodeWorkerThread != null )
		{
			mNodeWorkerThread.Abort();
		}
		mNodeWorkerThread = null;
	}
}
