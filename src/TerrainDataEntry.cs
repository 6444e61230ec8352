using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// One block kind as read from Default/Data/TerrainData.xml (an array of TerrainDataEntry
/// elements). Field names are the XML element names; value variants are ValueEntry elements under
/// Values, texture stages Stage elements under Stages, tags tag elements under tags. Parents and
/// ValuesByKey are filled in after loading.
/// </summary>
public class TerrainDataEntry
{
	public ushort CubeType;
	public string Key;
	public string Name;
	public string Plural;
	public string IconName;
	public string ObjectName;
	public string Description;
	public int ResearchValue;
	public float Hardness;
	public int MaxStack = 100;
	public int DecomposeValue;
	[XmlArray]
	[XmlArrayItem("ValueEntry")]
	public List<TerrainDataValueEntry> Values;
	[XmlIgnore]
	public Dictionary<string, TerrainDataValueEntry> ValuesByKey;
	public ushort DefaultValue;
	public ushort ModStartValue;
	public SegmentRendererLayerType LayerType = SegmentRendererLayerType.PrimaryTerrain;
	public int TopTexture;
	public int SideTexture;
	public int BottomTexture;
	public int GUITexture;
	[XmlArray]
	[XmlArrayItem("Stage")]
	public List<TerrainDataStageEntry> Stages;
	public bool Hidden;
	public bool isSolid;
	public bool isTransparent;
	public bool isHollow;
	public bool isGlass;
	public bool isPassable;
	public bool isColorised;
	public bool isPaintable;
	public bool hasObject;
	public bool hasEntity;
	public eBlockWalkAudioType AudioWalkType = eBlockWalkAudioType.Dirt;
	public eBlockBuildAudioType AudioBuildType = eBlockBuildAudioType.Canvas;
	public eBlockDestroyAudioType AudioDestroyType = eBlockDestroyAudioType.None;
	[XmlArray]
	[XmlArrayItem("tag")]
	public List<TerrainData.eTags> tags = new List<TerrainData.eTags>();
	public MaterialCategories Category = MaterialCategories.Material;
	[XmlIgnore]
	public FortressCraftMod ModEntityHandler;

	public TerrainDataEntry()
	{}

	/// <summary>
	/// Points every value variant back at this entry.
	/// </summary>
	public void SetParent()
	{
		if (Values == null)
			return;
		foreach (TerrainDataValueEntry valueEntry in Values)
			valueEntry.Parent = this;
	}

	/// <summary>
	/// The variant with the given value, or null when the entry defines none.
	/// </summary>
	public TerrainDataValueEntry GetValue(ushort value)
	{
		if (Values == null)
			return null;
		for (int i = 0; i < Values.Count; i++)
		{
			if (Values[i].Value == value)
				return Values[i];
		}
		return null;
	}

	/// <summary>
	/// The texture stage with the given Id, or null.
	/// </summary>
	public TerrainDataStageEntry GetStage(ushort id)
	{
		if (Stages == null)
			return null;
		for (int i = 0; i < Stages.Count; i++)
		{
			if (Stages[i].Id == id)
				return Stages[i];
		}
		return null;
	}

	/// <summary>
	/// Copies every field the mod file gives (non-null) over this entry, adds its tags and drops its
	/// removeTags. CubeType and Key identify the entry and are never changed; values and stages are
	/// merged by the caller.
	/// </summary>
	public void SetOverridesFrom(OverrideTerrainDataEntry source)
	{
		if (source.Name != null) Name = source.Name;
		if (source.IconName != null) IconName = source.IconName;
		if (source.ObjectName != null) ObjectName = source.ObjectName;
		if (source.Description != null) Description = source.Description;
		if (source.ResearchValue != null) ResearchValue = source.ResearchValue.Value;
		if (source.Hardness != null) Hardness = source.Hardness.Value;
		if (source.MaxStack != null) MaxStack = source.MaxStack.Value;
		if (source.DecomposeValue != null) DecomposeValue = source.DecomposeValue.Value;
		if (source.DefaultValue != null) DefaultValue = source.DefaultValue.Value;
		if (source.LayerType != null) LayerType = source.LayerType.Value;
		if (source.TopTexture != null) TopTexture = source.TopTexture.Value;
		if (source.SideTexture != null) SideTexture = source.SideTexture.Value;
		if (source.BottomTexture != null) BottomTexture = source.BottomTexture.Value;
		if (source.GUITexture != null) GUITexture = source.GUITexture.Value;
		if (source.Hidden != null) Hidden = source.Hidden.Value;
		if (source.isSolid != null) isSolid = source.isSolid.Value;
		if (source.isTransparent != null) isTransparent = source.isTransparent.Value;
		if (source.isHollow != null) isHollow = source.isHollow.Value;
		if (source.isGlass != null) isGlass = source.isGlass.Value;
		if (source.isPassable != null) isPassable = source.isPassable.Value;
		if (source.isColorised != null) isColorised = source.isColorised.Value;
		if (source.isPaintable != null) isPaintable = source.isPaintable.Value;
		if (source.hasObject != null) hasObject = source.hasObject.Value;
		if (source.hasEntity != null) hasEntity = source.hasEntity.Value;
		if (source.AudioWalkType != null) AudioWalkType = source.AudioWalkType.Value;
		if (source.AudioBuildType != null) AudioBuildType = source.AudioBuildType.Value;
		if (source.AudioDestroyType != null) AudioDestroyType = source.AudioDestroyType.Value;
		if (source.Category != null) Category = source.Category.Value;

		if (tags == null)
			tags = new List<TerrainData.eTags>();
		if (source.tags != null)
		{
			foreach (TerrainData.eTags tag in source.tags)
			{
				if (!tags.Contains(tag))
					tags.Add(tag);
			}
		}
		if (source.removeTags != null)
		{
			foreach (TerrainData.eTags tag in source.removeTags)
				tags.Remove(tag);
		}
	}
}
