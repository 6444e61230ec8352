using System;
using System.Threading;
using System.Diagnostics;

/// <summary>
/// Owns the background mob loop. The constructor starts the thread at once, so instance is set
/// before the loop runs.
/// </summary>
public class MobUpdateThread
{
	public static MobUpdateThread instance = null;

	public const float UPDATE_PERIOD = 333.0f; // 3RHz

	public static Exception ThreadCrashException = null;

	public Thread mThread; // The thread for mob updates

	public static float WatchDogTimer = 0.0f; // used to make sure the thread is alive and has not crashed

	public static bool mbQuit = false; // set to true to end the thread
	public static float TimeStep = 1.0f;

	// The time it took to update (In milliseconds)
	public float mrPreviousUpdateTime = 0.0f;
	public static float mrPreviousUpdateTimeStep = 0.0f;

	public static bool mbUpdateRunningSlowly = false;
	public static int mnThreadedUpdates = 0;

	public float mrTargetUpdateMS = UPDATE_PERIOD;
	public MobSpawnManager mMobSpawnManager;

	// constructor ///////////////////////////////////////
	public MobUpdateThread()
	{
		instance = this;
		mThread = new Thread(InternalUpdate);
		mThread.Start();
	}

	/// <summary>
	/// END the thread and wait for it to be dead.
	/// </summary>
	public void CleanUp()
	{
		mbQuit = true;
		mThread.Join();
	}

	void DoThreadedUpdate()
	{
		mMobSpawnManager.Update();
		MobManager.instance.MobUpdate();
	}

	// main update loop //////////////////////////////////
	public void InternalUpdate()
	{
		mMobSpawnManager = new MobSpawnManager();

		Stopwatch sw = new Stopwatch();
		try
		{
			UnityEngine.Debug.Log("Mob Update thread started");


			while (mbQuit == false)
			{
				WatchDogTimer = 0;
				// While paused, the watchdog is still reset but no update or timing happens.
				if (GameManager.mbPaused)
				{
					System.Threading.Thread.Sleep (100);
					continue;
				}

				mnThreadedUpdates++;
				sw.Reset ();
				sw.Start ();
				DoThreadedUpdate ();
				sw.Stop ();
				mrPreviousUpdateTime = (float)sw.Elapsed.TotalMilliseconds;
				// Caps a stalled update at one second so TimeStep never exceeds about 3.
				if (mrPreviousUpdateTime > 1000f)
				{
					mrPreviousUpdateTime = 1000f;
				}

				// Sleeps out the rest of the period. When an update overruns, the measured time
				// becomes the step instead. For example, a 500 ms update gives TimeStep 500/333,
				// about 1.5.
				float lrTargetDelay = mrTargetUpdateMS;
				int nDelay = (int)( mrTargetUpdateMS - mrPreviousUpdateTime );
				if (nDelay >= 0)
				{
					System.Threading.Thread.Sleep (nDelay);
					mbUpdateRunningSlowly = false;
				}
				else
				{
					UnityEngine.Debug.Log ("WARNING! Mob Update TOOK" + nDelay + " TOO LONG TO UPDATE!");
					lrTargetDelay = mrPreviousUpdateTime;
					mbUpdateRunningSlowly = true;
				}

				mrPreviousUpdateTimeStep = lrTargetDelay / 1000f;
				TimeStep = lrTargetDelay / mrTargetUpdateMS;
				HUDManager.MobUpdateLoad = mrPreviousUpdateTime / mrTargetUpdateMS;

				if (HUDManager.MobUpdateLoad > HUDManager.PeakMobUpdateLoad)
				{
					HUDManager.PeakMobUpdateLoad = HUDManager.MobUpdateLoad;
				}
			}
		}
		catch (System.Threading.ThreadAbortException)
		{
			// ignore - just killing this thread and all is well
			UnityEngine.Debug.Log ("Mob Update thread killed with FIRE.");
		}
		catch (System.Exception exc)
		{
			UnityEngine.Debug.LogError ("Exception in Mob Update thread");
			UnityEngine.Debug.LogException (exc);
			ThreadCrashException = exc;
		}
		// Runs after a clean quit or a crash, so spawn state is saved either way.
		mMobSpawnManager.RequestSave ();
		UnityEngine.Debug.Log("Mob Update thread ending");
	}
}
