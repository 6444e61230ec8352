/*
 * Relays clicks and hover on an inventory button to InventoryPanelScript.instance, using
 * SendMessage with the object's name. The message depends on the touch ID: -1 left, -2 right, -3
 * middle. DontRequireReceiver avoids an error when the instance has no such method.
 */
using UnityEngine;

public class InventoryPanelButtonScript : MonoBehaviour 
{
	// Use this for initialization
	void Start () 
	{
	}
	
	void OnClick()
	{
		if(UICamera.currentTouchID == -1)
		{
			(InventoryPanelScript.instance as Component).SendMessage("ButtonClicked", gameObject.name, SendMessageOptions.DontRequireReceiver);
		}
		if(UICamera.currentTouchID == -2)
		{
			(InventoryPanelScript.instance as Component).SendMessage("ButtonRightClicked", gameObject.name, SendMessageOptions.DontRequireReceiver);
		}
		if(UICamera.currentTouchID == -3)
		{
			(InventoryPanelScript.instance as Component).SendMessage("ButtonMiddleClicked", gameObject.name, SendMessageOptions.DontRequireReceiver);
		}
	}
	
	void OnHover(bool isOver)
	{		
		if (isOver)
		{
			(InventoryPanelScript.instance as Component).SendMessage("ButtonEnter", gameObject.name, SendMessageOptions.DontRequireReceiver);
		}
		else
		{
			(InventoryPanelScript.instance as Component).SendMessage("ButtonLeave", gameObject.name, SendMessageOptions.DontRequireReceiver);
		}
	}
}
