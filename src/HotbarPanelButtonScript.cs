/*
 * Forwards clicks and hover on a hotbar button to whichever hotbar manager is initialised, naming
 * the slot by the GameObject's name. For clicks, HotBarManager takes priority over
 * SurvivalHotBarManager.
 */
using UnityEngine;

public class HotbarPanelButtonScript : MonoBehaviour {

	// Use this for initialization
	void Start () 
	{
	}
	
	void OnClick()
	{
		Debug.Log("clicky");
		if (HotBarManager.mbInited)
		{
			// In NGUI, currentTouchID -1, -2 and -3 are the left, right and middle mouse buttons.
			if (UICamera.currentTouchID == -1)
			{
				HotBarManager.instance.ButtonClicked(gameObject.name);	
			}
			if (UICamera.currentTouchID == -2)
			{
				HotBarManager.instance.RightClicked(gameObject.name);	
			}
			if (UICamera.currentTouchID == -3)
			{
				HotBarManager.instance.MiddleClicked(gameObject.name);	
			}
		}
		else if (SurvivalHotBarManager.mbInited)
		{
			if (UICamera.currentTouchID == -1)
			{
				SurvivalHotBarManager.instance.ButtonClicked(gameObject.name);	
			}
			if (UICamera.currentTouchID == -2)
			{
				SurvivalHotBarManager.instance.RightClicked(gameObject.name);	
			}
			if (UICamera.currentTouchID == -3)
			{
				SurvivalHotBarManager.instance.MiddleClicked(gameObject.name);	
			}
		}
	}
	void OnHover(bool isOver)
	{
		// HotBarManager gets only enter events, while SurvivalHotBarManager gets both enter and
		// exit. These checks are independent, so if both managers are initialised both receive the
		// enter.
		if (HotBarManager.mbInited)
		{
			if (isOver)
			{
				HotBarManager.instance.ButtonEnter(gameObject.name);	
			}
		}
		if (SurvivalHotBarManager.mbInited)
		{
			if (isOver)
			{
				SurvivalHotBarManager.instance.ButtonEnter(gameObject.name);	
			}
			else
			{
				SurvivalHotBarManager.instance.ButtonExit(gameObject.name);
			}
		}
	}
}
