using UnityEngine;
using System.Collections.Generic;
using System.IO;

public class MBOreExtractorMotor : MachineEntity, PowerConsumerInterface
{
    // This is the cube value that the placement block 'yields' when it's mined.
    // It's a 9 bit number so the max value is 511
    // Every single multi-block needs a unique value
    public const ushort PLACEMENT_VALUE = 13;

    // cube value for the outer parts of the machine
    public const ushort COMPONENT_VALUE = 0;

    // cube value for the centre part of the machine
    public const ushort CENTER_VALUE = 1;

    // spawnable object string, just used for debugging
    public new const string SHORT_NAME  = "Trencher MOTOR";

    // cube type of the built machine
    public new const ushort CUBE_TYPE = eCubeTypes.MB_Ore_Extractor_Motor;

    // This is the spawnable object type reference value
    public new const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.MB_Ore_Extractor_Motor;

    // segment entity value
    public new const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.MB_Ore_Extractor_Motor;

    // cube type of the generic machine placement block
    private const ushort PLACEMENT_CUBE_TYPE = eCubeTypes.MachinePlacementBlock;
    // cube types of the storage this motor can deliver to
    private const ushort STORAGE_HOPPER_CUBE_TYPE = eCubeTypes.StorageHopper;
    private const ushort MASS_STORAGE_CRATE_CUBE_TYPE = eCubeTypes.MassStorageCrate;

    // ore Extractor specific
    public const int BASE_RATE = 200;
    public const int MK2_RATE = 400;
    public const int MK3_RATE = 800;

    /// <summary>
    /// This is not used by the power logic in this class, where drain is time based through
    /// mrPowerUsePerSecond.
    /// </summary>
    public const float POWER_PER_ORE = 5f;

    public bool             mbIsCenter;
    public MBOreExtractorMotor mLinkedCenter;
    public MachineEntity.MBMState   mMBMState;
    public long             mLinkX;
    public long             mLinkY;
    public long             mLinkZ;
    public List<StorageHopper> mAttachedHoppers = new List<StorageHopper>();
    public List<MassStorageCrate>  mAttachedMassStorage = new List<MassStorageCrate>();
    private int mnHopperRoundRobinPosition;
    private int mnMassStorageRoundRobinPosition;
    private int mnUpdates;
    public int mnCurrentSideIndex;
    public int mnCurrentSide;
    public string FriendlyState = "Unknown state!";
    public float mrCurrentPower; //how much power has been accumulated
    public float mrMaxPower = 15000.0f; //how much power can be stored
    public float mrMaxTransferRate = 1500f;
    public float mrPowerUsePerSecond = 500f;
    public int mnMaxOre = 100;
    public MBOreExtractorDrill mDrill;
    public UnityEngine.Quaternion mTargetRotation;
    public bool mbRotateModel;

    public ushort mOreType;
    public ushort mOreValue;
    public int mnOreStackSize;
    public int mnOreCount;

    public MBOreExtractorMotor(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
        : base(eSegmentEntity.MB_Ore_Extractor_Motor, SpawnableObjectEnum.MB_Ore_Extractor_Motor, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mMBMState = MachineEntity.MBMState.WaitingForLink;
        // Only the centre block drives the machine: it alone requests updates and Unity updates.
        // Outer blocks stay waiting until the centre links them.
        if (lValue == MBOreExtractorMotor.CENTER_VALUE)
        {
            // This is the 'Centre' block, it links up the rest of the machine
            mbIsCenter = true;

            mMBMState = MBMState.ReacquiringLink;
            RequestLowFrequencyUpdates();
            mbNeedsUnityUpdate = true;
        }
    }

    // X,Y,Z is the 'size' of the machine at the widest point
    // This should be an odd number always so the 'centre' block is in the middle
    private static int MB_X = 3;
    private static int MB_Y = 3;
    private static int MB_Z = 3;

    // Don't change these, they're calculated from above
    private static int MB_MIN_X = -(MB_X / 2);
    private static int MB_MIN_Y = -(MB_Y / 2);
    private static int MB_MIN_Z = -(MB_Z / 2);
    private static int MB_MAX_X = (-MB_MIN_X);
    private static int MB_MAX_Y = (-MB_MIN_Y);
    private static int MB_MAX_Z = (-MB_MIN_Z);

    private static int MB_OUTER_X = MB_MAX_X * 2;
    private static int MB_OUTER_Y = MB_MAX_Y * 2;
    private static int MB_OUTER_Z = MB_MAX_Z * 2;

    /// <summary>
    /// This walks the 3x3x3 grid around the centre and turns each linked block back into a
    /// placement block. The centre and the block just mined are skipped because they are removed by
    /// the mining itself.
    /// </summary>
    private void DeconstructMachineFromCentre(MBOreExtractorMotor deletedBlock)
    {
        Debug.LogWarning("Deconstructing Trencher MOTOR into placement blocks");

        for (int ly = MB_MIN_Y; ly <= MB_MAX_Y; ly++)
        {
            for (int lz = MB_MIN_Z; lz <= MB_MAX_Z; lz++)
            {
                for (int lx = MB_MIN_X; lx <= MB_MAX_X; lx++)
                {
                    // convert Multiblock local position + cube position into world locations
                    long tx = this.mnX + lx;
                    long ty = this.mnY + ly;
                    long tz = this.mnZ + lz;

                    // if this is the centre part, skip it, it'll auto delete when it's mined
                    if (lx == 0 && ly == 0 && lz == 0)
                        continue;

                    // if this is the one the player just mined, skip it
                    if (deletedBlock != null && tx == deletedBlock.mnX && ty == deletedBlock.mnY && tz == deletedBlock.mnZ)
                        continue;

                    Segment checkSegment = WorldScript.instance.GetSegment(tx, ty, tz);
                    // the segment went away?
                    if (checkSegment == null || !checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
                    {
                        mMBMState = MachineEntity.MBMState.Delinking;
                        RequestLowFrequencyUpdates();
                        return;
                    }

                    ushort cube = checkSegment.GetCube(tx, ty, tz);
                    // if it's this specific machine's block
                    if (cube == MBOreExtractorMotor.CUBE_TYPE)
                    {
                        MBOreExtractorMotor motor = checkSegment.FetchEntity(eSegmentEntity.MB_Ore_Extractor_Motor, tx, ty, tz) as MBOreExtractorMotor;
                        if (motor == null)
                        {
                            Debug.LogWarning("Failed to refind a Trencher MOTOR entity? wut?");
                            continue;
                        }

                        motor.DeconstructSingleBlock();
                    }
                }
            }
        }

        // should never happen, but makes me feel safer
        if (this != deletedBlock)
            DeconstructSingleBlock();
    }

    private void DeconstructSingleBlock()
    {
        mMBMState =  MachineEntity.MBMState.Delinked;

        // Rebuilding as a placement block carrying this machine's value lets the player re-form
        // the machine. Destroying the block instead would drop an extra item.
        WorldScript.instance.BuildFromEntity(mSegment, this.mnX, this.mnY, this.mnZ, PLACEMENT_CUBE_TYPE, MBOreExtractorMotor.PLACEMENT_VALUE);
        // Don't use 'Destroy' on the remaining cubes as that'll drop a placement block.
    }

    /// <summary>
    /// This runs only on the centre. Any missing segment or entity aborts without marking the
    /// machine constructed, so the ReacquiringLink state keeps it retrying on later updates.
    /// </summary>
    private void LinkMultiBlockMachine()
    {
        // this.mnX,mnY,mnZ is the component cube of the machine
        for (int ly = MB_MIN_Y; ly <= MB_MAX_Y; ly++)
        {
            for (int lz = MB_MIN_Z; lz <= MB_MAX_Z; lz++)
            {
                for (int lx = MB_MIN_X; lx <= MB_MAX_X; lx++)
                {
                    // convert Multiblock local position + cube position into world locations
                    long tx = this.mnX + lx;
                    long ty = this.mnY + ly;
                    long tz = this.mnZ + lz;

                    // if this is the centre part, it won't contain a MBMultiBlockMachineEntity, and we can skip it
                    if (lx == 0 && ly == 0 && lz == 0)
                        continue;

                    Segment checkSegment = AttemptGetSegment(tx, ty, tz);

                    if (checkSegment == null)
                    {
                        // if the segment went away while we were still linking, we can't establish a full link, exit early
                        return;
                    }
                    ushort cube = checkSegment.GetCube(tx, ty, tz);
                    if (cube == MBOreExtractorMotor.CUBE_TYPE)
                    {
                        MBOreExtractorMotor motor = checkSegment.FetchEntity(eSegmentEntity.MB_Ore_Extractor_Motor, tx, ty, tz) as MBOreExtractorMotor;
                        if (motor == null)
                            return;
                        // Blocks already linked to this centre are left untouched, so repeat
                        // passes cost only the lookups.
                        if (motor.mMBMState == MachineEntity.MBMState.Linked && motor.mLinkedCenter == this)
                        {
                            // we can skip this one because it already knows it's properly linked to us, the main block
                            continue;
                        }
                        else if (motor.mMBMState == MBMState.ReacquiringLink && motor.mLinkX == mnX && motor.mLinkY == mnY && motor.mLinkZ != mnZ)
                        {
                            // else this is the common, is way off our coords but the same id, means we got double deserialised after reloading
                            // this means we know for a fact that it's wrong, which is nice
                            // so just leave it, we should get deleted automatically once the segment rebuilds
                        }

                        // Set the links
                        // we're the centre block, so turn the 'links' into pointers for performance reasons
                        motor.mMBMState = MachineEntity.MBMState.Linked;
                        motor.AttachToCentreBlock(this);
                    }
                    else
                    {
                        Debug.LogWarning("Found badly formed Trencher MOTOR?");
                        // there must be an invalid cube in there, fall through
                    }
                }
            }
        }
        Debug.Log("Trencher MOTOR successfully linked to all sides!");
        ContructionFinished();
        DropExtraSegments(null);
    }

    private void ContructionFinished()
    {
        FriendlyState = "Trencher MOTOR Constructed!";
        mMBMState = MachineEntity.MBMState.Linked;
        mSegment.RequestRegenerateGraphics();
        MarkDirtyDelayed();
    }

    private void AttachToCentreBlock(MBOreExtractorMotor centerBlock)
    {
        if (centerBlock == null)
        {
            Debug.LogError("Error, can't set side - requested centre is null!");
        }

        mMBMState = MachineEntity.MBMState.Linked;
        if (mLinkX != centerBlock.mnX || mLinkY != centerBlock.mnY || mLinkZ != centerBlock.mnZ)  // then the links are changing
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
    /// This counts consecutive placement blocks stepping from the start cube in one direction, up
    /// to 100. The start cube itself is not counted.
    /// </summary>
    private static int GetExtents(int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum)
    {
        long testX = lastX;
        long testY = lastY;
        long testZ = lastZ;
        int Length = 0;

        // Measure horizontal length
        for (int i = 0; i < 100; i++)
        {
            testX += x;
            testY += y;
            testZ += z;
            if (IsCubeThisMachine(testX, testY, testZ, frustrum))
            {
                Length++;
            }
            else
            {
                break;
            }
        }

        return Length;
    }

    private static bool IsCubeThisMachine(long checkX, long checkY, long checkZ, WorldFrustrum frustrum)
    {
        Segment checkSegment = frustrum.GetSegment(checkX, checkY, checkZ);
        if (checkSegment == null || !checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
            return false;

        ushort cube = checkSegment.GetCube(checkX, checkY, checkZ);
        if (cube != PLACEMENT_CUBE_TYPE)
            return false;

        // just going to check this because the placement block is used in a few places
        ushort value = checkSegment.GetCubeData(checkX, checkY, checkZ).mValue;
        if (value != MBOreExtractorMotor.PLACEMENT_VALUE)
            return false;

        return true;
    }

    /// <summary>
    /// This is really slow
    /// </summary>
    public static void CheckForCompletedMachine(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
    {
        // we should complain if the values are set to 0 or negative
        if (-MBOreExtractorMotor.MB_MIN_X + MBOreExtractorMotor.MB_MAX_X + 1 != MBOreExtractorMotor.MB_X)
            Debug.LogError("Error, X is configured wrongly");
        if (-MBOreExtractorMotor.MB_MIN_Y + MBOreExtractorMotor.MB_MAX_Y + 1 != MBOreExtractorMotor.MB_Y)
            Debug.LogError("Error, Y is configured wrongly");
        if (-MBOreExtractorMotor.MB_MIN_Z + MBOreExtractorMotor.MB_MAX_Z + 1 != MBOreExtractorMotor.MB_Z)
            Debug.LogError("Error, Z is configured wrongly");

        // this is pretty verbose. Basically we simply measure the cubes in a straight line along each axis
        // and see if they're long enough. Then cross reference to see if it's too big.
        int MaxX = GetExtents(-1, 0, 0, lastX, lastY, lastZ, frustrum);
        MaxX += GetExtents(1, 0, 0, lastX, lastY, lastZ, frustrum);
        ++MaxX;  // account for ourself.
        if (MBOreExtractorMotor.MB_X > MaxX)
        {
            Debug.LogWarning("Trencher MOTOR isn't big enough along X(" + MaxX + ")");
            return;
        }
        if (MBOreExtractorMotor.MB_X > MaxX)
            return;

        int MaxY = GetExtents(0, -1, 0, lastX, lastY, lastZ, frustrum);
        MaxY += GetExtents(0, 1, 0, lastX, lastY, lastZ, frustrum);
        ++MaxY;  // account for ourself.
        if (MBOreExtractorMotor.MB_Y > MaxY)
        {
            Debug.LogWarning("Trencher MOTOR isn't big enough along Y(" + MaxY + ")");
            return;
        }
        if (MBOreExtractorMotor.MB_Y > MaxY)
            return;

        int MaxZ = GetExtents(0, 0, -1, lastX, lastY, lastZ, frustrum);
        MaxZ += GetExtents(0, 0, 1, lastX, lastY, lastZ, frustrum);
        ++MaxZ;  // account for ourself.
        if (MBOreExtractorMotor.MB_Z > MaxZ)
        {
            Debug.LogWarning("Trencher MOTOR isn't big enough along Z(" + MaxZ + ")");
            return;
        }
        if (MBOreExtractorMotor.MB_Z > MaxZ)
            return;

        Debug.LogWarning("Trencher MOTOR is detecting test span of " + MaxX + ":" + MaxY + ":" + MaxZ);


        // We now know that the multiblock machine is potentially big enough to be somewhere around the <lastX, lastY, lastZ> location
        // The longer this goes on, the more we start ruling out in the <b>possibles</b> grid that we could possible be at.
        // We start assuming ALL the grids are valid, and then we delete as we move through it.
        bool[,,] possibles = new bool[MB_X, MB_Y, MB_Z];
        for (int ly = MB_MIN_Y; ly <= MB_MAX_Y; ly++)
        {
            for (int lz = MB_MIN_Z; lz <= MB_MAX_Z; lz++)
            {
                for (int lx = MB_MIN_X; lx <= MB_MAX_X; lx++)
                {
                    possibles[lx + MB_MAX_X, ly + MB_MAX_Y, lz + MB_MAX_Z] = true;
                }
            }
        }

        // this is trying to check every cube in a multiblock machine.
        // That means we need to check a 3x3x3 grid outside our candidate centre position.
        // If there's a cube from a different machine in here, it'll not line up correctly.
        // So if they're found to be invalid, we clear every candidate whose 3x3x3 grid contains it.
        // We're going to operate within world space, as it's easier to keep track of that way.
        for (int ly = -MB_OUTER_Y; ly <= MB_OUTER_Y; ly++)
        {
            for (int lz = -MB_OUTER_Z; lz <= MB_OUTER_Z; lz++)
            {
                for (int lx = -MB_OUTER_X; lx <= MB_OUTER_X; lx++)
                {
                    // the cube that was just placed is always valid
                    if (lx == 0 && ly == 0 && lz == 0)
                        continue;

                    Segment checkSegment =  frustrum.GetSegment(lastX + lx, lastY + ly, lastZ + lz);
                    // An unloaded segment anywhere in the 5x5x5 area aborts the whole check. It is
                    // retried on the next placement.
                    if (checkSegment == null || !checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
                        return;
                    ushort cube = checkSegment.GetCube(lastX + lx, lastY + ly, lastZ + lz);
                    bool valid = false;
                    if (cube == PLACEMENT_CUBE_TYPE)
                    {
                        // just going to check this because the placement block is used in a few places
                        ushort value = checkSegment.GetCubeData(lastX + lx, lastY + ly, lastZ + lz).mValue;
                        if (value == MBOreExtractorMotor.PLACEMENT_VALUE)
                            valid = true;
                    }
                    if (!valid)
                    {
                        // clear every candidate in the 3x3x3 grid around this cube because this cube is bad
                        for (int ply = MB_MIN_Y; ply <= MB_MAX_Y; ply++)
                        {
                            for (int plz = MB_MIN_Z; plz <= MB_MAX_Z; plz++)
                            {
                                for (int plx = MB_MIN_X; plx <= MB_MAX_X; plx++)
                                {
                                    int tx = lx + plx;
                                    int ty = ly + ply;
                                    int tz = lz + plz;

                                    if (tx < MB_MIN_X || tx > MB_MAX_X || ty < MB_MIN_Y || ty > MB_MAX_Y || tz < MB_MIN_Z || tz > MB_MAX_Z)
                                        continue;

                                    possibles[tx + MB_MAX_X, ty + MB_MAX_Y, tz + MB_MAX_Z] = false;
                                }
                            }
                        }
                    }
                }
            }

        }
        // count how many possibilities are left, there should be a max of 1 unless you're editing the machine dimensions.
        int PossibleCount = 0;
        for (int ly = MB_MIN_Y; ly <= MB_MAX_Y; ly++)
        {
            for (int lz = MB_MIN_Z; lz <= MB_MAX_Z; lz++)
            {
                for (int lx = MB_MIN_X; lx <= MB_MAX_X; lx++)
                {
                    if (possibles[lx + MB_MAX_X, ly + MB_MAX_Y, lz + MB_MAX_Z])
                        PossibleCount++;
                }
            }
        }

        // More than one surviving centre means the layout is ambiguous, such as an oversized block
        // of placement cubes, so nothing is built.
        if (PossibleCount > 1)
        {
            Debug.LogWarning("Warning, OE has too many valid positions (" + PossibleCount + ")");
            return;
        }
        else if (PossibleCount == 0)
            return;

        // there can only be one! So we can be lazy and just find the first one.
        for (int ly = MB_MIN_Y; ly <= MB_MAX_Y; ly++)
        {
            for (int lz = MB_MIN_Z; lz <= MB_MAX_Z; lz++)
            {
                for (int lx = MB_MIN_X; lx <= MB_MAX_X; lx++)
                {
                    if (possibles[lx + MB_MAX_X, ly + MB_MAX_Y, lz + MB_MAX_Z])
                    {
                        long centerX = lastX + lx;
                        long centerY = lastY + ly;
                        long centerZ = lastZ + lz;

                        // Found the candidate, lets replace some cubes.
                        if (BuildMultiBlockMachine(frustrum, centerX, centerY, centerZ))
                        {
                            return;
                        }
                        else
                        {
                            Debug.LogError("Error, failed to build Trencher MOTOR due to bad segment?");
                        }
                    }
                }
            }
        }
        if (PossibleCount != 0)
            Debug.LogError("Error, thought we found a valid position, but failed to build the Trencher MOTOR?");
    }
    
    public static bool BuildMultiBlockMachine(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
    {
        // lets build a candidate locator
        HashSet<Segment> GlobalSegmentList = new HashSet<Segment>();
        bool Valid = true;
        try
        {
            // Building grants the research for this machine to the local player, whichever player
            // placed the last block.
            WorldScript.mLocalPlayer.mResearch.GiveResearch(MBOreExtractorMotor.CUBE_TYPE, 0);
            for (int ly = MB_MIN_Y; ly <= MB_MAX_Y; ly++)
            {
                for (int lz = MB_MIN_Z; lz <= MB_MAX_Z; lz++)
                {
                    for (int lx = MB_MIN_X; lx <= MB_MAX_X; lx++)
                    {
                        Segment checkSegment = frustrum.GetSegment(centerX + lx, centerY + ly, centerZ + lz);
                        if (checkSegment == null || !checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
                        {
                            Valid = false;
                            continue;
                        }

                        // Build all segments for processing
                        if (!GlobalSegmentList.Contains(checkSegment))
                        {
                            GlobalSegmentList.Add(checkSegment);
                            // Each segment is opened for batch edits once. The finally block
                            // closes every opened segment even if a build throws, so none stay
                            // locked.
                            checkSegment.BeginProcessing();
                        }

                        if (lx == 0 && ly == 0 && lz == 0)
                            frustrum.BuildOrientation(checkSegment, centerX + lx, centerY + ly, centerZ + lz, MBOreExtractorMotor.CUBE_TYPE, MBOreExtractorMotor.CENTER_VALUE, (byte)(1 | (1 << 6)));
                        else
                            frustrum.BuildOrientation(checkSegment, centerX + lx, centerY + ly, centerZ + lz, MBOreExtractorMotor.CUBE_TYPE, MBOreExtractorMotor.COMPONENT_VALUE, (byte)(1 | (1 << 6)));
                    }
                }
            }
        }
        finally
        {
            // Send all segments for processing
            foreach (Segment seg in GlobalSegmentList)
            {
                seg.EndProcessing();
            }
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
        }
        if (!Valid)
        {
            Debug.LogError("Error, failed to build Trencher MOTOR as one of it's segments wasn't valid!");
        }
        return Valid;
    }

    public override void OnDelete()
    {
        base.OnDelete();

        // Only a linked machine refunds one placement block, and only on the server so clients do
        // not duplicate it. Other states are logged.
        if (mMBMState == MachineEntity.MBMState.Linked)
        {
            // drop one placement block for reforming the machine
            if (WorldScript.mbIsServer)
                ItemManager.DropNewCubeStack(PLACEMENT_CUBE_TYPE, MBOreExtractorMotor.PLACEMENT_VALUE, 1, mnX, mnY, mnZ, Vector3.zero);

            // remove the other blocks of the machine
            mMBMState = MachineEntity.MBMState.Delinking;

            // if this is the centre block
            if (mbIsCenter)
                DeconstructMachineFromCentre(this);
            else if (mLinkedCenter == null)
            {
                Debug.LogWarning("Error, Trencher MOTOR had no linked centre, so cannot destroy linked centre?");
            }
            else    // delete it from the center which will delete this block
                mLinkedCenter.DeconstructMachineFromCentre(this);
        }
        else if (mMBMState != MachineEntity.MBMState.Delinked)
        {
            Debug.LogWarning("Deleted Trencher MOTOR while in state " + mMBMState);
        }
    }

    /// <summary>
    /// Only the centre spawns the model, so a 27-block machine shows one object.
    /// </summary>
    public override void SpawnGameObject()
    {
        mObjectType = SpawnableObjectEnum.MB_Ore_Extractor_Motor;

        // Only the main block ever spawns, so be careful
        if (mbIsCenter)
            base.SpawnGameObject();
    }

    //sometimes entities are restored from the save as values so need to bust back up into gameobjects
    public override void DropGameObject()
    {
        base.DropGameObject(); 
    }

    public override void LowFrequencyUpdate()
    {
        if (mbIsCenter)
        {
            if (mMBMState == MachineEntity.MBMState.ReacquiringLink)
                LinkMultiBlockMachine();
            if (mMBMState == MachineEntity.MBMState.Delinking)
                DeconstructMachineFromCentre(null);

            mnUpdates++;

            if (mDrill != null)
            {
                if (mDrill.mbDelete)
                {
                    Debug.Log("Motor disconnected");
                    mDrill = null;
                }
            }

            LookForMachines();
            UpdatePower();
            // Drop-off runs once per 10 stored ore, rounded up, so a full 100 ore makes 10 passes
            // this tick and fewer than 10 stored make one.
            for (int i = 0; i < (this.mnOreCount + 9) / 10; i++)
                DropOffResources();
        }
    }

    private void UpdatePower()
    {
        // Power is drained only while the drill is mining and in the Digging or Clearing phase.
        // Idle, unlinked or finished drills cost nothing, and the stored charge is clamped at
        // zero.
        if (mDrill != null && mDrill.mOperatingState == MBOreExtractorDrill.OperatingState.Mining)
        {

            if (mDrill.mDigPhase == MBOreExtractorDrill.DigPhase.Digging || mDrill.mDigPhase == MBOreExtractorDrill.DigPhase.Clearing)
            {

                // Easy power halves the drain. For example, 500 per second over a 0.5 second step
                // costs 125 instead of 250.
                if (DifficultySettings.mbEasyPower)
                    this.mrCurrentPower -= this.mrPowerUsePerSecond * LowFrequencyThread.mrPreviousUpdateTimeStep * 0.50f;// power * increment by low frequency
                else
                    this.mrCurrentPower -= this.mrPowerUsePerSecond * LowFrequencyThread.mrPreviousUpdateTimeStep; // power * increment by low frequency
                if (this.mrCurrentPower < 0)
                {
                    this.mrCurrentPower = 0;
                }
            }
        }

    }

    private void DropOffResources()
    {
        if (mnOreCount == 0)
            return;
        if (mAttachedHoppers.Count > 0)
        {
            // The index is taken modulo the list size, so the position can keep growing while the
            // list shrinks. With 3 hoppers and position 7 this picks hopper 1.
            StorageHopper hopper = mAttachedHoppers[(mnHopperRoundRobinPosition % mAttachedHoppers.Count)];
            if (hopper == null || hopper.mbDelete)
            {
                // A dead hopper is removed instead of used, so that pass delivers nothing. The
                // position still advances, so the next hopper in line is skipped once.
                mAttachedHoppers.RemoveAt((mnHopperRoundRobinPosition % mAttachedHoppers.Count));
            }
            else if (hopper.mPermissions == StorageHopper.ePermissions.AddAndRemove || hopper.mPermissions == StorageHopper.ePermissions.AddOnly)
            {
                // Only hoppers that allow adding and have free space take ore. A hopper takes one
                // unit per pass.
                if (hopper.mnStorageFree > 0)
                {
                    hopper.AddCube(this.mOreType, this.mOreValue);
                    mnOreCount -= 1;
                }
            }
            mnHopperRoundRobinPosition++;
        }

        // A crate is only offered ore that a hopper did not leave at zero. It receives a whole
        // stack, capped at the stack size, and only the amount the crate reports as used is
        // subtracted.
        if (mAttachedMassStorage.Count > 0 && mnOreCount > 0)
        {
            MassStorageCrate crateregistry = mAttachedMassStorage[(mnMassStorageRoundRobinPosition % mAttachedMassStorage.Count)];
            if (crateregistry == null || crateregistry.mbDelete)
            {
                mAttachedMassStorage.RemoveAt((mnMassStorageRoundRobinPosition % mAttachedMassStorage.Count));
            }
            else
            {
                int AmountUsed = crateregistry.StoreInNetwork(GetOutputItem());
                mnOreCount = mnOreCount - AmountUsed;
            }
            mnMassStorageRoundRobinPosition++;
        }
    }

    private ItemBase GetOutputItem()
    {
        if (mnOreCount == 0)
            return null;

        // If the stack size is zero or unset this spawns an empty stack. The count is capped at
        // the stored ore.
        return ItemManager.SpawnCubeStack(this.mOreType, (ushort)this.mOreValue, Mathf.Min(mnOreCount, mnOreStackSize));
    }

    public float GetMotorRate()
    {
        // The upper bits of the cube value pick the tier: 0 to 2 give 200, 400 or 800. Any other
        // value falls back to the base rate.
        switch (mValue >> 1)
        {
            case 0:
                return BASE_RATE;
            case 1:
                return MK2_RATE;
            case 2:
                return MK3_RATE;
            default:
                return BASE_RATE;
        }
    }

    /// <summary>
    /// Each call yields one cube on a face of the 5x5x5 shell around the centre. A face is swept as
    /// a 3x3 grid over 9 calls and then the next of 6 faces starts, so a full scan takes 54 low
    /// frequency updates. Index 4 gives offsets -1+1=0 and 4%3-1=0, the middle of the face.
    /// </summary>
    private void RoundRobinSide(out int y, out int u, out int v)
    {
        bool Completed = false;
        switch (mnCurrentSide)
        {
            case 0:
                y = (mnCurrentSideIndex / 3) - 1;
                u = -2;
                v = (mnCurrentSideIndex % 3) - 1;
                mnCurrentSideIndex++;
                if (mnCurrentSideIndex == 9)
                    Completed = true;
                break;
            case 1:
                y = (mnCurrentSideIndex / 3) - 1;
                u = 2;
                v = (mnCurrentSideIndex % 3) - 1;
                mnCurrentSideIndex++;
                if (mnCurrentSideIndex == 9)
                    Completed = true;
                break;
            case 2:
                y = -2;
                u = (mnCurrentSideIndex / 3) - 1;
                v = (mnCurrentSideIndex % 3) - 1;
                mnCurrentSideIndex++;
                if (mnCurrentSideIndex == 9)
                    Completed = true;
                break;
            case 3:
                y = 2;
                u = (mnCurrentSideIndex / 3) - 1;
                v = (mnCurrentSideIndex % 3) - 1;
                mnCurrentSideIndex++;
                if (mnCurrentSideIndex == 9)
                    Completed = true;
                break;
            case 4:
                y = (mnCurrentSideIndex / 3) - 1;
                u = (mnCurrentSideIndex % 3) - 1;
                v = -2;
                mnCurrentSideIndex++;
                if (mnCurrentSideIndex == 9)
                    Completed = true;
                break;
            default:
                y = (mnCurrentSideIndex / 3) - 1;
                u = (mnCurrentSideIndex % 3) - 1;
                v = 2;
                mnCurrentSideIndex++;
                if (mnCurrentSideIndex == 9)
                    Completed = true;
                break;
        }
        if (Completed)
        {
            mnCurrentSideIndex = 0;
            mnCurrentSide = (mnCurrentSide + 1) % 6;
        }
    }

    private void LookForMachines()
    {
        int y, u, v;
        RoundRobinSide(out y, out u, out v);
        long checkx = u + this.mnX;
        long checky = y + this.mnY;
        long checkz = v + this.mnZ;
        Segment checkSegment = AttemptGetSegment(checkx, checky, checkz);

        if (checkSegment == null)
            return;

        ushort cube = checkSegment.GetCube(checkx, checky, checkz);

        if (cube == STORAGE_HOPPER_CUBE_TYPE)
        {
            AddAttachedHopper(checkSegment, checkx, checky, checkz);
        }
        else if (cube == MASS_STORAGE_CRATE_CUBE_TYPE)
        {
            AddAttachedMassStorage(checkSegment, checkx, checky, checkz);
        }
    }

    /// <summary>
    /// Attach a new hopper to the motor
    /// </summary>
    private void AddAttachedHopper(Segment checkSegment, long tx, long ty, long tz)
    {
        StorageHopper isHopper = checkSegment.FetchEntity(eSegmentEntity.StorageHopper, tx, ty, tz) as StorageHopper;

        // don't duplicate machines
        for (int i = 0; i < this.mAttachedHoppers.Count; ++i)
        {
            StorageHopper checkMachine = this.mAttachedHoppers[i];
            if (checkMachine == null)
                continue;
            if (checkMachine.mbDelete)
            {
                mAttachedHoppers.RemoveAt(i);
                i--;
            }
            else if (checkMachine == isHopper)
            {
                isHopper = null;
            }
        }

        // else it's a new machine
        if (isHopper != null)
        {
            mAttachedHoppers.Add(isHopper);
            Debug.Log("Trencher Motor now has " + mAttachedHoppers.Count + " attached hoppers");
        }
    }

    /// <summary>
    /// Attach a new mass storage crate to the motor
    /// </summary>
    private void AddAttachedMassStorage(Segment checkSegment, long tx, long ty, long tz)
    {
        MassStorageCrate isMassStorage = checkSegment.FetchEntity(eSegmentEntity.MassStorageCrate, tx, ty, tz) as MassStorageCrate;

        // don't duplicate machines
        for (int i = 0; i < this.mAttachedMassStorage.Count; ++i)
        {
            MassStorageCrate checkMassStorage = this.mAttachedMassStorage[i];
            if (checkMassStorage == null)
                continue;
            if (checkMassStorage.mbDelete)
            {
                mAttachedMassStorage.RemoveAt(i);
                i--;
            }
            else if (checkMassStorage == isMassStorage)
            {
                isMassStorage = null;
            }
        }

        // else it's a new machine
        if (isMassStorage != null)
        {
            mAttachedMassStorage.Add(isMassStorage);
            Debug.Log("Trencher Motor now has " + mAttachedMassStorage.Count + " attached Crates");
        }
    }

    public void LinkDrill(MBOreExtractorDrill drill)
    {
        mDrill = drill;
        Vector3 MDir = new Vector3(mDrill.mnX - this.mnX, mDrill.mnY - this.mnY, mDrill.mnZ - this.mnZ);
        RotateModelTo(MDir.normalized);
    }

    public bool HasEnoughPowerToRestart()
    {        
        float RestartCost = 25f;
        // Restarting needs 25 ticks' worth of drain, scaled by the resource factor. With 500/s,
        // factor 1 and a 0.5 s step, that is 6250 of the 15000 cap.
        return mrCurrentPower >= mrPowerUsePerSecond * DifficultySettings.mrResourcesFactor * LowFrequencyThread.mrPreviousUpdateTimeStep * RestartCost;
    }

    public bool HasPower()
    {
        // This is one tick of drain, 250 under the same numbers, halved by easy power as the drain
        // is.
        return mrCurrentPower >= mrPowerUsePerSecond * (DifficultySettings.mbEasyPower ? 0.5f : 1f) * LowFrequencyThread.mrPreviousUpdateTimeStep;
    }

    public bool CanFitOre()
    {
        // This is true while there is room for at least one more ore. A single add can still take
        // the count past the maximum.
        return mnMaxOre - mnOreCount > 0;
    }

    public void AddOre(int oreCount)
    {
        // Without that ownership flag, ore is silently discarded and neither the local count nor
        // the global tally changes.
        if (!DLCOwnership.mbHasPatreon)
            return;

        mnOreCount += oreCount;
        GameManager.AddOre(oreCount);
    }

    private void RotateModelTo(Vector3 direction)
    {
        byte LFlag = 1;

        // Up 
        if (direction.y > 0.5f)
        {
            LFlag = 132;
        }
        else if (direction.y < -0.5f) // Down
        {
            LFlag = 4;
        }
        else
        {
            int rotation = 0;

            // Left or backwards wins over neither. A right-facing x overrides both because it is
            // tested last, so a diagonal with x > 0.5 always rotates by 3.
            if (direction.x < -0.5f) rotation = 1; //Left
            else if (direction.z < -0.5) rotation = 2; // backwards
            if (direction.x > 0.5f) rotation = 3; // Right

            // Bits 6 and 7 carry the rotation and bit 0 stays set. Rotation 2 gives 1 | 128 = 129.
            LFlag = (byte)(1 | (rotation << 6));
        }

        // Rewriting the flags, saving and re-rotating only happens on a real change. Relinking the
        // same drill is therefore free.
        if (LFlag != this.mFlags)
        {
            this.mFlags = LFlag;
            // Modulo 16 gives the local position inside the segment. This assumes non-negative
            // world coordinates, since a negative value would give a negative remainder.
            this.mSegment.SetFlagsNoChecking((int)(this.mnX % 16L), (int)(this.mnY % 16L), (int)(this.mnZ % 16L), mFlags);
            this.mSegment.RequestSave();
            if (this.mWrapper != null && this.mWrapper.mbHasGameObject)
            {
                mTargetRotation = SegmentCustomRenderer.GetRotationQuaternion(LFlag);
                mbRotateModel = true;
            }
        }
    }

    public bool PlayerExtractStoredOre(Player player)
    {
        if (player == WorldScript.mLocalPlayer)
        { 
            // Only the local player's inventory is filled here. For anyone else the count is still
            // cleared, so the ore is granted elsewhere or lost. A failed collect keeps the ore.
            if (!player.mInventory.CollectValue(this.mOreType, 0, this.mnOreCount))
                return false;
        }
        
        this.mnOreCount = 0;
        MarkDirtyDelayed();
        RequestImmediateNetworkUpdate();
        return true;
    }

    public void GetDisplayValues(out string name, out string spriteName)
    {
        name = "Electro Motor";
        spriteName = "NoIcon";
    }

    // ore stuff
    public ItemBase GetStoredOre()
    {
        if (this.mOreType == 0)
            return null;
        if (this.mnOreCount == 0)
            return null;

        // This uses the default value for the type rather than the stored ore value, so the stack
        // can differ from what is delivered to hoppers.
        return ItemManager.SpawnCubeStack(this.mOreType, TerrainData.GetDefaultValue(this.mOreType), this.mnOreCount);
    }

    public void ClearStoredOre()
    {
        this.mnOreCount = 0;
        MarkDirtyDelayed();
        RequestImmediateNetworkUpdate();
    }

    private void RequestLowFrequencyUpdates()
    {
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

    public override bool ShouldSave()
    {
        return true;
    }

    /// <summary>
    /// Outer blocks save only their link coordinates. Power and ore are written only for the
    /// centre, and the reader relies on the same flag to decide whether to read them, so the two
    /// orders must match.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        writer.Write(mbIsCenter);
        writer.Write(mLinkX);
        writer.Write(mLinkY);
        writer.Write(mLinkZ);

        if (!mbIsCenter)
            return;

        writer.Write(mrCurrentPower);
        writer.Write(mOreType);
        writer.Write(mnOreCount);
    }

    // can be used for backwards compatability based on version number //
    public override void Read(BinaryReader reader, int entityVersion)
    {
        mbIsCenter = reader.ReadBoolean();
        mLinkX = reader.ReadInt64();
        mLinkY = reader.ReadInt64();
        mLinkZ = reader.ReadInt64();

        mMBMState = MBMState.ReacquiringLink;

        if (!mbIsCenter)
            return;

        mrCurrentPower = reader.ReadSingle();
        mOreType = reader.ReadUInt16();
        mnOreCount = reader.ReadInt32();

        // Saved power is clamped to 0..max so a bad or older save cannot overfill the store.
        if (mrCurrentPower < 0)
        {
            mrCurrentPower = 0;
        }
        if (mrCurrentPower > mrMaxPower)
        {
            mrCurrentPower = mrMaxPower;
        }

        RequestLowFrequencyUpdates();
    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    /// <summary>
    /// Power calls on an outer block forward to the centre, so the whole machine shares one store.
    /// An unlinked outer block answers with its own empty store.
    /// </summary>
    public float GetRemainingPowerCapacity()
    {
        if (mLinkedCenter != null)
            return mLinkedCenter.GetRemainingPowerCapacity();

        return mrMaxPower - mrCurrentPower;
    }

    public float GetMaximumDeliveryRate()
    {
        return 1000f;
    }

    public float GetMaxPower()
    {
        if (mLinkedCenter != null)
            return mLinkedCenter.GetMaxPower();

        return mrMaxPower;
    }

    public bool DeliverPower(float amount)
    {
        if (mLinkedCenter != null)
            return mLinkedCenter.DeliverPower(amount);

        // Power is accepted all or nothing. A delivery larger than the free room is refused rather
        // than partly taken.
        if (amount > this.GetRemainingPowerCapacity())
            return false;
        this.mrCurrentPower += amount;
        MarkDirtyDelayed();
        return true;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        if (mLinkedCenter != null)
            return mLinkedCenter.WantsPowerFromEntity(entity);

        // this will accept power from any source.
        return true;
    }

    /// <summary>
    /// Outer blocks show the centre's popup, so every block of the machine reads the same status.
    /// </summary>
    public override string GetPopupText()
    {
        if (mLinkedCenter != null)
            return mLinkedCenter.GetPopupText();

        string rVal;
        if (mDrill != null)
        {
            rVal = "Trencher Drill";
            rVal += string.Format("\nPower: {0:N0} / {1:N0}", mrCurrentPower, mrMaxPower);

            rVal += "\nDrill state: " + mDrill.mOperatingState;
            if (mOreType != 0)
            {
                rVal += "\nOre stored: " + mnOreCount + " " + TerrainData.GetNameForValue(mOreType, mOreValue);
                // Face count over 9 is the share of a 3x3 drill face in use. For example, 6 faces
                // shows as 67%.
                rVal += "\nDrill utilisation: " + (mDrill.mnFaceCount / 9.0f).ToString("P0");
                rVal += "\nNext Ore: " + mDrill.mrTimeUntilNextOre.ToString("N1") + "s";
                rVal += "\nDrill Rate: " + ((float)mDrill.mnDrillRate * mDrill.mnFaceCount).ToString("N0") + " per haul";
            }
            else
            {
                rVal += "\nNo ore found for drilling";
            }
        }
        else
        {
            rVal = "Unconnected Trencher Motor";
        }
        return rVal;
    }
}
