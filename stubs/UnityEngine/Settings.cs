// Stand-in for the engine's part: QualitySettings and RenderSettings as plain state holders, and SystemInfo
// answering for this machine with no graphics device (as a headless player has).
using System;
using System.IO;

namespace UnityEngine
{
	public static class QualitySettings
	{
		static int mnLevel = 3;

		/// <summary>
		/// Always 3, since nothing here sets it, while Unity gives the selected quality level.
		/// </summary>
		public static int GetQualityLevel() { return mnLevel; }

		public static AnisotropicFiltering anisotropicFiltering = AnisotropicFiltering.Enable;
		public static float lodBias = 1f;
		public static int shadowCascades = 2;
		public static float shadowDistance = 40f;
		public static ShadowProjection shadowProjection = ShadowProjection.StableFit;
		public static int vSyncCount = 1;
	}

	public static class RenderSettings
	{
		public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
		public static bool fog;
		public static Color fogColor = Color.gray;
		public static float fogDensity = 0.01f;
		public static Material skybox;
	}

	public static class SystemInfo
	{
		public static int processorCount { get { return Environment.ProcessorCount; } }

		/// <summary>
		/// Read from /proc/cpuinfo, so where that file is missing this gives "Unknown" and
		/// systemMemorySize gives 0, unlike Unity.
		/// </summary>
		public static string processorType { get { return ProcInfo("/proc/cpuinfo", "model name") ?? "Unknown"; } }

		// Megabytes of main memory.
		public static int systemMemorySize
		{
			get
			{
				string s = ProcInfo("/proc/meminfo", "MemTotal");
				long kb;
				if (s != null && long.TryParse(s.Split(' ')[0], out kb)) return (int)(kb / 1024);
				return 0;
			}
		}

		public static string graphicsDeviceName { get { return "Null Device"; } }
		public static int graphicsDeviceID { get { return 0; } }
		public static int graphicsMemorySize { get { return 0; } }
		public static bool graphicsMultiThreaded { get { return false; } }
		public static int graphicsPixelFillrate { get { return -1; } }
		public static int graphicsShaderLevel { get { return 0; } }

		static string ProcInfo(string file, string key)
		{
			try
			{
				foreach (string line in File.ReadAllLines(file))
					if (line.StartsWith(key))
						return line.Substring(line.IndexOf(':') + 1).Trim();
			}
			catch (Exception) { }
			return null;
		}
	}
}
