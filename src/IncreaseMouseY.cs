/*
 * Raises vertical mouse sensitivity by one on each press-down and marks settings dirty. It also
 * rewrites the label found by name, both on press and whenever the button is enabled, so the label
 * matches the stored value.
 */
using UnityEngine;

public class IncreaseMouseY : MonoBehaviour
{

	void OnEnable()
	{
		GameObject.Find("Label_YSensitivity_#").GetComponent<UILabel>().text = PersistentSettings.MouseYSensitivity.ToString();
	}
	void OnPress(bool isDown)
	{
		if (isDown)
		{
			PersistentSettings.MouseYSensitivity++;
			DiskThread.MarkSettingsDirty();
			GameObject.Find("Label_YSensitivity_#").GetComponent<UILabel>().text = PersistentSettings.MouseYSensitivity.ToString();
		}
	}
}
