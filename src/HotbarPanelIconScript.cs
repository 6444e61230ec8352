/*
 * Handles a hotbar icon. It tracks hover, and on a mouse release over the icon it asks
 * DragAndDropManager whether that was a click or the end of a drag. Each event is forwarded by
 * object name to HotBarManager, or to SurvivalHotBarManager if only that one is initialised.
 * OnRelease feeds the same release path as OnPress(false).
 */
using UnityEngine;

public class HotbarPanelIconScript : MonoBehaviour {

	/// <summary>
	/// Set by OnHover; releases are acted on only while the pointer is over this icon.
	/// </summary>
	bool mbHover = false;
	GameObject cachedGameObject;

	// Use this for initialization
	void Start () 
	{
		cachedGameObject = gameObject;
	}
	
	void OnRelease()
	{
		OnPress(false);
	}
	
	void OnPress(bool isPressed)
	{
		if (mbHover)
		{
			if (isPressed == false)
			{
				Debug.Log("mouse up on " + cachedGameObject.name);
				// Both checks run on every release, and each event is forwarded if its check
				// passes.
				if (DragAndDropManager.instance.CheckClick(cachedGameObject.name))
				{
					SendClick();
				}
				ItemBase lDraggedItem;
				DragAndDropManager.DragRemoveItem lDragRemoveItem;
				if (DragAndDropManager.instance.CheckDragEnd(cachedGameObject.name, out lDraggedItem, out lDragRemoveItem))
				{
					SendDragEnd(lDraggedItem);
				}
			}
		}
	}
	void SendClick()
	{
		// Same button mapping and manager priority as the hotbar button script.
		if (HotBarManager.mbInited)
		{
			if (UICamera.currentTouchID == -1)
			{
				HotBarManager.instance.ButtonClicked(cachedGameObject.name);	
			}
			if (UICamera.currentTouchID == -2)
			{
				HotBarManager.instance.RightClicked(cachedGameObject.name);	
			}
			if (UICamera.currentTouchID == -3)
			{
				HotBarManager.instance.MiddleClicked(cachedGameObject.name);	
			}
		}
		else if (SurvivalHotBarManager.mbInited)
		{
			if (UICamera.currentTouchID == -1)
			{
				SurvivalHotBarManager.instance.ButtonClicked(cachedGameObject.name);	
			}
			if (UICamera.currentTouchID == -2)
			{
				SurvivalHotBarManager.instance.RightClicked(cachedGameObject.name);	
			}
			if (UICamera.currentTouchID == -3)
			{
				SurvivalHotBarManager.instance.MiddleClicked(cachedGameObject.name);	
			}
		}
	}
	void SendDragEnd(ItemBase draggedItem)
	{
		if (HotBarManager.mbInited)
		{
			HotBarManager.instance.DragEnd(cachedGameObject.name, draggedItem);	
		}
		else if (SurvivalHotBarManager.mbInited)
		{
			SurvivalHotBarManager.instance.DragEnd(cachedGameObject.name, draggedItem);	
		}
	}
	void OnHover(bool isOver)
	{
		mbHover = isOver;
		// As with the button script, HotBarManager receives only enter events, while
		// SurvivalHotBarManager also receives exits.
		if (HotBarManager.mbInited)
		{
			if (isOver)
			{
				HotBarManager.instance.ButtonEnter(cachedGameObject.name);	
			}
		}
		if (SurvivalHotBarManager.mbInited)
		{
			if (isOver)
			{
				SurvivalHotBarManager.instance.ButtonEnter(cachedGameObject.name);	
			}
			else
			{
				SurvivalHotBarManager.instance.ButtonExit(cachedGameObject.name);	
			}
		}
	}
}
