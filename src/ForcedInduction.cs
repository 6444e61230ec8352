/*
 * Upgrades the ore smelter directly below according to this block's tier, or removes this block
 * when it cannot attach. LowFrequencyUpdate finds the smelter, sets its burn, power and collection
 * values and keeps AttachedSmelter. OnDelete restores the smelter's defaults. While attached, the
 * power-consumer methods forward to the smelter, so power delivered here fills it. Unattached,
 * they report no capacity and refuse power.
 */
using UnityEngine;

public class ForcedInduction : MachineEntity, PowerConsumerInterface
{
    /// <summary>
    /// Only checked while unattached: at 5 a server removes the block. It is reset when the segment
    /// below is unloaded or a link is lost.
    /// </summary>
    private int mnLFUpdates = 0;
    public bool mbAttachedToSmelter = false;
    GameObject HooverParticles;
    public OreSmelter AttachedSmelter;

    public ForcedInduction (Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue): 
        base( eSegmentEntity.ForcedInduction, SpawnableObjectEnum.AirInductor, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
    }
    public override bool ShouldSave()
    {
        return true;
    }

    /// <summary>
    /// Nothing is stored; after loading, the scan in LowFrequencyUpdate rebuilds the link.
    /// </summary>
    public override void Write(System.IO.BinaryWriter writer)
    {
    }
    public override void Read(System.IO.BinaryReader reader, int entityVersion)
    {
    }
    public override void SpawnGameObject()
    {
        // Values other than 0..4 leave mObjectType unchanged before the base spawns it.
        if (mValue ==0)
        {
            mObjectType = SpawnableObjectEnum.AirInductor;
        }
        if (mValue == 1)
        {
            mObjectType = SpawnableObjectEnum.AirInductor_T2;
        }
        if (mValue == 2)
        {
            mObjectType = SpawnableObjectEnum.AirInductor_T3;
        }
        if (mValue == 3)
        {
            mObjectType = SpawnableObjectEnum.AirInductor_T4;
        }
        if (mValue == 4)
        {
            mObjectType = SpawnableObjectEnum.AirInductor_T5;
        }
            base.SpawnGameObject();

    }

    public override void UnityUpdate()
    {
    }

    public override void OnDelete()
    {
        // Puts back burn 1, power 1, max power 128 and collection 1, undoing whichever tier was
        // applied.
        if (AttachedSmelter != null)
        {
            // Reset:
            AttachedSmelter.mrBurnRate = 1;
            AttachedSmelter.mrPowerRate = 1;
            AttachedSmelter.mrMaxPower = 128;
            AttachedSmelter.mnCollectionRate = 1;
        }
        AttachedSmelter = null;

        base.OnDelete();
    }

    public override void LowFrequencyUpdate()
    {
        mnLFUpdates++;
        if (mbAttachedToSmelter)
        {
            // Drop the link if the smelter below has gone, so the add-on detaches and removes itself:
            Segment lAttachedSegment = AttemptGetSegment(mnX, mnY - 1, mnZ);
            // An unloaded segment keeps the link. A loaded one holding another entity, or none,
            // breaks it and restarts the count at 0.
            if (lAttachedSegment != null && lAttachedSegment.FetchEntity(eSegmentEntity.OreSmelter, mnX, mnY - 1, mnZ) != AttachedSmelter)
            {
                AttachedSmelter = null;
                mbAttachedToSmelter = false;
                mnLFUpdates = 0;
            }
        }
        if (!mbAttachedToSmelter)
        {
            // Reached after five updates without a link, which includes having no smelter below,
            // no entity found, or a smelter with mValue 1.
            if (mnLFUpdates >= 5)
            {
                // Remove self:
                if (WorldScript.mbIsServer)
                {
                    // Only the server overwrites its own cell and drops a one-item stack carrying
                    // mValue, lifetime multiplied by ten. Clients return here on each update once
                    // the count is reached.
                    WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, 1, 0);
                    DroppedItemData lItem = ItemManager.DropNewCubeStack(515, mValue, 1, mnX, mnY, mnZ, Vector3.zero);
                    if (lItem != null)
                    {
                        lItem.mrLifeRemaining *= 10.0f;
                    }
                }
                return;
            }
            // Look for an adjacent furnace:
            Segment lSegment = AttemptGetSegment(mnX, mnY-1, mnZ);
            // Resetting the count means load delays never cause removal.
            if (lSegment == null)
            {
                // Unloaded, reset (We don`t want to work on this, yet:
                mnLFUpdates = 0;
                return;
            }
            if (lSegment.GetCube(mnX, mnY - 1, mnZ) == eCubeTypes.OreSmelter)
            {
                SegmentEntity lEntity = lSegment.FetchEntity(eSegmentEntity.OreSmelter, mnX, mnY - 1, mnZ);
                if (lEntity == null)
                {
                    // Not even loaded in to the world or failed to find the entity;
                    return;
                }

                OreSmelter lSmelter = (OreSmelter)lEntity;
                if (lSmelter == null)
                {
                    // Not even loaded in to the world
                    return;
                }

                // Such smelters are never linked, so the count keeps running and the block removes
                // itself.
                if (lSmelter.mValue == 1)
                {
                    // If it`s high-powered, it`ll take care of itself:
                    return;
                }
                // Attach it to an adjacent furnace:
                if (mValue == 0)
                {
                    // Tiers 0, 1 and 2 to 4 set burn 2, 3, 4, power 8, 16, 32 and max 192, 320,
                    // 512. Collection is 1 for tiers 0 to 2, 2 for tier 3 and 4 for tier 4. Values
                    // above 4 only log an error and link without changing the smelter.
                    lSmelter.mrBurnRate = 2;
                    lSmelter.mrPowerRate = 8;
                    lSmelter.mrMaxPower = 192;
                    lSmelter.mnCollectionRate = 1;
                }
                if (mValue == 1)
                {
                    lSmelter.mrBurnRate = 3;
                    lSmelter.mrPowerRate = 16;
                    lSmelter.mrMaxPower = 320;
                    lSmelter.mnCollectionRate = 1;
                }
                if (mValue == 2)
                {
                    lSmelter.mrBurnRate = 4;
                    lSmelter.mrPowerRate = 32;
                    lSmelter.mrMaxPower = 512;
                    lSmelter.mnCollectionRate = 1;
                }
                if (mValue == 3)
                {
                    lSmelter.mrBurnRate = 4;
                    lSmelter.mrPowerRate = 32;
                    lSmelter.mrMaxPower = 512;
                    lSmelter.mnCollectionRate = 2;
                }
                if (mValue == 4)
                {
                    lSmelter.mrBurnRate = 4;
                    lSmelter.mrPowerRate = 32;
                    lSmelter.mrMaxPower = 512;
                    lSmelter.mnCollectionRate = 4;
                }
                if (mValue > 4)
                {
                    Debug.LogError("Error, Forced Induction built with Value of " + mValue);
                }
                // From here the power methods forward to this smelter and OnDelete restores it.
                AttachedSmelter = lSmelter;
                mbAttachedToSmelter = true;

                // Achievement:
                Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eForce);
                

                return;
            }
        }
    }
    /// <summary>
    /// With no smelter these methods report 0 or false, so GeneratorEntity skips the block until it
    /// is attached.
    /// </summary>
    public float GetRemainingPowerCapacity()
    {
        if (AttachedSmelter!=null)
        {
            return AttachedSmelter.GetRemainingPowerCapacity();
        }

        return 0.0f;
    }

    public float GetMaximumDeliveryRate()
    {
        if (AttachedSmelter!=null)
        {
            return AttachedSmelter.GetMaximumDeliveryRate();
        }
        return 0.0f;
    }

    public float GetMaxPower()
    {
        if (AttachedSmelter!=null)
        {
            return AttachedSmelter.GetMaxPower();
        }
        return 0.0f;
    }

    public bool DeliverPower( float amount )
    {
        if (AttachedSmelter!=null)
        {
            return AttachedSmelter.DeliverPower( amount );
        }
        return false;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        if (AttachedSmelter!=null)
        {
            return AttachedSmelter.WantsPowerFromEntity(entity);
        }
        return false;
    }
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters lHolobaseParameters = new HolobaseEntityCreationParameters(this);

        HolobaseVisualisationParameters lHolobaseVisParams = lHolobaseParameters.AddVisualisation(holobase.mPreviewCube);
        lHolobaseVisParams.Color = Color.magenta;

        return holobase.CreateHolobaseEntity(lHolobaseParameters);
    }


}
