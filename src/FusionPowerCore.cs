/*
 * Runs a fusion reactor core block: a fuel-driven state machine that generates power, links to
 * four pylon columns placed around it, and hands power out through them. After creation or load
 * the core sits in ReacquiringLink, and LowFrequencyUpdate keeps calling UpdateReacquiringLink
 * until all four columns link. From then on each low-frequency tick advances the operating state
 * and pushes power round-robin to one row outside each pylon. Fuel arrives through CanFitFuel and
 * AddFuel, and running starts only via Ignite once the state has reached WaitingForIgnition.
 * Construct builds a new reactor from a detected pylon layout, and Deconstruct, called from a
 * pylon's OnDelete, turns the structure back into placement blocks.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

public class FusionPowerCore : GeneratorEntity
{
    /// <summary>
    /// Only UpdateOperatingState and Ignite move between these; WaitingForIgnition has no case in
    /// UpdateOperatingState, so the core stays in it until Ignite is called.
    /// </summary>
    public enum OperatingState
    {
        OutOfFuel,
        WaitingForIgnition,
        Operating,
        CoolingDown
    }

    public enum Size
    {
        Small,
        Medium,
        Large
    }

    public const int FUEL_ITEM = 101;
    /// <summary>
    /// Fuel burned per unit of LowFrequencyThread.mrPreviousUpdateTimeStep while Operating; with
    /// 100 fuel per item a small core burns one item over 100 time-step units and a large one over
    /// 8.
    /// </summary>
    public const float FUEL_USE_SMALL = 1.0f;
    public const float FUEL_USE_MEDIUM = 4.5f;
    public const float FUEL_USE_LARGE = 12.5f;
    // How much fuel per item
    public const float FUEL_ADDED_PER_ITEM = 100.0f;

    // How much power each size generates when operating
    public const float POWER_SMALL = 10000.0f;
    public const float POWER_MEDIUM = 90000.0f;
    public const float POWER_LARGE = 375000.0f;

    /// <summary>
    /// Core diameters are odd so the core cube sits on a centre; half the diameter plus one is
    /// where the pylon columns stand, e.g. 5/2+1 = 3 for small.
    /// </summary>
    public const int DIAMETER_SMALL = 5;
    public const int DIAMETER_MEDIUM = 13;
    public const int DIAMETER_LARGE = 21;

    public const int CHARGE_LEVEL_SMALL = 3;
    public const int CHARGE_LEVEL_MEDIUM = 4;
    public const int CHARGE_LEVEL_LARGE = 5;

    // Time it takes to cool down
    public const float COOLDOWN_TIME = 60.0f;
    // Time between area clear checks
    public const int AREA_CLEAR_TIME = 60;

    public string mText;
    private bool mbLinkedToGO;
    private bool mbReactorFormed;
    public MBMState mLinkState;
    public OperatingState mOperatingState;
    public Size mSize;
    public float mrFuel;
    public float mrFuelUse;
    public float mrMaxFuel;

    /// <summary>
    /// Charge added per time-step unit while Operating; the constructor also sets capacity to 30
    /// times this value.
    /// </summary>
    public float mrPowerIncrease;

    public float mrCooldown;
    /// <summary>
    /// Counts down while Operating; at zero or below the reactor area is cleared. Ignite sets it to
    /// 0 so the first Operating tick clears at once.
    /// </summary>
    public float mrAreaClearTimer;

    public FusionPowerCore(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue,
        bool fromDisk) :
        base(eSegmentEntity.FusionPowerCore, SpawnableObjectEnum.FusionPowerCore, x, y, z, cube, flags, lValue, Vector3.zero,
            segment)
    {
        this.mbNeedsLowFrequencyUpdate = true;
        this.mbNeedsUnityUpdate = true;
        // Guess the size based on the block meta
        if (lValue == 0)
        {
            mrFuelUse = FUEL_USE_SMALL;
            mrMaxFuel = 200;

            mrPowerIncrease = POWER_SMALL;

            mSize = Size.Small;
        }

        if (lValue == 1)
        {
            mrFuelUse = FUEL_USE_MEDIUM;
            mrMaxFuel = 400;

            mrPowerIncrease = POWER_MEDIUM;

            mSize = Size.Medium;
        }

        if (lValue == 2)
        {
            mrFuelUse = FUEL_USE_LARGE;
            mrMaxFuel = 800;

            mrPowerIncrease = POWER_LARGE;

            mSize = Size.Large;
        }

        // Capacity holds 30 time-step units of output, e.g. small 10000 * 30 = 300000. An lValue
        // other than 0, 1 or 2 matches none of the blocks above, leaving fuel use, max fuel and
        // power at zero and mSize at its default Small.
        mrMaxPower = mrPowerIncrease * 30;
        mrTransferRate = float.MaxValue;

        // A new core starts empty, out of fuel and unlinked; when loading, Read overwrites state,
        // fuel, power and cooldown, but the link is always reacquired by LowFrequencyUpdate.
        this.mrFuel = 0;
        mOperatingState = OperatingState.OutOfFuel;


        this.mLinkState = MBMState.ReacquiringLink;
    }

    public override void DropGameObject()
    {
        base.DropGameObject();
        this.mbLinkedToGO = false;
    }

    public override void OnDelete()
    {
    }

    public override void LowFrequencyUpdate()
    {
        // Nothing runs in other link states, so a Delinked core after Deconstruct neither burns
        // fuel nor distributes power.
        if (mLinkState == MBMState.ReacquiringLink)
        {
            UpdateReacquiringLink();
        }
        else if (mLinkState == MBMState.Linked)
        {
            UpdateOperatingState();
            DistributePower();
        }
    }

    private void UpdateReacquiringLink()
    {
        // Pylon columns stand one cube beyond the core's radius on the +X, +Z, -X and -Z sides
        // (sides 0 to 3); e.g. small: 5/2+1 = 3 cubes out, each column 5 cubes tall centred on the
        // core's Y.
        int pylonSize = FusionPowerPylon.GetPylonSize(mSize);
        int coreRadius = GetDiameter(mSize) / 2 + 1;
        // Stays true only if every side's LinkPylon succeeds; a single failure keeps the core in
        // ReacquiringLink so the next low-frequency update retries all four sides.
        bool atLeastOneFailed = true;

        for (int side = 0; side < 4; side++)
        {
            long pylonCenterX = this.mnX;
            long pylonCenterY = this.mnY;
            long pylonCenterZ = this.mnZ;

            if (side == 0 || side == 4)
                pylonCenterX += coreRadius;
            if (side == 1 || side == 5)
                pylonCenterZ += coreRadius;
            if (side == 2 || side == 6)
                pylonCenterX -= coreRadius;
            if (side == 3 || side == 7)
                pylonCenterZ -= coreRadius;

            if (!LinkPylon(pylonCenterX, pylonCenterY, pylonCenterZ, pylonSize))
                atLeastOneFailed = false;
        }

        if (atLeastOneFailed)
        {
            mLinkState = MBMState.Linked;
            Debug.Log("Fusion reactor core linked");
        }
    }

    /// <summary>
    /// Returns false when a segment along the column is not loaded, when a pylon cube has no entity
    /// yet, or when any cube of the column is not a pylon.
    /// </summary>
    private bool LinkPylon(long x, long y, long z, int pylonSize)
    {
        // Column spans -size/2..size/2 around y, e.g. -2..2 for a 5-cube small pylon; integer
        // division works because pylon sizes are odd.
        var pylonStartY = -(pylonSize / 2);
        var pylonEndY = -pylonStartY;
        var ok = true;
        var linked = 0;

        for (int dy = pylonStartY; dy <= pylonEndY; dy++)
        {
            Segment ns = AttemptGetSegment(x, y + dy, z);
            // An unloaded segment stops the check for this tick; the caller retries on the next
            // update.
            if (ns == null)
                return false;
            ushort lCube = ns.GetCube(x, y + dy, z);

            if (lCube == (ushort) eCubeTypes.FusionReactorPylon)
            {
                var lEntity = ns.FetchEntity(eSegmentEntity.FusionPowerPylon, x, y + dy, z) as FusionPowerPylon;
                // Counted before the entity check so only pylon cubes count; non-pylon cubes are
                // skipped here and only show up as linked falling short of pylonSize.
                ++linked;
                if (lEntity == null)
                    return false;
                // Already-linked pylons are left as they are; others are bound to this core even
                // if the column later proves incomplete.
                if (lEntity.mLinkState != MBMState.Linked)
                    lEntity.Link(this);
            }
        }

        return linked == pylonSize;
    }

    private void UpdateOperatingState()
    {
        switch (this.mOperatingState)
        {
            // Fuel is charged before generation so the empty check sees this tick's burn; when it
            // runs dry the state flips to CoolingDown with a 60-unit countdown and clients are
            // told immediately, while this tick's charge below is still added.
            case OperatingState.Operating:
                // Make sure to check this first, to see if we ran out of fuel
                mrFuel -= mrFuelUse * LowFrequencyThread.mrPreviousUpdateTimeStep;
                if (mrFuel <= 0.0f)
                {
                    this.mrFuel = 0.0f;
                    mOperatingState = OperatingState.CoolingDown;
                    mrCooldown = COOLDOWN_TIME;

                    RequestImmediateNetworkUpdate();
                }


                // Generate charge
                float generatedCharge = (mrPowerIncrease * LowFrequencyThread.mrPreviousUpdateTimeStep);
                // The full generated amount is reported before the clamp below.
                GameManager.PowerGenerated(generatedCharge);
                mrCurrentPower += generatedCharge;
                if (mrCurrentPower > mrMaxPower)
                    mrCurrentPower = mrMaxPower;

                // Clear everything that is in the reactor block
                mrAreaClearTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
                // The timer is reset to COOLDOWN_TIME (60), so the sphere is cleared once per 60
                // time-step units while running.
                if (mrAreaClearTimer <= 0f)
                {
                    ClearReactorArea();
                    mrAreaClearTimer = COOLDOWN_TIME;
                }

                MarkDirtyDelayed();
                break;
            case OperatingState.CoolingDown:
                // After the cooldown the core returns to OutOfFuel, where it waits to be refuelled
                // to 90% before ignition is possible again.
                mrCooldown -= LowFrequencyThread.mrPreviousUpdateTimeStep;
                if (mrCooldown <= 0f)
                {
                    mOperatingState = OperatingState.OutOfFuel;
                }
                MarkDirtyDelayed();
                break;
            case OperatingState.OutOfFuel:
                // Needs at least 90% of capacity, e.g. small 0.9 * 200 = 180, so two 100-fuel
                // items; CanFitFuel allows exactly that much.
                if (mrFuel >= mrMaxFuel * .9f)
                {
                    mOperatingState = OperatingState.WaitingForIgnition;
                }
                break;
        }
    }

    protected void DistributePower()
    {
        // Nothing to hand out when empty, and the round-robin counter does not advance.
        if (mrCurrentPower <= 0f)
        {
            return;
        }
        int pylonSize = FusionPowerPylon.GetPylonSize(mSize);
        // One row per call: with a small pylon (5) the counter cycles row 0..4, giving Y offsets
        // -2..2, so every height of the column is served every five calls.
        int row = mnRountRobinCount % pylonSize;
        // Radius + 2 is the cube just outside each pylon column, one step further than
        // UpdateReacquiringLink's radius + 1.
        int coreRadius = GetDiameter(mSize) / 2 + 2;
        for (int side = 0; side < 4; side++)
        {
            long pylonCenterX = this.mnX;
            long pylonCenterY = this.mnY;
            long pylonCenterZ = this.mnZ;

            if (side == 0 || side == 4)
                pylonCenterX += coreRadius;
            if (side == 1 || side == 5)
                pylonCenterZ += coreRadius;
            if (side == 2 || side == 6)
                pylonCenterX -= coreRadius;
            if (side == 3 || side == 7)
                pylonCenterZ -= coreRadius;

            var pylonLeastY = -(pylonSize / 2) + row;
            pylonCenterY += pylonLeastY;
            TransferPowerToAdjacentItem(pylonCenterX, pylonCenterY, pylonCenterZ);
        }
        ++mnRountRobinCount;
    }

    public int GetFuelItemID()
    {
        return FUEL_ITEM;
    }

    public bool CanFitFuel()
    {
        // Refuses unless a whole item fits: a small core at 100 of 200 fuel can take one more, at
        // 101 it cannot.
        return mrMaxFuel - mrFuel >= FUEL_ADDED_PER_ITEM;
    }

    public void AddFuel()
    {
        // No clamp here; fuel only stays within mrMaxFuel if CanFitFuel was checked first.
        mrFuel += FUEL_ADDED_PER_ITEM;
        MarkDirtyDelayed();
        this.RequestImmediateNetworkUpdate();
    }

    public void Ignite()
    {
        // Ignored in any other state, so igniting a running, cooling or under-fuelled core has no
        // effect.
        if (mOperatingState == OperatingState.WaitingForIgnition)
        {
            mOperatingState = OperatingState.Operating;
            // Zero makes the first Operating tick clear the reactor area at once.
            mrAreaClearTimer = 0f;
            MarkDirtyDelayed();
            this.RequestImmediateNetworkUpdate();
        }
    }

    /// <summary>
    /// Unknown sizes fall back to the small diameter; GetRequiredChargeLevel and
    /// FusionPowerPylon.GetPylonSize follow the same pattern.
    /// </summary>
    public static int GetDiameter(Size size)
    {
        switch (size)
        {
            case Size.Small:
                return DIAMETER_SMALL;
            case Size.Medium:
                return DIAMETER_MEDIUM;
            case Size.Large:
                return DIAMETER_LARGE;
        }

        return DIAMETER_SMALL;
    }

    public static int GetRequiredChargeLevel(Size size)
    {
        switch (size)
        {
            case Size.Small:
                return CHARGE_LEVEL_SMALL;
            case Size.Medium:
                return CHARGE_LEVEL_MEDIUM;
            case Size.Large:
                return CHARGE_LEVEL_LARGE;
        }

        return CHARGE_LEVEL_SMALL;
    }

    /// <summary>
    /// Delete all stuff from the reactor area
    /// </summary>
    private void ClearReactorArea()
    {
        // Only the server edits world cubes here; clients return.
        if (!WorldScript.mbIsServer)
            return;

        int reactorStart, reactorEnd;
        int diameter = GetDiameter(mSize);
        // Cubes are scanned over -d/2..d/2 per axis and kept only if strictly inside the sphere of
        // radius d/2: small has r² = 6.25, so (2,1,1) with 6 is cleared but (2,2,0) with 8 is not.
        reactorStart = -diameter / 2;
        reactorEnd = diameter / 2;
        
        float radius = diameter * 0.5f;
        float radiusSqr = radius * radius;

        // Each touched segment is begun once and ended once in finally, even if a build throws,
        // and then the node worker thread is kicked.
        HashSet<Segment> processedSegments = new HashSet<Segment>();
        try
        {
            for (int cx = reactorStart; cx <= reactorEnd; cx++)
            {
                for (int cy = reactorStart; cy <= reactorEnd; cy++)
                {
                    for (int cz = reactorStart; cz <= reactorEnd; cz++)
                    {
                        var cubeX = mnX + cx;
                        var cubeY = mnY + cy;
                        var cubeZ = mnZ + cz;
                        if ((cx * cx + cy * cy + cz * cz) < radiusSqr)
                        {
                            Segment segment = AttemptGetSegment(cubeX, cubeY, cubeZ);
                            // Unloaded segments are skipped, leaving their part of the sphere
                            // untouched.
                            if (segment == null)
                                continue;

                            if (!processedSegments.Contains(segment))
                            {
                                processedSegments.Add(segment);
                                segment.BeginProcessing();
                            }

                            var cube = segment.GetCube(cubeX, cubeY, cubeZ);
                            // The core and pylon blocks survive; everything else inside the sphere
                            // becomes air.
                            if (cube != (ushort) eCubeTypes.FusionReactor && cube != (ushort) eCubeTypes.FusionReactorPylon)
                            {
                                WorldScript.instance.BuildFromEntity(segment, cubeX, cubeY, cubeZ, (int)eCubeTypes.Air, 0);
                            }
                        }
                    }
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

    public override void UnitySuspended()
    {
    }

    public override void UnityUpdate()
    {
    }

    public override bool ShouldSave()
    {
        return true;
    }


    /// <summary>
    /// Order here must match Read: state, fuel, power, cooldown. Link state and the area-clear
    /// timer are not stored, so a loaded core relinks and its area timer restarts from zero.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        writer.Write((int) mOperatingState);
        writer.Write(mrFuel);
        writer.Write(mrCurrentPower);

        writer.Write(mrCooldown);
    }

    public override void Read(BinaryReader reader, int entityVersion)
    {
        mOperatingState = (OperatingState) reader.ReadInt32();
        this.mrFuel = reader.ReadSingle();
        mrCurrentPower = reader.ReadSingle();

        this.mrCooldown = reader.ReadSingle();
    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    /// <summary>
    /// Builds a reactor from a detected layout: one pylon column per side at diameter/2+1 from the
    /// core, with the side number passed as facing, then the core cube with metadata 0, 1 or 2, the
    /// same values the constructor reads from lValue to pick a size. Any diameter other than small
    /// or medium gives 2.
    /// </summary>
    public static void Construct(WorldFrustrum frustrum, long coreX, long coreY, long coreZ, int diameter)
    {
        int coreRadius = diameter / 2 + 1;

        for (int side = 0; side < 4; side++)
        {
            long pylonX = coreX;
            long pylonZ = coreZ;

            if (side % 4 == 0)
                pylonX += coreRadius;
            if (side % 4 == 1)
                pylonZ += coreRadius;
            if (side % 4 == 2)
                pylonX -= coreRadius;
            if (side % 4 == 3)
                pylonZ -= coreRadius;

            FusionPowerPylon.ConstructPylon(frustrum, pylonX, coreY, pylonZ, FusionPowerPylon.GetPylonSizeFromDiameter(diameter), side);

        }

        ushort lMetaData;
        if (diameter == DIAMETER_SMALL) lMetaData = 0;
        else if (diameter == DIAMETER_MEDIUM) lMetaData = 1;
        else lMetaData = 2;

        frustrum.BuildOrientation(coreX, coreY, coreZ, (ushort)eCubeTypes.FusionReactor, lMetaData, 1 + (1 << 6));
    }

    public void Deconstruct()
    {
        Debug.Log("Deconstructing Fusion Reactor");
        // Only a linked core deconstructs, and it marks itself Delinked first, so a second call,
        // such as one from another pylon being deleted, returns here.
        if (this.mLinkState != MBMState.Linked)
            return;
        this.mLinkState = MBMState.Delinked;

        HashSet<Segment> processedSegments = new HashSet<Segment>();
        try
        {
            processedSegments.Add(this.mSegment);
            this.mSegment.BeginProcessing();
            // The core cube is replaced first, in the segment the core lives in.
            WorldScript.instance.BuildFromEntity(this.mSegment, this.mnX, this.mnY, this.mnZ, 1, 0);

            // Walks the same four pylon columns UpdateReacquiringLink linked; unready or destroyed
            // segments are skipped.
            int core = GetDiameter(this.mSize)/2 + 1;
            var pylon = FusionPowerPylon.GetPylonSize(mSize);
            int pylonStartY = -(pylon/2);
            int pylonEndY = pylon/2;
            for (int side = 0; side < 4; side++)
            {
                long pylonX = this.mnX;
                long pylonZ = this.mnZ;

                if (side % 4 == 0)
                    pylonX += core;
                if (side % 4 == 1)
                    pylonZ += core;
                if (side % 4 == 2)
                    pylonX -= core;
                if (side % 4 == 3)
                    pylonZ -= core;
                for (int pylonY = pylonStartY; pylonY <= pylonEndY; pylonY++)
                {
                    var cs = WorldScript.instance.GetSegment(pylonX, this.mnY + pylonY, pylonZ);
                    if (cs == null || !cs.mbInitialGenerationComplete || cs.mbDestroyed)
                        continue;
                    if (!processedSegments.Contains(cs))
                    {
                        processedSegments.Add(cs);
                        cs.BeginProcessing();
                    }

                    FusionPowerPylon cep =
                        cs.FetchEntity(eSegmentEntity.FusionPowerPylon, pylonX, this.mnY + pylonY, pylonZ) as
                            FusionPowerPylon;

                    // Only pylons linked to this core are touched. They are marked Delinked before
                    // being rebuilt, so that if their OnDelete runs it takes the Delinked branch
                    // and neither drops an item nor calls Deconstruct again. The replacement is a
                    // FusionReactorDummy with value 10, the PLACEMENT_VALUE that
                    // CheckForCompletedMachine looks for.
                    if (cep != null && cep.mLinkState == MBMState.Linked && cep.mCore == this)
                    {
                        cep.mLinkState = MBMState.Delinked;
                        WorldScript.instance.BuildFromEntity(cs, pylonX, this.mnY + pylonY, pylonZ, (int)eCubeTypes.FusionReactorDummy, 10);
                    }
                }
                Debug.Log("Deconstruction completed");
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
