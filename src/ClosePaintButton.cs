/*
 * Closes the paint panel when this button is released or when Escape is pressed.
 */
using UnityEngine;

public class ClosePaintButton : MonoBehaviour {

	void OnPress(bool isDown)
	{
		if (!isDown)
		{
			PaintPanel.instance.Close();
		}
	}

	void Update()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			PaintPanel.instance.Close();
		}
	}
}
