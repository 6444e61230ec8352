using UnityEngine;

/// <summary>
/// Holds no logic; it exists as a component on the settings menu object.
/// </summary>
public class SettingsMenu : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
