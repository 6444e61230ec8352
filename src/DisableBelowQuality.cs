/*
 * Destroys the object at start when the quality level is below MinDetailToKeep, which is 2 by
 * default.
 */
using UnityEngine;

public class DisableBelowQuality : MonoBehaviour {

    public int MinDetailToKeep = 2;

	// Use this for initialization
	void Start () {
        if(QualitySettings.GetQualityLevel() < MinDetailToKeep){
            GameObject.Destroy(this.gameObject);
        }       
	}
}
