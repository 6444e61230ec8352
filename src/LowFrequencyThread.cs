/*
 * Runs the game's slow update tick on its own background thread, aiming for 5 updates a second.
 * The constructor starts the thread at once. InternalUpdate then loops until the static quit flag
 * is set: it calls DoThreadedUpdate, times the call, and sleeps for whatever is left of the 200 ms
 * budget. DoThreadedUpdate calls each manager's low-frequency update in a fixed order and records
 * how long each one took. Timing, load and crash results go into static fields that the main
 * thread reads, and CleanUp stops the loop.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;


public class LowFrequencyThread
{
    public const float UpdateFrequency = 5.0f; // If running at target rate, this is the hz of the low frequency thread
    /// <summary>
    /// 1000 / 5 gives a budget of 200 ms per update.
    /// </summary>
    public const float UpdateMS = 1000.0f / UpdateFrequency;    // The ms target for the low frequency thread

    public Thread mUpdateThread = null;

    /// <summary>
    /// The loop sets this back to zero at the start of every iteration, and nothing else in this
    /// class changes it.
    /// </summary>
    public static float WatchDogTimer = 0f;
    /// <summary>
    /// This flag is static, so one flag serves every instance. CleanUp sets it, and the loop checks
    /// it before each iteration.
    /// </summary>
    public static bool mbQuit;

    /// <summary>
    /// As a worked example, a 200 ms update gives 1.0, and a slow 400 ms update gives 2.0.
    /// </summary>
    public static float TimeStep;            // this is how long the last update took with respect to the update target
    public static float mrPreviousUpdateTimeInMS;
    public static float mrPreviousUpdateTimeStep;
    public static bool mbUpdateRunningSlowly = false;
    public float mrTargetUpdateMS = UpdateMS;   // this is target update frequency

    /// <summary>
    /// This counts loop iterations, including those where DoThreadedUpdate returns early without
    /// doing any work.
    /// </summary>
    public static int mnThreadedUpdates = 0;

    
    public LowFrequencyThread()
    {
        // The thread starts in the constructor, so no separate start call is needed.
        mUpdateThread = new Thread(InternalUpdate);
        mUpdateThread.Start();
        SM_LFU = new Stopwatch();
        GM_LFU = new Stopwatch();
        IJ_LFU = new Stopwatch();
        OMM_LFU = new Stopwatch();
        SU_LFU = new Stopwatch();
        IM_LFU = new Stopwatch();
        MOD_LFU = new Stopwatch();
    }

    Stopwatch SM_LFU;
    Stopwatch GM_LFU;
    Stopwatch IJ_LFU;
    Stopwatch OMM_LFU;
    Stopwatch SU_LFU;
    Stopwatch IM_LFU;
    Stopwatch MOD_LFU;
    // Stats shared with main thread
    public static float mr_SM_LFU = 0f;
    public static float mr_GM_LFU = 0f;
    public static float mr_IJ_LFU = 0f;
    public static float mr_OMM_LFU = 0f;
    public static float mr_SU_LFU = 0f;
    public static float mr_IM_LFU = 0f;
    public static float mr_MOD_LFU = 0f;

    public static Exception ThreadCrashException = null;

    /// <summary>
    /// Waits up to 10 s for the loop to see the quit flag, then aborts the thread if it is still
    /// running. A ThreadStateException from Join or Abort is caught and ignored, and the reference
    /// is cleared in every case.
    /// </summary>
    public void CleanUp()
    {
        mbQuit = true;
        try
        {
            if( !mUpdateThread.Join(10000) )
            {
                mUpdateThread.Abort();
                Debug.Log("Failed to close LF GP thread, aborting");
            }
        }
        catch (ThreadStateException)
        {

        }

        mUpdateThread = null;
    }

    /// <summary>
    /// Does nothing until the game has started or unless it is loading or playing. While paused it
    /// sleeps 100 ms, and the outer loop then sleeps the rest of the budget as well. On a server
    /// with no segment manager it returns early and skips every other manager for that tick. Each
    /// timer is started, read and reset around a single call, so each mr_ field holds only the
    /// latest duration. A skipped section keeps its old value.
    /// </summary>
    void DoThreadedUpdate()
    {
        if (!GameState.GameStarted)
        {
            return;
        }

        if (GameState.State == GameStateEnum.LoadingWorld ||
            GameState.State == GameStateEnum.Playing)
        {
            if (GameManager.mbPaused)
            {
                Thread.Sleep(100);
                return;
            }

            if (WorldScript.mbIsServer)
            {
                if (SegmentManagerThread.instance == null)
                {
                    Debug.LogWarning("SegmentManagerThread.instance null; were we quitting?");
                    return;
                }
                else
                {
                    SM_LFU.Start();
                    SegmentManagerThread.instance.LowFrequencyUpdate();
                    mr_SM_LFU = (float)SM_LFU.Elapsed.TotalMilliseconds;
                    SM_LFU.Reset();
                }
            }
            GM_LFU.Start();
            GameManager.instance.LowFrequencyUpdate();
            mr_GM_LFU = (float)GM_LFU.Elapsed.TotalMilliseconds;
            GM_LFU.Reset();
            IJ_LFU.Start();
            GameManager.instance.mInjectionManager.LowFrequencyUpdate();
            mr_IJ_LFU = (float)IJ_LFU.Elapsed.TotalMilliseconds;
            IJ_LFU.Reset();

            // This is the only manager call here that is not timed, and it is skipped when there
            // is no instance.
            if (CustomObjectManager.instance != null)
            {
                CustomObjectManager.instance.LowFrequencyUpdate();
            }
            OMM_LFU.Start();
            OldMobManagerScript.instance.LowFrequencyUpdate();
            mr_OMM_LFU = (float)OMM_LFU.Elapsed.TotalMilliseconds;
            OMM_LFU.Reset();
            SU_LFU.Start();
            WorldScript.instance.mSegmentUpdater.LowFrequencyUpdate();
            mr_SU_LFU = (float)SU_LFU.Elapsed.TotalMilliseconds;
            SU_LFU.Reset();
            IM_LFU.Start();
            ItemManager.instance.LowFrequencyUpdate();
            mr_IM_LFU = (float)IM_LFU.Elapsed.TotalMilliseconds;
            IM_LFU.Reset();
            MOD_LFU.Start();
            ModManager.instance.SendLowFrequencyUpdate();
            mr_MOD_LFU = (float)MOD_LFU.Elapsed.TotalMilliseconds;
            MOD_LFU.Reset();
           
        }
    }

    
    public void InternalUpdate()
    {
        System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
        try
        {
            Debug.Log("LF GP thread started");

            while (mbQuit == false)
            {
                mnThreadedUpdates += 1;

                WatchDogTimer = 0f;

                // The wall-clock DateTime pair is used only on a headless server. It checks the
                // Stopwatch figure, and a line is printed when the two differ by more than 20 ms
                // or when the elapsed time is negative.
                DateTime StartDT = System.DateTime.Now;
                watch.Reset();
                watch.Start();
                DoThreadedUpdate();
                watch.Stop();
                DateTime EndDT = System.DateTime.Now;
                mrPreviousUpdateTimeInMS = (float)watch.Elapsed.TotalMilliseconds;

                TimeSpan DT = EndDT - StartDT;

                if (PersistentSettings.mbHeadlessServer)
                {
                    if (DT.TotalMilliseconds < 0.0)
                    {
                        Console.WriteLine("Error, timestep for LFGP was apparently " + DT.TotalMilliseconds.ToString("F2"));
                    }
                    float gpDelta = (float)DT.TotalMilliseconds - mrPreviousUpdateTimeInMS;
                    if (gpDelta < -20f || gpDelta > 20f)
                    {
                        Console.WriteLine("DT Delta : " + DT.TotalMilliseconds.ToString("F2") + ".LFGP : " + mrPreviousUpdateTimeInMS);
                    }
                }

                //  do not go under 1fps
                //  Physics timestep stability works up to about 4x, so running at a very slow rate will still be stable (but obviously
                // you will be rendering and playing, so no good for SP
                if ( mrPreviousUpdateTimeInMS > 1000f)
                {
                    // Caps the measured time at 1000 ms, so TimeStep can reach at most 5.0 and the
                    // load figure at most 5.0.
                    mrPreviousUpdateTimeInMS = 1000f;
                }

                // How long we're targeting
                float TargetTimestep = mrTargetUpdateMS;
                // A 150 ms update sleeps 50 ms, while a 260 ms update gives -60 and takes the slow
                // branch. Casting to int truncates toward zero, so 199.7 ms gives 0 and counts as
                // on time.
                int nSleepTime = (int)(mrTargetUpdateMS - mrPreviousUpdateTimeInMS);

                if (nSleepTime >= 0)
                {
                    Thread.Sleep((int)nSleepTime);
                    mbUpdateRunningSlowly = false;
                }
                else
                {
                    nSleepTime = -nSleepTime;   // flip sign for printouts

                    // Are we behind on our updates?
                    Debug.Log("************************************************************");
                    Debug.Log("WARNING! LF GP TOOK" + nSleepTime + " MS TOO LONG TO UPDATE!");
                    Debug.Log("Segment Manager took " + mr_SM_LFU.ToString("F2") + "ms");
                    Debug.Log("Gameplay Manager took " + mr_GM_LFU.ToString("F2") + "ms");
                    Debug.Log("Injection Manager took " + mr_IJ_LFU.ToString("F2") + "ms");
                    Debug.Log("Old Mob Manager took " + mr_OMM_LFU.ToString("F2") + "ms");
                    Debug.Log("Segment Updater took " + mr_SU_LFU.ToString("F2") + "ms");
                    Debug.Log("-Fluid took " + SegmentUpdater.LastFluidMS.ToString("F2") + "ms");
                    Debug.Log("-Item took " + SegmentUpdater.LastItemMS.ToString("F2") + "ms");
                    Debug.Log("-Machines took " + SegmentUpdater.LastMachinesMS.ToString("F2") + "ms");

                    DumpOutMachineState();

                    Debug.Log("Item Manager took " + mr_IM_LFU.ToString("F2") + "ms");
                    Debug.Log("Mod Manager took " + mr_MOD_LFU.ToString("F2") + "ms");

                    Debug.Log("************************************************************");


                    // When behind, the step uses the actual time. For example, 260 ms gives
                    // mrPreviousUpdateTimeStep 0.26 and TimeStep 1.3, whereas an on-time update
                    // gives 0.2 and 1.0.
                    TargetTimestep = mrPreviousUpdateTimeInMS;                 
                    mbUpdateRunningSlowly = true;
                }

                mrPreviousUpdateTimeStep = TargetTimestep / 1000.0f;
                TimeStep = TargetTimestep / mrTargetUpdateMS; // got to normalize this by the target fps time

                // For example, 150 ms out of 200 reports a load of 0.75.
                HUDManager.LowFrequencyLoad = mrPreviousUpdateTimeInMS / mrTargetUpdateMS;
            }

        }

        catch (ThreadAbortException)
        {
            // Reached when CleanUp has to abort the thread.
            Debug.Log("LF Gameplay thread killed with FIRE.");
        }

        catch (Exception e)
        { 
            // Any other exception ends the loop for good. Storing the exception is the only signal
            // the main thread gets.
            Debug.LogError("Exception in LF Gameplay thread");
            Debug.LogException(e);
            if (PersistentSettings.mbHeadlessServer)
            {
                Console.ForegroundColor = System.ConsoleColor.Red;
                Console.WriteLine(" ******************************************************************** ");
                Console.WriteLine(e.Message + "\n" + e.InnerException);
                Console.WriteLine(" ******************************************************************** ");
            }

            ThreadCrashException = e; // if the thread dies, the main thread will pick this up and declare the game dead
        }
        Debug.Log("Low frequency Gameplay thread ending");
    }
    /// <summary>
    /// Walks entity type indices 0 to 99 in the SegmentUpdater readback arrays. It logs only the
    /// types with a nonzero count, showing the count, the index cast to eSegmentEntity, and its ms.
    /// </summary>
    private void DumpOutMachineState()
    {
        for (int i = 0; i < 100; i++)
        {
            // Dump out machine states if we're laggy.
            if (SegmentUpdater.NumEntities_Readback[i] > 0)
            {
                string txt = (i) + ":" + SegmentUpdater.NumEntities_Readback[i] + "x" + ((eSegmentEntity)i).ToString() + " " + SegmentUpdater.EntityMS[i] + "ms";

                Debug.Log(txt);
            }
        }
    }
}
