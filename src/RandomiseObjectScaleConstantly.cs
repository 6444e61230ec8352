/*
 * Every frame, replaces the object's local scale with random values from ScaleMin to ScaleMax: one
 * shared value when UniformScale is set, otherwise an independent draw per axis, so the shape can
 * stretch unevenly.
 */
using UnityEngine;

public class RandomiseObjectScaleConstantly : MonoBehaviour 
{
	public float ScaleMin = 0.5f;
	public float ScaleMax = 1.5f;
	public bool UniformScale = false;  // x, y, z are the same

	void Update () 
	{
		if ( UniformScale )
		{
			float newScale = Random.Range ( ScaleMin, ScaleMax );
			transform.localScale = new Vector3 ( newScale, newScale, newScale );
		}
		else
		{
			float newScaleX = Random.Range ( ScaleMin, ScaleMax );
			float newScaleY = Random.Range ( ScaleMin, ScaleMax );
			float newScaleZ = Random.Range ( ScaleMin, ScaleMax );

			transform.localScale = new Vector3 ( newScaleX, newScaleY, newScaleZ );
		}
	}
}
