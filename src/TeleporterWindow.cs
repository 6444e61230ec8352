/*
 * Drives the teleporter machine window: a power bar, a single Marker slot holding the destination
 * marker item, its name and stored coordinates, and the teleport cost. Every marker change,
 * whether by click, drag or removal, goes through SwapMarker on the teleporter and sets dirty so
 * that the next UpdateMachine redraws the marker fields. On a client it also sends a ChangeMarker
 * command, which HandleNetworkCommand replays through SwapMarker. The power bar is refreshed on
 * every update regardless of dirty.
 */
using UnityEngine;
using System.Collections.Generic;

public class TeleporterWindow : BaseMachineWindow
{

	public const string InterfaceName = "TeleporterWindow";
	public const string InterfaceChangeMarker = "ChangeMarker";

	/// <summary>
	/// Per-window flag; SpawnWindow sets it so the first UpdateMachine fills in the marker fields.
	/// </summary>
	bool dirty = false;

	public TeleporterWindow() {
	}

	public override void SpawnWindow(SegmentEntity targetEntity)
	{
		manager.SetTitle("Teleporter");

		manager.AddPowerBar("power", 0, 5);


		manager.AddIcon("Marker", "empty", Color.white, 0, 75);
		manager.AddBigLabel("MarkerName", string.Empty, Color.white, 60, 65);
		manager.AddBigLabel("Coords", string.Empty, Color.white, 60, 95);

		manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "CostLabel", "Power Cost:", Color.white, false, 0, 195);
		manager.AddBigLabel("Cost", string.Empty, Color.yellow, 195, 195);

		dirty = true;
	}


	public override void UpdateMachine(SegmentEntity targetEntity) {
		
		Teleporter teleporter = (Teleporter)targetEntity;	

		manager.UpdatePowerBar("power", teleporter.mrCurrentPower, teleporter.mrMaxPower);

		if (dirty) {
			UpdateState(teleporter);
			dirty = false;
		}
	}


	void UpdateState(Teleporter teleporter) {

		// The defaults describe an empty slot and are overwritten only when a marker is present.
		string markerSprite = "empty";
		string markerName = string.Empty;
		string coords = "No Marker";
		string cost = string.Empty;
		Color markerColor = Color.white;
		Color costColor = Color.yellow;

		ItemLocation marker = teleporter.mTargetMarker;
		if (marker != null) {
			ItemEntry entry = ItemEntry.mEntries[marker.mnItemID];
			
			markerSprite = entry.Sprite;
			markerName = entry.Name;
			
			// A zero X coordinate counts as a marker with no stored location, shown in red with no
			// cost.
			if (marker.mLocX != 0L) {
				// The same constant is subtracted from each axis before display, and N0 adds
				// thousands separators.
				coords = string.Format("X:{0:N0} Y:{1:N0} Z:{2:N0}", marker.mLocX-4611686017890516992L, marker.mLocY-4611686017890516992L, marker.mLocZ-4611686017890516992L);
				markerColor = Color.yellow;
				cost = teleporter.mrTeleportCost.ToString();
				// The cost turns green when current power covers it, otherwise it stays yellow.
				if (teleporter.mrTeleportCost <= teleporter.mrCurrentPower) {
					costColor = Color.green;
				}
			}
			else {
				coords = "No location stored";
				markerColor = Color.red;
			}
		}

		manager.UpdateIcon("Marker", markerSprite, Color.white);
		manager.UpdateLabel("MarkerName", markerName, Color.white);
		manager.UpdateLabel("Coords", coords, markerColor);
		manager.UpdateLabel("Cost", cost, costColor);
	}

	public override bool ButtonClicked(string name, SegmentEntity targetEntity) {

		Teleporter teleporter = (Teleporter)targetEntity;

		if (name.Equals("Marker")) {
			// An empty slot tries to pull a marker from the local player; a filled slot returns
			// its marker only if the inventory has room for it.
			if (teleporter.mTargetMarker == null && teleporter.AttemptFetchMarker(WorldScript.mLocalPlayer)) {
				AudioHUDManager.instance.Pick();
				dirty = true;
				if (!WorldScript.mbIsServer) {
					NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceChangeMarker, teleporter.TargetToString(), teleporter.mTargetMarker, teleporter);
				}
				Debug.Log("marker installed");
				return true;
			}
			else if (teleporter.mTargetMarker != null && WorldScript.mLocalPlayer.mInventory.FitItem(teleporter.mTargetMarker) > 0) {
				teleporter.SwapMarker(null);
				AudioHUDManager.instance.Pick();
				dirty = true;
				if (!WorldScript.mbIsServer) {
					NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceChangeMarker, null, teleporter.mTargetMarker, teleporter);
				}
				Debug.Log("marker removed");
				return true;
			}
		}

		return false;
	}


	public override ItemBase GetDragItem(string name, SegmentEntity targetEntity) 
	{
		Teleporter teleporter = (Teleporter)targetEntity;
		if (name.Equals("Marker")) {
			return teleporter.mTargetMarker;
		}
		return null;
	}

	public override bool RemoveItem(string name, ItemBase originalItem, ItemBase swapitem, SegmentEntity targetEntity) 
	{
		Teleporter teleporter = (Teleporter)targetEntity;
		if (name.Equals("Marker")) {
			if (swapitem == null) {
				teleporter.SwapMarker(null);
				dirty = true;
				
				if (!WorldScript.mbIsServer) {
					NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceChangeMarker, teleporter.TargetToString(), null, teleporter);
				}
				return true;
			}
			else if (teleporter.IsValidMarker(swapitem)) {
				ItemStack itemStack = swapitem as ItemStack;
				// Only a single marker can be swapped in; a stack of more than one is refused.
				if (itemStack != null && itemStack.mnAmount > 1) {
					return false;
				}
				teleporter.SwapMarker(swapitem);
				dirty = true;
				if (!WorldScript.mbIsServer) {
					NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceChangeMarker, null, teleporter.mTargetMarker, teleporter);
				}
				return true;
			}
		}

		return false;
	}

	public override void HandleItemDrag(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate, SegmentEntity targetEntity)
	{
		Teleporter teleporter = (Teleporter)targetEntity;
		if (name.Equals("Marker")) {
			if (!teleporter.IsValidMarker(draggedItem)) {
				return;
			}

			ItemBase targetItem = teleporter.mTargetMarker;
			// An invalid marker or a refused delegate leaves both the teleporter and the inventory
			// untouched.
			if (!dragDelegate(draggedItem, targetItem)) {
				return;
			}
			
			teleporter.SwapMarker(draggedItem);
			dirty = true;

			if (!WorldScript.mbIsServer) {
				NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceChangeMarker, null, teleporter.mTargetMarker, teleporter);
			}
			
			InventoryPanelScript.MarkDirty();
		}
	}

	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
	{
		Teleporter teleporter = (Teleporter)nic.target;
		switch (nic.command)
		{
		case InterfaceChangeMarker:
			// The receiver applies the item carried in itemContext; the payload string is not read
			// here.
			teleporter.SwapMarker(nic.itemContext);
			break;
		}
		// The response returns both the teleporter and the player's inventory.
		return new NetworkInterfaceResponse
		{
			entity = teleporter,
			inventory = player.mInventory,
		};

	}

	public override List<HandbookContextEntry> GetContextualHelp(SegmentEntity targetEntity) {
		List<HandbookContextEntry> toReturn = new List<HandbookContextEntry>();

		Teleporter teleporter = (Teleporter)targetEntity;

		// The help lists only the machine itself.
		toReturn.Add(HandbookContextEntry.Material(750, teleporter.mCube, teleporter.mValue, "Selected Machine"));

		return toReturn;
	}
}
