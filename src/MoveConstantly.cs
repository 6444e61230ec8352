using UnityEngine;

public class MoveConstantly : MonoBehaviour {
	
	public Vector3 Dir = Vector3.zero;    // ie: set to Vector3.up to make the object rise into the air

	// Update is called once per frame
	void Update () {
		// Dir is in units per second; scaling by deltaTime keeps the speed the same at any frame
		// rate.
		transform.position += Dir * Time.deltaTime;
	}
}
