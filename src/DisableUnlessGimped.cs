using UnityEngine;

public class DisableUnlessGimped : MonoBehaviour {

	// Use this for initialization
	void Start () {
        // Always destroys its object on start; no condition is checked.
        DestroyObject(this.gameObject);
    }
}
