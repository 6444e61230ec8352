/*
 * Drives the window for a laser power transmitter, showing its power, its average and maximum
 * transfer rates, the fitted lens and the battery-wait mode. The player can upgrade the lens by
 * clicking its icon, swap it by dragging, or toggle the mode with a button. Every change is
 * applied locally first, marks the window dirty and, on a client, is sent to the server as an
 * interface command. The static HandleNetworkCommand applies these commands on the receiving side
 * and returns the transmitter and player inventory.
 */
using System;
using System.Collections.Generic;
public class EnergyTransmitterWindow : BaseMachineWindow
{
    public const String InterfaceName = "EnergyTransmitterWindow";
    public const String InterfaceUpgradeLens = "UpgradeLens";
    public const String InterfaceToggleMode = "ToggleMode";

    /// <summary>
    /// SpawnWindow sets this flag so the first update fills in the lens and rate labels. Each
    /// change made from this window sets it again.
    /// </summary>
    bool dirty = false;

    public override void SpawnWindow(SegmentEntity targetEntity)
    {
        manager.SetTitle("Energy Transmitter");
        manager.AddPowerBar("power", 0, 5);
        manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "transfer_label", "Average transfer per second:", UnityEngine.Color.white, false, 155, -10);
        manager.AddBigLabel("transfer_rate", string.Empty, UnityEngine.Color.white, 220, 15);
        manager.AddIcon("Lens", "empty", UnityEngine.Color.white, 0, 75);
        manager.AddBigLabel("Lens_name", string.Empty, UnityEngine.Color.white, 60, 65);
        manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "Lens_hint", "Click icon to upgrade", UnityEngine.Color.white, false,170, 90);
        manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "rate_label", "Maximum transfer per second:", UnityEngine.Color.white, false, 0, 155);
        manager.AddBigLabel("rate", string.Empty, UnityEngine.Color.yellow, 185, 155);
        manager.AddBigLabel("mode", String.Empty, UnityEngine.Color.white, 0, 195);
        manager.AddButton("mode_toggle", "Toggle Mode", 195, 195);

        dirty = true;
    }

    /// <summary>
    /// The power bar and average transfer label change constantly, so they are refreshed on every
    /// call. The lens, maximum-rate and mode labels are only rebuilt when the window is dirty.
    /// </summary>
    public override void UpdateMachine(SegmentEntity targetEntity)
    {
        LaserPowerTransmitter transmitter = targetEntity as LaserPowerTransmitter;
        manager.UpdatePowerBar("power", transmitter.mrCurrentPower, transmitter.mrMaxPower);
        manager.UpdateLabel("transfer_rate", transmitter.AveragePowerTransmitted.ToString("N1"), UnityEngine.Color.yellow);
        if (dirty)
        {
            UpdateState(transmitter);
            dirty = false;
        }
    }

    void UpdateState(LaserPowerTransmitter transmitter)
    {
        string lensIcon = "empty";
        string lensName = "No Lens";
        int lensID = transmitter.GetLensID();
        // A negative lens ID is treated as no lens, so the icon stays "empty" and the name shows
        // "No Lens". Otherwise the sprite and name are looked up in the item table by that ID.
        if (lensID >= 0)
        {
            ItemEntry entry = ItemEntry.mEntries[lensID];
            lensIcon = entry.Sprite;
            lensName = entry.Name;
        }
        UnityEngine.Debug.Log("Lens icon: " + lensIcon);
        manager.UpdateIcon("Lens", lensIcon, UnityEngine.Color.white);
        manager.UpdateLabel("Lens_name", lensName, UnityEngine.Color.white);
        // "N1" formats with one decimal place and group separators in the current culture, so
        // 1234.56 is shown as "1,234.6".
        manager.UpdateLabel("rate", transmitter.GetTransferRatePerSecond().ToString("N1"), UnityEngine.Color.yellow);
        manager.UpdateLabel("mode", transmitter.GetModeLabel(), UnityEngine.Color.yellow);
    }

    public override bool ButtonClicked(string name, SegmentEntity targetEntity)
    {
        LaserPowerTransmitter transmitter = targetEntity as LaserPowerTransmitter;
        if(name.Equals("Lens"))
        {
            // The lens upgrade is attempted against the local player. Only when it succeeds does
            // the window play a sound, redraw, and send the new lens ID as the payload.
            if(transmitter.AttemptUpgradeLens(WorldScript.mLocalPlayer))
            {
                AudioHUDManager.instance.Pick();
                dirty = true;

                if (!WorldScript.mbIsServer)
                    NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceUpgradeLens, transmitter.GetLensID().ToString(), null, transmitter);

                UnityEngine.Debug.Log("lens upgraded");
                return true;
            }
        }
        else if(name.Equals("mode_toggle"))
        {
            transmitter.ToggleWaitForBattery();
            AudioHUDManager.instance.Pick();
            dirty = true;

            // The payload is the flag's value after toggling, not a toggle request. The server
            // therefore sets the same value instead of flipping its own copy, so both sides end up
            // agreeing even if they differed before.
            if (!WorldScript.mbIsServer)
                NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceToggleMode, transmitter.mbWaitForAttachedBatteryToBeFull.ToString(), null, transmitter);

            UnityEngine.Debug.Log("laser mode toggled");
            return true;
        }
        return false;
    }

    public override ItemBase GetDragItem(string name, SegmentEntity targetEntity)
    {
        LaserPowerTransmitter transmitter = targetEntity as LaserPowerTransmitter;
        if(name.Equals("Lens"))
        {
            return transmitter.GetLens();
        }
        return null;
    }

    public override bool RemoveItem(string name, ItemBase originalItem, ItemBase swapitem, SegmentEntity targetEntity)
    {
        LaserPowerTransmitter transmitter = targetEntity as LaserPowerTransmitter;
        if(name.Equals("Lens"))
        {
            if (swapitem == null)
            {
                transmitter.SwapLens(null);
                dirty = true;

                if (!WorldScript.mbIsServer)
                    NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceUpgradeLens, transmitter.GetLensID().ToString(), null, transmitter);

                return true;
            }
            if (transmitter.IsValidLens(swapitem))
            {
                ItemStack stack = swapitem as ItemStack;
                // Only a single lens can be swapped in this way; a stack of two or more is refused
                // and the lens stays as it was.
                if (stack.mnAmount > 1)
                {
                    return false;
                }
                transmitter.SwapLens(swapitem);
                dirty = true;

                if (!WorldScript.mbIsServer)
                    NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceUpgradeLens, transmitter.GetLensID().ToString(), null, transmitter);

                return true;
            }
        }
        return false;
    }

    public override void HandleItemDrag(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate, SegmentEntity targetEntity)
    {
        LaserPowerTransmitter transmitter = targetEntity as LaserPowerTransmitter;

        if(name.Equals("Lens"))
        {
            if (!transmitter.IsValidLens(draggedItem))
            {
                return;
            }

            ItemStack draggedStack = draggedItem as ItemStack;
            ItemBase existing = transmitter.GetLens();
            // With a stack of two or more, one lens is taken from the stack by decrementing its
            // count. If a lens is already fitted, the player's inventory must be able to accept it
            // first, or nothing happens.
            if (draggedStack.mnAmount > 1)
            {
                // if there was an existing, make sure there's room for it
                if (existing != null && WorldScript.mLocalPlayer.mInventory.FitItem(existing) == 0)
                {
                    UnityEngine.Debug.Log("Trying to fit stack, but player inventory can't fit replacement Lens");
                    return;
                }
                draggedStack.mnAmount--;
            }
            else
            {
                // For a single item, the drag delegate removes the dragged lens and takes the
                // replaced one. A failed delegate call ends the drag before SwapLens, leaving the
                // transmitter unchanged.
                bool success = dragDelegate(draggedItem, existing);
                if (!success)
                {
                    return;
                }
            }
            transmitter.SwapLens(draggedItem);
            dirty = true;

            if (!WorldScript.mbIsServer)
                NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceUpgradeLens, transmitter.GetLensID().ToString(), null, transmitter);

            InventoryPanelScript.MarkDirty();
        }
    }

    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        LaserPowerTransmitter transmitter = nic.target as LaserPowerTransmitter;

        switch (nic.command)
        {
            case InterfaceUpgradeLens:
            {
                // The payload is the lens ID produced by GetLensID().ToString(), so "-1" reaches
                // NetworkUpgradeLens as -1. A payload that is not an integer makes int.Parse
                // throw.
                int lensId = int.Parse(nic.payload);
                transmitter.NetworkUpgradeLens(lensId);
                break;
            }
            case InterfaceToggleMode:
            {
                bool result;
                // bool.TryParse accepts the "True" or "False" text written by the client. If
                // parsing fails, the mode is left unchanged rather than defaulting to false.
                bool success = bool.TryParse(nic.payload, out result);
                if (success)
                {
                    transmitter.SetWaitForBattery(result);
                }
                break;
            }
            default:
                break;
        }
        
        return new NetworkInterfaceResponse
        {
            entity = transmitter, 
            inventory = player.mInventory
        };
    }        
    
    public override List<HandbookContextEntry> GetContextualHelp(SegmentEntity targetEntity)
    {
        List<HandbookContextEntry> help = new List<HandbookContextEntry>();
        LaserPowerTransmitter liftController = targetEntity as LaserPowerTransmitter;
        help.Add(HandbookContextEntry.Material(750, liftController.mCube, liftController.mValue, "Selected Machine"));
        return help;
    }
}
