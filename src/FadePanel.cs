/*
 * Fades the attached UIPanel from Alpha toward zero at half a unit per second, keeping Alpha
 * within 0 to 1.
 */
using UnityEngine;

public class FadePanel : MonoBehaviour {

	public float Alpha = 1f;

	void Update () 
	{
		
		Alpha -= Time.deltaTime * 0.5f;
		if(Alpha > 1f)
		{
			Alpha = 1f;
		}
		
		if(Alpha < 0f)
		{
			Alpha = 0f;
		}

		GetComponent<UIPanel>().alpha = Alpha;			
	}
}
