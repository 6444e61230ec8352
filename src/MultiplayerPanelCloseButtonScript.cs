/*
 * Closes the multiplayer panel when this button is released.
 */
using UnityEngine;

public class MultiplayerPanelCloseButtonScript : MonoBehaviour
{
	void OnPress(bool isDown)
	{
		if (!isDown)
		{
			UIManager.instance.CloseMultiplayerPanel(true);
		}
	}
}
