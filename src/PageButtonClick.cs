/*
 * Sends this button's object name to BlockSelectPanel as the clicked page.
 */
using UnityEngine;

public class PageButtonClick : MonoBehaviour {
	void OnPress (bool isDown)
	{
		if(isDown)
			BlockSelectPanel.instance.PageClicked (this.gameObject.name);
	}
}
