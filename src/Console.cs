using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The in-game command console. Commands are registered by ConsoleCommands (on an object of the
/// same level) and reached by a typed line: from the console's own input line, from chat
/// ("/command", ChatPanelScript) or from the dedicated server's terminal (ServerConsole). Replies
/// go to the log function handed in with the line. As a global type this hides System.Console, so
/// the members of it that the scripts call are forwarded below.
/// </summary>
public class Console : MonoBehaviour
{
	public delegate void LogFunction(string message, ConsoleMessageType type);

	public static Console Instance;

	public static bool IsOpen;

	/// <summary>
	/// Where replies of the command now running go; the console's own line list when no caller
	/// gave one.
	/// </summary>
	static LogFunction mLogTarget;

	const int MAX_LINES = 40;

	List<ConsoleCommand> mCommands = new List<ConsoleCommand>();
	List<string> mLines = new List<string>();
	string mInput = string.Empty;

	void Awake()
	{
		Instance = this;
	}

	void OnDestroy()
	{
		if (Instance == this) Instance = null;
	}

	/// <summary>
	/// A name that is already registered keeps its first command.
	/// </summary>
	public static void AddCommand(ConsoleCommand command)
	{
		for (int i = 0; i < Instance.mCommands.Count; i++)
			if (Instance.mCommands[i].mCommand.Equals(command.mCommand, StringComparison.OrdinalIgnoreCase))
				return;
		Instance.mCommands.Add(command);
	}

	/// <summary>
	/// Runs "name arguments" if name is a registered command; false when it is not.
	/// </summary>
	public bool CatchCommand(string line, LogFunction logFunction)
	{
		if (string.IsNullOrEmpty(line)) return false;
		line = line.Trim();
		int lnSpace = line.IndexOf(' ');
		string lName = lnSpace < 0 ? line : line.Substring(0, lnSpace);
		string lArgs = lnSpace < 0 ? string.Empty : line.Substring(lnSpace + 1).Trim();
		ConsoleCommand lCommand = mCommands.Find(c => c.mCommand.Equals(lName, StringComparison.OrdinalIgnoreCase));
		if (lCommand == null) return false;

		LogFunction lPrevious = mLogTarget;
		mLogTarget = logFunction;
		try
		{
			lCommand.Run(lArgs);
		}
		finally
		{
			mLogTarget = lPrevious;
		}
		return true;
	}

	/// <summary>
	/// Chat hands over every "/" line, also those it handled itself, so an unknown name is no
	/// error here.
	/// </summary>
	public static void CatchExternalCommand(string line, LogFunction logFunction)
	{
		Instance.CatchCommand(line, logFunction);
	}

	public static void LogTargetFunction(string message, ConsoleMessageType type)
	{
		if (mLogTarget != null)
			mLogTarget(message, type);
		else if (Instance != null)
			Instance.AddLine(message, type);
		else
			Debug.Log(message);
	}

	void AddLine(string message, ConsoleMessageType type)
	{
		mLines.Add(type == ConsoleMessageType.Log ? message : "[" + type + "] " + message);
		if (mLines.Count > MAX_LINES) mLines.RemoveAt(0);
	}

	public void Hide()
	{
		IsOpen = false;
	}

	void Update()
	{
		if (Input.GetKeyDown(KeyCode.F12)) IsOpen = !IsOpen;
		if (!IsOpen) return;
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Hide();
		}
		else if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && mInput.Trim().Length > 0)
		{
			AddLine("> " + mInput, ConsoleMessageType.Log);
			if (!CatchCommand(mInput, AddLine))
				AddLine("Unknown command: " + mInput, ConsoleMessageType.Error);
			mInput = string.Empty;
		}
	}

	/// <summary>
	/// Drawn by HUDManager's OnGUI: the last lines over the top half of the screen, with the input
	/// line beneath them.
	/// </summary>
	public void ManualOnGUI()
	{
		if (!IsOpen) return;
		float lrLine = 20f;
		GUI.Box(new Rect(0, 0, Screen.width, Screen.height / 2), string.Empty);
		int lnShown = Mathf.Min(mLines.Count, (int)(Screen.height / 2 / lrLine) - 1);
		for (int i = 0; i < lnShown; i++)
			GUI.Box(new Rect(0, i * lrLine, Screen.width, lrLine), mLines[mLines.Count - lnShown + i]);
		mInput = GUI.TextField(new Rect(0, Screen.height / 2 - lrLine, Screen.width, lrLine), mInput);
	}

	// System.Console members that the scripts call by the short name.
	public static ConsoleColor ForegroundColor
	{
		get { return System.Console.ForegroundColor; }
		set { System.Console.ForegroundColor = value; }
	}

	public static void WriteLine(string value)
	{
		System.Console.WriteLine(value);
	}

	public static void WriteLine(object value)
	{
		System.Console.WriteLine(value);
	}
}
