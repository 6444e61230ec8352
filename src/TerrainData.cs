/*
 * Keeps the game's static table of cube definitions. The table is indexed by numeric cube type and
 * can also be looked up by case-insensitive string key, both for cube entries and for their value
 * variants. LoadEntries builds these tables in four steps: it reads the default XML file, merges
 * each mod's TerrainData.xml as overrides or new entries, creates placeholder entries for mapped
 * cube types that have no definition, and then applies defaults to every entry. The static
 * accessors read the tables afterwards and mostly index mEntries directly. Update drives loading:
 * when the world load state reaches LoadItems, it calls LoadItems, which loads terrain data before
 * the biome, item, research, crafting and handbook data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UnityEngine;

public class TerrainData : MonoBehaviour
{
    /// <summary>
    /// SetEntryDefaults gives this value to a colorised entry whose DefaultValue is still 0.
    /// </summary>
    public const ushort COLORISED_WHITE = 0x0FFF;
    public const ushort COLORISED_GREY = 0x0777;
    /// <summary>
    /// SetEntryDefaults applies this to an entry with ResearchValue 0. Value entries with 0 then
    /// copy their parent's value, so both end at 10 unless one of them set its own.
    /// </summary>
    public const int   DEFAULT_RESEARCH_VALUE = 10;

    /// <summary>
    /// Entries carry a list of these as their tags. The values run from 0 without gaps, so eNumTags
    /// equals the number of members declared before it.
    /// </summary>
    public enum eTags {
		eNone= 0,
		DetailBlock,
		Metal,
		Ore,
		Wood,
		SciFi,
		Cute,
		Fantasy,
		Decoration,
		Machinery,
		Lights,
		Effect,
		Urban,
		Outdoor,
		Indoor,
		Medieval,
		Art,
		Retro,
		Character,
		BodyPart,
		Voxel,
		Paintable,
		Animated,
		Transparent,
		Fluid,
		Untagged,
		eNumTags
    }
    /// <summary>
    /// Assigned in Awake; the rest of the class is reached through static members.
    /// </summary>
    public static TerrainData instance;
		
    /// <summary>
    /// Indexed by cube type. A slot is null when that type has no definition. Awake creates the
    /// array and LoadEntries replaces it with a fresh one before filling it.
    /// </summary>
    public static TerrainDataEntry[] mEntries;
    /// <summary>
    /// Set to true only at the end of LoadItems, after every loader has returned without throwing.
    /// </summary>
    public static bool mbEntriesLoaded = false;

	/// <summary>
	/// Case-insensitive, so "Dirt" and "dirt" refer to the same entry. A duplicate key in the base
	/// file throws, while a mod that adds a key already present is logged and skipped.
	/// </summary>
	public static Dictionary<string, TerrainDataEntry> mEntriesByKey = new Dictionary<string, TerrainDataEntry>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Value keys are unique across all entries, not just within one. The base file throws on a
	/// repeat, and each value's Parent leads back to its owning entry.
	/// </summary>
	public static Dictionary<string, TerrainDataValueEntry> mEntryValuesByKey = new Dictionary<string, TerrainDataValueEntry>(StringComparer.InvariantCultureIgnoreCase);
		
	/// <summary>
	/// Holds the name of the data file being read, so the catch block in LoadItems can report which
	/// file was in progress when a loader threw.
	/// </summary>
	public static string mXMLReadInProgress = string.Empty;
    public static string TERRAIN_DATA_FILE = "TerrainData.xml";
    /// <summary>
    /// When set, the next Update writes the example XML file once and clears the flag.
    /// </summary>
    private bool			doXMLTest = false;
    /// <summary>
    /// Set at the end of LoadEntries, so it is already true before the later loaders in LoadItems
    /// run; mbEntriesLoaded waits for all of them.
    /// </summary>
    public static bool		LoadedTerrainData = false;

	#region Easy cube property accessors

    /// <summary>
    /// Each accessor in this region indexes mEntries by type, so type must lie within the array. A
    /// null slot yields a fallback: true for isTransparent and false for every other property.
    /// </summary>
    public static bool isSolid (int type)
    {
        return mEntries[ type ] == null ? (false) : (mEntries[ type ].isSolid); 
    }
    public static bool isTransparent (int type)
    {
        return mEntries[ type ] == null ? (true) : (mEntries[ type ].isTransparent);
    }
    public static bool isGlass (int type)
    {
        return mEntries[ type ] == null ? (false) : (mEntries[ type ].isGlass);
    }
    public static bool isHollow( int type)
    {
        return mEntries[ type ] == null ? (false) : (mEntries[ type ].isHollow); 
    }
    public static bool isPassable (int type)
    {
        return mEntries[ type ] == null ? (false) : (mEntries[ type ].isPassable); 
    }
    public static bool isColorised (int type)
    {
        return mEntries[ type ] == null ? (false) : (mEntries[ type ].isColorised);
    }
    public static bool isPaintable (int type)
    {
        return mEntries [type] == null ? (false) : (mEntries [type].isPaintable);
    }
    public static bool hasObject (int type)
    {
        return mEntries[ type ] == null ? (false) : (mEntries[ type ].hasObject); 
    }
    public static bool hasEntity (int type)
    {
        return mEntries [type] == null ? (false) : (mEntries [type].hasEntity);
    }

    #endregion

    /// <summary>
    /// An undefined cube type reports MaterialCategories.Material.
    /// </summary>
    public static MaterialCategories GetMaterialCategory( ushort type)
    {
        TerrainDataEntry entry = mEntries[type];

        if (entry == null)
            return MaterialCategories.Material;

        return entry.Category;
    }

    /// <summary>
    /// Entry keys are checked before value keys, and a value key answers with its parent entry's
    /// category. A key found in neither dictionary falls back to Material.
    /// </summary>
    public static MaterialCategories GetMaterialCategory(string key)
    {
    	TerrainDataEntry entry;
    	if (mEntriesByKey.TryGetValue(key, out entry))
    		return entry.Category;

        TerrainDataValueEntry valueEntry;
        if (mEntryValuesByKey.TryGetValue(key, out valueEntry))
            return valueEntry.Parent.Category;

    	return MaterialCategories.Material;
    }

    /// <summary>
    /// True when the key names either a whole cube entry or one of its value variants.
    /// </summary>
    public static bool IsCubeOrValue(string key)
    {
        return mEntriesByKey.ContainsKey(key) || mEntryValuesByKey.ContainsKey(key);
    }

    /// <summary>
    /// A matching value entry overrides the entry's hardness only when its own hardness is above
    /// 0.5, so an unset 0 falls through. For example, with entry hardness 20, a value with hardness
    /// 0 gives 20 and one with 45 gives 45. An undefined type gives 100.
    /// </summary>
    public static float GetHardness (ushort type, ushort value)
    {
        TerrainDataEntry entry = mEntries[type];

        if (entry == null)
            return 100;

        if (entry.Values != null)
        {
            foreach (TerrainDataValueEntry ve in entry.Values)
            {
                if (ve.Value == value)
                {
                    if (ve.Hardness > 0.5f)
                        return ve.Hardness;
                }
            }
        }

        return entry.Hardness;
    }
    
    /// <summary>
    /// An undefined type gives 100; otherwise the entry's MaxStack is returned as stored.
    /// </summary>
    public static int GetMaxStackSize (ushort type)
    {
    	TerrainDataEntry entry = mEntries[ type ];
    	
    	if (entry == null)
    		return 100;
    		
    	return entry.MaxStack;
    }

    /// <summary>
    /// Stages are searched in list order and the first one whose inclusive range covers value wins.
    /// With stages 0-100 and 50-200, value 75 takes the first stage's texture. With no matching
    /// stage, the entry's own texture is used. An undefined type returns 195, the same index
    /// LoadEntries gives placeholder entries.
    /// </summary>
    public static int GetTopTexture (int type, ushort value)
    {
        TerrainDataEntry entry = mEntries[ type ];

        if ( entry == null )
            return 195;

        if (entry.Stages != null && entry.Stages.Count > 0)
        {
            for (int i = 0; i < entry.Stages.Count; i++)
            {
                TerrainDataStageEntry st = entry.Stages[i];

                if (st.RangeMinimum <= value && st.RangeMaximum >= value)
                {
                    return st.TopTexture;
                }
            } 
        }

        return entry.TopTexture;
    }
    
    /// <summary>
    /// Only used by ship crafting, slow method.
    /// </summary>    
    public static void GetCubeForName (string craftedName, out ushort cubeType, out ushort cubeValue)
    {
        foreach (TerrainDataEntry entry in mEntries)
        {
            if (entry == null || entry.Hidden)
            {
                continue;
            }
            
            if (entry.Name == null) 
            {
                Debug.LogError ("Error, " + entry + " has no name!");
            }
            
            // A match on the entry name returns the entry's DefaultValue, not a particular value
            // variant.
            if (entry.Name.Equals (craftedName, StringComparison.InvariantCultureIgnoreCase))
            {
                cubeType = entry.CubeType;
                cubeValue = entry.DefaultValue;
                return;
            }
            
			if (entry.Values != null)
			{
				foreach (TerrainDataValueEntry ved in entry.Values)
				{
					if (ved.Name.Equals (craftedName, StringComparison.InvariantCultureIgnoreCase))
					{
					    cubeType = entry.CubeType;
						cubeValue = ved.Value      ; 
						return;
					}
				}
			}
        }

        cubeType = 0;
        cubeValue = 0;
    }

    /// <summary>
    /// When entry.GetValue finds a value entry for cubeValue, its key is returned; otherwise the
    /// cube's own key is. An undefined type gives null.
    /// </summary>
    public static string GetCubeKey (ushort cubeType, ushort cubeValue)
    {
        TerrainDataEntry entry = mEntries[cubeType];

        if (entry == null)
            return null;

        TerrainDataValueEntry valueEntry = entry.GetValue(cubeValue);

        if (valueEntry != null)
            return valueEntry.Key;

        return entry.Key;
    }
    
    /// <summary>
    /// Only used by ship crafting, slow method.
    /// </summary>    
    public static string GetCubeKeyForName (string craftedName)
    {
        foreach (TerrainDataEntry entry in mEntries)
        {
            if (entry == null || entry.Hidden)
            {
                continue;
            }

            if (entry.Name == null)
            {
                Debug.LogError("Error, " + entry + " has no name!");
            }

            if (entry.Name.Equals(craftedName, StringComparison.InvariantCultureIgnoreCase))
            {
                return entry.Key;
            }

            if (entry.Values != null)
            {
                foreach (TerrainDataValueEntry valueEntry in entry.Values)
                {
                    if (valueEntry.Name.Equals(craftedName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return valueEntry.Key;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// An entry key sets entry and leaves valueEntry null. A value key sets both outputs, with
    /// entry taken from the value's Parent. An unknown key sets both to null.
    /// </summary>
    public static void GetCubeByKey(string key, out TerrainDataEntry entry, out TerrainDataValueEntry valueEntry)
    {
        if (mEntriesByKey.TryGetValue(key, out entry))
        {
            valueEntry = null;
            return;
        }

        if (mEntryValuesByKey.TryGetValue(key, out valueEntry))
        {
            entry = valueEntry.Parent;
            return;
        }

        entry      = null;
        valueEntry = null;
    }

    /// <summary>
    /// Returns the description of the first value whose Value equals lVal, falling back to the
    /// entry's description. An undefined type gives an empty string.
    /// </summary>
    public static string GetDescriptionForValue (ushort type, ushort lVal)
   	{   
   		TerrainDataEntry entry = mEntries[ type ];
   		
   		if (entry == null)
   			return string.Empty;

   		if (entry.Values == null)
   			return entry.Description;
   			
   		for (int i = 0; i < entry.Values.Count; i++)
   		{
   			if (entry.Values[i].Value == lVal)
   			{
   				return entry.Values[i].Description;
   			}	
   		}

   		return entry.Description;
   	}

    /// <summary>
    /// Resolves to the name of the entry's default value. For a colorised entry without an explicit
    /// default, that is the value COLORISED_WHITE set by SetEntryDefaults.
    /// </summary>
    public static string GetNameForCube(ushort type)
    {
        return GetNameForValue(type, GetDefaultValue(type));
    }

    /// <summary>
    /// Gets the name for a cube value with the specified key.
    /// </summary>
    /// <param name="key">Key.</param>
    public static string GetNameForValue(string key)
    {
    	TerrainDataValueEntry valueEntry;
    	if (mEntryValuesByKey.TryGetValue(key, out valueEntry))
    		return valueEntry.Name;
    
    	TerrainDataEntry entry;
    	if (mEntriesByKey.TryGetValue(key, out entry))
    		return entry.Name;
    	
    	return "UNKNOWN CUBETYPE";
    }

    /// <summary>
    /// For an undefined type that CubeHelper reports as custom, the name comes from the
    /// CustomObjectManager design. "Unloaded design" is returned while no design is found for it.
    /// </summary>
    public static string GetNameForValue(ushort type, ushort lVal)
   	{   
   		TerrainDataEntry entry = mEntries[ type ];
   		
   		if (entry == null)
   		{
   		    if (CubeHelper.IsCustom(type))
   		    {
   		        CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube(type);
   		        if (design != null)
   		            return design.mName;
   		        return "Unloaded design";
   		    }
   		    return "UNKNOWN CUBETYPE";   		
   		}
   		   		
   		if (entry.Values == null)
   			return entry.Name;
   			
   		for (int i = 0; i < entry.Values.Count; i++)
   		{
   			if (entry.Values[i].Value == lVal)
   			{
   				return entry.Values[i].Name;
   			}	
   		}

   		return entry.Name;
   	}
    
    /// <summary>
    /// Follows the same lookup as GetNameForValue, with a fixed icon name for custom types.
    /// SetEntryDefaults fills blank icon names with the display name, so a loaded entry normally
    /// has one.
    /// </summary>
    public static string GetIconNameForValue (ushort type, ushort lVal)
   	{   
   		TerrainDataEntry entry = mEntries[ type ];
   		
   		if (entry == null)
   		{
   		    if (CubeHelper.IsCustom(type))
   		    {
   		        return "Workshop Placement";
   		    }
   		    return "unknown";
   		}
   		   		
   		if (entry.Values == null)
   			return entry.IconName;
   			
   		for (int i = 0; i < entry.Values.Count; i++)
   		{
   			if (entry.Values[i].Value == lVal)
   			{
   				return entry.Values[i].IconName;
   			}	
   		}

   		return entry.IconName;
   	}

    /// <summary>
    /// Uses the same first-matching-stage rule as GetTopTexture, falling back to the entry's
    /// SideTexture.
    /// </summary>
    public static int GetSideTexture (int type, ushort value)
    {
        TerrainDataEntry entry = mEntries[ type ];
        
        if ( entry == null )
            return 195;
        
        if (entry.Stages != null && entry.Stages.Count > 0)
        {
            for (int i = 0; i < entry.Stages.Count; i++)
            {
                TerrainDataStageEntry st = entry.Stages[i];
                
                if (st.RangeMinimum <= value && st.RangeMaximum >= value)
                {
                    return st.SideTexture;
                }
            } 
        }
        
        return mEntries[ type ].SideTexture;
    }
 
    /// <summary>
    /// Uses the same first-matching-stage rule as GetTopTexture, falling back to the entry's
    /// BottomTexture.
    /// </summary>
    public static int GetBottomTexture (int type, ushort value)
    {
        TerrainDataEntry entry = mEntries[ type ];
        
        if ( entry == null )
            return 195;
        
        if (entry.Stages != null && entry.Stages.Count > 0)
        {
            for (int i = 0; i < entry.Stages.Count; i++)
            {
                TerrainDataStageEntry st = entry.Stages[i];
                
                if (st.RangeMinimum <= value && st.RangeMaximum >= value)
                {
                    return st.BottomTexture;
                }
            } 
        }

        return mEntries[ type ].BottomTexture;
    }

    /// <summary>
    /// Uses the same first-matching-stage rule as GetTopTexture, falling back to the entry's
    /// GUITexture.
    /// </summary>
    public static int GetGUITexture (int type, ushort value)
    {
        TerrainDataEntry entry = mEntries[ type ];
        
        if ( entry == null )
            return 195;
        
        if (entry.Stages != null && entry.Stages.Count > 0)
        {
            for (int i = 0; i < entry.Stages.Count; i++)
            {
                TerrainDataStageEntry st = entry.Stages[i];
                
                if (st.RangeMinimum <= value && st.RangeMaximum >= value)
                {
                    return st.GUITexture;
                }
            } 
        }

        return mEntries[ type ].GUITexture;
    }

    /// <summary>
    /// An undefined type gives 0.
    /// </summary>
    public static ushort GetDefaultValue (ushort type)
    {
        TerrainDataEntry entry = mEntries[ type ];
        
        if ( entry == null )
            return 0;

        return entry.DefaultValue;
    }

    /// <summary>
    /// Keeps value when entry.GetValue finds a value entry for it, and otherwise substitutes the
    /// entry's DefaultValue. If GetValue finds value 5 but not 7, for instance, an entry with
    /// default 1 maps 5 to 5 and 7 to 1.
    /// </summary>
    public static ushort GetDefaultValue (ushort type, ushort value)
    {
    	TerrainDataEntry entry = mEntries[ type ];
    	
    	if ( entry == null )
    		return 0;

    	TerrainDataValueEntry valueEntry = entry.GetValue(value);

    	return valueEntry == null ? entry.DefaultValue : value;
    }
    
    /// <summary>
    /// Creating the array here lets the indexed accessors run before loading; they then return
    /// their fallbacks instead of failing on a null array.
    /// </summary>
    public void Awake()
    {
        instance = this;
        mEntries = new TerrainDataEntry[65535];
    }

    public void Start ()
    {
    }

    /// <summary>
    /// Terrain entries are loaded and CubeHelper's cache configured before the biome, item,
    /// research, crafting and handbook loaders run. Any exception from any step lands in one catch
    /// block. That block logs mXMLReadInProgress and the exception details, requests application
    /// quit, and leaves mbEntriesLoaded false.
    /// </summary>
    public void LoadItems()
    {
        Debug.LogWarning ("**** TERRAIN DATA LOADING ****" + Time.time);
        try
        {
            mXMLReadInProgress = "TerrainData.xml";
            LoadEntries (); 
            CubeHelper.ConfigureCache();

            BiomeLayer.LoadBiomeLayers();
            BiomeEntry.LoadEntries();
            
            mXMLReadInProgress = "Items.xml";
            ItemEntry.LoadEntries();

            mXMLReadInProgress = "Research.xml";
            ResearchDataEntry.LoadEntries();

            CraftData.LoadEntries();
            GenericAutoCrafterNew.LoadEntries();

            HandbookXML.LoadChapters();
            HandbookXML.LoadMaterialEntries();
            HandbookXML.LoadResearch();

            mbEntriesLoaded = true;

        }
        catch (Exception exception) 
        {
            Debug.LogWarning ("Exception while reading data file: " + mXMLReadInProgress);
            Debug.LogWarning ("Data File Message : [" + exception.Message + "]");
            if (exception.InnerException != null)
            {
                Debug.LogWarning (exception.InnerException.ToString());
                Debug.LogWarning (exception.InnerException.Message);
            }
            Debug.LogException (exception);
            Debug.LogError ("EXITING GAME NOW DUE TO CORRUPT DATA FILE!");
            // Execution continues past Application.Quit, so the segment manager thread is cleaned
            // up and WorldScript.instance is cleared within this same call.
            Application.Quit();
            
            if (WorldScript.instance != null)
            {
                if (WorldScript.instance.mSegmentManagerThread != null)
                {
                    WorldScript.instance.mSegmentManagerThread.CleanUp();
                    WorldScript.instance.mSegmentManagerThread = null;
                }
            }
            WorldScript.instance = null;
        }
    }

    /// <summary>
    /// Throws on duplicate cube types, duplicate or blank entry keys, and duplicate value keys in
    /// the base file. These exceptions reach the catch in LoadItems. Errors inside a mod file are
    /// caught per mod and only logged.
    /// </summary>
    public void LoadEntries()
    {
        Debug.LogWarning("Loading Terrain data entries...");
        
        // Relative path Default/Data/TerrainData.xml, built with the platform's directory
        // separator.
        string path = "Default" + Path.DirectorySeparatorChar + "Data" + Path.DirectorySeparatorChar + TERRAIN_DATA_FILE;
        
        TerrainDataEntry[] Entries = (TerrainDataEntry[])XMLParser.ReadXML(path, typeof(TerrainDataEntry[]));
        
        int numValues = 0;
        int numStages = 0;
        
		// Base entries call SetParent here, before any entry is indexed. Values that mod overrides
		// add later get their Parent assigned by hand instead.
		foreach (TerrainDataEntry tee in Entries)
			tee.SetParent();

        mEntries = new TerrainDataEntry[65535];

        for (int i = 0; i < Entries.Length; i++)
        {
            TerrainDataEntry entry = Entries[i];
            
            // A ModStartValue of 0 is treated as unset and becomes 1000.
            if (entry.ModStartValue == 0)
                entry.ModStartValue = 1000;

            if (entry.Stages != null && entry.Stages.Count > 0)
            {
                numStages += entry.Stages.Count; 
            }

            if (entry.Values != null)
            {
                // ValuesByKey exists only for entries that declare Values; the mod paths create it
                // together with the list when they add the first value.
                entry.ValuesByKey = new Dictionary<string, TerrainDataValueEntry>(StringComparer.InvariantCultureIgnoreCase);

                numValues += entry.Values.Count;

                foreach (TerrainDataValueEntry valueEntry in entry.Values)
                {
                    // A value with a blank key stays in the Values list and can be found by
                    // number, but it is never registered by key.
                    if (string.IsNullOrEmpty(valueEntry.Key))
                    {
                        continue;
                    }

                    // A value key is checked first within its own entry and then across all
                    // entries; either repeat aborts the whole load.
                    if (entry.ValuesByKey.ContainsKey(valueEntry.Key))
                    {
                        throw new AssertException("Terrain Data Entry " + entry.Name + " contains multiple values with key " + valueEntry.Key + " for cubetype " + entry.CubeType);
                    }
                    entry.ValuesByKey.Add(valueEntry.Key, valueEntry);

                    if (mEntryValuesByKey.ContainsKey(valueEntry.Key))
                    {
                        throw new AssertException("Multiple Terrain Data Value Entries with key + " + valueEntry.Key + ". These must be globally unique.");
                    }
                    mEntryValuesByKey.Add(valueEntry.Key, valueEntry);
                }
            }

            // Two entries claiming the same cube type abort the load instead of one silently
            // replacing the other.
            if (mEntries[entry.CubeType] != null)
            {
                throw new AssertException("Terrain Data Entry " + entry.Name + " attempting to overwrite " + mEntries[entry.CubeType].Name + " for cubetype " + entry.CubeType);
            }
            mEntries[entry.CubeType] = entry;

            // The entry has already been stored in mEntries when a blank key throws here.
            if (string.IsNullOrEmpty(entry.Key))
            {
                throw new Exception("Terrain entry with cube value '" + entry.CubeType + "' has a blank key");
            }
            if (mEntriesByKey.ContainsKey(entry.Key))
            {
                throw new Exception("Multiple terrain entries with key '" + entry.Key + "'");
            }
            else
                mEntriesByKey.Add(entry.Key, entry);
        }
        
        // Mods are processed in the order ModManager lists them. Lookups go through mEntriesByKey,
        // which also receives entries added by earlier mods, so a later mod can override a block
        // that an earlier mod added.
        foreach (ModConfiguration mod in ModManager.mModConfigurations.Mods)
        {
        	string modDir = Path.Combine(mod.Path, "Xml");
        	string fullFilePath = Path.Combine(modDir, "TerrainData.xml");
        	if (File.Exists(fullFilePath))
        	{
        		// A failing mod file is logged and the loop moves on to the next mod. Entries from
        		// that file that were handled before the failure stay applied.
        		try
        		{
	        		OverrideTerrainDataEntry[] overrideEntries = (OverrideTerrainDataEntry[])XMLParser.ReadXML(fullFilePath, typeof(OverrideTerrainDataEntry[]));
					foreach (OverrideTerrainDataEntry overrideEntry in overrideEntries)
		            {
						if (overrideEntry.IsOverride)
						{
							TerrainDataEntry existingEntry;
							if (mEntriesByKey.TryGetValue(overrideEntry.Key, out existingEntry))
							{
								OverrideExistingTerrainEntry(mod, existingEntry, overrideEntry);
							}
							else
							{
                                Debug.LogWarning("[Modding] Mod '" + mod.Id + "' is attempting to override terrain entry '" + overrideEntry.Key + "' however this entry was not found. Override has been ignored, check mod dependencies.");
							}
						}
						else
						{
							TerrainDataEntry existingEntry;
							if (mEntriesByKey.TryGetValue(overrideEntry.Key, out existingEntry))
							{
								Debug.LogWarning("[Modding] Mod '" + mod.Id + "' is attempting to add terrain entry '" + overrideEntry.Key + "' however an entry with this key already exists, entry has been ignored. If this mod was intending to override the existing entry then the IsOverride tag is required.");
							}
							else
							{
								AddNewTerrainEntryFromMod(mod, overrideEntry);
							}
						}
		            }
        		}
        		catch (Exception exc)
        		{
                    Debug.LogError("[Modding] Error loading mod TerrainData.xml '" + fullFilePath + "' " + exc.Message);
        		}
        	}
        }

        // Each cube type in the saved mod mappings that still has no entry gets a placeholder, so
        // worlds containing blocks from an absent mod keep a valid definition. A placeholder is
        // solid only when the mapping has no entity, and it uses texture 195 on every face.
        foreach (ModCubeMap cubeMap in ModManager.mModMappings.CubeTypes)
        {
            TerrainDataEntry entry = mEntries[cubeMap.CubeType];

            if (entry == null)
            {
            	entry = new TerrainDataEntry ();
            	entry.CubeType = cubeMap.CubeType;
            	entry.Key = cubeMap.Key;
            	entry.Name = cubeMap.Key;
            	entry.Plural = cubeMap.Key;
                entry.Description = "This block was added by a mod which has been deactivated";
                entry.LayerType = SegmentRendererLayerType.PrimaryTerrain;
                entry.TopTexture = 195;
                entry.SideTexture = 195;
                entry.BottomTexture = 195;
                entry.GUITexture = 195;
                entry.isSolid = !cubeMap.HasEntity;
                entry.hasEntity = cubeMap.HasEntity;
                entry.hasObject = cubeMap.HasEntity;

            	mEntries[cubeMap.CubeType] = entry;
            	mEntriesByKey.Add(entry.Key, entry);
        	}

            // Mapped values that the entry lacks are added as placeholder value entries, so their
            // numbers resolve through GetValue.
            foreach (ModCubeValueMap valueMap in cubeMap.Values)
            {
                TerrainDataValueEntry valueEntry = entry.GetValue(valueMap.Value);

                if (valueEntry == null)
                {
                    valueEntry = new TerrainDataValueEntry();
                    valueEntry.Value = valueMap.Value;
                    valueEntry.Key = valueMap.Key;
                    valueEntry.Name = valueMap.Key;
                    valueEntry.Plural = valueMap.Key;
                    valueEntry.IconName = "Unknown";
                    valueEntry.Description = "This block was added by a mod which has been deactivated";

                    // The list and its key dictionary are created together so that both stay in
                    // step.
                    if (entry.Values == null)
                    {
                        entry.Values = new List<TerrainDataValueEntry>();
                        entry.ValuesByKey = new Dictionary<string, TerrainDataValueEntry>(StringComparer.InvariantCultureIgnoreCase);
                    }
                    entry.Values.Add(valueEntry);
                    entry.ValuesByKey.Add(valueEntry.Key, valueEntry);
                }
            }
        }

        // Defaults run last, so entries added by mods and placeholders receive them too; this
        // walks all slots of the array.
        foreach (TerrainDataEntry entry in mEntries)
        {
            if (entry != null)
            {
                SetEntryDefaults(entry);
            }
        }
        
        // The entry count comes from the base file array only; mod additions and placeholders are
        // not included.
        Debug.Log(string.Format("Read {0} terrain data entries, {1} value variations and {2} texture stages", Entries.Length, numValues, numStages));

        TerrainData.LoadedTerrainData = true;

        Debug.LogWarning("Loaded Terrain data ok!");
    }

    /// <summary>
    /// A key without a period, a key starting with "Example.", or a value with a blank or
    /// already-used key rejects the whole entry before anything is registered. Values that fail
    /// later checks are skipped individually.
    /// </summary>
    void AddNewTerrainEntryFromMod(ModConfiguration mod, OverrideTerrainDataEntry overrideEntry)
    {
        // A valid key looks like "Author.Block": an author id, a period, then the block id.
        if (!overrideEntry.Key.Contains("."))
        {
            Debug.LogError("[Modding] Mod " + mod.Id + " version " + mod.Version +
                " is attempting to add a cube with an invalid key (" + overrideEntry.Key +
                "). Keys must start with your unique Author id, followed by a period (.)," +
                " followed by the rest of the cube id.");
            return;
        }

        if (overrideEntry.Key.StartsWith("Example.", StringComparison.InvariantCultureIgnoreCase))
        {
            Debug.LogError("[Modding]  Mod " + mod.Id + " version " + mod.Version +
                " is attempting to add a cube with an invalid key. You need to pick a unique author id." +
                " 'Example' is banned to prevent mods being released with conflicting ids as a result of" +
                " copy-paste from the guide.");
            return;
        }

        if (overrideEntry.Values != null)
        {
            foreach (OverrideTerrainDataValueEntry valueEntry in overrideEntry.Values)
            {
                if (string.IsNullOrEmpty(valueEntry.Key))
                {
                    Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version '" + mod.Version + 
                        "' is attempting to add terrain entry with key '" + overrideEntry.Key + 
                        "'. This entry contains a value with a blank key. This is invalid.");
                    return;
                }
                if (mEntryValuesByKey.ContainsKey(valueEntry.Key))
                {
                    Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version '" + mod.Version + 
                        "' is attempting to add terrain entry with key '" + overrideEntry.Key + 
                        "'. This entry contains a value with key '" + valueEntry.Key + 
                        "' which conflicts with an existing value for a different entry. Value keys must be unique across the game.");
                    return;
                }
            }
        }


        TerrainDataEntry entry = overrideEntry.ToStandardFormat();
        entry.SetParent();

        ModCubeMap existingEntryMap;
        // A cube type above 0 in the mod file is accepted only from legacy mods. Otherwise the
        // number comes from the existing mapping for the key. Failing that, a server allocates a
        // new number, while a client drops any block the server's mappings did not include.
        if (entry.CubeType > 0)
        {
            if (overrideEntry.isLegacyMod != true)
            {
                Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version '" + mod.Version + 
                    "' is attempting to add terrain entry with key '" + overrideEntry.Key +
                    "'. This entry contains a hardcoded numeric value. This is only permitted for" +
                    " legacy mods which pre-date the modding framework. If this applies to you please ask for help.");
                return;
            }
        }
        else if (ModManager.mModMappings.CubesByKey.TryGetValue(entry.Key, out existingEntryMap))
        {
            // Use the value from the mapping file
            entry.CubeType = existingEntryMap.CubeType;
        }
        else if (WorldScript.mbIsServer)
        {
            entry.CubeType = ModManager.instance.AddNewCubeType(entry.Key, entry.hasEntity);
            Debug.Log("[Modding] Found new modding block '" + entry.Key + "'. Assigned to cube type " + entry.CubeType);
        }
        else
        {
            Debug.LogWarning("[Modding] Mod " + mod.Id + " version " + mod.Version +
                " tries to add a new block '" + entry.Key + 
                "' which was not in the mappings sent by the server. It has been ignored.");
            return;
        }

        // A value whose key lacks a period or starts with "Example." is skipped with continue,
        // while the rest of the entry is still registered.
        if (entry.Values != null)
        {
            foreach (TerrainDataValueEntry valueEntry in entry.Values)
            {
                if (mEntryValuesByKey.ContainsKey(valueEntry.Key))
                {
                    Debug.Log("[Modding] Found new modding block '" + entry.Key + "'. Assigned to cube type " + entry.CubeType);
                }
                else if (!valueEntry.Key.Contains("."))
                {
                    Debug.LogError("[Modding] Mod " + mod.Id + " version " + mod.Version +
                        " is attempting to add a cube value with an invalid key (" + overrideEntry.Key +
                        "). Keys must start with your unique Author id, followed by a period (.)," +
                        " followed by the rest of the cube value id.");
                    continue;
                }
                else if (valueEntry.Key.StartsWith("Example.", StringComparison.InvariantCultureIgnoreCase))
                {
                    Debug.LogError("[Modding]  Mod " + mod.Id + " version " + mod.Version +
                        " is attempting to add a cube value with an invalid key. You need to pick a unique author id." +
                        " 'Example' is banned to prevent mods being released with conflicting ids as a result of" +
                        " copy-paste from the guide.");
                    continue;
                }
                else
                {
                    // A Value of 0 or less means no number was given, so the mapping is consulted;
                    // TryGetCubeValue writes straight into valueEntry.Value. If there is no
                    // mapping, a server allocates a number, while a client abandons the whole
                    // entry, including values already registered in the dictionaries.
                    if (valueEntry.Value <= 0 && !ModManager.instance.TryGetCubeValue(entry.Key, valueEntry.Key, out valueEntry.Value))
                    {
                        if (WorldScript.mbIsServer)
                        {
                            valueEntry.Value = ModManager.instance.AddNewCubeValue(entry.Key, entry.CubeType, valueEntry.Key);
                            Debug.Log("[Modding] Found new modding block value '" + valueEntry.Key + "'. Assigned to cube value " + valueEntry.Value);
                        }
                        else
                        {
                            Debug.LogWarning("[Modding] Mod " + mod.Id + " version " + mod.Version + 
                                " tries to add a new block value '" + valueEntry.Key + 
                                "' which was not in the mappings sent by the server. It has been ignored.");
                            return;
                        }
                    }

                    entry.ValuesByKey.Add(valueEntry.Key, valueEntry);
                    mEntryValuesByKey.Add(valueEntry.Key, valueEntry);
                }
            }
        }

        // Registration happens last. The caller only reaches this method when the key is absent
        // from mEntriesByKey, so the Add does not collide.
        mEntries[entry.CubeType] = entry;
        mEntriesByKey.Add(entry.Key, entry);
    }

    /// <summary>
    /// Merges the mod's fields into the existing entry first, then its values, then its stages. The
    /// entry object stays the same instance, so references already held by the dictionaries remain
    /// valid.
    /// </summary>
    void OverrideExistingTerrainEntry(ModConfiguration mod, TerrainDataEntry existingEntry, OverrideTerrainDataEntry overrideEntry)
    {
    	existingEntry.SetOverridesFrom(overrideEntry);
    			
		if (overrideEntry.Values != null && overrideEntry.Values.Count > 0)
		{
			if (existingEntry.Values == null)
			{
				existingEntry.Values = new List<TerrainDataValueEntry> ();
				existingEntry.ValuesByKey = new Dictionary<string, TerrainDataValueEntry>(StringComparer.InvariantCultureIgnoreCase);
			}
			foreach (OverrideTerrainDataValueEntry overrideValueEntry in overrideEntry.Values)
			{
			    // An override value is matched by key only within this entry; a missing key is
			    // logged and ignored.
			    if (overrideValueEntry.IsOverride)
			    {
                    TerrainDataValueEntry existingValueEntry;
                    if (existingEntry.ValuesByKey.TryGetValue(overrideValueEntry.Key, out existingValueEntry))
                    {
                        existingValueEntry.SetOverridesFrom(overrideValueEntry);
                    }
                    else
                    {
                        Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version " + mod.Version + 
                            " is attempting to override terrain entry value '" + overrideValueEntry.Key + "' however this value was not found." +
                            " Override has been ignored, check mod dependencies.");
                    }
                }
                else 
                {
                    if (mEntryValuesByKey.ContainsKey(overrideValueEntry.Key))
                    {
                        Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version " + mod.Version +
                            " is attempting to add terrain entry value '" + overrideValueEntry.Key +
                            "' however an entry value with this key already exists, entry value has been ignored." +
                            " If this mod was intending to override the existing entry value then the IsOverride tag is required.");
                    }
                    else if (overrideValueEntry.Value.HasValue)
                    {
                        TerrainDataValueEntry valueEntry = overrideValueEntry.ToStandardFormat();
                        valueEntry.Parent = existingEntry;

                        existingEntry.Values.Add(valueEntry);
                        existingEntry.ValuesByKey.Add(valueEntry.Key, valueEntry);
                        mEntryValuesByKey.Add(valueEntry.Key, valueEntry);
                    }
                    else
                    {
                        TerrainDataValueEntry valueEntry = overrideValueEntry.ToStandardFormat();
                        valueEntry.Parent = existingEntry;

                        if (!ModManager.instance.TryGetCubeValue(existingEntry.Key, overrideValueEntry.Key, out valueEntry.Value))
                        {
                            valueEntry.Value = ModManager.instance.AddNewCubeValue(existingEntry.Key, existingEntry.CubeType, overrideValueEntry.Key);
                            Debug.Log("[Modding] Found new modding block value '" + overrideValueEntry.Key + "'. Assigned to cube value " + valueEntry.Value);
                        }

                        existingEntry.Values.Add(valueEntry);
                        existingEntry.ValuesByKey.Add(valueEntry.Key, valueEntry);
                        mEntryValuesByKey.Add(valueEntry.Key, valueEntry);
                    }
                }
			}
		}
		
	    if (overrideEntry.Stages != null && overrideEntry.Stages.Count > 0)
		{
			if (existingEntry.Stages == null)
			{
				existingEntry.Stages = new List<TerrainDataStageEntry> ();
			}
			foreach (OverrideTerrainDataStageEntry overrideStageEntry in overrideEntry.Stages)
			{
                // Delete removes the first stage with a matching Id, and an Id of 0 or less
                // deletes nothing. The break matters because continuing the foreach after Remove
                // would throw on the modified list.
                if (overrideStageEntry.Delete)
                {
                    if (overrideStageEntry.Id > 0)
                    {
                        foreach (TerrainDataStageEntry existingStageEntry in existingEntry.Stages)
                        {
                            if (existingStageEntry.Id == overrideStageEntry.Id)
                            {
                                existingEntry.Stages.Remove(existingStageEntry);
                                break;
                            }
                        }
                    }
                }
                else
                {
    				// A stage found by Id is merged in place. A new stage is appended after the
    				// existing ones, so where ranges overlap, the earlier stages still win in the
    				// texture lookups.
    				TerrainDataStageEntry existingStageEntry = existingEntry.GetStage(overrideStageEntry.Id);
    				if (existingStageEntry != null)
                    {
    					existingStageEntry.SetOverridesFrom(overrideStageEntry);
                    }
    	            else
    	            {
                        TerrainDataStageEntry stageEntry = overrideStageEntry.ToStandardFormat();
                        existingEntry.Stages.Add(stageEntry);
                    }
                }
			}
		}
    }
    
    /// <summary>
    /// ResearchValue is defaulted before the values are processed, so they inherit the final
    /// figure. For example, an entry and a value both at 0 end up at 10 each, while an entry set to
    /// 25 passes 25 to its unset values.
    /// </summary>
    public void SetEntryDefaults(TerrainDataEntry entry)
    {
    	if (string.IsNullOrEmpty(entry.IconName))
    	{
    		entry.IconName = entry.Name;
    	}
    	
    	if (entry.ResearchValue == 0)
    	{
    		entry.ResearchValue = TerrainData.DEFAULT_RESEARCH_VALUE;
    	}
    	
        if (entry.Values != null && entry.Values.Count > 0)
        {
            foreach(TerrainDataValueEntry valueEntry in entry.Values)
            {
                SetEntryValueDefaults(entry, valueEntry);
            }
        }
        
        if (!string.IsNullOrEmpty(entry.Description))
        {
        	// XML text holds line breaks as the two characters backslash and n; this turns them
        	// into real newlines.
        	entry.Description = entry.Description.Replace("\\n", "\n");
        }
        
        // For colorised entries, a DefaultValue of 0 is treated as unset and replaced with
        // COLORISED_WHITE.
        if (entry.isColorised && entry.DefaultValue == 0)
        {
        	entry.DefaultValue = TerrainData.COLORISED_WHITE;
        }
        
        // An entry that is both solid and an object is only logged and is kept in the table.
        if (entry.isSolid && entry.hasObject)
        {
            UnityEngine.Debug.LogError("Error, " + entry.Name + " is both solid and an object!");
        }

    }
    
    /// <summary>
    /// Values with a ResearchValue of 0 copy the parent's figure, which SetEntryDefaults has
    /// already defaulted by this point.
    /// </summary>
    public void SetEntryValueDefaults(TerrainDataEntry entry, TerrainDataValueEntry dataValueEntry)
    {
    	if (string.IsNullOrEmpty(dataValueEntry.IconName))
    	{
    		dataValueEntry.IconName = dataValueEntry.Name;
    	}
    	
        if (!string.IsNullOrEmpty(dataValueEntry.Description))
   		    dataValueEntry.Description = dataValueEntry.Description.Replace("\\n", "\n");
                
        if (dataValueEntry.ResearchValue == 0)
	    {
	        dataValueEntry.ResearchValue = entry.ResearchValue;
	    }	    
    }
    
    /// <summary>
    /// Add a default item to file.
    /// </summary>
    public void WriteExampleEntryFile ()
    {      
    	// Writes one sample entry, with two values and a tag, to TerrainTest.xml through
    	// XMLParser.SaveXML. It runs only from Update when doXMLTest is set.
    	TerrainDataEntry [] examples = new TerrainDataEntry[1];
    	
    	examples[0] = new TerrainDataEntry ();
    	examples[0].CubeType = eCubeTypes.Air;
    	examples[0].Name = "Air"; 
    	examples[0].IconName = "Air Icon"; 
    	examples[0].Description = "Test entry description";
    	examples[0].DefaultValue = 1;	
    		
    	examples[0].Values = new List<TerrainDataValueEntry> ();
        examples[0].ValuesByKey = new Dictionary<string, TerrainDataValueEntry>(StringComparer.InvariantCultureIgnoreCase);
    	
    	TerrainDataValueEntry tee = new TerrainDataValueEntry ();
    	tee.Name = "Air";
    	tee.IconName = "Air Icon";
    	tee.Value = 1;
	    tee.Description = "Normal air description";
	    examples[0].Values.Add(tee);
    	
    	tee = new TerrainDataValueEntry ();
    	tee.Name = "Special Air";
    	tee.IconName = "Special Air Icon";
    	tee.Value = TerrainData.DEFAULT_RESEARCH_VALUE;
	    tee.Description = "Special air description";
	    examples[0].Values.Add(tee);
	
	    examples[0].tags = new List<eTags> ();
	    examples[0].tags.Add(eTags.Voxel);
    	
    	examples[0].Stages = new List<TerrainDataStageEntry>();
    	
    	TerrainDataStageEntry te = new TerrainDataStageEntry ();
    	te.RangeMinimum = 0;
    	te.RangeMaximum = 100;
    	te.TopTexture = 2;
    	te.BottomTexture = 2;
    	te.SideTexture = 2;
    	te.GUITexture = 2;
    	
    	XMLParser.SaveXML (examples, typeof(TerrainDataEntry[]), "TerrainTest.xml");
    
    	Debug.Log ("Wrote XML file \"TerrainTest.xml\" to " + Application.dataPath);
    }
    
    /// <summary>
    /// Runs every frame. NotifyItemsLoaded follows LoadItems even when loading failed, because
    /// LoadItems handles its own exceptions and returns normally.
    /// </summary>
    public void Update ()
    {
        if (doXMLTest)
        {
            WriteExampleEntryFile ();
            doXMLTest = false; 
        }
        
		if (WorldLoadState.State == WorldLoadStateEnum.LoadItems)
		{
			LoadItems();
			WorldLoadState.NotifyItemsLoaded();
		}
    }
}
