/*
 * Represents a placed plant block as a segment entity. Its plant variety is either given or chosen
 * from its world position, then written back into its segment and shown as a spawned model.
 * ConfigureValue picks a variety from depth bands relative to WorldScript.mDefaultOffset and
 * stores it as an offset below 208. LowFrequencyUpdate writes that value and the flags into the
 * owning segment once the segment has been generated. SpawnGameObject adds 208 back to pick the
 * SpawnableObjectEnum model. UnityUpdate links to that model on its first ready frame, then
 * toggles its meshes and fades its light by distance and view.
 */
using UnityEngine;

public class PlantEntity : SegmentEntity
{
    /// <summary>
    /// Whether mValue and mFlags have been written into the segment; ConfigureValue clears it so
    /// that a newly chosen value is written on a later LowFrequencyUpdate.
    /// </summary>
    bool mbUpdatedValue;
    bool mbConfiguredValue;

    /// <summary>
    /// Holds 65535 until a variety is chosen; after ConfigureValue it holds the variety id minus
    /// 208.
    /// </summary>
    ushort mValue;
    byte mFlags;

    /// <summary>
    /// Counts low-frequency updates; the constructor seeds it from the coordinates modulo 3 so that
    /// plants at different positions fall on different steps of the every-third-update distance
    /// refresh.
    /// </summary>
    int mnLFUpdates;

    bool mbLinkedToGO;

    Light mLight;

    MeshRenderer mMesh;
    SkinnedMeshRenderer mSkinnedMesh;

    /// <summary>
    /// Intensity the light had when first linked; fading in stops at this value.
    /// </summary>
    float mrLightIntensity;

    bool mbLightEnabled;

    bool mbIsBehindPlayer;

    public PlantEntity(Segment segment, long x, long y, long z, byte flags, ushort lValue)
       : base(eSegmentEntity.PlantEntity, x, y, z, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;

        mFlags = flags;
        mValue = lValue;

        mnLFUpdates = (int)(x % 3L) + (int)(y % 3L) + (int)(z % 3L);

        // 65535 means no variety was given, so one is chosen from position now; any other value is
        // treated as already configured and already present in the segment, so LowFrequencyUpdate
        // writes nothing.
        if (mValue == 65535)
        {
            mbUpdatedValue = false;
            mbConfiguredValue = false;
            ConfigureValue();
        }
        else
        {
            if (mValue > 300)
            {
                Debug.LogError("Error, stupid plant value of " + mValue);
            }
            mbUpdatedValue = true;
            mbConfiguredValue = true;

        }

        DoThreadedRaycastVis = true;
        MaxRayCastVis = 192;
        MinRayCastVis = 16;
        RayCastOffset = new Vector3(0, 0.75f, 0);
    }

    public override void DropGameObject()
    {
        // Releases the spawned model back to the manager; clearing mbLinkedToGO makes UnityUpdate
        // look up the light and meshes again on the next model.
        SpawnableObjectManagerScript.instance.ClearObject(mWrapper);

        mWrapper = null;

        base.DropGameObject();

        mbLinkedToGO = false;
    }

    public override void LowFrequencyUpdate()
    {
        mnLFUpdates++;

        int divYBy;
        divYBy = 1;

        // Beyond 64 units the player distance is refreshed only on every third update, for example
        // on counts 3, 6 and 9.
        if (mDistanceToPlayer > 64)
            divYBy = 3;

        if (mnLFUpdates % divYBy == 0)
        {
            UpdatePlayerDistanceInfo();
        }

        if (mbConfiguredValue == false)
        {
            ConfigureValue();
        }
        if (mbUpdatedValue == false)
        {
            Segment lSegment = null;
            lSegment = WorldScript.instance.GetSegment(mnX , mnY, mnZ);
            if (lSegment != null)
            {
                // The write is retried on later updates until the segment has finished its initial
                // generation and is not destroyed.
                if (lSegment.mbInitialGenerationComplete == false || lSegment.mbDestroyed == true)
                    return;
                // Coordinates modulo 16 give the cube's position inside its segment;
                // RequestDelayedSave marks the change for saving.
                lSegment.SetCubeValueNoChecking((int)(mnX % 16), (int)(mnY % 16), (int)(mnZ % 16), mValue);
                lSegment.SetFlagsNoChecking((int)(mnX % 16), (int)(mnY % 16), (int)(mnZ % 16), mFlags);
                lSegment.RequestDelayedSave();
                mbUpdatedValue = true;
            }
        }
    }


    void ConfigureValue()
    {
        // Makes LowFrequencyUpdate write whatever value is chosen here into the segment.
        mbUpdatedValue = false;

        long lFancySum = 0;
        // Position hash used to vary the variety among neighbours; for example x 30, y 50, z 4
        // gives 10 + 10 + 4 = 24.
        lFancySum = (mnX / 3) + (mnY / 5) + (mnZ);

        // Each depth band is exclusive at both ends, so a relative depth of exactly -200, one from
        // -280 to -448, or one above -168 matches none and is left to the fallback below.
        if (mnY - WorldScript.mDefaultOffset < -168 && mnY - WorldScript.mDefaultOffset > -200)
        {
            mValue = 209;
        }

        // Between -200 and -280 the variety is 218 to 224 by hash modulo 7, with flags 132; the
        // hash 24 gives 24 % 7 = 3, so 221.
        if (mnY - WorldScript.mDefaultOffset < -200 && mnY - WorldScript.mDefaultOffset > -280)
        {
            lFancySum = lFancySum % 7;
            mValue = (ushort)(218 + lFancySum);
            if (mValue >= 218 + 7)
                mValue = (ushort)(218 + lFancySum);
            mFlags = 132;
        }

        if (mnY - WorldScript.mDefaultOffset < -448 && mnY - WorldScript.mDefaultOffset > -480)
        {
            mValue = 210;
        }

        // Between -480 and -640 the same pattern gives 228 to 234 with flags 132.
        if (mnY - WorldScript.mDefaultOffset < -480 && mnY - WorldScript.mDefaultOffset > -640)
        {
            lFancySum = lFancySum % 7;
            mValue = (ushort)(228 + lFancySum);
            mFlags = 132;
        }

        // Outside all bands one of 208, 211, 212 or 213 is picked by hash modulo 4; hash 24 gives
        // 0, so 208.
        if (mValue == 65535)
        {//if we are still not configured
            lFancySum = lFancySum % 4;
            if (lFancySum == 0)
                mValue = 208;
            if (lFancySum == 1)
                mValue = 211;
            if (lFancySum == 2)
                mValue = 212;
            if (lFancySum == 3)
                mValue = 213;
        }


        // The chosen id is stored as an offset from 208, so 208 becomes 0 and 221 becomes 13;
        // SpawnGameObject adds 208 back.
        if (mValue != 0)
        {
            if (mValue < 208)
                Debug.LogWarning("Plant didn't really manage to configure itself, did it?");
            else
                mValue -= 208;
        }
        else
            Debug.LogWarning("Plant didn't really manage to configure itself, did it?");

        mbConfiguredValue = true;
    }

    public override void UnityUpdate()
    {
        // The model may be spawned after the entity, so linking waits until the wrapper reports a
        // game object.
        if (mbLinkedToGO == false)
        {
            if (mWrapper != null)
            {
                if (mWrapper.mbHasGameObject == false)
                    return;

                mLight = mWrapper.mGameObjectList[0].GetComponent<Light>();

                if (mLight == null)
                {
                    // If the root object has no Light, a child transform named Light is searched
                    // for.
                    Transform TL = mWrapper.mGameObjectList[0].transform.Search("Light");
                    if (TL != null)
                        mLight = TL.GetComponent<Light>();
                }

                if (mLight != null)
                    mrLightIntensity = mLight.intensity;

                mMesh = mWrapper.mGameObjectList[0].GetComponentInChildren<MeshRenderer>();
                mSkinnedMesh = mWrapper.mGameObjectList[0].GetComponentInChildren<SkinnedMeshRenderer>();

                if (mSkinnedMesh == null && mMesh == null)
                    Debug.LogError("Error, we have no Skinned Mesh OR Mesh being controlled!" + mWrapper.mGameObjectList[0].gameObject.name);

                mbLinkedToGO = true;
            }
            else
                return;
        }

        mbIsBehindPlayer = false;

        // Mesh pass: any one of the checks below hides both meshes.
        bool KillVisual = false;

        if (mbRaycastVisible == false)
        {
            KillVisual = true;
        }
        else
        {

            if (mDotWithPlayerForwards < 0 && mDistanceToPlayer > 8 && mbIsBehindPlayer == false)
            {
                mbIsBehindPlayer = true;
                KillVisual = true;
            }


            // The draw distance in units scales with frame rate and is at least 8; at 30 FPS,
            // meshes beyond 60 units are hidden.
            float LightDrawFrames = CamDetail.FPS * 2;
            if (LightDrawFrames < 8)
                LightDrawFrames = 8;

            if (mDistanceToPlayer > LightDrawFrames)
                KillVisual = true;
            if (mDistanceToPlayer > 160)
                KillVisual = true;

            if (mDistanceToPlayer > CamDetail.SegmentDrawDistance)
                KillVisual = true;
            if (mVectorToPlayer.y > 16)
                KillVisual = true;

        }


        // When shown, within 12 + 2 × quality level units (16 at level 2) the skinned mesh is
        // preferred, and farther out the static mesh is preferred; each gives way to the other
        // when absent.
        if (KillVisual == true)
        {
            if (mMesh != null)
                mMesh.enabled = false;
            if (mSkinnedMesh != null)
                mSkinnedMesh.enabled = false;
        }
        else if (mDistanceToPlayer < (12 + (QualitySettings.GetQualityLevel() * 2)))
        {
            if (mSkinnedMesh != null)
            {
                mSkinnedMesh.enabled = true;

                if (mMesh != null)
                    mMesh.enabled = false;

            }
            else
                mMesh.enabled = true;
        }
        else
        {

            if (mMesh != null)
            {
                mMesh.enabled = true;
                if (mSkinnedMesh != null)
                    mSkinnedMesh.enabled = false;

            }
            else
            {
                mSkinnedMesh.enabled = true;
            }
        }


        // The light pass reuses the flag with its own, stricter limits, such as 144 units and,
        // when behind the player, 32 units.
        KillVisual = false;

        if (mLight != null)
        {
            if (mbRaycastVisible == false)
            {
                KillVisual = true;
            }
            else
            {
                if (mDotWithPlayerForwards < 0 && mDistanceToPlayer > 32)
                    KillVisual = true;

                if (mDotWithPlayerForwards < (-6 - CamDetail.CurrentQualityLevel))
                    KillVisual = true;

                if (mDistanceToPlayer > CamDetail.SegmentDrawDistance)
                    KillVisual = true;

                if (mDistanceToPlayer > 144)
                    KillVisual = true;

                if (mbWellBehindPlayer == true)
                    KillVisual = true;

                if (mSegment.mbOutOfView == true)
                    KillVisual = true;


                float LightDrawFrames = CamDetail.FPS * 2;
                if (LightDrawFrames < 8)
                    LightDrawFrames = 8;
                if (mDistanceToPlayer > LightDrawFrames)
                    KillVisual = true;

            }

            if (KillVisual == true)
            {
                if (mbLightEnabled == true)
                {
                    // Fading out multiplies intensity by 0.9 each frame; from 1.0 it falls below
                    // 0.05 after 29 frames, when the light is switched off.
                    mLight.intensity *= 0.9f;

                    if (mLight.intensity < 0.05f)
                    {
                        mbLightEnabled = false;
                    }
                }
            }
            else
            {
                if (mbLightEnabled == false)
                    mbLightEnabled = true;

                // Fading in closes the gap to the stored intensity in proportion to frame time; a
                // gap of 1 at 0.02 s per frame adds 0.02.
                if (mLight.intensity < mrLightIntensity)
                    mLight.intensity += (mrLightIntensity - mLight.intensity) * Time.deltaTime;
            }

            mLight.enabled = mbLightEnabled;
        }
    }


    public override bool ShouldNetworkUpdate()
    {
        return false;
    }

    public override void SpawnGameObject()
    {
        // No model is spawned until a variety has been chosen.
        if (mbConfiguredValue == false)
            return;

        if (mValue == 65535)
        {
            if (mbConfiguredValue == true)
                Debug.LogWarning("Warning, plant had Configured Value, but mValue was 65535!");

            mbConfiguredValue = true;
            return;
        }

        SpawnableObjectEnum mObjectType;
        // Adds back the 208 removed in ConfigureValue, so a stored 13 spawns model 221.
        mObjectType = (SpawnableObjectEnum)(mValue + 208);

        mWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.Entity, mObjectType,
        mnX , mnY, mnZ, mFlags, null);

    }

}
