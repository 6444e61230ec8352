/// <summary>
/// Bundles an interface command with its payload, drag slot, hold time, target and item.
/// </summary>
public class NetworkInterfaceCommand
{
	public int id;

	public string interfaceName;

	public string command;

	public string payload;

	public int dragSlot;

	public float holdPeriod;

	public SegmentEntity target;

	public ItemBase itemContext;
}
