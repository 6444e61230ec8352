// Stands in for the engine's Debug: log lines appended to <dataPath>/output_log.txt (and to stderr when
// UNITY_LOG_STDERR=1); the drawing calls draw nothing (there is no view). Safe to call from any thread.
using System;
using System.IO;

namespace UnityEngine
{
	public class Debug
	{
		static readonly object msLock = new object();
		static StreamWriter msLog;
		static bool mbStderr = Environment.GetEnvironmentVariable("UNITY_LOG_STDERR") == "1";

		public static void Log(object message) { Write(message == null ? "Null" : message.ToString()); }
		public static void LogWarning(object message) { Write(message == null ? "Null" : message.ToString()); }
		public static void LogError(object message) { Write(message == null ? "Null" : message.ToString()); }
		public static void LogException(Exception exception) { Write(exception == null ? "Null" : exception.ToString()); }

		public static void DrawLine(Vector3 start, Vector3 end, Color color = default(Color), float duration = 0f) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color = default(Color), float duration = 0f) { }

		static void Write(string text)
		{
			lock (msLock)
			{
				try
				{
					if (msLog == null)
					{
						FileStream lStream = new FileStream(Path.Combine(Application.dataPath, "output_log.txt"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
						msLog = new StreamWriter(lStream) { AutoFlush = true };
					}
					msLog.WriteLine(text);
					msLog.WriteLine();
				}
				catch (IOException) { }
				if (mbStderr) Console.Error.WriteLine(text);
			}
		}
	}
}
