using UnityEngine;

public class MoveForwardsConstantly : MonoBehaviour {
	
	public float Speed = 0.0f;
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		// Speed is in units per second along the object's current facing, so rotating the object
		// also changes the path.
		transform.position += transform.forward * Speed * Time.deltaTime;
	}
}
