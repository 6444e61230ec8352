/*
 * Unpauses the game through UIManager on press-down; it also contains x-prefixed handlers that
 * tint the sprite grey or white.
 */
using UnityEngine;

public class ResumeButton : MonoBehaviour
{
	#region Internal Logic

	void xOnEnable()
	{
		this.gameObject.GetComponent<UISprite>().color = Color.grey;
	}

	void OnPress(bool isDown)
	{
		if (isDown)
		{
			UIManager.instance.UnpauseGame();
		}
	}
	void xOnHover(bool isOver)
	{
		if (isOver)
		{
			this.gameObject.GetComponent<UISprite>().color = Color.white;
		}
		else
		{
			this.gameObject.GetComponent<UISprite>().color = Color.grey;
		}
	}

	#endregion
}
