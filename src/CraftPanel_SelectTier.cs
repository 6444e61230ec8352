/*
 * On release, sets the crafting panel's tier to Tier; -1 marks an unset tier and logs an error at
 * Start.
 */
using UnityEngine;

public class CraftPanel_SelectTier : MonoBehaviour
{
	public int Tier = -1;

	private void Start()
	{
		if (this.Tier == -1)
		{
			Debug.LogError(this.gameObject.name + " does not have it's tier set!");
		}
	}

	private void OnPress(bool isDown)
	{
		if (!isDown)
		{
			CraftingPanelLabel.instance.SetTier(this.Tier);
		}
	}
}
