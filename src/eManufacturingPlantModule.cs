/// <summary>
/// The manufacturing plant module a recipe needs (CraftData.RequiredModule, read from the recipe
/// XML by name). A module's value is its block value (10 to 80), which the plant lists in its
/// modules and the crafting panel casts back to this enum. None needs no module; All is only a
/// filter meaning every module.
/// </summary>
public enum eManufacturingPlantModule
{
	None = 0,
	All = 1,
	Printer = 10,
	Compressor = 20,
	Extruder = 30,
	ChipEtcher = 40,
	HydrojetCutter = 50,
	RoboticWelder = 60,
	Incubator = 70,
	AssemblyStation = 80,
}
