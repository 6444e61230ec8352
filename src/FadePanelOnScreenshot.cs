/*
 * Fades the attached UIPanel out while UIManager.HudShown is false and back in while it is true,
 * at one unit per second.
 */
using UnityEngine;

public class FadePanelOnScreenshot : MonoBehaviour {

	UIPanel mPanel;
	
	void Update () 
	{
		if (mPanel == null)
		{
			mPanel = gameObject.GetComponent<UIPanel>();
		}
		if (!UIManager.HudShown)
		{
			mPanel.alpha -= Time.deltaTime;
		}
		else
		{
			mPanel.alpha += Time.deltaTime;
		}
	}
}
