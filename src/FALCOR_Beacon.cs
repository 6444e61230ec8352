/*
 * Powered beacon that collects dropped items. On the server, LowFrequencyUpdate first confirms an
 * open column above the beacon through UpdateClearance, then spends power on each tick. While
 * nothing is carried, LookForItem scans a 3x3x3 block of cached segments for a single dropped item
 * to claim. A claim copies the item into mCarriedItem, marks the dropped one as used and records
 * the offset to it in mPickupVec, which UnityUpdate then draws as a collection beam. UnityUpdate
 * also raises or lowers the search light to follow mCarriedItem and sets the glow from power and
 * clearance. Each instance adds itself to EntityManager.maFALCORBeacons on construction and
 * removes itself in CleanUp.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public class FALCOR_Beacon : MachineEntity, PowerConsumerInterface
{
    /// <summary>
    /// Set once UnityUpdate has found the child objects; DropGameObject clears it so the lookup
    /// runs again when a new game object appears.
    /// </summary>
    private bool mbLinkedToGO;
    public MaterialPropertyBlock mMPB;
    /// <summary>
    /// The pickup offset already shown; UnityUpdate compares it with mPickupVec to detect a new
    /// pickup.
    /// </summary>
    private Vector3 mLastPickupVec;
    /// <summary>
    /// Offset in cubes from the beacon to the claimed drop; it is saved and read back with the
    /// entity.
    /// </summary>
    private Vector3 mPickupVec;
    private GameObject SearchLight;
    private GameObject BaseObj;
    private GameObject CollectionEffect;
    private float mrVisualHeight;
    private float mrGlowLevel;
    private bool mbGlow;
    public float CollectionViewTimer;
    private bool mbVisuallyExtended;
    public ItemBase mCarriedItem;
    private int mnUpdates;
    public bool mbSolarBlocked;
    public bool mbCheckedSolar;
    /// <summary>
    /// How many cubes above the beacon UpdateClearance has probed so far; it carries over between
    /// calls and stops just past 64, well inside the byte range.
    /// </summary>
    private byte mnSolarCheckLength;
    /// <summary>
    /// Lock countdown in seconds; any value at or below zero means unlocked, and -1 is the released
    /// state.
    /// </summary>
    private float mrLockTimer = -1f;
    /// <summary>
    /// Seconds left before LookForItem may scan; only LookForItem counts it down.
    /// </summary>
    private float mrSearchDelay;
    /// <summary>
    /// Cache of the 27 segments around the beacon, indexed by offset plus one on each axis.
    /// </summary>
    private Segment[,,] HooverSegment;
    public float mrCurrentPower;
    /// <summary>
    /// Power drained per second of low-frequency time, and also the minimum charge UnityUpdate
    /// needs before it shows the glow.
    /// </summary>
    private float mrPPS = 1;
    public float mrMaxPower = 8;
    public float mrMaxTransferRate = 100;


    public FALCOR_Beacon(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) : base(eSegmentEntity.FALCOR_Beacon, SpawnableObjectEnum.FALCOR_Beacon, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
        if (HooverSegment == null)
        {
            HooverSegment = new Segment[3, 3, 3];
        }

        // A duplicate registration is only logged; the beacon is still added below.
        if(EntityManager.maFALCORBeacons.Contains(this))
        {
            Debug.LogError("There is a problem in your assumptions, beacon already exists!");
        }

        
        EntityManager.maFALCORBeacons.Add(this);
    }


    /// <summary>
    /// Undoes the registration made in the constructor.
    /// </summary>
    public override void CleanUp()
    {
        EntityManager.maFALCORBeacons.Remove(this);
    }


    /// <summary>
    /// Forgets the cached child objects along with the game object, so UnityUpdate must look them
    /// up again before it uses them.
    /// </summary>
    public override void DropGameObject()
    {
        base.DropGameObject();
        mbLinkedToGO = false;
        BaseObj = null;
        SearchLight = null;
        CollectionEffect = null;
    }


    /// <summary>
    /// A lock lasts at most 1 second of LowFrequencyUpdate time unless released. While it is
    /// positive, each tick resets mrSearchDelay to 5, so LookForItem keeps returning early, and
    /// searching resumes only after about 5 more seconds of powered, unblocked ticks.
    /// </summary>
    public void ApplyLock()
    {
        mrLockTimer = 1.0f;
    }
    public void ReleaseLock()
    {
        mrLockTimer = -1f;
    }
    /// <summary>
    /// Only a strictly positive timer counts as locked; both the -1 set by ReleaseLock and a timer
    /// that ran down to zero or below read as free.
    /// </summary>
    public bool IsLocked()
    {
        if(mrLockTimer > 0)
        {
            return true;
        }
        return false;
    }


    public override void UnityUpdate()
    {
        // First-time setup waits until the wrapper has a game object, then caches the SearchLight,
        // Base and CollectionEffect children and starts the light retracted at -0.575.
        if (!mbLinkedToGO)
        {
            if (mWrapper == null || !mWrapper.mbHasGameObject)
                return;

            if (mWrapper.mGameObjectList == null)
            {
                Debug.LogError("Falcor_Beacon missing game object #0?");
            }
            if (mWrapper.mGameObjectList[0].gameObject == null)
            {
                Debug.LogError("Falcor_Beacon missing game object #0 (GO)?");
            }

            SearchLight = mWrapper.mGameObjectList[0].gameObject.transform.Search("SearchLight").gameObject;

            mrVisualHeight = -0.575f;
            SearchLight.transform.localPosition = new Vector3(0, mrVisualHeight, 0);

            mbLinkedToGO = true;

            mMPB = new MaterialPropertyBlock();
            mrGlowLevel = 0;

            BaseObj = mWrapper.mGameObjectList[0].gameObject.transform.Search("Base").gameObject;
            CollectionEffect = mWrapper.mGameObjectList[0].gameObject.transform.Search("CollectionEffect").gameObject;
       }

        // Carrying an item raises the light at one unit per second to about 0.164. The on sound
        // plays only on the frame the state flips, and only when the player is within 16 units.
        if(mCarriedItem != null)
        {
            if(!mbVisuallyExtended)
            {
                if(mDistanceToPlayer < 16.0f)
                    AudioHUDManager.instance.PlayMachineAudio(AudioHUDManager.instance.BeaconOn, 0.5f, 1.25f, BaseObj.transform.position, 12);
            }
            mbVisuallyExtended = true;
            if (mrVisualHeight < 0.164)
            {
                mrVisualHeight += Time.deltaTime;
                SearchLight.transform.localPosition = new Vector3(0, mrVisualHeight, 0);
            }
        }
        else
        {
            // Mirrors the branch above: the off sound plays once on the flip and the light sinks
            // back toward -0.575.
            if(mbVisuallyExtended)
            {
                if (mDistanceToPlayer < 16.0f)
                    AudioHUDManager.instance.PlayMachineAudio(AudioHUDManager.instance.BeaconOff, 0.5f, 1.25f, BaseObj.transform.position, 12);
            }
            mbVisuallyExtended = false;
            if (mrVisualHeight > -0.575f)
            {
                mrVisualHeight -= Time.deltaTime;
                SearchLight.transform.localPosition = new Vector3(0, mrVisualHeight, 0);
            }
        }

        // The glow needs all three conditions: at least mrPPS of stored power, a finished
        // clearance check, and an unblocked sky.
        mbGlow = true;
        if (mrCurrentPower < mrPPS)
        {
            mbGlow = false;
        }
        if(mbSolarBlocked)
        {
            mbGlow = false;
        }

        if(!mbCheckedSolar)
        {
            mbGlow = false;
        }

        // The glow climbs by 0.1 per frame while it is below 6, and otherwise decays by 5 percent
        // per frame, so from 6 it falls to about 3.6 after 10 frames.
        if (mbGlow)
        {
            if (mrGlowLevel < 6)
            {
                mrGlowLevel += 0.1f;
            }
        }
        else
        {
            mrGlowLevel *= 0.95f;
        }

        // The property block is pushed to the renderers only within 64 units of the player, so
        // distant beacons keep the last glow they were given.
        if (mDistanceToPlayer < 64)
        {
            mMPB.SetFloat("_GlowMult", mrGlowLevel);
            SearchLight.GetComponent<Renderer>().SetPropertyBlock(mMPB);
            BaseObj.GetComponent<Renderer>().SetPropertyBlock(mMPB);
        }

            // A changed mPickupVec means a new pickup. The effect is centred halfway between
            // beacon and drop, pointed at the drop, stretched to ten times the distance, and
            // hidden again after one second; a drop 3 units away gives a Z scale of 30.
            if (mPickupVec != mLastPickupVec)
            {
                mLastPickupVec = mPickupVec;
                CollectionEffect.SetActive(true);
                CollectionEffect.transform.position = BaseObj.transform.position + mPickupVec / 2;
                CollectionEffect.transform.forward = mPickupVec;
                CollectionEffect.transform.localScale = new Vector3(4, 4, mPickupVec.magnitude * 10);
                CollectionViewTimer = 1;
            }
            else if(CollectionViewTimer > 0)
            {
                CollectionViewTimer -= Time.deltaTime;
                if (CollectionViewTimer <= 0)
                {
                    CollectionEffect.SetActive(false);
                }
            }


    }


    /// <summary>
    /// Walks upward from the cube above the beacon, at most 8 cubes per call, resuming where the
    /// last call stopped. An entity or solid cube marks the sky blocked, while an air cube or
    /// passing 64 cubes marks it clear; any other cube lets the walk continue. For example, air
    /// directly above gives a clear result on the first step.
    /// </summary>
    private void UpdateClearance()
    {
        if (!mbCheckedSolar && !mbSolarBlocked)
        {
            for (int i = 0; i < 8; i++)
            {
                mnSolarCheckLength++;
                long checkY = mnY + mnSolarCheckLength;
                ushort cube = WorldScript.instance.GetCube(mnX, checkY, mnZ);
                if (CubeHelper.HasEntity(cube))
                {
                    mbCheckedSolar = true;
                    mbSolarBlocked = true;
                }
                if (CubeHelper.IsCubeSolid(cube))
                {
                    mbCheckedSolar = true;
                    mbSolarBlocked = true;
                }
                if (cube == eCubeTypes.Air)
                {
                    mbCheckedSolar = true;
                    mbSolarBlocked = false;
                }
                if (mnSolarCheckLength > 64)
                {
                    mbCheckedSolar = true;
                    mbSolarBlocked = false;
                }
                if (mbCheckedSolar)
                    break;
            }

        }

        // A blocked result is discarded on every 20th update, so the walk restarts from the
        // beacon; LowFrequencyUpdate has already incremented mnUpdates when this runs. A clear
        // result is never reset here.
        if (mbSolarBlocked)
        {
            if (mnUpdates % 20 == 0)
            {
                mbSolarBlocked = false;
                mbCheckedSolar = false;
                mnSolarCheckLength = 0;
            }
            return;
        }
    }


    /// <summary>
    /// The field order here must match Read exactly; the four trailing zero ints are read back and
    /// ignored.
    /// </summary>
    public override void Write(System.IO.BinaryWriter writer)
    {
        ItemFile.SerialiseItem(mCarriedItem, writer);
        writer.Write(mrCurrentPower);

        writer.Write(mbCheckedSolar);
        writer.Write(mbSolarBlocked);
        writer.Write(mrLockTimer);

        writer.Write(mPickupVec.x);
        writer.Write(mPickupVec.y);
        writer.Write(mPickupVec.z);


        //spare space, in case we add things later
        int temp = 0;
        writer.Write(temp);
        writer.Write(temp);
        writer.Write(temp);
        writer.Write(temp);
    }

    public override void Read(System.IO.BinaryReader reader, int entityVersion)
    {
        mCarriedItem = ItemFile.DeserialiseItem(reader);
        mrCurrentPower = reader.ReadSingle();
        mbCheckedSolar = reader.ReadBoolean();
        mbSolarBlocked = reader.ReadBoolean();

        mrLockTimer = reader.ReadSingle();
        // On the server a saved lock is dropped, so a loaded beacon never starts locked.
        if (WorldScript.mbIsServer)
        {
            mrLockTimer = -1;
        }

        mPickupVec.x = reader.ReadSingle();
        mPickupVec.y = reader.ReadSingle();
        mPickupVec.z = reader.ReadSingle();

        int temp = 0;
        temp = reader.ReadInt32();
        temp = reader.ReadInt32();
        temp = reader.ReadInt32();
        temp = reader.ReadInt32();
    }

    public override bool ShouldSave()
    {
        return true;
    }
    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    public override  void LowFrequencyUpdate()
    {
		
        // Distance tracking and the update counter run on every machine; everything after the
        // server check runs only on the server.
        UpdatePlayerDistanceInfo();


        mnUpdates++;

        if (!WorldScript.mbIsServer)
            return;

        UpdateClearance();

        // No power is spent until UpdateClearance has reached a result.
        if (!mbCheckedSolar)
            return;

        if(mrLockTimer > 0)
        {
            // A lock that counts down below zero is logged as a warning, whereas ReleaseLock ends
            // it silently.
            mrLockTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
            if (mrLockTimer < 0)
            {
                Debug.LogWarning("Error, LockTime expired on Beacon; there are no known circumstances under which this should happen!");
            }
            mrSearchDelay = 5.0f;
        }

        if (mbSolarBlocked)
        {
            return;
        }
        //powercheck should come after man-made lock
        if (mrCurrentPower < mrPPS * LowFrequencyThread.mrPreviousUpdateTimeStep)
        {
            return;
        }
        // The drain is mrPPS per second of elapsed time, for example 0.5 for a 0.5-second step at
        // the default rate of 1. With less than that stored, the tick ends above without spending
        // anything.
        mrCurrentPower -= mrPPS * LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (mCarriedItem == null)
        {
            LookForItem();
        }
    }

    /// <summary>
    /// Slots are visited in x, y, z order. A filled slot is searched for drops, while the first
    /// empty slot reached is filled if its segment is ready, and the call ends there, so the cache
    /// grows by one segment per call. An unavailable, ungenerated or destroyed segment also ends
    /// the call, and a destroyed one is cleared from its slot.
    /// </summary>
    private void LookForItem()
    {
        mrSearchDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (mrSearchDelay > 0)
            return;

        for (int x = -1; x <= 1; x++)
        {
            for (int y = -1; y <= 1; y++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    Segment checkSegment = null;
                    if (HooverSegment[x + 1, y + 1, z + 1] == null)
                    {
                        // Neighbouring segments are looked up 16 cubes apart along each axis from
                        // the beacon's own cube.
                        long checkX = mnX + x * 16;
                        long checkY = mnY + y * 16;
                        long checkZ = mnZ + z * 16;
                        checkSegment = AttemptGetSegment(checkX, checkY, checkZ);
                        if (checkSegment == null)
                        {
                            return;
                        }
                        if (!checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
                        {
                            return;
                        }
                        else
                        {
                            HooverSegment[x + 1, y + 1, z + 1] = checkSegment;
                            return;
                        }
                    }
                    checkSegment = HooverSegment[x + 1, y + 1, z + 1];
                    if (checkSegment == null)
                    {
                        return;
                    }
                    if (!checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
                    {
                        if (checkSegment.mbDestroyed)
                            HooverSegment[x + 1, y + 1, z + 1] = null;
                        return;
                    }
                    if (!checkSegment.HasDroppedItems())
                        continue;

                    int max = checkSegment.mDroppedItems.Count;
                    // A drop is skipped if it has no item, is already claimed (negative life), has
                    // an awake time under 5, or is a stack of more than one; the first drop that
                    // passes is taken.
                    for (int i = 0; i < max; i++)
                    {
                        DroppedItemData didCheck = checkSegment.mDroppedItems[i];
                        if (didCheck == null)
                            continue;
                        if (didCheck.mItem == null)
                            continue;
                        if (didCheck.mrLifeRemaining < 0)
                            continue;
                        if (didCheck.mrAwakeTime < 5)
                            continue;
                        if (ItemManager.GetCurrentStackSize(didCheck.mItem) > 1)
                            continue;


                        // The beacon keeps a copy of the item. Setting the drop's life to -1 marks
                        // it as claimed, which is the same mark this loop skips. mPickupVec is the
                        // drop's offset in cubes, later drawn by UnityUpdate.
                        mCarriedItem = ItemManager.CloneItem(didCheck.mItem);
                        didCheck.mrLifeRemaining = -1;
                        mPickupVec = new Vector3(
                            didCheck.mWorldX - mnX,
                            didCheck.mWorldY - mnY,
                            didCheck.mWorldZ - mnZ
                            );
                        RequestImmediateNetworkUpdate();
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only the server hands back the carried item, dropping it at the beacon's own cube with no
    /// velocity.
    /// </summary>
    public override void OnDelete()
    {
        if (!WorldScript.mbIsServer)
            return;

        if(mCarriedItem!=null)
        {
            ItemManager.instance.DropItem(mCarriedItem, mnX, mnY, mnZ, Vector3.zero);
        }

        base.OnDelete();
    }


    #region power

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
    /// Delivery is all or nothing: with mrMaxPower at 8 and 7.5 stored, a delivery of 1 is refused
    /// rather than partly accepted.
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
        return true;
    }
    #endregion
}
