/*
 * Cycles a robot arm's recipe from its panel: the change runs locally and a client forwards it to
 * the server. There, HandleNetworkCommand reruns ToggleRecipe without resending because the server
 * flag is set. ToggleRecipe always returns true.
 */
using UnityEngine;

public abstract class RobotArmWindow
{
	public const string InterfaceName                = "RobotArmWindow";
	public const string InterfaceToggleRecipe        = "ToggleRecipe";
	
	public static bool ToggleRecipe(Player player, MK1RobotArmEntity arm)
	{	
		arm.CycleRecipe();
		if(!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceToggleRecipe, null, null, arm, 0f);
		 
		return true;
	}

	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) 
	{
		MK1RobotArmEntity arm = (nic.target as MK1RobotArmEntity);

		switch(nic.command)
		{
			case InterfaceToggleRecipe:
				ToggleRecipe(player, arm);
		        break;
		}
		
		return new NetworkInterfaceResponse
		{
			entity = arm
		};
		
	}
}
