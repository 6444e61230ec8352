/*
 * Plays positional one-shot effects through the AudioSource on this GameObject, moving the object
 * to each sound's position first. Start caches the source and sets the static instance. Both Play
 * overloads reset the source volume to 1, so loudness comes only from the one-shot scale.
 * PlayPositionEffect skips sounds farther than lrDist from the main camera and sets maxDistance,
 * which stays on the source for later calls.
 */
using System;
using UnityEngine;


public class AudioSoundEffectManager : MonoBehaviour
{
    public static AudioSoundEffectManager instance;
    public AudioClip[]      SplatImpacts;

    public AudioClip        SpiderBotBlaster;
    public AudioClip        SpiderBotCannon;
    public AudioClip        SpiderBotGatling;

    private AudioSource     mSource;

    public AudioClip MinecartStationUnloadStart;
    public AudioClip MinecartStationUnLoadFinish;
    public AudioClip MinecartStationLoadAddBlock;

    private void Start()
    {
        mSource = GetComponent<AudioSource>();

        instance = this;
    }

    private void Update()
    {
    }

    public void Play( AudioClip lClip, float lrVol, float lrPitch, Vector3 lPos )
    {
        mSource.transform.position = lPos;
        mSource.volume = 1.0F;
        mSource.pitch = lrPitch;
        mSource.PlayOneShot( lClip, lrVol );
    }

    public void Play( AudioClip lClip, float lrVol, Vector3 lPos )
    {
        mSource.transform.position = lPos;
        mSource.volume = 1.0F;
        mSource.pitch = 1.0F;
        mSource.PlayOneShot(lClip, lrVol);
    }

    public void DoSplatImpact( Vector3 lPos, float lrVol )
    {
        // The integer range excludes its upper bound, and SplatImpacts must not be empty.
        int lnClip = UnityEngine.Random.Range(0, SplatImpacts.Length);
        Play(SplatImpacts[lnClip], lrVol, lPos);
    }

    public void PlayPositionEffect( AudioClip lClip, Vector3 lPos, float lrVol, float lrDist )
    {
        if (Camera.main == null)
            return;
        if ((Camera.main.transform.position - lPos).sqrMagnitude > lrDist * lrDist)
            return;
        mSource.maxDistance = lrDist;
        // Picks a random pitch between 0.9 and 1.1 on each call.
        Play(lClip, lrVol, UnityEngine.Random.Range(0.9F, 1.1F), lPos);
    }

}
