/*
 * Asks the parent object to run CloseButtonPressed when this button is clicked.
 */
using UnityEngine;

public class NetworkPanelCloseButtonScript : MonoBehaviour
{
	public void OnClick()
	{
		base.transform.parent.SendMessage("CloseButtonPressed");
	}
}
