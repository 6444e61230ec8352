using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// A player's 10 x 8 grid of items, indexed [x, y]. The server keeps it in a managed file in the
/// player's folder; a client fills it from the server's packet and then calls MarkClientReady.
/// Stacks are kept within their maximum stack size when items are added through AddItem/FitItem.
/// </summary>
public class PlayerInventory : IEnumerable<ItemBase>
{
	public const int WIDTH = 10;
	public const int HEIGHT = 8;
	public const int VERSION = 0;
	public const string INVENTORY_FILE = "inventory.dat";

	/// <summary>
	/// Set by VerifySuitUpgrades for the local player only.
	/// </summary>
	public static bool mbPlayerHasMK2BuildGun;

	public ItemBase[,] maItemInventory = new ItemBase[WIDTH, HEIGHT];
	public Player mPlayer;
	public bool mbReady;

	IFCFileHandler mFile;

	public PlayerInventory(Player player)
	{
		mPlayer = player;

		// Only the server owns the file; on a client mFile stays null.
		if (WorldScript.mbIsServer)
		{
			string file = mPlayer.mSettings.GetPlayerDirectory() + Path.DirectorySeparatorChar + INVENTORY_FILE;
			mFile = WorldScript.instance.mDiskThread.RegisterManagedFile(WriteFileData, ReadFileData, ConvertPlayerDirectory, file);
		}
	}

	#region file and readiness

	void ConvertPlayerDirectory()
	{
		mPlayer.mSettings.CheckAndCreatePlayerDirectory();
	}

	public void RequestLoad()
	{
		if (!WorldScript.mbIsServer)
			throw new AssertException("PlayerInventory RequestLoad should not be called on a client!");
		mFile.RequestLoad();
	}

	/// <summary>
	/// Any status but NotLoaded counts as ready; a missing or broken file leaves the inventory
	/// empty.
	/// </summary>
	public bool CheckReady()
	{
		if (!WorldScript.mbIsServer || mbReady)
			return mbReady;

		mbReady = mFile.LoadStatus != FCFileLoadStatus.NotLoaded;
		if (mbReady)
		{
			mFile.MarkReady();
			VerifySuitUpgrades();
		}
		return mbReady;
	}

	public void MarkClientReady()
	{
		if (WorldScript.mbIsServer)
			throw new AssertException("PlayerInventory MarkClientReady should not be called on the server!");
		mbReady = true;
		VerifySuitUpgrades();
		MarkEverythingDirty();
	}

	public void MarkDirty()
	{
		if (mFile != null)
			mFile.MarkDirty();
	}

	/// <summary>
	/// Also refreshes the local player's inventory panel and hotbars.
	/// </summary>
	public void MarkEverythingDirty()
	{
		MarkDirty();
		if (mPlayer == WorldScript.mLocalPlayer)
		{
			InventoryPanelScript.MarkDirty();
			HotBarManager.MarkAsDirty();
		}
	}

	public void CleanUp()
	{
		if (WorldScript.mbIsServer && mFile != null)
		{
			// Marking dirty first gets the final contents written before deregistration.
			mFile.MarkDirty();
			mFile.FlagForDeregistration();
		}
	}

	bool WriteFileData(BinaryWriter writer)
	{
		writer.Write(VERSION);
		lock (maItemInventory)
		{
			for (int y = 0; y < HEIGHT; y++)
				for (int x = 0; x < WIDTH; x++)
					ItemFile.SerialiseItem(maItemInventory[x, y], writer);
		}
		return true;
	}

	FCFileLoadAttemptResult ReadFileData(BinaryReader reader, bool isBackup)
	{
		int version = reader.ReadInt32();
		if (version > VERSION)
			throw new AssertException("PlayerInventory file version " + version + " is newer than " + VERSION);

		lock (maItemInventory)
		{
			for (int y = 0; y < HEIGHT; y++)
				for (int x = 0; x < WIDTH; x++)
					maItemInventory[x, y] = ItemFile.DeserialiseItem(reader);
		}
		return FCFileLoadAttemptResult.Successful;
	}

	#endregion

	#region slots

	public ItemBase GetItemAt(int x, int y)
	{
		return maItemInventory[x, y];
	}

	public void AddItemAt(int x, int y, ItemBase item)
	{
		maItemInventory[x, y] = item;
		MarkDirty();
	}

	public void RemoveItemAt(int x, int y)
	{
		maItemInventory[x, y] = null;
		MarkDirty();
	}

	public void ClearInventory()
	{
		lock (maItemInventory)
			System.Array.Clear(maItemInventory, 0, maItemInventory.Length);
		VerifySuitUpgrades();
		MarkEverythingDirty();
	}

	public int CountFreeSlots()
	{
		int free = 0;
		foreach (ItemBase item in maItemInventory)
			if (item == null)
				free++;
		return free;
	}

	/// <summary>
	/// Row by row, the order the inventory panel shows; empty slots are skipped.
	/// </summary>
	public IEnumerator<ItemBase> GetEnumerator()
	{
		for (int y = 0; y < HEIGHT; y++)
			for (int x = 0; x < WIDTH; x++)
				if (maItemInventory[x, y] != null)
					yield return maItemInventory[x, y];
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	#endregion

	#region adding

	static bool IsStackable(ItemBase item)
	{
		return item.mType == ItemType.ItemStack || item.mType == ItemType.ItemCubeStack;
	}

	static int MaxStack(ItemBase item)
	{
		return Mathf.Max(1, ItemManager.GetMaxStackSize(item));
	}

	/// <summary>
	/// How many units of the item the inventory has room for, counting space left in matching
	/// stacks and in empty slots.
	/// </summary>
	int GetRoomFor(ItemBase item)
	{
		if (!IsStackable(item))
			return CountFreeSlots();

		int max = MaxStack(item);
		int room = 0;
		foreach (ItemBase slot in maItemInventory)
		{
			if (slot == null)
				room += max;
			else if (ItemManager.AreItemsTheSame(slot, item))
				room += Mathf.Max(0, max - ItemManager.GetCurrentStackSize(slot));
		}
		return room;
	}

	public bool CanFit(ItemBase item)
	{
		if (item == null)
			return true;
		return GetRoomFor(item) >= ItemManager.GetCurrentStackSize(item);
	}

	/// <summary>
	/// Stores as much of the item as fits, topping up matching stacks first and then filling empty
	/// slots; returns the number of units stored. The given item is left as it is; empty slots get
	/// copies for stacks and the item itself otherwise.
	/// </summary>
	public int FitItem(ItemBase item)
	{
		if (item == null)
			return 0;

		int stored = 0;
		lock (maItemInventory)
		{
			if (!IsStackable(item))
			{
				if (!PutInFreeSlot(item))
					return 0;
				stored = 1;
			}
			else
			{
				int remaining = ItemManager.GetCurrentStackSize(item);
				int max = MaxStack(item);
				for (int y = 0; y < HEIGHT && remaining > 0; y++)
				{
					for (int x = 0; x < WIDTH && remaining > 0; x++)
					{
						ItemBase slot = maItemInventory[x, y];
						if (slot == null || !ItemManager.AreItemsTheSame(slot, item))
							continue;
						int move = Mathf.Min(remaining, max - ItemManager.GetCurrentStackSize(slot));
						if (move <= 0)
							continue;
						ItemManager.SetItemCount(slot, ItemManager.GetCurrentStackSize(slot) + move);
						remaining -= move;
						stored += move;
					}
				}
				while (remaining > 0)
				{
					ItemBase part = ItemManager.CloneItem(item);
					int move = Mathf.Min(remaining, max);
					ItemManager.SetItemCount(part, move);
					if (!PutInFreeSlot(part))
						break;
					remaining -= move;
					stored += move;
				}
			}
		}

		if (stored > 0)
		{
			if (item.mType != ItemType.ItemCubeStack && ItemEntry.mEntries != null && item.mnItemID >= 0 &&
			    item.mnItemID < ItemEntry.mEntries.Length && ItemEntry.mEntries[item.mnItemID] != null &&
			    ItemEntry.mEntries[item.mnItemID].SuitUpgrade != SuitUpgradeEnum.None)
				VerifySuitUpgrades();
			MarkEverythingDirty();
		}
		return stored;
	}

	bool PutInFreeSlot(ItemBase item)
	{
		for (int y = 0; y < HEIGHT; y++)
		{
			for (int x = 0; x < WIDTH; x++)
			{
				if (maItemInventory[x, y] == null)
				{
					maItemInventory[x, y] = item;
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// All or nothing: the item is stored whole or the inventory is left unchanged.
	/// </summary>
	public bool AddItem(ItemBase item)
	{
		if (item == null)
			return true;
		lock (maItemInventory)
		{
			if (!CanFit(item))
				return false;
			FitItem(item);
		}
		return true;
	}

	public bool CollectValue(ushort cubeType, ushort cubeValue, int amount)
	{
		return AddItem(ItemManager.SpawnCubeStack(cubeType, cubeValue, amount));
	}

	#endregion

	#region counting and finding

	static bool IsTool(ItemBase item)
	{
		return item.mType == ItemType.ItemDurability || item.mType == ItemType.ItemCharge;
	}

	/// <summary>
	/// With keepStacks the largest single stack is returned instead of the total; excludeActiveTools
	/// leaves out tools (durability and charge items).
	/// </summary>
	public int GetItemCount(int itemID, bool keepStacks = false, bool excludeActiveTools = false)
	{
		int count = 0;
		foreach (ItemBase item in this)
		{
			if (item.mnItemID != itemID || item.mType == ItemType.ItemCubeStack)
				continue;
			if (excludeActiveTools && IsTool(item))
				continue;
			int size = ItemManager.GetCurrentStackSize(item);
			count = keepStacks ? Mathf.Max(count, size) : count + size;
		}
		return count;
	}

	public int GetCubeTypeCountValue(ushort cubeType, ushort cubeValue, bool keepStacks = false, bool excludeActiveTools = false)
	{
		int count = 0;
		foreach (ItemBase item in this)
		{
			ItemCubeStack stack = item as ItemCubeStack;
			if (stack == null || stack.mCubeType != cubeType || stack.mCubeValue != cubeValue)
				continue;
			count = keepStacks ? Mathf.Max(count, stack.mnAmount) : count + stack.mnAmount;
		}
		return count;
	}

	/// <summary>
	/// Counts cubes of the type whatever their value.
	/// </summary>
	public int GetCubeTypeCount(ushort cubeType)
	{
		int count = 0;
		foreach (ItemBase item in this)
		{
			ItemCubeStack stack = item as ItemCubeStack;
			if (stack != null && stack.mCubeType == cubeType)
				count += stack.mnAmount;
		}
		return count;
	}

	public bool ContainsValue(ushort cubeType, ushort cubeValue, int amount)
	{
		return GetCubeTypeCountValue(cubeType, cubeValue) >= amount;
	}

	public ItemBase FindFirstItem(int itemID)
	{
		foreach (ItemBase item in this)
			if (item.mnItemID == itemID && item.mType != ItemType.ItemCubeStack)
				return item;
		return null;
	}

	public ItemBase FindFirstItem(ItemType type)
	{
		foreach (ItemBase item in this)
			if (item.mType == type)
				return item;
		return null;
	}

	#endregion

	#region removing

	/// <summary>
	/// Takes up to amount units from slots the predicate accepts, emptying slots that run out;
	/// returns how many were taken.
	/// </summary>
	int TakeUnits(System.Predicate<ItemBase> matches, int amount)
	{
		int taken = 0;
		lock (maItemInventory)
		{
			for (int y = 0; y < HEIGHT && taken < amount; y++)
			{
				for (int x = 0; x < WIDTH && taken < amount; x++)
				{
					ItemBase slot = maItemInventory[x, y];
					if (slot == null || !matches(slot))
						continue;
					int size = ItemManager.GetCurrentStackSize(slot);
					int take = Mathf.Min(size, amount - taken);
					if (take >= size)
						maItemInventory[x, y] = null;
					else
						ItemManager.SetItemCount(slot, size - take);
					taken += take;
				}
			}
		}
		if (taken > 0)
		{
			VerifySuitUpgrades();
			MarkEverythingDirty();
		}
		return taken;
	}

	public void RemoveValue(ushort cubeType, ushort cubeValue, int amount)
	{
		TakeUnits(item => item is ItemCubeStack && ((ItemCubeStack)item).mCubeType == cubeType && ((ItemCubeStack)item).mCubeValue == cubeValue, amount);
	}

	public bool AttemptToRemove(ushort cubeType, ushort cubeValue, int amount)
	{
		lock (maItemInventory)
		{
			if (!ContainsValue(cubeType, cubeValue, amount))
				return false;
			RemoveValue(cubeType, cubeValue, amount);
		}
		return true;
	}

	public void RemoveItem(int itemID, int amount)
	{
		TakeUnits(item => item.mnItemID == itemID && item.mType != ItemType.ItemCubeStack, amount);
	}

	/// <summary>
	/// Removes as many units as the example holds of the same item (same cube type and value for
	/// cubes). With lbWholeAmountOnly nothing is removed unless the inventory holds all of them.
	/// </summary>
	public bool RemoveItemByExample(ItemBase example, bool lbWholeAmountOnly)
	{
		if (example == null)
			return false;

		int amount = ItemManager.GetCurrentStackSize(example);
		ItemCubeStack cubeExample = example as ItemCubeStack;
		System.Predicate<ItemBase> matches;
		if (cubeExample != null)
			matches = item => item is ItemCubeStack && ((ItemCubeStack)item).mCubeType == cubeExample.mCubeType && ((ItemCubeStack)item).mCubeValue == cubeExample.mCubeValue;
		else
			matches = item => item.mnItemID == example.mnItemID && item.mType == example.mType;

		lock (maItemInventory)
		{
			if (lbWholeAmountOnly)
			{
				int held = 0;
				foreach (ItemBase item in this)
					if (matches(item))
						held += ItemManager.GetCurrentStackSize(item);
				if (held < amount)
					return false;
			}
			return TakeUnits(matches, amount) > 0;
		}
	}

	/// <summary>
	/// Removes this very item object from its slot.
	/// </summary>
	public void RemoveSpecificItem(ItemBase item)
	{
		lock (maItemInventory)
		{
			for (int y = 0; y < HEIGHT; y++)
			{
				for (int x = 0; x < WIDTH; x++)
				{
					if (maItemInventory[x, y] == item)
					{
						maItemInventory[x, y] = null;
						VerifySuitUpgrades();
						MarkEverythingDirty();
						return;
					}
				}
			}
		}
	}

	#endregion

	/// <summary>
	/// Recomputes which suit upgrades the inventory holds. Only the build gun MK2 is tracked: on the
	/// player (for other clients to see) and, for the local player, in the static flag.
	/// </summary>
	public void VerifySuitUpgrades()
	{
		bool hasMK2 = false;
		if (ItemEntry.mEntries != null)
		{
			foreach (ItemBase item in this)
			{
				if (item.mnItemID < 0 || item.mnItemID >= ItemEntry.mEntries.Length || ItemEntry.mEntries[item.mnItemID] == null)
					continue;
				if (ItemEntry.mEntries[item.mnItemID].SuitUpgrade == SuitUpgradeEnum.BuildGunV2)
					hasMK2 = true;
			}
		}

		mPlayer.mbHasMK2BuildGun = hasMK2;
		if (mPlayer == WorldScript.mLocalPlayer)
			mbPlayerHasMK2BuildGun = hasMK2;
	}
}
