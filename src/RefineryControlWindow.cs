/*
 * Handles a refinery controller's panel: cycling its recipe and taking everything it holds. Each
 * action runs locally, and a client then forwards the command name to the server. The server
 * reruns the same method for the sending player and returns the controller together with that
 * player's inventory.
 */
using UnityEngine;

public abstract class RefineryControlWindow
{
	public const string InterfaceName                = "RefineryControlWindow";
	public const string InterfaceToggleRecipe        = "ToggleRecipe";
	public const string InterfaceExtractItems        = "ExtractItems";

	public static bool ToggleRecipe(Player player, RefineryController controller)
	{	
		controller.CycleRecipe();

		if(!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceToggleRecipe, null, null, controller, 0f);
				
		return true;
	}
	
	/// <summary>
	/// The player passed in receives the items; for a remote player the response returns that
	/// player's inventory.
	/// </summary>
	public static bool ExtractItems(Player player, RefineryController controller)
	{	
		// A null result means there is nothing to take; the command is still sent so the server
		// takes from its own copy.
		ItemBase allSpore = controller.GetWholeInventory();
		if(allSpore!=null)
			player.mInventory.AddItem(allSpore);

		if(!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceExtractItems, null, null, controller, 0f);
		
		return true;
	}

	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) 
	{
		RefineryController controller = (nic.target as RefineryController);

		switch(nic.command)
		{
			case InterfaceToggleRecipe:
				ToggleRecipe(player, controller);
		        break;
				
			case InterfaceExtractItems:
				ExtractItems(player, controller);
				break;
		}
		
		return new NetworkInterfaceResponse
		{
			entity = controller,
			inventory = player.mInventory
		};
		
	}
}
