/*
 * Takes one conveyor, transport pipe or minecart track at a time from an adjacent storage hopper
 * and places it in a straight line ahead of its block, one block further out per build, until
 * mnSearchDistance reaches mnMaxSearchDistance. LowFrequencyUpdate finds a hopper on one of the
 * six faces, takes an item, waits out a build delay, pays for the build and calls UpdateSearch.
 * UpdateSearch then skips a block that already matches, stops at an obstruction, or builds and
 * moves on. UnityUpdate moves the Builder model toward the current build spot and tints the work
 * light by state. Write and Read save the carried item, and a reload restarts the line at distance
 * 1.
 */
using System;
using System.IO;
using UnityEngine;

public class AutoBuilder : MachineEntity, PowerConsumerInterface
{
    public AutoBuilder(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) : base(eSegmentEntity.AutoBuilder, SpawnableObjectEnum.AutoBuilder, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        base.mbNeedsLowFrequencyUpdate = true;
        base.mbNeedsUnityUpdate = true;
        this.mForwards = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.forward;
        this.mForwards.Normalize();
        this.mUp = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.up;
        this.mUp.Normalize();
        // The line starts at the block directly in front.
        this.mnSearchDistance = 1;
        this.meCarriedObject = AutoBuilder.eCarriedObject.eNone;
        this.mePreviousCarriedObject = this.meCarriedObject;
        this.mFlags = flags;
        // Field initialisers run first, so this is 48 + 256 = 304. A build at distance d costs
        // PowerPerBuild + d, so even the furthest build, at 255, costs only 303.
        this.mrMaxPower = this.PowerPerBuild + (float)this.mnMaxSearchDistance;
    }

    public override void DropGameObject()
    {
        base.DropGameObject();
        // Clearing the link flag makes UnityUpdate look up the model parts again.
        this.mbLinkedToGO = false;
    }

    public override void OnUpdateRotation(byte newFlags)
    {
        base.OnUpdateRotation(newFlags);
        this.mFlags = newFlags;
        this.mForwards = SegmentCustomRenderer.GetRotationQuaternion(this.mFlags) * Vector3.forward;
        this.mForwards.Normalize();
        // Turning the block restarts the line at the first block in the new direction, and also
        // lets a line stopped by an obstruction build again.
        this.mnSearchDistance = 1;
    }

    public override void LowFrequencyUpdate()
    {
        // Counts ticks since the last build; used below to decide when to forget the hopper.
        this.mnTimeSinceBuild++;
        // A finished line does no more work at all, not even hopper checks.
        bool lbAtMaxDistance = this.mnSearchDistance >= this.mnMaxSearchDistance;
        if (lbAtMaxDistance)
        {
            return;
        }
        bool lbNoHopper = !this.mbHasHopper;
        if (lbNoHopper)
        {
            StorageHopper storageHopper = null;
            // LookForHopper picks its face from mnLFUpdates, which goes up after each try. Six
            // tries therefore cover all six faces once, starting where the previous search
            // stopped.
            for (int i = 0; i < 6; i++)
            {
                storageHopper = this.LookForHopper();
                this.mnLFUpdates++;
                bool lbHopperOnFace = storageHopper != null;
                if (lbHopperOnFace)
                {
                    break;
                }
            }
            bool lbHopperFound = storageHopper != null;
            if (lbHopperFound)
            {
                this.mbHasHopper = true;
            }
        }
        // A new item is only taken once the last one is placed; an item kept after a skip or an
        // obstruction stays carried across ticks.
        bool lbCarryingNothing = this.meCarriedObject == AutoBuilder.eCarriedObject.eNone;
        if (lbCarryingNothing)
        {
            // This extra increment moves the starting face on by one before the loop.
            this.mnLFUpdates++;
            StorageHopper storageHopper2 = null;
            for (int i = 0; i < 6; i++)
            {
                storageHopper2 = this.LookForHopper();
                this.mnLFUpdates++;
                bool lbHopperOnFace = storageHopper2 != null;
                if (lbHopperOnFace)
                {
                    break;
                }
            }
            bool lbNoHopperFound = storageHopper2 == null;
            if (lbNoHopperFound)
            {
                // mbHasHopper is cleared only after more than 6 ticks without a build, so a hopper
                // that is briefly empty right after a build keeps the flag.
                bool lbLongSinceBuild = this.mnTimeSinceBuild > 6;
                if (lbLongSinceBuild)
                {
                    this.mbHasHopper = false;
                }
                return;
            }
            this.mbHasHopper = true;
            // Items are tried in a fixed order: conveyor value 11, then value 0, then value 2.
            // Each counts only if exactly one comes out, and the first success decides the carried
            // type.
            bool lbTookBasicConveyor = storageHopper2.RemoveInventoryCube(eCubeTypes.Conveyor, 11, 1) == 1;
            if (lbTookBasicConveyor)
            {
                this.meCarriedObject = AutoBuilder.eCarriedObject.ebBasicConveyor;
            }
            else
            {
                bool lbTookConveyor = storageHopper2.RemoveInventoryCube(eCubeTypes.Conveyor, 0, 1) == 1;
                if (lbTookConveyor)
                {
                    this.meCarriedObject = AutoBuilder.eCarriedObject.eConveyor;
                }
                else
                {
                    bool lbTookTransportPipe = storageHopper2.RemoveInventoryCube(eCubeTypes.Conveyor, 2, 1) == 1;
                    if (lbTookTransportPipe)
                    {
                        this.meCarriedObject = AutoBuilder.eCarriedObject.eTransportPipe;
                    }
                    else
                    {
                        // Minecart track is only taken when the facing has no vertical part, so a
                        // builder pointing up or down never takes it.
                        bool lbTookTrack = this.mForwards.y == 0f && storageHopper2.RemoveInventoryCube(eCubeTypes.MinecartTrack, 0, 1) == 1;
                        if (lbTookTrack)
                        {
                            this.meCarriedObject = AutoBuilder.eCarriedObject.eMinecartTrack;
                            Debug.LogWarning("Found a minecart track!");
                        }
                    }
                }
            }
            bool lbTookNothing = this.meCarriedObject == AutoBuilder.eCarriedObject.eNone;
            if (lbTookNothing)
            {
                return;
            }
            // mePreviousCarriedObject is only seeded here when it is empty; after each build it
            // holds the type just placed.
            bool lbNoPreviousCarried = this.mePreviousCarriedObject == AutoBuilder.eCarriedObject.eNone;
            if (lbNoPreviousCarried)
            {
                this.mePreviousCarriedObject = this.meCarriedObject;
            }
        }
        // Three ticks are skipped after each build attempt, so at most one attempt runs every
        // fourth tick.
        bool lbWaiting = this.mnBuildDelay > 0;
        if (lbWaiting)
        {
            this.mnBuildDelay--;
        }
        else
        {
            // The cost grows with distance: at distance 10 a build needs 48 + 10 = 58. A distance
            // of 0, left by an obstruction, stops building until OnUpdateRotation or Read sets it
            // back to 1. The power is spent before UpdateSearch, whatever UpdateSearch then does.
            bool lbCanAffordBuild = this.mnSearchDistance > 0 && this.mrCurrentPower >= this.PowerPerBuild + (float)this.mnSearchDistance;
            if (lbCanAffordBuild)
            {
                this.mrCurrentPower -= this.PowerPerBuild + (float)this.mnSearchDistance;
                this.UpdateSearch();
                this.mnBuildDelay = 3;
            }
        }
    }

    /// <summary>
    /// Checks one face per call, chosen by mnLFUpdates modulo 6: 0 is -X, 1 is +X, 2 is -Y, 3 is
    /// +Y, 4 is -Z and 5 is +Z. Example: mnLFUpdates 14 gives 2, the block below. It returns null
    /// for an unloaded segment, a cube that is not a hopper, a missing entity, an AddOnly or Locked
    /// hopper, or an empty one.
    /// </summary>
    private StorageHopper LookForHopper()
    {
        long lnCheckX = this.mnX;
        long lnCheckY = this.mnY;
        long lnCheckZ = this.mnZ;
        int lnOffsetX = 0;
        int lnOffsetY = 0;
        int lnOffsetZ = 0;
        bool lbFaceMinusX = this.mnLFUpdates % 6 == 0;
        if (lbFaceMinusX)
        {
            lnOffsetX--;
        }
        bool lbFacePlusX = this.mnLFUpdates % 6 == 1;
        if (lbFacePlusX)
        {
            lnOffsetX++;
        }
        bool lbFaceMinusY = this.mnLFUpdates % 6 == 2;
        if (lbFaceMinusY)
        {
            lnOffsetY--;
        }
        bool lbFacePlusY = this.mnLFUpdates % 6 == 3;
        if (lbFacePlusY)
        {
            lnOffsetY++;
        }
        bool lbFaceMinusZ = this.mnLFUpdates % 6 == 4;
        if (lbFaceMinusZ)
        {
            lnOffsetZ--;
        }
        bool lbFacePlusZ = this.mnLFUpdates % 6 == 5;
        if (lbFacePlusZ)
        {
            lnOffsetZ++;
        }
        lnCheckX += (long)lnOffsetX;
        lnCheckY += (long)lnOffsetY;
        lnCheckZ += (long)lnOffsetZ;
        Segment segment = base.AttemptGetSegment(lnCheckX, lnCheckY, lnCheckZ);
        bool lbNoSegment = segment == null;
        StorageHopper result;
        if (lbNoSegment)
        {
            result = null;
        }
        else
        {
            ushort cube = segment.GetCube(lnCheckX, lnCheckY, lnCheckZ);
            bool lbHopperCube = cube == eCubeTypes.StorageHopper;
            if (lbHopperCube)
            {
                StorageHopper storageHopper = (StorageHopper)segment.FetchEntity(eSegmentEntity.StorageHopper, lnCheckX, lnCheckY, lnCheckZ);
                bool lbNoHopperEntity = storageHopper == null;
                if (lbNoHopperEntity)
                {
                    result = null;
                }
                else
                {
                    bool lbAddOnly = storageHopper.mPermissions == StorageHopper.ePermissions.AddOnly;
                    if (lbAddOnly)
                    {
                        result = null;
                    }
                    else
                    {
                        bool lbLocked = storageHopper.mPermissions == StorageHopper.ePermissions.Locked;
                        if (lbLocked)
                        {
                            result = null;
                        }
                        else
                        {
                            bool lbEmpty = storageHopper.mnStorageUsed == 0;
                            if (lbEmpty)
                            {
                                result = null;
                            }
                            else
                            {
                                result = storageHopper;
                            }
                        }
                    }
                }
            }
            else
            {
                result = null;
            }
        }
        return result;
    }

    /// <summary>
    /// Handles one target block at mnSearchDistance along mForwards. A block that already holds the
    /// carried item is skipped: the distance grows and the item stays carried for the next block.
    /// An entity, an object or ore stops the line by setting the distance to 0. Any other block is
    /// replaced by the carried item, which is then released.
    /// </summary>
    private void UpdateSearch()
    {
        bool lbCarryingNothing = this.meCarriedObject == AutoBuilder.eCarriedObject.eNone;
        if (!lbCarryingNothing)
        {
            long lnTargetX = this.mnX;
            long lnTargetY = this.mnY;
            long lnTargetZ = this.mnZ;
            // Each axis offset is truncated toward zero when cast to long. Example: a facing of
            // (0, 0, 1) at distance 5 targets z + 5.
            lnTargetX += (long)(this.mForwards.x * (float)this.mnSearchDistance);
            lnTargetY += (long)(this.mForwards.y * (float)this.mnSearchDistance);
            lnTargetZ += (long)(this.mForwards.z * (float)this.mnSearchDistance);
            bool lbTargetIsSelf = this.mnX == lnTargetX && this.mnY == lnTargetY && this.mnZ == lnTargetZ;
            if (lbTargetIsSelf)
            {
                Debug.LogError("Error, AutoBuilder is about to kill itself");
            }
            Segment segment = base.AttemptGetSegment(lnTargetX, lnTargetY, lnTargetZ);
            bool lbNoSegment = segment == null;
            // If the segment is not loaded nothing changes, though the caller has already spent
            // the power.
            if (!lbNoSegment)
            {
                ushort cube = segment.GetCube(lnTargetX, lnTargetY, lnTargetZ);
                ushort mValue = segment.GetCubeData(lnTargetX, lnTargetY, lnTargetZ).mValue;
                // A block counts as already built only when both its cube type and its value match
                // the carried type: value 11, 0 or 2 for the conveyor types and 0 for track.
                bool lbSameAsCarried = false;
                bool lbSameBasicConveyor = cube == eCubeTypes.Conveyor && (int)mValue == 11 && this.meCarriedObject == AutoBuilder.eCarriedObject.ebBasicConveyor;
                if (lbSameBasicConveyor)
                {
                    lbSameAsCarried = true;
                }
                bool lbSameConveyor = cube == eCubeTypes.Conveyor && (int)mValue == 0 && this.meCarriedObject == AutoBuilder.eCarriedObject.eConveyor;
                if (lbSameConveyor)
                {
                    lbSameAsCarried = true;
                }
                bool lbSameTransportPipe = cube == eCubeTypes.Conveyor && (int)mValue == 2 && this.meCarriedObject == AutoBuilder.eCarriedObject.eTransportPipe;
                if (lbSameTransportPipe)
                {
                    lbSameAsCarried = true;
                }
                bool lbSameTrack = cube == eCubeTypes.MinecartTrack && (int)mValue == 0 && this.meCarriedObject == AutoBuilder.eCarriedObject.eMinecartTrack;
                if (lbSameTrack)
                {
                    lbSameAsCarried = true;
                }
                bool lbSkip = lbSameAsCarried;
                if (lbSkip)
                {
                    this.mnSearchDistance++;
                    this.Blocked = false;
                }
                else
                {
                    // An obstruction also clears mePreviousCarriedObject. The carried item is
                    // kept, so no new item is taken from the hopper.
                    bool lbObstructed = CubeHelper.HasEntity(cube) || CubeHelper.HasObject(cube) || CubeHelper.IsOre(cube);
                    if (lbObstructed)
                    {
                        this.Blocked = true;
                        this.mnSearchDistance = 0;
                        this.mePreviousCarriedObject = AutoBuilder.eCarriedObject.eNone;
                    }
                    else
                    {
                        bool lbCarryingBasicConveyor = this.meCarriedObject == AutoBuilder.eCarriedObject.ebBasicConveyor;
                        if (lbCarryingBasicConveyor)
                        {
                            // Each carried type places its own cube type and value, oriented by
                            // this block's flags.
                            WorldScript.instance.BuildOrientationFromEntity(segment, lnTargetX, lnTargetY, lnTargetZ, 513, 11, this.mFlags);
                        }
                        bool lbCarryingConveyor = this.meCarriedObject == AutoBuilder.eCarriedObject.eConveyor;
                        if (lbCarryingConveyor)
                        {
                            WorldScript.instance.BuildOrientationFromEntity(segment, lnTargetX, lnTargetY, lnTargetZ, 513, 0, this.mFlags);
                        }
                        bool lbCarryingTransportPipe = this.meCarriedObject == AutoBuilder.eCarriedObject.eTransportPipe;
                        if (lbCarryingTransportPipe)
                        {
                            WorldScript.instance.BuildOrientationFromEntity(segment, lnTargetX, lnTargetY, lnTargetZ, 513, 2, this.mFlags);
                        }
                        bool lbCarryingTrack = this.meCarriedObject == AutoBuilder.eCarriedObject.eMinecartTrack;
                        if (lbCarryingTrack)
                        {
                            WorldScript.instance.BuildOrientationFromEntity(segment, lnTargetX, lnTargetY, lnTargetZ, 538, 0, this.mFlags);
                        }
                        // Clearing meCarriedObject makes the next tick take a new item, and
                        // resetting mnTimeSinceBuild keeps the hopper flag set.
                        this.mePreviousCarriedObject = this.meCarriedObject;
                        this.meCarriedObject = AutoBuilder.eCarriedObject.eNone;
                        this.mnSearchDistance++;
                        this.mnTimeSinceBuild = 0;
                        this.Blocked = false;
                    }
                }
            }
        }
    }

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
            this.Builder = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("Builder").gameObject;
            this.WorkLight = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("WorkLight").gameObject.GetComponent<Light>();
            this.mbLinkedToGO = true;
        }
        // The arm targets the last block built, mnSearchDistance - 1 along mForwards from the
        // model, raised half a block along mUp. At the end of the line it returns to the machine.
        Vector3 lTargetPos = this.mWrapper.mGameObjectList[0].gameObject.transform.position;
        int lnArmDistance = this.mnSearchDistance - 1;
        bool lbEndReached = this.mnSearchDistance == this.mnMaxSearchDistance;
        if (lbEndReached)
        {
            lnArmDistance = 0;
        }
        lTargetPos.x += (float)((long)(this.mForwards.x * (float)lnArmDistance));
        lTargetPos.y += (float)((long)(this.mForwards.y * (float)lnArmDistance));
        lTargetPos.z += (float)((long)(this.mForwards.z * (float)lnArmDistance));
        lTargetPos += this.mUp * 0.5f;
        // The step is cut to unit length when more than 1 unit away, so the arm moves at most 1
        // unit per second, or 8 when heading home, and slows as it gets close.
        Vector3 lVelocity = lTargetPos - this.Builder.transform.position;
        bool lbFar = lVelocity.sqrMagnitude > 1f;
        if (lbFar)
        {
            lVelocity.Normalize();
        }
        bool lbGoingHome = lnArmDistance == 0;
        if (lbGoingHome)
        {
            lVelocity *= 8f;
        }
        this.Builder.transform.position += lVelocity * Time.deltaTime;
        bool lbLineDone = this.mnSearchDistance == this.mnMaxSearchDistance;
        if (lbLineDone)
        {
            // The light colour eases per frame: to green at 10% when the line is done, to red at
            // 1% when stored power is below PowerPerBuild alone, and otherwise to blue at 75%.
            this.WorkLight.color = Color.Lerp(this.WorkLight.color, Color.green, 0.1f);
        }
        else
        {
            bool lbLowPower = this.mrCurrentPower < this.PowerPerBuild;
            if (lbLowPower)
            {
                this.WorkLight.color = Color.Lerp(this.WorkLight.color, Color.red, 0.01f);
            }
            else
            {
                this.WorkLight.color = Color.Lerp(this.WorkLight.color, Color.blue, 0.75f);
            }
        }
    }

    public override void UnitySuspended()
    {
        // The cached objects are released and mbLinkedToGO is cleared, so UnityUpdate looks them
        // up again.
        this.Builder = null;
        this.WorkLight = null;
        this.mbLinkedToGO = false;
    }

    public float GetRemainingPowerCapacity()
    {
        return this.mrMaxPower - this.mrCurrentPower;
    }

    public float GetMaximumDeliveryRate()
    {
        // Only the remaining capacity limits a delivery; the rate itself has no cap.
        return float.MaxValue;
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
        // Power is accepted all or nothing: with 300 of 304 stored, a delivery of 5 is refused
        // whole.
        bool lbOverCapacity = amount > this.GetRemainingPowerCapacity();
        bool result;
        if (lbOverCapacity)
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

    public override bool ShouldSave()
    {
        // Always saved, so the carried item survives a reload.
        return true;
    }

    public override void Write(BinaryWriter writer)
    {
        // The layout is an int distance, a bool written as false, the carried type as an int, then
        // seven zero floats: 37 bytes in all. Read must consume the same values in the same order.
        writer.Write(this.mnSearchDistance);
        writer.Write(false);
        float lrPlaceholder = 0f;
        writer.Write((int)this.meCarriedObject);
        writer.Write(lrPlaceholder);
        writer.Write(lrPlaceholder);
        writer.Write(lrPlaceholder);
        writer.Write(lrPlaceholder);
        writer.Write(lrPlaceholder);
        writer.Write(lrPlaceholder);
        writer.Write(lrPlaceholder);
    }

    public override void Read(BinaryReader reader, int entityVersion)
    {
        this.mnSearchDistance = reader.ReadInt32();
        // The saved distance is read to keep the stream aligned, then replaced by 1. A loaded
        // builder therefore walks its line again from the first block, skipping matching blocks
        // one build attempt at a time and paying power for each.
        this.mnSearchDistance = 1;
        reader.ReadBoolean();
        // Carried types are stored as enum integers, so the enum's member order is part of the
        // save format.
        this.meCarriedObject = (AutoBuilder.eCarriedObject)reader.ReadInt32();
        this.mePreviousCarriedObject = this.meCarriedObject;
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
    }

    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        // Shows the builder in a holobase as the plain preview cube.
        HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
        holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
        return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
    }

    public bool Active;

    public float mrCurrentPower;

    public float mrNormalisedPower;

    public float mrPowerSpareCapacity;

    public float mrMaxPower = 304f;

    /// <summary>
    /// The length of the line in blocks; reaching it ends all work.
    /// </summary>
    public int mnMaxSearchDistance = 256;

    private Vector3 mUp;

    private Vector3 mForwards;

    /// <summary>
    /// The next block to handle, counted in blocks along mForwards; 0 after an obstruction.
    /// </summary>
    public int mnSearchDistance;

    private Light WorkLight;

    private GameObject Builder;

    public float PowerPerBuild = 48f;

    /// <summary>
    /// Ticks still to wait before the next build attempt.
    /// </summary>
    private int mnBuildDelay;

    /// <summary>
    /// A counter whose value modulo 6 picks the face LookForHopper checks.
    /// </summary>
    private int mnLFUpdates;

    /// <summary>
    /// The item taken from the hopper and not yet placed; eNone means the next tick takes one.
    /// </summary>
    public AutoBuilder.eCarriedObject meCarriedObject;

    public AutoBuilder.eCarriedObject mePreviousCarriedObject;

    public bool mbHasHopper;

    /// <summary>
    /// Set when the last attempt hit an obstruction, and cleared by a skip or a build.
    /// </summary>
    public bool Blocked;

    public int mnTimeSinceBuild;

    private bool mbLinkedToGO;

    private bool mbJustLoaded;

    /// <summary>
    /// Saved as an int, so the member order fixes the stored values: eNone 0, eConveyor 1,
    /// eTransportPipe 2, eMinecartTrack 3, ebBasicConveyor 4.
    /// </summary>
    public enum eCarriedObject
    {
        eNone,

        eConveyor,

        eTransportPipe,

        eMinecartTrack,

        ebBasicConveyor
    }
}
