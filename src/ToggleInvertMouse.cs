/*
 * On press-down, flips the saved mouse invert flag, marks the settings dirty and sets the On/Off
 * label found by name.
 */
using UnityEngine;

public class ToggleInvertMouse : MonoBehaviour
{
	void OnPress(bool isDown)
	{
		if (isDown)
		{
			PersistentSettings.InvertMouse = !PersistentSettings.InvertMouse;
			DiskThread.MarkSettingsDirty();
			if (PersistentSettings.InvertMouse) GameObject.Find("Label_Invert_On/Off").GetComponent<UILabel>().text = "On";
			else GameObject.Find("Label_Invert_On/Off").GetComponent<UILabel>().text = "Off";
		}
	}
}
