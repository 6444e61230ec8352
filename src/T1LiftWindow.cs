/// <summary>
/// Network side of the tier 1 lift's popup controls (registered as "T1_Lift"): the range set on a
/// client is sent to the server and applied there.
/// </summary>
public abstract class T1LiftWindow
{
	public const string InterfaceName = "T1_Lift";
	public const string InterfaceSetRange = "SetRange";

	public static void SetRange(Player player, T1_LiftEntity lift, int range)
	{
		lift.SetRange(range);
		if (!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetRange, lift.mnExtendRange.ToString(), null, lift, 0f);
	}

	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
	{
		T1_LiftEntity lift = nic.target as T1_LiftEntity;
		int range;
		if (lift != null && nic.command == InterfaceSetRange && int.TryParse(nic.payload, out range))
			SetRange(player, lift, range);

		return new NetworkInterfaceResponse
		{
			entity = lift,
			inventory = player.mInventory
		};
	}
}
