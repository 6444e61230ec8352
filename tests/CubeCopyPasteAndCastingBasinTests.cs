using UnityEngine;
using Xunit;

// Rules of cube faces, copy-paste entries and casting basin parts, called directly with no world started.
public class CubeCopyPasteAndCastingBasinTests
{
	[Fact]
	public void TopAndBottomFacesPointUpAndDown()
	{
		Assert.Equal(new Vector3(0, 1, 0), CubeHelper.GetDirectionVector(CubeHelper.TOP));
		Assert.Equal(new Vector3(0, -1, 0), CubeHelper.GetDirectionVector(CubeHelper.BOT));
		Assert.Equal(new Vector3(1, 0, 0), CubeHelper.GetDirectionVector(CubeHelper.EAST));
	}

	[Fact]
	public void ClearedCopyPasteEntryKeepsNoCubeDataVolumeOrMass()
	{
		CopyPasteEntry lEntry = new CopyPasteEntry();
		lEntry.Prepare(2, 3, 4);
		lEntry.mnMass = 5;
		Assert.Equal(24, lEntry.mnVolume);

		lEntry.Clear();

		Assert.Null(lEntry.maData);
		Assert.Null(lEntry.maCubeData);
		Assert.Equal(0, lEntry.mnVolume);
		Assert.Equal(0, lEntry.mnMass);
		Assert.Equal(-1, lEntry.mnX);
	}

	[Fact]
	public void CastingBasinSidePartWithNoLinkedCentreShowsItsName()
	{
		// As a client makes it, which takes no frustrum.
		WorldScript.mbIsServer = false;
		try
		{
			ContinuousCastingBasin lSide = new ContinuousCastingBasin(null, 0, 0, 0, eCubeTypes.ContinuousCastingBasin, 0, 0, true);
			Assert.Equal("Continuous Casting Basin", lSide.GetPopupText());
		}
		finally
		{
			WorldScript.mbIsServer = true;
		}
	}

	// A save file cut short is an error to the caller, not a weapon loaded as if whole.
	[Fact]
	public void LoadingAWeaponFromATruncatedSaveFileThrows()
	{
		Game.Isolated(() =>
		{
			System.IO.File.WriteAllBytes(Application.dataPath + "\\Weapon_cut.sav", new byte[4]);
			Assert.ThrowsAny<System.Exception>(() => new Weapon(3).LoadGunFromFile("cut"));
		});
	}

	// A save that cannot be written, here because a folder stands where the file goes, is an error to the caller.
	[Fact]
	public void SavingAWeaponWhereTheFileCannotBeWrittenThrows()
	{
		Game.Isolated(() =>
		{
			System.IO.Directory.CreateDirectory(Application.dataPath + "\\Weapon_blocked.sav");
			Assert.ThrowsAny<System.Exception>(() => new Weapon(3).SaveGunToFile("blocked"));
		});
	}
}
