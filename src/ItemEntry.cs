/*
 * Builds the global item registry at startup. It reads the base Items.xml and fills an ID
 * dictionary and a key dictionary. It then applies each mod's Items.xml, either merging overrides
 * into existing entries or adding new keyed items. Next it adds placeholder entries for mapped IDs
 * that no loaded file supplies, then lays every entry into mEntries, an array indexed by ItemID.
 * It finally sets mbEntriesLoaded and fills the ItemEntries cache. The static lookups (by key,
 * name or ID) read these shared collections, and the ones that check mbEntriesLoaded throw if
 * called before loading finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

#pragma warning disable 649
public class ItemEntry
{
    public static string ITEM_DATA_FILE = "Items.xml";
    /// <summary>
    /// Set to true by ItemEntries.CacheReferenceIDs and never reset here. After that, every
    /// GetIDFromName call logs a warning.
    /// </summary>
    public static bool mbGiveNonCacheWarning = false; 
    public int ItemID;
    public string Key;
    public string Name;
    public string Plural;
    public ItemType Type;
    public bool Hidden;
    public SpawnableObjectEnum Object;
    public string Sprite;
    public string Atlas;
    public MaterialCategories Category;
    public string Description;
    [XmlArray]
    [XmlArrayItem("Research")]
    public List<string> ResearchRequirements;
    [XmlArray]
    [XmlArrayItem("Scan")]
    public List<string> ScanRequirements;
    public string UnknownHint;
    public SuitUpgradeEnum SuitUpgrade;
    /// <summary>
    /// Defaults used when the XML omits the element; ApplyOverrides can replace them.
    /// </summary>
    public int MaxDurability = 1;
    public int MaxStack = 100;
    public ItemActions ItemAction;
    public string ActionParameter;
    public int DecomposeValue;
    [XmlIgnore]
    public static Dictionary<string,ItemEntry> mEntriesByKey = new Dictionary<string, ItemEntry>(StringComparer.InvariantCultureIgnoreCase);
    [XmlIgnore]
    public static Dictionary<int, ItemEntry> mEntriesById = new Dictionary<int,ItemEntry>();
    /// <summary>
    /// Dense array indexed directly by ItemID; slots with no item are null. It is rebuilt on each
    /// LoadEntries call.
    /// </summary>
    public static ItemEntry[] mEntries;
    /// <summary>
    /// Guard flag checked by GetIDFromName and GetIDFromKey. It is set only at the end of
    /// LoadEntries.
    /// </summary>
    public static bool mbEntriesLoaded = false;

    public static void  LoadEntries()
    {
        UnityEngine.Debug.Log("Loading Item Entries...");
        // Relative path Default/Data/Items.xml, built with the platform separator.
        string path = "Default" + Path.DirectorySeparatorChar + "Data" + Path.DirectorySeparatorChar + ITEM_DATA_FILE;

        List<ItemEntry> fileEntries = (List<ItemEntry>)XMLParser.ReadXML(path, typeof(List<ItemEntry>));
        // Both dictionaries are cleared before refilling, so calling LoadEntries again rebuilds
        // the registry from scratch rather than appending.
        mEntriesById.Clear();
        mEntriesByKey.Clear();

        foreach (ItemEntry entry in fileEntries)
        {
            // The first entry seen for an ID or key wins in the dictionaries. Later duplicates
            // stay in fileEntries, and when the array is built below the last one with a given ID
            // takes the array slot, so for duplicate IDs the array and the dictionary can hold
            // different entries.
            if (!mEntriesById.ContainsKey(entry.ItemID))
            {
                mEntriesById.Add(entry.ItemID, entry);
            }
            if (!mEntriesByKey.ContainsKey(entry.Key))
            {
                mEntriesByKey.Add(entry.Key, entry);
            }
        }

        // now parse mod folders..
        UnityEngine.Debug.Log("Parsing Mod Folders...");

        // Mods are processed in list order. Items added by an earlier mod are already in
        // mEntriesByKey, so a later mod can override them.
        foreach (ModConfiguration mod in ModManager.mModConfigurations.Mods)
        {
            string xml_folder = Path.Combine(mod.Path, "Xml");
            string item_file = Path.Combine(xml_folder, ItemEntry.ITEM_DATA_FILE);
            // A mod without Xml/Items.xml under its folder is skipped silently.
            if (File.Exists(item_file))
            {
                // The try covers one mod file. A parse error, or the AssertException from
                // AddNewItemFromMod, logs an error and moves on to the next mod. Changes already
                // applied from that file before the failure are kept.
                try
                {
                    List<OverrideItemEntry> mod_items = (List<OverrideItemEntry>)XMLParser.ReadXML(item_file, typeof(List<OverrideItemEntry>));

                    foreach (OverrideItemEntry overrideItem in mod_items)
                    {
                        // IsOverride entries change an existing item in place and never create
                        // one. Other entries must introduce a key not yet registered.
                        if (overrideItem.IsOverride)
                        {
                            ItemEntry entry;
                            if (mEntriesByKey.TryGetValue(overrideItem.Key, out entry))
                            {
                                entry.ApplyOverrides(overrideItem);
                            }
                            else
                            {
                                UnityEngine.Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version " + mod.Version + " is attempting to override item '" + overrideItem.Key + "' however this item was not found. Override has been ignored, check mod dependencies.");
                            }
                        }
                        else
                        {
                            if (mEntriesByKey.ContainsKey(overrideItem.Key))
                            {
                                UnityEngine.Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version " + mod.Version + " is attempting to add item '" + overrideItem.Key + "' however an item with this key already exists, item has been ignored. If this mod was intending to override the existing item then the IsOverride tag is required.");
                            }
                            else
                            {
                                AddNewItemFromMod(mod, overrideItem, fileEntries);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[Modding] An error occurred loading items mod file '" + item_file + "'. " + e.Message);
                }
            }
        }

        //look for entries on the current map which aren't part of the loaded entries.
        foreach (var mapItem in ModManager.mModMappings.Items)
        {
            // Only the ID is checked here. Each mapped ID with no loaded entry gets a placeholder,
            // so items stored under that ID still resolve to something instead of being unknown.
            if (!mEntriesById.ContainsKey(mapItem.ItemId))
            {
                ItemEntry mapEntry = new ItemEntry();
                mapEntry.ItemID = mapItem.ItemId;
                mapEntry.Key = mapItem.Key;
                mapEntry.Name = mapItem.Key;
                mapEntry.Plural = mapItem.Key;
                mapEntry.Type = mapItem.Type;
                mapEntry.Sprite = "Unknown";
                mapEntry.Description = "This item was added by a mod which has been deactivated";
                // The placeholder goes into fileEntries as well as both dictionaries, so it also
                // gets a slot in mEntries below.
                fileEntries.Add(mapEntry);
                mEntriesById.Add(mapEntry.ItemID, mapEntry);
                mEntriesByKey.Add(mapEntry.Key, mapEntry);
            }
        }

        // maxItem starts at 0, so the array always has at least one slot. With IDs 1, 5 and 200,
        // maxItem ends at 200 and the array gets 201 slots, all but three null.
        int maxItem = 0;
        for (int i = 0; i < fileEntries.Count; i++)
        {
            if (maxItem < fileEntries[i].ItemID)
            {
                maxItem = fileEntries[i].ItemID;
            }
        }

        mEntries = new ItemEntry[maxItem + 1];
        int duplicates = 0;
        for (int i = 0; i < fileEntries.Count; i++)
        {
            // A non-null slot means an earlier entry in fileEntries had the same ID. It is logged
            // and counted, then overwritten by the current one.
            if (mEntries[fileEntries[i].ItemID] != null)
            {
                UnityEngine.Debug.LogError(string.Format("Duplicate item ID {0}!: item '{1}' shares ID with '{2}'", fileEntries[i].ItemID, fileEntries[i].Name, mEntries[fileEntries[i].ItemID].Name));
                duplicates++;
            }
            mEntries[fileEntries[i].ItemID] = fileEntries[i];
        }
        UnityEngine.Debug.Log(string.Format("Read {0} item data entries with {1} duplicates",
            fileEntries.Count, duplicates));

        // Must be set before CacheReferenceIDs, because GetIDFromKey throws AssertException while
        // this flag is false.
        mbEntriesLoaded = true;
        ItemEntries.CacheReferenceIDs();
    }

    /// <summary>
    /// Validates and registers one new mod item, adding it to fileEntries and both dictionaries or
    /// rejecting it with a log message. Its ID comes from one of three sources: a hardcoded legacy
    /// ID, the existing mod mapping for its key, or a fresh ID allocated by the server.
    /// </summary>
    private static void AddNewItemFromMod(ModConfiguration mod, OverrideItemEntry overrideItem, List<ItemEntry> fileEntries)
    {
        // check if we're using the default key
        if (!overrideItem.Key.Contains("."))
        {
            UnityEngine.Debug.LogError("[Modding] Mod " + mod.Id + " version " + mod.Version + " is attempting to add an item with an invalid key (" + overrideItem.Key + "). Keys must start with your unique Author id, followed by a period (.), followed by the rest of the item id.");
            return;
        }
        // Case-insensitive, so "example.Foo" is rejected as well as "Example.Foo".
        if (overrideItem.Key.StartsWith("Example.", StringComparison.InvariantCultureIgnoreCase))
        {
            UnityEngine.Debug.LogError("[Modding]  Mod " + mod.Id + " version " + mod.Version + " is attempting to add an item with an invalid key. You need to pick a unique author id. 'Example' is banned to prevent mods being released with conflicting ids as a result of copy-paste from the guide.");
            return;
        }
        ItemEntry entry = overrideItem.ToStandardFormat();

        ModItemMap itemMapping;
        //check if the item was specified with a specific ID.
        //this is only allowed for legacy mods which should contain a legacy tag.
        if (entry.ItemID > 0)
        {
            // isLegacyMod is a nullable bool. Missing (null) is treated the same as false, so only
            // an explicit true allows a hardcoded ID.
            if (overrideItem.isLegacyMod == null || !overrideItem.isLegacyMod.Value)
            {
                UnityEngine.Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version '" + mod.Version + "' is attempting to add item with key '" + overrideItem.Key + "'. This item contains a hardcoded numeric value. This is only permitted for legacy mods which pre-date the modding framework. If this applies to you please ask for help.");
                return;
            }
        }
        else if (ModManager.mModMappings.ItemsByKey.TryGetValue(entry.Key, out itemMapping))
        {
            // A key already present in the mappings reuses its recorded ID instead of allocating a
            // new one.
            entry.ItemID = itemMapping.ItemId;
        }
        else
        {
            // Only the server allocates new IDs. A client may register only keys that already
            // appear in the mappings it holds.
            if (WorldScript.mbIsServer)
            {
                entry.ItemID = ModManager.instance.AddNewItem(entry.Key, entry.Type);
                UnityEngine.Debug.Log("[Modding] Found new modding item '" + entry.Key + "'. Assigned to item id " + entry.ItemID);
            }
            else
            {
                UnityEngine.Debug.LogWarning("[Modding] Mod " + mod.Id + " version " + mod.Version + " tries to add a new item '" + entry.Key + "' which was not in the mappings sent by the server. It has been ignored.");
                return;
            }
        }


        // The ID check happens after all ways of picking an ID. The exception escapes to the
        // per-file catch in LoadEntries, which drops the rest of that mod file.
        if (mEntriesById.ContainsKey(entry.ItemID))
        {
            throw new AssertException("Multiple items with id " + entry.ItemID);
        }
        fileEntries.Add(entry);
        mEntriesById.Add(entry.ItemID, entry);
        mEntriesByKey.Add(entry.Key, entry);
    }

    public static string GetNameFromID(int mnID)
    {

        // Only logs. The lookup still runs, and without an entry for -1 the result is "Unknown
        // Item".
        if (mnID == -1)
        {
            UnityEngine.Debug.LogError("Error, don't try and get the name of -1");
        }
        ItemEntry entry;

        // Reads the dictionary and does not check mbEntriesLoaded, so before loading every ID
        // yields "Unknown Item".
        if(mEntriesById.TryGetValue(mnID, out entry))
        {
            return entry.Name;
        }
        return "Unknown Item";


    }
    /// <summary>
    /// Controls the warning GetIDFromName and GetIDFromKey log on a miss. It is on only while
    /// ItemEntries.CacheReferenceIDs runs.
    /// </summary>
    public static bool mbShowSearchError = false;
    /// <summary>
    /// Linear scan of mEntries in ID order comparing display Names with a current-culture,
    /// case-insensitive match. The lowest matching ID wins when several items share a name. Null
    /// slots are skipped, and hidden entries are skipped unless includeHidden is true. Returns -1
    /// when nothing matches.
    /// </summary>
    public static int GetIDFromName(string lName, bool includeHidden)
    {
        if (!mbEntriesLoaded)
        {
            throw new AssertException("Items weren't loaded yet fool!");
        }
        if (mbGiveNonCacheWarning)
        {
            Debug.LogWarning("Doing runtime lookup of item " + lName +  ". DON'T DO THIS. Cache the reference in ItemEntries!");
        }
        for (int i = 0; i < mEntries.Length; i++)
        {
            ItemEntry entry = mEntries[i];
            if (entry == null) continue;
            if (!includeHidden && entry.Hidden) continue;
            if (entry.Name.Equals(lName, StringComparison.CurrentCultureIgnoreCase))
            {
                return entry.ItemID;
            }

        }
        if (mbShowSearchError)
        {
            UnityEngine.Debug.LogWarning("ItemManager failed to find [" + lName + "]");
        }
        return -1;
    }

    // Use this instead of the other function...! 
    public static int GetIDFromKey(string key, bool includeHidden)
    {
        if (!mbEntriesLoaded)
        {
            throw new AssertException("Items weren't loaded yet fool!");
        }

        ItemEntry entry;
        if (mEntriesByKey.TryGetValue(key, out entry))
        {
            if (!includeHidden && entry.Hidden)
            {
                return -1;
            }
            return entry.ItemID;
        }

        if (mbShowSearchError)
        {
            UnityEngine.Debug.LogWarning("ItemManager failed to find [" + key + "]");
        }
        return -1;
    }


    public static bool IsItem(string key)
    {
        // The guard is needed because a Dictionary throws on a null key. An empty string is also
        // reported as not an item.
        if(string.IsNullOrEmpty(key)) return false;
        return mEntriesByKey.ContainsKey(key);
    }

    public static MaterialCategories GetMaterialCategory(string key)
    {
        ItemEntry entry;
        if (mEntriesByKey.TryGetValue(key, out entry))
        {
            return entry.Category;
        }

        // Unknown keys fall back to MaterialCategories.Material rather than signalling a miss.
        return MaterialCategories.Material;
    }

    /// <summary>
    /// Merges a mod override into this entry. Each scalar member is replaced only when the override
    /// supplies it: nullable value types are checked for null, and strings replace only when
    /// non-null. Key and ItemID are never touched, so both dictionaries stay valid.
    /// </summary>
    public void ApplyOverrides(OverrideItemEntry overrideEntry)
    {
        if (overrideEntry.Name != null)
        {
            Name = overrideEntry.Name;
        }
        if(overrideEntry.Plural != null)
        {
            Plural = overrideEntry.Plural;
        }
        if (overrideEntry.Type != null)
        {
            Type = overrideEntry.Type.Value;
        }
        if(overrideEntry.Hidden != null)
        {
            Hidden = overrideEntry.Hidden.Value;
        }
        if(overrideEntry.Object != null)
        {
            Object = overrideEntry.Object.Value;
        }
        if(overrideEntry.Sprite != null)
        {
            Sprite = overrideEntry.Sprite;
        }
        if(overrideEntry.Atlas != null)
        {
            Atlas = overrideEntry.Atlas;
        }
        if(overrideEntry.Category != null)
        {
            Category = overrideEntry.Category.Value;
        }
        if(overrideEntry.Description != null)
        {
            Description = overrideEntry.Description;
        }
        if(overrideEntry.MaxDurability != null)
        {
            MaxDurability = overrideEntry.MaxDurability.Value;
        }
        if(overrideEntry.MaxStack != null)
        {
            MaxStack = overrideEntry.MaxStack.Value;
        }
        if(overrideEntry.SuitUpgrade != null)
        {
            SuitUpgrade = overrideEntry.SuitUpgrade.Value;
        }
        if(overrideEntry.ItemAction != null)
        {
            ItemAction = overrideEntry.ItemAction.Value;
        }
        if(overrideEntry.ActionParameter != null)
        {
            ActionParameter = overrideEntry.ActionParameter;
        }
        if(overrideEntry.DecomposeValue != null)
        {
            DecomposeValue = overrideEntry.DecomposeValue.Value;
        }

        //apply research requirement removals
        if (overrideEntry.RemoveResearchRequirements != null && ResearchRequirements != null)
        {
            foreach (string research in overrideEntry.RemoveResearchRequirements)
            {
                if (ResearchRequirements.Contains(research))
                {
                    ResearchRequirements.Remove(research);
                }
            }
        }

        //apply new research requirements
        if (overrideEntry.ResearchRequirements != null)
        {
            if (ResearchRequirements == null)
            {
                ResearchRequirements = new List<string>();
            }
            foreach (string research in overrideEntry.ResearchRequirements)
            {
                if (!ResearchRequirements.Contains(research))
                {
                    ResearchRequirements.Add(research);
                }
            }
        }

        //apply scan requirement removals
        if (overrideEntry.RemoveScanRequirements != null && ScanRequirements != null)
        {
            foreach (string scan in overrideEntry.RemoveScanRequirements)
            {
                if (ScanRequirements.Contains(scan))
                {
                    ScanRequirements.Remove(scan);
                }
            }
        }

        //apply new scan requirements
        if (overrideEntry.ScanRequirements != null)
        {
            if (ScanRequirements == null)
            {
                ScanRequirements = new List<string>();
            }
            foreach (string scan in overrideEntry.ScanRequirements)
            {
                if (!ScanRequirements.Contains(scan))
                {
                    ScanRequirements.Add(scan);
                }
            }
        }
    }
}
