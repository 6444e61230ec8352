using UnityEngine;
using System.Collections.Generic;

public class TrackNetwork
{
    public enum ConnectionState
    {
        UnConnected, //gates with functional track around it aren't connected yet
        Connected, //connection established from one end to another
        Powered, //one end is powered, all track can now be used
        Loading, //loaded from disk, controlling gate may have powered state saved
    }

    public TrackTerminus mMasterTerminus;
    public ConnectionState mConnectionState;

    public List<TrackSection> mSections;

    public TrackNetwork()
    {
        mSections = new List<TrackSection>();
    }

    public void RegisterNewSection(TrackSection section)
    {
        mSections.Add(section);
    }

    /// <summary>
    /// The other network's nodes are pointed at this network and its sections moved across.
    /// </summary>
    public void MergeNetwork(TrackNetwork otherNetwork)
    {
        for(int i = 0; i < otherNetwork.mSections.Count; i++)
        {
            TrackSection section = otherNetwork.mSections[i];
            section.mStart.SetNetwork(this);
            section.mEnd.SetNetwork(this);
        }
        mSections.AddRange(otherNetwork.mSections);
        otherNetwork.mSections.Clear();
        otherNetwork.mMasterTerminus = null;
    }

    public void RemoveSection(TrackSection removedSection)
    {
    }
}
