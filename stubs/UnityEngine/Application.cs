// Stands in for the engine's Application: the player's folders (as the engine sets them on Linux, or from
// UNITY_DATA_PATH / UNITY_PERSISTENT_DATA_PATH), platform and names, frame rate, level loading and Quit.
using System;
using System.IO;

namespace UnityEngine
{
	public class Application
	{
		static string msDataPath, msPersistentDataPath;
		static readonly object msLock = new object();

		/// <summary>
		/// These are fixed here. Unity returns the names from the player settings.
		/// persistentDataPath is built from them.
		/// </summary>
		public static string companyName { get { return "DefaultCompany"; } }
		public static string productName { get { return "Game"; } }
		/// <summary>
		/// This is always LinuxPlayer, whatever the host.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static int targetFrameRate { get; set; } = -1;
		public static ThreadPriority backgroundLoadingPriority { get; set; }

		public static string dataPath
		{
			get
			{
				lock (msLock)
				{
					if (msDataPath == null)
						msDataPath = MakeFolder(Environment.GetEnvironmentVariable("UNITY_DATA_PATH") ?? Path.Combine(Directory.GetCurrentDirectory(), "Player_Data"));
					return msDataPath;
				}
			}
		}

		public static string persistentDataPath
		{
			get
			{
				lock (msLock)
				{
					if (msPersistentDataPath == null)
					{
						string lPath = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
						if (string.IsNullOrEmpty(lPath))
							lPath = Path.Combine(Path.Combine(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".config/unity3d"), companyName), productName);
						msPersistentDataPath = MakeFolder(lPath);
					}
					return msPersistentDataPath;
				}
			}
		}

		static string MakeFolder(string path)
		{
			path = Path.GetFullPath(path).TrimEnd('/');
			Directory.CreateDirectory(path);
			return path;
		}

		public static void Quit() { PlayerLoop.mbQuitRequested = true; }

		public static AsyncOperation LoadLevelAsync(string name) { return PlayerLoop.QueueLevel(name); }
	}
}
