/*
 * Gives an object a one-off random start: it picks one named clip, plays it at a random speed
 * between MinRate and MaxRate, then removes itself. It also removes itself after logging an error
 * when there are no names or the clip is absent.
 */
using System;
using UnityEngine;

public class Animate_Randomly : MonoBehaviour
{
	public string[] mAnims;

	public float MinRate = 1f;

	public float MaxRate = 1f;

	private void Start()
	{
		if (mAnims.Length == 0)
		{
			Debug.LogError(base.gameObject.name + " has no animation list attached, cannot randomise");
			UnityEngine.Object.Destroy(this);
			return;
		}
		// The integer Range excludes its upper bound, so every index falls inside mAnims.
		int lnAnimIndex = UnityEngine.Random.Range(0, mAnims.Length);
		if (base.gameObject.GetComponent<Animation>().GetClip(mAnims[lnAnimIndex]) == null)
		{
			Debug.LogError(base.gameObject.name + " tried to play animation " + mAnims[lnAnimIndex] + " but [Animation] reported this clip didn't exist!");
			UnityEngine.Object.Destroy(this);
			return;
		}
		base.gameObject.GetComponent<Animation>().Play(mAnims[lnAnimIndex]);
		// The float Range includes both ends. With both rates left at 1 the speed is exactly 1.
		float speed = UnityEngine.Random.Range(MinRate, MaxRate);
		base.gameObject.GetComponent<Animation>()[mAnims[lnAnimIndex]].speed = speed;
		UnityEngine.Object.Destroy(this);
	}
}
