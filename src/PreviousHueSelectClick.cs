/*
 * On release, passes this object's name to PaintPanel.ClickedHue, which reads the history slot
 * from it.
 */
using UnityEngine;

public class PreviousHueSelectClick : MonoBehaviour {

	private void OnPress(bool isDown)
	{
		if(!isDown) {
			PaintPanel.instance.ClickedHue(this.gameObject.name);
		}
	}

}
