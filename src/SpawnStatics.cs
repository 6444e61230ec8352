/*
 * Holds the XML-described settings for a generic auto-crafter and a partial override form of the
 * same record. GenericAutoCrafterDataEntry carries every setting with defaults. The override class
 * mirrors it with nullable or reference fields, so an unset value can be told apart from a set
 * one. ApplyOverrides merges an override into an existing entry, while ToStandardFormat builds a
 * new entry from an override alone, and the recipe is merged or converted in the same two ways.
 */
using System;

using System.Xml.Serialization;

public class GenericAutoCrafterDataEntry
{
	public string FriendlyName;
	public SpawnableObjectEnum SpawnObject;
	public string Value;
	
	/// <summary>
	/// Excluded from XML, and neither override path sets it.
	/// </summary>
	[XmlIgnore]
	public ushort CubeValue;

	/// <summary>
	/// Used when neither the XML nor an override sets them; the power figures and craft time match
	/// the crafter's own defaults.
	/// </summary>
	public string LoadingAnimation = "IdleEmpty";
	public string WorkingAnimation = "Assembly";
	public string UnloadingAnimation = "IdleComplete";
	public string CraftingString = "Crafting";

	public float PowerUsePerSecond = 64f;
	public float PowerTransferPerSecond = 100f;
	public float MaxPowerStorage = 128f;
	public float CraftTime = 15f;

	public bool OptionalIngredients;

    public CraftData Recipe;

	public GenericAutoCrafterDataEntry()
	{

	}
    
	/// <summary>
	/// Applies the set values of an override entry.
	/// </summary>
	public void ApplyOverrides(OverrideGenericAutoCrafterDataEntry source)
	{
		// Only fields the override sets replace current values; a null string or empty nullable
		// keeps what the entry already had.
		if(source.FriendlyName != null)
		FriendlyName = source.FriendlyName;
		
		if(source.SpawnObject != null)
		SpawnObject = source.SpawnObject.Value;
		
		if(source.LoadingAnimation != null)
		LoadingAnimation = source.LoadingAnimation;
		
		if(source.WorkingAnimation != null)
		WorkingAnimation = source.WorkingAnimation;
		
		if(source.UnloadingAnimation != null)
		UnloadingAnimation = source.UnloadingAnimation;
		
		if(source.CraftingString != null)
		CraftingString = source.CraftingString;
		
		if(source.Value != null)
		Value = source.Value;
		
		if(source.PowerUsePerSecond != null)
		PowerUsePerSecond = source.PowerUsePerSecond.Value;
		
		if(source.PowerTransferPerSecond != null)
		PowerTransferPerSecond = source.PowerTransferPerSecond.Value;
		
		if(source.MaxPowerStorage != null)
		MaxPowerStorage = source.MaxPowerStorage.Value;
		
		if(source.CraftTime != null)
		CraftTime = source.CraftTime.Value;
		
		if(source.OptionalIngredients != null)
		OptionalIngredients = source.OptionalIngredients.Value;

		// An existing recipe is merged field by field; without one, the override recipe is
		// converted whole.
		if(source.Recipe != null)
		{
			if(Recipe != null)
				Recipe.ApplyOverrides(source.Recipe);
			else
				Recipe = source.Recipe.ToStandardFormat();
		}
	}
}

/// <summary>
/// Gives the override class the same XML type name as the full entry.
/// </summary>
[XmlType( TypeName="GenericAutoCrafterDataEntry" )]
public class OverrideGenericAutoCrafterDataEntry
{
	// Basic options.
	public bool IsOverride;
	public string FriendlyName;
	/// <summary>
	/// Nullable so an override can leave the spawn object unset.
	/// </summary>
	public SpawnableObjectEnum? SpawnObject;
	public string Value;
	
	public string LoadingAnimation;
	public string WorkingAnimation;
	public string UnloadingAnimation;
	public string CraftingString;

	public float? PowerUsePerSecond;
	public float? PowerTransferPerSecond;
	public float? MaxPowerStorage;
	public float? CraftTime;

	public bool? OptionalIngredients;

    public OverrideCraftData Recipe;

	public OverrideGenericAutoCrafterDataEntry()
	{

	}
    
	/// <summary>
	/// Convert to standard format.
	/// </summary>
	public GenericAutoCrafterDataEntry ToStandardFormat()
	{
		GenericAutoCrafterDataEntry entry = new GenericAutoCrafterDataEntry();
		entry.FriendlyName = FriendlyName;
		// An unset spawn object becomes Error, and FriendlyName is copied even when null, while
		// the other unset fields keep the new entry's defaults.
		entry.SpawnObject = SpawnObject != null ? SpawnObject.Value : SpawnableObjectEnum.Error;
		
		if(LoadingAnimation != null)
		entry.LoadingAnimation = LoadingAnimation;
		
		if(WorkingAnimation != null)
		entry.WorkingAnimation = WorkingAnimation;
		
		if(UnloadingAnimation != null)
		entry.UnloadingAnimation = UnloadingAnimation;
		
		if(CraftingString != null)
		entry.CraftingString = CraftingString;
		
		if(Value != null)
		entry.Value = Value;
		
		if(PowerUsePerSecond != null)
		entry.PowerUsePerSecond = PowerUsePerSecond.Value;
		
		if(PowerTransferPerSecond != null)
		entry.PowerTransferPerSecond = PowerTransferPerSecond.Value;
		
		if(MaxPowerStorage != null)
		entry.MaxPowerStorage = MaxPowerStorage.Value;
		
		if(CraftTime != null)
		entry.CraftTime = CraftTime.Value;
		
		if(OptionalIngredients != null)
		entry.OptionalIngredients = OptionalIngredients.Value;

		if(Recipe != null)
			entry.Recipe = Recipe.ToStandardFormat();

		return entry;
	}
}
