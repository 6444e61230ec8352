/// <summary>
/// The manufacturing plant module a recipe needs (CraftData.RequiredModule, read from the recipe
/// XML by name). None needs no module; All is only a filter meaning every module.
/// </summary>
public enum eManufacturingPlantModule
{
	None,
	AssemblyStation,
	ChipEtcher,
	Compressor,
	Extruder,
	HydrojetCutter,
	Incubator,
	Printer,
	RoboticWelder,
	All,
}
