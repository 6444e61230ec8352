/*
 * Makes a flash that switches its light on at mrStartIntensity whenever enabled, then fades it
 * linearly and switches it off once intensity falls below zero.
 */
using UnityEngine;

public class AutoFadeAndHideLight : MonoBehaviour
{
	public Light mLight;

	public float mrStartIntensity = 8f;

	public float mrFadeRate = 8f;

	private void Start()
	{
	}

	private void OnEnable()
	{
		if (mLight == null)
		{
			mLight = GetComponent<Light>();
		}
		mLight.enabled = true;
		mLight.intensity = mrStartIntensity;
	}

	private void Update()
	{
		if (mLight.enabled)
		{
			// The fade is linear per second: at the defaults, 8 intensity fading at 8 per second
			// ends after about one second.
			mLight.intensity -= mrFadeRate * Time.deltaTime;
			if (mLight.intensity < 0f)
			{
				mLight.enabled = false;
			}
		}
	}
}
