// The tests' start: the working folder that holds Default/ and Levels/, a fresh data folder for worlds and
// settings, and the player loop run frame by frame. The engine is one per process, so tests run one at a time.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Game
{
	// One folder for the whole test run, kept by the application domains that Isolated makes.
	public static readonly string DataFolder = Environment.GetEnvironmentVariable("GAME_TESTS_FOLDER") ?? Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

	static Game()
	{
		string lDir = AppDomain.CurrentDomain.BaseDirectory;
		while (!Directory.Exists(Path.Combine(lDir, "Levels"))) lDir = Path.GetDirectoryName(lDir);
		Environment.CurrentDirectory = lDir;
		Environment.SetEnvironmentVariable("GAME_TESTS_FOLDER", DataFolder);
		Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(DataFolder, "persistent"));
		Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(DataFolder, "data"));
	}

	public static void Start(string level)
	{
		PlayerLoop.LoadFirstLevel(level);
	}

	// An application domain of its own for a test, or for a class of tests that share one world: the program keeps
	// its world in static state and loads one world per process, so each domain gets a fresh copy of that state.
	public class Domain : IDisposable
	{
		readonly AppDomain mDomain = AppDomain.CreateDomain("test", null, AppDomain.CurrentDomain.SetupInformation);
		Runner mRunner;

		// Runs the body in the domain; a failure there comes back as its text.
		public void Run(Action body)
		{
			if (mRunner == null) mRunner = (Runner)mDomain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
			string lFailure = mRunner.Run(body);
			if (lFailure != null) throw new Xunit.Sdk.XunitException(lFailure);
		}

		class Runner : MarshalByRefObject
		{
			public string Run(Action body)
			{
				try { body(); return null; }
				catch (Exception e) { return e.ToString(); }
			}

			public override object InitializeLifetimeService() { return null; }
		}

		public virtual void Dispose() { try { AppDomain.Unload(mDomain); } catch (CannotUnloadAppDomainException) { } }
	}

	// The dedicated server in this process, on its own worlds folder (a world there is loaded, else one is made) and
	// port, until its player is in the world. Serializable, so that its Start runs in another domain.
	[Serializable]
	public class Server
	{
		readonly string mWorlds;
		readonly int mPort;

		public Server(string worlds, int port) { mWorlds = worlds; mPort = port; }

		// A new world: the worlds folder is emptied first.
		public void StartNew() { Start(true); }

		public void Start() { Start(false); }

		void Start(bool empty)
		{
			OwnWorldsAndPort(mWorlds, mPort, empty);
			// PersistentSettings.Awake does both on seeing -batchmode on the command line.
			PersistentSettings.mbHeadlessServer = true;
			Game.Start("Boot");
			Assert.True(RunUntil(() => PersistentSettings.instance != null, 10));
			if (ServerConsole.instance == null) PersistentSettings.instance.gameObject.AddComponent<ServerConsole>();
			// Hosting starts once the world has loaded; the server's own player spawns and its frustrum settles after it.
			Assert.True(RunUntil(() => NetworkManager.instance != null && NetworkManager.instance.mServerThread != null && GameState.PlayerSpawned, 90));
			RunUntil(() => false, 3);
		}

		// Leaves the world, which saves it, and drops the settings for the next domain.
		public static void Leave()
		{
			GameManager.instance.LeaveWorld(true);
			RunUntil(() => false, 30);
			File.Delete(Path.Combine(Application.persistentDataPath, "settings.ini"));
		}
	}

	// A class's tests on one new server world, in a domain of its own; the world is left at the end.
	public class ServerDomain : Domain
	{
		public ServerDomain(string worlds, int port) { Run(new Server(worlds, port).StartNew); }

		public override void Dispose()
		{
			Run(Server.Leave);
			base.Dispose();
		}
	}

	// The worlds folder (under the data folder, emptied first when asked) and the port in settings.ini of this test's
	// game, which it reads when it starts.
	public static void OwnWorldsAndPort(string worlds, int port, bool empty)
	{
		string lWorlds = Path.Combine(DataFolder, worlds);
		if (empty && Directory.Exists(lWorlds)) Directory.Delete(lWorlds, true);
		Directory.CreateDirectory(lWorlds);
		typeof(DiskWorld).GetField("WorldsDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, lWorlds);
		File.WriteAllText(Path.Combine(Application.persistentDataPath, "settings.ini"), "[multiplayer]\nPort=" + port + "\n");
	}

	static string LogFile { get { return Path.Combine(Application.dataPath, "output_log.txt"); } }

	// The length of the game's log (output_log.txt in its data folder) now, and what it has got since such a length.
	public static long LogLength { get { FileInfo lLog = new FileInfo(LogFile); return lLog.Exists ? lLog.Length : 0; } }

	public static string LogSince(long start)
	{
		if (!File.Exists(LogFile)) return "";
		using (FileStream lStream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
		{
			lStream.Seek(start, SeekOrigin.Begin);
			return new StreamReader(lStream).ReadToEnd();
		}
	}

	public static void Isolated(Action body)
	{
		using (Domain lDomain = new Domain()) lDomain.Run(body);
	}

	// Runs frames until the condition holds or the time is up; true when it held.
	public static bool RunUntil(Func<bool> done, int seconds = 60)
	{
		DateTime lEnd = DateTime.UtcNow.AddSeconds(seconds);
		while (!done())
		{
			if (DateTime.UtcNow > lEnd || !PlayerLoop.Step()) return done();
			Thread.Sleep(5);
		}
		return true;
	}
}

// The program itself, started as its users start it (mono Player.exe ...), in this folder, with its own data folder.
class PlayerProcess : IDisposable
{
	public readonly System.Diagnostics.Process mProcess;
	readonly System.Text.StringBuilder mOutput = new System.Text.StringBuilder();

	public PlayerProcess(string dataFolder, params string[] args)
	{
		System.Diagnostics.ProcessStartInfo lInfo = new System.Diagnostics.ProcessStartInfo("mono", "bin/Player.exe " + string.Join(" ", args));
		lInfo.UseShellExecute = false;
		lInfo.RedirectStandardInput = lInfo.RedirectStandardOutput = true;
		lInfo.EnvironmentVariables["UNITY_PERSISTENT_DATA_PATH"] = Path.Combine(dataFolder, "persistent");
		lInfo.EnvironmentVariables["UNITY_DATA_PATH"] = Path.Combine(dataFolder, "data");
		mProcess = System.Diagnostics.Process.Start(lInfo);
		mProcess.OutputDataReceived += (s, e) => { if (e.Data != null) lock (mOutput) mOutput.AppendLine(e.Data); };
		mProcess.BeginOutputReadLine();
	}

	public string Output { get { lock (mOutput) return mOutput.ToString(); } }

	public void Type(string line) { mProcess.StandardInput.WriteLine(line); mProcess.StandardInput.Flush(); }

	// Waits until the output holds the text (after the given start index); true when it came.
	public bool WaitFor(string text, int seconds = 60, int from = 0)
	{
		DateTime lEnd = DateTime.UtcNow.AddSeconds(seconds);
		while (Output.IndexOf(text, from, StringComparison.Ordinal) < 0)
		{
			if (DateTime.UtcNow > lEnd || mProcess.HasExited) return Output.IndexOf(text, from, StringComparison.Ordinal) >= 0;
			Thread.Sleep(50);
		}
		return true;
	}

	public void Dispose() { if (!mProcess.HasExited) mProcess.Kill(); mProcess.Dispose(); }
}
