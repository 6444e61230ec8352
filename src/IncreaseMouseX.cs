/*
 * Raises horizontal mouse sensitivity by one on each press-down and marks settings dirty. It
 * writes the new value to the label found by name, and OnEnable rewrites that label so it shows
 * the stored value each time the button is enabled.
 */
using UnityEngine;

public class IncreaseMouseX: MonoBehaviour
{
	private void OnEnable()
	{
		GameObject.Find("Label_XSensitivity_#").GetComponent<UILabel>().text = PersistentSettings.MouseXSensitivity.ToString();
	}
	private void OnPress(bool isDown)
	{
		if (isDown)
		{
			PersistentSettings.MouseXSensitivity++;
			DiskThread.MarkSettingsDirty();
			GameObject.Find("Label_XSensitivity_#").GetComponent<UILabel>().text = PersistentSettings.MouseXSensitivity.ToString();
		}
	}
}
