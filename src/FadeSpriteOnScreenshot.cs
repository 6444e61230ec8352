/*
 * Fades the attached UISprite out while the HUD is hidden and back in while it is shown, at one
 * unit per second. It steps only while alpha is above 0 when fading out, or below 1 when fading
 * in.
 */
using UnityEngine;

public class FadeSpriteOnScreenshot : MonoBehaviour {

	UISprite mSprite;
	
	void Update () 
	{
		if (mSprite == null)
		{
			mSprite = gameObject.GetComponent<UISprite>();
		}
		if (!UIManager.HudShown)
		{
			if (mSprite.alpha > 0)
			{
				mSprite.alpha -= Time.deltaTime;
			}
		}
		else
		{
			if (mSprite.alpha < 1)
			{
				mSprite.alpha += Time.deltaTime;
			}
		}
	}
}
