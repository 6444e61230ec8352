using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// Creative mode in the game (no -batchmode): a creative world made through the world select panel, as a
// user makes it, shared by the class's tests in an application domain of its own.
public class CreativeTests : IClassFixture<CreativeTests.CreativeWorld>
{
	public class CreativeWorld : Game.Domain
	{
		public CreativeWorld() { Run(Start); }

		static void Start()
		{
			string lWorlds = Path.Combine(Game.DataFolder, "creative");
			if (Directory.Exists(lWorlds)) Directory.Delete(lWorlds, true);
			Directory.CreateDirectory(lWorlds);
			typeof(DiskWorld).GetField("WorldsDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, lWorlds);
			File.WriteAllText(Path.Combine(Application.persistentDataPath, "settings.ini"), "[multiplayer]\nPort=27160\n");
			PersistentSettings.mbHeadlessServer = false;
			Game.Start("Boot");
			Assert.True(Game.RunUntil(() => GameObject.Find("World") != null, 10));
			PlayerLoop.Step();
			GameObject.Find("World").SendMessage("OnClick");
			PlayerLoop.Step();
			Press("World_Mode_Right_Arrow");
			Press("Create_World_Button");
			Assert.True(Game.RunUntil(() => WorldLoadState.State == WorldLoadStateEnum.Playing, 90));
		}

		public override void Dispose()
		{
			Run(Leave);
			base.Dispose();
		}

		static void Leave()
		{
			GameManager.instance.LeaveWorld(true);
			Game.RunUntil(() => false, 20);
			File.Delete(Path.Combine(Application.persistentDataPath, "settings.ini"));
		}
	}

	// A frame passes (a shown panel's buttons start), then the button is released, as NGUI sends it.
	static void Press(string button)
	{
		PlayerLoop.Step();
		GameObject.Find(button).SendMessage("OnPress", false);
	}

	readonly CreativeWorld mWorld;

	public CreativeTests(CreativeWorld world) { mWorld = world; }

	[Fact]
	public void ACreativeWorldMadeThroughTheMenuReachesPlayingWithOneLocalPlayer()
	{
		mWorld.Run(() =>
		{
			Assert.Equal(eGameMode.eCreative, WorldScript.meGameMode);
			Game.RunUntil(() => false, 3);
			Assert.Single(UnityEngine.Object.FindObjectsOfType(typeof(LocalPlayerScript)));
		});
	}

	// A private handler of a script, as its key reaches it (the engine's Input has no device here).
	static object Key(object script, string method, params object[] args)
	{
		return script.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(script, args);
	}

	static PlayerBlockPicker Picker { get { return WorldScript.instance.localPlayerInstance.mPlayerBlockPicker; } }

	static ushort Cube(long x, long y, long z) { return WorldScript.instance.GetSegment(x, y, z).GetCube(x, y, z); }

	static string Label(string name) { return GameObject.Find(name).GetComponent<UILabel>().text; }

	// The player turns to the given heading and looks at the ground some blocks ahead, as the mouse turns the camera.
	static void Look(float heading, float pitch = -12)
	{
		LocalPlayerScript lPlayer = WorldScript.instance.localPlayerInstance;
		lPlayer.rotationY = pitch;
		lPlayer.PlayerCamHolder.transform.localEulerAngles = new Vector3(-pitch, heading, 0);
		PlayerLoop.Step();
		Assert.True(Game.RunUntil(() => Picker.selectBlockSegment != null, 10));
	}

	[Fact]
	public void SuperBuildBuildsABoxASphereAndACylinderWhereThePlayerPoints()
	{
		mWorld.Run(() =>
		{
			CreativeManager lCreative = CreativeManager.instance;
			// F8 with the laser drill held: the tool and its panel.
			Assert.Equal(eWeaponType.eLaserDrill, WeaponSelectScript.meActiveWeapon);
			lCreative.mbEnabled = true;
			UIManager.instance.OpenSuperBuildPanel();
			ushort lType = WorldScript.mLocalPlayer.mBuildType;
			Assert.True(CreativeManager.VerifyAllowedBlock(lType));

			// F9 picks the shape, Insert builds it on the face the player points at, its base on that face.
			Look(0);
			lCreative.meMode = CreativeManager.eMode.ePreviewCube;
			PlayerLoop.Step();
			long x = Picker.selectFaceX, y = Picker.selectFaceY, z = Picker.selectFaceZ;
			ushort lAbove = Cube(x, y + 5, z), lBeside = Cube(x + 3, y + 4, z);
			Key(lCreative, "BuildBox", false);
			Assert.True(Game.RunUntil(() => Cube(x + 2, y + 4, z + 2) == lType && Label("SuperBuild_Progress_Label") == "Idle", 10));
			Assert.Equal("125m3", Label("SuperBuild_Volume_Label"));
			Assert.Equal(lType, Cube(x - 2, y + 4, z - 2));
			Assert.Equal(lAbove, Cube(x, y + 5, z));
			Assert.Equal(lBeside, Cube(x + 3, y + 4, z));

			// A sphere of radius 2 (the X key's size) to the right.
			lCreative.mnSize = 2;
			Look(90);
			lCreative.meMode = CreativeManager.eMode.ePreviewSphere;
			PlayerLoop.Step();
			x = Picker.selectFaceX; y = Picker.selectFaceY; z = Picker.selectFaceZ;
			lAbove = Cube(x, y + 5, z); lBeside = Cube(x + 2, y + 4, z + 2);
			Key(lCreative, "BuildSphere", false);
			Assert.True(Game.RunUntil(() => Cube(x, y + 4, z) == lType, 10));
			Assert.Equal(lType, Cube(x + 1, y + 3, z + 1));
			Assert.Equal(lType, Cube(x - 2, y + 2, z));
			Assert.Equal(lAbove, Cube(x, y + 5, z));
			Assert.Equal(lBeside, Cube(x + 2, y + 4, z + 2));

			// A cylinder of radius 2 and height 5 behind.
			Look(180);
			lCreative.meMode = CreativeManager.eMode.ePreviewCylinder;
			PlayerLoop.Step();
			x = Picker.selectFaceX; y = Picker.selectFaceY; z = Picker.selectFaceZ;
			lAbove = Cube(x, y + 5, z); lBeside = Cube(x + 3, y + 4, z);
			Key(lCreative, "BuildCylinder", false);
			Assert.True(Game.RunUntil(() => Cube(x + 2, y + 4, z) == lType, 10));
			Assert.Equal(lType, Cube(x - 1, y + 4, z + 1));
			Assert.Equal(lType, Cube(x + 2, y + 4, z + 2));
			Assert.Equal(lAbove, Cube(x, y + 5, z));
			Assert.Equal(lBeside, Cube(x + 3, y + 4, z));
			lCreative.Hide();
		});
	}
}
