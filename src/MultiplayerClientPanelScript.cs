/*
 * Hides the multiplayer client panel at start; Show and Hide toggle its object's visibility.
 */
using UnityEngine;

public class MultiplayerClientPanelScript : MonoBehaviour {
	
	void Start () {
        gameObject.SetActive(false);
	}

	void Update () {
	
	}
	
	public void Show() {
        gameObject.SetActive(true);
	}

    public void Hide() {
        gameObject.SetActive(false);
    }
}
