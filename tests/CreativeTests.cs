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
}
