/*
 * Loads handbook content from XML files into static lists and case-insensitive lookup tables:
 * survival and creative guide chapters, available and completed research chapters, and material
 * entries. Each loader reads Default/Handbook/<folder> first, where a duplicate handle or key is
 * logged and the first file read keeps it. It then scans each mod's Xml/Handbook/<folder>, where a
 * later file replaces any earlier entry with the same key. Chapter lists are filled from their
 * dictionaries and sorted by handle. Material entries are resolved against the item and terrain
 * tables, so those tables need to be filled before LoadMaterialEntries runs. Each public loader
 * builds new collections, so calling it again discards what the previous call loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;

public	class	HandbookXML
{
    public const string HANDBOOK_DIR = "Handbook";
    public const string MATERIAL_DIR = "Materials";
    public const string CREATIVE_DIR = "Creative";
    public const string SURVIVAL_DIR = "Survival";
    public const string AVAILABLE_RESEARCH_DIR = "AvailableResearch";
    public const string COMPLETED_RESEARCH_DIR = "CompletedResearch";

    /// <summary>
    /// Survival chapters sorted by handle. They stay null until LoadChapters runs.
    /// </summary>
    public static	List<Handbook.Chapter>					mSurvivalChapters;
    /// <summary>
    /// The same survival chapters keyed by handle, ignoring case.
    /// </summary>
    public static	Dictionary<string, Handbook.Chapter>	mSurvivalChaptersByKey;
    /// <summary>
    /// Creative counterparts of the survival collections, filled by the same LoadChapters call.
    /// </summary>
    public static	List<Handbook.Chapter>					mCreativeChapters;
    public static	Dictionary<string, Handbook.Chapter>	mCreativeChaptersByKey;

    /// <summary>
    /// Material entries keyed by Key, ignoring case. LoadMaterialEntries must run before
    /// GetMaterialEntry, because this table is only created there.
    /// </summary>
    public static	Dictionary<string, Handbook.MaterialEntry>				mMaterialEntriesByKey;

    /// <summary>
    /// Research chapters, filled by LoadResearch through the same shared loader as the guides.
    /// </summary>
    public static	List<Handbook.Chapter>					mAvailableResearch;
    public static	List<Handbook.Chapter>					mCompletedResearch;

    /// <summary>
    /// Handle-keyed lookups for the two research lists. Like the lists, they are only created by
    /// LoadResearch.
    /// </summary>
    public static	Dictionary<string, Handbook.Chapter>	mAvailableResearchByKey;
    public static	Dictionary<string, Handbook.Chapter>	mCompletedResearchByKey;

	/// <summary>
	/// Rebuilds the survival collections, then the creative ones. New list and dictionary objects
	/// are created before each fill, so any reference to an older collection keeps its old
	/// contents.
	/// </summary>
	public static void LoadChapters()
    {
        mSurvivalChapters = new List<Handbook.Chapter>();
        // Case-insensitive keys mean handles such as "Mining" and "mining" count as the same
        // chapter.
        mSurvivalChaptersByKey = new Dictionary<string, Handbook.Chapter>( System.StringComparer.InvariantCultureIgnoreCase );
        LoadChapters( SURVIVAL_DIR, mSurvivalChaptersByKey, mSurvivalChapters, "survival guides" );
        mCreativeChapters = new List<Handbook.Chapter>();
        mCreativeChaptersByKey = new Dictionary<string, Handbook.Chapter>( System.StringComparer.InvariantCultureIgnoreCase );
        LoadChapters( CREATIVE_DIR, mCreativeChaptersByKey, mCreativeChapters, "creative guides" );
    }

    /// <summary>
    /// Reads one chapter file. It returns null when the path is null, when the file does not exist,
    /// or when parsing throws; parse failures are logged as errors rather than passed on.
    /// </summary>
    private static	Handbook.Chapter	LoadChapter(string path)
    {
        if ((path == null) || !File.Exists(path))
            return null;
        
        try
        {
            Handbook.Chapter	chapter = (Handbook.Chapter)XMLParser.ReadXML( path, typeof( Handbook.Chapter ) );
            // A chapter with no Icon element uses its Title as the icon name.
            if (chapter.Icon == null)
                chapter.Icon = chapter.Title;
            return chapter;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError( "Failed to read handbook chapter: " + path + "\nReason: " + e.Message );
            return null;
        }
        
    }
    
    /// <summary>
    /// Linear search for a handle, ignoring case, returning its list index or -1 if it is absent.
    /// Lists built by LoadChapters only contain chapters that have a handle.
    /// </summary>
    public static	int	GetChapterIndex(string chapterHandle, List<Handbook.Chapter> sourceList)
    {
        for (int i = 0; i < sourceList.Count; i++)
        {
            Handbook.Chapter	chapter = sourceList[ i ];
            if (chapter.Handle.Equals( chapterHandle, StringComparison.InvariantCultureIgnoreCase ))
                return i;
        }
        
        return -1;
    }

    /// <summary>
    /// Returns the index of the first page with an Anchor paragraph whose handle matches, ignoring
    /// case, or -1 if there is none. Other paragraph types are skipped. For example, an anchor on
    /// the third page gives 2.
    /// </summary>
    public static	int	GetPageIndexForAnchor(Handbook.Chapter chapter, string handle)
    {
        for (int pageIndex = 0; pageIndex < chapter.Pages.Length; pageIndex++)
        {
            Handbook.Page	page = chapter.Pages[ pageIndex ];
            foreach (Handbook.ParagraphBase para in page.Paragraphs)
            {
                Handbook.Anchor	anchor = para as Handbook.Anchor;
                if (anchor == null)
                    continue;
                if (anchor.Handle.Equals( handle, StringComparison.InvariantCultureIgnoreCase ))
                    return pageIndex;
            }
        }
        
        return -1;
    }

    /// <summary>
    /// Builds the material table in two passes. In the base files the first entry for a key wins;
    /// in the mod files each entry overwrites the one already stored under its key.
    /// </summary>
    public static	void	LoadMaterialEntries()
    {
        // Relative path Default/Handbook/Materials, built with the platform separator and resolved
        // against the process working directory.
        string	path = "Default" + Path.DirectorySeparatorChar + HANDBOOK_DIR + Path.DirectorySeparatorChar +
						MATERIAL_DIR;
        mMaterialEntriesByKey = new Dictionary<string, Handbook.MaterialEntry>( System.StringComparer.InvariantCultureIgnoreCase );
        
        // Without the base folder the method returns here, before the mod loop, so no mod material
        // entries are loaded either.
        if (!Directory.Exists( path ))
        {
            UnityEngine.Debug.LogWarning( "No material entries found" );
            return;
        }

		string[]	xmlFiles = Directory.GetFiles( path, "*.xml" );

		foreach (string xml in xmlFiles)
		{
			// Stores which file is being read in TerrainData's shared static field before it is
			// parsed.
			TerrainData.mXMLReadInProgress = xml;

			Handbook.MaterialEntry	entry = LoadMaterialEntry( xml );
			// Entries that failed to load, or that still have no key after resolution, are
			// dropped.
			if (entry != null && !string.IsNullOrEmpty( entry.Key ))
			{
				// A duplicate base key keeps the first entry and logs an error. Directory.GetFiles
				// does not guarantee any order, so which file counts as first is not fixed.
				if (mMaterialEntriesByKey.ContainsKey( entry.Key ))
				{
					UnityEngine.Debug.LogError( "Multiple handbook material entries found for key '" + entry.Key + "'" );
				}
				else
				{
					mMaterialEntriesByKey.Add( entry.Key, entry );
				}
			}
		}

		// Mods are visited in ModManager's list order, so a later mod overrides an earlier one
		// that uses the same key.
		for (int index = 0; index < ModManager.mModConfigurations.Mods.Count; ++index)
		{
			ModConfiguration	modConfiguration = ModManager.mModConfigurations.Mods[index];
			string				modEntityDir = Path.Combine( modConfiguration.Path, "Xml" + Path.DirectorySeparatorChar +
															 HANDBOOK_DIR + Path.DirectorySeparatorChar +
															 MATERIAL_DIR );
			
			if (!Directory.Exists( modEntityDir ))
				continue;
			
			string[]	xmlModFiles = Directory.GetFiles( modEntityDir, "*.xml" );
			
			foreach (string xml in xmlModFiles)
			{
				// A mod file that throws is logged as a warning and skipped, so the remaining
				// files still load.
				try
				{
					TerrainData.mXMLReadInProgress = xml;

					Handbook.MaterialEntry	entry = LoadMaterialEntry( xml );
					if (entry != null && !string.IsNullOrEmpty( entry.Key ))
					{
						// Remove followed by Add stores the new file's spelling of the key, since
						// the dictionary ignores case when matching.
						if (mMaterialEntriesByKey.ContainsKey( entry.Key ))
						{
							mMaterialEntriesByKey.Remove( entry.Key );
						}
						mMaterialEntriesByKey.Add( entry.Key, entry );
					}
				}
				catch ( System.Exception e )
				{
					UnityEngine.Debug.LogWarning( "[Modding] Mod '" + modConfiguration.Id + "' version " + modConfiguration.Version + 
					                       " handbook material entry '" + Path.GetFileName( xml ) + "' failed to import. " + e.Message );
				}
			}
		}
        
        UnityEngine.Debug.Log( "Loaded " + mMaterialEntriesByKey.Count + " Material Entries" );
    }
    
    /// <summary>
    /// Parses one material file and works out which item or cube it names. A non-empty Key is
    /// looked up as an item key, then as a terrain key, then as a terrain value key. Without a Key,
    /// Name is looked up as an item name and then as a cube name, and Key is filled in from the
    /// match. It returns null when nothing matches or when parsing throws, logging either case.
    /// </summary>
    private static	Handbook.MaterialEntry	LoadMaterialEntry(string path)
    {
        if ((path == null) || !File.Exists(path))
            return null;
        
        try
        {
            Handbook.MaterialEntry	entry = (Handbook.MaterialEntry)XMLParser.ReadXML( path, typeof( Handbook.MaterialEntry ) );

            if (!string.IsNullOrEmpty( entry.Key ))
            {
                ItemEntry           itemEntry;
                TerrainDataEntry    terrainEntry;
                TerrainDataValueEntry   valueEntry;

                // Items take priority, so a key that is both an item key and a terrain key
                // resolves to the item, with the cube fields zeroed.
                if (ItemEntry.mEntriesByKey.TryGetValue( entry.Key, out itemEntry ))
                {
                    entry.ItemType = itemEntry.ItemID;
                    entry.CubeType = 0;
                    entry.CubeValue = 0;
                    return entry;
                }
                if (TerrainData.mEntriesByKey.TryGetValue( entry.Key, out terrainEntry ))
                {
                    // ItemType -1 marks the entry as a cube rather than an item.
                    entry.ItemType = -1;
                    entry.CubeType = terrainEntry.CubeType;
                    // A plain terrain key takes that cube's default value.
                    entry.CubeValue = (ushort)terrainEntry.DefaultValue;
                    return entry;
                }
                else if (TerrainData.mEntryValuesByKey.TryGetValue( entry.Key, out valueEntry ))
                {
                    entry.ItemType = -1;
                    entry.CubeType = valueEntry.Parent.CubeType;
                    entry.CubeValue = (ushort)valueEntry.Value;
                    return entry;
                }

                UnityEngine.Debug.LogWarning( "Unable to find material with key '" + entry.Key + "' for handbook entry" );
                return null;
            }

            // The item-name lookup runs with ItemEntry's non-cache warning switched off, and the
            // warning is switched back on straight after.
            ItemEntry.mbGiveNonCacheWarning = false;
            int itemID = ItemEntry.GetIDFromName( entry.Name, false );
            ItemEntry.mbGiveNonCacheWarning = true;
            // A negative ID means no item has this name, so the lookup falls through to cubes.
            if (itemID >= 0)
            {
                entry.Key = ItemEntry.mEntries[ itemID ].Key;
                entry.ItemType = itemID;
                entry.CubeType = 0;
                entry.CubeValue = 0;
                
                return entry;
            }
            entry.ItemType = -1;

            TerrainData.GetCubeForName( entry.Name, out entry.CubeType, out entry.CubeValue );
            // A result of eCubeTypes.Default is treated as no cube found for this name.
            if (entry.CubeType == (int)eCubeTypes.Default)
            {
                UnityEngine.Debug.LogWarning( "Unable to find material with name '" + entry.Name + "' for handbook entry" );
                return null;
            }
            // The resolved cube type is used as a direct index into TerrainData.mEntries to
            // recover the cube's key.
            TerrainDataEntry	terrainData = TerrainData.mEntries[ entry.CubeType ];

            entry.Key = terrainData.Key;

            // If a variant's value equals CubeValue, that variant's key replaces the cube key. The
            // loop does not stop at a match, so when several variants match, the last one wins.
            if (terrainData.Values != null)
            {
                foreach (TerrainDataValueEntry value in terrainData.Values)
                {
                    if (value.Value == entry.CubeValue)
                        entry.Key = value.Key;
                }
            }

            return entry;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError( "Failed to read Material Entry " + path + "\nReason: " + e.Message );
            return null;
        }
        
    }

    /// <summary>
    /// Looks up a material entry by key, ignoring case, and returns null when the key is absent.
    /// </summary>
    public static	Handbook.MaterialEntry	GetMaterialEntry( string key )
    {
        Handbook.MaterialEntry	entry;
        
        if (mMaterialEntriesByKey.TryGetValue( key, out entry ))
            return entry;
        
        return null;
    }

    /// <summary>
    /// Works like LoadChapters but for the available and completed research folders, each getting
    /// its own new list and table.
    /// </summary>
    public static	void	LoadResearch()
    {
        mAvailableResearch = new List<Handbook.Chapter>();
        mAvailableResearchByKey = new Dictionary<string, Handbook.Chapter>( System.StringComparer.InvariantCultureIgnoreCase );
        LoadChapters( AVAILABLE_RESEARCH_DIR, mAvailableResearchByKey, mAvailableResearch, "available research entries" );
        mCompletedResearch = new List<Handbook.Chapter>();
        mCompletedResearchByKey = new Dictionary<string, Handbook.Chapter>( System.StringComparer.InvariantCultureIgnoreCase );
        LoadChapters( COMPLETED_RESEARCH_DIR, mCompletedResearchByKey, mCompletedResearch, "completed research entries" );
    }

    /// <summary>
    /// Shared loader behind LoadChapters and LoadResearch. It fills the given dictionary from the
    /// base folder, then from each mod, then copies the values into the given list and sorts it.
    /// Unlike material loading, a missing base folder only skips the first pass, so mod chapters
    /// still load.
    /// </summary>
    private static	void	LoadChapters( string subFolderName, Dictionary<string, Handbook.Chapter> chapterDictionary, List<Handbook.Chapter> chapterList, string typeDescription )
    {
        string	path = "Default" + Path.DirectorySeparatorChar + HANDBOOK_DIR + Path.DirectorySeparatorChar +
						subFolderName;
        
        if (Directory.Exists( path ))
        {
            string[]	xmlFiles = Directory.GetFiles( path, "*.xml" );
            
            foreach (string xml in xmlFiles)
            {
                TerrainData.mXMLReadInProgress = xml;

                Handbook.Chapter	chapter = LoadChapter( xml );
                // Base chapters only need a non-null handle, while the mod pass below also rejects
                // an empty one.
                if (chapter != null && chapter.Handle != null)
                {
                    // The first base file read for a handle wins; any later one is logged as an
                    // error and ignored.
                    if (chapterDictionary.ContainsKey( chapter.Handle ))
                    {
                        UnityEngine.Debug.LogError( "Multiple handbook " + typeDescription + " found for key '" + chapter.Handle + "'" );
                    }
                    else
                    {
                        chapterDictionary.Add( chapter.Handle, chapter );
                    }
                }
            }
        }

        for (int index = 0; index < ModManager.mModConfigurations.Mods.Count; ++index)
        {
            ModConfiguration	modConfiguration = ModManager.mModConfigurations.Mods[index];
            string				modEntityDir = Path.Combine( modConfiguration.Path,
                                                            "Xml" + Path.DirectorySeparatorChar + HANDBOOK_DIR +
                                                            Path.DirectorySeparatorChar + subFolderName );
            
            if (!Directory.Exists( modEntityDir ))
                continue;
            
            string[]	xmlModFiles = Directory.GetFiles( modEntityDir, "*.xml" );
            
            foreach (string xml in xmlModFiles)
            {
                try
                {
                    TerrainData.mXMLReadInProgress = xml;

                    Handbook.Chapter	chapter = LoadChapter( xml );
                    if (chapter != null && !string.IsNullOrEmpty( chapter.Handle ))
                    {
                        // A mod chapter replaces any base or earlier mod chapter with the same
                        // handle, ignoring case, and the new handle spelling is the one kept.
                        if (chapterDictionary.ContainsKey( chapter.Handle ))
                        {
                            chapterDictionary.Remove( chapter.Handle );
                        }
                        chapterDictionary.Add( chapter.Handle, chapter );
                    }
                }
                catch ( System.Exception e )
                {
                    UnityEngine.Debug.LogWarning( "[Modding] Mod '" + modConfiguration.Id + "' version " + modConfiguration.Version + 
                                           " handbook " + typeDescription + " '" + Path.GetFileName( xml ) + "' failed to import. " + e.Message );
                }
            }
        }
        
        // The list is only appended to, never cleared, so each call needs an empty list, as the
        // public loaders pass.
        foreach (KeyValuePair<string, Handbook.Chapter> pair in chapterDictionary)
        {
            chapterList.Add( pair.Value );
        }
        // Sorting by handle makes the final order independent of file and mod order.
        chapterList.Sort( ChapterHandleSorter );
        UnityEngine.Debug.Log( "Loaded " + chapterList.Count + " " + typeDescription + " entries" );
    }
    
    /// <summary>
    /// Orders two chapters with string CompareTo on their handles. Every chapter in the list passed
    /// one of the handle checks, so each handle is non-null.
    /// </summary>
    private static	int	ChapterHandleSorter(Handbook.Chapter c1, Handbook.Chapter c2)
    {
        return c1.Handle.CompareTo( c2.Handle );
    }
}
