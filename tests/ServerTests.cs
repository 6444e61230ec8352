using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

// The dedicated server's world life: made, generated, hosted, saved on quit, loaded again from its files.
public class ServerTests
{
	const string READY = "Server now ready for players to join!";

	static string Folder(string name)
	{
		string lDir = Path.Combine(Game.DataFolder, name);
		Directory.CreateDirectory(Path.Combine(lDir, "persistent"));
		File.WriteAllText(Path.Combine(lDir, "persistent/settings.ini"), "[multiplayer]\nPort=27101\n");
		return lDir;
	}

	// One run of the server: it hosts, runs for a while, is told to quit, saves and its process ends. Returns its output.
	static string Run(string dir, int seconds)
	{
		string lLog = Path.Combine(dir, "data/output_log.txt");
		if (File.Exists(lLog)) File.Delete(lLog);
		using (PlayerProcess lServer = new PlayerProcess(dir, "-batchmode"))
		{
			Assert.True(lServer.WaitFor(READY, 60), lServer.Output);
			System.Threading.Thread.Sleep(seconds * 1000);
			lServer.Type("quit");
			Assert.True(lServer.WaitFor("Please wait for this window to close!", 10), lServer.Output);
			Assert.True(lServer.mProcess.WaitForExit(30000), "the server did not end after quit");
			return lServer.Output;
		}
	}

	// Exception sites (first stack line) logged more than a few times: a fault repeated every frame.
	static string[] RepeatedExceptions(string dir)
	{
		string[] lLines = File.ReadAllLines(Path.Combine(dir, "data/output_log.txt"));
		return lLines.Where((l, i) => i > 0 && lLines[i - 1].Contains("Exception") && l.StartsWith("  at "))
			.GroupBy(l => Regex.Replace(l, @" in <\w+>.*", "")).Where(g => g.Count() > 20).Select(g => g.Count() + " x " + g.Key).ToArray();
	}

	// The dedicated server in this test's application domain, on its own worlds folder, until its local player is in
	// the world.
	static void StartInProcess(string worlds)
	{
		SetWorldsFolder(worlds);
		PersistentSettings.mbHeadlessServer = true;
		NetworkServerThread.UserOverridePort = 27101;
		Game.Start("Boot");
		Assert.True(Game.RunUntil(() => WorldLoadState.State == WorldLoadStateEnum.Playing && NetworkManager.instance.mServerThread != null, 90), WorldLoadState.State.ToString());
	}

	// The worlds folder the program keeps once it has looked it up (null: look it up again).
	static void SetWorldsFolder(string worlds)
	{
		typeof(DiskWorld).GetField("WorldsDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, worlds);
	}

	static void QuitInProcess()
	{
		GameManager.instance.LeaveWorld(true);
		Assert.False(Game.RunUntil(() => false, 60), "the world did not finish leaving");
	}

	[Fact]
	public void MachineIsSavedWithItsSegmentAndMadeAsItsOwnClassWhenLoaded()
	{
		Game.Isolated(() =>
		{
			string lWorlds = Path.Combine(Game.DataFolder, "server-machine");
			Directory.CreateDirectory(lWorlds);
			StartInProcess(lWorlds);
			WorldData lData = WorldScript.instance.mWorldData;
			long x = lData.mSpawnX + 2, y = lData.mSpawnY, z = lData.mSpawnZ + 2;
			Segment lSegment = null;
			Assert.True(Game.RunUntil(() => (lSegment = WorldScript.instance.GetSegment(x, y, z)) != null && lSegment.mbInitialGenerationComplete, 30), "segment made");
			Assert.True(WorldScript.instance.BuildFromEntity(lSegment, x, y, z, eCubeTypes.StorageHopper, 0), "build");
			StorageHopper lHopper = null;
			Assert.True(Game.RunUntil(() => (lHopper = WorldScript.instance.GetSegment(x, y, z).FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper) != null, 10), "hopper made");
			for (int i = 0; i < 5; i++) Assert.True(lHopper.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 1)));
			QuitInProcess();

			// The segment as the next start reads it: from its archive, through the world's own disk code. The world is
			// gone, so it is read without a server's machine frustrums and without a local player.
			WorldScript.mbIsServer = WorldScript.mbHasPlayer = false;
			DiskArchiver lArchiver = new DiskArchiver();
			lArchiver.CreateDirectories(lData);
			Segment lLoaded = new Segment(x & ~15L, y & ~15L, z & ~15L);
			lLoaded.mArchive = new ZipArchive(lArchiver.GetArchivePath(x >> 8, y >> 8, z >> 8));
			Assert.True(lLoaded.mArchive.OpenZip(true) || lLoaded.mArchive.OpenZip(false), "archive opened");
			Assert.True(lArchiver.LoadSegment(lLoaded), "segment read");
			Assert.Equal(eCubeTypes.StorageHopper, lLoaded.GetCube(x, y, z));
			lHopper = lLoaded.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
			Assert.NotNull(lHopper);
			Assert.Equal(5, lHopper.mnStorageUsed);
		});
	}

	[Fact]
	public void WorldIsCreatedSavedOnQuitAndLoadedByTheNextStart()
	{
		string lDir = Folder("server-world");
		string lWorld = Path.Combine(lDir, "persistent/Worlds/World");

		string lFirst = Run(lDir, 5);
		Assert.Contains("Creating world [World]", lFirst);
		Assert.Contains("World [World] has finished loading. Starting server hosting...", lFirst);
		Assert.Empty(RepeatedExceptions(lDir));
		Assert.True(File.Exists(Path.Combine(lWorld, "world.dat")));
		string[] lArchives = Directory.GetFiles(Path.Combine(lWorld, "Segments"), "*.zip").Select(Path.GetFileName).ToArray();
		Assert.NotEmpty(lArchives);

		// The second start finds the world and reads its segments from the archives written by the first.
		string lSecond = Run(lDir, 5);
		Assert.Contains("Loading world [World]", lSecond);
		Assert.DoesNotContain("Creating world", lSecond);
		string lLog = File.ReadAllText(Path.Combine(lDir, "data/output_log.txt"));
		Assert.Contains("Read world data for directory: <World>", lLog);
		Assert.DoesNotContain("WorldData didn't load", lLog);
		foreach (string lArchive in lArchives) Assert.DoesNotContain("Creating new archive: " + Path.Combine(lWorld, "Segments", lArchive), lLog);
		Assert.Empty(RepeatedExceptions(lDir));

		// A world.dat that fails its check is not read: the world starts with default settings and is saved again.
		File.WriteAllBytes(Path.Combine(lWorld, "world.dat"), new byte[] { 1, 2, 3 });
		// A longer temp file left by an earlier failed save keeps none of its bytes in the next save.
		File.WriteAllBytes(Path.Combine(lWorld, "Players/0/persistent.dat.temp"), new byte[65536]);
		Assert.Contains("Loading world [World]", Run(lDir, 0));
		lLog = File.ReadAllText(Path.Combine(lDir, "data/output_log.txt"));
		Assert.Contains("does not match expected CRC", lLog);
		Assert.True(new FileInfo(Path.Combine(lWorld, "world.dat")).Length > 3);
		Assert.Equal(DiskUtils.CalculateCrc32(Path.Combine(lWorld, "world.dat")), File.ReadAllText(Path.Combine(lWorld, "world.dat.crc")));
		Assert.True(new FileInfo(Path.Combine(lWorld, "Players/0/persistent.dat")).Length < 65536);
	}

	// A headless server keeps no music: the music manager, which calls the survival pet at dawn and dusk, is gone. The
	// weather's clock is set just before each hour: two dawns and the dusk between them, then midnight.
	[Fact]
	public void TheServerRunsThroughTwoInGameDawnsAndADuskWithNoException()
	{
		Game.Isolated(() =>
		{
			string lWorlds = Path.Combine(Game.DataFolder, "server-dawn");
			Directory.CreateDirectory(lWorlds);
			StartInProcess(lWorlds);
			Assert.Equal(eGameMode.eSurvival, WorldScript.meGameMode);
			// The clock stands still until the survival start's intro has played.
			Assert.True(Game.RunUntil(() => GameManager.instance.mIntroManager == null, 120), "the survival start ended");
			long lFrom = Game.LogLength;
			UniStormWeatherSystem_C lWeather = UniStormWeatherSystem_C.instance;
			foreach (int lHour in new[] { 5, 17, 5 })
			{
				lWeather.currentTimeOfDay = (lHour - 0.02f) / 24f;
				Assert.True(Game.RunUntil(() => (int)lWeather.hourCounter == lHour, 10), "hour " + lWeather.hourCounter);
				Game.RunUntil(() => false, 1);
			}
			// Just before midnight: the clock runs into the next day.
			float lDay = lWeather.dayCounter;
			lWeather.currentTimeOfDay = (24 - 0.02f) / 24f;
			Assert.True(Game.RunUntil(() => lWeather.dayCounter != lDay, 10), "day " + lWeather.dayCounter + " at hour " + lWeather.hourCounter);
			string lLog = Game.LogSince(lFrom);
			Assert.DoesNotContain("at AudioMusicManager", lLog);
			Assert.DoesNotContain("Exception", lLog);
			Assert.Null(UnityEngine.GameObject.Find("AudioMusicManager"));
			QuitInProcess();
		});
	}
}
