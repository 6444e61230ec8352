/*
 * Builds and refreshes the Ore Smelter's machine window and carries out the player's hopper
 * actions on an OreSmelter. SpawnWindow lays out named widgets through the shared manager.
 * UpdateMachine then runs each frame and compares the smelter's fields with the cached last*
 * values, so labels and icons are rewritten only when something changed. Clicks, drags and
 * removals change the smelter locally and, on a client, send an interface command named by the
 * constants below. HandleNetworkCommand replays those commands for the sending player through the
 * same static TakeBars, TakeOres and FeedOres helpers. The static dirty flag forces a full status
 * refresh on the next UpdateMachine after any such change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Draws a window with a selection of buttons or actions for a given machine. Use constants as names
/// if possible for faster hashing.
/// </summary>
public class SmelterMachineWindow : BaseMachineWindow
{
	/// <summary>
	/// Window name sent with every interface command this window issues.
	/// </summary>
	public const string InterfaceName = "SmelterMachineWindow";
	
	/// <summary>
	/// Command strings matched by the switch in HandleNetworkCommand, so they must stay constant
	/// and distinct from each other.
	/// </summary>
	public const string InterfaceFeedOre = "FeedOre";
	public const string InterfaceTakeOres = "TakeOres";
	public const string InterfaceTakeBars = "TakeBars";

	/// <summary>
	/// Static, so it is shared by every instance of this window. Actions and network updates set
	/// it, and UpdateMachine clears it after UpdateState runs.
	/// </summary>
	static bool dirty = false;
	/// <summary>
	/// Cached values from the last refresh. UpdateOperation redraws a widget only when the
	/// smelter's current value differs from its cached one.
	/// </summary>
	OreSmelter.eState lastState;
	ushort lastInputType = 0;
	int lastInputCount = 0;
	/// <summary>
	/// -1 means no output item, the same value UpdateOperation uses for an empty output hopper.
	/// </summary>
	int lastOutputType;
	int lastOutputCount = 0;
	float lastSmeltTime;
	float lastTemperature;
	float feedOreLocal;
	float feedOreSync;

	/// <summary>
	/// Lays out every widget by name. These names are the keys later used by UpdateLabel,
	/// UpdateIcon and the button and drag handlers, so they must match exactly.
	/// </summary>
	public override void SpawnWindow(SegmentEntity targetEntity)
	{
		OreSmelter smelter = targetEntity as OreSmelter;
		
		UIManager.instance.ShowInventoryPanel();
		
		manager.SetTitle("Ore Smelter");

		manager.AddPowerBar("power",0,0);
		manager.AddLabel( GenericMachineManager.LabelType.OneLineFullWidth, "temperature_label", "Temperature", Color.white, false, 180,-15);
		manager.AddBigLabel("temperature","100 C",Color.white, 190,5);
		manager.AddBigLabel("status", "Heating", Color.white,160,30);

		manager.AddHugeLabel("input_hopper_count","9999",Color.white,0, 80);
		manager.AddIcon("input_hopper","empty",Color.white,70,80);
		// Placeholder text, the same string UpdateOperation restores when the displayed ore type
		// goes back to Null.
		manager.AddBigLabel("input_hopper_name","Requires " + smelter.mnOrePerBar + " Ore",Color.white,130,80);
		manager.AddLabel( GenericMachineManager.LabelType.OneLineFullWidth, "input_hopper_hint", "Click icon to clear", Color.white, false, 170,104);
		manager.AddButton("feed_ore","Add Ore",100,150);


		manager.AddHugeLabel("output_hopper_count","9999",Color.white,0, 234);
		manager.AddIcon("output_hopper","empty",Color.white,70,234);
		// Drawn at the same position as output_hopper, so the radial fill sits over the bar icon
		// to show smelting progress.
		manager.AddRadialFillIcon("output_hopper_fill","empty", 0, Color.white,70,234);
		manager.AddBigLabel("output_hopper_name","Add Ore to begin!",Color.white,130,234);
		manager.AddLabel( GenericMachineManager.LabelType.OneLineFullWidth, "output_hopper_hint", "Click icon to retrieve", Color.white, false, 170,258);		
		
		// Seeding the caches with values such as float.MaxValue and a count of 9999 makes the
		// first UpdateOperation redraw those widgets over the placeholder text. Temperature is
		// seeded at 100 to match the "100 C" placeholder, so a 100-degree reading needs no redraw.
		lastSmeltTime = float.MaxValue;
		lastTemperature = 100.0f;
		lastInputCount = 9999;
		lastOutputCount = 9999;

		// Forces UpdateState on the first frame, so the status label shows the real state instead
		// of the Heating placeholder.
		dirty = true;
		lastInputType = 0;
		lastOutputType = -1;
	}

	
	/// <summary>
	/// Lists handbook entries for the machine, the ore in its input, the bar that ore becomes, and
	/// any other item in the output hopper. The ore and bar entries appear only when the input
	/// holds at least one ore. The output hopper entry is skipped when its item ID equals that bar
	/// or its amount is zero, so the same bar is never listed twice.
	/// </summary>
	public override List<HandbookContextEntry> GetContextualHelp( SegmentEntity targetEntity )
	{
		List<HandbookContextEntry> entries = new List<HandbookContextEntry>();
		
		OreSmelter ore_furnace = targetEntity as OreSmelter;
		entries.Add( HandbookContextEntry.Material( 750, ore_furnace.mCube, ore_furnace.mValue, "Selected Machine"));

		ushort ore_type = ore_furnace.mOreType;
		int count       = ore_furnace.mnOreCount;
		int output_type = -1;

		if(ore_type != BlockTypes.Null && count > 0)
		{		
			entries.Add( HandbookContextEntry.Material( 642, ore_type, 0, "Ingredient in Ore Smelter"));

			output_type = OreSmelter.GetBarIDFromOreType(ore_type);
			entries.Add( HandbookContextEntry.Material( 641, output_type, "Output of Ore Smelter"));
		}

		ItemBase output = ore_furnace.mOutputHopper;
		
		if(output != null)
		{
			int potential_output_type = output.mnItemID;
			
			if(potential_output_type >= 0 
			&& (potential_output_type != output_type)
			&& ((ItemStack)output).mnAmount > 0)
			{		
				entries.Add( HandbookContextEntry.Material( 640, potential_output_type, "Output of Ore Smelter"));
			}
		}		
		
		return entries;		
	}
	
	/// <summary>
	/// Runs every frame while the window is open. The power bar is always updated. The status
	/// refresh happens only after a state change, a network update or an action that set dirty. The
	/// per-value refresh runs every time.
	/// </summary>
	public override void UpdateMachine( SegmentEntity targetEntity )
	{
		OreSmelter ore_furnace = targetEntity as OreSmelter;
		
		manager.UpdatePowerBar("power", ore_furnace.mrCurrentPower, ore_furnace.mrMaxPower);

		if(ore_furnace.meState != lastState)
			dirty = true;

		if (targetEntity.mbNetworkUpdated)
		{
			dirty = true;
			// Cleared here so that one network update causes one refresh, not one per frame.
			targetEntity.mbNetworkUpdated = false;
		}

		if(dirty)
		{
			UpdateState(ore_furnace);
			dirty = false;
		}

		UpdateOperation(ore_furnace);
	}

	/// <summary>
	/// Writes the status label; any state not listed in the switch shows WIP.
	/// </summary>
	void UpdateState(OreSmelter smelter)
	{
		lastState = smelter.meState;

		string state = "WIP";
		switch(smelter.meState)
		{
		 case OreSmelter.eState.eWaitingOnMatTrigger:
			state = "Idle";
			break;
		 case OreSmelter.eState.eObtainingMats:
			state = "Gathering Materials";
			break;
		 case OreSmelter.eState.eHeating:
			state = "Heating";
			break;
		 case OreSmelter.eState.eSmelting:
			state = "Smelting";
			break;
		}
		manager.UpdateLabel("status", state, Color.white);
		// int.MinValue never equals a real count, so the following UpdateOperation redraws the
		// input count and its hint, whose text depends on the state just shown.
		lastInputCount = int.MinValue;
	}

	/// <summary>
	/// Compares each smelter value with its cache and touches only the widgets whose values
	/// changed.
	/// </summary>
	void UpdateOperation(OreSmelter smelter)
	{
		if(lastTemperature != smelter.mrTemperature)
		{
			lastTemperature = smelter.mrTemperature;
			manager.UpdateLabel("temperature",string.Format("{0:N0} C",lastTemperature),Color.white);
		}

		if(lastSmeltTime != smelter.mrRemainingSmeltTime)
		{
			lastSmeltTime = smelter.mrRemainingSmeltTime;
			// Fill is the fraction of smelt time remaining. For example, 3 seconds left of 12
			// gives 0.25.
			float fill = lastSmeltTime / smelter.mrSmeltTime;
			manager.UpdateIconFill("output_hopper_fill", fill);
		}

		ushort ore_type = smelter.mOreType;
		int count       = smelter.mnOreCount;
		// An empty input while idle or gathering is shown as no ore at all, even if the smelter
		// still records an ore type. During heating or smelting, the last ore type stays visible.
		if(count == 0)
		{
			if(smelter.meState == OreSmelter.eState.eWaitingOnMatTrigger 
			|| (smelter.meState == OreSmelter.eState.eObtainingMats))
				ore_type = BlockTypes.Null;
		}

		if(lastInputType != ore_type)
		{
			lastInputType = ore_type;
			
			string sprite = "empty";
			string name = "Requires " + smelter.mnOrePerBar + " Ore";
			if(ore_type != BlockTypes.Null)
			{
				sprite = TerrainData.GetIconNameForValue(ore_type, 0);
				name = TerrainData.GetNameForValue(ore_type, 0);
			}

			manager.UpdateIcon( "input_hopper", sprite, Color.white);
			manager.UpdateLabel ("input_hopper_name", name, Color.white);
		}

		if(lastInputCount != count)
		{
			lastInputCount = count;
			// The #### custom format prints nothing for zero, so an empty hopper shows a blank,
			// right-aligned field of width 4 instead of 0.
			manager.UpdateLabel("input_hopper_count", string.Format("{0,4:####}",lastInputCount),Color.white);
			// The clear hint is offered only when ore is present while gathering or heating.
			if(count > 0 && (smelter.meState == OreSmelter.eState.eObtainingMats || smelter.meState == OreSmelter.eState.eHeating))
			{
				manager.UpdateLabel("input_hopper_hint", "Click icon to clear", Color.white);
			}
			else
			{
				manager.UpdateLabel("input_hopper_hint", string.Empty, Color.white);
			}
		}

		ItemBase output = smelter.mOutputHopper;
		int output_count = 0;

		int output_type = -1;
		if(output != null)
		{
			// The output hopper is read as an ItemStack. Its item ID and amount drive both the
			// count label and the icon.
			ItemStack stack = (ItemStack)output;
			output_type = stack.mnItemID;
			output_count = stack.mnAmount;
		}

		if(lastOutputCount != output_count)
		{
			lastOutputCount = output_count;
			manager.UpdateLabel("output_hopper_count", string.Format("{0,4:####}",lastOutputCount),Color.white);
			if(output_count == 0)
			{
				manager.UpdateLabel("output_hopper_hint", string.Empty, Color.white);
			}
			else
			{
				manager.UpdateLabel("output_hopper_hint", "Click icon to retrieve", Color.white);
			}
		}

		// Mirrors the input rule: an empty output while idle or gathering shows no item, even if a
		// stack object still exists.
		if(output_count == 0)
		{
			if(smelter.meState == OreSmelter.eState.eWaitingOnMatTrigger 
			|| (smelter.meState == OreSmelter.eState.eObtainingMats))
				output_type = -1;
		}

		if(lastOutputType != output_type)
		{
			lastOutputType = output_type;

			string sprite = "empty";
			string name = string.Empty;
			if(output_type != -1)
			{
				// The bar's sprite is used for both the plain icon and the grey fill overlay drawn
				// over it.
				sprite = ItemEntry.mEntries[ output_type ].Sprite;
				name = ItemEntry.mEntries[ output_type ].Plural;
			}

			manager.UpdateIcon( "output_hopper", sprite, Color.white);
			manager.UpdateIcon( "output_hopper_fill", sprite, Color.grey);
			manager.UpdateLabel ("output_hopper_name", name, Color.white);
		}
	}

	/// <summary>
	/// Returns true whenever the smelter has an output item, passing that item to the player's
	/// inventory through FitItem. It returns false only when GetInventory yields null.
	/// </summary>
	public static bool TakeBars(Player player, OreSmelter smelter)
	{
		ItemBase item = smelter.GetInventory();
		if(item != null)
		{
			PlayerInventory inventory = player.mInventory;
			inventory.FitItem(item);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns ore to the player but keeps mnOrePerBar ore in the hopper while smelting. For
	/// example, 20 ore at 5 per bar while smelting leaves 15 to take. For the local player, the
	/// input hopper stack is resized to that amount, and the amount FitItem reports becomes the
	/// count taken; if that is zero, the method returns false. The smelter is then reduced by that
	/// count.
	/// </summary>
	public static bool TakeOres(Player player, OreSmelter smelter)
	{
		if(smelter.mOreType != BlockTypes.Null)
		{		
			int residual = 0;
			if(smelter.meState == OreSmelter.eState.eSmelting)
				residual = smelter.mnOrePerBar;

			int stack = smelter.GetInputCount();
			if(stack <= residual)
				return false;
			stack -= residual;

			if(player == WorldScript.mLocalPlayer)
			{
				ItemCubeStack source = smelter.GetInputHopper();
				source.mnAmount = stack;
				int success = player.mInventory.FitItem(source);
				if(success == 0)
				{
					return false;
				}
				stack = success;
			}

			smelter.DeductInput(stack);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Feeds by ore type and leaves it to the smelter to decide whether this player can supply that
	/// ore.
	/// </summary>
	public static bool FeedOres(Player player, OreSmelter smelter, ushort oreType)
	{
		return smelter.AttemptFeedOre(oreType, player);
	}

	/// <summary>
	/// Accepts every drag, so HandleItemDragStatic goes ahead whenever its own checks pass.
	/// </summary>
	private static bool DummyDragDelegate (ItemBase a, ItemBase b)
	{
		return true;
	}

	/// <summary>
	/// Feeds a concrete item by running the input-hopper drop logic as if the item had been dropped
	/// on the icon. That logic reports no result, so this method returns true.
	/// </summary>
	public static bool FeedOres(Player player, OreSmelter smelter, ItemBase sourceItem)
	{		
		HandleItemDragStatic("input_hopper", sourceItem, DummyDragDelegate, smelter, player);
		return true;
	}

	/// <summary>
	/// Clicking a hopper icon takes its contents, and clicking feed_ore feeds the next ore the
	/// player can supply. Each action runs locally first and, on a client, is then sent so the
	/// server replays the same helper for this player.
	/// </summary>
	public override bool ButtonClicked( string name, SegmentEntity targetEntity )
	{
		OreSmelter smelter = targetEntity as OreSmelter;
		if(name.Equals("output_hopper"))
		{
			if(TakeBars(WorldScript.mLocalPlayer, smelter))
			{
				AudioHUDManager.instance.OrePickup();
				
				dirty = true;
				if(!WorldScript.mbIsServer)
				{
					NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceTakeBars, null, null, smelter);
				}
				return true;
			}
		}
		else if(name.Equals("input_hopper"))
		{
			if(TakeOres(WorldScript.mLocalPlayer, smelter))
			{
				AudioHUDManager.instance.OrePickup();
				
				dirty = true;
				if(!WorldScript.mbIsServer)
				{
					NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceTakeOres, null, null, smelter);
				}
				return true;
			}
		}
		else if(name.Equals("feed_ore"))
		{ 
			Debug.Log("feed_ore button up");
			// The previous ore type is kept so that a status refresh is forced only when feeding
			// changes the type. The type is sent as text and parsed back by HandleNetworkCommand.
			ushort old_ore = smelter.mOreType;
			ushort feed = smelter.FindFeedableOre(WorldScript.mLocalPlayer);
			if(FeedOres(WorldScript.mLocalPlayer, smelter, feed))
			{					 
				AudioHUDManager.instance.HUDClick();
				if(old_ore != feed)
				{
					dirty = true;
				}
				if(!WorldScript.mbIsServer)
				{
					NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceFeedOre, feed.ToString(), null, smelter);
				}
			}
		}

		return false;
	}

	public override void ButtonDown(string name, SegmentEntity targetEntity)
	{
		OreSmelter smelter = targetEntity as OreSmelter;
	}

	/// <summary>
	/// Offers a hopper's own item as the drag source. The output is offered only when it holds
	/// something. The input is offered only when it holds more than the ore reserved for the bar
	/// being smelted.
	/// </summary>
	public override ItemBase GetDragItem(string name, SegmentEntity targetEntity)
	{
		OreSmelter smelter = targetEntity as OreSmelter;

		if(name.Equals("output_hopper"))
		{
			if(smelter.mOutputHopper != null)
			{
				ItemStack stack = (ItemStack)smelter.mOutputHopper;
				if(stack.mnAmount == 0)
					return null;

				return smelter.mOutputHopper;
			}
		}
		else if(name.Equals("input_hopper"))
		{		
			int residual = 0;
			if(smelter.meState == OreSmelter.eState.eSmelting)
				residual = smelter.mnOrePerBar;

			int stack = smelter.GetInputCount();
			if(stack > residual)
			{
				return smelter.GetInputHopper();
			}
		}
		
		return null;
	}

	/// <summary>
	/// Completes a drag out of a hopper. Dragging out is refused whenever another item would be
	/// swapped in.
	/// </summary>
	public override bool RemoveItem(string name, ItemBase originalItem, ItemBase swapitem, SegmentEntity targetEntity)
	{
		OreSmelter smelter = targetEntity as OreSmelter;

		if(name.Equals("output_hopper"))
		{
			if(swapitem != null)
				return false;

			ItemStack source = (ItemStack)originalItem;
			if(source.mnAmount == 0)
				return false;
			
			smelter.ClearOutput();
			
			dirty = true;
			if(!WorldScript.mbIsServer)
			{
				NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceTakeBars, null, null, smelter);
			}
			return true;
		}
		else if(name.Equals("input_hopper"))
		{			
			if(swapitem != null)
				return false;

			int residual = 0;
			if(smelter.meState == OreSmelter.eState.eSmelting)
				residual = smelter.mnOrePerBar;

			int stack = smelter.GetInputCount();
			if(stack <= residual)
				return false;

			((ItemCubeStack)originalItem).mnAmount = stack - residual;
			if(((ItemCubeStack)originalItem).mnAmount <= 0)
				return false;

			smelter.DeductInput(stack - residual);
			if(!WorldScript.mbIsServer)
			{
				NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceTakeOres, null, null, smelter);
			}
			dirty = true;
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Forwards to the static version with the local player, so network command handling can reuse
	/// the same logic for any player.
	/// </summary>
	public override void HandleItemDrag(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate, SegmentEntity targetEntity)
	{
		HandleItemDragStatic(name, draggedItem, dragDelegate, targetEntity, WorldScript.mLocalPlayer);
	}

	/// <summary>
	/// Handles a drop on the input hopper. The stack must be a cube stack that the smelter accepts
	/// as an ingredient and that the player has researched. If it matches the hopper's cube type,
	/// it tops the hopper up. Otherwise, unless the smelter is smelting, the old contents are
	/// returned to the player and replaced.
	/// </summary>
	public static void HandleItemDragStatic(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate, SegmentEntity targetEntity, Player player)
	{
		OreSmelter smelter = targetEntity as OreSmelter;
		if(name.Equals("input_hopper"))
		{ 
			ItemCubeStack draggedStack = draggedItem as ItemCubeStack;
			if(draggedStack == null)
				return;

			int residual_count = smelter.GetInputCount();
			if(!smelter.IsValidIngredient(draggedItem))
				return;

			if(!player.mResearch.IsKnown(draggedStack.mCubeType, draggedStack.mCubeValue))
				return;
			
			ItemCubeStack sourceStack = smelter.GetInputHopper();
			if(sourceStack != null && sourceStack.mCubeType == draggedStack.mCubeType)
			{
				int capacity = smelter.GetCapacity(draggedStack.mCubeType);
				// Room left is capacity minus what the hopper already holds. For example, capacity
				// 50 with 35 held leaves 15.
				int remaining = capacity - residual_count;
				if(remaining <= 0) 
					return;

				if(smelter.mOreType != BlockTypes.Null
				&& smelter.mOreType != draggedStack.mCubeType)
					return;

				if(remaining >= draggedStack.mnAmount)
				{
					// Integer division rounds down to whole bars: 23 ore at 5 per bar gives a
					// batch of 20 and a diff of 3. A stack that divides exactly moves whole
					// through dragDelegate. Otherwise, only the batch is taken and the remainder
					// stays in the dragged stack.
					int batch = (draggedStack.mnAmount / smelter.mnOrePerBar) * smelter.mnOrePerBar;
					int diff = draggedStack.mnAmount - batch;

					if(diff == 0)
					{
						if(dragDelegate(draggedItem, null))
						{
							smelter.AddCubeTypeOre(draggedStack.mCubeType, draggedStack.mnAmount);
							if(!WorldScript.mbIsServer)
							{
								NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceFeedOre, null, draggedItem, smelter);
							}
						}
					}
					else
					{
						draggedStack.mnAmount -= batch;
						smelter.AddCubeTypeOre(draggedStack.mCubeType, batch);
						if(!WorldScript.mbIsServer)
						{
							NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceFeedOre, null, ItemManager.SpawnCubeStack(draggedStack.mCubeType, 0, batch), smelter);
						}
						InventoryPanelScript.MarkDirty();
					}
				}
				else
				{
					// When there is more ore than room, exactly the remaining room is moved,
					// without rounding to whole bars, and the rest stays in the dragged stack.
					draggedStack.mnAmount -= remaining;
					smelter.AddCubeTypeOre(draggedStack.mCubeType, remaining);
					if(!WorldScript.mbIsServer)
					{
						NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceFeedOre, null, ItemManager.SpawnCubeStack(draggedStack.mCubeType, 0, remaining), smelter);
					}
					InventoryPanelScript.MarkDirty();
				}
			}
			else
			{
				// Changing the ore type is refused during smelting, so the bar in progress keeps
				// its input.
				if(smelter.meState == OreSmelter.eState.eSmelting)
					return;

				int capacity = smelter.GetCapacity(draggedStack.mCubeType);
				if(capacity == 0) return;

				if(capacity >= draggedStack.mnAmount)
				{
					int batch = (draggedStack.mnAmount / smelter.mnOrePerBar) * smelter.mnOrePerBar;
					int diff = draggedStack.mnAmount - batch;
					if(diff == 0)
					{
						// Here the delegate receives the old hopper stack as the swap item before
						// the input is cleared and refilled.
						if(dragDelegate(draggedItem, sourceStack))
						{
							smelter.ClearInput();
							smelter.AddCubeTypeOre(draggedStack.mCubeType, draggedStack.mnAmount);
							if(!WorldScript.mbIsServer)
							{
								NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceFeedOre, null, draggedItem, smelter);
							}
						}
					}
					else
					{
						// With a remainder, the old hopper contents must first fit into the
						// player's inventory. If FitItem places nothing, the drop is abandoned
						// before anything changes.
						if(sourceStack != null)
						{
							if(player.mInventory.FitItem(sourceStack) == 0)
								return;
						}

						draggedStack.mnAmount -= batch;
						smelter.ClearInput();
						smelter.AddCubeTypeOre(draggedStack.mCubeType, batch);
						if(!WorldScript.mbIsServer)
						{
							NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceFeedOre, null, ItemManager.SpawnCubeStack(draggedStack.mCubeType, 0, batch), smelter);
						}
						InventoryPanelScript.MarkDirty();
					}
				}
				else
				{
					if(sourceStack != null)
					{
						if(player.mInventory.FitItem(sourceStack) == 0)
							return;
					}

					draggedStack.mnAmount -= capacity;
					smelter.ClearInput();
					smelter.AddCubeTypeOre(draggedStack.mCubeType, capacity);
					if(!WorldScript.mbIsServer)
					{
						NetworkManager.instance.SendInterfaceCommand(SmelterMachineWindow.InterfaceName, SmelterMachineWindow.InterfaceFeedOre, null, ItemManager.SpawnCubeStack(draggedStack.mCubeType, 0, capacity), smelter);
					}
					InventoryPanelScript.MarkDirty();
				}
			}
			// Reached by every path that did not return early, so the next UpdateMachine refreshes
			// the status and counts.
			dirty = true;
		}
	}

	/// <summary>
	/// Applies a command received from a client to the target smelter on behalf of that player. It
	/// always returns the smelter and that player's inventory, and unknown commands change nothing.
	/// </summary>
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
	{
		OreSmelter smelter = nic.target as OreSmelter;
		switch(nic.command)
		{
			case SmelterMachineWindow.InterfaceTakeBars:
			{
				TakeBars(player, smelter);
				
				break;
			}
			case SmelterMachineWindow.InterfaceTakeOres:
			{
				TakeOres(player, smelter);
				
				break;
			}
			case SmelterMachineWindow.InterfaceFeedOre:
			{
				// A text payload carries an ore type from the feed button. If feeding by type
				// fails, one bar's worth of that ore is dropped as a new stack at the smelter's
				// position, moving upward.
				if(nic.payload != null)
				{
					ushort oreType;
					if(ushort.TryParse(nic.payload, out oreType))
					{
						if(!FeedOres(player, smelter, oreType))
						{
							ItemManager.DropNewCubeStack(oreType, 
																												TerrainData.GetDefaultValue(oreType), 
																												smelter.mnOrePerBar, 
																												smelter.mnX, smelter.mnY, smelter.mnZ,
																												Vector3.up);
						}
					}
				}
				else if(nic.itemContext != null)
				{
					// An item payload carries the stack moved by a drag. If feeding reports
					// failure and the item is a cube stack, the same type, value and amount are
					// dropped at the smelter.
					if(!FeedOres(player, smelter, nic.itemContext))
					{
						if(nic.itemContext.mType == ItemType.ItemCubeStack)
						{
							ushort type = ((ItemCubeStack)nic.itemContext).mCubeType;
							ushort value = ((ItemCubeStack)nic.itemContext).mCubeValue;
							int amount = ((ItemCubeStack)nic.itemContext).mnAmount;
							ItemManager.DropNewCubeStack(type, 
							                             value, 
							                             amount, 
							                             smelter.mnX, smelter.mnY, smelter.mnZ,
							                             Vector3.up);
						}
					}
				}
				break;
			}
			default:
			{
				return new NetworkInterfaceResponse
				{
					entity = smelter,
					inventory = player.mInventory,
				};
			}
		}
		return new NetworkInterfaceResponse
		{
			entity = smelter,
			inventory = player.mInventory,
		};
	}
}
