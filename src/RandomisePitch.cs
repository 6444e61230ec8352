/*
 * Picks a random AudioSource pitch from Min to Max once, then removes itself.
 */
using UnityEngine;

public class RandomisePitch : MonoBehaviour 
{
	public float Min = 0.9f;
	public float Max = 1.1f;
	void Start () 
	{
		gameObject.GetComponent < AudioSource > ().pitch = Random.Range ( Min, Max );
		Destroy(this);
	}
}
