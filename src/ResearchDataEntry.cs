/*
 * Builds the research project table, first from the base Research.xml and then from each mod's
 * Research.xml. Projects are kept in a load-order list and in a case-insensitive dictionary keyed
 * by Key. Mod entries marked as delete or override remove or patch existing projects through
 * ApplyOverrides, and other mod entries are added as new projects once their keys pass validation.
 * At the end, every item requirement key is resolved to item or cube identifiers and the amounts
 * are totalled. LoadEntries must run before GetResearchDataEntry can return anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class ResearchDataEntry
{
	public const string RESEARCH_DATA_FILE = "Research.xml";
	public string Key;
	public string Name;
	public string IconName;
	public int ResearchCost;
	public string PreDescription;
	public string PostDescription;
	[XmlArray]
	[XmlArrayItem("Scan")]
	public List<string> ScanRequirements;
	[XmlArray]
	[XmlArrayItem("Research")]
	public List<string> ResearchRequirements;
	[XmlArray]
	[XmlArrayItem("Requirement")]
	public List<ProjectItemRequirement> ProjectItemRequirements;
	/// <summary>
	/// Load-order list of all projects, including base entries that the dictionary rejected for a
	/// blank or duplicate key. Stays null until LoadEntries runs, which GetResearchDataEntry checks
	/// for.
	/// </summary>
	public static List<ResearchDataEntry> mEntries;

	public ResearchDataEntry()
	{}

	/// <summary>
	/// Ignores case with the invariant culture, so "Mod.Drill" and "mod.drill" count as the same
	/// key for duplicate and override checks.
	/// </summary>
	public static Dictionary<string, ResearchDataEntry> mEntriesByKey = new Dictionary<string, ResearchDataEntry>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Merges a mod override into this entry. A null field in the override keeps the current value.
	/// For each string list, removals run before additions and additions skip values already
	/// present, so removing and re-adding a value moves it to the end: [A,B], remove [A], add [A,C]
	/// gives [B,A,C].
	/// </summary>
	public void ApplyOverrides(OverrideResearchDataEntry overrideEntry)
	{
		if (overrideEntry.Name != null)
		{
			Name = overrideEntry.Name;
		}
		if(overrideEntry.IconName != null)
		{
			IconName = overrideEntry.IconName;
		}
		if(overrideEntry.ResearchCost != null)
		{
			ResearchCost = overrideEntry.ResearchCost.Value;
		}
		if(overrideEntry.PreDescription != null)
		{
			PreDescription = overrideEntry.PreDescription;
		}
		if(overrideEntry.PostDescription != null)
		{
			PostDescription = overrideEntry.PostDescription;
		}

		// The null checks sit in the loop condition, so nothing is removed when either list is
		// absent.
		for(int i = 0 ; overrideEntry.RemoveResearchRequirements != null && ResearchRequirements != null && i < overrideEntry.RemoveResearchRequirements.Count; i++)
		{
			if(ResearchRequirements.Contains(overrideEntry.RemoveResearchRequirements[i]))
			{ ResearchRequirements.Remove(overrideEntry.RemoveResearchRequirements[i]); }
		}
		if(overrideEntry.ResearchRequirements != null)
		{
			if(ResearchRequirements == null)
			{ ResearchRequirements = new List<string>(); }

			for(int i = 0 ; i < overrideEntry.ResearchRequirements.Count; i++)
			{
				if(!ResearchRequirements.Contains(overrideEntry.ResearchRequirements[i]))
				{ ResearchRequirements.Add(overrideEntry.ResearchRequirements[i]); }
			}
		}
		
		for(int i = 0 ; overrideEntry.RemoveScanRequirements != null && ScanRequirements != null && i < overrideEntry.RemoveScanRequirements.Count; i++)
		{
			if(ScanRequirements.Contains(overrideEntry.RemoveScanRequirements[i]))
			{ ScanRequirements.Remove(overrideEntry.RemoveScanRequirements[i]); }
		}
		if(overrideEntry.ScanRequirements != null)
		{
			if(ScanRequirements == null)
			{ ScanRequirements = new List<string>(); }

			for(int i = 0 ; i < overrideEntry.ScanRequirements.Count; i++)
			{
				if(!ScanRequirements.Contains(overrideEntry.ScanRequirements[i]))
				{ ScanRequirements.Add(overrideEntry.ScanRequirements[i]); }
			}
		}
		
		// Item requirements are matched by Key with ordinal, case-sensitive ==. Each override item
		// deletes, updates or appends a requirement.
		if(overrideEntry.ProjectItemRequirements != null)
		{
			if(ProjectItemRequirements == null)
			{ ProjectItemRequirements = new List<ProjectItemRequirement>(); }

			for(int i = 0 ; i < overrideEntry.ProjectItemRequirements.Count; i++)
			{
				if(overrideEntry.ProjectItemRequirements[i].Delete)
				{
					// Only the first requirement with a matching key is removed. A delete for a
					// key that is not present does nothing.
					for(int k = 0; k < ProjectItemRequirements.Count; k++)
					{
						if(ProjectItemRequirements[k].Key == overrideEntry.ProjectItemRequirements[i].Key)
						{
							ProjectItemRequirements.RemoveAt(k);
							break;
						}
					}
				}
				else
				{
					bool found = false;
					for(int k = 0; k < ProjectItemRequirements.Count; k++)
					{
						if(ProjectItemRequirements[k].Key == overrideEntry.ProjectItemRequirements[i].Key)
						{
							// A null Amount keeps the existing amount but still counts as found,
							// so no duplicate is appended.
							if (overrideEntry.ProjectItemRequirements[i].Amount != null)
							{ ProjectItemRequirements[k].Amount = overrideEntry.ProjectItemRequirements[i].Amount.Value; }
							found = true;
							break;
						}
					}
					if(!found)
					{
						var newItem = overrideEntry.ProjectItemRequirements[i].ToStandardFormat();
						ProjectItemRequirements.Add(newItem);
					}	
				}
			}
		}
	}
	
	public static void LoadEntries()
	{
		int mPodCost = 0;
		// Relative path Default/Data/Research.xml, built with the platform separator.
		string filePath = "Default" + Path.DirectorySeparatorChar + "Data" + Path.DirectorySeparatorChar+ RESEARCH_DATA_FILE;
		mEntries = (List<ResearchDataEntry>)XMLParser.ReadXML(filePath, typeof(List<ResearchDataEntry>));
		// Cleared first so that a second call rebuilds the dictionary instead of throwing on
		// duplicate Add.
		mEntriesByKey.Clear();
		foreach (var entry in mEntries)
		{
			// Rejected entries are only left out of the dictionary. They stay in mEntries, and are
			// still resolved and counted below.
			if(string.IsNullOrEmpty(entry.Key))
			{
				Debug.LogError("Error in standard research, project found with no key.");
				continue;
			}
			else if(mEntriesByKey.ContainsKey(entry.Key))
			{
				Debug.LogError("Error in standard research, multiple projects with key '" + entry.Key + "'.");
				continue;
			}
			else
			{
				mEntriesByKey.Add(entry.Key, entry);
			}
		}

		// Mods apply in list order, so a later mod can override or delete projects added by an
		// earlier one.
		foreach (ModConfiguration mod in ModManager.mModConfigurations.Mods)
		{
			string xmlDir = Path.Combine(mod.Path, "Xml");
			string researchPath = Path.Combine(xmlDir, RESEARCH_DATA_FILE);
			if(File.Exists(researchPath))
			{
				// A failure while reading or applying one mod file is logged and skipped. Changes
				// made before the failure stay applied, and the remaining mods still load.
				try
				{
					var newFileSource = (List<OverrideResearchDataEntry>)XMLParser.ReadXML(researchPath, typeof(List<OverrideResearchDataEntry>));
					foreach (var newEntry in newFileSource)
					{
						// Delete takes precedence over IsOverride when both are set. It removes
						// the entry from both collections so they stay in step.
						if(newEntry.IsOverride || newEntry.Delete)
						{
							ResearchDataEntry original;
							if(mEntriesByKey.TryGetValue(newEntry.Key, out original))
							{
								if(newEntry.Delete)
								{
									mEntriesByKey.Remove(original.Key);
									mEntries.Remove(original);
									continue;
								}
								original.ApplyOverrides(newEntry);
								continue;
							}
							else
							{
								Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version " + mod.Version + " is attempting to override research '" + newEntry.Key + "' however this research was not found. Override has been ignored, check mod dependencies.");
								continue;
							}
						}

						// A new project needs a non-blank key that is not already used and
						// contains a period. It must also not start with "Example." in any letter
						// case.
						if(string.IsNullOrEmpty(newEntry.Key))
						{
							Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version " + mod.Version + " is attempting to add research with blank key, research has been ignored.");
							continue;
						}
						else if(mEntriesByKey.ContainsKey(newEntry.Key))
						{
							Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version " + mod.Version + " is attempting to add research '" + newEntry.Key + "' however a research project with this key already exists, research has been ignored. If this mod was intending to override the existing research then the IsOverride tag is required.");
							continue;
						}
						//Key name enforcement
						if (!newEntry.Key.Contains("."))
						{
							Debug.LogError("[Modding] Mod " + mod.Id + " version " + mod.Version + " is attempting to add a research project with an invalid key (" + newEntry.Key + "). Keys must start with your unique Author id, followed by a period (.), followed by the rest of the research id.");
							continue;
						}
						if (newEntry.Key.StartsWith("Example.", StringComparison.InvariantCultureIgnoreCase))
						{
							Debug.LogError("[Modding]  Mod " + mod.Id + " version " + mod.Version + " is attempting to add a research project with an invalid key. You need to pick a unique author id. 'Example' is banned to prevent mods being released with conflicting ids as a result of copy-paste from the guide.");
							continue;
						}
						AddNewResearchFromMod(mod, newEntry);
					}

				}
				catch (Exception ex)
				{
					Debug.LogError("An error occurred loading research mod file '" + researchPath + "'. " + ex.Message);
				}
			}
		}

		foreach (var entry in mEntries)
		{
			if(entry.ProjectItemRequirements == null)
			{ continue; }

			// The flag is switched off around this entry's lookups and switched back on
			// afterwards.
			ItemEntry.mbGiveNonCacheWarning = false;
			for(int i = 0 ; i < entry.ProjectItemRequirements.Count; i ++)
			{
				ProjectItemRequirement req = entry.ProjectItemRequirements[i];
				// The resolved identifiers are written through out parameters into the
				// requirement's fields. On failure the error is logged, the requirement is kept,
				// and its amount is still counted.
				if (!MaterialData.GetItemIdOrCubeValues(req.Key, out req.ItemID, out req.CubeType, out req.CubeValue))
				{  Debug.LogError("Failed to load recipe [" + entry.Name + "] Unknown item or cube: " + req.Key); }

				// Totals the amounts across every project: two projects needing 10 and 5 pods give
				// 15.
				mPodCost += req.Amount;
			}		
			ItemEntry.mbGiveNonCacheWarning = true;			
		}
		Debug.Log("Loaded " + mEntries.Count + " research entries. Researching all projects requires " + mPodCost + " research pods at approx 1 per minute");
	}

	/// <summary>
	/// Callers have already checked that the key is non-blank and unused, so the dictionary Add
	/// cannot hit a duplicate.
	/// </summary>
	private static void AddNewResearchFromMod(ModConfiguration mod, OverrideResearchDataEntry overrideItem)
	{
		var newEntry = overrideItem.ToStandardFormat();
		mEntries.Add(newEntry);
		mEntriesByKey.Add(newEntry.Key, newEntry);
	}

	/// <summary>
	/// Scans the list with a current-culture, case-insensitive comparison and returns the first
	/// match, or null if entries are not loaded or no key matches. Because it reads the list, it
	/// also finds entries that are missing from the dictionary.
	/// </summary>
	public static ResearchDataEntry GetResearchDataEntry(string key)
	{
		if (mEntries == null)
		{
			Debug.LogWarning("GetResearchDataEntry had null entries?");
			return null;
		}
		for (int i = 0; i < mEntries.Count; i++)
		{
			if (mEntries[i].Key != null && mEntries[i].Key.Equals(key,StringComparison.CurrentCultureIgnoreCase))
			{
				return mEntries[i];
			}
		}
		return null;
	}
}
