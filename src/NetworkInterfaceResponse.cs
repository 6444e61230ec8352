/// <summary>
/// Groups an entity, a player inventory and an updateResearch flag.
/// </summary>
public class NetworkInterfaceResponse
{
	public SegmentEntity entity;

	public PlayerInventory inventory;

	public bool updateResearch;
}
