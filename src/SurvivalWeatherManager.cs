/*
 * Computes the time of day, sun angle and temperature each frame from the UniStorm hour counter
 * and the player's depth, and publishes them as static values that other code reads, such as the
 * suit's solar charge. Start copies the inspector temperature settings into static fields and adds
 * a SurvivalFogManager. Below depth -50, Update forces clouds off and the night sky box; back
 * above that depth, clouds and day are re-enabled.
 */
using UnityEngine;

public class SurvivalWeatherManager : MonoBehaviour
{
	public static float TemperatureBase;
	public static float TemperatureDayVariance;
	public static float TemperatureNightVariance;

	public float mrBaseTemperature = -30f;
	public float mrDayVariance = 10f;
	public float mrNightVariance = -20f;

	public SurvivalWeatherManager instance; 
	public static float mrTemperature;
	public static float mrCalculatedTemp;	
	public static float mrSunAngle = 1f;
	public ParticleSystem SnowFall;
	public ParticleSystem SnowDust;
    public static bool mbDayTime;

    void Start ()
	{
        instance = this;

        gameObject.AddComponent<SurvivalFogManager>();

		TemperatureBase = mrBaseTemperature;
		TemperatureDayVariance = mrDayVariance;
		TemperatureNightVariance = mrNightVariance;


	}
	

	void Update ()
	{
        if (WorldScript.instance.localPlayerInstance == null)
        {
            return;
        }
		
		
		mbDayTime = true;
		// Daytime is any hour strictly between 5 and 17.
		if(UniStormWeatherSystem_C.instance.hourCounter <= 5f)
		{
			mbDayTime = false;
		}
		if(UniStormWeatherSystem_C.instance.hourCounter >= 17f)
		{
			mbDayTime = false;
		}
		
		// Sun angle rises from 0 at hour 5 to 1 at hour 12 and folds back to 0 at hour 19. Outside
		// those hours it is negative, for example -5/7 at hour 0, which stops solar charge.
		mrSunAngle = UniStormWeatherSystem_C.instance.hourCounter;
		mrSunAngle -= 5f;
		mrSunAngle /= 7f;
		if(mrSunAngle > 1f)
		{
			mrSunAngle = 2f - mrSunAngle;
		}
			
		mrTemperature = -20f;
		if(SurvivalFogManager.GlobalDepth < - 50)
		{
			UniStormWeatherSystem_C.mbDisableClouds = true;
			UniStormWeatherSystem_C.mbForceNightSkyBox = true;
		} 
		else
		{
			if(UniStormWeatherSystem_C.mbDisableClouds)
			{
				UniStormWeatherSystem_C.instance.ReenableClouds();
			}
			if(UniStormWeatherSystem_C.mbForceNightSkyBox)
			{
				UniStormWeatherSystem_C.instance.ReenableDay();
			}
			UniStormWeatherSystem_C.instance.weatherForecaster = 3f;
		}
		// UniStorm receives the fixed -20 every frame; the values computed below stay in this
		// class's static fields.
		UniStormWeatherSystem_C.instance.temperature = mrTemperature;
		UniStormWeatherSystem_C.instance.monthCounter = 11f;
		
		if(mbDayTime)
		{
			mrTemperature = mrBaseTemperature + (mrDayVariance * mrSunAngle);		
		}
		else
		{
			// At night the negated angle is usually positive, so the night variance applies with
			// its own sign: at hour 0 with the defaults, -30 + (-20 × 5/7) is about -44.3.
			mrTemperature = mrBaseTemperature + (mrNightVariance * -mrSunAngle);		
		}
		
		// Blends from the base temperature toward the day or night value by
		// SurvivalFogManager.mrLerpedDepth, then subtracts depth / 50. At depth -500 that adds 10
		// degrees, and at depth 100 it takes off 2. Below -4900 the depth past -4900 is added
		// again, so at -5000 the result rises by another 100.
		mrCalculatedTemp = Mathf.Lerp(mrBaseTemperature, mrTemperature, SurvivalFogManager.mrLerpedDepth);
		
		if (SurvivalFogManager.GlobalDepth < 0)
		{
			mrCalculatedTemp -= SurvivalFogManager.GlobalDepth / 50f;
		}
		if (SurvivalFogManager.GlobalDepth > 0)
		{  
			mrCalculatedTemp -= SurvivalFogManager.GlobalDepth / 50f; 
		}  
		if (SurvivalFogManager.GlobalDepth < -4900) 
		{  
			float lrExcess = 4900 + SurvivalFogManager.GlobalDepth;
			mrCalculatedTemp -= lrExcess; 
		}  
	}
}
