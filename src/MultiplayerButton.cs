/*
 * Opens the multiplayer panel through UIManager on press-down.
 */
using UnityEngine;

public class MultiplayerButton: MonoBehaviour
{
	private void OnPress(bool isDown)
	{
		if (isDown)
		{
			UIManager.instance.OpenMultiplayerPanel();
		}
	}
}
