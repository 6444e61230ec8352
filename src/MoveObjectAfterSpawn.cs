/*
 * Shifts the object by Delta on its first Update, then removes this component.
 */
using UnityEngine;

public class MoveObjectAfterSpawn : MonoBehaviour {
	
	public Vector3 Delta = Vector3.zero;

	void Update () 
	{
		transform.position += Delta;
		Object.Destroy ( this );
	}
}
