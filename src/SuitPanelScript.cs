using UnityEngine;

/// <summary>
/// The suit panel beside the inventory; open while its object is active.
/// </summary>
public class SuitPanelScript : MonoBehaviour
{
	public void Show()
	{
		gameObject.SetActive(true);
	}

	public void Hide()
	{
		gameObject.SetActive(false);
	}
}
