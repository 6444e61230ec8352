/*
 * Collects what is needed to build a holobase view of a segment entity: the entity, whether it
 * needs updates (false unless passed in), and a list of visualisation parameters.
 */
using UnityEngine;
using System.Collections.Generic;

public class HolobaseEntityCreationParameters
{
    public SegmentEntity Entity;
    public bool RequiresUpdates;

    public List<HolobaseVisualisationParameters> VisualisationObjects = new List<HolobaseVisualisationParameters>(2);

    public HolobaseEntityCreationParameters(SegmentEntity entity)
    {
        Entity = entity;
    }

    public HolobaseEntityCreationParameters(SegmentEntity entity, bool requiresUpdates)
    {
        Entity = entity;
        RequiresUpdates = requiresUpdates;
    }

    /// <summary>
    /// Each AddVisualisation overload appends to the list and returns that same parameters object,
    /// so callers can set position, scale or colour on it afterwards.
    /// </summary>
    public HolobaseVisualisationParameters AddVisualisation (HolobaseVisualisationParameters visualisation)
    {
        VisualisationObjects.Add(visualisation);
        return visualisation;
    }

    public HolobaseVisualisationParameters AddVisualisation (string name, GameObject prefab)
    {
        HolobaseVisualisationParameters newVis = new HolobaseVisualisationParameters(name, prefab);
        VisualisationObjects.Add(newVis);
        return newVis;
    }

    public HolobaseVisualisationParameters AddVisualisation (GameObject prefab)
    {
        HolobaseVisualisationParameters newVis = new HolobaseVisualisationParameters(prefab);
        VisualisationObjects.Add(newVis);
        return newVis;
    }
}
