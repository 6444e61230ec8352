/*
 * Forwards a click to the grandparent's ButtonClicked, passing this button's name.
 */
using UnityEngine;

public class ServerBrowserPanelButtonScript : MonoBehaviour
{
	private void OnClick()
	{
		base.transform.parent.parent.gameObject.SendMessage("ButtonClicked", base.gameObject.name);
	}
}
