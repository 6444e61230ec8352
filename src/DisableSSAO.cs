using UnityEngine;

public class DisableSSAO : MonoBehaviour {

	// Use this for initialization
	void Start () {

        // Needs an SSAOEffect on this object; levels 0 to 2 turn it off.
        if (QualitySettings.GetQualityLevel() < 3)
        {
            this.gameObject.GetComponent<SSAOEffect>().enabled = false;
        }
        
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
