/*
 * A powered machine that sends a drone to fetch items held by beacons within 128 blocks on X and Z
 * and drops them into an adjacent storage hopper. On the server, LowFrequencyUpdate runs a state
 * machine: docked, looking for an item, calculating a route, travelling, collecting, returning,
 * and offloading, which then loops back to looking. Clients receive the state through Read and run
 * the same flight code, so they move the drone themselves. The drone's position is kept as an
 * offset in blocks from the machine. UnityUpdate eases the visible drone toward that offset and
 * drives its engines, exhaust, sound and light. Beacons are locked while targeted, so LookForItem
 * skips beacons that are already claimed.
 */
using UnityEngine;
using System.IO;

public class FALCOR : MachineEntity, PowerConsumerInterface
{
    /// <summary>
    /// SpawnGameObject compares mValue with these three values to choose which model to spawn.
    /// </summary>
    public const ushort FALCOR_MK1 = 0;
    public const ushort FALCOR_MK2 = 1;
    public const ushort FALCOR_MK3 = 2;

    /// <summary>
    /// Set once UnityUpdate has found the drone's parts. DropGameObject clears it, so the parts are
    /// looked up again when a new object appears.
    /// </summary>
    bool mbLinkedToGO = false;

    /// <summary>
    /// Extra heights above the machine and above the beacon used by the route raycast and by the
    /// rising phases. Both are reset to 2 when route calculation starts, and each blocked ray
    /// raises both by one.
    /// </summary>
    public int mnOurRise = -1;
    public int mnBeaconRise = -1;

    /// <summary>
    /// A unit facing vector built from the rotation flags in the constructor. It sets the drone's
    /// facing while it lowers back onto the machine.
    /// </summary>
    Vector3 mForwards;

    /// <summary>
    /// Six slots, one per face of the machine. UpdateAttachedHoppers packs them from index 0, and
    /// only the first mnNumValidAttachedHoppers entries are current.
    /// </summary>
    StorageHopper[] maAttachedHoppers;
    public int mnNumValidAttachedHoppers = 0;
    public int mnNumInvalidAttachedHoppers = 0;

    /// <summary>
    /// DeliverPower refuses any amount larger than the gap between this and mrCurrentPower.
    /// </summary>
    public float mrMaxPower = 512f;

    public float mrMaxTransferRate = 100f;

    //Custom visuals
    GameObject DroneObject;
    GameObject EngineObject;
    GameObject ThrustObject;
    AudioSource ThrustAudio;
    Light WorkLight;

    public Vector3 mVisDroneOffset; //This is the local location of the drone; we use this for vis interpolation
    /// <summary>
    /// Simulated drone offset in blocks from the machine, moved by LowFrequencyUpdate;
    /// mVisDroneOffset chases it.
    /// </summary>
    public Vector3 mDroneOffset;
    /// <summary>
    /// Vector toward the current target. It drives motion, and UnityUpdate steers the drone's
    /// facing toward its reverse.
    /// </summary>
    public Vector3 mVTT;
    /// <summary>
    /// Destination as an offset from the machine. For a beacon it sits one block above the beacon;
    /// for the return trip it starts at one block above the machine.
    /// </summary>
    public Vector3 mTargetDroneOffset;
    Vector3 mVisualDroneLocation = Vector3.zero;

    /// <summary>
    /// Set by LookForItem and locked while held. It is cleared when the item is taken, so it should
    /// be non-null only during route calculation and travel.
    /// </summary>
    FALCOR_Beacon mTargetBeacon;


    /// <summary>
    /// States are written and read as a single byte, so reordering these values changes the meaning
    /// of saved and networked data.
    /// </summary>
    public enum eState
    {
        eDocked, //Drone is docked; from here we start looking for a new target
        eLookingForItem, //We're still looking for an item to go get; once we find one, move to eCalculatingRoute
        eCalculatingRoute, //Once we've locked the target, we determine a route; once done, we start moving to the target.
        eTravellingToItem, //We're going to the collection point of an item
        eCollectingItem, //We're picking up an item
        eReturningWithItem, //We've got an item and we're returning it.
        eLookingToOffloadCargo,
    }

    public eState mState = eState.eDocked;

    /// <summary>
    /// Seconds since the last state change or flight-phase change. While rising it also acts as the
    /// climb speed, so the drone accelerates upward.
    /// </summary>
    float mrStateTimer;

    public float mrCurrentPower;

    ItemBase mCarriedItem;

    /// <summary>
    /// Sub-phase of a trip. It is not saved; SetNewState and the travel code set it.
    /// </summary>
    enum eFlyState
    {
        eRising,
        eTravelling,
        eLowering,
        eParked,
    }

    eFlyState mFlyState = eFlyState.eParked;

    /// <summary>
    /// The pending route raycast; null means no ray is in flight, so the next CalculateRoute call
    /// issues one.
    /// </summary>
    RaycastRequest mRequest;

    public FALCOR(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
        : base (eSegmentEntity.FALCOR, SpawnableObjectEnum.FALCOR_MK1, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        this.mbNeedsLowFrequencyUpdate = true;
        this.mbNeedsUnityUpdate = true;

        // The facing comes from the placement rotation stored in flags, then is normalised so it
        // stays a unit vector.
        mForwards = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.forward;
        mForwards.Normalize();

        maAttachedHoppers = new StorageHopper[6];
    }

    /// <summary>
    /// An mValue other than the three variant constants leaves the type as Error.
    /// </summary>
    public override void SpawnGameObject()
    {
        SpawnableObjectEnum leType = SpawnableObjectEnum.Error;

        if (this.mValue == FALCOR_MK1)
        {
            leType = SpawnableObjectEnum.FALCOR_MK1;
        }
        if (this.mValue == FALCOR_MK2)
        {
            leType = SpawnableObjectEnum.FALCOR_MK2;
        }
        if (this.mValue == FALCOR_MK3)
        {
            leType = SpawnableObjectEnum.FALCOR_MK3;
        }

        mWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.Entity, //We're a rotatable machine, so use this
            leType, //enum
            this.mnX, this.mnY, this.mnZ, //xyz
            mFlags, //rotation
            null); //no GUI stuff

    }

    public override void DropGameObject()
    {
        mbLinkedToGO = false;
        base.DropGameObject();
    }

    /// <summary>
    /// Runs every frame on the visual side. It does nothing until the wrapper has a game object,
    /// then binds the parts once.
    /// </summary>
    public override void UnityUpdate()
    {
        if (mbLinkedToGO == false)
        {
            if (mWrapper == null || mWrapper.mbHasGameObject == false)
            {
                return;
            }

            if (mWrapper.mGameObjectList == null) { Debug.LogError("RA missing game object #0?"); }
            if (mWrapper.mGameObjectList[0].gameObject == null) { Debug.LogError("RA missing game object #0 (GO)?"); }
            DroneObject = mWrapper.mGameObjectList[0].gameObject.transform.Search("FALCORDRONE").gameObject;
            EngineObject = DroneObject.transform.Search("Auto Upgrader Drone Jets").gameObject;
            ThrustObject = DroneObject.transform.Search("_ExhaustMesh").gameObject;
            ThrustAudio = EngineObject.transform.Search("Audio").GetComponent<AudioSource>();
            WorkLight = mWrapper.mGameObjectList[0].gameObject.transform.Search("Upgrader Light").GetComponent<Light>();

            // On first link the drone appears 5 blocks above the machine and then eases down to
            // the simulated offset.
            mVisDroneOffset = new Vector3(0f,5f,0f);
            mbLinkedToGO = true;
        }

        // Exponential easing: each frame closes 2.5 times deltaTime of the remaining gap. At 60
        // fps about 4% of the gap is closed per frame.
        Vector3 lDelta = mDroneOffset - mVisDroneOffset;
        mVisDroneOffset += lDelta * Time.deltaTime * 2.5f;

        mVisualDroneLocation = mWrapper.mGameObjectList[0].gameObject.transform.position + mVisDroneOffset;

        DroneObject.transform.position = mVisualDroneLocation;

        // While travelling, 0.75 is added on Y so the drone tilts as it flies.
        Vector3 lBackwards = -mVTT;
        if (mFlyState == eFlyState.eTravelling)
        { //Roll towards the target
            lBackwards += new Vector3(0f, 0.75f, 0f);
        }

        // Blends the current facing toward the target facing at a rate of deltaTime per frame
        // instead of snapping to it.
        DroneObject.transform.forward += (lBackwards - DroneObject.transform.forward) * Time.deltaTime * 1f;

        // Engines point nearly straight down when hovering. While travelling they tilt along the
        // drone's facing with a small upward Y of 0.1.
        Vector3 lEngTarg;
        if (mFlyState == eFlyState.eTravelling)
        {
            lEngTarg = DroneObject.transform.forward;
            lEngTarg.y = 0.1f;
        }
        else
        {
            lEngTarg = Vector3.down + DroneObject.transform.forward * 0.1f;
        }
        EngineObject.transform.forward += (lEngTarg - EngineObject.transform.forward) * Time.deltaTime * 0.5f;

        // Pitch ramps by one per second, up toward 3 in flight and down toward 0.25 while
        // lowering. Volume is pitch divided by 3, so full pitch plays at volume 1.
        if (mState == eState.eTravellingToItem || mState == eState.eReturningWithItem)
        {
            ThrustObject.SetActive(true);

            if (mFlyState == eFlyState.eLowering)
            {
                if (ThrustAudio.pitch > 0.25f)
                {
                    ThrustAudio.pitch -= Time.deltaTime;
                }
            }
            else
            {
                if (ThrustAudio.pitch < 3f)
                {
                    ThrustAudio.pitch += Time.deltaTime;
                }
            }
            ThrustAudio.volume = ThrustAudio.pitch / 3f;
        }
        else
        {
            // The dock sound plays only when the exhaust is still active, so it fires once per
            // landing rather than every frame.
            if (ThrustObject.activeSelf == true)
            {
                AudioHUDManager.instance.PlayMachineAudio(AudioHUDManager.instance.DroneDock, 1f, 1f, mVisualDroneLocation, 16f);
                ThrustObject.SetActive(false);
            }
        }

        // The light is on only while the drone rises away toward a beacon or lowers back home with
        // an item.
        if (mState == eState.eReturningWithItem && mFlyState == eFlyState.eLowering)
        {
            WorkLight.enabled = true;
        }
        else if (mState == eState.eTravellingToItem && mFlyState == eFlyState.eRising)
        {
            WorkLight.enabled = true;
        }
        else
        {
            WorkLight.enabled = false;
        }
    }

    void SetNewState(eState leNewState)
    {
        // A network update is sent only on a real change, but the timer still resets when the same
        // state is set again.
        if (leNewState != mState)
        {
            RequestImmediateNetworkUpdate();
        }

        mState = leNewState;
        mrStateTimer = 0f;

        if (leNewState == eState.eCalculatingRoute)
        {
            // Route search starts two blocks above both ends; CalculateRoute raises these values
            // if the ray is blocked.
            mnOurRise = 2;
            mnBeaconRise = 2;

            mFlyState = eFlyState.eParked;
        }

        if (leNewState == eState.eTravellingToItem)
        {
            if (mTargetBeacon == null)
            { //Something happened, maybe? Fail-safe for accidentally moving to a FALCOR state without setting the target
                if (WorldScript.mbIsServer == true)
                {
                    mState = eState.eDocked;
                }
            }
            else
            {
                // Beacon position minus machine position, plus one on Y. For example, a machine at
                // (100,20,50) and a beacon at (110,18,47) give (10,-1,-3).
                mTargetDroneOffset = new Vector3(mTargetBeacon.mnX - this.mnX, 1 + mTargetBeacon.mnY - this.mnY, mTargetBeacon.mnZ - this.mnZ);
            }

            mFlyState = eFlyState.eRising;
        }

        if (leNewState == eState.eCollectingItem)
        {
            mFlyState = eFlyState.eParked;
        }

        if (leNewState == eState.eLookingToOffloadCargo)
        {
            mFlyState = eFlyState.eParked;
        }
    }

    public override void LowFrequencyUpdate()
    {
        // The timer advances on server and clients alike, so client flight timing follows the same
        // steps.
        mrStateTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;

        if (WorldScript.mbIsServer == true)
        {
            // Running before the switch means that, on the server, the calculating and travelling
            // cases below never see a missing beacon; they have already been sent back to docked.
            if (mTargetBeacon == null || mTargetBeacon.mbDelete == true)
            {
                if (mState == eState.eCalculatingRoute || mState == eState.eTravellingToItem)
                {
                    Debug.LogWarning("Warning! FALCOR lost attached beacon; reverting to dock");
                    SetNewState(eState.eDocked);
                }
            }
        }

        switch (mState)
        {
            case eState.eCollectingItem:
                {
                    // Collection takes just over 2 seconds. The transition is not limited to the
                    // server, so clients also begin the return flight locally.
                    if (mrStateTimer > 2f)
                    {
                        if (WorldScript.mbIsServer == true)
                        {
                            if (mCarriedItem == null)
                            {
                                Debug.LogError("Error, how did we end up trying to collect an item, but we didn't have a carry item?");
                            }
                        }

                        SetNewState(eState.eReturningWithItem);

                        // Home target is one block above the machine, with a horizontal heading
                        // toward it.
                        mTargetDroneOffset = Vector3.up;
                        mFlyState = eFlyState.eRising;

                        mVTT.x = mTargetDroneOffset.x - mDroneOffset.x;
                        mVTT.z = mTargetDroneOffset.z - mDroneOffset.z;
                        mVTT.y = 0f;

                        // Floating text is shown only when visuals exist and the machine is not
                        // far behind the player.
                        if (mbLinkedToGO == true)
                        {
                            if (mbWellBehindPlayer == false)
                            {
                                if (mCarriedItem != null)
                                {
                                    FloatingCombatTextManager.instance.QueueText(mVisualDroneLocation + Vector3.up, 1f, mCarriedItem.ToString(), Color.green, 1f);
                                }
                            }
                        }
                    }
                }
                break;
            case eState.eDocked:
                {
                    // Shrinks the offset by 10% each tick, pulling the drone back toward the
                    // machine.
                    mDroneOffset *= 0.9f;
                    
                    if (WorldScript.mbIsServer == true)
                    {
                        // On the server the docked state lasts one tick before the search begins.
                        SetNewState(eState.eLookingForItem);
                    }
                }
                break;
            case eState.eCalculatingRoute:
                {
                    mDroneOffset *= 0.9f;

                    if (WorldScript.mbIsServer == true)
                    {
                        // The lock is reapplied every tick while the raycast is polled.
                        mTargetBeacon.ApplyLock();
                        CalculateRoute();
                    }
                }
                break;
            case eState.eLookingForItem:
                {
                    mDroneOffset *= 0.9f;

                    if (WorldScript.mbIsServer == true)
                    {
                        LookForItem();
                    }
                }
                break;
            case eState.eTravellingToItem:
                {
                    if (WorldScript.mbIsServer)
                    {//Don't accidentally unlock a beacon if it fires between our rendering the state, and the server knowing
                        mTargetBeacon.ApplyLock();
                        mTargetBeacon.RequestImmediateNetworkUpdate();
                    }

                    // Climb speed equals the state timer, so height per tick grows with time. For
                    // example, with a target Y of -1 and a rise of 3, the drone climbs until Y
                    // reaches 2, then resets the timer for travel.
                    if (mFlyState == eFlyState.eRising)
                    {
                        mVTT = mTargetDroneOffset - mDroneOffset;
                        
                        if (mDroneOffset.y < mTargetDroneOffset.y + mnBeaconRise)
                        {
                            mDroneOffset.y += LowFrequencyThread.mrPreviousUpdateTimeStep * mrStateTimer;
                        }
                        else
                        {
                            mFlyState = eFlyState.eTravelling;
                            mrStateTimer = 0f;
                        }
                    }
                    if (mFlyState == eFlyState.eTravelling)
                    {
                        this.mVTT.x = this.mTargetDroneOffset.x - this.mDroneOffset.x;
                        this.mVTT.z = this.mTargetDroneOffset.z - this.mDroneOffset.z;
                        this.mVTT.y = 0f;

                        // The switch happens within about 0.87 blocks horizontally (squared
                        // distance 0.75). This tick still applies the travel move.
                        if (this.mVTT.sqrMagnitude < 0.75f)
                        {
                            this.mFlyState = eFlyState.eLowering;
                        }

                        // Speed starts at 5 blocks per second and grows by 0.5 per second up to
                        // 10. It is also capped at the remaining horizontal distance, so the drone
                        // slows as it nears the target. For example, 4 seconds in the speed is 7,
                        // but 3 blocks out it drops to 3.
                        float lrSpeed = 5f + (mrStateTimer / 2f);
                        if (lrSpeed > 10f) { lrSpeed = 10f; }
                        if (lrSpeed > this.mVTT.magnitude) { lrSpeed = this.mVTT.magnitude; }

                        this.mVTT.Normalize();
                        this.mDroneOffset += (this.mVTT * LowFrequencyThread.mrPreviousUpdateTimeStep) * lrSpeed;
                    }
                    if (this.mFlyState == eFlyState.eLowering)
                    {
                        // Both the horizontal and vertical gaps close by the timestep's fraction
                        // each tick, so the descent eases in.
                        Vector3 ldVTT = Vector3.zero;
                        ldVTT.x = mTargetDroneOffset.x - mDroneOffset.x;
                        ldVTT.z = mTargetDroneOffset.z - mDroneOffset.z;

                        this.mDroneOffset += ldVTT * LowFrequencyThread.mrPreviousUpdateTimeStep;

                        float lrDeltaY = this.mDroneOffset.y - mTargetDroneOffset.y;
                        mDroneOffset.y -= lrDeltaY * LowFrequencyThread.mrPreviousUpdateTimeStep;

                        // The gap measured before this tick's move must fall below 0.1 blocks.
                        // Only the server then takes the item.
                        if (lrDeltaY < 0.1f)
                        {
                            if (WorldScript.mbIsServer == true)
                            {
                                // The lock is released and the beacon's item is moved into the
                                // drone and cleared, then the beacon is told to update and
                                // dropped.
                                mTargetBeacon.ReleaseLock();

                                mCarriedItem = mTargetBeacon.mCarriedItem;
                                mTargetBeacon.mCarriedItem = null;

                                mTargetBeacon.RequestImmediateNetworkUpdate();
                                mTargetBeacon = null;

                                SetNewState(eState.eCollectingItem);
                            }

                        }
                    }

                }
                break;
            case eState.eReturningWithItem:
                {
                    if (this.mFlyState == eFlyState.eRising)
                    {
                        this.mVTT = this.mTargetDroneOffset - this.mDroneOffset;

                        // Same accelerating climb as the outbound trip, up to one block above the
                        // machine plus mnOurRise.
                        if (this.mDroneOffset.y < mTargetDroneOffset.y + mnOurRise)
                        {
                            this.mDroneOffset.y += LowFrequencyThread.mrPreviousUpdateTimeStep * mrStateTimer;
                        }
                        else
                        {
                            this.mFlyState = eFlyState.eTravelling;
                            this.mrStateTimer = 0f;
                        }
                    }
                    if (this.mFlyState == eFlyState.eTravelling)
                    {
                        this.mVTT.x = this.mTargetDroneOffset.x - this.mDroneOffset.x;
                        this.mVTT.z = this.mTargetDroneOffset.z - this.mDroneOffset.z;
                        this.mVTT.y = 0f;

                        if (this.mVTT.sqrMagnitude < 0.75f)
                        {
                            this.mFlyState = eFlyState.eLowering;
                            // Unlike the outbound branch, the timer is reset on entering the
                            // descent here.
                            this.mrStateTimer = 0f;
                        }

                        float lrSpeed = 5f + (mrStateTimer / 2f);
                        if (lrSpeed > 10f) { lrSpeed = 10f; }
                        if (lrSpeed > this.mVTT.magnitude) { lrSpeed = this.mVTT.magnitude; }

                        this.mVTT.Normalize();
                        this.mDroneOffset += (this.mVTT * LowFrequencyThread.mrPreviousUpdateTimeStep) * lrSpeed;
                    }
                    if (this.mFlyState == eFlyState.eLowering)
                    {
                        // The drone faces opposite the machine's facing while it lands.
                        this.mVTT = -mForwards;

                        // Zeroing the target Y makes the descent end level with the machine
                        // instead of one block above it.
                        mTargetDroneOffset.y = 0f;

                        Vector3 ldVTT = Vector3.zero;
                        ldVTT.x = mTargetDroneOffset.x - mDroneOffset.x;
                        ldVTT.z = mTargetDroneOffset.z - mDroneOffset.z;

                        this.mDroneOffset += ldVTT * LowFrequencyThread.mrPreviousUpdateTimeStep;

                        float lrDeltaY = this.mDroneOffset.y - mTargetDroneOffset.y;
                        mDroneOffset.y -= lrDeltaY * LowFrequencyThread.mrPreviousUpdateTimeStep;

                        if (WorldScript.mbIsServer == true)
                        {
                            if (lrDeltaY < 0.1f)
                            {
                                SetNewState(eState.eLookingToOffloadCargo);
                            }
                        }
                    }
                }
                break;
            case eState.eLookingToOffloadCargo:
                {
                    if (WorldScript.mbIsServer == true)
                    {
                        // Only hoppers that can accept items count. With none valid, the state
                        // repeats every tick until one appears.
                        UpdateAttachedHoppers(true);

                        if (mnNumValidAttachedHoppers > 0)
                        {
                            if (mbLinkedToGO == true)
                            {
                                if (mbWellBehindPlayer == false)
                                {
                                    if (mCarriedItem == null)
                                    {
                                        Debug.LogError("How did we end up trying to offload cargo with no carried item?");
                                    }
                                    else
                                    {
                                        FloatingCombatTextManager.instance.QueueText(mVisualDroneLocation + Vector3.up, 1f, mCarriedItem.ToString(), Color.cyan, 1f);
                                    }
                                }
                            }

                            // The item goes into the first valid hopper in face order.
                            maAttachedHoppers[0].AddItem(mCarriedItem);
                            maAttachedHoppers[0].RequestImmediateNetworkUpdate();
                            mCarriedItem = null;

                            SetNewState(eState.eLookingForItem);
                        }
                    }
                }
                break;
        }

    }

    /// <summary>
    /// Works in two phases across ticks. The first call issues a ray from the machine to the
    /// beacon, each raised by its rise value. Later calls poll until the result exists. A hit
    /// raises both rises by one and clears the request so a higher ray is cast next tick; for
    /// example, two blocked rays move the rises from 2 to 4. A clear ray starts the travelling
    /// state.
    /// </summary>
    private void CalculateRoute()
    {
        if (this.mRequest == null)
        {
            this.mRequest = RaycastManager.instance.RequestRaycast(
                this.mnX, this.mnY + this.mnOurRise, this.mnZ,
                Vector3.zero,
                this.mTargetBeacon.mnX, this.mTargetBeacon.mnY + this.mnBeaconRise, this.mTargetBeacon.mnZ,
                Vector3.zero);

            this.mRequest.mbHitStartCube = false; //Ignore our drone
        }
        else
        {
            // A null result is treated as not finished yet.
            if (this.mRequest.mResult == null) { return; }
            if (this.mRequest.mResult.mbHitSomething == true)
            {
                //If no route is possible, rise an extra block and retry
                this.mnOurRise++;
                this.mnBeaconRise++;
                this.mRequest = null;
            }
            else
            {
                //Otherwise, calc complete, start moving
                SetNewState(eState.eTravellingToItem);

                RaycastManager.instance.RenderDebugRay(this.mRequest);

                this.mRequest = null;
            }
        }
    }

    /// <summary>
    /// Scans the global beacon list in order and takes the first beacon that holds an item, is
    /// unlocked and lies within 128 blocks of the machine on both X and Z. Y is ignored. For
    /// example, a machine at x=1000 skips a beacon at x=1129, since the delta is -129.
    /// </summary>
    private void LookForItem()
    {
        for (int lnFALCORIndex = 0; lnFALCORIndex < EntityManager.maFALCORBeacons.Count; lnFALCORIndex++)
        {
            FALCOR_Beacon lFALCOR = EntityManager.maFALCORBeacons[lnFALCORIndex];
            if (lFALCOR.mCarriedItem != null)
            {
                if (lFALCOR.IsLocked() == false)
                {
                    int lnDeltaX = (int)(this.mnX - lFALCOR.mnX);
                    int lnDeltaZ = (int)(this.mnZ - lFALCOR.mnZ);

                    if (lnDeltaX < -128) { continue; }
                    if (lnDeltaX > 128) { continue; }
                    if (lnDeltaZ < -128) { continue; }
                    if (lnDeltaZ > 128) { continue; }

                    mTargetBeacon = lFALCOR;
                    // The state is set before the lock, so the rises are reset to 2 before the
                    // route work begins.
                    SetNewState(eState.eCalculatingRoute);
                    mTargetBeacon.ApplyLock();
                    RequestImmediateNetworkUpdate();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Checks the six face neighbours in the order -X, +X, -Y, +Y, -Z, +Z. With lbInput true a
    /// hopper must accept items: not locked, not remove-only, with free space. With false it must
    /// give items: not locked, not add-only, not empty. Neighbours in unloaded segments are skipped
    /// without being counted.
    /// </summary>
    void UpdateAttachedHoppers(bool lbInput)
    {
        int lAttachedHopperIndex = 0;
        mnNumInvalidAttachedHoppers = 0;

        for (int attachedIndex = 0; attachedIndex < 6; attachedIndex++)
        {
            long lAttachedHopperX = this.mnX;
            long lAttachedHopperY = this.mnY;
            long lAttachedHopperZ = this.mnZ;

            if (attachedIndex == 0) { lAttachedHopperX -= 1L; }
            if (attachedIndex == 1) { lAttachedHopperX += 1L; }
            if (attachedIndex == 2) { lAttachedHopperY -= 1L; }
            if (attachedIndex == 3) { lAttachedHopperY += 1L; }
            if (attachedIndex == 4) { lAttachedHopperZ -= 1L; }
            if (attachedIndex == 5) { lAttachedHopperZ += 1L; }

            Segment lSegment = this.AttemptGetSegment(lAttachedHopperX, lAttachedHopperY, lAttachedHopperZ);
            if (lSegment == null) { continue; }
            ushort lType = lSegment.GetCube(lAttachedHopperX, lAttachedHopperY, lAttachedHopperZ);
            if (lType == eCubeTypes.StorageHopper)
            {
                // This counter is raised for each hopper-type cube and lowered for each accepted
                // one.
                mnNumInvalidAttachedHoppers++;

                StorageHopper lHopper = lSegment.FetchEntity(eSegmentEntity.StorageHopper, lAttachedHopperX, lAttachedHopperY, lAttachedHopperZ) as StorageHopper;

                if (lHopper == null) { continue; }
                if (lHopper.mPermissions == StorageHopper.ePermissions.Locked) { continue; }
                if (lbInput == false && lHopper.mPermissions == StorageHopper.ePermissions.AddOnly) { continue; }
                if (lbInput == true && lHopper.mPermissions == StorageHopper.ePermissions.RemoveOnly) { continue; }
                if (lbInput == true && lHopper.mnStorageFree <= 0) { continue; }
                if (lbInput == false && lHopper.mnStorageUsed == 0) { continue; }

                // Valid hoppers are packed from index 0; slots past the new count keep older
                // references.
                maAttachedHoppers[lAttachedHopperIndex] = lHopper;
                mnNumInvalidAttachedHoppers--;
                lAttachedHopperIndex++;
            }

        }

        mnNumValidAttachedHoppers = lAttachedHopperIndex;
    }

    public float GetRemainingPowerCapacity()
    {
        return mrMaxPower - mrCurrentPower;
    }

    public float GetMaximumDeliveryRate()
    {
        return mrMaxTransferRate;
    }

    public float GetMaxPower()
    {
        return mrMaxPower;
    }

    /// <summary>
    /// All or nothing. With 500 of 512 stored, an offer of 20 is refused while 12 is accepted.
    /// </summary>
    public bool DeliverPower(float amount)
    {
        if (amount > GetRemainingPowerCapacity())
        {
            return false;
        }

        mrCurrentPower += amount;
        // The new power level is marked for a delayed save.
        MarkDirtyDelayed();

        return true;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        // Power is accepted from any entity.
        return true;
    }

    /// <summary>
    /// Field order is power, target offset, both rises, state, carried item, then eight zero ints
    /// as spare space. Read must consume exactly the same sequence.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        writer.Write(mrCurrentPower);
        writer.Write(mTargetDroneOffset.x);
        writer.Write(mTargetDroneOffset.y);
        writer.Write(mTargetDroneOffset.z);
        // Each rise is stored in one byte, so only values 0 to 255 round-trip.
        writer.Write((byte)mnOurRise);
        writer.Write((byte)mnBeaconRise);

        writer.Write((byte)mState);
        ItemFile.SerialiseItem(mCarriedItem, writer);

        int lnSpareSpace = 0;
        writer.Write(lnSpareSpace);
        writer.Write(lnSpareSpace);
        writer.Write(lnSpareSpace);
        writer.Write(lnSpareSpace);
        writer.Write(lnSpareSpace);
        writer.Write(lnSpareSpace);
        writer.Write(lnSpareSpace);
        writer.Write(lnSpareSpace);
    }

    public override void Read(BinaryReader reader, int entityVersion)
    {
        mrCurrentPower = reader.ReadSingle();
        mTargetDroneOffset.x = reader.ReadSingle();
        mTargetDroneOffset.y = reader.ReadSingle();
        mTargetDroneOffset.z = reader.ReadSingle();
        mnOurRise = (int)reader.ReadByte();
        mnBeaconRise = (int)reader.ReadByte();

        eState lNewState = (eState)reader.ReadByte();
        // SetNewState runs only on a change, so the state's side effects on the flight phase and
        // target offset are applied once.
        if (lNewState != mState)
        {
            if (WorldScript.mbIsServer == false && mbLinkedToGO == true)
            {
                if (mbWellBehindPlayer == false)
                {
                    // The finished delivery is detected here before the carried item is
                    // overwritten below, so the text shows the item just delivered.
                    if (mState == eState.eLookingToOffloadCargo && lNewState == eState.eLookingForItem)
                    { //If we just completed an item delivery, display a text showing what we've delivered.
                        if (mCarriedItem != null)
                        {
                            FloatingCombatTextManager.instance.QueueText(mVisualDroneLocation + Vector3.up, 1f, mCarriedItem.ToString(), Color.cyan, 1f);
                        }
                    }
                }
            }

            SetNewState(lNewState);
        }

        mCarriedItem = ItemFile.DeserialiseItem(reader);

        // A carrying state with no item cannot continue, so the machine falls back to docked.
        if (mCarriedItem == null)
        {
            if (mState == eState.eLookingToOffloadCargo || 
                mState == eState.eReturningWithItem)
            {
                Debug.LogWarning("Error, looks like we saved at a very time; state was " + mState + " but we have no item!");
                SetNewState(eState.eDocked);
            }
        }

        // The eight spare ints are read and discarded to keep the stream aligned with Write.
        int lnSpareSpace = 0;
        lnSpareSpace = reader.ReadInt32();
        lnSpareSpace = reader.ReadInt32();
        lnSpareSpace = reader.ReadInt32();
        lnSpareSpace = reader.ReadInt32();
        lnSpareSpace = reader.ReadInt32();
        lnSpareSpace = reader.ReadInt32();
        lnSpareSpace = reader.ReadInt32();
        lnSpareSpace = reader.ReadInt32();
    }

    /// <summary>
    /// The machine is always saved and always included in network updates.
    /// </summary>
    public override bool ShouldSave() 
    { 
        return true; 
    }

    public override bool ShouldNetworkUpdate() 
    { 
        return true; 
    }
}
