/*
 * Moves power by hand between the player's suit and a power storage block, at MANUAL_TRANSFER_RATE
 * per second of holding. HoldInteract and HoldExtract run on each frame a button is held and apply
 * the transfer locally at once. A client totals the held seconds in a static counter and sends the
 * server one command per whole second. The Send...Remainder methods send the leftover fraction
 * when the target block changes. The server's HandleNetworkCommand clamps each reported period to
 * 0–1 seconds and reruns GivePower or TakePower for that player.
 */
using UnityEngine;

public abstract class PowerStorageBlockWindow
{
	public const float MANUAL_TRANSFER_RATE     = 120f;
	public const string InterfaceName             = "PowerStorageBlockWindow";
	public const string InterfaceGivePower        = "GivePower";
	public const string InterfaceTakePower        = "TakePower";

	/// <summary>
	/// Seconds of hold not yet reported to the server, one counter for each direction.
	/// </summary>
	private static float PSBGivePowerSync = 0;	
	private static float PSBTakePowerSync = 0;

	/// <summary>
	/// The block each pending counter belongs to; holding on a different block flushes the counter
	/// first.
	/// </summary>
	private static PowerStorageBlock currentInteractPSB;
	private static PowerStorageBlock currentExtractPSB;

	public static void HoldInteract(PowerStorageBlock lSelectedPSB)
	{
		if (currentInteractPSB != null && currentInteractPSB != lSelectedPSB)
		{
			// Flushing before the new transfer keeps time held on the old block from being
			// reported against the new one.
			SendInteractRemainder ();
		}

		// The sync counts the hold time the suit actually paid for, which is less than the frame
		// time when the suit runs low.
		float lrSuitPower = SurvivalPowerPanel.mrSuitPower;
		if (GivePower(WorldScript.mLocalPlayer, lSelectedPSB, Time.deltaTime))
		{
			AudioHUDManager.instance.RemovePower();
			
			Vector3 lTargetPosition = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos + new Vector3(0.5f, 0.5f, 0.5f);
			UIManager.instance.EnergyAddParticles.transform.position = lTargetPosition;
			UIManager.instance.EnergyAddParticles.Emit(1);
			
			UIManager.ForceNGUIUpdate = 0.25f;
			
			if(!WorldScript.mbIsServer)
			{
				// Suit power spent divided by the rate gives the seconds paid for: a 1/60 s frame
				// normally moves 2 units and adds 1/60 s, but with only 1 unit left in the suit it
				// adds 1/120 s.
				PSBGivePowerSync += (lrSuitPower - SurvivalPowerPanel.mrSuitPower) / MANUAL_TRANSFER_RATE;
				currentInteractPSB = lSelectedPSB;

				if(PSBGivePowerSync >= 1.0f)
				{
					NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceGivePower, null, null, lSelectedPSB, 1f);
					// Subtracting instead of zeroing carries the fraction over into the next
					// second.
					PSBGivePowerSync -= 1.0f;
				}
			}
		}
		
	}

	public static void SendInteractRemainder()
	{
		if(WorldScript.mbIsServer)
			return;

		if (currentInteractPSB == null) 
			return;
		
		// Sends the leftover in pieces of at most one second; because whole seconds were already
		// sent while holding, this is usually one piece, e.g. 0.4 s.
		while(PSBGivePowerSync > 0)
		{
			float lrSend = Mathf.Min(PSBGivePowerSync, 1.0f);
			NetworkManager.instance.SendInterfaceCommand(
				InterfaceName, InterfaceGivePower, null, null, currentInteractPSB, lrSend);
			PSBGivePowerSync -= lrSend;
		}
		PSBGivePowerSync = 0;

		currentInteractPSB = null;
	}
	
	public static void HoldExtract(PowerStorageBlock lSelectedPSB)
	{
		if (currentExtractPSB != null && currentExtractPSB != lSelectedPSB)
		{
			SendExtractRemainder ();
		}

		// Extraction runs at half the give rate, so the frame time is halved here and in the sync.
		if(TakePower(WorldScript.mLocalPlayer, lSelectedPSB, Time.deltaTime / 2.0f))
		{
			AudioHUDManager.instance.AddPower();
			
			UIManager.instance.EnergyDrainParticles.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos;
			UIManager.instance.EnergyDrainParticles.transform.forward = -WorldScript.instance.localPlayerInstance.mForwards;
			UIManager.instance.EnergyDrainParticles.Emit(1);
			
			UIManager.ForceNGUIUpdate = 0.25f;

			if(!WorldScript.mbIsServer)
			{
				// The halved time matches what TakePower received, so the server is given the same
				// period.
				PSBTakePowerSync += Time.deltaTime / 2.0f;
				currentExtractPSB = lSelectedPSB;

				if(PSBTakePowerSync >= 1.0f)
				{
					NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceTakePower, null, null, lSelectedPSB, 1f);
					PSBTakePowerSync -= 1.0f;
				}
			}
		}
	}
	
	public static void SendExtractRemainder()
	{
		if(WorldScript.mbIsServer)
			return;

		if (currentExtractPSB == null) 
			return;
		
		while(PSBTakePowerSync > 0)
		{
			float lrSend = Mathf.Min(PSBTakePowerSync, 1.0f);
			NetworkManager.instance.SendInterfaceCommand(
				InterfaceName, InterfaceTakePower, null, null, currentExtractPSB, lrSend);
			PSBTakePowerSync -= lrSend;
		}
		PSBTakePowerSync = 0;

		currentExtractPSB = null;
	}
	
	public static bool GivePower(Player player, PowerStorageBlock psb, float holdPeriod)
	{
		if(player == null)
			Debug.LogError("Error, null Player in GivePower?");
			
		if(psb == null)
			Debug.LogError("Error, null PowerStorageBlock in GivePower?");
			
		// Amount is rate times period, e.g. 0.5 s gives 60 units, then capped by the suit's power
		// for the local player and by the block's spare capacity.
		float lrTransferRate = MANUAL_TRANSFER_RATE * holdPeriod;
		
		// Only the local player's suit is checked and charged; for a remote player on the server,
		// the block's capacity is the only cap.
		if(player == WorldScript.mLocalPlayer)
		{
			if (lrTransferRate > SurvivalPowerPanel.mrSuitPower)
			{
				lrTransferRate = SurvivalPowerPanel.mrSuitPower;
				
				//	If we're the client trying to give away power - complain that there's not enough.
				AudioSpeechManager.instance.PlayLowEnergy();
			}
		}
		
		//	No point transferring more than the PSB has to give.
		if (lrTransferRate > psb.mrPowerSpareCapacity)
			lrTransferRate = psb.mrPowerSpareCapacity;
			
		//	If we know we've got some power to transfer - transfer it.
		if(lrTransferRate > 0)
		{
			if(player == WorldScript.mLocalPlayer)
				SurvivalPowerPanel.mrSuitPower -= lrTransferRate;
				
			psb.mrCurrentPower += lrTransferRate;
			return true;
		}
		
		return false;
	}
	
	public static bool TakePower(Player player, PowerStorageBlock psb, float holdPeriod)
	{
		if(psb == null)
		{
			Debug.LogError("Error, TakePower had a null PSB?");
			return false;
		}
		
		float lrTransferRate = MANUAL_TRANSFER_RATE * holdPeriod;
		
		if(player == WorldScript.mLocalPlayer)
		{
			// Unlike GivePower, a suit without room for the whole amount refuses the transfer
			// outright instead of taking part of it.
			if (lrTransferRate > SurvivalPowerPanel.mrSuitFreeCapacity)
			{
				return false;
			}
		}

		if(player == WorldScript.mLocalPlayer)
		{
			// The tutorial step completes once the suit is above half charge, checked before this
			// transfer is added.
			if (SurvivalPowerPanel.mrSuitPower > SurvivalPowerPanel.mrMaxSuitPower/2 && 
	            		WorldScript.meGameMode == eGameMode.eSurvival && 
				       	SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.GetPowerFromBattery)
				SurvivalPlayerScript.TutorialSectionComplete();
		}
			
		//	No point transferring more than the PSB has remaining
		if (lrTransferRate > psb.mrCurrentPower)
		{
			lrTransferRate = psb.mrCurrentPower;
			
			if(player == WorldScript.mLocalPlayer)
			{
				AudioSpeechManager.instance.PlayLowEnergy();
			}
		}
		
		if(lrTransferRate > 0)
		{
			if(player == WorldScript.mLocalPlayer)
				SurvivalPowerPanel.GivePower(lrTransferRate);
			psb.mrCurrentPower -= lrTransferRate;
			return true;
		}
		
		return false;
	}
	
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) 
	{
		PowerStorageBlock psb = (nic.target as PowerStorageBlock);
		
		//	Clients report held time in steps of at most one second.
		float lrHoldPeriod = Mathf.Clamp(nic.holdPeriod, 0f, 1f);

		switch(nic.command)
		{
			case InterfaceGivePower:
				GivePower(player, psb, lrHoldPeriod);
				break;
				
			case InterfaceTakePower:
				TakePower(player, psb, lrHoldPeriod);
				break;
		}
		
		// The response carries the player's inventory along with the block.
		return new NetworkInterfaceResponse
		{
			entity = psb,
			inventory = player.mInventory
		};
		
	}
}
