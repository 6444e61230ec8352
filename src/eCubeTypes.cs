/// <summary>
/// Names each block kind id as a ushort constant, the same number CubeType keeps in its type field
/// and writes before the '#' in its saved text. C# copies const values into the code that uses
/// them, so renumbering one needs every caller rebuilt, and old saved text then points at whatever
/// now holds the old number. The ids run from 0 through a sparse fixed list, then a workshop id, a
/// custom range and a mod range that together reach 65534, and 65535, the largest ushort, under two
/// names. The closing lines give second names to ids already listed.
/// </summary>
public abstract class eCubeTypes 
{
	/// <summary>
	/// Zero is also CubeType.None and the type of CubeType.Invalid, which differs from a plain
	/// kind-0 pair only by its value of -1.
	/// </summary>
	public const ushort NULL                                       = 0;
	/// <summary>
	/// Air is 1 while NULL is 0; the alias Nothing equals Air, so a test against Nothing never
	/// matches a NULL id.
	/// </summary>
	public const ushort Air                                        = 1;
	public const ushort Grass                                      = 2;
	public const ushort Rock                                       = 3;
	public const ushort Dirt                                       = 4;
	public const ushort Wood                                       = 5;
	public const ushort Steps                                      = 6;
	public const ushort Rubble                                     = 7;
	public const ushort Brick                                      = 8;
	public const ushort TNT                                        = 9;
	public const ushort Trampoline                                 = 10;
	public const ushort ReinforcedWood                             = 11;
	public const ushort Bedrock                                    = 12;
	public const ushort Sand                                       = 13;
	public const ushort Tree                                       = 14;
	public const ushort Window                                     = 15;
	public const ushort Leaves                                     = 16;
	public const ushort Iron_Reallydontusethisanymore              = 17;
	public const ushort BlackGrill                                 = 18;
	public const ushort Bookshelf                                  = 19;
	public const ushort Torch                                      = 20;
	public const ushort Snow                                       = 21;
	public const ushort ReinforcedRock                             = 22;
	public const ushort ReinforcedCobble                           = 23;
	/// <summary>
	/// RoughHewnRockOld (24) and RoughHewnRock (199) are distinct ids, so text saved by CubeType as
	/// 24#... stays this kind.
	/// </summary>
	public const ushort RoughHewnRockOld					   	   = 24;
    public const ushort IronBox                                    = 25;
    public const ushort GoldBox                                    = 26;
    public const ushort DiamondBox                                 = 27;
	public const ushort GreyFloorTile							   = 28;
	public const ushort RedFloorTile							   = 29;
    public const ushort RedBrick                                   = 30;
    public const ushort FallenLeaves                               = 31;
    public const ushort Field                                      = 32;
    public const ushort CopyPaste                                  = 33;

	/// <summary>
	/// No constant takes 34 or 35; the list resumes at 36.
	/// </summary>
	public const ushort CanvasRed                                  = 36;
    public const ushort CanvasBlue                                 = 37;
    public const ushort CanvasGreen                                = 38;
    public const ushort BlueLight                                  = 39;
    public const ushort Logs                                       = 40;
    public const ushort SmallBricks                                = 41;
    public const ushort Magma                                      = 42;
    public const ushort Plating                                    = 43;
    public const ushort Tiles                                      = 44;
    public const ushort MarbleColumn                               = 45;
    public const ushort WoodInlay                                  = 46;
    public const ushort CanvasYellow                               = 47;
    public const ushort CanvasOrange                               = 48;
    public const ushort CanvasPurple                               = 49;
    public const ushort CanvasWhite                                = 50;
    public const ushort CanvasBlack                                = 51;
    public const ushort Truss                                      = 52;
		
	public const ushort MyFirstFlowers							   = 53;
	public const ushort MyFirstRoof							   	   = 54;
	public const ushort MyFirstBrick							   = 55;
	public const ushort MyFirstWindow							   = 56;
	public const ushort MyFirstBasket							   = 57;
	public const ushort MyFirstBookcase							   = 58;
	public const ushort MyFirstCloset							   = 59;
	public const ushort MyFirstWallPaper					 	   = 60;

	public const ushort EasterEgg         						   = 61;

	public const ushort Water         						       = 62;
	public const ushort WaterSpawner         					   = 63;

	public const ushort SpaceBubbles         					   = 64;
	public const ushort SpacePanel         					   	   = 65;
	public const ushort SpaceGrille         					   = 66;
	public const ushort SpaceColumn         					   = 67;
	public const ushort Giger         					   		   = 68;		    
	public const ushort SpaceHatch         					   	   = 69;  	
	public const ushort SpaceWindow         					   = 70;   	
	public const ushort SpaceSiding         					   = 71;    	

	public const ushort GreenLight         					   	   = 72;
	public const ushort OrangeLight         					   = 73;
	public const ushort PurpleLight         					   = 74;
	public const ushort RainbowLight         					   = 75;
	public const ushort RedLight         					       = 76;
	public const ushort WhiteLight         					   	   = 77;
	public const ushort EmergencyLight         					   = 78;

	public const ushort Sapling         					   	   = 79;
	public const ushort TreeStump         					   	   = 80;

	public const ushort CreativeWaterLarge                         = 81;

	public const ushort Spare2         					   	   	   = 82;
	public const ushort Spare3         					   	   	   = 83;

	/// <summary>
	/// OreIron through OreRuby_T5_1 fill 84 to 92, but OreNickel to OreBioMass sit at 150 to 153
	/// and OreEnrichedCoal at 170, so one range check on ids won't cover all of them.
	/// </summary>
	public const ushort OreIron         					   	   = 84;
	public const ushort OreLithium         					   	   = 85;
	public const ushort OreGold         					   	   = 86;
	public const ushort OreCoal         					   	   = 87;
	public const ushort OreCopper         					       = 88;
	public const ushort OreTin         					   	   	   = 89;
	public const ushort OreEmerald_T4_1         				   = 90;
	public const ushort OreDiamond_T4_2         				   = 91;
	public const ushort OreRuby_T5_1         					   = 92;
	public const ushort Magmacite         					   	   = 93;
	public const ushort Uranium_T7         					       = 94;

	/// <summary>
	/// Canvas ids likewise split into three runs: 36 to 38, 47 to 51 and 95 to 102.
	/// </summary>
	public const ushort CanvasPlum                                 = 95;
	public const ushort CanvasMarine                               = 96;
	public const ushort CanvasBrown                                = 97;
	public const ushort CanvasBeige                                = 98;
	public const ushort CanvasGrey                                 = 99;
	public const ushort CanvasIndigo                               = 100;
	public const ushort CanvasLimeYellow                           = 101;
	public const ushort CanvasMaroon                               = 102;

	public const ushort LeavesOrange                     		   = 103;
	public const ushort LeavesYellow                     		   = 104;
	public const ushort LeavesRed                         		   = 105;
	public const ushort FlowersWhite                         	   = 106;
	public const ushort FlowersPink                         	   = 107;

	/// <summary>
	/// Between 107 and 124 only StructuralTech, declared at the end as 108, is taken.
	/// </summary>
	public const ushort ChevronRedWhite                    		   = 124;

	/// <summary>
	/// From 125 to 147 no id is declared.
	/// </summary>
	public const ushort PumpkinTorch                      		   = 148;
	public const ushort SnowmanTorch                         	   = 149;

	/// <summary>
	/// RoughHewnRock sits out of numeric order, at 199 between 149 and 150, so neighbouring lines
	/// don't show which ids are taken; C# accepts two constants with one value, as the aliases
	/// below rely on, so a new id must be checked against the whole class.
	/// </summary>
	public const ushort RoughHewnRock   						   = 199;

	public const ushort OreNickel                                  = 150;
	public const ushort OreTitanium                                = 151;
	public const ushort OreCrystal                                 = 152;
	public const ushort OreBioMass                                 = 153;
    public const ushort ChevronBlackYellow                         = 154;

	/// <summary>
	/// 155 to 161 are free; Crystal starts the next run at 162.
	/// </summary>
	public const ushort Crystal                                    = 162;
	public const ushort RocketComponent                            = 163;
	public const ushort LaunchPad                                  = 164;
	public const ushort AlienPlant                                 = 165;
	public const ushort ArachnidRock                               = 166;
	public const ushort ElectricLight                              = 167;
    public const ushort MagmaFluid                                 = 168;
    public const ushort SandFluid                                  = 169;
    public const ushort OreEnrichedCoal                            = 170;
    /// <summary>
    /// DeepStone, at 200, is the last id below 500; 171 to 198 and 201 to 499 have no constant.
    /// </summary>
    public const ushort DeepStone                                  = 200;

	/// <summary>
	/// From 500 the ids run almost unbroken up to 602; 525 is skipped between 524 and 526.
	/// </summary>
	public const ushort Sign              						   = 500;
	public const ushort ConfigurableLight  						   = 501;
	public const ushort CentralPowerHub    						   = 502;
	public const ushort OreExtractor                			   = 503;
	public const ushort PowerStorageBlock     				       = 504;
	public const ushort StorageHopper  						       = 505;
	public const ushort SolarPanel  						       = 506;
	public const ushort LaserPowerTransmitter  					   = 507;
	public const ushort BFL9000  					   			   = 508;
	public const ushort PyrothermicGenerator  					   = 509;
	public const ushort AIMover  					   			   = 510;
	public const ushort MatterMover  					   		   = 511;
	public const ushort OreSmelter  					   		   = 512;
	public const ushort Conveyor  					   		       = 513;
	public const ushort ResearchStation  					   	   = 514;
	public const ushort ForcedInduction  					   	   = 515;
	public const ushort PopupTurret 					   	   	   = 516;
	public const ushort AutoExcavator  					   	       = 517;
	public const ushort Teleporter  					   	       = 518;
	public const ushort GeologicalSurveyor  					   = 519;
	public const ushort ManufacturingPlant  					   = 520;

    public const ushort ManufacturingPlantModule  				   = 521;

	public const ushort RefineryController  					   = 522;
	public const ushort RefineryReactorVat 						   = 523;
	public const ushort JetTurbineGenerator  					   = 524;
	public const ushort StorageCrate 							   = 526;
	public const ushort MassStorageCrate 						   = 527;
	public const ushort MassStorageInputPort 					   = 528;
	public const ushort MassStorageOutputPort 					   = 529;
	public const ushort MassStorageController 					   = 530;
	public const ushort Macerator								   = 531;
	public const ushort ARTHERRechargeStation  					   = 532;
	public const ushort AutoBuilder 					   		   = 533;
	public const ushort DeployedExplosive 					   		   = 534;
    public const ushort Laboratory                                 = 535;
    public const ushort ResearchAssembler                          = 536;
    public const ushort Quarry                                     = 537;
    public const ushort MinecartTrack                              = 538;
    public const ushort MinecartControl                            = 539;
    public const ushort ARTHERTurret                               = 540;
    public const ushort ThreatScanner                              = 541;
    public const ushort MissileTurret                              = 542;
    public const ushort GenericCraftingStation                     = 543;
    public const ushort OrbitalEnergyTransmitter                   = 544;
    public const ushort AutoUpgrader                               = 545;
    /// <summary>
    /// The _T4 and _T5 variants are separate ids from PowerStorageBlock at 504, so code matching on
    /// 504 alone leaves them out; the same holds for SolarPanel_MK2 against SolarPanel at 506.
    /// </summary>
    public const ushort PowerStorageBlock_T4                       = 546;
    public const ushort PowerStorageBlock_T5                       = 547;
    public const ushort SolarPanel_MK2                             = 548;
    public const ushort Turret_MK4                                 = 549;
	public const ushort LaserEmitter                 			   = 550;
	public const ushort LaserAndGate                 			   = 551;
	public const ushort LaserOrGate                 			   = 552;
	public const ushort LaserNotGate                 			   = 553;
	public const ushort LaserPressurePad                 		   = 554;
	public const ushort LaserSplitter                 			   = 555;
	public const ushort LaserMirror                 			   = 556;
	public const ushort LaserReceptor                 			   = 557;
	public const ushort T1_Lift                     			   = 558;
	public const ushort T2_Lift                     			   = 559;
	public const ushort T3_Lift                     			   = 560;
	public const ushort Lift_Compressor                 		   = 561;
	public const ushort Lift_ManualControl                 		   = 562;
	public const ushort MK1RobotArm                 		       = 563;
	public const ushort AdvancedRobotArmControlModule              = 564;
	public const ushort CreeperSpawn 							   = 565;
	public const ushort CreeperTendril								   = 566;
	public const ushort HiveSpawn 									   = 567;
	public const ushort HardenedResin						   	   = 568;
	public const ushort MobSpawner 						   		   = 569;
	public const ushort CopperWire								   = 570;
	/// <summary>
	/// Ids 571 to 579 are unassigned; numbering resumes at 580 after CopperWire's 570.
	/// </summary>
	public const ushort TrackGate = 580;
	public const ushort TrackTerminus = 581;
	public const ushort TrackPoint = 582;
	public const ushort TrackStation = 583;
	public const ushort Wasp_Agitator = 584;
	public const ushort Wasp_Calmer = 585;
	public const ushort ZipperMerge = 586;
	public const ushort FusionPowerPylon = 587;
	public const ushort FusionPowerCore  = 588;
	public const ushort FusionPowerMonitor = 589;
	public const ushort GeothermalGenerator = 590;
	public const ushort HeatConductingPipe = 591;
	public const ushort MB_Ore_Extractor_Drill = 592;
	public const ushort MB_Ore_Extractor_Motor = 593;

	/// <summary>
	/// 594 is skipped between the second MB_Ore_Extractor id and ServerMonitor.
	/// </summary>
	public const ushort ServerMonitor = 595;
	/// <summary>
	/// GenericCraftingStation at 543 and this id are distinct, so a check for one won't match
	/// blocks saved with the other.
	/// </summary>
	public const ushort GenericCraftingStationNEW = 596;
	public const ushort BlastFurnace = 597;
	public const ushort ContinuousCastingBasin = 598;
	public const ushort CastingPipe = 599;
	/// <summary>
	/// Three aliases at the end, MachineBlock, MachineBase and FusionReactorDummy, also equal 600,
	/// so all four names compare equal and a switch can't list two of them as separate cases.
	/// </summary>
	public const ushort MachinePlacementBlock = 600;
	public const ushort CargoLiftController = 601;
	public const ushort RackRail = 602;

	/// <summary>
	/// 603 to 649 are free; after this come 651, 675 to 677, 700 and 1000.
	/// </summary>
	public const ushort OrbitalStrikeController = 650;
    public const ushort SurfaceHiveSpawn                           = 651;

	public const ushort FALCOR = 675;
	public const ushort FALCOR_Beacon = 676;
	public const ushort SpiderBotBase = 677;

    public const ushort T4_Conduit                                 = 700;

    /// <summary>
    /// 1001 to 32510 hold no constant, so WorkshopBlock is the next id above this one.
    /// </summary>
    public const ushort WarningLight = 1000;

    /// <summary>
    /// WorkshopBlock sits at 32511, one below CustomMin, making it the last fixed id before the
    /// custom range; the Workshop alias at the end shares it.
    /// </summary>
    public const ushort WorkshopBlock = 32511;

    /// <summary>
    /// ModMin is CustomMax + 1, so the custom and mod ranges meet with no overlap or gap; if both
    /// bounds are inclusive, 32512 to 48896 is 16385 ids.
    /// </summary>
    public const ushort CustomMin    = 32512;
	public const ushort CustomMax    = 48896;
	public const ushort ModMin       = 48897;
	/// <summary>
	/// ModMax is 65534, one below Count and MAX, so counted inclusively the mod range from 48897
	/// holds 16638 ids and leaves 65535 outside it.
	/// </summary>
	public const ushort ModMax       = 65534;
	
	/// <summary>
	/// Count and MAX both equal ushort.MaxValue, 65535: a loop over a ushort counter with i &lt;
	/// Count stops after 65534, while i &lt;= MAX would wrap from 65535 to 0 and never end.
	/// </summary>
	public const ushort Count = 65535;
	public const ushort MAX  = 65535;

	// Other names callers use for kinds above: Null/Default (not found or not loaded), Nothing (cleared
	// to air), MachineBlock/MachineBase (the multi-block placement block) and the fusion reactor parts.
	// StructuralTech is its own kind, the walls and floor of a workshop, in the free run 108 to 123.
	public const ushort Null = NULL, Default = NULL, Nothing = Air, Leaf = Leaves, Coal = OreCoal, BuildBlock = Torch;
	/// <summary>
	/// FusionReactorDummy is 600, not a fusion id, so it matches the placement block rather than
	/// FusionPowerCore or FusionPowerPylon.
	/// </summary>
	public const ushort MachineBlock = MachinePlacementBlock, MachineBase = MachinePlacementBlock, FusionReactorDummy = MachinePlacementBlock;
	/// <summary>
	/// Aliases carry no id of their own: renumbering FusionPowerCore, FusionPowerPylon or
	/// WorkshopBlock moves these names with them.
	/// </summary>
	public const ushort FusionReactor = FusionPowerCore, FusionReactorPylon = FusionPowerPylon, Workshop = WorkshopBlock;
	public const ushort StructuralTech = 108;
	
}
