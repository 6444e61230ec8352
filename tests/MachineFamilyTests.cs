/*
 * Tests of the game's machines on a dedicated server that runs inside the test process, in an
 * application domain that the class fixture owns. The fixture starts a new survival world once,
 * and every test body runs in that domain through mWorld.Run, so all of them see the same static
 * world. Helpers wait for segments and entities to appear, build blocks through the world's build
 * call, and keep machines supplied with power while frames run. NewExceptions reads the game's log
 * so that errors thrown inside machine code fail a test. EveryKind starts its own server world on
 * another port, places one of every machine kind, runs it for a minute, leaves the world, and
 * reads each saved segment back from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The machine families on the dedicated server, in this process, on a survival world whose start has built its base.
// Machines are placed through the world's build call, as in MachineTests.
public class MachineFamilyTests : IClassFixture<MachineFamilyTests.ServerWorld>
{
	/// <summary>
	/// xUnit creates this once for the whole class and disposes it after the last test. Disposing
	/// it runs Server.Leave in the domain and then unloads the domain.
	/// </summary>
	public class ServerWorld : Game.ServerDomain
	{
		/// <summary>
		/// The base constructor runs first and starts the server with an emptied "machine-families"
		/// worlds folder on port 27171. Only after that does this constructor wait, in the same
		/// domain, for the survival start to finish.
		/// </summary>
		public ServerWorld() : base("machine-families", 27171) { Run(WaitForSurvivalStart); }
	}

	/// <summary>
	/// Test bodies must go through mWorld.Run. Code that runs directly in the test's own domain
	/// sees a separate copy of the static world state, in which no world is loaded.
	/// </summary>
	readonly ServerWorld mWorld;

	public MachineFamilyTests(ServerWorld world) { mWorld = world; }

	// Once the server's player is in the world: until the survival start has built its base and ended.
	static void WaitForSurvivalStart()
	{
		// Both conditions must hold together: the world data must record the intro as completed,
		// and the game manager must no longer hold an intro manager. The wait gives up after 120
		// seconds.
		Assert.True(Game.RunUntil(() => WorldScript.instance.mWorldData.mbIntroCompleted && GameManager.instance.mIntroManager == null, 120), "the survival start ended");
	}

	/// <summary>
	/// The spawn point is the anchor for machines placed away from the start base. Offsets from it
	/// keep them within the segments around the server's player.
	/// </summary>
	static long X { get { return WorldScript.instance.mWorldData.mSpawnX; } }
	static long Y { get { return WorldScript.instance.mWorldData.mSpawnY; } }
	static long Z { get { return WorldScript.instance.mWorldData.mSpawnZ; } }

	/// <summary>
	/// Builds through the same call the world uses, so orientation and value arrive as a player's
	/// build would carry them. The flags byte holds the facing, as ALONG_Z does.
	/// </summary>
	static void Build(long x, long y, long z, ushort cube, ushort value = 0, byte flags = 0)
	{
		// The build call is handed this segment, so the wait lasts until GetSegment returns a
		// segment whose initial generation is complete, for at most 30 seconds.
		Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x, y, z) != null && WorldScript.instance.GetSegment(x, y, z).mbInitialGenerationComplete, 30));
		Assert.True(WorldScript.instance.BuildOrientationFromEntity(WorldScript.instance.GetSegment(x, y, z), x, y, z, cube, value, flags));
	}

	/// <summary>
	/// An entity is made some frames after its block is built, so this polls for up to 10 seconds.
	/// Because of the `as T` cast, an entity of another class counts as not found yet.
	/// </summary>
	static T Fetch<T>(long x, long y, long z) where T : SegmentEntity
	{
		T lEntity = null;
		Assert.True(Game.RunUntil(() => (lEntity = WorldScript.instance.GetSegment(x, y, z).SearchEntity(x, y, z) as T) != null, 10), typeof(T).Name + " made");
		return lEntity;
	}

	// Runs frames, keeping the machine topped up with power, until the condition holds.
	static bool RunPowered(PowerConsumerInterface machine, Func<bool> done, int seconds)
	{
		// Each frame, before the condition is checked, the machine's remaining capacity is
		// delivered to it. Nothing is delivered when the capacity is zero. This works for any
		// PowerConsumerInterface, such as the plant and the laboratory.
		return Game.RunUntil(() => { if (machine.GetRemainingPowerCapacity() > 0) machine.DeliverPower(machine.GetRemainingPowerCapacity()); return done(); }, seconds);
	}

	/// <summary>
	/// Checks the base built by the survival start and its working extractor, plus a save round
	/// trip of a hub's fuel.
	/// </summary>
	[Fact]
	public void SurvivalStartBuildsItsBaseOfMachinesAndItsExtractorMinesTheCoalBesideIt()
	{
		// A failure inside the lambda comes back as text and is rethrown here as an
		// XunitException.
		mWorld.Run(() =>
		{
			// The base is laid out round the hub's centre block (IntroManager.UpdateSpawnBase), with easy resources.
			WorldData lData = WorldScript.instance.mWorldData;
			// The offsets place the hub at (x, y + 1, z + 1), which is exactly the hub's recorded
			// centre coordinates. The other machines are then found relative to that point.
			long x = lData.mCPHCoordX, y = lData.mCPHCoordY - 1, z = lData.mCPHCoordZ - 1;
			CentralPowerHub lHub = Fetch<CentralPowerHub>(x, y + 1, z + 1);

			// A hub burning coal, saved and read back (a hub of its own, out of the world's updates): its fuel is kept whole.
			CentralPowerHub lBurning = new CentralPowerHub(lHub.mSegment, x, y + 1, z + 1, eCubeTypes.CentralPowerHub, 0, 0);
			lBurning.AddResourceToConsume(eCubeTypes.OreCoal);
			MemoryStream lSaved = new MemoryStream();
			lBurning.Write(new BinaryWriter(lSaved));
			CentralPowerHub lRead = new CentralPowerHub(lHub.mSegment, x, y + 1, z + 1, eCubeTypes.CentralPowerHub, 0, 0);
			// The version written by the saving hub is passed to Read, which lets it read the same
			// layout back.
			lRead.Read(new BinaryReader(new MemoryStream(lSaved.ToArray())), lBurning.GetVersion());
			// The floats are compared exactly, so the saved values must come back bit for bit.
			Assert.Equal(lBurning.mrCaloriesLeftToConsume, lRead.mrCaloriesLeftToConsume);
			Assert.Equal(lBurning.mrTimeLeftToConsumeMaterial, lRead.mrTimeLeftToConsumeMaterial);
			Fetch<ResearchStation>(x, y, z + 3);
			ManufacturingPlant lPlant = Fetch<ManufacturingPlant>(x - 2, y, z + 1);
			// The module with value 50 sits one block above the plant.
			Assert.Equal(50, Fetch<ManufacturingPlantModule>(x - 2, y + 1, z + 1).mValue);
			Fetch<OreSmelter>(x, y, z - 1);
			OreExtractor lExtractor = Fetch<OreExtractor>(x + 6, y, z + 2);
			StorageHopper lHopper = Fetch<StorageHopper>(x + 6, y, z + 1);
			PowerStorageBlock lBattery = Fetch<PowerStorageBlock>(x + 6, y, z + 3);
			// The plant records its module through its own updates, so the module shows up in its
			// list only after some frames.
			Assert.True(Game.RunUntil(() => lPlant.modules.Contains(50), 10));

			// What the start hands out and teaches: blocks with names, and knowledge of the machines and the module.
			Player lPlayer = WorldScript.mLocalPlayer;
			// The start hands out three extractors and one tier 0 laser transmitter. The named
			// lookup shows that this tier has a name of its own.
			Assert.Equal(3, lPlayer.mInventory.GetCubeTypeCountValue(eCubeTypes.OreExtractor, 0));
			Assert.Equal(1, lPlayer.mInventory.GetCubeTypeCountValue(eCubeTypes.LaserPowerTransmitter, LaserPowerTransmitter.TIER0));
			Assert.NotEqual("UNKNOWN CUBETYPE", TerrainData.GetNameForValue(eCubeTypes.LaserPowerTransmitter, LaserPowerTransmitter.TIER0));
			Assert.True(lPlayer.mResearch.IsKnown(eCubeTypes.ResearchStation, 0));
			Assert.True(lPlayer.mResearch.IsKnown(eCubeTypes.ManufacturingPlant, 0));
			Assert.True(lPlayer.mResearch.IsKnown(eCubeTypes.ManufacturingPlantModule, 50));

			// The battery feeds the extractor, which wears the coal away; the hopper beside it takes the ore.
			Assert.Equal(eCubeTypes.OreCoal, WorldScript.instance.GetSegment(x + 7, y, z + 2).GetCube(x + 7, y, z + 2));
			Assert.True(lBattery.DeliverPower(200f));
			// The extractor's state is the failure message, which shows where mining stopped.
			Assert.True(Game.RunUntil(() => lHopper.CountHowManyOfType(eCubeTypes.OreCoal, 0) > 0, 60), lExtractor.meState.ToString());
			// The mined block is replaced by air, and the extractor then holds no ore type and no
			// stored ore.
			Assert.Equal(eCubeTypes.Air, WorldScript.instance.GetSegment(x + 7, y, z + 2).GetCube(x + 7, y, z + 2));
			Assert.True(Game.RunUntil(() => lExtractor.mnOreType == 0, 10));
			Assert.Equal(0, lExtractor.mnStoredOre);
		});
	}

	/// <summary>
	/// This plant is the same one the previous test fetched: both computations resolve to two
	/// blocks along -x from the hub and one block below it.
	/// </summary>
	[Fact]
	public void TheBasesManufacturingPlantMakesARecipeFromTheBarsInTheHopperBesideIt()
	{
		mWorld.Run(() =>
		{
			WorldData lData = WorldScript.instance.mWorldData;
			long x = lData.mCPHCoordX - 2, y = lData.mCPHCoordY - 1, z = lData.mCPHCoordZ;
			ManufacturingPlant lPlant = Fetch<ManufacturingPlant>(x, y, z);
			// The hopper is built directly under the plant; the plant takes its bars from there.
			Build(x, y - 1, z, eCubeTypes.StorageHopper);
			StorageHopper lHopper = Fetch<StorageHopper>(x, y - 1, z);
			int lBar = ItemEntry.GetIDFromKey("IronBar", true);
			ItemBase lBars = ItemManager.SpawnItem(lBar);
			// Five iron bars go in; after one item of the recipe, one bar is left, so four were
			// used.
			ItemManager.SetItemCount(lBars, 5);
			Assert.True(lHopper.AddItem(lBars));

			CraftData lRecipe = CraftData.SearchForCraftData("PlantModuleHydrojetCutter", CraftData.maCraftData);
			lPlant.SetSelectedRecipe(lRecipe, 1);
			// A filled output hopper marks the item as done. The plant's error string is shown if
			// that never happens.
			Assert.True(RunPowered(lPlant, () => lPlant.mOutputHopper != null, 60), lPlant.mErrorString);
			Assert.Equal(eCubeTypes.ManufacturingPlantModule, ((ItemCubeStack)lPlant.mOutputHopper).mCubeType);
			// The product is a module block with value 50, the same kind the base's plant holds.
			Assert.Equal(50, ((ItemCubeStack)lPlant.mOutputHopper).mCubeValue);
			Assert.Equal(1, lHopper.CountHowManyOfItem(lBar));
		});
	}

	// Face flag 1 (top) with orientation 0 points a machine along +z; orientation 2 turns it round.
	const byte ALONG_Z = 1, ALONG_MINUS_Z = 129;

	/// <summary>
	/// Checks that a tier 1 laser facing +z sends its power to the battery four blocks ahead.
	/// </summary>
	[Fact]
	public void LaserPowerTransmitterBeamsItsPowerToTheBatteryItPointsAt()
	{
		mWorld.Run(() =>
		{
			long x = X - 6, y = Y + 3, z = Z + 6;
			Build(x, y, z, eCubeTypes.LaserPowerTransmitter, LaserPowerTransmitter.TIER1, ALONG_Z);
			Build(x, y, z + 4, eCubeTypes.PowerStorageBlock);
			LaserPowerTransmitter lLaser = Fetch<LaserPowerTransmitter>(x, y, z);
			PowerStorageBlock lBattery = Fetch<PowerStorageBlock>(x, y, z + 4);
			// The laser starts full. The check that its power then dropped below the maximum shows
			// that the power left the laser, not only that the battery filled up.
			Assert.True(lLaser.DeliverPower(lLaser.GetMaxPower()));
			Assert.True(Game.RunUntil(() => lBattery.mrCurrentPower > 0f, 30), lLaser.meState.ToString());
			Assert.True(lLaser.mrCurrentPower < lLaser.GetMaxPower());
		});
	}

	/// <summary>
	/// Checks that a port set to tin moves all seven tin ore out of its crate into a hopper beside
	/// it.
	/// </summary>
	[Fact]
	public void MassStorageOutputPortTakesTheChosenItemFromItsCrateIntoTheHopperBesideIt()
	{
		mWorld.Run(() =>
		{
			long x = X + 6, y = Y + 3, z = Z + 6;
			Build(x, y, z, eCubeTypes.MassStorageCrate);
			Build(x + 1, y, z, eCubeTypes.MassStorageOutputPort);
			Build(x + 1, y, z + 1, eCubeTypes.StorageHopper);
			MassStorageCrate lCrate = Fetch<MassStorageCrate>(x, y, z);
			MassStorageOutputPort lPort = Fetch<MassStorageOutputPort>(x + 1, y, z);
			StorageHopper lHopper = Fetch<StorageHopper>(x + 1, y, z + 1);
			// A lone crate becomes its own centre once it has linked itself, and items can only be
			// added after that.
			Assert.True(Game.RunUntil(() => lCrate.GetCenter() == lCrate, 10));
			Assert.True(lCrate.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreTin, 0, 7)));
			// Given a one-item stack, the port takes tin out of the crate.
			lPort.SetExemplar(ItemManager.SpawnCubeStack(eCubeTypes.OreTin, 0, 1));

			Assert.True(Game.RunUntil(() => lHopper.CountHowManyOfType(eCubeTypes.OreTin, 0) == 7, 30), lPort.meState.ToString());
			// The tin slot index is -1 here, which shows that the crate no longer holds any tin.
			Assert.Equal(-1, lCrate.GetItemSlot(ItemManager.SpawnCubeStack(eCubeTypes.OreTin, 0, 1)));
		});
	}

	/// <summary>
	/// Checks a laboratory built from placement blocks: it must research a project using bars from
	/// its hopper.
	/// </summary>
	[Fact]
	public void LaboratoryBuiltFromPlacementBlocksResearchesTheProjectFromTheBarsInItsHopper()
	{
		mWorld.Run(() =>
		{
			long x = X, y = Y + 4, z = Z - 8;
			// With depth 1 the laboratory gets a 3 by 3 by 3 cube of placement blocks around the
			// given centre.
			BuildFromPlacementBlocks(x, y, z, 1, eMachineBaseTypes.AdvancedLab, 0);
			Laboratory lLab = null;
			// The wait is for the laboratory at the centre, marked as centre, not for any of its
			// outer blocks.
			Assert.True(Game.RunUntil(() => (lLab = WorldScript.instance.GetSegment(x, y, z).SearchEntity(x, y, z) as Laboratory) != null && lLab.mbIsCenter, 20));
			// At x + 2, the hopper sits just outside the laboratory, whose blocks span x - 1 to x
			// + 1.
			Build(x + 2, y, z, eCubeTypes.StorageHopper);
			StorageHopper lHopper = Fetch<StorageHopper>(x + 2, y, z);
			ItemBase lBars = ItemManager.SpawnItem(ItemEntry.GetIDFromKey("CopperBar", true));
			ItemManager.SetItemCount(lBars, 5);
			Assert.True(lHopper.AddItem(lBars));

			// The laboratory window's commands as the server runs them for the player.
			Player lPlayer = WorldScript.mLocalPlayer;
			ResearchDataEntry lProject = ResearchDataEntry.GetResearchDataEntry("Smelting");
			Assert.False(lPlayer.mResearch.IsKnown(lProject));
			LaboratoryWindow.HandleNetworkCommand(lPlayer, new NetworkInterfaceCommand { command = LaboratoryWindow.InterfaceSelectProject, payload = "Smelting", target = lLab });
			Assert.Same(lProject, lLab.mCurrentProject);
			// While the project runs, the laboratory uses up all five copper bars from the hopper.
			Assert.True(RunPowered(lLab, () => lLab.mState == Laboratory.OperationalState.Finished, 120), lLab.FriendlyState);
			Assert.Equal(0, lHopper.CountHowManyOfItem(ItemEntry.GetIDFromKey("CopperBar", true)));
			// The player is given points equal to the project's cost before the collect command.
			// The project is known only after that command.
			lPlayer.mResearch.GiveResearchPoints(lProject.ResearchCost);
			LaboratoryWindow.HandleNetworkCommand(lPlayer, new NetworkInterfaceCommand { command = LaboratoryWindow.InterfaceCollectProject, target = lLab });
			Assert.True(lPlayer.mResearch.IsKnown(lProject));
		});
	}

	/// <summary>
	/// Checks that the blast furnace takes ore only from a hopper whose permissions let items be
	/// removed, skipping a locked one.
	/// </summary>
	[Fact]
	public void BlastFurnaceTakesARecipesOreOnlyFromAHopperThatLetsItBeRemoved()
	{
		mWorld.Run(() =>
		{
			// The furnace from its placement blocks, 3 by 7 by 3; the casting basin, 5 by 3 by 5, whose side meets the
			// furnace's inlet two below and two along -x from the centre.
			long x = X - 14, y = Y + 12, z = Z - 14;
			// The loops build 3 × 7 × 3 = 63 furnace placement blocks. The basin's loops span x -
			// 6 to x - 2, so its +x face touches the furnace's -x face at x - 1.
			for (int i = -1; i <= 1; i++)
				for (int j = -3; j <= 3; j++)
					for (int k = -1; k <= 1; k++)
						Build(x + i, y + j, z + k, eCubeTypes.MachinePlacementBlock, BlastFurnace.PLACEMENT_VALUE);
			for (int i = -2; i <= 2; i++)
				for (int j = -1; j <= 1; j++)
					for (int k = -2; k <= 2; k++)
						Build(x - 4 + i, y - 3 + j, z + k, eCubeTypes.MachinePlacementBlock, ContinuousCastingBasin.PLACEMENT_VALUE);
			// The two cells checked are the last ones each loop builds. Once both have placement
			// blocks, every earlier block has been built too.
			Assert.True(Game.RunUntil(() => WorldScript.instance.GetCube(x + 1, y + 3, z + 1) == eCubeTypes.MachinePlacementBlock && WorldScript.instance.GetCube(x - 2, y - 2, z + 2) == eCubeTypes.MachinePlacementBlock, 10));
			// The structure check runs once per machine, on its last block, the way the server
			// runs it after a player's build.
			StructureDetectionScript.instance.VoxelBuilt(WorldScript.mLocalPlayer.mFrustrum, x + 1, y + 3, z + 1, eCubeTypes.MachinePlacementBlock, BlastFurnace.PLACEMENT_VALUE);
			StructureDetectionScript.instance.VoxelBuilt(WorldScript.mLocalPlayer.mFrustrum, x - 2, y - 2, z + 2, eCubeTypes.MachinePlacementBlock, ContinuousCastingBasin.PLACEMENT_VALUE);
			BlastFurnace lFurnace = null;
			Assert.True(Game.RunUntil(() => (lFurnace = WorldScript.instance.GetSegment(x, y, z).SearchEntity(x, y, z) as BlastFurnace) != null && lFurnace.mbIsCenter, 20));

			// Two hoppers on its +x side with a bar's ore each; the furnace finds the locked one first.
			Build(x + 2, y - 3, z - 1, eCubeTypes.StorageHopper);
			Build(x + 2, y - 3, z, eCubeTypes.StorageHopper);
			StorageHopper lLocked = Fetch<StorageHopper>(x + 2, y - 3, z - 1);
			StorageHopper lOpen = Fetch<StorageHopper>(x + 2, y - 3, z);
			lLocked.mPermissions = StorageHopper.ePermissions.Locked;
			Assert.True(lLocked.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreIron, 0, 8)));
			Assert.True(lOpen.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreIron, 0, 8)));

			// A chosen recipe shows that ore was taken. The furnace's state is the failure
			// message.
			Assert.True(Game.RunUntil(() => lFurnace.mCurrentRecipe != null, 60), lFurnace.mOperatingState.ToString());
			// The locked hopper still holds all 8 ore, while the open hopper gave up all 8 of its
			// own.
			Assert.Equal(8, lLocked.CountHowManyOfType(eCubeTypes.OreIron, 0));
			Assert.Equal(0, lOpen.CountHowManyOfType(eCubeTypes.OreIron, 0));
		});
	}

	/// <summary>
	/// Checks that logs given to a new macerator set biomass as the result it is going to produce.
	/// </summary>
	[Fact]
	public void MaceratorGivenLogsHasBiomassAsItsSetResult()
	{
		mWorld.Run(() =>
		{
			long x = X + 10, y = Y + 3, z = Z + 6;
			Build(x, y, z, eCubeTypes.Macerator);
			Macerator lMacerator = Fetch<Macerator>(x, y, z);
			// A freshly built macerator must be ready before it is handed anything.
			Assert.True(lMacerator.ReadyToMacerate());
			lMacerator.GiveItemToMacerate(ItemManager.SpawnCubeStack(eCubeTypes.Logs, 0, 1));
			Assert.Equal(eCubeTypes.OreBioMass, lMacerator.mPredeterminedResult);
		});
	}

	/// <summary>
	/// Checks that a location marker put into the teleporter and taken back out leaves the
	/// inventory's count as it was.
	/// </summary>
	[Fact]
	public void TeleporterMarkerFetchedByItsSlotAndTakenBackLeavesTheInventoryWithOneMarker()
	{
		mWorld.Run(() =>
		{
			long x = X + 12, y = Y + 3, z = Z - 6;
			Build(x, y, z, eCubeTypes.Teleporter);
			Teleporter lTeleporter = Fetch<Teleporter>(x, y, z);
			PlayerInventory lInventory = WorldScript.mLocalPlayer.mInventory;
			int lMarker = ItemEntry.GetIDFromKey("LocationMarker", true);
			// The count is taken before the marker is added, so the checks hold whatever the start
			// has already handed out.
			int lHeld = lInventory.GetItemCount(lMarker);
			Assert.True(lInventory.AddItem(ItemManager.SpawnItem(lMarker)));
			// The marker slot clicked twice, as the window's user does: the marker goes in, then back out.
			TeleporterWindow lWindow = new TeleporterWindow();
			Assert.True(lWindow.ButtonClicked("Marker", lTeleporter));
			// After the first click the count is back to lHeld, because the added marker went into
			// the teleporter. The second click brings it back to lHeld + 1.
			Assert.Equal(lHeld, lInventory.GetItemCount(lMarker));
			Assert.True(lWindow.ButtonClicked("Marker", lTeleporter));
			Assert.Equal(lHeld + 1, lInventory.GetItemCount(lMarker));
		});
	}

	/// <summary>
	/// Checks that removing the conduit's centre drops one placement block for each of its nine
	/// blocks.
	/// </summary>
	[Fact]
	public void T4ConduitWhoseCentreIsRemovedDropsOnePlacementBlockForEachOfItsNineBlocks()
	{
		mWorld.Run(() =>
		{
			// Built whole, facing the large battery it needs, away from the player.
			long x = X + 20, y = Y + 6, z = Z + 16;
			// The battery, with depth 1, is centred two blocks along +z, and the flat conduit
			// faces it.
			BuildFromPlacementBlocks(x, y, z + 2, 1, eMachineBaseTypes.T4Battery, 0);
			BuildFromPlacementBlocks(x, y, z, 0, eMachineBaseTypes.T4Conduit, ALONG_Z);
			T4_Conduit lConduit = null;
			// The wait lasts until the centre is linked, so that removing the centre breaks up a
			// complete machine.
			Assert.True(Game.RunUntil(() => (lConduit = WorldScript.instance.GetSegment(x, y, z).SearchEntity(x, y, z) as T4_Conduit) != null && lConduit.mbIsCenter && lConduit.mMBMState == MachineEntity.MBMState.Linked, 20));
			HashSet<Segment> lSegments = new HashSet<Segment>();
			// The dropped items are counted over the segments of x - 1 to x + 1 and y - 3 to y + 1
			// at this z. The set keeps each segment once, even when several cells share it.
			for (int i = -1; i <= 1; i++)
				for (int j = -3; j <= 1; j++)
					lSegments.Add(WorldScript.instance.GetSegment(x + i, y + j, z));
			// Only conduit placement blocks are counted. A segment that is not loaded, or has no
			// dropped item list, counts as zero.
			Func<int> lDropped = () => lSegments.Sum(s => s == null || s.mDroppedItems == null ? 0 : s.mDroppedItems.Count(d => d != null && d.mItem is ItemCubeStack && ((ItemCubeStack)d.mItem).mCubeType == eCubeTypes.MachinePlacementBlock && ((ItemCubeStack)d.mItem).mCubeValue == T4_Conduit.PLACEMENT_VALUE));
			// Placement blocks dropped earlier by other tests are recorded here, so only the
			// difference is checked.
			int lBefore = lDropped();

			Build(x, y, z, eCubeTypes.Air);
			// The wait lasts until two opposite corners have become air, which shows that the
			// outer blocks were also removed.
			Assert.True(Game.RunUntil(() => WorldScript.instance.GetCube(x + 1, y + 1, z) == eCubeTypes.Air && WorldScript.instance.GetCube(x - 1, y - 1, z) == eCubeTypes.Air, 10));
			// Exactly nine more placement blocks must be dropped, one for each block of the 3 by 3
			// conduit.
			Assert.Equal(lBefore + 9, lDropped());
		});
	}

	// Every machine kind: its block, the value it is placed with, the class it is made as and the
	// block it works on, placed below it. A large machine is placed as its centre block, except the conduit, which
	// is only kept whole: it is built as a player builds it, from placement blocks.
	static readonly object[][] Kinds =
	{
		new object[] { eCubeTypes.Sign, 0, "Sign" }, new object[] { eCubeTypes.ConfigurableLight, 0, "ConfigurableLight" },
		new object[] { eCubeTypes.OreExtractor, 0, "OreExtractor" }, new object[] { eCubeTypes.LaserPowerTransmitter, 0, "LaserPowerTransmitter" },
		new object[] { eCubeTypes.BFL9000, 0, "BFL9000" }, new object[] { eCubeTypes.AIMover, 0, "AIMover" },
		new object[] { eCubeTypes.MatterMover, 0, "MatterMover" }, new object[] { eCubeTypes.ResearchStation, 0, "ResearchStation" },
		new object[] { eCubeTypes.ForcedInduction, 0, "ForcedInduction", eCubeTypes.OreSmelter }, new object[] { eCubeTypes.PopupTurret, 0, "PopupTurretEntity" },
		new object[] { eCubeTypes.AutoExcavator, 0, "AutoExcavator" }, new object[] { eCubeTypes.Teleporter, 0, "Teleporter" },
		new object[] { eCubeTypes.GeologicalSurveyor, 0, "GeologicalSurveyor" }, new object[] { eCubeTypes.ManufacturingPlant, 0, "ManufacturingPlant" },
		new object[] { eCubeTypes.ManufacturingPlantModule, 50, "ManufacturingPlantModule", eCubeTypes.ManufacturingPlant }, new object[] { eCubeTypes.RefineryController, 0, "RefineryController" },
		new object[] { eCubeTypes.RefineryReactorVat, 0, "RefineryReactorVat" }, new object[] { eCubeTypes.JetTurbineGenerator, 0, "JetTurbineGenerator" },
		new object[] { eCubeTypes.StorageCrate, 0, "StorageCrate" }, new object[] { eCubeTypes.MassStorageCrate, 0, "MassStorageCrate" },
		new object[] { eCubeTypes.MassStorageInputPort, 0, "MassStorageInputPort" }, new object[] { eCubeTypes.MassStorageOutputPort, 0, "MassStorageOutputPort" },
		new object[] { eCubeTypes.Macerator, 0, "Macerator" }, new object[] { eCubeTypes.ARTHERRechargeStation, 0, "ARTHERRechargeStation" },
		new object[] { eCubeTypes.AutoBuilder, 0, "AutoBuilder" }, new object[] { eCubeTypes.DeployedExplosive, 0, "ChargeExplosive" },
		new object[] { eCubeTypes.Laboratory, 0, "Laboratory" }, new object[] { eCubeTypes.ResearchAssembler, 0, "ResearchAssembler" },
		new object[] { eCubeTypes.Quarry, 0, "Quarry" }, new object[] { eCubeTypes.MinecartControl, 0, "MinecartFactory" },
		new object[] { eCubeTypes.ARTHERTurret, 0, "ARTHERTurretStation" }, new object[] { eCubeTypes.ThreatScanner, 0, "ThreatScanner" },
		new object[] { eCubeTypes.MissileTurret, 0, "MissileTurretEntity" }, new object[] { eCubeTypes.GenericCraftingStation, 2, "GenericAutoCrafter" },
		new object[] { eCubeTypes.OrbitalEnergyTransmitter, 1, "OrbitalEnergyTransmitter" }, new object[] { eCubeTypes.AutoUpgrader, 0, "AutoUpgrader" },
		new object[] { eCubeTypes.PowerStorageBlock_T4, 1, "T4_Battery" }, new object[] { eCubeTypes.PowerStorageBlock_T5, 1, "T5_Battery" },
		new object[] { eCubeTypes.SolarPanel_MK2, 1, "Solar_MK2" }, new object[] { eCubeTypes.Turret_MK4, 1, "T4_Turret" },
		new object[] { eCubeTypes.LaserEmitter, 0, "LaserEmitterEntity" }, new object[] { eCubeTypes.LaserAndGate, 0, "LaserAndGateEntity" },
		new object[] { eCubeTypes.LaserOrGate, 0, "LaserOrGateEntity" }, new object[] { eCubeTypes.LaserNotGate, 0, "LaserNotGateEntity" },
		new object[] { eCubeTypes.LaserPressurePad, 0, "LaserPressurePadEntity" }, new object[] { eCubeTypes.LaserSplitter, 0, "LaserSplitterEntity" },
		new object[] { eCubeTypes.LaserMirror, 0, "LaserMirrorEntity" }, new object[] { eCubeTypes.LaserReceptor, 0, "LaserReceptorEntity" },
		new object[] { eCubeTypes.T1_Lift, 0, "T1_LiftEntity" }, new object[] { eCubeTypes.Lift_Compressor, 0, "LiftCompressorEntity" },
		new object[] { eCubeTypes.Lift_ManualControl, 0, "LiftManualControlEntity" }, new object[] { eCubeTypes.MK1RobotArm, 0, "MK1RobotArmEntity" },
		new object[] { eCubeTypes.CreeperSpawn, 0, "CreeperEntity" }, new object[] { eCubeTypes.MobSpawner, 0, "MobSpawner" },
		new object[] { eCubeTypes.TrackGate, 0, "TrackGate" }, new object[] { eCubeTypes.TrackTerminus, 0, "TrackTerminus" },
		new object[] { eCubeTypes.TrackPoint, 0, "TrackPoint" }, new object[] { eCubeTypes.TrackStation, 0, "TrackStation" },
		new object[] { eCubeTypes.Wasp_Agitator, 0, "Wasp_Agitator" }, new object[] { eCubeTypes.Wasp_Calmer, 0, "Wasp_Calmer" },
		new object[] { eCubeTypes.ZipperMerge, 0, "ZipperMerge" }, new object[] { eCubeTypes.FusionPowerPylon, 1, "FusionPowerPylon" },
		new object[] { eCubeTypes.FusionPowerCore, 1, "FusionPowerCore" }, new object[] { eCubeTypes.FusionPowerMonitor, 0, "FusionPowerMonitor" },
		new object[] { eCubeTypes.GeothermalGenerator, 1, "GeothermalGenerator" }, new object[] { eCubeTypes.MB_Ore_Extractor_Drill, 1, "MBOreExtractorDrill" },
		new object[] { eCubeTypes.MB_Ore_Extractor_Motor, 1, "MBOreExtractorMotor" }, new object[] { eCubeTypes.ServerMonitor, 0, "ServerMonitor" },
		new object[] { eCubeTypes.BlastFurnace, 1, "BlastFurnace" }, new object[] { eCubeTypes.ContinuousCastingBasin, 1, "ContinuousCastingBasin" },
		new object[] { eCubeTypes.CargoLiftController, 1, "CargoLiftController" }, new object[] { eCubeTypes.OrbitalStrikeController, 0, "OrbitalStrikeController" },
		new object[] { eCubeTypes.FALCOR, 0, "FALCOR" }, new object[] { eCubeTypes.FALCOR_Beacon, 0, "FALCOR_Beacon" },
		new object[] { eCubeTypes.SpiderBotBase, 1, "SpiderBotBase" }, new object[] { eCubeTypes.T4_Conduit, 1, "T4_Conduit" },
		new object[] { eCubeTypes.WarningLight, 0, "WarningLightEntity", eCubeTypes.StorageHopper }, new object[] { eCubeTypes.ElectricLight, 0, "ElectricLightEntity" },
	};

	/// <summary>
	/// Places one entry of Kinds at the given cell. An optional fourth element names a block that
	/// is built directly below it first.
	/// </summary>
	static void Place(object[] kind, long x, long y, long z)
	{
		// The block below is built before the machine, so the machine finds it when it is made.
		if (kind.Length > 3) Build(x, y - 1, z, (ushort)kind[3]);
		// The value is boxed as an int, so it is unboxed as an int before the ushort conversion;
		// unboxing it straight to ushort would throw.
		if ((ushort)kind[0] != eCubeTypes.T4_Conduit)
		{
			// The bore cuts a tunnel along its facing: it faces away from the others (its row is the first).
			Build(x, y, z, (ushort)kind[0], (ushort)(int)kind[1], (ushort)kind[0] == eCubeTypes.BFL9000 ? ALONG_MINUS_Z : (byte)0);
			return;
		}
		// The conduit faces a large battery, which it needs, and both are built whole.
		BuildFromPlacementBlocks(x, y, z + 2, 1, eMachineBaseTypes.T4Battery, 0);
		BuildFromPlacementBlocks(x, y, z, 0, eMachineBaseTypes.T4Conduit, ALONG_Z);
	}

	// A machine as a player builds it: placement blocks round the centre (one thick along z when flat), then the
	// structure check that the server runs on a player's build (WorldScript's network build orders).
	static void BuildFromPlacementBlocks(long x, long y, long z, int depth, ushort value, byte flags)
	{
		// The cube is 3 × 3 × (2 × depth + 1) blocks: 9 blocks for depth 0 and 27 for depth 1. The
		// same value and flags go on every block.
		for (int i = -1; i <= 1; i++)
			for (int j = -1; j <= 1; j++)
				for (int k = -depth; k <= depth; k++)
					Build(x + i, y + j, z + k, eCubeTypes.MachinePlacementBlock, value, flags);
		// The cell checked is the last one the loops build, at (x + 1, y + 1, z + depth).
		Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x + 1, y + 1, z + depth).GetCube(x + 1, y + 1, z + depth) == eCubeTypes.MachinePlacementBlock, 10));
		// The structure check runs on that last block with the local player's frustrum, which
		// turns the placement blocks into the machine.
		StructureDetectionScript.instance.VoxelBuilt(WorldScript.mLocalPlayer.mFrustrum, x + 1, y + 1, z + depth, eCubeTypes.MachinePlacementBlock, value);
	}

	/// <summary>
	/// When the string is not empty, it becomes the failure message, so every problem found is
	/// listed at once.
	/// </summary>
	static void None(string found) { Assert.True(found.Length == 0, found); }

	// The exceptions and missing objects logged since the given length that came from a machine: their stack passes
	// through an entity's code or the spawning of its object (dropped items' objects aside).
	static string NewExceptions(long from)
	{
		// Only text written after the given length is read, so errors from earlier tests or setup
		// are left out.
		string[] lLines = Game.LogSince(from).Split('\n');
		List<string> lFound = new List<string>();
		for (int i = 0; i < lLines.Length; i++)
		{
			// Every "Missing" line counts, except lines about missing ItemCube objects.
			if (lLines[i].StartsWith("Missing ") && !lLines[i].StartsWith("Missing ItemCube ")) lFound.Add(lLines[i]);
			// Stack frame lines are skipped here because the TakeWhile below collects them under
			// their exception line.
			if (!lLines[i].Contains("Exception") || lLines[i].StartsWith("  at ")) continue;
			string lStack = string.Join("\n", lLines.Skip(i + 1).TakeWhile(l => l.StartsWith("  at ")).ToArray());
			// An exception whose stack passes through SpawnableObjectManagerScript counts, unless
			// the line two above it reports a missing ItemCube. Any other exception counts when a
			// frame is in a Kinds class or in a class whose name ends in "Entity".
			if (lStack.Contains("SpawnableObjectManagerScript") ? !lLines[Math.Max(0, i - 2)].StartsWith("Missing ItemCube ") : Kinds.Any(k => lStack.Contains("at " + k[2] + ".")) || lStack.Contains("Entity."))
				lFound.Add(lLines[i] + "\n" + lStack);
		}
		return string.Join("\n", lFound.ToArray());
	}

	// Its own world, after the class's world has left: the program runs one world per process at a time.
	public class EveryKind
	{
		/// <summary>
		/// This test runs its own world in its own isolated domain, on worlds folder
		/// "every-machine" and port 27172.
		/// </summary>
		[Fact]
		public void EveryMachineKindIsPlacedRunsAMinuteWithPowerAndIsLoadedFromItsSavedSegmentAsItsOwnClass()
		{
			Game.Isolated(() =>
			{
				new Game.Server("every-machine", 27172).StartNew();
				WaitForSurvivalStart();
				// Taken after the start has ended, so NewExceptions only sees what the machines
				// cause.
				long lFrom = Game.LogLength;
				WorldData lData = WorldScript.instance.mWorldData;
				long[][] lAt = new long[Kinds.Length][];
				for (int i = 0; i < Kinds.Length; i++)
				{
					// Three blocks apart, within the segments round the server's player that the world updates.
					lAt[i] = new long[] { X - 14 + (i % 5) * 4, Y + 4 + (i / 20) * 4, Z + 9 + (i / 5 % 4) * 4 };
					Place(Kinds[i], lAt[i][0], lAt[i][1], lAt[i][2]);
				}
				SegmentEntity[] lMade = new SegmentEntity[Kinds.Length];
				// The result of this wait is not asserted. Any position still empty after 30
				// seconds is reported on the next line as "made as none".
				Game.RunUntil(() => Enumerable.Range(0, Kinds.Length).Count(i => (lMade[i] = WorldScript.instance.GetSegment(lAt[i][0], lAt[i][1], lAt[i][2]).SearchEntity(lAt[i][0], lAt[i][1], lAt[i][2])) == null) == 0, 30);
				// The comparison uses the runtime class name, so a kind made as a related or more
				// general class is listed as a failure.
				None(string.Join(", ", Enumerable.Range(0, Kinds.Length).Where(i => lMade[i] == null || lMade[i].GetType().Name != (string)Kinds[i][2]).Select(i => Kinds[i][2] + " made as " + (lMade[i] == null ? "none" : lMade[i].GetType().Name)).ToArray()));
				// Every consumer is filled once. After that the minute runs without any further
				// top-up.
				foreach (PowerConsumerInterface lConsumer in lMade.OfType<PowerConsumerInterface>())
					if (lConsumer.GetRemainingPowerCapacity() > 0) lConsumer.DeliverPower(lConsumer.GetRemainingPowerCapacity());
				// A condition that never holds makes RunUntil run frames for the full 60 seconds.
				Game.RunUntil(() => false, 60);
				None(NewExceptions(lFrom));
				// A generator holding power when the world is left.
				GeothermalGenerator lGenerator = lMade.OfType<GeothermalGenerator>().Single();
				// This value is checked after loading: it must come back from the saved segment at
				// 100 or more.
				lGenerator.mrCurrentPower = 100f;
				lGenerator.MarkDirtyDelayed();
				// Leaving the world saves it and removes settings.ini. The world's folders stay on
				// disk for the reads below.
				Game.Server.Leave();

				// Each segment as the next start reads it, through the world's own disk code (as ServerTests does).
				WorldScript.mbIsServer = WorldScript.mbHasPlayer = false;
				// The archiver is set up for the world's data just left, so its paths lead to the
				// saved segment files.
				DiskArchiver lArchiver = new DiskArchiver();
				lArchiver.CreateDirectories(lData);
				// These caches make sure each segment and each archive is read or opened only
				// once, even when several machines share one.
				Dictionary<string, Segment> lSegments = new Dictionary<string, Segment>();
				Dictionary<string, ZipArchive> lArchives = new Dictionary<string, ZipArchive>();
				string[] lLoadedAs = new string[Kinds.Length];
				float lLoadedPower = 0f, lFurnacePower = 0f;
				for (int i = 0; i < Kinds.Length; i++)
				{
					long x = lAt[i][0], y = lAt[i][1], z = lAt[i][2];
					// Shifting by 4 gives the index of the 16-block segment, rounding down for
					// negative values: 37 gives 2, and -3 gives -1.
					string lKey = (x >> 4) + "," + (y >> 4) + "," + (z >> 4);
					Segment lLoaded;
					if (!lSegments.TryGetValue(lKey, out lLoaded))
					{
						// Masking gives the segment's origin: 37 becomes 32, and -3 becomes -16.
						lLoaded = new Segment(x & ~15L, y & ~15L, z & ~15L);
						// The archive holds 256-block regions: x = 300 lies in region 1.
						string lPath = lArchiver.GetArchivePath(x >> 8, y >> 8, z >> 8);
						// When the archive is already cached, TryGetValue puts it straight into
						// the segment. Otherwise the archive is opened by trying OpenZip(true) and
						// then OpenZip(false).
						if (!lArchives.TryGetValue(lPath, out lLoaded.mArchive))
						{
							lArchives[lPath] = lLoaded.mArchive = new ZipArchive(lPath);
							Assert.True(lLoaded.mArchive.OpenZip(true) || lLoaded.mArchive.OpenZip(false), "archive opened");
						}
						Assert.True(lArchiver.LoadSegment(lLoaded), "segment of " + Kinds[i][2] + " read");
						lSegments[lKey] = lLoaded;
					}
					SegmentEntity lEntity = lLoaded.SearchEntity(x, y, z);
					// The cube type is written as its number, followed by the class, to match the
					// form the comparison below builds from Kinds.
					lLoadedAs[i] = lLoaded.GetCube(x, y, z) + " " + (lEntity == null ? "none" : lEntity.GetType().Name);
					if (lEntity is GeothermalGenerator) lLoadedPower = ((GeothermalGenerator)lEntity).mrCurrentPower;
					if (lEntity is BlastFurnace) lFurnacePower = ((BlastFurnace)lEntity).mrCurrentPower;
				}
				// A kind fails here if its saved cube type or its reloaded class differs from what
				// Kinds gives for it.
				None(string.Join(", ", Enumerable.Range(0, Kinds.Length).Where(i => lLoadedAs[i] != Kinds[i][0] + " " + Kinds[i][2]).Select(i => Kinds[i][2] + " loaded as " + lLoadedAs[i]).ToArray()));
				Assert.True(lLoadedPower >= 100f, "the generator's power loaded as " + lLoadedPower);
				// The furnace's only power was the single top-up. It must still hold some of that
				// after saving and loading.
				Assert.True(lFurnacePower > 0f, "the blast furnace's power loaded as " + lFurnacePower);
				// This check runs over the whole log since lFrom, so errors raised while leaving
				// and saving are caught as well.
				None(NewExceptions(lFrom));
			});
		}
	}
}
