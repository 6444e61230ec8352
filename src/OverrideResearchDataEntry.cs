/*
 * Mod-side XML form of a research entry, using nullable or reference-typed members so that "not
 * given" differs from a default value. Besides the data fields, it carries IsOverride, Delete and
 * remove-lists for scan and research requirements, none of which ToStandardFormat reads.
 * ToStandardFormat builds a fresh ResearchDataEntry: it copies the key, copies each other scalar
 * only when set, and copies requirement lists into new lists. Project item requirements marked
 * Delete are left out of the result. Anything not supplied keeps whatever default
 * ResearchDataEntry gives it.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;

#pragma warning disable 649

/// <summary>
/// The XML element name is ResearchDataEntry, so mod files use the same element name as the base
/// research data.
/// </summary>
[XmlType(TypeName = "ResearchDataEntry")]
public class OverrideResearchDataEntry
{
    public bool IsOverride;
    public bool Delete;
    public string Key;
    public string Name;
    public string IconName;
    public int? ResearchCost;
    public string PreDescription;
    public string PostDescription;
    [XmlArray]
    [XmlArrayItem("Scan")]
    public List<string> ScanRequirements;
    [XmlArray]
    [XmlArrayItem("Scan")]
    public List<string> RemoveScanRequirements;
    [XmlArray]
    [XmlArrayItem("Research")]
    public List<string> ResearchRequirements;
    [XmlArray]
    [XmlArrayItem("Research")]
    public List<string> RemoveResearchRequirements;
    [XmlArray]
    [XmlArrayItem("Requirement")]
    public List<OverrideProjectItemRequirement> ProjectItemRequirements;

    public OverrideResearchDataEntry()
    {
    }

    public ResearchDataEntry ToStandardFormat()
    {
        ResearchDataEntry entry = new ResearchDataEntry();

        entry.Key = Key;

        if (Name != null)
        {
            entry.Name = Name;
        }
        if (IconName != null)
        {
            entry.IconName = IconName;
        }
        if (ResearchCost != null)
        {
            entry.ResearchCost = ResearchCost.Value;
        }
        if (PreDescription != null)
        {
            entry.PreDescription = PreDescription;
        }
        if (PostDescription != null)
        {
            entry.PostDescription = PostDescription;
        }

        if (ResearchRequirements != null)
        {
            // Copying into a new list keeps the standard entry from sharing a list instance with
            // this override object.
            entry.ResearchRequirements = new List<string>();
            entry.ResearchRequirements.AddRange(ResearchRequirements);
        }
        if (ScanRequirements != null)
        {
            entry.ScanRequirements = new List<string>();
            entry.ScanRequirements.AddRange(ScanRequirements);
        }

        if (ProjectItemRequirements != null)
        {
            // The list is created whenever the override supplies one, so if every requirement is
            // marked Delete the result has an empty list rather than null.
            entry.ProjectItemRequirements = new List<ProjectItemRequirement>();
            foreach (OverrideProjectItemRequirement overrideProjectItem in ProjectItemRequirements)
            {
                // Deletion flags are meaningful only when merging into an existing entry; when
                // building a new entry the marked requirement is simply skipped.
                if (overrideProjectItem.Delete)
                {
                    continue;
                }

                ProjectItemRequirement newProjectItem = new ProjectItemRequirement();
                newProjectItem.Key = overrideProjectItem.Key;
                if (overrideProjectItem.Amount != null)
                {
                    newProjectItem.Amount = overrideProjectItem.Amount.Value;
                }

                entry.ProjectItemRequirements.Add(newProjectItem);
            }
        }

        return entry;
    }
}
