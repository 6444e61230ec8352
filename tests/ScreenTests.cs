using System;
using System.IO;
using UnityEngine;
using Xunit;

// The in-game screens of a new survival world entered through the world select panel, as a user enters it.
// Keys and buttons are held, let go or typed through the input stand-in for a frame; NGUI buttons get the
// messages NGUI sends them on a click. Looking at a machine is the block picker's selection, set before each frame.
public class ScreenTests : IClassFixture<ScreenTests.SurvivalWorld>
{
	public class SurvivalWorld : Game.Domain
	{
		public SurvivalWorld() { Run(Start); }

		static void Start()
		{
			// Its own worlds folder and port.
			Game.OwnWorldsAndPort("screens", 27150, true);
			MainMenuCamScript.mnCurrentlySelectedWorld = 0;
			WorldLoadState.State = WorldLoadStateEnum.Menu;
			PersistentSettings.mbHeadlessServer = false;
			Game.Start("Boot");
			PersistentSettings.PersistentInit();
			Assert.True(Game.RunUntil(() => GameObject.Find("World") != null, 10));
			PlayerLoop.Step();
			GameObject.Find("World").SendMessage("OnClick");
			PlayerLoop.Step();
			PlayerLoop.Step();
			GameObject.Find("Create_World_Button").SendMessage("OnPress", false);
			Assert.True(Game.RunUntil(() => WorldLoadState.State == WorldLoadStateEnum.Playing, 90));
			// The survival start: the drop ship lands after half a minute and the base is built.
			Assert.True(Game.RunUntil(() => GameState.PlayerSpawned && GameManager.instance.mIntroManager != null, 30));
			IntroManager lIntro = GameManager.instance.mIntroManager;
			Assert.True(Game.RunUntil(() => GameManager.instance.mIntroManager == null, 120));
			BaseX = lIntro.mBaseX; BaseY = lIntro.mBaseY; BaseZ = lIntro.mBaseZ;
			// The tutorial's welcome, closed by its OK button.
			Assert.True(Game.RunUntil(() => Shown("Confirmation_Message_Label"), 30));
			Press("Confirmation_Left_Button", false);
			Assert.False(Shown("Confirmation_Message_Label"));
			Game.RunUntil(() => false, 2);
		}

		// The pause menu's Quit button leaves the world and quits the game.
		public override void Dispose()
		{
			Run(() =>
			{
				File.Delete(Path.Combine(Application.persistentDataPath, "settings.ini"));
				Escape();
				Press("Pause_Quit_Button", false);
				Game.RunUntil(() => false, 60);
				Assert.False(PlayerLoop.Step());
				Assert.True(File.Exists(Path.Combine(DiskWorld.GetWorldsDir(), "World/world.dat.crc")));
			});
			base.Dispose();
		}
	}

	readonly SurvivalWorld mWorld;

	public ScreenTests(SurvivalWorld world) { mWorld = world; }

	static UIManager UI { get { return UIManager.instance; } }

	// Runs the body in the world's domain and fails on an exception that the log got meanwhile.
	void Run(Action body) { mWorld.Run(new Checked { mBody = body }.Run); }

	[Serializable]
	class Checked
	{
		public Action mBody;

		public void Run()
		{
			long lStart = Game.LogLength;
			mBody();
			Assert.DoesNotContain("Exception", Game.LogSince(lStart));
		}
	}

	static void Frames(int count, SegmentEntity lookedAt = null, ushort cube = 0)
	{
		for (int i = 0; i < count; i++)
		{
			Look(lookedAt, cube);
			Assert.True(PlayerLoop.Step(), "the game runs");
			System.Threading.Thread.Sleep(5);
		}
	}

	static void Look(SegmentEntity lookedAt, ushort cube)
	{
		if (lookedAt == null) return;
		PlayerBlockPicker lPicker = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker;
		lPicker.selectedEntity = lookedAt;
		lPicker.selectBlockType = cube;
	}

	// The text that looking at the machine puts in the info panel, in the first frame after the panel is
	// cleared, with the player standing in the loaded world (else the panel tells of that). Once the tutorial
	// has come to scanning, every 40th frame's hint about an unscanned block may take that frame's panel.
	static string Popup(SegmentEntity machine, ushort cube)
	{
		Assert.True(Game.RunUntil(() => WorldScript.instance.localPlayerInstance.AbandonCounter == 0, 60));
		for (int i = 0; ; i++)
		{
			UI.mrSIPTime = 0f;
			Frames(1, machine, cube);
			if (i == 2 || !UI.Survival_Info_Panel_Label.text.StartsWith("Unknown block detected")) return UI.Survival_Info_Panel_Label.text;
		}
	}

	// A frame passes (a shown panel's buttons start), then the button gets NGUI's press or release.
	static void Press(string button, bool down)
	{
		Frames(1);
		GameObject.Find(button).SendMessage("OnPress", down);
	}

	// A click: the pressed object becomes NGUI's selected one (a text field loses its focus), then gets OnClick.
	// The machine whose window is open is looked at meanwhile, as its window closes when the player looks away;
	// a list's rows are made by the panel's own update, a few frames after it opens.
	static void Click(string button, SegmentEntity lookedAt = null, ushort cube = 0)
	{
		Frames(1, lookedAt, cube);
		for (int i = 0; i < 100 && GameObject.Find(button) == null; i++) Frames(1, lookedAt, cube);
		UICamera.selectedObject = GameObject.Find(button);
		Assert.True(UICamera.selectedObject != null, button);
		Look(lookedAt, cube);
		UICamera.selectedObject.SendMessage("OnClick");
	}

	// Frames (one unless told) with the key (a KeyCode name) or button held down, as a user presses it.
	static void Key(string key, SegmentEntity lookedAt = null, ushort cube = 0, int frames = 1)
	{
		Input.mHeld.Add(key);
		Frames(frames, lookedAt, cube);
		Input.mHeld.Clear();
	}

	// One frame in which the button is let go.
	static void KeyUp(string button, SegmentEntity lookedAt = null, ushort cube = 0)
	{
		Input.mReleased.Add(button);
		Frames(1, lookedAt, cube);
		Input.mReleased.Clear();
	}

	// One frame in which the text is typed.
	static void Type(string text)
	{
		Input.mTyped = text;
		Frames(1);
		Input.mTyped = "";
	}

	static void Escape() { Key("Escape"); }

	// The context entries the handbook gathers from the screens.
	static System.Collections.Generic.List<HandbookContextEntry> Context()
	{
		HandbookManager lManager = new HandbookManager(UI.mHelpPanel);
		lManager.RefreshContextualHelp();
		return lManager.mHandbookContextEntries;
	}

	static bool Shown(string name) { return GameObject.Find(name) != null; }

	static T Fetch<T>(eSegmentEntity type, long x, long y, long z) where T : SegmentEntity
	{
		T lEntity = null;
		Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x, y, z) != null && (lEntity = WorldScript.instance.GetSegment(x, y, z).FetchEntity(type, x, y, z) as T) != null, 10));
		return lEntity;
	}

	// Where the survival start built its base.
	static long BaseX, BaseY, BaseZ;

	[Fact]
	public void InventorySelfCraftingResearchAndHandbookOpenAndCloseAndEscapeClosesThemBeforePausing()
	{
		Run(() =>
		{
			// The Inventory key opens the panel when it is hidden and hides it when it is shown.
			Assert.False(UIManager.IsInventoryShown());
			Key("Inventory");
			Assert.True(UIManager.IsInventoryShown());
			Assert.True(Shown("Inventory_Slot80_Collider"));
			Frames(3);
			Key("Inventory");
			Assert.False(UIManager.IsInventoryShown());

			// Self Crafting shows its panel; the key closes a shown panel.
			Assert.False(UI.mCraftingPanel.gameObject.activeSelf);
			KeyUp("Self Crafting");
			Assert.False(UIManager.IsInventoryShown());
			Assert.True(UI.mCraftingPanel.gameObject.activeSelf);
			Assert.True(Shown("Crafting_Label_Panel"));
			Frames(3);
			Assert.True(UI.mCraftingPanel.gameObject.activeSelf);
			KeyUp("Self Crafting");
			Assert.False(Shown("Crafting_Label_Panel"));

			// The Help key shows the handbook and closes it.
			Key("Help");
			Assert.True(UI.mHelpPanel.gameObject.activeSelf);
			Frames(3);
			Key("Help");
			Assert.False(UI.mHelpPanel.gameObject.activeSelf);

			// Interact on the base's research station opens its panel; the handbook's context lists the research
			// station only while it is open.
			Assert.DoesNotContain(Context(), e => e.CubeType == eCubeTypes.ResearchStation);
			ResearchStation lStation = Fetch<ResearchStation>(eSegmentEntity.ResearchStation, BaseX, BaseY, BaseZ + 3);
			Assert.True(Game.RunUntil(() => WorldScript.instance.localPlayerInstance.AbandonCounter == 0, 60));
			KeyUp("Interact", lStation, eCubeTypes.ResearchStation);
			Assert.True(Shown("Research_Label_Panel"));
			Assert.Contains(Context(), e => e.CubeType == eCubeTypes.ResearchStation);

			// Escape closes the open window and does not pause; the next Escape pauses.
			Escape();
			Assert.False(UI.mResearchPanel.mbActive);
			Assert.False(Shown("Research_Label_Panel"));
			Assert.False(UIManager.GamePaused);
			Key("Inventory");
			Escape();
			Assert.False(UIManager.IsInventoryShown());
			Assert.False(UIManager.GamePaused);
			Escape();
			Assert.True(UIManager.GamePaused);
			Assert.True(Shown("Pause_Panel"));

			// The pause menu's handbook button shows the handbook; Escape while paused closes it and resumes.
			Press("Pause_Handbook_Button", false);
			Assert.True(UI.mHelpPanel.gameObject.activeSelf);
			Assert.False(Shown("Pause_Panel"));
			Frames(3);
			Escape();
			Assert.False(UI.mHelpPanel.gameObject.activeSelf);
			Assert.False(UIManager.GamePaused);
			Frames(3);
		});
	}

	[Fact]
	public void HolobaseButtonShowsTheBaseAsAHologramAndHidesItAgain()
	{
		Run(() =>
		{
			// The Holobase button turns the holographic base on: its camera and panel show, and the base's
			// machines are found and shown on it, the central power hub among them.
			Assert.False(Holobase.mbBaseActive);
			Assert.False(Shown("HoloBase_Panel"));
			Key("Holobase");
			Assert.True(Holobase.mbBaseActive);
			Assert.True(Holobase.instance.HoloCamera.enabled);
			Assert.True(Shown("HoloBase_Panel"));
			Assert.True(Game.RunUntil(() => Shown("HoloBase CentralPowerHub"), 10));
			Frames(3);

			// The button again turns it off and takes the machines' holograms away.
			Key("Holobase");
			Assert.False(Holobase.mbBaseActive);
			Assert.False(Holobase.instance.HoloCamera.enabled);
			Assert.False(Shown("HoloBase_Panel"));
			Frames(1);
			Assert.False(Shown("HoloBase CentralPowerHub"));
		});
	}

	[Fact]
	public void PauseMenuOpensSettingsAndSkinSelectWhoseControlsWorkAndResumes()
	{
		Run(() =>
		{
			Escape();
			Assert.True(UIManager.GamePaused);

			// Settings replaces the pause menu; a moved slider sets what its label shows; closing brings the menu back.
			Press("Pause_Settings_Button", true);
			Assert.True(Shown("Settings_Panel"));
			Assert.False(Shown("Pause_Panel"));
			Frames(3);
			GameObject.Find("FOV_Slider").GetComponent<UISlider>().sliderValue = 1f;
			Assert.Equal(130, PersistentSettings.DefaultFOV);
			Assert.Equal("130°", GameObject.Find("Label_FOV_#").GetComponent<UILabel>().text);
			Press("Settings_Close_Button", false);
			Assert.False(Shown("Settings_Panel"));
			Assert.True(Shown("Pause_Panel"));

			// Skin select lists the skins; a chosen slot is previewed and Accept gives it to the player.
			Press("Pause_Skin_Button", true);
			Assert.True(Shown("Skin_Select_Graphics_Panel"));
			Frames(3);
			Assert.Equal("Skin 20", GameObject.Find("Skin_Name_Slot_20").GetComponent<UILabel>().text);
			Click("Skin_Slot_2");
			Frames(2);
			Assert.Equal("Skin 2", GameObject.Find("Skin_Selected_Name_Label").GetComponent<UILabel>().text);
			Click("Accept_Button_Off");
			Assert.Equal(1, WorldScript.mLocalPlayer.mnNextSkin);
			Assert.False(Shown("Skin_Select_Graphics_Panel"));
			Assert.True(Shown("Pause_Panel"));
			Press("Pause_Skin_Button", true);
			Frames(2);
			Click("Cancel_Button");
			Assert.False(Shown("Skin_Select_Label_Panel"));

			Press("Pause_Resume_Button", true);
			Assert.False(UIManager.GamePaused);
			Assert.False(Shown("Pause_Panel"));
			Frames(3);
		});
	}

	[Fact]
	public void MultiplayerButtonOffersHostingWhichWaitsForTheTutorialThenHostsAndShowsTheHostPanel()
	{
		Run(() =>
		{
			Escape();
			Press("Pause_Multiplayer_Button", true);
			Assert.True(UI.mMultiplayerNonHostPanel.gameObject.activeSelf);
			Frames(3);
			Assert.Equal("27150", GameObject.Find("NonHost_Port_Label").GetComponent<UILabel>().text);
			Press("NonHost_Close_Button", false);
			Assert.False(UI.mMultiplayerNonHostPanel.gameObject.activeSelf);
			Assert.True(Shown("Pause_Panel"));

			Press("Pause_Multiplayer_Button", true);
			Click("NonHost_Host_Button");
			Assert.Equal("Tutorial not complete!", GameObject.Find("Confirmation_Title_Label").GetComponent<UILabel>().text);
			Assert.False(UI.mMultiplayerNonHostPanel.gameObject.activeSelf);
			Press("Confirmation_Left_Button", false);
			Assert.False(Shown("ConfirmationPanel"));
			// The game stays paused with no menu; Escape resumes and pauses again.
			Escape();
			Assert.False(UIManager.GamePaused);
			Escape();

			SurvivalPlayerScript.meTutorialState = SurvivalPlayerScript.eTutorialState.TutorialComplete;
			Press("Pause_Multiplayer_Button", true);
			GameObject.Find("NonHost_MaxPlayers_Label").GetComponent<UIInput>().text = "4";
			Click("NonHost_Host_Button");
			Assert.True(Game.RunUntil(() => NetworkManager.mbHostingServer, 10));
			Assert.True(UI.mMultiplayerHostPanel.gameObject.activeSelf);
			Frames(3);
			Assert.Equal("27150", GameObject.Find("Hosting_Settings_Port_Label").GetComponent<UILabel>().text);
			// A client joins; the Players tab lists it under the host, and Kick on its row disconnects it.
			string lClientLog = Path.Combine(Game.DataFolder, "screens-client/data/output_log.txt");
			using (new PlayerProcess(Path.Combine(Game.DataFolder, "screens-client"), "+connect", "127.0.0.1:27150"))
			{
				Click("Multiplayer_Hosting_Players_Button_Off");
				Assert.True(Game.RunUntil(() => !string.IsNullOrEmpty(GameObject.Find("Hosting_Players_Playername2").GetComponent<UILabel>().text), 60));
				// Its player's files, which have the host's name here, are loaded before the kick, not during a later test.
				Player lJoined = NetworkManager.instance.mServerThread.GetConnections().Find(c => c.mPlayer != null).mPlayer;
				Assert.True(Game.RunUntil(() => lJoined.CheckReady(WorldScript.meGameMode), 30));
				Click("Hosting_Players_Highlight2");
				Click("Hosting_Kick_Button");
				Assert.True(Game.RunUntil(() => File.ReadAllText(lClientLog).Contains("[Network] Disconnected: Kicked"), 10));
			}
			// A name submitted in the white list's add-name field is listed, and the text entry ends.
			Click("Multiplayer_Hosting_Whitelist_Button_Off");
			Click("Hosting_Whitelist_AddPlayerLabel");
			UI.mMultiplayerHostPanel.OnSubmitWhitelist("friend");
			Frames(1);
			Assert.Equal("friend", GameObject.Find("Hosting_Whitelist_Playername1").GetComponent<UILabel>().text);
			Assert.False(UIManager.mbEditingTextField);
			Press("Hosting_Close_Button", false);
			Assert.False(UI.mMultiplayerHostPanel.gameObject.activeSelf);
			Escape();
			Assert.False(UIManager.GamePaused);
		});
	}

	[Fact]
	public void ChatOpensShowsASentLineAndClosesOnEscape()
	{
		Run(() =>
		{
			// Return, let go, opens the chat; a typed line and Enter send it, and it is shown.
			KeyUp("Return");
			Assert.True(Shown("Chat_Message_Input_Label"));
			Type("Hello there\r");
			Frames(2);
			string lShown = WorldScript.mLocalPlayer.mUserName;
			Assert.Contains(GameObject.Find("DisplayLabelHolder").GetComponentsInChildren<UILabel>(), l => l.text == "[" + lShown + "] Hello there");
			// Escape stops the edit; the panel hides once Return is up, and the game is not paused.
			Escape();
			Frames(2);
			Assert.False(Shown("Chat_Message_Input_Label"));
			Assert.False(UIManager.GamePaused);
			Assert.True(UI.mChatPanel.ShouldShow());
		});
	}

	[Fact]
	public void TwoChatLinesSentTogetherAreBothShown()
	{
		Run(() =>
		{
			// With the panel closed, both recent lines stand one above the other.
			ChatPanelScript.AddSystemMessage("first of two");
			ChatPanelScript.AddSystemMessage("second of two");
			Frames(2);
			UILabel[] lShown = GameObject.Find("DisplayLabelHolder").GetComponentsInChildren<UILabel>();
			Assert.Contains(lShown, l => l.text.Contains("first of two"));
			Assert.Contains(lShown, l => l.text.Contains("second of two"));
		});
	}

	[Fact]
	public void ItemSplitTakesTheTypedAmountIntoTheTargetSlot()
	{
		Run(() =>
		{
			PlayerInventory lInventory = WorldScript.mLocalPlayer.mInventory;
			ItemBase lStack = ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 10);
			lInventory.AddItemAt(8, 7, lStack);
			Key("Inventory");
			Frames(1);
			// The stack is dragged from its slot and dropped with Shift held on the empty slot beside it (slot n is
			// column n-1 of ten).
			GameObject lFrom = GameObject.Find("Inventory_Slot79_Collider"), lTo = GameObject.Find("Inventory_Slot80_Collider");
			lFrom.SendMessage("OnHover", true);
			lFrom.SendMessage("OnPress", true);
			Frames(1);
			lFrom.SendMessage("OnHover", false);
			lTo.SendMessage("OnHover", true);
			Input.mHeld.Add("LeftShift");
			lTo.SendMessage("OnPress", false);
			Input.mHeld.Clear();
			Assert.True(UI.mSplitPanel.gameObject.activeSelf);
			GameObject.Find("Item_Split_Right_Label").GetComponent<UIInput>().text = "4";
			Frames(2);
			Assert.Equal("6", GameObject.Find("Item_Split_Left_Label").GetComponent<UILabel>().text);
			Click("Item_Split_Accept");
			Assert.False(UI.mSplitPanel.gameObject.activeSelf);
			Assert.Equal(6, ItemManager.GetCurrentStackSize(lInventory.GetItemAt(8, 7)));
			Assert.Equal(4, ItemManager.GetCurrentStackSize(lInventory.GetItemAt(9, 7)));
			lTo.SendMessage("OnHover", false);
			// The text field's focus is seen as left in the next frame.
			Frames(1);
			Escape();
			Assert.False(UIManager.IsInventoryShown());
			Assert.False(UIManager.GamePaused);
			lInventory.RemoveItemAt(8, 7);
			lInventory.RemoveItemAt(9, 7);
		});
	}

	static void OpensItsWindow(SegmentEntity machine, ushort cube)
	{
		Key("Interact", machine, cube);
		Frames(3, machine, cube);
		Assert.True(UI.mGenericMachinePanel.gameObject.activeSelf);
		Assert.Same(machine, UI.mGenericMachinePanel.targetEntity);
		Escape();
		Assert.False(UI.mGenericMachinePanel.gameObject.activeSelf);
		Assert.False(UIManager.GamePaused);
	}

	[Fact]
	public void TheSurvivalStartsMachinesShowTheirWindowsWhileLookedAt()
	{
		Run(() =>
		{
			OreSmelter lSmelter = Fetch<OreSmelter>(eSegmentEntity.OreSmelter, BaseX, BaseY, BaseZ - 1);
			Assert.StartsWith("Ore Smelter", Popup(lSmelter, eCubeTypes.OreSmelter));
			// Interact opens the machine's window, which stays while looked at; Escape closes it.
			OpensItsWindow(lSmelter, eCubeTypes.OreSmelter);
			OpensItsWindow(Fetch<OreExtractor>(eSegmentEntity.OreExtractor, BaseX + 6, BaseY, BaseZ + 2), eCubeTypes.OreExtractor);
			// The manufacturing plant's Interact, let go, shows its recipes in the crafting panel.
			ManufacturingPlant lPlant = Fetch<ManufacturingPlant>(eSegmentEntity.ManufacturingPlant, BaseX - 2, BaseY, BaseZ + 1);
			KeyUp("Interact", lPlant, eCubeTypes.ManufacturingPlant);
			Assert.True(Shown("Crafting_Label_Panel"));
			Escape();
			Assert.False(Shown("Crafting_Label_Panel"));
			Assert.False(UIManager.GamePaused);

			PowerStorageBlock lBattery = Fetch<PowerStorageBlock>(eSegmentEntity.PowerStorageBlock, BaseX + 2, BaseY, BaseZ + 2);
			Assert.StartsWith("Power Storage", Popup(lBattery, eCubeTypes.PowerStorageBlock));
			// Holding Extract draws the block's power into an empty suit; holding Interact gives it back.
			SurvivalPowerPanel.mrSuitPower = 0f;
			Key("Extract", lBattery, eCubeTypes.PowerStorageBlock, 10);
			float lrDrawn = SurvivalPowerPanel.mrSuitPower;
			Assert.True(lrDrawn > 1f);
			Key("Interact", lBattery, eCubeTypes.PowerStorageBlock, 10);
			Assert.True(SurvivalPowerPanel.mrSuitPower < lrDrawn);
			// Suspended as when its segment leaves the local view, then updated again, back in view before its object
			// was dropped: it looks its parts up anew.
			lBattery.UnitySuspended();
			Frames(2);

			CentralPowerHub lHub = Fetch<CentralPowerHub>(eSegmentEntity.CentralPowerHub, BaseX, BaseY + 1, BaseZ + 1);
			Assert.StartsWith("Central Power Hub", Popup(lHub, eCubeTypes.CentralPowerHub));
			Assert.True(Shown("Power_Hub_Popup_Panel"));
			// Interact, let go, opens the hub's panel; Escape closes it.
			KeyUp("Interact", lHub, eCubeTypes.CentralPowerHub);
			Assert.True(Shown("Central_Power_Hub_Panel"));
			Frames(3, lHub, eCubeTypes.CentralPowerHub);
			Escape();
			Assert.False(Shown("Central_Power_Hub_Panel"));
			Assert.False(UIManager.GamePaused);

			long x = BaseX - 4, y = BaseY, z = BaseZ - 4;
			Assert.True(WorldScript.instance.BuildOrientationFromEntity(WorldScript.instance.GetSegment(x, y, z), x, y, z, eCubeTypes.StorageHopper, 0, 1));
			StorageHopper lHopper = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x, y, z);
			Assert.StartsWith("Storage Hopper", Popup(lHopper, eCubeTypes.StorageHopper));
			// Interact changes what the hopper allows, and the suit says so.
			StorageHopper.ePermissions lBefore = lHopper.mPermissions;
			Key("Interact", lHopper, eCubeTypes.StorageHopper);
			Assert.NotEqual(lBefore, lHopper.mPermissions);
			// The hopper floats its new setting as text.
			Frames(1, lHopper, eCubeTypes.StorageHopper);
			Assert.NotEmpty(FloatingCombatTextManager.instance.mSCTs);
			Frames(3);
		});
	}

	[Fact]
	public void MissileTurretLoadedFromAHopperThatIsThenEmptyLaunchesBothItsMissilesAtAMobAboveIt()
	{
		Run(() =>
		{
			// A two-slot turret in the air by the base loads the two missiles of the hopper beside it, 15 seconds
			// apart; a mob of great health then comes 70 blocks straight above it (it sights from the cell on top).
			long x = BaseX + 8, y = BaseY + 8, z = BaseZ - 8;
			Assert.True(WorldScript.instance.BuildOrientationFromEntity(WorldScript.instance.GetSegment(x, y, z), x, y, z, eCubeTypes.MissileTurret, 1, 0));
			Assert.True(WorldScript.instance.BuildOrientationFromEntity(WorldScript.instance.GetSegment(x, y, z + 1), x, y, z + 1, eCubeTypes.StorageHopper, 0, 1));
			MissileTurretEntity lTurret = Fetch<MissileTurretEntity>(eSegmentEntity.MissileTurret, x, y, z);
			StorageHopper lHopper = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x, y, z + 1);
			ItemBase lMissiles = ItemManager.SpawnItem(ItemEntry.GetIDFromKey("BasicMissile", true));
			ItemManager.SetItemCount(lMissiles, 2);
			Assert.True(lHopper.AddItem(lMissiles));
			Assert.True(lTurret.DeliverPower(lTurret.GetRemainingPowerCapacity()));
			Assert.True(Game.RunUntil(() => lTurret.mnLoadedMissileCount == 2, 30));
			Assert.Equal(0, lHopper.mnStorageUsed);

			Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x, y + 70, z) != null && WorldScript.instance.GetSegment(x, y + 70, z).mbInitialGenerationComplete, 30));
			int lnFired = CentralPowerHub.mnMissilesFired;
			MobEntity lMob = MobManager.instance.SpawnMob(MobType.TestMob, WorldScript.instance.GetSegment(x, y + 70, z), x, y + 70, z, Vector3.zero, Vector3.forward);
			lMob.mnHealth = 1200000;
			// Each launch is shown by the turret's object in the frame after it is fired.
			Assert.True(Game.RunUntil(() => CentralPowerHub.mnMissilesFired == lnFired + 2, 40));
			Frames(3);
			Assert.Equal(0, lTurret.mnLoadedMissileCount);
		});
	}

	[Fact]
	public void DeathShowsItsPanelAndTheRespawnButtonBringsThePlayerBack()
	{
		Run(() =>
		{
			SurvivalPowerPanel.HurtWithReason(1000f, false, "Fell into the test");
			Assert.Equal(PlayState.Dead, WorldScript.mLocalPlayer.meState);
			Assert.True(UI.mDeathPanel.gameObject.activeSelf);
			Assert.Equal("Fell into the test", GameObject.Find("Death_Reason_Label").GetComponent<UILabel>().text);
			Frames(3);
			Click("Death_Respawn_Button");
			Assert.False(UI.mDeathPanel.gameObject.activeSelf);
			Assert.Equal(PlayState.Normal, WorldScript.mLocalPlayer.meState);
			Assert.True(SurvivalPowerPanel.CurrentHealth >= 5f);
			Assert.Equal(SurvivalPowerPanel.mrMaxSuitPower * 0.25f, SurvivalPowerPanel.mrSuitPower);
			Frames(3);
		});
	}

	[Fact]
	public void TheHudsPowerAndHazardPanelsShowTheSuitsPowerAndTemperatures()
	{
		Run(() =>
		{
			SurvivalPowerPanel.mrSuitPower = 100f;
			Frames(3);
			Assert.Equal("100/" + SurvivalPowerPanel.mrMaxSuitPower.ToString("F0"), GameObject.Find("Battery1_Label").GetComponent<UILabel>().text);
			Assert.NotEqual(string.Empty, GameObject.Find("Internal_Label").GetComponent<UILabel>().text);
			Assert.NotEqual(string.Empty, GameObject.Find("External_Label").GetComponent<UILabel>().text);
		});
	}

	[Fact]
	public void SelfCraftingListsTheHandRecipesAndCraftMakesTheClickedOneIntoTheInventoryOnlyWithItsMaterials()
	{
		Run(() =>
		{
			PlayerInventory lInventory = WorldScript.mLocalPlayer.mInventory;
			lInventory.RemoveItem(ItemEntries.IronBar, lInventory.GetItemCount(ItemEntries.IronBar));
			lInventory.AddItem(ItemManager.SpawnItem(ItemEntries.IronBar));
			int lnBelts = lInventory.GetCubeTypeCount(eCubeTypes.Conveyor);
			// The self crafting panel lists the recipes made by hand; a click on the first shows it.
			KeyUp("Self Crafting");
			Assert.True(Shown("Crafting_Label_Panel"));
			Assert.True(Shown("Blueprint_Slot_Background1"));
			Click("Blueprint_Slot_Background0");
			Assert.StartsWith("Conveyor Belt", GameObject.Find("ItemInfo_Title_Label").GetComponent<UILabel>().text);
			// Craft with Control held makes it from the iron bar into the inventory, and its 24 more are
			// refused for want of iron; the button is then hidden.
			Frames(1);
			Input.mHeld.Add("LeftControl");
			GameObject.Find("Craft_Button_On").SendMessage("OnPress", false);
			Input.mHeld.Clear();
			Assert.Equal(lnBelts + 4, lInventory.GetCubeTypeCount(eCubeTypes.Conveyor));
			Assert.Equal(0, lInventory.GetItemCount(ItemEntries.IronBar));
			Assert.False(Shown("Craft_Button_On"));
			KeyUp("Self Crafting");
			Assert.False(Shown("Crafting_Label_Panel"));
			lInventory.RemoveValue(eCubeTypes.Conveyor, TerrainData.GetDefaultValue(eCubeTypes.Conveyor), 4);
			Frames(3);
		});
	}

	[Fact]
	public void ResearchTabsSwitchByClickAndProcessResearchesTheClickedScan()
	{
		Run(() =>
		{
			PlayerResearch lResearch = WorldScript.mLocalPlayer.mResearch;
			ushort lOre = eCubeTypes.OreTin;
			foreach (ushort lType in new ushort[] { eCubeTypes.OreTin, eCubeTypes.OreIron, eCubeTypes.OreGold })
				if (!lResearch.IsKnown(lType, TerrainData.GetDefaultValue(lType))) { lOre = lType; break; }
			Assert.False(lResearch.IsKnown(lOre, TerrainData.GetDefaultValue(lOre)));
			lResearch.Scan(lOre, TerrainData.GetDefaultValue(lOre));
			int lnScan = 0;
			while (lResearch.GetScanByIndex(lnScan).type != lOre) lnScan++;
			ResearchStation lStation = Fetch<ResearchStation>(eSegmentEntity.ResearchStation, BaseX, BaseY, BaseZ + 3);
			lStation.mrCurrentPower = lStation.mrMaxPower;
			Assert.True(Game.RunUntil(() => WorldScript.instance.localPlayerInstance.AbandonCounter == 0, 60));
			KeyUp("Interact", lStation, eCubeTypes.ResearchStation);
			Assert.True(Shown("Scan_Tab_Full"));
			// Each tab's label switches the panel to its list.
			Click("Recipe_Tab_Label", lStation, eCubeTypes.ResearchStation);
			Assert.True(Shown("Recipe_Tab_Full"));
			Assert.False(Shown("Scan_Tab_Full"));
			Assert.Equal("RESEARCH", GameObject.Find("Process_Button_Label").GetComponent<UILabel>().text);
			Click("Project_Tab_Label", lStation, eCubeTypes.ResearchStation);
			Assert.True(Shown("Project_Tab_Full"));
			Assert.False(Shown("Recipe_Tab_Full"));
			Click("Scan_Tab_Label", lStation, eCubeTypes.ResearchStation);
			Assert.True(Shown("Scan_Tab_Full"));
			Assert.Equal("PROCESS", GameObject.Find("Process_Button_Label").GetComponent<UILabel>().text);
			// The clicked scan is processed by Process, with the station's power.
			Click("Research_Slot_Background" + lnScan, lStation, eCubeTypes.ResearchStation);
			Click("Process_Button_On", lStation, eCubeTypes.ResearchStation);
			Assert.True(lResearch.IsKnown(lOre, TerrainData.GetDefaultValue(lOre)));
			Assert.True(lStation.mrCurrentPower < lStation.mrMaxPower);
			Escape();
			Assert.False(Shown("Research_Label_Panel"));
			Assert.False(UIManager.GamePaused);
			Frames(3);
		});
	}
}
