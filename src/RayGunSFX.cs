/*
 * Plays a random impact clip at a given world position through one shared instance. The object
 * moves to that point first, and each clip plays with a randomised pitch.
 */
using UnityEngine;
using System.Collections.Generic;

public class RayGunSFX : MonoBehaviour
{
	private Transform mTrans;
	public static RayGunSFX instance;
	public List<AudioClip> maImpactSFX;

	private void Start()
	{
		instance = this;
		mTrans = base.gameObject.transform;
	}

	public void PlayImpactSFX(Vector3 lPos)
	{
		mTrans.position = lPos;
		int index = Random.Range(0, maImpactSFX.Count);
		base.gameObject.GetComponent<AudioSource>().pitch = Random.Range(0.85f, 1.2f);
		base.gameObject.GetComponent<AudioSource>().PlayOneShot(maImpactSFX[index]);
	}

	private void Update()
	{
	}
}
