using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

// Multiplayer: a dedicated server (its own process, -batchmode) on this machine, joined by the game
// started with "+connect 127.0.0.1:<port>": in this process, so its chat panel can be read and a chat
// line sent, or as its own process.
public class JoinTests
{
	const string ADDRESS = "127.0.0.1:27103";
	const string NAME = "Not Attached to Steam";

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
		Game.Start("Boot");
		PlayerLoop.Step();
		BootStrap.CommandLineArgs = new string[] { "Player.exe", "+connect", ADDRESS };
		PlayerLoop.Step();
	}

	static bool ChatShown(string text)
	{
		return ChatPanelScript.mChatHistory.Exists(l => l.mText == text);
	}

	static void AssertLogged(string client, string text)
	{
		string lLog = Path.Combine(client, "data/output_log.txt");
		for (int i = 0; i < 100 && !File.ReadAllText(lLog).Contains(text); i++) Thread.Sleep(100);
		Assert.Contains(text, File.ReadAllText(lLog));
	}

	// A client (not on Steam, as every one here) refused at the handshake: the server says why, the client logs it.
	static void AssertRefused(PlayerProcess server, string client, string serverSays, string reason)
	{
		using (new PlayerProcess(client, "+connect", ADDRESS))
		{
			Assert.True(server.WaitFor("Player " + NAME + " tried to connect, but is " + serverSays, 60));
			AssertLogged(client, "[Network] Disconnected: " + reason);
		}
	}

	[Fact]
	public void ClientJoinsChatsBothWaysAndIsKicked()
	{
		Game.Isolated(() =>
		{
			using (PlayerProcess lServer = StartServer(Path.Combine(Game.DataFolder, "join"), ""))
			{
				try
				{
					StartClient();
					Assert.True(Game.RunUntil(() => WorldLoadState.State == WorldLoadStateEnum.Playing, 60), "playing " + WorldLoadState.State);
					// The server sends chat only to connections that have sent a player update since they loaded.
					for (int i = 0; i < 6 && !ChatShown("[SERVER]hello"); i++)
					{
						lServer.Type("chat hello");
						Game.RunUntil(() => ChatShown("[SERVER]hello"), 5);
					}
					Assert.True(ChatShown("[SERVER]hello"), "chat " + lServer.Output);

					ChatLine lLine = new ChatLine();
					lLine.mType = ChatLine.Type.Normal;
					lLine.mText = "hi from the client";
					NetworkManager.instance.QueueChatMessage(lLine);
					Assert.True(lServer.WaitFor("[" + NAME + "]:hi from the client", 10));
					// The joining player's saved time of day leaves the server's clock alone: the start's setting is the only one.
					string lLog = File.ReadAllText(Path.Combine(Game.DataFolder, "join/data/output_log.txt"));
					Assert.Equal(lLog.IndexOf("Time of day set externally"), lLog.LastIndexOf("Time of day set externally"));

					lServer.Type("kick " + NAME);
					Assert.True(Game.RunUntil(() => NetworkManager.ConnectionInfoMessage == "Reason: Server kick", 10));
				}
				finally
				{
					Application.Quit();
					PlayerLoop.Step();
				}
			}
		});
	}

	// The game started as its own process joins and is in the server's report; "ban <name>" drops it and keeps
	// its user id (0: not on Steam), so the next start with that id is refused at the handshake, as is a
	// player that the white list (on in the settings) does not hold.
	[Fact]
	public void BannedAndNonWhitelistedPlayersAreRefusedAtJoin()
	{
		string lDir = Path.Combine(Game.DataFolder, "ban");
		using (PlayerProcess lServer = StartServer(lDir, "Whitelist=True\n"))
		{
			AssertRefused(lServer, Path.Combine(lDir, "client1"), "not whitelisted", "Not whitelisted");
			lServer.Type("quit");
			Assert.True(lServer.mProcess.WaitForExit(60000));
		}
		using (PlayerProcess lServer = StartServer(lDir, ""))
		{
			string lClient = Path.Combine(lDir, "client2");
			using (new PlayerProcess(lClient, "+connect", ADDRESS))
			{
				Assert.True(lServer.WaitFor("Player " + NAME + " finished load. Welcome!", 60));
				int lFrom = lServer.Output.Length;
				lServer.Type("report");
				Assert.True(lServer.WaitFor("***** Current Players : 1 *****", 10, lFrom));
				Assert.True(lServer.WaitFor("[" + NAME + "]", 10, lFrom));
				lServer.Type("ban " + NAME);
				AssertLogged(lClient, "[Network] Disconnected: Server ban");
			}
			AssertRefused(lServer, Path.Combine(lDir, "client3"), "blacklisted", "Banned");
		}
	}
}
