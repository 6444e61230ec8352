/*
 * Implements a 5×9×5 multiblock power store. Building a placement block (a MachineBlock cube with
 * value 7) runs CheckForCompletedMachine. When exactly one centre position fits,
 * BuildMultiBlockMachine replaces the whole box with battery cubes and flags the middle one as the
 * centre. Only the centre runs LowFrequencyUpdate and UnityUpdate: it links every component to
 * itself, pushes stored power round-robin into consumers found just outside the outer faces, and
 * drives the glow and hum. Components forward their PowerConsumerInterface calls to the linked
 * centre, so the centre's mrCurrentPower holds the charge. Deleting a linked block makes the
 * centre turn the other cubes back into placement blocks, and it retries from LowFrequencyUpdate
 * while segments are unavailable.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every cube of a built machine is one of these entities. mbIsCenter, set from lValue at
/// construction and restored by Read, decides which role a block plays.
/// </summary>
public class T5_Battery : MachineEntity, PowerConsumerInterface
{
    /// <summary>
    /// Cube value of MachineBlock cubes that count as placement blocks for this machine.
    /// Dismantling rebuilds cubes with it, and breaking a linked block drops one of them.
    /// </summary>
    public const ushort PLACEMENT_VALUE = 7;
    /// <summary>
    /// lValue given to every non-centre battery cube when the machine forms.
    /// </summary>
    public const ushort COMPONENT_VALUE = 0;
    /// <summary>
    /// lValue given only to the middle cube; the constructor treats a block with it as the centre.
    /// </summary>
    public const ushort CENTER_VALUE = 1;


    public const string SHORT_NAME = "T5_PSB";
    public const ushort CUBE_TYPE = 547;
    public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.PowerStorageBlock_MK5;
    public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.PowerStorageBlock_T5;

    /// <summary>
    /// True only for the middle block. Only that block saves its charge, spawns a visual and
    /// requests LowFrequencyUpdate from the constructor or Read.
    /// </summary>
    public bool mbIsCenter;
    public T5_Battery mLinkedCenter; //Only used for outer blocks
    /// <summary>
    /// Consumers found next to the machine's outer faces. Entries are pruned when null or flagged
    /// mbDelete, and they are fed in turn through mnInventoryRoundRobinPosition.
    /// </summary>
    public List<PowerConsumerInterface> mAttachedPCI = new List<PowerConsumerInterface>();
    public MachineEntity.MBMState mMBMState;

    /// <summary>
    /// Coordinates of the linked centre. They are saved and loaded for every block, but
    /// mLinkedCenter itself is set again only when the centre relinks.
    /// </summary>
    public long mLinkX;
    public long mLinkY;
    public long mLinkZ;

    /// <summary>
    /// Which of the six outer faces, and which cell on it, the next LookForPCI probe targets.
    /// RoundRobinSide advances them, and they are not saved.
    /// </summary>
    public int mnCurrentSide;
    public int mnCurrentSideIndex;

    /// <summary>
    /// Index of the next mAttachedPCI entry to feed. FetchRoundRobinInventory wraps it to 0 once
    /// the list has shrunk below it.
    /// </summary>
    private int mnInventoryRoundRobinPosition = 0;

    //Debugging and Logging and Content
    public string FriendlyState = "Unknown state!";
    /// <summary>
    /// Per-second rates from the last LowFrequencyUpdate, derived from the per-update totals below.
    /// </summary>
    public float mrPowerInLastTick;
    public float mrPowerOutLastTick;
    float mrPowerInThisTick = 0;
    float mrPowerOutThisTick = 0;
    /// <summary>
    /// Smoothed rates; each moves one fifth of the way toward the latest per-second value on every
    /// update.
    /// </summary>
    public float mrPowerInAverage = 0;
    public float mrPowerOutAverage = 0;
    public int mnNumAttachedPCI = 0;

    /// <summary>
    /// Stored charge. It stays within 0..mrMaxPower through DeliverPower's capacity check and the
    /// clamps in Read.
    /// </summary>
    public float mrCurrentPower = 0;
    public float mrMaxPower = 4500000f;
    /// <summary>
    /// Per-delivery cap applied in LowFrequencyUpdate; components report the centre's value through
    /// GetMaximumDeliveryRate.
    /// </summary>
    public float mrMaxTransferRate = 10000f;

    /// <summary>
    /// Set once the glow children have been found on the spawned object. DropGameObject clears it
    /// so that a respawned object is searched again.
    /// </summary>
    bool mbLinkedToGO = false;
    GameObject mMinorGlow;
    GameObject mMajorGlow;
    MaterialPropertyBlock mMPB;
    /// <summary>
    /// Shared by all instances and loaded lazily by the first UnityUpdate that needs it.
    /// </summary>
    public static Material T5_Battery_Material;

    public T5_Battery(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
        : base(SEGMENT_ENTITY, SpawnableObjectEnum.PowerStorageBlock_MK5, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        // Default for components, which stay WaitingForLink until the centre's
        // LinkMultiBlockMachine attaches them.
        mMBMState = MachineEntity.MBMState.WaitingForLink;
        if (lValue == COMPONENT_VALUE)
        {
            mbIsCenter = false;
            return;
        }
        // The centre starts in ReacquiringLink, so its first LowFrequencyUpdate runs
        // LinkMultiBlockMachine over the freshly built box.
        if(lValue == CENTER_VALUE)
        {
            mbIsCenter = true;
            mMBMState = MachineEntity.MBMState.ReacquiringLink;
            RequestLowFrequencyUpdates();
            mbNeedsUnityUpdate = true;

            Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eMorePower);
        }
        
    }//End T5 battery constructor

    /// <summary>
    /// Machine size per axis. Each size must be odd so the box splits evenly round the centre. With
    /// an even size n, -MIN + MAX + 1 gives n + 1, and the checks at the start of
    /// CheckForCompletedMachine log an error.
    /// </summary>
    private static int MB_X = 5;
    private static int MB_Y = 9;
    private static int MB_Z = 5;
    /// <summary>
    /// Integer halving gives offsets -2..2 on X and Z and -4..4 on Y; for example, MB_Y 9 → 9/2 = 4
    /// → range -4..4.
    /// </summary>
    private static int MB_MIN_X = -(MB_X / 2);
    private static int MB_MIN_Y = -(MB_Y / 2);
    private static int MB_MIN_Z = -(MB_Z / 2);
    private static int MB_MAX_X = -MB_MIN_X;
    private static int MB_MAX_Y = -MB_MIN_Y;
    private static int MB_MAX_Z = -MB_MIN_Z;
    /// <summary>
    /// Twice the half-size (4, 8, 4). A candidate centre lies at most a half-size away from the
    /// placed block, and its box reaches another half-size beyond that, so this is the widest
    /// offset any candidate box can cover.
    /// </summary>
    private static int MB_OUTER_X = MB_MAX_X * 2;
    private static int MB_OUTER_Y = MB_MAX_Y * 2;
    private static int MB_OUTER_Z = MB_MAX_Z * 2;

    //Called by T5 Battery center on break!
    void DeconstructMachineFromCentre(T5_Battery deletedBlock)
    {
        // Turns every battery cube in the box back into a placement block, except the centre,
        // which is handled after the loop, and the block whose deletion started this. When called
        // with null from LowFrequencyUpdate, every non-centre cube is visited.
        UnityEngine.Debug.LogWarning("Deconstructing T5_PSB into placement blocks");
        for (int dy = MB_MIN_Y; dy <= MB_MAX_Y; dy++)
        {
            for (int dz = MB_MIN_Z; dz <= MB_MAX_Z; dz++)
            {
                for (int dx = MB_MIN_X; dx <= MB_MAX_X; dx++)
                {
                    long x = mnX + dx;
                    long y = mnY + dy;
                    long z = mnZ + dz;

                    if (dx == 0 && dy == 0 && dz == 0)
                    {
                        continue;
                    }

                    // The block whose deletion started the teardown is left alone here.
                    if(deletedBlock != null && x == deletedBlock.mnX && y == deletedBlock.mnY && z == deletedBlock.mnZ)
                    {
                        continue;
                    }

                    Segment segment = WorldScript.instance.GetSegment(x, y, z);
                    // An unavailable segment hands the teardown to a later LowFrequencyUpdate,
                    // which calls this again with null. Cubes already converted on this pass stay
                    // converted.
                    if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
                    {
                        //Would get here on normal exits
                        mMBMState = MachineEntity.MBMState.Delinking;
                        RequestLowFrequencyUpdates();
                        return;
                    }

                    ushort queryCube = segment.GetCube( x, y,  z);
                    // Cubes of other types are ignored, which also skips cubes already converted
                    // on an earlier, interrupted pass.
                    if (queryCube == T5_Battery.CUBE_TYPE)
                    {
                        T5_Battery battery = segment.FetchEntity(eSegmentEntity.PowerStorageBlock_T5, x, y, z) as T5_Battery;
                        if (battery == null)
                        {
                            UnityEngine.Debug.LogWarning("Failed to refind a T5_PSB entity? wut?");
                        }
                        else
                        {
                            battery.DeconstructSingleBlock();
                        }
                    }
                }
            }
        }

        // A centre that is itself the deleted block is not rebuilt. When this is called with null,
        // or for a deleted component, the centre becomes a placement block too.
        if(this != deletedBlock)
        {
            DeconstructSingleBlock();
        }

    }//END ON DECONSTRUCT

    //This is called by T5_Battery components when the centre deconstructs them
    void DeconstructSingleBlock()
    {
        // Marked Delinked first. OnDelete treats Delinked as an expected state, so it neither
        // tears the machine down again nor warns.
        mMBMState = MachineEntity.MBMState.Delinked;
        // Replaces this battery cube with a MachineBlock carrying PLACEMENT_VALUE, so the blocks
        // can be reassembled later.
        WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, eCubeTypes.MachineBlock, PLACEMENT_VALUE);
    }

    //Called by the T5_Battery center when it's time to link all the machines within a segment
    void LinkMultiBlockMachine()
    {

        // Attaches every non-centre cube of the box to this centre. A missing segment or missing
        // entity ends the pass with the state still ReacquiringLink, and LowFrequencyUpdate
        // retries it next time. Construction finishes only after all 224 other positions have been
        // visited.
        for (int dy = MB_MIN_Y; dy <= MB_MAX_Y; dy++)
        {
            for (int dz = MB_MIN_Z; dz <= MB_MAX_Z; dz++)
            {
                for (int dx = MB_MIN_X; dx <= MB_MAX_X; dx++)
                {
                    long x = mnX + dx;
                    long y = mnY + dy;
                    long z = mnZ + dz;

                    if (dx == 0 && dy == 0 && dz == 0)
                    {
                        continue;
                    }

                    //If we can't find the segment, we just don't bother relinking the multiblock machine this time
                    Segment segment = AttemptGetSegment(x, y, z);
                    if (segment == null)
                    {
                        return;
                    }

                    ushort queryCube = segment.GetCube(x, y, z);
                    if (queryCube == T5_Battery.CUBE_TYPE)
                    {
                        T5_Battery battery = segment.FetchEntity(eSegmentEntity.PowerStorageBlock_T5, x, y, z) as T5_Battery;
                        if (battery == null)
                        {
                            return;
                        }

                        // Already linked to this centre, for example on a repeated pass, so no
                        // state change or redraw is needed.
                        if (battery.mMBMState == MachineEntity.MBMState.Linked && battery.mLinkedCenter == this)
                        {
                            continue;
                        }
                        battery.mMBMState = MachineEntity.MBMState.Linked;
                        battery.AttachToCentreBlock(this);
                        
                    }  
                    else
                    {
                        // A non-battery cube inside the box is only logged; the pass continues and
                        // can still finish.
                        UnityEngine.Debug.LogWarning("Found badly formed T5_PSB?");
                    }
                }
            }
        }
        UnityEngine.Debug.Log("T5_PSB successfully linked to all sides!");
        ContructionFinished();
        DropExtraSegments(null);
    }

    /// <summary>
    /// Setting Linked stops LowFrequencyUpdate from calling LinkMultiBlockMachine again. The
    /// segment graphics are regenerated and the entity is marked dirty.
    /// </summary>
    void ContructionFinished()
    {
        FriendlyState = "T5_PSB Constructed!";
        mMBMState = MachineEntity.MBMState.Linked;
        mSegment.RequestRegenerateGraphics();
        this.MarkDirtyDelayed();
    }

    //Called by the sides T5_Battery blocks when they detect a centre that has linked them to it
    void AttachToCentreBlock(T5_Battery centerBlock)
    {
        // Records the centre on a component so that its power calls forward there. The dirty flag
        // and graphics are refreshed only when the stored mLinkX differs from the centre's X. A
        // component loaded with matching coordinates therefore relinks without a redraw.
        if (centerBlock == null)
        {
            UnityEngine.Debug.LogError("Error, can't set side - requested centre is null!");
        }
        mMBMState = MachineEntity.MBMState.Linked;
        if (mLinkX != centerBlock.mnX)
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
    /// Counts the matching blocks found stepping away from a start point in one direction
    /// </summary>
    /// <param name="x">x increment</param>
    /// <param name="y">y increment</param>
    /// <param name="z">z increment</param>
    /// <param name="lastX">x start point</param>
    /// <param name="lastY">y start point</param>
    /// <param name="lastZ">z start point</param>
    /// <param name="frustrum">WFR to build up in</param>
    /// <returns></returns>
    static int GetExtents(int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum)
    {
        long nextX = lastX;
        long nextY = lastY;
        long nextZ = lastZ;
        int size = 0;
        for (int i = 0; i < 100; i++)
        {
            nextX += x;
            nextY += y;
            nextZ += z;
            if (IsCubeThisMachine(nextX, nextY, nextZ, frustrum))
            {
                size++;
                continue;
            }
            else
            {
                return size;
            }
        }
        return size;
    }//end GetExtents

    /// <summary>
    /// True only for a MachineBlock with PLACEMENT_VALUE in a fully generated, undestroyed segment;
    /// an unavailable segment counts as a gap.
    /// </summary>
    static bool IsCubeThisMachine(long checkX, long checkY, long checkZ, WorldFrustrum frustrum)
    {

        Segment checkSeg = frustrum.GetSegment(checkX, checkY, checkZ);
        if(checkSeg == null || !checkSeg.mbInitialGenerationComplete || checkSeg.mbDestroyed)
        {
            return false;
        }
        ushort checkCube = checkSeg.GetCube(checkX, checkY, checkZ);

        if (checkCube != eCubeTypes.MachineBlock)
        {
            return false;
        }
        ushort checkType = checkSeg.GetCubeData(checkX, checkY, checkZ).mValue;
        if (checkType != PLACEMENT_VALUE)
        {
            return false;
        }

        return true;

    }//end IsCubeThisMachine

    /// <summary>
    /// This is called from the WFR build method - can be in between regenning (methods are locked) or during WFR build
    /// </summary>
    /// <param name="frustrum"></param>
    /// <param name="lastX"></param>
    /// <param name="lastY"></param>
    /// <param name="lastZ"></param>
    public static void CheckForCompletedMachine(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
    {
        // Runs for a newly placed block at lastX/Y/Z. A run-length test along each axis first
        // rejects shapes that are too small. Then any non-placement cube inside a candidate
        // centre's box eliminates that candidate. The machine is built only when exactly one
        // candidate survives.
        if (-MB_MIN_X + MB_MAX_X + 1 != MB_X)
            UnityEngine.Debug.LogError("Error, X is configured wrongly");
        if (-MB_MIN_Y + MB_MAX_Y + 1 != MB_Y)
            UnityEngine.Debug.LogError("Error, Y is configured wrongly");
        if (-MB_MIN_Z + MB_MAX_Z + 1 != MB_Z)
            UnityEngine.Debug.LogError("Error, Z is configured wrongly");

        // Run length through the new block on X, counting the block itself. For example, 1 block
        // to the left and 3 to the right gives 5, which meets MB_X. Y and Z are checked the same
        // way.
        int sx = GetExtents(-1, 0, 0, lastX, lastY, lastZ, frustrum);
        sx += GetExtents(1, 0, 0, lastX, lastY, lastZ, frustrum);
        sx += 1;
        if (MB_X > sx)
        {
            UnityEngine.Debug.LogWarning("T5_PSB isn't big enough along X(" + sx + ")");
            return;
        }

        int sy = GetExtents(0, -1, 0, lastX, lastY, lastZ, frustrum);
        sy += GetExtents(0, 1, 0, lastX, lastY, lastZ, frustrum);
        sy += 1;
        if (MB_Y > sy)
        {
            UnityEngine.Debug.LogWarning("T5_PSB isn't big enough along Y(" + sy + ")");
            return;
        }

        int sz = GetExtents(0, 0, -1, lastX, lastY, lastZ, frustrum);
        sz += GetExtents(0, 0, 1, lastX, lastY, lastZ, frustrum);
        sz += 1;
        if (MB_Z > sz)
        {
            UnityEngine.Debug.LogWarning("T5_PSB isn't big enough along Z(" + sz + ")");
            return;
        }

        UnityEngine.Debug.LogWarning("T5_PSB is detecting test span of " + sx + ":" + sy + ":" + sz);

        //Now do zig-zag pattern to fully explore range
        bool[,,] possibleLocations = new bool[MB_X, MB_Y, MB_Z];
        // Index offset + MB_MAX maps offsets -MAX..MAX to 0..2*MAX. Each flag stands for a centre
        // at that offset from the new block, and all start as possible.
        for (int dy = MB_MIN_Y; dy <= MB_MAX_Y; dy++)
        {
            for (int dz = MB_MIN_Z; dz <= MB_MAX_Z; dz++)
            {
                for (int dx = MB_MIN_X; dx <= MB_MAX_X; dx++)
                {
                    possibleLocations[dx + MB_MAX_X, dy + MB_MAX_Y, dz + MB_MAX_Z] = true;
                }
            }
        }

        // Scans every cube any candidate box could cover (offsets ±4, ±8, ±4). The new block
        // itself is skipped, as it is assumed to be a placement block.
        for(int y = -MB_OUTER_Y; y <= MB_OUTER_Y; ++y)
        {
            for(int z = -MB_OUTER_Z; z <= MB_OUTER_Z; ++z)
            {
                for(int x = -MB_OUTER_X; x <= MB_OUTER_X; ++x)
                {
                    //Skip center
                    if(x == 0 && y == 0 && z == 0)
                    {

                        continue;
                    }

                    // Any unavailable segment abandons the whole check; it runs again when another
                    // placement block is built.
                    Segment segment = frustrum.GetSegment(lastX + x, lastY + y, lastZ + z);
                    if(segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
                    {
                        //If we find a segment we don't fully understand, stop
                        return;
                    }

                    ushort queryCube = segment.GetCube(lastX + x, lastY + y, lastZ + z);
                    //are we processing against an 'AIR' gap?
                    bool isCubeValid = false;
                    if (queryCube == eCubeTypes.MachineBlock)
                    {
                        ushort queryValue = segment.GetCubeData(lastX + x, lastY + y, lastZ + z).mValue;
                        if (queryValue == PLACEMENT_VALUE)
                        {
                            isCubeValid = true;
                        }
                    }

                    //if we didn't find a matching cube, then it could not be a valid position for the multiblock machine
                    if(!isCubeValid)
                    {
                        // A non-placement cube at offset (x,y,z) lies inside the box of every
                        // candidate within a half-size of it, so those candidates are ruled out.
                        // For example, a gap at x=3 removes centres with X offsets 1 and 2,
                        // because 3+dx must land in -2..2.
                        for (int dy = MB_MIN_Y; dy <= MB_MAX_Y; dy++)
                        {
                            for (int dz = MB_MIN_Z; dz <= MB_MAX_Z; dz++)
                            {
                                for (int dx = MB_MIN_X; dx <= MB_MAX_X; dx++)
                                {
                                    int nx = x + dx;
                                    int ny = y + dy;
                                    int nz = z + dz;
                                    if (nx < MB_MIN_X || nx > MB_MAX_X || ny < MB_MIN_Y || ny > MB_MAX_Y || nz < MB_MIN_Z || nz > MB_MAX_Z)
                                    {
                                        continue;
                                    }
                                    possibleLocations[nx + MB_MAX_X, ny + MB_MAX_Y, nz + MB_MAX_Z] = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        // More than one survivor means the box fits in several places, so nothing is built. No
        // survivor means no full box of placement blocks contains the new block.
        int numPossLoc = 0;
        for (int dy = MB_MIN_Y; dy <= MB_MAX_Y; dy++)
        {
            for (int dz = MB_MIN_Z; dz <= MB_MAX_Z; dz++)
            {
                for (int dx = MB_MIN_X; dx <= MB_MAX_X; dx++)
                {
                    if (possibleLocations[dx + MB_MAX_X, dy + MB_MAX_Y, dz + MB_MAX_Z])
                    {
                        numPossLoc++;
                    }
                }
            }
        }
        if (numPossLoc > 1)
        {
            UnityEngine.Debug.LogWarning("Warning, OE has too many valid positions (" + numPossLoc + ")");
            return;
        }
        if (numPossLoc == 0)
        {
            return;
        }
        for (int dy = MB_MIN_Y; dy <= MB_MAX_Y; dy++)
        {
            for (int dz = MB_MIN_Z; dz <= MB_MAX_Z; dz++)
            {
                for (int dx = MB_MIN_X; dx <= MB_MAX_X; dx++)
                {
                    // The survivor's offset is added to the new block's coordinates to get the
                    // world position of the centre.
                    if (possibleLocations[dx + MB_MAX_X, dy + MB_MAX_Y, dz + MB_MAX_Z])
                    {
                        //This is how we 'ungrid' the local representation of attempting to build a machine
                        bool bSuccess = BuildMultiBlockMachine(frustrum, lastX + dx, lastY + dy, lastZ + dz);

                        if (bSuccess)
                        {
                            return;
                        }
                        else
                        {
                            UnityEngine.Debug.LogError("Error, failed to build T5_PSB due to bad segment?");
                        }
                    }
                }
            }
        }
        
        // Reached only when the single candidate's build reported failure.
        if (numPossLoc != 0)
        {
            UnityEngine.Debug.LogError("Error, thought we found a valid position, but failed to build the T5_PSB?");
        }
    }//end CheckForCompletedMachine

    /// <summary>
    /// Overwrites all 225 cubes of the box centred on the given point: the centre with CENTER_VALUE
    /// and the rest with COMPONENT_VALUE. A missing or unfinished segment makes the result false,
    /// but the cubes in the other segments are still built.
    /// </summary>
    public static bool BuildMultiBlockMachine(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
    {
        HashSet<Segment> segsToUnlock = new HashSet<Segment>();
        bool finalSuccess = true;
        try
        {
            // Granted before any cube is placed, so the research is given even when a segment
            // later fails.
            WorldScript.mLocalPlayer.mResearch.GiveResearch(T5_Battery.CUBE_TYPE, 0);

            for (int dy = MB_MIN_Y; dy <= MB_MAX_Y; dy++)
            {
                for (int dz = MB_MIN_Z; dz <= MB_MAX_Z; dz++)
                {
                    for (int dx = MB_MIN_X; dx <= MB_MAX_X; dx++)
                    {
                        Segment trySeg = frustrum.GetSegment(centerX + dx, centerY + dy, centerZ + dz);
                        if (trySeg == null || !trySeg.mbInitialGenerationComplete || trySeg.mbDestroyed)
                        {
                            finalSuccess = false;
                            continue;
                        }

                        // The HashSet ensures BeginProcessing is called once per segment, matching
                        // the single EndProcessing in the finally block. That block runs even if a
                        // build throws.
                        if (!segsToUnlock.Contains(trySeg))
                        {
                            segsToUnlock.Add(trySeg);
                            trySeg.BeginProcessing();
                        }

                        if (dx == 0 && dy == 0 && dz == 0)
                        {
                            frustrum.Build(trySeg, centerX + dx, centerY + dy, centerZ + dz, T5_Battery.CUBE_TYPE, CENTER_VALUE);
                        }
                        else
                        {
                            frustrum.Build(trySeg, centerX + dx, centerY + dy, centerZ + dz, T5_Battery.CUBE_TYPE, COMPONENT_VALUE);
                        }
                    }
                }
            }
        }
        finally
        {
            foreach (Segment seg in segsToUnlock)
            {
                seg.EndProcessing();
            }
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
        }

        if (!finalSuccess)
        {
            UnityEngine.Debug.LogError("Error, failed to build T5_PSB as one of it's segments wasn't valid!");
        }

        return finalSuccess;
    }//end build T5 Battery internals

    /// <summary>
    /// Right now, we don't know which side set off the deletion
    /// </summary>
    public override void OnDelete()
    {
        // A linked block drops one placement block on the server, then dismantles the rest of the
        // machine through its centre, passing itself so that it is skipped. A block that is not
        // Linked does nothing more, and only states other than Delinked produce a warning.
        base.OnDelete();

        if(mMBMState == MachineEntity.MBMState.Linked)
        {
            if (WorldScript.mbIsServer)
            {
                ItemManager.DropNewCubeStack(eCubeTypes.MachineBlock, T5_Battery.PLACEMENT_VALUE, 1, mnX, mnY, mnZ, Vector3.zero);
            }

            // Leaving Linked here means a second OnDelete for this block would not run the
            // teardown again.
            mMBMState = MachineEntity.MBMState.Delinking;
            if (mbIsCenter)
            {
                DeconstructMachineFromCentre(this);
            }
            else
            {
                // Without a centre reference the other cubes cannot be reached, so the teardown
                // stops here.
                if(mLinkedCenter == null)
                {
                    UnityEngine.Debug.LogWarning("Error, T5_PSB had no linked centre, so cannot destroy linked centre?");
                    return;
                }
                mLinkedCenter.DeconstructMachineFromCentre(this);
            }
        }
        else
        {
            if(mMBMState != MachineEntity.MBMState.Delinked)
            {
                UnityEngine.Debug.LogWarning("Deleted T5_PSB while in state " + mMBMState);
            }
        }
    }

    public override void SpawnGameObject()
    {
        // Only the centre spawns a model, which represents the whole machine; components keep no
        // visual of their own.
        mObjectType = SPAWNABLE_OBJECT;

        //BATTERY does not have 5 variants - each battery is a 'Centre' and a series of loose blocks
        if (mbIsCenter)
        {
            base.SpawnGameObject();
        }
    }

    public override void DropGameObject()
    {
        base.DropGameObject();
        // Clearing the flag and the glow references makes UnityUpdate search the next spawned
        // object afresh.
        mbLinkedToGO = false;
        mMajorGlow = null;
        mMinorGlow = null;
    }

    /// <summary>
    /// Works only on the centre. The first call after the game object arrives just caches the glow
    /// children and a MaterialPropertyBlock, then returns. Later calls set the base material, scale
    /// and brighten the glows with the charge fraction near the player, and drive the hum.
    /// </summary>
    public override void UnityUpdate()
    {

        if (!mbIsCenter)
        {
            return;
        }

        //Extra Gameobject steps for T5 battery
        if (!mbLinkedToGO)
        {
            //Only the center has a game object to hook up
            if (mWrapper == null || !mWrapper.mbHasGameObject )
            {
                //Wait until we received the game object before we try and hook into it
                return;
            }

            //pull the glows out of the gameObject and hook them up
            
            if(mWrapper.mGameObjectList == null)
            {
                UnityEngine.Debug.LogError("PSB 5 missing game object #0?");
            }
            if (mWrapper.mGameObjectList[0].gameObject== null)
            {
                UnityEngine.Debug.LogError("PSB 5 missing game object #0 (GO)?");
            }

            mMinorGlow = mWrapper.mGameObjectList[0].transform.Search("T5 Small Glow").gameObject;
            mMajorGlow = mWrapper.mGameObjectList[0].transform.Search("T5 Large Glow").gameObject;
                            
            // One MaterialPropertyBlock is reused every frame for the large glow.
            mMPB = new MaterialPropertyBlock();
            

            mbLinkedToGO = true;
            return;
            
        }

        // Loaded once into the static field. The base renderer's material is then reassigned on
        // every call that gets past the cached-children step.
        if(T5_Battery_Material == null)
        {
            T5_Battery_Material = Resources.Load("MultiBlockTextures/T5 Battery Diffuse") as Material;
        }
        if(T5_Battery_Material == null)
        {
            UnityEngine.Debug.LogError("Error, failed to load in T5 MBT?");
        }

        //Set material
        mWrapper.mGameObjectList[0].transform.Search("T5 Battery Base").GetComponent<Renderer>().material = T5_Battery_Material;
        
        // Charge fraction from 0 to 1; for example, 1,125,000 of 4,500,000 gives 0.25.
        float normalisedPower = mrCurrentPower / mrMaxPower;

        //Set visuals (secondary for local player)
        if (mDistanceToPlayer < 32.0f && !mbWellBehindPlayer)
        {
            //Set the scale, then the glows separately

            mMinorGlow.transform.localScale = new Vector3(1.0f, normalisedPower, 1.0f);
            mMPB.Clear();
            

            // The minor glow's Y scale follows the fraction, and _GlowMult runs from 0 to 8 with
            // it; at 0.25 it is 2.
            float glowMult = (normalisedPower) * 8.0f;
            mMPB.Clear();
            mMPB.AddFloat("_GlowMult", glowMult);
            mMajorGlow.GetComponent<Renderer>().SetPropertyBlock(mMPB);
        }

        //Set sound (Only for local player because audiolistener)
        AudioSource powerSound = mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>();

        //Force to update power sound level even when it hasn't changed - tied onto the block and so should hush when not being looked at.
        if (mDistanceToPlayer < 64.0f)
        {
            // Unity treats a lower priority number as more important, so nearer batteries keep
            // their sound first; at 10 units away the priority is 40.
            powerSound.priority = (int)(mDistanceToPlayer * 4.0f);

            // Below 1% charge the hum is stopped.
            if (normalisedPower < 0.01f)
            {
                if (powerSound.isPlaying)
                {
                    powerSound.Stop();
                }
            }
            else
            {
                // The target pitch is twice the fraction, so 0.25 gives 0.5. A newly started sound
                // begins at that pitch and at zero volume. Each frame, the pitch then closes the
                // gap to the target by a Time.deltaTime share of it.
                float basePitch = normalisedPower * 2.0f;

                if (!powerSound.isPlaying)
                {
                    powerSound.Play();
                    powerSound.pitch = basePitch;
                    powerSound.volume = 0;
                }

                //Spool up or down the sound pitch
                powerSound.pitch += ((basePitch) - powerSound.pitch) * Time.deltaTime;
                //First 20% of power, ramp up to full volume
                if (normalisedPower < 0.2f)
                {
                    // Volume rises linearly to 1 at 20% charge and stays at 1 above that.
                    powerSound.volume = normalisedPower * 5.0f;
                }
                else
                {
                    powerSound.volume = 1.0f;
                }

            }
        }
        else
        {
            //Hush the sound
            if (powerSound.isPlaying)
            {
                // Beyond 64 units the volume shrinks by 10% per frame and the sound stops once it
                // drops below 0.1; from full volume this takes 22 frames (0.9^22 ≈ 0.098).
                powerSound.volume *= 0.9f;
                if (powerSound.volume < 0.1f)
                {
                    powerSound.Stop();
                }
            }
        }


    }//end Unity update

    //T5_Battery can only operated at a low frequency because we don't pull power out *we push it out*
    public override void LowFrequencyUpdate()
    {
        // Runs on the centre in this order: first it advances linking or resumes a teardown. Then,
        // if it holds charge, it finds consumers and pushes power into them. Last, it turns this
        // update's totals into per-second rates.
        UpdatePlayerDistanceInfo();

        if (mbIsCenter)
        {
            if (mMBMState == MachineEntity.MBMState.ReacquiringLink)
            {
                LinkMultiBlockMachine();
            }
            if (mMBMState == MachineEntity.MBMState.Delinking)
            {
                DeconstructMachineFromCentre(null);
            }
        }
        else
        {
            //Can't be low-frequency updating, because we should never get LFU assigned? No biggy
            UnityEngine.Debug.LogError("Errror, non centre T5B had LFU!");
        }

        //Inventory interface
        ReleaseExistingPCIs();

        // LookForPCI probes one outer cell per call. It is called once per update, plus once more
        // when a player is within 32 units, and the count is doubled while nothing is attached.
        if (mrCurrentPower > 0f)
        {
            if (mDistanceToPlayer < 32f)
            {
                //Search twice as fast if a local player is around
                LookForPCI();
            }
            LookForPCI();

            if (mAttachedPCI.Count == 0)
            {
                LookForPCI();
                if (mDistanceToPlayer < 32f)
                {
                    LookForPCI();
                }
            }
            // Each attached consumer gets at most one delivery attempt per update, taken in
            // round-robin order from where the previous update stopped.
            int itemCount = mAttachedPCI.Count;
            mnNumAttachedPCI = itemCount;
            
            if (itemCount > 0)
            {
                for(int q = 0; q < itemCount; q++)
                {
                    PowerConsumerInterface loadAttempt = FetchRoundRobinInventory();

                    if (loadAttempt == null)
                    {
                        return;
                    }
        
                    if (loadAttempt.WantsPowerFromEntity(this))
                    {
                        //batteries deliver power equally to both batteries and machines
                        float availablePower = mrCurrentPower;
                        float maxDeliverable = loadAttempt.GetMaximumDeliveryRate();
                        float wantMax = loadAttempt.GetRemainingPowerCapacity();
                        SegmentEntity seg = loadAttempt as SegmentEntity;
                        // Another battery of either of these types is fed only if it stores no
                        // more than this one. Its max minus its remaining capacity is its stored
                        // charge. Even then, only a 25th of this battery's charge is offered, so
                        // power flows between batteries toward the lower one in small steps.
                        if (seg.mType == eSegmentEntity.PowerStorageBlock_T4 || seg.mType == eSegmentEntity.PowerStorageBlock_T5)
                        {
                            //batteries only deliver when they need to
                            float batteryWants = loadAttempt.GetMaxPower() - loadAttempt.GetRemainingPowerCapacity();
                            if (batteryWants > mrCurrentPower)
                            {
                                continue;
                            }
                            availablePower = availablePower / 25;
                        }
                        
                        // The offer is capped in turn by the consumer's delivery rate, this
                        // battery's mrMaxTransferRate and the consumer's free capacity. For
                        // example, with 1,000,000 stored feeding a battery that holds 400,000, the
                        // offer of 40,000 is cut to 10,000 by the transfer rate.
                        float finalDeliveryAmount = availablePower;
                        if(finalDeliveryAmount > maxDeliverable)
                        {
                            finalDeliveryAmount = maxDeliverable;
                        }

                        if(finalDeliveryAmount > mrMaxTransferRate)
                        {
                            finalDeliveryAmount = mrMaxTransferRate;
                        }

                        if(finalDeliveryAmount > wantMax)
                        {
                            finalDeliveryAmount = wantMax;
                        }

                        //Try and deliver power
                        if (finalDeliveryAmount > 0 && loadAttempt.DeliverPower(finalDeliveryAmount))
                        {
                            // Charge is deducted only when DeliverPower reports success, so a
                            // refused delivery costs nothing.
                            mrPowerOutThisTick += finalDeliveryAmount;
                            mrCurrentPower -= finalDeliveryAmount;
                            MarkDirtyDelayed();
                        }
                    }
                }//end foreach pci
            }//end if attached pci
        }//end if has power

        // Dividing by the previous update's time step gives per-second rates; 2,000 over a 0.2
        // step is 10,000 per second. The average then moves a fifth of the gap, so an average of
        // 5,000 becomes 6,000.
        mrPowerInLastTick = mrPowerInThisTick / LowFrequencyThread.mrPreviousUpdateTimeStep;
        mrPowerInThisTick = 0;
        mrPowerInAverage += (mrPowerInLastTick - mrPowerInAverage) / 5.0f;

        mrPowerOutLastTick = mrPowerOutThisTick / LowFrequencyThread.mrPreviousUpdateTimeStep;
        mrPowerOutThisTick = 0;
        mrPowerOutAverage += (mrPowerOutLastTick - mrPowerOutAverage) / 5.0f;


    }//end LFU

    /// <summary>
    /// Returns the offset of the next probe cell just outside the box, then advances the cursor.
    /// Faces 0/1 (x = -3/+3) and 2/3 (z = +3/-3) each have 45 cells; faces 4/5 (y = -5/+5) each
    /// have 25, so there are 230 cells in all. For face 0, index 7: y = 7/5 - 4 = -3 and z = 7%5 -
    /// 2 = 0.
    /// </summary>
    void RoundRobinSide(out int y, out int x, out int z)
    {
        //Do left/right sides = touching Y, Z sets
        //Do top/bottom sides = touching X, Y sets
        //Do front/back sides = touching X, Z sets

        int roundRobinCount = MB_OUTER_Z;
        if (mnCurrentSide == 0)
        {
            y = (mnCurrentSideIndex / MB_Z) + MB_MIN_Y;
            x = MB_MIN_X - 1;
            z = (mnCurrentSideIndex % MB_Z) + MB_MIN_Z;
            roundRobinCount = MB_Y * MB_Z;
        }
        else if (mnCurrentSide == 1)
        {
            y = (mnCurrentSideIndex / MB_Z) + MB_MIN_Y;
            x = MB_MAX_X + 1;
            z = (mnCurrentSideIndex % MB_Z) + MB_MIN_Z;
            roundRobinCount = MB_Y * MB_Z;
        }
        else if (mnCurrentSide == 2)
        {
            y = (mnCurrentSideIndex / MB_X) + MB_MIN_Y;
            x = (mnCurrentSideIndex % MB_X) + MB_MIN_X;
            z = MB_MAX_Z + 1;
            roundRobinCount = MB_Y * MB_X;
        }
        else if (mnCurrentSide == 3)
        {
            y = (mnCurrentSideIndex / MB_X) + MB_MIN_Y;
            x = (mnCurrentSideIndex % MB_X) + MB_MIN_X;
            z = MB_MIN_Z - 1;
            roundRobinCount = MB_Y * MB_X;
        }
        else if (mnCurrentSide == 4)
        {
            y = MB_MIN_Y - 1;
            x = (mnCurrentSideIndex / MB_Z) + MB_MIN_X;
            z = (mnCurrentSideIndex % MB_Z) + MB_MIN_Z;
            roundRobinCount = MB_X * MB_Z;
        }
        else
        {
            y = MB_MAX_Y + 1;
            x = (mnCurrentSideIndex / MB_Z) + MB_MIN_X;
            z = (mnCurrentSideIndex % MB_Z) + MB_MIN_Z;
            roundRobinCount = MB_X * MB_Z;
        }

        // After the last cell of a face the index resets and the next face follows, wrapping from
        // face 5 back to face 0.
        mnCurrentSideIndex++;
        //Out of RR block
        if (mnCurrentSideIndex == roundRobinCount)
        {
            mnCurrentSideIndex = 0;
            mnCurrentSide = (mnCurrentSide + 1) % 6;
        }
    }//end RoundRobinSide

    /// <summary>
    /// Removes null entries and consumers flagged mbDelete; stepping i back after RemoveAt keeps
    /// the next element from being skipped.
    /// </summary>
    private void ReleaseExistingPCIs()
    {
        for (int i = 0; i < mAttachedPCI.Count; i++)
        {
            PowerConsumerInterface item = mAttachedPCI[i];
            if (item != null)
            {
                if ((item as SegmentEntity).mbDelete)
                {
                    mAttachedPCI.RemoveAt(i);
                    i--;
                }
            }
            else
            {
                mAttachedPCI.RemoveAt(i);
                i--;
                continue;
            }
        }
    }//end ReleaseExistingPCIs

    private void LookForPCI()
    {
        // The out values come back in y, x, z order, matching RoundRobinSide's parameter order.
        int dy, dx, dz;
        RoundRobinSide(out dy, out dx, out dz);

        //If our 'set' position is not loaded, skip it for now;
        long nextX = dx + mnX;
        long nextY = dy + mnY;
        long nextZ = dz + mnZ;

        // An unavailable target cell is skipped. The cursor has already moved on, so the cell is
        // probed again on the next sweep.
        Segment targetSeg = AttemptGetSegment(nextX, nextY, nextZ);

        if (targetSeg == null)
        {
            return;
        }

        //Search that segment'ish area for eligible inventory
        ushort queryVal = targetSeg.GetCube(nextX, nextY, nextZ);
                
        // Cubes that carry no entity are rejected here, so no entity search is made for them.
        if (!CubeHelper.HasEntity(queryVal))
        {
            return;
        }
        
        SegmentEntity foundSE = targetSeg.SearchEntity(nextX, nextY, nextZ);
        // Null when the entity found there does not implement PowerConsumerInterface.
        PowerConsumerInterface foundPCI_NEW = foundSE as PowerConsumerInterface;
                
        // One pass both prunes deleted entries and clears the candidate if it is already attached,
        // so the list never holds the same consumer twice.
        for (int i = 0; i < mAttachedPCI.Count; i++)
        {
            PowerConsumerInterface item = mAttachedPCI[i];
            if (item != null)
            {
                if ((item as SegmentEntity).mbDelete)
                {
                    mAttachedPCI.RemoveAt(i);
                    i--;
                }
                else if (item == foundPCI_NEW)
                {
                    //No new unique foundPCI_NEW
                    foundPCI_NEW = null;
                }
            }
        }

        if (foundPCI_NEW != null)
        {
            mAttachedPCI.Add(foundPCI_NEW);
        }
                
    }//end LookForPCI

    private PowerConsumerInterface FetchRoundRobinInventory()
    {
        // Null is returned only for an empty list.
        if (mAttachedPCI.Count == 0)
        {
            return null;
        }

        // Pruning can shrink the list between calls, so an out-of-range cursor restarts at the
        // first entry.
        if (mnInventoryRoundRobinPosition >= mAttachedPCI.Count)
        {
            mnInventoryRoundRobinPosition = 0;
        }

        PowerConsumerInterface item = mAttachedPCI[mnInventoryRoundRobinPosition];

        mnInventoryRoundRobinPosition++;
        return item;
    }//end FetchRoundRobinInventory

    void RequestLowFrequencyUpdates()
    {
        // Sets the flags on the entity and its segment only once, and queues the segment with the
        // updater only if it is not already queued.
        if (!mbNeedsLowFrequencyUpdate)
        {
            mbNeedsLowFrequencyUpdate = true;
            mSegment.mbNeedsLowFrequencyUpdate = true;
            if (!mSegment.mbIsQueuedForUpdate)
            {
                WorldScript.instance.mSegmentUpdater.AddSegment(mSegment);
            }
        }
    }


    #region Menus/Interface & Operation (Logistics traffic control)
    //Callbacks for generic machine functions

    public override bool ShouldSave()
    {
        // Components are saved too, so each block keeps its centre flag and link coordinates.
        return true;
    }

    public override void Write(System.IO.BinaryWriter writer)
    {
        // The layout is the centre flag, three Int64 link coordinates and then, for the centre
        // only, the stored charge as a float. Read consumes the same fields in the same order.
        writer.Write(mbIsCenter);
        writer.Write(mLinkX);
        writer.Write(mLinkY);
        writer.Write(mLinkZ);

        if (!mbIsCenter)
        {
            return;
        }

        writer.Write(mrCurrentPower);
    }

    //Save file
    public override void Read(BinaryReader reader, int entityVersion)
    {
        // Every loaded block starts in ReacquiringLink, but only the centre requests
        // LowFrequencyUpdate to relink. Until LinkMultiBlockMachine attaches them, loaded
        // components have no mLinkedCenter and so answer false to WantsPowerFromEntity.
        mbIsCenter = reader.ReadBoolean();
        mLinkX = reader.ReadInt64();
        mLinkY = reader.ReadInt64();
        mLinkZ = reader.ReadInt64();
        //If we load a T5_PSB center, then we need to find it's linked blocks and confirm their compatibility
        mMBMState = MachineEntity.MBMState.ReacquiringLink;

        if (!mbIsCenter)
        {
            return;
        }

        // Stored charge is clamped into 0..mrMaxPower, so a saved 5,000,000 loads as 4,500,000.
        mrCurrentPower = reader.ReadSingle();
        //can happen with bad save/load
        if (mrCurrentPower < 0)
            mrCurrentPower = 0;

        //Fix for corrupted saves
        if (mrCurrentPower > mrMaxPower)
            mrCurrentPower = mrMaxPower;

        RequestLowFrequencyUpdates();
    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    public float GetRemainingPowerCapacity()
    {
        // A component answers with its centre's figures; a block without one, such as the centre
        // itself, uses its own fields. For example, a centre holding 1,000,000 reports 3,500,000
        // free.
        if(mLinkedCenter != null)
        {
            return mLinkedCenter.GetRemainingPowerCapacity();
        }

        return (mrMaxPower - mrCurrentPower);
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
    /// A delivery is all or nothing: an amount above the free capacity is refused entirely. A
    /// caller should therefore ask for no more than GetRemainingPowerCapacity, as
    /// LowFrequencyUpdate's clamp does.
    /// </summary>
    public bool DeliverPower(float amount)
    {
        if (mLinkedCenter != null)
        {
            return mLinkedCenter.DeliverPower(amount);
        }

        // A component without a centre reaches this point; it logs its state and stack, then
        // stores the amount in its own counter.
        if (!mbIsCenter)
        {
            Debug.Log("t5b derp. " + mMBMState.ToString() + "." + System.Environment.StackTrace);
        }

        if (amount > GetRemainingPowerCapacity())
        {
            return false;
        }

        mrCurrentPower += amount;
        // Added to mrPowerInThisTick, which LowFrequencyUpdate turns into the per-second input
        // rate.
        mrPowerInThisTick += amount;

        MarkDirtyDelayed();

        return  true;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        // Only the centre accepts power directly; a component agrees only through an attached
        // centre, so unlinked components receive nothing.
        return mbIsCenter || (mLinkedCenter != null && mLinkedCenter.WantsPowerFromEntity(entity));
    }


    #endregion
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        var den = new HolobaseEntityCreationParameters(this);

        // Only the centre appears in the holobase, as one cyan visual scaled to 5×9×5; components
        // return null.
        if (mbIsCenter)
        {
            var vis = den.AddVisualisation(holobase.PowerStorage);
            vis.Scale = new Vector3(MB_X, MB_Y, MB_Z);
            vis.Color = Color.cyan;
        }
        else
        {
            return null;
        }

        return holobase.CreateHolobaseEntity(den);
    }
}//END CLASS
