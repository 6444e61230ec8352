/*
 * Runs a powered light. DeliverPower fills a small store that LowFrequencyUpdate drains.
 * UnityUpdate fades the model's Light by power, view direction and distance. The chosen mode lives
 * in meNewLightMode, which Write saves and UnityUpdate applies, while meLightMode records what was
 * applied.
 */
using UnityEngine;

public class ElectricLightEntity : SegmentEntity, PowerConsumerInterface
{
    public enum eLightMode
    {
        Spotlight,
        Pointlight,
        PointlightWithShadows,
        NumLightModes
    }
    /// <summary>
    /// NumLightModes means nothing applied yet; since it never equals a real new mode, UnityUpdate
    /// applies the mode to a newly linked Light.
    /// </summary>
    public eLightMode meLightMode = eLightMode.NumLightModes;
    eLightMode meNewLightMode = eLightMode.Spotlight;
    ushort mValue;
    byte flags;
    bool mbLinkedToGO;
    Light mLight;
    float mrLightIntensity;
    bool mbOutOfPower;
    GameObject LightMesh;
    /// <summary>
    /// At 0.1 or below LowFrequencyUpdate marks the light out of power.
    /// </summary>
    public float mrCurrentPower = 0;
    public float mrMaxPower = 10;
    public float mrMaxTransferRate = 5;
    private bool mbJustLoaded = false;

    public ElectricLightEntity(Segment segment, long x, long y, long z, byte flags, ushort lValue) :
    base(eSegmentEntity.ElectricLight, x, y, z, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
        this.flags = flags;
        mValue = lValue;
    }
    /// <summary>
    /// Reads the applied mode, so calling again before UnityUpdate applies the change picks the
    /// same mode; PointlightWithShadows wraps to Spotlight.
    /// </summary>
    public void CycleLightMode()
    {
        meNewLightMode = (eLightMode)((int)meLightMode + 1);
        if (meNewLightMode >= eLightMode.NumLightModes)
        {
            meNewLightMode = eLightMode.Spotlight;
        }
        MarkDirtyDelayed();
    }
    public override void DropGameObject()
    {
        SpawnableObjectManagerScript.instance.ClearObject(mWrapper);
        mWrapper = null;
      
        base.DropGameObject();

        mbLinkedToGO = false;
        mLight = null;
        LightMesh = null;
    }
    /// <summary>
    /// Drains one unit per unit of time step while above 0.1, so a full store of 10 lasts about 10
    /// such units.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        if (mrCurrentPower <= 0.1f)
        {
            mbOutOfPower = true;
        }
        else
        {
            mbOutOfPower = false;
            mrCurrentPower -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        }
    }
    public override void UnityUpdate()
    {
        // Remembers the Light's starting intensity as the full brightness to fade back to, and
        // resets the applied mode so this object gets it.
        if (!mbLinkedToGO)
        {
            if (mWrapper == null || !mWrapper.mbHasGameObject)
            {
                return;
            }
            mbLinkedToGO = true;

            LightMesh = mWrapper.mGameObjectList[0].gameObject.transform.Search("LightMesh").gameObject;
            mLight = LightMesh.transform.GetChild(0).GetComponent<Light>();
            mrLightIntensity = mLight.intensity;

            meLightMode = eLightMode.NumLightModes;
        }

        if (mLight != null)
        {
            bool bShouldDimLight = false;

            // Always off when out of power:
            if (mbOutOfPower)
            {
                bShouldDimLight = true;
            }

            // Off if outside of view:
            if (mDotWithPlayerForwards < 0.0f && mDistanceToPlayer > 32.0f)
            {
                bShouldDimLight = true;
            }

            // Turn off if on continuously and distant
            if (mDotWithPlayerForwards < -6 - CamDetail.CurrentQualityLevel )
            {
                bShouldDimLight = true;
            }

            if (bShouldDimLight)
            {
                // Fade it out:
                mLight.intensity *= 0.9f;

                if (mLight.intensity < 0.05f)
                {
                    mLight.enabled = false;
                    LightMesh.SetActive(false);
                }
            }
            else
            {
                if (mLight.intensity < 0.05f)
                {
                    mLight.enabled = true;
                }

                LightMesh.SetActive(true);
                mLight.enabled = true;
                mLight.intensity += (mrLightIntensity - mLight.intensity) * Time.deltaTime;
            }

            if (meLightMode != meNewLightMode)
            {
                meLightMode = meNewLightMode;

                if (meLightMode == eLightMode.Spotlight)
                {
                    mLight.type = LightType.Spot;
                    mLight.spotAngle = 179.0f;
                    mLight.shadows = LightShadows.None;
                }
                if (meLightMode == eLightMode.Pointlight)
                {
                    mLight.type = LightType.Point;
                    mLight.shadows = LightShadows.None;
                }
                if (meLightMode == eLightMode.PointlightWithShadows)
                {
                    mLight.type = LightType.Point;
                    mLight.shadows = LightShadows.Hard;
                }
            }
        }
    }
    public override bool ShouldSave()
    {
        return true;
    }

    /// <summary>
    /// Layout is mode as int, power as float, then two zero floats; Read consumes the same four
    /// values in order.
    /// </summary>
    public override void Write(System.IO.BinaryWriter writer)
    {
        writer.Write((int)meNewLightMode);
        writer.Write(mrCurrentPower);
        // debug placeholders
        float R4eader = 0.0f;
        writer.Write(R4eader);
        writer.Write(R4eader);
    }
    public override void Read(System.IO.BinaryReader reader, int entityVersion)
    {
        // A stored NumLightModes becomes Spotlight; the reset applied mode makes UnityUpdate
        // reapply it.
        meLightMode = eLightMode.NumLightModes;
        meNewLightMode = (eLightMode)reader.ReadInt32();

        if (meNewLightMode == eLightMode.NumLightModes)
        {
            Debug.LogWarning("Error, Electric Light had bonkers NewMode of " + meNewLightMode);
            meNewLightMode = eLightMode.Spotlight;
        }

        mrCurrentPower= reader.ReadSingle();
        /* placeholders */
        float DummyVector = reader.ReadSingle();
        DummyVector= reader.ReadSingle();
       
    }
    public override void SpawnGameObject()
    {
        SpawnableObjectEnum objectType = SpawnableObjectEnum.ElectricLight;
        mWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.StaticModel, objectType, mnX, mnY, mnZ, flags, null);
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
    /// All or nothing: an amount above the free capacity is refused outright, so callers cap it
    /// first, as GeneratorEntity does.
    /// </summary>
    public bool DeliverPower(float amount)
    {
        if (amount > GetRemainingPowerCapacity())
        {
            return false;
        }

        mrCurrentPower += amount;
        MarkDirtyDelayed();
        return true;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        return true;
    }
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters lHolobaseParameters = new HolobaseEntityCreationParameters(this);

        HolobaseVisualisationParameters lHolobaseVisParams = lHolobaseParameters.AddVisualisation(holobase.PowerStorage);
        lHolobaseVisParams.Color = Color.cyan;

        return holobase.CreateHolobaseEntity(lHolobaseParameters);
    }
}
