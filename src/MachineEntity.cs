/*
 * Base for machines that keep a cube type, flags, value and spawn type. On a server, a machine may
 * also hold a frustrum of nearby segments obtained from SegmentManagerThread. Both constructors
 * copy the same fields and then request a frustrum, skipping the request on clients and for
 * validate-only segments. AttemptGetSegment reads a neighbouring segment through the frustrum when
 * one exists, asking the manager thread to load missing ones, and otherwise reads it from
 * WorldScript. DropExtraSegments, DropMachineFrustrum and OnDelete release what the frustrum
 * holds.
 */
using System;
using UnityEngine;

public abstract class MachineEntity : SegmentEntity
{
	public enum MBMState
	{
		WaitingForLink,
		ReacquiringLink,
		Linked,
		Delinking,
		Delinked
	}

	public MachineFrustrum mFrustrum;
	
	public ushort mCube;
	public byte mFlags;
	public ushort mValue;
	public SpawnableObjectEnum mObjectType;

	public MachineEntity( eSegmentEntity type, SpawnableObjectEnum objectType, long x, long y, long z, ushort cube, byte flags, ushort value, Vector3 position, Segment segment)
		: base( type, x, y, z, position, segment )
	{
		mCube = cube;
		mFlags = flags;
		mValue = value;
		mObjectType = objectType;

		CreateMachineFrustrum( segment );
	}

	public MachineEntity( MachineEntityCreationParameters parameters )
		: base( parameters )
	{
		mCube = parameters.Cube;
		mFlags = parameters.Flags;
		mValue = parameters.Value;
		mObjectType = parameters.ObjectType;

		CreateMachineFrustrum( parameters.Segment );
	}

	void CreateMachineFrustrum( Segment segment )
	{
		// A null return from RequestMachineFrustrum leaves mFrustrum null, and AttemptGetSegment
		// then falls back to WorldScript.
		if( WorldScript.mbIsServer && !segment.mbValidateOnly )
		{
			mFrustrum = SegmentManagerThread.instance.RequestMachineFrustrum();

			if( mFrustrum != null )
			{
				mFrustrum.SetMainSegment( segment );
			}
		}
	}
	
	public override void OnDelete()
	{
		if( mFrustrum != null )
		{
			if( SegmentManagerThread.instance == null )
			{
				Debug.LogError( "Errorr, SMT instance was null in OnDelete" );
			}
			else
			{
				SegmentManagerThread.instance.DropMachineFrustrum( mFrustrum );
			}
			mFrustrum = null;
		}
	}
	
	public override void SpawnGameObject()
	{
		mWrapper = SpawnableObjectManagerScript.instance.SpawnObject( eGameObjectWrapperType.StaticModel, mObjectType, mnX, mnY, mnZ, mFlags, this );
	}
	
	public override void OnUpdateRotation( byte newFlags )
	{
		// The flags are stored before the base rotates the wrapper, so a later SpawnGameObject
		// uses the new flags.
		mFlags = newFlags;
		base.OnUpdateRotation( newFlags );
	}

	public void DropMachineFrustrum()
	{
		if( mFrustrum != null )
		{
			SegmentManagerThread.instance.DropMachineFrustrum( mFrustrum );
			mFrustrum = null;
		}
	}

	public void DropExtraSegments( Segment exceptThisOne )
	{
		if( mFrustrum == null )
		{
			return;
		}

		// Null slots, the given segment and the main segment are kept; every other segment in the
		// frustrum is queued for release.
		for( int x = 0; x < mFrustrum.mSegments.Count; x ++ )
		{
			Segment cur = mFrustrum.mSegments[x];

			if( cur == null )
			{
				continue;
			}

			if( cur == exceptThisOne )
			{
				continue;
			}

			if( cur == mFrustrum.mMainSegment )
			{
				continue;
			}

			SegmentManagerThread.instance.RequestSegmentDropForMachineFrustrum( mFrustrum, cur );
		}
	}

	public Segment AttemptGetSegment( long x, long y, long z )
	{
		Segment nextSegment = null;

		// get next segment
		if( mFrustrum != null )
		{
			nextSegment = mFrustrum.GetSegment( x, y, z );
			
			// A miss only queues a load and returns null, so callers must retry on a later update.
			// Segments still generating or already destroyed also count as unavailable.
			if( nextSegment == null )
			{
				SegmentManagerThread.instance.RequestSegmentForMachineFrustrum( mFrustrum, x, y, z );
				return null;
			}
			else
			{
				if( nextSegment.mbInitialGenerationComplete == false || nextSegment.mbDestroyed )
				{
					return null;
				}
			}
		}
		else
		{
			nextSegment = WorldScript.instance.GetSegment( x, y, z );

			if( nextSegment == null || nextSegment.mbInitialGenerationComplete == false || nextSegment.mbDestroyed )
			{
				return null;
			}
		}

		return nextSegment;
	}

	public override string GetPopupText()
	{
	return null;
	}
}

public class MachineEntityCreationParameters : SegmentEntityCreationParameters
{
	public SpawnableObjectEnum ObjectType;
	public ushort Cube;
	public ushort Value;
	public byte Flags;
}
