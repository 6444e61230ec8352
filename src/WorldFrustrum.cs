/*
 * Keeps a cube of mnLoadDim³ segments around a world-space array offset and maps world cube
 * coordinates to those segments and to Unity positions. Segments arrive through
 * CreateOrFindSegment (world lookup or new creation) or AddNetworkSegment (client). They leave
 * through CleanUp or Shift, and mArrayLock guards the array while these run. On the server,
 * PrepShift stores a target offset and wakes the segment manager thread. Shift then moves the kept
 * segments into a scratch array, swaps it in, and carries each slot's sent flag (remote player
 * frustrums) or re-request timer (clients) with it. The Build methods turn world edits into build
 * orders that are queued on the segment and forwarded to the network manager.
 */
using UnityEngine;
using System.Threading;
using System.Collections.Generic;

public class WorldFrustrum : FrustrumBase
{
    /// <summary>
    /// Timeout value for client re-requests. Every timer entry is reset to it, and
    /// UpdateUnreceivedTimer also compares mTimeSinceLastSegmentReceived against it.
    /// </summary>
    public const float CLIENT_REQUEST_TIMEOUT = 30f;

    /// <summary>
    /// Edge length in segments. Each segment spans 16 cubes per axis, so the frustrum covers
    /// mnLoadDim*16 cubes on each axis.
    /// </summary>
    public int mnLoadDim;
    public int mnLoadDimSquare;
    /// <summary>
    /// Indexed y*mnLoadDimSquare + z*mnLoadDim + x. With mnLoadDim 4, local (x1, y2, z3) is 32 + 12
    /// + 1 = 45. A null slot holds no segment yet.
    /// </summary>
    public Segment[] maSegments;
    /// <summary>
    /// Scratch buffer of the same size. Shift fills it with the remapped segments, swaps it with
    /// maSegments, and then nulls it out again.
    /// </summary>
    Segment[] shiftSegments;

    //Used by the server to keep track of network sending. 
    // Reset when a new player connects.
    // True means the segment has been sent
    public bool[] maSegmentsSent;
    /// <summary>
    /// Scratch partner of maSegmentsSent, swapped during Shift. It exists only when maSegmentsSent
    /// does.
    /// </summary>
    bool[] shiftSegmentsSent;
    /// <summary>
    /// After a partial Shift, holds how many kept segments were already sent. Both Shift paths
    /// reset it to zero first.
    /// </summary>
    public int mnNumSent;
    public int mnTotal;

    public HashSet<int> mCustomDesignIds;   //Used to track designs that are sent to the local client

    //Client use. The time since any network data was received.
    //Only for timeout use
    public float mTimeSinceLastSegmentReceived;

    //Client use only. Time since each element in the array was last requested.
    float[] maSegmentUnreceivedTimer;
    /// <summary>
    /// Scratch partner of maSegmentUnreceivedTimer, swapped during Shift on clients.
    /// </summary>
    float[] shiftSegmentUnreceivedTimer;

    //Updated to the actual world space origin after shifting.
    public long mOriginX;
    public long mOriginY;
    public long mOriginZ;

    //Always set
    public long mArrayOffsetX;
    public long mArrayOffsetY;
    public long mArrayOffsetZ;

    /// <summary>
    /// Target array offset written by PrepShift or ClientShift and read once at the start of Shift.
    /// </summary>
    long mTargetOffsetX;
    long mTargetOffsetY;
    long mTargetOffsetZ;
    /// <summary>
    /// Set by PrepShift and cleared on entry to Shift. While this or mbShifting is true,
    /// GetEligibleSpawnSegment returns null.
    /// </summary>
    public bool mbDoShift;
    public bool mbShifting;
    public bool mbNeedsNetworkData;
    public bool mbSendNetworkShift; //Done by the server
    public Player mPlayer;

    public WorldFrustrum(int loadDim, int frustrumID, 
                            long startOffsetX, long startOffsetY, long startOffsetZ,
                            bool isPlayer, bool isLocalPlayer)
    {
        Debug.Log("Creating world frustrum at X"+startOffsetX+".Y"+startOffsetY+".Z"+startOffsetZ);
        mbActive = true;
        mnLoadDim = loadDim;
        mnFrustrumID = frustrumID;
        mArrayOffsetX = startOffsetX;
        mArrayOffsetY = startOffsetY;
        mArrayOffsetZ = startOffsetZ;
        mOriginX = startOffsetX;
        mOriginY = startOffsetY;
        mOriginZ = startOffsetZ;

        maSegments = new Segment[mnLoadDim * mnLoadDim * mnLoadDim];
        shiftSegments = new Segment[mnLoadDim * mnLoadDim * mnLoadDim];
        mnTotal = (mnLoadDim * mnLoadDim * mnLoadDim);

        //Only used for servers and only for network players
        if (isPlayer && !isLocalPlayer)
        {
            // RequestSend, CheckSent and WasSent index this array without a null check, so they
            // may only be called on remote player frustrums.
            maSegmentsSent = new bool[mnLoadDim * mnLoadDim * mnLoadDim];
            shiftSegmentsSent = new bool[mnLoadDim * mnLoadDim * mnLoadDim];
        }

        //Only used for clients and always
        if (!WorldScript.mbIsServer)
        {
            maSegmentUnreceivedTimer = new float[mnLoadDim * mnLoadDim * mnLoadDim];
            shiftSegmentUnreceivedTimer = new float[mnLoadDim * mnLoadDim * mnLoadDim];

            for (int i = 0; i < maSegmentUnreceivedTimer.Length; i++)
            {
                // Because timers start at the full timeout, UpdateUnreceivedTimer (which subtracts
                // 5 per call) first flags a slot on its sixth call: 25, 20, 15, 10, 5, 0.
                maSegmentUnreceivedTimer[i] = CLIENT_REQUEST_TIMEOUT;
                shiftSegmentUnreceivedTimer[i] = CLIENT_REQUEST_TIMEOUT;
            }
        }

        mnLoadDimSquare = mnLoadDim * mnLoadDim;
        mbRequiresLoading = false;
        mbRequiresGen = false;
        mbRequiresSaving = false;
        mbShifting = false;
        mbDoShift = false;
        mbLocalPlayerFrustrum = isLocalPlayer;
        mbIsPlayerFrustrum = isPlayer;

        mCustomDesignIds = new HashSet<int>();

        // Every method that locks uses this object, so it must exist before any segment is added
        // or any shift runs.
        mArrayLock = new object();
    }

    /// <summary>
    /// Runs under mArrayLock, so CreateOrFindSegment, AddNetworkSegment and Shift wait for it to
    /// finish. After it returns, GetSegmentLocal returns null for every coordinate. A second call
    /// logs an error and returns.
    /// </summary>
    public void CleanUp()
    {
        
        Monitor.Enter(mArrayLock);
        try
        {
            mbActive = false;
            mbRequiresLoading = false;
            mbRequiresGen = false;
            mbRequiresSaving = false;
            mbDoShift = false;

            if (maSegments == null)
            {
                Debug.LogError("Error, can't clean up maSegments is already null!");
                return;
            }
            foreach (Segment segment in maSegments)
            {
                if (segment == null)
                {
                    continue;
                }

                // Each held segment is told to drop its reference to this frustrum before the
                // array is released.
                segment.ClearFrustrum(this);
            }

            maSegments = null;

        }
        finally
        {
            Monitor.Exit(mArrayLock);
        }
    }

    /// <summary>
    /// Converts world cubes to local segment indices by subtracting the array offset and shifting
    /// right by 4. The shift is arithmetic, so any negative difference maps below zero and is
    /// rejected. For example, offset 0 and worldX 35 give x 2. The segment found is also rejected
    /// unless the coordinate lies 0..15 past its base on every axis.
    /// </summary>
    public override Segment GetSegment(long worldX, long worldY, long worldZ)
    {
        int x = (int)(worldX - mArrayOffsetX);
        int y = (int)(worldY - mArrayOffsetY);
        int z = (int)(worldZ - mArrayOffsetZ);

        Segment seg = GetSegmentLocal(x >> 4, y >> 4, z >> 4);

            if (seg != null)
            {
                long inSegX = worldX - seg.baseX;
                long inSegY = worldY - seg.baseY;
                long inSegZ = worldZ - seg.baseZ;
                if (inSegX < 0 || inSegX >= 16 || inSegY < 0 || inSegY >= 16 || inSegZ < 0 || inSegZ >= 16)
                {
                return null;
            }
        }

        return seg;
    }

    /// <summary>
    /// Returns null for any index outside 0..mnLoadDim-1 and after CleanUp has nulled the array.
    /// </summary>
    public Segment GetSegmentLocal(int x, int y, int z)
    {
        if (x < 0 || x >= mnLoadDim ||
            y < 0 || y >= mnLoadDim ||
            z < 0 || z >= mnLoadDim)
        {
            return null;
        }

        if (maSegments == null)
            return null;

        return maSegments[(y * mnLoadDimSquare) + (z * mnLoadDim) + x];
    }

    /// <summary>
    /// Skips the bounds and null checks, so the caller must pass in-range indices while the array
    /// exists.
    /// </summary>
    public Segment GetSegmentLocalNoChecking(int x, int y, int z)
    {
        return maSegments[(y * mnLoadDimSquare) + (z * mnLoadDim) + x];
    }

    public int GetLocalIndex(int x, int y, int z)
    {
        return (y * mnLoadDimSquare) + (z * mnLoadDim) + x;
    }

    /// <summary>
    /// Returns 0 when the segment is missing or not yet generated. Returns 1 for an empty segment
    /// without reading its cubes.
    /// </summary>
    public ushort GetCube(long x, long y, long z)
    {
        Segment seg = GetSegment(x, y, z);

        if (seg == null || !seg.mbInitialGenerationComplete)
        {
            return 0;
        }

        if (seg.mbIsEmpty)
        {
            return 1;
        }

        // & 15 gives the in-segment offset for negative coordinates too, as in Build.
        int inSegX = (int)(x & 15);
        int inSegY = (int)(y & 15);
        int inSegZ = (int)(z & 15);
        return seg.GetCubeNoChecking(inSegX, inSegY, inSegZ);
    }

    /// <summary>
    /// Returns a default CubeData only when no segment is found. Unlike GetCube it does not check
    /// generation or emptiness and leaves that to the segment.
    /// </summary>
    public CubeData GetCubeData(long x, long y, long z)
    {
        Segment seg = GetSegment(x, y, z);

        if (seg == null)
        {
            return new CubeData();
        }

        int inSegX = (int)(x & 15);
        int inSegY = (int)(y & 15);
        int inSegZ = (int)(z & 15);
        return seg.GetCubeDataNoChecking(inSegX, inSegY, inSegZ);
    }

    /// <summary>
    /// The cast truncates toward zero, so negative fractions round up. With origin 100 and point.x
    /// -0.5 this gives 100, while GetCoordsFromUnityWithRoundingFix floors to 99.
    /// </summary>
    public void GetCoordsFromUnity(Vector3 point, out long x, out long y, out long z)
    {
        //Assumes mOriginx is long x = mnWorldCubeX + (long)(mOriginX);
        x = (long)(point.x) + (mOriginX);
        y = (long)(point.y) + (mOriginY);
        z = (long)(point.z) + (mOriginZ);
    }

    public void GetCoordsFromUnityWithRoundingFix(Vector3 point, out long x, out long y, out long z)
    {
        //Assumes mOriginx is long x = mnWorldCubeX + (long)(mOriginX);

        x = (long)Mathf.Floor(point.x) + (mOriginX);
        y = (long)Mathf.Floor(point.y) + (mOriginY);
        z = (long)Mathf.Floor(point.z) + (mOriginZ);
    }

    /// <summary>
    /// Inverse of the two conversions above: it subtracts mOrigin from world cube coordinates to
    /// get a Unity position.
    /// </summary>
    public Vector3 GetCoordsToUnity(long x, long y, long z)
    {
        Vector3 point = new Vector3(x - mOriginX, y - mOriginY, z - mOriginZ);
        return point;
    }

    /// <summary>
    /// Inspects the centre column from the top down. It returns the first non-empty segment with
    /// faces, or null. It returns null while a shift is pending or running, or while any segment it
    /// must inspect is missing or still generating.
    /// </summary>
    public Segment GetEligibleSpawnSegment()
    {
        if (mbDoShift || mbShifting)
        {
            return null;
        }

        // Example: mnLoadDim 5 gives mid 2. The top segment is local y 4, and a full top triggers
        // a move up by 2*16 = 32 cubes.
        int mid = mnLoadDim >> 1;
        Segment seg = GetSegmentLocal(mid, mnLoadDim - 1, mid);

        if (seg == null || !seg.mbInitialGenerationComplete)
        {
            return null;
        }
        if (!seg.mbIsEmpty)
        {//Drop! We are stuck in the world!
            //Shift the frustrum upwards!
        	Debug.Log ("Top of frustrum has content, shifting upwards");
            // PrepShift returns without effect on clients, so on a client this only logs and
            // returns null.
            PrepShift(mArrayOffsetX, mArrayOffsetY + (long)(mid * 16), mArrayOffsetZ);
        return null;
    }
    // Starts one below the top, which the check above already showed to be empty.
    for (int i = mnLoadDim - 2; i >= 0; i--)
    {
            seg = GetSegmentLocal(mid, i, mid);

            if (seg == null || !seg.mbInitialGenerationComplete)
            {
                return null;
            }
            if (!seg.mbIsEmpty && seg.mbHasFaces)
            {
                Debug.Log ("Found eligible segment at "+i);
                return seg;
            }
        }

        //At this point we found an empty segment stack, but we have reached the bottom
        //Shift
        Debug.Log ("Frustrum center is empty, shifting downwards");
        // Moving down by the full height makes Shift's diffY equal -mnLoadDim. That takes the
        // drop-everything path, because no segment overlaps.
        PrepShift(mArrayOffsetX, mArrayOffsetY - (long)(mnLoadDim * 16), mArrayOffsetZ);
        return null;
    }

    /// <summary>
    /// Marks the segment containing this world cube as unsent and raises mbNeedsNetworkData, so the
    /// server sends it again. Out-of-range coordinates are ignored.
    /// </summary>
    public void RequestSend(long x, long y, long z)
    {
        int segX = (int)((x - mArrayOffsetX) >> 4);
        int segY = (int)((y - mArrayOffsetY) >> 4);
        int segZ = (int)((z - mArrayOffsetZ) >> 4);

        //No problem if the segment being built isn't inside the frustrum. It was just a real-time build order
        if (segX < 0 || segX >= mnLoadDim ||
            segY < 0 || segY >= mnLoadDim ||
            segZ < 0 || segZ >= mnLoadDim)
        {
            return;
        }

        maSegmentsSent[GetLocalIndex(segX, segY, segZ)] = false;

        mbNeedsNetworkData = true;
    }

    /// <summary>
    /// Uses the same segment lookup as RequestSend. Out-of-range coordinates count as not sent.
    /// </summary>
    public bool CheckSent(long x, long y, long z)
    {
        int segX = (int)((x - mArrayOffsetX) >> 4);
        int segY = (int)((y - mArrayOffsetY) >> 4);
        int segZ = (int)((z - mArrayOffsetZ) >> 4);

        //No problem if the segment being built isn't inside the frustrum. It was just a real-time build order
        if (segX < 0 || segX >= mnLoadDim ||
            segY < 0 || segY >= mnLoadDim ||
            segZ < 0 || segZ >= mnLoadDim)
        {
            return false;
        }

        return maSegmentsSent[GetLocalIndex(segX, segY, segZ)];
    }

    /// <summary>
    /// Stores the target and shifts at once, without PrepShift's server-only check, busy check or
    /// equal-offset assertion.
    /// </summary>
    public void ClientShift(long targetX, long targetY, long targetZ)
    {
        mTargetOffsetX = targetX;
        mTargetOffsetY = targetY;
        mTargetOffsetZ = targetZ;

        Shift();
    }

    /// <summary>
    /// Moves the array offset to the stored target. Segments that stay inside the new bounds keep
    /// their per-slot sent flag or timer, and the others are released. The finally block releases
    /// mArrayLock and clears mbShifting even if an exception is thrown.
    /// </summary>
    public void Shift()
    {
        mbShifting = true;

        long tempOffsetX = mTargetOffsetX;
        long tempOffsetY = mTargetOffsetY;
        long tempOffsetZ = mTargetOffsetZ;

        mbDoShift = false;

        // Only one companion array travels with the segments: sent flags for remote player
        // frustrums, otherwise client timers, never both.
        bool ifPlayerCheckSent = mbIsPlayerFrustrum && !mbLocalPlayerFrustrum;
        bool ifClientCheckUnrec = !WorldScript.mbIsServer;

        // These checks only log. Execution continues into the lock and the loops below.
        if (maSegments == null)
        {
            Debug.LogError("WorldFrustrum.Shift: maSegments null");
        }
        if (ifPlayerCheckSent && maSegmentsSent == null)
        {
            Debug.LogError("WorldFrustrum.Shift: maSegmentsSent null");
        }
        if (ifClientCheckUnrec && maSegmentUnreceivedTimer == null)
        {
            Debug.LogError("WorldFrustrum.Shift: maSegmentUnreceivedTimer null");
        }
        if (shiftSegments == null)
        {
            Debug.LogError("WorldFrustrum.Shift: shiftSegments null");
        }
        if (ifPlayerCheckSent && shiftSegmentsSent == null)
        {
            Debug.LogError("WorldFrustrum.Shift: shiftSegmentsSent null");
        }
        if (ifClientCheckUnrec && shiftSegmentUnreceivedTimer == null)
        {
            Debug.LogError("WorldFrustrum.Shift: shiftSegmentUnreceivedTimer null");
        }
        if (mArrayLock == null)
        {
            Debug.LogError("WorldFrustrum.Shift: mArrayLock null");
        }

        Monitor.Enter(mArrayLock);
        try
        {
            // Offsets are converted to whole segments. Division truncates toward zero, so a target
            // 40 cubes ahead gives 2.
            long diffX = (tempOffsetX - mArrayOffsetX) / 16L;
            long diffY = (tempOffsetY - mArrayOffsetY) / 16L;
            long diffZ = (tempOffsetZ - mArrayOffsetZ) / 16L;

            //Shortened function, just drop the frustrum clean
            if (diffX <= -mnLoadDim || diffX >= mnLoadDim ||
                diffY <= -mnLoadDim || diffY >= mnLoadDim ||
                diffZ <= -mnLoadDim || diffZ >= mnLoadDim)
            {
				// Some axis moved by mnLoadDim or more, so no old slot maps into the new bounds.
				// Every segment is released, every sent flag or timer is reset, and only the
				// offset is updated.
				mnNumSent = 0;

				for (int i = 0; i < maSegments.Length; ++i) {
        			Segment seg = maSegments [i];
                    if (seg != null)
                    {
                        if (WorldScript.mbIsServer)
                        {
                            // The server removes this frustrum from the segment, while the client
                            // clears the segment's single client frustrum.
                            seg.ClearFrustrum(this);
                        }
                        else
                        {
                            seg.ClearClientFrustrum();
                        }
                    }
					maSegments [i] = null;

                    if (ifPlayerCheckSent)
                    {
					    maSegmentsSent[i] = false;
				    }
                    else if (ifClientCheckUnrec)
                    {
                        maSegmentUnreceivedTimer[i] = CLIENT_REQUEST_TIMEOUT;
                    }
				}

                mArrayOffsetX = tempOffsetX;
                mArrayOffsetY = tempOffsetY;
                mArrayOffsetZ = tempOffsetZ;

                return;
            }

            // This counter walks x fastest, then z, then y. That order matches the
            // y*mnLoadDimSquare + z*mnLoadDim + x index, so i and the location stay in step.
            int xLocation = 0;
            int yLocation = 0;
            int zLocation = 0;

            mnTotal = shiftSegments.Length;
            mnNumSent = 0;

            for (int i = 0; i < maSegments.Length; ++i)
            {
                Segment seg = maSegments[i];

                if (seg != null)
                {

					// The new local position is the old one minus the move. With mnLoadDim 5 and
					// diffX 2, old x 3 lands at new x 1, and old x 0 and 1 go negative and are
					// released.
					int xTemp = (int)((xLocation - diffX));
					int yTemp = (int)((yLocation - diffY));
					int zTemp = (int)((zLocation - diffZ));
					
					if (xTemp < 0 || xTemp >= mnLoadDim ||
					    yTemp < 0 || yTemp >= mnLoadDim ||
					    zTemp < 0 || zTemp >= mnLoadDim)
					{
                        //Outside the new frustrum, drop
                        if (WorldScript.mbIsServer)
                        {
                            seg.ClearFrustrum(this);
                        }
                        else
                        {
                            seg.ClearClientFrustrum();
                        }
					}
					else 
					{
                        //Inside the new frustrum, update array
						int index = yTemp * mnLoadDimSquare + zTemp * mnLoadDim + xTemp;
						shiftSegments [index] = seg;

                        if (ifPlayerCheckSent)
                        {
                            // Sent flags follow their segment to the new slot, and mnNumSent
                            // counts the ones already sent.
                            shiftSegmentsSent[index] = maSegmentsSent[i];
						
						    if (maSegmentsSent[i])
						    {
							    mnNumSent += 1;
						    }
                        }
                        else if(ifClientCheckUnrec)
                        {
                            shiftSegmentUnreceivedTimer[index] = maSegmentUnreceivedTimer[i];
                        }
					}
				}

                xLocation += 1;
                if (xLocation >= mnLoadDim)
                {
                    xLocation = 0;
                    zLocation += 1;
                    if (zLocation >= mnLoadDim)
                    {
                        zLocation = 0;
                        yLocation += 1;
                    }
                }
            }

            //Shif the arrays
            Segment[] tempArray = shiftSegments;
            // Swapping instead of copying reuses both buffers. The old array becomes the scratch
            // array and is cleared below.
            shiftSegments = maSegments;
            maSegments = tempArray;

            if (ifPlayerCheckSent)
            {
                bool[] tempArray2 = shiftSegmentsSent;
                shiftSegmentsSent = maSegmentsSent;
                maSegmentsSent = tempArray2;
                
                // After a move, new slots hold no sent segments, so the server must send data to
                // this player again.
                mbNeedsNetworkData = true;
            }
            else if (ifClientCheckUnrec)
            {
                float[] tempArray2 = shiftSegmentUnreceivedTimer;
                shiftSegmentUnreceivedTimer = maSegmentUnreceivedTimer;
                maSegmentUnreceivedTimer = tempArray2;
            }

            mArrayOffsetX = tempOffsetX;
            mArrayOffsetY = tempOffsetY;
            mArrayOffsetZ = tempOffsetZ;

            // Clears the old array, now scratch, so it holds no segment references and starts the
            // next shift with unsent flags and full timers.
            for (int i = 0; i < shiftSegments.Length; i++)
            {
                shiftSegments[i] = null; //We are removing references to all segments after the shift is done, it's only here to check null ref errors
                if (ifPlayerCheckSent)
                {
                    shiftSegmentsSent[i] = false;
                }
                else if (ifClientCheckUnrec)
                {
                    shiftSegmentUnreceivedTimer[i] = CLIENT_REQUEST_TIMEOUT;
                }
            }

			Debug.Log (string.Format ("Frustrum shifted by {0}, {1}, {2}", diffX, diffY, diffZ));
			// A zero move throws only after the arrays were swapped and the offsets written, so
			// the frustrum stays in its shifted state.
			if (diffX == 0 && diffY == 0 && diffZ == 0) {
				throw new AssertException("Faulty shift");
			}
        }
        finally
        {
            Monitor.Exit(mArrayLock);
            mbShifting = false;
        }

    }

    /// <summary>
    /// Server only. The request is ignored while a shift is running, and a target equal to the
    /// current offset throws. Otherwise the target overwrites any earlier pending one, mbDoShift is
    /// set, and the segment manager thread is woken to act on it.
    /// </summary>
    public void PrepShift(long x, long y, long z)
    {
        if (!WorldScript.mbIsServer)
        {
            return; //Only the server is allowed to shift frustrums
        }

        //If we are already in the middle of a shift, ignore this request
        if (mbShifting)
        {
            return;
        }
        if (x == mArrayOffsetX && y == mArrayOffsetY && z == mArrayOffsetZ)
        {
            throw new AssertException("fault shift!");
        }

        //Override the old request if it was never done
        if (mbDoShift)
        {
            mbDoShift = false;
        }

        mTargetOffsetX = x;
        mTargetOffsetY = y;
        mTargetOffsetZ = z;
        mbDoShift = true;

        SegmentManagerThread.instance.KickThread();
    }

    //Requests a segment, or makes a new segment and returns true if created, false if not
    public bool CreateOrFindSegment(int x, int y, int z, out Segment segment)
    {
        // Takes local segment indices, which are not bounds-checked, and converts them to world
        // base coordinates of index*16 + offset. It reuses any segment the world already holds
        // there, or else creates one. The segment is stored in its slot and registered with this
        // frustrum, and the method returns true only for a newly created segment.
        Monitor.Enter(mArrayLock);
        try
        {
            long xC = (x * 16) + mArrayOffsetX;
            long yC = (y * 16) + mArrayOffsetY;
            long zC = (z * 16) + mArrayOffsetZ;
            segment = WorldScript.instance.GetSegment(xC, yC, zC);
            bool newSeg = false;
        
            if (segment == null)
            {
                segment = new Segment((x * 16) + mArrayOffsetX, (y * 16) + mArrayOffsetY, (z * 16) + mArrayOffsetZ);
            
                // A new segment throws if this slot is already filled. A segment found through the
                // world lookup simply overwrites the slot.
                if (maSegments[(y * mnLoadDimSquare) + (z * mnLoadDim) + x] != null)
                {
                    throw new AssertException( "Error, failed to create segment [" + x + "][" + y + "][" + z + "] because it already exists");
                }
                else
                {
                    newSeg = true;
                }
            }
    
            if (mbLocalPlayerFrustrum)
            {
                segment.mbInLocalFrustrum = true;
            }
    
            //This is where we find the empty segments from the world lookup function
            if (!segment.mbInitialGenerationComplete && segment.mMasterFrustrum != null && !segment.mbDestroyed && !segment.mbDoPerlin && !segment.mbLoadRequested)
            {
                throw new AssertException("World frustrum fetch segment returned a previously loaded segment that is not initial complete!");
            }
    
            maSegments[(y * mnLoadDimSquare) + (z * mnLoadDim) + x] = segment;
        
            // This frustrum is registered with the segment; CleanUp and Shift remove it again
            // through ClearFrustrum.
            segment.AddFrustrum(this);
    
            return newSeg;
        }
        finally
        {
            Monitor.Exit(mArrayLock);
        }
    }

    /// <summary>
    /// Client path. It places a segment received from the network into its slot and resets
    /// mTimeSinceLastSegmentReceived, which holds back re-requests in UpdateUnreceivedTimer.
    /// </summary>
    public void AddNetworkSegment(Segment receivedSegment)
    {
        Monitor.Enter(mArrayLock);
        try
        {
            // The difference is cast to int before the shift, so a segment below the offset gives
            // a negative index and is dropped below.
            int x = (int)(receivedSegment.baseX - mArrayOffsetX) >> 4;
            int y = (int)(receivedSegment.baseY - mArrayOffsetY) >> 4;
            int z = (int)(receivedSegment.baseZ - mArrayOffsetZ) >> 4;

            //Out of range of local frustrum? Drop (In rare cases a frustrum may know where it is going before the client for some reason).
            if (x < 0 || x >= mnLoadDim ||
                y < 0 || y >= mnLoadDim ||
                z < 0 || z >= mnLoadDim)
            {
                Debug.Log("[Network] Segment content dropped, segment was outside WorldFrustrum");
                return;
            }

            Segment seg = maSegments[(y * mnLoadDimSquare) + (z * mnLoadDim) + x];
            // The first received copy stays. Later duplicates only increment a counter and are not
            // stored.
            if (seg != null)
            {
                //This is fine, we had a previous request already, for when the segment went missing in the first place.
                HUDManager.mnNetworkReceivedDuplicates += 1;
                return;
            }

            //Don't Clear or delete here, the network thread will do it
            if (mbLocalPlayerFrustrum)
            {
                receivedSegment.mbInLocalFrustrum = true;
            }

            //Forced additions - segment may be null if old one declined.
            //If it was a new one, it won't be here - it wasn't created (or requested)
            maSegments[(y * mnLoadDimSquare) + (z * mnLoadDim) + x] = receivedSegment;
            // Unlike the server path, the received segment records this frustrum as its single
            // client frustrum.
            receivedSegment.SetClientFrustrum(this);

            HUDManager.mnNetworkReceivedSegments += 1;

            mTimeSinceLastSegmentReceived = 0;
        }
        finally
        {
            Monitor.Exit(mArrayLock);
        }

    }

    /// <summary>
    /// Drops the edit and returns false when the target segment is missing, still generating or
    /// destroyed. Otherwise it delegates to the segment overload.
    /// </summary>
    public bool Build(long x, long y, long z, ushort leType, ushort leValue = 0)
    {
        Segment segment = GetSegment(x, y, z);
        if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
        {
            //We can just drop this, it needs to be dropped since it wasn't made in the proper simulation
            Debug.LogWarning("Build order dropped, segment not ready");
            return false;
        }

        return Build(segment, x, y, z, leType, leValue);
    }
    /// <summary>
    /// The caller must pass a non-null segment that contains the world coordinate. Only the low 4
    /// bits of each axis are used.
    /// </summary>
    public bool Build(Segment segment, long x, long y, long z, ushort leType, ushort leValue)
    {
        if (segment.mbIsEmpty)
        {
            // An empty segment is filled first, so that maCubes can be read below.
            segment.PopulateEmptySegment();
        }

        int inSegX = (int)(x & 15);
        int inSegY = (int)(y & 15);
        int inSegZ = (int)(z & 15);
        // Cube index is y*256 + z*16 + x. For in-segment (x1, y3, z2) that is 768 + 32 + 1 = 801.
        ushort cubeExisting = segment.maCubes[(inSegY << 8) + (inSegZ << 4) + inSegX];

        BuildOrder existingOrder;
        existingOrder = new BuildOrder();
        existingOrder.x = (byte)(inSegX);
        existingOrder.y = (byte)(inSegY);
        existingOrder.z = (byte)(inSegZ);
        existingOrder.type = leType;
        existingOrder.val = leValue;
        // The command depends on both the cube currently there and the requested type.
        existingOrder.command = WorldScript.GetBuildCommand(cubeExisting, leType);

        // The worker thread is kicked and the order forwarded to the network only when the segment
        // accepted the order.
        if (segment.QueueBuildOrder(ref existingOrder))
        {
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
            NetworkManager.instance.QueueBuildOrder(segment, ref existingOrder);
            return true;
        }
        else
        {
            Debug.LogWarning("Failed to queue build order, queue full or missing");
        }

        return false;
    }

    /// <summary>
    /// Same readiness checks as Build. The orientation flags are carried into the order's flag
    /// field.
    /// </summary>
    public bool BuildOrientation(long x, long y, long z, ushort leType, ushort leValue, byte leFlags)
    {
        Segment segment = GetSegment(x, y, z);
        if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
        {
            //We can just drop this, it needs to be dropped since it wasn't made in the proper simulation
            Debug.LogWarning("Build order dropped, segment not ready");
            return false;
        }

        return BuildOrientation(segment, x, y, z, leType, leValue, leFlags);
    }
    /// <summary>
    /// Same as the segment Build overload, but sets the flag field and returns false without a
    /// warning when the queue rejects the order.
    /// </summary>
    public bool BuildOrientation(Segment segment, long x, long y, long z, ushort leType, ushort leValue, byte leFlags)
    {
        if (segment.mbIsEmpty)
        {
            segment.PopulateEmptySegment();
        }

        int inSegX = (int)(x & 15);
        int inSegY = (int)(y & 15);
        int inSegZ = (int)(z & 15);
        ushort cubeExisting = segment.maCubes[(inSegY << 8) + (inSegZ << 4) + inSegX];

        BuildOrder existingOrder;
        existingOrder = new BuildOrder();
        existingOrder.x = (byte)(inSegX);
        existingOrder.y = (byte)(inSegY);
        existingOrder.z = (byte)(inSegZ);
        existingOrder.type = leType;
        existingOrder.val = leValue;
        existingOrder.flag = leFlags;
        existingOrder.command = WorldScript.GetBuildCommand(cubeExisting, leType);

        if (segment.QueueBuildOrder(ref existingOrder))
        {
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
            NetworkManager.instance.QueueBuildOrder(segment, ref existingOrder);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike Build, it checks for a null segment and does not read the existing cube. The command
    /// is always Rotate, whatever is stored there.
    /// </summary>
    public bool BuildRotate(Segment segment, long x, long y, long z, ushort leType, ushort leValue, byte leFlags)
    {
        if (segment == null)
        {
            Debug.LogError("Segment was null in BuildRotate!");
            return false;
        }

        if (segment.mbIsEmpty)
        {
            segment.PopulateEmptySegment();
        }

        int inSegX = (int)(x & 15);
        int inSegY = (int)(y & 15);
        int inSegZ = (int)(z & 15);

        BuildOrder existingOrder;
        existingOrder = new BuildOrder();
        existingOrder.x = (byte)(inSegX);
        existingOrder.y = (byte)(inSegY);
        existingOrder.z = (byte)(inSegZ);
        existingOrder.type = leType;
        existingOrder.val = leValue;
        existingOrder.flag = leFlags;
        existingOrder.command = (byte)VertexRotator.BlockCommand.Rotate;
        if (segment.QueueBuildOrder(ref existingOrder))
        {
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
            NetworkManager.instance.QueueBuildOrder(segment, ref existingOrder);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Requests graphics regeneration for each loaded segment that is generated, not destroyed, and
    /// has a game object and customs. The worker thread is kicked only if at least one was
    /// requested.
    /// </summary>
    public void RebuildStaticCustoms()
    {
        int segsRebuilt = 0;
        for (int i = 0; i < maSegments.Length; ++i)
        {
            Segment segment = maSegments[i];
            if (segment != null
                && segment.mbInitialGenerationComplete
                && !segment.mbDestroyed
                && segment.mbHasGameObject
                && segment.mbHasCustoms)
            {
                segment.RequestRegenerateGraphics();
                ++segsRebuilt;
            }
        }
        Debug.Log("Rebuilding " + segsRebuilt + " segment graphics for static customs");
        if (segsRebuilt > 0)
        {
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
        }
    }

    /// <summary>
    /// Same lookup and result as CheckSent.
    /// </summary>
    private bool WasSent(long x, long y, long z)
    {
        int segX = (int)((x - mArrayOffsetX) >> 4);
        int segY = (int)((y - mArrayOffsetY) >> 4);
        int segZ = (int)((z - mArrayOffsetZ) >> 4);

        //No problem if the segment being built isn't inside the frustrum. It was just a real-time build order
        if (segX < 0 || segX >= mnLoadDim ||
            segY < 0 || segY >= mnLoadDim ||
            segZ < 0 || segZ >= mnLoadDim)
        {
            return false;
        }

        return maSegmentsSent[GetLocalIndex(segX, segY, segZ)];
    }

    /// <summary>
    /// Takes local segment indices and is client only, since only clients allocate the timer array.
    /// Each call lowers the slot's timer by 5, and when it reaches 0 or less it resets to the
    /// timeout and flags a request.
    /// </summary>
    public bool UpdateUnreceivedTimer(int x, int y, int z)
    {
        int index = GetLocalIndex(x, y, z);
        bool needsRequest = false;

        float watchdog = maSegmentUnreceivedTimer[index];
        watchdog -= 5f;
        if (watchdog <= 0)
        {
            //Time to request again
            watchdog = CLIENT_REQUEST_TIMEOUT;
            needsRequest = true;
        }

        maSegmentUnreceivedTimer[index] = watchdog;

        //Only request again once no segment data has arrived within the timeout
        if (mTimeSinceLastSegmentReceived < CLIENT_REQUEST_TIMEOUT)
        {
            // The timer has already been reset above, so a request suppressed here waits for
            // another full countdown.
            needsRequest = false;
        }

        return needsRequest;
    }

    /// <summary>
    /// Half-open bounds per axis: with mnLoadDim 8, local cubes 0..127 are inside and 128 is not.
    /// </summary>
    public bool ContainsCoords(long x, long y, long z)
    {
        x -= mArrayOffsetX;
        y -= mArrayOffsetY;
        z -= mArrayOffsetZ;

        return x >= 0 && y >= 0 && z >= 0 &&
            x < mnLoadDim * 16 && y < mnLoadDim * 16 && z < mnLoadDim * 16;
    }

    /// <summary>
    /// Each build shape uses its own overlap test. Any other command is treated as a single cube at
    /// the order's position.
    /// </summary>
    public bool ContainsNetworkOrder(NetworkBuildOrder order)
    {
        switch (order.mCommandType)
        {
            case NetworkBuildCommand.Cube:
                return ContainsCubeOrder(order);
            case NetworkBuildCommand.Sphere:
                return ContainsSphereOrder(order);
            case NetworkBuildCommand.Cylinder:
                return ContainsCylinderOrder(order);
            default:
                return ContainsCoords(order.mnX, order.mnY, order.mnZ);
        }
    }

    /// <summary>
    /// Tests whether the box centre ± the per-axis radius overlaps the frustrum. The upper
    /// comparison is inclusive, so an edge touching mnLoadDim*16 still counts.
    /// </summary>
    private bool ContainsCubeOrder(NetworkBuildOrder order)
    {
        long x = order.mnX - mArrayOffsetX;
        long y = order.mnY - mArrayOffsetY;
        long z = order.mnZ - mArrayOffsetZ;

        return x + order.mnRadiusX >= 0 && y + order.mnRadiusY >= 0 && z + order.mnRadiusZ >= 0 &&
            x - order.mnRadiusX <= mnLoadDim * 16 && y - order.mnRadiusY <= mnLoadDim * 16 && 
            z - order.mnRadiusZ <= mnLoadDim * 16;
    }

    /// <summary>
    /// Uses mnRadiusX for all three axes.
    /// </summary>
    private bool ContainsSphereOrder(NetworkBuildOrder order)
    {
        long x = order.mnX - mArrayOffsetX;
        long y = order.mnY - mArrayOffsetY;
        long z = order.mnZ - mArrayOffsetZ;

        return x + order.mnRadiusX >= 0 && y + order.mnRadiusX >= 0 && z + order.mnRadiusX >= 0 &&
            x - order.mnRadiusX <= mnLoadDim * 16 && y - order.mnRadiusX <= mnLoadDim * 16 && 
            z - order.mnRadiusX <= mnLoadDim * 16;
    }

    /// <summary>
    /// Requires the segment at the centre to be marked sent (remote player frustrums only). It then
    /// applies a box test with mnRadiusX on x and z and mnRadiusY on y.
    /// </summary>
    private bool ContainsCylinderOrder(NetworkBuildOrder order)
    {
        //Check that the center is in the frustrum
        if (!WasSent(order.mnX, order.mnY, order.mnZ))
        {
            return false;
        }

        long x = order.mnX - mArrayOffsetX;
        long y = order.mnY - mArrayOffsetY;
        long z = order.mnZ - mArrayOffsetZ;

        return x + order.mnRadiusX >= 0 && y + order.mnRadiusY >= 0 && z + order.mnRadiusX >= 0 &&
            x - order.mnRadiusX <= mnLoadDim * 16 && y - order.mnRadiusY <= mnLoadDim * 16 && 
            z - order.mnRadiusX <= mnLoadDim * 16;
    }

    /// <summary>
    /// Returns true only the first time a design ID is seen by this frustrum. Repeat IDs return
    /// false.
    /// </summary>
    public bool CheckNewDesignID(int designID)
    {
        return mCustomDesignIds.Add(designID);
    }
}
