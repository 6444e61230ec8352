/*
 * Logs the running version on Awake. On Start it records the process command line, marks the game
 * state as loading the menu, and loads the MainMenu scene asynchronously at low background
 * priority.
 */
using UnityEngine;
using System;

public class BootStrap : MonoBehaviour {

    public static string CommandLine;

	public static string[] CommandLineArgs;

    void Awake() {
        // Log current version
        Debug.Log("Running FCE version: " + HUDManager.Version + " on " + System.DateTime.Now.ToString());

	}
	
	// Use this for initialization
	void Start () {

		StoreCommandLineArgs ();

		GameState.State = GameStateEnum.LoadingMenu;
		Application.backgroundLoadingPriority = ThreadPriority.Low;
		Application.LoadLevelAsync ("MainMenu");
    }

	public static void StoreCommandLineArgs()
	{
		try
		{
           CommandLine = Environment.CommandLine;
			CommandLineArgs = Environment.GetCommandLineArgs();
		}
		catch (NotSupportedException)
		{
			// If the platform does not support the query, both fields get empty values, so later
			// readers never meet null.
			CommandLine = string.Empty;
            CommandLineArgs = new string[0];
		}
    }
}
