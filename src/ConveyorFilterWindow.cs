/*
 * Changes a conveyor's filter from its panel and mirrors each change to the server. SetExemplar
 * builds the filter item from an item ID or, when the ID is -1, from a block type and value. It
 * applies the item locally and, on a client, sends the four inputs as a comma-separated string. On
 * the server, HandleNetworkCommand splits and parses that string and reruns the same method, where
 * the server flag stops a second send.
 */
using UnityEngine;

public abstract class ConveyorFilterWindow
{
	public const string InterfaceName                = "ConveyorFilterWindow";
	public const string InterfaceSwitchFilterType    = "SwitchFilterType";
	public const string InterfaceSetExemplar         = "SetExemplar";

	public static void SwitchFilterType(ConveyorEntity conveyor)
	{
		conveyor.SwitchRequestType();
        if (!WorldScript.mbIsServer)
            NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSwitchFilterType, null, null, conveyor, 0f);
    }

	public static void SetExemplar(ConveyorEntity conveyor, int lnExemplarID, ushort BlockID, ushort BlockVal, bool lbInvert)
	{
		ItemBase lNewExemplar = null;
		
		// -1 means no item ID was given, so the filter becomes a one-block cube stack built from
		// BlockID and BlockVal.
		if(lnExemplarID != -1)
		{
			//	If the InventoryItem was encoded - spawn that
			lNewExemplar = ItemManager.SpawnItem(lnExemplarID);
		}
		else
		{
			//	If it wasn't encoded - spawn a CubeStack.
			lNewExemplar = ItemManager.SpawnCubeStack(BlockID, BlockVal, 1);
		}
		
		if(lNewExemplar == null)
		{
			Debug.LogError("Error, failed to generate Exemplar from " + lnExemplarID +"." + BlockID + "." + BlockVal);
		}
		else
		{
			//	Update the filter based upon these parameters
			conveyor.SetExemplar(lNewExemplar);
			conveyor.mbInvertExemplar = lbInvert;
		}
		
        // The command is sent even when the local spawn failed, so the server makes its own
        // attempt from the same inputs.
        if (!WorldScript.mbIsServer)
        {
            string lInterfaceData = string.Empty;

            // Fields are in the order ID, block type, block value, invert, e.g. "-1,12,0,False";
            // bool.ToString writes "True" or "False", which bool.TryParse reads back on the
            // server.
            lInterfaceData =
                lnExemplarID.ToString() + "," +
                BlockID.ToString() + "," +
                BlockVal.ToString() + "," +
                lbInvert.ToString();

            NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetExemplar, lInterfaceData, null, conveyor, 0f);
        }
	}
	
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) 
	{
		ConveyorEntity conveyor = (nic.target as ConveyorEntity);

		switch(nic.command)
		{
			case InterfaceSwitchFilterType:
		        SwitchFilterType(conveyor);
		        break;
				
			case InterfaceSetExemplar:
				//	Get the parameters
				Debug.Log("Network Interface handling Exemplar set with payload [" + nic.payload + "]");
				
				if(nic.payload == null)
					break;
				
				string[] lSplit = nic.payload.Split(',');
				
				int lnExemplarID;
				ushort lBlockID;
				ushort lBlockVal;
				bool lbInvert;
				
				// Fewer than four fields, or any field that fails to parse, drops the command
				// without changing the filter; fields after the fourth are ignored.
				if(lSplit.Length < 4 ||
					!int.TryParse(lSplit[0], out lnExemplarID) ||
					!ushort.TryParse(lSplit[1], out lBlockID) ||
					!ushort.TryParse(lSplit[2], out lBlockVal) ||
					!bool.TryParse(lSplit[3], out lbInvert))
				{
					Debug.LogWarning("Network Interface received a malformed Exemplar payload");
					break;
				}
				
				SetExemplar(conveyor,
					lnExemplarID,
					lBlockID,
					lBlockVal,
					lbInvert);
				break;
		}
		
		return new NetworkInterfaceResponse
		{
			entity = conveyor,
			inventory = player.mInventory
		};
		
	}
}
