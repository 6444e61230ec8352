/*
 * Jitters this camera's rotation in LateUpdate after DoShake, with intensity falling linearly by
 * the decay rate each second. All state is static, so every instance shares one shake, and
 * instance points to the last one started.
 */
using UnityEngine;
using System;

public class ShakeCamera : MonoBehaviour 
{
	private static Vector3 OriginalPos = new Vector3();
	private static Quaternion OriginalRot = new Quaternion();
	private static bool Shaking = false;
	private static float ShakeIntensity = 0.0f;
	private static float ShakeDecay = 0.0f;
	public static ShakeCamera instance;
	void Start () 
	{
		instance = this;

		Shaking = false;

	}//Start()
	
	void LateUpdate()
	{
	    if(ShakeIntensity > 0.0f)
		{
			transform.rotation = new Quaternion(OriginalRot.x + UnityEngine.Random.Range (-ShakeIntensity, ShakeIntensity)*.2f, 
			OriginalRot.y + UnityEngine.Random.Range (-ShakeIntensity, ShakeIntensity)*.2f, 
			OriginalRot.z + UnityEngine.Random.Range (-ShakeIntensity, ShakeIntensity)*.2f, 
			OriginalRot.w + UnityEngine.Random.Range (-ShakeIntensity, ShakeIntensity)*.2f);

			// Example: intensity 1 with decay 2 ends the shake after 0.5 s.
			ShakeIntensity -= ShakeDecay * Time.deltaTime;
		}else if (Shaking)
		{
			Shaking = false;
		}//if(ShakeIntensity > 0.0)
	
	}//LateUpdate()
	
	public void DoShake(float lrIntensity, float lrDecay)
	{
		// The base rotation is captured only when a shake begins, so a repeat call mid-shake still
		// jitters around the same base.
		if(!Shaking)
		{
			OriginalRot = transform.rotation;
		}

		ShakeIntensity = lrIntensity;
		ShakeDecay = lrDecay;
		Shaking = true;
	
	}//DoShake()
}//ShakeCamera
