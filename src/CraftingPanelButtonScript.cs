/*
 * Forwards clicks to the Crafting_Label_Panel object by SendMessage, passing this button's name.
 * It picks ButtonClicked, ButtonRightClicked or ButtonMiddleClicked from NGUI touch IDs -1, -2 and
 * -3, which stand for left, right and middle mouse.
 */
using UnityEngine;

public class CraftingPanelButtonScript : MonoBehaviour
{
	private GameObject target;

	private void Start()
	{
		this.target = GameObject.Find("Crafting_Label_Panel");
	}

	private void OnClick()
	{
		if (UICamera.currentTouchID == -1)
		{
			// DontRequireReceiver means a target without the handler raises no error.
			this.target.SendMessage("ButtonClicked", base.gameObject.name, SendMessageOptions.DontRequireReceiver);
		}
		if (UICamera.currentTouchID == -2)
		{
			this.target.SendMessage("ButtonRightClicked", base.gameObject.name, SendMessageOptions.DontRequireReceiver);
		}
		if (UICamera.currentTouchID == -3)
		{
			this.target.SendMessage("ButtonMiddleClicked", base.gameObject.name, SendMessageOptions.DontRequireReceiver);
		}
	}
}
