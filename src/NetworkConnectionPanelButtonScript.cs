/*
 * Relays a button release to the scene's NetworkConnectionPanelScript, passing this button's
 * GameObject name so that the panel's ButtonClick can tell which button fired.
 */
using System;
using UnityEngine;

public class NetworkConnectionPanelButtonScript : MonoBehaviour
{
	private NetworkConnectionPanelScript panelScript;

	private void Start()
	{
		panelScript = (NetworkConnectionPanelScript)UnityEngine.Object.FindObjectOfType(typeof(NetworkConnectionPanelScript));
	}

	private void OnPress(bool isDown)
	{
		if (!isDown)
		{
			// Acts only on release, so holding the button down does nothing.
			panelScript.gameObject.SendMessage("ButtonClick", base.gameObject.name);
		}
	}
}
