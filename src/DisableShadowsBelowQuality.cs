using UnityEngine;

public class DisableShadowsBelowQuality : MonoBehaviour {

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
