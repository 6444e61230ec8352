/*
 * Drives the machine window for a storage crate group: a centre crate plus its connected crates,
 * shown as one grid of item slots. SpawnWindow lays out one icon per slot, named
 * crate<index>item<slot>, with index 0 for the centre and i+1 for mConnectedCrates[i]; GetIndices
 * parses those names back so that hover, drag and removal can find the slot. Edits write the crate
 * arrays directly, call MarkCrateDirty, set the shared itemsDirty flag and, on a client, send a
 * SetSlot interface command that HandleNetworkCommand applies on the other side. UpdateMachine
 * rebuilds the layout after a network update and refreshes icons after item changes.
 */
using UnityEngine;
using System.Collections.Generic;


public class StorageCrateWindow : BaseMachineWindow
{
    /// <summary>
    /// Grid width: icon n goes to column n % 5 and row n / 5.
    /// </summary>
    public const int ICONS_PER_ROW = 5;
    public const float ICON_LEFT_PAD = 10f;
    public const float ICON_HORIZONTAL_OFFSET = 56f;
    public const float ICON_VERTICAL_OFFSET = 54f;
    public const string CRATE_LABEL = "crate";
    public const string ITEM_LABEL = "item";

    public const string InterfaceName = "StorageCrateWindow";
    public const string InterfaceSetSlot = "SetSlot";

	static bool dirty = false;
	/// <summary>
	/// These flags are static, so changes made through the static SetSlot reach whichever window is
	/// open.
	/// </summary>
	static bool cratesDirty = false;
	static bool itemsDirty = false;

	/// <summary>
	/// Name of the slot under the pointer, read by GetContextualHelp.
	/// </summary>
	string mHoverButton = null;

	/// <summary>
	/// Running slot counter across all crates, reset in SpawnWindow so the grid restarts at the
	/// top-left.
	/// </summary>
	int iconCount = 0;

	public StorageCrate mCrateCentre;
	
	public StorageCrateWindow() {
	}


	public override void SpawnWindow(SegmentEntity targetEntity)
	{
		// Every slot is read through the centre crate, whichever crate of the group was targeted.
		StorageCrate storageCrate = ((StorageCrate)targetEntity).GetCenter();
		if (storageCrate == null) {
            Debug.LogWarning("Error, crate had no centre? Panic! Panic!" );
            return;
        }

		UIManager.instance.ShowInventoryPanel();
        mCrateCentre = storageCrate;

		manager.SetTitle("Storage Crate");

		// Layout order (centre first, then connected crates in list order) fixes both each icon's
		// grid position and its crate index.
		iconCount = 0;

		AddCrateIcons(storageCrate, 0);
		for (int i=0; i<storageCrate.mConnectedCrates.Count; i++) {
			AddCrateIcons(storageCrate.mConnectedCrates[i], i+1);
		}

		// The icons were just built from current contents, so any pending refresh is dropped.
		itemsDirty = false;

	}


	void AddCrateIcons(StorageCrate crate, int index) {
		for (int i=0; i<crate.mItems.Length; i++) {
			ItemBase item = crate.mItems[i];
			AddItemIcon(item, index, i);
		}
	}


	void AddItemIcon(ItemBase itemBase, int crateIndex, int itemIndex) {

		// For example, the seventh icon (iconCount 6) lands in column 1, row 1, at x 66 and y 54.
		int x = iconCount % ICONS_PER_ROW;
		int y = iconCount / ICONS_PER_ROW;
		iconCount++;

		// Produces slot names such as crate2item7, which GetIndices decodes later.
		string name = string.Format("{0}{1}{2}{3}", CRATE_LABEL, crateIndex, ITEM_LABEL, itemIndex);
		string icon = "empty";
		int count = 0;
		Color color = Color.white;

		if (itemBase != null) {
			Util.GetIconAndCount(itemBase, out icon, out count, out color);
		}

		manager.AddIcon(name, icon, color, (int)(x*ICON_HORIZONTAL_OFFSET + ICON_LEFT_PAD), (int)(y*ICON_VERTICAL_OFFSET));

	}

	public override void UpdateMachine(SegmentEntity targetEntity) {
		
		// A network update forces a full clear and rebuild rather than an icon refresh; the
		// entity's flag is consumed here.
		if (targetEntity.mbNetworkUpdated) {
			cratesDirty = true;
			targetEntity.mbNetworkUpdated = false;
		}

		if (cratesDirty) {
			manager.ClearWindow();
			SpawnWindow(targetEntity);
			cratesDirty = false;
		}

		// Only sprite and colour are refreshed; the count from GetIconAndCount is not passed on.
		if (itemsDirty) {
			UpdateItems(targetEntity);
			itemsDirty = false;
		}
	}


	void UpdateItems(SegmentEntity targetEntity) {
		StorageCrate center = ((StorageCrate)targetEntity).GetCenter();

		UpdateCrateIcons(center, 0);
		for (int i=0; i<center.mConnectedCrates.Count; i++) {
			UpdateCrateIcons(center.mConnectedCrates[i], i+1);
		}
	}


	void UpdateCrateIcons(StorageCrate crate, int index) {
		for (int i=0; i<crate.mItems.Length; i++) {
			ItemBase item = crate.mItems[i];
			UpdateItemIcon(item, index, i);
		}
	}


	void UpdateItemIcon(ItemBase item, int crateIndex, int itemIndex) {

		// Must build the same name as AddItemIcon so that the existing icon is found.
		string name = string.Format("{0}{1}{2}{3}", CRATE_LABEL, crateIndex, ITEM_LABEL, itemIndex);

		if (item == null) {
			manager.UpdateIcon(name, "empty", Color.white);
			return;
		}

		string icon;
		int count;
		Color color;
		Util.GetIconAndCount(item, out icon, out count, out color);

		manager.UpdateIcon(name, icon, color);
	}


	/// <summary>
	/// Inverse of the naming in AddItemIcon: crate3item12 yields crateIndex 3 and itemIndex 12, and
	/// a name not starting with crate yields -1 for both.
	/// </summary>
	void GetIndices(string name, out int crateIndex, out int itemIndex) {
		if (!name.StartsWith(CRATE_LABEL)) {
			crateIndex = -1;
			itemIndex = -1;
			return;
		}

		// The crate index is the digits between the two labels; the item index is everything after
		// item.
		crateIndex = int.Parse(name.Substring(CRATE_LABEL.Length, name.IndexOf(ITEM_LABEL)-CRATE_LABEL.Length));
		itemIndex = int.Parse(name.Substring(name.IndexOf(ITEM_LABEL)+ITEM_LABEL.Length));
	}

	/// <summary>
	/// Clicks are not handled here; interaction is through hover and drag.
	/// </summary>
	public override bool ButtonClicked(string name, SegmentEntity targetEntity)
	{
		return false;
    }

	public override void ButtonDown(string name, SegmentEntity targetEntity) {
		
	}


	public override void ButtonEnter(string name, SegmentEntity targetEntity) {
		mHoverButton = name;

		string itemName = string.Empty;

		// With HotBarManager the plain item name is shown; with SurvivalHotBarManager an
		// unresearched item shows as Unknown Material, and counts above one are prefixed, as in
		// "12 name".
		ItemBase item = GetItemForSlot(name, targetEntity);
		if (item != null) {
			if (HotBarManager.mbInited) {
				itemName = ItemManager.GetItemName(item);
				HotBarManager.SetCurrentBlockLabel(itemName);
			}
			else if (SurvivalHotBarManager.mbInited) { 
				if (WorldScript.mLocalPlayer.mResearch.IsKnown(item)) {
					itemName = ItemManager.GetItemName(item);
				}
				else {
					itemName = "Unknown Material";
				}

				int count = ItemManager.GetCurrentStackSize(item);

				if (count > 1) {
					SurvivalHotBarManager.SetCurrentBlockLabel(string.Format("{0} {1}", count, itemName));
				}
				else {
					SurvivalHotBarManager.SetCurrentBlockLabel(itemName);
				}
			}
		}
		

	}

	ItemBase GetItemForSlot(string slotName, SegmentEntity targetEntity) {
		StorageCrate crateCentre = ((StorageCrate)targetEntity).GetCenter();

		if (slotName.StartsWith(CRATE_LABEL)) {
			int crateIndex;
			int itemIndex;
			GetIndices(slotName, out crateIndex, out itemIndex);

			if (crateIndex >= 0) {
				StorageCrate cr;
				if (crateIndex == 0) {
					cr = crateCentre;
				}
				else {
					// Index 0 is the centre, and any other index maps to
					// mConnectedCrates[index-1], matching SpawnWindow's numbering.
					cr = crateCentre.mConnectedCrates[crateIndex-1];
				}
				return cr.mItems[itemIndex];
			}
		}
		return null;
	}

	public override void ButtonLeave(string name, SegmentEntity targetEntity) {
		if (mHoverButton == name) {
			mHoverButton = null;
		}
	}
		

	public override List<HandbookContextEntry> GetContextualHelp(SegmentEntity targetEntity) {


		List<HandbookContextEntry> toReturn = new List<HandbookContextEntry>();

		string button = mHoverButton;

		StorageCrate crate = (StorageCrate)targetEntity;

		// The selected machine is always listed; the hovered slot's item is added only if the slot
		// holds one.
		toReturn.Add(HandbookContextEntry.Material(750, crate.mCube, crate.mValue, "Selected Machine"));

		if (button != null)
		{
			ItemBase item = GetItemForSlot(button, targetEntity);
			if (item != null)
			{
				if (WorldScript.mLocalPlayer.mResearch.IsKnown(item))
				{
					// Items with a non-negative ID are listed by ID and cube stacks by cube type
					// and value; unresearched items point to a guide entry instead.
					if (item.mnItemID >= 0)
					{
						toReturn.Add(HandbookContextEntry.Material(960, item.mnItemID, "Highlighted in Storage Crate"));
					}
					else if (item is ItemCubeStack)
					{
						toReturn.Add(HandbookContextEntry.Material(960, ((ItemCubeStack)item).mCubeType, ((ItemCubeStack)item).mCubeValue, "Highlighted in Storage Crate"));
					}
				}
				else
				{
					toReturn.Add(HandbookContextEntry.Guide(960, "unknown materials"));
				}
			}
		}
	
		return toReturn;
		
	}
 

    /// <summary>
    /// Returns the item in the named slot without removing it.
    /// </summary>
    public override ItemBase GetDragItem(string name, SegmentEntity targetEntity)
	{
		StorageCrate crateCentre = ((StorageCrate)targetEntity).GetCenter();
		int crateIndex;
		int itemIndex;
		GetIndices(name, out crateIndex, out itemIndex);
		if (crateIndex >= 0) {
			StorageCrate cr;
			if (crateIndex == 0) {
				cr = crateCentre;
			}
			else {
				cr = crateCentre.mConnectedCrates[crateIndex-1];
			}
			ItemBase item = cr.mItems[itemIndex];
			return item;
		}

        return null;
    }

	/// <summary>
	/// Puts swapitem into the slot (null empties it); returns false only for names that don't parse
	/// to a crate slot.
	/// </summary>
	public override bool RemoveItem(string name, ItemBase originalItem, ItemBase swapitem, SegmentEntity targetEntity) 
	{
		StorageCrate crateCentre = ((StorageCrate)targetEntity).GetCenter();
		int crateIndex;
		int itemIndex;
		GetIndices(name, out crateIndex, out itemIndex);
		if (crateIndex >= 0) {
			StorageCrate cr;
			if (crateIndex == 0) {
				cr = crateCentre;
			}
			else {
				cr = crateCentre.mConnectedCrates[crateIndex-1];
			}
			cr.mItems[itemIndex] = swapitem;

			if (!WorldScript.mbIsServer) {
				// A client sends the slot's new content so that the other side applies the same
				// SetSlot.
				NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetSlot, itemIndex.ToString(), cr.mItems[itemIndex], cr);
			}
			
			MarkCrateDirty(cr);
			itemsDirty = true;
			return true;
		}

		return false;
    }

	public override void HandleItemDrag(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate, SegmentEntity targetEntity)
    {
        Debug.LogWarning("HandleItemDrag, name is " + name + " " + draggedItem.ToString());

		StorageCrate crateCentre = ((StorageCrate)targetEntity).GetCenter();

        StorageCrate targetedCrate = null;
        int slot = -1;
		int crateIndex;
		int itemIndex;
		GetIndices(name, out crateIndex, out itemIndex);
		if (crateIndex >= 0) {
			StorageCrate cr;
			if (crateIndex == 0) {
				cr = crateCentre;
			}
			else {
				cr = crateCentre.mConnectedCrates[crateIndex-1];
			}
            targetedCrate = cr;
            slot = itemIndex;

            ItemBase targetItem = targetedCrate.mItems[slot];

            // Occupied slot: first try merging with a matching stack, otherwise fall through to a
            // swap.
            if (targetItem != null)
            {

                if (targetItem.mType == ItemType.ItemCubeStack)
                {

                    if (draggedItem.mType == ItemType.ItemCubeStack)
                    {
                        ItemCubeStack targetStack = targetItem as ItemCubeStack;
                        ItemCubeStack draggedStack = draggedItem as ItemCubeStack;

                        // Cube stacks merge only when both cube type and cube value match.
                        if (targetStack.mCubeType == draggedStack.mCubeType &&
                            targetStack.mCubeValue == draggedStack.mCubeValue)
                        {  // can combine stack

                            // Worked example: with max 100 and the target at 80, room is 20; a
                            // dragged 15 is taken whole via dragDelegate, while a dragged 50
                            // leaves 30 in the drag and fills the target to 100.
                            int remainingStackRoom = TerrainData.GetMaxStackSize(targetStack.mCubeType) - targetStack.mnAmount;
                            if (remainingStackRoom > 0)
                            {  // can fit some more crap!
                                if (remainingStackRoom >= draggedStack.mnAmount)
                                {
                                    // When the whole stack fits, the delegate removes it from its
                                    // source, and the amount is added only if that succeeds.
                                    if (dragDelegate(draggedItem, null))
                                    {
                                        targetStack.mnAmount += draggedStack.mnAmount;
                                    }
                                }
                                else
                                {
                                    draggedStack.mnAmount -= remainingStackRoom;
                                    targetStack.mnAmount += remainingStackRoom;
                                    InventoryPanelScript.mbDirty = true;
                                }

                                if (!WorldScript.mbIsServer) {
									NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetSlot, itemIndex.ToString(), cr.mItems[itemIndex], cr);
								}
                            }
                            // Matching stacks return here even when there is no room, so a full
                            // matching stack is never swapped out.
                            MarkCrateDirty(targetedCrate);
							itemsDirty = true;
                            return;
                        }
                    }
                }
                else
                {

                    // Non-cube items merge when item IDs match, with counts read and written
                    // through ItemManager.
                    if (targetItem.mnItemID == draggedItem.mnItemID)
                    {  // will combine stacks
                        int currentStackSize = ItemManager.GetCurrentStackSize(targetItem);
                        int targetStackRoom = ItemManager.GetMaxStackSize(targetItem) - currentStackSize;
                        if (targetStackRoom > 0)
                        {

                            int draggedStackSize = ItemManager.GetCurrentStackSize(draggedItem);
                            if (targetStackRoom >= draggedStackSize)
                            {
                                if (dragDelegate(draggedItem, null))
                                {
                                    ItemManager.SetItemCount(targetItem, currentStackSize + draggedStackSize);
                                }
                            }
                            else
                            {
                                ItemManager.SetItemCount(targetItem, currentStackSize + targetStackRoom);
                                ItemManager.SetItemCount(draggedItem, draggedStackSize - targetStackRoom);
                                InventoryPanelScript.mbDirty = true;
                            }

                            if (!WorldScript.mbIsServer) {
								NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetSlot, itemIndex.ToString(), cr.mItems[itemIndex], cr);
							}
                        }
                        MarkCrateDirty(targetedCrate);
						itemsDirty = true;
                        return;
                    }

                }

                // With no merge, a dragged stack within its max size is swapped in, and the
                // delegate is handed the displaced item.
                int draggedItemCount = ItemManager.GetCurrentStackSize(draggedItem);

                if (draggedItemCount <= ItemManager.GetMaxStackSize(draggedItem))
                {

                    if (dragDelegate(draggedItem, targetItem))
                    {
                        targetedCrate.mItems[slot] = draggedItem;

                        if (!WorldScript.mbIsServer) {
							NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetSlot, itemIndex.ToString(), cr.mItems[itemIndex], cr);
						}
                    }
                }
                else
                {

                    // An oversized dragged stack onto an occupied slot goes through
                    // DragPartialToSlot only when FitItem reports room for the slot's current
                    // item.
                    if (WorldScript.mLocalPlayer.mInventory.FitItem(targetItem) > 0)
                    {
                        DragPartialToSlot(draggedItem, cr, itemIndex, dragDelegate);
                    }

                }
            }
            else
            {  // no target item
                DragPartialToSlot(draggedItem, cr, itemIndex, dragDelegate);
            }

            MarkCrateDirty(targetedCrate);
			itemsDirty = true;
        }

    }

    /// <summary>
    /// Marks the crate dirty with a delay; on a hosting server it also requests immediate network
    /// updates, including every connected crate when the centre is the one changed.
    /// </summary>
    static void MarkCrateDirty(StorageCrate lCrate)
    {
        lCrate.MarkDirtyDelayed();
        if (lCrate.mbIsCenter && WorldScript.mbIsServer && NetworkManager.mbHostingServer)
        {
            for (int i = 0; i < lCrate.mConnectedCrates.Count; i++)
            {
                lCrate.mConnectedCrates[i].RequestImmediateNetworkUpdate();
            }
        }

        if (WorldScript.mbIsServer && NetworkManager.mbHostingServer)
        {
            lCrate.RequestImmediateNetworkUpdate();
        }
    }

    /// <summary>
    /// Places at most one full stack: with max 50, dragging 120 puts a 50-count clone in the slot
    /// and leaves 70 in the drag, while a stack within the max, or any item with max 1, moves whole
    /// via dragDelegate.
    /// </summary>
    static void DragPartialToSlot(ItemBase draggedItem, StorageCrate crate, int itemIndex, DragAndDropManager.DragRemoveItem dragDelegate)
    {
        int maxStackSize = ItemManager.GetMaxStackSize(draggedItem);
        int stackSize = ItemManager.GetCurrentStackSize(draggedItem);

        if (stackSize > maxStackSize && maxStackSize > 1)
        {
            ItemBase clone = ItemManager.CloneItem(draggedItem);
            ItemManager.SetItemCount(clone, maxStackSize);
            ItemManager.SetItemCount(draggedItem, stackSize - maxStackSize);
            crate.mItems[itemIndex] = clone;
            InventoryPanelScript.mbDirty = true;
        }
        else
        {
            if (dragDelegate(draggedItem, null))
            {
                crate.mItems[itemIndex] = draggedItem;
            }
        }

        if (!WorldScript.mbIsServer) {
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetSlot, itemIndex.ToString(), crate.mItems[itemIndex], crate);
		}
    }



	/// <summary>
	/// Out-of-range indices and occupied slots are rejected, so only empty slots are filled.
	/// </summary>
	public static void AddItem(Player player, StorageCrate crate, ItemBase lItem, int itemIndex)
	{

		if (itemIndex < 0) {
			return;
		}
		
		if (itemIndex >= crate.mItems.Length) {
			return;
		}
		
		if (crate.mItems[itemIndex] != null) {
			Debug.LogError("Error, trying to add item on top of " + crate.mItems[itemIndex].ToString());
			return;
		}

		SetSlot(null, crate, itemIndex, lItem);

		if (!WorldScript.mbIsServer) {
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetSlot, itemIndex.ToString(), crate.mItems[itemIndex], crate);
		}
		
	}


	/// <summary>
	/// A local write with no network send; both the UI paths and HandleNetworkCommand on the
	/// receiving side use it.
	/// </summary>
	public static void SetSlot(Player player, StorageCrate crate, int index, ItemBase item)
	{
		crate.mItems[index] = item;
		MarkCrateDirty(crate);
		itemsDirty = true;
	}

	/// <summary>
	/// Runs SetSlot, then on a client sends the matching SetSlot command.
	/// </summary>
	public static void SetSlotAndSendNetworkUpdate(Player player, StorageCrate crate, int index, ItemBase item)
	{
		SetSlot(player, crate, index, item);
		if (!WorldScript.mbIsServer) {
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceSetSlot, index.ToString(), crate.mItems[index], crate);
		}
	}


    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        StorageCrate storageCrate = (StorageCrate)nic.target;

        switch (nic.command)
        {
            case InterfaceSetSlot:
				int index;
				// The payload is the slot index as text; a non-numeric or out-of-range value
				// leaves the crate unchanged, but a response is still returned.
				if (int.TryParse(nic.payload, out index) && index >= 0 && index < storageCrate.mItems.Length) {
              		SetSlot(player, storageCrate, index, nic.itemContext);
				}
                break;

            default:
                break;
        }

        return new NetworkInterfaceResponse
        {
            entity = storageCrate
        };
    }
}
