/*
 * Moves this object toward the target every frame by deltaTime / strength of the gap; with
 * strength 1 at 60 FPS that is 1/60 of the gap per frame.
 */
using UnityEngine;

public class ConstantlyCentreOnObject : MonoBehaviour {

    public GameObject target;
    public float strength = 1.0f;
	
	// Update is called once per frame
	void Update () {
        Vector3 targetVP = (target.transform.position - this.transform.position) / strength * Time.deltaTime;
        this.transform.position += targetVP;
	}
}
