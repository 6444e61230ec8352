/*
 * Passes a release of this button to the parent ConfirmationPanelScript's ButtonClick, with this
 * object's name, which decides yes or no.
 */
using UnityEngine;

public class ConfirmationPanelButtonScript : MonoBehaviour {

	private ConfirmationPanelScript panelScript;

	public ConfirmationPanelButtonScript() {

	}

	// Use this for initialization
	void Start () {
		panelScript = transform.parent.gameObject.GetComponent<ConfirmationPanelScript>();
	}

	void OnPress (bool isDown) {
		if (!isDown) panelScript.gameObject.SendMessage("ButtonClick", gameObject.name);
	}
}
