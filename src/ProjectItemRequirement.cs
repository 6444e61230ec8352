using System.Xml.Serialization;

public class ProjectItemRequirement
{
    // This is readxml'd out of ResearchData.
    public string Key;
    /// <summary>
    /// Cube and item IDs are not read from XML. They are filled in after the key is resolved, and
    /// ItemID stays -1 until then.
    /// </summary>
    [XmlIgnore]
    public ushort CubeType;
    [XmlIgnore]
    public ushort CubeValue;
    public int Amount;

    [XmlIgnore]
    public int ItemID = -1;
}
