/*
 * Drives a powered turret that, while ARTHERDocked is set, finds a hostile mob, checks for a clear
 * line to it with a raycast, then shoots it for 33 damage about every two seconds while its shot
 * power lasts. LowFrequencyUpdate holds the targeting and firing logic. It leaves its results in
 * fields that UnityUpdate reads: mbTrackingAndFiringAtTarget, mbPowerLow, the copied target block
 * in mShootX/Y/Z, mrMuzzleTimer and mrTimeSinceShoot. Each frame UnityUpdate turns the turret
 * model, sets its sound and shows the muzzle flash, after linking the model parts once a game
 * object exists. The power interface methods fill mrCurrentPower up to mrMaxPower.
 */
using System;
using UnityEngine;

public class ARTHERTurretStation : MachineEntity, PowerConsumerInterface
{
    public ARTHERTurretStation(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) : base(eSegmentEntity.ARTHERTurret, SpawnableObjectEnum.ARTHER_Turret, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        base.mbNeedsLowFrequencyUpdate = true;
        base.mbNeedsUnityUpdate = true;
        // Each turret has its own generator, used only to pick the random slice of the mob list
        // that SearchForTarget scans.
        this.rand = new System.Random();
        // The facing vector comes from the block's rotation flags and is rebuilt in
        // OnUpdateRotation when the block is turned.
        this.mForwards = SegmentCustomRenderer.GetRotationQuaternion(this.mFlags) * Vector3.forward;
        this.mForwards.Normalize();
    }

    public override void DropGameObject()
    {
        // The cached model parts and the link flag are cleared so UnityUpdate looks the parts up
        // again once a new game object exists.
        this.mTurretObject = null;
        this.mMuzzleFlash = null;
        base.DropGameObject();
        this.mbLinkedToGO = false;
    }

    /// <summary>
    /// Works in two phases. While not tracking it acquires a target: it picks one, requests a
    /// raycast to it, and waits across ticks for the result, and a clear ray switches it to
    /// tracking. While tracking it drops the target once it is gone, inactive or dead, and
    /// otherwise fires on the swing timer.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        // mbPowerLow is recomputed every tick from mrShotPower, so it clears as soon as the pool
        // holds one shot again; with PowerPerShot 5, a pool of 4.9 is low and 5 is not.
        bool lbBelowShotCost = this.mrShotPower < this.PowerPerShot;
        if (lbBelowShotCost)
        {
            this.mbPowerLow = true;
        }
        else
        {
            this.mbPowerLow = false;
        }
        // When not docked nothing here runs, so the target, the timers and the shot power stay as
        // they are until ARTHERDocked is set again.
        bool ARTHERDocked = this.ARTHERDocked;
        if (ARTHERDocked)
        {
            bool lbNotTracking = !this.mbTrackingAndFiringAtTarget;
            if (lbNotTracking)
            {
                // A low pool stops acquisition before any search or raycast request.
                if (this.mbPowerLow)
                {
                    return;
                }
                bool lbNoTarget = this.mTargetMob == null;
                if (lbNoTarget)
                {
                    // A new search also drops any old raycast, so the next target always gets its
                    // own line check.
                    this.SetPotentialTarget(8);
                    this.raycast = null;
                }
                else
                {
                    bool lbNoRaycast = this.raycast == null;
                    if (lbNoRaycast)
                    {
                        // The ray runs from this block to the target's block plus its offset
                        // within the block. Its result arrives later, so the following ticks poll
                        // mResult.
                        this.raycast = RaycastManager.instance.RequestRaycast(this.mnX, this.mnY, this.mnZ, Vector3.zero, this.mTargetMob.mnX, this.mTargetMob.mnY, this.mTargetMob.mnZ, this.mTargetMob.mBlockOffset);
                        // The request is told not to count a hit on its start cube.
                        this.raycast.mbHitStartCube = false;
                        this.mbTrackingAndFiringAtTarget = false;
                    }
                    else
                    {
                        // A null mResult means the raycast is still pending; nothing changes and
                        // the check repeats next tick.
                        bool lbHasRaycastResult = this.raycast.mResult != null;
                        if (lbHasRaycastResult)
                        {
                            if (!this.raycast.mResult.mbHitSomething)
                            {
                                // A clear line starts tracking with the swing timer at 1 second,
                                // so the first shot comes about a second after lock-on.
                                this.mbTrackingAndFiringAtTarget = true;
                                this.mrSwingTimer = 1f;
                            }
                            else
                            {
                                // A blocked line abandons this target, and the next tick searches
                                // again.
                                this.mbTrackingAndFiringAtTarget = false;
                                this.mTargetMob = null;
                                this.raycast = null;
                            }
                        }
                    }
                }
            }
            else
            {
                bool lbNoTarget = this.mTargetMob == null;
                if (lbNoTarget)
                {
                    // Tracking ends once the target has been cleared, for example by a kill below;
                    // the next tick then starts a fresh search.
                    this.mbTrackingAndFiringAtTarget = false;
                }
                else
                {
                    bool lbTargetInactive = !this.mTargetMob.mbActive;
                    if (lbTargetInactive)
                    {
                        this.mbTrackingAndFiringAtTarget = false;
                        this.mTargetMob = null;
                        this.raycast = null;
                    }
                    else
                    {
                        // Health is cast to int before the test, so zero counts as dead. The
                        // raycast is left set here and is cleared when the next search starts.
                        bool lbTargetDead = (int)this.mTargetMob.mnHealth <= 0;
                        if (lbTargetDead)
                        {
                            this.mbTrackingAndFiringAtTarget = false;
                            this.mTargetMob = null;
                        }
                        else
                        {
                            // The target's block is copied each tick so UnityUpdate can aim
                            // without reading the mob.
                            this.mShootX = this.mTargetMob.mnX;
                            this.mShootY = this.mTargetMob.mnY;
                            this.mShootZ = this.mTargetMob.mnZ;
                            bool lbPowerLow = this.mbPowerLow;
                            if (!lbPowerLow)
                            {
                                // The timer counts down in low-frequency thread seconds and is
                                // raised by 2 after each shot, so shots come about every 2 seconds
                                // and any overshoot carries into the next interval. Example: a
                                // timer of 0.1 with a step of 0.25 gives -0.15, then a shot, then
                                // 1.85.
                                this.mrSwingTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
                                bool lbShotDue = this.mrSwingTimer < 0f;
                                if (lbShotDue)
                                {
                                    // Each shot costs PowerPerShot from mrShotPower, starts a 0.5
                                    // second muzzle flash for UnityUpdate and resets the time
                                    // since the last shot.
                                    this.mrShotPower -= this.PowerPerShot;
                                    this.mrSwingTimer += 2f;
                                    this.mrMuzzleTimer = 0.5f;
                                    this.mrTimeSinceShoot = 0f;
                                    // TakeDamage's result is taken as the remaining health. A
                                    // value of 0 or less counts as a kill: the counters go up and
                                    // the target is cleared, so tracking ends next tick.
                                    bool lbTargetKilled = (int)this.mTargetMob.TakeDamage(33) <= 0;
                                    if (lbTargetKilled)
                                    {
                                        this.mnKills++;
                                        MobSpawnManager.AddKill();
                                        this.mTargetMob = null;
                                        this.raycast = null;
                                    }
                                    // mnShots counts every shot, whether or not it kills.
                                    this.mnShots++;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each frame it links the model once, then steers the turret and its AudioSource from the
    /// state LowFrequencyUpdate left. Volume and pitch are scaled per frame, so the fade speed
    /// depends on the frame rate.
    /// </summary>
    public override void UnityUpdate()
    {
        bool lbNotLinked = !this.mbLinkedToGO;
        if (lbNotLinked)
        {
            bool lbNoGameObject = this.mWrapper == null || !this.mWrapper.mbHasGameObject;
            if (lbNoGameObject)
            {
                return;
            }
            this.mbLinkedToGO = true;
            // Both parts are found by child name under the first wrapped game object. The flash
            // starts hidden until a shot sets mrMuzzleTimer.
            this.mTurretObject = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("Turret").gameObject;
            this.mMuzzleFlash = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("MuzzleFlash").gameObject;
            this.mMuzzleFlash.SetActive(false);
        }
        bool ARTHERDocked = this.ARTHERDocked;
        if (ARTHERDocked)
        {
            bool lbNotTracking = !this.mbTrackingAndFiringAtTarget;
            if (lbNotTracking)
            {
                // Out of tracking the sound decays by 5% a frame. The powered branch below clamps
                // it at volume 0.2 and pitch 0.75, while low power lets it keep fading toward
                // silence.
                this.mTurretObject.GetComponent<AudioSource>().volume *= 0.95f;
                this.mTurretObject.GetComponent<AudioSource>().pitch *= 0.95f;
                bool mbPowerLow = this.mbPowerLow;
                if (mbPowerLow)
                {
                    // With low power the turret is eased each frame toward the world-space
                    // forward-and-down direction.
                    this.mTurretObject.transform.forward += (Vector3.forward + Vector3.down - this.mTurretObject.transform.forward) * Time.deltaTime;
                }
                else
                {
                    // For five seconds after a shot the idle turret spins one degree per frame
                    // about its Y axis; after that it eases back toward world forward.
                    bool lbShotLongAgo = this.mrTimeSinceShoot > 5f;
                    if (lbShotLongAgo)
                    {
                        this.mTurretObject.transform.forward += (Vector3.forward - this.mTurretObject.transform.forward) * Time.deltaTime;
                    }
                    else
                    {
                        this.mTurretObject.transform.Rotate(0f, 1f, 0f);
                    }
                    bool lbVolumeBelowFloor = this.mTurretObject.GetComponent<AudioSource>().volume < 0.2f;
                    if (lbVolumeBelowFloor)
                    {
                        this.mTurretObject.GetComponent<AudioSource>().volume = 0.2f;
                    }
                    bool lbPitchBelowFloor = this.mTurretObject.GetComponent<AudioSource>().pitch < 0.75f;
                    if (lbPitchBelowFloor)
                    {
                        this.mTurretObject.GetComponent<AudioSource>().pitch = 0.75f;
                    }
                }
            }
            else
            {
                bool lbPowerLow = this.mbPowerLow;
                if (lbPowerLow)
                {
                    // A tracking turret with low power fades its sound by 2.5% a frame and holds
                    // its aim.
                    this.mTurretObject.GetComponent<AudioSource>().volume *= 0.975f;
                    this.mTurretObject.GetComponent<AudioSource>().pitch *= 0.975f;
                }
                else
                {
                    Vector3 lTargetToTurret;
                    // Block coordinates are longs offset by WorldScript.mDefaultOffset.
                    // Subtracting that offset gives float scene coordinates, and the added 0.5
                    // aims at the target block's centre.
                    float mShootX = (float)(this.mShootX - WorldScript.mDefaultOffset);
                    float mShootY = (float)(this.mShootY - WorldScript.mDefaultOffset);
                    float mShootZ = (float)(this.mShootZ - WorldScript.mDefaultOffset);
                    mShootX += 0.5f;
                    mShootY += 0.5f;
                    mShootZ += 0.5f;
                    lTargetToTurret.x = (float)(this.mnX - WorldScript.mDefaultOffset) - mShootX;
                    lTargetToTurret.y = (float)(this.mnY - WorldScript.mDefaultOffset) - mShootY;
                    lTargetToTurret.z = (float)(this.mnZ - WorldScript.mDefaultOffset) - mShootZ;
                    // The turret's forward is moved by this difference scaled by deltaTime. Volume
                    // and pitch both follow the difference's length divided by 250, so a length of
                    // 125 gives 0.5 for each.
                    Vector3 lAimDifference = this.mTurretObject.transform.forward - lTargetToTurret;
                    this.mTurretObject.transform.forward += lAimDifference * Time.deltaTime;
                    this.mTurretObject.GetComponent<AudioSource>().volume = lAimDifference.magnitude / 250f;
                    this.mTurretObject.GetComponent<AudioSource>().pitch = lAimDifference.magnitude / 250f;
                }
            }
            // The time since the last shot only advances while docked; the idle sweep above uses
            // it.
            this.mrTimeSinceShoot += Time.deltaTime;
            // The flash shows while mrMuzzleTimer is positive and hides in the frame the timer
            // reaches zero, about 0.5 seconds after a shot set it.
            bool lbFlashOn = this.mrMuzzleTimer > 0f;
            if (lbFlashOn)
            {
                this.mrMuzzleTimer -= Time.deltaTime;
                this.mMuzzleFlash.SetActive(true);
                bool lbFlashEnded = this.mrMuzzleTimer <= 0f;
                if (lbFlashEnded)
                {
                    this.mMuzzleFlash.SetActive(false);
                }
            }
        }
        else
        {
            // Undocked, the turret eases back to its block's facing, hides the flash and mutes its
            // sound.
            Vector3 lBlockForward = SegmentCustomRenderer.GetRotationQuaternion(this.mFlags) * Vector3.forward;
            this.mTurretObject.transform.forward += (lBlockForward - this.mTurretObject.transform.forward) * Time.deltaTime;
            this.mMuzzleFlash.SetActive(false);
            this.mTurretObject.GetComponent<AudioSource>().volume = 0f;
            this.mTurretObject.GetComponent<AudioSource>().pitch = 0f;
        }
    }

    /// <summary>
    /// Runs up to lnMaxSearches scans with a growing range and stops at the first hit. With 8
    /// scans and range 64 the limits are 8, 16, 24 and so on up to 64, never below 8.
    /// </summary>
    private void SetPotentialTarget(int lnMaxSearches)
    {
        float num = 0f;
        int i = 0;
        for (;;)
        {
            bool lbSearchesDone = i >= lnMaxSearches;
            if (lbSearchesDone)
            {
                break;
            }
            float lrSearchRange = this.mrRange * (float)(i + 1) / (float)lnMaxSearches;
            bool lbBelowMinRange = lrSearchRange < 8f;
            if (lbBelowMinRange)
            {
                lrSearchRange = 8f;
            }
            this.SearchForTarget(lrSearchRange);
            // The loop ends at the first search that sets mTargetMob, so it relies on mTargetMob
            // being null on entry, as LowFrequencyUpdate ensures.
            bool lbFoundTarget = this.mTargetMob != null;
            if (lbFoundTarget)
            {
                break;
            }
            i++;
        }
    }

    /// <summary>
    /// Scans a random slice of at most 31 entries of the active mob list, not the whole list. It
    /// keeps the last hostile mob in range within that slice, overwriting any earlier match.
    /// </summary>
    private void SearchForTarget(float lrRange)
    {
        int count = MobManager.instance.mActiveMobs.Count;
        bool lbNoMobs = count == 0;
        if (!lbNoMobs)
        {
            // The start is drawn from 0 up to count - 32, not inclusive, so a slice usually fits;
            // with fewer than 33 mobs the start is always 0. Example: 100 mobs give a start of 0
            // to 67.
            int lnMaxStart = count - 32;
            bool lbMaxStartBelowOne = lnMaxStart < 1;
            if (lbMaxStartBelowOne)
            {
                lnMaxStart = 1;
            }
            int lnWindowStart = this.rand.Next(0, lnMaxStart);
            bool lbStartNegative = lnWindowStart < 0;
            if (lbStartNegative)
            {
                lnWindowStart = 0;
            }
            // The slice length is 0 to 31 and is cut at the end of the list; a length of 0 scans
            // nothing this pass. Example: with 10 mobs, start 0 and length 20 scan entries 0 to 9.
            int lnWindowEnd = lnWindowStart + this.rand.Next(0, 32);
            bool lbEndPastCount = lnWindowEnd >= count;
            if (lbEndPastCount)
            {
                lnWindowEnd = count;
            }
            for (int lnMobIndex = lnWindowStart; lnMobIndex < lnWindowEnd; lnMobIndex++)
            {
                MobEntity mobEntity = MobManager.instance.mActiveMobs[lnMobIndex];
                bool lbMobExists = mobEntity != null;
                if (lbMobExists)
                {
                    bool lbNotHostile = !mobEntity.mbHostile;
                    if (!lbNotHostile)
                    {
                        // Only mobs with negative health are skipped here.
                        bool lbHealthNegative = (int)mobEntity.mnHealth < 0;
                        if (!lbHealthNegative)
                        {
                            bool lbCheckRange = true;
                            if (lbCheckRange)
                            {
                                Vector3 lMobOffset = default(Vector3);
                                // The distance is a straight line in blocks, measured between
                                // block coordinates.
                                lMobOffset.x = mobEntity.mnX - this.mnX;
                                lMobOffset.y = mobEntity.mnY - this.mnY;
                                lMobOffset.z = mobEntity.mnZ - this.mnZ;
                                bool lbInRange = lMobOffset.magnitude < lrRange;
                                if (lbInRange)
                                {
                                    this.mTargetMob = mobEntity;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public override void OnUpdateRotation(byte newFlags)
    {
        base.OnUpdateRotation(newFlags);
        // The new flags are stored and the facing vector is rebuilt from them.
        this.mFlags = newFlags;
        this.mForwards = SegmentCustomRenderer.GetRotationQuaternion(this.mFlags) * Vector3.forward;
        this.mForwards.Normalize();
    }

    public float GetRemainingPowerCapacity()
    {
        return this.mrMaxPower - this.mrCurrentPower;
    }

    /// <summary>
    /// Reports 100 as the most this turret takes in one delivery.
    /// </summary>
    public float GetMaximumDeliveryRate()
    {
        return 100f;
    }

    public float GetMaxPower()
    {
        return this.mrMaxPower;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        return true;
    }

    public bool DeliverPower(float amount)
    {
        // Power is accepted all or nothing, so an amount above the remaining capacity is refused
        // whole. Example: with 120 of 150 stored, a delivery of 40 is refused and one of 30 is
        // accepted.
        bool lbExceedsCapacity = amount > this.GetRemainingPowerCapacity();
        bool result;
        if (lbExceedsCapacity)
        {
            result = false;
        }
        else
        {
            this.mrCurrentPower += amount;
            base.MarkDirtyDelayed();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Shows the turret in a holobase as the plain preview cube.
    /// </summary>
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
        holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
        return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
    }

    public const float mrMaxShotPower = 10f;

    public bool Active;

    public float mrCurrentPower;

    /// <summary>
    /// The pool each shot spends PowerPerShot from; mbPowerLow is set whenever it holds less than
    /// one shot.
    /// </summary>
    public float mrShotPower;

    public float mrNormalisedPower;

    public float mrPowerSpareCapacity;

    public bool ARTHERDocked;

    private MobEntity mTargetMob;

    private RaycastRequest raycast;

    private System.Random rand;

    private float mrTimeSinceShoot;

    /// <summary>
    /// Seconds until the next shot while tracking.
    /// </summary>
    private float mrSwingTimer;

    /// <summary>
    /// Seconds the muzzle flash stays visible; LowFrequencyUpdate sets it and UnityUpdate counts it
    /// down.
    /// </summary>
    private float mrMuzzleTimer;

    public bool mbTrackingAndFiringAtTarget;

    public float mrMaxPower = 150f;

    public bool mbPowerLow;

    /// <summary>
    /// The target's block, copied each tick while tracking for UnityUpdate to aim at.
    /// </summary>
    private long mShootX;

    private long mShootY;

    private long mShootZ;

    public float PowerPerShot = 5f;

    private Vector3 mForwards;

    public int mnShots;

    public int mnKills;

    /// <summary>
    /// The outer radius in blocks of the widening target search.
    /// </summary>
    private float mrRange = 64f;

    /// <summary>
    /// Set once the model parts are found and cleared when the game object is dropped.
    /// </summary>
    private bool mbLinkedToGO;

    public GameObject mTurretObject;

    public GameObject mMuzzleFlash;
}
