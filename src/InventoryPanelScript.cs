/*
 * Drives the player's 10 by 8 inventory grid: it builds the slot widgets at start, redraws them
 * from the local player's inventory whenever the shared dirty flag is set, and turns hover, drag,
 * middle-click and Extract input on slots into inventory changes. Every slot handler gets grid
 * coordinates back from the hovered object's name, so the names written in Start and the parsing
 * elsewhere must stay in step. A drag reads its source through GetItem, which stores the source
 * cell, and ends in HandleItemDrag or RemoveItem. Show and Hide bracket its use: they add and
 * remove the input restrictions, and the panel shifts sideways when a machine or suit panel sits
 * beside it.
 */
using UnityEngine;
using System.Collections.Generic;

public class InventoryPanelScript : MonoBehaviour {
	
	public const int STACK_SIZE = 100;
	public const float INVENTORY_WIDTH = 960f;
	
	/// <summary>
	/// Added to the panel's start position when a side panel is open, which moves the panel 200
	/// units left.
	/// </summary>
	public static readonly Vector3 mMachineOffset = new Vector3 (-200, 0, 0);
	
	/// <summary>
	/// Slot collider names are this prefix, a one-based slot number and the suffix. Handlers strip
	/// both ends and parse the middle: Inventory_Slot12_Collider gives 12, index 11, x 1, y 1.
	/// </summary>
	private const string SlotNameStart = "Inventory_Slot";
	private const string SlotNameEnd = "_Collider";
	
	/// <summary>
	/// Set in Awake, so it is available to other scripts before any Start runs.
	/// </summary>
	public static InventoryPanelScript instance;
	public SuitPanelScript SuitPanel;
	
	/// <summary>
	/// True while the inventory is opened beside a machine panel. It blocks the suit toggle and
	/// lets Interact close the inventory.
	/// </summary>
	private bool mbGenericMachinePanelVisible = false;
	/// <summary>
	/// Local position captured in Start before any shift, so RepositionInventory can always return
	/// the panel to it.
	/// </summary>
	private Vector3 mStartPos;
	
	public static bool mbIsActive = false;
	/// <summary>
	/// Static so other code can request a redraw through MarkDirty; Update consumes the flag.
	/// </summary>
	public static bool mbDirty = false;  // set if we need to update our content
	
	GameObject Inventory_Panel_Graphics; // complete inventory panel
	GameObject Inventory_Panel_Labels;   // complete inventory panel labels
	/// <summary>
	/// Per-slot widgets indexed [x, y], where x is the column 0..9 and y is the row 0..7.
	/// </summary>
	GameObject[,] Inventory_Slot_Colliders;
	UISprite[,] Inventory_Slots_Blocks;
	UISprite[,] Inventory_Slots_Highlights;
	UILabel[,] Inventory_Slot_Count_Labels;
	
	/// <summary>
	/// Grid cell a drag started from, or -1 when no inventory drag is in progress. GetItem sets it;
	/// RemoveItem, Show and Hide clear it.
	/// </summary>
	int dragSourceX = -1;
	int dragSourceY = -1;
	
	/// <summary>
	/// Name of the object under the pointer, read by the handbook context handler.
	/// </summary>
	string mHoverButton;
	
	void Awake() {
		instance = this;
	}
	
	
	// Use this for initialization
	void Start () {
		// Only slot 1's collider, block, highlight and label exist in the scene; the other 79
		// slots are cloned from them below.
		Inventory_Panel_Graphics = GameObject.Find("Inventory_Panel");
		Inventory_Panel_Labels = GameObject.Find("Inventory_Panel_Labels");
		
		Inventory_Slot_Colliders = new GameObject[10, 8];
		Inventory_Slots_Blocks = new UISprite[10, 8];
		Inventory_Slots_Highlights = new UISprite[10, 8];
		Inventory_Slot_Count_Labels = new UILabel[10, 8];
		
		GameObject slot1_Collider = FindChildren.FindChild(Inventory_Panel_Graphics, "Inventory_Slot1_Collider");
		UISprite slot1_Block = FindChildren.FindChild(Inventory_Panel_Graphics, "Inventory_Slot1_Block").GetComponent<UISprite>();
		UISprite slot1_Highlight = FindChildren.FindChild(Inventory_Panel_Graphics, "Inventory_Slot1_Highlight").GetComponent<UISprite>();
		UILabel slot1_CountLabel = FindChildren.FindChild(Inventory_Panel_Labels, "Inventory_Slot1_Count_Label").GetComponent<UILabel>();
		
		Inventory_Slot_Colliders[0, 0] = slot1_Collider;
		Inventory_Slots_Blocks[0, 0] = slot1_Block;
		Inventory_Slots_Highlights[0, 0] = slot1_Highlight;
		Inventory_Slot_Count_Labels[0, 0] = slot1_CountLabel;
		
		// Populate the collider array with all the other colliders
		for (int x = 0; x < 10; x++) {
			for (int y = 0; y < 8; y++) {
				
				// Skip slot 1
				if (x == 0 && y == 0)
					continue;
				
				// Calculate the index we are creating
				int index = 1 + x + y * 10;
				
				// Shift the position
				Vector3 offset = new Vector3(x * 82, y * -79, 0);
				
				// Instantiate the collider
				GameObject buttonClone = (GameObject)Instantiate(slot1_Collider, slot1_Collider.transform.position + offset, slot1_Collider.transform.rotation);
				// Each clone is reparented under slot 1's parent and given an explicit local
				// position, so the spacing of 82 units per column and 79 down per row holds in the
				// panel's own space. For example, x 3, y 2 sits 246 right and 158 down from slot
				// 1.
				buttonClone.transform.parent = slot1_Collider.transform.parent;
				buttonClone.transform.localScale = slot1_Collider.transform.localScale;
				buttonClone.transform.localPosition = slot1_Collider.transform.localPosition + offset;
				// The handlers later parse this name back into (x, y).
				buttonClone.name = string.Format("Inventory_Slot{0}_Collider", index);
				Inventory_Slot_Colliders[x, y] = buttonClone;
				
				// Instantiate the block
				UISprite blockClone = ((GameObject)Instantiate(slot1_Block.gameObject, slot1_Block.transform.position + offset, slot1_Block.transform.rotation)).GetComponent<UISprite>();
				blockClone.transform.parent = slot1_Block.transform.parent;
				blockClone.transform.localScale = slot1_Block.transform.localScale;
				blockClone.transform.localPosition = slot1_Block.transform.localPosition + offset;
				blockClone.name = string.Format("Inventory_Slot{0}_Block", index);
				Inventory_Slots_Blocks[x, y] = blockClone;
				
				// Instantiate the highlight
				UISprite highlightClone = ((GameObject)Instantiate(slot1_Highlight.gameObject, slot1_Highlight.transform.position + offset, slot1_Highlight.transform.rotation)).GetComponent<UISprite>();
				highlightClone.transform.parent = slot1_Highlight.transform.parent;
				highlightClone.transform.localScale = slot1_Highlight.transform.localScale;
				highlightClone.transform.localPosition = slot1_Highlight.transform.localPosition + offset;
				highlightClone.name = string.Format("Inventory_Slot{0}_Highlight", index);
				Inventory_Slots_Highlights[x, y] = highlightClone;
				
				// Instantiate the label
				UILabel labelClone = ((GameObject)Instantiate(slot1_CountLabel.gameObject, slot1_CountLabel.transform.position + offset, slot1_CountLabel.transform.rotation)).GetComponent<UILabel>();
				labelClone.transform.parent = slot1_CountLabel.transform.parent;
				labelClone.transform.localScale = slot1_CountLabel.transform.localScale;
				labelClone.transform.position = slot1_CountLabel.transform.position + offset;
				labelClone.transform.localPosition = slot1_CountLabel.transform.localPosition + offset;
				labelClone.name = string.Format("Inventory_Slot{0}_Count_Label", index);
				Inventory_Slot_Count_Labels[x, y] = labelClone;
			}
		}
		
		// Must be recorded before the panel is ever repositioned.
		mStartPos = gameObject.transform.localPosition;
		
		// The panel starts hidden until Show activates it.
		Inventory_Panel_Graphics.gameObject.SetActive(false);
		Inventory_Panel_Labels.gameObject.SetActive(false);
		mbIsActive = false;
		
		// The handbook calls ContextualHelpHandler to get entries for the hovered slot.
		HandbookManager.RegisterContextHandler(new HandbookContextHandler(ContextualHelpHandler));
	}
	
	/// <summary>
	/// Returns an empty list unless the panel object is active and the pointer is over a slot that
	/// holds an item. A researched item yields a material entry, keyed by item ID when that ID is
	/// non-negative and otherwise by cube type and value. An unresearched item yields a guide
	/// entry.
	/// </summary>
	List<HandbookContextEntry> ContextualHelpHandler() {
		List<HandbookContextEntry> entries = new List<HandbookContextEntry>();
		
		if (gameObject.activeSelf && mHoverButton != null && mHoverButton.StartsWith(SlotNameStart)) {
			int index = int.Parse(mHoverButton.Substring(SlotNameStart.Length, mHoverButton.Length - SlotNameStart.Length - SlotNameEnd.Length)) - 1;
			int x = index % 10;
			int y = index / 10;
			
			string name = string.Empty;
			ItemBase item = WorldScript.mLocalPlayer.mInventory.GetItemAt(x, y);
			if (item != null) {
				if (WorldScript.mLocalPlayer.mResearch.IsKnown(item)) {
					if (item.mnItemID >= 0) {
						entries.Add(HandbookContextEntry.Material(960, item.mnItemID, "Highlighted in Inventory"));
					}
					else if (item is ItemCubeStack) {
						entries.Add(HandbookContextEntry.Material(960, ((ItemCubeStack)item).mCubeType, ((ItemCubeStack)item).mCubeValue, "Highlighted in Inventory"));
					}
				}
				else
					entries.Add(HandbookContextEntry.Guide(960, "unknown materials"));
			}
		}
		
		return entries;
	}
	
// Update is called once per frame
	void Update()
	{
        // While the console is open the inventory is closed, any drag is cancelled and the input
        // rules are dropped, and no other input is handled this frame.
        if (Console.IsOpen)
		{
			Hide();
			DragAndDropManager.instance.CancelDrag();
			DragAndDropManager.instance.DisableDragBackground();			
			UIManager.RemoveUIRules("Inventory");

            return;
		}		

		// has to be in update because mouse is sampled in update
		if (Input.GetButtonDown("Extract") && !UIManager.instance.mSplitPanel.gameObject.activeSelf)
		{
			// Skipped while the split panel is open. After the drop every dirty flag is raised and
			// the grid is redrawn at once rather than on the next frame.
			DropStack();
			
			SurvivalHotBarManager.MarkAsDirty();
			SurvivalHotBarManager.MarkContentDirty();
			
			WorldScript.mLocalPlayer.mInventory.MarkDirty();
			MarkDirty();
			UpdateContent();
		}
		
		// The suit panel toggle is ignored while a machine panel is beside the inventory.
		if (!mbGenericMachinePanelVisible && Input.GetButtonDown("Suit Upgrades")) {
			ToggleSuitPanel();
		}
		
		// With a machine panel open, Interact closes the inventory.
		if (mbGenericMachinePanelVisible && Input.GetButtonDown("Interact")) {
			Hide();
			return;
		}
		
		// Redraws at most once per frame, however many times MarkDirty was called.
		if (mbDirty) {
			UpdateContent();
			mbDirty = false;
		}
		
		UIManager.ForceNGUIUpdate = 0.1f;
	}
	
	/// <summary>
	/// Showing the suit panel shifts the inventory by mMachineOffset; hiding it puts the inventory
	/// back at its start position.
	/// </summary>
	void ToggleSuitPanel() {
		if (SuitPanel.gameObject.activeSelf) {
			SuitPanel.Hide();
			RepositionInventory(false);
		}
		else {
			SuitPanel.Show();
			RepositionInventory(true);
		}
	}
	
	/// <summary>
	/// Only raises flags: the grid is redrawn in the panel's next Update, and the hotbar's own
	/// flags are raised here as well.
	/// </summary>
	public static void MarkDirty()
	{
		mbDirty = true;
		SurvivalHotBarManager.MarkAsDirty();
		SurvivalHotBarManager.MarkContentDirty();
	}
	
	/// <summary>
	/// Handles Extract, and only cube stacks are dropped, 1.745 units above the player's position.
	/// A stack larger than its cube type's maximum is split: 250 with a maximum of 100 drops a new
	/// stack of 100 and leaves 150 in the slot. Otherwise the stack itself leaves the slot and is
	/// dropped.
	/// </summary>
	private void DropStack() {
		// Drop the item in the slot we are hovering over
		GameObject hoverObj = UICamera.hoveredObject;
		if (hoverObj != null && hoverObj.name.StartsWith(SlotNameStart)) {
			int index = int.Parse(hoverObj.name.Substring(SlotNameStart.Length, hoverObj.name.Length - SlotNameStart.Length - SlotNameEnd.Length)) - 1;
			int x = index % 10;
			int y = index / 10;
			ItemBase item = WorldScript.mLocalPlayer.mInventory.GetItemAt(x, y);
			if (item != null && item.mType == ItemType.ItemCubeStack) {
				ItemCubeStack stack = item as ItemCubeStack;
				// remove from inventory
				Vector3 dropPos = WorldScript.instance.localPlayerInstance.mPosition;
				dropPos.y += 1.745f;
				int amount = stack.mnAmount;
				int maxStack = TerrainData.GetMaxStackSize(stack.mCubeType);
				ItemCubeStack dropStack;
				if (amount > maxStack) {
					amount = maxStack;
					stack.mnAmount -= amount;
					dropStack = ItemManager.SpawnCubeStack(stack.mCubeType, stack.mCubeValue, amount);
				}
				else {
					dropStack = stack;
					WorldScript.mLocalPlayer.mInventory.RemoveItemAt(x, y);
				}
				// drop item
				WorldScript.instance.localPlayerInstance.DropItem(dropStack);
			}
		}
		
	}
	
	/// <summary>
	/// Rebuilds all 80 slots from the local inventory. Empty cells hide the block, highlight and
	/// label. Filled cells show the icon and colour from Util.GetIconAndCount and hide the
	/// highlight.
	/// </summary>
	private void UpdateContent() {
		
		for (int x = 0; x < 10; x++) {
			for (int y = 0; y < 8; y++) {
				
				ItemBase content = WorldScript.mLocalPlayer.mInventory.GetItemAt(x, y);
				UISprite sprite = Inventory_Slots_Blocks[x, y];
				UISprite hightlight = Inventory_Slots_Highlights[x, y];
				UILabel label = Inventory_Slot_Count_Labels[x, y];
				
				if (content == null) {
					sprite.gameObject.SetActive(false);
					hightlight.gameObject.SetActive(false);
					label.gameObject.SetActive(false);
				}
				else {
					string icon;
					int quantity;
					Color color;
					Util.GetIconAndCount(content, out icon, out quantity, out color);
					
					// Activate the slot
					sprite.gameObject.SetActive(true);
					
					// Set the block color and icon
					sprite.color = color;
					Util.SetNGUIIcon(sprite, icon);
					
					// If quantity > 1 then set the label and show it
					if (quantity > 1) {
						label.gameObject.SetActive(true);
						// Counts are shortened with integer division: 999 shows as 999, 2500 as 2k
						// and 3,400,000 as 3m. A count of 1 shows no label.
						if (quantity < 1000) {
							label.text = quantity.ToString();
						}
						else {
							quantity /= 1000;
							if (quantity < 1000) {
								label.text = quantity.ToString() + "k";
							} else {
								quantity /= 1000;
								label.text = quantity.ToString() + "m";
							}
						}
					}
					else {
						label.gameObject.SetActive(false);
					}
					
					// Hide the highlight
					hightlight.gameObject.SetActive(false);
				}
			}
		}
	}
	
	/// <summary>
	/// Starts a drag from a slot. It returns the item in the named slot, possibly null, and records
	/// that cell as the drag source. Names without the slot prefix return null and leave the source
	/// unchanged.
	/// </summary>
	public ItemBase GetItem(string name)
	{
        if (name.StartsWith(SlotNameStart))
        {
			int index = int.Parse(name.Substring(SlotNameStart.Length, name.Length - SlotNameStart.Length - SlotNameEnd.Length)) - 1;
			int x = index % 10;
			int y = index / 10;
			ItemBase item = WorldScript.mLocalPlayer.mInventory.GetItemAt(x, y);
			dragSourceX = x;
			dragSourceY = y;
			return item;
        }

        return null;
	}

    /// <summary>
    /// Empties the named slot when its item is dragged out, puts swapitem in the emptied cell if
    /// one is given, and ends the drag by clearing the source. Returns false only for a name
    /// without the slot prefix.
    /// </summary>
    public bool RemoveItem(string name, ItemBase originalItem, ItemBase swapitem)
    {
		if (swapitem != null)
        Debug.Log("Swap Item: " + ItemManager.GetItemName(swapitem));

        if (name.StartsWith(SlotNameStart))
        {
			int index = int.Parse(name.Substring(SlotNameStart.Length, name.Length - SlotNameStart.Length - SlotNameEnd.Length)) - 1;
			int x = index % 10;
			int y = index / 10;
			WorldScript.mLocalPlayer.mInventory.RemoveItemAt(x, y);
			
			// Possibly swap the item
			if (swapitem != null) {
				WorldScript.mLocalPlayer.mInventory.AddItemAt(x, y, swapitem);
			}
			
			dragSourceX = -1;
			dragSourceY = -1;
			
			MarkDirty();
			return true;
        }

        Debug.Log ("Failed to remove item, target name '" + name + "' unknown!");
				
		return false;
    }

    /// <summary>
    /// Handles a drop onto a slot. Shift held, a source in this grid, at least 2 dragged items and
    /// an empty or matching target open the split panel, and nothing else happens. Otherwise
    /// matching cube stacks, or item stacks with the same item ID, merge into the target once
    /// dragDelegate accepts removing the dragged item. Anything else is placed in the slot, with
    /// the old target handed to dragDelegate as the swap.
    /// </summary>
    public void HandleItemDrag(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate)
	{
		Debug.Log("Handle Item Drag: " + ItemManager.GetItemName(draggedItem));
		
        if (name.StartsWith(SlotNameStart))
        {
			int index = int.Parse(name.Substring(SlotNameStart.Length, name.Length - SlotNameStart.Length - SlotNameEnd.Length)) - 1;
			int x = index % 10;
			int y = index / 10;
			ItemBase targetItem = WorldScript.mLocalPlayer.mInventory.GetItemAt(x, y);
			
			// Only a drag that started in this grid can open the split panel.
			if (dragSourceX >= 0 && dragSourceY >= 0) {
					if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
						bool bSuccessful = true;
						
						int dragItemCount = ItemManager.GetCurrentStackSize(draggedItem);
						if (dragItemCount < 2) {
							bSuccessful = false;
						}
												
						// The target must share the item ID, and for cube stacks also the cube
						// type and value, or the split is refused.
						if (targetItem != null) {
							if (targetItem.mnItemID != draggedItem.mnItemID) {
								bSuccessful = false;
							} else if (targetItem.mType == ItemType.ItemCubeStack) {
								ItemCubeStack targetCubeStack = targetItem as ItemCubeStack;
								ItemCubeStack draggedCubeStack = draggedItem as ItemCubeStack;
								if (targetCubeStack.mCubeType != draggedCubeStack.mCubeType || targetCubeStack.mCubeValue != draggedCubeStack.mCubeValue) {
									bSuccessful = false;
								}
							}
						}
						
						if (bSuccessful) {
							UIManager.instance.mSplitPanel.Show(draggedItem, dragSourceX, dragSourceY, targetItem, x, y);
							return;
						}
					}
			}
					
				
			if (targetItem != null) {
				if (draggedItem.mType == ItemType.ItemCubeStack && targetItem.mType == ItemType.ItemCubeStack) {
					ItemCubeStack draggedStack = draggedItem as ItemCubeStack;
					ItemCubeStack targetStack = targetItem as ItemCubeStack;
					if (draggedStack.mCubeType == targetStack.mCubeType && draggedStack.mCubeValue == targetStack.mCubeValue) {
						// The target grows only after the delegate confirms the source gave up the
						// item, so a refused removal leaves both stacks as they were.
						if (dragDelegate(draggedItem, null)) {
							targetStack.mnAmount += draggedStack.mnAmount;
							WorldScript.mLocalPlayer.mInventory.MarkDirty();
							MarkDirty();
						}					
						return;
					}
				}
				else if (draggedItem.mType == ItemType.ItemStack && targetItem.mnItemID == draggedItem.mnItemID) {
					ItemStack draggedStack = draggedItem as ItemStack;
					ItemStack targetStack = targetItem as ItemStack;
					
					if (dragDelegate(draggedItem, null)) {
						targetStack.mnAmount += draggedStack.mnAmount;
						WorldScript.mLocalPlayer.mInventory.MarkEverythingDirty();
						MarkDirty();
					}
					return;
				}
			}
			
			// The delegate receives the old target so the source side can take it in return. Only
			// after it agrees is the slot cleared and the dragged item added.
			if (dragDelegate(draggedItem, targetItem)) {
				if (targetItem != null)
					WorldScript.mLocalPlayer.mInventory.RemoveItemAt(x, y);
				
				WorldScript.mLocalPlayer.mInventory.AddItemAt(x, y, draggedItem);
				WorldScript.mLocalPlayer.mInventory.MarkEverythingDirty();
				MarkDirty();
			}
			
			return;
        }
	}

    /// <summary>
    /// Plain clicks need no handling on this panel, so this returns false.
    /// </summary>
    public bool ButtonClicked(string name)
    {
		return false;
    }
	
	/// <summary>
	/// A middle click on a filled slot selects its item on a hotbar. The HotBarManager hotbar takes
	/// cube stacks only; otherwise the survival hotbar takes cube stacks by type and value and
	/// other items by ID. Returns true for any filled slot, even if no hotbar is initialised.
	/// </summary>
	public bool ButtonMiddleClicked(string name) {
		if (name.StartsWith(SlotNameStart)) {
			int index = int.Parse(name.Substring(SlotNameStart.Length, name.Length - SlotNameStart.Length - SlotNameEnd.Length)) - 1;
			int x = index % 10;
			int y = index / 10;
			ItemBase item = WorldScript.mLocalPlayer.mInventory.GetItemAt(x, y);
			if (item != null) {
				if (HotBarManager.mbInited && item.mType == ItemType.ItemCubeStack) {
					ItemCubeStack blockItem = item as ItemCubeStack;
					HotBarManager.instance.SetCurrentSlot(blockItem.mCubeType, blockItem.mCubeValue);
				}
				else if (SurvivalHotBarManager.mbInited) {
					if (item.mType == ItemType.ItemCubeStack) {
						ItemCubeStack blockItem = item as ItemCubeStack;
						SurvivalHotBarManager.instance.SetCurrentSlot(blockItem.mCubeType, blockItem.mCubeValue);
					}
					else {
						SurvivalHotBarManager.instance.SetCurrentSlot(item.mnItemID);
					}
				}
				return true;
			}
		}
		return false;
	}

    /// <summary>
    /// Stores the hovered name for the help handler, then shows the slot item's name on whichever
    /// hotbar is initialised. The survival hotbar shows unresearched items as Unknown Material and
    /// puts the count before the name when it is above 1.
    /// </summary>
    public void ButtonEnter(string name)
    {
		mHoverButton = name;
		
        if (name.StartsWith(SlotNameStart))
        {
			int index = int.Parse(name.Substring(SlotNameStart.Length, name.Length - SlotNameStart.Length - SlotNameEnd.Length)) - 1;
			int x = index % 10;
			int y = index / 10;
			string label = string.Empty;
			ItemBase item = WorldScript.mLocalPlayer.mInventory.GetItemAt(x, y);
			if (item != null) {
				if (HotBarManager.mbInited) {
					label = ItemManager.GetItemName(item);
					HotBarManager.SetCurrentBlockLabel(label);
				}
				else if (SurvivalHotBarManager.mbInited) {
					if(WorldScript.mLocalPlayer.mResearch.IsKnown(item))
						label = ItemManager.GetItemName(item);
					else
						label = "Unknown Material";
					int quantity = ItemManager.GetCurrentStackSize(item);
					if (quantity > 1)
						SurvivalHotBarManager.SetCurrentBlockLabel(string.Format("{0} {1}", quantity, label));
					else
						SurvivalHotBarManager.SetCurrentBlockLabel(label);
				}
			}
        }
    }
	
	/// <summary>
	/// Clears the hover only if it still names this object, so a ButtonEnter on another slot is not
	/// undone.
	/// </summary>
	public void ButtonExit(string name) {
		if (mHoverButton == name)
			mHoverButton = null;
	}
	
	/// <summary>
	/// If the survival hotbar is missing, this logs and leaves the panel where it is. Otherwise it
	/// moves the panel and the current block name label together.
	/// </summary>
	void RepositionInventory(bool sidePanelVisible) {
		if(SurvivalHotBarManager.instance == null) {
			Debug.LogError("Error, SurvivalHotBarManager.instance is null!");
			return;
		}
		
		if (sidePanelVisible) {
			// Reposition the inventory
			gameObject.transform.localPosition = mStartPos + InventoryPanelScript.mMachineOffset;
			SurvivalHotBarManager.instance.RepositionCurrentBlockNameLabel(InventoryPanelScript.mMachineOffset);
		}
		else {
			gameObject.transform.localPosition = mStartPos;
			SurvivalHotBarManager.instance.ResetCurrentBlockNameLabelPosition();
		}
	}
	
	/// <summary>
	/// Opens the inventory. It adds the Inventory UI rules that lock movement, looking, building
	/// and interaction and show the cursor. It also redraws the grid, clears any stale drag source
	/// and switches the next weapon to the laser drill.
	/// </summary>
	public void Show(bool genericMachinePanelVisible) {
		UIManager.AddUIRules("Inventory", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
			
		Inventory_Panel_Graphics.gameObject.SetActive(true);
		Inventory_Panel_Labels.gameObject.SetActive(true);
		
		mbGenericMachinePanelVisible = genericMachinePanelVisible;
		
		RepositionInventory(genericMachinePanelVisible);
		
		UpdateContent();
		
		dragSourceX = -1;
		dragSourceY = -1;
		mbIsActive = true;
		
		WeaponSelectScript.SetNextWeapon(eWeaponType.eLaserDrill);
	}
	
	/// <summary>
	/// Fully closes the inventory: it clears hover and drag state, closes the split and suit
	/// panels, removes the UI rules and marks the panel inactive.
	/// </summary>
	public void Hide() {
		mHoverButton = null;
		
		if (UIManager.instance.mSplitPanel.gameObject.activeSelf) {
			UIManager.instance.mSplitPanel.Hide();
		}
		
		SurvivalHotBarManager.instance.ResetCurrentBlockNameLabelPosition();
		UIManager.RemoveUIRules("Inventory");
		
		Inventory_Panel_Graphics.gameObject.SetActive(false);
		Inventory_Panel_Labels.gameObject.SetActive(false);
		
		SuitPanel.Hide();
		
		dragSourceX = -1;
		dragSourceY = -1;
		mbIsActive = false;
	}
	
	/// <summary>
	/// Hides the visuals and side panels but keeps the UI rules, mbIsActive, drag source and hover,
	/// so Reshow can bring the panel back as it was.
	/// </summary>
	public void HideOnHelp() {
		if (UIManager.instance.mSplitPanel.gameObject.activeSelf) {
			UIManager.instance.mSplitPanel.Hide();
		}
		
		SurvivalHotBarManager.instance.ResetCurrentBlockNameLabelPosition();
		
		Inventory_Panel_Graphics.gameObject.SetActive(false);
		Inventory_Panel_Labels.gameObject.SetActive(false);
		SuitPanel.Hide();
	}
	
	/// <summary>
	/// Reactivates the visuals and restores the position for the stored machine-panel state; the
	/// grid is not redrawn here.
	/// </summary>
	public void Reshow() {
		Inventory_Panel_Graphics.gameObject.SetActive(true);
		Inventory_Panel_Labels.gameObject.SetActive(true);
		RepositionInventory(mbGenericMachinePanelVisible);
	}
}
