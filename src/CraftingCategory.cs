/*
 * Holds a crafting category's key, icon name and display name, plus a recipes list that starts
 * empty and is kept out of XML serialization by XmlIgnore.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Ionic.Zip;
using UnityEngine;

public class CraftingCategory
{
	public string category;

	public string iconName;

	public string displayName;

	[XmlIgnore]
	public List<CraftData> recipes = new List<CraftData>();

	public CraftingCategory(string category, string iconName, string displayName)
	{
		this.category = category;
		this.iconName = iconName;
		this.displayName = displayName;
	}
}
