using System;
using UnityEngine;

/// <summary>
/// Controller of the front end ("MainMenu" level). Clicks on the menu's scene objects pick the
/// next option; the option's panel is shown when it becomes current. The world chosen in the
/// world select panel is hosted by LoadCurrentlySelectedLevel, a server joined from the menu or
/// with "+connect" on the command line is entered once it accepts us, and a headless server
/// hosts the world of the first slot (making it when there is none) without waiting for input.
/// </summary>
public class MainMenuCamScript : MonoBehaviour
{
	public enum eOptions
	{
		StartMenu,
		World,
		Multiplayer,
		Exit,
	}

	public const string WORLD_LEVEL = "World";

	public static MainMenuCamScript instance;

	public static int mnCurrentlySelectedWorld = 0;
	public static eOptions meCurrentOption = eOptions.StartMenu;
	public static eOptions meNextOption = eOptions.StartMenu;

	public static bool mbEditingTextField;
	/// <summary>
	/// Set while a dialog is open; menu clicks are ignored meanwhile.
	/// </summary>
	public static bool mbModularWindow;
	/// <summary>
	/// Set by the network client threads when a connection made from the menu fails.
	/// </summary>
	public static bool mbNetworkConnectFailed;
	public static bool mbShowNetworkInformationPanel;
	/// <summary>
	/// Set when Return submitted a text field, so releasing that Return does not also load the
	/// world.
	/// </summary>
	public static bool mbBlockLoadingWorldUntilEnterReleased;
	public static string LastNetworkAddress = string.Empty;

	static bool mbLoadingLevel;
	static bool mbCommandLineProcessed;

	public ConfirmationPanelScript ConfirmationPanel;
	public ModManagementPanelScript ModManagementPanel;
	public NetworkConnectionPanelScript NetworkConnectionPanel;
	public ServerManagementPanelScript ServerManagementPanel;
	public WorldSelectPanelScript WorldSelectPanel;
	public NetworkPanelScript NetworkPanel;

	/// <summary>
	/// The world list is read here, before the world consoles' Start reads it.
	/// </summary>
	void Awake()
	{
		instance = this;
		GameState.State = GameStateEnum.MainMenu;
		meCurrentOption = meNextOption = eOptions.StartMenu;
		mbModularWindow = mbEditingTextField = mbLoadingLevel = false;

		PersistentSettings.PersistentInit();

		WorldSelectConsole.mnLowestFreeIndex = Int32.MaxValue;
		WorldSelectConsole.maWorldData = DiskWorld.ReadAvailableWorlds();
		WorldSelectConsole.maModSettings = new ModSettings[WorldSelectConsole.maWorldData.Length];
		for (int i = 0; i < WorldSelectConsole.maWorldData.Length; i++)
		{
			string worldPath = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + WorldSelectConsole.maWorldData[i].mPath;
			WorldSelectConsole.maModSettings[i] = ModManager.LoadModSettings(worldPath);
		}
	}

	void Start()
	{
		if (PersistentSettings.mbHeadlessServer)
		{
			// Nobody clicks on a dedicated server: slot 0 is taken as the menu would show it.
			mnCurrentlySelectedWorld = 0;
			WorldSelectPanelScript.NewWorld = WorldSelectConsole.maWorldData.Length == 0;
			WorldSelectPanelScript.UserWorldName = WorldSelectPanelScript.NewWorld ? "World" : WorldSelectConsole.maWorldData[0].mPath;
			WorldSelectPanelScript.SelectedGameMode = WorldSelectPanelScript.NewWorld ? eGameMode.eSurvival : WorldSelectConsole.maWorldData[0].meGameMode;
			ServerConsole.DoServerString((WorldSelectPanelScript.NewWorld ? "Creating world [" : "Loading world [") + WorldSelectPanelScript.UserWorldName + "]");
			LoadCurrentlySelectedLevel();
			return;
		}

		// "+connect <address>" joins that server once per run, not on every return to the menu.
		if (!mbCommandLineProcessed)
		{
			mbCommandLineProcessed = true;
			NetworkManager.instance.ProcessCommandLine();
			if (!string.IsNullOrEmpty(NetworkManager.instance.mServerCommand))
				JoinServer(NetworkManager.instance.mServerCommand);
		}
	}

	/// <summary>
	/// The same steps as the server management panel's Join button.
	/// </summary>
	void JoinServer(string host)
	{
		Debug.Log("join host: " + host);
		WorldScript.mbIsServer = false;
		WorldScript.mbHasPlayer = true;
		WorldLoadState.State = WorldLoadStateEnum.ConnectingToServer;
		PersistentSettings.CameFromFrontEnd = true;
		NetworkManager.instance.mServerCommand = host;
		NetworkManager.instance.StartClient();
		if (!LastNetworkAddress.Equals(host))
		{
			LastNetworkAddress = host;
			PersistentSettings.mbSettingsDirty = true;
		}
		mbShowNetworkInformationPanel = true;
	}

	void Update()
	{
		if (mbShowNetworkInformationPanel)
		{
			mbShowNetworkInformationPanel = false;
			NetworkPanel.Show();
		}

		// The network panel stays up with the reason and its close button.
		if (mbNetworkConnectFailed)
		{
			mbNetworkConnectFailed = false;
			NetworkManager.instance.CleanUp();
			WorldScript.mbIsServer = true;
			PersistentSettings.CameFromFrontEnd = false;
			WorldLoadState.State = WorldLoadStateEnum.Menu;
			ServerBrowserPanelScript.mbInputLocked = false;
			GotoMainMenu();
		}

		// The server accepted us: the world view is asked for while the world level loads.
		if (WorldLoadState.State == WorldLoadStateEnum.BeginLoadingScene && PersistentSettings.CameFromFrontEnd && !WorldScript.mbIsServer)
		{
			WorldLoadState.State = WorldLoadStateEnum.RequestWorldView;
			LoadWorldLevel();
		}

		if (meNextOption != meCurrentOption)
		{
			meCurrentOption = meNextOption;
			if (meCurrentOption == eOptions.World)
			{
				WorldSelectPanel.Show();
				WorldSelectPanel.SelectSlot();
			}
			else if (meCurrentOption == eOptions.Multiplayer)
			{
				ServerManagementPanel.Show();
			}
			else if (meCurrentOption == eOptions.Exit)
			{
				Application.Quit();
			}
		}

		// Return in the world select panel enters the world, on release.
		if (meCurrentOption == eOptions.World && Input.GetKeyUp(KeyCode.Return))
		{
			if (mbBlockLoadingWorldUntilEnterReleased)
				mbBlockLoadingWorldUntilEnterReleased = false;
			else if (!mbEditingTextField && !mbModularWindow)
				LoadCurrentlySelectedLevel();
		}
	}

	/// <summary>
	/// Sent by ClickableMenuObjectScript with its clickName, which names an option.
	/// </summary>
	void OnSceneObjectClick(string clickName)
	{
		if (mbModularWindow || meCurrentOption != eOptions.StartMenu)
			return;
		if (Enum.IsDefined(typeof(eOptions), clickName))
			meNextOption = (eOptions)Enum.Parse(typeof(eOptions), clickName);
	}

	public void GotoMainMenu()
	{
		meNextOption = eOptions.StartMenu;
		ServerManagementPanel.Hide();
		ModManagementPanel.Hide();
		NetworkConnectionPanel.Hide();
	}

	/// <summary>
	/// Hosts the world of the selected slot: a new slot's world is made with the chosen name,
	/// mode and survival options, a saved one is read from its folder.
	/// </summary>
	public static void LoadCurrentlySelectedLevel()
	{
		if (mbLoadingLevel)
			return;
		mbLoadingLevel = true;

		PersistentSettings.SelectedWorld = DiskWorld.CreateWorldData(WorldSelectPanelScript.UserWorldName, WorldSelectPanelScript.SelectedGameMode);
		WorldScript.mbIsServer = true;
		WorldScript.mbHasPlayer = true;
		PersistentSettings.CameFromFrontEnd = true;
		LoadWorldLevel();
	}

	static void LoadWorldLevel()
	{
		mbLoadingLevel = true;
		GameState.State = GameStateEnum.LoadingWorld;
		PersistentSettings.mAsyncOperation = Application.LoadLevelAsync(WORLD_LEVEL);
	}
}
