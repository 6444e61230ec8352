using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// The dedicated server's typed commands: its own (ServerConsole) and the general ones that ConsoleCommands
// registers, typed on the server's standard input; the ban and white lists they keep in the world's folder.
public class CommandTests
{
	const string READY = "Server now ready for players to join!";

	static string Folder(string name)
	{
		string lDir = Path.Combine(Game.DataFolder, name);
		Directory.CreateDirectory(Path.Combine(lDir, "persistent"));
		File.WriteAllText(Path.Combine(lDir, "persistent/settings.ini"), "[multiplayer]\nPort=27102\n");
		return lDir;
	}

	static PlayerProcess StartServer(string dir)
	{
		PlayerProcess lServer = new PlayerProcess(dir, "-batchmode");
		Assert.True(lServer.WaitFor(READY, 60), lServer.Output);
		return lServer;
	}

	static void Quit(PlayerProcess server)
	{
		server.Type("quit");
		Assert.True(server.mProcess.WaitForExit(30000), "the server did not end after quit");
	}

	// Types the line and waits for the answer that follows it.
	static void Answer(PlayerProcess server, string line, string answer)
	{
		int lFrom = server.Output.Length;
		server.Type(line);
		Assert.True(server.WaitFor(answer, 10, lFrom), line + " -> " + server.Output.Substring(lFrom));
	}


	static bool FileHolds(string path, string text, bool holds)
	{
		DateTime lEnd = DateTime.UtcNow.AddSeconds(15);
		while (DateTime.UtcNow < lEnd)
		{
			if (File.Exists(path) && File.ReadAllText(path).Contains(text) == holds) return true;
			System.Threading.Thread.Sleep(200);
		}
		return false;
	}

	[Fact]
	public void BanAndWhiteListAreWrittenToTheWorldAndReadBackByTheNextStart()
	{
		string lDir = Folder("commands-lists");
		string lBanList = Path.Combine(lDir, "persistent/Worlds/World/BanList.xml");
		string lWhiteList = Path.Combine(lDir, "persistent/Worlds/World/WhiteList.xml");
		string lName;
		using (PlayerProcess lServer = StartServer(lDir))
		{
			Answer(lServer, "report", "***** Current Players : 0 *****");
			using (new PlayerProcess(Path.Combine(lDir, "client"), "+connect", "127.0.0.1:27102"))
			{
				Assert.True(lServer.WaitFor("finished load. Welcome!", 60), lServer.Output);
				lName = Regex.Match(lServer.Output, @"Player (.+) finished load\. Welcome!").Groups[1].Value;
				Answer(lServer, "report", "***** Current Players : 1 *****");
				// Without Steam the name has spaces in it: the whole rest of the line is the name.
				lServer.Type("ban " + lName);
				Assert.True(FileHolds(lBanList, "<UserName>" + lName + "</UserName>", true), lServer.Output);
			}
			Answer(lServer, "whitelist add Bob Smith", "\"Bob Smith\" added to single access list");
			Assert.True(FileHolds(lWhiteList, "<string>bob smith</string>", true));
			Answer(lServer, "whitelist on", "whitelist turned on");
			Assert.True(FileHolds(Path.Combine(lDir, "persistent/settings.ini"), "whitelist=true", true));
			Quit(lServer);
		}

		// The next start reads both lists and the setting back: the banned player is turned away, the names can be taken off.
		using (PlayerProcess lServer = StartServer(lDir))
		{
			Assert.Contains("Read 1 BanList entries", File.ReadAllText(Path.Combine(lDir, "data/output_log.txt")));
			int lFrom = lServer.Output.Length;
			using (new PlayerProcess(Path.Combine(lDir, "client"), "+connect", "127.0.0.1:27102"))
				Assert.True(lServer.WaitFor("Player " + lName + " tried to connect, but is blacklisted", 60, lFrom), lServer.Output.Substring(lFrom));
			lServer.Type("unban " + lName);
			Assert.True(FileHolds(lBanList, lName, false));
			Answer(lServer, "whitelist", "Whitelisting is currently on");
			Answer(lServer, "whitelist remove bob smith", "\"bob smith\" removed from single access list");
			Quit(lServer);
		}
	}

	[Fact]
	public void CommandsAnswerAsTheirCodeSaysAndUnknownLinesAreRefused()
	{
		using (PlayerProcess lServer = StartServer(Folder("commands-answers")))
		{
			// Neither list of commands knows it.
			Answer(lServer, "bogus", "Error, command was not understood");
			// "r" repeats the last command of the server's own list, arguments and all.
			Answer(lServer, "RATE 5", "Network Send speed set to 5/sec!");
			Answer(lServer, "r", "Network Send speed set to 5/sec!");
			Answer(lServer, "rate", "Usage : Rate <Segments Per Sec> where 0 is unlimited");
			Answer(lServer, "rate fast", "Error, couldn't work out what fast was!");
			Answer(lServer, "inventorysearch", "Can't inventorysearch without a parameter!");
			Answer(lServer, "inventory abc", "Usage : Inventory <num> where <num> is the player index. Type report for a player list");
			Answer(lServer, "inventory 0", "Type report for a player list (ID was 0)");
			Answer(lServer, "mobs", "***** MOB REPORT *****");
			Answer(lServer, "items", "Item over ");
			Answer(lServer, "chat Hello There", "[[SERVER]]:Hello There");

			// The general commands, through the console's list.
			Answer(lServer, "kick", "usage: kick <playername>");
			Answer(lServer, "ban", "usage: ban <playername>");
			Answer(lServer, "unban", "usage: unban <playername>");
			Answer(lServer, "whitelist", "valid commands: on off add remove");
			Answer(lServer, "whitelist add", "usage: whitelist add <name>");
			Answer(lServer, "whitelist remove nobody", "\"nobody\" not found in whitelist");
			Answer(lServer, "world", "world parameter usage: gravity movementspeed maxfallspeed jumpspeed");
			Answer(lServer, "world gravity 0.5", "Gravity set to 0.5");
			Answer(lServer, "cache", "Usage: cache <cache option>");
			Answer(lServer, "waypoint", "usage: waypoint <command>");
			Answer(lServer, "waypoint add home", "added waypoint 'home'");
			Quit(lServer);
		}
	}
}
