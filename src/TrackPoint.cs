/*
 * Acts as a junction node that accepts any number of track sections and decides which of them
 * trains may pass between. Each RegisterConnection stores the section and rebuilds the access
 * links, pairing sections that leave the point in roughly opposite directions. RemoveConnection
 * drops a section and strips access to it from the rest. CanConnect refuses sections arriving
 * almost along the block's up axis.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

public class TrackPoint : MachineEntity , TrackNode
{
    /// <summary>
    /// Every section touching this point, in registration order; RecalcSectionAccess indexes it in
    /// parallel with its direction array.
    /// </summary>
    List<TrackSection> mSections;
    TrackNetwork mTrackNetwork;
    Vector3 mUp;

    public TrackPoint(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool fromNetwork)
        : base(eSegmentEntity.TrackPoint, SpawnableObjectEnum.TrackPoint, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;

        mSections = new List<TrackSection>();

        Quaternion rot = SegmentCustomRenderer.GetRotationQuaternion(flags);
        mUp = rot * Vector3.up;
        mUp.Normalize();
    }

    public bool IsPoint()
    {
        return true;
    }

    public bool IsTerminus()
    {
        return false;
    }

    /// <summary>
    /// Accepts a machine unless the unit vector to it dots with up beyond plus or minus 0.95.
    /// Example with the point upright: a node directly above gives dot 1 and is refused, while one
    /// 3 blocks east and 1 up gives about 0.32 and is accepted.
    /// </summary>
    public bool CanConnect(MachineEntity machine)
    {
        Vector3 worldUp = new Vector3((float)(machine.mnX - mnX), (float)(machine.mnY - mnY), (float)(machine.mnZ - mnZ));
        worldUp.Normalize();
        float f_f = Vector3.Dot(mUp, worldUp);
        bool result = !(f_f < -0.95f || f_f > 0.95f);
        if(!result)
            Debug.Log("Point can't connect, incoming direction is straight up or down!");
        return result;
    }

    /// <summary>
    /// Always accepts; any direction check happens earlier in CanConnect.
    /// </summary>
    public bool RegisterConnection(MachineEntity machine, TrackSection section)
    {
        mSections.Add(section);
        RecalcSectionAccess();
        return true;
    }

    /// <summary>
    /// Removes the section, then strips access to it from every remaining section; the removed
    /// section's own access list is left as it was.
    /// </summary>
    public void RemoveConnection(TrackSection oldSection)
    {
        mSections.Remove(oldSection);
        for(int i = 0; i < mSections.Count; i++)
        {
            TrackSection iter = mSections[i];
            if(iter.CanAccess(oldSection))
            {
                iter.RemoveAccess(oldSection);
            }
        }
    }

    public TrackNetwork GetNetwork()
    {
        return mTrackNetwork;
    }

    public void SetNetwork(TrackNetwork network)
    {
        mTrackNetwork = network;
    }

    public TrackStation GetStation()
    {
        return null;
    }

    public void GetCoords(out long x, out long y, out long z)
    {
        x = mnX;
        y = mnY;
        z = mnZ;
    }

    /// <summary>
    /// Compares the outward directions of every ordered pair of sections and gives both access to
    /// each other when they point roughly opposite. Example: sections toward east (1,0,0) and west
    /// (-1,0,0) dot to -1 and are linked; east and north dot to 0 and are not. This method only
    /// adds links.
    /// </summary>
    void RecalcSectionAccess()
    {
        //make an array of worldvectors from this point to the current section
        Vector3[] vectors = new Vector3[mSections.Count];
        for(int i = 0; i < vectors.Length; i++)
        {
            TrackSection iter = mSections[i];
            Vector3 iterVec = Vector3.forward;
            long x, y, z;
            if(iter.mStart == this)
            {
                iter.mEnd.GetCoords(out x, out y, out z);
            }
            else
            {
                iter.mStart.GetCoords(out x, out y, out z);
            }
            iterVec = new Vector3((float)(x - mnX), (float)(y - mnY), (float)(z - mnZ));
            iterVec.Normalize();
            vectors[i] = iterVec;
        }

        //check for all sections if they can get access to any other section
        for(int i = 0; i < vectors.Length; i++)
        {
            TrackSection iterOuter = mSections[i];
            Vector3 iterOuterVec = vectors[i];
            for (int j = 0; j < vectors.Length; j++)
            {
                if (j == i)
                    continue;
                TrackSection iterInner = mSections[j];
                Vector3 iterInnerVec = vectors[j];

                //check if allowed by dotting
                float f_f = Vector3.Dot(iterOuterVec, iterInnerVec);
                if(f_f < -TrackGate.DOT45DEGREES) //sections leave in roughly opposite directions, within about 45 degrees
                {
                    if(!iterOuter.CanAccess(iterInner))
                    {
                        iterOuter.AddAccess(iterInner);
                    }
                    if(!iterInner.CanAccess(iterOuter))
                    {
                        iterInner.AddAccess(iterOuter);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marked for saving, though Write and Read store nothing.
    /// </summary>
    public override bool ShouldSave()
    {
        return true;
    }

    public override void Write(BinaryWriter writer)
    {
    }

    public override void Read(BinaryReader reader, int entityVersion)
    {
    }

    public override void SpawnGameObject()
    {
        base.SpawnGameObject();
    }

    public override void UnityUpdate()
    {
    }

    public override void OnDelete()
    {
        base.OnDelete();
    }

    public override void LowFrequencyUpdate()
    {
    }
}
