/*
 * Track end point used as a TrackNode. It keeps a forward vector built from its rotation flags and
 * rebuilds it in OnUpdateRotation. It accepts only machines that lie nearly straight ahead of it.
 * Connecting to a TrackGate stores the gate and section, and creates a network for this terminus
 * when the gate has none. It stores nothing in saves and does no periodic work.
 */
using UnityEngine;
using System;
using System.IO;

public class TrackTerminus : MachineEntity, TrackNode
{
    public Vector3 mForwards;

    public TrackGate mConnectedGate;
    public TrackSection mSection;

    public bool mbIsMasterTerminus;
    /// <summary>
    /// Assigned by SetNetwork or by CreateNetwork during RegisterConnection.
    /// </summary>
    public TrackNetwork mTrackNetwork;

    public TrackTerminus( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool fromNetwork ) : 
        base ( eSegmentEntity.TrackTerminus, SpawnableObjectEnum.LaserReciever, x, y, z, cube, flags, lValue, Vector3.zero, segment ) 
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;

        Quaternion rotation = SegmentCustomRenderer.GetRotationQuaternion( flags );
        mForwards = rotation * Vector3.forward;
        mForwards.Normalize();
    }
        
    public bool IsPoint()
    {
        return false;
    }

    public bool IsTerminus()
    {
        return true;
    }

    public bool CanConnect( MachineEntity machine )
    {
        // A machine at the same coordinates gives a zero offset and a dot of 0, so it is rejected.
        Vector3 offset = new Vector3( machine.mnX - mnX, machine.mnY - mnY, machine.mnZ - mnZ );
        offset.Normalize();
        // The 0.9 threshold allows about 26 degrees off forward, e.g. with forward (0,0,1) an
        // offset (1,0,1) gives 0.707 and is rejected.
        float dot = Vector3.Dot( mForwards, offset );
        return dot > 0.9f;
    }

    public bool RegisterConnection( MachineEntity machine, TrackSection section )
    {
        TrackGate network = machine as TrackGate;
        if ( network == null ) return false;

        mConnectedGate = network;
        mSection = section;
        // The new network is stored on this terminus only; the gate is not given it here.
        if ( network.GetNetwork() == null ) 
            CreateNetwork();

        return false;
    }

    public void RemoveConnection( TrackSection oldSection )
    {
    }

    public TrackNetwork GetNetwork()
    {
        return mTrackNetwork;
    }

    public void SetNetwork( TrackNetwork network )
    {
        mTrackNetwork = network;
    }

    public TrackStation GetStation()
    {
        // A terminus reports no station.
        return null;
    }

    public void GetCoords( out long x, out long y, out long z )
    {
        x = mnX;
        y = mnY;
        z = mnZ;
    }

    private void CreateNetwork()
    {
        mTrackNetwork = new TrackNetwork();
    }
        
    public override void OnUpdateRotation (byte newFlags) 
    {
        base.OnUpdateRotation( newFlags);
        Quaternion rotation = SegmentCustomRenderer.GetRotationQuaternion( newFlags );

        mForwards = rotation * Vector3.forward;
        mForwards.Normalize();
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
	}
}
