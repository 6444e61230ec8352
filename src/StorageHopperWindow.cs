/*
 * Holds the storage hopper's player actions as static methods, so the same code serves both the
 * local UI and the server. Each action changes the hopper and player inventory directly and, only
 * when not running as the server, sends a matching interface command. On the server,
 * HandleNetworkCommand calls the same methods, and because their send step is skipped there, a
 * command is never sent back. The item actions also show coloured floating text above the hopper
 * for the local player.
 */
using System;

public abstract class StorageHopperWindow
{
    public const String InterfaceName = "StorageHopperWindow";
    public const String InterfaceTogglePermissions = "TogglePermissions";
    public const String InterfaceToggleHoover = "ToggleHoover";
    public const String InterfaceTakeItems = "TakeItems";
    public const String InterfaceStoreItems = "StoreItems";

    /// <summary>
    /// Always reports success. The toggle is applied locally before the server hears about it, so
    /// the server repeats the same toggle when the command arrives.
    /// </summary>
    public static bool TogglePermissions(Player player, StorageHopper hopper)
    {
        hopper.TogglePermissions();

        if(!WorldScript.mbIsServer)
            NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceTogglePermissions, null, null, hopper);

        return true;
    }

    public static bool ToggleHoover(Player player, StorageHopper hopper)
    {
        hopper.ToggleHoover();

        if(!WorldScript.mbIsServer)
            NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceToggleHoover, null, null, hopper);

        return true;
    }

    public static bool TakeItems(Player player, StorageHopper hopper)
    {
        if(hopper.mnStorageUsed > 0)
        {
            // Only the hopper's first inventory item is taken per call, and only when the hopper
            // reports some storage in use.
            ItemBase item = hopper.RemoveFirstInventoryItem();

            if(item != null)
            {
                UnityEngine.Debug.Log("RemovingFirstInventoryItem from StorageHopper for " + player.mUserName);
                // If the player's inventory refuses the item, it goes back into the hopper. If the
                // hopper will not take it either, it is dropped in the world at the player's
                // position so it is not lost. Returning false here means no command is sent.
                if(!player.mInventory.AddItem(item))
                {
                    //Player inventory is full so put it back
                    if(!hopper.AddItem(item))
                        ItemManager.instance.DropItem(item, player.mnWorldX, player.mnWorldY, player.mnWorldZ, UnityEngine.Vector3.zero);

                    return false; //Avoid sending update packets
                }
                else
                {
                    //Floating text, if local
                    if(player.mbIsLocalPlayer)
                    {
                        // The colour checks run in order and a later match overwrites an earlier
                        // one. A cube stack that counts as both garbage and smeltable ore ends up
                        // green, and any item type not listed keeps the default green.
                        UnityEngine.Color color = UnityEngine.Color.green;

                        if(item.mType == ItemType.ItemCubeStack)
                        {
                            ItemCubeStack cubeStack = item as ItemCubeStack;

                            if(CubeHelper.IsGarbage(cubeStack.mCubeType))
                                color = UnityEngine.Color.red;

                            if (CubeHelper.IsSmeltableOre(cubeStack.mCubeType))
                                color = UnityEngine.Color.green;
                        }
                        if(item.mType == ItemType.ItemStack)
                        {
                            color = UnityEngine.Color.cyan;
                        }
                        if (item.mType == ItemType.ItemSingle)
                        {
                            color = UnityEngine.Color.white;
                        }
                        if (item.mType == ItemType.ItemCharge)
                        {
                            color = UnityEngine.Color.magenta;
                        }
                        if (item.mType == ItemType.ItemDurability)
                        {
                            color = UnityEngine.Color.yellow;
                        }
                        if (item.mType == ItemType.ItemLocation)
                        {
                            color = UnityEngine.Color.gray;
                        }

                        FloatingCombatTextManager.instance.QueueText(hopper.mnX, hopper.mnY + 1, hopper.mnZ, 1.0f, player.GetItemName(item), color, 1.5f);
                    }

                    // Runs after the inventory changed, so suit upgrades are re-checked against
                    // the new contents.
                    player.mInventory.VerifySuitUpgrades();

                    if(!WorldScript.mbIsServer)
                        NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceTakeItems, null, item, hopper);

                    return true;
                }
            }
        }

        return false;
    }

    public static bool StoreItems(Player player, StorageHopper hopper, ItemBase itemToStore)
    {


        // The item is taken out of the player's inventory before the hopper is offered it. A
        // player who does not hold the item therefore causes no change at all.
        if (!player.mInventory.RemoveItemByExample(itemToStore, true))
        {
            UnityEngine.Debug.Log("Player " + player.mUserName + " doesnt have " + itemToStore);
            return false;
        }

        // If the hopper refuses the item, it is added back to the player's inventory on both the
        // local-player and other-player paths, and the call reports failure without sending any
        // command.
        if (!hopper.AddItem(itemToStore))
        {
            UnityEngine.Debug.LogWarning("Bad thing that used to be unhandled! Thread interaccess probably caused this to screw up!");
            if (player == WorldScript.mLocalPlayer)
            {
                WorldScript.mLocalPlayer.mInventory.AddItem(itemToStore);
                return false;
            }
            else
                player.mInventory.AddItem(itemToStore);

            return false;
        }

        //Floating text, if local
        if(player.mbIsLocalPlayer)
        {
            UnityEngine.Color color = UnityEngine.Color.green;
            ItemBase item = itemToStore;

            if(item.mType == ItemType.ItemCubeStack)
            {
                ItemCubeStack cubeStack = item as ItemCubeStack;

                if (CubeHelper.IsGarbage(cubeStack.mCubeType))
                    color = UnityEngine.Color.red;

                if (CubeHelper.IsSmeltableOre(cubeStack.mCubeType))
                    color = UnityEngine.Color.green;
            }
            if (item.mType == ItemType.ItemStack)
            {
                color = UnityEngine.Color.cyan;
            }
            if (item.mType == ItemType.ItemSingle)
            {
                color = UnityEngine.Color.white;
            }
            if (item.mType == ItemType.ItemCharge)
            {
                color = UnityEngine.Color.magenta;
            }
            if (item.mType == ItemType.ItemDurability)
            {
                color = UnityEngine.Color.yellow;
            }
            if (item.mType == ItemType.ItemLocation)
            {
                color = UnityEngine.Color.gray;
            }

            FloatingCombatTextManager.instance.QueueText(hopper.mnX, hopper.mnY + 1, hopper.mnZ, 0.75f, "Stored " + player.GetItemName(item), color, 1.5f);
        }

        player.mInventory.VerifySuitUpgrades();

        // The stored item travels in the command's item context, so the server can run StoreItems
        // with the same example item against its own copy of the player.
        if (!WorldScript.mbIsServer)
            NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceStoreItems, null, itemToStore, hopper);

        return true;
    }

    /// <summary>
    /// Dispatches to the same static actions the UI uses. An unknown command changes nothing but
    /// still returns the hopper and the player's inventory in the response.
    /// </summary>
    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        StorageHopper hopper = nic.target as StorageHopper;

        switch (nic.command)
        {
            case InterfaceTogglePermissions:
                TogglePermissions(player, hopper);
                break;
            case InterfaceToggleHoover:
                ToggleHoover(player, hopper);
                break;
            case InterfaceTakeItems:
                TakeItems(player, hopper);
                break;
            case InterfaceStoreItems:
                StoreItems(player, hopper, nic.itemContext);
                break;
        }

        return new NetworkInterfaceResponse
        {
            entity = hopper,
            inventory = player.mInventory
        };
    }
}
