/// <summary>
/// Values of the multi-block placement block (eCubeTypes.MachineBase); each machine's
/// PLACEMENT_VALUE must match its entry here, as StructureDetectionScript switches on them.
/// </summary>
public static class eMachineBaseTypes
{
	public const ushort RefineryReactorVat = 1;
	public const ushort JetHousing = 2;
	public const ushort JetIntake = 3;
	public const ushort AdvancedLab = 4;
	public const ushort T4Transmitter = 5;
	public const ushort T4Battery = 6;
	public const ushort T5Battery = 7;
	public const ushort AdvancedSolarArray = 8;
	public const ushort T4Turret = 9;
	public const ushort T5Fusion = 10;
	public const ushort GeothermalGenerator = 11;
	public const ushort MBOreExtractorDrill = 12;
	public const ushort MBOreExtractorMotor = 13;
	public const ushort T5Blastfurnace = 14;
	public const ushort T5ContinuousCastingBasin = 15;
	public const ushort T4Conduit = 16;
	public const ushort T5CargoLiftController = 17;
	public const ushort T5SpiderBotBudget = 18;
}
