/*
 * Pulls power from a pyrothermic generator into the suit while a button is held, at
 * MANUAL_TRANSFER_RATE per second. HoldExtract applies each frame's transfer locally. A client
 * adds the frame time to a static counter and sends the server one command per whole second.
 * SendExtractRemainder sends the leftover fraction when the target generator changes. The server
 * clamps each reported period to 0–1 seconds and reruns TakePower for the sending player.
 */
using UnityEngine;

public abstract class PyroThermicGeneratorWindow
{
	public const float MANUAL_TRANSFER_RATE = 120f;
	public const string InterfaceName                = "PyroThermicGeneratorWindow";
	public const string InterfaceTakePower           = "TakePower";

	private static float PTGTakePowerSync = 0;
	private static PyrothermicGenerator currentExtractPTG;

	public static void HoldExtract(PyrothermicGenerator ptg)
	{
		if (currentExtractPTG != null && currentExtractPTG != ptg)
		{
			// Flushes the old generator's leftover time before any time is counted against the new
			// one.
			SendExtractRemainder ();
		}

		if(TakePower(WorldScript.mLocalPlayer, ptg, Time.deltaTime))
		{
			AudioHUDManager.instance.AddPower();
			
			UIManager.instance.EnergyDrainParticles.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos;
			UIManager.instance.EnergyDrainParticles.transform.forward = -WorldScript.instance.localPlayerInstance.mForwards;
			UIManager.instance.EnergyDrainParticles.Emit(1);
			
			UIManager.ForceNGUIUpdate = 0.25f;

			if(!WorldScript.mbIsServer)
			{
				// Adds the whole frame time, whatever amount TakePower actually moved this frame.
				PTGTakePowerSync += Time.deltaTime;
				currentExtractPTG = ptg;

				// Subtracting one second keeps the fraction for the next command.
				if(PTGTakePowerSync >= 1.0f)
				{
					NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceTakePower, null, null, ptg, 1f);
					PTGTakePowerSync -= 1.0f;
				}
			}
		}
	}
	
	public static void SendExtractRemainder()
	{
		if(WorldScript.mbIsServer)
			return;

		if (currentExtractPTG == null) 
			return;
		
		// Leftover time goes in pieces of at most one second, usually a single fractional piece.
		while(PTGTakePowerSync > 0)
		{
			float lrSend = Mathf.Min(PTGTakePowerSync, 1.0f);
			NetworkManager.instance.SendInterfaceCommand(
				InterfaceName, InterfaceTakePower, null, null, currentExtractPTG, lrSend);
			PTGTakePowerSync -= lrSend;
		}
		PTGTakePowerSync = 0;

		currentExtractPTG = null;
	}
	
	public static bool TakePower(Player player, PyrothermicGenerator ptg, float holdPeriod)
	{
		float lrTransferRate = MANUAL_TRANSFER_RATE * holdPeriod;
		
		if(player == WorldScript.mLocalPlayer)
		{
			// A nearly full suit takes a partial amount, down to its free capacity, instead of
			// refusing as the storage block's extraction does.
			if (lrTransferRate > SurvivalPowerPanel.mrSuitFreeCapacity)
			{
				lrTransferRate = SurvivalPowerPanel.mrSuitFreeCapacity;
			}
		}
			
		//	No point transferring more than the generator has remaining
		if (lrTransferRate > ptg.mrCurrentPower)
			lrTransferRate = ptg.mrCurrentPower;
		
		// Zero when the suit is full or the generator is empty; the false result makes HoldExtract
		// skip effects and counting.
		if(lrTransferRate > 0)
		{
			if(player == WorldScript.mLocalPlayer)
				SurvivalPowerPanel.mrSuitPower += lrTransferRate;
				
			ptg.mrCurrentPower -= lrTransferRate;
			return true;
		}
		else 
		{
			return false;
		}
	}
	
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) 
	{
		PyrothermicGenerator ptg = (nic.target as PyrothermicGenerator);
		
		//	Clients report held time in steps of at most one second.
		float lrHoldPeriod = Mathf.Clamp(nic.holdPeriod, 0f, 1f);

		switch(nic.command)
		{
			case InterfaceTakePower:
				TakePower(player, ptg, lrHoldPeriod);
				break;
		}
		
		return new NetworkInterfaceResponse
		{
			entity = ptg,
			inventory = player.mInventory
		};
		
	}
}
