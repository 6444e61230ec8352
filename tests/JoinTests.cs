using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// Multiplayer: a dedicated server (its own process, -batchmode) on this machine, joined by the game
// started with "+connect 127.0.0.1:<port>" (in this process, so its chat panel can be read).
public class JoinTests
{
	const string ADDRESS = "127.0.0.1:27103";

	static PlayerProcess StartServer(string name)
	{
		string lDir = Path.Combine(Game.DataFolder, name);
		Directory.CreateDirectory(Path.Combine(lDir, "persistent"));
		File.WriteAllText(Path.Combine(lDir, "persistent/settings.ini"), "[multiplayer]\nPort=27103\n");
		PlayerProcess lServer = new PlayerProcess(lDir, "-batchmode");
		Assert.True(lServer.WaitFor("Server now ready for players to join!", 60));
		return lServer;
	}

	// The game as started with "+connect <address>": Boot stores the command line, the menu joins.
	static void StartClient(string userName)
	{
		SteamWorksIntegration.mbGrabbedSteamData = true;
		SteamWorksIntegration.UserName = userName;
		typeof(MainMenuCamScript).GetField("mbCommandLineProcessed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
		Game.Start("Boot");
		PlayerLoop.Step();
		BootStrap.CommandLineArgs = new string[] { "Player.exe", "+connect", ADDRESS };
	}

	static bool ChatShown(string text)
	{
		return ChatPanelScript.mChatHistory.Exists(l => l.mText == text);
	}

	[Fact]
	public void ClientJoinsChatsBothWaysAndIsKicked()
	{
		using (PlayerProcess lServer = StartServer("join"))
		{
			try
			{
				StartClient("Tester");
				Assert.True(Game.RunUntil(() => WorldLoadState.State == WorldLoadStateEnum.Playing, 60), WorldLoadState.State.ToString());
				int lFrom = lServer.Output.Length;
				lServer.Type("report");
				Assert.True(lServer.WaitFor("***** Current Players : 1 *****", 10, lFrom), lServer.Output);
				Assert.True(lServer.WaitFor("[Tester]", 10, lFrom), lServer.Output);

				lServer.Type("chat hello");
				Assert.True(Game.RunUntil(() => ChatShown("[SERVER]hello"), 10));

				ChatLine lLine = new ChatLine();
				lLine.mType = ChatLine.Type.Normal;
				lLine.mText = "hi from the client";
				NetworkManager.instance.QueueChatMessage(lLine);
				Assert.True(lServer.WaitFor("hi from the client", 10), lServer.Output);

				lServer.Type("kick Tester");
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
}
