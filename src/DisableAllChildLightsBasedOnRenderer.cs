/*
 * Every CheckTime seconds, switches all Light components under this object on or off to match
 * whether its own renderer is visible; when AllowDisableForPerformance is set, a frame rate below
 * 45 switches them off regardless.
 */
using UnityEngine;

public class DisableAllChildLightsBasedOnRenderer : MonoBehaviour
{
	private float mrTime;
	private Light[] maLights;
	public bool AllowDisableForPerformance = true;
	public float CheckTime = 1f;
	// Use this for initialization
	void Start () 
	{
		if (GetComponent<Renderer> () == null)
		{
			Debug.LogError ("Cannot use DisableAllChildLightsBasedOnRenderer here as there is no renderer attached!");
		}
		maLights = GetComponentsInChildren<Light> ();
		// A random first delay staggers the checks of many instances across frames.
		mrTime = Random.Range (0.0f, CheckTime);
	}
	
	// Update is called once per frame
	void Update () 
	{
		mrTime -= Time.deltaTime;
		if (mrTime <= 0.0)
		{
			// Adding rather than resetting keeps any overshoot, so the period stays CheckTime on
			// average.
			mrTime += CheckTime;
			bool lbEnable = GetComponent<Renderer>().isVisible;
			if (AllowDisableForPerformance)
			{
				if (CamDetail.FPS < 45.0f)
				{
					lbEnable = false;
				}
			}
			
			if (lbEnable)
			{
				
				for (int i = 0; i < maLights.Length; i++)
				{
					maLights[i].enabled = true;
				}
			}
			else
			{
				for (int i = 0; i < maLights.Length; i++)
				{
					maLights[i].enabled = false;
				}
			}
		}
	}
}
