/*
 * On its first Update, sets the object's local scale to random values from ScaleMin to ScaleMax,
 * one shared value if UniformScale or one per axis otherwise, then removes this component.
 */
using UnityEngine;

public class ScaleObjectAfterSpawn : MonoBehaviour {
	
	public float ScaleMin = 0.5f;
	public float ScaleMax = 1.5f;
	public bool UniformScale = false;
	
	void Update () 
	{
		if ( UniformScale )
		{
			float newScale = Random.Range ( ScaleMin, ScaleMax );
			transform.localScale = new Vector3 (newScale, newScale, newScale);
		}
		else
		{
			float newScaleX = Random.Range ( ScaleMin, ScaleMax );
			float newScaleY = Random.Range ( ScaleMin, ScaleMax );
			float newScaleZ = Random.Range ( ScaleMin, ScaleMax );
			
			transform.localScale = new Vector3 (newScaleX, newScaleY, newScaleZ);
		}
		
		Object.Destroy ( this );
	}
}
