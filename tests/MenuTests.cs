using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The menu's other options, driven by the messages NGUI sends on a click (OnClick, OnPress), as FrontEndTests
// drives the world select panel: Multiplayer with its saved servers (joining a dedicated server on this machine,
// which the class shares), the mod panel for a new world, and Exit.
public class MenuTests : IClassFixture<MenuTests.DedicatedServer>
{
	const string ADDRESS = "127.0.0.1:27130";

	// A dedicated server (its own process, -batchmode) for the tests of this class.
	public class DedicatedServer : IDisposable
	{
		internal readonly PlayerProcess mProcess;

		public DedicatedServer()
		{
			string lDir = Path.Combine(Game.DataFolder, "menu-server");
			Directory.CreateDirectory(Path.Combine(lDir, "persistent"));
			File.WriteAllText(Path.Combine(lDir, "persistent/settings.ini"), "[multiplayer]\nPort=27130\n");
			mProcess = new PlayerProcess(lDir, "-batchmode");
			Assert.True(mProcess.WaitFor("Server now ready for players to join!", 60), mProcess.Output);
		}

		public void Dispose()
		{
			mProcess.Type("quit");
			mProcess.mProcess.WaitForExit(30000);
			mProcess.Dispose();
		}
	}

	readonly DedicatedServer mServer;

	public MenuTests(DedicatedServer server)
	{
		mServer = server;
	}

	static string ServerListFile { get { return Path.Combine(Application.persistentDataPath, ServerManagementPanelScript.SERVERLIST_FILE); } }

	// Boot runs with the given servers saved, and the menu's "Multiplayer" object is clicked.
	static void StartMultiplayer(params string[] savedServers)
	{
		List<ServerManagementEntryDisk> lList = new List<ServerManagementEntryDisk>();
		foreach (string lHost in savedServers) lList.Add(new ServerManagementEntryDisk { Host = lHost });
		Directory.CreateDirectory(Application.persistentDataPath);
		XMLParser.SaveXML(lList, typeof(List<ServerManagementEntryDisk>), ServerListFile);
		StartMenu();
		Click("Multiplayer");
	}

	static void StartMenu()
	{
		WorldLoadState.State = WorldLoadStateEnum.Menu;
		Game.Start("Boot");
		Assert.True(Game.RunUntil(() => GameObject.Find("Multiplayer") != null, 10));
		PlayerLoop.Step();
	}

	// A frame passes (a shown panel's buttons start), then the object is clicked or, for the buttons that act
	// on OnPress, released.
	static void Click(string name)
	{
		PlayerLoop.Step();
		GameObject.Find(name).SendMessage("OnClick");
		PlayerLoop.Step();
	}

	static void Press(string name)
	{
		PlayerLoop.Step();
		GameObject.Find(name).SendMessage("OnPress", false);
		PlayerLoop.Step();
	}

	static string Label(string name)
	{
		return GameObject.Find(name).GetComponent<UILabel>().text;
	}

	static void JoinFirstServer()
	{
		Click("Server_Slot#1_Background");
		Click("Server_Management_Join_Button");
	}

	[Fact]
	public void MultiplayerShowsTheSavedServersWithWhatTheyAnswer()
	{
		StartMultiplayer(ADDRESS);
		Assert.Equal(ADDRESS, Label("Browse_Server_Server#1_HostAddress_Label"));
		Assert.Equal("", Label("Browse_Server_Server#2_HostAddress_Label"));
		Assert.Equal("1 / 1", Label("Server_Management_Page#_Label"));
		Assert.True(Game.RunUntil(() => Label("Browse_Server_Server#1_Name_Label") == "[DED]World", 10), Label("Browse_Server_Server#1_ErrorMessage_Label"));
		Assert.Equal("Survival", Label("Browse_Server_Server#1_CurrentStatus_Label"));
		Assert.Null(GameObject.Find("Server_Management_Join_Button"));
	}

	[Fact]
	public void AServerAddedByAddressIsSavedAndListedAfterARestart()
	{
		StartMultiplayer();
		Click("Server_Management_AddNew_Button");
		Assert.True(MainMenuCamScript.mbModularWindow);
		Assert.Equal("ADD", Label("Host_Connect_JoinButton_Label"));
		GameObject.Find("Host_Input_Label").GetComponent<UILabel>().text = "127.0.0.1:27131";
		Press("Host_Connect_JoinButton");
		Assert.Null(GameObject.Find("NetworkConnectionPanel"));
		Assert.False(MainMenuCamScript.mbModularWindow);
		Assert.Equal("127.0.0.1:27131", Label("Browse_Server_Server#1_HostAddress_Label"));
		Assert.Contains("<Host>127.0.0.1:27131</Host>", File.ReadAllText(ServerListFile));

		StartMenu();
		Click("Multiplayer");
		Assert.Equal("127.0.0.1:27131", Label("Browse_Server_Server#1_HostAddress_Label"));
	}

	[Fact]
	public void JoiningASavedServerEntersItsWorld()
	{
		Game.Isolated(() =>
		{
			try
			{
				StartMultiplayer(ADDRESS);
				JoinFirstServer();
				Assert.NotNull(GameObject.Find("Network_Panel"));
				Assert.True(Game.RunUntil(() => WorldLoadState.State == WorldLoadStateEnum.Playing, 60), "playing " + WorldLoadState.State);
				Assert.False(WorldScript.mbIsServer);
				Assert.Equal(ADDRESS, MainMenuCamScript.LastNetworkAddress);
			}
			finally
			{
				Application.Quit();
				PlayerLoop.Step();
			}
		});
	}

	// The server's white list is turned on, so it refuses us (not on Steam, not listed): the reason is shown,
	// the menu is back at its start, and nothing threw on the way. In a domain of its own, whose log is written
	// from where the file ends.
	[Fact]
	public void ARefusedJoinReturnsToTheMenu()
	{
		int lFrom = mServer.mProcess.Output.Length;
		mServer.mProcess.Type("whitelist on");
		Assert.True(mServer.mProcess.WaitFor("whitelist turned on", 10, lFrom));
		try
		{
			Game.Isolated(() =>
			{
				long lLogStart = Game.LogLength;
				StartMultiplayer(ADDRESS);
				JoinFirstServer();
				Assert.True(Game.RunUntil(() => Label("Network_Panel/InfoLabel") == "Reason: Not whitelisted", 30), NetworkManager.ConnectionInfoMessage);
				PlayerLoop.Step();
				Assert.Equal(MainMenuCamScript.eOptions.StartMenu, MainMenuCamScript.meCurrentOption);
				Assert.Equal(WorldLoadStateEnum.Menu, WorldLoadState.State);
				Click("Network_Panel/CloseButton");
				Assert.Null(GameObject.Find("Network_Panel"));
				Click("Multiplayer");
				Assert.NotNull(GameObject.Find("ServerManagementPanel"));

				// The menu's IRC client finds no IRC server here; that is logged and is no fault of the menu.
				Assert.DoesNotMatch(new Regex(@"(?<!Socket)Exception\b"), Game.LogSince(lLogStart));
			});
		}
		finally
		{
			mServer.mProcess.Type("whitelist off");
		}
	}

	// A mod under the data folder's Mods/ is switched on in the mod panel of a new world, which is then made:
	// its modsettings.xml holds the mod and the mod is loaded. The world runs on its own data folder, so the
	// port it hosts on is set there.
	[Fact]
	public void ModsChosenForANewWorldAreSavedWithItAndLoaded()
	{
		Game.Isolated(() =>
		{
			string lDir = Path.Combine(Game.DataFolder, "menu-mods");
			string lShared = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
			Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", lDir);
			try
			{
				if (Directory.Exists(lDir)) Directory.Delete(lDir, true);
				Directory.CreateDirectory(Path.Combine(lDir, "Mods/Tester.MenuMod/1"));
				File.WriteAllText(Path.Combine(lDir, "settings.ini"), "[multiplayer]\nPort=27132\n");
				File.WriteAllText(Path.Combine(lDir, "Mods/Tester.MenuMod/1/mod.config"), "<ModConfiguration><Name>Menu Mod</Name><Version>1</Version></ModConfiguration>");
				StartMenu();
				Click("World");
				Press("OpenMod_Button");
				Assert.Null(GameObject.Find("WorldSelectPanel"));
				Assert.Equal("Menu Mod", Label("Mod_Slot#1_Name_Label"));
				Click("Mod_Slot#1_ActiveCheckboxHighlight");
				Assert.Equal(1f, GameObject.Find("Mod_Slot#1_ActiveCheckboxHighlight").GetComponent<UISprite>().fillAmount);
				Click("Mod_Management_Back_Button");
				Assert.Null(GameObject.Find("ModManagementPanel"));
				Press("Create_World_Button");

				string lSettings = Path.Combine(lDir, "Worlds/World/" + ModManager.MOD_SETTINGS_CONFIG_FILE);
				Assert.True(Game.RunUntil(() => File.Exists(lSettings), 60), "state " + WorldLoadState.State);
				Assert.Contains("<Id>Tester.MenuMod</Id>", File.ReadAllText(lSettings));
				Assert.True(ModManager.mModConfigurations.ModsById.ContainsKey("Tester.MenuMod"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", lShared);
				Application.Quit();
				PlayerLoop.Step();
			}
		});
	}

	// A mod that the player saved as active for a server, which that server runs too: the mod panel that the server
	// list's mod button opens keeps the player's own entry when it is left by its back button.
	[Fact]
	public void AModSavedForAServerThatRunsItStaysSavedAfterTheModPanel()
	{
		Game.Isolated(() =>
		{
			string lDir = Path.Combine(Game.DataFolder, "menu-server-mods");
			string lShared = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
			Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", lDir);
			try
			{
				Directory.CreateDirectory(Path.Combine(lDir, "Mods/Tester.MenuMod/1"));
				File.WriteAllText(Path.Combine(lDir, "Mods/Tester.MenuMod/1/mod.config"), "<ModConfiguration><Name>Menu Mod</Name><Version>1</Version></ModConfiguration>");
				StartMultiplayer();
				ModServerSettings lServer = new ModServerSettings();
				lServer.Mods.Add(new ServerMod { Id = "Tester.MenuMod", Name = "Menu Mod", Version = 1 });
				ModSettings lMine = new ModSettings();
				lMine.Mods.Add(new ActivatedMod { Id = "Tester.MenuMod", Version = 1 });
				// As the server list's mod button opens it for a server entry.
				MainMenuCamScript.instance.ServerManagementPanel.Hide();
				MainMenuCamScript.instance.ModManagementPanel.Show(true, lServer, lMine);
				Assert.Equal("This mod is required on this server", Label("Mod_Slot#1_Ping_Label"));
				Click("Mod_Management_Back_Button");
				Assert.NotNull(GameObject.Find("ServerManagementPanel"));
				Assert.Contains(lMine.Mods, m => m.Id == "Tester.MenuMod");
			}
			finally
			{
				Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", lShared);
			}
		});
	}

	[Fact]
	public void ExitQuits()
	{
		// In a domain of its own: the game it quits stays quit.
		Game.Isolated(() =>
		{
			StartMenu();
			Click("Exit");
			Assert.False(PlayerLoop.Step());
		});
	}
}
