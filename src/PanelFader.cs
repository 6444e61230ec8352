/*
 * Fades this panel in after each enable at 5 alpha per second, and holds it at 0 while the HUD is
 * hidden.
 */
using UnityEngine;

public class PanelFader : MonoBehaviour
{
	private float Alpha;

	void Update()
	{
		this.Alpha += Time.deltaTime * 5f;
		if (!UIManager.HudShown)
		{
			this.Alpha = 0f;
		}
		base.gameObject.GetComponent<UIPanel>().alpha = this.Alpha;
	}

	void OnEnable()
	{
		this.Alpha = 0f;
	}
}
