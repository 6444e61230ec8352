/*
 * Drives a fusion power monitor's panel: three actions adjust the build guide (offset up, offset
 * down, size) and two act on the linked core (add fuel, ignite). Each action runs locally and, on
 * a client, is forwarded by command name to the server. There, HandleNetworkCommand maps the name
 * back to the same method, and the server flag stops it from echoing. AddFuel and Ignite test the
 * core first, so a rejected action is neither applied nor sent, and the server repeats that test
 * against its own core.
 */
using UnityEngine;

public abstract class FusionPowerMonitorWindow
{
	public const string InterfaceName                = "FusionPowerMonitorWindow";
	public const string InterfaceIncreaseOffset      = "IncreaseOffset";
	public const string InterfaceDecreaseOffset      = "DecreaseOffset";
	public const string InterfaceChangeMode          = "ChangeMode";
	public const string InterfaceAddFuel             = "AddFuel";
	public const string InterfaceIgnite              = "Ignite";
	
	public static void IncreaseOffset(Player player, FusionPowerMonitor monitor) 
	{
		monitor.IncreaseBuildGuideOffset();
		if(!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceIncreaseOffset, null, null, monitor, 0f);
	}
	
	public static void DecreaseOffset(Player player, FusionPowerMonitor monitor) 
	{
		monitor.DecreaseBuildGuideOffset();
		if(!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceDecreaseOffset, null, null, monitor, 0f);
	}
	
	public static void ChangeMode(Player player, FusionPowerMonitor monitor) 
	{
		monitor.SwitchBuildGuideSize();
		if(!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceChangeMode, null, null, monitor, 0f);
	}
	
	public static void AddFuel(Player player, FusionPowerMonitor monitor) 
	{
		// With no linked core or no room for fuel, nothing happens and no command goes out.
		if (monitor.mCore != null && monitor.mCore.CanFitFuel()) 
		{
			monitor.mCore.AddFuel();
			if(!WorldScript.mbIsServer)
				NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceAddFuel, null, null, monitor, 0f);
		}
	}
	
	public static void Ignite(Player player, FusionPowerMonitor monitor) 
	{
		// Ignition only proceeds while the core is waiting for it; a press in any other state is
		// dropped.
		if (monitor.mCore != null && monitor.mCore.mOperatingState == FusionPowerCore.OperatingState.WaitingForIgnition) 
		{
			// Note: Already ready for ignition - hit the button!
			monitor.mCore.Ignite();
			if(!WorldScript.mbIsServer)
				NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceIgnite, null, null, monitor, 0f);
		}
	}
	
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) 
	{
		FusionPowerMonitor monitor = (nic.target as FusionPowerMonitor);

		switch(nic.command)
		{
			case InterfaceIncreaseOffset:
				IncreaseOffset(player, monitor);
				break;
				
			case InterfaceDecreaseOffset:
				DecreaseOffset(player, monitor);
				break;
				
			case InterfaceChangeMode:
				ChangeMode(player, monitor);
				break;
				
			case InterfaceAddFuel:
				AddFuel(player, monitor);
				break;
				
			case InterfaceIgnite:
				Ignite(player, monitor);
				break;
		}
		
		return new NetworkInterfaceResponse
		{
			entity = monitor
		};
		
	}
}
