using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Reads the same CraftData XML elements, but keeps unset fields as null so an override only
/// replaces what it names.
/// </summary>
[XmlType(TypeName="CraftData")]
public class OverrideCraftData
{
	public bool Delete; // relevant when an override file wants to remove an entire system
	public bool IsOverride; // relevant when an override file wants to perform any actions at all but remove the system entirely
	public string Key = "key"; // entry key, used to identify the thing being crafted
	public string Category; // note that this isn't an enum because external apps should be able to define new categories
	public ushort? Tier;
	public string CraftedKey; // there are cases (compressed/uncompressed ore cubes, potentially a few others) where something can be crafted with different values and the key won't directly map to a cube value like it normally would
	public string CraftedName; // the name will default to the craft key if not explicitly specified
	public int? CraftedAmount;
	public float? CraftTime;
	[XmlArray, XmlArrayItem("CraftCost")]
	public List<OverrideCraftCost> Costs;
	
	// Research data
	[XmlArray, XmlArrayItem("Research")]
	public List<string> ResearchRequirements;
	[XmlArray, XmlArrayItem("Research")]
	public List<string> RemoveResearchRequirements;
	[XmlArray, XmlArrayItem("Scan")]
	public List<string> ScanRequirements;
	[XmlArray, XmlArrayItem("Scan")]
	public List<string> RemoveScanRequirements;
	public int? ResearchCost;
	
	public eManufacturingPlantModule? RequiredModule;
	public string Description;
    public string Hint;

	// Player crafting overrides
	public bool? CanCraftAnywhere; // Some entities can *only* be crafted on entities
	
	public bool? CanBeAutomated; // Can this recipe be automated with Craft Droids?

    public string MasterRecipe;
	
	/// <summary>
	/// Category becomes empty rather than null. Costs must be non-null, because the loop does not
	/// check it, while the research and scan lists are copied only when present. The remove lists
	/// are not carried over.
	/// </summary>
	public CraftData ToStandardFormat()
	{
		CraftData result = new CraftData();
		result.Key = Key;
		result.Category = Category ?? string.Empty;
		if (Tier.HasValue)
			result.Tier = Tier.Value;
		result.CraftedKey = CraftedKey;
		result.CraftedName = CraftedName;
		if (CraftedAmount.HasValue)
			result.CraftedAmount = CraftedAmount.Value;
		if (CraftTime.HasValue)
			result.CraftTime = CraftTime.Value;
		result.Costs = new List<CraftCost>();
		foreach (OverrideCraftCost costData in Costs)
		{
			CraftCost cost = costData.ToStandardFormat();
			result.Costs.Add(cost);
		}
		
		if (ResearchRequirements != null)
		{
			result.ResearchRequirements = new List<string>();
			result.ResearchRequirements.AddRange(ResearchRequirements);
		}
		
		if (ScanRequirements != null)
		{
			result.ScanRequirements = new List<string>();
			result.ScanRequirements.AddRange(ScanRequirements);
		}
		
		if (ResearchCost.HasValue)
			result.ResearchCost = ResearchCost.Value;
		if (RequiredModule.HasValue)
			result.RequiredModule = RequiredModule.Value;
		if (Description != null)
			result.Description = Description;
        if (Hint != null)
            result.Hint = Hint;
		if (CanCraftAnywhere.HasValue)
			result.CanCraftAnywhere = CanCraftAnywhere.Value;
		if (CanBeAutomated.HasValue)
			result.CanBeAutomated = CanBeAutomated.Value;
        if (MasterRecipe != null)
            result.MasterRecipe = MasterRecipe;
		
		return result;
	}
}
