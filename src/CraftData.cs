using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using UnityEngine;
using System.IO;
using System.Linq;

public class CraftData
{
    public string Key = "key";
    [XmlIgnore] public string RecipeSet;
    public ushort Tier = 0;
    public string Category = string.Empty;
    [XmlIgnore] public ushort CraftableCubeType = 0;
    [XmlIgnore] public ushort CraftableCubeValue = 0;
    [XmlIgnore] public int CraftableItemType = -1;
    public string CraftedName;
    public string CraftedKey = null;
    public int CraftedAmount = 1;
    public float CraftTime = 10f;
    [XmlArray("Costs"), XmlArrayItem("CraftCost")] public List<CraftCost> Costs;
    [XmlArray("ResearchRequirements"), XmlArrayItem("Research")] public List<string> ResearchRequirements;
    [XmlIgnore] public List<ResearchDataEntry> ResearchRequirementEntries;
    [XmlArray("ScanRequirements"), XmlArrayItem("Scan")] public List<string> ScanRequirements;
    [DefaultValue(0)] public int ResearchCost = 0;
    public eManufacturingPlantModule RequiredModule;
    public string Description = "Information about this block goes here";    
    public string Hint = null;
    [DefaultValue(false)] public bool CanCraftAnywhere = false;
    [DefaultValue(true)] public bool CanBeAutomated = true;
    public string MasterRecipe;

    public string GetResearchKey()
    {
        return string.IsNullOrEmpty(MasterRecipe) ? Key : MasterRecipe;
    }

    #region Static

    public const string MANUFACTURER_RECIPE_DATA_FILE = "ManufacturerRecipes.xml";
    public const string RECIPE_SETS_DATA_FILE = "RecipeSets.xml";

    public static List<CraftData> maCraftData;
    public static List<RecipeSet> mRecipeSets;
    public static Dictionary<string, List<CraftData>> mRecipesForSet = new Dictionary<string, List<CraftData>>(StringComparer.InvariantCultureIgnoreCase);
    public static Dictionary<string, RecipeSet> mRecipeSetsById = new Dictionary<string, RecipeSet>(StringComparer.InvariantCultureIgnoreCase);

    public static HashSet<ushort> mCraftLookup;

    public static List<CraftingCategory> mCraftCategories;
    public static Dictionary<string, CraftingCategory> mCraftCategoryDic;

    public static void LoadEntries()
    {
        //Reset
        if (mRecipeSetsById != null)
            mRecipeSetsById.Clear();

        if (mRecipeSets != null)
            mRecipeSets.Clear();

        if (mRecipesForSet != null)
            mRecipesForSet.Clear();

        mCraftLookup = new HashSet<ushort>();


        {
            string path = "Default" + Path.DirectorySeparatorChar + "Data" + Path.DirectorySeparatorChar + RECIPE_SETS_DATA_FILE;
            mRecipeSets = (List<RecipeSet>) XMLParser.ReadXML(path, typeof(List<RecipeSet>));
            foreach (var recipeSet in mRecipeSets)
            {
                if (!mRecipeSetsById.ContainsKey(recipeSet.Id))
                    mRecipeSetsById.Add(recipeSet.Id, recipeSet);
            }
        }

        foreach (ModConfiguration mod in ModManager.mModConfigurations.Mods)
        {
            string folder = Path.Combine(mod.Path, "Xml");
            string path = Path.Combine(folder, RECIPE_SETS_DATA_FILE);
            if (File.Exists(path))
            {
                TerrainData.mXMLReadInProgress = path;
                var setsData = (List<RecipeSet>)XMLParser.ReadXML(path, typeof (List<RecipeSet>));
                foreach (var recipeSet in setsData)
                {
                    if (!mRecipeSetsById.ContainsKey(recipeSet.Id))
                    {
                        mRecipeSetsById.Add(recipeSet.Id, recipeSet);
                        mRecipeSets.Add(recipeSet);
                    }
                }
            }
        }

        foreach (RecipeSet recipeSet in mRecipeSets)
        {
            string path = "Default" + Path.DirectorySeparatorChar + "Data" + Path.DirectorySeparatorChar + recipeSet.FileName;
            List<CraftData> recipes = new List<CraftData>();
            if (File.Exists(path))
            {
                TerrainData.mXMLReadInProgress = path;
                recipes = LoadCraftDataFile(path, recipeSet.Id);
            }

            Dictionary<string, CraftData> recipesByKey = new Dictionary<string, CraftData>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var recipe in recipes)
            {
                if (string.IsNullOrEmpty(recipe.Key))
                    continue; // Entries without a key will show in the list, but cannot be overriden or use the research feature.

                if (!recipesByKey.ContainsKey(recipe.Key))
                    recipesByKey.Add(recipe.Key, recipe);

            }


            foreach (ModConfiguration mod in ModManager.mModConfigurations.Mods)
            {
                string folder = Path.Combine(mod.Path, "Xml");
                string modPath = Path.Combine(folder, recipeSet.FileName); //Gets the path to the recipe
                if (File.Exists(modPath))
                {
                    TerrainData.mXMLReadInProgress = modPath;
                    try
                    {
                        var refData = (List<OverrideCraftData>)XMLParser.ReadXML(modPath, typeof(List<OverrideCraftData>));
                        foreach (var entry in refData)
                        {
                            if (string.IsNullOrEmpty(entry.Key))
                            {
                                // Old behaviour. Used for downloadable "patches"
                                CraftData newRecipe = entry.ToStandardFormat();
                                recipes.Add(newRecipe);
                            }
                            else if (entry.IsOverride || entry.Delete)
                            {
                                // Apply edits to the previous object. We need there to be an object to apply the edit to though.

                                CraftData baseRecipe;
                                if (recipesByKey.TryGetValue(entry.Key, out baseRecipe))
                                {
                                    if (entry.Delete)
                                    {
                                        recipes.Remove(baseRecipe);
                                        recipesByKey.Remove(baseRecipe.Key);
                                    }
                                    else
                                    {
                                        baseRecipe.ApplyOverrides(entry);
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (!entry.Key.Contains("."))
                                {
                                    Debug.LogError("[Modding] Mod " + mod.Id + " version " + mod.Version + " is attempting to add a recipe with an invalid key (" + entry.Key + "). Keys must start with your unique Author id, followed by a period (.), followed by the rest of the recipe id.");
                                    continue;
                                }
                                if(entry.Key.StartsWith("Example.", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    Debug.LogError("[Modding]  Mod " + mod.Id + " version " + mod.Version + " is attempting to add a recipe with an invalid key. You need to pick a unique author id. 'Example' is banned to prevent mods being released with conflicting ids as a result of copy-paste from the guide.");
                                    continue;
                                }

                                CraftData baseRecipe = entry.ToStandardFormat();
                                recipes.Add(baseRecipe);
                                recipesByKey.Add(baseRecipe.Key, baseRecipe);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("An error occurred loading recipe mod '" + modPath + "'. " + e.Message);
                    }

                }

            }

            //Perform standard linking stuff
            LinkEntries(recipes, recipeSet.Id);





            mRecipesForSet.Add(recipeSet.Id, recipes);

            //Just while doing this transition: Send manufacturer data to entries that expect maCraftData
            if (recipeSet.Id == "Manufacturer")
            {
                maCraftData = recipes;
                LinkCategories(recipes);
            }

        }


        Debug.Log("Loaded " + maCraftData.Count + " manufacturer recipe entries");
    }


    public static List<CraftData> GetRecipesForSet(string setId)
    {
        List<CraftData> recipes;
        return mRecipesForSet.TryGetValue(setId, out recipes) ? recipes : null;
    }

    public static RecipeSet GetRecipeSet(string id)
    {
        RecipeSet recipeset;
        return mRecipeSetsById.TryGetValue(id, out recipeset) ? recipeset : null;
    }

    static List<CraftData> LoadCraftDataFile(string path, string set)
    {
        var recipes = (List<CraftData>) XMLParser.ReadXML(path, typeof(List<CraftData>));
        return recipes;
    }

    public static void LinkEntries(List<CraftData> mData, string set)
    { 
        ItemEntry.mbGiveNonCacheWarning = false;
        foreach (var entry in mData)
        {
            if(entry == null)
                throw new AssertException("null entry in recipe list!");

            entry.RecipeSet = set;

#if !EDITOR
            if (entry.CraftedKey != null)
            {
                entry.CraftedName = MaterialData.GetNameByKey(entry.CraftedKey);
            }
            else
            {
                entry.CraftedKey = MaterialData.GetKeyByName(entry.CraftedName); // old behaviour
            }
#endif

            if (entry.CraftedKey == null)
                continue;

            if (!MaterialData.GetItemIdOrCubeValues(entry.CraftedKey, out entry.CraftableItemType, out entry.CraftableCubeType, out entry.CraftableCubeValue))
                continue;

            if (entry.CraftableItemType == -1 && String.IsNullOrEmpty(entry.Description))
            {
            
                TerrainDataEntry block;
                TerrainDataValueEntry blockVariant;
                TerrainData.GetCubeByKey(entry.CraftedKey, out block, out blockVariant);
                if (blockVariant != null)
                    entry.Description = blockVariant.Description;
                else if (block != null)
                    entry.Description = block.Description;


            }



            if (entry.CraftableItemType == -1)
            {
                if (!mCraftLookup.Contains(entry.CraftableCubeType))
                    mCraftLookup.Add(entry.CraftableCubeType);
            }
            
            foreach (var cost in entry.Costs)
            {
#if !EDITOR
                if (cost.Key != null)
                {
                    cost.Name = MaterialData.GetNameByKey(cost.Key);
                }
                else
                {
                    cost.Key = MaterialData.GetKeyByName(cost.Name); // old behaviour
                }
#endif
                // Populate cost.ItemType, cost.CubeType or cost.CubeValue    
                if (!MaterialData.GetItemIdOrCubeValues(cost.Key, out cost.ItemType, out cost.CubeType, out cost.CubeValue))
                {
                    Debug.LogError("Failed to load recipe. Unknown item or cube cost: ["+cost.Key+"] for recipe: ["+entry.Key+"]");
                    continue;
                }
            }
            if(entry.ResearchRequirements != null)
            {
                entry.ResearchRequirementEntries = new List<ResearchDataEntry>(entry.ResearchRequirements.Count);
                foreach(string k in entry.ResearchRequirements)
                {
                    var researchEntry = ResearchDataEntry.GetResearchDataEntry(k);
                    if (researchEntry == null)
                    {
                        string err = "Failed to load required research: " + k + " for recipe: " + entry.CraftedName;
                        err += "\nAvailable Research";
                        foreach (string al in entry.ResearchRequirements)
                        {
                            err += "\n" + al;
                        }

                        Debug.LogError(err);
                        continue;
                    }

                    entry.ResearchRequirementEntries.Add(researchEntry);
                }
            }

            if (entry.RequiredModule != eManufacturingPlantModule.None)
            {
                Debug.Log(entry.CraftedName + " recipe requires " + entry.RequiredModule+ " module");
            }
            
            
        }

        ItemEntry.mbGiveNonCacheWarning = true;
    }


    public static void LinkCategories(List<CraftData> mData)
    {
        mCraftCategories = new List<CraftingCategory>();

        //Create categories and assign icons
        mCraftCategories.Add(new CraftingCategory("mining", "Ore Extractor", "Mining"));
        mCraftCategories.Add(new CraftingCategory("power", "PowerStorageBlock", "Power"));
        mCraftCategories.Add(new CraftingCategory("logistics", "Conveyor Belt", "Logistics"));
        mCraftCategories.Add(new CraftingCategory("upgrades", "Suit Power Pack MK1", "Upgrades"));
        mCraftCategories.Add(new CraftingCategory("defences", "Pop Up Turret", "Defences"));
        mCraftCategories.Add(new CraftingCategory("consumables", "Blue GlowPod", "Consumables"));
        mCraftCategories.Add(new CraftingCategory("CraftingIngredient", "Basic PCB", "CraftingIngredient"));
        mCraftCategories.Add(new CraftingCategory("minecarts", "Minecart", "Minecarts"));
        mCraftCategories.Add(new CraftingCategory("manufacturing", "Stamper Plant", "Manufacturing"));

        mCraftCategories.Add(new CraftingCategory("rockets", "Rockets", "Rocket Components"));
        mCraftCategories.Add(new CraftingCategory("decoration", "My First Flowers", "decoration"));


        mCraftCategoryDic = new Dictionary<string, CraftingCategory>();
        for (int i = 0; i < mCraftCategories.Count; i++)
        {
            mCraftCategoryDic.Add(mCraftCategories[i].category, mCraftCategories[i]);
        }

        //Link categories into crafting data

        foreach (var recipe in mData)
        {
            if (!string.IsNullOrEmpty(recipe.Category))
            {
                CraftingCategory category;
                if (mCraftCategoryDic.TryGetValue(recipe.Category, out category))
                {
                    category.recipes.Add(recipe);
                }
                else
                {

                    CraftingCategory newCategory = new CraftingCategory(recipe.Category, "NoIcon", recipe.Category);
                    newCategory.recipes.Add(recipe);
                    mCraftCategories.Add(newCategory);
                    mCraftCategoryDic.Add(recipe.Category, newCategory);
                    Debug.LogWarning(recipe.CraftedName + " is in "+string.Format("Unknown category: {0}. Adding it to list!", recipe.Category));

                }
            }
        }

        foreach (CraftingCategory craftCategory in mCraftCategories)
        {
            Debug.Log(string.Format("Crafting category '{0}' contains {1} recipes", craftCategory.displayName, craftCategory.recipes.Count));
        }
    }


    public static CraftData SearchForCraftData(string keyName, List<CraftData> mData)
    {
        if (string.IsNullOrEmpty(keyName))
            return null;

        foreach (var recipe in mData)
        {
            if (recipe.Key.Equals(keyName, StringComparison.CurrentCultureIgnoreCase))
                return recipe;
        }
        Debug.LogError("Error, searched for Craft key " + keyName + " but did NOT find it!");
        return null;
    }

    public static CraftData GetCraftDataForType(ushort lCube, ushort lValue)
    {
        for (int i = 0; i < maCraftData.Count; i++)
        {
            if (maCraftData[i].CraftableCubeType == lCube && maCraftData[i].CraftableCubeValue == lValue)
                return maCraftData[i];
        }
        return null;
    }

    public static CraftData GetCraftDataForType(int itemType)
    {
        for (int i = 0; i < maCraftData.Count; i++)
        {
            if (maCraftData[i].CraftableItemType == itemType)
                return maCraftData[i];
        }
        return null;
    }
    #endregion

    #region Utility
    public static string GetName(CraftData entry)
    {
        if(entry.CraftableItemType >= 0)
            return ItemEntry.mEntries[entry.CraftableItemType].Name;
        
        return TerrainData.GetNameForValue(entry.CraftableCubeType, entry.CraftableCubeValue);
    }

    public static string GetName(CraftCost entry)
    {
        if (entry.ItemType >= 0)
            return ItemEntry.mEntries[entry.ItemType].Name;

        return TerrainData.GetNameForValue(entry.CubeType, entry.CubeValue);
    }

    public static string GetIconName(CraftData entry)
    {
        if (entry.CraftableItemType >= 0)
            return ItemEntry.mEntries[entry.CraftableItemType].Sprite;

        return TerrainData.GetIconNameForValue(entry.CraftableCubeType, entry.CraftableCubeValue);
    }

    public static string GetIconName(CraftCost entry)
    {
        if (entry.ItemType >= 0)
            return ItemEntry.mEntries[entry.ItemType].Sprite;

        return TerrainData.GetIconNameForValue(entry.CubeType, entry.CubeValue);
    }

    public static Color GetIconColor(CraftData entry)
    {
        if(entry.CraftableItemType >= 0)
            return Color.white;

        if (CubeHelper.IsColorised(entry.CraftableCubeType))
            return PlayerPainter.FromValue(entry.CraftableCubeValue);

        return Color.white;
        
    }
    public static Color GetIconColor(CraftCost cost)
    {
        if (cost.ItemType >= 0)
            return Color.white;

        if (CubeHelper.IsColorised(cost.CubeType))
            return PlayerPainter.FromValue(cost.CubeValue);
        return Color.white;

    }

    #endregion

    #region Modding

    public void ApplyOverrides(OverrideCraftData overrideEntry)
    {
        if(overrideEntry.Category != null)
        {
            Category = overrideEntry.Category;
        }
        if(overrideEntry.Tier.HasValue)
        {
            Tier = overrideEntry.Tier.Value;
        }

        if(overrideEntry.CraftedKey != null)
        {
            CraftedKey = overrideEntry.CraftedKey;
        }
        if(overrideEntry.CraftedName != null)
        {
            CraftedName = overrideEntry.CraftedName;
        }
        if(overrideEntry.CraftedAmount.HasValue)
        {
            CraftedAmount = overrideEntry.CraftedAmount.Value;
        }
        if(overrideEntry.CraftTime.HasValue)
        {
            CraftTime = overrideEntry.CraftTime.Value;
        }

        // Costs
        if(overrideEntry.Costs != null)
        {
            foreach(OverrideCraftCost cost in overrideEntry.Costs)
            {
                if(cost.Delete)
                {
                    // Remove
                    foreach(CraftCost costListItem in Costs)
                    {
                        if((costListItem.Name != null && costListItem.Name == cost.Name) || (costListItem.Key != null && costListItem.Key == cost.Key))
                        {
                            Costs.Remove(costListItem);
                            break;
                        }
                    }
                }
                else
                {
                    bool replaced = false;
                    foreach(CraftCost costListItem in Costs)
                    {
                        if((costListItem.Name != null && costListItem.Name == cost.Name) || (costListItem.Key != null && costListItem.Key == cost.Key))
                        {
                            if(cost.Amount.HasValue)
                            {
                                costListItem.Amount = cost.Amount.Value;
                            }
                            replaced = true;
                            break;
                        }
                    }
                    if(!replaced)
                    {
                        // Add new entry
                        CraftCost newCost = cost.ToStandardFormat();
                        Costs.Add(newCost);
                    }
                }
            }
        }

        // Research Requirements
        if(overrideEntry.RemoveResearchRequirements != null && ResearchRequirements != null)
        {
            foreach(string researchName in overrideEntry.RemoveResearchRequirements)
            {
                if(ResearchRequirements.Contains(researchName))
                {
                    ResearchRequirements.Remove(researchName);
                }
            }
        }
        if(overrideEntry.ResearchRequirements != null)
        {
            if(ResearchRequirements == null)
            {
                ResearchRequirements = new List<string>();
            }
            foreach(string researchName in overrideEntry.ResearchRequirements)
            {
                if(!ResearchRequirements.Contains(researchName))
                {
                    ResearchRequirements.Add(researchName);
                }
            }
        }

        // Scan Requirements
        if(overrideEntry.RemoveScanRequirements != null && ScanRequirements != null)
        {
            foreach(string scanName in overrideEntry.RemoveScanRequirements)
            {
                if(ScanRequirements.Contains(scanName))
                {
                    ScanRequirements.Remove(scanName);
                }
            }
        }
        if(overrideEntry.ScanRequirements != null)
        {
            if(ScanRequirements == null)
            {
                ScanRequirements = new List<string>();
            }
            foreach(string scanName in overrideEntry.ScanRequirements)
            {
                if(!ScanRequirements.Contains(scanName))
                {
                    ScanRequirements.Add(scanName);
                }
            }
        }
        if(overrideEntry.ResearchCost.HasValue)
        {
            this.ResearchCost = overrideEntry.ResearchCost.Value;
        }
        if(overrideEntry.RequiredModule.HasValue)
        {
            this.RequiredModule = overrideEntry.RequiredModule.Value;
        }
        if(overrideEntry.Description != null)
        {
            Description = overrideEntry.Description;
        }
        if(overrideEntry.Hint != null)
        {
            Hint = overrideEntry.Hint;
        }
        if(overrideEntry.CanCraftAnywhere.HasValue)
        {
            CanCraftAnywhere = overrideEntry.CanCraftAnywhere.Value;
        }
        if(overrideEntry.CanBeAutomated.HasValue)
        {
            CanBeAutomated = overrideEntry.CanBeAutomated.Value;
        }
        if(overrideEntry.MasterRecipe != null)
        {
            MasterRecipe = overrideEntry.MasterRecipe;
        }
    }

    #endregion
}
