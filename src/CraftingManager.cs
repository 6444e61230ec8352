/*
 * Provides survival crafting. It offers a periodic hint about the block the local player has
 * selected, checks and removes recipe costs from that player's inventory, gates recipes on
 * research, and collects recipes by result, ingredient, machine or unlocking research. The data
 * comes from CraftData's static tables: maCraftData, mRecipesForSet, mRecipeSets and mCraftLookup.
 * IsResearched is the gate used by every recipe query except GetUnlockedResultRecipes, which does
 * its own check. AttemptToCraft checks all costs before removing any, so a failed attempt leaves
 * the inventory untouched.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class CraftingManager
{
	public static CraftingManager instance;
	
	/// <summary>
	/// Latches to true once both WorldScript.instance and its localPlayerInstance exist, and is
	/// never reset.
	/// </summary>
	private bool mbReady = false;
    /// <summary>
    /// Counts update frames after readiness.
    /// </summary>
    private int mnUpdates;
    /// <summary>
    /// Accumulates frame time and is reset to zero at each hint refresh, which gives a refresh
    /// roughly every 0.25 seconds.
    /// </summary>
    private float mrTimeSinceLastUpdate;
	
	public CraftingManager ()
	{
		instance = this;
	}
	
	/// <summary>
	/// Not a MonoBehaviour, so something else must call this each frame. Creative skips it
	/// entirely. Each refresh rebuilds the info text for the block type and value the local player
	/// has selected to build.
	/// </summary>
	public void UnityUpdate ()
    {
        if (WorldScript.meGameMode == eGameMode.eCreative)
            return;

        if (!mbReady)
		{
            if (WorldScript.instance == null)
            {
				return;
            }

            if (WorldScript.instance.localPlayerInstance == null)
            {
                return;
            }

			mbReady = true;
        }

        // The timer grows before the null-player check, so once a player appears after a delay,
        // the first refresh happens at once.
        mrTimeSinceLastUpdate += Time.deltaTime;
		mnUpdates++;

        if (WorldScript.mLocalPlayer == null)
            return;

        ushort lBuildType = WorldScript.mLocalPlayer.mBuildType;
        ushort lBuildValue = WorldScript.mLocalPlayer.mBuildValue;

        if (mrTimeSinceLastUpdate > 0.25f)
        {
            // The timer resets before the scanner, craftable and recipe checks, so those early
            // exits still wait a full interval before trying again.
            mrTimeSinceLastUpdate = 0.0f;

			if (WeaponSelectScript.meActiveWeapon == eWeaponType.eHandheldScanner)
			{
				return;
			}

            if (!IsCraftable((ushort)lBuildType))
            {
                return;
            }

            CraftData nData = CraftData.GetCraftDataForType(lBuildType, lBuildValue);

            if (nData == null)
            {
                return;
            }

            string nCraftText = string.Empty;
            nCraftText = TerrainData.GetNameForValue(lBuildType, lBuildValue) + "\n";
            nCraftText += TerrainData.GetDescriptionForValue(lBuildType, lBuildValue) + "\n";
            nCraftText += nData.Description + "\n";

            if (!string.IsNullOrEmpty(nData.Hint))
            {
                nCraftText += nData.Hint + "\n";
            }

            // How many of this crafted item do you have in our inventory already?
			int lnCount = WorldScript.mLocalPlayer.mInventory.GetCubeTypeCountValue (lBuildType, lBuildValue);
            // If the player already holds any of the selected block, the count is shown instead of
            // the cost breakdown.
            if (lnCount > 0)
            {
                nCraftText += lnCount + " currently stored in inventory\n";
            }
            else
            {

                // Let player know if they can't craft it
                if (CheckInventoryResources(nData) == true)
                    nCraftText += "You have enough resources to craft this!";
                else
                {
                    nCraftText += "This requires ";
                    // Each cost line can print a cube part when CubeType is non-zero and an item
                    // part when ItemType is not -1, so a line with both set prints twice. For
                    // example, a cost of Amount 3 with a cube type gives "3 <name>.\n".
                    for (int i = 0; i < nData.Costs.Count; i++)
                    {
                        ushort lType = nData.Costs[i].CubeType;
                        if (lType != 0)
							nCraftText += nData.Costs[i].Amount + " " + TerrainData.GetNameForValue(lType, nData.Costs[i].CubeValue) + ".\n";

                        int lItemType = nData.Costs[i].ItemType;

                        if (lItemType != -1)
                        {
                            string nName = ItemEntry.mEntries[lItemType].Plural;
							nCraftText += nData.Costs[i].Amount + " " + nName + ".\n";
                        }
                        

                    }
                }
            }

            // The text stays up for 0.5 seconds, which outlasts the 0.25-second gap between
            // refreshes.
            UIManager.instance.SetInfoText(nCraftText, 0.5f, false);
        }
    }    
	
	/// <summary>
	/// Iron, lithium, gold, coal, copper and tin get a short symbol; any other cube gets its
	/// display name for the cube's default value.
	/// </summary>
	public static string GetElementNameFromString (ushort lType)
	{
		string lElement = "??";
		if (lType == eCubeTypes.OreIron) // Red
		{
			return "Fe";
		}
		else if (lType == eCubeTypes.OreLithium) // green
		{
			return "Li";
		}
		else if (lType == eCubeTypes.OreGold) // blue
		{
			return "Au";
		}
        else if( lType == eCubeTypes.OreCoal ) // carbon
        {
            return "Coal";
        }
        else if( lType == eCubeTypes.OreCopper ) // copper
        {
            return "Cu";
        }
        else if( lType == eCubeTypes.OreTin) // tin
        {
            return "Sn";
        }


		lElement = TerrainData.GetNameForValue (lType, TerrainData.GetDefaultValue( lType) );
		return lElement;
	}


    /// <summary>
    /// Checks every cost against the local player's inventory. A non-zero CubeType makes it a cube
    /// cost and its ItemType is ignored; a cost with CubeType 0 and ItemType -1 is treated as met.
    /// An empty Costs list gives true. Example: a cost of 4 of a cube when 3 are held returns
    /// false.
    /// </summary>
    public static bool CheckInventoryResources(CraftData lData)
    {
        for (int i = 0; i < lData.Costs.Count; i++)
        {
            CraftCost lCost = lData.Costs[i];


            // Cube cost
            if (lCost.CubeType != 0)
            {
                if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCountValue(lCost.CubeType, lCost.CubeValue) < lCost.Amount)
                    return false;
            }
            // Item cost
            else if (lCost.ItemType != -1)
            {
                if (WorldScript.mLocalPlayer.mInventory.GetItemCount(lCost.ItemType) < lCost.Amount)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Removes without checking the counts, so callers run CheckInventoryResources first, as
    /// AttemptToCraft does. Any cost with CubeType 0 takes the item branch.
    /// </summary>
    public static void RemoveInventoryResource(CraftData lData)
    {
        for (int i = 0; i < lData.Costs.Count; ++i)
        {
            CraftCost lCost = lData.Costs[i];

            
            // Cube costs
            if (lCost.CubeType != 0)
            {
				WorldScript.mLocalPlayer.mInventory.RemoveValue( lCost.CubeType, lCost.CubeValue, (int)lCost.Amount);
            }
            // Item costs
            else
            {
                WorldScript.mLocalPlayer.mInventory.RemoveItem(lCost.ItemType, (int)lCost.Amount);
            }
        }
    }

    /// <summary>
    /// Is the player able to craft this recipe (has the player completed the research required for this?)
    /// </summary>
    public static bool IsResearched(Player player, CraftData lData)
    {
        if (lData.ResearchRequirementEntries != null && lData.ResearchRequirementEntries.Count > 0)
        {
            foreach (var research in lData.ResearchRequirementEntries)
            {
                if (!player.mResearch.IsKnown(research))
                    return false;

            }
        }

        if (lData.ScanRequirements != null && lData.ScanRequirements.Count > 0)
        {
            foreach (var scanReq in lData.ScanRequirements)
            {
                if (!player.mResearch.IsKnown(scanReq))
                    return false;

            }

        }
        if (!string.IsNullOrEmpty(lData.MasterRecipe))
        {
            CraftData lMasterData = CraftData.SearchForCraftData(lData.MasterRecipe, CraftData.maCraftData);
            if (lMasterData != null && lMasterData.ResearchCost > 0)
            {
                if (!player.mResearch.IsRecipeKnown(lMasterData.GetResearchKey()))
                    return false;
            }
        }

        if (lData.ResearchCost > 0)
        {
            if (!player.mResearch.IsRecipeKnown(lData.GetResearchKey()))
                return false;
        }

        return true;

    }
    /// <summary>
    /// Joins the base list with the Smelter and Refinery sets; a recipe present in more than one
    /// list appears more than once.
    /// </summary>
    public static List<CraftData> GetAllEligibleRecipes(Player player)
    {
        List<CraftData> lEligibleRecipes = GetAllEligibleRecipes(player, CraftData.maCraftData);

        List<CraftData> lData2 = CraftData.GetRecipesForSet("Smelter");
        lEligibleRecipes.AddRange(GetAllEligibleRecipes(player, lData2));

        List<CraftData> lData3 = CraftData.GetRecipesForSet("Refinery");
        lEligibleRecipes.AddRange(GetAllEligibleRecipes(player, lData3));
        
        return lEligibleRecipes;
    }

    /// <summary>
    /// A null list or player logs an error and returns an empty list rather than throwing.
    /// </summary>
    private static List<CraftData> GetAllEligibleRecipes(Player player, List<CraftData> sourceList)
    {
        List<CraftData> lEligibleRecipes = new List<CraftData>();

        if (sourceList == null)
        {
            Debug.LogError("Error, sourceList was null in GetAllEligibleRecipes");
            return lEligibleRecipes;
        }

        if (player == null)
        {
            Debug.LogError("Error, player was null in GetAllEligibleRecipes");
            return lEligibleRecipes;
        }

		for (int i = 0; i < sourceList.Count; i++)
        {
			if (!IsResearched(player, sourceList[i]))
				continue;

            lEligibleRecipes.Add(sourceList[i]);
        }

        return lEligibleRecipes;
    }
    
    /// <summary>
    /// Uses the same filters as GetEligibleRecipes but stops at the first match. With the All
    /// filter, modulesAvailable must hold a key for each recipe's RequiredModule, otherwise the
    /// dictionary indexer throws KeyNotFoundException.
    /// </summary>
    public static bool HasEligibleRecipes(Player player, List<CraftData> sourceList, bool showCanCraftAnywhere, eManufacturingPlantModule moduleFilter, Dictionary<eManufacturingPlantModule, bool> modulesAvailable)
    {
        for (int i = 0; i < sourceList.Count; i++)
        {

			CraftData lData = sourceList[i];

            if (lData.CanCraftAnywhere != showCanCraftAnywhere)
            continue;
                    
			if (moduleFilter == eManufacturingPlantModule.All)
			{
				if (modulesAvailable[lData.RequiredModule] == false)
					continue;
			}
			else
			{
				if (lData.RequiredModule != moduleFilter)
					continue;
			}


			if (!IsResearched(player, lData))
				continue;

			return true;
        }

        return false;
    }


    


    /// <summary>
    /// CanCraftAnywhere must equal showCanCraftAnywhere exactly, so recipes made anywhere and
    /// recipes made at base are listed separately. The All filter keeps recipes whose module is
    /// marked available; any other filter keeps only that exact module.
    /// </summary>
    public static List<CraftData> GetEligibleRecipes(Player player, List<CraftData> sourceList, int tier, bool showCanCraftAnywhere, eManufacturingPlantModule moduleFilter, Dictionary<eManufacturingPlantModule, bool> modulesAvailable)
    {
        List<CraftData> lEligibleRecipes = new List<CraftData>();

        for (int i = 0; i < sourceList.Count; i++)
        {
			CraftData lData = sourceList[i];

            if (lData.CanCraftAnywhere != showCanCraftAnywhere)
                continue;

			if (moduleFilter == eManufacturingPlantModule.All)
			{
				if (modulesAvailable[lData.RequiredModule] == false)
					continue;
			}
			else
			{
				if (lData.RequiredModule != moduleFilter)
					continue;
			}


			if (!IsResearched(player, lData))
				continue;

            lEligibleRecipes.Add(lData);

        }

        return lEligibleRecipes;
    }


    /// <summary>
    /// Walks every set in mRecipesForSet and collects researched recipes whose CraftedKey equals
    /// materialKey, ignoring case.
    /// </summary>
    public static List<CraftData> GetMatchingResultRecipes (Player player, string materialKey)
    {
        List<CraftData> lEligibleRecipes = new List<CraftData>();

        foreach (KeyValuePair<string, List<CraftData>> pair in CraftData.mRecipesForSet)
        {
            GetMatchingResultRecipes(player, pair.Value, lEligibleRecipes, materialKey);
        }

        return lEligibleRecipes;
    }
	
	private static void GetMatchingResultRecipes(Player player,  List<CraftData> sourceList, List<CraftData> targetList, string materialKey)
    {
        foreach (CraftData lData in sourceList)
        {

			if (!IsResearched(player, lData))
				continue;

            // Check against valid known values
            bool lbMatching = false;
			if (string.Equals(lData.CraftedKey, materialKey, StringComparison.InvariantCultureIgnoreCase))
				lbMatching = true;
			
			
            if (lbMatching)
            {
                targetList.Add(lData);
            }
        }
    }


    /// <summary>
    /// Collects recipes that list researchKey among their research requirements and whose other
    /// research and scan requirements are already known, which is what learning researchKey would
    /// open up. Research cost and master recipe are not checked here.
    /// </summary>
    public static List<CraftData> GetUnlockedResultRecipes(Player player, string researchKey)
    {
        List<CraftData> lEligibleRecipes = new List<CraftData>();
        
        foreach (KeyValuePair<string, List<CraftData>> pair in CraftData.mRecipesForSet)
        {
            GetUnlockedResultRecipes(player, pair.Value, lEligibleRecipes, researchKey);
        }

        return lEligibleRecipes;
    }

    private static void GetUnlockedResultRecipes(Player player, List<CraftData> sourceList, List<CraftData> targetList, string researchKey)
    {
        foreach (CraftData lData in sourceList)
        {
            // Check against valid known values
            bool lbMatching = false;            
            if (lData.ResearchRequirements != null)
            {
                for (int j = 0; j < lData.ResearchRequirements.Count; j++)
                {
                    if (string.Compare(lData.ResearchRequirements[j], researchKey, StringComparison.InvariantCultureIgnoreCase) == 0 )
                    {
                        lbMatching = true;
                    }

                }
            }

            if( lbMatching )
            {
                // researchKey itself is skipped so that a recipe still matches while that key is
                // unknown.
                for (int j = 0; j < lData.ResearchRequirements.Count; j++)
                {
                    if (lData.ResearchRequirements[j] != researchKey)
                    {
                        ResearchDataEntry lResearchEntry = ResearchDataEntry.GetResearchDataEntry(lData.ResearchRequirements[j]);                        
                        if (player.mResearch.IsKnown(lResearchEntry) == false)
                        {
                            lbMatching = false;
                        }

                    }

                }
                if (lData.ScanRequirements != null)
                {
                    for (int j = 0; j < lData.ScanRequirements.Count; j++)
                    {
                        if (player.mResearch.IsKnown(lData.ScanRequirements[j]) == false)
                        {
                            lbMatching = false;
                        }

                    }
                }
            }
            
            
            if (lbMatching)
            {                
                targetList.Add(lData);
            }
        }
    }

    /// <summary>
    /// Cost keys are compared ignoring case, like the result and machine lookups.
    /// </summary>
    public static List<CraftData> GetMatchingIngredientRecipes (Player player, string materialKey)
    {       

        List<CraftData> lEligibleRecipes = new List<CraftData>();
        Debug.Log("Getting Matching ingredient receipes for '" + materialKey + "'");
        // The inner loop breaks at the first matching cost, so each recipe is added at most once
        // per set it appears in.
        foreach (KeyValuePair<string, List<CraftData>> pair in CraftData.mRecipesForSet)
        {
            GetMatchingIngredientRecipes(player, pair.Value, lEligibleRecipes, materialKey);
        }
       
        return lEligibleRecipes;
    }

    /// <summary>
    /// Finds every recipe set whose MachineKey equals materialKey, ignoring case, and adds all
    /// researched recipes from those sets that have a Costs list.
    /// </summary>
    public static List<CraftData> GetMatchingMachineRecipes(Player player, string materialKey)
    {

        List<CraftData> lEligibleRecipes = new List<CraftData>();
        Debug.Log("Getting Matching machine receipes for '" + materialKey + "'");
        foreach (RecipeSet recipeSet in CraftData.mRecipeSets)
        {
            if (!string.Equals(recipeSet.MachineKey, materialKey, StringComparison.InvariantCultureIgnoreCase))
                continue;

            List<CraftData> lRecipesForSet = CraftData.GetRecipesForSet(recipeSet.Id);
            if (lRecipesForSet != null)
            {
                GetAllResearchedRecipes(player, lRecipesForSet, lEligibleRecipes);
            }
        }

        return lEligibleRecipes;
    }

    private static void GetMatchingIngredientRecipes(Player player, List<CraftData> sourceList, List<CraftData> targetList, string materialKey)
    {
        foreach (CraftData lData in sourceList)
        {
            if (!IsResearched(player, lData))
                continue;

            // Check against valid known values
            bool lbMatching = false;
            
            if (lData.Costs != null)
            {
                foreach (CraftCost lCost in lData.Costs)
                {

                    if( String.Equals( lCost.Key, materialKey, StringComparison.InvariantCultureIgnoreCase))
                    {
                        lbMatching = true;
                        break;
                    }


                }

            }
            if (lbMatching)
            {
                targetList.Add(lData);
            }
        }
    }

    /// <summary>
    /// Adds each researched recipe whose Costs list is non-null; recipes with a null Costs list are
    /// left out.
    /// </summary>
    private static void GetAllResearchedRecipes(Player player, List<CraftData> sourceList, List<CraftData> targetList)
    {
        foreach (CraftData lData in sourceList)
        {
            if (!IsResearched(player, lData))
                continue;

            // Check against valid known values
            bool lbMatching = false;

            if (lData.Costs != null)
            {
                lbMatching = true;
            }
            if (lbMatching)
            {
                targetList.Add(lData);
            }
        }
    }

	
	
	/// <summary>
	/// Returns false with nothing removed if any cost is unmet. On success the costs are removed
	/// but no crafted item is added here, so the caller decides what the result is.
	/// </summary>
	public static bool AttemptToCraft (CraftData lData)
	{
		if (CheckInventoryResources (lData) == true)
        {
            RemoveInventoryResource(lData);
            Debug.Log("Crafted item ok using build hack!");        
        }
        else
            return false;

        return true;
	}
	
	
    #region Crafting
    /// <summary>
    /// Looks up the cube type only; the value plays no part in whether it counts as craftable.
    /// </summary>
    public static bool IsCraftable(ushort lCube)
    {
        return CraftData.mCraftLookup.Contains(lCube);
    }
    #endregion
}
