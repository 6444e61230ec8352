// Stands in for the engine's player loop: runs the frames (Start, FixedUpdate, Update, Invoke, LateUpdate,
// OnGUI, end-of-frame Destroy, pending level loads, OnApplicationQuit); a script callback that throws is logged and
// the frame goes on. The host (Player.exe) and the tests drive it through this class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
	public static class PlayerLoop
	{
		static List<MonoBehaviour> msBehaviours = new List<MonoBehaviour>();
		static List<MonoBehaviour> msUnstarted = new List<MonoBehaviour>();
		internal static HashSet<MonoBehaviour> msInvoking = new HashSet<MonoBehaviour>();
		static List<KeyValuePair<Object, float>> msPendingDestroy = new List<KeyValuePair<Object, float>>();
		static string msPendingLevel;
		static AsyncOperation msPendingLevelOp;
		internal static volatile bool mbQuitRequested;
		static bool mbQuitDone;

		public static void LoadFirstLevel(string name)
		{
			Time.Restart();
			LevelLoader.Load(name);
		}

		public static bool Step()
		{
			if (mbQuitDone) return false;
			Time.BeginFrame();
			RunStarts();
			while (Time.fixedDeltaTime > 0f && Time.mrFixedTime + Time.fixedDeltaTime <= Time.mrTime)
			{
				Time.mrFixedTime += Time.fixedDeltaTime;
				Time.mbInFixed = true;
				foreach (MonoBehaviour mb in msBehaviours.ToArray()) if (Runs(mb)) Call(mb, MonoBehaviour.Messages(mb).mFixedUpdate);
				Time.mbInFixed = false;
			}
			foreach (MonoBehaviour mb in msBehaviours.ToArray()) if (Runs(mb)) Call(mb, MonoBehaviour.Messages(mb).mUpdate);
			RunInvokes();
			foreach (MonoBehaviour mb in msBehaviours.ToArray()) if (Runs(mb)) Call(mb, MonoBehaviour.Messages(mb).mLateUpdate);
			// OnGUI is called once per frame here, while Unity calls it several times per frame,
			// once for each GUI event such as layout and repaint.
			foreach (MonoBehaviour mb in msBehaviours.ToArray()) if (Runs(mb)) Call(mb, MonoBehaviour.Messages(mb).mOnGUI);
			RunDestroys();
			if (msPendingLevel != null)
			{
				string lLevel = msPendingLevel;
				AsyncOperation lOp = msPendingLevelOp;
				msPendingLevel = null; msPendingLevelOp = null;
				LevelLoader.Load(lLevel);
				if (lOp != null) lOp.mbDone = true;
			}
			msBehaviours.RemoveAll(mb => mb.mbDestroyed);
			if (mbQuitRequested)
			{
				foreach (MonoBehaviour mb in msBehaviours.ToArray())
					if (!mb.mbDestroyed && mb.mbAwoken) Call(mb, MonoBehaviour.Messages(mb).mOnApplicationQuit);
				DestroyAll();
				mbQuitDone = true;
				return false;
			}
			return true;
		}

		public static int Run(string firstLevel)
		{
			LoadFirstLevel(firstLevel);
			Stopwatch lClock = Stopwatch.StartNew();
			double lrNext = 0;
			while (Step())
			{
				int lnRate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
				lrNext += 1000.0 / lnRate;
				double lrNow = lClock.Elapsed.TotalMilliseconds;
				if (lrNext > lrNow) System.Threading.Thread.Sleep((int)(lrNext - lrNow));
				else lrNext = lrNow;
			}
			return 0;
		}

		static void DestroyAll()
		{
			foreach (GameObject go in new List<GameObject>(GameObject.msAll))
				if (!go.mbDestroyed && go.transform.mParent == null) Object.DestroyNow(go);
		}

		// ---- Behaviours
		internal static void Register(MonoBehaviour mb) { msBehaviours.Add(mb); msUnstarted.Add(mb); }

		static bool Runs(MonoBehaviour mb) { return mb.mbStarted && !mb.mbDestroyed && mb.mbEnabled && mb.mGameObject.activeInHierarchy; }

		// Start runs once, before the first Update, for each awake, enabled behaviour on an active object.
		static void RunStarts()
		{
			for (int lnPass = 0; lnPass < 10 && msUnstarted.Count > 0; lnPass++)
			{
				MonoBehaviour[] la = msUnstarted.ToArray();
				msUnstarted.Clear();
				bool lbStarted = false;
				foreach (MonoBehaviour mb in la)
				{
					if (mb.mbDestroyed) continue;
					if (!mb.mbAwoken || !mb.mbEnabled || !mb.mGameObject.activeInHierarchy) { msUnstarted.Add(mb); continue; }
					mb.mbStarted = true;
					lbStarted = true;
					Call(mb, MonoBehaviour.Messages(mb).mStart);
				}
				if (!lbStarted) break;
			}
		}

		internal class InvokeEntry { public string mMethod; public float mrDue, mrRepeat; }

		static void RunInvokes()
		{
			if (msInvoking.Count == 0) return;
			foreach (MonoBehaviour mb in new List<MonoBehaviour>(msInvoking))
			{
				if (mb.mbDestroyed) { msInvoking.Remove(mb); continue; }
				foreach (InvokeEntry e in mb.mInvokes.ToArray())
				{
					if (Time.time < e.mrDue) continue;
					if (e.mrRepeat > 0f) e.mrDue += e.mrRepeat; else mb.mInvokes.Remove(e);
					if (!SendMessageTo(mb, e.mMethod, null)) Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + e.mMethod + " couldn't be called.");
				}
				if (mb.mInvokes.Count == 0) msInvoking.Remove(mb);
			}
		}

		// ---- Destroy at the end of the frame (or when the delay has passed)
		internal static void ScheduleDestroy(Object obj, float t)
		{
			lock (msPendingDestroy) msPendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
		}

		static void RunDestroys()
		{
			List<Object> lDue = new List<Object>();
			lock (msPendingDestroy)
			{
				float lrNow = Time.time;
				msPendingDestroy.RemoveAll(p => { if (p.Value > lrNow) return false; lDue.Add(p.Key); return true; });
			}
			foreach (Object o in lDue) Object.DestroyNow(o);
		}

		// ---- Levels
		internal static AsyncOperation QueueLevel(string name)
		{
			msPendingLevel = name;
			msPendingLevelOp = new AsyncOperation();
			return msPendingLevelOp;
		}

		// ---- Calling the scripts' messages
		internal static void Call(MonoBehaviour mb, Action a)
		{
			if (a == null) return;
			try { a(); }
			catch (Exception e) { Debug.LogException(e); }
		}

		internal static bool SendMessageTo(MonoBehaviour mb, string name, object value)
		{
			MethodInfo m = Messages.Find(mb.GetType(), name, value != null);
			if (m == null) return false;
			try { m.Invoke(mb, m.GetParameters().Length == 1 ? new object[] { value } : null); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
			catch (Exception e) { Debug.LogException(e); }
			return true;
		}

		internal class Messages
		{
			public Action mAwake, mOnEnable, mStart, mUpdate, mLateUpdate, mFixedUpdate, mOnDisable, mOnDestroy, mOnApplicationQuit, mOnGUI;

			static Dictionary<Type, Dictionary<string, MethodInfo>> msCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

			public static Messages For(MonoBehaviour mb)
			{
				Type t = mb.GetType();
				return new Messages
				{
					mAwake = Bind(mb, Find(t, "Awake", false)), mOnEnable = Bind(mb, Find(t, "OnEnable", false)),
					mStart = Bind(mb, Find(t, "Start", false)), mUpdate = Bind(mb, Find(t, "Update", false)),
					mLateUpdate = Bind(mb, Find(t, "LateUpdate", false)), mFixedUpdate = Bind(mb, Find(t, "FixedUpdate", false)),
					mOnDisable = Bind(mb, Find(t, "OnDisable", false)), mOnDestroy = Bind(mb, Find(t, "OnDestroy", false)),
					mOnApplicationQuit = Bind(mb, Find(t, "OnApplicationQuit", false)),
					mOnGUI = Bind(mb, Find(t, "OnGUI", false)),
				};
			}

			static Action Bind(MonoBehaviour mb, MethodInfo m)
			{
				if (m == null || m.GetParameters().Length != 0) return null;
				if (m.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), mb, m);
				// A message that returns a value, such as an IEnumerator Start, is only invoked
				// here and its result is dropped, so an iterator body never runs, while Unity
				// would run it as a coroutine.
				return () => { try { m.Invoke(mb, null); } catch (TargetInvocationException e) { throw e.InnerException; } };
			}

			// A method of that name declared by the script class or its bases (any visibility), taking no
			// argument or one (the one-argument form preferred when a value is sent).
			public static MethodInfo Find(Type type, string name, bool withValue)
			{
				string lKey = withValue ? name + "/1" : name;
				lock (msCache)
				{
					Dictionary<string, MethodInfo> lTable;
					if (!msCache.TryGetValue(type, out lTable)) msCache[type] = lTable = new Dictionary<string, MethodInfo>();
					MethodInfo lFound;
					if (lTable.TryGetValue(lKey, out lFound)) return lFound;
					MethodInfo lAny = null;
					for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
					{
						foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						{
							if (m.Name != name || m.IsGenericMethodDefinition) continue;
							int n = m.GetParameters().Length;
							if (n == (withValue ? 1 : 0)) { lFound = m; break; }
							if (n <= 1 && lAny == null) lAny = m;
						}
						if (lFound != null) break;
					}
					return lTable[lKey] = lFound ?? lAny;
				}
			}
		}
	}
}
