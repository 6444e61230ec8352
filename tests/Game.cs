// The tests' start: the working folder that holds Default/ and Levels/, a fresh data folder for worlds and
// settings, and the player loop run frame by frame. The engine is one per process, so tests run one at a time.
using System;
using System.IO;
using System.Threading;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
	public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

	static Game()
	{
		string lDir = AppDomain.CurrentDomain.BaseDirectory;
		while (!Directory.Exists(Path.Combine(lDir, "Levels"))) lDir = Path.GetDirectoryName(lDir);
		Environment.CurrentDirectory = lDir;
		Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(DataFolder, "persistent"));
		Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(DataFolder, "data"));
	}

	public static void Start(string level)
	{
		PlayerLoop.Reset();
		PlayerLoop.LoadFirstLevel(level);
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
