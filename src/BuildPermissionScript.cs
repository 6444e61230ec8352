/*
 * Decides whether the local player may delete, place or use up a block, and in survival pays for a
 * placement from inventory or by crafting on the spot. CanIBuild is the main path. Creative allows
 * everything. Survival rejects ores and blocks with hardness of 500 or more, resolves an unknown
 * value to the cube's default, checks DLC ownership, then spends one unit from inventory or falls
 * back to CraftingManager.AttemptToCraft. The constructor stores itself in the static instance, so
 * the most recently built object is the one reached through it.
 */
using System;
using UnityEngine;

public class BuildPermissionScript
{
	public static BuildPermissionScript instance;
	
	public BuildPermissionScript ()
	{
		instance = this;
	}
	
	/// <summary>
	/// Returns true in every game mode; lCube is not consulted.
	/// </summary>
	public bool CanIDelete (ushort lCube)
	{
		if (WorldScript.meGameMode == eGameMode.eCreative)
		{
			return true;
		}
		else
		{
			return true;
		}
	}

    /// <summary>
    /// T4 blocks pass with either T4 or Patreon ownership, and Dapper DLC blocks need that DLC;
    /// anything else passes. A refusal opens the Steam overlay on the matching store page before
    /// returning false, so this check has a visible side effect.
    /// </summary>
    public bool CheckDLCPermission(ushort lCube, ushort lValue)
    {
        if (CubeHelper.IsT4Block(lCube, lValue))
        {
            if (DLCOwnership.mbHasT4 || DLCOwnership.mbHasPatreon)
            {
                return true;
            }
            else
            {
                Steamworks.SteamFriends.ActivateGameOverlayToWebPage("http://store.steampowered.com/app/443691/");
                return false;
            }
        }
        if (CubeHelper.IsDapperDLCBlock(lCube, lValue))
        {
            if (!DLCOwnership.mbHasDapperDLC)
            {
                Steamworks.SteamFriends.ActivateGameOverlayToWebPage("http://store.steampowered.com/app/400400/");
                return false;
            }
            return true;
        }
        return true;    
    }
	
	/// <summary>
    /// Can I build and use (up) a block
    /// </summary>
    public bool CanIBuild(ushort lCube, ushort lValue)
    {
        // Creative returns true without consuming anything.
        if (WorldScript.meGameMode == eGameMode.eCreative)
            return true;

        // Survival is the only mode that costs or restricts anything; any other mode falls through
        // to the final true.
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            // Resources can't be placed because they are already in the world
            if (IsResource(lCube))
            {
                return false;
            }
            else
            {
                // Heavy cubes can't be placed, because they are also already in the world
                if (TerrainData.GetHardness(lCube, lValue) >= 500.0f)
                {
                    return false;
                }
            }
            // Example: for lValue 7 on a cube whose entry has no value entry for 7, lKeyValue
            // becomes the entry's DefaultValue, and the DLC, inventory and recipe lookups below
            // use that. If mEntries has no entry for lCube, lValue is kept as is.
            ushort lKeyValue = lValue;
            TerrainDataEntry nEntry = TerrainData.mEntries[lCube];
            if (nEntry != null)
            {
                TerrainDataValueEntry nValueEntry = nEntry.GetValue(lValue);
                if (nValueEntry == null)
                {
                    lKeyValue = nEntry.DefaultValue;
                }
            }

            // The DLC check runs before inventory and crafting, so a refused block is never taken
            // from inventory or crafted.
            if (!CheckDLCPermission(lCube, lKeyValue))
            {
                DLCOwnership.CheckDLC();
                return false;
            }

            // Check to see if we can build this item
            if (WorldScript.mLocalPlayer.mInventory.ContainsValue(lCube, lKeyValue, 1))
            {
                // One unit leaves the inventory here, so a true result means the block has already
                // been paid for.
                WorldScript.mLocalPlayer.mInventory.RemoveValue(lCube, lKeyValue, 1);
                return true;
            }

            if (CraftingManager.IsCraftable(lCube))
            {
                CraftData nData = CraftData.GetCraftDataForType(lCube, lKeyValue);
                if (nData != null)
                {
                    // Recipes without CanCraftAnywhere must be made at base; the player sees a
                    // message for 1.5 seconds and nothing is spent.
                    if (!nData.CanCraftAnywhere)
                    {
                        UIManager.instance.SetInfoText("You need to craft a " + TerrainData.GetNameForValue(lCube, lValue) + " at your base!", 1.5f, false);                        
                        return false;
                    }
                }
                else
                {
                    Debug.LogError("Object is craftable, but has no craft data?" + TerrainData.GetNameForValue(lCube, lValue));                    
                    return false;
                }

                // AttemptToCraft only removes the recipe's costs and adds no item, so on success
                // the ingredients themselves pay for this placement.
                if (CraftingManager.AttemptToCraft(nData))
                {
                    Debug.Log("Crafted " + TerrainData.GetNameForValue(nData.CraftableCubeType, nData.CraftableCubeValue) + " ok!");                                                
                    return true;                    
                }

                Debug.Log("Failed to craft " + TerrainData.GetNameForValue(nData.CraftableCubeType, nData.CraftableCubeValue) + ":" + lValue);             
                return false;
            }

            Debug.Log(TerrainData.GetNameForValue(lCube, lValue) + " not craftable!");             
            return false;
		}
        return true;
    }
	
	public static bool IsSmeltableOre (ushort lCube)
	{
        return CubeHelper.IsSmeltableOre(lCube);
    }
	
	/// <summary>
	/// Only cube stacks can count as resources; null and every other item type give false.
	/// </summary>
	public static bool IsResource (ItemBase item)
    {
        if (item == null)
            return false;

        if (item.mType != ItemType.ItemCubeStack)
            return false;

        ItemCubeStack nStack = item as ItemCubeStack;
        return IsResource(nStack.mCubeType);    	
	}
	

    /// <summary>
    /// Whether this cube type is an ore resource.
    /// </summary>
    public static bool IsResource(ushort lCube)
    {
        // A resource is any cube in the Ore category; survival placement rejects these because
        // they already exist in the world.
        return CubeHelper.GetCategory(lCube) == MaterialCategories.Ore;
    }
    /// <summary>
    /// Forbidden cubes are unobtainable so can not even be held in your hand
    /// </summary>
    private bool IsForbiddenInSurvival(ushort lCube)
    {
        // ConfigurableLight is the only cube type treated as forbidden.
        if (lCube == eCubeTypes.ConfigurableLight)
            return true;

        return false;
    }

    /// <summary>
    /// Blocks that can't be refunded/recycled
    /// </summary>
    public static bool ShouldDropBlock(ushort lCube)
    {
        // Exactly ten cube types return false here; every other type returns true and so drops
        // when removed.
        if (lCube == eCubeTypes.RefineryReactorVat)
            return false;
        if (lCube == eCubeTypes.JetTurbineGenerator)
            return false;

        if (lCube == eCubeTypes.DeployedExplosive)
            return false;

        if (lCube == eCubeTypes.SolarPanel_MK2)
            return false;

        if (lCube == eCubeTypes.PowerStorageBlock_T5)
            return false;
        
        if (lCube == eCubeTypes.PowerStorageBlock_T4)
            return false;
        if (lCube == eCubeTypes.OrbitalEnergyTransmitter)
            return false;

        if (lCube == eCubeTypes.Laboratory)
            return false;

        if (lCube == eCubeTypes.FusionPowerPylon)
            return false;

        if (lCube == eCubeTypes.FusionPowerCore)
            return false;
        return true;
    }
}
