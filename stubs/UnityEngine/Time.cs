// Stands in for the engine's Time: frame time, delta time, the fixed step and the time scale. The values are
// written by the player loop on the main thread and may be read from any thread.
using System.Diagnostics;

namespace UnityEngine
{
	public class Time
	{
		internal static volatile float mrTime, mrDeltaTime, mrFixedTime;
		static volatile float mrFixedDeltaTime = 0.02f, mrTimeScale = 1f;
		[System.ThreadStatic] internal static bool mbInFixed;
		static Stopwatch msClock = Stopwatch.StartNew();
		static double mrLastReal;

		public static float time { get { return mbInFixed ? mrFixedTime : mrTime; } }
		public static float deltaTime { get { return mbInFixed ? mrFixedDeltaTime * mrTimeScale : mrDeltaTime; } }
		public static float fixedTime { get { return mrFixedTime; } }
		public static float fixedDeltaTime { get { return mrFixedDeltaTime; } set { mrFixedDeltaTime = value; } }
		public static float timeScale { get { return mrTimeScale; } set { mrTimeScale = value; } }

		internal static void Restart()
		{
			mrTime = 0f; mrDeltaTime = 0f; mrFixedTime = 0f; mrTimeScale = 1f;
			mrLastReal = msClock.Elapsed.TotalSeconds;
		}

		// The frame's delta is the real time since the last frame, at most a third of a second, times the scale.
		internal static void BeginFrame()
		{
			double lrNow = msClock.Elapsed.TotalSeconds;
			float lrDelta = (float)System.Math.Min(lrNow - mrLastReal, 1.0 / 3.0) * mrTimeScale;
			mrLastReal = lrNow;
			mrDeltaTime = lrDelta;
			mrTime = mrTime + lrDelta;
		}
	}
}
