/*
 * Runs the fluid simulation on its own thread. InternalUpdate calls DoThreadedUpdate in a loop,
 * times each pass, and sleeps for whatever is left of mrTargetUpdateMS. Each pass walks
 * SegmentManagerThread's world frustrums and then its machine frustrums, ticks the SegmentFluid of
 * every eligible segment, and reports the fluid total to HUDManager. Timing results go into static
 * fields that fluid code reads, such as mrPreviousUpdateTimeStep. The static mbQuit flag ends the
 * loop; CleanUp sets it and then waits for the thread to finish.
 */
using System;
using UnityEngine;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using Debug = UnityEngine.Debug;

public class FluidManager
{
    public Thread mUpdateThread;
    /// <summary>
    /// Reset to zero at the start of every loop pass in InternalUpdate.
    /// </summary>
    public static float WatchDogTimer = 0f;
    /// <summary>
    /// Holds the exception that ended InternalUpdate, other than a thread abort. It stays null
    /// while the loop runs normally.
    /// </summary>
    static public Exception ThreadCrashException = null;
    /// <summary>
    /// Static, so it is shared by every instance. Once it is true, InternalUpdate exits after its
    /// current pass, and this class never sets it back to false.
    /// </summary>
    public static bool mbQuit = false;
    /// <summary>
    /// Ratio of the time step used to the target period. It is 1 when a pass fits in the target; a
    /// 500 ms pass against 333 ms gives about 1.5.
    /// </summary>
    public static float TimeStep;
    public float mrTargetUpdateMS = 333f;
    /// <summary>
    /// Duration of the last pass in milliseconds, capped at 1000.
    /// </summary>
    public float mrPreviousUpdateTime = 0f;
    /// <summary>
    /// The step used, in seconds. SegmentFluid adds it to mrDirtyTime on every tick.
    /// </summary>
    public static float mrPreviousUpdateTimeStep = 0f;
    /// <summary>
    /// True when the last pass took longer than the target period.
    /// </summary>
    public static bool mbUpdateRunningSlowly = false;

    public static int mnThreadedUpdates = 0;
    public static int mnFluidTicks = 0;
    public static int mnSegmentsExamined = 0;
    public static int mnSegmentsUpdated = 0;
    /// <summary>
    /// Sum of every pressure byte in all visited segments, sleeping ones included. It is rebuilt on
    /// each pass.
    /// </summary>
    int mnFluidInSim = 0;

    /// <summary>
    /// Sets the quit flag, then gives the loop up to 10000 ms to finish its current pass before
    /// aborting it. Thread.Join throws ThreadStateException for a thread that was never started;
    /// that exception is caught here.
    /// </summary>
    public void CleanUp()
    {
        mbQuit = true;
        if (mUpdateThread != null)
        {
            try
            {
                if (!mUpdateThread.Join(10000))
                {
                    mUpdateThread.Abort();
                    Debug.Log("Failed to close LF GP thread, aborting");
                }
            }
            catch (System.Threading.ThreadStateException e)
            {

            }
        }
        // Cleared whether the thread joined, was aborted, or was never started.
        mUpdateThread = null;
    }
    void DoThreadedUpdate()
    {
        if (!GameState.GameStarted)
        {
            return;
        }
        // In any other state nothing is ticked, and the HUD receives the total left over from the
        // last active pass.
        if (GameState.State == GameStateEnum.LoadingWorld || GameState.State == GameStateEnum.Playing)
        {
            mnFluidInSim = 0;

            mnFluidTicks += 1;

            //Profile
            mnSegmentsExamined = 0;
            mnSegmentsUpdated = 0;

            // These early returns come after mnFluidInSim is reset to zero but before the HUD
            // write at the end, so the HUD keeps its previous value.
            if (SegmentManagerThread.instance == null)
            {
                return;
            }
            if (SegmentManagerThread.instance.mWorldFrustrums == null)
            {
                return;
            }

            for (int f = 0; f < SegmentManagerThread.instance.mWorldFrustrums.Count; f++)
            {
                // The try surrounds a whole frustrum. An exception abandons that frustrum's
                // remaining segments, but the loop carries on with the next frustrum.
                try
                {
                    WorldFrustrum lFrustrum = SegmentManagerThread.instance.mWorldFrustrums[f];
                    for (int i = 0; i < lFrustrum.maSegments.Length; i++)
                    {

                        mnSegmentsExamined += 1;
                        Segment s = lFrustrum.maSegments[i];
                        if (s == null)
                        {
                            continue;
                        }
                        if (!s.mbInitialGenerationComplete)
                        {
                            continue;
                        }
                        if (s.mbIsEmpty)
                        {
                            continue;
                        }
                        if (s.mbDestroyed)
                        {
                            continue;
                        }
                        // A segment seen by several frustrums is only processed through the one
                        // recorded as its master. This stops it being ticked once for each
                        // frustrum that sees it.
                        if (s.mMasterFrustrum != lFrustrum)
                        {
                            continue;
                        }

                        //Profile
                        mnFluidInSim += s.mFluid.CountFluid();
                        // Only awake grids are ticked. AddFluid wakes a grid, and a tick that
                        // moves nothing puts it back to sleep.
                        if (s.mFluid.mbInitialised && !s.mFluid.mbFluidAsleep)
                        {
                            s.mFluid.DoThreadedTick();

                            mnSegmentsUpdated += 1;
                        }
                    }
                }
                catch (Exception e)
                {

                }

            }

            // Same filters as above, applied to machine frustrums, which keep their segments in a
            // list instead of an array.
            for (int f = 0; f < SegmentManagerThread.instance.mMachineFrustrums.Count; f++)
            {
                try
                {
                    MachineFrustrum lFrustrum = SegmentManagerThread.instance.mMachineFrustrums[f];
                    for (int i = 0; i < lFrustrum.mSegments.Count; i++)
                    {
                        mnSegmentsExamined += 1;
                        Segment s = lFrustrum.mSegments[i];
                        if (s == null)
                        {
                            continue;
                        }
                        if (!s.mbInitialGenerationComplete)
                        {
                            continue;
                        }
                        if (s.mbIsEmpty)
                        {
                            continue;
                        }
                        if (s.mbDestroyed)
                        {
                            continue;
                        }
                        if (s.mMasterFrustrum != lFrustrum)
                        {
                            continue;
                        }

                        //Profile
                        mnFluidInSim += s.mFluid.CountFluid();
                        if (s.mFluid.mbInitialised && !s.mFluid.mbFluidAsleep)
                        {
                            s.mFluid.DoThreadedTick();

                            mnSegmentsUpdated += 1;
                        }
                    }
                }
                catch (Exception e)
                {

                }

            }
        }
        HUDManager.FluidCount = mnFluidInSim;

    }
    /// <summary>
    /// Thread body. Each pass resets the watchdog, runs one update, and then either sleeps or
    /// records that it overran the target.
    /// </summary>
    public void InternalUpdate()
    {
        Stopwatch lStopWatch = new Stopwatch();

        try
        {
            Debug.Log("Fluid thread started");
            while (!mbQuit)
            {
                mnThreadedUpdates += 1;
                WatchDogTimer = 0f;
                lStopWatch.Reset();
                lStopWatch.Start();
                DoThreadedUpdate();
                lStopWatch.Stop();
                // Capped at 1000 ms, so a single stall cannot inflate the time step without limit.
                mrPreviousUpdateTime = (float)lStopWatch.Elapsed.TotalMilliseconds;
                if (mrPreviousUpdateTime > 1000f)
                {
                    mrPreviousUpdateTime = 1000f;
                }
                float lrTimeStepMS = mrTargetUpdateMS;
                // With a 333 ms target, a 100 ms pass sleeps 233 ms and TimeStep is 1. A 500 ms
                // pass gives -167, so there is no sleep, the step is 500 ms,
                // mrPreviousUpdateTimeStep is 0.5 and TimeStep is about 1.5. A 5000 ms pass is
                // clamped to 1000, giving a TimeStep of about 3.
                int lnWaitTime = (int)(mrTargetUpdateMS - mrPreviousUpdateTime);
                if (lnWaitTime >= 0)
                {
                    Thread.Sleep(lnWaitTime);
                    mbUpdateRunningSlowly = false;
                }
                else
                {
                    //We have to update slowly as we couldn't keep up :(
                    Debug.Log("WARNING! " + "FLUID" + " THREAD TOOK" + lnWaitTime + " TOO LONG TO UPDATE!");
                    lrTimeStepMS = mrPreviousUpdateTime;
                    mbUpdateRunningSlowly = true;
                }
                mrPreviousUpdateTimeStep = lrTimeStepMS / 1000f;
                TimeStep = lrTimeStepMS / mrTargetUpdateMS;
                // Fraction of the target period spent working, for example 100 / 333 ≈ 0.3. It
                // rises above 1 when the pass overruns.
                HUDManager.FluidSimLoad = mrPreviousUpdateTime / mrTargetUpdateMS;

            }
        }
        catch (ThreadAbortException e)
        {
            //not an error
            Debug.Log("Fluid thread killed with FIRE.");
        }
        catch (Exception e)
        {
            Debug.LogError("Exception in Fluid thread");
            Debug.LogException(e);
            // The loop has already exited at this point, so the fluid thread stops after any
            // unhandled exception.
            ThreadCrashException = e;
        }
        Debug.Log("Fluid thread ending");
    }
}
