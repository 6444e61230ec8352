/*
 * Runs a powered sentry turret in three tiers that picks mobs, spends stored power to damage them
 * and animates the result. The constructor sets range, damage, power per shot, power capacity and
 * shot gap from the tier, and SpawnGameObject picks the matching model. LowFrequencyUpdate does
 * the game logic. It chooses a Target from MobManager's active mobs, counts down SwingTimer and
 * fires when power allows. It leaves the aim vector, target distance and mbDoShootEffect for
 * UnityUpdate, which steers the gun, plays the shot effect and sound, and grows or shrinks the
 * range sphere. Power arrives through the PowerConsumerInterface methods, chiefly DeliverPower.
 */
using System;
using System.IO;
using UnityEngine;

public class PopupTurretEntity : MachineEntity
    , PowerConsumerInterface
{
    int mnLFUpdates;

    bool mbLinkedToGO;

    /// <summary>
    /// Running totals of shots fired, kills and damage, only ever increased in LowFrequencyUpdate.
    /// </summary>
    public int mnShots;
    public int mnKills;
    public int mnDamageDone;

    System.Random mRand;

    public PopupTurretEntity(Segment segment, long x, long y, long z, ushort cube, byte flags,
        ushort lValue, bool lbFromDisk)
       : base(eSegmentEntity.PopupTurret, SpawnableObjectEnum.PopUpTurret, x, y, z, cube, flags, lValue, Vector3.zero,
        segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;

        // Tier stats; any other lValue keeps the field initializer values (range 16, 16 power per
        // shot, 15 damage, 100 capacity, 0.5 s gap). With full power, tier 1 fires 3 shots of 64
        // out of 192, and tier 2 fires 2 shots of 400 out of 900.
        if(lValue == 0)
        {
            mrRange = 16;
            mrPowerPerShot = 16;
            mnDamagePerShot = 25;
            mrMaxPower = 100;
            GapBetweenShots = 1;

            Achievements.UnlockAchievementDelayed( Achievements.eAchievements.eMightyMK1);
        }

        if (lValue == 1)
        {
            mrRange = 20;
            mrPowerPerShot = 64;
            mnDamagePerShot = 96;
            mrMaxPower = 192;

            Achievements.UnlockAchievementDelayed( Achievements.eAchievements.eShootingGallery);
            GapBetweenShots = .4f;
        }

        if (lValue == 2)
        {
            mrRange = 72;
            mrPowerPerShot = 400;
            mnDamagePerShot = 3600;
            mrMaxPower = 900;
            GapBetweenShots = 4;

        }


        // A turret loaded from disk starts with full power.
        if (lbFromDisk)
        {
            mrCurrentPower = mrMaxPower;
        }

        mRand = new System.Random();
    }

    /// <summary>
    /// Seconds between shots; LowFrequencyUpdate reloads SwingTimer from it after each shot and on
    /// picking a target.
    /// </summary>
    public float GapBetweenShots = .5f;

    public override void DropGameObject()
    {
        base.DropGameObject();

        mbLinkedToGO = false;
    }


    public override bool ShouldSave()
    {
        return true;
    }
    public override  void Write(BinaryWriter writer)
    {
    }

    public override  void Read(BinaryReader reader, int entityVersion)
    {
    }

    GameObject Turret;
    GameObject ShootEffect;
    GameObject RangeEffect;

    GameObject StandModel;
    GameObject GunModel;

    float ShootEffectTimer;

    int mnUnityUpdates;

    float mrAimingTime;
    float mrSpinTimer;
    float mrSpinRate;

    public override void UnitySuspended()
    {
        // Dropping these references makes UnityUpdate link to the model again by child name on its
        // next call.
        mbLinkedToGO = false;
        Turret = null;

        ShootEffect = null;
        RangeEffect = null;

        StandModel = null;
        GunModel = null;
    }

    public override  void SpawnGameObject()
    {
        // Chooses the tier's model before the base class spawns it.
        if (mValue == 2)
            mObjectType = SpawnableObjectEnum.PopUpTurret_T3;

        if (mValue == 1)
            mObjectType = SpawnableObjectEnum.PopUpTurret_T2;

        if (mValue == 0)
            mObjectType = SpawnableObjectEnum.PopUpTurret;

        base.SpawnGameObject();
    }

    public MobEntity Target;

    float SwingTimer;

    bool mbDoShootEffect;

    Vector3 mVectorToTarget;
    float mDistanceToTarget;

    /// <summary>
    /// Seconds spent without enough power for a shot; above 1 s, UnityUpdate droops the gun.
    /// </summary>
    float mrLowPowerTime;

    /// <summary>
    /// While it is at least 0.25, UnityUpdate grows the range sphere; it counts down by frame time.
    /// </summary>
    public float mrDisplayRangeTimer;

    float mrRangeDisplay;
    /// <summary>
    /// Counts each non-null mob looked at without being taken as the target, except those passed
    /// over by the health check before the range test.
    /// </summary>
    public int TargetsConsidered;
    public override  void UnityUpdate()
    {
        mnUnityUpdates++;
        // Linking finds the model's child parts by name and then returns, so the first linked
        // frame does nothing else; Turret and GunModel both name SentryGun3 and so refer to the
        // same object.
        if (mbLinkedToGO == false)
        {
            if (mWrapper == null)
                return;
            if (mWrapper.mGameObjectList == null)
                return;
            if (mWrapper.mGameObjectList.Count == 0)
                return;

            if (mWrapper.mGameObjectList[0].gameObject == null)
                Debug.LogError("Sentry Gun missing game object #0 (GO)?");

            Turret = mWrapper.mGameObjectList[0].gameObject.transform.Search("SentryGun3").gameObject;
            ShootEffect = mWrapper.mGameObjectList[0].gameObject.transform.Search("ShootEffect").gameObject;
            RangeEffect = mWrapper.mGameObjectList[0].gameObject.transform.Search("RangeEffect").gameObject;

            StandModel = mWrapper.mGameObjectList[0].gameObject.transform.Search("SentryGunStand1").gameObject;
            GunModel = mWrapper.mGameObjectList[0].gameObject.transform.Search("SentryGun3").gameObject;

            mbLinkedToGO = true;
            mbDoShootEffect = false;

            ShootEffect.SetActive(false);
            RangeEffect.SetActive(false);

            mrDisplayRangeTimer = 0;
            mrRangeDisplay = 0;

            return;
        }

        // The model and muzzle renderers are hidden, and the rest of the update is skipped, while
        // the segment is out of view or the player faces well away.
        bool KillVisual = false;

        if (mSegment.mbOutOfView)
            KillVisual = true;

        if (mDotWithPlayerForwards < -8)
            KillVisual = true;

        if (KillVisual)
        {
            StandModel.GetComponent<Renderer>().enabled = false;
            GunModel.GetComponent<Renderer>().enabled = false;

            if (mValue == 2)
            {
                GunModel.transform.Search("Muzzle").GetComponent<Renderer>().enabled = false;
            }

            return;
        }
        else
        {
            StandModel.GetComponent<Renderer>().enabled = true;
            GunModel.GetComponent<Renderer>().enabled = true;

            if (mValue == 2)
            {
                GunModel.transform.Search("Muzzle").GetComponent<Renderer>().enabled = true;
            }
        }


        // Three aiming states follow. With low power for over 1 s and no shot showing, the barrel
        // eases toward forward and down and the aiming time resets.
        if (mrLowPowerTime > 1.0f && ShootEffectTimer <= 0)
        {
            mrAimingTime = 0;
            Turret.transform.forward +=
                (Vector3.forward + Vector3.down - Turret.transform.forward) * Time.deltaTime;

            Debug.DrawRay(Turret.transform.position, Turret.transform.forward * 32.0f,
                Color.cyan, 0.5f);
        }
        else if (Target == null && ShootEffectTimer <= 0 && mbDoShootEffect == false)
        {

            // Idle within 64 units of the player, the gun spins for mrSpinTimer seconds and rests
            // until the timer passes -3. It then draws a whole-number rate from -48 to 47 degrees
            // per second and a duration from 1 to 9 seconds. Scaling forward's y by 0.95 each
            // frame levels the barrel.
            if (mDistanceToPlayer < 64)
            {
                mrSpinTimer -= Time.deltaTime;

                if (mrSpinTimer > 0)
                {
                    Turret.transform.Rotate(0, mrSpinRate * Time.deltaTime, 0);
                }

                Vector3 TForward = Turret.transform.forward;

                TForward.y *= 0.95f;

                Turret.transform.forward = TForward;

                if (mrSpinTimer < -3)
                {
                    mrSpinRate = UnityEngine.Random.Range(-48, 48);
                    mrSpinTimer = UnityEngine.Random.Range(1, 10);

                }
            }

            mrAimingTime = 0;

        }
        else
        {
            // Tracking: forward is pulled toward mVectorToTarget at a rate of 0.6 per second,
            // slowed to 0.15 once aiming has lasted over 0.75 s.
            float LerpY = 0.6f;
            if (mrAimingTime > 0.75f)
            {
                LerpY = 0.15f;
                Debug.DrawRay(Turret.transform.position, Turret.transform.forward * 32.0f,
                    Color.green, 0.2f);
            }
            else
            {
                Debug.DrawRay(Turret.transform.position, Turret.transform.forward * 32.0f,
                    Color.red, 2.0f);
            }

            Turret.transform.forward +=
                (mVectorToTarget - Turret.transform.forward) * Time.deltaTime * LerpY;

            mrAimingTime += Time.deltaTime;
        }

        // Damage has already been dealt in LowFrequencyUpdate. The visible shot waits until aiming
        // has lasted over 0.75 s, then appears with a 1 in 10 chance per frame, since Range(0,10)
        // gives 0 to 9. Sound plays only within 32 units of the player.
        if (mbDoShootEffect)
        {
            if ((UnityEngine.Random.Range(0, 10) == 0) && (mrAimingTime > 0.75f))
            {
                if (mDistanceToPlayer < 32)
                {
                    mWrapper.mGameObjectList[0].GetComponent<AudioSource>().pitch = UnityEngine.Random.Range(0.8f, 1.2f);

                    mWrapper.mGameObjectList[0].GetComponent<AudioSource>().volume = UnityEngine.Random.Range(0.8f, 1.2f);

                    mWrapper.mGameObjectList[0].GetComponent<AudioSource>().Play();
                }

                mbDoShootEffect = false;
                ShootEffect.SetActive(true);

                float LengthOf = (mDistanceToTarget - 0.5f) / 20.0f;

                // The beam is stretched along z by the target distance over 20, giving 1 at 20
                // units and 2 at 40; it stays on for 0.1 s.
                ShootEffect.transform.localScale = new Vector3(1, 1, mDistanceToTarget / 20.0f);

                ShootEffectTimer = 0.1f;

                Debug.DrawRay(Turret.transform.position, Turret.transform.forward * 32.0f,
                    Color.red, 2.0f);
                Debug.DrawRay(Turret.transform.position, mVectorToTarget * 32.0f,
                    Color.green, 2.0f);
            }
        }

        if (ShootEffectTimer > 0)
        {
            ShootEffectTimer -= Time.deltaTime;

            // When the effect ends, the aiming time resets, so the next shot visual again waits
            // for the aim to settle.
            if (ShootEffectTimer <= 0)
            {
                ShootEffect.SetActive(false);

                mrAimingTime = 0;
            }
        }


        // Guards against the effect staying active with no time left.
        if (ShootEffectTimer <= 0 && ShootEffect.activeSelf == true)
        {
            Debug.LogWarning("Error, turret had shoot timer of <0 but the gameobject was active?");
            ShootEffect.SetActive(false);
        }

        // Tactical mode keeps the range sphere showing.
        if (Holobase.mbTacticalMode && mrDisplayRangeTimer < 0.5f)
            mrDisplayRangeTimer = 0.5f;

        if (mrDisplayRangeTimer >= 0.25f)
        {
            if (RangeEffect.activeSelf == false)
            {
                mrRangeDisplay = 0;

                if (mrRangeDisplay > mrRange)
                    mrRangeDisplay = mrRange - 2;

                RangeEffect.transform.localScale = new Vector3(0, 0, 0);
                RangeEffect.SetActive(true);
            }

            // Grows by range / 2.5 per frame, so it reaches full size in 3 frames; the scale is
            // the radius over 10, so range 16 gives 1.6.
            mrRangeDisplay += mrRange / 2.5f;
            if (mrRangeDisplay > mrRange)
                mrRangeDisplay = mrRange;

            RangeEffect.transform.localScale = new Vector3(mrRangeDisplay / 10.0f, mrRangeDisplay / 10.0f, mrRangeDisplay / 10.0f);


        }
        else
        {
            // Otherwise it shrinks by 15% per frame and is hidden once under 0.1.
            mrRangeDisplay *= 0.85f;
            if (mrRangeDisplay < 0.1f)
            {
                RangeEffect.SetActive(false);
            }
            else
            {
                RangeEffect.transform.localScale = new Vector3(mrRangeDisplay / 10.0f, mrRangeDisplay / 10.0f, mrRangeDisplay / 10.0f);
            }
        }

        if (mrDisplayRangeTimer > 0)
            mrDisplayRangeTimer -= Time.deltaTime;
    }

    public float mrCurrentPower;

    /// <summary>
    /// Health left on the last target after a hit, as returned by TakeDamage; -1 before any shot.
    /// </summary>
    public int mnTargetHealthLeft = -1;

    public override void  LowFrequencyUpdate()
    {
        UpdatePlayerDistanceInfo();

        // The low-frequency thread's previous step is used as the elapsed time here and for
        // SwingTimer.
        if (mrCurrentPower < mrPowerPerShot)
        {
            mrLowPowerTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
        }
        else
            mrLowPowerTime = 0;

        // Target search: the first mob in list order that qualifies, wins its chance roll and is
        // within range becomes the Target.
        if (Target == null)
        {
            int nActiveMobsCount = MobManager.instance.mActiveMobs.Count;

            for (int i = 0; i < nActiveMobsCount; i++)
            {
                MobEntity Mob = MobManager.instance.mActiveMobs[i];
                if (Mob != null)
                {
                    // Only these types and states qualify: tunnel nukers, hive conveyor mynocks
                    // and wasps at any difficulty, camo bots while sucking power or angered for
                    // over 1 s, and the worm boss except while spawning. Negative health rules out
                    // any of them.
                    bool bisReasonableHit = false;

                    int Chance = 5;

                    if (Mob.mType == MobType.TD_TunnelNuker)
                        bisReasonableHit = true;

                    if ((int)DifficultySettings.MobDifficulty == 0)
                    {
                        if (Mob.mType == MobType.HiveConveyorMynock)
                            bisReasonableHit = true;

                        if (Mob.mType == MobType.TD_Wasp)
                            bisReasonableHit = true;
                    }
                    else
                    {
                        if (Mob.mType == MobType.HiveConveyorMynock)
                            bisReasonableHit = true;

                        if (Mob.mType == MobType.TD_Wasp)
                            bisReasonableHit = true;
                    }

                    if (Mob.mType == MobType.CamoBot)
                    {
                        if (((CamoBotMob)(Mob)).mState == CamoBotMob.State.SuckingPower)
                            bisReasonableHit = true;

                        if (((CamoBotMob)(Mob)).AngerTime > 1.0f)
                            bisReasonableHit = true;
                    }

                    if (Mob.mType == MobType.WormBoss)
                    {
                        bisReasonableHit = true;

                        if (((WormBoss)(Mob)).meState == WormBoss.eState.Spawn)
                        {
                            bisReasonableHit = false;
                        }
                    }

                    if (Mob.mnHealth < 0)
                        bisReasonableHit = false;




                    if (bisReasonableHit == true)
                    {
                        // Per-type chance in 100, rolled again on every low-frequency update, so a
                        // worm boss or wasp at 5 is usually picked up only after several passes.
                        if (Mob.mType == MobType.WormBoss)
                            Chance = 5;

                        if (Mob.mType == MobType.TD_TunnelNuker)
                            Chance = 75;

                        if (Mob.mType == MobType.HiveConveyorMynock)
                            Chance = 100;

                        if (Mob.mType == MobType.CamoBot)
                            Chance = 50;

                        // Next(0,100) returns 0 to 99, so a chance of 100 always passes. Example:
                        // a chance of 5 passes for rolls 0 to 4, which is 5 in 100.
                        if (mRand.Next(0, 100) >= Chance)
                            bisReasonableHit = false;
                    }

                    if (bisReasonableHit == true)
                    {
                        if (Mob.mnHealth <= 0)
                            continue;

                        Vector3 TVecToMob = Vector3.zero;

                        TVecToMob.x = Mob.mnX - mnX;
                        TVecToMob.y = Mob.mnY - mnY;
                        TVecToMob.z = Mob.mnZ - mnZ;

                        // Range uses the straight-line distance between integer block coordinates.
                        // SwingTimer starts at the shot gap, so the first shot comes one gap after
                        // the target is acquired.
                        if (TVecToMob.magnitude <= mrRange)
                        {
                            ShootEffectTimer = 0;
                            SwingTimer = GapBetweenShots;
                            Target = Mob;
                            mbDoShootEffect = false;
                            return;
                        }

                    }
                    TargetsConsidered++;

                }
            }
        }
        else
        {
            if (Target == null)
                return;
            // A dead or departing target is released so that the next update searches again.
            if (Target.mnHealth <= 0)
            {
                Target = null;
                return;
            }

            if (Target is TD_WaspMob)
            {
                if (((TD_WaspMob)(Target)).mbLeaving == true)
                {
                    Debug.LogWarning("Turret is letting go of leaving mob. The mob won. Just let it go");
                    Target = null;
                    return;
                }
            }

            // The swing timer keeps counting while power is short, so a shot fires on the first
            // update that has power once the gap has passed.
            SwingTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;

            if (mrCurrentPower < mrPowerPerShot)
                return;

            Vector3 TVecToMob = Vector3.zero;

            TVecToMob.x = Target.mnX - mnX;
            TVecToMob.y = Target.mnY - mnY;
            TVecToMob.z = Target.mnZ - mnZ;

            // The range is checked before the jitter below, so the random offset drops no target.
            if (TVecToMob.magnitude > mrRange)
            {
                Target = null;
                return;
            }

            // Worm boss aim gets a random 0 to 3 unit upward offset, which affects only the aim
            // vector and beam length.
            if (Target is WormBoss)
            {
                TVecToMob.y += (float)mRand.NextDouble() * 3.0f;
            }

            mVectorToTarget = TVecToMob;

            if (SwingTimer < 0)
            {
                mDistanceToTarget = mVectorToTarget.magnitude;
                // Each shot spends mrPowerPerShot, reloads the gap and applies full damage. The
                // floating damage text shows only when the target is within 192 units of the
                // player and in front of them.
                mrCurrentPower -= mrPowerPerShot;

                // If a mob attack is underway, add to the total:
                if (MobSpawnManager.mbAttackUnderway)
                {
                    MobSpawnManager.PowerUsedThisAttack += mrPowerPerShot;
                }

                SwingTimer = GapBetweenShots;

                mnTargetHealthLeft = Target.TakeDamage(mnDamagePerShot);

                if (Target.mDistanceToPlayer < 192 && Target.mDotWithPlayerForwards > 0)
                {
                    FloatingCombatTextManager.instance.QueueText(Target.mnX, Target.mnY + 1, Target.mnZ, 1.05f, mnDamagePerShot.ToString(), Color.white, 1.0f);
                }

                mnDamageDone += mnDamagePerShot;
                mnShots++;
                if (mnTargetHealthLeft <= 0)
                {
                    // Every kill counts toward mnKills; only types not listed here are passed to
                    // MobSpawnManager.AddKill and show the Kill! text.
                    mnKills++;

                    if  (Target.mType == MobType.HiveConveyorMynock || 
                         Target.mType == MobType.CamoBot ||
                         Target.mType == MobType.OozeBlob)
                    {
                        // Dont count low level mobs
                    }
                    else
                    {
                        MobSpawnManager.AddKill();

                        if (mDistanceToPlayer < 128 && mDotWithPlayerForwards > 0)
                        {
                            FloatingCombatTextManager.instance.QueueText(mnX, mnY + 1, mnZ, 1.05f, "Kill!", Color.red, 1.0f);
                        }
                    }

                    Target = null;
                }
                // Tells UnityUpdate to play the shot visual.
                mbDoShootEffect = true;

                RequestImmediateNetworkUpdate();
            }
        }
    }

    /// <summary>
    /// Range in blocks, also the full radius of the range sphere.
    /// </summary>
    public float mrRange = 16;
    float mrPowerPerShot = 16;

    int mnDamagePerShot = 15;


    public float mrMaxPower = 100;
    public float mrMaxTransferRate = 512;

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
    /// Accepts all of the amount or none; with capacity 100 and 90 stored, 16 is refused and 10 is
    /// accepted.
    /// </summary>
    public bool DeliverPower(float amount)
    {
        if (amount > GetRemainingPowerCapacity())
            return false;

        mrCurrentPower += amount;

        MarkDirtyDelayed();

        return true;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        // Accepts power from any source entity.
        return true;
    }

    /// <summary>
    /// Shows the turret in the holobase as a red preview cube.
    /// </summary>
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters creationParameters = new HolobaseEntityCreationParameters(this);

        HolobaseVisualisationParameters visualisationParameters = creationParameters.AddVisualisation(holobase.mPreviewCube);
        visualisationParameters.Color = Color.red;

        return holobase.CreateHolobaseEntity(creationParameters);
    }
}
