/*
 * Plays one randomly chosen footfall clip through a shared AudioSource each time FootFall is
 * called.
 */
using UnityEngine;
using System.Collections.Generic;
public class SpiderAudio : MonoBehaviour
{
    public AudioSource mSource;
    public List<AudioClip> maFootFall;

    void Start()
    {
        
    }

    void Update()
    {
    }
    public void FootFall(Vector3 lPos)
    {
        // Range excludes its maximum, so n covers every list index.
        int n = UnityEngine.Random.Range(0, maFootFall.Count);
        mSource.PlayOneShot(maFootFall[n]);
    }
}
