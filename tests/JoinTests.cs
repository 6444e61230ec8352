using System;
using System.IO;
using System.Threading;
using System.Reflection;
using UnityEngine;
using Xunit;

// Multiplayer: a dedicated server (its own process, -batchmode) on this machine, joined by the game
// started with "+connect 127.0.0.1:<port>": in this process, so its chat panel can be read and a chat
// line sent, or as its own process.
public class JoinTests
{
	const string ADDRESS = "127.0.0.1:27103";

	static PlayerProcess StartServer(string folder, string settings)
	{
		Directory.CreateDirectory(Path.Combine(folder, "persistent"));
		File.WriteAllText(Path.Combine(folder, "persistent/settings.ini"), "[multiplayer]\nPort=27103\n" + settings);
		PlayerProcess lServer = new PlayerProcess(folder, "-batchmode");
		Assert.True(lServer.WaitFor("Server now ready for players to join!", 60));
		return lServer;
	}

	// The game as started with "+connect <address>": Boot stores the command line, the menu joins.
	static void StartClient()
	{
		SteamWorksIntegration.mbGrabbedSteamData = true;
		SteamWorksIntegration.UserName = "Tester";
		typeof(MainMenuCamScript).GetField("mbCommandLineProcessed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
		Game.Start("Boot");
		PlayerLoop.Step();
		BootStrap.CommandLineArgs = new string[] { "Player.exe", "+connect", ADDRESS };
		PlayerLoop.Step();
	}

	static bool ChatShown(string text)
	{
		return ChatPanelScript.mChatHistory.Exists(l => l.mText == text);
	}

	// A client that is not on Steam and refused at the handshake: the server says why, the client logs it.
	static void AssertRefused(PlayerProcess server, string folder, string serverSays, string reason)
	{
		using (new PlayerProcess(folder, "+connect", ADDRESS))
		{
			Assert.True(server.WaitFor("Player Not Attached to Steam tried to connect, but is " + serverSays, 60));
			string lLog = Path.Combine(folder, "data/output_log.txt");
			for (int i = 0; i < 100 && !File.ReadAllText(lLog).Contains("[Network] Disconnected: " + reason); i++) Thread.Sleep(100);
			Assert.Contains("[Network] Disconnected: " + reason, File.ReadAllText(lLog));
		}
	}

	[Fact]
	public void ClientJoinsChatsBothWaysAndIsKicked()
	{
		using (PlayerProcess lServer = StartServer(Path.Combine(Game.DataFolder, "join"), ""))
		{
			try
			{
				StartClient();
				Assert.True(Game.RunUntil(() => WorldLoadState.State == WorldLoadStateEnum.Playing, 60));
				// The name sent at the handshake: on the first start without Steam it is "NamelessUser".
				string lName = NetworkManager.instance.mClientThread.mPlayer.mUserName;
				int lFrom = lServer.Output.Length;
				lServer.Type("report");
				Assert.True(lServer.WaitFor("***** Current Players : 1 *****", 10, lFrom));
				Assert.True(lServer.WaitFor("[" + lName + "]", 10, lFrom));

				lServer.Type("chat hello");
				Assert.True(Game.RunUntil(() => ChatShown("[SERVER]hello"), 10));

				ChatLine lLine = new ChatLine();
				lLine.mType = ChatLine.Type.Normal;
				lLine.mText = "hi from the client";
				NetworkManager.instance.QueueChatMessage(lLine);
				Assert.True(lServer.WaitFor("[" + lName + "]:hi from the client", 10));

				lServer.Type("kick " + lName);
				Assert.True(Game.RunUntil(() => NetworkManager.ConnectionInfoMessage == "Reason: Server kick", 10));
			}
			finally
			{
				SteamWorksIntegration.mbGrabbedSteamData = false;
				Application.Quit();
				PlayerLoop.Step();
				PlayerLoop.Reset();
			}
		}
	}

	// The white list (on in the settings) refuses a player it does not hold; the ban list read from the
	// world's BanList.xml refuses the player of that user id (0: not on Steam).
	[Fact]
	public void NonWhitelistedAndBannedPlayersAreRefusedAtJoin()
	{
		string lDir = Path.Combine(Game.DataFolder, "ban");
		using (PlayerProcess lServer = StartServer(lDir, "Whitelist=True\n"))
		{
			AssertRefused(lServer, Path.Combine(lDir, "client1"), "not whitelisted", "Not whitelisted");
			lServer.Type("quit");
			Assert.True(lServer.mProcess.WaitForExit(60000));
		}
		File.WriteAllText(Path.Combine(lDir, "persistent/Worlds/World/" + BanListManager.BANLIST_FILE),
			"<ArrayOfAccessListEntry><AccessListEntry><UserID>0</UserID><UserName>Not Attached to Steam</UserName></AccessListEntry></ArrayOfAccessListEntry>");
		using (PlayerProcess lServer = StartServer(lDir, ""))
			AssertRefused(lServer, Path.Combine(lDir, "client2"), "blacklisted", "Banned");
	}
}
