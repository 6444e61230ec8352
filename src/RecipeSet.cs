using System.Xml.Serialization;

// Describes a file used by the game to define a recipe set.
public class RecipeSet
{
	public string Id;
	public string Name;
	public string FileName;
	public string Icon;
	public string MachineKey;
}
