using UnityEngine;

public class CraftPanel_DoCraft : MonoBehaviour
{
	private void OnPress(bool isDown)
	{
		if (!isDown)
		{
			CraftingPanelLabel.instance.DoCraft(false);
			int num = 0;
			if (Input.GetKey(KeyCode.LeftControl))
			{
				num = 24;
			}
			if (num > 0)
			{
				for (int i = 0; i < num; i++)
				{
					CraftingPanelLabel.instance.DoCraft(true);
				}
			}
		}
	}
}
