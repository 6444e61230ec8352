/*
 * Leaves the world through GameManager, passing true, when a press is released.
 */
using UnityEngine;

public class QuitGameButton : MonoBehaviour
{
	#region Internal Logic

	private void OnPress(bool isDown)
	{
		if (!isDown)
		{
			GameManager.instance.LeaveWorld(true);
		}
	}

	#endregion
}
