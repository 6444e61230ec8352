/*
 * Shrinks the object uniformly from Size by ShrinkRate per second and destroys it once below Min.
 * For example, 8 at rate 1 lasts about 7.9 s.
 */
using UnityEngine;

public class ShrinkAndDestroy : MonoBehaviour 
{
	public float Size = 8f; 
	public float ShrinkRate = 1f;
	public float Min = 0.1f;
	public bool mbWaitingForTrigger = false;
	
	void Update () 
	{
		if(mbWaitingForTrigger)
		{
			return;
		}

		Size -= ShrinkRate * Time.deltaTime;
		if(Size < Min)
		{
			Destroy (gameObject);
		}else
		{
			gameObject.transform.localScale = new Vector3(Size, Size, Size);
		}//if(Size < Min)

	}//Update()

}//ShrinkAndDestroy
