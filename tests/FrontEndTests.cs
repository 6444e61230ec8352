using System.IO;
using UnityEngine;
using Xunit;

// The game's front end without -batchmode: the menu's clickable objects and the world select panel's
// buttons get the messages NGUI sends them on a click (OnClick, OnPress), nothing else.
public class FrontEndTests
{
	// Boot runs, the saved worlds are replaced by the given ones before the menu reads them, and the
	// menu's "World" object is clicked: the world select panel shows the first slot.
	static void StartMenu(params string[] savedWorlds)
	{
		MainMenuCamScript.mnCurrentlySelectedWorld = 0;
		WorldLoadState.State = WorldLoadStateEnum.Menu;
		PersistentSettings.mbHeadlessServer = false;
		Game.Start("Boot");
		foreach (string lDir in Directory.GetDirectories(DiskWorld.GetWorldsDir())) Directory.Delete(lDir, true);
		PersistentSettings.PersistentInit(); // once per process, as the menu does it; worlds are made with its rules
		foreach (string lName in savedWorlds) DiskWorld.CreateWorldData(lName, eGameMode.eSurvival);
		Assert.True(Game.RunUntil(() => GameObject.Find("World") != null, 10));
		PlayerLoop.Step();
		GameObject.Find("World").SendMessage("OnClick");
		PlayerLoop.Step();
	}

	// A frame passes (a shown panel's buttons start), then the button is released.
	static void Press(string button)
	{
		PlayerLoop.Step();
		GameObject.Find(button).SendMessage("OnPress", false);
	}

	// A survival option's arrow is found under its holder: a name like "Day/Night_Left_Arrow" is no path.
	static void PressOption(string arrow)
	{
		PlayerLoop.Step();
		GameObject.Find("Survival_Options_Holder").FindChild(arrow).SendMessage("OnPress", false);
	}

	static string OptionShown(string label)
	{
		return GameObject.Find("Survival_Options_Holder").FindChild(label).GetComponent<UILabel>().text;
	}

	static string ShownName()
	{
		return GameObject.Find("WorldSelectPanel/World_Name_Label").GetComponent<UILabel>().text;
	}

	// The world handed to the World level, whose load is under way. The game data is read once per
	// process (a world is left by quitting), so one test here loads a world to the end.
	static void AssertChosen(string world)
	{
		Assert.Equal(world, PersistentSettings.SelectedWorld.mPath);
		Assert.True(Directory.Exists(Path.Combine(DiskWorld.GetWorldsDir(), world)));
		Assert.False(PersistentSettings.mAsyncOperation.isDone);
	}

	[Fact]
	public void WithNoWorldYetCreateMakesANewWorldAndLoadsIt()
	{
		Game.Isolated(() =>
		{
			StartMenu();
			Assert.Equal("World", ShownName());
			Assert.Null(GameObject.Find("Enter_World_Button"));
			Press("Create_World_Button");
			AssertChosen("World");
			Assert.True(Game.RunUntil(() => WorldLoadState.State == WorldLoadStateEnum.Playing, 60));
			Assert.Equal("World", WorldScript.instance.mWorldData.mPath);
			Assert.NotNull(UIManager.instance);
			Assert.NotNull(WorldScript.mLocalPlayer);
			Assert.Equal("Not Attached to Steam", PersistentSettings.UserName);
		});
	}

	// In a domain of its own: the chosen options are kept in static fields.
	[Fact]
	public void TheSurvivalOptionsChosenByTheArrowsAreTheNewWorldsSettings()
	{
		Game.Isolated(() =>
		{
			StartMenu();
			Assert.Equal("Normal", OptionShown("Day/Night_Options_Label"));
			PressOption("Day/Night_Left_Arrow");
			Assert.Equal("Eternal Day", OptionShown("Day/Night_Options_Label"));
			PressOption("Mob_Right_Arrow");
			Assert.Equal("Hard Mobs", OptionShown("Mob_Options_Label"));
			PressOption("RushMode_Right_Arrow");
			Assert.Equal("Locked", OptionShown("RushMode_Options_Label"));
			Press("Create_World_Button");
			AssertChosen("World");
			WorldData lSaved = DiskWorld.ReadWorldData(Path.Combine(DiskWorld.GetWorldsDir(), "World", DiskArchiver.WORLD_SETTINGS_FILE));
			Assert.Equal(0, lSaved.mnDayLevel);
			Assert.Equal(2, lSaved.mnMobLevel);
			Assert.False(lSaved.mbRushMode);
		});
	}

	[Fact]
	public void TheSecondSavedWorldSelectedIsTheOneHandedToTheWorldLevel()
	{
		StartMenu("Alpha", "Beta");
		Assert.Equal(WorldSelectConsole.maWorldData[0].mPath, ShownName());
		Assert.Null(GameObject.Find("Create_World_Button"));
		Press("World_Name_Right_Arrow");
		string lSecond = WorldSelectConsole.maWorldData[1].mPath;
		Assert.Equal(lSecond, ShownName());
		// The slot after the saved worlds offers a new world under the first unused suggested name.
		Press("World_Name_Right_Arrow");
		Assert.Equal("World", ShownName());
		Assert.NotNull(GameObject.Find("Create_World_Button"));
		Press("World_Name_Left_Arrow");
		Press("Enter_World_Button");
		AssertChosen(lSecond);
		Assert.Equal(2, Directory.GetDirectories(DiskWorld.GetWorldsDir()).Length);
	}

	[Fact]
	public void DeletingASavedWorldAsksFirstAndFreesItsSlot()
	{
		StartMenu("Alpha");
		string lFolder = Path.Combine(DiskWorld.GetWorldsDir(), "Alpha");
		Press("Reset_World_On_Button");
		Assert.True(MainMenuCamScript.mbModularWindow);
		Assert.Equal("Delete World", GameObject.Find("Confirmation_Title_Label").GetComponent<UILabel>().text);
		Press("Confirmation_Right_Button");
		Assert.True(Directory.Exists(lFolder));
		Assert.Equal("Alpha", ShownName());
		Press("Reset_World_On_Button");
		Press("Confirmation_Left_Button");
		Assert.False(Directory.Exists(lFolder));
		Assert.False(MainMenuCamScript.mbModularWindow);
		Assert.Equal("World", ShownName());
		Assert.Equal("No World", GameObject.Find("World Console 1/Table Name").GetComponent<TextMesh>().text);
		Press("Create_World_Button");
		AssertChosen("World");
	}
}
