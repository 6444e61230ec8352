/*
 * Shows an ore extractor motor and its drill: the drill head and motor, a status line, throughput
 * figures, and the stored ore with a radial fill for the next ore. SpawnWindow creates widgets
 * with placeholder text. UpdateMachine repaints the full state only when the drill's operating
 * state changes, a network update arrives or the dirty flag is set, and while mining it refreshes
 * the storage count and next-ore fill on every call. Taking ore by click or drag changes the motor
 * locally and, on a client, sends TakeOres, which HandleNetworkCommand replays with
 * PlayerExtractStoredOre.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MBExtractorMachineWindow : BaseMachineWindow
{
    public const string InterfaceName = "MBExtractorMachineWindow";
    public const string InterfaceTakeOres = "TakeOres";

    /// <summary>
    /// Set when the next UpdateMachine call should run the full UpdateState repaint.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Operating state at the last full repaint; any change triggers another one.
    /// </summary>
    private MBOreExtractorDrill.OperatingState lastState;
    /// <summary>
    /// Last time-until-next-ore value drawn, so the fill is only updated when it changes.
    /// </summary>
    private float lastOreTime;
    private int lastDurability;
    /// <summary>
    /// Last ore count drawn, which lets UpdateMining skip unchanged counts.
    /// </summary>
    private int lastCount;

    public MBExtractorMachineWindow()
    {
        
    }

    public override void SpawnWindow(SegmentEntity targetEntity)
    {
        manager.SetTitle("Trencher Drill");
        manager.AddPowerBar("power", 0, 0);
        manager.AddButton("power_button", "Add Power", 180, 0);

        manager.AddIcon ("cutter_head", "empty", Color.white, 0, 65);
        manager.AddBigLabel ("cutter_head_name", string.Empty, Color.white, 60, 55);

        manager.AddIcon ("drill_motor", "empty", Color.white, 0, 123);
        manager.AddBigLabel ("drill_motor_name", string.Empty, Color.white, 60, 113);
		manager.AddLabel (GenericMachineManager.LabelType.OneLineFullWidth, "drill_motor_speed", "2x speed", Color.white, false, 60, 133);

        manager.AddBigLabel ("status", "Drill Stuck", Color.white, 0, 185);

        manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "utilisation", "100% utilisation", Color.white, false, 170, 155);
		manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "efficiency", "10% efficiency", Color.white, false, 170, 175);
        manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "opm", "8 ore per minute", Color.white, false, 170, 195);
        manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "power_usage", "3 per sec", Color.white, false, 170, 215);

        manager.AddHugeLabel("storage_count", "99", UnityEngine.Color.white, 5, 274);
        manager.AddIcon("storage_icon", "Copper Ore", UnityEngine.Color.white, 45, 274);
        manager.AddRadialFillIcon("storage_next_icon", "Copper Ore", 1.0f, UnityEngine.Color.white, 45, 274);
        manager.AddBigLabel ("storage_type", "Copper Ore", Color.white, 100, 274);
        manager.AddLabel (GenericMachineManager.LabelType.OneLineFullWidth, "storage_hint", "Click icon to retrieve", Color.white, false, 170, 298);
        dirty = true;
        // These seeds match the placeholders: 30 is the full-fill divisor used in UpdateMining,
        // and 99 matches the "99" storage text, so any other real count is drawn on the first
        // update.
        lastOreTime = 30;
        lastDurability = 10000;
        lastCount = 99;
    }
    
    /// <summary>
    /// While the drill is not yet attached, this only keeps dirty set, so the full repaint happens
    /// on the first call after it appears. The network-updated flag is consumed here by clearing
    /// it.
    /// </summary>
    public override void UpdateMachine(SegmentEntity targetEntity)
    {
        MBOreExtractorMotor motor = targetEntity as MBOreExtractorMotor;
        if (motor.mDrill == null)
        {
            // Still loading. Update display to show.
            dirty = true;
            return;
        }
        manager.UpdatePowerBar("power", motor.mrCurrentPower, motor.mrMaxPower);
        if (motor.mDrill.mOperatingState != lastState)
        {
            dirty = true;
        }
        if (targetEntity.mbNetworkUpdated)
        {
            dirty = true;
            targetEntity.mbNetworkUpdated = false;
        }
        if (dirty)
        {
            UpdateState (motor);
            dirty = false;
        }
        // The mining refresh runs after any full repaint, on every call while the drill is in the
        // Mining state.
        if (motor.mDrill.mOperatingState == MBOreExtractorDrill.OperatingState.Mining)
        {
            UpdateMining (motor);
        }
    }

    private void UpdateState(MBOreExtractorMotor motor)
    {
        // Recorded first so that UpdateMachine sees the state as drawn, even though the rest of
        // this method repaints from live values.
        lastState = motor.mDrill.mOperatingState;

        string buttonIcon, buttonName;
        motor.mDrill.GetDisplayValues (out buttonName, out buttonIcon);
        manager.UpdateIcon ("cutter_head", buttonIcon, UnityEngine.Color.white);
        manager.UpdateLabel("cutter_head_name", buttonName, UnityEngine.Color.white);

        motor.GetDisplayValues (out buttonName, out buttonIcon);
        manager.UpdateIcon ("drill_motor", buttonIcon, UnityEngine.Color.white);
        manager.UpdateLabel("drill_motor_name", buttonName, UnityEngine.Color.white);

        float speed = motor.mDrill.GetSpeedFactor ();
        string labelString = speed.ToString ("F2") + "x speed";
        manager.UpdateLabel ("drill_motor_speed", labelString, UnityEngine.Color.white);

        string buttonString = "Idle";
        UnityEngine.Color buttonColor = UnityEngine.Color.white;
        switch (motor.mDrill.mOperatingState) {
        case MBOreExtractorDrill.OperatingState.DrillStuck:
            buttonString = "Drill Stuck";
            buttonColor = UnityEngine.Color.red;
            break;
        case MBOreExtractorDrill.OperatingState.NoOreFound:
            buttonString = "No Ore Found";
            break;
        case MBOreExtractorDrill.OperatingState.Mining:
            // While mining, the status text follows the dig phase and the colour is always green;
            // unlisted phases read Idling.
            switch (motor.mDrill.mDigPhase) {
            case MBOreExtractorDrill.DigPhase.Clearing:
                buttonString = "Clearing";
                break;
            case MBOreExtractorDrill.DigPhase.Scanning:
                buttonString = "Scanning";
                break;
            case MBOreExtractorDrill.DigPhase.Digging:
                buttonString = "Mining";
                break;
            default:
				buttonString = "Idling";
                break;
            }
            buttonColor = UnityEngine.Color.green;
            break;
        case MBOreExtractorDrill.OperatingState.OutOfPower:
            buttonString = "Out of Power";
            buttonColor = UnityEngine.Color.red;
            break;
        case MBOreExtractorDrill.OperatingState.OutOfStorage:
            buttonString = "Out of Storage";
            buttonColor = UnityEngine.Color.red;
            break;
        }
        manager.UpdateLabel ("status", buttonString, buttonColor);

        // Utilisation is the face count out of nine, shown as a whole percent; 6 faces give 0.667,
        // displayed as about 67 percent.
        manager.UpdateLabel ("utilisation", string.Format ("{0:P0} utilisation", motor.mDrill.mnFaceCount / 9f), UnityEngine.Color.white);
        manager.UpdateLabel ("efficiency", string.Format ("{0:P0} efficiency", motor.mDrill.mrEfficiency), UnityEngine.Color.white);
        // Ore per minute is the drill rate times the face count, doubled; a rate of 2 with 6 faces
        // shows 24.
        int rate = motor.mDrill.mnDrillRate * motor.mDrill.mnFaceCount;
        int opm = (int)(rate * 2f);
        manager.UpdateLabel ("opm", string.Format ("{0} ore per minute", opm), UnityEngine.Color.white);

        // Displayed power use is halved by easy power, so it matches what the motor actually draws
        // on this setting.
        float mrPower = motor.mrPowerUsePerSecond * (DifficultySettings.mbEasyPower ? 0.5f : 1f);
        manager.UpdateLabel ("power_usage", string.Format ("{0} power per second", mrPower.ToString ("N2")), UnityEngine.Color.white);

        string icon = "empty";
        string name = string.Empty;
        // An ore type of 0 means no ore is set: the type label is cleared and the icon stays
        // "empty". An ore the local player has not researched is shown as unknown instead of its
        // real name.
        if (motor.mOreType != 0)
        {
            icon = TerrainData.GetIconNameForValue(motor.mOreType, 0);
            name = TerrainData.GetNameForValue(motor.mOreType, 0);
            if (!WorldScript.mLocalPlayer.mResearch.IsKnown(motor.mOreType, 0))
            {
                icon = "Unknown";
                name = "Unknown Material";
            }
            manager.UpdateLabel ("storage_type", name, UnityEngine.Color.white);
        }
        else
        {
            manager.UpdateLabel ("storage_type", string.Empty, UnityEngine.Color.white);
        }

        // While mining, the base icon is greyed with the coloured radial icon over it, and
        // UpdateMining keeps the count current. Otherwise the overlay is emptied and the count is
        // written here.
        if (motor.mDrill.mOperatingState == MBOreExtractorDrill.OperatingState.Mining)
        {
            manager.UpdateIcon("storage_icon", icon, UnityEngine.Color.grey);
            manager.UpdateIcon("storage_next_icon", icon, UnityEngine.Color.white);
        }
        else
        {
            manager.UpdateIcon("storage_icon", icon, UnityEngine.Color.white);
            manager.UpdateIcon("storage_next_icon", "empty", UnityEngine.Color.white);
            lastCount = motor.mnOreCount;
            UnityEngine.Color iconColor = UnityEngine.Color.white;
            if (lastCount == 0)
            {
                iconColor = UnityEngine.Color.grey;
            }
            // The custom format prints nothing for zero and pads to width 2, so 7 shows as " 7"
            // and an empty store shows as blank, in grey.
            manager.UpdateLabel("storage_count", string.Format ("{0,2:####}", lastCount), iconColor);
        }
    }

    /// <summary>
    /// The fill is the remaining time divided by 30, so 15 gives half fill. The "##" count format
    /// also blanks a count of zero.
    /// </summary>
    private void UpdateMining(MBOreExtractorMotor motor)
    {
        if (motor.mDrill.mrTimeUntilNextOre != lastOreTime)
        {
            lastOreTime = motor.mDrill.mrTimeUntilNextOre;
            float fill = lastOreTime / 30f;
            manager.UpdateIconFill("storage_next_icon", fill);
        }
        
        if (motor.mnOreCount != lastCount)
        {
            lastCount = motor.mnOreCount;
            UnityEngine.Color iconColor = UnityEngine.Color.white;
            if (lastCount == 0)
            {
                iconColor = UnityEngine.Color.grey;
            }
            manager.UpdateLabel ("storage_count", string.Format ("{0,2:##}", lastCount), iconColor);
        }
    }

    /// <summary>
    /// Clicking the stored ore gives it to the local player. On success a client forwards TakeOres,
    /// and dirty is set so the next update repaints the storage. Failed extractions and other names
    /// return false.
    /// </summary>
    public override bool ButtonClicked(string name, SegmentEntity targetEntity)
    {
        MBOreExtractorMotor motor = targetEntity as MBOreExtractorMotor;
        if (name.Equals("storage_icon"))
        {
            if (motor.PlayerExtractStoredOre(WorldScript.mLocalPlayer))
            {
                AudioHUDManager.instance.OrePickup();
				Achievements.instance.UnlockAchievement (Achievements.eAchievements.eExtractedOre, false);
                if (!WorldScript.mbIsServer)
                {
                    NetworkManager.instance.SendInterfaceCommand(MBExtractorMachineWindow.InterfaceName, MBExtractorMachineWindow.InterfaceTakeOres, null, null, motor);
                }
                dirty = true;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Dragging from the storage icon picks up the motor's stored ore; no other widget yields an
    /// item.
    /// </summary>
    public override ItemBase GetDragItem(string name, SegmentEntity targetEntity)
    {
        MBOreExtractorMotor motor = targetEntity as MBOreExtractorMotor;
        if (name.Equals("storage_icon"))
        {
            return motor.GetStoredOre();
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Completes a drag out of storage. A swap is refused; otherwise the stored ore is cleared
    /// locally, since the dragged item already carries it. A client still sends TakeOres, which the
    /// receiving side handles with PlayerExtractStoredOre for the sender.
    /// </summary>
    public override bool RemoveItem(string name, ItemBase originalItem, ItemBase swapitem, SegmentEntity targetEntity)
    {
        MBOreExtractorMotor motor = targetEntity as MBOreExtractorMotor;
        if (name.Equals("storage_icon"))
        {
            if (swapitem != null)
            {
                return false;
            }
            motor.ClearStoredOre();
            if (!WorldScript.mbIsServer)
            {
                NetworkManager.instance.SendInterfaceCommand(MBExtractorMachineWindow.InterfaceName, MBExtractorMachineWindow.InterfaceTakeOres, null, null, motor);
            }
            Achievements.instance.UnlockAchievement (Achievements.eAchievements.eExtractedOre, false);
            dirty = true;
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Items dropped onto this window have no effect.
    /// </summary>
    public override void HandleItemDrag(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate, SegmentEntity targetEntity)
    {
    }

    /// <summary>
    /// Only TakeOres is handled, and its result is ignored. The response always carries the motor
    /// and the sending player's inventory.
    /// </summary>
    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        MBOreExtractorMotor motor = nic.target as MBOreExtractorMotor;
        switch (nic.command)
        {
            case InterfaceTakeOres:
                motor.PlayerExtractStoredOre(player);
                break;
        }

        NetworkInterfaceResponse response = new NetworkInterfaceResponse();
        response.entity = motor;
        response.inventory = player.mInventory;
        return response;
    }
    /// <summary>
    /// The ore output entry is added only when an ore type is set. Both that entry and the
    /// unknown-materials guide use 641, so one of the two appears.
    /// </summary>
    public override List<HandbookContextEntry> GetContextualHelp(SegmentEntity targetEntity)
    {
        List<HandbookContextEntry> messages = new List<HandbookContextEntry>();
        MBOreExtractorMotor motor = targetEntity as MBOreExtractorMotor;
        messages.Add(HandbookContextEntry.Material(750, 600, 13, "Selected Machine"));

        ushort material = motor.mOreType;
        if (material != 0)
        {
            if (WorldScript.mLocalPlayer.mResearch.IsKnown(material, 0))
            {
                messages.Add(HandbookContextEntry.Material(641, material, 0, "Output of Ore Extractor"));
            }
            else
            {
                messages.Add(HandbookContextEntry.Guide(641, "unknown materials"));
            }
        }
        return messages;
    }
}
