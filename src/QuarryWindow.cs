/*
 * Confirms a quarry from its panel: the quarry is confirmed locally and a client forwards the
 * command to the server. There, HandleNetworkCommand calls Confirm again, which does not resend
 * because the server flag is set.
 */
using UnityEngine;

public abstract class QuarryWindow
{
	public const string InterfaceName                = "QuarryWindow";
	public const string InterfaceConfirm             = "ConfirmQuarry";
	
	public static void Confirm(Quarry quarry)
	{
		quarry.ConfirmQuarry();
		if(!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceConfirm, null, null, quarry, 0f);
	}
	
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) 
	{
		Quarry quarry = (nic.target as Quarry);

		switch(nic.command)
		{
			case InterfaceConfirm:
				Confirm(quarry);
				break;
		}
		
		return new NetworkInterfaceResponse
		{
			entity = quarry
		};
		
	}
}
