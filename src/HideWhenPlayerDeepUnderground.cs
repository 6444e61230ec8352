using UnityEngine;

public class HideWhenPlayerDeepUnderground : MonoBehaviour 
{
	Renderer mRend;
	// Use this for initialization
	void Start () 
	{
		mRend = GetComponent<Renderer>();
	}
	
	// Update is called once per frame
	void Update () 
	{
		// Checked every frame, so the renderer reappears as soon as depth rises to -40 or above.
		if (SurvivalFogManager.GlobalDepth < -40)
			mRend.enabled = false;
		else
			mRend.enabled = true;
	}
}
