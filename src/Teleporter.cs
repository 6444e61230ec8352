/*
 * A machine that stores power and spends it to move a player to the coordinates held by a
 * location-marker item. A marker arrives through AttemptFetchMarker, SwapMarker, SetMarker or
 * Read, and each of these calls DetermineTeleportCost, which derives the cost and the power cap
 * from the straight-line distance. Power comes in through the PowerConsumerInterface methods,
 * capped at the derived maximum, and TeleportPlayer deducts the cost on each jump. UnityUpdate
 * finds two effect objects on the model once, then toggles them every frame from the charge level.
 */
using System;
using System.IO;
using UnityEngine;

public class Teleporter : MachineEntity, PowerConsumerInterface
{
    /// <summary>
    /// Used in the shown code only as a charge threshold in UnityUpdate, deciding whether the
    /// charging effect is shown.
    /// </summary>
    public const float TELEPORT_COST_FOR_ONE_KILOMETER_IN_FULL_T3_PSBS = 8f;

    /// <summary>
    /// Example: a target 250 m away costs 250 * 40 = 10000.
    /// </summary>
    public const float TELEPORT_COST_PER_METER = 40f;

    public string mText;
    public float mrMaxPower;
    public float mrCurrentPower;
    private float mrNormalisedPower;
    public float mrPowerSpareCapacity;
    /// <summary>
    /// A null marker or one with mLocX of 0 is treated as no target everywhere in this class.
    /// </summary>
    public ItemLocation mTargetMarker;
    /// <summary>
    /// Derived, never saved: Read recomputes it from the marker, and it is 0 when there is no
    /// target.
    /// </summary>
    public float mrTeleportCost;

    /// <summary>
    /// True once the effect objects are cached; DropGameObject clears it so the next model is
    /// searched again.
    /// </summary>
    private bool mbLinkedToGO;
    private int mnReadouts;
    private float mrReadoutTick;
    private GameObject ChargeReadyEffect;
    private GameObject ChargingEffect;

    public Teleporter(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue)
        : base(eSegmentEntity.Teleporter, SpawnableObjectEnum.Teleporter, x, y, z, cube, flags, lValue,
            Vector3.zero, segment)
    {
        // Needed so UnityUpdate runs and the effects track the charge.
        mbNeedsUnityUpdate = true;
    }

    public override void DropGameObject()
    {
        base.DropGameObject();
        mbLinkedToGO = false;
    }

    public override void OnDelete()
    {
        // Only the server returns the held marker to the world, at the machine's own position.
        if (mTargetMarker != null && WorldScript.mbIsServer)
        {
            ItemManager.instance.DropItem(mTargetMarker, mnX, mnY, mnZ, Vector3.zero);
            mTargetMarker = null;
        }
    }

    public override void UnityUpdate()
    {
        if (!mbLinkedToGO)
        {
            // Returns before touching the effect fields, which stay null until the model exists.
            if (mWrapper == null || !mWrapper.mbHasGameObject)
            {
                return;
            }
            if (mWrapper.mGameObjectList == null)
            {
                Debug.LogError("Tele missing game object #0?");
            }
            if (mWrapper.mGameObjectList[0].gameObject == null)
            {
                Debug.LogError("Tele missing game object #0 (GO)?");
            }
            // Both effects are found by child name and start hidden until the charge checks below
            // enable one.
            this.ChargeReadyEffect = mWrapper.mGameObjectList[0].gameObject.transform.Search("Power Ready").gameObject;
            this.ChargeReadyEffect.SetActive(false);
            this.ChargingEffect = mWrapper.mGameObjectList[0].gameObject.transform.Search("Charging").gameObject;
            this.ChargingEffect.SetActive(false);
            mbLinkedToGO = true;
        }

        // Example: cost 10000 gives max 20000; 12000 stored shows the ready effect, 5000 shows
        // charging. With no target the max is 0 and both stay off.
        if (this.mrMaxPower > 0)
        {
            if (mrCurrentPower > mrMaxPower / 2)
            {
                // The ready state is applied only on the change, not repeated every frame.
                if (!this.ChargeReadyEffect.activeSelf)
                {
                    this.ChargeReadyEffect.SetActive(true);
                    this.ChargingEffect.SetActive(false);
                }
            }
            else
            {
                this.ChargeReadyEffect.SetActive(false);
                
                if (mrCurrentPower > TELEPORT_COST_FOR_ONE_KILOMETER_IN_FULL_T3_PSBS)
                {
                    this.ChargingEffect.SetActive(true);
                }
                else
                {
                    this.ChargingEffect.SetActive(false);
                }
            }
        }
        else
        {
            this.ChargingEffect.SetActive(false);
            this.ChargeReadyEffect.SetActive(false);
        }
    }

    public bool TeleportPlayer(Player player)
    {
        if (mTargetMarker == null || mTargetMarker.mLocX == 0)
        {
            return false;
        }

        // The full cost must be stored, so a teleport never drives power below zero.
        if (this.mrTeleportCost > mrCurrentPower)
        {
            return false;
        }

        player.TeleportTo(mTargetMarker.mLocX, mTargetMarker.mLocY, mTargetMarker.mLocZ, mTargetMarker.mLookVector);

        // Power is deducted after TeleportTo, then the entity is marked dirty so the new charge is
        // saved.
        this.mrCurrentPower -= mrTeleportCost;
        MarkDirtyDelayed();
        return true;
    }

    private void DetermineTeleportCost()
    {
        if (this.mTargetMarker == null || this.mTargetMarker.mLocX == 0)
        {
            mrTeleportCost = 0;
            mrMaxPower = 0;
            return;
        }

        Vector3 offset = new Vector3(mTargetMarker.mLocX - mnX, mTargetMarker.mLocY - mnY, mTargetMarker.mLocZ - mnZ);

        float dist = offset.magnitude;

        // Example: a target offset of (3, 4, 0) gives distance 5, cost 200 and max 400. The cap of
        // twice the cost lets a full charge pay for two jumps.
        mrTeleportCost = Mathf.Floor(dist * TELEPORT_COST_PER_METER);
        mrMaxPower = mrTeleportCost * 2;
    }

    public bool IsValidMarker(ItemBase item)
    {
        return item.mType == ItemType.ItemLocation;
    }

    public bool AttemptFetchMarker(Player player)
    {
        // Only the local player's inventory is searched; the first location item found is taken
        // from it as the marker.
        if (player != WorldScript.mLocalPlayer)
        {
            return false;
        }
        ItemBase markeritem = player.mInventory.FindFirstItem(ItemType.ItemLocation);
        if (markeritem != null)
        {
            mTargetMarker = markeritem as ItemLocation;
            // The marker leaves the inventory and is held by the machine until it is swapped,
            // cleared or returned by OnDelete.
            player.mInventory.RemoveSpecificItem(markeritem);

            DetermineTeleportCost();
            MarkDirtyDelayed();
            return true;
        }
        return false;
    }

    public void SwapMarker(ItemBase swapitem)
    {
        // A null or non-location item clears the target, which sets both cost and cap to 0.
        if (swapitem == null || swapitem.mType != ItemType.ItemLocation)
        {
            mTargetMarker = null;
        }
        else
        {
            mTargetMarker = swapitem as ItemLocation;
        }
        DetermineTeleportCost();
        MarkDirtyDelayed();
    }

    public string TargetToString()
    {
        if (mTargetMarker != null)
        {
            // Example output: "10#20#30@0#0#1"; SetMarker parses this same shape back.
            return string.Format("{0}#{1}#{2}@{3}#{4}#{5}", mTargetMarker.mLocX, mTargetMarker.mLocY, mTargetMarker.mLocZ,
                mTargetMarker.mLookVector.x, mTargetMarker.mLookVector.y, mTargetMarker.mLookVector.z);
        }
        return string.Empty;
    }

    public void SetMarker(string payloadString)
    {
        // An empty payload, which is what TargetToString returns with no marker, clears the
        // target.
        if (string.IsNullOrEmpty(payloadString))
        {
            mTargetMarker = null;
            DetermineTeleportCost();
            MarkDirtyDelayed();
            return;
        }

        //Malformed payloads are ignored.
        int seppos = payloadString.IndexOf("@");
        if (seppos < 0)
        {
            return;
        }
        string sposition = payloadString.Substring(0, seppos);
        string slookvector = payloadString.Substring(seppos + 1, payloadString.Length - (seppos + 1));

        // The first and last '#' split each half into three fields. Any extra '#' lands in the
        // middle field, where TryParse fails and the payload is dropped.
        int firstin = sposition.IndexOf("#");
        int lastin = sposition.LastIndexOf("#");
        if (firstin < 0 || lastin <= firstin)
        {
            return;
        }

        long lx;
        long ly;
        long lz;
        if (!long.TryParse(sposition.Substring(0, firstin), out lx) ||
            !long.TryParse(sposition.Substring(firstin + 1, lastin - (firstin + 1)), out ly) ||
            !long.TryParse(sposition.Substring(lastin + 1, sposition.Length - (lastin + 1)), out lz))
        {
            return;
        }

        firstin = slookvector.IndexOf("#");
        lastin = slookvector.LastIndexOf("#");
        if (firstin < 0 || lastin <= firstin)
        {
            return;
        }

        float mx;
        float my;
        float mz;
        if (!float.TryParse(slookvector.Substring(0, firstin), out mx) ||
            !float.TryParse(slookvector.Substring(firstin + 1, lastin - (firstin + 1)), out my) ||
            !float.TryParse(slookvector.Substring(lastin + 1, slookvector.Length - (lastin + 1)), out mz))
        {
            return;
        }

        // A fresh marker item is built from the parsed values and replaces any current one.
        ItemLocation markeritem = ItemManager.SpawnItem(ItemEntries.LocationMarker) as ItemLocation;
        if (markeritem == null)
        {
            return;
        }

        markeritem.mLocX = lx;
        markeritem.mLocY = ly;
        markeritem.mLocZ = lz;

        markeritem.mLookVector = new Vector3(mx, my, mz);
        this.mTargetMarker = markeritem;

        this.DetermineTeleportCost();

        MarkDirtyDelayed();
    }

    /// <summary>
    /// Uses the same unset-marker test and offset as DetermineTeleportCost, but returns the raw
    /// distance.
    /// </summary>
    public float GetTeleportDistance()
    {
        if (mTargetMarker == null || mTargetMarker.mLocX == 0)
        {
            return 0;
        }

        Vector3 offset = new Vector3(mTargetMarker.mLocX - mnX, mTargetMarker.mLocY - mnY, mTargetMarker.mLocZ - mnZ);

        return offset.magnitude;
    }

    public override bool ShouldSave()
    {
        return true;
    }

    public override void Write(BinaryWriter writer)
    {
        // Power is written before the marker, and Read must keep this order.
        writer.Write(mrCurrentPower);

        ItemFile.SerialiseItem(mTargetMarker, writer);
        
    }

    public override void Read(BinaryReader reader, int entityVersion)
    {
        mrCurrentPower = reader.ReadSingle();
         
        ItemBase marker = ItemFile.DeserialiseItem(reader);
        // With no marker stored, the cost and max keep their earlier values, which for a new
        // entity are 0.
        if (marker == null)
        {
            return;
        }

        if (marker.mType == ItemType.ItemLocation)
        {
            mTargetMarker = marker as ItemLocation;
            // Restores the cost and the cap, which are not written to the save.
            DetermineTeleportCost();
        }
    }

    public float GetRemainingPowerCapacity()
    {
        float capacity = mrMaxPower - mrCurrentPower;
        // Current power can exceed the max after a nearer target lowers the cap, so the value is
        // clamped at 0.
        if (capacity < 0f)
        {
            capacity = 0f;
        }
        return capacity;
    }

    public float GetMaximumDeliveryRate()
    {
        // No per-delivery rate limit; only GetRemainingPowerCapacity bounds deliveries.
        return float.MaxValue;
    }

    public float GetMaxPower()
    {
        return mrMaxPower;
    }

    public bool DeliverPower(float amount)
    {
        // An amount larger than the spare room is refused whole, not partly accepted.
        if (amount > GetRemainingPowerCapacity())
        {
            return false;
        }

        this.mrCurrentPower += amount;

        MarkDirtyDelayed();

        return true;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        // Power is requested only while a target with a nonzero cost is set.
        return mrTeleportCost > 0;
    }
}
