using System.Xml.Serialization;

// NOTE - This is the class parsed from the CraftCost xml elements.
public class CraftCost
{
	public string Key;
	public string Name;
	public uint Amount;

	/// <summary>
	/// Resolved after parsing; ItemType stays -1 when no item is resolved.
	/// </summary>
	[XmlIgnore]
	public ushort CubeType;

	[XmlIgnore]
	public int ItemType = -1;

	[XmlIgnore]
	public ushort CubeValue;
}
