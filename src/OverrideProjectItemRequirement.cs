/*
 * Mod-side XML form of a project item requirement. ToStandardFormat copies Key, plus Amount only
 * when one is given, into a new ProjectItemRequirement.
 */
using UnityEngine;
using System.Xml.Serialization;

public class OverrideProjectItemRequirement
{
    public string Key;
    public bool Delete;
    public int? Amount;

    public OverrideProjectItemRequirement()
    {
    }

    public ProjectItemRequirement ToStandardFormat()
    {
        ProjectItemRequirement entry = new ProjectItemRequirement();

        entry.Key = Key;
        // Without an Amount the result keeps the int default of 0.
        if (Amount != null)
        {
            entry.Amount = Amount.Value;
        }

        return entry;
    }
}
