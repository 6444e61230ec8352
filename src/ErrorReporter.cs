using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Collects error reports (crashes, impossible player states) in ErrorReports.txt under the
/// persistent data folder; nothing is sent anywhere.
/// </summary>
public class ErrorReporter : MonoBehaviour
{
	public const string REPORT_FILE = "ErrorReports.txt";

	public static ErrorReporter instance;

	// Lives on the object kept across levels; the copy that a later load of the menu brings goes again.
	void Awake()
	{
		if (instance != null)
		{
			Destroy(this);
			return;
		}
		instance = this;
	}

	public void HandleLog(string message, string stackTrace, LogType type)
	{
		if (type != LogType.Error && type != LogType.Exception)
			return;
		string lReport = "[" + DateTime.Now.ToString("u") + "] [" + HUDManager.Version + "] " + type + ": " + message + "\n" + stackTrace + "\n";
		File.AppendAllText(Application.persistentDataPath + Path.DirectorySeparatorChar + REPORT_FILE, lReport);
	}
}
