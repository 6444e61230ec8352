using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/*
 * Trencher Drill script
 *
 * The player cannot interact with the Trencher Drill directly. That's done with the
 * Trencher Drill Motor.
 *
 * The Trencher Drill is responsible for scanning for ore and sending control signals
 * to the motor when appropriate.
 *
 * The drill hitbox must touch the motor's hitbox because the motor relies on the drill
 * machine becoming aware of it. The will be a maximum of one drill bit placed in this
 * arrangement.
 *
 * The script is mostly responsible for multi-block coherency (trencher drill - motor)
 * and locating the ore.
 */

public class MBOreExtractorDrill : MachineEntity
{
    public enum OperatingState
    {
        NoOreFound,
        Mining,
        OutOfPower,
        OutOfStorage,
        DrillStuck
    }

    public enum DigPhase
    {
        Scanning,   // Searching for the entire vein
        Digging,    // Mining out the part that faces the drill
        Clearing,   // Extracting the ore that has been disconnected from the face
        Idling
    }

    public const ushort PLACEMENT_VALUE = 12;
    public const ushort COMPONENT_VALUE = 0;
    public const ushort CENTER_VALUE = 1;
    public const string SHORT_NAME = "TRENCHER DRILL";
    public const ushort CUBE_TYPE = eCubeTypes.MB_Ore_Extractor_Drill;
    public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.MB_Ore_Extractor_Drill;
    public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.MB_Ore_Extractor_Drill;
    public const float ENTRY_POINT_CHECK_INTERVAL = 5.0f;  // How often the machine checks the nine blocks in front to find an entry point
    public const ushort MIN_ORE_VALUE = 1;
    public const ushort MAX_ORE_VALUE = 900;
    public const int MAX_SEARCH_STEPS = 16384;      // Pretty much fail-safe
    public const float EXTRACTION_TIME = 30.0f;     // Extraction of a single block should take this many seconds
    public const float BASE_EFFICIENCY = 1.0f/4;    // Amount of netto ore per gross ore mined, assuming no hardness factors are present 
    public const float MK2_EFFICIENCY = 1.0f/2;     // Amount of netto ore per gross ore mined, Drill MK2, ignoring hardness

    /*
     * Members
     */
    public  bool                mbIsCenter;
    public  MBOreExtractorDrill mLinkedCenter;
    public  MBMState            mMBMState = MBMState.WaitingForLink;
    public  long                mLinkX;
    public  long                mLinkY;
    public  long                mLinkZ;
    public  MBOreExtractorMotor mMotor;
    private int                 mnMotorCheck; //Used to cycle the directions checked for new motors
    public  Quaternion          mTargetRotation;
    public  bool                mbRotateModel;

    public  Vector3 mForwards;              // Unit vector; Direction FORWARD, the direction the drill points to
    public  Vector3 mLeft;                  // Unit vector; Direction LEFT, the perpendecular direction which is to the robot's left when facing forward
    public  Vector3 mUp;                    // Unit vector; Direction UP, opposite of downward gravity vector

    private float mrEntryPointTimer;        // Counts down to the next update to mnEntryX,Y,Z
    public  long  mnEntryX;                 // Set to zero if no entry point was found
    public  long  mnEntryY;                 //  |
    public  long  mnEntryZ;                 // Coordinates of an ore cube in front of the drill
    public  int   mnFaceCount;              // Number of ore cubes of the same type in front of the 3x3 drill surface
    private Queue<CubeCoord>    queuedLocations; 
    private HashSet<CubeCoord>  visitedLocations; 
    private CubeCoord           searchLocation;
    private int                 extractionPointsFound;
    public  CubeCoord[]         mExtractionPoints;    

    /*
     * Extraction rates
     */  
    public  float mrTimeUntilNextOre;       // Counts down until the next ore's gross amount is reduced by mnDepleteCount
    public  int   mnDrillRate;              // An amount of raw ore to deplete the vein by per EXTRACTION_TIME. Based off motor rate
    public  int   mnDepleteCount;           // This amount of raw ore will be depleted from a vein block during extraction
    public  float mrEfficiency;             // Net amount of processed ore created per unit of ore depleted
    public  float mrEfficiencyBonus;        // Increase to the drill efficiency due to certain ore being processed instead

    public  OperatingState mOperatingState; // Is the drill extracting, searching for ore etc.
    public  DigPhase       mDigPhase;       // Is the drill scanning for ore or is it extracting it?

    private int mnUpdates = 0;

    /*
     * The MB structure layout of the Trencher Drill
     *
     *  TOP VIEW
     *
     *   |--X--|
     *
     *  +-+-+-+    +
     *  | | | |    |
     *  +-+-+-+    Z
     *  | | | |    |
     *  +-+-+-+    +
     *  | | | |
     *  +-+-+-+
     */
    static int MB_X = 3;
    static int MB_Y = 3;
    static int MB_Z = 3;
    static int MB_MIN_X = -(MB_X / 2);
    static int MB_MIN_Y = -(MB_Y / 2);
    static int MB_MIN_Z = -(MB_Z / 2);
    static int MB_MAX_X = -(MB_MIN_X);
    static int MB_MAX_Y = -(MB_MIN_Y);
    static int MB_MAX_Z = -(MB_MIN_Z);
    static int MB_OUTER_X = MB_MAX_X * 2; // Size of the span we need
    static int MB_OUTER_Y = MB_MAX_Y * 2;
    static int MB_OUTER_Z = MB_MAX_Z * 2;

    // Test variable
    public string FriendlyState = "Unknown state!";

    // Highest ore hardness the drill can dig through
    public int mnDrilHardness = 500;

    public MBOreExtractorDrill(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
        : base(eSegmentEntity.MB_Ore_Extractor_Drill, SpawnableObjectEnum.MB_Ore_Extractor_Drill, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        // Only the centre block runs the machine
        if (lValue == CENTER_VALUE)
        {
            mbIsCenter = true;
            mMBMState = MBMState.ReacquiringLink;
            RequestLowFrequencyUpdates();
            mbNeedsUnityUpdate = true;
            UpdateDirectionVectors();
            mDigPhase = DigPhase.Scanning;
            mOperatingState = OperatingState.NoOreFound;
            mExtractionPoints = new CubeCoord[9];
        }
    }

    /*
     * Calculates some values that are menat to be doing on value changes only
     */
    private void CalcEfficiencyAndDepleteRate()
    {
        // The ore bonus is added on top of the tier efficiency. Example: a base drill (0.25) on a
        // 0.75-bonus ore gives 1.0, so gross and net ore match.
        mrEfficiency = GetDrillEfficiency() + mrEfficiencyBonus;

        // Drill rate is the raw ore taken from the vein per EXTRACTION_TIME, scaled from the motor
        // rate (treated as a per-minute figure) and spread over the nine drill faces. mMotor must
        // be non-null here.
        mnDrillRate = (int)Mathf.Ceil(mMotor.GetMotorRate() * EXTRACTION_TIME / 
                                     (DifficultySettings.mrResourcesFactor * 60f * 9f) );
        // Deplete count is the gross ore removed so that mnDrillRate net ore results. Example:
        // drill rate 3 at efficiency 0.25 gives a deplete count of 12. A zero efficiency would
        // divide by zero.
        mnDepleteCount = Mathf.CeilToInt(mnDrillRate / mrEfficiency);
    }

    /*
     * Get an efficiency value based on drill's version
     */
    private float GetDrillEfficiency()
    {
        // The drill tier is read from mValue without its lowest bit, which holds the centre flag.
        // Example: mValue 2 or 3 selects MK2, while 0 or 1 selects the base drill.
        switch ( mValue >> 1 )
        {
            case 1:
                return MK2_EFFICIENCY;
            default:
                return BASE_EFFICIENCY;
        }
    }

    /*
     * Update the vector members based on mFlags
     */
    private void UpdateDirectionVectors()
    {
        mForwards = SegmentCustomRenderer.GetRotationQuaternion(mFlags) * Vector3.forward;
        mForwards.Normalize();

        mLeft = SegmentCustomRenderer.GetRotationQuaternion(mFlags) * Vector3.left;
        mLeft.Normalize();

        mUp = SegmentCustomRenderer.GetRotationQuaternion(mFlags) * Vector3.up;
        mUp.Normalize();
    }

    /*
     * This deconstructs every single part of the Trencher Drill BUT the deleted block
     * BECAUSE the trencher drill is likely to be in the middle of deleting it's
     * deleted blocks and if we try to delete the deleted block, the BPlayerPlacement
     * class gets terribly confused
     */
    private void DeconstructMachineFromCentre(MBOreExtractorDrill deletedBlock)
    {
        Debug.LogWarning("Deconstructing TRENCHER DRILL into placement blocks");

        // Delete the surrounding blocks
        for (int z = MB_MIN_Y; z <= MB_MAX_Y; z++)
        {
            for (int y = MB_MIN_Z; y <= MB_MAX_Z; y++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    long tx = this.mnX + x;
                    long ty = this.mnY + z;
                    long tz = this.mnZ + y;
                    // Skip ourselves. THIS WILL BE DESTROYED BY WorldScript
                    if (x == 0 && z == 0 && y == 0)
                        continue;

                    // Skip the block that caused this whole mess in the first place
                    if (deletedBlock != null && tx == deletedBlock.mnX && ty == deletedBlock.mnY && tz == deletedBlock.mnZ)
                        continue;

                    // Get the segment, which should be alive!
                    Segment curSeg = WorldScript.instance.GetSegment(tx, ty, tz);
                    // One unloaded segment aborts the teardown. Delinking is then retried from
                    // LowFrequencyUpdate.
                    if (curSeg == null || !curSeg.mbInitialGenerationComplete || curSeg.mbDestroyed)
                    {
                        // ABORT!!!!
                        // One of our segments wasn't current - the MB operation won't work.
                        this.mMBMState = MBMState.Delinking;
                        this.RequestLowFrequencyUpdates();
                        return;
                    }

                    // Check the cube type is right - if not - skip it
                    ushort curCube = curSeg.GetCube(tx, ty, tz);
                    if (curCube == CUBE_TYPE)
                    {
                        // Get the block
                        MBOreExtractorDrill tg = curSeg.FetchEntity(eSegmentEntity.MB_Ore_Extractor_Drill, tx, ty, tz) as MBOreExtractorDrill;
                        if (tg == null)
                        {
                            Debug.LogWarning("Failed to refind a TRENCHER DRILL entity? wut?");
                            continue;
                        }

                        // Deconstruct
                        tg.DeconstructSingleBlock();
                    }
                }
            }
        }

        // When a side block started the teardown, the centre converts itself back to a placement
        // block last.
        if (this != deletedBlock)
        {
            // Main deconstruct
            DeconstructSingleBlock();
        }
    }

    /*
     * This deconstructs a single module block into a placement block
     */
    private void DeconstructSingleBlock()
    {
        this.mMBMState = MBMState.Delinked;

        // Drop segments
        WorldScript.instance.BuildFromEntity(this.mSegment, this.mnX, this.mnY, this.mnZ, 600, PLACEMENT_VALUE);
    }

    /*
     * Linking support
     */
    private void LinkMultiBlockMachine()
    {
        // Look for surrounding blocks
        for (int z = MB_MIN_Y; z <= MB_MAX_Y; z++)
        {
            for (int y = MB_MIN_Z; y <= MB_MAX_Z; y++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    long tx = this.mnX + x;
                    long ty = this.mnY + z;
                    long tz = this.mnZ + y;

                    // Skip ourselves.
                    if (x == 0 && z == 0 && y == 0)
                        continue;

                    // Get the segment,
                    Segment curSeg = AttemptGetSegment(tx, ty, tz);
                    // A segment that is not ready aborts linking without changing state.
                    // ReacquiringLink stays set, so linking retries on the next update.
                    if (curSeg == null)
                        return; // Abort, segment isn't current
                                // (We would normally do an if (null) error
                                // check, but attempting to build while surrounding segments not present
                                // is perfectly fine)

                    // Check the cube type is right - if not - skip it
                    ushort curCube = curSeg.GetCube(tx, ty, tz);
                    if (curCube == CUBE_TYPE)
                    {
                        // Get the block
                        MBOreExtractorDrill tg = curSeg.FetchEntity(eSegmentEntity.MB_Ore_Extractor_Drill, tx, ty, tz) as MBOreExtractorDrill;
                        // A missing entity aborts linking the same way, to be retried later.
                        if (tg == null)
                            return; // ABORT, entity not present, possibly not valid or current

                        if (tg.mMBMState == MBMState.Linked && tg.mLinkedCenter == this)
                            continue;   // Don't bother setting if it's unnecessary

                        // This branch is empty. Linking simply overwrites the side block's link
                        // either way.
                        if (tg.mMBMState == MBMState.ReacquiringLink && tg.mLinkX == this.mnX
                                                                    && tg.mLinkY == this.mnY
                                                                    && tg.mLinkZ != this.mnZ)
                        {
                            // Link overwrite - when deconstructing back to placement blocks
                            // we may load another placement block that gets linked to the wrong
                            // center. If the "wrong" center is still alive, we just set the
                            // other one, which will destroy itself. The surrounding blocks will
                            // be unlinked. This protects against entity write ordering issues without trying
                            // to investigate entity order of write.
                        }

                        // Set the link and let him know he's in a happy multi-block structure
                        tg.mMBMState = MBMState.Linked;
                        tg.AttachToCentreBlock(this);
                    }
                    else
                        Debug.LogWarning("Found badly formed TRENCHER DRILL?");
                }
            }
        }

        Debug.Log("TRENCHER DRILL successfully linked to all sides!");
        ContructionFinished();
        // DropExtraSegments is called right after linking completes.
        DropExtraSegments(null);
    }

    /*
     * Called by the central block when it's effectively constructed and he should update
     * his model
     */
    private void ContructionFinished()
    {
        // Do some custom rendering!
        this.FriendlyState = "TRENCHER DRILL Constructed!";
        this.mMBMState = MBMState.Linked;
        this.mSegment.RequestRegenerateGraphics();
        MarkDirtyDelayed();
    }

    /*
     * This attaches a single block (of a max 3x3 block) to the parent block
     * In charge of setting the infomation in the block.
     */
    private void AttachToCentreBlock(MBOreExtractorDrill centerBlock)
    {
        // Check center
        if (centerBlock == null)
            Debug.LogError("Error, can't set side - requested centre is null!");

        // Set linking data
        this.mMBMState = MBMState.Linked;
        if (this.mLinkX != centerBlock.mnX || this.mLinkY != centerBlock.mnY || this.mLinkZ != centerBlock.mnZ)
        {
            MarkDirtyDelayed();
            this.mSegment.RequestRegenerateGraphics();
        }
        this.mLinkedCenter = centerBlock;
        this.mLinkX = centerBlock.mnX;
        this.mLinkY = centerBlock.mnY;
        this.mLinkZ = centerBlock.mnZ;
    }

    /*
     * Deconstruction on delete support
     */
    public override void OnDelete()
    {
        base.OnDelete();

        // Only a linked block triggers teardown and the refund of one placement block, and the
        // refund is given on the server only. Deleting an already delinked block is silent.
        if (this.mMBMState == MBMState.Linked)
        {
            if (WorldScript.mbIsServer)
            {
                // Give back the placement block
                ItemManager.DropNewCubeStack(600, MBOreExtractorDrill.PLACEMENT_VALUE, 1, mnX, mnY, mnZ, Vector3.zero);
            }
            this.mMBMState = MBMState.Delinking;
            if (this.mbIsCenter)
            {
                // The centre passes itself in, so the teardown does not delete it a second time
                // and does not deconstruct it.
                this.DeconstructMachineFromCentre(this);
            }
            else
            {
                if (this.mLinkedCenter == null)
                    Debug.LogWarning("Error, TRENCHER DRILL had no linked centre, so cannot destroy linked centre?");
                else
                    this.mLinkedCenter.DeconstructMachineFromCentre(this);
            }
        }
        else if (this.mMBMState != MBMState.Delinked)
        {
            Debug.LogWarning("Deleted TRENCHER DRILL while in state " + mMBMState);
        }
    }


    /*
     * Specific position values, specifically check every one of our positions
     * is the value it's supposed to be.
     */
    private static int GetExtents(int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum)
    {
        long tx = lastX;
        long ty = lastY;
        long tz = lastZ;

        int spanFound = 0;

        // Counts consecutive placement blocks in one direction from the last placed block, capped
        // at 100.
        for (int a = 0; a < 100; a++)
        {
            tx += x;
            ty += y;
            tz += z;

            if (IsCubeThisMachine(tx, ty, tz, frustrum) == true)
                spanFound++;
            else
                break;
        }

        return spanFound;
    }

    private static bool IsCubeThisMachine(long checkX, long checkY, long checkZ, WorldFrustrum frustrum)
    {
        // Get the segment, which should be alive!
        Segment curSeg = frustrum.GetSegment(checkX, checkY, checkZ);
        if (curSeg == null || !curSeg.mbInitialGenerationComplete || curSeg.mbDestroyed)
            return false;

        // Check the cube type is a placement block
        ushort curCube = curSeg.GetCube(checkX, checkY, checkZ);
        if (curCube != eCubeTypes.MachinePlacementBlock)
            return false;

        // Check the cube value
        ushort curValue = curSeg.GetCubeData(checkX, checkY, checkZ).mValue;
        if (curValue != PLACEMENT_VALUE)
            return false;

        return true;
    }

    /*
     * MASSIVE unoptimised hulking POS
     * 
     * This function details with new blocks being added, part of the complicated logic system of
     * working out when a multi-block cube should appear.
     * 
     * The logic is mostly done and checked, so it seems to work.
     * Don't be afraid of GC work since this doesn't happen very often
     * (unless you fail the clock every update - so just don't O^2 check everything every update)
     */
    public static void CheckForCompletedMachine(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
    {
        // SPECIAL CHECK, make sure the constants are correct
        if (-MB_MIN_X + MB_MAX_X + 1 != MB_X)
            Debug.LogError("Error, X is configured wrongly");
            
        if (-MB_MIN_Y + MB_MAX_Y + 1 != MB_Y)
            Debug.LogError("Error, Y is configured wrongly");
            
        if (-MB_MIN_Z + MB_MAX_Z + 1 != MB_Z)
            Debug.LogError("Error, Z is configured wrongly");

        // Step 1, find the size of the span along X
        int spanX = GetExtents(-1, 0, 0, lastX, lastY, lastZ, frustrum);
        spanX += GetExtents(1, 0, 0, lastX, lastY, lastZ, frustrum);
        spanX ++; // Add dead centre

        // Each axis must contain at least three contiguous placement blocks through the new block
        // before the full search runs.
        if (MB_X > spanX)
        {
            Debug.LogWarning("TRENCHER DRILL isn't big enough along X(" + spanX + ")");
            return;
        }

        // Step 2, find the size of the span along Y
        int spanY = GetExtents(0, -1, 0, lastX, lastY, lastZ, frustrum);
        spanY += GetExtents(0, 1, 0, lastX, lastY, lastZ, frustrum);
        spanY ++; // Add dead centre

        if (MB_Y > spanY)
        {
            Debug.LogWarning("TRENCHER DRILL isn't big enough along Y(" + spanY + ")");
            return;
        }

        // Step 3, find the size of the span along Z
        int spanZ = GetExtents(0, 0, -1, lastX, lastY, lastZ, frustrum);
        spanZ += GetExtents(0, 0, 1, lastX, lastY, lastZ, frustrum);
        spanZ ++; // Add dead centre

        if (MB_Z > spanZ)
        {
            Debug.LogWarning("TRENCHER DRILL isn't big enough along Z(" + spanZ + ")");
            return;
        }

        Debug.LogWarning("TRENCHER DRILL is detecting test span of " + spanX + ":" + spanY + ":" + spanZ);

        // So we have found the span - determine if it's possible, find the
        // whole MB portion

        // Possible positions the user placed at.
        // True = possible
        // False - deleted - not necessarily.
        // Internal arrays are initialised with false
        bool[,,] possiblePositions = new bool[MB_X, MB_Y, MB_Z];

        // Populate the array
        for (int z = MB_MIN_Y; z <= MB_MAX_Y; z++)
        {
            for (int y = MB_MIN_Z; y <= MB_MAX_Z; y++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    possiblePositions[x + MB_MAX_X, z + MB_MAX_Y, y + MB_MAX_Z] = true;
                }
            }
        }

        // Go to the max span and look for a valid machine producing that span (valid or invalid)
        for (int z = -MB_OUTER_Y; z <= MB_OUTER_Y; z++)
        {
            for (int y = -MB_OUTER_Z; y <= MB_OUTER_Z; y++)
            {
                for (int x = -MB_OUTER_X; x <= MB_OUTER_X; x++)
                {
                    if (x == 0 && z == 0 && y == 0)
                        continue;

                    Segment curSeg = frustrum.GetSegment(lastX + x, lastY + z, lastZ + y);
                    // Any segment that is not ready ends detection silently. The check runs again
                    // when another block is placed.
                    if (curSeg == null || !curSeg.mbInitialGenerationComplete || curSeg.mbDestroyed)
                        return;

                    // Check the cube type is a placement block
                    ushort cubeType = curSeg.GetCube(lastX + x, lastY + z, lastZ + y);
                    bool possible = false;
                    if (cubeType == eCubeTypes.MachinePlacementBlock)
                    {
                        // Check the cube value
                        ushort curValue = curSeg.GetCubeData(lastX + x, lastY + z, lastZ + y).mValue;
                        if (curValue == PLACEMENT_VALUE)
                            possible = true;
                    }

                    if (!possible)
                    {
                        // Delete the possible positions
                        for (int cz = MB_MIN_Y; cz <= MB_MAX_Y; cz++)
                        {
                            for (int cy = MB_MIN_Z; cy <= MB_MAX_Z; cy++)
                            {
                                for (int cx = MB_MIN_X; cx <= MB_MAX_X; cx++)
                                {
                                    int sx = x + cx;
                                    int sy = z + cz;
                                    int sz = y + cy;

                                    // Check bounds
                                    if (sx < MB_MIN_X || sx > MB_MAX_X ||
                                        sy < MB_MIN_Y || sy > MB_MAX_Y ||
                                        sz < MB_MIN_Z || sz > MB_MAX_Z)
                                        continue;

                                    possiblePositions[sx + MB_MAX_X, sy + MB_MAX_Y, sz + MB_MAX_Z] = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Now count TRUE positions left
        int truePositions = 0;
        for (int z = MB_MIN_Y; z <= MB_MAX_Y; z++)
        {
            for (int y = MB_MIN_Z; y <= MB_MAX_Z; y++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    if (possiblePositions[x + MB_MAX_X, z + MB_MAX_Y, y + MB_MAX_Z] == true)
                        truePositions++;
                }
            }
        }

        // If we have 2 or more possibles - error! (should never happen)
        // If we have zero - no MB - continue!
        // If 1 - build!
        if (truePositions > 1)
        {
            Debug.LogWarning("Warning, OE has too many valid positions (" + truePositions + ")");
            return;
        }

        if (truePositions == 0)
            return;

        // We have got 1 valid position left, loop through to find it (sadly there's no "find first element in hash")
        for (int z = MB_MIN_Y; z <= MB_MAX_Y; z++)
        {
            for (int y = MB_MIN_Z; y <= MB_MAX_Z; y++)
            {
                for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                {
                    if (possiblePositions[x + MB_MAX_X, z + MB_MAX_Y, y + MB_MAX_Z] == true)
                    {
                        // True position! Build the thing
                        if (BuildMultiBlockMachine(frustrum, lastX + x, lastY + z, lastZ + y) == true)
                            return; // Done!
                        else
                        {
                            // Something failed...
                            Debug.LogError("Error, failed to build TRENCHER DRILL due to bad segment?");
                        }
                    }
                }
            }
        }
        if (truePositions != 0)
            Debug.LogError("Error, thought we found a valid position, but failed to build the TRENCHER DRILL?");
    }

    /*
     * Try building the actual block
     * The check positions are the frustrum postions
     */
    public static bool BuildMultiBlockMachine(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
    {
        // Grab all the right segments
        HashSet<Segment> involvedSegments = new HashSet<Segment>();
        bool buildSuccessful = true;
        try
        {
            // Research is granted to the local player before building. This assumes mLocalPlayer
            // is set.
            WorldScript.mLocalPlayer.mResearch.GiveResearch(CUBE_TYPE, COMPONENT_VALUE);

            // Loop through every block of the machine
            for (int z = MB_MIN_Y; z <= MB_MAX_Y; z++)
            {
                for (int y = MB_MIN_Z; y <= MB_MAX_Z; y++)
                {
                    for (int x = MB_MIN_X; x <= MB_MAX_X; x++)
                    {
                        // Get the segment
                        Segment curSeg = frustrum.GetSegment(centerX + x, centerY + z, centerZ + y);
                        if (curSeg == null || !curSeg.mbInitialGenerationComplete || curSeg.mbDestroyed)
                        {
                            buildSuccessful = false;
                            // A bad segment fails the build, but the remaining cells are still
                            // written, so a partial structure can result.
                            continue;
                        }

                        if (involvedSegments.Contains(curSeg) == false)
                        {
                            involvedSegments.Add(curSeg);
                            // Each segment is locked once with BeginProcessing. The finally block
                            // always unlocks them and wakes the node worker, even if building
                            // throws.
                            curSeg.BeginProcessing();
                        }

                        // Setting values
                        if (x == 0 && z == 0 && y == 0)
                            frustrum.BuildOrientation(curSeg, centerX + x, centerY + z, centerZ + y, CUBE_TYPE, CENTER_VALUE, (byte)(1 | (1 << 6)));
                        else
                            frustrum.BuildOrientation(curSeg, centerX + x, centerY + z, centerZ + y, CUBE_TYPE, COMPONENT_VALUE, (byte)(1 | (1 << 6)));
                    }
                }
            }
        }
        finally
        {
            foreach (Segment s in involvedSegments)
                s.EndProcessing();

            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
        }

        if (buildSuccessful == false)
            Debug.LogError("Error, failed to build TRENCHER DRILL as one of it's segments wasn't valid!");

        return buildSuccessful;
    }

    /*
     * Drop the spawned GameObject
     */
    public override void DropGameObject()
    {
        base.DropGameObject();
    }

    /*
     * Only the centre block spawns the model
     */
    public override void SpawnGameObject()
    {
        mObjectType = SpawnableObjectEnum.MB_Ore_Extractor_Drill;
        if (this.mbIsCenter)
        {
            base.SpawnGameObject();
        }
    }

    public override void LowFrequencyUpdate()
    {
        if ( this.mbIsCenter )
        {
            UpdatePlayerDistanceInfo();

            if (mMBMState == MBMState.ReacquiringLink)
                LinkMultiBlockMachine();
            if (mMBMState == MBMState.Delinking)
                DeconstructMachineFromCentre(null);

            if ( mMotor == null )
            {
                this.LookForMotor();
            }
            else
            {
                // Clean up the check - we don't want to do the unnecessary O^2 each update
                if ( mMotor.mbDelete )
                {
                    Debug.Log("Drill disconnected");
                    this.mMotor = null;
                }
                else
                    this.UpdateOperatingState();
            }

            // mnUpdates counts only updates of the centre block.
            mnUpdates++;
        }
    }

    // This deals with the state change
    private void SetNewOperatingState(OperatingState newState)
    {
        mOperatingState = newState;
    }

    private void SetNewDigPhase(DigPhase newPhase)
    {
        mDigPhase = newPhase;
        // Digging waits a full EXTRACTION_TIME before its first extraction. Clearing starts on the
        // next update.
        if (newPhase == DigPhase.Digging)
            mrTimeUntilNextOre = EXTRACTION_TIME;   // start the DIG!
        if (newPhase == DigPhase.Clearing)
            mrTimeUntilNextOre = 0f;                // ORE CLEAR IT!
        if (newPhase == DigPhase.Scanning)
        {
            searchLocation = CubeCoord.Invalid;
            extractionPointsFound = 0;
        }
    }

    // This gets run every LowFrequencyUpdate
    private void UpdateOperatingState()
    {
        // Periodically check for a new entry point
        mrEntryPointTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        // The entry check runs before state dispatch, so a new ore type takes effect in the same
        // update.
        if ( mrEntryPointTimer <= 0 )
        {
            UpdateCheckEntryPoint();
        }

        // Ordered from most usual conditions
        switch (mOperatingState)
        {
            case OperatingState.Mining:
                UpdateMining();
                break;
            case OperatingState.OutOfStorage:
                UpdateOutOfStorage();
                break;
            case OperatingState.OutOfPower:
                UpdateOutOfPower();
                break;
            // DrillStuck has no case, so it stays in that state until an entry check changes it.
            case OperatingState.NoOreFound:
                // Nothing to do here, RPM is zero, so we won't run
                break;
        }
    }

    private void UpdateMining()
    {
        switch (mDigPhase)
        {
            case DigPhase.Scanning:
                DoVeinSearch();
                break;
            case DigPhase.Digging:
                UpdateDigging();
                break;
            case DigPhase.Clearing:
                UpdateClearing();
                break;
            // An idling drill reports NoOreFound. Mining resumes only when an entry check sees a
            // different ore type or face count.
            case DigPhase.Idling:
                SetNewOperatingState(OperatingState.NoOreFound);
                break;
        }
    }

    private void DoVeinSearch()
    {
        // An X coordinate of zero is the "no entry point" marker. An entry cube lying exactly on x
        // = 0 is indistinguishable from none.
        if ( mnEntryX == 0)
        {
            SetNewOperatingState(OperatingState.NoOreFound);
            // Forces UpdateCheckEntryPoint on the next update instead of waiting the full
            // interval.
            mrEntryPointTimer = 0f; // Don't wait for the new entry point, check when we're due
            return;
        }

        // On the first call the search state is reset and seeded from the entry cube. Later calls
        // resume from searchLocation after an earlier early return.
        if ( this.searchLocation == CubeCoord.Invalid )
        {
            // First search, reset variables
            for ( int i = 0; i < 9; i++ )
            {
                this.mExtractionPoints[i] = CubeCoord.Invalid;
            }
            this.extractionPointsFound = 0;
            this.queuedLocations = new Queue<CubeCoord>(100);
            this.visitedLocations = new HashSet<CubeCoord>();;

            if ( !SearchNeighbourLocation(this.mnEntryX, this.mnEntryY, this.mnEntryZ) )
                return;
        }
        else
        {
            if ( !SearchNeighbours() )
                return;
        }

        // Explore from queue until fount found enough blocks to dig on
        while ( queuedLocations.Count > 0 && extractionPointsFound < mnFaceCount )
        {
            this.searchLocation = queuedLocations.Dequeue();
            this.visitedLocations.Add(this.searchLocation);
            if ( !SearchNeighbours() )
                return;
        }

        // An invalid searchLocation here means the search ended on the entry cube itself without
        // dequeuing anything. That case is still sent to Digging.
        if ( extractionPointsFound > 0 || this.searchLocation == CubeCoord.Invalid )
        {
            // Either we found enough ore to dig out, or the vein is bigger than expected
            SetNewDigPhase(DigPhase.Digging);
            // We don't need it anymore, move to clearing when done - speeds up victory
            this.queuedLocations = null;
            this.visitedLocations = null;
            
            // Unload unused segments
            if ( this.mFrustrum != null )
            {
                Segment drillSegment = this.mFrustrum.GetSegment(this.mnEntryX, this.mnEntryY, this.mnEntryZ);
                // Holds segments we found (count equals to the number of discovered extraction points)
                Segment[] foundSegments = new Segment[9];
                for ( int j = 0; j < this.mnFaceCount; j++ )
                {
                    CubeCoord pt = this.mExtractionPoints[j];
                    if ( pt == CubeCoord.Invalid )
                        continue;
                    foundSegments[j] = this.mFrustrum.GetSegment(pt.x, pt.y, pt.z);
                }
                // Loop through frustum segments and mark as unneeded the segments we aren't digging from
                for ( int i = 0; i < this.mFrustrum.mSegments.Count; i++ )
                {
                    Segment other = mFrustrum.mSegments[i];
                    if ( other == null || other == this.mFrustrum.mMainSegment || other == drillSegment )
                        continue;

                    bool isFoundNeeded = false;
                    for ( int j = 0; j < this.mnFaceCount; j++ )
                    {
                        if ( other == foundSegments[j] )
                        {
                            isFoundNeeded = true;
                            break;
                        }
                    }
                    if ( !isFoundNeeded )
                    {
                        SegmentManagerThread.instance.RequestSegmentDropForMachineFrustrum(this.mFrustrum, other);
                    }
                }
            }
        }
        else
        {
            // The vein is likely too deep for drilling, or there's just no ore in the area
            this.queuedLocations = null;
            // No extraction point was found, so the loose ore gathered in visitedLocations is
            // cleared next.
            SetNewDigPhase(DigPhase.Clearing);
        }

        // Tell the new state to not induce RPM again, this only gets called when we transition to a new state, not all the time
        if (this.mMotor.mnOreCount >= this.mMotor.mnMaxOre)
            SetNewOperatingState(OperatingState.OutOfStorage);

        // Reset the state for the next scan
        this.searchLocation = CubeCoord.Invalid;
    }

    // Check the neighbours of current search location to determine further scanning
    private bool SearchNeighbours()
    {
        // Find the neighbours
        if (!SearchNeighbourLocation(this.searchLocation.x + 1, this.searchLocation.y, this.searchLocation.z))
            return false;
        // After each neighbour check the search stops as soon as enough faces have been found, so
        // no further neighbours are queued.
        if ( this.extractionPointsFound >= this.mnFaceCount )
            return true;
        if (!SearchNeighbourLocation(this.searchLocation.x - 1, this.searchLocation.y, this.searchLocation.z))
            return false;
        if ( this.extractionPointsFound >= this.mnFaceCount )
            return true;
        if (!SearchNeighbourLocation(this.searchLocation.x, this.searchLocation.y + 1, this.searchLocation.z))
            return false;
        if ( this.extractionPointsFound >= this.mnFaceCount )
            return true;
        if (!SearchNeighbourLocation(this.searchLocation.x, this.searchLocation.y - 1, this.searchLocation.z))
            return false;
        if ( this.extractionPointsFound >= this.mnFaceCount )
            return true;
        if (!SearchNeighbourLocation(this.searchLocation.x, this.searchLocation.y, this.searchLocation.z + 1))
            return false;
        if ( this.extractionPointsFound >= this.mnFaceCount )
            return true;
        if (!SearchNeighbourLocation(this.searchLocation.x, this.searchLocation.y, this.searchLocation.z - 1))
            return false;
        return true;
    }

    // Look for neighbours and add any otherwise valid blocks to the queue
    // Returns false if we cannot continue searching
    // This function also directly modifies the extraction points array and increases the extractionPointsFound counter
    private bool SearchNeighbourLocation(long x, long y, long z)
    {
        Segment curSeg = null;
        if (mFrustrum != null)
        {
            curSeg = this.AttemptGetSegment(x, y, z);

            // A null segment while a frustum exists means it is not loaded yet. Returning false
            // lets the search resume on a later update.
            if (curSeg == null) // Safety in case AttempGetSegment() behaves like it does on Tank Blocks
                return false;
        }
        else
        {
            curSeg = WorldScript.instance.GetSegment(x, y, z);
            if (curSeg == null || !curSeg.mbInitialGenerationComplete || curSeg.mbDestroyed)
                return false;
        }


        ushort curCube = curSeg.GetCube(x, y, z);
        if (curCube == mMotor.mOreType) // Found an ore!
        {
            CubeCoord cc = new CubeCoord(x, y, z);
            if ( this.visitedLocations == null )
            {
                Debug.LogError("Error! visitedLocations is null!");
                return false;
            }
            if ( this.queuedLocations == null )
            {
                Debug.LogError("Error! queuedLocations is null!");
                return false;
            }
            // A coordinate already visited or already queued is skipped, so each ore cell is
            // enqueued at most once per scan. Queue.Contains is a linear search.
            if (!this.visitedLocations.Contains(cc) && !this.queuedLocations.Contains(cc))
            {
                // Only bother looking for the value if this is a new ore we get a lot of use from
                ushort oreValue = curSeg.GetCubeDataNoChecking((int)(x % 16L), (int)(y % 16L), (int)(z % 16L)).mValue;

                // Only blocks holding more ore than one deplete step become extraction points.
                // Smaller blocks are still queued so the flood fill can cross them.
                if ( oreValue > mnDepleteCount ) // Check if this location is a drill target
                {
                    // The array has nine slots. This stays in bounds only while mnFaceCount is
                    // nine or less, because filling stops once the count reaches mnFaceCount.
                    this.mExtractionPoints[this.extractionPointsFound] = cc;
                    this.extractionPointsFound++;
                    if ( this.extractionPointsFound >= this.mnFaceCount ) // Don't bother checking anymore
                    {
                        // It's OK to clear the queue anytime
                        this.queuedLocations.Clear();
                        return true;
                    }
                }
                
                // The queue stops growing after MAX_SEARCH_STEPS visited cells. This bounds the
                // flood fill on very large veins.
                if ( visitedLocations.Count < MAX_SEARCH_STEPS )
                {
                    this.queuedLocations.Enqueue( cc );
                }
            }
        }
        return true;
    }

    // Extract gross ore from coords
    private int ExtractAtCoords(CubeCoord coord, out bool abort, out bool done)
    {
        Segment curSeg = null;
        if (mFrustrum != null)
        {
            curSeg = this.mFrustrum.GetSegment(coord.x, coord.y, coord.z);
        }
        else
        {
            curSeg = WorldScript.instance.GetSegment(coord.x, coord.y, coord.z);
        }

        // An unavailable segment aborts digging without changing any block.
        if (curSeg == null || !curSeg.mbInitialGenerationComplete || curSeg.mbDestroyed)
        {
            abort = true;
            done = false;
            return 0;
        }

        ushort curCube = curSeg.GetCube(coord.x, coord.y, coord.z);
        // Ore of a different type at a point means the vein was changed, so the dig is abandoned.
        if ( curCube != mMotor.mOreType )
        {
            // The very specific type is no longer here, perhaps we removed the 
            // middle block via building/deleting on the surface and re-entered
            abort = true;
            done = false;
            return 0;
        }


        ushort curVal = curSeg.GetCubeData(coord.x, coord.y, coord.z).mValue;
        int actualDrillRate = this.mnDrillRate;
        int remainingDeplete = this.mnDepleteCount;
        
        // Cannot drill out whats not there
        if (remainingDeplete >= curVal)
        {
            // Reduce the ore by all that is possible and recalculate efficiency
            remainingDeplete = curVal - 1;
            // Example: curVal 5 at efficiency 0.25 removes 4 gross and yields Ceil(1.0) = 1 net.
            actualDrillRate = Mathf.CeilToInt(remainingDeplete * mrEfficiency);
        }

        // A value of 1 or less counts as exhausted. The block is left in place for the clearing
        // phase rather than removed here.
        if (curVal > 1)
        {
            ushort origValue = curVal;
            // Clamp the value to MAX_ORE_VALUE so that we can mine vanilla blocks
            if (curVal > MAX_ORE_VALUE)
                curVal = MAX_ORE_VALUE;


            // If this is the last ore it could be handled in the following if (curVal > 0) but this creates an edge case
            // which will have the TerrainData.GetSideTexture() return the ore overlay.
            curVal -= (ushort)remainingDeplete;

            // We have to constraint the value because otherwise the MSB would overflow into the hitpoints value
            curSeg.SetCubeValueNoChecking((int)(coord.x % 16L), (int)(coord.y % 16L), (int)(coord.z % 16L), curVal);
            curSeg.RequestSave();
            // Graphics are regenerated only when the ore's side texture changes. This avoids a
            // rebuild on every extraction tick.
            if(TerrainData.GetSideTexture(mMotor.mOreType, curVal) != TerrainData.GetSideTexture(mMotor.mOreType, origValue))
                curSeg.RequestRegenerateGraphics();
            mMotor.AddOre(actualDrillRate);
            abort = false;
            done = false;
            return actualDrillRate;
        }
        else
        {
            // This location is depleted already or AIR!
            abort = false;
            done = true;
            return 0;
        }
    }

    // Digging
    private void UpdateDigging()
    {
        // Every dig tick checks power first, and a power outage pauses the drill in OutOfPower.
        if ( !this.mMotor.HasPower() ) {
            // Power outage along the way
            SetNewOperatingState(OperatingState.OutOfPower);
            return;
        }

        mrTimeUntilNextOre -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        int totalExtraction = 0;
        if ( mrTimeUntilNextOre <= 0f )
        {
            // Dig out the ore from all the faces this drill can touch
            bool abort;
            bool finish = false;
            bool done = false;
            bool didWork = false;

            // A zero face count only logs. The loop below then does nothing, and the timer is
            // reset.
            if (this.mnFaceCount == 0)
            {
                Debug.LogError("MB Ore Extractor attempting to dig with zero exposed faces");
            }

            // Every valid extraction point is worked in the same tick, so one tick yields up to
            // nine blocks' worth of ore.
            for (int i = 0; i < mnFaceCount; i++)
            {
                CubeCoord coords = this.mExtractionPoints[i];
                if (coords == CubeCoord.Invalid)
                    continue;
                totalExtraction += this.ExtractAtCoords(coords, out abort, out finish);

                // Any unreachable or changed point abandons the whole dig. It forces a fresh entry
                // check and a rescan, and the ore already credited for earlier points in this tick
                // is kept.
                if (abort)
                {
                    // This state is entered when the vein is exhausted 
                    // or the vein cannot be reached anymore, most likely
                    // user may have build/desstroyed a block of the ore and re-entered
                    this.mrEntryPointTimer = 0f;
                    this.SetNewDigPhase(DigPhase.Scanning);
                    this.SetNewOperatingState(OperatingState.NoOreFound);
                    this.mnFaceCount = 0;
                    Debug.Log("MBOreExtractor aborted digging.");
                    return;
                }
                
                // At least one location (could also be all of them)
                // could manufacture some ore this round.
                // If finish is true, this location/position becomes
                // completely empty. The digging process then wraps up
                // and we search the vein for more blocks in DigPhase.Scanning
                didWork = true;
                if (finish)
                    done = true;
            }

            if (didWork)
            {
                // Stop when the storage is full
                if (!this.mMotor.CanFitOre())
                {
                    this.SetNewOperatingState(OperatingState.OutOfStorage);
                }
                this.RequestImmediateNetworkUpdate();
                MarkDirtyDelayed();
            }

            // One exhausted point sends the whole drill back to Scanning, so that point is
            // replaced before the next dig.
            if (done)
            {
                // A location was exhausted, scan the vein again for more blocks
                SetNewDigPhase(DigPhase.Scanning);
            }
            // The timer is reset to a full period rather than carrying over the overshoot, so
            // ticks can drift later than EXTRACTION_TIME.
            mrTimeUntilNextOre = EXTRACTION_TIME; // Reset the timer
        }
    }

    // Clean up the floating ore
    // When the working vein is no longer connected to the drill, we should start to clear up the floating
    // ore and then start searching for more vein. Because of the chunk based system, and that ore veins
    // can cross between segment boundaries, we should traverse the visited and unvisited locations together
    // until there are not more visited positions left. Return and look for more veins in case there are
    // unvisited locations (queueLocation)
    private void UpdateClearing()
    {
        // Power is rechecked every clearing step, and loss of power pauses the drill in
        // OutOfPower.
        if (!this.mMotor.HasPower()) {
            // Power outage along the way
            SetNewOperatingState(OperatingState.OutOfPower);
            return;
        }

        // Test for a dodgy exception/bug
        if (visitedLocations == null)
        {
            // Whole vein mined

            this.queuedLocations = null;
            this.visitedLocations = null;
            SetNewOperatingState(OperatingState.NoOreFound);
            Debug.Log("MB Ore Extractor cleared vein, going to idle mode");
            return; // Don't bother yet, we look for the ore present state to turn ourselves off
        }

        bool buildDone = false;
        int largestManhatDist = -1;
        long fx = 0;
        long fy = 0;
        long fz = 0;
        Segment curSeg = null;

        // On each pass the visited cell furthest by Manhattan distance from the entry cube is
        // picked. Loose ore is therefore cleared from the outside in, one block per update.
        while (visitedLocations.Count > 0 && !buildDone)
        {
            // Move the blocks to the entry position (sounds romantic, eh?)
            // We want to remove all the blocks that face out from the entry position
            // We use the distance from the entry position to select the block.
            // The blocks furthest from entry position get destroyed first, seems like an OK approach

            // This distance always increases with cube's remoteness from entry position
            largestManhatDist = -1;
            fx = 0;
            fy = 0;
            fz = 0;
            foreach (var p in visitedLocations)
            {
                // Use true manhattan distance - but do the calculation yourself to avoid 3.0 dependent modules
                long dx = p.x - this.mnEntryX;
                long dy = p.y - this.mnEntryY;
                long dz = p.z - this.mnEntryZ;
                int manhattanDist = (int)Util.Abs(dx) + (int)Util.Abs(dy) + (int)Util.Abs(dz);

                if (manhattanDist > largestManhatDist)
                {
                    largestManhatDist = manhattanDist;
                    fx = p.x;
                    fy = p.y;
                    fz = p.z;
                }
            }
            // Zero X is treated as "nothing picked". This also throws for a real cell at x = 0.
            if (fx == 0)
            {
                // This should NEVER EVER happen
                throw new AssertException("MB Ore Extractor: vein depleted visitedlocations broken");
            }

            // Resolve the segment for the obtained coords
            if (mFrustrum != null) {
                curSeg = mFrustrum.GetSegment(fx, fy, fz);
            } else
            {
                curSeg = WorldScript.instance.GetSegment(fx, fy, fz);
            }

            // Bail conditions? when segment is destroyed or not visible/there
            if (curSeg == null || !curSeg.mbInitialGenerationComplete || curSeg.mbDestroyed)
            {
                // Drill no longer there? difrust? whatever
                queuedLocations = null;
                visitedLocations = null;
                SetNewOperatingState(OperatingState.NoOreFound);
                this.mrEntryPointTimer = 0f;
                return;
            }

            // Bail condition check on cube type
            ushort curCube = curSeg.GetCube(fx, fy, fz);
            // A cell that no longer holds this ore is dropped from the set, and the loop picks the
            // next furthest cell.
            if (curCube != mMotor.mOreType)
            {
                // This cube is no longer a vein cube. This happens when user adds more blocks
                // and then re-enters.
                visitedLocations.Remove(new CubeCoord(fx, fy, fz));
                continue;
            }

            // Exhaust ore into the storage
            buildDone = true;
        }

        if (buildDone)
        {
            // Extract gross
            ushort curVal = curSeg.GetCubeData(fx, fy, fz).mValue;
            // Clearing pays out the whole remaining value at the current efficiency, rounded up.
            // Example: 37 at 0.25 gives 10.
            int nettoOreMined = (int)Mathf.Ceil(curVal * this.mrEfficiency);
            mMotor.AddOre(nettoOreMined);

            // KEEP GOING
            // Remove the cube
            WorldScript.instance.BuildFromEntity(curSeg, fx, fy, fz, 1, 0);
            MarkDirtyDelayed();

            // Clear the next block on the next update
            this.mrTimeUntilNextOre = 0f;

            // This makes the boundary conditions more accurate
            if (!this.mMotor.CanFitOre())
                this.SetNewOperatingState(OperatingState.OutOfStorage);

            if (visitedLocations == null)
                Debug.LogError("visitedLocations is null!");
            else
                visitedLocations.Remove(new CubeCoord(fx, fy, fz));
        }
        // visitedLocations is assumed non-null here. It was checked on entry, and it is only
        // nulled on return paths.
        if (visitedLocations.Count == 0)
        {
            // Vein done, go idle
            queuedLocations = null;
            visitedLocations = null;
            this.SetNewDigPhase(DigPhase.Idling);
            this.SetNewOperatingState(OperatingState.NoOreFound);
            // The cleared-vein text is shown only when the player is within 128 units and facing
            // roughly toward the drill.
            if (this.mDistanceToPlayer < 128 && this.mDotWithPlayerForwards > 0.0f)
            {
                FloatingCombatTextManager.instance.QueueText(this.mnX, this.mnY + 1, this.mnZ, 0.75f, "Vein Cleared!", Color.green, 1.0f);
            }
            Debug.Log("MB Ore Extractor cleared vein, going to idle mode");
        }
    }

    // Alright, guess we are in luck and can fit!
    private void UpdateOutOfStorage()
    {
        // Mining resumes as soon as the motor reports room for more ore.
        if ( this.mMotor.CanFitOre() ) {
            SetNewOperatingState(OperatingState.Mining);
        }
    }

    // Alright, power's on!
    private void UpdateOutOfPower()
    {
        // Restarting needs HasEnoughPowerToRestart, which is checked separately from the HasPower
        // test used while running.
        if ( this.mMotor.HasEnoughPowerToRestart() )
            SetNewOperatingState(OperatingState.Mining);
    }

    /*
     * Offsets the coordinates to a block of the face in front of the drill
     */
    private void RotateOrientationCoord(int u, int v, ref long x, ref long z, ref long y)
    {
        if ((mFlags & 1) > 0)
        {
            // Contrary to what one would expect, this drill actually points to where the blocks ARE
            // and not where the eye points to. This bonus mush makes the dig process more intuitive
            int yFlags = (mFlags & 0xC0) >> 6;
            switch (yFlags)
            {
                case 3:
                    x += 2;
                    y += v;
                    z += u;
                    
                    break;
                case 0:
                    x -= u;
                    y += v;
                    z += 2;
                    break;
                case 1:
                    x -= 2;
                    y += v;
                    z -= u;
                    break;
                case 2:
                    x += u;
                    y += v;
                    z -= 2;
                    break;
            }
        }
        else if ((mFlags & 4) > 0)
        {
            int yFlags = (mFlags & 0xC0) >> 6;
            switch (yFlags)
            {
                case 0:
                    x -= u;
                    z -= v;
                    y -= 2;
                    break;
                case 2:
                    x += u;
                    z += v;
                    y += 2;
                    break;
            }
        }
    }

    // Periodically check in case that the user changes the model intel with her building or breaking skillz
    private void UpdateCheckEntryPoint()
    {
        ushort oreType = 0;
        int oreFaces = 0;
        // Search the 3x3 surface area of the drill
        for (int i = -1; i <= 1; i++) {
            for (int j = -1; j <= 1; j++) {

                // Resolve location
                long x = this.mnX;
                long z = this.mnZ;
                long y = this.mnY;
                this.RotateOrientationCoord(i, j, ref x, ref z, ref y);

                // Get segment and reject if not applicable
                Segment curSeg = AttemptGetSegment(x, y, z);
                // If any face segment is unavailable the check returns early. The timer is not
                // reset, so the check is retried on the next update.
                if (curSeg == null)
                    return;

                // Search for any type of ore
                ushort curCube = curSeg.GetCube(x, y, z);
                // The entry cube is the first ore found in scan order. Only ore of that same type
                // counts toward the face total, and other ore types are ignored.
                if (CubeHelper.IsOre(curCube))
                {
                    // Remember the type
                    if (oreType == 0)
                    {
                        oreType = curCube;
                        oreFaces++;

                        this.mnEntryX = x;
                        this.mnEntryY = y;
                        this.mnEntryZ = z;
                    }
                    else if (oreType == curCube) // Count other ones of the same type
                        oreFaces++;
                }
			}
		}

        // Update our entry point and calculate stuff
        if ( oreType != 0 )
        {
            // We found ore
            // User moved the drill and probably has a different vein?
            if ( oreType != mMotor.mOreType || mnFaceCount != oreFaces ) // Tanks often re-enter the same block stuffed by BE-1 or similar
            {
                this.mMotor.mOreType = oreType;
                // The motor takes on the ore's default value and stack size for output.
                this.mMotor.mOreValue = TerrainData.GetDefaultValue(oreType);
                this.mMotor.mnOreStackSize = TerrainData.GetMaxStackSize(oreType);
                this.mnFaceCount = oreFaces;

                // Efficiency and hardness checks
                int tierVal = (int)TerrainData.GetHardness(oreType, 0);
                // The bonus must be set before the rates, because the efficiency includes it.
                DetermineEfficiencyBonus(oreType, tierVal);
                CalcEfficiencyAndDepleteRate();

                // Hardness is tested only on this change path. An ore harder than mnDrilHardness
                // leaves the drill in DrillStuck, which UpdateOperatingState does not handle.
                if (tierVal > this.mnDrilHardness)
                    SetNewOperatingState(OperatingState.DrillStuck);
                else if (!this.mMotor.HasPower())
                    SetNewOperatingState(OperatingState.OutOfPower);
                else
                    SetNewOperatingState(OperatingState.Mining);

                // New ore type = new start
                SetNewDigPhase(DigPhase.Scanning);
            }
            // Otherwise, proceed normally as per the current state (though you have a very tiny chance to still mine out an adjcacent vein, lol)
        }
        else // No ore
            SetNewOperatingState(OperatingState.NoOreFound);

        this.mrEntryPointTimer = ENTRY_POINT_CHECK_INTERVAL;
    }

    private void DetermineEfficiencyBonus(ushort oreFound, int hardness)
    {
        switch ( oreFound )
        {
            case eCubeTypes.OreIron:
            case eCubeTypes.OreLithium:
            case eCubeTypes.OreCopper:
            case eCubeTypes.OreTin:
                mrEfficiencyBonus = 0.75f;
                break;
            case eCubeTypes.OreGold:
            case eCubeTypes.OreNickel:
            case eCubeTypes.OreTitanium:
                mrEfficiencyBonus = 0.625f;
                break;
            case eCubeTypes.OreCrystal:
            case eCubeTypes.OreBioMass:
                mrEfficiencyBonus = 0.5f;
                break;
            default:
                mrEfficiencyBonus = 0f;
                break;
        }
    }

    private void RequestLowFrequencyUpdates()
    {

        if (!this.mbNeedsLowFrequencyUpdate)
        {
            // The segment must also be flagged, otherwise the updater skips it.
            this.mbNeedsLowFrequencyUpdate = true;
            // The segment is added to the updater only when it is not already queued, so it is
            // never added twice.
            this.mSegment.mbNeedsLowFrequencyUpdate = true;
            if (!this.mSegment.mbIsQueuedForUpdate)
            {
                WorldScript.instance.mSegmentUpdater.AddSegment(this.mSegment);
            }
        }
    }

    // Look for a motor 3 blocks away, checking one of the six directions per update
    private void LookForMotor()
    {
        this.mnMotorCheck++;

        long tx = this.mnX;
        long ty = this.mnY;
        long tz = this.mnZ;

        // The counter increments before use, so successive updates check the six axis directions
        // in turn, three blocks away. That distance reaches the centre of a motor that is adjacent
        // to this 3-wide drill.
        int direction = this.mnMotorCheck % 6;
        if (direction == 0)
            tx -= 3;
        if (direction == 1)
            tx += 3;
        if (direction == 2)
            ty -= 3;
        if (direction == 3)
            ty += 3;
        if (direction == 4)
            tz -= 3;
        if (direction == 5)
            tz += 3;

        Segment curSeg = AttemptGetSegment(tx, ty, tz);
        if (curSeg == null)
            return;

        // Check for the motor's centre block
        ushort curCube = curSeg.GetCube(tx, ty, tz);
        // The motor's centre block is identified by its cube type together with value 1. A motor
        // already holding a drill is skipped.
        if (curCube != eCubeTypes.MB_Ore_Extractor_Motor)
            return;

        ushort curValue = curSeg.GetCubeData(tx, ty, tz).mValue;
        if (curValue != 1)
            return;

        MBOreExtractorMotor curEnt = curSeg.FetchEntity(eSegmentEntity.MB_Ore_Extractor_Motor, tx, ty, tz)
                                            as MBOreExtractorMotor;
        if (curEnt == null)
            return;

        if (curEnt.mDrill != null)
            return; // Drill already attached

        this.LinkMotor(curEnt);
    }

    // Links drill with the updated motor, lines up the faces
    private void LinkMotor(MBOreExtractorMotor motor)
    {
        motor.LinkDrill(this);
        this.mMotor = motor;

        Vector3 dir = new Vector3(this.mMotor.mnX - this.mnX, this.mMotor.mnY - this.mnY, this.mMotor.mnZ - this.mnZ);
        // The drill faces directly away from the motor, so the face being dug is on the side
        // opposite the motor.
        this.RotateModelTo(-dir.normalized);
    }

    // Sets the new direction of the drill, direction should be a normalized direction vector
    private void RotateModelTo(Vector3 direction)
    {
        byte newFacing;

        // Vertical directions win over horizontal ones. For horizontal directions, x > 0.5 is
        // checked last and overrides the other choices, and +z falls through to facing 0.
        if (direction.y > 0.5f)
            newFacing = 4 | (8 << 4); //Up
        else if (direction.y < -0.5f)
            newFacing = 4; //Down
        else
        {
            int yFacing = 0;
            if (direction.x < -0.5f)
                yFacing = 1; // left
            else if (direction.z < -0.5f)
                yFacing = 2; //up

            if (direction.x > 0.5f)
                yFacing = 3;    // right

            newFacing = (byte)(1 | (yFacing << 6));
        }

        // Flags are written back to the segment and saved only when they actually change. The
        // entry check is then forced, because the dig face has moved.
        if (newFacing != this.mFlags)
        {
            this.mFlags = newFacing;

            // Update graphics for local player, update model for everyone else
            this.mSegment.SetFlagsNoChecking((int)(this.mnX % 16L), (int)(this.mnY % 16L), (int)(this.mnZ % 16L), this.mFlags);
            this.mSegment.RequestSave();

            if (this.mWrapper != null && this.mWrapper.mbHasGameObject)
            {
                this.mTargetRotation = SegmentCustomRenderer.GetRotationQuaternion(newFacing);
                this.mbRotateModel = true;
            }

            this.UpdateDirectionVectors();

            // Reset the timer and the masking, wait for new info next frame

            this.mrEntryPointTimer = 0f;
        }
    }


    /////////////// INTERFACE//////////////////////////////

    public void GetDisplayValues(out string name, out string spriteName)
    {
        name = "Trencher Drill";
        spriteName = "NoIcon";
    }

    // Used for rendering UI "rotary" animation progress
    public float GetSpeedFactor() {
        return 1f;
    }

    public override bool ShouldSave()
    {
        return true;
    }

    /*
     * This might need to write the time until RPM change
     */
    public override void Write(BinaryWriter writer)
    {
        writer.Write(mbIsCenter);
        writer.Write(mLinkX);
        writer.Write(mLinkY);
        writer.Write(mLinkZ);

        // Don't care for anything else
        if (!this.mbIsCenter)
            return;
        writer.Write(mrTimeUntilNextOre);
    }


    public override void Read(BinaryReader reader, int entityVersion)
    {
        mbIsCenter = reader.ReadBoolean();
        mLinkX = reader.ReadInt64();
        mLinkY = reader.ReadInt64();
        mLinkZ = reader.ReadInt64();

        // Loaded blocks always relink on their next update, because entity references are not
        // saved.
        mMBMState = MBMState.ReacquiringLink;

        if (!this.mbIsCenter)
            return;

        mrTimeUntilNextOre = reader.ReadSingle();

        // Check for cube entry point
        this.mrEntryPointTimer = 0f;

        RequestLowFrequencyUpdates();

    }

    public override bool ShouldNetworkUpdate()
    {
        // Only the centre has drill state worth sending to clients.
        return mbIsCenter;
    }

    public override void WriteNetworkUpdate(BinaryWriter writer)
    {
        base.WriteNetworkUpdate(writer);
        writer.Write(mnEntryX);
        writer.Write(mnEntryY);
        writer.Write(mnEntryZ);
        // All nine slots are sent, including invalid ones. ReadNetworkUpdate recovers the face
        // count from the valid slots.
        for (int i = 0; i < 9; i++)
        { 
            writer.Write(mExtractionPoints[i].x);
            writer.Write(mExtractionPoints[i].y);
            writer.Write(mExtractionPoints[i].z);
        }
            
        writer.Write((int)mOperatingState);
        writer.Write((int)mDigPhase);

    }

    public override void ReadNetworkUpdate(BinaryReader reader)
    {
        base.ReadNetworkUpdate(reader);
        // Extraction point read
        mnEntryX = reader.ReadInt64();
        mnEntryY = reader.ReadInt64();
        mnEntryZ = reader.ReadInt64();
        // Count invalids to determine max digging space
        int extractionpoints = 0;
        for (int i = 0; i < 9; i++)
        {
            CubeCoord pt = new CubeCoord(
                reader.ReadInt64(),
                reader.ReadInt64(),
                reader.ReadInt64());
            this.mExtractionPoints[i] = pt;
            if (pt != CubeCoord.Invalid)
                extractionpoints++;
        }
        // The client derives the face count from the received points rather than receiving it
        // directly.
        this.mnFaceCount = extractionpoints;
        mOperatingState = (OperatingState)reader.ReadInt32();
        mDigPhase = (DigPhase)reader.ReadInt32();
        if ( this.mMotor != null ) {
            // Hardness does not affect the bonus, so 0 is passed here. The rates are recomputed
            // only if this side already knows a motor.
            DetermineEfficiencyBonus(this.mMotor.mOreType, 0);
            CalcEfficiencyAndDepleteRate();
        }
    }


    public override string GetPopupText()
    {
        // Delegate to the motor
        if ( this.mLinkedCenter != null ) {
            return this.mLinkedCenter.GetPopupText();
        }
        else if ( this.mMotor != null ) {
            return this.mMotor.GetPopupText();
        }
        string text = "Unconnected Trencher Drill";
        return text;
    }
}
