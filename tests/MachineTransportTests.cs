using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The transport, lift, defence and mobs' machines and the laser pieces on a dedicated server in this process, as
// MachineTests runs its own: one world for the class, machines placed through the world's build call.
public class MachineTransportTests : IClassFixture<MachineTransportTests.ServerWorld>
{
	public class ServerWorld : Game.ServerDomain
	{
		public ServerWorld() : base("transport", 27180) { Run(WaitForLanding); }

		// A new world's landing blows a crater where the machines would stand: they are placed once it is done.
		public static void WaitForLanding()
		{
			Assert.True(Game.RunUntil(() => WorldScript.instance.mWorldData.mbIntroCompleted, 90));
			Game.RunUntil(() => false, 3);
		}
	}

	readonly ServerWorld mWorld;

	public MachineTransportTests(ServerWorld world) { mWorld = world; }

	internal static long X { get { return WorldScript.instance.mWorldData.mSpawnX; } }
	internal static long Y { get { return WorldScript.instance.mWorldData.mSpawnY; } }
	internal static long Z { get { return WorldScript.instance.mWorldData.mSpawnZ; } }

	internal static void Build(long x, long y, long z, ushort cube, ushort value = 0, byte flags = 0)
	{
		Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x, y, z) != null && WorldScript.instance.GetSegment(x, y, z).mbInitialGenerationComplete, 30));
		Assert.True(WorldScript.instance.BuildOrientationFromEntity(WorldScript.instance.GetSegment(x, y, z), x, y, z, cube, value, flags));
	}

	internal static T Fetch<T>(eSegmentEntity type, long x, long y, long z) where T : SegmentEntity
	{
		T lEntity = null;
		Assert.True(Game.RunUntil(() => (lEntity = WorldScript.instance.GetSegment(x, y, z).FetchEntity(type, x, y, z) as T) != null, 10));
		return lEntity;
	}

	// What a battery beside each machine would do: fill those that take power.
	internal static void Power(IEnumerable<SegmentEntity> machines)
	{
		foreach (SegmentEntity lMachine in machines)
		{
			PowerConsumerInterface lConsumer = lMachine as PowerConsumerInterface;
			if (lConsumer != null && lConsumer.GetRemainingPowerCapacity() > 0)
				lConsumer.DeliverPower(Math.Min(lConsumer.GetRemainingPowerCapacity(), lConsumer.GetMaximumDeliveryRate()));
		}
	}

	// The transport kinds: the cube, the value it is placed with and the class it is made as.
	public static readonly object[][] Kinds =
	{
		new object[] { eCubeTypes.AIMover, 0, typeof(AIMover) },
		new object[] { eCubeTypes.MatterMover, 0, typeof(MatterMover) },
		new object[] { eCubeTypes.Teleporter, 0, typeof(Teleporter) },
		new object[] { eCubeTypes.MinecartControl, 0, typeof(MinecartFactory) },
		new object[] { eCubeTypes.MinecartControl, MinecartStation.BOOST_VALUE, typeof(MinecartStation) },
		new object[] { eCubeTypes.MinecartControl, MinecartStation.UNLOAD_VALUE, typeof(MinecartStation) },
		new object[] { eCubeTypes.MinecartControl, MinecartStation.LOAD_VALUE, typeof(MinecartStation) },
		new object[] { eCubeTypes.TrackGate, 0, typeof(TrackGate) },
		new object[] { eCubeTypes.TrackTerminus, 0, typeof(TrackTerminus) },
		new object[] { eCubeTypes.TrackPoint, 0, typeof(TrackPoint) },
		new object[] { eCubeTypes.TrackStation, 0, typeof(TrackStation) },
		new object[] { eCubeTypes.MK1RobotArm, 0, typeof(MK1RobotArmEntity) },
		new object[] { eCubeTypes.T1_Lift, 0, typeof(T1_LiftEntity) },
		new object[] { eCubeTypes.Lift_Compressor, 0, typeof(LiftCompressorEntity) },
		new object[] { eCubeTypes.Lift_ManualControl, 0, typeof(LiftManualControlEntity) },
		new object[] { eCubeTypes.LaserEmitter, 0, typeof(LaserEmitterEntity) },
		new object[] { eCubeTypes.LaserAndGate, 0, typeof(LaserAndGateEntity) },
		new object[] { eCubeTypes.LaserOrGate, 0, typeof(LaserOrGateEntity) },
		new object[] { eCubeTypes.LaserNotGate, 0, typeof(LaserNotGateEntity) },
		new object[] { eCubeTypes.LaserPressurePad, 0, typeof(LaserPressurePadEntity) },
		new object[] { eCubeTypes.LaserSplitter, 0, typeof(LaserSplitterEntity) },
		new object[] { eCubeTypes.LaserMirror, 0, typeof(LaserMirrorEntity) },
		new object[] { eCubeTypes.LaserReceptor, 0, typeof(LaserReceptorEntity) },
		new object[] { eCubeTypes.BFL9000, 0, typeof(BFL9000) },
		new object[] { eCubeTypes.PopupTurret, 0, typeof(PopupTurretEntity) },
		new object[] { eCubeTypes.PopupTurret, 1, typeof(PopupTurretEntity) },
		new object[] { eCubeTypes.PopupTurret, 2, typeof(PopupTurretEntity) },
		new object[] { eCubeTypes.ARTHERTurret, 0, typeof(ARTHERTurretStation) },
		new object[] { eCubeTypes.ThreatScanner, 0, typeof(ThreatScanner) },
		new object[] { eCubeTypes.MissileTurret, 0, typeof(MissileTurretEntity) },
		new object[] { eCubeTypes.MissileTurret, 4, typeof(MissileTurretEntity) },
		new object[] { eCubeTypes.OrbitalStrikeController, 0, typeof(OrbitalStrikeController) },
		new object[] { eCubeTypes.DeployedExplosive, 0, typeof(ChargeExplosive) },
		new object[] { eCubeTypes.CreeperSpawn, 0, typeof(CreeperEntity) },
		new object[] { eCubeTypes.MobSpawner, 0, typeof(MobSpawner) },
		new object[] { eCubeTypes.Wasp_Agitator, 0, typeof(Wasp_Agitator) },
		new object[] { eCubeTypes.Wasp_Calmer, 0, typeof(Wasp_Calmer) },
		new object[] { eCubeTypes.FALCOR, 0, typeof(FALCOR) },
		new object[] { eCubeTypes.FALCOR, 2, typeof(FALCOR) },
		new object[] { eCubeTypes.FALCOR_Beacon, 0, typeof(FALCOR_Beacon) },
		new object[] { eCubeTypes.ServerMonitor, 0, typeof(ServerMonitor) },
		new object[] { eCubeTypes.WarningLight, 0, typeof(WarningLightEntity) },
		new object[] { eCubeTypes.WarningLight, 3, typeof(WarningLightEntity) },
		new object[] { eCubeTypes.ElectricLight, 0, typeof(ElectricLightEntity) },
		// Machines built from a frame of placement blocks of their value, found at the frame's centre.
		new object[] { eCubeTypes.Turret_MK4, T4_Turret.PLACEMENT_VALUE, typeof(T4_Turret), 3, 3, 3 },
		new object[] { eCubeTypes.CargoLiftController, CargoLiftController.PLACEMENT_VALUE, typeof(CargoLiftController), 3, 3, 3 },
		new object[] { eCubeTypes.SpiderBotBase, SpiderBotBase.PLACEMENT_VALUE, typeof(SpiderBotBase), 15, 1, 15 },
	};

	// A kind as a player builds it: a frame of placement blocks, the last one handed to structure detection as the
	// world's build order does; else the block itself.
	internal static void Place(object[] kind, long x, long y, long z)
	{
		ushort lValue = Convert.ToUInt16(kind[1]);
		if (kind.Length == 3)
		{
			// On a block of its own; a warning light shows the state of the machine it is placed on.
			Build(x, y - 1, z, (ushort)kind[0] == eCubeTypes.WarningLight ? eCubeTypes.StorageHopper : eCubeTypes.Rock);
			Build(x, y, z, (ushort)kind[0], lValue);
			return;
		}
		int lSX = (int)kind[3], lSY = (int)kind[4], lSZ = (int)kind[5];
		for (int i = 0; i < lSX * lSY * lSZ; i++)
			Build(x - lSX / 2 + i % lSX, y - lSY / 2 + i / lSX % lSY, z - lSZ / 2 + i / lSX / lSY, eCubeTypes.MachineBase, lValue);
		// Build orders are carried out by the world's own thread.
		Assert.True(Game.RunUntil(() =>
		{
			for (int i = 0; i < lSX * lSY * lSZ; i++)
				if (WorldScript.instance.GetCube(x - lSX / 2 + i % lSX, y - lSY / 2 + i / lSX % lSY, z - lSZ / 2 + i / lSX / lSY) != eCubeTypes.MachineBase) return false;
			return true;
		}, 10));
		StructureDetectionScript.instance.VoxelBuilt(WorldScript.instance.mPlayerFrustrum, x, y, z, eCubeTypes.MachineBase, lValue);
	}

	// Each kind placed on its own spot of a grid, apart from the other tests' machines.
	internal static void Spot(int index, out long x, out long y, out long z)
	{
		x = X - 20 + (index % 8) * 5;
		y = Y + 1;
		z = Z + 16 + (index / 8) * 5;
		// The cutter bores on along +z, so it stands past all the others.
		if ((ushort)Kinds[index][0] == eCubeTypes.BFL9000) z = Z + 70;
		if (Kinds[index].Length == 3) return;
		// The frames stand in a row of their own beyond the grid.
		x = X - 20 + (index - Kinds.Length + 3) * 17;
		z = Z + 50;
	}

	// Face flag 1 (top) with orientation 0 points a machine along +z.
	const byte ALONG_Z = 1;

	[Fact]
	public void RobotArmSetToIronOreTakesItFromTheConveyorAheadAndPutsItOnTheConveyorBehind()
	{
		mWorld.Run(() =>
		{
			long x = X + 2, y = Y + 1, z = Z - 20;
			Build(x, y, z + 1, eCubeTypes.Conveyor, 0, ALONG_Z);
			Build(x, y, z, eCubeTypes.MK1RobotArm, 0, ALONG_Z);
			Build(x, y, z - 1, eCubeTypes.Conveyor, 0, ALONG_Z);
			ConveyorEntity lFrom = Fetch<ConveyorEntity>(eSegmentEntity.Conveyor, x, y, z + 1);
			MK1RobotArmEntity lArm = Fetch<MK1RobotArmEntity>(eSegmentEntity.MK1RobotArm, x, y, z);
			ConveyorEntity lTo = Fetch<ConveyorEntity>(eSegmentEntity.Conveyor, x, y, z - 1);
			// Both belts run into nothing that takes cargo, so what lies on them stays.
			lFrom.AddCube(eCubeTypes.OreCopper, 0, 1f);
			Game.RunUntil(() => false, 8);
			Assert.Equal(eCubeTypes.OreCopper, lFrom.mCarriedCube);
			Assert.Equal(0, lTo.mCarriedCube);

			// The arm's first setting is iron ore (the key that cycles it).
			lArm.CycleRecipe();
			lFrom.RemoveCube();
			lFrom.AddCube(eCubeTypes.OreIron, 0, 1f);
			Assert.True(Game.RunUntil(() => lTo.mCarriedCube == eCubeTypes.OreIron, 30));
			Assert.Equal(0, lFrom.mCarriedCube);
		});
	}

	[Fact]
	public void PoweredPopupTurretShootsAMynockInRangeAndAnUnpoweredOneDoesNot()
	{
		mWorld.Run(() =>
		{
			long x = X - 10, y = Y + 1, z = Z - 20;
			Build(x, y, z, eCubeTypes.PopupTurret);
			Build(x + 40, y, z, eCubeTypes.PopupTurret);
			PopupTurretEntity lTurret = Fetch<PopupTurretEntity>(eSegmentEntity.PopupTurret, x, y, z);
			PopupTurretEntity lCold = Fetch<PopupTurretEntity>(eSegmentEntity.PopupTurret, x + 40, y, z);
			Power(new SegmentEntity[] { lTurret });
			// A mynock lives on a conveyor (it steals what passes for its hive mind).
			Build(x + 4, y + 1, z, eCubeTypes.Conveyor, 0, ALONG_Z);
			Build(x + 44, y + 1, z, eCubeTypes.Conveyor, 0, ALONG_Z);
			Fetch<ConveyorEntity>(eSegmentEntity.Conveyor, x + 4, y + 1, z);
			Fetch<ConveyorEntity>(eSegmentEntity.Conveyor, x + 44, y + 1, z);
			MobEntity lMob = MobManager.instance.SpawnMob(MobType.HiveConveyorMynock, WorldScript.instance.GetSegment(x + 4, y + 2, z), x + 4, y + 2, z, Vector3.zero, Vector3.forward);
			MobEntity lFar = MobManager.instance.SpawnMob(MobType.HiveConveyorMynock, WorldScript.instance.GetSegment(x + 44, y + 2, z), x + 44, y + 2, z, Vector3.zero, Vector3.forward);
			int lHealth = lMob.mnHealth, lFarHealth = lFar.mnHealth;

			Assert.True(Game.RunUntil(() => lTurret.mnShots > 0, 30));
			Assert.True(lMob.mnHealth < lHealth);
			Assert.Equal(lFarHealth, lFar.mnHealth);
			Assert.Equal(0, lCold.mnShots);
		});
	}

	[Fact]
	public void MobSpawnerAskedToSpawnPutsAMobOfItsTypeBesideIt()
	{
		mWorld.Run(() =>
		{
			long x = X - 20, y = Y + 1, z = Z - 20;
			Build(x, y, z, eCubeTypes.MobSpawner);
			MobSpawner lSpawner = Fetch<MobSpawner>(eSegmentEntity.MobSpawner, x, y, z);
			lSpawner.mType = MobType.OozeBlob;
			Func<MobEntity> lSpawned = () => MobManager.instance.mActiveMobs.Find(m => m != null && m.mType == MobType.OozeBlob && Math.Abs(m.mnX - x) <= 4 && Math.Abs(m.mnZ - z) <= 4);
			Game.RunUntil(() => false, 3);
			Assert.Null(lSpawned());

			lSpawner.mbRequestSpawn = true;
			Assert.True(Game.RunUntil(() => lSpawned() != null, 15));
			// The machine thread clears the request just after the spawn.
			Assert.True(Game.RunUntil(() => !lSpawner.mbRequestSpawn, 5));
		});
	}

	[Fact]
	public void TrackStationLinksTheTrackGateBesideIt()
	{
		mWorld.Run(() =>
		{
			long x = X - 20, y = Y + 1, z = Z - 30;
			Build(x, y - 1, z, eCubeTypes.Rock);
			Build(x + 1, y - 1, z, eCubeTypes.Rock);
			Build(x, y, z, eCubeTypes.TrackStation);
			Build(x + 1, y, z, eCubeTypes.TrackGate);
			TrackStation lStation = Fetch<TrackStation>(eSegmentEntity.TrackStation, x, y, z);
			TrackGate lGate = Fetch<TrackGate>(eSegmentEntity.TrackGate, x + 1, y, z);
			// The station probes one face per update, so all six come round within a few seconds.
			Assert.True(Game.RunUntil(() => lGate.GetStation() == lStation, 20));
		});
	}

	[Fact]
	public void BeaconUnderARockWithAirAboveItCountsAsCovered()
	{
		mWorld.Run(() =>
		{
			long x = X - 10, y = Y + 1, z = Z - 30;
			Build(x, y + 2, z, eCubeTypes.Air);
			Build(x, y + 1, z, eCubeTypes.Rock);
			Build(x, y - 1, z, eCubeTypes.Rock);
			Build(x, y, z, eCubeTypes.FALCOR_Beacon);
			FALCOR_Beacon lBeacon = Fetch<FALCOR_Beacon>(eSegmentEntity.FALCOR_Beacon, x, y, z);
			Assert.True(Game.RunUntil(() => lBeacon.mbCheckedSolar, 20));
			Assert.True(lBeacon.mbSolarBlocked);
		});
	}

	[Fact]
	public void CargoLiftFittedAndPoweredCarriesTheLoadOfTheHopperAtItsBottomStopToTheHopperAtItsTopStop()
	{
		mWorld.Run(() =>
		{
			// The lift rests three above the controller's centre; that stop is the first row of a segment here.
			long x = X + 20, z = Z - 20, lBottom = ((Y >> 4) << 4) + 16, lTop = lBottom + 10;
			for (long y = lBottom; y <= lTop + 1; y++) Build(x, y, z, eCubeTypes.Air);
			Build(x, lTop + 2, z, eCubeTypes.Rock);
			Build(x + 2, lBottom, z, eCubeTypes.StorageHopper);
			Build(x + 2, lTop, z, eCubeTypes.StorageHopper);
			Place(Kinds.First(k => (ushort)k[0] == eCubeTypes.CargoLiftController), x, lBottom - 3, z);
			CargoLiftController lController = Fetch<CargoLiftController>(eSegmentEntity.CargoLiftController, x, lBottom - 3, z);
			StorageHopper lFrom = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x + 2, lBottom, z);
			StorageHopper lTo = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x + 2, lTop, z);
			Assert.True(lFrom.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 5)));
			Assert.True(lFrom.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreIron, 0, 3)));
			// A hopper takes a lift's cargo onto the stacks it holds, and a kind it holds none of into a free slot.
			Assert.True(lTo.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 1)));
			Assert.False(lController.IsValidLift(ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 1)));
			ItemBase lLift = ItemManager.SpawnItem(ItemEntry.GetIDFromKey(CargoLiftController.LIFT_ITEM_KEY, true));
			Assert.True(lController.IsValidLift(lLift));
			Func<CargoLiftMob> lCar = () => (CargoLiftMob)MobManager.instance.mActiveMobs.Find(m => m is CargoLiftMob && m.mnX == x && m.mnZ == z);

			Game.RunUntil(() => false, 3);
			Assert.Equal(CargoLiftController.OperatingState.NoLift, lController.mOperatingState);
			Assert.Null(lCar());
			lController.SwapLift(lLift);
			Power(new SegmentEntity[] { lController });
			// The car comes at the bottom stop, takes the hopper's ore up, leaves it at the top and, each trip paid for,
			// goes back down.
			Assert.True(Game.RunUntil(() => lTo.CountHowManyOfType(eCubeTypes.OreCopper, 0) == 6 && lTo.CountHowManyOfType(eCubeTypes.OreIron, 0) == 3, 60), lController.mOperatingState.ToString());
			Assert.Equal(0, lFrom.mnStorageUsed);
			Assert.True(Game.RunUntil(() => lCar().mOperatingState == CargoLiftMob.OperatingState.TravellingDown, 10));
			Assert.Equal(lController.mrMaxPower - 2 * CargoLiftController.POWER_PER_TRIP, lController.mrCurrentPower);
			// With little free room it takes only what fits, and the incoming stack keeps the rest: bars onto a partial
			// stack, then ore onto a stack near its maximum.
			ItemStack lBars = new ItemStack(ItemEntry.GetIDFromKey("CopperBar", true), 20);
			ItemCubeStack lOre = ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 20);
			Assert.True(lTo.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 84)) && lTo.AddItem(new ItemStack(lBars.mnItemID, 3)));
			Assert.Equal(new[] { 4, 100, 0, 16 }, new[] { lTo.StoreItem(lBars), lTo.mnStorageUsed, lTo.mnStorageFree, lBars.mnAmount });
			Assert.Equal(3, lTo.RemoveInventoryCube(eCubeTypes.OreIron, 0, 3));
			Assert.Equal(new[] { 3, 100, 0, 17 }, new[] { lTo.StoreItem(lOre), lTo.mnStorageUsed, lTo.mnStorageFree, lOre.mnAmount });
		});
	}

	[Fact]
	public void CargoLiftTakesNothingFromAnAddOnlyHopperAtItsBottomStopAndComesBackDownOntoTheStopWithoutPassingIt()
	{
		mWorld.Run(() =>
		{
			long x = X + 30, z = Z - 35, lBottom = ((Y >> 4) << 4) + 16, lTop = lBottom + 4;
			for (long y = lBottom; y <= lTop + 1; y++) Build(x, y, z, eCubeTypes.Air);
			Build(x, lTop + 2, z, eCubeTypes.Rock);
			Build(x + 2, lBottom, z, eCubeTypes.StorageHopper);
			Place(Kinds.First(k => (ushort)k[0] == eCubeTypes.CargoLiftController), x, lBottom - 3, z);
			CargoLiftController lController = Fetch<CargoLiftController>(eSegmentEntity.CargoLiftController, x, lBottom - 3, z);
			StorageHopper lFrom = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x + 2, lBottom, z);
			Assert.True(lFrom.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 5)));
			// Add and remove, remove only, add only: a car may only unload into it.
			lFrom.TogglePermissions();
			lFrom.TogglePermissions();
			Assert.Equal(StorageHopper.ePermissions.AddOnly, lFrom.mPermissions);
			Func<CargoLiftMob> lCar = () => (CargoLiftMob)MobManager.instance.mActiveMobs.Find(m => m is CargoLiftMob && m.mnX == x && m.mnZ == z);
			lController.SwapLift(ItemManager.SpawnItem(ItemEntry.GetIDFromKey(CargoLiftController.LIFT_ITEM_KEY, true)));
			Power(new SegmentEntity[] { lController });
			Assert.True(Game.RunUntil(() => lCar() != null && lCar().mOperatingState == CargoLiftMob.OperatingState.TravellingDown, 60));
			Assert.Equal(5, lFrom.CountHowManyOfType(eCubeTypes.OreCopper, 0));
			// The car slows down as it nears the bottom stop and stops on it, as it does at the top.
			float lLowest = lTop - lBottom;
			Assert.True(Game.RunUntil(() => { lLowest = Math.Min(lLowest, lCar().mnY - lBottom + lCar().mRenderOffset); return lCar().mOperatingState == CargoLiftMob.OperatingState.Loading; }, 30));
			Assert.InRange(lLowest, -0.05f, 0.05f);
		});
	}

	[Fact]
	public void TwoSlotMissileTurretWithOneMissileLoadedTakesAimWhileItReloadsTheOther()
	{
		mWorld.Run(() =>
		{
			// High in the air, with a hopper of two missiles beside it and a mob of great health 70 blocks along x, above it
			// (the turret sights from the corner of the cell on top of it).
			long x = X - 40, y = Y + 50, z = Z - 45;
			Build(x, y, z, eCubeTypes.MissileTurret, 1);
			Build(x, y, z + 1, eCubeTypes.StorageHopper);
			MissileTurretEntity lTurret = Fetch<MissileTurretEntity>(eSegmentEntity.MissileTurret, x, y, z);
			StorageHopper lHopper = Fetch<StorageHopper>(eSegmentEntity.StorageHopper, x, y, z + 1);
			ItemBase lMissiles = ItemManager.SpawnItem(ItemEntry.GetIDFromKey("BasicMissile", true));
			ItemManager.SetItemCount(lMissiles, 2);
			Assert.True(lHopper.AddItem(lMissiles));
			Power(new SegmentEntity[] { lTurret });
			Assert.True(Game.RunUntil(() => lTurret.mnLoadedMissileCount == 1, 10));
			Assert.True(lTurret.mrLoadTimer > 10f);

			Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x + 70, y + 5, z) != null && WorldScript.instance.GetSegment(x + 70, y + 5, z).mbInitialGenerationComplete, 30));
			MobEntity lMob = MobManager.instance.SpawnMob(MobType.TestMob, WorldScript.instance.GetSegment(x + 70, y + 5, z), x + 70, y + 5, z, Vector3.zero, Vector3.forward);
			lMob.mnHealth = 1200000;
			Assert.True(Game.RunUntil(() => lTurret.Target == lMob, 8));
			Assert.Equal(1, lTurret.mnLoadedMissileCount);
		});
	}

	// The exceptions in a part of the log: each starts a line with its type's name.
	internal static string[] Exceptions(string log)
	{
		return System.Text.RegularExpressions.Regex.Matches(log, @"^[\w.]+Exception\b.*$", System.Text.RegularExpressions.RegexOptions.Multiline).Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToArray();
	}

}

// Every transport kind on a server world of its own: placed, powered and run for a minute, then saved
// on leaving and found again as its own class by a second server that loads the same world.
public class MachineTransportKindsTests
{
	[Fact]
	public void EachKindPlacedAndPoweredRunsAMinuteAndIsFoundAgainAsItsClassAfterTheWorldIsSavedAndLoaded()
	{
		Game.Isolated(() =>
		{
			new Game.Server("transport-kinds", 27181).Start();
			MachineTransportTests.ServerWorld.WaitForLanding();
			long lLogStart = Game.LogLength;
			List<SegmentEntity> lMachines = new List<SegmentEntity>();
			for (int i = 0; i < MachineTransportTests.Kinds.Length; i++)
			{
				long x, y, z;
				MachineTransportTests.Spot(i, out x, out y, out z);
				ushort lCube = (ushort)MachineTransportTests.Kinds[i][0];
				MachineTransportTests.Place(MachineTransportTests.Kinds[i], x, y, z);
				SegmentEntity lEntity = MachineTransportTests.Fetch<SegmentEntity>(EntityManager.GetEntityTypeFromBlock(lCube), x, y, z);
				Assert.IsType((Type)MachineTransportTests.Kinds[i][2], lEntity);
				lMachines.Add(lEntity);
			}
			for (int i = 0; i < 12; i++)
			{
				MachineTransportTests.Power(lMachines);
				Game.RunUntil(() => false, 5);
			}
			for (int i = 0; i < lMachines.Count; i++)
				Assert.False(lMachines[i].mbDelete, MachineTransportTests.Kinds[i][2] + " was deleted");
			Assert.Empty(MachineTransportTests.Exceptions(Game.LogSince(lLogStart)));
			Game.Server.Leave();
		});
		Game.Isolated(() =>
		{
			long lLogStart = Game.LogLength;
			new Game.Server("transport-kinds", 27182).Start();
			MachineTransportTests.ServerWorld.WaitForLanding();
			for (int i = 0; i < MachineTransportTests.Kinds.Length; i++)
			{
				long x, y, z;
				MachineTransportTests.Spot(i, out x, out y, out z);
				SegmentEntity lEntity = MachineTransportTests.Fetch<SegmentEntity>(EntityManager.GetEntityTypeFromBlock((ushort)MachineTransportTests.Kinds[i][0]), x, y, z);
				Assert.IsType((Type)MachineTransportTests.Kinds[i][2], lEntity);
			}
			// From the world's data on: the start before it tries the chat server, which tests do not run.
			string lLog = Game.LogSince(lLogStart);
			Assert.Empty(MachineTransportTests.Exceptions(lLog.Substring(lLog.IndexOf("Loading Terrain data entries"))));
			Game.Server.Leave();
		});
	}
}
