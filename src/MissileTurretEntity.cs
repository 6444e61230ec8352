/*
 * Runs a powered missile turret: a low-frequency update reloads missiles from adjacent storage
 * hoppers, searches active mobs for a target, confirms line of sight with a raycast, fires, and
 * applies damage after a distance-based flight delay. UnityUpdate, on the main thread, binds the
 * spawned model, shows the loaded missile, turns the launcher and plays the visual launch. The two
 * updates share state through fields such as Target, mVectorToTarget, mnLoadedMissileID,
 * mnRequestMissileFire and mbNoMissilesLoaded. Write and Read persist slots, power and timers, and
 * the network update adds a one-off shot record that clients replay after a one-second delay.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
public class MissileTurretEntity : MachineEntity, PowerConsumerInterface
{
    private bool mbLinkedToGO = false;
    /// <summary>
    /// Number of missile slots, set from the tier value in the constructor; a value outside 0 to 4
    /// leaves it at 0, so the turret has no slots.
    /// </summary>
    private int mnMaxMissiles;
    private System.Random mRand;
    /// <summary>
    /// One entry per slot holding a missile item ID, with 0 meaning empty; the length always equals
    /// mnMaxMissiles.
    /// </summary>
    public int[] maStoredMissiles;
    private Animation mAnim;
    /// <summary>
    /// Set to 1 when a network update carries a shot and counted down in UnityUpdate; while it is
    /// positive, Read keeps slot 0 as the shot set it.
    /// </summary>
    public float mrClientShotDelayTimer = 0f;
    /// <summary>
    /// On the server, the ID of the missile just fired, sent once by WriteNetworkUpdate and then
    /// cleared; on a client, the ID received with the shot.
    /// </summary>
    private int mnClientPreviousMissileID = 0;
    private GameObject Turret;
    /// <summary>
    /// Three launcher child objects; index 0, 1 and 2 go with missile IDs 3500, 3501 and 3502, and
    /// the same index is passed as the visual type when firing.
    /// </summary>
    private GameObject[] MissileGFX;
    private float ShootEffectTimer;
    private int mnUnityUpdates = 0;
    /// <summary>
    /// Idle spin speed in degrees per second and the time left to spin; see the idle branch of
    /// UnityUpdate.
    /// </summary>
    float mrSpinRate;
    float mrSpinTimer;
    public MobEntity Target;
    private int mnLFUpdates;
    /// <summary>
    /// Countdown before the next shot at the current Target: 5 to 6 seconds after a target is
    /// picked, and 1 second between shots while missiles remain.
    /// </summary>
    float SwingTimer;
    /// <summary>
    /// Flight time of the missile in the air; while above 0 a hit is pending and damage is applied
    /// when it reaches 0.
    /// </summary>
    float DamageDelay;
    /// <summary>
    /// Offset from a point one cube above the turret to the target, used to aim the launcher model.
    /// </summary>
    Vector3 mVectorToTarget;
    float mrMaxRange = 256;
    float mrMinRange = 64;
    float mrActivePower = 1f;
    /// <summary>
    /// Seconds spent below mrActivePower; over 1 second, UnityUpdate parks the launcher in its
    /// default pose.
    /// </summary>
    float mrLowPowerTime = 0;
    /// <summary>
    /// A non-zero X marks a pending shot: on the server it waits to be sent, on a client it waits
    /// to be replayed. An X of 0 counts as no shot.
    /// </summary>
    public long mShootTargetX;
    public long mShootTargetY;
    public long mShootTargetZ;
    /// <summary>
    /// -1 when no launch is pending; otherwise the slot index just fired, which UnityUpdate on the
    /// server turns into a visual launch and resets.
    /// </summary>
    int mnRequestMissileFire = -1;
    /// <summary>
    /// A mob picked by the search but not yet confirmed by the line-of-sight raycast; it never
    /// coexists with Target.
    /// </summary>
    MobEntity PotentialTarget;
    public int mnTargetHealthLeft = -1;
    RaycastRequest mRayCast;
    float mrSearchDelay = 0;
    /// <summary>
    /// Up to six hoppers, one per face; only the first mnNumValidAttachedHoppers entries are
    /// current after UpdateAttachedHoppers.
    /// </summary>
    StorageHopper[] maAttachedHoppers;
    public int mnNumValidAttachedHoppers = 0;
    /// <summary>
    /// Hopper cubes next to the turret that failed the last usability check, including those with
    /// no fetched entity.
    /// </summary>
    public int mnNumInvalidAttachedHoppers = 0;
    public int mnNextMissileDamage = 0;
    public int mnLoadedMissileCount = 0;
    /// <summary>
    /// Reload countdown in seconds; set to 15 after a load that leaves room, or after the last
    /// missile is fired.
    /// </summary>
    public float mrLoadTimer;
    public bool mbNoMissilesLoaded = false;
    /// <summary>
    /// Stored power, filled by DeliverPower up to mrMaxPower; each targeting tick on a held target
    /// spends mrActivePower.
    /// </summary>
    public float mrCurrentPower = 0f;
    public float mrMaxPower = 100f;
    public float mrMaxTransferRate = 512f;
    /// <summary>
    /// ID of the missile shown in the launcher; 0 after a load attempt that found none, -1 right
    /// after a launch.
    /// </summary>
    int mnLoadedMissileID;
    public MissileTurretEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue)
    : base(eSegmentEntity.MissileTurret, SpawnableObjectEnum.MissileTurret_T1, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
        // Tier value to slot count: 0 gives 1, 1 gives 2, 2 gives 3, 3 gives 4 and 4 gives 16.
        if (lValue == 4)
            mnMaxMissiles = 16;
        if (lValue == 3)
            mnMaxMissiles = 4;
        if (lValue == 2)
            mnMaxMissiles = 3;
        if (lValue == 1)
            mnMaxMissiles = 2;
        if (lValue == 0)
            mnMaxMissiles = 1;

        maStoredMissiles = new int[mnMaxMissiles];
        mnRequestMissileFire = -1;
        mRand = new System.Random();
        // Six entries, one for each neighbouring face checked by UpdateAttachedHoppers.
        maAttachedHoppers = new StorageHopper[6];
    }
    public override void DropGameObject()
    {
        base.DropGameObject();
        // Clearing the link makes UnityUpdate bind the model again once a new one is spawned.
        mbLinkedToGO = false;
    }



    public override bool ShouldSave()
    {
        return true;
    }
    public override void Write(System.IO.BinaryWriter writer)
    {
        // Layout: slot count, each slot ID, power, load timer, swing timer, then four zero floats
        // that Read consumes and ignores.
        writer.Write(mnMaxMissiles);
        for (int x = 0; x < mnMaxMissiles; x++)
            writer.Write(maStoredMissiles[x]);
        writer.Write(mrCurrentPower);
        writer.Write(mrLoadTimer);
        writer.Write(SwingTimer);
        float _X = 0;
        writer.Write(_X);
        writer.Write(_X);
        writer.Write(_X);
        writer.Write(_X);

    }
    public override void Read(System.IO.BinaryReader reader, int entityVersion)
    {


        // A negative count is rejected before any slot is read, so the stream is never walked with
        // a bad length.
        int lnStoredCount = reader.ReadInt32();
        if (lnStoredCount < 0)
            throw new System.IO.InvalidDataException("Missile turret stored missile count was " + lnStoredCount);

        // The array is sized from this turret's own tier, not the stored count; for example a
        // stored count of 4 with two slots keeps entries 0 and 1 and reads past entries 2 and 3.
        maStoredMissiles = new int[mnMaxMissiles];
        // While a client shot is pending, the incoming slot values are read and discarded. Slot 0
        // keeps the missile being fired, as the shot block set it, so the launch still shows it.
        if (mrClientShotDelayTimer > 0)
        {
            for (int x = 0; x < lnStoredCount; x++)
            {
                int _temp = reader.ReadInt32();
            }
            if (maStoredMissiles.Length > 0)
                maStoredMissiles[0] = mnClientPreviousMissileID;
        }
        else
        {
            for (int x = 0; x < lnStoredCount; x++)
            {

                int lnMissile = reader.ReadInt32();
                if (x < mnMaxMissiles)
                    maStoredMissiles[x] = lnMissile;
            }
        }
        // Slot 0 decides the next damage; an empty slot has ID 0, which GetDamageFromMissile maps
        // to -1.
        int lnFirstMissile = maStoredMissiles.Length > 0 ? maStoredMissiles[0] : 0;
        mnLoadedMissileID = lnFirstMissile;
        mnNextMissileDamage = GetDamageFromMissile(lnFirstMissile);
        mrCurrentPower = reader.ReadSingle();
        mrLoadTimer = reader.ReadSingle();
        SwingTimer = reader.ReadSingle();
        // The four padding floats written by Write are read only to keep the stream in step.
        float _X = reader.ReadSingle();
        _X = reader.ReadSingle();
        _X = reader.ReadSingle();
        _X = reader.ReadSingle();
    }

    public override void ReadNetworkUpdate(System.IO.BinaryReader reader)
    {
        // The full entity state comes first, then a flag saying whether a shot record follows.
        Read(reader, GetVersion());
        bool somethingToDo = reader.ReadBoolean();
        if (somethingToDo)
        {
            mShootTargetX = reader.ReadInt64();
            mShootTargetY = reader.ReadInt64();
            mShootTargetZ = reader.ReadInt64();
            mnClientPreviousMissileID = reader.ReadInt32();
            mnLoadedMissileID = mnClientPreviousMissileID;
            // The shot is replayed one second later by UnityUpdate, when the timer drops below
            // zero.
            mrClientShotDelayTimer = 1f;
            Vector3 temp = Vector3.zero;
            temp.x = mShootTargetX - mnX;
            // The minus one matches the server's aim offset of one cube above the turret.
            temp.y = mShootTargetY - mnY - 1f;
            temp.z = mShootTargetZ - mnZ;
            mVectorToTarget = temp;
            if (maStoredMissiles.Length > 0)
                maStoredMissiles[0] = mnClientPreviousMissileID;
        }
        // The loaded count and mbNoMissilesLoaded are rebuilt from the slots just read.
        CountLoadedMissiles();
    }

    public override void WriteNetworkUpdate(System.IO.BinaryWriter writer)
    {
        Write(writer);
        // Clearing X and the ID after writing sends each shot to clients only once.
        if (mShootTargetX != 0)
        {
            writer.Write(true);
            writer.Write(mShootTargetX);
            writer.Write(mShootTargetY);
            writer.Write(mShootTargetZ);
            writer.Write(mnClientPreviousMissileID);
            mShootTargetX = 0;
            mnClientPreviousMissileID = 0;
        }
        else
        {
            writer.Write(false);
        }
    }

    //We don't serialise our game object, so we need to remember to remove the remembered refreence to it
    public override void UnitySuspended()
    {
        // Drops the references to the old model so the next UnityUpdate finds the parts again.
        mbLinkedToGO = false;
        Turret = null;
        MissileGFX = null;
    }

    public override void SpawnGameObject()
    {
        // Tier value 0 to 4 picks the matching turret model before the base class spawns it.
        if (mValue == 4)
            mObjectType = (SpawnableObjectEnum.MissileTurret_T5);
        if (mValue == 3)
            mObjectType = (SpawnableObjectEnum.MissileTurret_T4);
        if (mValue == 2)
            mObjectType = (SpawnableObjectEnum.MissileTurret_T3);
        if (mValue == 1)
            mObjectType = (SpawnableObjectEnum.MissileTurret_T2);
        if (mValue == 0)
            mObjectType = (SpawnableObjectEnum.MissileTurret_T1);
        base.SpawnGameObject();

    }


    public override void UnityUpdate()
    {

        mnUnityUpdates++;
        // Until bound, each frame only tries to find the spawned model; the frame that binds it
        // returns without aiming or firing.
        if (mbLinkedToGO == false)
        {
            if (mWrapper == null)
            {
                return;
            }

            if (mWrapper.mGameObjectList == null)
            {
                return;

            }
            if (mWrapper.mGameObjectList.Count == 0)
            {
                return;
            }
            if (mWrapper.mGameObjectList[0].gameObject == null)
            {
                Debug.LogError("Missile missing game object #0 (GO)?");
            }
            Turret = mWrapper.mGameObjectList[0].gameObject.transform.Search("Missile Launcher Swivel").gameObject;


            MissileGFX = new GameObject[3];
            MissileGFX[0] = mWrapper.mGameObjectList[0].gameObject.transform.Search("Basic Missile").gameObject;
            MissileGFX[1] = mWrapper.mGameObjectList[0].gameObject.transform.Search("Armour Missile").gameObject;
            MissileGFX[2] = mWrapper.mGameObjectList[0].gameObject.transform.Search("Imbued Missile").gameObject;

            // All three missile models start hidden; the loaded one is shown from the next frame.
            MissileGFX[0].SetActive(false);
            MissileGFX[1].SetActive(false);
            MissileGFX[2].SetActive(false);

            mAnim = mWrapper.mGameObjectList[0].gameObject.GetComponent<Animation>();


            mbLinkedToGO = true;
            mnRequestMissileFire = -1;
            return;
        }

        if (mbNoMissilesLoaded == true)
        {
            mAnim.CrossFade("MoveToUnLoaded");

            // Only IDs 3500 to 3502 have a model, so 0 or -1 changes no visibility.
            if (mnLoadedMissileID == 3500)
                MissileGFX[0].SetActive(false);
            if (mnLoadedMissileID == 3501)
                MissileGFX[1].SetActive(false);
            if (mnLoadedMissileID == 3502)
                MissileGFX[2].SetActive(false);


        }
        else
        {
            mAnim.CrossFade("MoveToLoaded");
            if (mnLoadedMissileID == 3500)
                MissileGFX[0].SetActive(true);
            if (mnLoadedMissileID == 3501)
                MissileGFX[1].SetActive(true);
            if (mnLoadedMissileID == 3502)
                MissileGFX[2].SetActive(true);

        }

        // Power issues are tracked by a seperate timer
        if (mrCurrentPower < mrActivePower)
        {
            // Under power the time grows; with power it halves each frame, for example 2.0 then
            // 1.0 then 0.5, so brief dips do not park the launcher.
            mrLowPowerTime += Time.deltaTime;
        }
        else
        {
            mrLowPowerTime = mrLowPowerTime * 0.5f;
        }

        bool bDefaultPos = false;
        // With no shot and no target, an empty launcher goes to its default pose; a loaded idle
        // one keeps spinning instead.
        if (mShootTargetX == 0 && Target == null)
        {
            if (mbNoMissilesLoaded == true)
                bDefaultPos = true;
        }
          
        if (mrLowPowerTime > 1f)
        {
            bDefaultPos = true;
        }

        if (CentralPowerHub.Destroyed == true)
        {
            bDefaultPos = true;          
        }

        if (bDefaultPos == true)
        {
            // Eases the launcher toward world forward by a fraction deltaTime of the gap each
            // frame.
            Turret.transform.forward += (Vector3.forward - Turret.transform.forward) * Time.deltaTime;

        }
        else
        {
            bool bSpin = false;
            if (Target != null)
                bSpin = true;

            if (PotentialTarget != null)
                bSpin = true;

            if (mrClientShotDelayTimer > 0)
                bSpin = true;

            if (bSpin == false)
            {
                // Spins while the timer is positive, then holds until it falls below -3, a
                // 3-second pause, before picking a new rate of -48 to 47 degrees per second and a
                // spin of 1 to 9 seconds.
                mrSpinTimer -= Time.deltaTime;
                if (mrSpinTimer > 0)
                    Turret.transform.Rotate(0, mrSpinRate * Time.deltaTime, 0);

                if (mrSpinTimer < -3f)
                {
                    mrSpinRate = UnityEngine.Random.Range(-48, 48);
                    mrSpinTimer = UnityEngine.Random.Range(1, 10);
                }
            }
            else
            {
                // Aim is flattened to the horizontal plane and eased by deltaTime / 60, so turning
                // toward a target is slow.
                Vector3 vForward = mVectorToTarget;
               vForward.y = 0;
                Turret.transform.forward += (vForward - Turret.transform.forward) * Time.deltaTime / 60f;
                
            }
        }



        //***************************  The Serverside has validated information

        if (WorldScript.mbIsServer == true)
        {
            if (mnRequestMissileFire != -1)
            {
                // If we lost our target but the missile is in the air, abort
                if (Target == null)
                {
                    // Ok, we want to shoot, but we have no target, so we fail.
                    // That's ok, we can keep the missile.
                }
                else
                {
                    // Maps the loaded missile ID to its model slot and visual type.
                    int lnSlot = -1;

                    if (mnLoadedMissileID == 3500)
                        lnSlot = 0;
                    if (mnLoadedMissileID == 3501)
                        lnSlot = 1;
                    if (mnLoadedMissileID == 3502)
                        lnSlot = 2;

                    // Launch starts at the shown missile's position and heading toward the
                    // target's current cube.
                    MissileEffectManager.instance.FireMissile(MissileGFX[lnSlot].transform.position,
                            Target.mnX, Target.mnY, Target.mnZ, MissileGFX[lnSlot].transform.forward, mnNextMissileDamage, (MissileEffectManager.eVisualType)(lnSlot));




                    MissileGFX[lnSlot].SetActive(false);

                    mbNoMissilesLoaded = true;
                    mnLoadedMissileID = -1;
                }
                // The request is cleared whether or not a launch was shown, so each shot is
                // handled once.
                mnRequestMissileFire = -1;
            }
        }
        else
        {
            // Client side


            if (mShootTargetX != 0)
            {
                // Replays the shot sent by the server once its one-second delay runs out.
                mrClientShotDelayTimer -= Time.deltaTime;

                if (mrClientShotDelayTimer < 0)
                {
                    //Shoot a rocket!
                    // It needs it's damage value set.
                    int lnSlot = -1;

                    if (mnLoadedMissileID == 3500)
                        lnSlot = 0;
                    if (mnLoadedMissileID == 3501)
                        lnSlot = 1;
                    if (mnLoadedMissileID == 3502)
                        lnSlot = 2;

                    MissileEffectManager.instance.FireMissile(MissileGFX[lnSlot].transform.position,
                            mShootTargetX, mShootTargetY, mShootTargetZ, MissileGFX[lnSlot].transform.forward, mnNextMissileDamage, (MissileEffectManager.eVisualType)(lnSlot));

                    MissileGFX[lnSlot].SetActive(false);
                    // Clearing X ends the replay, and the count is rebuilt from the slots that
                    // Read already updated.
                    mShootTargetX = 0;
                    mbNoMissilesLoaded = true;
                    mnLoadedMissileID = -1;
                    CountLoadedMissiles();
                }
            }

        }

    }

    private void UpdateAttachedHoppers(bool lbInput)
    {
        // lbInput true checks hoppers the turret could put into, false checks hoppers it could
        // take from.
        int lnID = 0;
        mnNumInvalidAttachedHoppers = 0;
        for (int a = 0; a < 6; a++)
        {
            long lnX = mnX;
            long lnY = mnY;
            long lnZ = mnZ;
            if (a == 0)
                lnX -= 1;
            if (a == 1)
                lnX += 1;
            if (a == 2)
                lnY -= 1;
            if (a == 3)
                lnY += 1;
            if (a == 4)
                lnZ -= 1;
            if (a == 5)
                lnZ += 1;
            Segment lSegment = AttemptGetSegment(lnX, lnY, lnZ);
            if (lSegment != null)
            {
                ushort lType = lSegment.GetCube(lnX, lnY, lnZ);
                if (lType == eCubeTypes.StorageHopper) // 505 is the storage hopper cube
                {
                    // Each hopper cube counts as invalid first and is taken back off the count
                    // once it passes every check.
                    mnNumInvalidAttachedHoppers++;
                    StorageHopper lHopper = lSegment.FetchEntity(eSegmentEntity.StorageHopper, lnX, lnY, lnZ) as StorageHopper;
                    if (lHopper != null)
                    {
                        // Skipped hoppers: locked ones, add-only when taking, remove-only when
                        // putting, full ones when putting and empty ones when taking.
                        if (lHopper.mPermissions == StorageHopper.ePermissions.Locked)
                            continue;
                        if ((lbInput == false) && (lHopper.mPermissions == StorageHopper.ePermissions.AddOnly))
                            continue;
                        if ((lbInput == true) && (lHopper.mPermissions == StorageHopper.ePermissions.RemoveOnly))
                            continue;
                        if ((lbInput == true) && (lHopper.mnStorageFree <= 0))
                            continue;

                        if ((lbInput == false) && (lHopper.mnStorageUsed == 0))
                            continue;

                        maAttachedHoppers[lnID] = lHopper;
                        mnNumInvalidAttachedHoppers--;
                        lnID++;
                    }
                }
            }
        }
        mnNumValidAttachedHoppers = lnID;
    }

    public override void OnDelete()
    {
        // lose our missiles
        for (int a = 0; a < mnMaxMissiles; a++)
        {
            // Each non-empty slot is dropped as an item at the turret's position and cleared
            // before the base removal.
            if (maStoredMissiles[a] != 0)
            {
                ItemBase lMissile;
                lMissile = ItemManager.SpawnItem(maStoredMissiles[a]);
                ItemManager.instance.DropItem(lMissile, mnX, mnY, mnZ, Vector3.zero);
                maStoredMissiles[a] = 0;
            }
        }

        base.OnDelete();
    }

    int RemoveMissileFromHopper(int lnSearch)
    {
        // Takes one missile of the given ID from the first hopper that holds it, in face order,
        // and returns that ID, or 0 if none had it.
        for (int a = 0; a < mnNumValidAttachedHoppers; a++)
        {
            if (maAttachedHoppers[a].CountHowManyOfItem(lnSearch) > 0)
            {
                maAttachedHoppers[a].RemoveInventoryItem(lnSearch, 1);
                return lnSearch;
            }
        }

        return 0;

    }

    void LoadMissile()
    {
        // The reload timer is counted here too, so a load is only tried once it is below zero.
        mrLoadTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (mrLoadTimer < 0)
        {
            UpdateAttachedHoppers(false);
            if (mnNumValidAttachedHoppers == 0)
                return;



            int lnLoadingMissile = 0;
            // Reset first so a failed attempt leaves the launcher showing no missile.
            mnLoadedMissileID = 0;
            // One missile per call, preferring ID 3500, then 3501, then 3502.
            if (lnLoadingMissile == 0)
                lnLoadingMissile = RemoveMissileFromHopper(3500);
            if (lnLoadingMissile == 0)
                lnLoadingMissile = RemoveMissileFromHopper(3501);
            if (lnLoadingMissile == 0)
                lnLoadingMissile = RemoveMissileFromHopper(3502);

            if (lnLoadingMissile == 0)
                return; // Go abort, we didn't have any missiles


            for (int a = 0; a < mnMaxMissiles; a++)
            {

                if (maStoredMissiles[a] == 0)
                {
                    maStoredMissiles[a] = lnLoadingMissile;
                    mnNextMissileDamage = GetDamageFromMissile(lnLoadingMissile);
                    mnLoadedMissileID = lnLoadingMissile;
                    CountLoadedMissiles();
                    // The 15-second timer only restarts while slots remain; a full turret stops
                    // calling this until a shot empties one.
                    if (mnLoadedMissileCount < mnMaxMissiles)
                        mrLoadTimer = 15f;

                    // Sends the new slot contents to clients at once.
                    RequestImmediateNetworkUpdate();

                    return;
                }
            }
            Debug.LogError("Error, tried to load missile, but there's no slot to load it into");
        }
    }

    private void CountLoadedMissiles()
    {
        // mbNoMissilesLoaded is always derived here from the slots, never set apart from this
        // count except right after a launch.
        int lnCount = 0;
        for (int i = 0; i < mnMaxMissiles; i++)
        {
            if (maStoredMissiles[i] != 0)
                lnCount++;

        }

        mnLoadedMissileCount = lnCount;
        if (mnLoadedMissileCount == 0)
            mbNoMissilesLoaded = true;
        else
            mbNoMissilesLoaded = false;
    }
    public override void LowFrequencyUpdate()
    {

        // With the hub destroyed, targets and any pending launch are dropped and nothing else
        // runs.
        if (CentralPowerHub.Destroyed == true)
        {
            PotentialTarget = null;
            Target = null;
            mnRequestMissileFire = -1;
            CountLoadedMissiles();
            return;
        }
        if (mrCurrentPower < mrActivePower)
        {
            mrLowPowerTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
        }
        else
        {
            // Reset to zero here, unlike the halving in UnityUpdate.
            mrLowPowerTime = 0;
        }


        // A hit is pending only while the turret holds its target.
        bool lbHitPending = Target != null && DamageDelay > 0;
        // A hit in flight goes on to land, and a loaded missile goes on being aimed and fired, while
        // the reload runs; LoadMissile then counts the timer.
        if (mrLoadTimer > 0 && !lbHitPending && mnLoadedMissileCount == 0)
        {
            // An empty turret with nothing pending only waits out its reload.
            mrLoadTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
            return;
        }


        CountLoadedMissiles();
        // A reload is tried while a slot is empty; targeting goes on once a missile is loaded or
        // a hit is pending on the target.
        if (mnLoadedMissileCount < mnMaxMissiles)
        {
            // A reload is tried while any slot is empty; an empty turret with no pending hit stops
            // after that.
            LoadMissile();
            if (mbNoMissilesLoaded && !lbHitPending)
                return;
        }

        // An empty turret with no pending hit lets go of both targets.
        if (mbNoMissilesLoaded == true && !lbHitPending)
        {
            PotentialTarget = null;
            Target = null;
            return;
        }

        if (WorldScript.mbIsServer == false)
        {
            // Clients only count the swing timer while a shot is pending, and drop the shot if no
            // model is bound; all targeting is left to the server.
            if (mShootTargetX != 0)
            {
                if (mbLinkedToGO == false)
                {
                    mShootTargetX = 0;
                }
                else
                {
                    SwingTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
                }
            }
            return;
        
        }
        if (PotentialTarget != null)
        {

            if (Target != null)
                Debug.LogError("Error, missile turret had both potential and actual target!");

            // Line of sight takes at least two ticks: the first requests a raycast from one cube
            // above the turret, later ticks return until its result arrives.
            if (mRayCast == null)
            {
                mRayCast = RaycastManager.instance.RequestRaycast(mnX, mnY + 1, mnZ, Vector3.zero,
                        PotentialTarget.mnX, PotentialTarget.mnY, PotentialTarget.mnZ, Vector3.zero);

                mRayCast.mbHitStartCube = false;
                return;
            }

            if (mRayCast.mResult == null)
                return;


            // Releases the lock taken when the wasp was picked, so the mob can be chosen by a
            // search again.
            if (PotentialTarget is TD_WaspMob)
                (PotentialTarget as TD_WaspMob).mnRaycastLock--;
            // A clear line confirms the target; a blocked one drops it and the search runs again
            // later.
            if (mRayCast.mResult.mbHitSomething == false)
            {
                Target = PotentialTarget;
                PotentialTarget = null;
                mRayCast = null;
            }
            else
            {
                PotentialTarget = null;
                mRayCast = null;
            }

            return;
        }

        mrSearchDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (Target == null && mrSearchDelay <= 0)
        {
            // With more than 5 mobs, scanning starts at a random index and runs to the end, so at
            // least the last 5 are checked; for 20 mobs the start is 0 to 15.
            int lnMax = MobManager.instance.mActiveMobs.Count;
            int lnStart = 0;
            if (lnMax > 5)
                lnStart = mRand.Next(0, lnMax - 4);

            for (int i = lnStart; i < lnMax; i++)
            {
                MobEntity MOB = MobManager.instance.mActiveMobs[i];
                if (MOB != null)
                {
                    bool want = false;
                    int MobEvilThreshold = 10000;



                    // Loaded damage equal to missile 3500's needs mobs with at least 10000 health;
                    // any other damage needs 300000.
                    if (mnNextMissileDamage == GetDamageFromMissile(3500))
                        MobEvilThreshold = 10000;
                    else
                        MobEvilThreshold = 300000; // 100 quads is about 244K

                    if (MOB.mnHealth >= MobEvilThreshold)
                    {
                        want = true;
                        // Basic chance of 10%, it goes up as the mob has more health.... till it's 10x cap, then you will almost always get it, bar bad driving
                        float lrThreshold = 10f;
                        // Chance rises with health using integer division; for example 120000
                        // health gives 10 + 10 = 20, so rolls 0 to 20 keep the mob, 21 in 100.
                        lrThreshold += MOB.mnHealth / 12000;

                        if (mRand.Next(0, 100) > lrThreshold)
                            want = false;
                    }

                    // When DifficultySettings.MobDifficulty is 0, any mob with 20000 health or
                    // more is wanted, whatever the threshold or roll.
                    if (DifficultySettings.MobDifficulty == 0 && MOB.mnHealth >= 20000)
                        want = true;

                    // Gently favour the last ones
                    if (want == true && MOB is TD_WaspMob && ((MOB as TD_WaspMob).mnPreDamageHealth != MOB.mnHealth))
                    {
                        // mnPreDamageHealth is health minus missiles already in flight; a wasp
                        // already hit is kept only while it exceeds half the loaded damage, for
                        // example above 37500 for 75000.
                        if ((MOB as TD_WaspMob).mnPreDamageHealth > (mnNextMissileDamage / 2))
                        {
                            // Keep the option
                        }
                        else
                            want = false;
                    }

                    // A wasp already under a raycast check is skipped.
                    if (want == true && MOB is TD_WaspMob)
                        if ((MOB as TD_WaspMob).mnRaycastLock > 0)
                            want = false;


                    if (want == true)  // Trim distant mobs in preference for closer mobs
                    {
                        Vector3 delta = Vector3.zero;
                        delta.x = MOB.mnX - mnX;
                        delta.y = MOB.mnY - mnY;
                        delta.z = MOB.mnZ - mnZ;
                        float lrDistance = delta.magnitude;

                        // Only mobs strictly between 64 and 256 cubes away qualify, and the first
                        // match ends the scan.
                        if (lrDistance > mrMinRange && lrDistance < mrMaxRange)
                        {
                            {

                                if (MOB is TD_WaspMob)
                                    (MOB as TD_WaspMob).mnRaycastLock++;

                                PotentialTarget = MOB;
                                // A new target waits 5 to 6 seconds of swing before its first
                                // shot.
                                DamageDelay = 0;
                                SwingTimer = 5f + (float)mRand.NextDouble();
                                break;
                            }
                        }
                    }
                }
            }

            // Wait a little before searching again
            if (PotentialTarget == null)
                mrSearchDelay = (float)mRand.NextDouble() * 1f;

        }
        else
        {

            if (Target == null)
            {
                return;
            }

            // Mobs under 150 health are let go.
            if (Target.mnHealth < 150)
            {
                Target = null;
                return;
            }

            if (Target is TD_WaspMob)
                if ((Target as TD_WaspMob).mbLeaving == true)
                {
                    Debug.LogWarning("Missile Turret is letting go of leaving mob. The mob won. Just let it go");
                    Target = null;
                    return;
                }

            Vector3 delta = Vector3.zero;
            delta.x = Target.mnX - mnX;
            delta.y = Target.mnY - mnY;
            delta.z = Target.mnZ - mnZ;
            float lrDistance = delta.magnitude;

            // Leaving the range band on either side drops the target.
            if (lrDistance > mrMaxRange)
            {
                Target = null;
                return;
            }


            if (lrDistance < mrMinRange)
            {
                Target = null;
                return;
            }
            // Each tick spent on a held target in range costs mrActivePower; without enough power
            // the turret holds but neither swings nor counts a pending hit.
            if (mrCurrentPower < mrActivePower)
                return;

            mrCurrentPower -= mrActivePower;

            delta.x = Target.mnX - mnX;
            delta.y = Target.mnY - mnY - 1;
            delta.z = Target.mnZ - mnZ;
            //rotate and swing here visually
            SwingTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
            mVectorToTarget = delta;
            // A shot needs the swing to finish and no missile already in flight.
            if (SwingTimer < 0 && DamageDelay <= 0)
            {


                // For example 128 cubes gives 1 + 4 = 5 seconds; the delay is capped at 16.
                DamageDelay = 1 + (delta.magnitude / 32.0f);  // Flight time weighted on distance

                if (DamageDelay > 16)
                {
                    Debug.LogError("Error, Missile VTT was " + delta.ToString("F2"));
                }

                if (DamageDelay > 16)
                    DamageDelay = 16;

                // Fires the first non-empty slot and empties it, so slots drain in index order.
                mnNextMissileDamage = 0;
                for (int i = 0; i < maStoredMissiles.Length; i++)
                {
                    if (maStoredMissiles[i] != 0)
                    {
                        mShootTargetX = Target.mnX;
                        mShootTargetY = Target.mnY;
                        mShootTargetZ = Target.mnZ;
                        // Sends the slot's own ID, so the client shows the model of the missile fired.
                        mnClientPreviousMissileID = maStoredMissiles[i];
                        RequestImmediateNetworkUpdate();
                        // Hands the visual launch of this slot's missile to UnityUpdate on the main
                        // thread. Damage is applied here after DamageDelay.
                        mnLoadedMissileID = maStoredMissiles[i];
                        mnRequestMissileFire = i;
                        mnNextMissileDamage = GetDamageFromMissile(maStoredMissiles[i]);
                        maStoredMissiles[i] = 0;
                        CountLoadedMissiles();

                        if (Target is TD_WaspMob)
                            (Target as TD_WaspMob).mnPreDamageHealth -= mnNextMissileDamage;

                        CentralPowerHub.mnMissilesFired++;
                        break;
                    }
                }

                if (mnNextMissileDamage <= 0)
                    Debug.LogError("Error,Missile tried to fire, but had no damage to apply?");

                CountLoadedMissiles();


                // Emptying the turret starts a 15-second reload; otherwise the next shot follows
                // after 1 second.
                if (mbNoMissilesLoaded == true)
                    mrLoadTimer = 15f;
                else
                    SwingTimer = 1.0f;

            }

            // mnNextMissileDamage is only set when we have just fired a missile
            if (DamageDelay > 0)
            {
                // Damage lands when the flight time runs out, while the target is still held.
                DamageDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
                // if the missile hit, have it's effect
                if (DamageDelay <= 0)
                {
                    DamageDelay = 0;



                    // TakeDamage returns the health left; zero or less counts a kill and frees the
                    // turret.
                    mnTargetHealthLeft = Target.TakeDamage(mnNextMissileDamage);
                    if (mnTargetHealthLeft <= 0)
                    {
                        MobSpawnManager.AddKill();
                        Target = null;
                    }
                }
            }
        }
    }

    int GetDamageFromMissile(int lnMissile)
    {
        // Damage per missile ID; any other ID, including 0 for an empty slot, gives -1.
        if (lnMissile == 3500)
            return 75000;
        if (lnMissile == 3501)
            return 750000;
        if (lnMissile == 3502)
            return 450000;

        return -1;
    }


    // ++++++++++ PowerConsumerInterface Methods ++++++++++

    public float GetRemainingPowerCapacity()
    {
        // Room left for power, from 0 when full up to mrMaxPower when empty.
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

    public bool DeliverPower(float amount)
    {
        // All-or-nothing: with 99.5 of 100 stored, a delivery of 1 is refused and nothing is
        // added.
        if (amount > GetRemainingPowerCapacity())
            return false;

        mrCurrentPower += amount;
        MarkDirtyDelayed();
        return true;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        // Power is accepted from any entity.
        return true;
    }

  
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        // The holobase shows this turret as a single preview cube.
        HolobaseEntityCreationParameters hecp = new HolobaseEntityCreationParameters(this);
        hecp.AddVisualisation(holobase.mPreviewCube);
        return holobase.CreateHolobaseEntity(hecp);
    }
}
