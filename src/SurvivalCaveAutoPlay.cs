/*
 * At random intervals, plays a random cave clip from a point within 8 units of the local player,
 * at random pitch (0.75–1.25) and volume (0.5–1). Nothing runs while
 * SurvivalFogManager.mrLerpedDepth is above 0, or before the world and local player exist. Delays
 * count frames, not seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SurvivalCaveAutoPlay : MonoBehaviour
{
    public AudioSource              maSource;
    public List<AudioClip>          maCaveSpots;

    private bool                    mbReady = false;
    
    private int                     mnDelay = 0;

    private void Start()
    {
    }

    private void Update()
    {
        if (SurvivalFogManager.mrLerpedDepth > 0)
            return;
        // Decrements before the readiness check, so the first sound plays on the first ready
        // frame: 0 becomes −1, which is below 0.
        mnDelay--;

        if (mbReady == false)
        {
            if (WorldScript.instance == null)
                return;
            if (WorldScript.instance.localPlayerInstance == null)
                return;
            mbReady = true;
        }

        if (mnDelay < 0)
        {
            // Integer range, so the delay is 120 to 479 frames.
            mnDelay = UnityEngine.Random.Range(2 * 60, 8 * 60);

            // maCaveSpots must not be empty.
            int lnSpot = UnityEngine.Random.Range(0, maCaveSpots.Count);
            Vector3 lPos = WorldScript.instance.localPlayerInstance.mPosition;
            // Integer offsets from −8 to 7 on each axis.
            lPos.x += UnityEngine.Random.Range(-8, 8);
            lPos.y += UnityEngine.Random.Range(-8, 8);
            lPos.z += UnityEngine.Random.Range(-8, 8);
            maSource.transform.position = lPos;
            maSource.pitch = UnityEngine.Random.Range(0.75F, 1.25F);
            maSource.PlayOneShot(maCaveSpots[ lnSpot ], UnityEngine.Random.Range(0.5f, 1f));
        }
    }

}
