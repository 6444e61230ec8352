/*
 * Backs the in-game window for a cargo lift controller: it shows the machine's power and lift slot
 * and lets the player add, remove or swap the lift item by dragging. The UI callbacks change the
 * controller locally, set the dirty flag so the next UpdateMachine redraws, and on a client also
 * send an interface command. The server replays that command through the static
 * HandleNetworkCommand, which calls the same controller methods and returns the entity with the
 * player's inventory.
 */
using System;
using System.Collections.Generic;
public class CargoLiftControllerWindow : BaseMachineWindow
{
    public const string InterfaceName = "CargoLiftControllerWindow";
    public const string InterfaceSwapCargoLift = "SwapCargoLift";
    public const string InterfaceToggleLoadMode = "ToggleLoadMode";
    public const string InterfaceToggleLoadOrder = "ToggleLoadOrder";

    public const string IconLift = "icon_lift";

    /// <summary>
    /// Set when the window's displayed state may be stale. SpawnWindow sets it so the first
    /// UpdateMachine after opening always redraws, and UpdateMachine clears it after redrawing.
    /// </summary>
    bool dirty = false;
    CargoLiftController.OperatingState lastState;

    public override void SpawnWindow(SegmentEntity targetEntity)
    {
        manager.SetTitle("Cargo Lift Controller");
        manager.AddPowerBar("power", 0, 0);
        manager.AddButton("power_button", "Add Power", 180, 0);
        manager.AddIcon(IconLift, "empty", UnityEngine.Color.white, 0, 65);
        manager.AddBigLabel("icon_lift_name", string.Empty, UnityEngine.Color.white, 60, 55);
        manager.AddBigLabel("status", "Drill Stuck", UnityEngine.Color.white, 0, 185);

        dirty = true;
    }

    /// <summary>
    /// Called repeatedly while the window is open. The power bar is refreshed on every call, while
    /// UpdateState runs only when something has marked the window dirty.
    /// </summary>
    public override void UpdateMachine(SegmentEntity targetEntity)
    {
        CargoLiftController controller = targetEntity as CargoLiftController;
        manager.UpdatePowerBar("power", controller.mrCurrentPower, controller.mrMaxPower);

        // A change in the controller's operating state compared with lastState is one trigger for
        // a redraw.
        if (controller.mOperatingState != lastState)
        {
            dirty = true;
        }

        // The entity's network-updated flag is cleared as soon as it is read, so one network
        // update causes exactly one redraw.
        if (targetEntity.mbNetworkUpdated)
        {
            dirty = true;
            targetEntity.mbNetworkUpdated = false;
        }

        if (dirty)
        {
            UpdateState(controller);

            dirty = false;
        }
    }

    void UpdateState(CargoLiftController controller)
    {
    }

    /// <summary>
    /// Hands the currently fitted lift to the drag system so the player can pull it out of the
    /// slot; any other element yields null and cannot be dragged.
    /// </summary>
    public override ItemBase GetDragItem(string name, SegmentEntity targetEntity)
    {
        CargoLiftController liftController = targetEntity as CargoLiftController;

        if (name.Equals(IconLift))
        {
            return liftController.GetLift();
        }
        return null;
    }

    public override bool RemoveItem(string name, ItemBase originalItem, ItemBase swapitem, SegmentEntity targetEntity)
    {
        CargoLiftController liftController = targetEntity as CargoLiftController;

        if (name.Equals(IconLift))
        {
            // A null swap item means the player took the lift out without replacing it, so the
            // slot is emptied and the server is told to do the same with a null item.
            if (swapitem == null)
            {
                liftController.SwapLift(null);
                dirty = true;

                if (!WorldScript.mbIsServer)
                    NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSwapCargoLift, null, null, liftController);

                return true;
            }
            if (liftController.IsValidLift(swapitem))
            {
                ItemStack stack = swapitem as ItemStack;
                // Only a single lift is accepted as a swap; a stack of two or more is refused and
                // nothing changes.
                if (stack.mnAmount > 1)
                {
                    return false;
                }
                liftController.SwapLift(swapitem);
                dirty = true;

                if (!WorldScript.mbIsServer)
                    NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSwapCargoLift, null, swapitem, liftController);

                return true;
            }
        }
        return false;
    }
    
    public override void HandleItemDrag(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate, SegmentEntity targetEntity)
    {
        CargoLiftController liftController = targetEntity as CargoLiftController;
        if (name.Equals(IconLift))
        {
            if (!liftController.IsValidLift(draggedItem))
            {
                return;
            }

            ItemStack draggedStack = draggedItem as ItemStack;
            ItemBase existing = liftController.GetLift();
            // With a stack of two or more, the lift is installed by taking one off the dragged
            // stack. The old lift must first be accepted by the player's inventory, or the whole
            // drag is abandoned.
            if (draggedStack.mnAmount > 1)
            {
                // if there was an existing, make sure there's room for it
                if (existing != null && WorldScript.mLocalPlayer.mInventory.FitItem(existing) == 0)
                {
                    UnityEngine.Debug.Log("Trying to fit stack, but player inventory can't fit replacement motor");
                    return;
                }
                draggedStack.mnAmount--;
            }
            else
            {
                // For a single item, the drag system's delegate removes the dragged item and takes
                // back the existing lift. If it reports failure, the method returns before the
                // controller is touched.
                bool success = dragDelegate(draggedItem, existing);
                if (!success)
                {
                    return;
                }
            }
            liftController.SwapLift(draggedItem);
            dirty = true;
            InventoryPanelScript.MarkDirty();


            if (!WorldScript.mbIsServer)
                NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSwapCargoLift, null, draggedItem, liftController);
        }
    }

    /// <summary>
    /// Runs on the receiving side for commands sent by this window. The swap command carries the
    /// new lift, or null to empty the slot, in itemContext; the load-mode command passes its
    /// payload string straight to ToggleLoadMode.
    /// </summary>
    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        CargoLiftController liftController = nic.target as CargoLiftController;

        switch (nic.command)
        {
            case InterfaceToggleLoadMode:
                liftController.ToggleLoadMode(nic.payload);
                break;
            case InterfaceToggleLoadOrder:
                liftController.ToggleLoadOrder();
                break;
            case InterfaceSwapCargoLift:
            {
                liftController.SwapLift(nic.itemContext);
                break;
            }
            default:
                break;
        }

        return new NetworkInterfaceResponse
        {
            entity = liftController,
            inventory = player.mInventory
        };
    }    
    
    public override List<HandbookContextEntry> GetContextualHelp(SegmentEntity targetEntity)
    {
        List<HandbookContextEntry> help = new List<HandbookContextEntry>();
        CargoLiftController liftController = targetEntity as CargoLiftController;
        help.Add(HandbookContextEntry.Material(750, liftController.mCube, liftController.mValue, "Selected Machine"));
        return help;
    }
}
