/*
 * Sets up this object's AudioReverbZone in Start. Each frame, Update picks a target reverb level
 * and a reflections delay from the player's depth in bands, and steps the zone's reverb 10 units
 * toward that target. Near the surface the target is -9990, and holding right control forces it to
 * 0.
 */
using UnityEngine;


public class SurvivalReverb : MonoBehaviour 
{
	AudioReverbZone mReverb;
	
	void Start () 
	{
		mReverb = gameObject.GetComponent<AudioReverbZone>();
		mReverb.reflections = 500;
		mReverb.reflectionsDelay = 0.3f;
		mReverb.reverbDelay = 0.025f;

	}
	
	
	int mnUpdates;
	void Update () 
	{
		mnUpdates++;
		
		
		float lrTarg = 50f;
		float lrRefl = 0f;
		if(SurvivalFogManager.GlobalDepth >= -35)
		{
			
			lrTarg = -9990f;//off
		}
		else if(SurvivalFogManager.GlobalDepth >= -200)
		{
			lrTarg = 50f;
			lrRefl = 0.1f;
		}
		else if(SurvivalFogManager.GlobalDepth >= -280)
		{
			lrTarg = 500;
			lrRefl = 0.3f;
		}
		else if(SurvivalFogManager.GlobalDepth >= -480)
		{
			lrTarg = 50f;
			lrRefl = 0.1f;
		}
		else if(SurvivalFogManager.GlobalDepth >= -640)
		{
			lrTarg = 500f;
			lrRefl = 0.3f;
		}
		else if(SurvivalFogManager.GlobalDepth >= -480)
		{
			lrTarg = 50f;
			lrRefl = 0.1f;
		}

        if (Input.GetKey(KeyCode.RightControl))
        {
            lrTarg = 0f;
        }
		
		// Reflections grow by 1 while reverb is below target and halve while it is above. Both
		// tests use the reverb value from before this frame's step.
		if(mReverb.reverb < lrTarg)
		{
			mReverb.reflections += 1;
		}
		if(mReverb.reverb > lrTarg)
		{
			mReverb.reflections /= 2;
		}
		if(mReverb.reverb < lrTarg)
		{
			mReverb.reverb += 10;
		}
		if(mReverb.reverb > lrTarg)
		{
			mReverb.reverb -= 10;
		}
		
		mReverb.reverbDelay = 0.025f;
		mReverb.reflectionsDelay = lrRefl;
	}
}
