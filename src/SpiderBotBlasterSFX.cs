/*
 * Impact sound player exposed through a static instance set in Awake. Each call moves it to the
 * impact point and plays a random clip at a random pitch between 0.85 and 1.2.
 */
using UnityEngine;
using System.Collections.Generic;

public class SpiderBotBlasterSFX : MonoBehaviour
{
    Transform mTrans;

    public static SpiderBotBlasterSFX instance;

    public List<AudioClip> maImpactSFX;

    void Awake()
    {
        instance = this;
        mTrans = gameObject.transform;
    }

    public void PlayImpactSFX(Vector3 lPos)
    {
        mTrans.position = lPos;
        int lnID = UnityEngine.Random.Range(0, maImpactSFX.Count);
        gameObject.GetComponent<AudioSource>().pitch = UnityEngine.Random.Range(0.85f, 1.2f);
        gameObject.GetComponent<AudioSource>().PlayOneShot(maImpactSFX[lnID]);
    }
}
