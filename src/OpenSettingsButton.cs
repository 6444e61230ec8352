/*
 * Opens the settings panel through UIManager on press-down.
 */
using UnityEngine;

public class OpenSettingsButton : MonoBehaviour
{
	private void OnPress(bool isDown)
	{
		if (isDown)
		{
			UIManager.instance.OpenSettingsPanel();
		}
	}
}
