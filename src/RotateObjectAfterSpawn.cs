/*
 * Once, turns the object by a random angle, then removes this component.
 */
using UnityEngine;

public class RotateObjectAfterSpawn : MonoBehaviour {
	
	public int RotMax = 360;
	public bool mbAttemptToRotateEvenIfSideWays = true;
	
	void Update () 
	{

		// Random.Range excludes the int max, so RotMax 360 yields -360.0 to 359.9 degrees in 0.1
		// steps.
		if ( transform.up.y > 0.5f)
			transform.Rotate(Vector3.up, Random.Range(RotMax * -10,RotMax * 10)/ 10.0f);
		else if ( mbAttemptToRotateEvenIfSideWays )
			transform.RotateAround(transform.position, Vector3.up, Random.Range(RotMax * -10,RotMax * 10) / 10.0f);
		
		Object.Destroy ( this );
	}
}
