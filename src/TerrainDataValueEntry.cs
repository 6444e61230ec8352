/*
 * Describes terrain cube values and growth stages, with matching override classes read from mod
 * XML. In the override classes most fields are nullable, so a missing element can be told apart
 * from an explicit zero or false. SetOverridesFrom copies only the present fields onto an existing
 * record. ToStandardFormat builds a new standard record and fills missing fields with fixed
 * defaults. OverrideTerrainDataEntry converts a whole cube definition, including its values,
 * stages and tags, in one call.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Xml.Serialization;
using UnityEngine;
using Object = UnityEngine.Object;

public class TerrainDataValueEntry
{
	public ushort Value;
	public string Key;
	public string Name;
	public string Plural;
	public string IconName;
	public string ObjectName;
	public string Description;
	public int ResearchValue;
	public float Hardness;
	/// <summary>
	/// Parent and ModEntityHandler are not serialized, so XML never sets them.
	/// </summary>
	[XmlIgnore]
	public TerrainDataEntry Parent;
	[XmlIgnore]
	public FortressCraftMod ModEntityHandler;

	public TerrainDataValueEntry()
	{}

	/// <summary>
	/// Replaces only the fields the override supplies. Value, Key and Plural are never changed
	/// here. A null ResearchValue or Hardness keeps the current number.
	/// </summary>
	public void SetOverridesFrom(OverrideTerrainDataValueEntry source)
	{
		if (source.Name != null)
		{
			Name = source.Name;
		}
		if(source.IconName != null)
		{
			IconName = source.IconName;
		}
		if(source.ObjectName != null)
		{
			ObjectName = source.ObjectName;
		}
		if(source.Description != null)
		{
			Description = source.Description;
		}
		if(source.ResearchValue != null)
		{
			ResearchValue = source.ResearchValue.Value;
		}
		if(source.Hardness != null)
		{
			Hardness = source.Hardness.Value;
		}
	}
}

public class TerrainDataStageEntry
{
	public ushort Id;
	public ushort RangeMinimum;
	public ushort RangeMaximum;
	public int TopTexture;
	public int SideTexture;
	public int BottomTexture;
	public int GUITexture;

	public TerrainDataStageEntry()
	{}

	/// <summary>
	/// Id is never overridden, so it identifies the stage. Range bounds and textures change only
	/// when supplied.
	/// </summary>
	public void SetOverridesFrom(OverrideTerrainDataStageEntry source)
	{
		if(source.RangeMinimum != null)
		{
			RangeMinimum = source.RangeMinimum.Value;
		}
		if(source.RangeMaximum != null)
		{
			RangeMaximum = source.RangeMaximum.Value;
		}
		if(source.TopTexture != null)
		{
			TopTexture = source.TopTexture.Value;
		}
		if(source.SideTexture != null)
		{
			SideTexture = source.SideTexture.Value;
		}
		if(source.BottomTexture != null)
		{
			BottomTexture = source.BottomTexture.Value;
		}
		if(source.GUITexture != null)
		{
			GUITexture = source.GUITexture.Value;
		}
	}
}

public class OverrideTerrainDataValueEntry
{
	public bool IsOverride;
	public ushort? Value;
	public string Key;
	public string Name;
	public string IconName;
	public string ObjectName;
	public string Description;
	public int? ResearchValue;
	public float? Hardness;

	public OverrideTerrainDataValueEntry()
	{}

	/// <summary>
	/// Copies in the other direction, from a standard record into this override. Strings copy only
	/// when non-null, but ResearchValue and Hardness are always assigned, so afterwards they are
	/// non-null even when they are 0.
	/// </summary>
	public void SetOverridesFrom(TerrainDataValueEntry source)
	{
		if (source.Name != null)
		{
			Name = source.Name;
		}
		if(source.IconName != null)
		{
			IconName = source.IconName;
		}
		if(source.ObjectName != null)
		{
			ObjectName = source.ObjectName;
		}
		if(source.Description != null)
		{
			Description = source.Description;
		}
		ResearchValue = source.ResearchValue;
		Hardness = source.Hardness;
	}

	/// <summary>
	/// Missing Value, ResearchValue and Hardness become 0. Plural stays null because the override
	/// class has no such field, and IsOverride is dropped.
	/// </summary>
	public TerrainDataValueEntry ToStandardFormat()
	{
		return	(new TerrainDataValueEntry()
		{
			Value = Value != null ? Value.Value : UInt16.MinValue,
			Key = Key,
			Name = Name,
			IconName = IconName,
			ObjectName = ObjectName,
			Description = Description,
			ResearchValue = ResearchValue != null ? ResearchValue.Value : 0,
			Hardness = Hardness != null ? Hardness.Value : 0,
		});
	}
}

public class OverrideTerrainDataStageEntry
{
	public ushort Id;
	/// <summary>
	/// Delete is carried on the record but ToStandardFormat does not read it.
	/// </summary>
	public bool Delete;
	public ushort? RangeMinimum;
	public ushort? RangeMaximum;
	public int? TopTexture;
	public int? SideTexture;
	public int? BottomTexture;
	public int? GUITexture;

	public OverrideTerrainDataStageEntry(){}

	/// <summary>
	/// Every missing range bound or texture becomes 0.
	/// </summary>
	public TerrainDataStageEntry ToStandardFormat()
	{
		return	(new TerrainDataStageEntry()
		{
			Id = Id,
			RangeMaximum = RangeMaximum != null ? RangeMaximum.Value : (ushort)0,
			RangeMinimum = RangeMinimum != null ? RangeMinimum.Value : (ushort)0,
			TopTexture = TopTexture != null ? TopTexture.Value : 0,
			SideTexture = SideTexture != null ? SideTexture.Value : 0,
			BottomTexture = BottomTexture != null ? BottomTexture.Value : 0,
			GUITexture = GUITexture != null ? GUITexture.Value : 0,
		});
	}
}

/// <summary>
/// The XML type name makes the serializer read and write this class as TerrainDataEntry, so mod
/// files use the same element name as the standard class.
/// </summary>
[XmlType(TypeName="TerrainDataEntry")]
public class OverrideTerrainDataEntry
{
	public bool IsOverride;
	public ushort? CubeType;
	public string Key;
	public string Name;
	public string IconName;
	public string ObjectName;
	public string Description;
	public int? ResearchValue;
	public float? Hardness;
	public int? MaxStack;
	public int? DecomposeValue;
	[XmlArray]
	[XmlArrayItem("ValueEntry")]
	public List<OverrideTerrainDataValueEntry> Values;
	public ushort? DefaultValue; 
	public SegmentRendererLayerType? LayerType;
	public int? TopTexture;
	public int? SideTexture;
	public int? BottomTexture;
	public int? GUITexture;
	[XmlArray]
	[XmlArrayItem("Stage")]
	public List<OverrideTerrainDataStageEntry> Stages;
	public bool? Hidden;
	public bool? isSolid;
	public bool? isTransparent;
	public bool? isHollow;
	public bool? isGlass;
	public bool? isPassable;
	public bool? isColorised;
	public bool? isPaintable;
	public bool? hasObject;
	public bool? hasEntity;
	public bool? isLegacyMod;
	public eBlockWalkAudioType? AudioWalkType;
	public eBlockBuildAudioType? AudioBuildType;
	public eBlockDestroyAudioType? AudioDestroyType;
	[XmlArray]
	[XmlArrayItem("tag")]
	public List<TerrainData.eTags> tags;
	/// <summary>
	/// removeTags and isLegacyMod are not used by ToStandardFormat.
	/// </summary>
	[XmlArray]
	[XmlArrayItem("tag")]
	public List<TerrainData.eTags> removeTags;
	public MaterialCategories? Category;

	/// <summary>
	/// Returns the first value entry whose Value equals the argument. Entries without a Value never
	/// match, and an empty or missing list gives null.
	/// </summary>
	public OverrideTerrainDataValueEntry GetValue(ushort value)
	{
		if(Values == null || Values.Count == 0)
		{ return null; }
		
		for(int k = 0 ; k < Values.Count; k++)
		{
			var oldEntry = Values[k];
			if(oldEntry.Value != null && oldEntry.Value == value)
			{
				return oldEntry;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Fills missing fields with fixed defaults: 0 for numbers and CubeType, false for flags,
	/// PrimaryTerrain layer, Material category, and Dirt, Canvas and None for the walk, build and
	/// destroy audio.
	/// </summary>
	public TerrainDataEntry ToStandardFormat()
	{
		var result = (new TerrainDataEntry()
		{
			CubeType = CubeType != null ? CubeType.Value : UInt16.MinValue,
			Key = Key,
			Name = Name,
			IconName = IconName,
			ObjectName = ObjectName,
			Description = Description,
			ResearchValue = ResearchValue != null ? ResearchValue.Value : 0,
			Hardness = Hardness != null ? Hardness.Value : 0,
			MaxStack = MaxStack != null ? MaxStack.Value : 0,
			DecomposeValue = DecomposeValue != null ? DecomposeValue.Value : 0,
			DefaultValue = DefaultValue != null ? DefaultValue.Value : UInt16.MinValue,
			LayerType = LayerType != null ? LayerType.Value : SegmentRendererLayerType.PrimaryTerrain,
			TopTexture = TopTexture != null ? TopTexture.Value : 0,
			SideTexture = SideTexture != null ? SideTexture.Value : 0,
			BottomTexture = BottomTexture != null ? BottomTexture.Value : 0,
			GUITexture = GUITexture != null ? GUITexture.Value : 0,
			Hidden = Hidden != null ? Hidden.Value : false,
			isSolid = isSolid != null ? isSolid.Value : false,
			isTransparent = isTransparent != null ? isTransparent.Value : false,
			isHollow = isHollow != null ? isHollow.Value : false,
			isGlass = isGlass != null ? isGlass.Value : false,
			isPassable = isPassable != null ? isPassable.Value : false,
			isColorised = isColorised != null ? isColorised.Value : false,
			isPaintable = isPaintable != null ? isPaintable.Value : false,
			hasObject = hasObject != null ? hasObject.Value : false,
			hasEntity = hasEntity != null ? hasEntity.Value : false,
			Category = Category != null ? Category.Value : MaterialCategories.Material,
			AudioWalkType = AudioWalkType != null ? AudioWalkType.Value : eBlockWalkAudioType.Dirt,
			AudioBuildType = AudioBuildType != null ? AudioBuildType.Value : eBlockBuildAudioType.Canvas,
			AudioDestroyType = AudioDestroyType != null ? AudioDestroyType.Value : eBlockDestroyAudioType.None,
		});
		
		// Values are converted in order. ValuesByKey is created empty with invariant
		// case-insensitive keys, and this method adds nothing to it or to any value's Parent.
		if(Values != null)
		{
			result.Values = new List<TerrainDataValueEntry>();
			result.ValuesByKey = new Dictionary<string, TerrainDataValueEntry>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var overrideValueEntry in Values)
			{
				result.Values.Add(overrideValueEntry.ToStandardFormat());
			}
		}
		
		// Stages keep their XML order and become null in the result when the override has none.
		if(Stages != null)
		{
			result.Stages = new List<TerrainDataStageEntry>();
			foreach (var overrideStageEntry in Stages)
			{
				result.Stages.Add(overrideStageEntry.ToStandardFormat());
			}
		}
		
		// The tags are copied into a new list, so later changes to the override's list do not
		// reach the result.
		if(tags != null)
		{
			result.tags = new List<TerrainData.eTags>();
			result.tags.AddRange(tags);
		}
		
		return result;
	}

}
