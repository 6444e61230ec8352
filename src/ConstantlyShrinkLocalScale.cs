/*
 * Multiplies the local scale per axis on every fixed tick; a rate of 0.9 leaves about 0.35 of the
 * size after 10 ticks.
 */
using UnityEngine;

public class ConstantlyShrinkLocalScale : MonoBehaviour {

    public Vector3 ShrinkRate = Vector3.one;
	
	void FixedUpdate () {
        Vector3 newscale = this.transform.localScale;
        newscale.x *= ShrinkRate.x;
        newscale.y *= ShrinkRate.y;
        newscale.z *= ShrinkRate.z;
        this.transform.localScale = newscale;
	}
}
