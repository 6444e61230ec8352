/*
 * Toggles the skin panel through UIManager on press-down.
 */
using UnityEngine;

public class PauseMenuSkinButton : MonoBehaviour
{
	private void OnPress(bool isDown)
	{
		if (isDown)
		{
			UIManager.instance.ToggleSkinPanel();
		}
	}
}
