using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Takes one conveyor, pipe or track item at a time from an adjacent storage hopper and places it
/// in the first free cube straight ahead, walking outward up to mnMaxSearchDistance cubes.
/// </summary>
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
        this.mnSearchDistance = 1;
        this.meCarriedObject = AutoBuilder.eCarriedObject.eNone;
        this.mePreviousCarriedObject = this.meCarriedObject;
        this.mFlags = flags;
        // The maximum charge is just enough for the most expensive build, 48 + 256 = 304, the same
        // as the field's starting value.
        this.mrMaxPower = this.PowerPerBuild + (float)this.mnMaxSearchDistance;
    }

    public override void DropGameObject()
    {
        base.DropGameObject();
        this.mbLinkedToGO = false;
    }

    public override void OnUpdateRotation(byte newFlags)
    {
        base.OnUpdateRotation(newFlags);
        this.mFlags = newFlags;
        this.mForwards = SegmentCustomRenderer.GetRotationQuaternion(this.mFlags) * Vector3.forward;
        this.mForwards.Normalize();
        // A new facing means a new line, so the walk starts again at the neighbouring cube.
        this.mnSearchDistance = 1;
    }

    /// <summary>
    /// Once mnSearchDistance reaches the maximum the builder stops for good, until a rotation or a
    /// reload sets the distance back to 1.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        this.mnTimeSinceBuild++;
        bool flag = this.mnSearchDistance >= this.mnMaxSearchDistance;
        if (flag)
        {
            return;
        }
        bool flag2 = !this.mbHasHopper;
        if (flag2)
        {
            StorageHopper storageHopper = null;
            // LookForHopper checks a different face on each call, chosen by mnLFUpdates % 6, and
            // each pass of this loop moves mnLFUpdates on, so six tries cover all faces.
            for (int i = 0; i < 6; i++)
            {
                storageHopper = this.LookForHopper();
                this.mnLFUpdates++;
                bool flag3 = storageHopper != null;
                if (flag3)
                {
                    break;
                }
            }
            bool flag4 = storageHopper != null;
            if (flag4)
            {
                this.mbHasHopper = true;
            }
        }
        bool flag5 = this.meCarriedObject == AutoBuilder.eCarriedObject.eNone;
        if (flag5)
        {
            // This extra increment moves the starting face forward, so the faces tried are not the
            // same on every update.
            this.mnLFUpdates++;
            StorageHopper storageHopper2 = null;
            for (int i = 0; i < 6; i++)
            {
                storageHopper2 = this.LookForHopper();
                this.mnLFUpdates++;
                bool flag6 = storageHopper2 != null;
                if (flag6)
                {
                    break;
                }
            }
            bool flag7 = storageHopper2 == null;
            if (flag7)
            {
                // The hopper flag is cleared only after more than 6 updates without a build, so a
                // short gap between hoppers does not reset it.
                bool flag8 = this.mnTimeSinceBuild > 6;
                if (flag8)
                {
                    this.mbHasHopper = false;
                }
                return;
            }
            this.mbHasHopper = true;
            // Items are tried in a fixed order: basic conveyor, conveyor, transport pipe, then
            // track. One unit of the first one present is taken.
            bool flag9 = storageHopper2.RemoveInventoryCube(513, 11, 1) == 1;
            if (flag9)
            {
                this.meCarriedObject = AutoBuilder.eCarriedObject.ebBasicConveyor;
            }
            else
            {
                bool flag10 = storageHopper2.RemoveInventoryCube(513, 0, 1) == 1;
                if (flag10)
                {
                    this.meCarriedObject = AutoBuilder.eCarriedObject.eConveyor;
                }
                else
                {
                    bool flag11 = storageHopper2.RemoveInventoryCube(513, 2, 1) == 1;
                    if (flag11)
                    {
                        this.meCarriedObject = AutoBuilder.eCarriedObject.eTransportPipe;
                    }
                    else
                    {
                        // Track is taken only when the builder faces horizontally, so a builder
                        // facing up or down never lays rails.
                        bool flag12 = this.mForwards.y == 0f && storageHopper2.RemoveInventoryCube(538, 0, 1) == 1;
                        if (flag12)
                        {
                            this.meCarriedObject = AutoBuilder.eCarriedObject.eMinecartTrack;
                            Debug.LogWarning("Found a minecart track!");
                        }
                    }
                }
            }
            bool flag13 = this.meCarriedObject == AutoBuilder.eCarriedObject.eNone;
            if (flag13)
            {
                return;
            }
            bool flag14 = this.mePreviousCarriedObject == AutoBuilder.eCarriedObject.eNone;
            if (flag14)
            {
                this.mePreviousCarriedObject = this.meCarriedObject;
            }
        }
        // After each build step the builder waits 3 low-frequency updates.
        bool flag15 = this.mnBuildDelay > 0;
        if (flag15)
        {
            this.mnBuildDelay--;
        }
        else
        {
            // Each step costs PowerPerBuild plus the current distance, so the cube 100 ahead costs
            // 148. A distance of 0, set when blocked, stops building until the builder is rotated
            // or reloaded.
            bool flag16 = this.mnSearchDistance > 0 && this.mrCurrentPower >= this.PowerPerBuild + (float)this.mnSearchDistance;
            if (flag16)
            {
                this.mrCurrentPower -= this.PowerPerBuild + (float)this.mnSearchDistance;
                this.UpdateSearch();
                this.mnBuildDelay = 3;
            }
        }
    }

    /// <summary>
    /// Returns the hopper on the face chosen by mnLFUpdates % 6, in the order -x, +x, -y, +y, -z,
    /// +z, or null. Hoppers that are add-only, locked or empty are skipped.
    /// </summary>
    private StorageHopper LookForHopper()
    {
        long num = this.mnX;
        long num2 = this.mnY;
        long num3 = this.mnZ;
        int num4 = 0;
        int num5 = 0;
        int num6 = 0;
        bool flag = this.mnLFUpdates % 6 == 0;
        if (flag)
        {
            num4--;
        }
        bool flag2 = this.mnLFUpdates % 6 == 1;
        if (flag2)
        {
            num4++;
        }
        bool flag3 = this.mnLFUpdates % 6 == 2;
        if (flag3)
        {
            num5--;
        }
        bool flag4 = this.mnLFUpdates % 6 == 3;
        if (flag4)
        {
            num5++;
        }
        bool flag5 = this.mnLFUpdates % 6 == 4;
        if (flag5)
        {
            num6--;
        }
        bool flag6 = this.mnLFUpdates % 6 == 5;
        if (flag6)
        {
            num6++;
        }
        num += (long)num4;
        num2 += (long)num5;
        num3 += (long)num6;
        Segment segment = base.AttemptGetSegment(num, num2, num3);
        bool flag7 = segment == null;
        StorageHopper result;
        if (flag7)
        {
            result = null;
        }
        else
        {
            ushort cube = segment.GetCube(num, num2, num3);
            bool flag8 = cube == 505;
            if (flag8)
            {
                StorageHopper storageHopper = (StorageHopper)segment.FetchEntity(eSegmentEntity.StorageHopper, num, num2, num3);
                bool flag9 = storageHopper == null;
                if (flag9)
                {
                    result = null;
                }
                else
                {
                    bool flag10 = storageHopper.mPermissions == StorageHopper.ePermissions.AddOnly;
                    if (flag10)
                    {
                        result = null;
                    }
                    else
                    {
                        bool flag11 = storageHopper.mPermissions == StorageHopper.ePermissions.Locked;
                        if (flag11)
                        {
                            result = null;
                        }
                        else
                        {
                            bool flag12 = storageHopper.mnStorageUsed == 0;
                            if (flag12)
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

    private void UpdateSearch()
    {
        bool flag = this.meCarriedObject == AutoBuilder.eCarriedObject.eNone;
        if (!flag)
        {
            long num = this.mnX;
            long num2 = this.mnY;
            long num3 = this.mnZ;
            // The target is the cube mnSearchDistance steps ahead. The cast truncates, so a facing
            // off the axes would be rounded toward the builder.
            num += (long)(this.mForwards.x * (float)this.mnSearchDistance);
            num2 += (long)(this.mForwards.y * (float)this.mnSearchDistance);
            num3 += (long)(this.mForwards.z * (float)this.mnSearchDistance);
            bool flag2 = this.mnX == num && this.mnY == num2 && this.mnZ == num3;
            if (flag2)
            {
                Debug.LogError("Error, AutoBuilder is about to kill itself");
            }
            Segment segment = base.AttemptGetSegment(num, num2, num3);
            bool flag3 = segment == null;
            if (!flag3)
            {
                ushort cube = segment.GetCube(num, num2, num3);
                ushort mValue = segment.GetCubeData(num, num2, num3).mValue;
                bool flag4 = false;
                // A cube that already holds the same item and value as the one carried is passed
                // over, and the item is kept for the next cube.
                bool flag5 = cube == 513 && (int)mValue == 11 && this.meCarriedObject == AutoBuilder.eCarriedObject.ebBasicConveyor;
                if (flag5)
                {
                    flag4 = true;
                }
                bool flag6 = cube == 513 && (int)mValue == 0 && this.meCarriedObject == AutoBuilder.eCarriedObject.eConveyor;
                if (flag6)
                {
                    flag4 = true;
                }
                bool flag7 = cube == 513 && (int)mValue == 2 && this.meCarriedObject == AutoBuilder.eCarriedObject.eTransportPipe;
                if (flag7)
                {
                    flag4 = true;
                }
                bool flag8 = cube == 538 && (int)mValue == 0 && this.meCarriedObject == AutoBuilder.eCarriedObject.eMinecartTrack;
                if (flag8)
                {
                    flag4 = true;
                }
                bool flag9 = flag4;
                if (flag9)
                {
                    this.mnSearchDistance++;
                    this.Blocked = false;
                }
                else
                {
                    // Entities, objects and ore block the line. The distance becomes 0, which
                    // stops further building, and the carried item is kept.
                    bool flag10 = CubeHelper.HasEntity(cube) || CubeHelper.HasObject(cube) || CubeHelper.IsOre(cube);
                    if (flag10)
                    {
                        this.Blocked = true;
                        this.mnSearchDistance = 0;
                        this.mePreviousCarriedObject = AutoBuilder.eCarriedObject.eNone;
                    }
                    else
                    {
                        bool flag11 = this.meCarriedObject == AutoBuilder.eCarriedObject.ebBasicConveyor;
                        if (flag11)
                        {
                            // The piece is placed using the builder's own rotation flags, so it
                            // faces the same way as the builder.
                            WorldScript.instance.BuildOrientationFromEntity(segment, num, num2, num3, 513, 11, this.mFlags);
                        }
                        bool flag12 = this.meCarriedObject == AutoBuilder.eCarriedObject.eConveyor;
                        if (flag12)
                        {
                            WorldScript.instance.BuildOrientationFromEntity(segment, num, num2, num3, 513, 0, this.mFlags);
                        }
                        bool flag13 = this.meCarriedObject == AutoBuilder.eCarriedObject.eTransportPipe;
                        if (flag13)
                        {
                            WorldScript.instance.BuildOrientationFromEntity(segment, num, num2, num3, 513, 2, this.mFlags);
                        }
                        bool flag14 = this.meCarriedObject == AutoBuilder.eCarriedObject.eMinecartTrack;
                        if (flag14)
                        {
                            WorldScript.instance.BuildOrientationFromEntity(segment, num, num2, num3, 538, 0, this.mFlags);
                        }
                        // After placing, the builder is empty, so the next update takes a new item
                        // from the hopper before moving further out.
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
        bool flag = !this.mbLinkedToGO;
        if (flag)
        {
            bool flag2 = this.mWrapper == null || !this.mWrapper.mbHasGameObject;
            if (flag2)
            {
                return;
            }
            this.Builder = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("Builder").gameObject;
            this.WorkLight = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("WorkLight").gameObject.GetComponent<Light>();
            this.mbLinkedToGO = true;
        }
        Vector3 vector = this.mWrapper.mGameObjectList[0].gameObject.transform.position;
        // The builder arm hovers over the last cube it handled. Once the end of the line is
        // reached it goes back home.
        int num = this.mnSearchDistance - 1;
        bool flag3 = this.mnSearchDistance == this.mnMaxSearchDistance;
        if (flag3)
        {
            num = 0;
        }
        vector.x += (float)((long)(this.mForwards.x * (float)num));
        vector.y += (float)((long)(this.mForwards.y * (float)num));
        vector.z += (float)((long)(this.mForwards.z * (float)num));
        vector += this.mUp * 0.5f;
        Vector3 vector2 = vector - this.Builder.transform.position;
        bool flag4 = vector2.sqrMagnitude > 1f;
        if (flag4)
        {
            vector2.Normalize();
        }
        // The return home is 8 times faster than moving along the line.
        bool flag5 = num == 0;
        if (flag5)
        {
            vector2 *= 8f;
        }
        this.Builder.transform.position += vector2 * Time.deltaTime;
        bool flag6 = this.mnSearchDistance == this.mnMaxSearchDistance;
        if (flag6)
        {
            // The work light turns green when the line is done, red when power is low and blue
            // while working.
            this.WorkLight.color = Color.Lerp(this.WorkLight.color, Color.green, 0.1f);
        }
        else
        {
            bool flag7 = this.mrCurrentPower < this.PowerPerBuild;
            if (flag7)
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
        // This builder has no limit on how fast it accepts power; only the capacity check in
        // DeliverPower applies.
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
        bool flag = amount > this.GetRemainingPowerCapacity();
        bool result;
        if (flag)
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
        return true;
    }

    /// <summary>
    /// The save layout is the distance, a bool, the carried item as an int, then seven floats. Read
    /// must consume exactly the same sequence.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        writer.Write(this.mnSearchDistance);
        writer.Write(false);
        float num = 0f;
        writer.Write((int)this.meCarriedObject);
        writer.Write(num);
        writer.Write(num);
        writer.Write(num);
        writer.Write(num);
        writer.Write(num);
        writer.Write(num);
        writer.Write(num);
    }

    public override void Read(BinaryReader reader, int entityVersion)
    {
        this.mnSearchDistance = reader.ReadInt32();
        // The stored distance is read to keep the stream aligned but is then replaced by 1, so
        // after a load the builder walks the line again from the start, passing over pieces it
        // already placed.
        this.mnSearchDistance = 1;
        reader.ReadBoolean();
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
        HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
        holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
        return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
    }

    public bool Active;

    public float mrCurrentPower;

    public float mrNormalisedPower;

    public float mrPowerSpareCapacity;

    public float mrMaxPower = 304f;

    public int mnMaxSearchDistance = 256;

    private Vector3 mUp;

    private Vector3 mForwards;

    public int mnSearchDistance;

    private Light WorkLight;

    private GameObject Builder;

    public float PowerPerBuild = 48f;

    private int mnBuildDelay;

    private int mnLFUpdates;

    public AutoBuilder.eCarriedObject meCarriedObject;

    public AutoBuilder.eCarriedObject mePreviousCarriedObject;

    public bool mbHasHopper;

    public bool Blocked;

    public int mnTimeSinceBuild;

    private bool mbLinkedToGO;

    private bool mbJustLoaded;

    public enum eCarriedObject
    {
        eNone,

        eConveyor,

        eTransportPipe,

        eMinecartTrack,

        ebBasicConveyor
    }
}
