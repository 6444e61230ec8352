/*
 * Simulates the suit's internal temperature on every physics tick and shows it on the HUD,
 * together with the surrounding temperature and the heater's energy draw. Outside heat seeps in
 * through the insulation. While the power panel grants fuel, the heater pulls the internal value
 * back toward 20°C, and magma adds heat directly. Hypothermia and hyperthermia build up while the
 * internal value is past a danger threshold, decay otherwise, and kill the local player once they
 * pass 100. Start looks up the widgets by scene name, and the internal temperature is static so
 * other code can read it.
 */
using UnityEngine;

public class SurvivalHazardPanel : MonoBehaviour {
	
	/// <summary>
	/// Set in Awake so other scripts can reach the panel; a later instance replaces an earlier one.
	/// </summary>
	public static SurvivalHazardPanel instance;
	
	// Regular variables
	
	public float mrSuitHeaterEfficiency = 2.0f;	// This makes the heater more efficient - it uses less energy for the same change in temperature
	/// <summary>
	/// Scales the temperature change applied when fuel is granted; it does not change the amount of
	/// fuel requested.
	/// </summary>
	public float mrSuitHeaterPower = 1f;
	
	public float mrSuitInsulation = 30f; // This makes the insulator better - it can resist the temperature for many ticks, so that it takes a long time for
	// the internal temperature to approach the external temperature

	float mrExternalTemperature;
	
	/// <summary>
	/// Static and shared with other classes. Reset puts it back to the desired 20°C.
	/// </summary>
	public static float mrInternalTemperature;
	
	/// <summary>
	/// The target the heater works toward. The warning colours and the screen effects at the end of
	/// FixedUpdate measure the gap from this value.
	/// </summary>
	float mrDesiredInternalTemperature = 20f;
	
	UISlider External_Temperature_Overlay;
	UISlider Internal_Temperature_Overlay;
	
	UISprite Power_Usage_Gauge;
	UISprite Hypothermia_Gauge_On;
	UISprite Hypothermia_Gauge_Off;
	UISprite Hyperthermia_Gauge_On;
	UISprite Hyperthermia_Gauge_Off;
	
	UISprite Hazard_Cold;
	UISprite Hazard_Hot;
	UISprite Hazard_Oxygen;
	UISprite Hazard_Poison;
	UISprite Hazard_Radiation;
	
	UISprite Hazard_Cold_Large;
	UISprite Hazard_Hot_Large;
	UISprite Hazard_Oxygen_Large;
	UISprite Hazard_Poison_Large;
	UISprite Hazard_Radiation_Large;
	
	UILabel Ext_Label;
	UILabel Int_Label;
	UILabel Usage_Label;
	
	/// <summary>
	/// Builds up while the internal temperature is below mrDangerTemp; the player dies once it
	/// passes 100.
	/// </summary>
	public float Hypothermia;
	
	float Hyperthermia;
	
	// Threshold deals for damage
	float mrDangerTemp = 12f;
	float mrHeatDangerTemp = 28f;
	
	Color SubZeroColour;

    /// <summary>
    /// Clears only hypothermia and restores the internal temperature. Hyperthermia and the smoothed
    /// power reading keep their values.
    /// </summary>
    public void Reset()
    {
        Hypothermia = 0f;
        mrInternalTemperature = mrDesiredInternalTemperature;
    }

	void Awake()
	{
		instance = this;
	}
	// Use this for initialization
	void Start () {

		External_Temperature_Overlay = GameObject.Find("External_Temperature_Overlay").GetComponent<UISlider>();
		if(External_Temperature_Overlay == null)
			Debug.LogError("External_Temperature_Overlay");
		External_Temperature_Overlay.numberOfSteps = 100;
		
		Internal_Temperature_Overlay = GameObject.Find("Internal_Temperature_Overlay").GetComponent<UISlider>();
		if(Internal_Temperature_Overlay == null)
			Debug.LogError("Internal_Temperature_Overlay");
		Internal_Temperature_Overlay.numberOfSteps = 100;
	
		Power_Usage_Gauge = GameObject.Find("Power_Usage_Gauge").GetComponent<UISprite>();
		
		Hypothermia_Gauge_On = GameObject.Find ("Hypothermia_Gauge_On").GetComponent<UISprite>();
		Hypothermia_Gauge_Off = GameObject.Find ("Hypothermia_Gauge_Off").GetComponent<UISprite>();
		Hyperthermia_Gauge_On = GameObject.Find ("Hyperthermia_Gauge_On").GetComponent<UISprite>();
		Hyperthermia_Gauge_Off = GameObject.Find ("Hyperthermia_Gauge_Off").GetComponent<UISprite>();
	
		// All four hypothermia and hyperthermia gauges start empty. Of these, only the two
		// hypothermia gauges are refilled each tick.
		Hypothermia_Gauge_On.fillAmount = 0f;
		Hypothermia_Gauge_Off.fillAmount = 0f;
		Hyperthermia_Gauge_On.fillAmount = 0f;
		Hyperthermia_Gauge_Off.fillAmount = 0f;
		
		Hazard_Cold = GameObject.Find ("Hazard_Cold").GetComponent<UISprite>();
		Hazard_Hot = GameObject.Find ("Hazard_Hot").GetComponent<UISprite>();
		Hazard_Oxygen = GameObject.Find ("Hazard_Oxygen").GetComponent<UISprite>();
		Hazard_Poison = GameObject.Find ("Hazard_Poison").GetComponent<UISprite>();
		Hazard_Radiation = GameObject.Find ("Hazard_Radiation").GetComponent<UISprite>();
		
		Hazard_Cold_Large = GameObject.Find ("Hazard_Cold_Large").GetComponent<UISprite>();
		Hazard_Hot_Large = GameObject.Find ("Hazard_Hot_Large").GetComponent<UISprite>();
		Hazard_Oxygen_Large = GameObject.Find ("Hazard_Oxygen_Large").GetComponent<UISprite>();
		// The large poison icon is found under the scene name Hazard_Toxic_Large.
		Hazard_Poison_Large = GameObject.Find ("Hazard_Toxic_Large").GetComponent<UISprite>();
		Hazard_Radiation_Large = GameObject.Find ("Hazard_Radiation_Large").GetComponent<UISprite>();
			
		// Large icons start hidden and small ones start grey. FixedUpdate later flashes only the
		// small cold and hot icons.
		Hazard_Cold_Large.gameObject.SetActive(false);
		Hazard_Hot_Large.gameObject.SetActive(false);
		Hazard_Oxygen_Large.gameObject.SetActive(false);
		Hazard_Poison_Large.gameObject.SetActive(false);
		Hazard_Radiation_Large.gameObject.SetActive(false);
		
		Hazard_Cold.color = Color.gray;
		Hazard_Hot.color = Color.gray;
		Hazard_Oxygen.color = Color.gray;
		Hazard_Poison.color = Color.gray;
		Hazard_Radiation.color = Color.gray;
		
		Ext_Label = GameObject.Find ("External_Label").GetComponent<UILabel>();
		if(Ext_Label == null)
			Debug.LogError("Missing External_Label");
		
		Int_Label = GameObject.Find ("Internal_Label").GetComponent<UILabel>();
		if(Int_Label == null)
			Debug.LogError("Missing Internal_Label");
		
		Usage_Label = GameObject.Find ("Power_Usage_Label").GetComponent<UILabel>();
		
		// Reset runs after the widgets are found, so the first tick starts from 20°C with no
		// hypothermia.
		Reset();

		SubZeroColour = new Color(0.35f,0.5f,1.0f, 1f);
		
	}
	

	int mnUpdates = 0;
	float mrPreviousPowerUsage = 0;

	void FixedUpdate () 
	{
		if (SurvivalPlayerScript.instance == null) {
			return;		// called during the loading process - they instance this before we do
		}

        // This tick counter drives the flashing of the hazard icons further down.
        mnUpdates++;

		Power_Usage_Gauge.fillAmount = 0.5f;
		
		// Display local temperature indicator
		mrExternalTemperature = SurvivalLocalTemperature.LocalTemperature;
		
		// Set colour of the External Temperature Gauge
		float gaugeFill = mrExternalTemperature;
		
		// Convert the range -100 to 100, to 0 to 1
		gaugeFill /= 100.0f; // gaugeFill is now -1 to 1
		// Example: -20°C becomes -0.2, then 0.8, then a slider value of 0.4; 0°C sits at 0.5.
		gaugeFill ++;
		gaugeFill /= 2.0f;
		
		External_Temperature_Overlay.sliderValue = gaugeFill;
		
		if( mrExternalTemperature < -100)
		{
			Ext_Label.text = "ERR. TOO COLD";
		}
		else
		{
			Ext_Label.text = mrExternalTemperature.ToString("F1") + "°C";
		}
		
			
		// Any reading below zero is shown in the pale blue set in Start.
		if(mrExternalTemperature < 0.0f)
			Ext_Label.color = SubZeroColour;
		else
			Ext_Label.color = Color.white;
		
		// Calculations for keeping player at desired temperature based on difference between actual and desired
		// temperatures, and energy consumption of the suit.

		// The outside temperature seeps in, slowed down by the suit's insulation
        float ambientInsulatedTemp = (mrExternalTemperature - mrInternalTemperature) / mrSuitInsulation;
        // The gap is divided by the insulation and applied per second. Example: -50°C outside,
        // 20°C inside and insulation 30 give about -2.33°C per second, or about -0.047 per tick at
        // a 0.02 s fixed step.
        mrInternalTemperature += ambientInsulatedTemp * Time.fixedDeltaTime;

		Int_Label.text = mrInternalTemperature.ToString("F1") + "°C";

		gaugeFill = mrInternalTemperature;
		
		// Readings under 10°C snap to an empty gauge instead of scaling. The gauge therefore drops
		// from about a third full straight to empty, while 10 to 30°C shows as 0.33 to 1.
		if(gaugeFill < 10.0f)
		{
			gaugeFill = 0.0f;
		}
		
		if(gaugeFill > 30.0f)
		{
			gaugeFill = 30.0f;
		}
		
		gaugeFill /= 30.0f;

		Internal_Temperature_Overlay.sliderValue = gaugeFill;
		
		Int_Label.color = Color.white;
		// The label turns red from 27°C upward (0.9 of 30). It turns blue only when the gauge was
		// snapped to empty, that is below 10°C, because 10°C already maps to 0.33.
		if(gaugeFill >= 0.9f)
		{
			Int_Label.color = Color.red;
		}
		if(gaugeFill <= 0.1f)
		{
			Int_Label.color = SubZeroColour;
		}
		
		// How close is the player to the goal internal termperature? Well...
		float desiredTemperatureDifference = mrDesiredInternalTemperature - mrInternalTemperature;
		
		// Right, let's now take into account how quickly this would happen this "tick"
		float desiredUnitaryDifference = desiredTemperatureDifference * Time.fixedDeltaTime;

		// Energy the heater needs to close that gap
		float RetEnergyRequired = Mathf.Abs(desiredUnitaryDifference) / mrSuitHeaterEfficiency;

        // In the cold cavern the same gap costs four times the fuel. The temperature change
        // applied later is not scaled to match.
        if (SurvivalLocalTemperature.lbInColdCavern)
            RetEnergyRequired *= 4;
		
		// Example: 15°C inside at a 0.02 s step gives a gap of 5, 0.1 per tick, 0.05 energy at
		// efficiency 2, and a power reading of 5.
		float powerUsage = RetEnergyRequired * 100f;
		
		// Exponential smoothing: each tick the shown value moves a fixedDeltaTime fraction of the
		// way toward the new reading.
		mrPreviousPowerUsage += (powerUsage - mrPreviousPowerUsage) * Time.fixedDeltaTime;
		
		float powerUsageDisplay = mrPreviousPowerUsage;			// temporal anti-aliasing ie. flickerless powerpanel readout
		
		Usage_Label.text = powerUsageDisplay.ToString("F1");
		Power_Usage_Gauge.fillAmount = powerUsageDisplay * 0.85f;
		
		// Set usage colours
		Power_Usage_Gauge.color = Color.green;
		Hazard_Hot.color = Color.gray;
		Hazard_Cold.color = Color.gray;

		// Outside a band of ±1°C the gauge turns blue (the suit needs heat) or red (it needs
		// cooling). The matching small icon is white for 15 of every 30 ticks and grey otherwise,
		// since both were reset to grey just above.
		if(desiredTemperatureDifference > 1.0f)
		{
			Power_Usage_Gauge.color = Color.blue;
			if((mnUpdates % 30) < 15)
			{
				Hazard_Cold.color = Color.white;
			}
			
		}
		else if(desiredTemperatureDifference < -1f)
		{
			Power_Usage_Gauge.color = Color.red;
			if((mnUpdates % 30) < 15)
			{
				Hazard_Hot.color = Color.white;
			}
			
		}
		
		// Finalise
		if(SurvivalPowerPanel.instance.UseFuel(RetEnergyRequired))
		{
            // With fuel granted, the per-tick gap scaled by heater power is applied, so at power 1
            // the internal value closes a fixedDeltaTime fraction of its distance to 20°C. Without
            // fuel the heater does nothing, and the warning is requested on every failing tick
            // while the player is alive with health above zero.
            desiredUnitaryDifference *= mrSuitHeaterPower;
            mrInternalTemperature += desiredUnitaryDifference;
		}
		else
		{
            if (WorldScript.mLocalPlayer.meState != PlayState.Dead)
            {
                if (SurvivalPowerPanel.CurrentHealth > 0f)
                {
                    AudioSpeechManager.instance.PlayLowEnergy();
                }
            }
		}

        // Example: 2°C inside is 10 below the 12°C threshold and adds 1 per second, so hypothermia
        // starting from zero passes 100 after about 100 seconds. Back above 12°C it loses 10% per
        // tick.
        if (mrInternalTemperature < mrDangerTemp)
        {
            float denominator = mrDangerTemp - mrInternalTemperature;
            Hypothermia += denominator * Time.fixedDeltaTime * 0.1f;

            if (Hypothermia > 100)
            {
                if(WorldScript.mLocalPlayer.meState != PlayState.Dead)
                {
                    WorldScript.instance.localPlayerInstance.SpawnDefaultCorpse();
                    SurvivalPlayerScript.instance.Die("Died from hypothermia");
                    Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eIceScream);
                }
            }
        }
        else
        {
            // Temperature decay
            Hypothermia *= 0.9f;
        }
		
		// Magma heats the player directly
		if(WorldScript.instance.localPlayerInstance.mbHeadInMagma == true)
		{
			// Magma heating comes after the hypothermia check and before the hyperthermia check,
			// so it counts toward hyperthermia in this same tick. Head contact adds 300°C per
			// second and also sets the camera noise time; feet alone add 100.
			mrInternalTemperature += 300f * Time.fixedDeltaTime;

            CamDetail.mnNoiseTime = 180;
            
		}
		else if(WorldScript.instance.localPlayerInstance.mbFeetInMagma)
		{
			mrInternalTemperature += 100f * Time.fixedDeltaTime;
		}
		
		// Hyperthermia
		if(mrInternalTemperature > mrHeatDangerTemp)
		{
			float denominator = mrInternalTemperature - mrHeatDangerTemp;
			Hyperthermia += denominator * Time.fixedDeltaTime * 0.1f;
			
			if(Hyperthermia > 100)
			{
				if(WorldScript.mLocalPlayer.meState != PlayState.Dead)
                {
                    WorldScript.instance.localPlayerInstance.SpawnDefaultCorpse();
					// The death message depends on which body parts are in magma; all three paths
					// unlock the same achievement.
					if(WorldScript.instance.localPlayerInstance.mbFeetInMagma && WorldScript.instance.localPlayerInstance.mbHeadInMagma)
					{
						SurvivalPlayerScript.instance.Die("You went swimming in magma!");
						Achievements.UnlockAchievementDelayed( Achievements.eAchievements.eGlobalWarming );
					}
					else if( WorldScript.instance.localPlayerInstance.mbFeetInMagma )
					{
						SurvivalPlayerScript.instance.Die("You went wading in magma!");
						Achievements.UnlockAchievementDelayed( Achievements.eAchievements.eGlobalWarming );
					}
					else
					{
                    	SurvivalPlayerScript.instance.Die("Died from heat exposure");
						Achievements.UnlockAchievementDelayed( Achievements.eAchievements.eGlobalWarming );
					}
                    
				}
			}
		}
		else
		{
			Hyperthermia *= 0.9f;
		}
		
		
		// When a player is stuck in lava and at a high y position, generally they start to sink down, which dums down the magma safety point of the level, so they continue
		// to sink down, and obtain more and more internal temp, and eventually die anyway
		if(mrInternalTemperature > 500 || mrInternalTemperature < -100)
		{
			// Outside -100 to 500°C the player is killed whatever the hypothermia and hyperthermia
			// totals are, and the values are logged as an exception first.
			if(WorldScript.mLocalPlayer.meState != PlayState.Dead)
            {
                ErrorReporter.instance.HandleLog("Player just hit temp " + mrInternalTemperature + " but is still not dead: " + WorldScript.mLocalPlayer.meState + ". Hypothermia was " + Hypothermia + " and hyperthermia was " + Hyperthermia, string.Empty, LogType.Exception);
                SurvivalPlayerScript.instance.Die("Died from temperature exposure (See log file for details!");
                WorldScript.instance.localPlayerInstance.SpawnDefaultCorpse();
            }
		}
		
		// Update post-processing variables
		
		float AbsTempDist = Mathf.Abs(desiredTemperatureDifference);
		
		// Example: a gap of 7.5°C from 20°C gives 0.5 and a Radius of 0.5; any gap of 15°C or more
		// gives a Radius of 0.
		AbsTempDist /= 15f;
		
		if(AbsTempDist > 1.0f)
		{
			AbsTempDist = 1.0f;
		}
		
		SurvivalPlayerScript.instance.Radius = 1f - AbsTempDist;
		
		// AlphaHexa eases toward the signed gap divided by 5°C and is clamped to -1..1. It is
		// positive when the suit is colder than 20°C and negative when hotter.
		float AlphaHexa = desiredTemperatureDifference / 5f;
		
		SurvivalPlayerScript.instance.AlphaHexa += (AlphaHexa - SurvivalPlayerScript.instance.AlphaHexa ) * Time.fixedDeltaTime;

        if (SurvivalPlayerScript.instance.AlphaHexa < -1f)
        {
            SurvivalPlayerScript.instance.AlphaHexa = -1f;
        }

        if (SurvivalPlayerScript.instance.AlphaHexa > 1f)
        {
            SurvivalPlayerScript.instance.AlphaHexa = 1f;
        }
		
		// The Off gauge gets the raw total, while the On gauge gets it scaled down by 100.
		Hypothermia_Gauge_Off.fillAmount = Hypothermia;
		Hypothermia_Gauge_On.fillAmount = Hypothermia/100f;
	}
}
