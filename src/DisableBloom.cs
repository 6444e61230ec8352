/*
 * Turns off the Bloom component at start below quality level 3, and also when mbDisableInVR is set
 * and the loaded VR device is Oculus.
 */
using UnityEngine;
using UnityEngine.VR;

public class DisableBloom : MonoBehaviour {

    public bool mbDisableInLinux = false;
    public bool mbDisableInVR = false;
	
	// Use this for initialization
	void Start () {

        if (QualitySettings.GetQualityLevel() < 3)
            this.gameObject.GetComponent<Bloom>().enabled = false;

        if (mbDisableInVR == true)
        {
            if(VRSettings.loadedDevice == VRDeviceType.Oculus)
            {
                this.gameObject.GetComponent<Bloom>().enabled = false;
            }

        }

	}

	// Update is called once per frame
	void Update () {
	
	}
}
