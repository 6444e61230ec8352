/*
 * Holds one edge of the track graph between two nodes: its straight-line length, a train slot, and
 * the list of sections a train may move onto from it. All lookups compare by reference.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackSection
{
    public TrackNode mStart;
    public TrackNode mEnd;
    public float mLength; //distance from start to end
    public TrainBase mTrain; //our connected train if any

    public List<TrackSection> mConnectedSections;

    public TrackSection()
    {
        mConnectedSections = new List<TrackSection>();
    }

    public bool Contains(TrackNode connectedNode)
    {
        return mStart == connectedNode || mEnd == connectedNode;
    }

    public bool CanAccess(TrackSection otherSection)
    {
        return mConnectedSections.Contains(otherSection);
    }

    /// <summary>
    /// Adds without a duplicate check, so callers test CanAccess first.
    /// </summary>
    public void AddAccess(TrackSection otherSection)
    {
        mConnectedSections.Add(otherSection);
    }

    public void RemoveAccess(TrackSection oldSection)
    {
        mConnectedSections.Remove(oldSection);
    }
}
