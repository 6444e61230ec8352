/*
 * Turns a 15×1×15 square of placement blocks into one multi-block machine that stores power and
 * hands it to neighbouring consumers. Every cell becomes its own entity, but only the centre is
 * registered globally, receives low-frequency and Unity updates, owns the power, dock and
 * pending-item state, and shows a game object. Components link to the centre and forward all
 * power-consumer queries to it. The static CheckForCompletedMachine and BuildMultiBlockMachine
 * pair finds and builds the machine from a newly placed block. OnDelete and
 * DeconstructMachineFromCentre turn it back into placement blocks, and the state field keeps
 * linking and unlinking in step across updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;


/// <summary>
/// Only the cell built with CENTER_VALUE drives the machine; every other cell is a passive
/// component that points at it through mLinkedCenter.
/// </summary>
public class SpiderBotBase : MachineEntity, PowerConsumerInterface
{
    #region CubeBehaviour_SpiderBotBase
    // Generic behaviour to indicate that this class contains all the needed stuff to handle a SpiderBotBase cube

    public const ushort PLACEMENT_VALUE = 18;          // Value used when placing this in-game
    public const ushort COMPONENT_VALUE = 0; // Value used in the game generation phase to indicate if a cube is an actual Component or not (uses cube.mValue)
    public const ushort CENTER_VALUE    = 1; // Value used in the game generation phase to indicate this block is the "center" of the machine and will drive the logic of it (uses cube.mCubeType)
    public const string SHORT_NAME = "SB_Base";
    public const ushort CUBE_TYPE = eCubeTypes.SpiderBotBase;
    public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.SpiderBotBase;
    public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.SpiderBotBase;
    #endregion

    #region Instance SpiderBotBase variables

    /// <summary>
    /// Set from lValue in the constructor and restored by Read; it decides which branch almost
    /// every method takes.
    /// </summary>
    public bool mbIsCenter;

    /// <summary>
    /// Stays null on the centre itself, because LinkMultiBlockMachine skips its own cell, so the
    /// centre answers power queries from its own fields.
    /// </summary>
    public SpiderBotBase mLinkedCenter;
    /// <summary>
    /// Components start in WaitingForLink and the centre starts in ReacquiringLink;
    /// LowFrequencyUpdate acts on ReacquiringLink and Delinking until the state settles.
    /// </summary>
    public MBMState mMBMState;

    /// <summary>
    /// Neighbouring consumers found by LookForPCI, one probe per update; null and deleted entries
    /// are pruned before use.
    /// </summary>
    public List<PowerConsumerInterface> mAttachedPCI = new List<PowerConsumerInterface>();

    // Linking stuff
    public long mLinkX, mLinkY, mLinkZ;

    /// <summary>
    /// Cursor for RoundRobinSide: the side is 0 to 5 and the index is the cell within that side.
    /// </summary>
    public int mnCurrentSide, mnCurrentSideIndex;
    /// <summary>
    /// Index into mAttachedPCI for the next consumer to offer power to; it wraps when the list
    /// shrinks.
    /// </summary>
    private int mnInventoryRoundRobinPosition;

    public string FriendlyState = "Unknown state!";

    /// <summary>
    /// Only the centre's value is used, since components forward GetMaxPower and the other capacity
    /// queries to it.
    /// </summary>
    public float mrMaxPower = 270000;
    public float mrCurrentPower;
    /// <summary>
    /// Upper bound on the power given to one consumer in one low-frequency update.
    /// </summary>
    public float mrMaxTransferRate = 10000;

    /// <summary>
    /// Counted down by the low-frequency step each update; CheckHopper accepts nothing while it is
    /// above zero.
    /// </summary>
    public float mrCollectionInhibit;

    #endregion

    /// <summary>
    /// The value x % 64 + z % 64 seeds the counter for the periodic network update. For example x =
    /// 130 and z = 5 give 2 + 5 = 7, so that block's first forced update comes after 93
    /// low-frequency updates rather than in the same tick as its neighbours.
    /// </summary>
    public SpiderBotBase( Segment segment , long x , long y , long z , ushort cube , byte flags , ushort lValue , bool loadFromDisk) :
        base( eSegmentEntity.SpiderBotBase , SpawnableObjectEnum.SpiderBotBase , x , y , z , cube , flags , lValue , Vector3.zero , segment )
    {
        mMBMState = MBMState.WaitingForLink;
        if ( lValue == CENTER_VALUE ) // this is the main center
        {
            mbIsCenter = true;
            mMBMState = MBMState.ReacquiringLink;
            RequestLowFrequencyUpdates();
            mbNeedsUnityUpdate = true;

            // Only the centre is added to the global list, and CleanUp removes it again.
            if ( EntityManager.maSpiderBases.Contains(this) )
                Debug.LogError("There is a problem in your assumptions, SpiderBase already exists!");
            EntityManager.maSpiderBases.Add(this);
        }

        // Prevent simultaeneous update of all SBB's
        mnUpdates = (int)(x % 64) + (int)(z % 64);
    }

    // Span sizes, must be odd?
    static int MB_X = 15;
    static int MB_Y = 1;
    static int MB_Z = 15;

    /// <summary>
    /// Integer halving centres the span on zero. For MB_X = 15 this gives MIN = -7, MAX = 7 and
    /// OUTER = 14, while MB_Y = 1 gives 0, 0 and 0. OUTER is the farthest offset at which a cell
    /// can still share a footprint with a candidate centre.
    /// </summary>
    static int MB_MIN_X = -(MB_X / 2);
    static int MB_MIN_Y = -(MB_Y / 2);
    static int MB_MIN_Z = -(MB_Z / 2);
    static int MB_MAX_X = -MB_MIN_X;
    static int MB_MAX_Y = -MB_MIN_Y;
    static int MB_MAX_Z = -MB_MIN_Z;
    static int MB_OUTER_X = MB_MAX_X * 2;
    static int MB_OUTER_Y = MB_MAX_Y * 2;
    static int MB_OUTER_Z = MB_MAX_Z * 2;

    /// <summary>
    /// Only the centre was added to EntityManager.maSpiderBases in the constructor, so only it
    /// needs removing.
    /// </summary>
    public override void CleanUp()
    {
        if ( mbIsCenter )
            EntityManager.maSpiderBases.Remove(this);
    }

    /// <summary>
    /// Turns every SpiderBotBase cell of the footprint back into a placement block. The deleted
    /// block is passed in so its cell is skipped, because it is already being removed. If any
    /// segment is unavailable, the method sets Delinking and returns, and the next
    /// LowFrequencyUpdate calls it again with null. Cells already converted are no longer
    /// CUBE_TYPE, so a retry passes over them.
    /// </summary>
    private void DeconstructMachineFromCentre(SpiderBotBase deletedBlock)
    {
        Debug.LogWarning("Deconstructing SB_Base into placement blocks");

        // Deconstruct rest of machine first
        for ( int lTY = MB_MIN_Y; lTY <= MB_MAX_Y; ++lTY )
        {
            for ( int lTZ = MB_MIN_Z; lTZ <= MB_MAX_Z; ++lTZ )
            {
                for ( int lTX = MB_MIN_X; lTX <= MB_MAX_X; ++lTX )
                {
                    long lX = mnX + lTX;
                    long lY = mnY + lTY;
                    long lZ = mnZ + lTZ;

                    // skip self
                    if ( ( lTX == 0 ) && ( lTY == 0 ) && ( lTZ == 0 ) )
                        continue;
                    // The deleted block's cell is left to its own deletion rather than rebuilt.
                    if ( deletedBlock != null && lX == deletedBlock.mnX && lY == deletedBlock.mnY && lZ == deletedBlock.mnZ )
                        continue;

                    Segment lTargetSegment = WorldScript.instance.GetSegment(lX , lY , lZ);
                    // An unloaded or destroyed segment ends this pass early; Delinking makes the
                    // centre's low-frequency update retry the whole walk.
                    if ( lTargetSegment == null || !lTargetSegment.mbInitialGenerationComplete || lTargetSegment.mbDestroyed )
                    {
                        mMBMState = MBMState.Delinking;
                        RequestLowFrequencyUpdates();
                        return; // This entity... is not complete...
                    }
                    // Cells that are not SpiderBotBase cubes are ignored here, so a square that is
                    // only partly converted can still be deconstructed.
                    ushort lCube = lTargetSegment.GetCube(lX , lY , lZ);
                    if ( lCube == CUBE_TYPE ) // SpiderBotBase
                    {
                        SpiderBotBase lGivenEntity = lTargetSegment.FetchEntity( eSegmentEntity.SpiderBotBase , lX , lY , lZ) as SpiderBotBase;
                        if ( lGivenEntity == null )
                        {
                            Debug.LogWarning("Failed to refind a SB_Base entity? wut?");
                        }
                        else
                        {
                            lGivenEntity.DeconstructSingleBlock();
                        }
                    }
                }
            }
        }

        // This is last because expensive ...
        if ( this != deletedBlock )
        {
            // The centre converts itself last, after its components, unless it is the block being
            // deleted.
            DeconstructSingleBlock();
        }
    }

    /// <summary>
    /// Marking the block Delinked first lets OnDelete, when the rebuild removes this entity, see
    /// that state and neither drop an item nor start another deconstruction.
    /// </summary>
    private void DeconstructSingleBlock()
    {
        mMBMState = MBMState.Delinked;

        // Replaces this cell with cube type 600 and value 18, the same value as PLACEMENT_VALUE,
        // so the square can be detected again by IsCubeThisMachine.
        WorldScript.instance.BuildFromEntity(mSegment , mnX , mnY , mnZ , 600 , 18);
    }

    /// <summary>
    /// Runs on the centre while it is in ReacquiringLink, for example after loading. It attaches
    /// every component in the footprint to this centre. Any missing segment or entity makes it
    /// return without finishing, which leaves the state at ReacquiringLink so the next
    /// low-frequency update tries again. Only a full walk reaches ContructionFinished.
    /// </summary>
    private void LinkMultiBlockMachine()
    {
        for ( int lTY = MB_MIN_Y; lTY <= MB_MAX_Y; ++lTY )
        {
            for ( int lTZ = MB_MIN_Z; lTZ <= MB_MAX_Z; ++lTZ )
            {
                for ( int lTX = MB_MIN_X; lTX <= MB_MAX_X; ++lTX )
                {
                    long lX = mnX + lTX;
                    long lY = mnY + lTY;
                    long lZ = mnZ + lTZ;

                    // skip self
                    if ( ( lTX == 0 ) && ( lTY == 0 ) && ( lTZ == 0 ) )
                        continue;

                    // A null segment aborts the whole link attempt instead of skipping the cell,
                    // so a partly loaded machine never reports itself as constructed.
                    Segment lTargetSegment = AttemptGetSegment(lX , lY , lZ);
                    if ( lTargetSegment == null )
                        return; // This entity... is not complete... but still exists?
                    ushort lCube = lTargetSegment.GetCube(lX , lY , lZ);
                    if ( lCube == CUBE_TYPE ) // SpiderBotBase
                    {
                        SpiderBotBase lGivenEntity = lTargetSegment.FetchEntity( eSegmentEntity.SpiderBotBase , lX , lY , lZ) as SpiderBotBase;
                        // The cube is present but its entity has not been created yet; the early
                        // return defers linking to a later update.
                        if ( lGivenEntity == null )
                            return; // This entity... is not complete... but still exists?

                        // Don't have to do anything in this case, just move on...
                        if ( lGivenEntity.mMBMState == MBMState.Linked && lGivenEntity.mLinkedCenter == this )
                            continue;

                        // This is the fun bit... we need to link to this machine!
                        lGivenEntity.mMBMState = MBMState.Linked;
                        // AttachToCentreBlock only marks dirty and regenerates graphics when the
                        // stored link coordinates change.
                        lGivenEntity.AttachToCentreBlock( this );
                    }
                    else
                    {
                        // A non-SpiderBotBase cell inside the footprint is only logged; linking
                        // carries on with the other cells.
                        Debug.LogWarning("Found badly formed SB_Base?");
                    }
                }
            }
        }

        // Reached only after every cell in the footprint was checked or attached.
        ContructionFinished();
        DropExtraSegments(null);
    }

    /// <summary>
    /// Marks the centre Linked and saves and redraws it; components were attached individually in
    /// LinkMultiBlockMachine.
    /// </summary>
    private void ContructionFinished()
    {
        FriendlyState = "SB_Base Constructed!";
        mMBMState = MBMState.Linked;

        mSegment.RequestRegenerateGraphics();

        MarkDirtyDelayed();
    }

    /// <summary>
    /// Stores both the live reference and the coordinates. The coordinates are what Write saves, so
    /// a loaded component keeps its link data until the centre attaches it again.
    /// </summary>
    private void AttachToCentreBlock(SpiderBotBase centerBlock)
    {
        if ( centerBlock == null )
        {
            Debug.LogError("Error, can't set side - requested centre is null!");
        }

        mMBMState = MBMState.Linked;
        // A link that is already correct is not marked dirty and does not force a graphics rebuild.
        if ( mLinkX != centerBlock.mnX || mLinkY != centerBlock.mnY || mLinkZ != centerBlock.mnZ )
        {
            MarkDirtyDelayed(); // Don't mark correct links as dirty since that will just cause an unneeded save/network update
            mSegment.RequestRegenerateGraphics();
        }
        // The reference is set even when the coordinates matched, because after a load only the
        // coordinates were restored.
        mLinkedCenter = centerBlock;
        mLinkX = centerBlock.mnX;
        mLinkY = centerBlock.mnY;
        mLinkZ = centerBlock.mnZ;
    }

    // x,y,z are deltas to check
    static private int GetExtents(int x , int y , int z , long lastX , long lastY , long lastZ , WorldFrustrum frustrum)
    {
        // Walks outward one cell at a time from the placed block along the delta given by x, y and
        // z. It returns how many consecutive matching placement blocks it found, stopping at the
        // first mismatch or after 100. For example, a row of 15 with the placed block at one end
        // gives 14 in one direction and 0 in the other.
        long lSX = lastX;
        long lSY = lastY;
        long lSZ = lastZ;
        int retVal = 0;

        // The cap of 100 bounds the walk even along a very long line of placement blocks.
        for ( int i = 0; i < 100; ++i )
        {
            lSX += (long)x;
            lSY += (long)y;
            lSZ += (long)z;
            if ( IsCubeThisMachine(lSX , lSY , lSZ , frustrum) )
            {
                ++retVal;
            }
            else
                break;
        }

        return retVal;
    }

    /// <summary>
    /// A cell counts only if its segment is loaded and intact, its cube is a MachinePlacementBlock
    /// and its value equals PLACEMENT_VALUE.
    /// </summary>
    static private bool IsCubeThisMachine(long checkX , long checkY , long checkZ , WorldFrustrum frustrum)
    {
        Segment lSeg = frustrum.GetSegment(checkX , checkY , checkZ);
        if ( lSeg == null || !lSeg.mbInitialGenerationComplete || lSeg.mbDestroyed )
            return false;

        ushort lCube = lSeg.GetCube(checkX , checkY , checkZ);
        if ( lCube != eCubeTypes.MachinePlacementBlock )
            return false;

        ushort lVal = lSeg.GetCubeData(checkX , checkY , checkZ).mValue;
        if ( lVal != PLACEMENT_VALUE )
            return false;

        return true;
    }

    /// <summary>
    /// Called with the position of the last placed block. It finds the single centre whose 15×1×15
    /// footprint is made entirely of matching placement blocks and builds the machine there. First,
    /// the cheap extent counts through the placed block reject rows that are too short. Then every
    /// offset within the half-span is treated as a possible centre, and each non-matching cell in
    /// the surrounding box rules out every candidate whose footprint contains it. The machine is
    /// built only if exactly one candidate survives; zero or more than one does nothing.
    /// </summary>
    public static void CheckForCompletedMachine(WorldFrustrum frustrum , long lastX , long lastY , long lastZ)
    {
        // Each check holds only when the size is odd. For example MB_X = 14 gives MIN -7 and MAX
        // 7, a count of 15, and the error is logged.
        if ( -MB_MIN_X + MB_MAX_X + 1 != MB_X )
            Debug.LogError("Error, X is configured wrongly");
        if ( -MB_MIN_Y + MB_MAX_Y + 1 != MB_Y )
            Debug.LogError("Error, Y is configured wrongly");
        if ( -MB_MIN_Z + MB_MAX_Z + 1 != MB_Z )
            Debug.LogError("Error, Z is configured wrongly");

        // Below is way faster check (in terms of checks) if we do it these ways
        int lBlocksAlongX = GetExtents(-1 , 0 , 0 , lastX , lastY , lastZ , frustrum);
        // The two directions plus the placed block give the length of the line through it. For
        // example 6 + 8 + 1 = 15 passes, while 5 + 8 + 1 = 14 returns early.
        lBlocksAlongX += GetExtents(1 , 0 , 0 , lastX , lastY , lastZ , frustrum);
        ++lBlocksAlongX; // for the centre block!
        if ( MB_X > lBlocksAlongX )
        {
            Debug.LogWarning("SB_Base isn't big enough along X(" + lBlocksAlongX + ")");
            return;
        }

        int lBlocksAlongY = GetExtents(0 , -1 , 0 , lastX , lastY , lastZ , frustrum);
        lBlocksAlongY += GetExtents(0 , 1 , 0 , lastX , lastY , lastZ , frustrum);
        ++lBlocksAlongY; // for the centre block!
        if ( MB_Y > lBlocksAlongY )
        {
            Debug.LogWarning("SB_Base isn't big enough along Y(" + lBlocksAlongY + ")");
            return;
        }

        int lBlocksAlongZ = GetExtents(0 , 0 , -1 , lastX , lastY , lastZ , frustrum);
        lBlocksAlongZ += GetExtents(0 , 0 , 1 , lastX , lastY , lastZ , frustrum);
        ++lBlocksAlongZ; // for the centre block!
        if ( MB_Z > lBlocksAlongZ )
        {
            Debug.LogWarning("SB_Base isn't big enough along Z(" + lBlocksAlongZ + ")");
            return;
        }

        // Optimised the above, but this is the basic check (and also our verification check)
        Debug.LogWarning("SB_Base is detecting test span of " + lBlocksAlongX + ":" + lBlocksAlongY + ":" + lBlocksAlongZ);
        // Indexed by candidate centre offset plus MB_MAX, so offsets -7 to 7 map to indices 0 to
        // 14; every candidate starts valid.
        bool[ , , ] lValidPositions = new bool[MB_X , MB_Y , MB_Z];
        for ( int lTY = MB_MIN_Y; lTY <= MB_MAX_Y; ++lTY )
        {
            for ( int lTZ = MB_MIN_Z; lTZ <= MB_MAX_Z; ++lTZ )
            {
                for ( int lTX = MB_MIN_X; lTX <= MB_MAX_X; ++lTX )
                {
                    lValidPositions[lTX + MB_MAX_X , lTY + MB_MAX_Y , lTZ + MB_MAX_Z] = true;
                }
            }
        }

        // Covers every cell that can lie in some candidate's footprint: offsets -14 to 14 on X and
        // Z, but only 0 on Y because MB_OUTER_Y is 0. The placed block itself is skipped as known
        // to match.
        for ( int lTY = -MB_OUTER_Y; lTY <= MB_OUTER_Y; ++lTY )
        {
            for ( int lTZ = -MB_OUTER_Z; lTZ <= MB_OUTER_Z; ++lTZ )
            {
                for ( int lTX = -MB_OUTER_X; lTX <= MB_OUTER_X; ++lTX )
                {
                    // skip "centre point"
                    if ( ( lTX == 0 ) && ( lTY == 0 ) && ( lTZ == 0 ) )
                        continue;

                    // Any unloaded or destroyed segment in the box stops detection completely
                    // instead of treating the cell as invalid.
                    Segment lTargetSegment = frustrum.GetSegment(lastX + lTX , lastY + lTY , lastZ + lTZ);
                    if ( lTargetSegment == null || !lTargetSegment.mbInitialGenerationComplete 
						|| lTargetSegment.mbDestroyed )
                    {
                        return; // stop trying to build it, one of the segments has been deleted
                    }
                    ushort lCube = lTargetSegment.GetCube(lastX + lTX , lastY + lTY , lastZ + lTZ);

                    bool lbIsValidPosition = false;
                    if ( lCube == eCubeTypes.MachinePlacementBlock )
                    {
                        ushort lVal = lTargetSegment.GetCubeData(lastX + lTX , lastY + lTY , lastZ + lTZ).mValue;
                        if ( lVal == PLACEMENT_VALUE )
                        {
                            // This is a valid target Block!
                            lbIsValidPosition = true;
                        }
                    }

                    if ( !lbIsValidPosition )
                    {
                        // Remove possibilities
                        for ( int lRTY = MB_MIN_Y; lRTY <= MB_MAX_Y; ++lRTY )
                        {
                            for ( int lRTZ = MB_MIN_Z; lRTZ <= MB_MAX_Z; ++lRTZ )
                            {
                                for ( int lRTX = MB_MIN_X; lRTX <= MB_MAX_X; ++lRTX )
                                {
                                    int lJX = lTX + lRTX;
                                    int lJY = lTY + lRTY;
                                    int lJZ = lTZ + lRTZ;

                                    // lJ is the candidate centre that a bad cell at lT would rule
                                    // out when it lies lRT away. Candidates outside the half-span
                                    // were never possible, so they are skipped.
                                    if ( lJX < MB_MIN_X || lJX > MB_MAX_X || lJY < MB_MIN_Y || lJY > MB_MAX_Y || lJZ < MB_MIN_Z || lJZ > MB_MAX_Z )
                                        continue;

                                    // Example: with the placed block at a corner of an exact 15×15
                                    // square, all cells at offsets 0 to 14 on X and Z match. Every
                                    // candidate except (7,0,7) has a footprint reaching a negative
                                    // offset, where a cell fails, so only (7,0,7) survives.
                                    lValidPositions[lJX + MB_MAX_X , lJY + MB_MAX_Y , lJZ + MB_MAX_Z] = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Check if at least one valid position
        int lValidCount = 0;
        for ( int lTY = MB_MIN_Y; lTY <= MB_MAX_Y; ++lTY )
        {
            for ( int lTZ = MB_MIN_Z; lTZ <= MB_MAX_Z; ++lTZ )
            {
                for ( int lTX = MB_MIN_X; lTX <= MB_MAX_X; ++lTX )
                {
                    if ( lValidPositions[lTX + MB_MAX_X , lTY + MB_MAX_Y , lTZ + MB_MAX_Z] == true )
                        ++lValidCount;
                }
            }
        }

        // More than one survivor means the square is larger than the footprint in some direction,
        // so the centre would be ambiguous and nothing is built.
        if ( lValidCount > 1 )
        {
            Debug.LogWarning("Warning, OE has too many valid positions (" + lValidCount + ")");
            return;
        }
        if ( lValidCount == 0 )
        {
            return;
        }

        for ( int lTY = MB_MIN_Y; lTY <= MB_MAX_Y; ++lTY )
        {
            for ( int lTZ = MB_MIN_Z; lTZ <= MB_MAX_Z; ++lTZ )
            {
                for ( int lTX = MB_MIN_X; lTX <= MB_MAX_X; ++lTX )
                {
                    if ( lValidPositions[lTX + MB_MAX_X , lTY + MB_MAX_Y , lTZ + MB_MAX_Z] == true )
                    {
                        // With exactly one survivor this loop calls BuildMultiBlockMachine once,
                        // at the placed block's position plus the surviving offset.
                        if ( BuildMultiBlockMachine(frustrum , lastX + lTX , lastY + lTY , lastZ + lTZ) )
                            return; // terminate search
                        else
                            Debug.LogError("Error, failed to build SB_Base due to bad segment?");
                    }
                }
            }
        }

        if ( lValidCount != 0 )
        {
            Debug.LogError("Error, thought we found a valid position, but failed to build the SB_Base?");
        }
    }

    /// <summary>
    /// Rewrites every cell of the footprint centred on the given coordinates as CUBE_TYPE. The
    /// centre cell gets CENTER_VALUE, which makes its constructor create the driving entity, and
    /// every other cell gets COMPONENT_VALUE. An unavailable segment only clears the result flag;
    /// the loop carries on with the remaining cells.
    /// </summary>
    public static bool BuildMultiBlockMachine(WorldFrustrum frustrum , long centerX , long centerY , long centerZ)
    {
        // Each segment touched is put into BeginProcessing once and remembered here, so the
        // finally block can end processing on exactly those segments.
        HashSet<Segment> lSegmentsWeJustEditedWhilstProcessingForSomeGoshDarnReason = new HashSet<Segment>();
        bool frustrumTargetsExist = true;
        try
        {
            // Research is granted to the local player before any cell is built.
            WorldScript.mLocalPlayer.mResearch.GiveResearch(CUBE_TYPE, 0);
            // bulid related segments
            for ( int lY = MB_MIN_Y; lY <= MB_MAX_Y; ++lY )
            {
                for ( int lZ = MB_MIN_Z; lZ <= MB_MAX_Z; ++lZ )
                {
                    for ( int lX = MB_MIN_X; lX <= MB_MAX_X; ++lX )
                    {
                        Segment lTargetSegment = frustrum.GetSegment(centerX + lX , centerY + lY , centerZ + lZ);
                        if ( lTargetSegment == null || !lTargetSegment.mbInitialGenerationComplete
							|| lTargetSegment.mbDestroyed)
                        {
                            // Stop trying to build this entity, at least one segment doesn't exist! derp!
                            frustrumTargetsExist = false;
                        }
                        else
                        {
                            if ( !lSegmentsWeJustEditedWhilstProcessingForSomeGoshDarnReason.Contains(lTargetSegment) )
                            {
                                lSegmentsWeJustEditedWhilstProcessingForSomeGoshDarnReason.Add(lTargetSegment);
                                lTargetSegment.BeginProcessing();
                            }

                            // Offset (0,0,0) is the centre cell; its value is later read as lValue
                            // in the constructor and compared with CENTER_VALUE.
                            if ( lX == 0 && lY == 0 && lZ == 0 )
                            {
                                frustrum.Build(lTargetSegment , centerX + lX , centerY + lY , centerZ + lZ , CUBE_TYPE , (ushort)CENTER_VALUE);
                            }
                            else
                            {
                                frustrum.Build(lTargetSegment , centerX + lX , centerY + lY , centerZ + lZ , CUBE_TYPE , COMPONENT_VALUE);
                            }
                        }
                    }
                }
            }
        }
        finally
        {
			// Runs even if a Build call throws, so no segment is left in processing. The node
			// worker is kicked once after all edits.
			foreach (Segment segment in lSegmentsWeJustEditedWhilstProcessingForSomeGoshDarnReason)
                segment.EndProcessing();
        	WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
        }

        if ( !frustrumTargetsExist ) {
            Debug.LogError("Error, failed to build SB_Base as one of it's segments wasn't valid!");
        }

        return frustrumTargetsExist;
    }

    #region MB_STUFF - stuff to make a multiblockmachine (MB)

    /// <summary>
    /// Only a Linked block takes the machine apart. A block in Delinked state is being removed by
    /// DeconstructSingleBlock and needs no further action, while any other state is only logged.
    /// </summary>
    public override void OnDelete() {
        base.OnDelete();

        if ( mMBMState == MBMState.Linked )
        {
            // If we are deleted then we should drop ourselves as an item!
            if ( WorldScript.mbIsServer )
            {
                // Cube type 600 with PLACEMENT_VALUE matches the cell written by
                // DeconstructSingleBlock, so the deleted cell comes back as one dropped placement
                // block. The drop happens only on the server.
                ItemManager.DropNewCubeStack( 600 , PLACEMENT_VALUE , 1 , mnX, mnY, mnZ , Vector3.zero);
            }

            // Set before deconstruction so this block is not treated as Linked again while the
            // machine is being taken apart.
            mMBMState = MBMState.Delinking;

            if ( mbIsCenter )
            {
                // The centre passes itself, so its own cell is neither rebuilt by the loop nor by
                // the final DeconstructSingleBlock call.
                DeconstructMachineFromCentre(this);
            }
            else
            {
                if ( mLinkedCenter == null )
                {
                    Debug.LogWarning("Error, SB_Base had no linked centre, so cannot destroy linked centre?");
                }
                else
                {
                    // A component hands the job to its centre and passes itself so its cell is
                    // skipped.
                    mLinkedCenter.DeconstructMachineFromCentre(this);
                }
            }
        }
        else if ( mMBMState != MBMState.Delinked )
        {
            Debug.LogWarning("Deleted SB_Base while in state " + mMBMState);
        }
    }
    #endregion

    #region Client_related_stuff

    /// <summary>
    /// Only the centre spawns a game object; components exist only as cubes and entities.
    /// </summary>
    public override void SpawnGameObject()
    {
        mObjectType = SpawnableObjectEnum.SpiderBotBase;
        if ( mbIsCenter )
            base.SpawnGameObject();
    }

    /// <summary>
    /// Clearing mbLinkedToGO makes UnityUpdate search the dock objects again on the next spawned
    /// game object.
    /// </summary>
    public override void DropGameObject()
    {
        base.DropGameObject();
        mbLinkedToGO = false;
        mRotCont = null;
        maPowerBars = null;
    }

    bool mbLinkedToGO;
    GameObject[] maPowerBars = null;
    RotateConstantlyScript mRotCont;

    float mrNormalisedPower;
    float mrPowerBarLerp;

    public bool mbSpiderBotDocked;
    GameObject ConnectionDock;
    GameObject ConnectionDockEffect;

    /// <summary>
    /// Runs on the centre only. The first time the wrapper has a game object, it finds the
    /// ConnectionDock and _DockAttached children. After that, each frame it animates the dock and
    /// adjusts the looping audio by distance and stored power. mrNormalisedPower is recomputed at
    /// the end, so the audio uses the value from the previous frame.
    /// </summary>
    public override void UnityUpdate()
    {
        if ( !mbIsCenter )
            return;

        if ( !mbLinkedToGO )
        {
            // Binding waits until the game object exists; until then the whole update is skipped.
            if ( mWrapper == null || !mWrapper.mbHasGameObject )
                return;

            if ( mWrapper.mGameObjectList == null )
            {
                Debug.LogError("PSB missing game object #0?");
            }
            if ( mWrapper.mGameObjectList[0].gameObject == null )
            {
                Debug.LogError("PSB missing game object #0 (GO)?");
            }
            ConnectionDock = mWrapper.mGameObjectList[0].transform.Search("ConnectionDock").gameObject;
            ConnectionDockEffect = ConnectionDock.transform.Search("_DockAttached").gameObject;
            ConnectionDockEffect.SetActive(false);

            mbLinkedToGO = true;
        }

        Vector3 v3Dock = ConnectionDock.transform.localPosition;
        // While docked, the dock rises by Time.deltaTime per frame until its local y reaches
        // 2.648, and the attached effect shows only after that.
        if ( mbSpiderBotDocked ) 
        {
            if ( v3Dock.y < 2.648 )
            {
                v3Dock.y += Time.deltaTime;
            }
            else
            {
                ConnectionDockEffect.SetActive(true);
            }

        }
        else
        {
            // When not docked the dock drops 5% of its height per frame toward 0, and the effect
            // is hidden at once.
            v3Dock.y *= 0.95f;
            ConnectionDockEffect.SetActive(false);
        }
        ConnectionDock.transform.localPosition = v3Dock;

        AudioSource aS = mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>();
        if ( mDistanceToPlayer < 32.0f )
        {
            // Nearer sources get a numerically lower priority, which Unity treats as more
            // important. Distances 0 to 32 map to priorities 0 to 256.
            aS.priority = (int)(mDistanceToPlayer * 8);
            if ( mrNormalisedPower < 0.01f )
            {
                if ( aS.isPlaying )
                    aS.Stop();
            }
            else
            {
                // On start the pitch jumps straight to the target and the volume to 0; after that
                // the pitch closes the gap in proportion to Time.deltaTime.
                float lTargetPitch = mrPowerBarLerp * 2;
                if ( !aS.isPlaying )
                {
                    aS.Play();
                    aS.pitch = lTargetPitch;
                    aS.volume = 0;
                }
                aS.pitch += ( ( lTargetPitch - aS.pitch ) * Time.deltaTime );
                // Below 10% charge the volume scales linearly, so 0.05 gives 0.5. Below 1% the
                // sound is stopped by the branch above.
                if ( mrNormalisedPower < 0.1f )
                    aS.volume = mrNormalisedPower * 10.0f;
                else
                    aS.volume = 1.0f;
            }
        }
        else
        {
            // Beyond 32 units a playing sound fades by 10% per frame and stops once under 0.1.
            if ( aS.isPlaying )
            {
                aS.volume *= 0.9f;
                if ( aS.volume < 0.1f )
                    aS.Stop();
            }
            
        }

        // Calculate intended values
        mrNormalisedPower = mrCurrentPower / mrMaxPower;
    }

    /// <summary>
    /// Takes at most one item per call from the hopper, and only when no item is pending and
    /// mrCollectionInhibit has run out. The IDs are tried in a fixed order, so 2500 always wins
    /// over the others. Item 2550 is taken only while docked and only when SpiderBody has more than
    /// 1000 power of free room, matching the 1000 added in UpdateDock.
    /// </summary>
    public void CheckHopper( StorageHopper lHopper )
    {
        if ( mProferredItem != null ) 
            return;

        if ( mrCollectionInhibit > 0.0f )
            return;

        if ( lHopper.RemoveInventoryItem(2500 , 1) > 0 )
        {
            mProferredItem = ItemManager.SpawnItem(2500);
            return;
        }
        if ( lHopper.RemoveInventoryItem(2501 , 1) > 0 )
        {
            mProferredItem = ItemManager.SpawnItem(2501);
            return;
        }
        if ( lHopper.RemoveInventoryItem(2502 , 1) > 0 )
        {
            mProferredItem = ItemManager.SpawnItem(2502);
            return;
        }
        if ( mbSpiderBotDocked && SpiderBody.mrCurrentPower < SpiderBody.mrMaxPower - 1000.0f && lHopper.RemoveInventoryItem(2550 , 1) > 0 )
        {
            mProferredItem = ItemManager.SpawnItem(2550);
            return;
        }
    }

    /// <summary>
    /// The single item waiting to be applied; it is saved in Write, and CheckHopper takes nothing
    /// while it is set.
    /// </summary>
    public ItemBase mProferredItem;

    /// <summary>
    /// Applies the pending item only while docked. Each recognised ID sets its effect on
    /// SpiderBody, marks its data dirty, and clears mProferredItem so CheckHopper can take the next
    /// item.
    /// </summary>
    void UpdateDock()
    {
        if ( mbSpiderBotDocked )
        {
            if ( mProferredItem != null )
            {
                // Only do things for the item once
                if ( mProferredItem.mnItemID == 2500 )
                { // Blasters
                    SpiderBody.mbUnderBlastersFitted = true;
                    SpiderBody.MarkDataDirty = true;
                    mProferredItem = null;
                }
                else if ( mProferredItem.mnItemID == 2501 )
                { // blasters
                    SpiderBody.mbFrontBlastersFitted = true;
                    SpiderBody.MarkDataDirty = true;
                    mProferredItem = null;
                }
                else if ( mProferredItem.mnItemID == 2502 )
                { // pulse rifle
                    SpiderBody.mbPulseRifleFitted = true;
                    SpiderBody.MarkDataDirty = true;
                    mProferredItem = null;
                }
                else if ( mProferredItem.mnItemID == 2550 )
                { // "Powercell"
                    SpiderBody.mrCurrentPower += 1000.0f;
                    SpiderBody.MarkDataDirty = true;
                    mProferredItem = null;
                }
            }
        }
    }
    #endregion

    #region Power Consuming stuff

    /// <summary>
    /// Seeded in the constructor so blocks reach the 100-update threshold at different times.
    /// </summary>
    int mnUpdates = 0;

    /// <summary>
    /// A centre block advances the dock, inhibit timer and link state, then spends its stored
    /// power. Each call probes one cell around the footprint for new consumers. It then offers
    /// power once to each listed consumer in round-robin order, capped by the target's rate, this
    /// machine's rate and the target's free capacity.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        UpdatePlayerDistanceInfo();
        mnUpdates++;
        // Forces a network update every 100 low-frequency updates regardless of whether anything
        // changed.
        if ( mnUpdates >= 100 )
        {
            mnUpdates = 0;
            this.RequestImmediateNetworkUpdate();
        }


        if ( mbIsCenter )
        {
            UpdateDock();
            // The timer keeps falling below zero; CheckHopper only tests whether it is above zero.
            mrCollectionInhibit -= LowFrequencyThread.mrPreviousUpdateTimeStep;

            // Linking is checked before delinking, so at most one of the two walks runs for a
            // given state in this tick.
            if ( mMBMState == MBMState.ReacquiringLink )
            {
                LinkMultiBlockMachine();
            }
            if ( mMBMState == MBMState.Delinking )
            {
                DeconstructMachineFromCentre(null);
            }

        }
        else
        {
            Debug.LogError("Errror, non centre SBB had LFU!");
        }

        // Dead and null consumers are removed before any power is handed out, so the loop below
        // never calls a deleted entity.
        ReleaseExistingPCIs();

        // With no stored power, no new neighbours are probed either.
        if ( mrCurrentPower > 0 )
        {
            LookForPCI();

            int lCount = mAttachedPCI.Count;
            if ( lCount > 0 )
            {
                // FetchRoundRobinInventory advances on each call, so with the list unchanged,
                // lCount calls visit every entry once, starting where the last update stopped.
                for ( int i = 0; i < lCount; ++i )
                {
                    PowerConsumerInterface lTarget = FetchRoundRobinInventory();
                    if ( lTarget == null )
                        continue;

                    if ( !lTarget.WantsPowerFromEntity(this) )
                        continue;

                    // Starts from all stored power and is reduced by each cap below.
                    float lDonorMax = mrCurrentPower;

                    float lMaxTransfer = lTarget.GetMaximumDeliveryRate();
                    float lRemainingBuffer = lTarget.GetRemainingPowerCapacity();

                    // A T4 or T5 store is fed only once its used power does not exceed ours, and
                    // then at a 25th of our store. For example 270000 stored gives 10800 before
                    // the other caps.
                    if ( ( lTarget as SegmentEntity ).mType == eSegmentEntity.PowerStorageBlock_T4 || 
                        ( lTarget as SegmentEntity ).mType == eSegmentEntity.PowerStorageBlock_T5 )
                    {
                        float lAmountUsed = lTarget.GetMaxPower() - lTarget.GetRemainingPowerCapacity();
                        // This should indicate if we have powered up the rest ...

                        // Amount of power on power bank is why this must be delayed ...
                        if ( lAmountUsed > mrCurrentPower )
                            continue;

                        // flatten rate for new ones
                        lDonorMax /= 25.0f; 
                    }

                    // The three caps take the smallest limit. For example 10800 from above, a
                    // target rate of 5000, our rate of 10000 and 3000 free room end at 3000.
                    if ( lDonorMax > lMaxTransfer )
                        lDonorMax = lMaxTransfer;

                    if ( lDonorMax > mrMaxTransferRate )
                        lDonorMax = mrMaxTransferRate;

                    if ( lDonorMax > lRemainingBuffer )
                        lDonorMax = lRemainingBuffer;

                    // Power is deducted only when DeliverPower reports success, so a refused
                    // delivery costs nothing.
                    if ( lDonorMax > 0 )
                    {
                        // Do transfer
                        if ( lTarget.DeliverPower(lDonorMax) )
                        {
                            mrCurrentPower -= lDonorMax;
                            MarkDirtyDelayed();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns, relative to the centre, the next cell just outside one face of the footprint, and
    /// advances the cursor. Each face is walked in full before moving to the next, cycling left,
    /// right, front, behind, under, above. With 15×1×15 the side faces have 15 cells and the top
    /// and bottom 225, so a full sweep takes 510 calls.
    /// </summary>
    private void RoundRobinSide(out int y , out int x , out int z)
    {
        // Every branch overwrites this initial value with the cell count of its face.
        int lIterateUntil = 9;
        if ( mnCurrentSide == 0 ) // Left
        {
            // Example: side 0, index 3 gives y = 0, x = -8 and z = 3 - 7 = -4.
            y = ( mnCurrentSideIndex / MB_Z ) + MB_MIN_Y;
            x = MB_MIN_X - 1;
            z = ( mnCurrentSideIndex % MB_Z ) + MB_MIN_Z;
            lIterateUntil = MB_Y * MB_Z;
        }
        else if ( mnCurrentSide == 1 ) // Right
        {
            y = ( mnCurrentSideIndex / MB_Z ) + MB_MIN_Y;
            x = MB_MAX_X + 1;
            z = ( mnCurrentSideIndex % MB_Z ) + MB_MIN_Z;
            lIterateUntil = MB_Y * MB_Z;
        }
        else if ( mnCurrentSide == 2 ) // Front
        {
            y = ( mnCurrentSideIndex / MB_X ) + MB_MIN_Y;
            x = ( mnCurrentSideIndex % MB_X ) + MB_MIN_X;
            z = MB_MAX_Z + 1;
            lIterateUntil = MB_Y * MB_X;
        }
        else if ( mnCurrentSide == 3 ) // Behind
        {
            y = ( mnCurrentSideIndex / MB_X ) + MB_MIN_Y;
            x = ( mnCurrentSideIndex % MB_X ) + MB_MIN_X;
            z = MB_MIN_Z - 1;
            lIterateUntil = MB_Y * MB_X;
        }
        else if ( mnCurrentSide == 4 ) // Under
        {
            // Example: side 4, index 20 gives y = -1, x = 20 / 15 - 7 = -6 and z = 20 % 15 - 7 =
            // -2.
            y = MB_MIN_Y - 1;
            x = ( mnCurrentSideIndex / MB_Z ) + MB_MIN_X;
            z = ( mnCurrentSideIndex % MB_Z ) + MB_MIN_Z;
            lIterateUntil = MB_X * MB_Z;
        }
        else // above
        {
            y = MB_MAX_Y + 1;
            x = ( mnCurrentSideIndex / MB_Z ) + MB_MIN_X;
            z = ( mnCurrentSideIndex % MB_Z ) + MB_MIN_Z;
            lIterateUntil = MB_X * MB_Z;
        }

        // Incremented after the cell is computed, so index 0 of every face is returned before
        // wrapping.
        ++mnCurrentSideIndex;
        // resistter at end
        if ( mnCurrentSideIndex == lIterateUntil )
        {
            mnCurrentSideIndex = 0;
            // After side 5 the cursor wraps back to side 0.
            mnCurrentSide = ++mnCurrentSide % 6;
        }
    }

    /// <summary>
    /// Removes null and deleted consumers in place; the index is stepped back after each removal so
    /// the shifted next entry is not skipped.
    /// </summary>
    private void ReleaseExistingPCIs()
    {
        for ( int i = 0; i < mAttachedPCI.Count; ++i )
        {
            PowerConsumerInterface lTarget = mAttachedPCI[i];
            if ( lTarget != null )
            {
                // Every consumer is assumed to be a SegmentEntity, since mbDelete is read through
                // this cast.
                if ( ( lTarget as SegmentEntity ).mbDelete )
                {
                    mAttachedPCI.RemoveAt(i);
                    --i;
                    continue;
                }
            }
            else
            {
                mAttachedPCI.RemoveAt(i);
                --i;
                continue;
            }
        }
    }

    /// <summary>
    /// Probes a single neighbouring cell per call, so discovery of consumers is spread over many
    /// updates. An entity that implements PowerConsumerInterface and is not listed yet is appended.
    /// </summary>
    private void LookForPCI()
    {
        int lY , lX , lZ;
        RoundRobinSide(out lY , out lX , out lZ);

        long lCheckX = lX + mnX;
        long lCheckY = lY + mnY;
        long lCheckZ = lZ + mnZ;

        Segment lTargetSegment = AttemptGetSegment(lCheckX , lCheckY , lCheckZ);
        if ( lTargetSegment == null )
        {
            return; // Errr, targetting something we shouldn't!?
        }

        ushort lTargetCube = lTargetSegment.GetCube(lCheckX , lCheckY , lCheckZ);
        // Cubes without entities are skipped before any entity search.
        if ( !CubeHelper.HasEntity(lTargetCube) )
        {
            return; // this block does not have an entity on it
        }

        SegmentEntity lSE = lTargetSegment.SearchEntity(lCheckX , lCheckY , lCheckZ);

        // Null when the entity is not a power consumer, in which case nothing is added.
        PowerConsumerInterface lTakePowerFrom = lSE as PowerConsumerInterface;

        // Purpose of this block, to remove any duplicates in the mAttachedPCI if there are any, by flagging them this way as already existing
        for ( int i = 0; i < mAttachedPCI.Count; ++i )
        {
            // The same pass also drops deleted entries, and clearing lTakePowerFrom on a match
            // keeps the list free of duplicates.
            PowerConsumerInterface lCurrentPCI = mAttachedPCI[i];
            if ( lCurrentPCI != null )
            {
                if ( ( lCurrentPCI as SegmentEntity ).mbDelete )
                {
                    mAttachedPCI.RemoveAt(i);
                    --i;
                }
                else if ( lCurrentPCI == lTakePowerFrom )
                {
                    lTakePowerFrom = null;
                }
            }
        }
        // New consumers go to the end, so the round-robin order of existing ones is kept.
        if ( lTakePowerFrom != null )
        {
            mAttachedPCI.Add(lTakePowerFrom);
        }

    }

    /// <summary>
    /// Returns null only for an empty list; otherwise it returns the entry at the cursor and
    /// advances it.
    /// </summary>
    private PowerConsumerInterface FetchRoundRobinInventory()
    {
        if ( mAttachedPCI.Count == 0 )
            return null;

        // Removals can leave the cursor past the end, so it wraps back to 0.
        if ( mnInventoryRoundRobinPosition >= mAttachedPCI.Count )
            mnInventoryRoundRobinPosition = 0;
        return mAttachedPCI[mnInventoryRoundRobinPosition++];
    }
    #endregion

    #region Helpers

    /// <summary>
    /// Flags both the entity and its segment, and queues the segment with the updater only if it is
    /// not queued yet, so repeated calls add nothing.
    /// </summary>
    private void RequestLowFrequencyUpdates()
    {
        if ( !mbNeedsLowFrequencyUpdate )
        {
            mbNeedsLowFrequencyUpdate = true;
            mSegment.mbNeedsLowFrequencyUpdate = true;

            // Checking mbIsQueuedForUpdate keeps the segment from being added to the updater
            // twice.
            if ( !mSegment.mbIsQueuedForUpdate )
            {
                WorldScript.instance.mSegmentUpdater.AddSegment(mSegment);
            }
        }
    }
    #endregion

    #region FileIO
    public override bool ShouldSave()
    {
        return true;
    }

    /// <summary>
    /// Every block writes its centre flag and link coordinates; only the centre goes on to write
    /// its power, pending item and docked flag. Three false booleans and three zero ints follow,
    /// and Read consumes the same layout.
    /// </summary>
    public override void Write( BinaryWriter writer )
    {
        writer.Write(mbIsCenter);
        writer.Write(mLinkX);
        writer.Write(mLinkY);
        writer.Write(mLinkZ);

        // A component record ends here, and Read stops at the same point for non-centre blocks.
        if ( !mbIsCenter ) // Because block has link request data now?
        {
            return;
        }

        writer.Write(mrCurrentPower);
        ItemFile.SerialiseItem(this.mProferredItem , writer);
        bool lVal = false;
        writer.Write(this.mbSpiderBotDocked);
        writer.Write(lVal);
        writer.Write(lVal);
        writer.Write(lVal);
        int lnVal = 0;
        writer.Write(lnVal);
        writer.Write(lnVal);
        writer.Write(lnVal);
    }

    /// <summary>
    /// Mirrors Write field for field. Every loaded block is set to ReacquiringLink, so the centre
    /// relinks its components on its first low-frequency update.
    /// </summary>
    public override void Read( BinaryReader reader , int entityVersion )
    {
        mbIsCenter = reader.ReadBoolean();
        mLinkX = reader.ReadInt64();
        mLinkY = reader.ReadInt64();
        mLinkZ = reader.ReadInt64();
        mMBMState = MBMState.ReacquiringLink;

        if ( !mbIsCenter )
        {
            return;
        }

        mrCurrentPower = reader.ReadSingle();
        // Loaded power is clamped to the range 0 to mrMaxPower.
        if ( mrCurrentPower < 0.0f )
            mrCurrentPower = 0.0f;
        if ( mrCurrentPower > mrMaxPower )
            mrCurrentPower = mrMaxPower;
        mProferredItem = ItemFile.DeserialiseItem(reader);
        mbSpiderBotDocked = reader.ReadBoolean();
        // On the server a loaded centre is never docked.
        if ( WorldScript.mbIsServer )
            mbSpiderBotDocked = false;

        // These values match the padding written by Write and are read only to keep the stream
        // position in step.
        bool lVal = reader.ReadBoolean();
        lVal = reader.ReadBoolean();
        lVal = reader.ReadBoolean();
        int lnVal = reader.ReadInt32();
        lnVal = reader.ReadInt32();
        lnVal = reader.ReadInt32();

        // Only a centre reaches this line, so only the centre asks for low-frequency updates after
        // loading.
        RequestLowFrequencyUpdates();
    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }
    #endregion

    #region PowerConsumer_Hunger_Games

    /// <summary>
    /// The power-consumer methods below let any cell of the machine act as the centre's store: a
    /// linked component forwards each call to its centre, and the centre, whose mLinkedCenter is
    /// null, answers from its own fields.
    /// </summary>
    public float GetRemainingPowerCapacity()
    {
        if ( mLinkedCenter != null )
        {
            return mLinkedCenter.GetRemainingPowerCapacity();
        }
        return ( mrMaxPower - mrCurrentPower );
    }

    public float GetMaximumDeliveryRate()
    {
        if ( mLinkedCenter != null )
        {
            return mLinkedCenter.GetMaximumDeliveryRate();
        }
        return mrMaxTransferRate;
    }

    public float GetMaxPower()
    {
        if ( mLinkedCenter != null )
        {
            return mLinkedCenter.GetMaxPower();
        }
        return mrMaxPower;
    }

    /// <summary>
    /// Delivery is all or nothing. For example, with 500 of room an amount of 600 returns false and
    /// adds nothing, while 500 fills the store exactly.
    /// </summary>
    public bool DeliverPower(float amount)
    {
        if ( mLinkedCenter != null )
        {
            return mLinkedCenter.DeliverPower(amount);
        }
        if ( !mbIsCenter )
            Debug.Log("t4b derp");
        if ( amount > this.GetRemainingPowerCapacity() )
        {
            return false;
        }
        this.mrCurrentPower += amount;
        MarkDirtyDelayed();
        return true;
    }

    /// <summary>
    /// The centre always accepts power; a component accepts it only while it has a linked centre.
    /// </summary>
    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        return ( mbIsCenter || ( mLinkedCenter != null && mLinkedCenter.WantsPowerFromEntity(entity) ) );
    }
    #endregion

    /// <summary>
    /// Always reports itself as an obstruction.
    /// </summary>
    public bool IsBuildObstruction()
    {
        return true;
    }

    #region holobase stuff
    ///Create a holobase entity corresponding this actual entity 
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        // Only the centre gets a visualisation: the preview cube scaled to 15×1×15, the same as
        // MB_X, MB_Y and MB_Z, so one holobase entity covers the whole machine. Components return
        // null.
        var entity_creation_params = new HolobaseEntityCreationParameters(this);

        if(mbIsCenter)
        {
            var vis = entity_creation_params.AddVisualisation(holobase.mPreviewCube);
            vis.Scale = new Vector3(15, 1, 15);
            vis.Color = new Color(1.0f, 0.7f, 1.0f);
        }
        else
        {
            return null;
        }

        return holobase.CreateHolobaseEntity( entity_creation_params );
    }
    #endregion
}
