/*
 * Closes the parent DLC panel and sends the camera back to the main menu.
 */
using UnityEngine;

public class DLC_Panel_Close_MainMenu : MonoBehaviour
{
	public void OnClick()
	{
		MainMenuCamScript.instance.GotoMainMenu();
		base.transform.parent.gameObject.SetActive(false);
	}
}
