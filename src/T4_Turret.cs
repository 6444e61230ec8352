/*
 * Turns a 3x3x3 cube of machine placement blocks into one turret machine and keeps its 27 blocks
 * in step. CheckForCompletedMachine looks around the last placed block, and BuildMultiBlockMachine
 * swaps the blocks for turret cubes. The one marked CENTER_VALUE becomes the centre: it links the
 * others on low-frequency updates, owns the power store and save data, and is the only block that
 * spawns a visual. The other blocks pass power calls to their linked centre. Deleting any linked
 * block makes the centre turn every remaining block back into a placement block.
 */
using System.Collections.Generic;
using UnityEngine;

public class T4_Turret : MachineEntity, PowerConsumerInterface
{
	public T4_Turret (Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base (eSegmentEntity.Turret_T4, SpawnableObjectEnum.Turret_T4, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		// Every block waits for a centre to link it. The centre block goes straight to
		// ReacquiringLink and asks for low-frequency updates, so LinkMultiBlockMachine runs on its
		// next update.
		mMBMState = MBMState.WaitingForLink;
		if (lValue == CENTER_VALUE)
		{
			mbIsCenter = true;
			mMBMState = MBMState.ReacquiringLink;
			RequestLowFrequencyUpdates ();
			mbNeedsUnityUpdate = true;
		}
	}

	static int MB_X = 3;
	static int MB_Y = 3;
	static int MB_Z = 3;
	/// <summary>
	/// Integer division makes an odd size symmetric: for 3 the offsets run from -1 to 1. An even
	/// size such as 4 would give -2..2, which is 5 wide; CheckForCompletedMachine logs that as
	/// misconfigured.
	/// </summary>
	static int MB_MIN_X = -( MB_X/2 );
	static int MB_MIN_Y = -( MB_Y/2 );
	static int MB_MIN_Z = -( MB_Z/2 );
	static int MB_MAX_X = -MB_MIN_X;
	static int MB_MAX_Y = -MB_MIN_Y;
	static int MB_MAX_Z = -MB_MIN_Z;
	/// <summary>
	/// The outer range (2 for a size of 3) covers every cube that could belong to some 3x3x3 box
	/// containing the starting block.
	/// </summary>
	static int MB_OUTER_X = MB_MAX_X * 2;
	static int MB_OUTER_Y = MB_MAX_Y * 2;
	static int MB_OUTER_Z = MB_MAX_Z * 2;

	/// <summary>
	/// Walks all 27 offsets around the centre and turns each turret cube back into a placement
	/// block. If a segment is not ready, it stops, sets Delinking and asks for another
	/// low-frequency update. The retry calls this again with null, and blocks already reverted no
	/// longer match CUBE_TYPE, so they are skipped.
	/// </summary>
	void DeconstructMachineFromCentre( T4_Turret deletedBlock )
	{
		Debug.LogWarning ( "Deconstructing T4_TURRET into placement blocks" );
		for( int y = MB_MIN_Y; y <= MB_MAX_Y; ++y )
		{
			for( int z = MB_MIN_Z; z <= MB_MAX_Z; ++z )
			{
				for( int x = MB_MIN_X; x <= MB_MAX_X; ++x )
				{
					long wx = mnX + x;
					long wy = mnY + y;
					long wz = mnZ + z;

					if (x == 0 && y == 0 && z == 0)
					{
						continue;
					}

					// The block being deleted is skipped because its own deletion is already in
					// progress.
					if (deletedBlock != null && wx == deletedBlock.mnX && wy == deletedBlock.mnY && wz == deletedBlock.mnZ)
					{
						continue;
					}

					Segment segment = WorldScript.instance.GetSegment (wx, wy, wz);
					if (segment == null || segment.mbInitialGenerationComplete == false || segment.mbDestroyed == true)
					{
						mMBMState = MBMState.Delinking;
						RequestLowFrequencyUpdates ();
						return;
					}

					ushort type = segment.GetCube (wx, wy, wz);
					if (type == CUBE_TYPE)
					{
						T4_Turret entity = segment.FetchEntity (eSegmentEntity.Turret_T4, wx, wy, wz) as T4_Turret;
						if (entity == null)
						{
							Debug.LogWarning ( "Failed to refind a T4_TURRET entity? wut?" );
							continue;
						}

						entity.DeconstructSingleBlock();
					}
				}
			}
		}

		// We need to deconstruct ourselves last since the outer loops
		// check to see if we have didn't fail to deconstruct
		if (this != deletedBlock)
		{
			// When the centre itself is the deleted block it is not rebuilt. On a retry with null,
			// this is never equal to deletedBlock, so the centre is reverted last.
			DeconstructSingleBlock();
		}
	}

	void DeconstructSingleBlock()
	{
		// State goes to Delinked before the cube is replaced. If OnDelete then runs for this
		// block, it neither drops an item, starts another deconstruction nor logs a warning.
		mMBMState = MBMState.Delinked;
		WorldScript.instance.BuildFromEntity (mSegment, mnX, mnY, mnZ, 600, PLACEMENT_VALUE);
	}

	/// <summary>
	/// Runs on the centre while it is in ReacquiringLink. An unloaded segment or a missing entity
	/// ends the pass early and leaves the state unchanged, so the next low-frequency update tries
	/// again. Only a full pass reaches ContructionFinished, which sets Linked and stops the
	/// retries.
	/// </summary>
	void LinkMultiBlockMachine()
	{
		for( int y = MB_MIN_Y; y <= MB_MAX_Y; ++y )
		{
			for( int z = MB_MIN_Z; z <= MB_MAX_Z; ++z )
			{
				for( int x = MB_MIN_X; x <= MB_MAX_X; ++x )
				{
					long wx = mnX + x;
					long wy = mnY + y;
					long wz = mnZ + z;

					if (x == 0 && y == 0 && z == 0)
					{
						continue;
					}

					Segment segment = AttemptGetSegment (wx, wy, wz);
					if (segment == null)
					{
						return;
					}

					ushort type = segment.GetCube (wx, wy, wz);
					if (type == CUBE_TYPE)
					{
						T4_Turret entity = segment.FetchEntity (eSegmentEntity.Turret_T4, wx, wy, wz) as T4_Turret;
						if (entity == null)
						{
							return;
						}

						// Blocks already linked to this centre are left alone, so repeated passes
						// don't refresh them again.
						if(entity.mMBMState == MBMState.Linked && entity.mLinkedCenter == this)
						{
							continue;
						}

						entity.mMBMState = MBMState.Linked;
						entity.AttachToCentreBlock (this);
					}
					else
					{
						Debug.LogWarning ( "Found badly formed T4_TURRET?" );
					}
				}
			}
		}
		Debug.Log ( "T4_TURRET successfully linked to all sides!" );
		
		ContructionFinished ();
		DropExtraSegments (null);
	}

	void ContructionFinished ()
	{
		FriendlyState = "T4_TURRET Constructed!";
		// Linked is the state LowFrequencyUpdate does not act on, so the centre stops relinking
		// once this runs.
		mMBMState = MBMState.Linked;
		mSegment.RequestRegenerateGraphics ();
		MarkDirtyDelayed ();
	}

	void AttachToCentreBlock( T4_Turret centerBlock )
	{
		if (centerBlock == null)
		{
			Debug.LogError ( "Error, can't set side - requested centre is null!" );
		}

		mMBMState = MBMState.Linked;

		// The graphics refresh and dirty mark happen only when the stored link X differs from the
		// centre's X.
		if( mLinkX != centerBlock.mnX )
		{
			MarkDirtyDelayed();
			mSegment.RequestRegenerateGraphics();
		}

		mLinkedCenter = centerBlock;
		mLinkX = centerBlock.mnX;
		mLinkY = centerBlock.mnY;
		mLinkZ = centerBlock.mnZ;
	}	

	/// <summary>
	/// Counts how many consecutive placement blocks lie in the (x,y,z) direction from the start,
	/// not counting the start and stopping after 100. For example, a start in the middle of a row
	/// of three gives 1 toward -X and 1 toward +X.
	/// </summary>
	static int GetExtents( int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum )
	{
		long checkX = lastX;
		long checkY = lastY;
		long checkZ = lastZ;

		int distance = 0;
		for( int i = 0; i < 100; ++i )
		{
			checkX += x;
			checkY += y;
			checkZ += z;
			if( IsCubeThisMachine( checkX, checkY, checkZ, frustrum ) )
			{
				distance++;
			}
			else
			{
				break;
			}
		}

		return distance;
	}

	static bool IsCubeThisMachine( long checkX, long checkY, long checkZ, WorldFrustrum frustrum )
	{
		// A cube in a segment that is missing, still generating or destroyed counts as not part of
		// the machine.
		Segment checkSegment = frustrum.GetSegment( checkX, checkY, checkZ );
		if (checkSegment == null || checkSegment.mbInitialGenerationComplete == false || checkSegment.mbDestroyed == true)
		{
			return false;
		}
		ushort cube = checkSegment.GetCube (checkX , checkY , checkZ );
		if (cube != eCubeTypes.MachinePlacementBlock)
		{
			return false;
		}
		ushort value = checkSegment.GetCubeData (checkX , checkY , checkZ ).mValue;
		if (value != PLACEMENT_VALUE)
		{
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// Runs after a block is placed at (lastX,lastY,lastZ). It builds the machine only when exactly
	/// one 3x3x3 box of placement blocks with value 9 contains that block.
	/// </summary>
	public static void CheckForCompletedMachine( WorldFrustrum frustrum, long lastX, long lastY, long lastZ )
	{
		if (-1 * MB_MIN_X + MB_MAX_X + 1 != MB_X)
		{
			Debug.LogError ( "Error, X is configured wrongly" );
		}
		if (-1 * MB_MIN_Y + MB_MAX_Y + 1 != MB_Y)
		{
			Debug.LogError ( "Error, Y is configured wrongly" );
		}
		if (-1 * MB_MIN_Z + MB_MAX_Z + 1 != MB_Z)
		{
			Debug.LogError ( "Error, Z is configured wrongly" );
		}

		// Get extents of X
		int xLength = 0;
		xLength += GetExtents (-1, 0, 0, lastX, lastY ,lastZ, frustrum);
		xLength += GetExtents (1, 0, 0, lastX, lastY ,lastZ, frustrum );
		// The two directions plus the start block give the span. With one neighbour on each side,
		// that is 1 + 1 + 1 = 3, which is just enough.
		xLength += 1;
		if (MB_X > xLength)
		{
			Debug.LogWarning ( "T4_TURRET isn't big enough along X(" + xLength + ")" );
			return;
		}

		// Get extents of Y
		int yLength = 0;
		yLength += GetExtents (0, -1, 0, lastX, lastY ,lastZ, frustrum);
		yLength += GetExtents (0, 1, 0, lastX, lastY ,lastZ, frustrum);
		yLength += 1;
		if (MB_Y > yLength)
		{
			Debug.LogWarning ( "T4_TURRET isn't big enough along Y(" + yLength + ")" );
			return;
		}

		// Get extents of Z
		int zLength = 0;
		zLength += GetExtents (0, 0, -1, lastX, lastY ,lastZ, frustrum);
		zLength += GetExtents (0, 0, 1, lastX, lastY ,lastZ, frustrum);
		zLength += 1;
		if (MB_Z > zLength)
		{
			Debug.LogWarning ( "T4_TURRET isn't big enough along Z(" + zLength + ")" );
			return;
		}

		Debug.LogWarning ( "T4_TURRET is detecting test span of " + xLength + ":" + yLength + ":" + zLength );

		// Search for Machine Bounds
		bool[,,] validPositions = new bool[MB_X, MB_Y, MB_Z];
		for( int y = MB_MIN_Y; y <= MB_MAX_Y; ++y )
		{
			for( int z = MB_MIN_Z; z <= MB_MAX_Z; ++z )
			{
				for( int x = MB_MIN_X; x <= MB_MAX_X; ++x )
				{
					validPositions[x + MB_MAX_X, y + MB_MAX_Y, z + MB_MAX_Z] = true;
				}
			}
		}

		for( int y = -MB_OUTER_Y; y <= MB_OUTER_Y; ++y )
		{
			for( int z = -MB_OUTER_Z; z <= MB_OUTER_Z; ++z )
			{
				for( int x = -MB_OUTER_X; x <= MB_OUTER_X; ++x )
				{
					if (x == 0 && y == 0 && z == 0)
					{
						continue;
					}

					Segment cubeSegment = frustrum.GetSegment( lastX + x, lastY + y, lastZ + z );
					if (cubeSegment == null || cubeSegment.mbInitialGenerationComplete == false || cubeSegment.mbDestroyed == true)
					{
						// Any unloaded or unready segment in the 5x5x5 scan abandons the whole
						// check.
						return;
					}
					ushort cube = cubeSegment.GetCube (lastX + x, lastY + y, lastZ + z);
					bool isTurretPart = false;
					if (cube == eCubeTypes.MachinePlacementBlock)
					{
						ushort value = cubeSegment.GetCubeData (lastX + x, lastY + y, lastZ + z).mValue;
						if (value == PLACEMENT_VALUE)
						{
							isTurretPart = true;
						}
					}
					
					if (isTurretPart == false)
					{
						// We've got a hole in the machine bounds - invalidate that bit
						for( int i = MB_MIN_Y; i <= MB_MAX_Y; ++i )
						{
							for( int j = MB_MIN_Z; j <= MB_MAX_Z; ++j )
							{
								for( int k = MB_MIN_X; k <= MB_MAX_X; ++k )
								{
									int offX = x + k;
									int offY = y + i;
									int offZ = z + j;

									if( offX < MB_MIN_X || offX > MB_MAX_X || offY < MB_MIN_Y || offY > MB_MAX_Y || offZ < MB_MIN_Z || offZ > MB_MAX_Z )
									{
										// Ignore this to prevent out of bounds
										continue;
									}

									validPositions[offX + MB_MAX_X, offY + MB_MAX_Y, offZ + MB_MAX_Z] = false;
								}
							}
						}
					}
				}
			}
		}

		int validPositionCount = 0;
		for( int y = MB_MIN_Y; y <= MB_MAX_Y; ++y )
		{
			for( int z = MB_MIN_Z; z <= MB_MAX_Z; ++z )
			{
				for( int x = MB_MIN_X; x <= MB_MAX_X; ++x )
				{
					if( validPositions[x + MB_MAX_X, y + MB_MAX_Y, z + MB_MAX_Z] )
					{
						validPositionCount++;
					}
				}
			}
		}

		// More than one surviving centre means the placement blocks allow several 3x3x3 boxes.
		// That is ambiguous, so nothing is built.
		if (validPositionCount > 1)
		{
			Debug.LogWarning ( "Warning, OE has too many valid positions (" + validPositionCount + ")" );
			return;
		}
		else if (validPositionCount == 0)
		{
			return;
		}

		// Valid position found - so find it
		for( int y = MB_MIN_Y; y <= MB_MAX_Y; ++y )
		{
			for( int z = MB_MIN_Z; z <= MB_MAX_Z; ++z )
			{
				for( int x = MB_MIN_X; x <= MB_MAX_X; ++x )
				{
					if( validPositions[x + MB_MAX_X, y + MB_MAX_Y, z + MB_MAX_Z] )
					{
						if (BuildMultiBlockMachine( frustrum, lastX + x, lastY + y, lastZ + z ))
						{
							return;
						}
						else
						{
							Debug.LogError ( "Error, failed to build T4_TURRET due to bad segment?" );
						}
					}
				}
			}
		}

		if (validPositionCount != 0)
		{
			Debug.LogError ( "Error, thought we found a valid position, but failed to build the T4_TURRET?" );
		}
	}

	public static bool BuildMultiBlockMachine( WorldFrustrum frustrum, long centerX, long centerY, long centerZ )
	{
		// Each segment touched gets BeginProcessing once, tracked by the set. The finally block
		// ends processing on all of them and kicks the node worker thread, even if building
		// throws.
		HashSet<Segment> changedSegments = new HashSet<Segment>();
		bool result = true;
		try
		{
			WorldScript.mLocalPlayer.mResearch.GiveResearch( CUBE_TYPE, 0 );
			for( int y = MB_MIN_Y; y <= MB_MAX_Y; ++y )
			{
				for( int z = MB_MIN_Z; z <= MB_MAX_Z; ++z )
				{
					for( int x = MB_MIN_X; x <= MB_MAX_X; ++x )
					{
						Segment cubeSegment = frustrum.GetSegment( centerX + x, centerY + y, centerZ + z);
						if (cubeSegment == null || cubeSegment.mbInitialGenerationComplete == false || cubeSegment.mbDestroyed == true)
						{
							// An unready segment only skips its own cube. The loop still builds
							// the remaining cubes, and the method then returns false.
							result = false;
							continue;
						}
						
						if(changedSegments.Contains( cubeSegment ) == false)
						{
							changedSegments.Add( cubeSegment );
							cubeSegment.BeginProcessing();
						}
						if( x == 0 && y == 0 && z == 0)
						{
							// center block has value 1
							frustrum.Build (cubeSegment, centerX + x, centerY + y, centerZ + z, CUBE_TYPE, CENTER_VALUE);
						}
						else
						{
							frustrum.Build (cubeSegment, centerX + x, centerY + y, centerZ + z, CUBE_TYPE, COMPONENT_VALUE );
						}
                    }
                }
            }
        }
		finally
		{
			foreach(Segment refreshSegment in changedSegments)
			{
				refreshSegment.EndProcessing();
			}
			WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
		}

		if (!result)
		{
			Debug.LogError ( "Error, failed to build T4_TURRET as one of it's segments wasn't valid!" );
		}

		return result;
	}
	
	public override void OnDelete()
	{
		base.OnDelete ();
		
		// Only a linked block starts teardown. On the server, the deleted block's place is
		// refunded as one placement-block item with value 9.
		if( mMBMState == MBMState.Linked )
		{
			// Only server constructs the resources
			if (WorldScript.mbIsServer)
			{
				ItemManager.DropNewCubeStack( 600, PLACEMENT_VALUE, 1, mnX, mnY, mnZ, Vector3.zero );
			}

			// Delinking is set before deconstruction, so a retry from LowFrequencyUpdate can
			// finish the job if a segment is not ready.
			mMBMState = MBMState.Delinking;
			if (mbIsCenter)
			{
				DeconstructMachineFromCentre (this);
			}
			else
			{
				// A component passes itself in, so the centre skips this block's position while
				// reverting the rest.
				if (mLinkedCenter == null)
				{
					Debug.LogWarning ( "Error, T4_TURRET had no linked centre, so cannot destroy linked centre?" );
					return;
				}
				mLinkedCenter.DeconstructMachineFromCentre (this);
			}
		}
		else if (mMBMState != MBMState.Delinked)
		{
			Debug.LogWarning ( "Deleted T4_TURRET while in state " + mMBMState );
		}
	}

	/// <summary>
	/// Value 9 marks placement blocks meant for this machine; IsCubeThisMachine and the completion
	/// scan match on it. CENTER_VALUE (1) and COMPONENT_VALUE (0) tell the two kinds of built
	/// turret cube apart when their entities are made.
	/// </summary>
	public const ushort PLACEMENT_VALUE = 9;
	public const ushort COMPONENT_VALUE = 0;
	public const ushort CENTER_VALUE = 1;
	public const string SHORT_NAME = "T4_TURRET";
	public const ushort CUBE_TYPE = eCubeTypes.Turret_MK4;
	public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.Turret_T4;
	public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.Turret_T4;


	// Multiblock members
	public bool mbIsCenter = false;
	public T4_Turret mLinkedCenter = null;
	public MBMState mMBMState = MBMState.WaitingForLink;
	public long mLinkX = 0;
	public long mLinkY = 0;
	public long mLinkZ = 0;
	/// <summary>
	/// Side (0..5) and cell index within that side for RoundRobinSide, kept between calls.
	/// </summary>
	public int mnCurrentSide = 0;
	public int mnCurrentSideIndex = 0;
	private int mnInventoryRoundRobinPosition = 0;
	/// <summary>
	/// Neighbouring power consumers found by LookForPCI. FetchRoundRobinInventory hands them out in
	/// turn.
	/// </summary>
	public List<PowerConsumerInterface> mAttachedPCI = new List<PowerConsumerInterface>(); 

	// Logic members
	public float mrCurrentPower = 0.0f;
	public string FriendlyState = "Unknown state!";

	// Unity members
	float mrAngleTimer;
	float mrAngleRate;
	float mrSpinTimer;
	float mrSpinRate;
	private GameObject TurretHub;
	private GameObject TurretBarrel;
	private GameObject BeamCharge;
	private GameObject BeamFire;

	private bool mbLinkedToGO = false;

	/// <summary>
	/// Every block records its object type, but only the centre spawns a visual, so one turret
	/// model stands for all 27 blocks.
	/// </summary>
	public override void SpawnGameObject ()
	{
		mObjectType = SPAWNABLE_OBJECT;
		if (mbIsCenter)
		{
			base.SpawnGameObject ();
		}
	}

	public override void DropGameObject ()
	{
		TurretHub = null;
		TurretBarrel = null;
		base.DropGameObject ();
		// Clearing the flag makes the next UnityUpdate look up the child objects again once a new
		// game object exists.
		mbLinkedToGO = false;
	}

	public override void UnityUpdate ()
	{
		// On the first frame the game object is ready, the named child parts are looked up and the
		// frame ends. The animation starts on the next frame.
		if (!mbLinkedToGO)
		{
			if (mWrapper == null || mWrapper.mbHasGameObject == false)
			{
				return;
			}

			if (mWrapper.mGameObjectList == null)
			{
				Debug.LogError ( "Ore Extractor missing game object #0?" );
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError ( "Ore Extractor missing game object #0 (GO)?" );
			}
			TurretHub = mWrapper.mGameObjectList[0].gameObject.transform.Search( "turret_hub" ).gameObject;
			TurretBarrel = mWrapper.mGameObjectList[0].gameObject.transform.Search( "turret_barrel" ).gameObject;
			BeamCharge = mWrapper.mGameObjectList[0].gameObject.transform.Search( "BeamCharge" ).gameObject;
			BeamFire = mWrapper.mGameObjectList[0].gameObject.transform.Search( "BeamFire" ).gameObject;

			mbLinkedToGO = true;
			return;
		}

		mrSpinTimer -= Time.deltaTime;
		// The spin timer counts below zero for about 3 seconds of rest, then picks a new rate. The
		// integer Random.Range excludes its maximum, so the rate is -16..15 and the timer is 1..9
		// seconds.
		if (mrSpinTimer < -3)
		{
			mrSpinRate = Random.Range(-16, 16);
			mrSpinTimer = Random.Range(1,10);
		}

		// While U is held the charge effect shows, and while T is held the fire effect shows.
		if (Input.GetKey (KeyCode.U))
		{
			BeamCharge.SetActive( true );
		}
		else
		{
			BeamCharge.SetActive( false );
		}
		if (Input.GetKey (KeyCode.T))
		{
			BeamFire.SetActive( true );
		}
		else
		{
			BeamFire.SetActive( false );
		}

		if (Input.GetKey (KeyCode.U))
		{
			Vector3 DesiredForward = new Vector3(-1, 0, -1);
			// Holding U eases the hub toward a forward of (-1,0,-1) by a fraction of the gap each
			// frame, instead of spinning it.
			TurretHub.transform.forward += (DesiredForward - TurretHub.transform.forward) * Time.deltaTime;
		}
		else if (mrSpinTimer > 0)
		{
			TurretHub.transform.Rotate (0, mrSpinRate * Time.deltaTime, 0);
		}

		mrAngleTimer -= Time.deltaTime;
		if (mrAngleTimer < -3)
		{
			mrAngleRate = Random.Range(-4.8f, 4.8f);
			// The integer overload gives a barrel tilt period of only 1 or 2 seconds. The rate is
			// a float between -4.8 and 4.8.
			mrAngleTimer = Random.Range(1,3);
		}

		if (Input.GetKey (KeyCode.U))
		{
			Vector3 DesiredForward = TurretBarrel.transform.forward;
			DesiredForward.y = 0.5f;
			TurretBarrel.transform.forward += (DesiredForward - TurretBarrel.transform.forward) * Time.deltaTime;
		}
		else if (mrAngleTimer > 0)
		{
			TurretBarrel.transform.Rotate (mrAngleRate * Time.deltaTime, 0, 0);
		}
		else
		{
			// At rest, the barrel's forward Y shrinks by 5% each frame, settling the barrel toward
			// level.
			Vector3 DesiredForward = TurretBarrel.transform.forward;
			DesiredForward.y *= 0.95f;
			TurretBarrel.transform.forward = DesiredForward;
		}
	}

	public override void LowFrequencyUpdate ()
	{
		if( mbIsCenter )
		{
			if (mMBMState == MBMState.ReacquiringLink)
			{
				LinkMultiBlockMachine ();
			}
			// This is checked after linking, so a Delinking state set during teardown is retried
			// with null, meaning no block is excluded.
			if (mMBMState == MBMState.Delinking)
			{
				DeconstructMachineFromCentre (null);
			}
		}
		else
		{
			Debug.LogError ( "Error, non centre T4T had LFU!" );
		}
	}

	/// <summary>
	/// Returns the next cell just outside the 3x3x3 box, going through one face at a time. Side 0
	/// sits at x = -2; index 5 there gives y = 5/3 - 1 = 0 and z = 5%3 - 1 = 1. After 9 cells the
	/// index resets and the side advances modulo 6, so 54 calls cover all faces.
	/// </summary>
	void RoundRobinSide( out int y, out int x, out int z )
	{
		int sideSize = 9;
		// Round robin back and forth between inventories on our own machine
		if (mnCurrentSide == 0)
		{
			y = (mnCurrentSideIndex / MB_Z) + MB_MIN_Y;
			x = MB_MIN_X - 1;
			z = (mnCurrentSideIndex % MB_Z) + MB_MIN_Z;
			sideSize = MB_Y * MB_Z;
		}
		else if (mnCurrentSide == 1)
		{
			y = (mnCurrentSideIndex / MB_Z) + MB_MIN_Y;
			x = MB_MAX_X + 1;
			z = (mnCurrentSideIndex % MB_Z) + MB_MIN_Z;
			sideSize = MB_Y * MB_Z;
		}
		else if (mnCurrentSide == 2)
		{
			y = (mnCurrentSideIndex / MB_X) + MB_MIN_Y;
			x = (mnCurrentSideIndex % MB_X) + MB_MIN_X;
			z = MB_MAX_Z + 1;
			sideSize = MB_Y * MB_X;
		}
		else if (mnCurrentSide == 3)
		{
			y = (mnCurrentSideIndex / MB_X) + MB_MIN_Y;
			x = (mnCurrentSideIndex % MB_X) + MB_MIN_X;
			z = MB_MIN_Z - 1;
			sideSize = MB_Y * MB_X;
		}
		else if (mnCurrentSide == 4)
		{
			y = MB_MIN_Y - 1;
			x = (mnCurrentSideIndex / MB_Z) + MB_MIN_X;
			z = (mnCurrentSideIndex % MB_Z) + MB_MIN_Z;
			sideSize = MB_X * MB_Z;
		}
		else	// (mnCurrentSide == 5)
		{
			y = MB_MAX_Y + 1;
			x = (mnCurrentSideIndex / MB_Z) + MB_MIN_X;
			z = (mnCurrentSideIndex % MB_Z) + MB_MIN_Z;
			sideSize = MB_X * MB_Z;
		}

		mnCurrentSideIndex ++;
		if (mnCurrentSideIndex == sideSize)
		{
			mnCurrentSideIndex = 0;
			mnCurrentSide = (mnCurrentSide + 1) % 6;
		}
	}

	/// <summary>
	/// Checks one neighbouring cell per call. A new power consumer there is added once, and entries
	/// whose entity is marked for deletion are pruned along the way.
	/// </summary>
	void LookForPCI()
	{
		int y;
		int x;
		int z;
		RoundRobinSide( out y, out x, out z );
		
		long wx = x + mnX;
		long wy = y + mnY;
		long wz = z + mnZ;
		
		Segment segment = AttemptGetSegment( wx, wy, wz );
		if (segment == null)
		{
			return;
		}
		
		ushort cube = segment.GetCube( wx, wy, wz );
		if( CubeHelper.HasEntity( cube ) == false )
		{
			return;
		}
	
		SegmentEntity entity = segment.SearchEntity( wx, wy, wz );
		PowerConsumerInterface pci = entity as PowerConsumerInterface;

		for (int i = 0; i < mAttachedPCI.Count; ++i)
		{
			PowerConsumerInterface checkPCI = mAttachedPCI[i];

			if (checkPCI == null)
			{
				continue;
			}

			if ((checkPCI as SegmentEntity).mbDelete)
			{
				mAttachedPCI.RemoveAt( i );
				// Stepping back after RemoveAt keeps the entry that slid into slot i from being
				// skipped.
				i--;
				continue;
			}

			if (checkPCI == pci)
			{
				pci = null;
			}
		}

		if (pci != null)
		{
			mAttachedPCI.Add (pci);
		}
	}

	private PowerConsumerInterface FetchRoundRobinInventory()
	{
		if (mAttachedPCI.Count == 0)
		{
			return null;
		}

		// The position is reset when it runs past the end, which also covers the list having
		// shrunk since the last call.
		if (mnInventoryRoundRobinPosition >= mAttachedPCI.Count)
		{
			mnInventoryRoundRobinPosition = 0;
		}

		return mAttachedPCI[ mnInventoryRoundRobinPosition++ ];
	}
	
	private void RequestLowFrequencyUpdates()
	{
		// The guard sets the entity and segment flags once and queues the segment only if it is
		// not already queued.
		if (!mbNeedsLowFrequencyUpdate)
		{
			mbNeedsLowFrequencyUpdate = true;
			mSegment.mbNeedsLowFrequencyUpdate = true;
			if (!mSegment.mbIsQueuedForUpdate)
			{
				WorldScript.instance.mSegmentUpdater.AddSegment (mSegment);
			}
		}
	}

	public override bool ShouldSave() { return true; }
	
	// Only the center will be update/reading from disk.
	public override void Write( System.IO.BinaryWriter writer )
	{
		// Layout: a flag, three longs for the link position, then five floats for the centre only.
		// Read must take the fields in the same order.
		writer.Write (mbIsCenter);
		writer.Write (mLinkX);
		writer.Write (mLinkY);
		writer.Write (mLinkZ);

		if (mbIsCenter == false)
		{
			return;
		}

		writer.Write (mrCurrentPower);
		writer.Write (mrCurrentPower);
		writer.Write (mrCurrentPower);
		writer.Write (mrCurrentPower);
		writer.Write (mrCurrentPower);
	}
	
	// Only the center will be update/reading from disk.
	public override void Read(System.IO.BinaryReader reader, int entityVersion)
	{
		mbIsCenter = reader.ReadBoolean();
		mLinkX = reader.ReadInt64();
		mLinkY = reader.ReadInt64();
		mLinkZ = reader.ReadInt64();
		// Every loaded block waits to be relinked, but only the centre requests updates.
		// Components wait for the centre's LinkMultiBlockMachine to reach them.
		mMBMState = MBMState.ReacquiringLink;

		if (mbIsCenter == false)
		{
			return;
		}

		// Each of the five saved floats is read into the same field, so the last one wins. The
		// value is then clamped to 0..mrMaxPower.
		mrCurrentPower = reader.ReadSingle();
		mrCurrentPower = reader.ReadSingle();
		mrCurrentPower = reader.ReadSingle();
		mrCurrentPower = reader.ReadSingle();
		mrCurrentPower = reader.ReadSingle();

		if( mrCurrentPower < 0 ) { mrCurrentPower = 0; }
		if( mrCurrentPower > mrMaxPower ) {mrCurrentPower = mrMaxPower; }

		RequestLowFrequencyUpdates ();
	}
	
	public override bool ShouldNetworkUpdate ()	{ return true; }

	// PCI implementation
	public float GetRemainingPowerCapacity()
	{
		// A linked component forwards each power call to its centre, so the whole machine shares
		// one store in the centre.
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.GetRemainingPowerCapacity();
		}
		return mrMaxPower - mrCurrentPower;
	}
	public float GetMaximumDeliveryRate()
	{
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.GetMaximumDeliveryRate();
		}
		return mrMaxTransferRate;
	}
	public float GetMaxPower()
	{
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.GetMaxPower();
		}
		return mrMaxPower;
	}
	public bool DeliverPower( float amount )
	{
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.DeliverPower(amount);
		}
		if (mbIsCenter == false)
		{
			Debug.Log ("derp");
		}
		
		// Delivery is all or nothing. With 200000 stored out of 270000, there is 70000 of room, so
		// a delivery of 80000 returns false and adds nothing.
		if (amount > GetRemainingPowerCapacity())
		{
			return false;
		}
		
		mrCurrentPower += amount;
		
		MarkDirtyDelayed ();
		
		return true;
	}
	public float mrMaxPower = 270000.0f;
	public float mrMaxTransferRate = 100000.0f;
	public bool WantsPowerFromEntity( SegmentEntity entity )
	{
		// The centre accepts power from any entity. A component accepts it only through a linked
		// centre, so an unlinked component refuses.
		return mbIsCenter || (mLinkedCenter != null && mLinkedCenter.WantsPowerFromEntity( entity ));
	}
}
