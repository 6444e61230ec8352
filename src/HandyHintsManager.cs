/*
 * Shows one randomly chosen hint at the top of the screen, fading and sliding it in and out.
 * Update runs the cycle while a local player exists: fade in over a 10-second display, fade out,
 * then pick a new hint. ManualOnGUI is called from elsewhere and uses the shared fade value for
 * both alpha and position.
 */
using UnityEngine;
using System.Collections.Generic;

public class HandyHintsManager : MonoBehaviour 
{
	public static HandyHintsManager instance;
	
	public GUIStyle mStyle;
	public List<string> maHints;
	int mnCurrentHint;
	float mrHintTime;	
	float mrFadeTime = 1.0f;
	
	// Use this for initialization
	void Start () 
	{	
		instance = this;
		maHints = new List<string>();
		maHints.Add("The FortressCraft world extends over 1,000 light-years in every direction");
		maHints.Add("Press J to toggle the Player Stats screen on");
		maHints.Add("SuperBuild allows you to make massive alterations to the world - try it!");
		maHints.Add("Schematics allows to you easily duplicate your creations");
		maHints.Add("WSAD to move and Space to jump. LMB to build, RMB to dig, MMB to pick");
		maHints.Add("The Xbox version of FortressCraft sold over 1 million units");
		maHints.Add("Follow @Fortress_Craft for the latest news and updates to FortressCraft!");
		
		ChooseNewHint();
		// Starting at zero hides the first hint so that it fades in.
		mrFadeTime = 0.0f;
	}
	
	void ChooseNewHint ()
	{
		mrHintTime = 10.0f;
		// The integer Random.Range excludes its upper bound, so the index stays within the list.
		mnCurrentHint = Random.Range(0, maHints.Count);		
		
	}
	
	// Update is called once per frame
	void Update () 
	{
		if (WorldScript.instance.localPlayerInstance==null)
			return;
		if (mrHintTime > 0 )
		{
			mrHintTime -= Time.deltaTime;
			mrFadeTime +=Time.deltaTime;
			if (mrFadeTime > 1.0f)
				mrFadeTime = 1.0f;
		}
		
		if (mrHintTime < 0)
		{
			mrFadeTime -= Time.deltaTime;
			if (mrFadeTime < 0.0f)
			{
				// Resetting the time to 10 restarts the fade-in on the next frame.
				ChooseNewHint();
			}
		}
	}
	
	public void ManualOnGUI ()
	{
		GUI.color = new Color(1.0f, 1.0f, 1.0f, mrFadeTime);
		string sHint = maHints[mnCurrentHint];
		if (WorldScript.instance.localPlayerInstance==null)
			sHint = "Press T to begin exploring";
		if (CreativeManager.instance.mbEnabled)
			sHint = "SuperBuild lets you create massive simple structures quickly. F10 to exit";
		// Later checks overwrite earlier ones, so this message wins when several modes are on.
		if (CopyPasteManager.instance.mbEnabled)
			sHint = "Schematics lets you easily duplicate your creations. F11 to exit";
		
		// Fade 0 gives y = -64, fully off screen; fade 1 gives y = 0.
		Rect rTextRect = new Rect(384, -64+ (mrFadeTime * 64), 1152, 64);
		GUI.Box(rTextRect, sHint, mStyle);	
	}
	
}
