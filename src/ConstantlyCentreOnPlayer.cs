/*
 * Snaps this object onto the local player's position every frame once the world and player exist.
 */
using UnityEngine;

public class ConstantlyCentreOnPlayer : MonoBehaviour {

    public GameObject target;
    public Transform lTrans;
    public Transform lTargTrans;
	
	// Update is called once per frame
	void Update () {

        if( WorldScript.instance == null )
			return;

        if( WorldScript.instance.localPlayerInstance == null )
			return;

        // Both transforms are cached only when target is null, so a target assigned in the
        // Inspector also needs lTrans and lTargTrans assigned.
        if (target == null)
		{
			target = WorldScript.instance.localPlayerInstance.gameObject;

			lTrans = this.transform;
			lTargTrans = target.transform;
		}

        lTrans.position = lTargTrans.position;
	}
}
