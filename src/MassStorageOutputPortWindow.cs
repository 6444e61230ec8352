/*
 * Sets the item an output port hands out. SetExemplar applies the item, marks the port dirty and,
 * on a client, sends the item itself as the command's item context. The server reads it back from
 * itemContext, reruns SetExemplar, and returns the port along with the player's inventory.
 */
using UnityEngine;

public abstract class MassStorageOutputPortWindow
{
	public const string InterfaceName                = "MassStorageOutputPortWindow";
	public const string InterfaceSetExemplar    = "SetExemplar";

	public static bool SetExemplar(Player player, MassStorageOutputPort port, ItemBase exemplar)
	{
		port.SetExemplar(exemplar);
		port.MarkDirtyDelayed();

		if(!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetExemplar, null, exemplar, port, 0f);
		
		return true;
	}

	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) 
	{
		MassStorageOutputPort port = (nic.target as MassStorageOutputPort);

		switch(nic.command)
		{
			case InterfaceSetExemplar:
				SetExemplar(player, port, nic.itemContext);
		        break;
		}
		
		return new NetworkInterfaceResponse
		{
			entity = port,
			inventory = player.mInventory
		};
		
	}
}
