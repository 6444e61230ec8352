/*
 * Turns the use of an inventory item into a game action and decides whether that use costs the
 * item. PerformItemAction finds the first inventory item with the given ID and dispatches on the
 * action listed in that ID's item entry. Outside creative mode it then takes one from a stack or
 * removes the item. BuildBlock, OrePing and the Custom path read the entry's ActionParameter or
 * hand the item to the mod manager, and a false or declined result keeps the item.
 * ModItemActionParameters and ModItemActionResults carry the consumer and item to mods and the
 * consume decision back.
 */
using System;
using UnityEngine;

public partial class PlayerConsumer 
{
    public LocalPlayerScript mLocalPlayer;

    public PlayerConsumer(LocalPlayerScript localScript) //constructor
    {
        this.mLocalPlayer = localScript;
    }

    public void PerformItemAction(int buildItemID)
    {
        // Only the first match is used; if the player has none, the method logs and returns, so
        // nothing is done and nothing is consumed.
        ItemBase itemOrBlockToUse = this.mLocalPlayer.mPlayer.mInventory.FindFirstItem(buildItemID);

        if (itemOrBlockToUse == null) { Debug.Log("Player inventory does not contain item with ID " + buildItemID); return; }

        // The action is looked up by ID in the item entry table, not taken from the inventory item
        // itself.
        ItemActions action = ItemEntry.mEntries[buildItemID].ItemAction;

        switch (action)
        {
            case ItemActions.ThrowGlowStick:
                ThrowGlowStick(itemOrBlockToUse);
                break;
            case ItemActions.GainPower:
                GainPower(itemOrBlockToUse);
                break;
            case ItemActions.BuildBlock:
                // A false result means no item was applied, so the method returns before
                // consumption.
                if (!BuildBlock(itemOrBlockToUse)) return;
                break;
            case ItemActions.OrePing:
                OrePing(itemOrBlockToUse);
                break;
            case ItemActions.MarkLocation:
                MarkLocation(itemOrBlockToUse);
                return; //always return here because this item action does not consume items
            case ItemActions.Consume:
                // Holds nothing right now, but target fall through with the assumption of consumption
                break;
            case ItemActions.Custom:
                var modParameters = new ModItemActionParameters(this, itemOrBlockToUse);
                var modResults = ModManager.instance.PerformItemAction(modParameters);

                // A mod that returns no result, or a result whose Consume is false (as the
                // parameterless constructor leaves it), keeps the item.
                if (modResults == null) return;
                if (!modResults.Consume) return;
                break;
            case ItemActions.None:
                return;
            default:
                // Any enum value without a case here throws rather than silently consuming the
                // item.
                throw new NotImplementedException("ItemAction: " + action + " missing implementation!");
        }

        // Runs for every action that reaches this point; MarkLocation, None, a failed BuildBlock and
        // a Custom result that is null or declines consumption have already returned, so they never
        // lose an item.
        if (WorldScript.meGameMode != eGameMode.eCreative) //sandbox mode has unlimited items
        {
            // Only stacks above one are decremented in place; for example 3 becomes 2 and the
            // method returns, while a stack of 1 or a non-stack item falls through to removal.
            if (itemOrBlockToUse.mType == ItemType.ItemStack) //item stack
            {
                ItemStack item = itemOrBlockToUse as ItemStack;

                if (item.mnAmount > 1)
                {
                    item.mnAmount--;

                    this.mLocalPlayer.mPlayer.mInventory.MarkEverythingDirty();

                    return;
                }
            }

            this.mLocalPlayer.mPlayer.mInventory.RemoveSpecificItem(itemOrBlockToUse);

            HotBarManager.MarkAsDirty(); //trigger the GUI
            SurvivalHotBarManager.MarkAsDirty();
        }
    }

    public void ThrowGlowStick(ItemBase itemToUse) 
    {
        Vector3 position;

        // The glow stick starts one unit above the player's position and is thrown along the
        // player's forward direction.
        position = this.mLocalPlayer.mPosition + Vector3.up;

        OldCollectableManager.instance.ThrowGlowstick(position, this.mLocalPlayer.mForwards);
    }

    public bool BuildBlock(ItemBase itemToUse) 
    {
        // The parameter must name a cube type; empty text or a name that resolves to type 0 throws
        // instead of building.
        string actionData = ItemEntry.mEntries[itemToUse.mnItemID].ActionParameter;
        if (string.IsNullOrEmpty(actionData)) { throw new AssertException(ItemManager.GetItemName(itemToUse) + " item entry does not contain an ActionParameter"); }

        ushort typeToBuild = 0; ushort valueToBuild = 0;
        TerrainData.GetCubeForName(actionData, out typeToBuild, out valueToBuild);
        if (typeToBuild == 0) { throw new AssertException(ItemManager.GetItemName(itemToUse) + " ActionParameter references unknown cubetype [" + actionData + "]"); }

        // The target is the face position currently selected by the block picker.
        long selectFaceX = this.mLocalPlayer.mPlayerBlockPicker.selectFaceX;
        long selectFaceY = this.mLocalPlayer.mPlayerBlockPicker.selectFaceY;
        long selectFaceZ = this.mLocalPlayer.mPlayerBlockPicker.selectFaceZ;

        // Only a successful build applies the item; otherwise PerformItemAction keeps it.
        if (mLocalPlayer.mBuilder.BuildOrientation(selectFaceX, selectFaceY, selectFaceZ, typeToBuild, valueToBuild, 65))
        {
            Debug.Log("Building cube " + TerrainData.GetNameForValue(typeToBuild, valueToBuild) + " for item " + ItemManager.GetItemName(itemToUse) + " (parameter: " + actionData + ")");

            // The item is applied to the cube's entity, so cube types without an entity are logged
            // as an error and the item is neither applied nor consumed.
            if (!CubeHelper.HasEntity(typeToBuild))
            {
                Debug.LogError("Build block cube " + TerrainData.GetNameForValue(typeToBuild, valueToBuild) + " does not have an entity to apply given item " + ItemManager.GetItemName(itemToUse.mnItemID) + "! why would you need an item to build this?");
                return false;
            }

            // The item is queued against the same selected face, so it reaches the entity of the
            // cube just built.
            mLocalPlayer.mBuilder.QueueItemApplication(itemToUse, this.mLocalPlayer.mPlayerBlockPicker.selectFaceX, this.mLocalPlayer.mPlayerBlockPicker.selectFaceY, this.mLocalPlayer.mPlayerBlockPicker.selectFaceZ);
            return true;
        }
        return false;
    }
    public void OrePing(ItemBase itemToUse)
    {
        // The parameter is optional here; when empty, oreToPing stays 0 and the ping is requested
        // with that value, while a nonempty name that resolves to 0 throws.
        string actionData = ItemEntry.mEntries[itemToUse.mnItemID].ActionParameter;

        ushort oreToPing = 0; ushort unused = 0;
        if (!string.IsNullOrEmpty(actionData))
        {
            TerrainData.GetCubeForName(actionData, out oreToPing, out unused);
            if (oreToPing == 0) throw new AssertException(string.Format("Action Parameter [{0}] for OrePing by item {1} not found!", actionData, ItemManager.GetItemName(itemToUse)));
        }

        SurvivalPlayerScript.instance.DoPing(SurvivalPlayerScript.ePingMode.ColoredOre, oreToPing, false);
    }

    public void MarkLocation(ItemBase itemToUse) 
    {
        // Only location items can store a position; any other type is logged and left unchanged,
        // and PerformItemAction still returns without consuming it.
        if (itemToUse.mType == ItemType.ItemLocation)
        {
            ItemLocation loc = itemToUse as ItemLocation;

            // The position comes from the selected face and the facing of the world's local player
            // instance, not from mLocalPlayer.
            loc.mLocX = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFaceX;
            loc.mLocY = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFaceY;
            loc.mLocZ = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFaceZ;
            loc.mLookVector = WorldScript.instance.localPlayerInstance.mForwards;

            WorldScript.mLocalPlayer.mInventory.MarkDirty();

            Debug.Log("Location set!");
        }
        else
        {
            Debug.Log("Item " + ItemManager.GetItemName(itemToUse) + " is wrong item type to store location! Type: " + itemToUse.mType);
        }
    }
}

/// <summary>
/// Passed to ModManager for Custom actions, giving the mod the consumer and the exact inventory
/// item that was found.
/// </summary>
public class ModItemActionParameters
{
    public PlayerConsumer Consumer;
    public ItemBase ItemToUse;

    public ModItemActionParameters(PlayerConsumer consumer, ItemBase itemToUse)
    {
        this.Consumer = consumer;
        this.ItemToUse = itemToUse;
    }
}

public class ModItemActionResults
{
    /// <summary>
    /// Read only for Custom actions: true lets PerformItemAction go on to consume the item, and it
    /// defaults to false.
    /// </summary>
    public bool Consume;

    public ModItemActionResults()
    {
        
    }

    public ModItemActionResults(bool consume)
    {
        Consume = consume;
    }
}
