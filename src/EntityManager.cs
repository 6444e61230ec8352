/*
 * Central factory and registry for segment entities. GetEntityTypeFromBlock maps a block type to
 * an entity kind, and CreateSegmentEntity builds the object, with mods asked first. AddEntity then
 * gives the entity an id, puts it in its segment, registers workshops and, when hosting, queues a
 * creation message for clients. Ids come from a single static counter raised with Interlocked, so
 * entities made on different threads never share an id. Deletion and unloading queue the entity so
 * that its model is dropped later by UnityUpdate, and each new manager resets the static instance
 * and both static lists.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// Makes and removes the segment entities: every machine or special block gets its entity here,
/// whether it was just built, generated, loaded from disk or received from the server. The server
/// numbers each entity (mnID) and tells connected clients about creations and deletions.
/// </summary>
public class EntityManager
{
	/// <summary>
	/// Set by the constructor, so the most recently made manager is the one other code reaches.
	/// </summary>
	public static EntityManager instance;

	/// <summary>
	/// Static lists that the constructor replaces with fresh empty ones; nothing in this class adds
	/// to them.
	/// </summary>
	public static List<FALCOR_Beacon> maFALCORBeacons = new List<FALCOR_Beacon>();
	public static List<SpiderBotBase> maSpiderBases = new List<SpiderBotBase>();

	/// <summary>
	/// Last id handed out. Interlocked.Increment returns the new value, so the first id is 1 and no
	/// entity made here gets 0; that lets AddLoadedEntity treat 0 as "no id yet".
	/// </summary>
	private static int mnLastEntityID;

	// Entities whose models are dropped on the main thread, by UnityUpdate.
	private ConcurrentQueue<SegmentEntity> mDropGameObjectQueue;

	public EntityManager()
	{
		instance = this;
		maFALCORBeacons = new List<FALCOR_Beacon>();
		maSpiderBases = new List<SpiderBotBase>();
		mDropGameObjectQueue = new ConcurrentQueue<SegmentEntity>();
	}

	/// <summary>
	/// Runs each frame on the main thread: drops the models of entities that were deleted or
	/// unloaded on the worker threads.
	/// </summary>
	public void UnityUpdate()
	{
		SegmentEntity entity;
		// Drains everything queued so far, including entries added while the loop is running.
		while (mDropGameObjectQueue.TryDequeue(out entity))
		{
			// Null entries are skipped.
			if (entity != null)
				entity.DropGameObject();
		}
	}

	/// <summary>
	/// The entity kind that lives in a block of the given type, or Num when the block has none.
	/// </summary>
	public static eSegmentEntity GetEntityTypeFromBlock(ushort cube)
	{
		// Custom blocks are resolved through their design; with no CustomObjectManager yet, or no
		// design for the cube, they have no entity.
		if (CubeHelper.IsCustom(cube))
		{
			CustomObjectDesign design = CustomObjectManager.instance == null ? null : CustomObjectManager.instance.GetDesignFromCube(cube);
			return design == null ? eSegmentEntity.Num : design.GetEntityType();
		}

		// Most cube types map one to one. A few map to a kind with another name, such as
		// DeployedExplosive to ChargeExplosive, HiveSpawn to HiveEntity and Crystal to
		// Crystal_Entity.
		switch (cube)
		{
			case eCubeTypes.Sign: return eSegmentEntity.Sign;
			case eCubeTypes.ConfigurableLight: return eSegmentEntity.ConfigurableLight;
			case eCubeTypes.CentralPowerHub: return eSegmentEntity.CentralPowerHub;
			case eCubeTypes.OreExtractor: return eSegmentEntity.OreExtractor;
			case eCubeTypes.PowerStorageBlock: return eSegmentEntity.PowerStorageBlock;
			case eCubeTypes.StorageHopper: return eSegmentEntity.StorageHopper;
			case eCubeTypes.SolarPanel: return eSegmentEntity.SolarPanel;
			case eCubeTypes.LaserPowerTransmitter: return eSegmentEntity.LaserPowerTransmitter;
			case eCubeTypes.BFL9000: return eSegmentEntity.BFL9000;
			case eCubeTypes.PyrothermicGenerator: return eSegmentEntity.PyrothermicGenerator;
			case eCubeTypes.AIMover: return eSegmentEntity.AIMover;
			case eCubeTypes.MatterMover: return eSegmentEntity.MatterMover;
			case eCubeTypes.OreSmelter: return eSegmentEntity.OreSmelter;
			case eCubeTypes.Conveyor: return eSegmentEntity.Conveyor;
			case eCubeTypes.ResearchStation: return eSegmentEntity.ResearchStation;
			case eCubeTypes.ForcedInduction: return eSegmentEntity.ForcedInduction;
			case eCubeTypes.PopupTurret: return eSegmentEntity.PopupTurret;
			case eCubeTypes.AutoExcavator: return eSegmentEntity.AutoExcavator;
			case eCubeTypes.Teleporter: return eSegmentEntity.Teleporter;
			case eCubeTypes.GeologicalSurveyor: return eSegmentEntity.GeologicalSurveyor;
			case eCubeTypes.ManufacturingPlant: return eSegmentEntity.ManufacturingPlant;
			case eCubeTypes.ManufacturingPlantModule: return eSegmentEntity.ManufacturingPlantModule;
			case eCubeTypes.RefineryController: return eSegmentEntity.RefineryController;
			case eCubeTypes.RefineryReactorVat: return eSegmentEntity.RefineryReactorVat;
			case eCubeTypes.JetTurbineGenerator: return eSegmentEntity.JetTurbineGenerator;
			case eCubeTypes.StorageCrate: return eSegmentEntity.StorageCrate;
			case eCubeTypes.MassStorageCrate: return eSegmentEntity.MassStorageCrate;
			case eCubeTypes.MassStorageInputPort: return eSegmentEntity.MassStorageInputPort;
			case eCubeTypes.MassStorageOutputPort: return eSegmentEntity.MassStorageOutputPort;
			case eCubeTypes.Macerator: return eSegmentEntity.Macerator;
			case eCubeTypes.ARTHERRechargeStation: return eSegmentEntity.ARTHERRechargeStation;
			case eCubeTypes.AutoBuilder: return eSegmentEntity.AutoBuilder;
			case eCubeTypes.DeployedExplosive: return eSegmentEntity.ChargeExplosive;
			case eCubeTypes.Laboratory: return eSegmentEntity.Laboratory;
			case eCubeTypes.ResearchAssembler: return eSegmentEntity.ResearchAssembler;
			case eCubeTypes.Quarry: return eSegmentEntity.Quarry;
			case eCubeTypes.MinecartControl: return eSegmentEntity.MinecartControl;
			case eCubeTypes.ARTHERTurret: return eSegmentEntity.ARTHERTurret;
			case eCubeTypes.ThreatScanner: return eSegmentEntity.ThreatScanner;
			case eCubeTypes.MissileTurret: return eSegmentEntity.MissileTurret;
			case eCubeTypes.GenericCraftingStation: return eSegmentEntity.GenericCraftingStation;
			case eCubeTypes.OrbitalEnergyTransmitter: return eSegmentEntity.OrbitalEnergyTransmitter;
			case eCubeTypes.AutoUpgrader: return eSegmentEntity.AutoUpgrader;
			case eCubeTypes.PowerStorageBlock_T4: return eSegmentEntity.PowerStorageBlock_T4;
			case eCubeTypes.PowerStorageBlock_T5: return eSegmentEntity.PowerStorageBlock_T5;
			case eCubeTypes.SolarPanel_MK2: return eSegmentEntity.SolarPanel_MK2;
			case eCubeTypes.Turret_MK4: return eSegmentEntity.Turret_T4;
			case eCubeTypes.LaserEmitter: return eSegmentEntity.LaserEmitter;
			case eCubeTypes.LaserAndGate: return eSegmentEntity.LaserAndGate;
			case eCubeTypes.LaserOrGate: return eSegmentEntity.LaserOrGate;
			case eCubeTypes.LaserNotGate: return eSegmentEntity.LaserNotGate;
			case eCubeTypes.LaserPressurePad: return eSegmentEntity.LaserPressurePad;
			case eCubeTypes.LaserSplitter: return eSegmentEntity.LaserSplitter;
			case eCubeTypes.LaserMirror: return eSegmentEntity.LaserMirror;
			case eCubeTypes.LaserReceptor: return eSegmentEntity.LaserReceptor;
			case eCubeTypes.T1_Lift: return eSegmentEntity.T1_Lift;
			case eCubeTypes.Lift_Compressor: return eSegmentEntity.Lift_Compressor;
			case eCubeTypes.Lift_ManualControl: return eSegmentEntity.Lift_ManualControl;
			case eCubeTypes.MK1RobotArm: return eSegmentEntity.MK1RobotArm;
			case eCubeTypes.CreeperSpawn: return eSegmentEntity.CreeperSpawn;
			case eCubeTypes.HiveSpawn: return eSegmentEntity.HiveEntity;
			case eCubeTypes.MobSpawner: return eSegmentEntity.MobSpawner;
			case eCubeTypes.TrackGate: return eSegmentEntity.TrackGate;
			case eCubeTypes.TrackTerminus: return eSegmentEntity.TrackTerminus;
			case eCubeTypes.TrackPoint: return eSegmentEntity.TrackPoint;
			case eCubeTypes.TrackStation: return eSegmentEntity.TrackStation;
			case eCubeTypes.Wasp_Agitator: return eSegmentEntity.Wasp_Agitator;
			case eCubeTypes.Wasp_Calmer: return eSegmentEntity.Wasp_Calmer;
			case eCubeTypes.ZipperMerge: return eSegmentEntity.Zipper_Merge;
			case eCubeTypes.FusionPowerPylon: return eSegmentEntity.FusionPowerPylon;
			case eCubeTypes.FusionPowerCore: return eSegmentEntity.FusionPowerCore;
			case eCubeTypes.FusionPowerMonitor: return eSegmentEntity.FusionPowerMonitor;
			case eCubeTypes.GeothermalGenerator: return eSegmentEntity.GeothermalGenerator;
			case eCubeTypes.MB_Ore_Extractor_Drill: return eSegmentEntity.MB_Ore_Extractor_Drill;
			case eCubeTypes.MB_Ore_Extractor_Motor: return eSegmentEntity.MB_Ore_Extractor_Motor;
			case eCubeTypes.ServerMonitor: return eSegmentEntity.ServerMonitor;
			case eCubeTypes.GenericCraftingStationNEW: return eSegmentEntity.GenericCraftingStationNew;
			case eCubeTypes.BlastFurnace: return eSegmentEntity.BlastFurnace;
			case eCubeTypes.ContinuousCastingBasin: return eSegmentEntity.ContinuousCastingBasin;
			case eCubeTypes.CargoLiftController: return eSegmentEntity.CargoLiftController;
			case eCubeTypes.OrbitalStrikeController: return eSegmentEntity.OrbitalStrikeController;
			case eCubeTypes.FALCOR: return eSegmentEntity.FALCOR;
			case eCubeTypes.FALCOR_Beacon: return eSegmentEntity.FALCOR_Beacon;
			case eCubeTypes.SpiderBotBase: return eSegmentEntity.SpiderBotBase;
			case eCubeTypes.T4_Conduit: return eSegmentEntity.T4_Conduit;
			case eCubeTypes.WarningLight: return eSegmentEntity.WarningLight;
			case eCubeTypes.Crystal: return eSegmentEntity.Crystal_Entity;
			case eCubeTypes.LaunchPad: return eSegmentEntity.LaunchPad;
			case eCubeTypes.AlienPlant: return eSegmentEntity.PlantEntity;
			case eCubeTypes.ElectricLight: return eSegmentEntity.ElectricLight;
		}

		// Blocks added by mods get their entities from the mod that registered them.
		if (cube >= eCubeTypes.ModMin && TerrainData.hasEntity(cube))
			return eSegmentEntity.Mod;

		// Every other block, including plain terrain, has no entity.
		return eSegmentEntity.Num;
	}

	/// <summary>
	/// True for entities that belong to the block at their position (deleted when the block goes);
	/// workshops and injections are placed over an area instead.
	/// </summary>
	public static bool IsEntitySlotBased(eSegmentEntity type)
	{
		// Every other kind counts as slot based, Mod entities included.
		return type != eSegmentEntity.Workshop && type != eSegmentEntity.InjectionEntity;
	}

	/// <summary>
	/// Makes the entity for a block that was built, generated or found missing. loadFromDisk tells the
	/// entity that its state will not be set up from scratch. The generator passes mbAddFauna and
	/// mbAddRoids as false; entity creation adds neither.
	/// </summary>
	public SegmentEntity CreateSegmentEntityFromCube(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort value, bool loadFromDisk = false, bool mbAddFauna = false, bool mbAddRoids = false)
	{
		// A block without an entity kind returns null here, and no id is used up.
		eSegmentEntity type = GetEntityTypeFromBlock(cube);
		if (type == eSegmentEntity.Num)
			return null;

		// fromNetwork is false because this is a local creation.
		SegmentEntity entity = CreateSegmentEntity(segment, type, x, y, z, cube, flags, value, loadFromDisk, false);
		if (entity == null)
			return null;

		// A fresh id is drawn even when loading from disk, and doSave is set only when
		// loadFromDisk is false.
		AddEntity(segment, entity, Interlocked.Increment(ref mnLastEntityID), !loadFromDisk);
		return entity;
	}

	/// <summary>
	/// Client side: makes the entity the server announced, with the server's id, from the block now
	/// at that position. False if the entity already exists or cannot be made.
	/// </summary>
	public bool CreateNetworkEntity(Segment segment, eSegmentEntity type, int id, long x, long y, long z)
	{
		// Checked by id, so a repeated announcement of the same entity is ignored.
		if (segment.FetchEntity(type, id) != null)
			return false;

		// The cube, flags and value come from the block as it currently is on this client, so that
		// block must already be present.
		CubeData data = segment.GetCubeData(x, y, z);
		// Because fromNetwork is true, the stored flag given to constructors is true even though
		// loadFromDisk is false.
		SegmentEntity entity = CreateSegmentEntity(segment, type, x, y, z, segment.GetCube(x, y, z), data.meFlags, data.mValue, false, true);
		if (entity == null)
			return false;

		// The server's id is used as it is, and doSave is false.
		AddEntity(segment, entity, id, false);
		return true;
	}

	/// <summary>
	/// Places a workshop whose corner is at the given position.
	/// </summary>
	public Workshop CreateWorkshop(WorldFrustrum frustrum, long x, long y, long z, int dimension, byte direction)
	{
		// The segment is looked up from the corner position only.
		Segment segment = frustrum.GetSegment(x, y, z);
		if (segment == null)
		{
			Debug.LogWarning("Can't create workshop, segment not loaded");
			return null;
		}

		// Workshops skip GetEntityTypeFromBlock and CreateSegmentEntity, so a mod is never asked
		// to build one here.
		Workshop workshop = new Workshop(segment, x, y, z, dimension, direction);
		// AddEntity also registers the workshop with the workshop manager, unless the segment is
		// validate-only.
		AddEntity(segment, workshop, Interlocked.Increment(ref mnLastEntityID), true);
		return workshop;
	}

	/// <summary>
	/// Makes the entity that DiskSerialiser found a record for: the server gives it a new id, a client
	/// keeps the server's. The caller reads its data and then adds it with AddLoadedEntity.
	/// </summary>
	public SegmentEntity CreateStoredEntity(Segment segment, eSegmentEntity type, long x, long y, long z, bool fromNetwork)
	{
		ushort cube = 0;
		CubeData data = default(CubeData);
		// When the segment has no cube array yet, or the position lies outside it, the entity is
		// built with cube 0 and default flags and value.
		if (segment.maCubes != null && segment.ContainsCoordinate(x, y, z))
		{
			// The cube array is ordered y, then z, then x, with 16 cells per x and z row: local x
			// 3, y 2, z 5 gives 2 * 256 + 5 * 16 + 3 = 595.
			int index = (int)(((y - segment.baseY) << 8) + ((z - segment.baseZ) << 4) + (x - segment.baseX));
			cube = segment.maCubes[index];
			data = segment.maCubeData[index];
		}
		// loadFromDisk is always true here, so constructors see stored state whether or not the
		// record came from the network.
		return CreateSegmentEntity(segment, type, x, y, z, cube, data.meFlags, data.mValue, true, fromNetwork);
	}

	public void AddLoadedEntity(Segment segment, SegmentEntity entity, int id)
	{
		// A stored id of 0 draws a fresh one; any other id is kept as it is.
		AddEntity(segment, entity, id == 0 ? Interlocked.Increment(ref mnLastEntityID) : id, false);
	}

	void AddEntity(Segment segment, SegmentEntity entity, int id, bool doSave)
	{
		// The id is set before the entity is added to the segment or queued for clients.
		entity.mnID = id;
		segment.AddEntity(entity, doSave);
		// Validate-only segments keep the entity but skip workshop registration and the network
		// announcement.
		if (segment.mbValidateOnly)
			return;

		Workshop workshop = entity as Workshop;
		if (workshop != null)
			CustomObjectManager.instance.mWorkshopManager.RegisterWorkshop(workshop);

		// Only a hosting server with a running server thread queues the creation for clients.
		if (NetworkManager.mbHostingServer && NetworkManager.instance.mServerThread != null)
			NetworkManager.instance.mServerThread.mEntityCreations.Enqueue(entity);
	}

	/// <summary>
	/// Removes an entity whose block was removed or replaced: it gets OnDelete (drops its contents,
	/// gives back its frustrum) and CleanUp, leaves its segment, and clients are told.
	/// </summary>
	public void DeleteEntity(SegmentEntity entity)
	{
		// mbDelete is set before OnDelete, so a second call, including one made from inside
		// OnDelete or CleanUp, returns at once.
		if (entity == null || entity.mbDelete)
			return;

		entity.mbDelete = true;
		// OnDelete runs first, while the entity is still in its segment, and CleanUp follows.
		entity.OnDelete();
		entity.CleanUp();
		if (entity.mSegment != null)
		{
			entity.mSegment.RemoveEntity(entity);
			// On the server, an entity that is saved changes its segment's stored data when it
			// goes, so the segment asks for a delayed save.
			if (WorldScript.mbIsServer && entity.ShouldSave())
				entity.mSegment.RequestDelayedSave();
		}

		if (NetworkManager.mbHostingServer && NetworkManager.instance.mServerThread != null)
			NetworkManager.instance.mServerThread.mEntityDeletions.Enqueue(entity);

		// The model is dropped later, in UnityUpdate.
		mDropGameObjectQueue.Enqueue(entity);
	}

	/// <summary>
	/// An entity whose segment is being unloaded: only CleanUp, no OnDelete, so nothing is dropped.
	/// </summary>
	public void CleanUpEntity(SegmentEntity entity)
	{
		// CleanUp runs before mbDelete is set. There is no segment removal, save request or
		// network deletion on this path.
		entity.CleanUp();
		entity.mbDelete = true;
		mDropGameObjectQueue.Enqueue(entity);
	}

	public void ProcessRotateOrder(SegmentEntity entity, BuildOrder order)
	{
		// Only the entity is told about the new flags; the block data is not changed here.
		entity.OnUpdateRotation(order.flag);
	}

	/// <summary>
	/// Builds the entity object of the given kind. A mod that handles the kind (or any Mod block)
	/// makes it first; otherwise the game's own class is used. Null when there is no class for the
	/// kind.
	/// </summary>
	public SegmentEntity CreateSegmentEntity(Segment segment, eSegmentEntity type, long x, long y, long z, ushort cube, byte flags, ushort value, bool loadFromDisk, bool fromNetwork)
	{
		// Mods are asked about every kind, built-in ones included, so a mod can supply its own
		// entity for a game kind; the first non-null result wins.
		if (ModManager.instance != null)
		{
			SegmentEntity modEntity = ModManager.instance.CreateSegmentEntity(segment, type, x, y, z, cube, flags, value, loadFromDisk, fromNetwork);
			if (modEntity != null)
				return modEntity;
		}

		// The constructors' last flag means "the state comes from stored data, not a new build".
		bool stored = loadFromDisk || fromNetwork;
		// Constructor shapes differ by kind: the first group takes only position and perhaps flags
		// or value, the next adds cube, and the last adds the stored flag.
		switch (type)
		{
			case eSegmentEntity.InjectionEntity: return new InjectionEntity(segment, x, y, z);
			case eSegmentEntity.Workshop: return new Workshop(segment, x, y, z, 0, 0);
			case eSegmentEntity.Sign: return new Sign(segment, x, y, z, flags);
			case eSegmentEntity.DoodadFactory: return new DoodadFactory(segment, x, y, z);
			case eSegmentEntity.LaserEmitter: return new LaserEmitterEntity(segment, x, y, z, flags);
			case eSegmentEntity.LaserAndGate: return new LaserAndGateEntity(segment, x, y, z, flags);
			case eSegmentEntity.LaserOrGate: return new LaserOrGateEntity(segment, x, y, z, flags);
			case eSegmentEntity.LaserNotGate: return new LaserNotGateEntity(segment, x, y, z, flags);
			case eSegmentEntity.LaserPressurePad: return new LaserPressurePadEntity(segment, x, y, z, flags);
			case eSegmentEntity.LaserSplitter: return new LaserSplitterEntity(segment, x, y, z, flags);
			case eSegmentEntity.LaserMirror: return new LaserMirrorEntity(segment, x, y, z, flags);
			case eSegmentEntity.LaserReceptor: return new LaserReceptorEntity(segment, x, y, z, flags);
			case eSegmentEntity.ConfigurableLight: return new ConfigurableLight(segment, x, y, z, flags, value);
			case eSegmentEntity.Crystal_Entity: return new CrystalEntity(segment, x, y, z, flags, value);
			case eSegmentEntity.PlantEntity: return new PlantEntity(segment, x, y, z, flags, value);
			case eSegmentEntity.ElectricLight: return new ElectricLightEntity(segment, x, y, z, flags, value);
			// From here on, constructors take cube, flags and value but no stored flag.
			case eSegmentEntity.CentralPowerHub: return new CentralPowerHub(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.PowerStorageBlock: return new PowerStorageBlock(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.SolarPanel: return new SolarPanel(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.LaserPowerTransmitter: return new LaserPowerTransmitter(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.BFL9000: return new BFL9000(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.PyrothermicGenerator: return new PyrothermicGenerator(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.AIMover: return new AIMover(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.MatterMover: return new MatterMover(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.Teleporter: return new Teleporter(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.ResearchStation: return new ResearchStation(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.ForcedInduction: return new ForcedInduction(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.T1_Lift: return new T1_LiftEntity(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.MK1RobotArm: return new MK1RobotArmEntity(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.Macerator: return new Macerator(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.ARTHERRechargeStation: return new ARTHERRechargeStation(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.AutoBuilder: return new AutoBuilder(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.ChargeExplosive: return new ChargeExplosive(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.CreeperSpawn: return new CreeperEntity(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.ARTHERTurret: return new ARTHERTurretStation(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.MissileTurret: return new MissileTurretEntity(segment, x, y, z, cube, flags, value);
			case eSegmentEntity.WarningLight: return new WarningLightEntity(segment, x, y, z, cube, flags, value);
			// From here on, constructors also take the stored flag.
			case eSegmentEntity.OreExtractor: return new OreExtractor(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.OreSmelter: return new OreSmelter(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.Conveyor: return new ConveyorEntity(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.AutoExcavator: return new AutoExcavator(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.JetTurbineGenerator: return new JetTurbineGenerator(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.Lift_Compressor: return new LiftCompressorEntity(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.Lift_ManualControl: return new LiftManualControlEntity(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.AutoUpgrader: return new AutoUpgrader(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.CargoLiftController: return new CargoLiftController(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.StorageHopper: return new StorageHopper(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.ManufacturingPlant: return new ManufacturingPlant(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.ManufacturingPlantModule: return new ManufacturingPlantModule(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.PopupTurret: return new PopupTurretEntity(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.RefineryController: return new RefineryController(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.RefineryReactorVat: return new RefineryReactorVat(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.StorageCrate: return new StorageCrate(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.MassStorageCrate: return new MassStorageCrate(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.MassStorageInputPort: return new MassStorageInputPort(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.MassStorageOutputPort: return new MassStorageOutputPort(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.Laboratory: return new Laboratory(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.ResearchAssembler: return new ResearchAssembler(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.GeologicalSurveyor: return new GeologicalSurveyor(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.Quarry: return new Quarry(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.LaunchPad: return new LaunchPad(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.HiveEntity: return new HiveEntity(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.MinecartControl:
				// Value 0 is the minecart depot; the other values are boost, load and unload stations.
				if (value == 0)
					return new MinecartFactory(segment, x, y, z, cube, flags, value, stored);
				return new MinecartStation(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.ThreatScanner: return new ThreatScanner(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.GenericCraftingStation: return new GenericAutoCrafter(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.GenericCraftingStationNew: return new GenericAutoCrafterNew(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.OrbitalEnergyTransmitter: return new OrbitalEnergyTransmitter(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.PowerStorageBlock_T4: return new T4_Battery(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.PowerStorageBlock_T5: return new T5_Battery(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.SolarPanel_MK2: return new Solar_MK2(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.TrackTerminus: return new TrackTerminus(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.TrackGate: return new TrackGate(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.TrackPoint: return new TrackPoint(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.TrackStation: return new TrackStation(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.Turret_T4: return new T4_Turret(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.MobSpawner: return new MobSpawner(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.Wasp_Agitator: return new Wasp_Agitator(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.Wasp_Calmer: return new Wasp_Calmer(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.Zipper_Merge: return new ZipperMerge(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.FusionPowerPylon: return new FusionPowerPylon(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.FusionPowerCore: return new FusionPowerCore(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.FusionPowerMonitor: return new FusionPowerMonitor(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.ServerMonitor: return new ServerMonitor(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.GeothermalGenerator: return new GeothermalGenerator(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.MB_Ore_Extractor_Drill: return new MBOreExtractorDrill(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.MB_Ore_Extractor_Motor: return new MBOreExtractorMotor(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.BlastFurnace: return new BlastFurnace(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.ContinuousCastingBasin: return new ContinuousCastingBasin(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.T4_Conduit: return new T4_Conduit(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.OrbitalStrikeController: return new OrbitalStrikeController(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.FALCOR: return new FALCOR(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.FALCOR_Beacon: return new FALCOR_Beacon(segment, x, y, z, cube, flags, value, stored);
			case eSegmentEntity.SpiderBotBase: return new SpiderBotBase(segment, x, y, z, cube, flags, value, stored);
		}

		// Reached for Num, for Mod kinds that no mod built, and for any kind without a case here;
		// callers treat null as meaning no entity.
		Debug.LogWarning("No entity class for " + type + " (cube " + cube + ")");
		return null;
	}
}
