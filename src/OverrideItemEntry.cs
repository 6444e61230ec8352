/*
 * Mirrors an item entry with nullable or null-defaulting fields, so a mod's XML can state only the
 * fields it wants. ToStandardFormat builds a new ItemEntry and copies over just the values that
 * are present, leaving every other field as the new entry sets it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Ionic.Zlib;
using UnityEngine;

/// <summary>
/// Serializes under the element name ItemEntry, so mod files list these entries with the same tag
/// as ordinary item entries.
/// </summary>
[XmlType(TypeName = "ItemEntry")]
public class OverrideItemEntry
{
    /// <summary>
    /// Nullable, so an absent XML element leaves HasValue false and ToStandardFormat skips the
    /// field.
    /// </summary>
    public int? ItemID;
    public bool IsOverride = false;
    public string Key;
    public string Name;
    public string Plural;
    public ItemType? Type;
    public bool? Hidden;
    public bool? isLegacyMod;
    public SpawnableObjectEnum? Object;
    public string Sprite;
    public string Atlas;
    public MaterialCategories? Category;
    public string Description;

    public int? MaxDurability;
    public int? MaxStack;
    public SuitUpgradeEnum? SuitUpgrade;
    /// <summary>
    /// Each list is written as a named wrapper element with one child per string; for example,
    /// ResearchRequirements holds one Research child per key.
    /// </summary>
    [XmlArray("ResearchRequirements"), XmlArrayItem("Research")] public List<string> ResearchRequirements;
    [XmlArray("RemoveResearchRequirements"), XmlArrayItem("Research")] public List<string> RemoveResearchRequirements;
    [XmlArray("ScanRequirements"), XmlArrayItem("Scan")] public List<string> ScanRequirements;
    [XmlArray("RemoveScanRequirements"), XmlArrayItem("Scan")] public List<string> RemoveScanRequirements;
    public string UnknownHint;
    public ItemActions? ItemAction;
    public string ActionParameter = null;


    public int? DecomposeValue;

    /// <summary>
    /// XmlSerializer needs a public parameterless constructor to create instances while reading.
    /// </summary>
    public OverrideItemEntry()
    {
    }

    public ItemEntry ToStandardFormat()
    {
        // Starts from a fresh entry and copies only the set fields.
        ItemEntry standardEntry = new ItemEntry();
        if(this.ItemID.HasValue) standardEntry.ItemID = this.ItemID.Value;
        if(this.Key != null) standardEntry.Key = this.Key;
        if(this.Name != null) standardEntry.Name = this.Name;
        if(this.Plural != null) standardEntry.Plural = this.Plural;
        if(this.Type.HasValue) standardEntry.Type = this.Type.Value;
        if(this.Hidden.HasValue) standardEntry.Hidden = this.Hidden.Value;
        if(this.Object.HasValue) standardEntry.Object = this.Object.Value;
        if(this.Sprite != null) standardEntry.Sprite = this.Sprite;
        if(this.Atlas != null) standardEntry.Atlas = this.Atlas;
        if(this.Category.HasValue) standardEntry.Category = this.Category.Value;
        if(this.Description != null) standardEntry.Description = this.Description;
        if(this.MaxDurability.HasValue) standardEntry.MaxDurability = this.MaxDurability.Value;
        if(this.MaxStack.HasValue) standardEntry.MaxStack = this.MaxStack.Value;
        if(this.SuitUpgrade.HasValue) standardEntry.SuitUpgrade = this.SuitUpgrade.Value;
        if(this.ItemAction.HasValue) standardEntry.ItemAction = this.ItemAction.Value;
        if(this.ActionParameter != null) standardEntry.ActionParameter = this.ActionParameter;
        if(this.DecomposeValue.HasValue) standardEntry.DecomposeValue = this.DecomposeValue.Value;

        // Copies into a new list rather than sharing this instance's list, so later edits to the
        // standard entry's requirements leave this override's list unchanged.
        if(this.ResearchRequirements != null)
        {
            standardEntry.ResearchRequirements = new List<string>();
            standardEntry.ResearchRequirements.AddRange(this.ResearchRequirements);
        }

        if(this.ScanRequirements != null)
        {
            standardEntry.ScanRequirements = new List<string>();
            standardEntry.ScanRequirements.AddRange(this.ScanRequirements);
        }

        return standardEntry;
    }
}
