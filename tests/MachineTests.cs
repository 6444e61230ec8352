using System;
using System.IO;
using UnityEngine;
using Xunit;

// Simulation on the dedicated server, in this process: the headless flag set as -batchmode sets it, the program
// started from Boot, and the world run by its own threads. Machines are placed through the world's build call.
public class MachineTests : IClassFixture<MachineTests.ServerWorld>
{
	// The world of this class's tests, in an application domain of its own.
	public class ServerWorld : Game.ServerDomain
	{
		public ServerWorld() : base("machines", 27104) { }
	}

	readonly ServerWorld mWorld;

	public MachineTests(ServerWorld world) { mWorld = world; }

	static long X { get { return WorldScript.instance.mWorldData.mSpawnX; } }
	static long Y { get { return WorldScript.instance.mWorldData.mSpawnY; } }
	static long Z { get { return WorldScript.instance.mWorldData.mSpawnZ; } }

	static void Build(long x, long y, long z, ushort cube, byte flags = 0, ushort value = 0)
	{
		Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x, y, z) != null && WorldScript.instance.GetSegment(x, y, z).mbInitialGenerationComplete, 30));
		Assert.True(WorldScript.instance.BuildOrientationFromEntity(WorldScript.instance.GetSegment(x, y, z), x, y, z, cube, value, flags));
	}

	static T Fetch<T>(eSegmentEntity type, long x, long y, long z) where T : SegmentEntity
	{
		T lEntity = null;
		Assert.True(Game.RunUntil(() => (lEntity = WorldScript.instance.GetSegment(x, y, z).FetchEntity(type, x, y, z) as T) != null, 10));
		return lEntity;
	}

	// Face flag 1 (top) with orientation 0 points a conveyor along +z.
	const byte ALONG_Z = 1;

	[Fact]
	public void ConveyorCarriesOreFromAHopperIntoAPoweredSmelterThatSmeltsItIntoABar()
	{
		mWorld.Run(() =>
		{
			long x = X + 2, y = Y, z = Z + 2;
			Build(x, y, z, eCubeTypes.StorageHopper);
			Build(x, y, z + 1, eCubeTypes.Conveyor, ALONG_Z);
			Build(x, y, z + 2, eCubeTypes.OreSmelter);
			Build(x + 1, y, z + 2, eCubeTypes.PowerStorageBlock);
			StorageHopper lHopper = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x, y, z);
			ConveyorEntity lConveyor = Fetch<ConveyorEntity>(eSegmentEntity.Conveyor, x, y, z + 1);
			OreSmelter lSmelter = Fetch<OreSmelter>(eSegmentEntity.OreSmelter, x, y, z + 2);
			PowerStorageBlock lBattery = Fetch<PowerStorageBlock>(eSegmentEntity.PowerStorageBlock, x + 1, y, z + 2);
			Assert.Equal(new Vector3(0, 0, 1), lConveyor.mForwards);

			Assert.True(lBattery.DeliverPower(200f));
			for (int i = 0; i < 16; i++) Assert.True(lHopper.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 1)));

			Assert.True(Game.RunUntil(() => lSmelter.mOutputHopper != null, 90));
			Assert.Equal(0, lHopper.mnStorageUsed);
			Assert.Equal(16, lConveyor.mConveyedItems);
			Assert.Equal(ItemEntry.GetIDFromKey("CopperBar", true), lSmelter.mOutputHopper.mnItemID);
			Assert.Equal(1, ItemManager.GetCurrentStackSize(lSmelter.mOutputHopper));
			Assert.Equal(0, lSmelter.mnOreCount);
			Assert.True(lBattery.mrCurrentPower < 200f - 128f);
			// One bar waiting with no ore inside is no full output.
			Game.RunUntil(() => false, 1);
			Assert.Equal(string.Empty, lSmelter.SmelterError);
			// Ore taken out by a click on the input while a bar smelts leaves that bar's ore in.
			Assert.True(lBattery.DeliverPower(100f));
			lSmelter.AddCubeTypeOre(eCubeTypes.OreCopper, lSmelter.mnOrePerBar + 4);
			Assert.True(Game.RunUntil(() => lSmelter.meState == OreSmelter.eState.eSmelting, 30));
			Assert.True(SmelterMachineWindow.TakeOres(WorldScript.mLocalPlayer, lSmelter));
			Assert.Equal(lSmelter.mnOrePerBar, lSmelter.mnOreCount);
			Assert.Equal(OreSmelter.eState.eSmelting, lSmelter.meState);
		});
	}

	[Fact]
	public void ConveyorWaitsWhenTheSmelterAheadRefusesItsCargoAndAnUnpoweredSmelterStaysCold()
	{
		mWorld.Run(() =>
		{
			// Tin onto a smelter that holds copper; dirt onto an empty smelter; copper enough for a bar with no power; a
			// filter conveyor set to organics, running into nothing, passes tin ore by.
			long x = X + 8, y = Y, z = Z + 2;
			Build(x, y, z, eCubeTypes.StorageHopper);
			Build(x, y, z + 1, eCubeTypes.Conveyor, ALONG_Z);
			Build(x, y, z + 2, eCubeTypes.OreSmelter);
			Build(x + 3, y, z, eCubeTypes.StorageHopper);
			Build(x + 3, y, z + 1, eCubeTypes.Conveyor, ALONG_Z);
			Build(x + 3, y, z + 2, eCubeTypes.OreSmelter);
			Build(x + 6, y, z, eCubeTypes.StorageHopper);
			Build(x + 6, y, z + 1, eCubeTypes.Conveyor, ALONG_Z, ConveyorEntity.FILTER_CONVEYOR);
			StorageHopper lTinHopper = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x, y, z);
			ConveyorEntity lTinConveyor = Fetch<ConveyorEntity>(eSegmentEntity.Conveyor, x, y, z + 1);
			OreSmelter lCopperSmelter = Fetch<OreSmelter>(eSegmentEntity.OreSmelter, x, y, z + 2);
			StorageHopper lDirtHopper = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x + 3, y, z);
			ConveyorEntity lDirtConveyor = Fetch<ConveyorEntity>(eSegmentEntity.Conveyor, x + 3, y, z + 1);
			OreSmelter lEmptySmelter = Fetch<OreSmelter>(eSegmentEntity.OreSmelter, x + 3, y, z + 2);
			StorageHopper lMixedHopper = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x + 6, y, z);
			ConveyorEntity lFilter = Fetch<ConveyorEntity>(eSegmentEntity.Conveyor, x + 6, y, z + 1);
			lFilter.meRequestType = StorageHopper.eRequestType.eOrganic;
			int lHusk = ItemEntry.GetIDFromKey("DriedHusk", true);
			Assert.True(lMixedHopper.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreTin, 0, 3)));
			Assert.True(lMixedHopper.AddItem(ItemManager.SpawnItem(lHusk)));

			Assert.True(lCopperSmelter.AcceptOre(eCubeTypes.OreCopper, 16));
			Assert.True(lTinHopper.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreTin, 0, 1)));
			Assert.True(lDirtHopper.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.Dirt, 0, 1)));

			Assert.True(Game.RunUntil(() => lTinConveyor.mbConveyorBlocked && lDirtConveyor.mbConveyorBlocked, 15));
			Game.RunUntil(() => false, 2);
			Assert.Equal(eCubeTypes.OreTin, lTinConveyor.mCarriedCube);
			Assert.Equal(eCubeTypes.Dirt, lDirtConveyor.mCarriedCube);
			Assert.Equal(0, lFilter.mCarriedCube);
			Assert.Equal(lHusk, lFilter.mCarriedItem.mnItemID);
			Assert.Equal(0, lEmptySmelter.mnOreCount);
			Assert.Equal(eCubeTypes.OreCopper, lCopperSmelter.mOreType);
			Assert.Equal(16, lCopperSmelter.mnOreCount);
			Assert.Equal("Out of power!", lCopperSmelter.SmelterError);
			Assert.Equal(OreSmelter.AMBIENT_TEMPERATURE, lCopperSmelter.mrTemperature);
		});
	}

	// A player as the server makes one when a client's handshake arrives, and loads it as the join does.
	static Player JoinPlayer(ulong id)
	{
		Player lPlayer = new Player();
		lPlayer.mUserName = "Miner";
		lPlayer.mUserID = id;
		lPlayer.Initialise();
		lPlayer.mInventory = new PlayerInventory(lPlayer);
		lPlayer.RequestLoad(WorldScript.meGameMode);
		Assert.True(Game.RunUntil(() => lPlayer.CheckReady(WorldScript.meGameMode), 15));
		return lPlayer;
	}

	[Fact]
	public void PlayerInventoryKeepsItsItemsThroughTheSaveOnLeavingAndTheLoadOnRejoining()
	{
		mWorld.Run(() =>
		{
			Player lPlayer = JoinPlayer(0xC0FFEE);
			Assert.Equal(PlayerInventory.WIDTH * PlayerInventory.HEIGHT, lPlayer.mInventory.CountFreeSlots());
			int lBar = ItemEntry.GetIDFromKey("CopperBar", true);
			int lMaxOre = TerrainData.GetMaxStackSize(eCubeTypes.OreCopper);
			Assert.True(lPlayer.mInventory.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, lMaxOre + 5)));
			ItemBase lBars = ItemManager.SpawnItem(lBar);
			ItemManager.SetItemCount(lBars, 7);
			Assert.True(lPlayer.mInventory.AddItem(lBars));

			// Leaving saves the player's files (the disconnect path), the .crc being written last.
			string lFile = Path.Combine(lPlayer.mSettings.GetPlayerDirectory(), PlayerInventory.INVENTORY_FILE);
			lPlayer.CleanUp();
			Assert.True(Game.RunUntil(() => File.Exists(lFile + ".crc"), 15));

			PlayerInventory lLoaded = JoinPlayer(0xC0FFEE).mInventory;
			Assert.Equal(lMaxOre + 5, lLoaded.GetCubeTypeCountValue(eCubeTypes.OreCopper, 0));
			Assert.Equal(lMaxOre, ItemManager.GetCurrentStackSize(lLoaded.GetItemAt(0, 0)));
			Assert.Equal(5, ItemManager.GetCurrentStackSize(lLoaded.GetItemAt(1, 0)));
			Assert.Equal(7, lLoaded.GetItemCount(lBar));
			Assert.Equal(PlayerInventory.WIDTH * PlayerInventory.HEIGHT - 3, lLoaded.CountFreeSlots());
			// Another player's folder holds nothing of it.
			Assert.Equal(PlayerInventory.WIDTH * PlayerInventory.HEIGHT, JoinPlayer(0xBEEF).mInventory.CountFreeSlots());
		});
	}

	[Fact]
	public void AMobSpawnedOnTheServerStaysActiveAndADroppedItemFallsAndIsCollectedWhereAPlayerStands()
	{
		mWorld.Run(() =>
		{
			// Until the survival start's intro has played, the spawn point can be the fallback high in the air.
			Assert.True(Game.RunUntil(() => GameManager.instance.mIntroManager == null, 120), "the survival start ended");
			long x = X + 4, y = Y, z = Z - 8;
			Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x, y, z) != null && WorldScript.instance.GetSegment(x, y, z).mbInitialGenerationComplete, 30));
			MobEntity lMob = MobManager.instance.SpawnMob(MobType.OozeBlob, WorldScript.instance.GetSegment(x, y, z), x, y, z, Vector3.zero, Vector3.forward);
			Assert.NotNull(lMob);
			DroppedItemData lDropped = ItemManager.DropNewCubeStack(eCubeTypes.OreCopper, 0, 3, x + 2, y + 3, z, Vector3.zero);
			Assert.NotNull(lDropped);

			Game.RunUntil(() => false, 3);
			Assert.True(lMob.mbActive);
			Assert.Contains(lMob, MobManager.instance.mActiveMobs);
			Assert.True(Game.RunUntil(() => lDropped.mWorldY < y + 3, 10));

			// What the server does each update for a player standing there (Player.LowFrequencyUpdate).
			DroppedItemData lCollected = null;
			Assert.True(Game.RunUntil(() => (lCollected = ItemManager.instance.UpdateCollection(x + 2, lDropped.mWorldY + 1, z, Vector3.zero, 5f, 1.5f, 5f, 99999)) != null, 10));
			Assert.Equal(3, ItemManager.GetCurrentStackSize(lCollected.mItem));
			Assert.Null(ItemManager.instance.UpdateCollection(x + 2, lDropped.mWorldY + 1, z, Vector3.zero, 5f, 1.5f, 5f, 99999));
		});
	}

	// The bars a smelter has made go into an empty hopper beside it as a new stack, as into one that already holds them.
	[Fact]
	public void ASmeltersBarsGoIntoAnEmptyHopperBesideIt()
	{
		mWorld.Run(() =>
		{
			long x = X - 6, y = Y, z = Z + 6;
			Build(x, y, z, eCubeTypes.OreSmelter);
			Build(x + 1, y, z, eCubeTypes.StorageHopper);
			OreSmelter lSmelter = Fetch<OreSmelter>(eSegmentEntity.OreSmelter, x, y, z);
			StorageHopper lHopper = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x + 1, y, z);
			Assert.Equal(0, lHopper.mnStorageUsed);
			int lBar = ItemEntry.GetIDFromKey("CopperBar", true);
			ItemBase lBars = ItemManager.SpawnItem(lBar);
			ItemManager.SetItemCount(lBars, 3);
			lSmelter.mOutputHopper = lBars;
			Assert.True(Game.RunUntil(() => lSmelter.mOutputHopper == null, 10), "the smelter kept its bars");
			Assert.Equal(3, lHopper.CountHowManyOfItem(lBar));
			Assert.Equal(3, lHopper.mnStorageUsed);

			lBars = ItemManager.SpawnItem(lBar);
			ItemManager.SetItemCount(lBars, 2);
			lSmelter.mOutputHopper = lBars;
			Assert.True(Game.RunUntil(() => lSmelter.mOutputHopper == null, 10));
			Assert.Equal(5, lHopper.CountHowManyOfItem(lBar));
			Assert.Equal(5, lHopper.mnStorageUsed);
		});
	}
}
