using System.IO;
using Xunit;

// Rules of ini values and threat that can be called with no world started.
public class IniAndThreatTests
{
	// A value keeps the rest of its line, ';' and '#' included.
	[Fact]
	public void IniValueKeepsSemicolonAndHash()
	{
		string lPath = Path.Combine(Path.GetTempPath(), "comment-faults-" + System.Guid.NewGuid().ToString("N") + ".ini");
		File.WriteAllText(lPath, "[multiplayer]\nworld path=/tmp/a;b#c\nLastServer = 127.0.0.1:27012\n");
		try
		{
			Common.Ini lIni = new Common.Ini(lPath, true);
			lIni.SetSection("multiplayer");
			Assert.Equal("/tmp/a;b#c", lIni.GetString("world path", null));
			Assert.Equal("127.0.0.1:27012", lIni.GetString("LastServer", null));

			// A section header met again switches back to that section.
			File.WriteAllText(lPath, "[multiplayer]\nPort=27101\n[config]\nInvertMouse=true\n[multiplayer]\nWhitelist=true\n");
			lIni.ReadFromDisk();
			lIni.SetSection("multiplayer");
			Assert.True(lIni.GetBoolean("Whitelist", false));
		}
		finally
		{
			File.Delete(lPath);
		}
	}

	// Fewer than 20 bars a minute still add to the base threat: 10 bars give 0.5.
	[Fact]
	public void FewBarsStillAddThreat()
	{
		Game.Isolated(() =>
		{
			GameManager.mnBarsLastMin = 10;
			GameManager.mrPowerLastMin = 0f;
			GameManager.mrPowerThisMin = 0f;
			GameManager.mnOresLastMin = 0;
			GameManager.mnOresThisMin = 0;
			OrbitalEnergyTransmitter.mrGlobalPower = 0f;
			SegmentUpdater.mnNumWaspAgitators = 0;
			SegmentUpdater.mnNumWaspCalmers = 0;
			Assert.Equal(0.5f, MobSpawnManager.GetBaseThreat(), 3);
		});
	}
}
