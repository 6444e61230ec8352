/// <summary>
/// The prefab kinds that SpawnableObjectManagerScript clones; the value indexes its
/// maSpawnableObjects array (401 slots). Plant varieties sit at 208 upwards, because PlantEntity
/// turns its stored value into a kind by adding 208. Num means "no model".
/// </summary>
public enum SpawnableObjectEnum
{
	/// <summary>
	/// Values count up from AIMover at 0, with no explicit numbers until the plant entry, so
	/// adding, removing or reordering a name shifts every later value by one.
	/// </summary>
	AIMover, ARTHERRechargeStation, ARTHER_Turret, AirInductor, AirInductor_T2,
	AirInductor_T3, AirInductor_T4, AirInductor_T5, Arachnid_Rock, AssemblyStation,
	AutoBuilder, BFL9000,
	BlastFurnace, CamoBot_Mob, CargoLift, CastingPipe, CastingPipeBend,
	CentralPowerHub, CentralPowerHub_MB, ChargeExplosive, ChipEtcher, CoalEnricher,
	Coiler_T1, Compressor, ContinuousCastingBasin,
	// The eight rocket parts follow CoreRocket in the order of their block values (0 to 7): RocketManager and
	// Launchpad index the parts by their kind less CoreRocket.
	CoreRocket, BasicRocketFramework = CoreRocket, BasicRocketEngine, BasicRocketFuelTank, BasicRocketStabiliser,
	/// <summary>
	/// CoreRocket and BasicRocketFramework share 25, and the seven parts after it take 26 to 32, so
	/// BasicRocketFin less CoreRocket is 7.
	/// </summary>
	BasicRocketCargoHold, BasicRocketSRB, BasicRocketNoseCone, BasicRocketFin,
	/// <summary>
	/// CreativeGreenScreen follows the rocket parts at 33.
	/// </summary>
	CreativeGreenScreen,
	CreativeWaterLarge, CreativeWaterMed, CreativeWaterSmall, CreeperSpawn, CryoHopper,
	Crystal_Diamond, Crystal_Emerald, Crystal_Ruby, Crystal_Sapphire, Crystal_Sugilite,
	Crystal_Topaz, ElectricLight, EmergencyOrange, EmergencyRedLight, EmergencySiren,
	EmergencyStrobe, Error, ExperimentalAssembler, Extruder, Extruder_T1,
	/// <summary>
	/// Counting on from CreativeWaterLarge at 34, FALCOR_Beacon is 54 and FusionPowerMonitor 59.
	/// </summary>
	FALCOR_Beacon, FALCOR_MK1, FALCOR_MK2, FALCOR_MK3, FusionPowerCore,
	FusionPowerMonitor, FusionPowerPylon, GeologicalSurveyor, GeothermalGenerator, HeatConductantPipe,
	HiveEntity, HiveMob, HydrojetCutter, Incubator, ItemCube,
	Laboratory, LaserAndGate, LaserEmitter, LaserMirror, LaserNotGate,
	LaserOrGate, LaserPowerTransmitter, LaserPowerTransmitter_T0, LaserPowerTransmitter_T2, LaserPowerTransmitter_T3,
	LaserPressurePad, LaserReciever, LaserSplitter, Lift_T1, LogisticsHopper,
	MB_Ore_Extractor_Drill, MB_Ore_Extractor_Motor, MK1RobotArm, Macerator, ManufacturingPlantCore,
	MassStorageCrate, MassStorageInputPort, MassStorageOutputPort, MatterMover, MicroHopper,
	Minecart_T1, Minecart_T2, Minecart_T3, Minecart_Track_Boost, Minecart_Track_Corner,
	Minecart_Track_Factory, Minecart_Track_LoadStation, Minecart_Track_Slope, Minecart_Track_Straight, Minecart_Track_UnloadStation,
	MissileAssembler, MissileTurret_T1, MissileTurret_T2, MissileTurret_T3, MissileTurret_T4,
	MissileTurret_T5, MobWasp, MobWasp_Boss, MobWasp_Fast, MobWasp_Hard,
	Mob_Mole_T1, Mob_RobotWasp, Mob_TunnelNuker, MotorisedLogisticsHopper, Ooze_Mob,
	OrbitalEnergyTransmitter, OrbitalStrikeController, OrganicReassembler, PipeExtruder_T1, PopUpTurret,
	PopUpTurret_T2, PopUpTurret_T3, PowerStorageBlock, PowerStorageBlock_MK4, PowerStorageBlock_MK4_Organic,
	PowerStorageBlock_MK5, PowerStorageBlock_T2, PowerStorageBlock_T3, Printer, Pumpkin_Torch,
	PyrothermicGenerator, Quarry, RackRail, RefineryController, RefineryReactorVat,
	ResearchStation, RoboticWelder, ServerMonitor, Sign, Snowman_Torch,
	SolarPanel_Organic, SolarPanel_T1, SolarPanel_T2, SpiderBotBase, Stamper_T1,
	StorageHopper, SurfaceHive, T4_Conduit, Teleporter, TestMob,
	ThreatScanner, TorchFloor, TorchRoof, TorchWall, TrackGate,
	TrackPoint, TrackStation, Turret_T4, UnknownItem, Wasp_Agitator,
	Wasp_Calmer, WaypointObject, WormBoss, WormBossLava, XXX,
	/// <summary>
	/// Zipper_Merge, the last implicitly numbered name, is 169, which keeps the sequence below the
	/// plant range that starts at 208.
	/// </summary>
	Zipper_Merge,
	/// <summary>
	/// 212 less 208 makes this the plant with stored value 4; 208 to 211 and the other values up to
	/// 399 have no name.
	/// </summary>
	Alien_Plant4_GlowpodPurple = 212,
	/// <summary>
	/// 400 is the last index of the 401 slots, so a Num lookup stays in range.
	/// </summary>
	Num = 400,
}
