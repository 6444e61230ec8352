/*
 * Destroys this object as soon as a local player exists in the world.
 */
using UnityEngine;

public class DisableAtGameStart : MonoBehaviour {

	// Update is called once per frame
	void Update () {
        if (WorldScript.instance != null)
        {
            if (WorldScript.instance.localPlayerInstance != null)
            {
                DestroyObject(this.gameObject);
            }
        }
	}
}
