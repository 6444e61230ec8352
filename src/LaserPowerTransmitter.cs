/*
 * Holds power and fires it in packets along a beam in its facing direction to the block the beam
 * lands on. LowFrequencyUpdate runs a state machine: while searching, each SearchForEntity call
 * pushes the beam one block further until it meets a non-glass solid or an entity block, or
 * reaches mnBeamMax. When it meets an entity, packets go to it through PowerConsumerInterface, and
 * a rolling probe shortens the beam when something is placed in its path. The tier in mValue sets
 * tick delay, packet size and capacity, and the lens tier scales the last two. UnityUpdate links
 * the spawned GameObject parts once, then animates beam length, width, lights and impact effects
 * from the state that LowFrequencyUpdate leaves.
 */
using UnityEngine;
using System;
using System.IO;

public class LaserPowerTransmitter : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// Returned by GetVersion as the save format version for Write and Read.
	/// </summary>
	public const int ENTITY_VERSION = 2;

    public string mText;
    /// <summary>
    /// SearchingForEntity grows the beam, ImpactedWall means a solid block without an entity
    /// stopped it, NothingFound means mnBeamMax was reached, and FoundEntity means mEntityX/Y/Z
    /// hold a target.
    /// </summary>
    public enum eState
    {
        SearchingForEntity,
        ImpactedWall,
        NothingFound,
        FoundEntity
    }

	/// <summary>
	/// Target block coordinates, set when SearchForEntity enters FoundEntity and read by power
	/// delivery and by beam culling in UnityUpdate.
	/// </summary>
	private long mEntityX;
	private long mEntityY;
	private long mEntityZ;

	private int mnReadouts;
	private float mrReadoutTick;
	/// <summary>
	/// Rolling probe distance, cycled through 0..mnBeamStrokeLength-1 one step per low-frequency
	/// update.
	/// </summary>
	private int mnStrokeDist;
	public float mrCurrentPower;
	public float mrNormalisedPower;
	public float mrSparePowerCapacity;
	/// <summary>
	/// Tier values compared against mValue. TIER0 is 99 while TIER1 to TIER3 are 0 to 2, so tests
	/// such as mValue &gt; TIER1 are also true for TIER0.
	/// </summary>
	public const ushort TIER0 = 99;
	public const ushort TIER1 = 0;
	public const ushort TIER2 = 1;
	public const ushort TIER3 = 2;
	/// <summary>
	/// Seconds between packets, set per tier in the constructor. mrPowerTick counts down to the
	/// next packet.
	/// </summary>
	private float mrTickDelay = 1f;
	private float mrPowerTick = 1f;
	private int mnLensTier;
	private int mnBatteryTier;
	/// <summary>
	/// A lens item ID is LENS_ITEM_START plus its tier, so tier 3 is item 3007.
	/// </summary>
	public const int LENS_TIERS = 10;
	public const int LENS_ITEM_START = 3004;

	/// <summary>
	/// Defaults that SetLensTier overwrites in the constructor for each of the four known tiers.
	/// </summary>
	public float mrPowerPacketSize = 32f;
	public float mrMaxPower = 128f;
	public int mnBeamStrokeLength = 1;
	public int mnBeamMax = 64;
	public string mConnectedEntityName = "DISCONNECTED";

	/// <summary>
	/// AveragePowerTransmitted is TotalPowerTransmitted divided by PowerTransmissionSnapshotTime.
	/// The total and the time are both zeroed when a lens is upgraded or removed.
	/// </summary>
	public float TotalPowerTransmitted = 0;
	public float AveragePowerTransmitted = 0;
	public float PowerTransmissionSnapshotTime = 0;

	private int mnUpdates = 0;

	public Vector3 mForwards;
	public float mrVisualBeamLength;
	private float mrBeamWidth;
	private bool mbTransferringPower;

	/// <summary>
	/// Zeroed on each delivered packet; HolobaseUpdate widens the beam while this is under 0.1
	/// seconds.
	/// </summary>
	public float mrTimeSincePowerTransmission = 0;
	public bool mbWaitForAttachedBatteryToBeFull = false;

	/// <summary>
	/// Stays false until UnityUpdate has found the child objects. DropGameObject and UnitySuspended
	/// clear it so the objects are looked up again.
	/// </summary>
	private bool mbLinkedToGO;

	RotateConstantlyScript mRotCont;

	// Lights
	Light ImpactLight;
	Light TransmissionLight;

	GameObject Beam;
	GameObject BeamImpact;
	GameObject EmitterObject;

	public eState meState;
	public int mConnectedEntityDist;
	public int mnNumTransfers;

	private float mrStateTimer;
	/// <summary>
	/// An x of -999 means no impact effect is pending; UnityUpdate emits one burst at this position
	/// and then writes -999 back.
	/// </summary>
	private Vector3 mImpactPos;
	private bool mbIsBehindPlayer = false;


	/// <summary>
	/// Derives the beam direction from the rotation flags and sets the tick delay per tier.
	/// SetLensTier(0) then fixes packet size and capacity with no lens; for TIER1 that gives a
	/// packet of 10 and a capacity of 64 + 64 = 128.
	/// </summary>
	public LaserPowerTransmitter( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue ) : base( eSegmentEntity.LaserPowerTransmitter, SpawnableObjectEnum.LaserPowerTransmitter, x, y, z, cube, flags, lValue, Vector3.zero, segment )
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
		mForwards = SegmentCustomRenderer.GetRotationQuaternion( flags ) * Vector3.forward;
		mForwards.Normalize();

		if(lValue == TIER3)
		{
			// A zero delay makes mrPowerTick stay below zero, so a packet can go out on every
			// low-frequency update.
			mrTickDelay = 0;
		}
		if (lValue == TIER2)
		{
			mrTickDelay = 0.6f;
		}
		if( lValue == TIER1 )
		{
			mrTickDelay = 1f;
		}
		if( lValue == TIER0 )
		{
			mrTickDelay = 4f;
		}

		SetLensTier(0);
	}


	/// <summary>
	/// Resets the packet to its base value for the tier, so that SetLensTier applies the lens
	/// multiplier to the base and not to an already multiplied value.
	/// </summary>
	void SetPacketSize()
	{
		if( mValue == TIER3 )
		{
			mrPowerPacketSize = 64f;
		}
		if (mValue == TIER2)
		{
			mrPowerPacketSize = 24f;
		}
		if( mValue == TIER1 )
		{
			mrPowerPacketSize = 10f;
		}
		if( mValue == TIER0 )
		{
			mrPowerPacketSize = 1.75f;
		}
	}


	/// <summary>
	/// Resets capacity to its base value for the tier before SetLensTier adds the lens bonus.
	/// </summary>
	void SetMaxPower()
	{
		if( mValue == TIER3 )
		{
			mrMaxPower = 384;
		}
		if (mValue == TIER2)
		{
			mrMaxPower = 192;
		}
		if( mValue == TIER1 )
		{
			mrMaxPower = 64;
		}
		if( mValue == TIER0 )
		{
			mrMaxPower = 8f;
		}
	}


	/// <summary>
	/// Chooses the prefab for the tier before the base class spawns it.
	/// </summary>
	public override void SpawnGameObject()
	{
		if( mValue == TIER3 )
		{
			mObjectType = SpawnableObjectEnum.LaserPowerTransmitter_T3;
		}
		if (mValue == TIER2)
		{
			mObjectType = SpawnableObjectEnum.LaserPowerTransmitter_T2;
		}
		if( mValue == TIER1 )
		{
			mObjectType = SpawnableObjectEnum.LaserPowerTransmitter;
		}
		if( mValue == TIER0 )
		{
			mObjectType = SpawnableObjectEnum.LaserPowerTransmitter_T0;
		}
		base.SpawnGameObject();
	}


	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
	}

	/// <summary>
	/// Only the server drops the fitted lens into the world; clients do nothing here.
	/// </summary>
	public override void OnDelete()
	{
		if (WorldScript.mbIsServer)
		{
			DropCurrentLens();
		}
	}

	/// <summary>
	/// Advances the search by one step. A stroke length of 0, as set by OnUpdateRotation, only
	/// becomes 1. Otherwise it probes the block at mnBeamStrokeLength along mForwards, truncating
	/// each axis to a long, so a forward of (0,0,1) and length 5 probe z+5. An entity records the
	/// target and its distance, a plain solid gives ImpactedWall, and anything else lengthens the
	/// beam until mnBeamMax, after which the state becomes NothingFound.
	/// </summary>
	void SearchForEntity()
	{
		if( mnBeamStrokeLength == 0 )
		{
			mnBeamStrokeLength = 1;
		}
		else
		{
			// If the vector is broken, we're in trouble!
			if( mForwards == Vector3.zero )
			{
				Debug.LogError( mForwards );
				Debug.LogError( "Error, Laser Emitter has mForwards of zero!" + mForwards.magnitude );
			}
			if( mForwards.sqrMagnitude < 1f )
			{
				Debug.LogError( mForwards );
				Debug.LogError( "Error, Laser Emitter has mForwards of length <1!" + mForwards.magnitude );
			}

			// Look this many units away
			long searchX = mnX;
			long searchY = mnY;
			long searchZ = mnZ;

			searchX += (long)( mnBeamStrokeLength * mForwards.x );
			searchY += (long)( mnBeamStrokeLength * mForwards.y );
			searchZ += (long)( mnBeamStrokeLength * mForwards.z );

			// A probe that truncates back onto the emitter's own block is skipped by lengthening
			// the beam.
			if( searchX == mnX && searchY == mnY && searchZ == mnZ )
			{
				Debug.LogError( "Found ourselves at length " + mnBeamStrokeLength + ":" + mForwards);
				mnBeamStrokeLength++;
				return;
			}

			// What are we actually looking at?
			Segment s = AttemptGetSegment( searchX, searchY, searchZ );
			// An unloaded segment leaves the length unchanged, so the same block is tried again on
			// the next call.
			if( s == null )
				return;

			var searchValue = s.GetCube( searchX,searchY,searchZ );
			bool bIsValid = false;

			// Shoot across non-glass solids
			if (CubeHelper.IsCubeSolid(searchValue) && !CubeHelper.IsCubeGlass(searchValue) )
			{
				bIsValid = true;
			}

			// Shoot across solid entities also
			if (CubeHelper.HasEntity(searchValue))
			{
				bIsValid = true;
			}

			if( bIsValid )
			{
				// If it's an entity we could possibly power...
                if (CubeHelper.HasEntity(searchValue))
				{
					ushort eValue = s.GetCubeData( searchX, searchY, searchZ).mValue;
					mConnectedEntityName = TerrainData.GetNameForValue( searchValue, eValue );

					mConnectedEntityDist = mnBeamStrokeLength;

					// This is set directly instead of through SetNewState, so mrStateTimer keeps
					// running.
					meState = eState.FoundEntity;

					 // Remember it
					mEntityX = searchX;
					mEntityY = searchY;
					mEntityZ = searchZ;
				}
				else if (CubeHelper.IsCubeSolid(searchValue))
				{
					// Return the position we hit
					meState = eState.ImpactedWall;
					// Converts world coordinates to Unity space and pulls the point half a block
					// back toward the emitter, which places the effect on the face that was hit.
					mImpactPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity( searchX, searchY, searchZ );
                    // Move to it's relative place
                    mImpactPos -= (mForwards * 0.5f);
				}
			}
			else
			{
				if( mnBeamStrokeLength < mnBeamMax )
				{
					mnBeamStrokeLength++;
				}
				else
				{
					// we don't seem to be pointing at anything useful yet
					SetNewState( eState.NothingFound );
				}
			}
		}
	}


	/// <summary>
	/// Resets mrStateTimer, which times the 5 second NothingFound retry and the 3 second
	/// ImpactedWall retry.
	/// </summary>
	void SetNewState( eState leNewState )
	{
		mrStateTimer = 0f;
		meState = leNewState;
	}

	/// <summary>
	/// Runs the timers first, then the power clamp, then the search, wall and delivery states, and
	/// last the rolling probe of the beam path. The snapshot time is advanced before the division,
	/// so it is above zero even right after a reset. For example, 640 units sent over 20 seconds
	/// gives an average of 32.
	/// </summary>
	public override void LowFrequencyUpdate()
	{
		// * Track our state time
		mrStateTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;

		PowerTransmissionSnapshotTime += LowFrequencyThread.mrPreviousUpdateTimeStep;

		mrTimeSincePowerTransmission += LowFrequencyThread.mrPreviousUpdateTimeStep;

		AveragePowerTransmitted = (float)TotalPowerTransmitted / PowerTransmissionSnapshotTime;

		// Force us to always know the distance to local player properly
        UpdatePlayerDistanceInfo();

		// Caps stored power, for example after a lens change has lowered mrMaxPower.
		if( mrCurrentPower > mrMaxPower )
		{
			mrCurrentPower = mrMaxPower;
		}

		// How full are we?
		mrNormalisedPower = mrCurrentPower / mrMaxPower;
		mrSparePowerCapacity = mrMaxPower - mrCurrentPower;

		//---------------------------
		// Find something to zap
		//---------------------------
		if( meState == eState.NothingFound && mrStateTimer > 5f )
		{
			mnBeamStrokeLength = 1;
			SetNewState( eState.SearchingForEntity );
		}

		if( meState == eState.SearchingForEntity )
		{
			// Extra steps run only while still searching. The server takes 2 steps for TIER1
			// (value 0), 3 for TIER2 (value 1), and 4 for TIER3 (value 2) and for TIER0 (value
			// 99).
			if( WorldScript.mbIsServer )
			{
				// Servers search logic in as many steps as possible
				SearchForEntity();
				SearchForEntity();

				// For basic LPT search for 3
				if (meState == eState.SearchingForEntity && mValue > TIER1)
					SearchForEntity();

				// For advanced LPT search for 4
				if (meState == eState.SearchingForEntity && mValue > TIER2)
					SearchForEntity();
			}
			else
			{
				// On the client we don't do any of the searching, so we can search more steps!
				SearchForEntity();
				SearchForEntity();
				SearchForEntity();
				SearchForEntity();
			}

		}

		// Probes the wall block again. If it is now transparent or holds an entity, the search
		// goes on from the current length. If it is still solid after 3 seconds, the search
		// restarts from length 1.
		if( meState == eState.ImpactedWall )
		{
			// Look this many units away
			long searchX = mnX;
			long searchY = mnY;
			long searchZ = mnZ;

			searchX += (long)( mnBeamStrokeLength * mForwards.x );
			searchY += (long)( mnBeamStrokeLength * mForwards.y );
			searchZ += (long)( mnBeamStrokeLength * mForwards.z );

			// What are we actually looking at?
			Segment s = AttemptGetSegment( searchX, searchY, searchZ );
			if( s == null )
				return;

			var searchValue = s.GetCube( searchX,searchY,searchZ );

			// Is it transparent?
			if( CubeHelper.IsCubeTransparent( searchValue ) || CubeHelper.HasEntity(searchValue) )
			{
				SetNewState( eState.SearchingForEntity );
			}
			else if( mrStateTimer > 3f )
			{
				// Not happy with what we hit, search again
				mnBeamStrokeLength = 1;
				SetNewState( eState.SearchingForEntity );
			}
		}


		//---------------------------
		// Power that which we hit
		//---------------------------
		if( meState == eState.FoundEntity )
		{
			// Adding the delay back instead of setting it keeps the remainder. With a 0.6 delay
			// and a 0.5 step, the tick goes 1, 0.5, 0, -0.5 and then back to 0.1.
			mrPowerTick -= LowFrequencyThread.mrPreviousUpdateTimeStep;

			if( mrPowerTick < 0f )
			{
				mrPowerTick += mrTickDelay;

				// Stored power must be strictly greater than one packet before anything is sent.
				if( mrCurrentPower > mrPowerPacketSize )
				{
					// Find it!
					Segment s = AttemptGetSegment( mEntityX, mEntityY, mEntityZ );
					if( s == null )
						return;

					ushort searchValue = s.GetCube( mEntityX, mEntityY, mEntityZ );

					// An entity that is not a PowerConsumerInterface, or that refuses power, is
					// left alone and the state stays FoundEntity.
					if (CubeHelper.HasEntity(searchValue))
					{
						PowerConsumerInterface p = s.SearchEntity( mEntityX, mEntityY, mEntityZ ) as PowerConsumerInterface;

						if( p != null )
						{
							if( p.WantsPowerFromEntity( this ) )
							{
								// Zap it!
								float zapPower = mrCurrentPower;

								// Limit the max rate at which it can be charged?
								float max = p.GetMaximumDeliveryRate();
								float remainingCap = p.GetRemainingPowerCapacity();

								if( zapPower > max )
									zapPower = max;

								// Limit to packet size
								if( zapPower > mrPowerPacketSize )
									zapPower = mrPowerPacketSize;

								// It can only have as much as it can store
								if( zapPower > remainingCap )
									zapPower = remainingCap;

								if( zapPower > 0 )
								{
									// Power is removed only if the target accepts the whole
									// amount.
									if( p.DeliverPower( zapPower ) )
									{
										// And take it away from us!
										mrCurrentPower -= zapPower;

										mrTimeSincePowerTransmission = 0;
										TotalPowerTransmitted += zapPower;

										// Beam surge
										mrBeamWidth = 1f;

										mnNumTransfers ++;
										MarkDirtyDelayed();
									}
								}
							}
						}
					}
					else
					{
						// Disconnect this entity...
						Debug.LogWarning( "Laser can no longer find an entity - what happened?" );
						mnBeamStrokeLength = 1;
						meState = eState.SearchingForEntity;
					}
				}
			}

		}

		//---------------------------
		// Modify our line
		//---------------------------
		if( meState != eState.NothingFound )
		{
			mnStrokeDist ++;
			mnStrokeDist %= mnBeamStrokeLength;

			// Don't bother checking if the block adjacent blocks, it's about time we moved this thing...
			if( mnStrokeDist >= 1 && mnStrokeDist < mnBeamStrokeLength )
			{
				// Look this many units away
				long searchX = mnX;
				long searchY = mnY;
				long searchZ = mnZ;

				// Deal with rotation
				searchX += (long)( mnStrokeDist * mForwards.x );
				searchY += (long)( mnStrokeDist * mForwards.y );
				searchZ += (long)( mnStrokeDist * mForwards.z );

				// What are we actually looking at?
				Segment s = AttemptGetSegment( searchX, searchY, searchZ );
				if( s == null )
					return;

				ushort searchValue = s.GetCube( searchX,searchY,searchZ );
				bool bIsValid = false;

				// Shoot across non-glass solids
				if (CubeHelper.IsCubeSolid(searchValue) && !CubeHelper.IsCubeGlass(searchValue) )
				{
					bIsValid = true;
				}

				// SHoot across solid entities also
				if ( CubeHelper.HasEntity(searchValue) )
				{
					bIsValid = true;
				}


				if( bIsValid )
				{
					// Return the position we hit
					mImpactPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity( searchX, searchY, searchZ );

					// Blastit back along the line
					mnBeamStrokeLength = mnStrokeDist - 1;

					meState = eState.SearchingForEntity;
				}
			}
		}
	}


	/// <summary>
	/// Drops every cached scene reference so that UnityUpdate links them again once the object
	/// exists.
	/// </summary>
	public override void UnitySuspended()
	{
		mbLinkedToGO = false;
		mRotCont = null;
		ImpactLight = null;
		TransmissionLight = null;
		Beam = null;
		BeamImpact = null;
		EmitterObject = null;
	}


	/// <summary>
	/// Links the child objects on the first frame that has a GameObject and forces a beam update on
	/// that frame. After that it handles LOD, lights within 32 units, beam culling, beam length or
	/// width animation, and the pending impact burst.
	/// </summary>
	public override void UnityUpdate()
	{
		mnUpdates++;

		bool bForceUpdate = false;

		#region GameObject Wrapper Linking To THE Parents Game Object
		if( mbLinkedToGO == false )
		{
			if( mWrapper == null || !mWrapper.mbHasGameObject )
			{
				return;
			}

			if( mWrapper.mGameObjectList == null )
			{
				Debug.LogError( "Ore Extractor missing game object #0?" );
			}
			if( mWrapper.mGameObjectList[ 0 ].gameObject == null )
			{
				Debug.LogError( "Ore Extractor missing game object #0 (GO)?" );
			}

			// Lights
			ImpactLight =  mWrapper.mGameObjectList[0].gameObject.transform.Search("Laser Impact").GetComponent<Light>();
			TransmissionLight =  mWrapper.mGameObjectList[0].gameObject.transform.Search("TransmissionLight").GetComponent<Light>();

			// Laser
			Transform beamTransform;
			beamTransform =  mWrapper.mGameObjectList[0].gameObject.transform.Search( "Laser" );
			if( beamTransform == null )
			{
				Debug.LogError("Laser emitter can't find Trans-form!");
			}
			Beam = beamTransform.gameObject;

			if( Beam == null )
			{
				Debug.LogError("Laser emitter can't find La-ser!");
			}

			// Impact glow
			BeamImpact = mWrapper.mGameObjectList[0].gameObject.transform.Search("Laser Impact").gameObject;
			if( BeamImpact == null )
			{
				Debug.LogError("Laser emitter can't find Beam Impact!");
			}

			// Emitter pointy bit...
			EmitterObject =  mWrapper.mGameObjectList[0].gameObject.transform.Search("Laser_Emitter").gameObject;

			mbLinkedToGO = true;
			bForceUpdate = true;
		}
		#endregion

		ConfigLOD();

		// Light in distance
        if (mDistanceToPlayer < 32f)
		{
			TransmissionLight.enabled = true;
			ImpactLight.enabled = true;
		}
		else
		{
			TransmissionLight.enabled = false;
			ImpactLight.enabled = false;
		}

		// * Don't show a beam if it's outside of a viewport - useful since this is a line
		bool beamVisible = true;

		//-------------------
        // Off Screen?
		if( mVectorToPlayer.y > 128f  ||  mVectorToPlayer.y < -128f )
			beamVisible = false;

		// When the emitter's segment is out of view, the target segment and a midpoint segment are
		// checked as well. The beam is hidden only if both are out of view or either is not
		// loaded. For z values of 100 and 140, the midpoint z is 50 + 70 = 120.
		if (meState == eState.FoundEntity && mSegment.mbOutOfView)
		{
			// Check this segment, and the segment halfway between the emitter and the source
			Segment s = AttemptGetSegment( mEntityX, mEntityY, mEntityZ );
            Segment s2 = AttemptGetSegment(mEntityX / 2 + mnX / 2, mEntityY / 2 + mnY / 2, mEntityZ / 2 + mnZ / 2);

            // on error cull beam for safety
            if (s == null || s2 == null)
                beamVisible = false;
            else if (s.mbOutOfView && s2.mbOutOfView)
                beamVisible = false;
		}

		if( beamVisible != Beam.activeSelf )
		{
			Beam.SetActive( beamVisible );
		}

		// A shorter beam, or one within 0.1 of the target length, snaps to the target. A longer
		// one grows by dif * deltaTime * (mValue + 8); with mValue 0, a gap of 10 and a 0.02 step,
		// that is 1.6 per frame.
		if( mrVisualBeamLength != mnBeamStrokeLength || bForceUpdate )
		{
			float dif = mnBeamStrokeLength - mrVisualBeamLength;
			// Speed up beam teleport if at distance
			if (dif < 0.1f )
			{
				mrVisualBeamLength = mnBeamStrokeLength;
			}
			else
			{
				mrVisualBeamLength += dif * Time.deltaTime * ( mValue + 8 );
			}

			// The beam mesh is scaled along its local x axis, and the impact glow is moved to its
			// far end.
			float length = mrVisualBeamLength - 1f;
			Beam.transform.localScale = new Vector3( length, 1f, 1f );
			BeamImpact.transform.position = Beam.transform.position + ( mForwards * length );
		}
		else
		{
			// Within 68 units the impact glow flickers between 0.4 and 0.8 while it is hitting
			// something, and shrinks to 0.15 otherwise.
			if( mDistanceToPlayer < 68f )
			{
				if( meState == eState.ImpactedWall || meState == eState.FoundEntity )
				{
					float strength = UnityEngine.Random.Range( 0.4f, 0.8f );
					BeamImpact.transform.localScale = new Vector3( strength, strength, strength );
				}
				else
				{
					BeamImpact.transform.localScale = new Vector3( 0.15f, 0.15f, 0.15f );
				}
			}

			float length = mrVisualBeamLength - 1f;
			Beam.transform.localScale = new Vector3( length, mrBeamWidth, mrBeamWidth );

			ImpactLight.intensity = mrBeamWidth * 2f;

			// The width decays from the surge value of 1 to the 0.1 floor in about 30 frames
			// (0.925^30 is about 0.096), and at the floor the impact light is switched off.
			mrBeamWidth *= 0.925f;
			if( mrBeamWidth < 0.1f )
			{
				ImpactLight.gameObject.SetActive( false );
				mrBeamWidth = 0.1f;
			}
			else
			{
				ImpactLight.gameObject.SetActive( true );
			}
		}

		// The half-block offset moves the burst to the centre of the block before the sentinel is
		// restored.
		if( mImpactPos.x != -999 )
		{
			// Why are all these sprites a slightly different scale?
			mImpactPos.x += 0.5f;
			mImpactPos.y += 0.5f;
			mImpactPos.z += 0.5f;

			SurvivalParticleManager.instance.LPTImpactFailEffect.transform.position = mImpactPos;
			SurvivalParticleManager.instance.LPTImpactFailEffect.Emit( 50 );

			mImpactPos.x = -999;
		}

	}

	/// <summary>
	/// The emitter counts as hidden when it is behind the player beyond 4 units, in an out-of-view
	/// segment, or more than 96 units away. Because this runs only when the value changes, the old
	/// flag is the opposite of the new one, so the emitter object is active exactly when it is not
	/// hidden.
	/// </summary>
	void ConfigLOD()
	{
		bool bIsBehindPlayer = false;

		if( mDotWithPlayerForwards < 0f && mDistanceToPlayer > 4f ) 
			bIsBehindPlayer = true;
		if (mSegment.mbOutOfView) 
			bIsBehindPlayer = true;
		if( mDistanceToPlayer > 96f ) 
			bIsBehindPlayer = true;

		if( bIsBehindPlayer != mbIsBehindPlayer )
		{
			EmitterObject.SetActive( mbIsBehindPlayer );

			mbIsBehindPlayer = bIsBehindPlayer;
		}
	}

	/// <summary>
	/// Recomputes the beam direction and restarts the search; SearchForEntity turns the length of 0
	/// into 1.
	/// </summary>
	public override void OnUpdateRotation( byte newFlags )
	{
		base.OnUpdateRotation( newFlags );

		mFlags = newFlags;

		mForwards = SegmentCustomRenderer.GetRotationQuaternion( mFlags ) * Vector3.forward;
		mForwards.Normalize();

		mnBeamStrokeLength = 0;
		meState = eState.SearchingForEntity;
	}

	/// <summary>
	/// The mode is read by WantsPowerFromEntity when other entities offer power to this
	/// transmitter.
	/// </summary>
	public void ToggleWaitForBattery()
	{
		mbWaitForAttachedBatteryToBeFull = !mbWaitForAttachedBatteryToBeFull;
		MarkDirtyDelayed();
	}

	public void SetWaitForBattery( bool newMode )
	{
		mbWaitForAttachedBatteryToBeFull = newMode;
		MarkDirtyDelayed();
	}

	public string GetModeLabel()
	{
		if( mbWaitForAttachedBatteryToBeFull )
		{
			return "Wait for full Battery";
		}
		else
		{
			return "Fire constantly";
		}
	}

	/// <summary>
	/// The 0.2 floor avoids dividing by a zero tick delay. TIER3 with no lens reports 64 / 0.2 =
	/// 320 per second.
	/// </summary>
	public float GetTransferRatePerSecond()
	{
		float rate = Mathf.Max( 0.2f, mrTickDelay );

		return mrPowerPacketSize / rate;
	}

    /// <summary>
    /// Returns -1 when no lens is fitted.
    /// </summary>
    public int GetLensID()
    {
        if (mnLensTier > 0)
        {
            return LENS_ITEM_START + mnLensTier;
        }

        return -1;
    }


    /// <summary>
    /// Drops the lens at the emitter's own block. Only mnLensTier is cleared here; packet size and
    /// capacity keep their values until SetLensTier runs.
    /// </summary>
    public void DropCurrentLens()
    {
        // Drop old lens into the world
		if( mnLensTier > 0 )
		{
			ItemBase lensItem = ItemManager.SpawnItem( GetLensID() );
			ItemManager.instance.DropItem( lensItem, mnX, mnY, mnZ, Vector3.zero );
		}
		mnLensTier = 0;
		MarkDirtyDelayed();
    }

    /// <summary>
    /// Spawns a new item for the fitted lens without removing the lens.
    /// </summary>
    public ItemBase GetLens()
    {
        if (mnLensTier > 0)
        {
            return ItemManager.SpawnItem(GetLensID());
        }

        return null;
    }

    

    /// <summary>
    /// Accepts item IDs strictly between 3004 and 3014, which are tiers 1 to 9, and rejects the
    /// tier already fitted.
    /// </summary>
    public bool IsValidLens(ItemBase newLensItem)
    {
        if (newLensItem.mnItemID <= LENS_ITEM_START || newLensItem.mnItemID >= LENS_ITEM_START + 10)
        {
            // This isn't a Lens at all
            return false;
        }
        else if (mnLensTier == newLensItem.mnItemID - LENS_ITEM_START)
        {
            // This lens is already in the LPT
            return false;
        }

        return true;
    }

	/// <summary>
	/// Only the local player can upgrade. The inventory is scanned from tier LENS_TIERS down and
	/// the lens with the highest multiplier is picked, not the highest tier; with tiers 7 and 4
	/// held, tier 4 wins because 0.9 &gt; 0.25. A swap happens only if that beats the fitted lens:
	/// one lens is taken from the inventory, the old one is dropped, and the averages are reset.
	/// </summary>
	public bool AttemptUpgradeLens( Player player)
	{
		if( player != WorldScript.mLocalPlayer )
			return false;

		int maxTierInInventory = 0;
		float bestTierPower = -1;
		for( int i=LENS_TIERS; i>0; i-- )
		{
			int itemIndex = LENS_ITEM_START + i;
			if( player.mInventory.GetItemCount( itemIndex ) > 0 )
			{
				// Is this a better lens?
				if( GetMultiplier(itemIndex - LENS_ITEM_START) > bestTierPower )
				{
					maxTierInInventory = i;
					bestTierPower = GetMultiplier(itemIndex - LENS_ITEM_START);
				}
			}
		}

		float currentPower = GetMultiplier(mnLensTier);
		if( currentPower < bestTierPower )
		{
			player.mInventory.RemoveItem( LENS_ITEM_START + maxTierInInventory, 1 );

			DropCurrentLens();
			SetLensTier( maxTierInInventory );

			TotalPowerTransmitted = 0;
			PowerTransmissionSnapshotTime = 0;

			MarkDirtyDelayed();

			Debug.LogWarning( "AutoUpgraded Lens to " + maxTierInInventory );
			return true;
		}

		return false;
	}

	/// <summary>
	/// Converts an item ID to a tier, so 3006 becomes tier 2.
	/// </summary>
	public void NetworkUpgradeLens( int lensID )
    {
		// A lensID of 0 or less means no lens.
		int newTier = 0;
		if (lensID > 0)
		{
			newTier = lensID - LENS_ITEM_START;
		}

		SetLensTier(newTier);
	}

	/// <summary>
	/// A null item removes the lens without dropping it into the world. An invalid item throws. A
	/// valid swap keeps the running averages.
	/// </summary>
	public void SwapLens(ItemBase newLensItem)
    {
        if( newLensItem == null )
        {
            SetLensTier( 0 );
			TotalPowerTransmitted = 0;
			PowerTransmissionSnapshotTime = 0;
			MarkDirtyDelayed();
			Debug.LogWarning( "Swapped Lens for no Lens" );
			return;
        }

        if (!IsValidLens(newLensItem))
        {
            throw new AssertException("Tried to set lens to invalid lens item: " + newLensItem.mnItemID);
        }

        int newTier = newLensItem.mnItemID - LENS_ITEM_START;
		Debug.LogWarning( "SwapLens Lens to " + newTier );

		SetLensTier( newTier );
		MarkDirtyDelayed();
    }

    /// <summary>
    /// Gives the fractional bonus for a lens tier. Tier 0 and unlisted tiers give 0, and tiers
    /// outside 0 to 9 also log an error.
    /// </summary>
    float GetMultiplier(int tier)
    {
        float rv = 0;

        switch (tier)
        {
            case 1: { rv += 0.15f; break;}
            case 2: { rv += 0.30f; break; }
            case 3: { rv += 0.5f; break;}
            case 4: { rv += 0.9f; break; }
            case 5: { rv += 1.5f; break; }
            case 6: { rv += 2.0f; break; }

            // Bonuses
            case 7: { rv += 0.25f; break; }
            case 8: { rv += 1.0f; break; }
            case 9: { rv += 2.5f; break; }
        }

		if( tier > 9 || tier < 0 )
		{
			Debug.LogError( "Error, requested tier " + tier + " for LPT, but no clue what that is - did you pass in an item and not a tier?" );
		}

        return rv;
    }

    /// <summary>
    /// Rebuilds stats from the base values. For TIER2 with lens tier 5, the packet is 24 * 2.5 = 60
    /// and capacity is 192 + 192 * 2.5 = 672. Because fStatMod is at least 1, capacity is always at
    /// least double its base.
    /// </summary>
    void SetLensTier( int tier )
    {
        mnLensTier = tier;

        SetPacketSize();

        // Lens bonus / 100%
        float fStatMod = 1f;
        fStatMod += GetMultiplier(mnLensTier);

		// Meter output bonus
		mrPowerPacketSize *= fStatMod;

        SetMaxPower();
		// Reserve Power Bonus
		mrMaxPower += mrMaxPower * fStatMod;

		MarkDirtyDelayed();
    }

	public override bool ShouldSave()
	{
		return true;
	}

	public override int GetVersion()
	{
		return ENTITY_VERSION;
	}

	/// <summary>
	/// The layout is a float for power, a bool for the mode, an int for the lens tier, an int for
	/// the battery tier and four zero floats. Read must consume them in the same order.
	/// </summary>
	public override void Write( BinaryWriter writer )
	{
		// Power Amount
		writer.Write( mrCurrentPower );

		// Wait for battery to be full
		writer.Write( mbWaitForAttachedBatteryToBeFull );

		// Lens Tier
		writer.Write( mnLensTier );

		// Battery Tier
		writer.Write( mnBatteryTier );

		// Power Counters
		float unusedPowerFloat = 0;
		writer.Write(unusedPowerFloat);
		writer.Write(unusedPowerFloat);
		writer.Write(unusedPowerFloat);
		unusedPowerFloat = 0f;
		writer.Write( unusedPowerFloat );

	}

	/// <summary>
	/// Reads the fields in Write's order and discards the four trailing floats. A lens tier outside
	/// 0 to 9 is replaced with 0. SetLensTier runs before the clamp, so power is capped against the
	/// restored capacity.
	/// </summary>
	public override void Read( BinaryReader reader, int entityVersion )
	{
        mrCurrentPower = reader.ReadSingle();

		mbWaitForAttachedBatteryToBeFull = reader.ReadBoolean();

		mnLensTier = reader.ReadInt32();

		mnBatteryTier = reader.ReadInt32();

		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();

		// Discard any unexpected lens data
		if (mnLensTier < 0 || mnLensTier >= LENS_TIERS)
		{
			mnLensTier = 0;
		}

		SetLensTier(mnLensTier);


		if (mrCurrentPower > mrMaxPower)
		{
			mrCurrentPower = mrMaxPower;
		}

		// How full are we?
		mrNormalisedPower = mrCurrentPower / mrMaxPower;
		mrSparePowerCapacity = mrMaxPower - mrCurrentPower;

		mrVisualBeamLength = mnBeamStrokeLength;
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}


	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower - mrCurrentPower;
	}


	/// <summary>
	/// Other senders may deliver up to 15 of this transmitter's packets at once.
	/// </summary>
	public float GetMaximumDeliveryRate()
	{
		return mrPowerPacketSize * 15;
	}

	public float GetMaxPower()
	{
		return mrMaxPower;
	}


	/// <summary>
	/// All or nothing: an amount above free capacity is refused entirely, and nothing is stored.
	/// </summary>
	public bool DeliverPower(float amount)
	{
		if( amount > GetRemainingPowerCapacity() )
		{
			return false;
		}

		mrCurrentPower += amount;

		MarkDirtyDelayed();

		return true;
	}

	/// <summary>
	/// In wait mode, power from a storage block, or from a T4 or T5 battery's linked centre, is
	/// accepted only when that battery is at least 90% full. Any other sender is always accepted.
	/// </summary>
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		if( !mbWaitForAttachedBatteryToBeFull )
			return true;

		PowerStorageBlock p = entity as PowerStorageBlock;

		// This LPT is linked to a battery - how full is it?

		if( p != null )
		{
			return (( p.mrCurrentPower / p.mrMaxPower ) >= 0.9f);
		}

		if( entity.mType == eSegmentEntity.PowerStorageBlock_T4 )
		{
			T4_Battery bat = entity as T4_Battery;

			if (bat.mLinkedCenter != null)
			{
				bat = bat.mLinkedCenter;
			}
			
			if( bat != null )
			{
				return ((bat.mrCurrentPower / bat.mrMaxPower) >= 0.9f);
			}
		}

		if( entity.mType == eSegmentEntity.PowerStorageBlock_T5 )
		{
			T5_Battery bat = entity as T5_Battery;

			if (bat.mLinkedCenter != null)
			{
				bat = bat.mLinkedCenter;
			}
			
			if( bat != null )
			{
				return ((bat.mrCurrentPower / bat.mrMaxPower) >= 0.9f);
			}
		}
	
    	return true;
	}

    /// <summary>
    /// The base object is added first and the beam second, which fixes the indices 0 and 1 that
    /// HolobaseUpdate reads.
    /// </summary>
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters entityCreationParameters
            = new HolobaseEntityCreationParameters(this);
        entityCreationParameters.RequiresUpdates = true;

        //Here we specify the visualisations and which parts should have their colours updated
        //and the scales updated. The colours of things that aren't specified here won't change after they
        //are created. Usually the correct thing is the first parameter in an added visualisation
        //(i.e. the most base part of the object)
        HolobaseVisualisationParameters basicVisualisation
            = entityCreationParameters.AddVisualisation(holobase.LPT);

        HolobaseVisualisationParameters secondaryVisualisation
            = entityCreationParameters.AddVisualisation("Laser Emitter Laser", holobase.mPreviewCube);//may not exist


        //Last of all call CreateHolobaseEntity on holobase with all this information and store the result
        //this is then passed back into HolobaseUpdate
        return holobase.CreateHolobaseEntity(entityCreationParameters);
    }
    /// <summary>
    /// Points the beam along mForwards and places it halfway along, so a length of 10 facing
    /// (1,0,0) is centred 5 units out and scaled to 10 on z. A connected beam widens for 0.1
    /// seconds after each packet and is otherwise coloured by mValue 0 to 2. An unconnected beam
    /// alternates red and black every 30 Unity updates.
    /// </summary>
    public override void HolobaseUpdate(Holobase holobase, HoloMachineEntity holoMachineEntity)
    {
        GameObject basicVisualisation = holoMachineEntity.VisualisationObjects[0];
        GameObject secondaryVisualisation = holoMachineEntity.VisualisationObjects[1];

        if (secondaryVisualisation == null)
        {
            Debug.LogError("Holobase laser missing 2ndary object");
            return;
        }


        Vector3 forward = ( mForwards * mnBeamStrokeLength ) / 2f;
        secondaryVisualisation.transform.forward = forward;
        secondaryVisualisation.transform.position = basicVisualisation.transform.position + forward;


        float laserWidth = 0.1f;
		if (meState == eState.FoundEntity)
		{
			//is the power pulse going
			if (mrTimeSincePowerTransmission < 0.1f)
			{
				laserWidth = 0.25f; //make it wider!
			}
			else
			{
				//show different coloured beams depending on the tier
				if (mValue == 0)
				{
					holobase.SetColour(secondaryVisualisation, Color.green);
				}

				if (mValue == 1)
				{
					holobase.SetColour(secondaryVisualisation, Color.blue);
				}

				if (mValue == 2)
				{
					holobase.SetColour(secondaryVisualisation, Color.magenta);
				}
			}
		}
		else if (mnUpdates % 60 < 30) //when it's not connected to anything the beam flashes red
		{
			holobase.SetColour(secondaryVisualisation, new Color(1f, 0, 0));
		}
		else
		{
			//make the thing black
			holobase.SetColour(secondaryVisualisation, new Color(0, 0, 0));
		}

		secondaryVisualisation.transform.localScale = new Vector3(laserWidth, laserWidth, mnBeamStrokeLength);
    }
}
