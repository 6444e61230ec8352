/*
 * Shows an ore extractor's power, drill state, cutter head and stored ore, and lets the player
 * take that ore. SpawnWindow builds the labels once, and UpdateMachine then refreshes them from
 * the extractor. The power bar and the ore count are refreshed whenever they change, while the
 * status, cutter and ore-type labels are rebuilt only when the dirty flag is set. Clicking the
 * storage icon calls DropStoredOre, which empties the extractor into the player's inventory. On a
 * client, DropStoredOre also sends a command that HandleNetworkCommand runs on the server.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Window for the ore extractor: power, drill state and the stored ore, which a click (or
/// Ctrl+Extract on the popup) hands to the player.
/// </summary>
public class ExtractorMachineWindow : BaseMachineWindow
{
	public const string InterfaceName = "ExtractorMachineWindow";
	public const string InterfaceDropStoredOre = "DropStoredOre";

	/// <summary>
	/// Set when the state, a network update or a pickup means the state, cutter and ore-type labels
	/// must be rebuilt.
	/// </summary>
	bool dirty;
	OreExtractor.eState lastState;
	/// <summary>
	/// Starts at -1 so that the first UpdateMachine always writes the count, even when the
	/// extractor holds 0.
	/// </summary>
	int lastStored = -1;

	public override void SpawnWindow(SegmentEntity targetEntity)
	{
		manager.SetTitle("Ore Extractor");
		manager.AddPowerBar("power", 0, 0);
		manager.AddBigLabel("status", "Searching", Color.white, 0, 60);
		manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "cutter_head", string.Empty, Color.white, false, 0, 90);
		manager.AddHugeLabel("storage_count", "0", Color.white, 5, 150);
		manager.AddIcon("storage_icon", "empty", Color.white, 45, 150);
		manager.AddBigLabel("storage_type", string.Empty, Color.white, 100, 150);
		dirty = true;
		// Both are reset so that a reopened window repaints everything on its first update.
		lastStored = -1;
	}

	public override void UpdateMachine(SegmentEntity targetEntity)
	{
		OreExtractor extractor = targetEntity as OreExtractor;
		manager.UpdatePowerBar("power", extractor.mrCurrentPower, extractor.mrMaxPower);

		if (extractor.meState != lastState || targetEntity.mbNetworkUpdated)
		{
			dirty = true;
			// The flag is cleared here so that one network update causes only one full rebuild.
			targetEntity.mbNetworkUpdated = false;
		}
		if (dirty)
		{
			lastState = extractor.meState;
			// Any state not listed in the switch keeps this white text.
			string status = "Searching for Ore";
			Color color = Color.white;
			switch (extractor.meState)
			{
				case OreExtractor.eState.eMining: status = "Mining"; color = Color.green; break;
				case OreExtractor.eState.eOutOfPower: status = "Out of Power"; color = Color.red; break;
				case OreExtractor.eState.eOutOfStorage: status = "Out of Storage"; color = Color.red; break;
				case OreExtractor.eState.eDrillStuck: status = "Drill Stuck"; color = Color.red; break;
			}
			manager.UpdateLabel("status", status, color);
			// Durability is divided by 10000 and shown as a whole percentage, so 7500 shows as
			// about 75 percent.
			manager.UpdateLabel("cutter_head", string.Format("{0} ({1:P0})", extractor.GetCutterHeadName(), extractor.mnCutterDurability / 10000f), Color.white);

			string icon = "empty";
			string name = string.Empty;
			// Ore type 0 means no ore, so the icon stays "empty" and the name stays blank; ore the
			// player has not researched shows as unknown.
			if (extractor.mnOreType != 0)
			{
				bool known = WorldScript.mLocalPlayer.mResearch.IsKnown(extractor.mnOreType, 0);
				icon = known ? TerrainData.GetIconNameForValue(extractor.mnOreType, 0) : "Unknown";
				name = known ? TerrainData.GetNameForValue(extractor.mnOreType, 0) : "Unknown Material";
			}
			manager.UpdateIcon("storage_icon", icon, Color.white);
			manager.UpdateLabel("storage_type", name, Color.white);
			dirty = false;
		}
		// Runs outside the dirty block, so the count follows every change; grey marks an empty
		// store.
		if (extractor.mnStoredOre != lastStored)
		{
			lastStored = extractor.mnStoredOre;
			manager.UpdateLabel("storage_count", lastStored.ToString(), lastStored == 0 ? Color.grey : Color.white);
		}
	}

	public override bool ButtonClicked(string name, SegmentEntity targetEntity)
	{
		// The && means DropStoredOre runs only for an icon click, and the sound and refresh happen
		// only if ore was handed over.
		if (name.Equals("storage_icon") && DropStoredOre(WorldScript.mLocalPlayer, targetEntity as OreExtractor))
		{
			AudioHUDManager.instance.OrePickup();
			dirty = true;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Gives the stored ore to the player; what the inventory cannot take is dropped at the
	/// extractor. A client also asks the server to do the same.
	/// </summary>
	public static bool DropStoredOre(Player player, OreExtractor extractor)
	{
		// Returns false when there is no extractor, no ore or no ore type, so the caller plays no
		// sound.
		if (extractor == null || extractor.mnStoredOre <= 0 || extractor.mnOreType == 0)
			return false;

		ushort ore = extractor.mnOreType;
		ushort value = TerrainData.GetDefaultValue(ore);
		int amount = extractor.mnStoredOre;
		// The whole amount leaves the extractor here. For example, with 30 stored and room for 20,
		// the inventory takes 20 and the server drops 10 one block above the extractor. A client
		// drops nothing itself.
		extractor.mnStoredOre = 0;

		int stored = player.mInventory.FitItem(ItemManager.SpawnCubeStack(ore, value, amount));
		if (stored < amount && WorldScript.mbIsServer)
			ItemManager.DropNewCubeStack(ore, value, amount - stored, extractor.mnX, extractor.mnY + 1, extractor.mnZ, Vector3.up);

		extractor.MarkDirtyDelayed();
		extractor.RequestImmediateNetworkUpdate();
		// A client has already changed its local copy, and the server repeats the whole transfer
		// for that player.
		if (!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceDropStoredOre, null, null, extractor);
		return true;
	}

	/// <summary>
	/// Runs DropStoredOre for the player who sent the command. The reply carries the extractor and
	/// that player's inventory.
	/// </summary>
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
	{
		OreExtractor extractor = nic.target as OreExtractor;
		if (nic.command == InterfaceDropStoredOre)
			DropStoredOre(player, extractor);

		NetworkInterfaceResponse response = new NetworkInterfaceResponse();
		response.entity = extractor;
		response.inventory = player.mInventory;
		return response;
	}

	public override List<HandbookContextEntry> GetContextualHelp(SegmentEntity targetEntity)
	{
		List<HandbookContextEntry> entries = new List<HandbookContextEntry>();
		OreExtractor extractor = targetEntity as OreExtractor;
		entries.Add(HandbookContextEntry.Material(750, extractor.mCube, extractor.mValue, "Selected Machine"));
		// The output entry is added only for ore the local player has researched, so the handbook
		// does not show unknown ore.
		if (extractor.mnOreType != 0 && WorldScript.mLocalPlayer.mResearch.IsKnown(extractor.mnOreType, 0))
			entries.Add(HandbookContextEntry.Material(641, extractor.mnOreType, 0, "Output of Ore Extractor"));
		return entries;
	}
}
