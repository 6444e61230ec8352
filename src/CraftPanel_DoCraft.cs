/*
 * On release, crafts once, and with Left Control held crafts 24 more times, passing true for those
 * extra calls.
 */
using UnityEngine;

public class CraftPanel_DoCraft : MonoBehaviour
{
	private void OnPress(bool isDown)
	{
		if (!isDown)
		{
			CraftingPanelLabel.instance.DoCraft(false);
			int lnExtraCrafts = 0;
			if (Input.GetKey(KeyCode.LeftControl))
			{
				lnExtraCrafts = 24;
			}
			if (lnExtraCrafts > 0)
			{
				for (int i = 0; i < lnExtraCrafts; i++)
				{
					CraftingPanelLabel.instance.DoCraft(true);
				}
			}
		}
	}
}
