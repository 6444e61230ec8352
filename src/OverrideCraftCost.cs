using System.Xml.Serialization;

public class OverrideCraftCost
{
	public bool Delete; // relevant when an override file wants to remove an entire system
	public string Key;
	public string Name;
	public uint? Amount; // nullable because an overriding file may only want to specify a new amount for an existing value, or delete a value, instead of both

	/// <summary>
	/// An Amount left unset becomes 0 in the standard form.
	/// </summary>
	public CraftCost ToStandardFormat()
	{
		CraftCost result = new CraftCost();
		result.Key = Key;
		result.Name = Name;
		if (Amount.HasValue)
			result.Amount = Amount.Value;
		return result;
	}
}
