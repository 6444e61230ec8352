/*
 * Represents one cube of a pylon column beside a fusion core and holds the static code that
 * detects a finished pylon layout and builds it. Players place FusionReactorDummy blocks with
 * value 10; CheckForCompletedMachine measures the column around the last placed block,
 * CheckOtherPylons looks for the other three columns, and on a match FusionPowerCore.Construct
 * rebuilds the columns as pylon cubes and places the core. Pylon entities are not saved: they wait
 * until the core's LinkPylon calls Link, and deleting a linked one drops a placement block and
 * deconstructs the whole reactor.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

public class FusionPowerPylon : GeneratorEntity
{
    /// <summary>
    /// Value carried by placement blocks; only dummy cubes with this value count toward a column.
    /// </summary>
    public const int PLACEMENT_VALUE = 10;
    /// <summary>
    /// Column heights in cubes, odd so that a centre cube exists; each size's height differs from
    /// the others, which is how CheckForCompletedMachine tells them apart.
    /// </summary>
    public const int PYLON_SMALL = 5;
    public const int PYLON_MEDIUM = 9;
    public const int PYLON_LARGE = 13;

    public MBMState mLinkState;


    public bool mbIsCenter;

    public FusionPowerCore mCore;

    public FusionPowerPylon(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue,
        bool fromDisk) :
        base(eSegmentEntity.FusionPowerPylon, SpawnableObjectEnum.FusionPowerPylon, x, y, z, cube, flags, lValue, Vector3.zero,
            segment)
    {
        this.mbNeedsLowFrequencyUpdate = true;
        this.mbNeedsUnityUpdate = true;
        // ConstructPylon builds the centre cube of each column with value 1 and the rest with 0,
        // so only the centre spawns a game object.
        if (lValue == 1)
        {
            mbIsCenter = true;
        }

        // Pylons are not saved, so after load they wait here until the core's LinkPylon calls
        // Link.
        this.mLinkState = MBMState.WaitingForLink;
    }

    public void Link(FusionPowerCore core)
    {
        this.mCore = core;
        mLinkState = MBMState.Linked;
    }

    public override void SpawnGameObject()
    {
        if (mbIsCenter)
        {
            mObjectType = SpawnableObjectEnum.FusionPowerPylon;
            base.SpawnGameObject();
        }
    }

    public override void DropGameObject()
    {
        base.DropGameObject();
    }

    public override void LowFrequencyUpdate()
    {
    }

    public override void OnDelete()
    {
        base.OnDelete();
        // A linked pylon gives back one placement block and tears down its core; the core delinks
        // all its pylons before rebuilding them, so their own OnDelete, if it runs, finds Delinked
        // and does nothing further.
        if (mLinkState == MBMState.Linked)
        {
            ItemManager.DropNewCubeStack((ushort) eCubeTypes.FusionReactorDummy, PLACEMENT_VALUE, 1, mnX, mnY, mnZ,
                Vector3.zero);
            mLinkState = MBMState.Delinked;
            mCore.Deconstruct();
        }
        else if (mLinkState != MBMState.Delinked)
        {
            Debug.LogWarning("Deleted pylon while in state " + mLinkState);
        }
    }

    public override void UnitySuspended()
    {
    }

    public override void UnityUpdate()
    {
    }

    public override bool ShouldSave()
    {
        return false;
    }

    public override void Write(BinaryWriter writer)
    {
    }

    public override void Read(BinaryReader reader, int entityVersion)
    {
    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    public static int GetPylonSize(FusionPowerCore.Size size)
    {
        switch (size)
        {
            case FusionPowerCore.Size.Small:
                return PYLON_SMALL;
            case FusionPowerCore.Size.Medium:
                return PYLON_MEDIUM;
            case FusionPowerCore.Size.Large:
                return PYLON_LARGE;
        }
        return PYLON_SMALL;
    }

    /// <summary>
    /// Any diameter other than small or medium maps to the large pylon.
    /// </summary>
    public static int GetPylonSizeFromDiameter(int diameter)
    {
        if (diameter == FusionPowerCore.DIAMETER_SMALL)
            return PYLON_SMALL;
        if (diameter == FusionPowerCore.DIAMETER_MEDIUM)
            return PYLON_MEDIUM;
        return PYLON_LARGE;
    }

    public static void CheckForCompletedMachine(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
    {
        if (frustrum == null)
        {
            Debug.LogWarning("Cannot check fusion power pylon, frustrum is null");
            return;
        }

        int lowestY = 0;
        int highestY = 0;

        Debug.Log("Checking fusion reactor configuration");
        // Check if there is another cube above / below, where the value is the placement value
        for (int i = -1; i >= -12; i--)
        {
            ushort lCube;
            lCube = frustrum.GetCube(lastX, lastY + i, lastZ);
            if (lCube != (ushort) eCubeTypes.FusionReactorDummy)
                break;

            ushort value = frustrum.GetCubeData(lastX, lastY + i, lastZ).mValue;
            if (value != PLACEMENT_VALUE)
                break;
            if (highestY > i)
                highestY = i;
        }

        // Walks up the same way; lowestY ends as the largest offset, the column's top.
        for (int i = 1; i <= 12; i++)
        {
            ushort lCube;
            // Get the cube at the position
            lCube = frustrum.GetCube(lastX, lastY + i, lastZ);
            if (lCube != (ushort) eCubeTypes.FusionReactorDummy)
                break;

            ushort value = frustrum.GetCubeData(lastX, lastY + i, lastZ).mValue;
            if (value != PLACEMENT_VALUE)
                break;
            if (lowestY < i)
                lowestY = i;
        }

        // Height and centre come from the two ends: 4 blocks below and none above give -4..0,
        // height 5 (small) and centre lastY - 4 + 2 = lastY - 2. A height of 5, 9 or 13 continues;
        // anything else, including runs longer than 13, stops here.
        int lPylonSize = lowestY - highestY + 1;

        long pylonCenterY = lastY + highestY + lPylonSize/2;

        if (lPylonSize == PYLON_LARGE)
        {
            Debug.Log("Found large pylon");
            CheckOtherPylons(frustrum, lastX, pylonCenterY, lastZ, FusionPowerCore.DIAMETER_LARGE, PYLON_LARGE);
        }
        else if (lPylonSize == PYLON_MEDIUM)
        {
            Debug.Log("Found medium pylon");
            CheckOtherPylons(frustrum, lastX, pylonCenterY, lastZ, FusionPowerCore.DIAMETER_MEDIUM, PYLON_MEDIUM);
        }
        else if (lPylonSize == PYLON_SMALL)
        {
            Debug.Log("Found small pylon");
            CheckOtherPylons(frustrum, lastX, pylonCenterY, lastZ, FusionPowerCore.DIAMETER_SMALL, PYLON_SMALL);
        }
        else
        {
            Debug.Log(string.Format("Found {0} pylon block(s), no matching configuration", lPylonSize));
            return;
        }
    }

    /// <summary>
    /// Treats the found column as one of four around a core and tries each side in turn: first the
    /// opposite column at diameter + 1 away, then the two columns flanking the core between them.
    /// Small example, side 0 from column P: opposite at P + (6,0), core at P + (3,0), flanks at P +
    /// (3,-3) and P + (3,3). The first side where all three exist builds the reactor, and later
    /// sides are not tried.
    /// </summary>
    private static void CheckOtherPylons(WorldFrustrum frustrum, long pylonCenterX, long pylonCenterY, long pylonCenterZ, int diameter, int pylonSize)
    {
        // 0-3: Sides in NSWE orientation
        // So we need to rotate by 90° steps
        for (int side = 0; side < 4; side++)
        {
            // Check position
            long baseX = pylonCenterX;
            long baseY = pylonCenterY;
            long baseZ = pylonCenterZ;

            int pylonDistance = diameter - 1 + 2; // Distance to the opposite pylon
            int coreDistance = diameter / 2 + 1; // Reactor radius + offset

            if (side % 4 == 0)
                baseX += pylonDistance;
            if (side % 4 == 1)
                baseZ += pylonDistance;
            if (side % 4 == 2)
                baseX -= pylonDistance;
            if (side % 4 == 3)
                baseZ -= pylonDistance;

            // A missing column only skips this side.
            if (!CheckPylon(frustrum, baseX, baseY, baseZ, pylonSize)) continue;

            baseX = pylonCenterX;
            baseY = pylonCenterY;
            baseZ = pylonCenterZ;
            if (side % 4 == 0)
            {
                baseX += coreDistance;
                baseZ -= coreDistance;
            }
            if (side % 4 == 1)
            {
                baseX -= coreDistance;
                baseZ += coreDistance;
            }
            if (side % 4 == 2)
            {
                baseX -= coreDistance;
                baseZ -= coreDistance;
            }
            if (side % 4 == 3)
            {
                baseX -= coreDistance;
                baseZ -= coreDistance;
            }
            if (!CheckPylon(frustrum, baseX, baseY, baseZ, pylonSize)) continue;


            // Moves from the first flank to the second, diameter + 1 across the core.
            if (side % 4 == 0)
                baseZ += pylonDistance;
            if (side % 4 == 1)
                baseX += pylonDistance;
            if (side % 4 == 2)
                baseZ += pylonDistance;
            if (side % 4 == 3)
                baseX += pylonDistance;
            if (!CheckPylon(frustrum, baseX, baseY, baseZ, pylonSize)) continue;

            long corepos_x = pylonCenterX;
            long corepos_y = pylonCenterY;
            long corepos_z = pylonCenterZ;
            if (side % 4 == 0)
                corepos_x += coreDistance;
            if (side % 4 == 1)
                corepos_z += coreDistance;
            if (side % 4 == 2)
                corepos_x -= coreDistance;
            if (side % 4 == 3)
                corepos_z -= coreDistance;

            // The core goes halfway between the found column and its opposite.
            FusionPowerCore.Construct(frustrum, corepos_x, corepos_y, corepos_z, diameter);

            break;
        }
    }

    private static bool CheckPylon(WorldFrustrum frustrum, long pylonCenterX, long pylonCenterY, long pylonCenterZ,
        int pylonSize)
    {
        // Every one of the pylonSize cubes centred on pylonCenterY must be a placement block with
        // PLACEMENT_VALUE.
        int offsetStart = -pylonSize/2;
        int offsetEnd = pylonSize/2;
        for (int offset = offsetStart; offset <= offsetEnd; offset++)
        {
            // Get the cube at the position
            ushort lCube = frustrum.GetCube(pylonCenterX, pylonCenterY + offset, pylonCenterZ);
            if (lCube != (ushort) eCubeTypes.FusionReactorDummy)
                return false;

            ushort value = frustrum.GetCubeData(pylonCenterX, pylonCenterY + offset, pylonCenterZ).mValue;
            if (value != PLACEMENT_VALUE)
                return false;
        }
        Debug.Log("Found matching other pylon");
        return true;
    }

    public static void ConstructPylon(WorldFrustrum frustrum, long pylonCenterX, long pylonCenterY, long pylonCenterZ,
       int pylonSize, int facing)
    {
        int offsetStart = -pylonSize/2;
        int offsetEnd = pylonSize/2;
        
        HashSet<Segment> processedSegments = new HashSet<Segment>();
        // Facing goes into the bits from 6 upward of the centre cube's flags, with 1 in the low
        // bits, as Construct does for the core.
        byte meta = (byte) (1 + (facing << 6));
        try
        {
            // Gives the local player research for pylon values 0 and 1 before building.
            WorldScript.mLocalPlayer.mResearch.GiveResearch((ushort) eCubeTypes.FusionReactorPylon, 0);
            WorldScript.mLocalPlayer.mResearch.GiveResearch((ushort) eCubeTypes.FusionReactorPylon, 1);
            for (int offset = offsetStart; offset <= offsetEnd; offset++)
            {
                Segment s = frustrum.GetSegment(pylonCenterX, pylonCenterY + offset, pylonCenterZ);
                // The first unready or destroyed segment ends construction of this column; the
                // finally block still ends processing on segments begun so far.
                if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
                    return;
                if (!processedSegments.Contains(s))
                {
                    processedSegments.Add(s);
                    s.BeginProcessing();
                }

                // The centre cube gets value 1 and orientation, which makes its entity the centre
                // that spawns the game object.
                if (offset == 0)
                {
                    frustrum.BuildOrientation(s, pylonCenterX, pylonCenterY + offset, pylonCenterZ, (ushort)eCubeTypes.FusionReactorPylon, 1, meta);
                }
                else
                {
                    frustrum.Build(s, pylonCenterX, pylonCenterY + offset, pylonCenterZ, (ushort) eCubeTypes.FusionReactorPylon, 0);
                }
            }
        }
        finally
        {
            foreach (var s in processedSegments)
            {
                s.EndProcessing();
            }
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
        }
    }
}
