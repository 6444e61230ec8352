using UnityEngine;
using UnityEngine.VR;

public class DisableInVR : MonoBehaviour {

	// Use this for initialization
	void Start () {

        // Only the Oculus device type is checked; other VR devices keep the object.
        if(VRSettings.loadedDevice == VRDeviceType.Oculus)
        {
            Destroy(this.gameObject);
            return;
        }
	}
}
