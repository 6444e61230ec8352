/*
 * Deactivates the direct children once at start; grandchildren are not touched, though they stop
 * showing because their parent is inactive.
 */
using UnityEngine;

public class DisableAllChildren : MonoBehaviour {

	// Use this for initialization
	void Start () {

        foreach (Transform child in this.transform)
        {
            child.gameObject.SetActive(false);
        }

	}
}
