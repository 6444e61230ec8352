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

		// Where this world's part of the log begins.
		public static long mnLogStart;

		static void Start()
		{
			mnLogStart = Game.LogLength;
			Enter("creative", 27160, true);
			// The drop pod holds the camera for about three seconds after the player spawns, then hands over the laser drill and goes.
			Assert.True(Game.RunUntil(() => GameObject.Find("DropPod") == null, 30));
			// The ground around the player, where the tests build, is generated.
			Assert.True(Game.RunUntil(() => AroundThePlayer(32, (x, y, z) => WorldScript.instance.GetSegment(x, y, z) != null && WorldScript.instance.GetSegment(x, y, z).mbInitialGenerationComplete), 60));
		}

		static bool AroundThePlayer(int reach, Func<long, long, long, bool> test)
		{
			Player lPlayer = WorldScript.mLocalPlayer;
			for (int x = -reach; x <= reach; x += 16)
				for (int y = -reach; y <= reach; y += 16)
					for (int z = -reach; z <= reach; z += 16)
						if (!test(lPlayer.mnWorldX + x, lPlayer.mnWorldY + y, lPlayer.mnWorldZ + z)) return false;
			return true;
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

	// Through the world select panel, with its own worlds folder and port: a new creative world is made (the folder
	// emptied first), or the saved one entered.
	static void Enter(string worlds, int port, bool create)
	{
		Game.OwnWorldsAndPort(worlds, port, create);
		PersistentSettings.mbHeadlessServer = false;
		Game.Start("Boot");
		Assert.True(Game.RunUntil(() => GameObject.Find("World") != null, 10));
		PlayerLoop.Step();
		GameObject.Find("World").SendMessage("OnClick");
		PlayerLoop.Step();
		if (create) Click("World_Mode_Right_Arrow");
		Click(create ? "Create_World_Button" : "Enter_World_Button");
		Assert.True(Game.RunUntil(() => WorldLoadState.State == WorldLoadStateEnum.Playing, 90));
		Assert.Equal(eGameMode.eCreative, WorldScript.meGameMode);
	}

	// A frame passes (a shown panel's buttons start), then the button is released, as NGUI sends it.
	static void Click(string button)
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
			// No script's frame call has thrown the same exception twice, nor the skin given to the pet.
			string[] laLines = Game.LogSince(CreativeWorld.mnLogStart).Split('\n');
			System.Collections.Generic.HashSet<string> lThrown = new System.Collections.Generic.HashSet<string>();
			for (int i = 1; i < laLines.Length; i++)
				if (laLines[i].Contains("at UnityEngine.PlayerLoop.Call") && laLines[i - 1].StartsWith("  at ") && !laLines[i - 1].Contains("OnApplicationQuit"))
					Assert.True(lThrown.Add(laLines[i - 1].Split('(')[0]), "repeated: " + laLines[i - 1]);
			Assert.DoesNotContain("at Player.SetSkin", string.Join("\n", laLines));
		});
	}

	// One frame with the keys (KeyCode names) or buttons held down, as a user presses them.
	static void Press(params string[] keys)
	{
		Input.mHeld.UnionWith(keys);
		PlayerLoop.Step();
		Input.mHeld.Clear();
	}

	// One frame in which the button is let go.
	static void Release(string button)
	{
		Input.mReleased.Add(button);
		PlayerLoop.Step();
		Input.mReleased.Clear();
	}

	static PlayerBlockPicker Picker { get { return WorldScript.instance.localPlayerInstance.mPlayerBlockPicker; } }

	static ushort Cube(long x, long y, long z)
	{
		Segment lSegment = WorldScript.instance.GetSegment(x, y, z);
		Assert.True(lSegment != null, "no segment at " + (x - WorldScript.mLocalPlayer.mnWorldX) + "," + (y - WorldScript.mLocalPlayer.mnWorldY) + "," + (z - WorldScript.mLocalPlayer.mnWorldZ) + " from the player");
		return lSegment.GetCube(x, y, z);
	}

	static string Label(string name) { return GameObject.Find(name).GetComponent<UILabel>().text; }

	// The player turns, from the given heading on, until the picker selects a plain block whose face lies 4 to 14 blocks away, as
	// the mouse turns the camera. Each test starts from a heading of its own, so that their blocks stand apart.
	static void Look(float heading)
	{
		LocalPlayerScript lPlayer = WorldScript.instance.localPlayerInstance;
		Assert.True(Game.RunUntil(() => lPlayer.mbGrounded && lPlayer.mVelocity.magnitude < 0.01f, 10));
		for (float lHeading = heading; lHeading < heading + 360; lHeading += 10)
			for (float lPitch = -5; lPitch > -65; lPitch -= 10)
			{
				lPlayer.rotationY = lPitch;
				lPlayer.PlayerCamHolder.transform.localEulerAngles = new Vector3(-lPitch, lHeading, 0);
				PlayerLoop.Step();
				PlayerLoop.Step();
				float lDistance = new Vector2(Picker.selectFaceX - WorldScript.mLocalPlayer.mnWorldX, Picker.selectFaceZ - WorldScript.mLocalPlayer.mnWorldZ).magnitude;
				// Building waits out the half second that closing a panel blocks it for.
				if (Picker.selectFaceSegment != null && !CubeHelper.HasObject(Picker.selectBlockType) && lDistance >= 4 && lDistance <= 14 && Game.RunUntil(() => UIManager.DisallowBuildingTimer < 0, 2) && PlayerLoop.Step()) return;
			}
		Assert.True(false, "no ground 4 to 14 blocks away");
	}

	[Fact]
	public void SuperBuildBuildsABoxASphereAndACylinderWhereThePlayerPoints()
	{
		mWorld.Run(() =>
		{
			CreativeManager lCreative = CreativeManager.instance;
			// F8 with the laser drill held: the tool and its panel.
			Press("Build Gun");
			Assert.True(Game.RunUntil(() => WeaponSelectScript.meActiveWeapon == eWeaponType.eLaserDrill, 5));
			Press("F8");
			Assert.True(lCreative.mbEnabled);
			Assert.NotNull(GameObject.Find("SuperBuild_Panel"));
			// Brick in the hand (a hot bar slot).
			ushort lType = WorldScript.mLocalPlayer.mBuildType = eCubeTypes.Brick;
			Assert.True(CreativeManager.VerifyAllowedBlock(lType));

			// F9 picks the shape, Insert builds it on the face the player points at, its base on that face.
			Look(0);
			Press("F9");
			Assert.Equal(CreativeManager.eMode.ePreviewCube, lCreative.meMode);
			PlayerLoop.Step();
			long x = Picker.selectFaceX, y = Picker.selectFaceY, z = Picker.selectFaceZ;
			ushort lAbove = Cube(x, y + 5, z), lBeside = Cube(x + 3, y + 4, z);
			Press("Insert");
			// The build orders reach each segment's cubes in turn.
			Assert.True(Game.RunUntil(() => Cube(x + 2, y + 4, z + 2) == lType && Cube(x - 2, y + 4, z - 2) == lType && Label("SuperBuild_Progress_Label") == "Idle", 10));
			Assert.Equal("125m3", Label("SuperBuild_Volume_Label"));
			Assert.Equal(lAbove, Cube(x, y + 5, z));
			Assert.Equal(lBeside, Cube(x + 3, y + 4, z));

			// A sphere of radius 2 (shift X three times).
			for (int i = 0; i < 3; i++) Press("LeftShift", "X");
			Assert.Equal(2, lCreative.mnSize);
			Look(60);
			Press("F9");
			PlayerLoop.Step();
			x = Picker.selectFaceX; y = Picker.selectFaceY; z = Picker.selectFaceZ;
			lAbove = Cube(x, y + 5, z); lBeside = Cube(x + 2, y + 4, z + 2);
			Press("Insert");
			Assert.True(Game.RunUntil(() => Cube(x, y + 4, z) == lType && Cube(x + 1, y + 3, z + 1) == lType && Cube(x - 2, y + 2, z) == lType, 10));
			Assert.Equal(lAbove, Cube(x, y + 5, z));
			Assert.Equal(lBeside, Cube(x + 2, y + 4, z + 2));

			// A cylinder of radius 2 and height 5.
			Look(120);
			Press("F9");
			PlayerLoop.Step();
			x = Picker.selectFaceX; y = Picker.selectFaceY; z = Picker.selectFaceZ;
			lAbove = Cube(x, y + 5, z); lBeside = Cube(x + 3, y + 4, z);
			Press("Insert");
			Assert.True(Game.RunUntil(() => Cube(x + 2, y + 4, z) == lType && Cube(x - 1, y + 4, z + 1) == lType && Cube(x + 2, y + 4, z + 2) == lType, 10));
			Assert.Equal(lAbove, Cube(x, y + 5, z));
			Assert.Equal(lBeside, Cube(x + 3, y + 4, z));
			Press("F8");
			Assert.Null(GameObject.Find("SuperBuild_Panel"));
		});
	}

	// The block held in the hand (the hot bar's slot) is built where the player points, and the picker then selects it.
	static void BuildAndSelect(ushort type, float heading)
	{
		WorldScript.mLocalPlayer.mBuildType = type;
		WorldScript.mLocalPlayer.mBuildValue = 0;
		Look(heading);
		long x = Picker.selectFaceX, y = Picker.selectFaceY, z = Picker.selectFaceZ;
		Press("Fire1");
		Assert.True(Game.RunUntil(() => Picker.selectBlockType == type && Picker.selectBlockX == x && Picker.selectBlockY == y && Picker.selectBlockZ == z, 10), "picked " + Picker.selectBlockType + " at " + (Picker.selectBlockX - x) + "," + (Picker.selectBlockY - y) + "," + (Picker.selectBlockZ - z) + ", " + Cube(x, y, z) + " at the face " + WeaponSelectScript.meActiveWeapon + UIManager.DisallowBuildingTimer + typeof(PlayerBuilder).GetField("mbBuilding", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(WorldScript.instance.localPlayerInstance.mBuilder));
	}

	static T BuildAndSelect<T>(ushort type, float heading) where T : SegmentEntity
	{
		BuildAndSelect(type, heading);
		Assert.True(Game.RunUntil(() => Picker.selectedEntity is T, 10));
		return (T)Picker.selectedEntity;
	}

	[Fact]
	public void ASignsTextIsSetThroughItsEditPanel()
	{
		mWorld.Run(() =>
		{
			Sign lSign = BuildAndSelect<Sign>(eCubeTypes.Sign, 180);
			Assert.True(Game.RunUntil(() => GameObject.Find("Sign_Edit_Popup_Panel") != null, 5));
			Release("Interact");
			Assert.NotNull(GameObject.Find("Sign_Edit_Panel"));
			Assert.False(UIManager.AllowMovement);
			PlayerLoop.Step();
			GameObject.Find("Sign_Input_Text_Label").GetComponent<UIInput>().text = "Base camp";
			Click("Sign_Accept_Button");
			Assert.Equal("Base camp", lSign.mText);
			Assert.Null(GameObject.Find("Sign_Edit_Panel"));
			Assert.True(Game.RunUntil(() => UIManager.AllowMovement && lSign.mWrapper.mbHasGameObject && lSign.mWrapper.mGameObjectList[0].GetComponentInChildren<TextMesh>().text == "Base camp", 5));
		});
	}

	[Fact]
	public void ALightsColourIsSetThroughItsEditPanel()
	{
		mWorld.Run(() =>
		{
			ConfigurableLight lLight = BuildAndSelect<ConfigurableLight>(eCubeTypes.ConfigurableLight, 220);
			Assert.True(Game.RunUntil(() => GameObject.Find("Light_Edit_Popup_Panel") != null, 5));
			Release("Interact");
			Assert.NotNull(GameObject.Find("Light_Edit_Panel"));
			Game.RunUntil(() => false, 1);
			GameObject.Find("Red_Slider").GetComponent<UISlider>().sliderValue = 0.5f;
			GameObject.Find("Blue_Slider").GetComponent<UISlider>().sliderValue = 0f;
			Assert.True(Game.RunUntil(() => lLight.mrRed > 0.49f && lLight.mrRed < 0.51f && lLight.mrBlue == 0f && lLight.mrGreen == 1f, 5));
			Assert.True(Game.RunUntil(() => lLight.mWrapper.mbHasGameObject && lLight.mWrapper.mGameObjectList[0].GetComponent<Light>().color.Equals(new Color(lLight.mrRed, 1f, 0f)), 5));
			Release("Interact");
			Assert.Null(GameObject.Find("Light_Edit_Panel"));
			Assert.True(Game.RunUntil(() => UIManager.AllowMovement, 5));
		});
	}

	[Fact]
	public void APaintableBlockIsPaintedInTheColourSetOnThePaintPanel()
	{
		mWorld.Run(() =>
		{
			Press("Paint Gun");
			Assert.True(Game.RunUntil(() => WeaponSelectScript.meActiveWeapon == eWeaponType.ePaintGun, 5));
			// Fire2 opens the panel; the sliders set orange, and the close button takes it as the latest colour.
			Press("Fire2");
			Assert.NotNull(GameObject.Find("Paint_Gun_Panel"));
			PlayerLoop.Step();
			GameObject.Find("Paint_Red_Slider").GetComponent<UISlider>().sliderValue = 1f;
			GameObject.Find("Paint_Green_Slider").GetComponent<UISlider>().sliderValue = 0.5f;
			GameObject.Find("Paint_Blue_Slider").GetComponent<UISlider>().sliderValue = 0f;
			PlayerPainter lPainter = WorldScript.instance.localPlayerInstance.mPainter;
			Assert.Equal(0xF70, lPainter.mPaintValue);
			Click("Paint_Close_Button");
			Assert.Null(GameObject.Find("Paint_Gun_Panel"));
			Assert.True(Game.RunUntil(() => UIManager.AllowBuilding, 5));

			// A brick is built with the build gun; back on the paint gun, Fire1 paints the brick the player points at.
			Press("Build Gun");
			Assert.True(Game.RunUntil(() => WeaponSelectScript.meActiveWeapon == eWeaponType.eLaserDrill, 5));
			BuildAndSelect(eCubeTypes.Brick, 260);
			long x = Picker.selectBlockX, y = Picker.selectBlockY, z = Picker.selectBlockZ;
			Press("Paint Gun");
			Assert.True(Game.RunUntil(() => WeaponSelectScript.meActiveWeapon == eWeaponType.ePaintGun, 5));
			Assert.True(Picker.selectBlockX == x && Picker.selectBlockY == y && Picker.selectBlockZ == z && CubeHelper.IsPaintable(Picker.selectBlockType), "picked " + Picker.selectBlockType + " at " + (Picker.selectBlockX - x) + "," + (Picker.selectBlockY - y) + "," + (Picker.selectBlockZ - z) + " " + WorldScript.instance.localPlayerInstance.mVelocity + WorldScript.instance.localPlayerInstance.rotationY);
			Press("Fire1");
			Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x, y, z).GetCubeData(x, y, z).mValue == 0xF70, 5));
			Assert.Equal(eCubeTypes.Brick, Cube(x, y, z));

			// Opened again, the panel takes the held block's colour (none, black); the swatch after it brings orange back.
			Press("Fire2");
			PlayerLoop.Step();
			Assert.Equal(0, lPainter.mPaintValue);
			Assert.Equal(PlayerPainter.FromValue(0xF70), GameObject.Find("Paint_Previous_Hue #2").GetComponent<UISprite>().color);
			Click("Paint_Previous_Hue #2");
			Assert.Equal(0xF70, lPainter.mPaintValue);
			Click("Paint_Close_Button");
			Press("Build Gun");
			Assert.True(Game.RunUntil(() => WeaponSelectScript.meActiveWeapon == eWeaponType.eLaserDrill, 5));
		});
	}

	[Fact]
	public void ACopiedRegionIsSavedListedAndPastedWhereThePlayerPoints()
	{
		mWorld.Run(() =>
		{
			Press("Build Gun");
			Assert.True(Game.RunUntil(() => WeaponSelectScript.meActiveWeapon == eWeaponType.eLaserDrill && GameObject.Find("CopyPaste_Open_Button") != null, 5));
			Click("CopyPaste_Open_Button");
			Assert.True(CopyPasteManager.instance.mbEnabled);
			Assert.NotNull(GameObject.Find("CopyPaste_Panel"));

			// Two bricks, the second on a face of the first; Home marks each as a corner, End copies between them.
			BuildAndSelect(eCubeTypes.Brick, 300);
			long x = Picker.selectBlockX, y = Picker.selectBlockY, z = Picker.selectBlockZ;
			Press("Home");
			long x2 = Picker.selectFaceX, y2 = Picker.selectFaceY, z2 = Picker.selectFaceZ;
			Press("Fire1");
			Assert.True(Game.RunUntil(() => Picker.selectBlockX == x2 && Picker.selectBlockY == y2 && Picker.selectBlockZ == z2, 5));
			Press("Home");
			Press("End");
			string lFile = Path.Combine(CopyPasteManager.SchematicsPath, "Schematic 1" + CopyPasteManager.COPY_PASTE_EXT);
			Assert.True(File.Exists(lFile));
			Assert.Contains("> Schematic 1", Label("CopyPaste_Info_Label"));

			// The saved entry, as the library reads it back.
			SchematicLibraryFolder lLibrary = new SchematicLibraryFolder();
			lLibrary.Load(CopyPasteManager.SchematicsPath, "Schematics");
			CopyPasteEntry lEntry = lLibrary.maSchematics.Find(e => e.mName == "Schematic 1");
			Assert.Equal(System.Math.Abs(x2 - x) + 1, lEntry.mnX);
			Assert.Equal(System.Math.Abs(y2 - y) + 1, lEntry.mnY);
			Assert.Equal(System.Math.Abs(z2 - z) + 1, lEntry.mnZ);
			Assert.Equal(eCubeTypes.Brick, lEntry.maData[x < x2 ? 0 : lEntry.mnX - 1, y < y2 ? 0 : lEntry.mnY - 1, z < z2 ? 0 : lEntry.mnZ - 1]);
			Assert.Equal(eCubeTypes.Brick, lEntry.maData[x2 < x ? 0 : lEntry.mnX - 1, y2 < y ? 0 : lEntry.mnY - 1, z2 < z ? 0 : lEntry.mnZ - 1]);

			// Insert pastes it elsewhere, its lowest corner on the face the player points at.
			Look(20);
			long fx = Picker.selectFaceX, fy = Picker.selectFaceY, fz = Picker.selectFaceZ;
			Press("Insert");
			Assert.True(Game.RunUntil(() => Cube(fx + (x < x2 ? 0 : lEntry.mnX - 1), fy + (y < y2 ? 0 : lEntry.mnY - 1), fz + (z < z2 ? 0 : lEntry.mnZ - 1)) == eCubeTypes.Brick
				&& Cube(fx + (x2 < x ? 0 : lEntry.mnX - 1), fy + (y2 < y ? 0 : lEntry.mnY - 1), fz + (z2 < z ? 0 : lEntry.mnZ - 1)) == eCubeTypes.Brick, 5));

			Click("CopyPaste_Open_Button");
			Assert.False(CopyPasteManager.instance.mbEnabled);
			Assert.Null(GameObject.Find("CopyPaste_Panel"));
		});
	}

	[Fact]
	public void TheBlockSelectPanelFiltersByTagPagesAndPutsTheClickedBlockInTheHand()
	{
		mWorld.Run(() =>
		{
			Press("Build Gun");
			Assert.True(Game.RunUntil(() => WeaponSelectScript.meActiveWeapon == eWeaponType.eLaserDrill, 5));
			Press("Block Select");
			Assert.NotNull(GameObject.Find("BlockSelect_Panel"));
			Game.RunUntil(() => false, 1);
			// NGUI sends the press to a slot or page button as it goes down.
			GameObject.Find("Selector_Slot1_Block").SendMessage("OnPress", true);
			Assert.True(Game.RunUntil(() => WorldScript.mLocalPlayer.mBuildType != 0, 5));
			ushort lFirst = WorldScript.mLocalPlayer.mBuildType;
			GameObject.Find("BlockSelect_Next_Button_On").SendMessage("OnPress", true);
			Game.RunUntil(() => false, 1);
			GameObject.Find("Selector_Slot1_Block").SendMessage("OnPress", true);
			Assert.True(Game.RunUntil(() => WorldScript.mLocalPlayer.mBuildType != lFirst, 5));

			// Ticking the Paintable box leaves the paintable blocks: brick.
			GameObject.Find("Tag_Paintable_Checkbox").GetComponent<UICheckbox>().isChecked = true;
			Game.RunUntil(() => false, 1);
			GameObject.Find("Selector_Slot1_Block").SendMessage("OnPress", true);
			Assert.True(Game.RunUntil(() => WorldScript.mLocalPlayer.mBuildType == eCubeTypes.Brick, 5));
			Assert.Equal("Paintable", Label("Tag_Paintable_Choice_Label"));
			GameObject.Find("Tag_Paintable_Checkbox").GetComponent<UICheckbox>().isChecked = false;
			Press("Block Select");
			Assert.Null(GameObject.Find("BlockSelect_Panel"));
		});
	}

	[Fact]
	public void ABlockSelectSlotThatAFilterLeavesEmptyNoLongerShowsItsCustomBlock()
	{
		mWorld.Run(() =>
		{
			// A new design in a free custom block slot; the Detail Block box lists only custom blocks, each shown by its mesh.
			CustomObjectManager.instance.CreateBuildableDesign(CustomObjectManager.instance.GetFirstFreeSlot(), 4);
			Press("Build Gun");
			Assert.True(Game.RunUntil(() => WeaponSelectScript.meActiveWeapon == eWeaponType.eLaserDrill, 5));
			Press("Block Select");
			UICheckbox lDetail = GameObject.Find("Tag_DetailBlock_Checkbox").GetComponent<UICheckbox>();
			UICheckbox lFluid = GameObject.Find("Tag_Fluid_Checkbox").GetComponent<UICheckbox>();
			GameObject[] lMeshes = BlockSelectPanel.instance.maBlockPreviewObjects;
			lDetail.isChecked = true;
			Assert.True(Game.RunUntil(() => Array.Exists(lMeshes, o => o.activeSelf), 5));
			// Ticking Fluid as well leaves no block listed, and no slot keeps a mesh.
			lFluid.isChecked = true;
			Game.RunUntil(() => false, 1);
			Assert.DoesNotContain(lMeshes, o => o.activeSelf);
			lFluid.isChecked = false;
			lDetail.isChecked = false;
			Press("Block Select");
			Assert.Null(GameObject.Find("BlockSelect_Panel"));
		});
	}

	[Fact]
	public void AWorkshopDesignIsMadeInsideAWorkshopAndBuiltAsABlock()
	{
		mWorld.Run(() =>
		{
			Press("Build Gun");
			Player lPlayer = WorldScript.mLocalPlayer;
			long px = lPlayer.mnWorldX, py = lPlayer.mnWorldY, pz = lPlayer.mnWorldZ;
			// Two workshop blocks three apart on a diagonal, in the air off to the side: the second one's build
			// makes a workshop of side 4 between them, as the builder reports each block it places.
			long x = px + 20, y = py + 8, z = pz;
			WorldFrustrum lFrustrum = WorldScript.instance.localPlayerInstance.mPlayerFrustrum;
			Assert.True(lFrustrum.Build(x, y, z, eCubeTypes.WorkshopBlock));
			Assert.True(lFrustrum.Build(x + 3, y, z + 3, eCubeTypes.WorkshopBlock));
			Assert.True(Game.RunUntil(() => Cube(x + 3, y, z + 3) == eCubeTypes.WorkshopBlock, 5));
			StructureDetectionScript.instance.VoxelBuilt(lFrustrum, x + 3, y, z + 3, eCubeTypes.WorkshopBlock, 0);
			Assert.True(Game.RunUntil(() => Cube(x, y - 1, z) == eCubeTypes.StructuralTech && Cube(x + 3, y, z + 3) == eCubeTypes.Air, 10));

			// Inside, the workshop's panel shows it; a brick laid on its floor (looking straight down) is the design.
			WorldScript.instance.TeleportPlayer(x + 1, y, z + 1, Vector3.forward);
			Assert.True(Game.RunUntil(() => lPlayer.mWorkshop != null && GameObject.Find("Workshop_Panel") != null, 15));
			Workshop lWorkshop = lPlayer.mWorkshop;
			Assert.True(Game.RunUntil(() => Label("Workshop_Size_Label") == "4x", 5));
			lPlayer.mBuildType = eCubeTypes.Brick;
			WorldScript.instance.localPlayerInstance.rotationY = -89;
			Assert.True(Game.RunUntil(() => Picker.selectFaceSegment != null && Picker.selectFaceY == y && UIManager.DisallowBuildingTimer < 0, 10));
			PlayerLoop.Step();
			long bx = Picker.selectFaceX, bz = Picker.selectFaceZ;
			Press("Fire1");
			Assert.True(Game.RunUntil(() => Cube(bx, y, bz) == eCubeTypes.Brick, 5));

			// Leaving saves the design in the workshop's slot, a custom block that is then built outside.
			WorldScript.instance.TeleportPlayer(px, py, pz, Vector3.forward);
			Assert.True(Game.RunUntil(() => lPlayer.mWorkshop == null && lWorkshop.mnDesignID != -1 && CustomObjectManager.instance.GetDesignFromCube(lWorkshop.mSlotID) != null, 15));
			ushort lSlot = lWorkshop.mSlotID;
			Assert.True(CubeHelper.IsCustom(lSlot));
			// Chosen for the hot bar's slot, as the block select panel's click does.
			HotBarManager.instance.SetCurrentSlot(lSlot, 0);
			Assert.True(Game.RunUntil(() => lPlayer.mBuildType == lSlot, 5));
			Look(340);
			long fx = Picker.selectFaceX, fy = Picker.selectFaceY, fz = Picker.selectFaceZ;
			Press("Fire1");
			Assert.True(Game.RunUntil(() => Cube(fx, fy, fz) == lSlot, 10));
		});
	}

	[Fact]
	public void AMoveIntoOneColliderAlsoMeetsAShortColliderBetweenTheSampledHeights()
	{
		mWorld.Run(() =>
		{
			LocalPlayerScript lPlayer = WorldScript.instance.localPlayerInstance;
			Vector3 lAt = lPlayer.mPosition;
			// Eight blocks above the player, mid-cube, in open air: a diagonal step goes through unhindered.
			lAt = new Vector3(Mathf.Floor(lAt.x) + 0.5f, Mathf.Floor(lAt.y) + 8.1f, Mathf.Floor(lAt.z) + 0.5f);
			Vector3 lStep = new Vector3(0.1f, 0f, 0.1f);
			Assert.Equal(lStep, lPlayer.mPlayerCollision.ResolveMovement(false, true, false, lStep, lAt, 0f).mVelocity);
			long x = (long)Mathf.Floor(lAt.x) + lPlayer.mPlayerFrustrum.mOriginX, y = (long)Mathf.Floor(lAt.y) + lPlayer.mPlayerFrustrum.mOriginY, z = (long)Mathf.Floor(lAt.z) + lPlayer.mPlayerFrustrum.mOriginZ;
			// A bar ahead along x at the body's height, and a short one ahead along z at the knees, which the feet, body
			// and head samples pass over and under.
			int lBar = lPlayer.RegisterCollider(x, y, z, 0.85f, 0.9f, -1.5f, 1f, 0.2f, 4f, 0f, 0f, 0f);
			int lShort = lPlayer.RegisterCollider(x, y, z, -1.5f, 0.5f, 0.85f, 4f, 0.15f, 1f, 0f, 0f, 0f);
			Vector3 lResolved = lPlayer.mPlayerCollision.ResolveMovement(false, true, false, lStep, lAt, 0f).mVelocity;
			lPlayer.UnregisterCollider(lShort);
			lPlayer.UnregisterCollider(lBar);
			Assert.Equal(Vector3.zero, lResolved);
		});
	}

	[Fact]
	public void ATrackGatesBeamEndMarkersStayAtTheBeamEndsWhenTheGateIsRedrawn()
	{
		mWorld.Run(() =>
		{
			Player lPlayer = WorldScript.mLocalPlayer;
			long x = lPlayer.mnWorldX, y = lPlayer.mnWorldY + 8, z = lPlayer.mnWorldZ - 20;
			Assert.True(WorldScript.instance.localPlayerInstance.mPlayerFrustrum.Build(x, y, z, eCubeTypes.TrackGate));
			TrackGate lGate = null;
			Assert.True(Game.RunUntil(() => (lGate = WorldScript.instance.GetSegment(x, y, z).SearchEntity(x, y, z) as TrackGate) != null && lGate.mWrapper != null && lGate.mWrapper.mbHasGameObject, 10));
			TrackGateScript lScript = lGate.mWrapper.mGameObjectList[0].GetComponent<TrackGateScript>();
			// The first drawing moves the markers out from the gate to the ends of its searching beams.
			Assert.True(Game.RunUntil(() => lScript.ForwardLaserImpact.transform.position != lScript.ForwardLaser.transform.position && lScript.BackwardLaserImpact.transform.position != lScript.BackwardLaser.transform.position, 5));
			Vector3 lForward = lScript.ForwardLaserImpact.transform.position, lBackward = lScript.BackwardLaserImpact.transform.position;
			// A turn of 45 degrees and back redraws both beams twice, their length unchanged.
			lGate.RotateClockWise();
			Game.RunUntil(() => false, 1);
			lGate.RotateCounterClockWise();
			Game.RunUntil(() => false, 1);
			Assert.Equal(lForward, lScript.ForwardLaserImpact.transform.position);
			Assert.Equal(lBackward, lScript.BackwardLaserImpact.transform.position);
		});
	}

	[Fact]
	public void AMinecartBuriedInTheRockUnderThePlayerIsHiddenByItsRaysAndOneInTheOpenAirAboveIsSeen()
	{
		mWorld.Run(() =>
		{
			Player lPlayer = WorldScript.mLocalPlayer;
			// Its distance is measured before its rays to the player's eye are cast, as each mob update does.
			Func<long, Minecart_Entity> lCart = (dy) =>
			{
				Minecart_Entity lNew = new Minecart_Entity(Minecart_Entity.eMinecartType.Basic);
				lNew.mnX = lPlayer.mnWorldX; lNew.mnY = lPlayer.mnWorldY + dy; lNew.mnZ = lPlayer.mnWorldZ;
				Assert.True(Game.RunUntil(() => (lNew.mSegment = WorldScript.instance.GetSegment(lNew.mnX, lNew.mnY, lNew.mnZ)) != null && lNew.mSegment.mbInitialGenerationComplete, 20));
				return lNew;
			};
			Minecart_Entity lBuried = lCart(-20), lAbove = lCart(20);
			Assert.True(Game.RunUntil(() => { lBuried.UpdatePlayerDistanceInfo(); return !lBuried.mbRaycastVisible; }, 10));
			Assert.Equal(20f, lBuried.mDistanceToPlayer);
			lAbove.mbRaycastVisible = false;
			Assert.True(Game.RunUntil(() => { lAbove.UpdatePlayerDistanceInfo(); return lAbove.mbRaycastVisible; }, 10));
		});
	}

	[Fact]
	public void TheWeatherStaffGoesOnOneModeForEachScrollAndIsTakenAgainInDayAndNightMode()
	{
		mWorld.Run(() =>
		{
			// The staff's controller, on an object of its own that stays active while the staff is put away.
			GameObject lControl = new GameObject("weather control");
			WeatherControlScript lStaff = lControl.AddComponent<WeatherControlScript>();
			lStaff.StaffMeteorMeteor = new GameObject("staff meteor");
			lStaff.SunMoonPivotObject = new GameObject("sun and moon");
			lStaff.StormGlowObject = new GameObject("storm glow");
			lStaff.RainParticles = lStaff.SunParticles = lStaff.SnowParticles = lStaff.LightningParticles = lControl.AddComponent<ParticleSystem>();
			Press("Weather Staff");
			Assert.True(Game.RunUntil(() => WeaponSelectScript.meActiveWeapon == eWeaponType.eWeatherStaff, 5));
			Assert.Equal(WeatherControlScript.eWeatherType.eDayNight, WeatherControlScript.meCurrentWeather);

			// Page Up in a slow frame, one that runs several physics steps, goes on to the next mode only, once.
			long lLog = Game.LogLength;
			System.Threading.Thread.Sleep(100);
			Press("PageUp");
			Game.RunUntil(() => false, 1);
			Assert.Equal(WeatherControlScript.eWeatherType.eMeteor, WeatherControlScript.meCurrentWeather);
			Assert.Equal(2, Game.LogSince(lLog).Split(new[] { "New Weather" }, StringSplitOptions.None).Length);

			// Put away and taken again, it is in day and night mode, with the sun and moon shown and the meteor not.
			Press("Build Gun");
			Assert.True(Game.RunUntil(() => WeatherControlScript.meCurrentWeather == WeatherControlScript.eWeatherType.eDayNight, 5));
			Press("Weather Staff");
			Game.RunUntil(() => false, 1);
			Assert.True(lStaff.SunMoonPivotObject.activeSelf);
			Assert.False(lStaff.StaffMeteorMeteor.activeSelf);
			Press("Build Gun");
			Game.RunUntil(() => false, 1);
			UnityEngine.Object.Destroy(lControl);
			PlayerLoop.Step();
		});
	}


	// A creative world of its own, entered again in a second start: the program runs one world per process at a time.
	public class EnteredAgain
	{

		static string Where { get { return Path.Combine(Game.DataFolder, "creative-again.txt"); } }

		static T Entity<T>(long x, long y, long z) where T : SegmentEntity
		{
			Segment lSegment = WorldScript.instance.GetSegment(x, y, z);
			return lSegment == null ? null : lSegment.SearchEntity(x, y, z) as T;
		}

		static bool Shown(SegmentEntity entity) { return entity.mWrapper != null && entity.mWrapper.mbHasGameObject; }

		[Fact]
		public void ASignsTextAndALightAreShownAfterTheWorldIsEnteredAgain()
		{
			Game.Isolated(() =>
			{
				Enter("creative-again", 27162, true);
				Player lPlayer = WorldScript.mLocalPlayer;
				long x = lPlayer.mnWorldX - 6, y = lPlayer.mnWorldY + 4, z = lPlayer.mnWorldZ;
				WorldFrustrum lFrustrum = WorldScript.instance.localPlayerInstance.mPlayerFrustrum;
				Assert.True(Game.RunUntil(() => lFrustrum.GetSegment(x, y, z) != null && lFrustrum.GetSegment(x, y, z).mbInitialGenerationComplete && lFrustrum.GetSegment(x, y, z + 2) != null && lFrustrum.GetSegment(x, y, z + 2).mbInitialGenerationComplete, 30));
				Assert.True(lFrustrum.Build(x, y, z, eCubeTypes.Sign));
				Assert.True(lFrustrum.Build(x, y, z + 2, eCubeTypes.ConfigurableLight));
				Assert.True(Game.RunUntil(() => Entity<Sign>(x, y, z) != null && Entity<ConfigurableLight>(x, y, z + 2) != null, 10));
				Entity<Sign>(x, y, z).SetText("Base camp");
				Entity<ConfigurableLight>(x, y, z + 2).SetColor(0.5f, 1f, 0f);
				Assert.True(Game.RunUntil(() => Shown(Entity<Sign>(x, y, z)) && Shown(Entity<ConfigurableLight>(x, y, z + 2)), 10));
				// Left once both are saved and the world has settled (the render thread has had nothing to draw for
				// five seconds), so that the next start has nothing left to light or draw after its player spawns.
				Segment lSign = WorldScript.instance.GetSegment(x, y, z), lLight = WorldScript.instance.GetSegment(x, y, z + 2);
				Assert.True(Game.RunUntil(() => lSign.mrSaveDelay <= 0f && !lSign.mbSaveRequested && lLight.mrSaveDelay <= 0f && !lLight.mbSaveRequested && SegmentMeshRenderer.WatchDogTimer > 5, 60));
				File.WriteAllText(Where, x + " " + y + " " + z);
				GameManager.instance.LeaveWorld(true);
				Game.RunUntil(() => false, 20);
			});
			Game.Isolated(() =>
			{
				Enter("creative-again", 27162, false);
				long[] laAt = Array.ConvertAll(File.ReadAllText(Where).Split(' '), long.Parse);
				long x = laAt[0], y = laAt[1], z = laAt[2];
				Assert.True(Game.RunUntil(() => Entity<Sign>(x, y, z) != null && Entity<ConfigurableLight>(x, y, z + 2) != null, 30));
				Sign lSign = Entity<Sign>(x, y, z);
				ConfigurableLight lLight = Entity<ConfigurableLight>(x, y, z + 2);
				Assert.Equal("Base camp", lSign.mText);
				Assert.Equal(0.5f, lLight.mrRed);
				Assert.True(Game.RunUntil(() => Shown(lSign) && lSign.mWrapper.mGameObjectList[0].GetComponentInChildren<TextMesh>().text == "Base camp", 15), "the sign's model");
				Assert.True(Game.RunUntil(() => Shown(lLight) && lLight.mWrapper.mGameObjectList[0].GetComponent<Light>().color.Equals(new Color(0.5f, 1f, 0f)), 15), "the light's model");
				GameManager.instance.LeaveWorld(true);
				Game.RunUntil(() => false, 20);
				File.Delete(Path.Combine(Application.persistentDataPath, "settings.ini"));
			});
		}
	}
}
