/*
 * Lowers vertical mouse sensitivity by one on each press-down, never below 1, then refreshes its
 * label and marks settings dirty.
 */
using UnityEngine;

public class ReduceMouseY : MonoBehaviour
{
	void OnPress(bool isDown)
	{
		if (isDown)
		{
			PersistentSettings.MouseYSensitivity--;
			if (PersistentSettings.MouseYSensitivity <= 0)
			{
				PersistentSettings.MouseYSensitivity = 1;
			}
			GameObject.Find("Label_YSensitivity_#").GetComponent<UILabel>().text = PersistentSettings.MouseYSensitivity.ToString();
			DiskThread.MarkSettingsDirty();
		}
	}
}
