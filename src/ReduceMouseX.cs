/*
 * Lowers horizontal mouse sensitivity by one on each press-down, never below 1, then refreshes its
 * label and marks settings dirty.
 */
using UnityEngine;

public class ReduceMouseX: MonoBehaviour
{
	private void OnPress(bool isDown)
	{
		if (isDown)
		{
			PersistentSettings.MouseXSensitivity--;
			if (PersistentSettings.MouseXSensitivity <= 0)
			{
				PersistentSettings.MouseXSensitivity = 1;
			}
			GameObject.Find("Label_XSensitivity_#").GetComponent<UILabel>().text = PersistentSettings.MouseXSensitivity.ToString();
			DiskThread.MarkSettingsDirty();
		}
	}
}
