/*
 * Loads biome definitions from XML into a static table keyed by biome name. It reads the default
 * Injections folder first, then a per-player folder under Unity's persistent data path, so a
 * player file that uses an existing biome name replaces the default entry. Each biome holds named
 * categories of injection paths, and their backslashes are turned into forward slashes as each
 * file is read. GetBiome only works after LoadEntries has filled the table.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

/// <summary>
/// A named group of injection paths; in XML each path is an "injection" element inside the
/// category's array.
/// </summary>
public class BiomeInjectionCategoryEntry
{
	public string name;
	[XmlArray, XmlArrayItem("injection")]
	public string[] injections;
}

public class BiomeEntry
{
	/// <summary>
	/// Set only after both folders have been read without an exception.
	/// </summary>
	public static bool mBiomeEntriesLoaded;

	public static void LoadEntries()
	{
		// The override folder has to exist before the second Directory.GetFiles call, because that
		// call throws on a missing directory.
		CreateDirectories();
		mBiomeEntries = new Dictionary<string, BiomeEntry>();

		string defaultPath = "Default" + System.IO.Path.DirectorySeparatorChar + "Injections";
		string playerOverridePath = Application.persistentDataPath + System.IO.Path.DirectorySeparatorChar + "Injections" + System.IO.Path.DirectorySeparatorChar + DEFAULT_BIOME_FOLDER;

		string[] biomesToRead = System.IO.Directory.GetFiles(defaultPath, "*.biome.xml");
		foreach (string biomePath in biomesToRead) 
		{
			TerrainData.mXMLReadInProgress = biomePath;
			BiomeEntry entry = ReadEntry(biomePath);
			BiomeEntry existing;

			// Last file read wins for a name. Player files are read after defaults, so they
			// replace defaults. Among duplicate names in one folder, the winner depends on the
			// order GetFiles returns.
			if (mBiomeEntries.TryGetValue(entry.name, out existing))
				mBiomeEntries[entry.name] = entry;
			else
				mBiomeEntries.Add(entry.name, entry);
		}

		Debug.Log("Loaded " + biomesToRead.Length + " biome definitions");

		biomesToRead = System.IO.Directory.GetFiles(playerOverridePath, "*.biome.xml");
		foreach (string biomePath in biomesToRead) 
		{
			TerrainData.mXMLReadInProgress = biomePath;
			BiomeEntry entry = ReadEntry(biomePath);
			BiomeEntry existing;
			
			if (mBiomeEntries.TryGetValue(entry.name, out existing))
				mBiomeEntries[entry.name] = entry;
			else
				mBiomeEntries.Add(entry.name, entry);
		}

		Debug.Log("Loaded " + biomesToRead.Length + " player override biome definitions");

		mBiomeEntriesLoaded = true;
	}
	
	public static string DEFAULT_BIOME_FOLDER = "Basic";
	
	private static void CreateDirectories()
	{
		System.IO.Directory.CreateDirectory(Application.persistentDataPath + Path.DirectorySeparatorChar + "Injections" + Path.DirectorySeparatorChar + DEFAULT_BIOME_FOLDER);
	}
	
	private static BiomeEntry ReadEntry(string path)
	{
		BiomeEntry entry = (BiomeEntry)XMLParser.ReadXML(path, typeof(BiomeEntry));
		foreach (BiomeInjectionCategoryEntry category in entry.categories)
		{
			for (int i = 0; i < category.injections.Length; ++i)
			{
				// Backslash separators become forward slashes, so injection paths written on any
				// OS compare and load the same way.
				category.injections[i] = category.injections[i].Replace("\\", "/");
			}
		}
		return entry;
	}
	
	public static BiomeEntry GetBiome(string name)
	{
		BiomeEntry biome = null;
		// TryGetValue leaves biome null for an unknown name, so callers get null rather than an
		// exception.
		mBiomeEntries.TryGetValue(name, out biome);
		return biome;
	}

	
	//Canonical
	public string name;
	[XmlArray, XmlArrayItem("category")]
	public BiomeInjectionCategoryEntry[] categories;
	
	//Non-canonical
	public static Dictionary<string, BiomeEntry> mBiomeEntries;
}
