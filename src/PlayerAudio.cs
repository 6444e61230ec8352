/*
 * Plays footstep sounds from horizontal movement while the owner is grounded with gravity on. Each
 * frame subtracts the distance moved, capped at 1, from a countdown. When the countdown goes
 * negative, it plays a clip picked by the ground cube's walk audio type at a random volume, then
 * adds mrFootDistance back. The audio source is also moved to this object's position and rotation
 * each frame.
 */
using UnityEngine;

public class PlayerAudio : MonoBehaviour
{

    public AudioSource mSource;

    public AudioClip[] maDirtFootsteps;
    public AudioClip[] maRockFootSteps;
    public AudioClip[] maMetalFootSteps;
    public AudioClip[] maGravelFootSteps;
    public AudioClip[] maSandFootSteps;
    public AudioClip[] maWoodFootSteps;

    /// <summary>
    /// A countdown to the next step; it can stay negative across frames, which triggers a step on
    /// each of those frames.
    /// </summary>
    float mrDistanceUntilNextStep;

    public LocalPlayerScript Owner;

    Vector3 mOldPos;

    public float mrFootDistance = 0.5f;

    void Start()
    {
        if (Owner == null)
        {
            Debug.LogError("Error, no Owned for Player Audio?");
            return;
        }
    }

    void Update()
    {

        if (PersistentSettings.mbHeadlessServer)
            return;

        Vector3 pos = this.transform.position;

        // The y difference is zeroed, so climbing or falling adds no steps.
        Vector3 goPos = mOldPos - pos;
        goPos.y = 0;

        float rTotalDist = goPos.magnitude;
        // The cap limits a jump in position to one unit, e.g. moving 1.2 with a countdown of 0.1
        // gives -0.9, then -0.4 after adding 0.5, so a step plays now and again next frame.
        if (rTotalDist > 1f)
        {
            rTotalDist = 1f;
        }

        if (Owner.mbGrounded && Owner.mbGravity)
        {
            mrDistanceUntilNextStep -= rTotalDist;
            if (mrDistanceUntilNextStep < 0f)
            {
                mrDistanceUntilNextStep += mrFootDistance;

                PlayFootSFX();
            }
        }
        else
        {
            // While airborne the countdown is held at -0.1, so the first grounded frame plays a
            // step straight away.
            mrDistanceUntilNextStep = -0.1f;
        }

        mOldPos = pos;

        mSource.transform.position = pos;
        mSource.transform.rotation = gameObject.transform.rotation;
    }

    void PlayFootSFX()
    {
        // The volume is a random value between 0.35 and 0.55 for each step.
        float lrVol = UnityEngine.Random.Range(0.35f, 0.55f);
        int lnIndex;
        // The local player's ground cube type indexes the terrain table; a missing entry falls
        // back to dirt.
        TerrainDataEntry lEntry = TerrainData.mEntries[(int)WorldScript.instance.localPlayerInstance.mGroundCube];
        if (lEntry == null)
        {
            lnIndex = UnityEngine.Random.Range(0, maDirtFootsteps.Length);
            mSource.PlayOneShot(maDirtFootsteps[lnIndex], lrVol);
            return;
        }

        eBlockWalkAudioType lType = lEntry.AudioWalkType;

        // Concrete uses the rock clips; None and any type not listed use dirt.
        if (lType == eBlockWalkAudioType.None)
        {
            lnIndex = UnityEngine.Random.Range(0, maDirtFootsteps.Length);
            mSource.PlayOneShot(maDirtFootsteps[lnIndex], lrVol);
        }
        else if (lType == eBlockWalkAudioType.Concrete)
        {
            lnIndex = UnityEngine.Random.Range(0, maRockFootSteps.Length);
            mSource.PlayOneShot(maRockFootSteps[lnIndex], lrVol);
        }
        else if (lType == eBlockWalkAudioType.Gravel)
        {
            lnIndex = UnityEngine.Random.Range(0, maGravelFootSteps.Length);
            mSource.PlayOneShot(maGravelFootSteps[lnIndex], lrVol);
        }
        else if (lType == eBlockWalkAudioType.Metal)
        {
            lnIndex = UnityEngine.Random.Range(0, maMetalFootSteps.Length);
            mSource.PlayOneShot(maMetalFootSteps[lnIndex], lrVol);
        }
        else if (lType == eBlockWalkAudioType.Wood)
        {
            lnIndex = UnityEngine.Random.Range(0, maWoodFootSteps.Length);
            mSource.PlayOneShot(maWoodFootSteps[lnIndex], lrVol);
        }
        else if (lType == eBlockWalkAudioType.Sand)
        {
            lnIndex = UnityEngine.Random.Range(0, maSandFootSteps.Length);
            mSource.PlayOneShot(maSandFootSteps[lnIndex], lrVol);
        }
        else
        {
            lnIndex = UnityEngine.Random.Range(0, maDirtFootsteps.Length);
            mSource.PlayOneShot(maDirtFootsteps[lnIndex], lrVol);
        }
    }

}
