/*
 * Runs a 5×3×5 multi-block machine built from placement blocks. CheckForCompletedMachine scans
 * around a newly placed placement block for exactly one possible centre, and
 * BuildMultiBlockMachine turns that box into machine cubes; the centre entity then links every
 * component to itself during its low-frequency updates. Only the centre holds state and does work:
 * bars given to DepositBar cool in four parallel slots, move into four storage slots, and one
 * stored item per update is pushed into hoppers or mass storage found by scanning the cells just
 * outside the box's faces. Component blocks forward pipe checks and popup text to the centre.
 * Deleting any linked part makes the centre turn the remaining cubes back into placement blocks,
 * retrying on later updates while segments are unavailable.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.IO;

public class ContinuousCastingBasin : MachineEntity
{
    /// <summary>
    /// Data value paired with PLACEMENT_CUBE_TYPE; the completion scan only counts placement cubes
    /// carrying this value, and deconstruction and OnDelete produce this same pair.
    /// </summary>
    public const ushort PLACEMENT_VALUE = 15;
    /// <summary>
    /// BuildMultiBlockMachine writes CUBE_TYPE with this value at every cell except the centre,
    /// which gets CENTER_VALUE; the constructor uses the value to decide which entity does the
    /// work.
    /// </summary>
    public const ushort COMPONENT_VALUE = 0;
    public const ushort CENTER_VALUE = 1; //This block is the centre bit of the whole construction
    public const string SHORT_NAME = "CASTING BASIN";
    public const ushort CUBE_TYPE = 598;
    public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.ContinuousCastingBasin;
    public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.ContinuousCastingBasin;
    /// <summary>
    /// Size of the cooling, timer and storage arrays and the bound for the pipe connection loop;
    /// DropOffResources and GetPopupText index the arrays with a literal 4, and pipeConnections has
    /// four entries.
    /// </summary>
    public const int PARALLEL_AMOUNT = 4;
    /// <summary>
    /// Starting value of each cooling slot's timer, reduced by
    /// LowFrequencyThread.mrPreviousUpdateTimeStep on every low-frequency update of the centre.
    /// </summary>
    public const float COOL_TIME = 2.85f;

    private const ushort PLACEMENT_CUBE_TYPE = 600;
    private const ushort HOPPER_CUBE_TYPE = 505;
    private const ushort MASS_STORAGE_CUBE_TYPE = 527;


    /// <summary>
    /// Set from lValue in the constructor or from saved data in Read; only an entity with this flag
    /// allocates the item arrays and runs update work.
    /// </summary>
    public bool mbIsCenter;
    /// <summary>
    /// Set by AttachToCentreBlock, which the shown code calls only on components, so on the centre
    /// this stays null; GetPopupText depends on that to tell the two apart.
    /// </summary>
    public ContinuousCastingBasin mLinkedCenter;

    //Linking / building
    public MachineEntity.MBMState mMBMState = MBMState.WaitingForLink;
    //Position of the centre block this piece is linked to
    public long mLinkX;
    public long mLinkY;
    public long mLinkZ;

    /// <summary>
    /// Filled by LookForMachines and pruned of deleted entries there and in DropOffResources; Write
    /// does not save these lists, so after loading they are rebuilt only by rescanning.
    /// </summary>
    public List<StorageHopper> mAttachedHoppers = new List<StorageHopper>();
    public List<MassStorageCrate> mAttachedMassStorage = new List<MassStorageCrate>();

    /// <summary>
    /// Round-robin cursors; they are always used modulo the current list count, so they never index
    /// past the end.
    /// </summary>
    int mnHopperRoundRobinPosition;
    int mnMassStorageRoundRobinPosition;

    /// <summary>
    /// Cursor for RoundRobinSide: mnCurrentSide picks one of six faces (0 to 5), and
    /// mnCurrentSideIndex is the position within that face.
    /// </summary>
    public int mnCurrentSideIndex;
    public int mnCurrentSide;

    /// <summary>
    /// Slot i here pairs with mItemCoolTimers[i]; a null entry marks a free slot. These arrays
    /// exist only on the centre.
    /// </summary>
    public ItemBase[] mItemsCooling;
    public float[] mItemCoolTimers;
    /// <summary>
    /// Cooled items waiting to leave the machine; StoreCooledItem fills the slots and
    /// DropOffResources empties them.
    /// </summary>
    public ItemBase[] mItemsStored;

    /// <summary>
    /// Start offset for choosing which stored slot DropOffResources tries next, so one slot does
    /// not always go first.
    /// </summary>
    int mnDropOffRoundRobin;

    public string FriendlyState = "Unknown state!";
    int mnUpdates;

    /// <summary>
    /// Every cube of the machine gets an entity, but only the one built with CENTER_VALUE becomes
    /// the working centre.
    /// </summary>
    public ContinuousCastingBasin(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) : base(eSegmentEntity.ContinuousCastingBasin, SpawnableObjectEnum.ContinuousCastingBasin, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        // Components stay in WaitingForLink until the centre's LinkMultiBlockMachine attaches
        // them.
        mMBMState = MachineEntity.MBMState.WaitingForLink;

        //Only the centre segment will be spawned so if this isn't the centre then it doesn't need anything else
        if (lValue == CENTER_VALUE)
        {
            mbIsCenter = true;
            // Starting in ReacquiringLink makes the first LowFrequencyUpdate call
            // LinkMultiBlockMachine.
            mMBMState = MachineEntity.MBMState.ReacquiringLink;

            RequestLowFrequencyUpdates();
            mbNeedsUnityUpdate = true;
            // Components leave these arrays null, so any method that reads them must run on the
            // centre.
            mItemsCooling = new ItemBase[PARALLEL_AMOUNT];
            mItemCoolTimers = new float[PARALLEL_AMOUNT];
            mItemsStored = new ItemBase[PARALLEL_AMOUNT];
        }
    }

    /// <summary>
    /// Walks the box around this centre and turns every cube still holding CUBE_TYPE back into a
    /// placement block, then does the same for the centre. deletedBlock is the entity already being
    /// removed and is skipped; LowFrequencyUpdate passes null when it retries.
    /// </summary>
    void DeconstructMachineFromCentre(ContinuousCastingBasin deletedBlock)
    {
        Debug.LogWarning("Deconstructing " + SHORT_NAME + " into placement blocks");

        for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++)
        {
            for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    long checkX = mnX + x;
                    long checkY = mnY + y;
                    long checkZ = mnZ + z;

                    // The centre is handled last, after the loop, so its own cell is skipped here.
                    if (x == 0 && y == 0 && z == 0)
                    {
                        continue;
                    }

                    // The deleted block's cell is left alone because that entity is already being
                    // removed.
                    if (deletedBlock != null)
                    {
                        //if deleted block is not an entity position
                        if (checkX == deletedBlock.mnX && checkY == deletedBlock.mnY && checkZ == deletedBlock.mnZ)
                        {
                            continue;
                        }
                    }

                    Segment s = WorldScript.instance.GetSegment(checkX, checkY, checkZ);
                    // An unavailable segment aborts the whole pass; the Delinking state makes
                    // LowFrequencyUpdate call this again with null on a later update.
                    if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
                    {
                        mMBMState = MachineEntity.MBMState.Delinking;
                        this.RequestLowFrequencyUpdates();
                        return;
                    }

                    ushort cube = s.GetCube(checkX, checkY, checkZ);

                    // Only cells still holding CUBE_TYPE are converted, so on a retry the cells
                    // already turned into placement blocks are passed over.
                    if (cube == CUBE_TYPE)
                    {
                        ContinuousCastingBasin block = s.FetchEntity(eSegmentEntity.ContinuousCastingBasin, checkX, checkY, checkZ) as ContinuousCastingBasin;
                        if (block == null)
                        {
                            Debug.LogWarning("Failed to refind a " + SHORT_NAME + " entity? wut?");
                            continue;
                        }

                        block.DeconstructSingleBlock();
                    }
                }
            }
        }

        // When the centre itself is the deleted block, it is excluded here just as it was excluded
        // from the loop.
        if (this != deletedBlock)
        {
            DeconstructSingleBlock();
        }
    }

    /// <summary>
    /// Sets Delinked before rebuilding the cell, so if OnDelete runs for this entity it takes
    /// neither branch: no item drop, no warning and no further deconstruction.
    /// </summary>
    void DeconstructSingleBlock()
    {
        mMBMState = MachineEntity.MBMState.Delinked;

        //Destroy this and drop an item
        WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, PLACEMENT_CUBE_TYPE, PLACEMENT_VALUE);
    }

    /// <summary>
    /// Attaches every component entity in the box to this centre. It returns early if a segment or
    /// entity is not yet available, which leaves the state at ReacquiringLink so the next
    /// LowFrequencyUpdate retries the whole pass.
    /// </summary>
    void LinkMultiBlockMachine()
    {
        for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++)
        {
            for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    long checkX = mnX + x;
                    long checkY = mnY + y;
                    long checkZ = mnZ + z;

                    if (x == 0 && y == 0 && z == 0)
                    {
                        continue;
                    }
                    // A missing segment ends this pass without finishing construction.
                    Segment s = AttemptGetSegment(checkX, checkY, checkZ);
                    if (s == null)
                    {
                        return;
                    }
                    ushort cube = s.GetCube(checkX, checkY, checkZ);

                    if (cube == CUBE_TYPE)
                    {
                        ContinuousCastingBasin block = s.FetchEntity(eSegmentEntity.ContinuousCastingBasin, checkX, checkY, checkZ) as ContinuousCastingBasin;
                        // The cube is present but its entity is not yet, so the pass waits for a
                        // later update.
                        if (block == null)
                        {
                            return;
                        }
                        // Components already linked to this same centre are skipped, so a retried
                        // pass only touches the ones still unlinked.
                        if (block.mMBMState == MachineEntity.MBMState.Linked)
                        {
                            if (block.mLinkedCenter == this)
                            {
                                continue;
                            }
                        }

                        block.mMBMState = MachineEntity.MBMState.Linked;
                        block.AttachToCentreBlock(this);
                    }
                    else
                    {
                        // A wrong cube only logs a warning; the loop goes on and construction
                        // still finishes.
                        Debug.LogWarning("Found badly formed " + SHORT_NAME + "?");
                    }
                }
            }
        }


        Debug.Log(SHORT_NAME + " successfully linked to all sides!");
        ContructionFinished();
        DropExtraSegments(null);
    }

    /// <summary>
    /// Marks the centre Linked; the graphics regeneration and the delayed dirty mark apply the
    /// change to the centre's segment.
    /// </summary>
    void ContructionFinished()
    {
        FriendlyState = SHORT_NAME + " Constructed!";
        mMBMState = MachineEntity.MBMState.Linked;
        this.mSegment.RequestRegenerateGraphics();
        this.MarkDirtyDelayed();
    }

    /// <summary>
    /// Links a component to its centre and stores the centre's position, which Write saves.
    /// </summary>
    void AttachToCentreBlock(ContinuousCastingBasin centerBlock)
    {
        if (centerBlock == null)
        {
            Debug.LogError("Error, can't set side - requested centre is null!");
        }

        mMBMState = MachineEntity.MBMState.Linked;
        // Only the X coordinate is compared; when it differs from the stored link, the block is
        // marked dirty and its segment's graphics are regenerated.
        if (mLinkX != centerBlock.mnX)
        {
            this.MarkDirtyDelayed();
            this.mSegment.RequestRegenerateGraphics();
        }

        mLinkedCenter = centerBlock;
        mLinkX = centerBlock.mnX;
        mLinkY = centerBlock.mnY;
        mLinkZ = centerBlock.mnZ;
    }

    /// <summary>
    /// Box size in cells. Odd sizes keep the box symmetric around the centre: 5 gives offsets -2 to
    /// 2, and 3 gives -1 to 1. CheckForCompletedMachine logs an error when this does not hold.
    /// </summary>
    private static int MB_X = 5;
    private static int MB_Y = 3;
    private static int MB_Z = 5;

    private static int MB_MIN_X = -(MB_X / 2);
    private static int MB_MIN_Y = -(MB_Y / 2);
    private static int MB_MIN_Z = -(MB_Z / 2);

    private static int MB_MAX_X = -MB_MIN_X;
    private static int MB_MAX_Y = -MB_MIN_Y;
    private static int MB_MAX_Z = -MB_MIN_Z;

    /// <summary>
    /// Twice the half-size (4, 2 and 4). Every cell of a box whose centre lies within the half-size
    /// of the placed block falls within these offsets, so the completion scan covers each candidate
    /// box in full.
    /// </summary>
    private static int MB_OUTER_X = MB_MAX_X * 2;
    private static int MB_OUTER_Y = MB_MAX_Y * 2;
    private static int MB_OUTER_Z = MB_MAX_Z * 2;

    /// <summary>
    /// Counts consecutive matching placement blocks stepping from (lastX, lastY, lastZ) by (x, y,
    /// z), not counting the start cell. Example: with matching blocks at lastX-1 and lastX-2 and
    /// something else at lastX-3, the step (-1,0,0) returns 2.
    /// </summary>
    private static int GetExtents(int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum)
    {
        long cX = lastX;
        long cY = lastY;
        long cZ = lastZ;

        int extents = 0;
        // The walk stops after at most 100 steps even inside a very long run of placement blocks.
        for (int maxFail = 0; maxFail < 100; maxFail++)
        {
            cX += x;
            cY += y;
            cZ += z;

            if (IsCubeThisMachine(cX, cY, cZ, frustrum))
            {
                extents++;
            }
            else
            {
                break;
            }
        }

        return extents;
    }
    /// <summary>
    /// An unavailable or destroyed segment counts as not part of the machine, and so does a
    /// placement cube carrying any other value.
    /// </summary>
    private static bool IsCubeThisMachine(long checkX, long checkY, long checkZ, WorldFrustrum frustrum)
    {
        Segment s = frustrum.GetSegment(checkX, checkY, checkZ);
        if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
        {
            return false;
        }

        ushort cube = s.GetCube(checkX, checkY, checkZ);

        if (cube != PLACEMENT_CUBE_TYPE)
        {
            return false;
        }

        ushort value = s.GetCubeData(checkX, checkY, checkZ).mValue;
        if (value != PLACEMENT_VALUE)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Called with the position of a newly placed block. It finds the single centre whose full
    /// 5×3×5 box would consist of matching placement blocks and builds the machine there. It does
    /// nothing if the run is too short on any axis, if any nearby segment is not ready, or if no
    /// centre or more than one centre qualifies.
    /// </summary>
    public static void CheckForCompletedMachine(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
    {
        // These checks only log; the method carries on regardless.
        if (-MB_MIN_X + MB_MAX_X + 1 != MB_X)
        {
            Debug.LogError("Error, X is configured wrongly");
        }
        if (-MB_MIN_Y + MB_MAX_Y + 1 != MB_Y)
        {
            Debug.LogError("Error, Y is configured wrongly");
        }
        if (-MB_MIN_Z + MB_MAX_Z + 1 != MB_Z)
        {
            Debug.LogError("Error, Z is configured wrongly");
        }

        // The span on each axis is the run to the negative side plus the run to the positive side
        // plus the placed block. Example: 1 block to the left and 3 to the right gives 5, which
        // passes for X.
        int extentsX = GetExtents(-1, 0, 0, lastX, lastY, lastZ, frustrum);
        extentsX += GetExtents(1, 0, 0, lastX, lastY, lastZ, frustrum);
        extentsX += 1; //Don't forget to include the block itself!
        if (MB_X > extentsX)
        {
            Debug.LogWarning(SHORT_NAME + " isn't big enough along X(" + extentsX + ")");
            return;
        }
        int extentsY = GetExtents(0, -1, 0, lastX, lastY, lastZ, frustrum);
        extentsY += GetExtents(0, 1, 0, lastX, lastY, lastZ, frustrum);
        extentsY += 1; //Don't forget to include the block itself!
        if (MB_Y > extentsY)
        {
            Debug.LogWarning(SHORT_NAME + " isn't big enough along Y(" + extentsY + ")");
            return;
        }
        int extentsZ = GetExtents(0, 0, -1, lastX, lastY, lastZ, frustrum);
        extentsZ += GetExtents(0, 0, 1, lastX, lastY, lastZ, frustrum);
        extentsZ += 1; //Don't forget to include the block itself!
        if (MB_Z > extentsZ)
        {
            Debug.LogWarning(SHORT_NAME + " isn't big enough along Z(" + extentsZ + ")");
            return;
        }

        Debug.LogWarning(SHORT_NAME + " is detecting test span of " + extentsX + ":" + extentsY + ":" + extentsZ);

        // Marks every possible centre offset from the placed block. Offset (x, y, z) maps to index
        // (x+2, y+1, z+2), so (-2,-1,-2) is [0,0,0] and (2,1,2) is [4,2,4].
        bool[,,] validArray = new bool[MB_X, MB_Y, MB_Z];

        for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++)
        {
            for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    validArray[x + MB_MAX_X, y + MB_MAX_Y, z + MB_MAX_Z] = true;
                }
            }
        }

        //Loop titerator on steroids
        for (int ry = -MB_OUTER_Y; ry <= MB_OUTER_Y; ry++)
        {
            for (int rz = -MB_OUTER_Z; rz <= MB_OUTER_Z; rz++)
            {
                for (int rx = -MB_OUTER_X; rx <= MB_OUTER_X; rx++)
                {
                    // The placed block is taken to be a valid placement block, so its own cell
                    // never rules out a centre.
                    if (rx == 0 && ry == 0 && rz == 0)
                    {
                        continue;
                    }
                    //Safely cover every possibility where this machine could be detected
                    Segment s = frustrum.GetSegment(lastX + rx, lastY + ry, lastZ + rz);
                    if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
                    {
                        return; //One of the potential locations is outside the range of detectable blocks - wait for the machine to load first
                    }
                    ushort cube = s.GetCube(lastX + rx, lastY + ry, lastZ + rz);
                    bool valid = false;
                    if (cube == PLACEMENT_CUBE_TYPE)
                    {
                        ushort value = s.GetCubeData(lastX + rx, lastY + ry, lastZ + rz).mValue;
                        if (value == PLACEMENT_VALUE)
                        {
                            valid = true;
                        }
                    }

                    // A cell that is not a matching placement block rules out every candidate
                    // centre whose box contains it, meaning centres at offsets (rx+x, ry+y, rz+z)
                    // within the box range. Example: a bad cell at rx=3 eliminates candidate
                    // centres with x from 1 to 2.
                    if (!valid)
                    {
                        //Loop over every part of the potential machine where its not valid and remove that zone from the valid overall target
                        for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++)
                        {
                            for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++)
                            {
                                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                                {
                                    // These are offsets of candidate centres relative to the
                                    // placed block, not world coordinates.
                                    int checkX = rx + x;
                                    int checkY = ry + y;
                                    int checkZ = rz + z;

                                    // Centres more than a half-size away from the placed block
                                    // were never candidates, so they are ignored.
                                    if (checkX < MB_MIN_X || checkX > MB_MAX_X || checkY < MB_MIN_Y || checkY > MB_MAX_Y || checkZ < MB_MIN_Z || checkZ > MB_MAX_Z)
                                    {
                                        continue;
                                    }

                                    validArray[checkX + MB_MAX_X, checkY + MB_MAX_Y, checkZ + MB_MAX_Z] = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        int totalValid = 0;
        for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++)
        {
            for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    if (validArray[x + MB_MAX_X, y + MB_MAX_Y, z + MB_MAX_Z])
                    {
                        totalValid++;
                    }
                }
            }
        }
        // More than one survivor means the placement blocks allow more than one box position. For
        // example, a run of 6 along X leaves two possible centres, so nothing is built.
        if (totalValid > 1)
        {
            Debug.LogWarning("Warning, OE has too many valid positions (" + totalValid + ")");
            return;
        }
        else if (totalValid == 0)
        {
            // No valid centre means the shape is incomplete; this case is silent because it is the
            // normal state while the player is still building.
            return;
        }

        for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++)
        {
            for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    if (validArray[x + MB_MAX_X, y + MB_MAX_Y, z + MB_MAX_Z])
                    {
                        // Since exactly one candidate survived, the first success ends the method.
                        if (BuildMultiBlockMachine(frustrum, lastX + x, lastY + y, lastZ + z))
                        {
                            //Finished!
                            return;
                        }
                        else
                        {
                            Debug.LogError("Error, failed to build " + SHORT_NAME + " due to bad segment?");
                        }
                    }
                }
            }
        }
        if (totalValid != 0)
        {
            Debug.LogError("Error, thought we found a valid position, but failed to build the " + SHORT_NAME + "?");
        }
    }

    /// <summary>
    /// Rewrites every cell of the box around the given centre as CUBE_TYPE, with CENTER_VALUE at
    /// the centre and COMPONENT_VALUE elsewhere. Returns false if any cell's segment was not ready;
    /// the cells in ready segments are still written.
    /// </summary>
    public static bool BuildMultiBlockMachine(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
    {
        HashSet<Segment> l = new HashSet<Segment>();

        bool valid = true;
        try
        {
            // Research is granted before any cell is checked, so it happens even when the build
            // fails.
            WorldScript.mLocalPlayer.mResearch.GiveResearch(CUBE_TYPE, COMPONENT_VALUE);//Alerts for new cube in this machine set
            for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++)
            {
                for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++)
                {
                    for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                    {
                        Segment s = frustrum.GetSegment(centerX + x, centerY + y, centerZ + z);
                        if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
                        {
                            valid = false;
                        }
                        else
                        {
                            // The HashSet makes each segment call BeginProcessing once, and the
                            // finally block pairs each call with exactly one EndProcessing, even
                            // if an exception is thrown.
                            if (!l.Contains(s))
                            {
                                l.Add(s);
                                s.BeginProcessing();
                            }

                            if (x == 0 && y == 0 && z == 0)
                            {
                                // Only the centre cell gets CENTER_VALUE, which is the value that
                                // makes the constructor create the working entity.
                                frustrum.BuildOrientation(s, centerX + x, centerY + y, centerZ + z, CUBE_TYPE, CENTER_VALUE, 0 | 1 | 64);
                            }
                            else
                            {
                                frustrum.BuildOrientation(s, centerX + x, centerY + y, centerZ + z, CUBE_TYPE, COMPONENT_VALUE, 0 | 1 | 64);
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            foreach (Segment s in l)
            {
                s.EndProcessing();
            }

            // Runs once after all segments have ended processing, whether or not the build
            // succeeded.
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
        }

        if (!valid)
        {
            Debug.LogError("Error, failed to build " + SHORT_NAME + " as one of it's segments wasn't valid!");
        }

        return valid;
    }

    /// <summary>
    /// Deleting any linked part takes down the whole machine. One placement item is dropped for the
    /// deleted cell, and the rest are turned back into placement blocks through the centre.
    /// Entities already set to Delinked by DeconstructSingleBlock skip all of this.
    /// </summary>
    public override void OnDelete()
    {
        base.OnDelete();
        // Only linked parts drop an item, so blocks being converted during deconstruction do not
        // drop extra ones.
        if (mMBMState == MBMState.Linked)
        {
            //Drop the block as an item so the player can pick it up. Will only drop once (a block can only be deleted by one player as it is resolved on the server and confirmed before destructing)
            if (WorldScript.mbIsServer)
            {
                ItemManager.DropNewCubeStack(PLACEMENT_CUBE_TYPE, PLACEMENT_VALUE, 1, mnX, mnY, mnZ, Vector3.zero);
            }

            mMBMState = MachineEntity.MBMState.Delinking;
            // A deleted centre runs the deconstruction itself, passing itself so that its own cell
            // is skipped.
            if (mbIsCenter)
            {
                //I was destroyed, so now deconstruct myself from my side
                DeconstructMachineFromCentre(this);
            }
            else
            {
                //Nothing much to do with sides, find the centre and clear all attached sides
                if (mLinkedCenter == null)
                {
                    Debug.LogWarning("Error, CASTING BASIN had no linked centre, so cannot destroy linked centre?");
                }
                else
                {
                    //Deconstruct the whole, but exclude myself from the process as I'm already deleting
                    mLinkedCenter.DeconstructMachineFromCentre(this);
                }
            }
        }
        else if (mMBMState != MBMState.Delinked)
        {
            // Parts deleted before linking, or during a pending Delinking, only log a warning.
            Debug.LogWarning("Deleted " + SHORT_NAME + " while in state " + mMBMState);
        }
    }

    /// <summary>
    /// Components never spawn a game object, so the centre's object represents the whole machine.
    /// </summary>
    public override void SpawnGameObject()
    {
        mObjectType = SpawnableObjectEnum.ContinuousCastingBasin; // overriden since there are two possible spawnable entities for a single entity type
        if (mbIsCenter)
        {
            //Only the center spawns the gameobject
            base.SpawnGameObject();
        }
    }

    public override void DropGameObject()
    {
        base.DropGameObject();
    }

    /// <summary>
    /// Does nothing on components. On the centre it first resolves any pending link or unlink, then
    /// scans one neighbouring cell, advances cooling and tries one drop-off. Because cooling runs
    /// before drop-off, an item stored this update can leave in the same update.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        if (mbIsCenter)
        {
            //Handle transitions on the map
            if (mMBMState == MachineEntity.MBMState.ReacquiringLink)
            {
                LinkMultiBlockMachine();
            }
            if (mMBMState == MachineEntity.MBMState.Delinking)
            {
                // Passes null because the deleted block was already excluded on the first attempt,
                // and its cell no longer holds CUBE_TYPE.
                DeconstructMachineFromCentre(null);
            }

            LookForMachines();
            UpdateCooling();
            DropOffResources();
            mnUpdates++;
        }
    }
    /// <summary>
    /// Checks one cell outside the box per call, as chosen by RoundRobinSide, and registers any
    /// hopper or mass storage crate found there. A full sweep of all faces takes 110 calls.
    /// </summary>
    private void LookForMachines()
    {
        int y, x, z;
        RoundRobinSide(out y, out x, out z);

        long checkX = x + mnX;
        long checkY = y + mnY;
        long checkZ = z + mnZ;

        Segment checkSegment = AttemptGetSegment(checkX, checkY, checkZ);
        if (checkSegment == null)
        {
            // A cell whose segment cannot be fetched is skipped; the cursor has already moved on,
            // so it is checked again on the next sweep.
            return;
        }
        ushort checkCube = checkSegment.GetCube(checkX, checkY, checkZ);

        if (checkCube == HOPPER_CUBE_TYPE)
        {
            AddAttachedHopper(checkSegment, checkX, checkY, checkZ);
        }
        else if (checkCube == MASS_STORAGE_CUBE_TYPE)
        {
            AddAttachedMassStorage(checkSegment, checkX, checkY, checkZ);
        }
    }
    /// <summary>
    /// Adds the hopper entity at the given cell unless it is already listed. The same pass also
    /// removes listed hoppers that are flagged for deletion.
    /// </summary>
    private void AddAttachedHopper(Segment checkSegment, long tx, long ty, long tz)
    {
        StorageHopper foundHopper = checkSegment.FetchEntity(eSegmentEntity.StorageHopper, tx, ty, tz) as StorageHopper;

        //Quick cleanup check
        for (int i = 0; i < mAttachedHoppers.Count; i++)
        {
            StorageHopper check = mAttachedHoppers[i];
            if (check != null)
            {
                if (check.mbDelete)
                {
                    // Stepping i back after RemoveAt keeps the element that shifted into slot i
                    // from being skipped.
                    mAttachedHoppers.RemoveAt(i);
                    i--;
                    continue;
                }
                else if (check == foundHopper)
                {
                    // Already attached, so it is cleared to prevent a duplicate entry; the loop
                    // still finishes so that pruning completes.
                    foundHopper = null;
                }
            }
        }

        // Also null when the cell has no StorageHopper entity yet, in which case nothing is added.
        if (foundHopper != null)
        {
            mAttachedHoppers.Add(foundHopper);
            Debug.Log("Trencher Motor now has " + mAttachedHoppers.Count + " attached hoppers");
        }
    }
    /// <summary>
    /// Follows the same pruning and no-duplicate rules as AddAttachedHopper, applied to mass
    /// storage crates.
    /// </summary>
    private void AddAttachedMassStorage(Segment checkSegment, long tx, long ty, long tz)
    {
        MassStorageCrate foundCrate = checkSegment.FetchEntity(eSegmentEntity.MassStorageCrate, tx, ty, tz) as MassStorageCrate;

        //Quick cleanup check
        for (int i = 0; i < mAttachedMassStorage.Count; i++)
        {
            MassStorageCrate check = mAttachedMassStorage[i];
            if (check != null)
            {
                if (check.mbDelete)
                {
                    mAttachedMassStorage.RemoveAt(i);
                    i--;
                    continue;
                }
                else if (check == foundCrate)
                {
                    foundCrate = null;
                }
            }
        }

        if (foundCrate != null)
        {
            mAttachedMassStorage.Add(foundCrate);
            Debug.Log("Trencher Motor now has " + mAttachedMassStorage.Count + " attached Crates");
        }
    }
    /// <summary>
    /// Returns the offset from the centre of the next cell just outside one face of the box and
    /// advances the cursor. The X faces (sides 0 and 1) and the Z faces (sides 4 and 5) have 15
    /// cells each (5×3), and the Y faces (sides 2 and 3) have 25 cells (5×5).
    /// </summary>
    private void RoundRobinSide(out int y, out int x, out int z)
    {
        bool wrapSide = false;

        if (mnCurrentSide == 0)
        {
            // Side 0 lies at x = -3, one cell beyond the box. Example: index 7 gives y = 7/5-1 = 0
            // and z = 7%5-2 = 0, which is the cell level with the centre.
            y = (mnCurrentSideIndex / 5) - 1;
            x = -3;
            z = mnCurrentSideIndex % 5 - 2;
            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 15)
            {
                wrapSide = true;
            }
        }
        else if (mnCurrentSide == 1)
        {
            y = (mnCurrentSideIndex / 5) - 1;
            x = 3;
            z = mnCurrentSideIndex % 5 - 2;
            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 15)
            {
                wrapSide = true;
            }
        }
        else if (mnCurrentSide == 2)
        {
            // The Y faces lie at y = ±2, just beyond the box's y range of -1 to 1, and cover the
            // full 5×5 of x and z.
            y = -2;
            x = (mnCurrentSideIndex / 5) - 2;
            z = mnCurrentSideIndex % 5 - 2;
            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 25)
            {
                wrapSide = true;
            }
        }
        else if (mnCurrentSide == 3)
        {
            y = 2;
            x = (mnCurrentSideIndex / 5) - 2;
            z = mnCurrentSideIndex % 5 - 2;
            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 25)
            {
                wrapSide = true;
            }
        }
        else if (mnCurrentSide == 4)
        {
            // The Z faces lie at z = ±3; the index runs over x from -2 to 2 and y from -1 to 1.
            y = (mnCurrentSideIndex / 5) - 1;
            x = mnCurrentSideIndex % 5 - 2;
            z = -3;
            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 15)
            {
                wrapSide = true;
            }
        }
        else
        {
            y = (mnCurrentSideIndex / 5) - 1;
            x = mnCurrentSideIndex % 5 - 2;
            z = 3;
            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 15)
            {
                wrapSide = true;
            }
        }

        // After the last cell of a face, the cursor moves to the next face and wraps from side 5
        // back to side 0.
        if (wrapSide)
        {
            mnCurrentSideIndex = 0;
            mnCurrentSide = (mnCurrentSide + 1) % 6;
        }
    }

    /// <summary>
    /// Counts down each occupied slot. When a timer reaches zero or below and the item cannot be
    /// stored because storage is full, the item stays in its slot and the store is retried on every
    /// later update; the timer keeps going negative meanwhile.
    /// </summary>
    private void UpdateCooling()
    {
        // Cool any items that are ready to be cooled
        for (int i = 0; i < PARALLEL_AMOUNT; i++)
        {
            if (mItemsCooling[i] != null)
            {
                mItemCoolTimers[i] -= LowFrequencyThread.mrPreviousUpdateTimeStep;
                if (mItemCoolTimers[i] <= 0.0f)
                {
                    if (StoreCooledItem(mItemsCooling[i]))
                    {
                        mItemsCooling[i] = null;
                        continue;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Merges the item into any stored stack that accepts it whole; otherwise it uses the first
    /// empty storage slot. Returns false only when no stack takes it and all four slots are
    /// occupied.
    /// </summary>
    private bool StoreCooledItem(ItemBase cooledItem)
    {
        // Attempt to stack items together, if possible
        for (int i = 0; i < PARALLEL_AMOUNT; i++)
        {
            if (mItemsStored[i] != null)
            {
                if (ItemManager.StackWholeItems(mItemsStored[i], cooledItem, true))
                {
                    return true;
                }
            }
        }
        // Otherwise, place it in the first free internal slot
        for (int i = 0; i < PARALLEL_AMOUNT; i++)
        {
            if (mItemsStored[i] == null)
            {
                mItemsStored[i] = cooledItem;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts a new bar into the first free cooling slot and starts its timer at COOL_TIME.
    /// Returns false when all four slots are cooling. Only valid on the centre, since only the
    /// centre has these arrays.
    /// </summary>
    public bool DepositBar(CraftData data)
    {
        for (int i = 0; i < PARALLEL_AMOUNT; i++)
        {
            if (mItemsCooling[i] == null)
            {
                mItemCoolTimers[i] = COOL_TIME;
                mItemsCooling[i] = ItemManager.SpawnItem(data);
                return true;
            }
        }
        return false;
    }

    // Pipe connection code

    // Pipes are auto detected when attached, and setup in this order for rotational symmetry (CW) : top, right, bottom, left
    public static CubeCoord[] pipeConnections = new CubeCoord[] {
        new CubeCoord(2, 0, 0),
        new CubeCoord(0, 0, 2),
        new CubeCoord(-2, 0, 0),
        new CubeCoord(0, 0, -2)
    };
    /// <summary>
    /// Each entry pairs by index with pipeConnections; CanConnectFurnace requires an incoming
    /// pipe's direction to be the opposite of the entry at the matching index.
    /// </summary>
    public static ushort[] pipeOrientations = new ushort[] { 16, 8, 32, 4 };

    /// <summary>
    /// Components forward the check to their centre, so a pipe can attach anywhere on the machine.
    /// The centre accepts a pipe only at one of the four connection cells, and only with a
    /// direction opposite to that cell's paired orientation.
    /// </summary>
    public bool CanConnectFurnace(long x, long y, long z, ushort incomingDir)
    {
        if (mbIsCenter == false)
        {
            // A component whose centre was lost refuses every connection.
            if (mLinkedCenter != null)
                return mLinkedCenter.CanConnectFurnace(x, y, z, incomingDir);
            else
                return false; // lost center
        }
        for (int i = 0; i < PARALLEL_AMOUNT; ++i)
        {
            CubeCoord offset = pipeConnections[i];
            offset.x += mnX;
            offset.y += mnY;
            offset.z += mnZ;
            ushort dir = pipeOrientations[i]; // clockwise
            // Only the first matching connection point decides the result; a position match with
            // the wrong direction is rejected immediately.
            if (x == offset.x && y == offset.y && z == offset.z)
            {
                if (CubeHelper.IsOppositeDirection(incomingDir, dir) == true)
                    return true;
                else
                {
                    Debug.Log("incoming pipe from direction " + CubeHelper.GetDirectionName(incomingDir) + " does not match outgoing direction " + CubeHelper.GetDirectionName(dir));
                    return false;
                }
            }
        }
        Debug.Log("incoming pipe from direction " + CubeHelper.GetDirectionName(incomingDir) + " does not match any connection points");
        return false;
    }

    // End Pipe connection code

    // Item Manipulation Code
    private void DropOffResources()
    {
        // Moves at most one stored item per call. It tries the next hopper in rotation first,
        // then, if the item is still stored, the next mass storage crate.
        ItemBase itemRef = null;
        int itemStoreIndex = 0;
        for (int i = 0; i < 4; ++i)
        {
            // The search starts at the rotating offset. Example: with offset 1 and items in slots
            // 0 and 2, slot 1 is empty, slot 2 is chosen, and the offset becomes 2.
            ItemBase item = mItemsStored[(i + mnDropOffRoundRobin) % 4];
            if (item != null)
            {
                itemRef = item;
                itemStoreIndex = (i + mnDropOffRoundRobin) % 4;
                ++mnDropOffRoundRobin;
                break;
            }
        }
        if (itemRef == null)
            return;

        //Flow items directly into attached hoppers - select them round robin
        if (mAttachedHoppers.Count > 0)
        {
            // One hopper is tried per call, chosen by the rotating cursor modulo the current
            // count.
            StorageHopper hopper = mAttachedHoppers[mnHopperRoundRobinPosition % mAttachedHoppers.Count];
            if (hopper == null || hopper.mbDelete)
            {
                // A deleted or null hopper is removed, and this call then falls through to mass
                // storage.
                mAttachedHoppers.RemoveAt(mnHopperRoundRobinPosition % mAttachedHoppers.Count);
            }
            else if ((hopper.mPermissions == StorageHopper.ePermissions.AddAndRemove || hopper.mPermissions == StorageHopper.ePermissions.AddOnly))
            {
                // Only hoppers whose permissions allow adding are offered the item; if AddItem
                // fails, the item stays stored and the cursor moves on.
                if (hopper.AddItem(itemRef))
                {
                    mItemsStored[itemStoreIndex] = null;
                    return;
                }
            }

            mnHopperRoundRobinPosition++;
        }

        // Reached when there were no hoppers or the hopper did not take the item, so in one call
        // the same item can be offered to one hopper and one crate.
        if (mAttachedMassStorage.Count > 0)
        {
            int count = ItemManager.GetCurrentStackSize(itemRef);
            MassStorageCrate crate = mAttachedMassStorage[mnMassStorageRoundRobinPosition % mAttachedMassStorage.Count];
            if (crate == null || crate.mbDelete)
            {
                mAttachedMassStorage.RemoveAt(mnMassStorageRoundRobinPosition % mAttachedMassStorage.Count);
            }
            else
            {
                // The result is compared with the stack size. Storing at least the whole count
                // frees the slot; storing less shrinks the stored item by the amount stored.
                // Example: a stack of 10 with 4 stored leaves 6 in the slot.
                int ret = crate.StoreInNetwork(itemRef);
                if (ret >= count)
                {
                    mItemsStored[itemStoreIndex] = null;
                    return;
                }
                else
                {
                    ItemManager.SetItemCount(itemRef, count - ret);
                    count -= ret;
                }
            }
            mnMassStorageRoundRobinPosition++;
        }
    }
    // End Item Manipulation Code

    public ContinuousCastingBasin GetCenter()
    {
        // A component returns its linked centre, which is null until it has been linked.
        if (mbIsCenter)
            return this;
        return mLinkedCenter;
    }

    /// <summary>
    /// Returns false for every part of this machine, including the centre.
    /// </summary>
    public override bool ShouldSave()
    {
        return false;
    }

    /// <summary>
    /// Sets the entity's and segment's low-frequency flags only once, and queues the segment with
    /// the updater if it is not already queued.
    /// </summary>
    void RequestLowFrequencyUpdates()
    {
        if (!mbNeedsLowFrequencyUpdate)
        {
            mbNeedsLowFrequencyUpdate = true;
            this.mSegment.mbNeedsLowFrequencyUpdate = true;
            if (!this.mSegment.mbIsQueuedForUpdate)
            {
                WorldScript.instance.mSegmentUpdater.AddSegment(this.mSegment);
            }
        }
    }

    /// <summary>
    /// Writes the centre flag and the link position, a bool followed by three Int64 values; Read
    /// must consume them in the same order.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        writer.Write(mbIsCenter);

        writer.Write(mLinkX);
        writer.Write(mLinkY);
        writer.Write(mLinkZ);

        if (!mbIsCenter)
        {
            return;
        }
    }

    /// <summary>
    /// Reads the fields in Write's order. Every part starts in ReacquiringLink, but only the centre
    /// requests updates, so the centre's next LowFrequencyUpdate relinks the components.
    /// </summary>
    public override void Read(BinaryReader reader, int entityVersion)
    {
        mbIsCenter = reader.ReadBoolean();

        mLinkX = reader.ReadInt64();
        mLinkY = reader.ReadInt64();
        mLinkZ = reader.ReadInt64();
        mMBMState = MachineEntity.MBMState.ReacquiringLink;

        if (!mbIsCenter)
        {
            return;
        }

        RequestLowFrequencyUpdates();
    }

    /// <summary>
    /// Returns true for every part of this machine, including components that do no work.
    /// </summary>
    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    public override string GetPopupText()
    {
        // Side parts show the centre's text. Only the centre owns the item arrays, so a part with
        // no linked centre shows only the machine name.
        if (mLinkedCenter != null)
        {
            return mLinkedCenter.GetPopupText();
        }
        if (mItemsCooling == null || mItemsStored == null)
        {
            return "Continuous Casting Basin";
        }

        string message = "Continuous Casting Basin";
        message += "\nCasting:";
        for (int i = 0; i < 4; ++i)
        {
            ItemBase storedItem = mItemsCooling[i];
            if (storedItem != null)
            {
                // Shows how far each bar has cooled. Example: a timer at 0.95 gives 1 - 0.95/2.85,
                // about 0.67, which the "P0" format prints as about 67 percent. A negative timer,
                // from an item waiting for free storage, shows more than 100 percent.
                message += "\n- " + ItemManager.GetItemName(storedItem) + " " + ((1f - (mItemCoolTimers[i] / COOL_TIME)).ToString("P0"));
            }
        }
        message += "\nStoring:";
        for (int i = 0; i < 4; ++i)
        {
            ItemBase storedItem = mItemsStored[i];
            if (storedItem != null)
            {
                // Stored items get their name from the local player, while cooling items use
                // ItemManager.GetItemName.
                message += "\n- " + WorldScript.mLocalPlayer.GetItemName(storedItem);
            }
        }
        return message;
    }
}
