/*
 * Handles an inventory slot icon. Pressing starts a drag of the slot's item, and releasing over
 * the icon resolves a click or a drop into the target InventoryPanelScript. A Left-Ctrl press
 * instead moves the item into the open storage crate window. For stackable items, the crate move
 * first tries to merge into a matching slot of the centre crate and then its connected crates,
 * then falls back to empty slots in the same order. Other items go straight to empty slots.
 * RemoveItem binds this slot's name to target.RemoveItem and serves as the drag's removal
 * callback.
 */
using UnityEngine;

public class InventoryPanelIconScript : MonoBehaviour 
{
	public InventoryPanelScript target;

	private bool mbHover = false;
	GameObject cachedGameObject;

	// Use this for initialization
	void Start () 
	{
		cachedGameObject = gameObject;
	}
	
	void OnRelease()
	{
		OnPress(false);
	}
	
	/// <summary>
	/// Only the first slot holding a matching item is tried. If StackWholeItems returns true, the
	/// clone replaces that crate slot, the inventory item is removed, and the rise in stack size is
	/// reported. Otherwise it returns false without trying later slots.
	/// </summary>
	bool AttemptToStackIntoCrate(StorageCrate lCrate, ItemBase lItem)
	{
		for (int i = 0; i < lCrate.mItems.Length; i++)
		{
			if (lCrate.mItems[i] != null)
			{
				if (ItemManager.AreItemsTheSame(lItem, lCrate.mItems[i]))
				{
					ItemBase lClonedItem = ItemManager.CloneItem(lItem);
					bool	 lFailedToStackAll 	= ItemManager.StackWholeItems(lClonedItem, lCrate.mItems[i], true);
					if (	lFailedToStackAll == true )
					{
						int pOriginalChunk = ItemManager.GetCurrentStackSize(lCrate.mItems[i]);
						int pNewChunk = ItemManager.GetCurrentStackSize(lClonedItem);
						StorageCrateWindow.SetSlotAndSendNetworkUpdate(WorldScript.mLocalPlayer, lCrate, i, lClonedItem);
						
						int pDelta = pNewChunk - pOriginalChunk;
						RemoveItem(lItem, null);	
					
						UIManager.instance.SetInfoText("Stacked " + pDelta + "x " + ItemManager.GetItemName(lClonedItem) , 3.0f, true);
						return true;
					}
					else
					{
						return false;
					}
				}
			}
		}
		return false;
	}
	/// <summary>
	/// Uses the first empty slot. A stack above the maximum is split: with 150 items and a maximum
	/// of 100, the crate gets 100 and the inventory keeps 50. Otherwise the whole item moves and
	/// the inventory slot is cleared. Returns false when the crate has no empty slot.
	/// </summary>
	bool AddItemToEmptySlotInCrate(StorageCrate lCrate, ItemBase lItem)
	{
		for (int i = 0; i < lCrate.mItems.Length; i++)
		{
			if (lCrate.mItems[i] == null)
			{
				int liAmount = ItemManager.GetMaxStackSize(lItem);
				int liStackAmount = ItemManager.GetCurrentStackSize(lItem);
				if (liStackAmount > liAmount)
				{
					ItemBase lClonedItem = ItemManager.CloneItem(lItem);		
					ItemManager.SetItemCount(lItem, liStackAmount - liAmount);
					ItemManager.SetItemCount(lClonedItem, liAmount);
					StorageCrateWindow.SetSlotAndSendNetworkUpdate(WorldScript.mLocalPlayer, lCrate, i, lClonedItem);
				}
				else
				{
					StorageCrateWindow.SetSlotAndSendNetworkUpdate(WorldScript.mLocalPlayer, lCrate, i, lItem);
					RemoveItem(lItem, null);
				}
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Acts only on press and returns true only when something was stored. An empty slot, or an
	/// open window that is not a StorageCrateWindow, gives false.
	/// </summary>
	bool DoCtrlClick(bool isPressed)
	{
		if(isPressed == false ){return false;}		
		ItemBase originalItem = target.GetItem(cachedGameObject.name);
		if (originalItem == null)
		{
			Debug.LogWarning("User shift-clicked on empty inventory slot!");
		}
		else
		{
			Debug.LogWarning("User is attempting to auto-remove  " + originalItem);
			// Currently we will only move to a storage crate
			if (UIManager.instance.mGenericMachinePanel.currentWindow == null)
			{
				Debug.LogWarning("No window open for shift-click action!");
				return false;
			}
			if (UIManager.instance.mGenericMachinePanel.currentWindow is StorageCrateWindow == false)
			{
				Debug.LogWarning("We couldn't convert this to a StorageCrateWindow" + UIManager.instance.mGenericMachinePanel.currentWindow);
				return false;
			}
			StorageCrateWindow lCrateWindow = UIManager.instance.mGenericMachinePanel.currentWindow as StorageCrateWindow;
			Debug.LogWarning("Got an SCW ok!");
			// Stackable types try merging first so existing stacks fill before new slots are used.
			if (originalItem.mType == ItemType.ItemCubeStack || originalItem.mType == ItemType.ItemStack)
			{
				if (AttemptToStackIntoCrate(lCrateWindow.mCrateCentre, originalItem))
					return true;
			
				for (int i = 0; i < lCrateWindow.mCrateCentre.mConnectedCrates.Count; i++)
				{
					StorageCrate lCrate = lCrateWindow.mCrateCentre.mConnectedCrates[i];
					if (AttemptToStackIntoCrate(lCrate, originalItem))
						return true;
				}
				
				if (AddItemToEmptySlotInCrate(lCrateWindow.mCrateCentre, originalItem) == true)
				{
					UIManager.instance.SetInfoText("Stored " + originalItem + " in empty slot", 3.0f, true);
					return true;
				}
				
				for (int i = 0; i < lCrateWindow.mCrateCentre.mConnectedCrates.Count; i++)
				{
					StorageCrate lCrate = lCrateWindow.mCrateCentre.mConnectedCrates[i];
					if (AddItemToEmptySlotInCrate(lCrate, originalItem))
					{
						UIManager.instance.SetInfoText("Stored " + originalItem + " in empty slot", 3.0f, true);
						return true;
					}
				}
			}
			else
			{
				if (AddItemToEmptySlotInCrate(lCrateWindow.mCrateCentre, originalItem) == true)
				{
					UIManager.instance.SetInfoText("Stored " + originalItem + " in empty slot", 3.0f, true);
					return true;
				}
				
				for (int i = 0; i < lCrateWindow.mCrateCentre.mConnectedCrates.Count; i++)
				{
					StorageCrate lCrate = lCrateWindow.mCrateCentre.mConnectedCrates[i];
					if (AddItemToEmptySlotInCrate(lCrate, originalItem))
					{
						UIManager.instance.SetInfoText("Stored " + originalItem + " in empty slot", 3.0f, true);
						return true;
					}
				}			
			}
		}
		return false;
	}
	
	void OnPress(bool isPressed)
	{
		// No inventory input is handled while the split panel is open.
		if (UIManager.instance.mSplitPanel.gameObject.activeSelf) return;
		
		if (mbHover)
		{
			// A successful Ctrl-click marks the inventory dirty and skips the drag. If it fails,
			// the press falls through and starts a normal drag.
			if (isPressed == true && Input.GetKey(KeyCode.LeftControl))
			{
				if(DoCtrlClick(isPressed))
				{
					InventoryPanelScript.mbDirty 					= true;
					return;
				}
			}
			if (isPressed == true)
			{
				// A drag starts only if none is in progress and the slot holds an item. RemoveItem
				// is passed so the drag can later empty this slot.
				if (DragAndDropManager.mbDragging == false)
				{
					ItemBase lOriginalItem = target.GetItem(cachedGameObject.name);
					if (lOriginalItem != null)
					{
						DragAndDropManager.instance.StartDrag(cachedGameObject.name, 
																lOriginalItem, 
																RemoveItem);
					}
				}
			}
			else
			{
				// A left release calls ButtonClicked and a middle release calls
				// ButtonMiddleClicked; right releases make no click call here. A true result
				// cancels the drag.
				if (DragAndDropManager.instance.CheckClick(cachedGameObject.name))
				{
					bool lbCancelDrag = false;
					if (UICamera.currentTouchID == -1)
					{
							lbCancelDrag = target.ButtonClicked(cachedGameObject.name);	
					}
					if (UICamera.currentTouchID == -3)
					{
							lbCancelDrag = target.ButtonMiddleClicked(cachedGameObject.name);
					}	
					if (lbCancelDrag)
					{
						DragAndDropManager.instance.CancelDrag();
					}
				}
				ItemBase lDraggedItem;
				DragAndDropManager.DragRemoveItem lDragRemoveItem;
				// A drop onto this slot passes the dragged item, and the source's removal
				// callback, to the target.
				if (DragAndDropManager.instance.CheckDragEnd(cachedGameObject.name, out lDraggedItem, out lDragRemoveItem))
				{
					target.HandleItemDrag(cachedGameObject.name, lDraggedItem, lDragRemoveItem);
				}
			}
		}
	}
	bool RemoveItem(ItemBase originalItem, ItemBase swapitem)
	{
		return target.RemoveItem(cachedGameObject.name, originalItem, swapitem);
	}
	
	void OnHover(bool isOver)
	{
		// Hover state gates all press handling in OnPress.
		mbHover = isOver;
		if (isOver)
		{
			target.ButtonEnter(cachedGameObject.name);
		}
		else
		{
			target.ButtonExit(cachedGameObject.name);
		}
	}
}
