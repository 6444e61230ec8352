/*
 * Moves a cargo lift up and down between heights given by a CargoLiftController, and moves items
 * between the lift and the storage hoppers around it. MobUpdate drives travel every tick.
 * LowFrequencyUpdate drives loading and unloading once mrLoadTimer has run out. Each stop goes
 * through three steps: scan the cells around the lift one per call, transfer items, then clean up
 * by asking the controller for the next height and heading up or down. The lift's height is a
 * 16-aligned row mnY plus a fractional mRenderOffset. Both update paths share mOperatingState,
 * mLoadingState and the side-scan counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class CargoLiftMob : MobEntity
{
    /// <summary>
    /// Running item count of the cargo. It goes up by what hoppers hand over while loading and down
    /// by what hoppers accept while unloading, and is compared against MAX_STORAGE.
    /// </summary>
    public int mnUsedStorage;

    /// <summary>
    /// Filled by the scan in the AcquiringInventories step and emptied at every cleanup, so each
    /// stop starts with a fresh set.
    /// </summary>
    public List<StorageHopper> mAttachedHoppers = new List<StorageHopper>();
    public List<MassStorageCrate> mAttachedMassStorage = new List<MassStorageCrate>();

    /// <summary>
    /// Item stacks carried by the lift. Loading appends to this list, and unloading always works
    /// from index 0.
    /// </summary>
    private List<ItemBase> mCargo;

    public CargoLiftMob.OperatingState mOperatingState;
    public CargoLiftMob.LoadingState mLoadingState;
    public CargoLiftMob.CargoLiftType mType;
    public CargoLiftMob.CargoLoadOrder mCurrentLoadOrder;

    /// <summary>
    /// Number of low-frequency time units to wait before rescanning under LoadAll or UnloadAll.
    /// </summary>
    public const float LOAD_TIMER = 10f;
    public const float MAX_SPEED = 11f;
    /// <summary>
    /// Item cap for the cargo. It is used both to scale how much is taken from each hopper and to
    /// end loading.
    /// </summary>
    public const int MAX_STORAGE = 3000;
    public const float SLOW_DOWN_DISTANCE = 10f;
    public const float APPROACH_SPEED = 1f;

    public const float ACCELERATION = 1f;

    private CargoLiftController mController;

    private const int MB_X = 3;
    private const int MB_Y = 3;
    private const int MB_Z = 3;

    /// <summary>
    /// World Y where the lift next stops. It is set in cleanup and passed back to the controller to
    /// get the following order.
    /// </summary>
    private long targetHeight;

    /// <summary>
    /// While above zero, the low-frequency update only counts this down and no transfer step runs.
    /// </summary>
    private float mrLoadTimer;

    private float mrSpeedScalar = 1f;

    /// <summary>
    /// Height of the lift above the row mnY. Move keeps it near 0..16 by shifting mnY in steps of
    /// 16.
    /// </summary>
    public float mRenderOffset;
    /// <summary>
    /// Signed vertical speed, positive upward. It is multiplied by the update time step to get each
    /// move.
    /// </summary>
    public float mrSpeed = 1f;
    public float mPreviousTimeStep;

    private int loadAmountPerInventory;

    private int mnHopperRoundRobinPosition;
    private int mnStorageCrateRoundRobinPosition;

    private float mrTargetSpeed;

    private float lrTimer;

    private const int MB_MIN_X = -1;
    private const int MB_MIN_Y = -1;
    private const int MB_MIN_Z = -1;

    private const int MB_MAX_X = 1;
    private const int MB_MAX_Y = 1;
    private const int MB_MAX_Z = 1;

    private int mnUpdatesPerTick;
    private float mrSpeedPerTick;
    private int mnUpdates;

    private int mnCurrentUpdateTick;

    private Segment mPrevGetSeg;

    /// <summary>
    /// Cell index 0..8 within the current face for RoundRobinSide. Every state change resets it and
    /// mnCurrentSide to 0, so each scan starts on the first face.
    /// </summary>
    public int mnCurrentSideIndex;

    public int mnCurrentSide = 0;

    public enum CargoLoadOrder
    {
        UnloadAny,
        UnloadAll,
        LoadAny,
        LoadAll
    }

    public enum OperatingState
    {
        TravellingUp,
        TravellingDown,
        Loading,
        Unloading,
        Stuck
    }

    public enum LoadingState
    {
        AcquiringInventories,
        Loading,
        CleanUp
    }

    public enum CargoLiftType
    {
        Basic
    }

    /// <summary>
    /// mLoadingState is not set here, so it starts at its default, AcquiringInventories. Combined
    /// with the Loading state, this makes the first low-frequency updates scan for hoppers to load
    /// from.
    /// </summary>
    public CargoLiftMob(CargoLiftMob.CargoLiftType lType) : base(MobType.CargoLift, SpawnableObjectEnum.CargoLift)
    {
        mrSpeed = 0.17345f;

        mrSpeedScalar = 1f;
        this.mType = lType;

        mnHealth = 1;
        mnUsedStorage = 0;
        mCargo = new List<ItemBase>();
        mOperatingState = CargoLiftMob.OperatingState.Loading;
        mbHostile = false;
    }

    public override void SpawnGameObject()
    {
        base.SpawnGameObject();
    }

    /// <summary>
    /// Returns -1 and leaves mnHealth untouched.
    /// </summary>
    public override int TakeDamage(int lnDamage)
    {
        return -1;
    }

    /// <summary>
    /// Clearing the low four bits aligns the row down to a multiple of 16, and the remainder
    /// becomes the offset. For example, deployY 37 gives row 32 and offset 5; deployY -3 gives row
    /// -16 and offset 13, because the shift rounds toward negative infinity.
    /// </summary>
    public void Spawn(long deployY, CargoLiftController controller)
    {
        mController = controller;
        long startingY = (deployY >> 4) << 4;


        MobManager.instance.MoveMob(this, mnX, startingY, mnZ, WorldHelper.DefaultBlockOffset);

        mRenderOffset = deployY - startingY;
    }

    /// <summary>
    /// Handles only travel; loading and unloading advance in LowFrequencyUpdate, which is called
    /// separately.
    /// </summary>
    public override void MobUpdate()
    {
        mnUpdates++;
        UpdatePlayerDistanceInfo();

        UpdateOperatingState();
    }

    public void LowFrequencyUpdate()
    {
        UpdateOperatingStateLF();
    }

    private void UpdateOperatingState()
    {
        switch (mOperatingState)
        {
            case OperatingState.TravellingUp:
            case OperatingState.TravellingDown:
                UpdateTravelling();
                break;
            case OperatingState.Stuck:
                UpdateStuck();
                break;
        }
    }

    private void UpdateOperatingStateLF()
    {
        // For example, with the timer at 10 and a step of 0.5, twenty calls pass before the next
        // transfer step runs.
        if (mrLoadTimer > 0)
        {
            mrLoadTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        }
        else
        {
            switch (mOperatingState)
            {
                case OperatingState.Loading:
                    UpdateLoading();
                    break;
                case OperatingState.Unloading:
                    UpdateUnloading();
                    break;
            }
        }
    }

    private void UpdateLoading()
    {
        switch (mLoadingState)
        {
            case LoadingState.AcquiringInventories:
                UpdateAcquiringInventories(global::StorageHopper.ePermissions.RemoveOnly);
                break;
            case LoadingState.Loading:
                UpdateActuallyLoading();
                break;
            case LoadingState.CleanUp:
                UpdateCleanUp();
                break;
        }
    }

    /// <summary>
    /// Each call tests one cell. With 36 cells on four faces, the 37th call reports the scan done
    /// and switches to the transfer step.
    /// </summary>
    private void UpdateAcquiringInventories(StorageHopper.ePermissions permission)
    {
        bool result = LookForMachines(permission);
        if(result)
        {
            mLoadingState = LoadingState.Loading;
        }
    }

    private void UpdateCleanUp()
    {
        mAttachedHoppers.Clear();
        mAttachedMassStorage.Clear();

        // The controller receives the current target, so it can pick the order that follows it.
        long newHeight = mController.GetNextOrder(targetHeight);
        // The lift stands mRenderOffset above its 16-aligned row mnY.
        long height = mnY + Mathf.RoundToInt(mRenderOffset);
        // A height of 0 means no order and leaves the lift Stuck. If the new height equals the
        // current one, neither branch runs: the state stays CleanUp and the request is retried on
        // the next call.
        if(newHeight == 0)
        {
            mOperatingState = OperatingState.Stuck;
        }
        else if (newHeight > height)
        {
            // The load order depends on direction: a trip up takes the top order and a trip down
            // takes the bottom order. For example, row 32 with offset 5.4 gives height 37, so a
            // new height of 50 sends the lift up with the top order.
            mCurrentLoadOrder = mController.GetTopOrder();
            mOperatingState = OperatingState.TravellingUp;
            targetHeight = newHeight;
        }
        else if (newHeight < height)
        {
            mCurrentLoadOrder = mController.GetBottomOrder();
            mOperatingState = OperatingState.TravellingDown;
            targetHeight = newHeight;
        }
    }

    private void UpdateActuallyLoading()
    {
        int totalFill = 0;
        for (int i = 0; i < mAttachedHoppers.Count; i++)
        {
            StorageHopper hopper = mAttachedHoppers[i];
            totalFill += hopper.mnStorageUsed;
        }

        // Scales every hopper's share by the same factor so the total taken stays within
        // MAX_STORAGE. For example, two hoppers holding 2000 each give a total of 4000 and a
        // factor of 0.75, so each gives at most 1500.
        float fillScalar = 1f;

        if (totalFill > MAX_STORAGE)
        {
            fillScalar = (float)MAX_STORAGE / (float)totalFill;
        }

        for (int i = 0; i < mAttachedHoppers.Count; i++)
        {
            StorageHopper hopper = mAttachedHoppers[i];

            // The cast truncates, so a scaled share rounds down.
            int maximum = (int)(hopper.mnStorageUsed*fillScalar);

            int added = hopper.UnloadToList(mCargo, maximum);
            mnUsedStorage += added;
            if (mnUsedStorage >= MAX_STORAGE)
            {
                // Setting the index past Count ends the loop once the cap is reached.
                i = mAttachedHoppers.Count+1;
            }
        }

        if (mnUsedStorage >= MAX_STORAGE)
        {
            mLoadingState = LoadingState.CleanUp;
            mnCurrentSideIndex = 0;
            mnCurrentSide = 0;
        }
        else
        {
            // If the cargo is not full, LoadAll waits LOAD_TIMER and then rescans for more
            // hoppers, while other orders move on.
            if(mCurrentLoadOrder == CargoLoadOrder.LoadAll)
            {
                mrLoadTimer = LOAD_TIMER;
                mLoadingState = LoadingState.AcquiringInventories;
                mnCurrentSideIndex = 0;
                mnCurrentSide = 0;
            }
            else
            {
                mLoadingState = LoadingState.CleanUp;
                mnCurrentSideIndex = 0;
                mnCurrentSide = 0;
            }
        }
    }

    private void UpdateUnloading()
    {
        switch (mLoadingState)
        {
            case LoadingState.AcquiringInventories:
                UpdateAcquiringInventories(global::StorageHopper.ePermissions.AddOnly);
                break;
            case LoadingState.Loading:
                UpdateActuallyUnloading();
                break;
            case LoadingState.CleanUp:
                UpdateCleanUp();
                break;
        }
    }

    private void UpdateActuallyUnloading()
    {
        // With nothing to unload, the lift goes straight to cleanup.
        if(mCargo.Count == 0)
        {
            mLoadingState = LoadingState.CleanUp;
            mnCurrentSideIndex = 0;
            mnCurrentSide = 0;
            return;

        }

        // Only the first stack is read to start. Stacks that are placed in full are removed from
        // mCargo.
        int cargoIndex = 0;
        ItemBase item = mCargo[cargoIndex];
        int remainingStack = ItemManager.GetCurrentStackSize(item);

        for (int i = 0; i < mAttachedHoppers.Count; i++)
        {
            StorageHopper hopper = mAttachedHoppers[i];

            if(hopper == null || hopper.mbDelete)
            {
                continue;
            }

            // Full hoppers are skipped before StoreItem is called.
            if (hopper.mnStorageFree == 0)
            {
                continue;
            }

            int added = hopper.StoreItem(item);
            // StoreItem returns how many items it placed, which may be only part of the stack.
            remainingStack -= added;
            mnUsedStorage -= added;

            if(remainingStack == 0)
            {
                mCargo.RemoveAt(cargoIndex);
                if(cargoIndex >= mCargo.Count)
                {
                    break;
                }
                item = mCargo[cargoIndex];
                if(item == null)
                {
                    break;
                }
                remainingStack = ItemManager.GetCurrentStackSize(item);
                // Stepping the index back offers the next stack to the same hopper, which may
                // still have room.
                i--;
            }
        }

        // All cargo placed means cleanup. Otherwise UnloadAll waits and rescans, and other orders
        // leave with the rest of the cargo still aboard.
        if(item == null || cargoIndex >= mCargo.Count)
        {
            mLoadingState = LoadingState.CleanUp;
            mnCurrentSideIndex = 0;
            mnCurrentSide = 0;
        }
        else
        {
            if(mCurrentLoadOrder == CargoLoadOrder.UnloadAll)
            {
                mrLoadTimer = LOAD_TIMER;
                mLoadingState = LoadingState.AcquiringInventories;
                mnCurrentSideIndex = 0;
                mnCurrentSide = 0;
            }
            else
            {
                mLoadingState = LoadingState.CleanUp;
                mnCurrentSideIndex = 0;
                mnCurrentSide = 0;
            }
        }
    }

    private void UpdateTravelling()
    {
        // The distance runs from the lift's current height (row, block offset and render offset)
        // to the target plus 0.5. For example, target 50, mnY 48, block offset 0.5 and render
        // offset 1.0 give 2 + (0.5 - 1.5) = 1.0.
        float dist = (float)(targetHeight - mnY) + (0.5f - (mBlockOffset.y + mRenderOffset));

        // On arrival within 0.01, LoadAll and LoadAny start loading, and the two unload orders
        // start unloading. Speed is zeroed either way.
        if(Mathf.Abs(dist) < 0.01f)
        {
            if (mCurrentLoadOrder == CargoLoadOrder.LoadAll || mCurrentLoadOrder == CargoLoadOrder.LoadAny)
            {
                mOperatingState = OperatingState.Loading;
                mLoadingState = LoadingState.AcquiringInventories;
                mnCurrentSideIndex = 0;
                mnCurrentSide = 0;
                mrSpeed = 0;
            }
            else
            {
                mOperatingState = OperatingState.Unloading;
                mLoadingState = LoadingState.AcquiringInventories;
                mnCurrentSideIndex = 0;
                mnCurrentSide = 0;
                mrSpeed = 0;

            }

            return;
        }

        if (dist > 0)
        {
            // Within 10 blocks of the target, a speed above 1 decays by 10% each update; otherwise
            // it is set to 1, which also turns a downward speed upward. Farther away, speed grows
            // by ACCELERATION per unit of time.
            if(dist < 10)
            {
                if(mrSpeed > 1f)
                {
                    mrSpeed *= 0.9f;
                }
                else
                {
                    mrSpeed = 1f;
                }
            }
            else
            {
                mrSpeed += ACCELERATION * MobUpdateThread.mrPreviousUpdateTimeStep;
            }
        }

        if (dist < 0)
        {
            // This mirrors the upward case with signs flipped, so the approach speed is -1.
            if (dist > -10)
            {
                if (mrSpeed < -1f)
                {
                    mrSpeed *= 0.9f;
                }
                else
                {
                    mrSpeed = -1f;
                }
            }
            else
            {
                mrSpeed -= ACCELERATION * MobUpdateThread.mrPreviousUpdateTimeStep;
            }
        }

        // Caps the speed, upward or downward, at the remaining distance so a single step cannot
        // carry the lift past the target.
        if((dist > 0 && dist < mrSpeed) || (dist < 0 && dist > mrSpeed))
        {
            mrSpeed = dist;
        }

        // Scaling by the time step makes the distance per update follow the real elapsed time.
        float deltaY = mrSpeed * MobUpdateThread.mrPreviousUpdateTimeStep;

        Move(deltaY);
    }

    private void Move(float delta)
    {
        // For example, an offset of 16.2 with a delta of 0.1 moves the mob up one 16-block row and
        // leaves an offset of 0.3.
        float newOffset = mRenderOffset + delta;
        if (mRenderOffset >= 16)
        {
            long newHeight = (long)mnY + 16;
            MobManager.instance.MoveMob(this, mnX, newHeight, mnZ, mBlockOffset);
            newOffset -= 16f;
            // Both row changes call MarkDirtyDelayed after the mob is moved.
            MarkDirtyDelayed();
        }
        if (mRenderOffset < 0)
        {
            long newHeight = (long)mnY - 16;
            MobManager.instance.MoveMob(this, mnX, newHeight, mnZ, mBlockOffset);
            newOffset += 16f;
            MarkDirtyDelayed();
        }

        mRenderOffset = newOffset;

        mPreviousTimeStep = MobUpdateThread.mrPreviousUpdateTimeStep;
    }

    private void UpdateStuck()
    {

    }

    /// <summary>
    /// Yields one cell per call from the four 3x3 faces just outside the -1..1 box, in the order
    /// -X, +X, -Z, +Z, nine cells each. The index runs y-major: 0..8 maps to y = index / 3 - 1 and
    /// the other axis = index % 3 - 1. Returns true on the call after the last cell, once the face
    /// counter has reached 4; the out values from that call are not scanned.
    /// </summary>
    private bool RoundRobinSide(out int y, out int x, out int z)
    {
        bool endOfSide = false;
        if (mnCurrentSide == 0)
        {
            y = mnCurrentSideIndex / 3 + MB_MIN_Y;
            x = MB_MIN_X - 1;
            z = mnCurrentSideIndex % 3 + MB_MIN_Z;

            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 9)
            {
                endOfSide = true;
            }
        }
        else if(mnCurrentSide == 1)
        {
            y = mnCurrentSideIndex / 3 + MB_MIN_Y;
            x = MB_MAX_X + 1;
            z = mnCurrentSideIndex % 3 + MB_MIN_Z;

            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 9)
            {
                endOfSide = true;
            }
        }
        else if (mnCurrentSide == 2)
        {
            y = mnCurrentSideIndex / 3 + MB_MIN_Y;
            x = mnCurrentSideIndex % 3 + MB_MIN_Z;
            z = MB_MIN_Z - 1;

            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 9)
            {
                endOfSide = true;
            }
        }
        else if (mnCurrentSide == 3)
        {
            y = mnCurrentSideIndex / 3 + MB_MIN_Y;
            x = mnCurrentSideIndex % 3 + MB_MIN_Z;
            z = MB_MAX_Z + 1;

            mnCurrentSideIndex++;
            if (mnCurrentSideIndex == 9)
            {
                endOfSide = true;
            }
        }
        else
        {
            // Past the fourth face, zero offsets are returned with true, and the caller does not
            // use them.
            x = y = z = 0;
        }

        // Once the counter reaches 4, every call returns true until a state change resets the
        // counters.
        if(mnCurrentSide >= 4)
        {
            return true;
        }

        if(endOfSide)
        {
            mnCurrentSideIndex = 0;
            mnCurrentSide++;
        }

        return false;
    }

    //Returns true if done scanning
    private bool LookForMachines(StorageHopper.ePermissions permission)
    {
        int dy;
        int dx;
        int dz;
        if(RoundRobinSide(out dy, out dx, out dz))
        {
            return true;
        }

        long checkX = dx + mnX;
        // Scanned cells are placed around the rounded height of the lift, the same height that
        // cleanup compares against.
        long checkY = dy + mnY + Mathf.RoundToInt(mRenderOffset);
        long checkZ = dz + mnZ;

        Segment checkSegment = AttemptGetSegment(checkX, checkY, checkZ);
        if (checkSegment == null)
        {
            // The counter has already moved on, so a cell in an unavailable segment is not tried
            // again during this scan.
            return false;
        }

        ushort cube = checkSegment.GetCube(checkX, checkY, checkZ);
        // Only storage hoppers and mass storage crates are collected; other cube types are
        // ignored.
        if (cube == eCubeTypes.StorageHopper)
        {
            AddAttachedHopper(checkSegment, checkX, checkY, checkZ, permission);
        }
        if(cube == eCubeTypes.MassStorageCrate)
        {
            AddAttachedMassStorage(checkSegment, checkX, checkY, checkZ);
        }

        return false;
    }

    /// <summary>
    /// Drops deleted hoppers from the list while checking it. The hopper is added only if it is not
    /// already attached and either is Unrestricted or matches the required permission, also when
    /// the list is empty.
    /// </summary>
    private void AddAttachedHopper(Segment checkSegment, long tx, long ty, long tz, StorageHopper.ePermissions permission)
    {
        StorageHopper hopper = checkSegment.FetchEntity(eSegmentEntity.StorageHopper, tx, ty, tz) as StorageHopper;

        for (int i = 0; i < mAttachedHoppers.Count; i++)
        {
            StorageHopper testHopper = mAttachedHoppers[i];
            if (testHopper != null)
            {
                if (testHopper.mbDelete)
                {
                    mAttachedHoppers.RemoveAt(i);
                    i--;
                }
                else
                {
                    if (testHopper == hopper)
                    {
                        hopper = null;
                    }
                }
            }
        }

        // Loading passes RemoveOnly and unloading passes AddOnly, so an AddAndRemove hopper can
        // serve in both steps.
        if (hopper != null && (hopper.mPermissions == StorageHopper.ePermissions.AddAndRemove || hopper.mPermissions == permission))
        {
            mAttachedHoppers.Add(hopper);
        }
    }

    /// <summary>
    /// Uses the same duplicate check and removal of deleted entries as the hopper list, but with no
    /// permission test.
    /// </summary>
    private void AddAttachedMassStorage(Segment checkSegment, long tx, long ty, long tz)
    {
        MassStorageCrate crate = checkSegment.FetchEntity(eSegmentEntity.MassStorageCrate, tx, ty, tz) as MassStorageCrate;

        for (int i = 0; i < mAttachedMassStorage.Count; i++)
        {
            MassStorageCrate testCrate = mAttachedMassStorage[i];
            if (testCrate != null)
            {
                if (testCrate.mbDelete)
                {
                    mAttachedMassStorage.RemoveAt(i);
                    i--;
                }
                else if (testCrate == crate)
                {
                    crate = null;
                }
            }
        }

        if (crate != null)
        {
            mAttachedMassStorage.Add(crate);
        }
    }

    /// <summary>
    /// Returns null when the segment is missing, not yet generated or destroyed. With a frustrum, a
    /// missing segment also triggers a load request, so a later call can succeed.
    /// </summary>
    public Segment AttemptGetSegment(long x, long y, long z)
    {
        Segment segment = null;
        if (mFrustrum != null)
        {
            segment = mFrustrum.GetSegment(x, y, z);
            if (segment == null)
            {
                SegmentManagerThread.instance.RequestSegmentForMachineFrustrum(mFrustrum, x, y, z);
                return null;
            }
            if (!segment.mbInitialGenerationComplete || segment.mbDestroyed)
            {
                return null;
            }
        }
        else
        {
            segment = WorldScript.instance.GetSegment(x, y, z);
            if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
            {
                return null;
            }
        }

        return segment;
    }

    /**
         * Calculates the cube type and value at the given coordinates.
         * Returns eCubeTypes.Null if the segment is not yet available.
         * Use this where speed is important.
         */
    public void GetCube(long lTestX, long lTestY, long lTestZ, out ushort lCube, out ushort lValue, out byte lFlags)
    {
        if (lTestX < 100000)
        {
            Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! X is " + lTestX);
        }
        if (lTestY < 100000)
        {
            Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Y is " + lTestY);
        }
        if (lTestZ < 100000)
        {
            Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Z is " + lTestZ);
        }

        long lTestSegX, lTestSegY, lTestSegZ;
        WorldHelper.GetSegmentCoords(lTestX, lTestY, lTestZ, out lTestSegX, out lTestSegY, out lTestSegZ);

        // The last segment is cached in mPrevGetSeg and compared by base coordinates, so repeated
        // lookups in the same segment skip the world query.
        if ((mPrevGetSeg == null) || (mPrevGetSeg.baseX != lTestSegX) || (mPrevGetSeg.baseY != lTestSegY) || (mPrevGetSeg.baseZ != lTestSegZ))
        {

            Segment lTestSegment = WorldScript.instance.GetSegment(lTestSegX, lTestSegY, lTestSegZ);
            if (lTestSegment == null || (!lTestSegment.mbInitialGenerationComplete) || lTestSegment.mbDestroyed)
            {
                // Clearing the cache makes the next call query the world again, rather than
                // reading a segment that is not ready.
                mPrevGetSeg = null;
                // Either it's in the process of being thrown away, or
                // it's not yet ready for querying, or
                // it doesn't exist.
                lCube = eCubeTypes.Null;
                lValue = 0;
                lFlags = 0;
                return;
            }
            mPrevGetSeg = lTestSegment;
        }
        lCube = mPrevGetSeg.GetCube(lTestX, lTestY, lTestZ);
        CubeData cubeData = mPrevGetSeg.GetCubeData(lTestX, lTestY, lTestZ);
        lValue = cubeData.mValue;
        lFlags = cubeData.meFlags;
    }

    public override int GetVersion()
    {
        return 0;
    }

    /// <summary>
    /// Returns false. Write and Read have empty bodies, so this class serializes none of the cargo
    /// or travel state.
    /// </summary>
    public override bool ShouldSave()
    {
        return false;
    }

    public override void Write(BinaryWriter writer)
    {

    }

    public override void Read(BinaryReader reader, int version)
    {

    }
}
