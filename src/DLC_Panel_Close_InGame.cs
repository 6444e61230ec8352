/*
 * Closes the parent DLC panel in-game and unpauses the game.
 */
using UnityEngine;

public class DLC_Panel_Close_InGame : MonoBehaviour
{
	public void OnClick()
	{
		UIManager.instance.PauseGame(false);
		base.transform.parent.gameObject.SetActive(false);
	}
}
