/*
 * Sets particle emission by distance from the main camera: within CloseEmitDist it uses the max
 * rate, out to MaxEmitDist the min rate, and beyond that 0. The random start offset spreads the
 * 120-frame distance checks across instances. While the parent light is off, emission stays at 0
 * and the counter does not advance.
 */
using UnityEngine;

public class EmitParticlesByDistance : MonoBehaviour {

    public bool ObeyLightInParent = true;
    public float MaxEmitDist = 256;
    public float CloseEmitDist = 32;
    public float MaxEmitRate = 10;
    public float MinEmitRate = 1;

	float mrEmitRate = 0;
	int mnUpdates = 0;
	void Start(){
		mnUpdates = UnityEngine.Random.Range (0, 120);
	}
	void Update () {
		
		if(ObeyLightInParent == true){
		if (transform.parent.GetComponent<Light>().enabled == false) {
			GetComponent<ParticleSystem>().emissionRate = 0;
			return;
		}
		}
		
		mnUpdates++;
		if (mnUpdates % 120 == 0) {
			if(Camera.main == null)
				return;
			Vector3 delta = (transform.position - Camera.main.transform.position);
			float sqrMag = delta.sqrMagnitude;
			mrEmitRate = MinEmitRate;
			if (sqrMag > MaxEmitDist * MaxEmitDist) {
				mrEmitRate = 0.0f;
			}
			if (sqrMag < CloseEmitDist * CloseEmitDist) {
				mrEmitRate = MaxEmitRate;
			}
			GetComponent<ParticleSystem>().emissionRate = mrEmitRate;
		}
	}
}
