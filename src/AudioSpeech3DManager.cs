/*
 * Plays a randomly chosen scream at a given position through this GameObject's AudioSource, moving
 * the object there first. Start caches the source and sets the static instance, so calls before
 * Start would hit a null source.
 */
using System;
using UnityEngine;


public class AudioSpeech3DManager : MonoBehaviour
{
    public AudioClip[]  AlienScreamShort;

    private AudioSource mSource;
    public  static AudioSpeech3DManager   instance;

    private void Start()
    {
        mSource = GetComponent<AudioSource>();

        instance = this;
    }

    private void Update()
    {
    }

    public void AlienSquealDeath(Vector3 lPos)
    {
        mSource.transform.position = lPos;

        // The clip array must be non-empty. Pitch varies between 0.8 and 1.2.
        int lnClip = UnityEngine.Random.Range(0, AlienScreamShort.Length);
        float lnPitch = UnityEngine.Random.Range(0.8f, 1.2f);
        Play( AlienScreamShort[ lnClip ], 1.0f, lnPitch );
    }

    public void Play( AudioClip lClip, float lrVol, float lrPitch = 1.0F )
    {

        mSource.pitch = lrPitch;
        mSource.PlayOneShot( lClip, lrVol );
    }
}
