/*
 * Turns a flat panel of placement blocks into a nine-block conduit machine and then runs that
 * machine. CheckForCompletedMachine measures the panel and BuildMultiBlockMachine writes the
 * conduit cubes. The centre entity then links the eight component entities through
 * LowFrequencyUpdate, and tears them all down through DeconstructMachineFromCentre when a linked
 * part is deleted. Once linked, the centre finds an adjacent T4 battery, searches backwards along
 * its facing for an opposite-facing conduit, and when paired moves charge from its battery to the
 * partner's. Only the centre holds power, state, visuals and save data beyond the link
 * coordinates; component blocks forward power queries to it, and UnityUpdate animates arms, beams
 * and audio from timers that LowFrequencyUpdate resets when power moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class T4_Conduit : MachineEntity
{
	/// <summary>
	/// Cube value that IsCubeThisMachine requires on placement blocks, and the value of the item
	/// stacks dropped when the machine is taken apart.
	/// </summary>
	public const ushort PLACEMENT_VALUE = 16;
	public const ushort COMPONENT_VALUE = 0;
	/// <summary>
	/// The constructor treats only a cube built with this value as the centre;
	/// BuildMultiBlockMachine gives it to the middle block and 0 to the other eight.
	/// </summary>
	public const ushort CENTER_VALUE = 1;

	public const string SHORT_NAME = "T4_COND";
	public const ushort CUBE_TYPE = eCubeTypes.T4_Conduit;
	public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.T4_Conduit;
	public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.T4_Conduit;

	/// <summary>
	/// Centre lifecycle: eLookingForBattery from construction, eCantFindConduit once a battery is
	/// found, eLinkedToConduit when paired, eCantFindBattery when the battery disappears, and
	/// eError makes LowFrequencyUpdate tear the machine down. Component entities never call
	/// SetNewState, so they keep the default value eError.
	/// </summary>
	public enum eConduitState
	{
		eError,
		eLookingForBattery,
		eCantFindBattery,
		eCantFindConduit,
		eLinkedToConduit
	}

	/// <summary>
	/// Set by the constructor for CENTER_VALUE cubes and restored by Read; it gates the
	/// low-frequency, Unity, spawn and save branches.
	/// </summary>
	public bool mbIsCenter;
	/// <summary>
	/// Only component blocks set this, in AttachToCentreBlock; the centre leaves it null, which
	/// ends the delegation chain in the power getters.
	/// </summary>
	public T4_Conduit mLinkedCenter;

	public MachineEntity.MBMState mMBMState;

	/// <summary>
	/// Centre coordinates saved by Write; AttachToCentreBlock fills them, and a component keeps
	/// whatever Read loaded until the centre relinks it.
	/// </summary>
	public long mLinkX;
	public long mLinkY;
	public long mLinkZ;

    /// <summary>
    /// Current arm height, eased each frame towards 0.818 or 1.268 in UnityUpdate; the link beam is
    /// shown only once it passes 1.0.
    /// </summary>
    float mrArmOffset;
	public float mrCurrentPower;
	public float mrMaxPower = 10000f;
	public float mrMaxTransferRate = 10000f;
	/// <summary>
	/// False until UnityUpdate has cached the child objects; DropGameObject clears it so the next
	/// game object is searched again.
	/// </summary>
	bool mbLinkedToGO = false;

	GameObject[] maPowerBars;
	RotateConstantlyScript mRotCont;
    float mrNormalisedPower = 0.0f;
    float mrPowerBarLerp = 0.0f;


    /// <summary>
    /// Block extents per axis from CalculateForward: 3 on the panel's two long axes and 1 on the
    /// thin one.
    /// </summary>
    sbyte mnXSpan;
	sbyte mnYSpan;
	sbyte mnZSpan;

	/// <summary>
	/// Unit vector from the rotation flags; LookForBattery looks one block along it and
	/// UpdateConduitSearch scans against it.
	/// </summary>
	private Vector3 mForward;

	public string FriendlyState = "Unknown state!";
    /// <summary>
    /// Seconds since the last SetNewState, advanced by LowFrequencyUpdate; it drives
    /// LookForBattery's one-second timeout and the eased animations in UnityUpdate.
    /// </summary>
    float mrStateTimer = 0f;
	public eConduitState mState;
    public AudioSource mBeamLoop;
    public AudioSource mBeamStart;
    
    GameObject mBeamObject;
    GameObject mPipeObject;
    GameObject mConduitAnchor;
    GameObject mTransmission;
    GameObject mSpawnAnimHolder;

    GameObject mArm1;
	GameObject mArm2;
	GameObject mArm3;
	GameObject mArm4;
    GameObject mLinkBeam;

    /// <summary>
    /// Both timers count up in UnityUpdate and show the transmission and beam effects for 0.25 s
    /// after LowFrequencyUpdate zeroes them on a transfer.
    /// </summary>
    public float mrVisualTimeSinceTransmission = 0f;
    public float mrBeamTime = 0f;
    /// <summary>
    /// Frame-eased copy of mrStateTimer; a partner's value above 1 is what lets a transfer fire the
    /// beam effect.
    /// </summary>
    float mrLerpedStateTime = 0f;
    bool mbTransmissionAudioActive = false;
    /// <summary>
    /// Set on the low-frequency tick that moves power and cleared by UnityUpdate once it has
    /// handled the loop audio.
    /// </summary>
    bool mbLFActivatedBeamThisFrame = false;

    /// <summary>
    /// Tick counter for the periodic network update in LowFrequencyUpdate.
    /// </summary>
    int mnUpdates = 0;

    T4_Battery mAttachedBattery;
    T4_Conduit mAttachedConduit;
    /// <summary>
    /// Blocks between the paired centres, found by UpdateConduitSearch and copied to the partner;
    /// UnityUpdate stretches the anchor with it.
    /// </summary>
    public float mrConduitDistance;

    /// <summary>
    /// Only a cube with CENTER_VALUE becomes the active centre: it starts reacquiring its
    /// components, asks for low-frequency and Unity updates and computes its facing, while other
    /// blocks wait in WaitingForLink for a centre to link them.
    /// </summary>
    public T4_Conduit(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) 
		 : base(eSegmentEntity.T4_Conduit, SpawnableObjectEnum.T4_Conduit, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
        mMBMState = MachineEntity.MBMState.WaitingForLink;
        mFlags = flags;
        if (lValue == CENTER_VALUE)
        {
            this.mbIsCenter = true;
            mMBMState = MBMState.ReacquiringLink;
            RequestLowFrequencyUpdates();
            mbNeedsUnityUpdate = true;
            SetNewState(eConduitState.eLookingForBattery);
            
            CalculateForward();
        }
        // Seeds the counter from position so the 25-tick network refresh falls on different ticks
        // for conduits at different X and Z; the C# remainder keeps the sign, so negative
        // coordinates give a negative seed and a longer first wait.
        mnUpdates = (int)(x % 64) + (int)(z % 64);
    }

	/// <summary>
	/// MB_X and MB_Y are the panel's long sides and MB_Z its thickness; integer division gives MIN
	/// -1 and MAX 1 for the long axes (3/2 is 1) and 0 for Z.
	/// </summary>
	const int MB_X = 3;
	const int MB_Y = 3;
	const int MB_Z = 1;

	const int MB_MIN_X = -(MB_X/2);
	const int MB_MIN_Y = -(MB_Y/2);
	const int MB_MIN_Z = -(MB_Z/2);
	const int MB_MAX_X = -(MB_MIN_X);
	const int MB_MAX_Y = -(MB_MIN_Y);
	const int MB_MAX_Z = -(MB_MIN_Z);

	const int MB_OUTER_X = (MB_MAX_X*2);
	const int MB_OUTER_Y = (MB_MAX_Y*2);
	const int MB_OUTER_Z = (MB_MAX_Z*2);

	
	/// <summary>
	/// Maps the facing flags written by BuildMultiBlockMachine to the thin axis: 65 (1 plus the 64
	/// bit) is thin on X, 96 (32 plus 64) on Y and 1 on Z; 193, 224 and 129 are the same values
	/// with the 128 bit set. Any other flag logs an error and leaves all spans at 3.
	/// </summary>
	void CalculateForward()
	{
        mnXSpan = 3;
        mnYSpan = 3;
		mnZSpan = 3;
		switch(mFlags)
		{
		case 65:case 193:
			mnXSpan = 1;
			break;
		case 96:case 224:
			mnYSpan = 1;
			break;
		case 1:case 129:
			mnZSpan = 1;
			break;
		default:
			Debug.LogError("Error, unhandled Flag of " + mFlags);
			break;
		}

		// Uses the same rotation the renderer applies for these flags, normalised before
		// LookForBattery and UpdateConduitSearch cast it to whole block steps.
		Vector3 vForward = SegmentCustomRenderer.GetRotationQuaternion(mFlags) * Vector3.forward;
		vForward.Normalize();

		mForward = vForward;
	}

	
	/// <summary>
	/// Run on the centre: turns each conduit block of the panel back into a placement block with a
	/// dropped item, skipping deletedBlock. If a neighbouring segment is not ready it stops part
	/// way, sets Delinking and requests low-frequency updates so LowFrequencyUpdate calls it again
	/// with null; on that retry cells that no longer hold CUBE_TYPE are passed over.
	/// </summary>
	void DeconstructMachineFromCentre(T4_Conduit deletedBlock)
	{
		Debug.LogWarning("Deconstructing T4_COND into placement blocks");

		int nXSpan = mnXSpan;
		int nYSpan = mnYSpan;
		int nZSpan = mnZSpan;
		
		// Span 3 becomes 1 and span 1 becomes 0, so the loops cover -1..1 on the long axes and
		// only 0 on the thin one: nine cells for a 3x3x1 panel.
		nXSpan--;
		nYSpan--;
		nZSpan--;

		if( nXSpan == 2 )
		{
			nXSpan = 1;
		}
		if( nYSpan == 2 )
		{
			nYSpan = 1;
		}
		if( nZSpan == 2 )
		{
			nZSpan = 1;
		}

		for( int y = -nYSpan; y <= nYSpan; y++ )
		{
			for( int z = -nZSpan; z <= nZSpan; z++ )
			{
				for( int x = -nXSpan; x <= nXSpan; x++ )
				{
					long lSelectedX = mnX + x;
					long lSelectedY = mnY + y;
					long lSelectedZ = mnZ + z;

                    // The centre is handled after the loops, once all components are done.
                    if( x == 0 && y == 0 && z == 0 )
                    {
                        continue;
                    }

                    
                    // The block whose OnDelete started this teardown is already being deleted and
                    // drops its own item there, so it is not rebuilt here.
                    if( deletedBlock != null && lSelectedX == deletedBlock.mnX && lSelectedY == deletedBlock.mnY && lSelectedZ == deletedBlock.mnZ )
                    {
                        continue;
                    }

					Segment selectedSegment = WorldScript.instance.GetSegment( lSelectedX, lSelectedY, lSelectedZ );

					if (selectedSegment == null || !selectedSegment.mbInitialGenerationComplete || selectedSegment.mbDestroyed )
					{
						mMBMState = MachineEntity.MBMState.Delinking;
                        RequestLowFrequencyUpdates();
						Debug.LogWarning("Warning, failed to delink, delaying");
						return;
					}

					ushort usCube = selectedSegment.GetCube(lSelectedX, lSelectedY, lSelectedZ);

					if( usCube == CUBE_TYPE )
					{
						T4_Conduit mbResult = selectedSegment.FetchEntity(eSegmentEntity.T4_Conduit, lSelectedX, lSelectedY, lSelectedZ) as T4_Conduit;
						if( mbResult == null )
						{
                            Debug.LogWarning("Failed to refind a T4_COND entity? wut?");
							continue;
						}
						
						mbResult.DeconstructSingleBlock();
					}
				}
			}
		}

        // When the centre itself was the deleted block it only marks itself Delinking; otherwise
        // it rebuilds its own cell like a component.
        if ((this as T4_Conduit) != deletedBlock)
        {
            DeconstructSingleBlock();
        }
        else
        {
            mMBMState = MachineEntity.MBMState.Delinking;
        }
	}

	/// <summary>
	/// Marks this block Delinked before replacing its cube, so any OnDelete that follows takes the
	/// non-Linked branch and neither drops a second item nor starts another teardown. Only the
	/// server rebuilds the cell via BuildFromEntity with 1 and 0 and drops one stack of cube 600
	/// with PLACEMENT_VALUE.
	/// </summary>
	void DeconstructSingleBlock()
	{
		Debug.LogWarning ("T4_COND - Deconstructing block");
        mMBMState = MBMState.Delinked;
		if( WorldScript.mbIsServer )
		{
			WorldScript.instance.BuildFromEntity( mSegment, mnX, mnY, mnZ, 1, 0 );
			DroppedItemData did = ItemManager.DropNewCubeStack(	600,
			                                   	                    PLACEMENT_VALUE,
			                                       	                1,
			                                           	            mnX, mnY, mnZ,
			                                               	        Vector3.zero );
            if (did != null)
            {
                // Dropped stacks last 24 times their normal lifetime.
                did.mrLifeRemaining *= 24.0f;
            }
        }
    }
    
    /// <summary>
    /// Centre-only, called each low-frequency tick while ReacquiringLink: attaches each conduit
    /// block around the centre to it. A missing segment or entity returns before
    /// ContructionFinished, leaving the state unchanged so the next tick tries again from the
    /// start.
    /// </summary>
    void LinkMultiBlockMachine()
	{	
		int nXSpan = mnXSpan;
		int nYSpan = mnYSpan;
		int nZSpan = mnZSpan;

		// Same span-to-radius clamp as in DeconstructMachineFromCentre.
		nXSpan--;
		nYSpan--;
		nZSpan--;

		if( nXSpan == 2 )
		{
			nXSpan = 1;
		}
		if( nYSpan == 2 )
		{
			nYSpan = 1;
		}
		if( nZSpan == 2 )
		{
			nZSpan = 1;
		}

		for( int y = -nYSpan; y <= nYSpan; y++ )
		{
			for( int z = -nZSpan; z <= nZSpan; z++ )
			{
				for( int x = -nXSpan; x <= nXSpan; x++ )
				{					
					long lSelectedX = mnX + x;
					long lSelectedY = mnY + y;
					long lSelectedZ = mnZ + z;

					if( x == 0 && y == 0 && z == 0 )
					{
						continue;
					}

					Segment selectedSegment = AttemptGetSegment( lSelectedX, lSelectedY, lSelectedZ );
					if (selectedSegment == null)
                    {
                        return;
                    }

                    ushort usCube = selectedSegment.GetCube(lSelectedX, lSelectedY, lSelectedZ);
					if( usCube == CUBE_TYPE )
					{	
						T4_Conduit mbResult = selectedSegment.FetchEntity(eSegmentEntity.T4_Conduit, lSelectedX, lSelectedY, lSelectedZ) as T4_Conduit;

						if( mbResult == null )
						{
							return;
						}

						// Components already linked to this centre are left alone, so repeated
						// passes do not redo their attachment.
						if( mbResult.mMBMState == MBMState.Linked && mbResult.mLinkedCenter == this )
						{
							continue;
						}
						else if( mbResult.mMBMState == MBMState.ReacquiringLink && mbResult.mLinkX == mnX && mbResult.mLinkY == mnY && mbResult.mLinkZ != mnZ )
						{
						}
						mbResult.mMBMState = MBMState.Linked;
						mbResult.AttachToCentreBlock( this );
					}
					else
					{
						// A cell without a conduit cube is only logged; linking still completes
						// for the rest.
						Debug.LogWarning("Found badly formed T4_COND?");
					}
				}
			}
		}

        ContructionFinished();

		DropExtraSegments( null );
    }

    /// <summary>
    /// Marking the centre Linked ends the LinkMultiBlockMachine calls from LowFrequencyUpdate and
    /// lets the conduit state machine run on following ticks.
    /// </summary>
    void ContructionFinished()
    {
        FriendlyState = "T4_COND Constructed!";
        mMBMState = MBMState.Linked;
        mSegment.RequestRegenerateGraphics();
        MarkDirtyDelayed();
    }

    /// <summary>
    /// Points a component at its centre and stores the centre's coordinates for Write; only a
    /// change in the stored X triggers a save and redraw.
    /// </summary>
    void AttachToCentreBlock( T4_Conduit centerBlock )
	{
		if( centerBlock == null )
		{
			Debug.LogError("Error, can't set side - requested centre is null!");
		}
		
		mMBMState = MBMState.Linked;
		
		if( mLinkX != centerBlock.mnX  )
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
	/// Counts consecutive matching placement blocks stepping from the last-placed cell in one
	/// direction, stopping at the first mismatch or after 100. For a 3-long row with the last block
	/// at its low end, stepping -1 returns 0 and +1 returns 2.
	/// </summary>
	static int GetExtents( int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum )
	{
		long lCheckX = lastX;
		long lCheckY = lastY;
		long lCheckZ = lastZ;

		int nResult = 0;
		for( int i = 0; i < 100; i++ )
		{
			lCheckX += x; 
			lCheckY += y; 
			lCheckZ += z;

			if( IsCubeThisMachine( lCheckX, lCheckY, lCheckZ, frustrum ) )
			{
				nResult ++;
			}
			else
			{
				break;
			}
		}

		return nResult;
	}

	/// <summary>
	/// A cell counts only if its segment is loaded, generated and not destroyed, and it holds a
	/// machine placement block whose value is PLACEMENT_VALUE.
	/// </summary>
	static bool IsCubeThisMachine( long checkX, long checkY, long checkZ, WorldFrustrum frustrum )
	{
		Segment lastCubeSegment = frustrum.GetSegment(checkX, checkY, checkZ);
		if (lastCubeSegment == null || lastCubeSegment.mbInitialGenerationComplete == false || lastCubeSegment.mbDestroyed)
			return false;
		
		ushort usCube = lastCubeSegment.GetCube(checkX, checkY, checkZ);
		if (usCube != eCubeTypes.MachinePlacementBlock)
			return false;
		
		ushort lValue = lastCubeSegment.GetCubeData(checkX, checkY, checkZ).mValue;
		
		if (lValue != PLACEMENT_VALUE)
			return false;
		
		return true;
	}

	
	/// <summary>
	/// Called with the position of a newly placed block: measures the runs of matching placement
	/// blocks through it on each axis, goes on only when two runs are 3 long and the third is 1,
	/// finds the middle and builds the machine there.
	/// </summary>
	public static void CheckForCompletedMachine( WorldFrustrum frustrum, long lastX, long lastY, long lastZ )
	{
		int negativeX = GetExtents( -1, 0, 0, lastX, lastY, lastZ, frustrum );
		int positiveX = GetExtents( 1, 0, 0, lastX, lastY, lastZ, frustrum );
		// Example: a last block at a panel corner gives negativeX 0 and positiveX 2, so nXSpan is
		// 3.
		int nXSpan = negativeX + positiveX;
		nXSpan++;

		int negativeY = GetExtents( 0, -1, 0, lastX, lastY, lastZ, frustrum );
		int positiveY = GetExtents( 0, 1, 0, lastX, lastY, lastZ, frustrum );
		int nYSpan = negativeY + positiveY;
		nYSpan++;
		
		int negativeZ = GetExtents( 0, 0, -1, lastX, lastY, lastZ, frustrum );
		int positiveZ = GetExtents( 0, 0, 1,  lastX, lastY, lastZ, frustrum );
		int nZSpan = negativeZ + positiveZ;
		nZSpan++;

		Debug.LogWarning("T4_COND is detecting test span of " + nXSpan + ":" + nYSpan + ":" + nZSpan );

		
		// A panel one block thick along any axis scores 2: its two other axes are 3 long.
		if( nXSpan == 1 || nYSpan == 1 || nZSpan == 1 )
		{
			int nSpan = 0;

			if( nXSpan == MB_X )
				nSpan++;
			if( nYSpan == MB_Y )
				nSpan++;
			if( nZSpan == MB_X )
				nSpan++;

			if( nSpan != 2 )
			{
				Debug.LogWarning("Only " + nSpan + " valid axes found");
				return;
			}
		}
		else
			return;

		// A run of 2 on one side means the block sits on the opposite edge, so the centre is one
		// step that way; with 1 on each side it is already central on that axis. Example:
		// negativeY 2 moves the centre from y to y-1.
		long lCenterHitX = lastX;
		long lCenterHitY = lastY;
		long lCenterHitZ = lastZ;
		
		if( negativeX == 2 )
			lCenterHitX--;
		if( positiveX == 2 )
			lCenterHitX++;
		
		if( negativeY == 2 )
			lCenterHitY--;
		if( positiveY == 2 )
			lCenterHitY++;
		
		if( negativeZ == 2 )
			lCenterHitZ--;
		if( positiveZ == 2 )
			lCenterHitZ++;

		if( !BuildMultiBlockMachine( frustrum, lCenterHitX, lCenterHitY, lCenterHitZ, nXSpan, nYSpan, nZSpan ) )
			Debug.LogError("Error, failed to build T4_COND due to bad segment?");
	}

	
	/// <summary>
	/// Writes conduit cubes over the panel, CENTER_VALUE in the middle and 0 elsewhere, all with
	/// one facing flag. Each touched segment is opened for processing once and closed in the
	/// finally block even if building throws, after which the node worker thread is kicked. A cell
	/// whose segment is not ready is skipped and makes the result false, while the other cells are
	/// still built.
	/// </summary>
	public static bool BuildMultiBlockMachine( WorldFrustrum frustrum, long centerX, long centerY, long centerZ, int lnX, int lnY, int lnZ )
	{	
		HashSet< Segment > affectedSegments = new HashSet< Segment >();
		bool bSuccessful = true;

		Debug.Log("T4_CONDBuildMultiBlockMachine with " + lnX + ":" + lnY + ":" + lnZ + ".");

		byte lFlag = 0xff;

		int nFlipped = 0;

		// Flag per thin axis: X gives 1 + 64 = 65, Y gives 32 + 64 = 96, Z gives 1 + 0 = 1, the
		// values CalculateForward expects. With no thin axis lFlag stays 0xff.
		if( lnX == 1 )
			lFlag = 1;
		if( lnY == 1 )
			lFlag = 32;// Y is flipped.
		if( lnZ == 1 )
			lFlag = 1;

		if( lnX == 1 )
			nFlipped = 1;
		if( lnY == 1 )
			nFlipped = 1;
		if( lnZ == 1 )
			nFlipped = 0;
		lFlag += (byte)(nFlipped<<6);

		if( lFlag == 0xff )
			Debug.LogError("Error, failed to calculate facing for T4_COND");
		else
		{
			Debug.LogWarning("T4_COND building with Flags of " + lFlag );
		}
		
		// we need to -1 as we own the blocks at 0
		lnX--;
		lnY--;
		lnZ--;
		// Example: lnY 3 becomes 2 and then 1; lnZ 1 becomes 0.
		if( lnX == 2 )
		{
			lnX = 1;
		}
		if( lnY == 2 )
		{
			lnY = 1;
		}
		if( lnZ == 2 )
		{
			lnZ = 1;
		}

		try
		{
			// Runs before any cube is built, so the research is granted even when a segment turns
			// out invalid.
			WorldScript.mLocalPlayer.mResearch.GiveResearch(CUBE_TYPE, 0);
			
			for( int y = -lnY; y <= lnY; y++ )
			{
				for( int z = -lnZ; z <= lnZ; z++ )
				{
					for( int x = -lnX; x <= lnX; x++ )
					{
						Segment s = frustrum.GetSegment( centerX + x, centerY + y, centerZ + z );
						
						if (s != null && s.mbInitialGenerationComplete && !s.mbDestroyed)
						{
							if (!affectedSegments.Contains(s))
							{
								affectedSegments.Add(s);
								s.BeginProcessing();
							}

							if( x == 0 && y == 0 && z == 0 )
							{
								frustrum.BuildOrientation( s,
								                          	centerX + x, centerY + y, centerZ + z,
								                             CUBE_TYPE, CENTER_VALUE,
								                         	 lFlag );
							}
							else
							{
								frustrum.BuildOrientation( s,
								                         	centerX + x, centerY + y, centerZ + z,
								                            CUBE_TYPE, 0,
								                            lFlag );
							}
						}
						else
						{
							bSuccessful = false;
						}
					}
				}
			}
		}
		finally
		{
			foreach (Segment s in affectedSegments)
				s.EndProcessing ();
			WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
		}
		if( !bSuccessful )
			Debug.LogError("Error, failed to build T4_COND as one of it's segments wasn't valid!");
		return bSuccessful;
	}


    /// <summary>
    /// Every state change restarts mrStateTimer, which restarts LookForBattery's timeout and the
    /// eased spawn animation in UnityUpdate.
    /// </summary>
    void SetNewState( eConduitState leState )
    {
        mrStateTimer = 0f;
        mState = leState;
    }


	/// <summary>
	/// Only a Linked block starts teardown: the server drops its item, then the centre deconstructs
	/// the rest passing itself, or a component asks its centre to, passing itself so that cell is
	/// skipped. Blocks removed by DeconstructSingleBlock are already Delinked and take the quiet
	/// else branch.
	/// </summary>
	public override void OnDelete ()
	{
		base.OnDelete ();
        
		if( mMBMState == MBMState.Linked )
		{
			if( WorldScript.mbIsServer )
			{
				ItemManager.DropNewCubeStack(   600,
				                            	PLACEMENT_VALUE,
				                            	1,
				                        	    mnX, mnY, mnZ,
				                            	Vector3.zero );
			}
			mMBMState = MBMState.Delinking;
			if( mbIsCenter )
			{
				DeconstructMachineFromCentre( this );
			}
			else
			{
				if( mLinkedCenter == null )
				{	
					Debug.LogWarning("Error, T4_COND had no linked centre, so cannot destroy linked centre?");
				}
				else
				{
					mLinkedCenter.DeconstructMachineFromCentre( this );
				}
			}
		}
		else
		{
			if (mMBMState != MBMState.Delinked)
				Debug.LogWarning ("Deleted T4_COND while in state " + mMBMState);
		}
	}
	
	/// <summary>
	/// Only the centre spawns a game object; component blocks spawn nothing.
	/// </summary>
	public override void SpawnGameObject ()
	{
		mObjectType = SpawnableObjectEnum.T4_Conduit;
		if( mbIsCenter )
		{
            base.SpawnGameObject();
		}
	}
	
	/// <summary>
	/// Forgets cached children and clears mbLinkedToGO, so UnityUpdate searches the next game
	/// object again.
	/// </summary>
	public override void DropGameObject ()
	{
		base.DropGameObject ();
        this.mbLinkedToGO = false;
        this.mRotCont = null;
        this.maPowerBars = null;

        this.mPipeObject = null;
        this.mBeamObject = null;
        this.mConduitAnchor = null;
        this.mTransmission = null;
    }

    /// <summary>
    /// Centre-only visuals. The first frame with a game object caches named children and starts
    /// everything hidden with the spawn holder flattened on Z. Each frame then eases the state time
    /// and arm height towards targets, and in eLinkedToConduit shows the pipe, link beam and short
    /// transmission and beam flashes, with audio while the player is within 64 units.
    /// </summary>
    public override void UnityUpdate()
    {
        if (mbIsCenter == false)
        {
            return;
        }

        // Not sure if wrapper will ever be null if it has GO, but, shoiu;d validate
        if (mbLinkedToGO == false)
        {
            if (mWrapper == null || mWrapper.mbHasGameObject == false)
            {
                return;
            }

            if (mWrapper.mGameObjectList == null)
            {
                Debug.LogError("PSB missing game object #0?");
            }

            if (mWrapper.mGameObjectList[0].gameObject == null)
            {
                Debug.LogError("PSB missing game object #0 (GO)?");
            }

            // Find our stuff.
            mBeamObject = mWrapper.mGameObjectList[0].transform.Search("ConduitBeam").gameObject;
            mPipeObject = mWrapper.mGameObjectList[0].transform.Search("ConduitPipe").gameObject;
            
            mConduitAnchor = mWrapper.mGameObjectList[0].transform.Search("ConduitAnchor").gameObject;
            mTransmission = mWrapper.mGameObjectList[0].transform.Search("Transmission").gameObject;
            mSpawnAnimHolder = mWrapper.mGameObjectList[0].transform.Search("_SpawnAnimHolder").gameObject;

            mBeamStart = mWrapper.mGameObjectList[0].transform.Search("Startup SFX").GetComponent<AudioSource>();
            mBeamLoop = mWrapper.mGameObjectList[0].transform.Search("Emit Loop SFX").GetComponent<AudioSource>();

            mArm1 = mWrapper.mGameObjectList[0].transform.Search("Conduit_Arm_1").gameObject;
            mArm2 = mWrapper.mGameObjectList[0].transform.Search("Conduit_Arm_2").gameObject;
            mArm3 = mWrapper.mGameObjectList[0].transform.Search("Conduit_Arm_3").gameObject;
            mArm4 = mWrapper.mGameObjectList[0].transform.Search("Conduit_Arm_4").gameObject;
            this.mrArmOffset = 0.0f;

            mLinkBeam = mWrapper.mGameObjectList[0].transform.Search("ConduitBeamLinkGFX").gameObject;

            mBeamLoop.Stop();
            mBeamStart.Stop();

            mBeamObject.SetActive(false);
            mPipeObject.SetActive(false);
            mTransmission.SetActive(false);

            mSpawnAnimHolder.transform.localScale = new Vector3(1.0f, 1.0f, 0.0f);

            mbLinkedToGO = true;
        }

        // Stretches the anchor across the gap to the partner: a distance of 9 blocks gives a Z
        // scale of 4.
        mConduitAnchor.transform.localScale = new Vector3(1.0f, 1.0f, (this.mrConduitDistance - 1.0f) / 2.0f);

        // Moves a deltaTime fraction of the gap each frame; with mrStateTimer 2, lerped 0 and
        // deltaTime 0.02 it becomes 0.04, so it only approaches the timer and needs the timer
        // above 1 for a while to pass 1.
        mrLerpedStateTime = mrLerpedStateTime + (this.mrStateTimer - mrLerpedStateTime) * Time.deltaTime;

        float state = mrLerpedStateTime;
        if (state > 1.0f)
        {
            state = 1.0f;
        }

        // Arm target is 0.818 while searching for a partner and 1.268 otherwise; mrArmOffset eases
        // towards it the same way as the state time.
        float arms = 1.268f;
        if (mState == eConduitState.eCantFindConduit)
        {
            mSpawnAnimHolder.transform.localScale = new Vector3(1.0f, 1.0f, state);

            mBeamLoop.Stop();
            mBeamStart.Stop();
            mLinkBeam.SetActive(false);
            arms = 0.818f;
        }
        else
        {
            arms = 1.268f;
        }

        float armDiff = arms - mrArmOffset;
        mrArmOffset = mrArmOffset + (armDiff) * Time.deltaTime;
        
        if( !this.mbWellBehindPlayer )
        {
            this.mArm1.transform.localPosition = new Vector3(0.0f,mrArmOffset,0.0f);
            this.mArm2.transform.localPosition = new Vector3(0.0f,mrArmOffset,0.0f);
            this.mArm3.transform.localPosition = new Vector3(0.0f,mrArmOffset,0.0f);
            this.mArm4.transform.localPosition = new Vector3(0.0f,mrArmOffset,0.0f);
        }

        if (mState == eConduitState.eLinkedToConduit)
        {
            mSpawnAnimHolder.transform.localScale = new Vector3(1.0f, 1.0f, state);
            if (mrArmOffset > 1.0f)
            {
                mLinkBeam.SetActive(true);
            }

            mPipeObject.SetActive(true);
            if (state >= 1.0f)
            {

                // Start audio plays once per transmission: the timer is 0 only right after a
                // transfer, and mbTransmissionAudioActive stays set until the beam timer runs out.
                if (this.mrVisualTimeSinceTransmission == 0.0f && this.mDistanceToPlayer < 64.0f && !mbTransmissionAudioActive)
                {
                    if (!this.mBeamStart.isPlaying)
                    {
                        this.mBeamStart.Play();
                    }
                    mbTransmissionAudioActive = true;
                }

                // The loop sound starts on the first frame after a low-frequency transfer, once
                // the transmission timer has moved past 0.
                if (mbLFActivatedBeamThisFrame && this.mrVisualTimeSinceTransmission > 0.0f)
                {
                    if (this.mDistanceToPlayer < 64.0f && !this.mBeamLoop.isPlaying)
                    {
                        this.mBeamLoop.Play();
                    }
                    mbLFActivatedBeamThisFrame = false;
                }

                // Each effect is shown for 0.25 s of frame time after being zeroed, then hidden;
                // the timers stop counting at 0.25 until the next transfer resets them.
                if (this.mrVisualTimeSinceTransmission < 0.25f)
                {
                    this.mrVisualTimeSinceTransmission = this.mrVisualTimeSinceTransmission + Time.deltaTime;

                    if (this.mrVisualTimeSinceTransmission >= 0.25f)
                    {
                        mTransmission.SetActive(false);
                    }
                    else
                    {
                        this.mTransmission.SetActive(true);

                    }
                }
                if (this.mrBeamTime < 0.25f)
                {
                    this.mrBeamTime = this.mrBeamTime + Time.deltaTime;

                    if (this.mrBeamTime >= 0.25f)
                    {
                        this.mBeamObject.SetActive(false);
                        this.mBeamLoop.Stop();
                        mbTransmissionAudioActive = false;
                    }
                    else
                    {
                        this.mBeamObject.SetActive(true);
                    }
                }
            }
        }
        else
        {
            this.mTransmission.SetActive(false);
            this.mBeamObject.SetActive(false);
        }
    }
    
        
    /// <summary>
    /// Centre tick: finish linking or teardown first, then advance the state timer and run the
    /// conduit state machine, moving power only in eLinkedToConduit. Each early return leaves the
    /// rest for later ticks.
    /// </summary>
    public override void LowFrequencyUpdate()
	{
        UpdatePlayerDistanceInfo();

        mnUpdates++;

        // Forces a network refresh every 25 ticks.
        if (mnUpdates >= 25)
        {
            mnUpdates = 0;
            RequestImmediateNetworkUpdate();
        }

        if( mbIsCenter )
		{
		
			if( mMBMState == MBMState.ReacquiringLink )
			{
				LinkMultiBlockMachine();
				return;
			}
			else if( mMBMState == MBMState.Delinking )
			{
				DeconstructMachineFromCentre( null );
				return;
			}
			else if( mMBMState == MachineEntity.MBMState.Delinked )
			{
				DeconstructMachineFromCentre( null );
				return;
			}
		}
		else
		{
			Debug.LogError("Errror, non centre T4B had LFU!");
		}

        mrStateTimer = mrStateTimer + LowFrequencyThread.mrPreviousUpdateTimeStep;

        if( mState == eConduitState.eError )
        {
            DeconstructMachineFromCentre(this);
            return;
        }
        else if( mState == eConduitState.eLookingForBattery )
        {
            // Without a battery the tick ends here; LookForBattery itself handles rotation and the
            // timeout.
            if( LookForBattery() == false )
            {
                return;
            }
        }

        // Losing the battery in any later state sets eCantFindBattery; LookForBattery is only
        // called in eLookingForBattery, so this branch is taken again each tick while no battery
        // is attached.
        if(mAttachedBattery == null || mAttachedBattery.mbDelete )
        {
            mAttachedBattery = null;
            SetNewState(eConduitState.eCantFindBattery);
            return;
        }
        
        // A successful search switches to eLinkedToConduit, so the block below runs in the same
        // tick.
        if(mState == eConduitState.eCantFindConduit )
        {
            UpdateConduitSearch();
        }

        if(mState == eConduitState.eLinkedToConduit )
        {
            // The pairing is dropped if the partner is gone, has left the linked state or has lost
            // its battery; this side then searches again.
            if( mAttachedConduit == null || mAttachedConduit.mbDelete || mAttachedConduit.mState != eConduitState.eLinkedToConduit || mAttachedConduit.mAttachedBattery == null )
            {
                mAttachedConduit = null;
                SetNewState(eConduitState.eCantFindConduit);
                return;
            }
            else
            {
                // Caps one tick's transfer at rate times tick length, e.g. 10000 × 0.2 s = 2000.
                float MaxDeliverable = mrMaxTransferRate * LowFrequencyThread.mrPreviousUpdateTimeStep;

                if(mAttachedBattery.mrCurrentPower < 1024.0f )
                    return;

                // Moves half the charge difference, so the two batteries can at most meet and
                // never swap order. Example: 9000 against 3000 gives 3000, capped to 2000 by the
                // rate and then to the partner's free capacity. Amounts of 512 or less, including
                // negative ones when the partner is fuller, move nothing, so each side only pushes
                // to a less charged partner.
                float rDesiredAmount = 512.0f;
                float delivered = mAttachedBattery.mrCurrentPower - mAttachedConduit.mAttachedBattery.mrCurrentPower;
                delivered /= 2.0f;
                if (delivered > MaxDeliverable)
                    delivered = MaxDeliverable;
                
                if (delivered > mAttachedConduit.mAttachedBattery.GetRemainingPowerCapacity())
                    delivered = mAttachedConduit.mAttachedBattery.GetRemainingPowerCapacity();

                if (delivered <= rDesiredAmount)
                    delivered = 0.0f;

                if (delivered > 0)
                {
                    mAttachedBattery.mrCurrentPower -= delivered;
                    mAttachedConduit.mAttachedBattery.mrCurrentPower += delivered;

                    // fire off visual beam
                    if (mAttachedConduit.mrLerpedStateTime > 1.0f)
                    {
                        // The effect fires only once the partner's eased state time has passed 1;
                        // the transfer above happens either way.
                        mrVisualTimeSinceTransmission = 0.0f;
                        mrBeamTime = 0.0f;
                        mAttachedConduit.mrBeamTime = 0.0f;
                        mbLFActivatedBeamThisFrame = true;
                    }
                }
            }
        }
	}

    /// <summary>
    /// Scans up to 127 blocks opposite mForward for a conduit that faces back towards this one and
    /// is itself still searching, then pairs with it. The scan stops for this tick at the first
    /// missing segment or conduit cube without an entity; any other conduit is stepped past.
    /// </summary>
    public void UpdateConduitSearch()
    {
        for (int i = 1; i < 128; i++)
        {
            // Casting truncates towards zero, so each step moves whole blocks along the axis the
            // forward vector points on.
            long curX = mnX - (long)(mForward.x * i);
            long curY = mnY - (long)(mForward.y * i);
            long curZ = mnZ - (long)(mForward.z * i);

            Segment s = AttemptGetSegment(curX, curY, curZ);
            if (s == null)
            {
                return;
            }
            ushort cube = s.GetCube(curX, curY, curZ);
            if (cube == CUBE_TYPE)
            {
                T4_Conduit tcond = (T4_Conduit)s.FetchEntity(eSegmentEntity.T4_Conduit, curX, curY, curZ);

                if (tcond == null)
                {
                    return;

                }

                // Opposite unit vectors sum to about zero: (0,0,1) and (0,0,-1) give 0, while two
                // that face the same way give 4.
                if ((mForward + tcond.mForward).sqrMagnitude < 0.1f)
                {
                    if (tcond.mState == eConduitState.eCantFindConduit)
                    {
                        mrConduitDistance = i;
                        LinkToConduit(tcond);
                        return;
                    }

                }
            }
        }
    }

    /// <summary>
    /// Pairs both sides in one call: each stores the other, the target gets the same distance, and
    /// both enter eLinkedToConduit with fresh timers.
    /// </summary>
    public void LinkToConduit(T4_Conduit lTarget)
    {
        if( lTarget == null )
        {
            Debug.LogError("Error, we can't link to ourselves!");
        }

        if( mState != eConduitState.eCantFindConduit )
        {
            Debug.LogError("Error, can't link to a conduit when in state " + mState);
        }

        if (lTarget.mState != eConduitState.eCantFindConduit)
        {
            Debug.LogError("Error, can't link to a conduit of state " + mState);
        }

        mAttachedConduit = lTarget;
        mAttachedConduit.mrConduitDistance = mrConduitDistance;
        lTarget.mAttachedConduit = this;

        SetNewState(eConduitState.eLinkedToConduit);
        lTarget.SetNewState(eConduitState.eLinkedToConduit);
    }
	
	
	/// <summary>
	/// Looks one block ahead for a T4 power storage block, follows it to its linked centre, and
	/// accepts that centre only if it shares exactly two coordinates with this conduit, so it lies
	/// straight along one axis. Example: conduit (10,5,20) and battery centre (10,5,22) match on 2.
	/// When the cell is loaded but no such battery is found, the conduit rebuilds itself rotated
	/// and, once mrStateTimer passes one second, tears the machine down.
	/// </summary>
	private bool LookForBattery()
	{
        long lookX = mnX + (long)mForward.x;
        long lookY = mnY + (long)mForward.y;
        long lookZ = mnZ + (long)mForward.z;

        Segment s = AttemptGetSegment(lookX, lookY, lookZ);
        if (s == null)
        {
            return false;
        }

        ushort cube = s.GetCube(lookX, lookY, lookZ);
        if (cube == eCubeTypes.PowerStorageBlock_T4)
        {
            T4_Battery mBattery = (T4_Battery)s.FetchEntity(eSegmentEntity.PowerStorageBlock_T4, lookX, lookY, lookZ);
            if (mBattery == null)
            {
                return false;
            }

            mBattery = mBattery.mLinkedCenter;
            if (mBattery == null)
            {
                return false;
            }
            int numMatching = 0;
            if (mBattery.mnX == mnX)
            {
                numMatching += 1;
            }
            if (mBattery.mnY == mnY)
            {
                numMatching += 1;
            }
            if (mBattery.mnZ == mnZ)
            {
                numMatching += 1;
            }

            if (numMatching == 2)
            {
                SetNewState(eConduitState.eCantFindConduit);
                mAttachedBattery = mBattery;
                return true;
            }
        }

        // Two RotateFlags steps give the new facing; the state timer is not reset, so the
        // one-second limit counts from when the search began.
        byte flags = CubeHelper.RotateFlags(mFlags, false);
        flags = CubeHelper.RotateFlags(flags, false);

        WorldScript.instance.BuildRotateFromEntity(mSegment, mnX, mnY, mnZ, CUBE_TYPE, mValue, flags);

        if (mrStateTimer > 1.0f)
        {
            DeconstructMachineFromCentre(this);
            return false;
        }
        return false;
    }

	/// <summary>
	/// Keeps mFlags, mForward and the spans in step with a rotation.
	/// </summary>
	public override void OnUpdateRotation (byte newFlags)
	{
		base.OnUpdateRotation (newFlags);
		mFlags = newFlags;
		CalculateForward ();
	}
	
	/// <summary>
	/// Does nothing if updates were already requested; otherwise flags entity and segment and
	/// queues the segment only if it is not already queued.
	/// </summary>
	void RequestLowFrequencyUpdates()
	{
		if (!mbNeedsLowFrequencyUpdate)
		{
			mbNeedsLowFrequencyUpdate = true;
			mSegment.mbNeedsLowFrequencyUpdate = true;
			if (!mSegment.mbIsQueuedForUpdate)
				WorldScript.instance.mSegmentUpdater.AddSegment (mSegment);
		}
	}

	// Machines need saves :)
	public override bool ShouldSave ()
	{
		return true;
	}
	
	/// <summary>
	/// Layout: bool centre flag, three Int64 link coordinates, and for the centre only a float
	/// power value, 25 bytes for a component and 29 for the centre. Read must consume the same
	/// fields in the same order.
	/// </summary>
	public override void Write (BinaryWriter writer)
	{
		// Write whether we are the center or not 
		writer.Write(mbIsCenter);
		
		// Write the centre link :)
		writer.Write(mLinkX);
		writer.Write(mLinkY);
		writer.Write(mLinkZ);
		
		// If we aren't the center, then we don't get to save data :)
		if( !mbIsCenter )
			return;

		writer.Write (mrCurrentPower);
	}
	
	/// <summary>
	/// Every loaded block restarts as ReacquiringLink; only the centre clamps stored power into
	/// 0..mrMaxPower and asks for low-frequency updates, which then relink the components.
	/// </summary>
	public override void Read (BinaryReader reader, int entityVersion)
	{
		// This will be overwrote by the centre if we're a placeholder block :)
		mbIsCenter = reader.ReadBoolean();

		// Recover the centre link :)
		mLinkX = reader.ReadInt64 ();
		mLinkY = reader.ReadInt64 ();
		mLinkZ = reader.ReadInt64 ();

		// This will be overwrote by the centre if we're a placeholder block :)
		mMBMState = MBMState.ReacquiringLink;
		
		// Placeholders don't need more data :)
		if( !mbIsCenter )
			return;

		mrCurrentPower = reader.ReadSingle ();
		if( mrCurrentPower < 0.0f )
			mrCurrentPower = 0.0f;

		if( mrCurrentPower > mrMaxPower )
			mrCurrentPower = mrMaxPower;

		RequestLowFrequencyUpdates();
	}
	
	public override bool ShouldNetworkUpdate ()
	{
		return true;
	}
	
	/// <summary>
	/// Power queries on a component follow mLinkedCenter to the centre, which answers from its own
	/// fields.
	/// </summary>
	public float GetRemainingPowerCapacity()
	{
		if( mLinkedCenter != null)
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

    /// <summary>
    /// All or nothing: an amount larger than the free capacity is refused and nothing is added.
    /// Components forward to their centre.
    /// </summary>
    public bool DeliverPower(float amount)
	{
		if( mLinkedCenter != null )
		{
			return mLinkedCenter.DeliverPower( amount );
		}

		if (!mbIsCenter)
		{
			Debug.Log("t4b derp");
		}

		if( amount > GetRemainingPowerCapacity() )
		{
			return false;
		}

		mrCurrentPower += amount;
		MarkDirtyDelayed();
		return true;
	}

	/// <summary>
	/// True for the centre, and for a component only while its centre says so.
	/// </summary>
	public bool WantsPowerFromEntity( SegmentEntity entity )
	{
		return mbIsCenter || (mLinkedCenter != null && mLinkedCenter.WantsPowerFromEntity (entity));	
	}

	/// <summary>
	/// Only the centre appears in the holobase, as one preview scaled 3 by 3 by 1; components
	/// return null.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity (Holobase holobase)
	{
		HolobaseEntityCreationParameters parameters = new HolobaseEntityCreationParameters (this);
		
		if (mbIsCenter)
		{
			HolobaseVisualisationParameters visualisation = parameters.AddVisualisation (holobase.mPreviewCube);
			visualisation.Scale = new Vector3 (3.0f, 3.0f, 1.0f);
			visualisation.Color = new Color (1.0f, 0.7f, 0.1f);
		}
		else
		{
			return null;
		}
		
		return holobase.CreateHolobaseEntity (parameters);
	}
}
