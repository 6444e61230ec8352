/*
 * Machine entity that links to track gates and a storage crate on its faces. Each low-frequency
 * update probes one of six neighbours in turn, so all faces are covered every six updates. A
 * matching gate is told about this station and recorded, and the first crate found is kept.
 * CheckConnected then clears references to deleted gates or crates, and freed gate slots are
 * reused. Write and Read store nothing, so links are found again by probing after load.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

/*
 * A station node that connects to track.
 */
public class TrackStation : MachineEntity
{
    /// <summary>
    /// Probe counter; its value mod 6 picks the neighbour, and the first probe, at value 1, looks
    /// at x+1.
    /// </summary>
    private int mnReadouts;
    /// <summary>
    /// Can hold null slots left by deleted gates; CheckStation fills the first null before
    /// appending.
    /// </summary>
    private List<TrackGate> mConnectedGates;
    private MassStorageCrate mConnectedStorage;
    
    public TrackStation( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool fromNetwork ) : 
        base ( eSegmentEntity.TrackStation, SpawnableObjectEnum.TrackStation, x, y, z, cube, flags, lValue, Vector3.zero, segment ) 
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
        mConnectedGates = new List<TrackGate>();
    }

    public override bool ShouldSave() 
    {
        return true;
    }

    public override void Write( BinaryWriter writer ) 
    {

    }

    public override void Read( BinaryReader reader, int entityVersion ) 
    {

    }

    public override void SpawnGameObject () 
    {
        base.SpawnGameObject();
    }

    public override void UnityUpdate () 
    {
    }

    public override void OnDelete() 
    {
        base.OnDelete();
    }

    public override void LowFrequencyUpdate() 
    {
        CheckNeighbours();
        CheckConnected();
    }

    /// <summary>
    /// Check if neighbours are Track Gates.
    /// </summary>
    private void CheckNeighbours()
    {
        mnReadouts ++;
        long x = mnX;
        long y = mnY;
        long z = mnZ;

        // Move check coords to next neighbour
        int readoutType = mnReadouts % 6;
        if ( readoutType == 0 ) x --;
        if ( readoutType == 1 ) x ++;
        if ( readoutType == 2 ) y --;
        if ( readoutType == 3 ) y ++;
        if ( readoutType == 4 ) z --;
        if ( readoutType == 5 ) z ++;

        Segment seg = AttemptGetSegment( x, y, z );
        // A neighbour in an unloaded segment is skipped and probed again six updates later.
        if ( seg == null ) return;

        ushort type = seg.GetCube( x, y, z );   
        // Only these two cube types are acted on; CheckStation looks for a TrackGate entity there,
        // and CheckStorage looks for a MassStorageCrate.
        if ( type == 580 )
        {
            CheckStation( seg, x, y, z );
        }else if ( type == 527 )
        {
            // Only the first crate found is kept until it is deleted.
            if ( mConnectedStorage == null ) CheckStorage( seg, x, y, z );
        }
    }

    private void CheckStation( Segment checkSegment, long checkX, long checkY, long checkZ )
    {
        TrackGate station = checkSegment.FetchEntity( eSegmentEntity.TrackGate, checkX, checkY, checkZ ) as TrackGate;
        if ( station == null ) return;
        // A gate already bound to any station is left as it is.
        if ( station.mConnectedStation != null ) return;

        // Guards against registering the same gate twice.
        for ( int i = 0; i < mConnectedGates.Count; i ++ )
        {
            TrackGate ts = mConnectedGates[i];
            if ( ts == null ) continue;
            if ( ts == station ) return;
        }

        station.SetStation( this );

        for ( int i = 0; i < mConnectedGates.Count; i ++ )
        {
            TrackGate ts = mConnectedGates[i];
            // Reuses a slot freed by a deleted gate before growing the list.
            if ( ts != null ) continue;
            mConnectedGates[i] = station;
            return;
        }
        mConnectedGates.Add( station );
    }

    private void CheckStorage( Segment checkSegment, long checkX, long checkY, long checkZ )
    {
        MassStorageCrate storage = checkSegment.FetchEntity( eSegmentEntity.MassStorageCrate, checkX, checkY, checkZ ) as MassStorageCrate;
        // Stays null when there is no crate entity, so a later probe retries.
        mConnectedStorage = storage;
    }

    /// <summary>
    /// Check if the links are still intact.
    /// </summary>
    private void CheckConnected()
    {
        for ( int i = 0; i < mConnectedGates.Count; i ++ )
        {
            TrackGate ts = mConnectedGates[i];
            if ( ts == null ) continue;
            // Deleted gates become null instead of being removed, so the list is compacted only
            // through slot reuse.
            if ( ts.mbDelete ) mConnectedGates[i] = null;
        }

        if (  mConnectedStorage != null )
        {
            if ( mConnectedStorage.mbDelete ) mConnectedStorage = null;
        }
    }
}
