/*
 * Abstract base for anything placed at a block position inside a Segment. It holds the world
 * coordinates, the owning segment, the spawned-object wrapper and update-request flags, and
 * supplies empty or default virtual hooks for spawning, updates, saving and network sync. By
 * default the network format is the save format, because ReadNetworkUpdate and WriteNetworkUpdate
 * call Read and Write. UpdatePlayerDistanceInfo refreshes distance and facing data relative to the
 * local player and then calls UpdateRayCastVis. UpdateRayCastVis sets mbRaycastVisible from three
 * asynchronous raycasts toward the player, issued on one call and read back on a later one.
 */
using UnityEngine;
using System.IO;

public abstract class SegmentEntity
{
    public eSegmentEntity mType;
    public long mnX;
	public long mnY;
	public long mnZ;
	public Vector3 mPosition;
	public Segment mSegment;
	public bool mbDelete;

	public bool mbNetworkUpdated;
	public bool mbNetworkInterfaceUpdated;

	public Vector3 RayCastOffset = Vector3.zero;
	
	public GameObjectWrapper mWrapper;
	
	public bool mbNeedsUnityUpdate;
	public bool mbNeedsLowFrequencyUpdate;
	public bool mbNeedsTimePassedUpdate;

	public float mrNetworkSyncTimer;
	public float mrNetworkRequestTimer;

	public int mnID;
	public int mnInterfaceCommandID;

	/// <summary>
	/// Distances are in blocks. When the threaded test runs, anything closer than MinRayCastVis is
	/// shown, anything beyond MaxRayCastVis is hidden, and the raycasts decide only in between.
	/// </summary>
	public float MaxRayCastVis = 128;
	public float MinRayCastVis = 8;
	public bool DoThreadedRaycastVis = false;

	/// <summary>
	/// The left, right and centre rays toward the player's head are issued together and cleared
	/// together.
	/// </summary>
	RaycastRequest mRequestL;
	RaycastRequest mRequestR;
	RaycastRequest mRequestC;

	/// <summary>
	/// The early exits for out-of-view segments, segments outside the local frustrum and entities
	/// well behind the player leave this value unchanged.
	/// </summary>
	public bool  mbRaycastVisible;
	
	public bool mbInPlayerRange;
	public float mDistanceToPlayer;
	public float mDotWithPlayerForwards;
	public Vector3 mVectorToPlayer;

	/// <summary>
	/// True when the entity lies behind the player's facing direction and is at least 4 blocks
	/// away.
	/// </summary>
	public bool mbWellBehindPlayer = false;

	public SegmentEntity( eSegmentEntity type, long x, long y, long z, Vector3 position, Segment segment )
    {
        mType = type;
        mnX = x;
        mnY = y;
        mnZ = z;
        mPosition = position;
		mSegment = segment;
    }
	
	public SegmentEntity( SegmentEntityCreationParameters parameters )
	{
		mType = parameters.Type;
		mnX = parameters.X;
		mnY = parameters.Y;
		mnZ = parameters.Z;
		mPosition = parameters.Position;
		mSegment = parameters.Segment;
	}
	
	public virtual void CleanUp()
	{
		
	}

	public virtual void OnDelete()
	{
	}
	
	public virtual void SpawnGameObject()
	{}
	
	/// <summary>
	/// Pending rays are dropped and visibility is reset so that a respawned object starts out
	/// shown.
	/// </summary>
	public virtual void DropGameObject()
	{
		mRequestL = null;
		mRequestR = null;
		mRequestC = null;

		mbRaycastVisible = true;

		if (mWrapper != null)
        {	
			SpawnableObjectManagerScript.instance.ClearObject(mWrapper);
        }
			mWrapper = null;
	}
	
    public virtual void TriggeredBy(SegmentEntity triggeringEntity)
    {}

	public virtual void BuiltOn(int newType)
	{
		// By default, building any block over the entity flags it for deletion, and newType is
		// ignored.
		mbDelete = true;
	}

    public virtual void OnUpdateRotation(byte newFlags)
    {
        if (mWrapper != null) {
            SpawnableObjectManagerScript.instance.RotateObject(mWrapper, newFlags);
        }
    }
	
	public virtual void GetTransform( out Vector3 position, out Quaternion rotation, out Vector3 scale )
	{
		position = Vector3.zero;
		rotation = Quaternion.identity;
		scale = Vector3.one;
	}
	
	public virtual bool IsPassable()
	{
		return false;
	}
	
	public virtual bool ShouldSave()
	{
		return false;
	}
	
	public virtual void UnityUpdate()
	{}
	
	public virtual void UnitySuspended()
	{}
	
	public virtual void LowFrequencyUpdate()
	{}
	
	public virtual void TimePassedUpdate()
	{}
	
	public virtual bool HasLongRangeGraphics()
	{
		return false;
	}
	
	public virtual void Read( BinaryReader reader, int entityVersion )
	{
	}
	
	public virtual void Write( BinaryWriter writer )
	{}
	
	public virtual int GetVersion()
	{
		return 0;
	}
	
	public virtual void MarkDirtyImmediate()
	{
		// Both dirty methods forward to the owning segment, so mSegment must be set before they
		// are called.
		mSegment.RequestSave();
	}
	
	public virtual void MarkDirtyDelayed()
	{
		mSegment.RequestDelayedSave();
    }
	
	public virtual void RequestImmediateNetworkUpdate()
	{
		// Does nothing when NetworkManager has no server thread.
		if( NetworkManager.instance.mServerThread != null )
		{
			NetworkManager.instance.QueueEntityUpdate( this );
		}
	}
	
	public virtual bool ShouldNetworkUpdate()
	{
		return false;
	}
	
	public virtual void ReadNetworkUpdate( BinaryReader reader )
	{
		// Reads with the current GetVersion, matching what Write produces for this version.
		Read( reader, GetVersion() );
	}
	
	public virtual void WriteNetworkUpdate( BinaryWriter writer )
	{
		Write( writer );
	}

	public virtual string GetPopupText()
	{
		return null;
	}

	public virtual void UpdateRayCastVis()
	{
		// With threaded visibility off, pending requests are discarded and the entity is treated
		// as visible.
		if( DoThreadedRaycastVis == false )
		{
			mRequestL = null;
			mRequestR = null;
			mRequestC = null;

			mbRaycastVisible = true;
			return;
		}

		if( PersistentSettings.ManyThreadedComputer == false )
		{
			mbRaycastVisible = true;
			return;
		}

		if(PersistentSettings.mbHeadlessServer)
		{
			mbRaycastVisible = true;
			return;
		}

		// With the default limits, an entity 5 blocks away is visible with no raycast, one 200
		// blocks away is hidden, and one at 50 blocks goes on to the raycasts.
		if( mDistanceToPlayer < MinRayCastVis )
		{
			mbRaycastVisible = true;
			return;
		}
		
		if( mDistanceToPlayer > MaxRayCastVis )
		{
			mbRaycastVisible = false;
			return;
		}

		// In this case and the next two returns, the previous result and any pending requests are
		// left as they are.
		if(mSegment.mbOutOfView)
			return;
				
		if( mSegment.mbInLocalFrustrum == false )
		{
			return;
		}

		if( RaycastManager.mbOverloaded )
		{
			mbRaycastVisible = true;
			return;
		}
		
		if( mbWellBehindPlayer )
		{
			return;
		}

		// Results are used only once all three requests have returned; until then the same
		// requests stay pending.
		if( mRequestR != null && mRequestL != null && mRequestC != null && 
			mRequestR.mResult != null && mRequestL.mResult != null && mRequestC.mResult != null )
		{
			// For example, a clear left ray with the centre and right rays blocked gives visible,
			// but the same case with the right ray ending in a null segment gives hidden.
			bool viz = false;

			// if any request hit nothing,
			// then tell this thing to be visible
			if( mRequestL.mResult.mbHitSomething == false )
			{
				viz = true;
			}

			if( mRequestR.mResult.mbHitSomething == false )
			{
				viz = true;
			}

			if( mRequestC.mResult.mbHitSomething == false )
			{
				viz = true;
			}

			// if any request ends up within a null segment, don't be visible
			if( mRequestL.mResult.mbHitNullSegment == true )
			{
				viz = false;
			}
			
			if( mRequestR.mResult.mbHitNullSegment == true )
			{
				viz = false;
			}
			
			if( mRequestC.mResult.mbHitNullSegment == true )
			{
				viz = false;
			}

			mbRaycastVisible = viz;

			// and clear the requests
			mRequestL = null;
			mRequestR = null;
			mRequestC = null;
		}
		 
		// This also runs on the same call that consumed a full set of results above, so a fresh
		// set of rays goes out immediately.
		if( mRequestL == null && mRequestR == null && mRequestC == null )
		{
			// Rays start at the block centre plus RayCastOffset and end 1.75 units above the
			// player's block offset. The left and right rays shift both ends by one unit along the
			// player's right vector.
			Vector3 offset = new Vector3( 0.5f, 0.5f, 0.5f ) + RayCastOffset;

			mRequestC = RaycastManager.instance.RequestRaycast( mnX, mnY, mnZ, offset,
			                                                    WorldScript.mLocalPlayer.mnWorldX, WorldScript.mLocalPlayer.mnWorldY, WorldScript.mLocalPlayer.mnWorldZ,
			                                                    new Vector3( 0, 1.75f, 0 ) + WorldScript.mLocalPlayer.mBlockOffset );

			// Each ray skips its own start cube and passes through entities and transparent
			// blocks, so neither counts as an obstruction.
			mRequestC.mbHitStartCube = false;
			mRequestC.mbTravelThroughEntities = true;
			mRequestC.mbTravelThroughTransparency = true;

			mRequestL = RaycastManager.instance.RequestRaycast( mnX, mnY, mnZ, offset - WorldScript.instance.localPlayerInstance.mRight * 1.0f,
			                                                    WorldScript.mLocalPlayer.mnWorldX, WorldScript.mLocalPlayer.mnWorldY, WorldScript.mLocalPlayer.mnWorldZ,
			                                                    new Vector3( 0, 1.75f, 0 ) + WorldScript.mLocalPlayer.mBlockOffset - WorldScript.instance.localPlayerInstance.mRight * 1.0f );

			mRequestL.mbHitStartCube = false;
			mRequestL.mbTravelThroughEntities = true;
			mRequestL.mbTravelThroughTransparency = true;

			mRequestR = RaycastManager.instance.RequestRaycast( mnX, mnY, mnZ, offset + WorldScript.instance.localPlayerInstance.mRight * 1.0f,
			                                                    WorldScript.mLocalPlayer.mnWorldX, WorldScript.mLocalPlayer.mnWorldY, WorldScript.mLocalPlayer.mnWorldZ,
			                                                    new Vector3( 0, 1.75f, 0 ) + WorldScript.mLocalPlayer.mBlockOffset + WorldScript.instance.localPlayerInstance.mRight * 1.0f );

			mRequestR.mbHitStartCube = false;
			mRequestR.mbTravelThroughEntities = true;
			mRequestR.mbTravelThroughTransparency = true;
		}
	}

	public virtual void UpdatePlayerDistanceInfo()
	{
		if( GameState.GameStarted == false )
		{
			return;
		}
		
		if( GameState.PlayerSpawned == false )
		{
			return;
		}

		if( WorldScript.mLocalPlayer == null )
		{
			return;
		}

		// Outside the local frustrum, pending rays are dropped and visibility is reset to true so
		// that the entity is not left hidden.
		mbInPlayerRange = mSegment.mbInLocalFrustrum;

		if( mbInPlayerRange == false )
		{
			// clear requests, as they are no longer needede
			mRequestL = null;
			mRequestR = null;
			mRequestC = null;
			
			mbRaycastVisible = true;

			return;
		}

        long lnX = WorldScript.mLocalPlayer.mnWorldX;
        long lnY = WorldScript.mLocalPlayer.mnWorldY;
        long lnZ = WorldScript.mLocalPlayer.mnWorldZ;


		// Despite its name, this vector points from the player's block to the entity's block and
		// ignores sub-block offsets.
		mVectorToPlayer = new Vector3( mnX - lnX, mnY - lnY, mnZ - lnZ );

		mDistanceToPlayer = mVectorToPlayer.magnitude;

		mDotWithPlayerForwards = Vector3.Dot( WorldScript.instance.localPlayerInstance.mForwards, mVectorToPlayer );

		// Well behind means the dot product is zero or negative and the distance is at least 4. An
		// entity 10 blocks straight behind qualifies, but one 3 blocks behind does not.
		mbWellBehindPlayer = true;

		if( mDotWithPlayerForwards > 0 || mDistanceToPlayer < 4 )
		{
			mbWellBehindPlayer = false;
		}

		UpdateRayCastVis();

	}

	public virtual HoloMachineEntity CreateHolobaseEntity( Holobase holobase )
	{
		return null;
	}

	public virtual void HolobaseUpdate( Holobase holobase, HoloMachineEntity holoMachineEntity )
	{
	}
}

/// <summary>
/// Field bag for the alternative constructors; Position defaults to zero.
/// </summary>
public class SegmentEntityCreationParameters
{
	public eSegmentEntity Type;
	public long X;
	public long Y;
	public long Z;
	public Vector3 Position = Vector3.zero;
	public Segment Segment;
}
