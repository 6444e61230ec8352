/*
 * Performs voxel raycasts on a dedicated lowest-priority background thread. RequestRaycast turns
 * its inputs into a RaycastRequest, enqueues it on a concurrent queue and signals an
 * AutoResetEvent. The worker takes one request per DoThreadedUpdate, steps it through the cube
 * grid in 0.1-unit increments, and stores a RaycastResult on the request before setting Executed,
 * so callers keep the returned request and poll Executed before reading mResult. Static counters
 * and flags report queue depth, peaks, timing and overload, and CleanUp stops and joins the
 * thread.
 */
using System;
using System.Threading;
using UnityEngine;
using System.Diagnostics;

public class RaycastRequest
{
    /// <summary>
    /// Absolute cube coordinates of the ray start. mStartOffset is the position inside that cube,
    /// which the marcher treats as lying between 0 and 1 on each axis.
    /// </summary>
    public long mnStartX, mnStartY, mnStartZ;

    public Vector3 mStartOffset;
    public Vector3 mDirection;
	public float mLength;
	public bool mbTravelThroughTransparency;
	public bool mbTravelThroughEntities;
	
	public RaycastResult mResult;

    /// <summary>
    /// When false, cubes with the start cube's coordinates are skipped, so a ray that begins inside
    /// a solid cube does not report that cube.
    /// </summary>
    public bool mbHitStartCube = true;
	
	/// <summary>
	/// Set by the worker after mResult is stored, behind a memory barrier; read mResult only once
	/// this is true.
	/// </summary>
	public bool Executed;
}

public class RaycastResult
{
	/// <summary>
	/// True when the ray reached a segment that is missing, not yet generated or destroyed;
	/// mHitLength then holds how far the ray got.
	/// </summary>
	public bool mbHitNullSegment;
	
	public bool mbHitSomething;
    public long mnHitX, mnHitY, mnHitZ;

    public Vector3 mHitOffset;
	/// <summary>
	/// Distance stepped when the hit was found, in 0.1 increments, so it can run up to one step
	/// past the cube's surface.
	/// </summary>
	public float mHitLength;

    public Segment mSegment;

    public ushort mType;
}

public class RaycastManager
{
    public const float RAYCAST_STEP = .1f;
    public static RaycastManager instance;
    /// <summary>
    /// Set by the worker when an unexpected exception ends it, so other code can see that raycasts
    /// are no longer being served.
    /// </summary>
    public static Exception ThreadCrashException = null;
	public static bool mbQuit;
    /// <summary>
    /// Filled by RequestRaycast from any thread and drained by DoThreadedUpdate on the worker.
    /// </summary>
    public ConcurrentQueue<RaycastRequest> mRequests = new ConcurrentQueue<RaycastRequest>();
    public static float AverageRayCastTime;

    Thread thread;
    AutoResetEvent ewh;
    /// <summary>
    /// Creating an instance starts the worker thread at once and replaces the static instance.
    /// </summary>
    public RaycastManager()
    {
        instance = this;
        ewh = new AutoResetEvent (false);
        thread = new Thread(new ThreadStart(InternalUpdate));
        thread.Start();
        thread.Priority = System.Threading.ThreadPriority.Lowest;
    }

	public static Stopwatch mStopWatch = new Stopwatch();
    public static int NumRayCasts = 0;
    public static int QueuedRayCasts = 0;
    public static int PeakQueuedRayCasts = 0;
    public static int RollingPeak = 0;
    public static bool mbOverloaded = false;

    /// <summary>
    /// A queue depth above this sets mbOverloaded on the next update.
    /// </summary>
    public static int MAX_QUEUED_RAYCASTS = 20000;
    /// <summary>
    /// Derives direction and length from two absolute cube positions. Both are shifted by
    /// UNIVERSE_ORIGIN_CUBES before becoming floats, which keeps the values small enough for float
    /// precision. For example, a start at origin+2 and a target at origin+5 on X, both with offset
    /// 0.5, give dir (3,0,0) and length 3.
    /// </summary>
    public RaycastRequest RequestRaycast(long x, long y, long z, Vector3 offset, long targetX, long targetY, long targetZ, Vector3 targetOffset)
    {
        Vector3 dir;
        
        Vector3 start = new Vector3 (x - UniverseAddress.UNIVERSE_ORIGIN_CUBES, y - UniverseAddress.UNIVERSE_ORIGIN_CUBES, z - UniverseAddress.UNIVERSE_ORIGIN_CUBES);
        start += offset;
        
        Vector3 target = new Vector3 (targetX - UniverseAddress.UNIVERSE_ORIGIN_CUBES, targetY - UniverseAddress.UNIVERSE_ORIGIN_CUBES, targetZ - UniverseAddress.UNIVERSE_ORIGIN_CUBES);
        target += targetOffset;
        
        dir = target - start;
        
        return RequestRaycast(x, y, z, offset, dir, dir.magnitude);
    }
    /// <summary>
    /// The direction is normalised, so maxlength alone decides how far the ray travels.
    /// </summary>
    public RaycastRequest RequestRaycast(long x, long y, long z, Vector3 offset, Vector3 direction, float maxlength)
    {
        // Only logs; the request is still queued.
        if(GameManager.mbPaused)
            UnityEngine.Debug.LogError("Warning! We don't really want raycasts during paused! Who's doing this?" + Environment.StackTrace.ToString() );
		
        RaycastRequest request = new RaycastRequest();
        request.mnStartX = x;
        request.mnStartY = y;
        request.mnStartZ = z;
        request.mStartOffset = offset;
		request.mDirection = direction.normalized;
		request.mLength = maxlength;
        
        mRequests.Enqueue(request);
        QueuedRayCasts++;
        // Wakes the worker if it is blocked waiting on the event.
        ewh.Set();

		return request;
    }

	/// <summary>
	/// Sets the quit flag and signals the event so a waiting worker wakes up to see it, then blocks
	/// until the thread exits.
	/// </summary>
	public void CleanUp()
	{
		mbQuit = true;
		ewh.Set();
		thread.Join();
	}
	
	void ExecuteRaycast(RaycastRequest request)
	{
		// Clearing the low four bits gives the segment origin on a 16-cube grid; the arithmetic
		// shift rounds toward negative infinity, so 37 gives 32 and -1 gives -16.
		long nnSegX = (request.mnStartX >> 4) << 4;
		long nnSegY = (request.mnStartY >> 4) << 4;
		long nnSegZ = (request.mnStartZ >> 4) << 4;

        Segment currentSegment = WorldScript.instance.GetSegment(nnSegX, nnSegY, nnSegZ);
        // A start inside an unavailable segment is a miss at length 0, flagged as a null-segment
        // hit.
        if (currentSegment == null || !currentSegment.mbInitialGenerationComplete || currentSegment.mbDestroyed)
		{
			MarkMiss(request);
			request.mResult.mHitLength = 0;
			request.mResult.mbHitNullSegment = true;
			return;
		}

		long currentX = request.mnStartX;
		long currentY = request.mnStartY;
		long currentZ = request.mnStartZ;
		Vector3 currentHitCheck = request.mStartOffset;
		Vector3 currentStep = request.mDirection * RAYCAST_STEP;
		
		float length = 0;
		// Each pass advances one 0.1 step, so a length of 3 takes roughly 30 steps before the
		// closing miss.
		while(true)
		{
			currentHitCheck += currentStep;
			length += RAYCAST_STEP;
			
			// This check runs before any cube test, so a cube first reached at or beyond mLength
			// is not reported.
			if (length >= request.mLength)
			{
				MarkMiss(request);
				return;
			}
			
			// Still strictly inside the current cube on every axis, so there is no new cube to
			// test yet.
			if (currentHitCheck.x > 0 && currentHitCheck.x < 1 &&
				currentHitCheck.y > 0 && currentHitCheck.y < 1 &&
				currentHitCheck.z > 0 && currentHitCheck.z < 1)
			{
				continue;
			}
			
			// correct for floating point errors
			if (currentHitCheck.x <= 0)
			{
				// Moving past 0 steps back one cube and adds 1 to the offset, and the other branch
				// mirrors it; for example, an x offset of 0.95 + 0.1 = 1.05 becomes currentX + 1
				// with offset 0.05. A step is shorter than one cube, so one carry per axis is
				// enough.
				currentX--;
				currentHitCheck.x += 1;
			}
			else if (currentHitCheck.x >= 1)
			{
				currentX++;
				currentHitCheck.x -= 1;
			}
			if (currentHitCheck.y <= 0)
			{
				currentY--;
				currentHitCheck.y += 1;
			}
			else if (currentHitCheck.y >= 1)
			{
				currentY++;
				currentHitCheck.y -= 1;
			}
			if (currentHitCheck.z <= 0)
			{
				currentZ--;
				currentHitCheck.z += 1;
			}
			else if (currentHitCheck.z >= 1)
			{
				currentZ++;
				currentHitCheck.z -= 1;
			}
			
			// requires fp corrections to be done first
			if (!request.mbHitStartCube && currentX == request.mnStartX && currentY == request.mnStartY && currentZ == request.mnStartZ)
				continue;
			
			long newSegX = (currentX >> 4) << 4;
			long newSegY = (currentY >> 4) << 4;
			long newSegZ = (currentZ >> 4) << 4;
			
			// The segment is looked up again only when the current cube crosses a 16-cube
			// boundary.
			if (newSegX != nnSegX || newSegY != nnSegY || newSegZ != nnSegZ)
			{
				nnSegX = newSegX;
				nnSegY = newSegY;
				nnSegZ = newSegZ;
				currentSegment = WorldScript.instance.GetSegment(nnSegX, nnSegY, nnSegZ);
	            if (currentSegment == null || !currentSegment.mbInitialGenerationComplete || currentSegment.mbDestroyed)
				{
					MarkMiss(request);
					// The partial distance is kept so callers can tell how far the ray got before
					// reaching unavailable terrain.
					request.mResult.mHitLength = length;
	            	request.mResult.mbHitNullSegment = true;
					return;
				}
			}
			
			ushort type = currentSegment.GetCube(currentX, currentY, currentZ);
			HUDManager.mnRaycastBlocksChecked++;
			
			// Passable cubes never stop the ray; transparent cubes and cubes with entities stop it
			// only when the matching request flag is off.
			if (CubeHelper.IsTypeConsideredPassable(type))
				continue;
			
			if (request.mbTravelThroughTransparency && CubeHelper.IsCubeTransparent(type))
				continue;
			
			if (request.mbTravelThroughEntities && CubeHelper.HasEntity(type))
				continue;
			
			// The first cube that gets past all three filters is the hit, and currentHitCheck is
			// the ray's position inside that cube.
			MarkHit(request, currentX, currentY, currentZ, currentHitCheck, currentSegment, type, length);
			return;
		}
	}

    /// <summary>
    /// Replaces request.mResult with a fresh result instead of changing an existing one.
    /// </summary>
    void MarkHit(RaycastRequest request, long x, long y, long z, Vector3 offset, Segment segment, ushort cube, float checkLength)
    {
        RaycastResult result = new RaycastResult();
        result.mbHitSomething = true;
		result.mnHitX = x;
		result.mnHitY = y;
		result.mnHitZ = z;
		result.mHitOffset = offset;
		result.mHitLength = checkLength;

        result.mType = cube;
		
		request.mResult = result;
    }
	
	/// <summary>
	/// Queues a two-unit vertical debug line from the cube centre (+0.5 on each axis) for
	/// SurvivalParticleManager.
	/// </summary>
	void RenderVerticalRay(long x, long y, long z)
	{
		Vector3 pos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(x,y,z);
		pos += new Vector3(.5f, .5f, .5f);
		
		Vector3 pos2 = pos + Vector3.up + Vector3.up;
		
		Vector8 v8 = new Vector8();
		v8.x = pos.x;
		v8.y = pos.y;
		v8.z = pos.z;
		v8.d = 0;
		v8.a = pos2.x;
		v8.b = pos2.y;
		v8.c = pos2.z;
		v8.d = 0;
		SurvivalParticleManager.mDebugRayCasts.Enqueue(v8);
	}
	
	/// <summary>
	/// Queues the whole requested ray, from start to start plus direction × length, as a debug
	/// line, whatever it hit.
	/// </summary>
	public void RenderDebugRay( RaycastRequest lRequest )
	{
		Vector3 pos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(lRequest.mnStartX, lRequest.mnStartY, lRequest.mnStartZ);
		pos += lRequest.mStartOffset;
		
		Vector3 pos2 = pos + ( lRequest.mDirection * lRequest.mLength );
		
		Vector8 v8 = new Vector8();
		v8.x = pos.x;
		v8.y = pos.y;
		v8.z = pos.z;
		v8.d = 0;
		v8.a = pos2.x;
		v8.b = pos2.y;
		v8.c = pos2.z;
		v8.d = 0;
		SurvivalParticleManager.mDebugRayCasts.Enqueue(v8);
	}

    /// <summary>
    /// Only sets mbHitSomething to false; callers that need mHitLength or mbHitNullSegment set them
    /// afterwards.
    /// </summary>
    void MarkMiss(RaycastRequest request)
    {
        RaycastResult result = new RaycastResult();
        result.mbHitSomething = false;

        request.mResult = result;
    }

    /// <summary>
    /// Handles at most one request per call and returns whether the queue was non-empty when
    /// counted; false lets the worker block on the event.
    /// </summary>
    public bool DoThreadedUpdate()
    {
        int count = mRequests.Count;
        if (count > MAX_QUEUED_RAYCASTS)
            mbOverloaded = true;
        else
            mbOverloaded = false;
        if (count > PeakQueuedRayCasts)
            PeakQueuedRayCasts = count;

        // RollingPeak jumps to the current depth and drops by one on each busy call, so it decays
        // after a burst, while PeakQueuedRayCasts never falls.
        if (count > RollingPeak)
            RollingPeak = count;
        if (count > 0)
        {
            RollingPeak--;
            RaycastRequest work;
            float i = (float)mStopWatch.Elapsed.TotalMilliseconds;
            float i2 = 0;
            // The stopwatch is reset only when the worker goes idle, so the elapsed time read
            // below is the total busy time since then, not the cost of one cast.
            mStopWatch.Start();
            if (mRequests.TryDequeue(out work))
            {
                ExecuteRaycast(work);
                // Makes the result written by ExecuteRaycast visible to other threads before they
                // can see Executed as true.
                Thread.MemoryBarrier();
                work.Executed = true;
                mStopWatch.Stop();
            }
            else
                Thread.Sleep(1);
            mStopWatch.Stop();
            i2 = (float)mStopWatch.Elapsed.TotalMilliseconds;
            // Moving average with a weight of 1/32: starting from 0, a reading of 32 ms gives 1.
            AverageRayCastTime += (i2 - AverageRayCastTime) / 32;
            // Above one second the manager reports overload but still returns true, so the loop
            // keeps working.
            if (AverageRayCastTime > 1000)
            {
                mbOverloaded = true;
                return true;
            }
            return true;
        }
        else
            return false;
    }
    /// <summary>
    /// Worker loop: process requests while any are queued; otherwise reset the timing and block on
    /// the event until RequestRaycast or CleanUp signals it. mbQuit is checked after each pass.
    /// </summary>
    public void InternalUpdate()
    {
        thread.Priority = System.Threading.ThreadPriority.Lowest;
        try
        {
            UnityEngine.Debug.Log("Raycast Manager thread started");
            while (!mbQuit)
            {
                if (!DoThreadedUpdate())
                {
                    mStopWatch.Reset();
                    ewh.WaitOne();
                }
            }
        }
		catch (ThreadAbortException e)
	    {
	    	UnityEngine.Debug.Log("Raycast Manager thread killed with FIRE.");
	    }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("Exception in Raycast Manager thread");
            UnityEngine.Debug.LogException(e);
            ThreadCrashException = e;
        }
        UnityEngine.Debug.Log("Raycast Manager thread ending");
    }
}
