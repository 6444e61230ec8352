using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Unity calls Awake, then Start once, then Update every frame and OnGUI for each GUI event. Nearly
/// all state persists in fields between frames, so values set in the Inspector only act as starting
/// points that Update then drives.
/// </summary>
public class UniStormWeatherSystem_C : MonoBehaviour
{
    /// <summary>
    /// Rebuilt every frame as Hour * 60 and then reduced modulo 60, so it holds the minutes past
    /// the hour; for example Hour 6.5 gives 390, which becomes 30.
    /// </summary>
    public float minuteCounter;
    public string minute;
    /// <summary>
    /// Copied from Hour at the top of Update, before Hour is recomputed later in the frame, so it
    /// trails the clock by one frame.
    /// </summary>
    public float hourCounter;
    /// <summary>
    /// Raised once per day rollover and folded back with modulo 32, which also adds a month; a
    /// count of 32 becomes 0.
    /// </summary>
    public float dayCounter;
    /// <summary>
    /// Its whole-number part picks the season band for weatherOdds and temperature: 2–4, 5–7, 8–10,
    /// and 11 or above together with 1. At 0 no band matches.
    /// </summary>
    public float monthCounter;
    public float yearCounter;
    /// <summary>
    /// Rolled at each day rollover from a season range. WeatherForecaster treats 32 or below as
    /// snow and 33 or above as rain for weathers 2 and 3, and heavy rain (12) only runs at 33 or
    /// above.
    /// </summary>
    public float temperature;
    /// <summary>
    /// Real seconds per full day, since each frame adds deltaTime / dayLength to currentTimeOfDay;
    /// 120 means a 120-second day. It also scales weatherOdds, turns on cloud scrolling at 40 or
    /// more, and at 15 or less makes the weather branches snap the heavy-cloud fade instead of
    /// ramping it.
    /// </summary>
    public float dayLength;
    /// <summary>
    /// Scaled by 0.001 before use, so a value of 5 scrolls the light and high cloud textures by
    /// 0.005 UV units per second.
    /// </summary>
    public float cloudSpeed;
    public float heavyCloudSpeed;
    /// <summary>
    /// When true, the random roll, the seven-day forced storm and the four-day change all leave
    /// weatherForecaster alone; the typed weather codes still change it.
    /// </summary>
    public bool staticWeather = false;
    /// <summary>
    /// Shows a slider in OnGUI that writes currentTimeOfDay directly; dragging it to 1.0 makes Hour
    /// 24, which triggers a day rollover on the next frame.
    /// </summary>
    public bool timeScrollBar = false;
    /// <summary>
    /// Lets F12 toggle the weather-code box; while false, the box is forced closed every frame.
    /// </summary>
    public bool weatherCommandPromptUseable = false;
    /// <summary>
    /// Handoff from other code. Any value of 0 or more is copied into currentTimeOfDay at the next
    /// Update and then replaced by -1, so each value set from outside is applied once.
    /// </summary>
    public static float mrInitialTimeOfDay;
    /// <summary>
    /// Fraction of the day from 0 to 1. At 0.5 (midday) the sun light points straight down when
    /// sunAngle is 0.
    /// </summary>
    public float currentTimeOfDay;
    /// <summary>
    /// Preset start time read in Start: 1 sets 0.28, 2 sets 0.4165, 3 sets 0.72 and 4 sets 0. For
    /// presets 1 to 3, Update also hides the star sphere for the first five seconds.
    /// </summary>
    public int startTimeNumber = 0;
    public float moonPhaseChangeTime = 0f;
    /// <summary>
    /// Selects which WeatherForecaster branch runs each frame. Going by the branch comments: 1 fog,
    /// 2 light rain or snow, 3 storm, 4–6 partly cloudy, 7–8 clear, 9 cloudy, 10 butterflies, 11
    /// mostly cloudy, 12 heavy rain, 13 fall leaves.
    /// </summary>
    public float weatherForecaster;
    public bool EnableMoonPhases = false;
    public float SnowAmount = 0f;
    /// <summary>
    /// Rebuilt each frame from mrTargetSunlightIntensity as x * 1.5 + 0.25, floored at 0.25 and
    /// capped at maxSunIntensity. The sun light's actual intensity eases toward it.
    /// </summary>
    public float sunIntensity;
    public float maxSunIntensity;
    /// <summary>
    /// Tilts the sun's rotation axis: the axis is right plus up times sunAngle * 0.1, so 0 turns
    /// the sun in a plain vertical arc.
    /// </summary>
    public float sunAngle;
    /// <summary>
    /// The Morning, Midday, Dusk and Night colour sets below are blended by the hour bands in
    /// Update. There is no separate evening set, because the band value mirrors around midday.
    /// </summary>
    public Color MorningAmbientLight;
    public Color MiddayAmbientLight;
    public Color DuskAmbientLight;
    public Color NightAmbientLight;
    public Color SunMorning;
    public Color SunDay;
    public Color SunDusk;
    public Color SunNight;
    public Color stormyFogColorDay;
    public Color stormyFogColorDuskDawn;
    public Color stormyFogColorNight;
    public Color horizonMorning;
    public Color horizonDay;
    public Color horizonDusk;
    public Color horizonNight;
    public Color fogMorningColor;
    public Color fogDayColor;
    public Color fogDuskColor;
    public Color fogNightColor;
    public float fogDensity;
    /// <summary>
    /// SkyBoxMaterial1 is used while timeOfDay is below 6 and SkyBoxMaterial2 from 6 to 10; each
    /// has its _Blend and _Tint set every frame inside its bands.
    /// </summary>
    public Material SkyBoxMaterial1;
    public Material SkyBoxMaterial2;
    public Color MorningSkyboxTint;
    public Color MiddaySkyboxTint;
    public Color DuskSkyboxTint;
    public Color NightSkyboxTint;
    public Color MorningAtmosphericLight;
    public Color MiddayAtmosphericLight;
    public Color DuskAtmosphericLight;
    /// <summary>
    /// Its _TintColor is starBrightness scaled by fadeStars, so the stars fade in during the 4–6
    /// band and out during the 6–8 band.
    /// </summary>
    public GameObject starSphere;
    public Color starBrightness;
    public GameObject moonObject;
    public GameObject horizonObject;
    /// <summary>
    /// Moon phase index, raised once per day. When EnableMoonPhases is set, 1 to 8 pick moonPhase1
    /// to moonPhase8, and 9 wraps straight back to 1.
    /// </summary>
    public int moonPhaseCalculator;
    public Color moonFadeColor;
    public Material moonPhase1;
    public Material moonPhase2;
    public Material moonPhase3;
    public Material moonPhase4;
    public Material moonPhase5;
    public Material moonPhase6;
    public Material moonPhase7;
    public Material moonPhase8;
    public Material moonPhase9;
    /// <summary>
    /// Cloud layers. Each weather branch switches a different subset of these renderers on, and
    /// their texture offsets scroll only while dayLength is at least 40.
    /// </summary>
    public GameObject lightClouds1;
    public GameObject lightClouds2;
    public GameObject lightClouds3;
    public GameObject lightClouds4;
    public GameObject lightClouds5;
    public GameObject highClouds1;
    public GameObject highClouds2;
    public GameObject mostlyCloudyClouds;
    public GameObject heavyClouds;
    public GameObject heavyCloudsLayer1;
    public GameObject heavyCloudsLayerLight;
    /// <summary>
    /// The rain, mist and snow-dust emitters get min and max emission set to the same ramped value
    /// each frame. snow_particles uses a ParticleSystem whose emission rate follows
    /// mrCurrentSnowIntensity.
    /// </summary>
    public GameObject rain;
    public GameObject snow_particles;
    public GameObject butterflies;
    public GameObject mistFog;
    public GameObject snowMistFog;
    public GameObject mistCloud;
    public GameObject windyLeaves;
    /// <summary>
    /// Storm branches swing this object's Y rotation toward 180 and calm ones swing it back toward
    /// 0 or 1. The partly cloudy branches also deactivate it once the rain is gone.
    /// </summary>
    public GameObject windZone;
    public GameObject snowObject;
    public Light mSunLight;
    public Light mMoonLight;
    public Light sunCloudy;
    /// <summary>
    /// The weather branches ramp these AudioSource volumes. On a headless server all three are
    /// silenced every frame, and in survival mode rain and wind are stopped every frame.
    /// </summary>
    public GameObject rainSound;
    public GameObject windSound;
    public GameObject windSnowSound;
    /// <summary>
    /// Camera holding the GlobalFog and SunShafts effects that the weather branches and hour bands
    /// write to; the components are fetched with GetComponent each time they are used.
    /// </summary>
    public GameObject cameraThing;
    /// <summary>
    /// Whole-number rolls redrawn every frame: random runs from 0 to weatherOdds - 1 and random2
    /// from 1 to weatherOdds - 1. For weatherOdds N they therefore match with a chance of 1/N per
    /// frame.
    /// </summary>
    public float random;
    public float random2;
    /// <summary>
    /// Set from dayLength times a season factor (43, 101, 46 or 33); with dayLength 60 in month 6
    /// it is 6060, a 1 in 6060 chance per frame. The rolls are drawn before it is updated, so each
    /// frame uses the previous frame's value.
    /// </summary>
    public float weatherOdds;
    float fadeHorizonController;
    float fadeHorizon;
    /// <summary>
    /// Storm-cloud level, ramped by 0.011 per second and clamped to 0..0.55.
    /// </summary>
    float stormClouds;
    /// <summary>
    /// Alpha of heavyClouds, ramped at 0.04 per second and clamped to 0..1, so a full change
    /// between clear and overcast takes 25 seconds.
    /// </summary>
    float fade;
    /// <summary>
    /// Alpha shared by heavyCloudsLayer1 and heavyCloudsLayerLight. It rises at 0.04 per second but
    /// is capped at 0.25, and it falls at only 0.01 per second, so clearing from 0.25 takes 25
    /// seconds.
    /// </summary>
    float fade2;
    /// <summary>
    /// Emission counts for butterflies and windy leaves, changed by 0.04 per frame rather than per
    /// second, so their speed depends on frame rate. Butterflies cap at 3 in weather 10 and leaves
    /// at 6 in weather 13; both fall to 0 in the other branches.
    /// </summary>
    float butterfliesFade;
    float windyLeavesFade;
    float fadeStormClouds;
    /// <summary>
    /// Star fade factor from 0 to 1. It is held at 1 below band 4, raised by 0.14 per second in
    /// 4–6, lowered by 0.17 per second in 6–8, and zeroed in 8–10.
    /// </summary>
    float fadeStars;
    float time;
    float sunShaftFade;
    float windControl;
    float windControlUp;
    float clearClouds;
    float windSnowSoundHandler;
    float dynamicSnowFade;
    /// <summary>
    /// Set by fog (weather 1) and cleared by most other branches. While it is true, the cold
    /// branches and heavy rain pull GlobalFog density down to 0.0038 instead of building it up to
    /// that level.
    /// </summary>
    bool overrideFog;
    public bool horizonToggle = true;
    /// <summary>
    /// Grows 0.5 per second, and the random roll may only change the weather once it reaches 13,
    /// which is 26 seconds after a reset. After a change it restarts at a whole number from 0 to 6,
    /// so the next change needs 14 to 26 more seconds.
    /// </summary>
    float stormCounter;
    public bool dynamicSnowEnabled = true;
    /// <summary>
    /// Days since the last forced storm; at 7 the weather is forced to 2, because Range(2, 3)
    /// always returns 2.
    /// </summary>
    float forceStorm = 0.0f;
    /// <summary>
    /// Counts days that ended while the weather was 2, 3 or 12; at 4 the weather moves to a random
    /// value from 4 to 10.
    /// </summary>
    float changeWeather = 0.0f;
    /// <summary>
    /// While true, currentTimeOfDay stops advancing, but everything that reads it keeps running.
    /// </summary>
    public static bool timeStopped = false;
    bool commandPromptActive = false;
    /// <summary>
    /// Typed weather code, compared as a whole string in weatherCommandPrompt; its starting text
    /// "0" matches no code.
    /// </summary>
    string stringToEdit = "0";

    /// <summary>
    /// Hour of day from 0 to 24, computed as currentTimeOfDay * 24 late in Update. The value 24
    /// comes only from the wrap or from the slider at 1.0, and it triggers the rollover at the top
    /// of the next frame.
    /// </summary>
    float Hour;
    float minuteCounterCalculator;
    float cloudSpeedY;
    float cloudSpeedHighY;
    /// <summary>
    /// Upper limits for the ramped emission values. Light rain and light snow use the 400 and 4
    /// caps; storms and heavy rain use the 1000 and 15 caps.
    /// </summary>
    public float maxLightRainIntensity = 400;
    public float maxLightRainMistCloudsIntensity = 4;
    public float maxStormRainIntensity = 1000;
    public float maxStormMistCloudsIntensity = 15;
    public float maxLightSnowIntensity = 400;
    public float maxLightSnowDustIntensity = 4;
    public float maxSnowStormIntensity = 1000;
    public float maxHeavySnowDustIntensity = 15;
    /// <summary>
    /// Current rain emission. It moves by RainChangeSpeed or by 1 per frame and is clamped between
    /// 0 and the cap of the current weather.
    /// </summary>
    float minRainIntensity;
    float minFogIntensity;
    /// <summary>
    /// Current snow emission rate, applied to snow_particles at the end of every WeatherForecaster
    /// call. Branches without snow lower it by 0.9 per frame, so 400 drains in about 445 frames.
    /// </summary>
    float mrCurrentSnowIntensity;
    float minSnowFogIntensity;
    /// <summary>
    /// Triangle over the day: it equals currentTimeOfDay before midday and 1 - currentTimeOfDay
    /// after, peaking at 0.5. At exactly 0.5 neither branch runs and it keeps its previous value.
    /// </summary>
    float mrTargetSunlightIntensity;
    SunShafts sunShaftScript;
    GlobalFog fogScript;
    public Color globalFogColor;
    /// <summary>
    /// Equals mrTargetSunlightIntensity * 24, so it climbs from 0 to 12 until midday and falls back
    /// to 0; dusk therefore reuses dawn's bands, and 0.8 and 0.2 both give 4.8. It is computed
    /// before mrTargetSunlightIntensity is updated in the frame, so it lags by one frame.
    /// </summary>
    float timeOfDay;

	/// <summary>
	/// Set in Awake to the most recently awoken component, so other code can reach the running
	/// weather system without a lookup.
	/// </summary>
	public static UniStormWeatherSystem_C instance;
	/// <summary>
	/// While set, UpdatePGOverrides hides all eleven cloud renderers every frame, after the weather
	/// branches have chosen theirs. ReenableClouds turns only the three heavy layers back on.
	/// </summary>
	public static bool mbDisableClouds = false;
	/// <summary>
	/// While set, UpdatePGOverrides fades out the sunCloudy, moon and sun lights, hides the stars,
	/// blacks out the camera background and shrinks the sun shafts every frame. ReenableDay clears
	/// it.
	/// </summary>
	public static bool mbForceNightSkyBox = false;

	/// <summary>
	/// Cached by LocateSunShafts from the main camera's SunShafts components, which are told apart
	/// by the name of their sunTransform.
	/// </summary>
	public SunShafts mSunShaft;
	public SunShafts mMoonShaft;

	/// <summary>
	/// Last seen value of CamDetail.mbDisableSunAndShafts. Comparing against it makes the sun and
	/// moon renderers switch only on the frame the setting changes.
	/// </summary>
	bool mbDisableSunAndShaftsCurrentlyDisabled;

	void Awake ()
	{
		// If several instances exist, the last one to run Awake is the one stored.
		instance = this;
        gameObject.SetActive(true);
    }

	/// <summary>
	/// Weather codes: "01" to "09" map to weathers 1 to 9, "004" to 10, "001" to 11, "002" to 12
	/// and "003" to 13.
	/// </summary>
	string foggy = "01";
	string lightRain_lightSnow = "02";
	string rainStorm_snowStorm = "03";
	string partlyCloudy1 = "04";
	string partlyCloudy2 = "05";
	string partlyCloudy3 = "06";
	string clear1 = "07";
	string clear2 = "08";
	string cloudy = "09";
	string mostlyCloudy = "001";
	string heavyRain = "002";
	string fallLeaves = "003";
	string butterfliesSummer = "004";
	/// <summary>
	/// Per-frame step for rain emission in the rain, storm and heavy-rain branches; at 1 and 60
	/// frames per second, a cap of 400 is reached in about 6.7 seconds.
	/// </summary>
	float RainChangeSpeed = 1f;
	/// <summary>
	/// Turns startTimeNumber into a starting currentTimeOfDay. Any other value, including 0, keeps
	/// the Inspector's value.
	/// </summary>
	void Start ()
	{
		if (startTimeNumber == 1) {
			currentTimeOfDay = 0.28f;
			moonPhaseChangeTime = 0;
		}
		if (startTimeNumber == 2) {
			fadeStars = 0f;
			// 0.4165 * 24 = 9.996, so timeOfDay sits just inside the 8–10 band with the
			// morning-to-midday blend nearly finished. Zeroing fadeStars keeps the stars dark from
			// the first frame.
			currentTimeOfDay = 0.4165f;
			moonPhaseChangeTime = 0f;
		}
		if (startTimeNumber == 3) {
			currentTimeOfDay = 0.72f;
			moonPhaseChangeTime = 0;
		}
		if (startTimeNumber == 4) {
			// Preset 4 starts at 0, the dark end of the triangle. It is not in Update's
			// star-hiding list, so the stars show at once.
			currentTimeOfDay = 0;
			moonPhaseChangeTime = 0.4165f;
		}
	}
	
	// Update is called once per frame
	float startTimeTimer = 5f;
	/// <summary>
	/// Runs one frame of the simulation in a fixed order: time handoff, star hiding, random rolls,
	/// cloud scrolling, calendar and season, WeatherForecaster, rollover, moon, sun rotation,
	/// random weather change, clock advance and sun intensity, forced changes, hour-band colours,
	/// then UpdatePGOverrides and sound suppression. Anything written later in this order overrides
	/// earlier writes for that frame.
	/// </summary>
	void Update ()
	{
		// A negative value means no handoff is pending.
		if( mrInitialTimeOfDay >= 0f )
		{
			Debug.LogWarning("UniStorm - Time of day set externally to " + mrInitialTimeOfDay);
			currentTimeOfDay = mrInitialTimeOfDay;
			mrInitialTimeOfDay = -1f;
		}
		// Hides the stars each frame until the timer ends, then sets startTimeNumber to 0 so this
		// block stops running.
		if (startTimeNumber == 1 || startTimeNumber == 2 || startTimeNumber == 3) {
			startTimeTimer -= Time.deltaTime;
			starSphere.GetComponent<Renderer> ().enabled = false;
			if (startTimeTimer <= 0) {
				startTimeNumber = 0;
				starSphere.GetComponent<Renderer> ().enabled = true;
			}
		}
		// Two fresh whole-number rolls every frame. The random weather change further down fires
		// only when both are equal.
		random = UnityEngine.Random.Range (0, (int)weatherOdds);
		random2 = UnityEngine.Random.Range (1, (int)weatherOdds);
		// Applied every frame, so changing horizonToggle at run time takes effect on the next
		// frame.
		if (!horizonToggle) {
			horizonObject.GetComponent<Renderer> ().enabled = false;
		}
		if (horizonToggle) {
			horizonObject.GetComponent<Renderer> ().enabled = true;
		}
		hourCounter = Hour;
		stormCounter += Time.deltaTime * 0.5f; 
		//Minutes
		minuteCounterCalculator = Hour * 60;
		minuteCounter = minuteCounterCalculator;
		float scaledCloudSpeed = cloudSpeed * 0.001f;
		float scaledHeavyCloudSpeed = heavyCloudSpeed * 0.001f;
		// Scrolling only applies at dayLength 40 or more; below that, the cloud and star offsets
		// stay where they were. Offsets are Time.time times a speed, so they grow steadily rather
		// than wrapping.
		if (dayLength >= 40) {
			cloudSpeedY = 0.003f;
			// Stars drift 0.004 UV units per second on X with a fixed Y offset of 0.02.
			float starSpeed = 0.004f;
			float x = Time.time * scaledCloudSpeed;
			float yyy = Time.time * scaledHeavyCloudSpeed;
			float yy = Time.time * cloudSpeedY;
			float z = Time.time * scaledCloudSpeed;
			float yyyy = Time.time * starSpeed;
			// The heavy clouds move diagonally while the two heavy layers move along one axis
			// each, so the layers slide against each other.
			heavyClouds.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (yyy, yyy);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (yyy, 0);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (0, yyy);
			lightClouds1.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (0, x);
			lightClouds2.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (x, x);
			lightClouds3.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (0, x);
			lightClouds4.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (x, x);
			lightClouds5.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (0, x);
			highClouds1.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (0, z);
			highClouds2.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (0, z);
			mostlyCloudyClouds.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (0, yy);
			starSphere.GetComponent <Renderer> ().material.mainTextureOffset = new Vector2 (yyyy, 0.02f);
		}
		//Days
		if (dayCounter >= 32) {
			dayCounter = dayCounter % 32;
			monthCounter++;
		}
		// Exactly one of these four bands matches any month from 1 upward, so WeatherForecaster
		// runs once per frame; at month 0 none matches and no weather branch runs. The factor sets
		// how rare random changes are: summer's 101 makes them about three times rarer than
		// winter's 33.
		if (((int)monthCounter >= 2) && ((int)monthCounter <= 4)) {
			weatherOdds = dayLength * 43;
			WeatherForecaster ();
		}
		if (((int)monthCounter >= 5) && ((int)monthCounter <= 7)) {
			weatherOdds = dayLength * 101;
			WeatherForecaster ();
		}
		if (((int)monthCounter >= 8) && ((int)monthCounter <= 10)) {
			weatherOdds = dayLength * 46;
			WeatherForecaster ();
		}
		// Because && binds tighter than ||, this reads as month 11 or above, or month 1.
		if (((int)monthCounter >= 11) || ((int)monthCounter >= 1) && ((int)monthCounter < 2)) {
			weatherOdds = dayLength * 33;
			WeatherForecaster ();
		}
		// F12 opens or closes the box only while the prompt is allowed.
		if (weatherCommandPromptUseable) {
			if (Input.GetKeyDown (KeyCode.F12)) {
				commandPromptActive = !commandPromptActive;
			}
		}
		if (!weatherCommandPromptUseable) {
			commandPromptActive = false;
		}
		// reset
		if (Hour >= 24) {
			currentTimeOfDay = 0;
			mrTargetSunlightIntensity = 0f;
			Hour = 0;
			dayCounter ++;
			forceStorm ++;
			moonPhaseCalculator ++;
			// Only rainy or stormy days count toward the four-day change.
			if (weatherForecaster == 3 || weatherForecaster == 2 || weatherForecaster == 12) {
				changeWeather ++;
			}
			if (monthCounter >= 2 && monthCounter <= 4) {
				// Range with whole-number arguments excludes the upper bound, so spring gives
				// 45–59, summer 80–99, autumn 40–59 and winter 15–39. Only winter can fall to 32
				// or below and so produce snow.
				temperature = UnityEngine.Random.Range (45, 60);
			}
			if (monthCounter >= 5 && monthCounter <= 7) {
				temperature = UnityEngine.Random.Range (80, 100);
			}
			if (monthCounter >= 8 && monthCounter <= 10) {
				temperature = UnityEngine.Random.Range (40, 60);
			}
			if (monthCounter >= 11 || (monthCounter >= 1 && monthCounter < 2)) {
				temperature = UnityEngine.Random.Range (15, 40);
			}
		}
		//Moon phases
		if (EnableMoonPhases) {
			// The moon material changes only for indexes 1 to 9; 0 or anything above 9 leaves the
			// current material in place.
			if (moonPhaseCalculator == 1) {
				moonObject.GetComponent <Renderer> ().material = moonPhase1;
			}
			if (moonPhaseCalculator == 2) {
				moonObject.GetComponent <Renderer> ().material = moonPhase2;
			}
			if (moonPhaseCalculator == 3) {
				moonObject.GetComponent <Renderer> ().material = moonPhase3;
			}
			if (moonPhaseCalculator == 4) {
				moonObject.GetComponent <Renderer> ().material = moonPhase4;
			}
			if (moonPhaseCalculator == 5) {
				moonObject.GetComponent <Renderer> ().material = moonPhase5;
			}
			if (moonPhaseCalculator == 6) {
				moonObject.GetComponent <Renderer> ().material = moonPhase6;
			}
			if (moonPhaseCalculator == 7) {
				moonObject.GetComponent <Renderer> ().material = moonPhase7;
			}
			if (moonPhaseCalculator == 8) {
				moonObject.GetComponent <Renderer> ().material = moonPhase8;
			}
			if (moonPhaseCalculator == 9) {
				moonPhaseCalculator = 1;
				moonObject.GetComponent <Renderer> ().material = moonPhase1;
			}
		}
		//Sun Rotation
		mSunLight.transform.rotation = Quaternion.AngleAxis(currentTimeOfDay * 360f - 90f,Vector3.right + Vector3.up*sunAngle*0.1f);
		//Limit Minutes
		if (minuteCounter >= 60) {
			minuteCounter = minuteCounterCalculator % 60;
		}
		//Limit months
		if (monthCounter > 12) {
			// Worked example: month 13 becomes 13 % 13 = 0 and then 1, so the calendar returns to
			// month 1 and the year count rises.
			monthCounter = monthCounter % 13;
			yearCounter ++;
			monthCounter ++;
		}
		//Random weather generator
		if (!staticWeather) {
			// Needs matching rolls and at least 26 seconds since the last change. Range(1, 11)
			// gives 1 to 10, so random picks never produce 11, 12 or 13.
			if (random == random2 && stormCounter >= 13) {
				weatherForecaster = UnityEngine.Random.Range (1, 11);
				stormCounter = UnityEngine.Random.Range (0, 7);
			}
		}
		// Hour is refreshed after the rollover check, so a wrap later in this frame can still set
		// it to 24.
		Hour = currentTimeOfDay * 24;
		timeOfDay = mrTargetSunlightIntensity * 24;

		// While the intro is still before WaitForExplosion, the sun is dark and the clock does not
		// advance.
		if( GameManager.instance != null
				&& GameManager.instance.mIntroManager != null
				&& GameManager.instance.mIntroManager.mState < IntroManager.IntroState.WaitForExplosion )
		{
			mSunLight.intensity = 0;
		}
		else
		{
			// move the sun
			if( !timeStopped )
			{
				// Worked example: with dayLength 120 and a frame of 1/60 second, this adds about
				// 0.00014, so a full day takes 120 seconds.
				currentTimeOfDay += Time.deltaTime / dayLength;
			}

			// Wraps by subtracting one and marks hour 24, so the next frame's reset counts the new
			// day and starts it at 0.
			if (currentTimeOfDay > 1.0f) {
				// Worked example: 0.999 plus 0.002 gives 1.001, which becomes 0.001 here.
				currentTimeOfDay--;
				Hour = 24;
			}

			// At midday a target of 0.5 gives 1.0; at midnight a target of 0 gives the 0.25 floor.
			// It uses last frame's target, because the target is updated further down.
			sunIntensity = mrTargetSunlightIntensity * 1.5f + 0.25f;

			if( sunIntensity <= 0.25f )
				sunIntensity = 0.25f;

			// Closes about 1% of the gap per second: a light at 0.25 heading for 1.0 rises by
			// about 0.0075 in the first second, so the real light trails the target by many
			// seconds.
			mSunLight.intensity += ((sunIntensity - mSunLight.intensity) * Time.deltaTime) / 100.0f;

			// turn off stuff when the sun is low
			if( sunIntensity <= 0 )
			{
				sunIntensity = 0;
				mSunLight.enabled = false;
			}

			if (sunIntensity >= maxSunIntensity) {
				sunIntensity = maxSunIntensity;
			}

		}



		//Generate cycle darkness to light
		if (currentTimeOfDay < 0.5f) {
			// The triangle peaks at 0.5: 0.3 and 0.7 both give 0.3, so morning and evening hours
			// share the same light.
			mrTargetSunlightIntensity = currentTimeOfDay;
		}
		//Generate cycle light to darkness
		if (currentTimeOfDay > 0.5f) {
			mrTargetSunlightIntensity = 1 - currentTimeOfDay;
		}
		//Change weather
		if (forceStorm >= 7 && !staticWeather) {
			// After seven rollovers since the last forced storm, the weather becomes light rain or
			// snow regardless of the random roll.
			weatherForecaster = UnityEngine.Random.Range (2, 3);
			forceStorm = 0;
		}
		if (changeWeather >= 4 && !staticWeather) {
			// After four rainy or stormy days, the weather moves to a random value from 4 to 10.
			weatherForecaster = UnityEngine.Random.Range (4, 11);
			changeWeather = 0;
		}
		//Sun Color Change

		//Morning level 02
		if (timeOfDay < 4) {
			// Bands: timeOfDay below 4 is night, 4–6 blends night to dusk, 6–8 dusk to morning and
			// 8–10 morning to midday. From 10 to 12 (currentTimeOfDay about 0.417 to 0.583) no
			// band runs and the last values stay. The bounds are exclusive, so exactly 4, 6, 8 or
			// 10 runs no band that frame.
			RenderSettings.ambientLight = NightAmbientLight; 
			// Both ends of this blend are the same colour, so it simply assigns SunNight whatever
			// the factor is; the same holds for the other single-colour blends in this band.
			mSunLight.color = Color.Lerp (SunNight, SunNight, timeOfDay / 2 - 2);
			starSphere.GetComponent <Renderer> ().material.SetColor ("_TintColor", starBrightness * fadeStars);
			RenderSettings.fogColor = Color.Lerp (stormyFogColorNight, stormyFogColorNight, timeOfDay / 2 - 2);
			RenderSettings.skybox = SkyBoxMaterial1;
			RenderSettings.skybox.SetFloat ("_Blend", 0);
			SkyBoxMaterial1.SetColor ("_Tint", NightSkyboxTint);
			horizonObject.GetComponent <Renderer> ().material.color = Color.Lerp (horizonNight, horizonNight, timeOfDay / 2 - 2);
			moonObject.GetComponent <Renderer> ().material.color = Color.Lerp (Color.white, Color.white, timeOfDay / 2 - 2);
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalFogColor = Color.Lerp (stormyFogColorNight, stormyFogColorNight, timeOfDay / 2 - 2);
			fadeStars = 1;
		}
		if (timeOfDay > 4 && timeOfDay < 6) {
			// The factor timeOfDay / 2 - 2 runs from 0 to 1 across this band; timeOfDay 4.8 gives
			// 0.4, which is 40% of the way from the night colours to the dusk colours.
			RenderSettings.ambientLight = Color.Lerp (NightAmbientLight, DuskAmbientLight, timeOfDay / 2 - 2);
			mSunLight.color = Color.Lerp (SunNight, SunDusk, timeOfDay / 2 - 2);
			RenderSettings.fogColor = Color.Lerp (fogNightColor, fogDuskColor, timeOfDay / 2 - 2);
			RenderSettings.skybox = SkyBoxMaterial1;
			RenderSettings.skybox.SetFloat ("_Blend", 0);
			// This overwrites the 0 set just before it.
			RenderSettings.skybox.SetFloat ("_Blend", timeOfDay / 2 - 2);
			SkyBoxMaterial1.SetColor ("_Tint", Color.Lerp (NightSkyboxTint, DuskSkyboxTint, timeOfDay / 2 - 2));
			horizonObject.GetComponent <Renderer> ().material.color = Color.Lerp (horizonNight, horizonDusk, timeOfDay / 2 - 2);
			moonObject.GetComponent <Renderer> ().material.color = Color.Lerp (Color.white, moonFadeColor, timeOfDay / 2 - 2);
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalFogColor = Color.Lerp (stormyFogColorNight, stormyFogColorDuskDawn, timeOfDay / 2 - 2);
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunColor = Color.Lerp (MorningAtmosphericLight, DuskAtmosphericLight, timeOfDay / 2 - 2);
			mMoonLight.enabled = true;
			// At 0.14 per second the stars take about 7 seconds to reach full brightness, if the
			// band lasts that long.
			fadeStars += Time.deltaTime * 0.14f;
			starSphere.GetComponent <Renderer> ().material.SetColor ("_TintColor", starBrightness * fadeStars);
			if (fadeStars >= 1) {
				fadeStars = 1f;
			}
		}
		if (timeOfDay > 6 && timeOfDay < 8) {
			// The factor timeOfDay / 2 - 3 runs from 0 to 1. This band switches to
			// SkyBoxMaterial2, turns the sun on and turns the moon light off.
			RenderSettings.ambientLight = Color.Lerp (DuskAmbientLight, MorningAmbientLight, timeOfDay / 2 - 3);
			mSunLight.color = Color.Lerp (SunDusk, SunMorning, timeOfDay / 2 - 3);
			RenderSettings.fogColor = Color.Lerp (fogDuskColor, fogMorningColor, timeOfDay / 2 - 3);
			RenderSettings.skybox = SkyBoxMaterial2;
			RenderSettings.skybox.SetFloat ("_Blend", 0);
			RenderSettings.skybox.SetFloat ("_Blend", timeOfDay / 2 - 3);
			SkyBoxMaterial2.SetColor ("_Tint", Color.Lerp (DuskSkyboxTint, MorningSkyboxTint, timeOfDay / 2 - 3));
			horizonObject.GetComponent <Renderer> ().material.color = Color.Lerp (horizonDusk, horizonMorning, timeOfDay / 2 - 3);
			moonObject.GetComponent <Renderer> ().material.color = Color.Lerp (moonFadeColor, Color.white, timeOfDay / 2 - 3);
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalFogColor = Color.Lerp (stormyFogColorDuskDawn, stormyFogColorDuskDawn, timeOfDay / 2 - 3);
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunColor = Color.Lerp (DuskAtmosphericLight, MorningAtmosphericLight, timeOfDay / 2 - 3);
			mSunLight.enabled = true;
			mMoonLight.enabled = false;
			// At 0.17 per second the stars go from 1 to 0 in about 6 seconds.
			fadeStars -= Time.deltaTime * 0.17f;
			starSphere.GetComponent <Renderer> ().material.SetColor ("_TintColor", starBrightness * fadeStars);
			if (fadeStars <= 0) {
				fadeStars = 0f;
			}
		}
		if (timeOfDay > 8 && timeOfDay < 10) {
			// The factor is timeOfDay / 2 - 4, so timeOfDay 9 gives 0.5. The stars are forced
			// fully off and the skybox blend is held at 1.
			RenderSettings.ambientLight = Color.Lerp (MorningAmbientLight, MiddayAmbientLight, timeOfDay / 2 - 4);
			mSunLight.color = Color.Lerp (SunMorning, SunDay, timeOfDay / 2 - 4);
			starSphere.GetComponent <Renderer> ().material.SetColor ("_TintColor", starBrightness * fadeStars);
			RenderSettings.fogColor = Color.Lerp (fogMorningColor, fogDayColor, timeOfDay / 2 - 4);
			RenderSettings.skybox = SkyBoxMaterial2;
			RenderSettings.skybox.SetFloat ("_Blend", 1);
			SkyBoxMaterial2.SetColor ("_Tint", Color.Lerp (MorningSkyboxTint, MiddaySkyboxTint, timeOfDay / 2 - 4));
			horizonObject.GetComponent <Renderer> ().material.color = Color.Lerp (horizonMorning, horizonDay, timeOfDay / 2 - 4);
			moonObject.GetComponent <Renderer> ().material.color = Color.Lerp (Color.white, moonFadeColor, timeOfDay / 2 - 4);
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalFogColor = Color.Lerp (stormyFogColorDuskDawn, stormyFogColorDay, timeOfDay / 2 - 4);
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunColor = Color.Lerp (MorningAtmosphericLight, MiddayAtmosphericLight, timeOfDay / 2 - 4);
			mMoonLight.enabled = false;
			fadeStars = 0;
		}
		// Runs after the weather branches and colour bands so that its overrides win for this
		// frame.
		UpdatePGOverrides();

		// Runs after WeatherForecaster may have raised these volumes, so on a headless server all
		// three weather sounds end every frame silent and stopped.
		if( PersistentSettings.mbHeadlessServer )
		{
			rainSound.GetComponent<AudioSource>().volume = 0;
			windSound.GetComponent<AudioSource>().volume = 0;
			windSnowSound.GetComponent<AudioSource>().volume = 0;
			rainSound.GetComponent<AudioSource>().Stop();
			windSound.GetComponent<AudioSource>().Stop();
			windSnowSound.GetComponent<AudioSource>().Stop();
		}
		// In survival mode rain and wind are stopped every frame, but windSnowSound is left
		// playing.
		if( WorldScript.meGameMode == eGameMode.eSurvival )
		{
			rainSound.GetComponent<AudioSource>().Stop();
			windSound.GetComponent<AudioSource>().Stop();
		}
	}

	/// <summary>
	/// Turns only the heavy layers back on; the light and high layers come back when a weather
	/// branch next selects them.
	/// </summary>
	public void ReenableClouds()
	{
		heavyClouds.GetComponent <Renderer> ().enabled = true;
		heavyCloudsLayer1.GetComponent <Renderer> ().enabled = true;
		heavyCloudsLayerLight.GetComponent <Renderer> ().enabled = true;
	}

	/// <summary>
	/// Reverses the forced-night override: it re-enables the three lights, the stars and the first
	/// skybox and clears mbForceNightSkyBox so UpdatePGOverrides stops fading them. Light colours
	/// are left as they are; the hour bands rewrite the sun colour when a band applies, and
	/// sunCloudy eases back toward its warm target in UpdatePGOverrides.
	/// </summary>
	public void ReenableDay()
	{
		mMoonLight.enabled = true;
		mSunLight.enabled = true;
		sunCloudy.enabled = true;
		starSphere.GetComponent <Renderer> ().enabled = true;
		RenderSettings.skybox = SkyBoxMaterial1;
		mbForceNightSkyBox = false;
	}

	/// <summary>
	/// Applies game-side overrides after the weather system has set its own values for the frame.
	/// It does nothing until the game has started and the player has spawned and been updated.
	/// </summary>
	void UpdatePGOverrides()
	{
		if( !GameState.GameStarted )
			return;

		if( !GameState.PlayerSpawnedAndHadUpdates )
			return;

		// Runs after WeatherForecaster has enabled its cloud set, so the clouds are hidden for
		// every frame the flag is set.
		if( mbDisableClouds )
		{
			lightClouds1.GetComponent<Renderer>().enabled = false;
			lightClouds2.GetComponent<Renderer>().enabled = false;
			lightClouds3.GetComponent<Renderer>().enabled = false;
			lightClouds4.GetComponent<Renderer>().enabled = false;
			lightClouds5.GetComponent<Renderer>().enabled = false;
			highClouds1.GetComponent<Renderer>().enabled = false;
			highClouds2.GetComponent<Renderer>().enabled = false;
			mostlyCloudyClouds.GetComponent<Renderer>().enabled = false;
			heavyClouds.GetComponent<Renderer>().enabled = false;
			heavyCloudsLayer1.GetComponent<Renderer>().enabled = false;
			heavyCloudsLayerLight.GetComponent<Renderer>().enabled = false;
		}

		if( mbForceNightSkyBox )
		{
			// Each frame dims the three lights 1.5% toward black until each falls below the
			// cut-off and is switched off.
			FadeAndDisableLight(sunCloudy);
			FadeAndDisableLight(mMoonLight);
			FadeAndDisableLight(mSunLight);
			starSphere.GetComponent<Renderer>().enabled = false;

			if( Camera.main != null )
			{
				// Clearing the skybox leaves the black background visible. This runs after Update
				// set the band skybox, so it wins every frame.
				Camera.main.backgroundColor = Color.black;
				RenderSettings.skybox = null;

				SunShafts[] loSunshafts = Camera.main.GetComponents<SunShafts>();
				for( int i = 0; i < loSunshafts.Length; i++ )
				{
					// Multiplying by 0.9 each frame roughly halves the shafts in 7 frames: 2, 1.8,
					// 1.62, 1.46 and so on.
					loSunshafts[i].sunShaftIntensity *= 0.9f;
				}
			}
		}
		else
		{
			// Each frame moves sunCloudy 1.5% of the way to this warm colour; the step is per
			// frame, not per second.
			Color target = new Color(0.65f, 0.5f, 0.45f);
			sunCloudy.color = Color.Lerp(sunCloudy.color, target, 0.015f);
		}


		// On the frame the camera setting changes, only the sun and moon renderers are toggled;
		// the shaft components are handled on later frames in the else branch.
		if( mbDisableSunAndShaftsCurrentlyDisabled != CamDetail.mbDisableSunAndShafts )
		{
			mbDisableSunAndShaftsCurrentlyDisabled = CamDetail.mbDisableSunAndShafts;
			if( CamDetail.mbDisableSunAndShafts )
			{
				// Sun_Object and Moon_Object are looked up by name under the sun light with Search
				// each time the setting changes.
				mSunLight.gameObject.transform.Search("Moon_Object").gameObject.GetComponent<Renderer>().enabled = false;
				mSunLight.gameObject.transform.Search("Sun_Object").gameObject.GetComponent<Renderer>().enabled = false;
			}
			else
			{
				mSunLight.gameObject.transform.Search("Moon_Object").gameObject.GetComponent<Renderer>().enabled = true;
				mSunLight.gameObject.transform.Search("Sun_Object").gameObject.GetComponent<Renderer>().enabled = true;
			}
		}
		else
		{
			if( Camera.main != null )
			{
				if( mbDisableSunAndShaftsCurrentlyDisabled == false )
				{
					// Finds the shaft components lazily, the first time they are needed once a
					// main camera exists.
					if( mSunShaft == null )
					{
						LocateSunShafts();
					}

					//
					// kill suns if we are in a fog like cave
					//
					if( SurvivalFogManager.GlobalDepth < -40 )
					{
						mSunShaft.enabled = false;
						mMoonShaft.enabled = false;
					}
					else
					{
						//
						// if the sun is directly overhead shut of the sun so we can see it through the blur
						//
						if( currentTimeOfDay < -0.8f || currentTimeOfDay > 0.8f )
						{
							mSunShaft.enabled = false;
						}
						else
						{
							mSunShaft.enabled = true;
						}

						//
						// if the sun (moon) is directly overhead shut of the sun (moon) so we can see it through the blur
						// moon shafts are dim, so this typically doesn't show up at all.
						//
						if( currentTimeOfDay > 0.3f && currentTimeOfDay < 0.7f )
						{
							mMoonShaft.enabled = false;
						}
						else
						{
							mMoonShaft.enabled = true;
						}
					}
				}
				else
				{
					// With the camera setting on, both shafts are kept off every frame.
					if( mSunShaft == null )
					{
						LocateSunShafts();
					}

					mSunShaft.enabled = false;
					mMoonShaft.enabled = false;
				}
			}
		}
	}

	/// <summary>
	/// Scans every SunShafts on the main camera and keeps the one aimed at Sun_Object and the one
	/// aimed at Moon_Object; if several aim at the same object, the last one found wins. A missing
	/// shaft is logged and left null, and UpdatePGOverrides calls this again on every frame that
	/// mSunShaft is still null.
	/// </summary>
	void LocateSunShafts()
	{
		if( Camera.main == null ) return;

		SunShafts[] loShafts = Camera.main.GetComponents<SunShafts>();
		// With no SunShafts on the camera it returns without logging anything.
		if( loShafts.Length == 0 ) return;
		
        for( int i = 0; i < loShafts.Length; i++ )
		{
			if( loShafts[i].sunTransform.name == "Sun_Object" )
				mSunShaft = loShafts[i];
			
			if( loShafts[i].sunTransform.name == "Moon_Object" )
				mMoonShaft = loShafts[i];
		}
		
        if( mSunShaft == null ) Debug.LogError("Error, failed to locate SunShaft");
        if( mMoonShaft == null ) Debug.LogError("Error, failed to locate MoonShaft");
	}

	/// <summary>
	/// Once a light's brightness drops below 0.015, it is switched off. Otherwise its colour is
	/// moved 1.5% toward black.
	/// </summary>
	void FadeAndDisableLight(Light lLight)
	{
		// Worked example: a white light (grayscale 1) keeps 98.5% each frame, so it falls below
		// 0.015 after about 278 frames, roughly 4.6 seconds at 60 frames per second.
		if( lLight.color.grayscale < 0.015f )
		{
			lLight.enabled = false;
		}
		else
		{
			lLight.color = Color.Lerp(lLight.color, Color.black, 0.015f);
		}
	}

/// <summary>
/// Runs the branch for the current weatherForecaster once per frame. Each branch nudges the shared
/// ramp fields by fixed steps toward its own targets, clamps them, and pushes them to the clouds,
/// emitters, fog, sounds, thunder and sun shafts. Steps written as plain numbers are per frame and
/// depend on frame rate; steps multiplied by deltaTime are per second. A value with no matching
/// branch, such as 10 out of season, leaves every ramp where it was; only the snow emission is
/// still written at the end.
/// </summary>
void WeatherForecaster() {
		//Fog
		if (weatherForecaster == 1) {

			// Fog: heavy clouds fade in at 0.04 per second while rain, mist, snow and dust drain
			// away. Scene fog thins to 0.0005 while GlobalFog thickens to 0.007 and its start
			// distance closes to 30.
			fade += Time.deltaTime * 0.04f;
			fade2 += Time.deltaTime * 0.04f;
			butterfliesFade += -0.04f;
			windyLeavesFade += -0.04f;
			fadeStormClouds += -Time.deltaTime * 0.04f;
			windControl += Time.deltaTime * 0.01f;
			time += Time.deltaTime * 0.14f;
			sunShaftFade += -Time.deltaTime * 0.14f;
			minRainIntensity += -1;
			minFogIntensity += -0.04f;
			minSnowFogIntensity += -0.024f;
			mrCurrentSnowIntensity += -0.9f;
			stormClouds += -Time.deltaTime * 0.011f;
			// Switches off a Light on this same object, separate from mSunLight; every calm branch
			// does the same, and the storm branches leave it alone.
			GetComponent <Light>().enabled = false;
			sunIntensity += -0.005f;
			// Marks fog, so a cold branch or heavy rain that follows thins GlobalFog back down to
			// 0.0038 instead of thickening it.
			overrideFog = true;
			dynamicSnowFade += -Time.deltaTime * 0.0095f;
			// At 0.00017 per second, a density of 0.01 would take about 56 seconds to reach the
			// 0.0005 floor.
			RenderSettings.fogDensity += -0.00017f * Time.deltaTime;
			if (RenderSettings.fogDensity <= 0.0005) {
				RenderSettings.fogDensity = 0.0005f;
			}
			heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
			if (fade2 >= 0.25) {
				fade2 = 0.25f;
			}
			if (dynamicSnowFade <= 0.25) {
				dynamicSnowFade = 0.25f;
			}
			butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
			butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
			if (butterfliesFade <= 0) {
				butterfliesFade = 0;
			}
			if (windyLeavesFade <= 0) {
				windyLeavesFade = 0;
			}
			snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
			snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
			rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
			rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
			mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
			mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
			windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
			windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			// Worked example: from 0 the density reaches the 0.007 cap in 14 seconds, and the
			// start distance closes from 300 to 30 in 54 seconds.
			fogScript.globalDensity += 0.0005f * Time.deltaTime;
			fogScript.startDistance += -5f * Time.deltaTime;
			if (fogScript.globalDensity >= 0.007) {
				fogScript.globalDensity = 0.007f;
			}
			if (fogScript.startDistance <= 30) {
				fogScript.startDistance = 30;
			}
			if (mrCurrentSnowIntensity <= 0) {
				mrCurrentSnowIntensity = 0;
			}
			if (minSnowFogIntensity <= 0) {
				minSnowFogIntensity = 0;
			}
			rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
			windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			GetComponent <UniStormThunder_C> ().enabled = false;
			if (fadeStormClouds <= 0) {
				fadeStormClouds = 0;
			}
			if (stormClouds <= 0) {
				stormClouds = 0;
			}
			// With the rain gone, the wind zone is reset to no rotation and then parked at Y = 1;
			// while rain remains it swings back toward 0 at 5 degrees per second.
			if (minRainIntensity <= 0) {
				minRainIntensity = 0;
				windZone.transform.rotation = Quaternion.AngleAxis (0, Vector3.up);
				if (windZone.transform.eulerAngles.y <= 0)
					windZone.transform.eulerAngles = new Vector3 (0, 1f, 0);
			}
			if (minRainIntensity >= 1) {
				windZone.transform.Rotate (-Vector3.up * Time.deltaTime * 5f);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
				}
			}
			if (minFogIntensity <= 0) {
				minFogIntensity = 0;
				mSunLight.enabled = true;
			}
			// The sun light comes back on once fade reaches 0.3 (7.5 seconds of ramp from 0), or
			// once the mist is gone.
			if (fade >= 0.5) {
				mSunLight.enabled = true;
			}
			if (fade >= 1) {
				fade = 1;
			}
			if (fade >= 0.3) {
				mSunLight.enabled = true;
			}
			if (time >= 1) {
				time = 1;
			}
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			// Shaft intensity drops by 0.005 per frame and snaps to 0 once it is at or below 0.1;
			// from 2 that takes 380 frames.
			sunShaftScript.sunShaftIntensity += -0.005f;
			if (sunShaftScript.sunShaftIntensity <= 0.1) {
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 0;
			}
			// On short days (dayLength 15 or less) the heavy-cloud fade jumps straight to full.
			// The cloud colours were already written earlier in this call, so the jump shows on
			// the next frame.
			if (dayLength >= 0 && dayLength <= 15) {
				fade = 1;
			}
		}
		//Rain/Snow
		if (weatherForecaster == 2) {
			// Cold light weather: snow rises 0.92 per frame to maxLightSnowIntensity (400 in about
			// 435 frames) and snow dust rises 0.008 per frame to its cap (4 in 500 frames), while
			// rain and mist drain.
			if (temperature <= 32) {
				fade += Time.deltaTime * 0.04f;
				fade2 += Time.deltaTime * 0.04f;
				butterfliesFade += -0.04f;
				windyLeavesFade += -0.04f;
				fadeHorizonController += Time.deltaTime * 0.04f;
				fadeStormClouds += Time.deltaTime * 0.04f;
				time += Time.deltaTime * 0.0014f;
				windControlUp += 1f;
				sunIntensity += -0.005f;
				sunShaftFade += -Time.deltaTime * 0.14f;
				minRainIntensity += -RainChangeSpeed;
				mrCurrentSnowIntensity += 0.92f;
				minFogIntensity += -0.008f;
				minSnowFogIntensity += 0.008f;
				stormClouds += Time.deltaTime * 0.011f;
				windSnowSoundHandler += Time.deltaTime * 0.01f;
				dynamicSnowFade += Time.deltaTime * 0.0008f;
				// The wind zone swings here only while leftover rain is still falling, turning at
				// 3 degrees per second up to 180.
				if (minRainIntensity >= 1) {
					windZone.transform.Rotate (Vector3.up * Time.deltaTime * 3f);
					windZone.gameObject.SetActive (true);
				}
				if (windZone.transform.eulerAngles.y >= 180) {
					windZone.transform.eulerAngles = new Vector3 (0, 180, 0);
				}
				heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
				heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
				heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
				if (fade2 >= 0.25) {
					fade2 = 0.25f;
				}
				if (dynamicSnowFade >= 0.59) {
					dynamicSnowFade = 0.59f;
				}
				butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
				butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
				if (butterfliesFade <= 0) {
					butterfliesFade = 0;
				}
				if (windyLeavesFade <= 0) {
					windyLeavesFade = 0;
				}
				snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
				snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
				rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
				rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
				mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
				mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
				windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
				windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
				// Scene fog thins first. Only once it is down at 0.0006 does GlobalFog start
				// thickening, closing its start distance to 30 and, if no fog weather came before,
				// capping its density at 0.0038.
				RenderSettings.fogDensity += -0.00012f * Time.deltaTime;
				if (RenderSettings.fogDensity <= 0.0006) {
					RenderSettings.fogDensity = 0.0006f;
					fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
					// Without a previous fog, net growth is 0.0013 per second while the start
					// distance is above 30 and 0.0008 per second after that, so from 0 the 0.0038
					// cap arrives in about 3 seconds.
					fogScript.globalDensity += 0.0008f * Time.deltaTime;
					fogScript.startDistance += -5f * Time.deltaTime;
					if (fogScript.startDistance <= 30) {
						fogScript.startDistance = 30;
						fogScript.globalDensity += -0.0005f * Time.deltaTime;
					}
					if (!overrideFog) {
						fogScript.globalDensity += 0.0005f * Time.deltaTime;
						if (fogScript.globalDensity >= 0.0038) {
							fogScript.globalDensity = 0.0038f;
						}
					}
				}
				// After fog, this lowers the density by 0.001 per second, partly offset by the
				// growth above, and holds it at 0.0038, so fog's 0.007 eases down instead of
				// vanishing. fogScript is the field cached by an earlier assignment, possibly from
				// an earlier frame.
				if (overrideFog) {
					fogScript.globalDensity += -0.001f * Time.deltaTime;
					if (fogScript.globalDensity <= 0.0038) {
						fogScript.globalDensity = 0.0038f;
					}
				}
				rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
				windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
				windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
				if (windSnowSoundHandler >= 0.5) {
					windSnowSoundHandler = 0.5f;
				}
				GetComponent <UniStormThunder_C> ().enabled = false;
				if (minRainIntensity <= 0) {
					minRainIntensity = 0;
				}
				if (minFogIntensity <= 0) {
					minFogIntensity = 0;
				}
				if (mrCurrentSnowIntensity >= maxLightSnowIntensity) {
					mrCurrentSnowIntensity = maxLightSnowIntensity;
				}
				if (minSnowFogIntensity >= maxLightSnowDustIntensity) {
					minSnowFogIntensity = maxLightSnowDustIntensity;
				}
				if (stormClouds >= 0.55) {
					stormClouds = 0.55f;
				}
				// The sun light goes off once the heavy clouds reach 40%, 10 seconds after
				// starting from clear.
				if (fade >= 0.4) {
					mSunLight.enabled = false;
				}
				if (fade >= 1) {
					fade = 1;
				}
				if (fadeStormClouds >= 1) {
					fadeStormClouds = 1;
				}
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity += -0.005f;
				if (sunShaftScript.sunShaftIntensity <= 0.1) {
					sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
					sunShaftScript.sunShaftIntensity = 0;
				}
				if (time >= 1) {
					time = 1;
				}
				if (dayLength >= 0 && dayLength <= 15) {
					fade = 1;
				}
			}
			// Warm light weather: rain rises one RainChangeSpeed per frame to
			// maxLightRainIntensity and mist rises 0.002 per frame to its cap (4 in 2000 frames),
			// while GlobalFog clears to a start distance of 300.
			if (temperature >= 33) {
				fade += Time.deltaTime * 0.04f;
				fade2 += Time.deltaTime * 0.04f;
				butterfliesFade += -0.04f;
				windyLeavesFade += -0.04f;
				fadeStormClouds += Time.deltaTime * 0.04f;
				fadeHorizon += -0.4f;
				windControl += Time.deltaTime * 0.009f;
				time += Time.deltaTime * 0.14f;
				sunShaftFade += -Time.deltaTime * 0.14f;
				sunIntensity += -0.005f;
				minRainIntensity += RainChangeSpeed;
				minFogIntensity += 0.002f;
				minSnowFogIntensity += -0.024f;
				mrCurrentSnowIntensity += -0.9f;
				stormClouds += Time.deltaTime * 0.011f;
				// Clearing overrideFog means a later cold branch builds its fog up again instead
				// of thinning it.
				overrideFog = false;
				dynamicSnowFade += -Time.deltaTime * 0.0095f;
				heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
				heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
				heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
				if (fadeHorizon <= 0) {
					fadeHorizon = 0;
				}
				if (fade2 >= 0.25) {
					fade2 = 0.25f;
				}
				if (dynamicSnowFade <= 0.25) {
					dynamicSnowFade = 0.25f;
				}
				butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
				butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
				if (butterfliesFade <= 0) {
					butterfliesFade = 0;
				}
				snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
				snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
				rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
				rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
				mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
				mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
				windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
				windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
				fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
				fogScript.globalDensity += -0.0005f * Time.deltaTime;
				fogScript.startDistance += 5f * Time.deltaTime;
				RenderSettings.fogDensity += -0.0005f * Time.deltaTime;
				if (RenderSettings.fogDensity <= 0.0005) {
					RenderSettings.fogDensity = 0.0005f;
				}
				if (fogScript.globalDensity <= 0) {
					fogScript.globalDensity = 0;
				}
				if (fogScript.startDistance >= 300) {
					fogScript.startDistance = 300;
				}
				if (mrCurrentSnowIntensity <= 0) {
					mrCurrentSnowIntensity = 0;
				}
				if (minSnowFogIntensity <= 0) {
					minSnowFogIntensity = 0;
				}
				// Rain volume rises 0.01 per second and is capped at 0.3 further down, which it
				// reaches 30 seconds after silence.
				rainSound.GetComponent <AudioSource>().volume += (Time.deltaTime * 0.01f);
				windSound.GetComponent <AudioSource>().volume += (Time.deltaTime * 0.01f);
				windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
				if (minRainIntensity >= 1) {
					windZone.transform.Rotate (-Vector3.up * Time.deltaTime * 3f);
				}
				if (windZone.transform.eulerAngles.y <= 10) {
					windZone.transform.eulerAngles = new Vector3 (0, 1, 0);
				}
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity += -0.005f;
				if (sunShaftScript.sunShaftIntensity <= 0.1) {
					sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
					sunShaftScript.sunShaftIntensity = 0;
				}
				GetComponent <UniStormThunder_C> ().enabled = false;
				if (stormClouds >= 0.55) {
					stormClouds = 0.55f;
				}
				// With the default caps, warm light rain tops out at an emission of 400 and a mist
				// of 4.
				if (minRainIntensity >= maxLightRainIntensity) {
					minRainIntensity = maxLightRainIntensity;
				}

				if (minFogIntensity >= maxLightRainMistCloudsIntensity) {
					minFogIntensity = maxLightRainMistCloudsIntensity;
				}
				// The sun goes off sooner than in snow, at a fade of 0.15, under 4 seconds after
				// starting from clear.
				if (fade >= 0.15) {
					mSunLight.enabled = false;
				}
				if (fade >= 1) {
					fade = 1;
				}
				if (fadeStormClouds >= 1) {
					fadeStormClouds = 1;
				}
				if (windSound.GetComponent <AudioSource> ().volume >= 0.0) {
					windSound.GetComponent <AudioSource> ().volume = 0.0f;
				}
				if (rainSound.GetComponent <AudioSource> ().volume >= 0.3) {
					rainSound.GetComponent <AudioSource> ().volume = 0.3f;
				}
				if (time >= 0.5) {
					time = 0.5f;
				}
				if (dayLength >= 0 && dayLength <= 15) {
					fade = 1;
				}
			}
		}
		// Storm: the cold branch builds a snowstorm and the warm branch a rainstorm with thunder.
		if (weatherForecaster == 3) {
			if (temperature <= 32) {
				// Cold storm: snow rises 0.94 per frame to maxSnowStormIntensity (1000 in about
				// 1064 frames) and snow dust rises 0.01 per frame to 15 (1500 frames).
				fade += Time.deltaTime * 0.04f;
				fade2 += Time.deltaTime * 0.04f;
				butterfliesFade += -0.04f;
				windyLeavesFade += -0.04f;
				fadeHorizonController += Time.deltaTime * 0.04f;
				fadeStormClouds += Time.deltaTime * 0.04f;
				time += Time.deltaTime * 0.0014f;
				windControlUp += 1f;
				sunShaftFade += -Time.deltaTime * 0.14f;
				minRainIntensity += -RainChangeSpeed;
				mrCurrentSnowIntensity += 0.94f;
				minFogIntensity += -0.008f;
				minSnowFogIntensity += 0.01f;
				stormClouds += Time.deltaTime * 0.011f;
				dynamicSnowFade += Time.deltaTime * 0.0012f;
				
				sunIntensity += -0.005f;
				// The wind zone starts swinging once snow emission reaches 50, about 54 frames
				// into a storm that starts from zero.
				if (mrCurrentSnowIntensity >= 50) {
					windZone.transform.Rotate (Vector3.up * Time.deltaTime * 3f);
					windZone.gameObject.SetActive (true);
				}
				if (windZone.transform.eulerAngles.y >= 180) {
					windZone.transform.eulerAngles = new Vector3 (0, 180, 0);
				}
				heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
				heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
				heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
				if (fade2 >= 0.25) {
					fade2 = 0.25f;
				}
				butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
				butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
				if (butterfliesFade <= 0) {
					butterfliesFade = 0;
				}
				if (windyLeavesFade <= 0) {
					windyLeavesFade = 0;
				}
				snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
				snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
				rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
				rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
				mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
				mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
				windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
				windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
				RenderSettings.fogDensity += -0.00012f * Time.deltaTime;
				if (RenderSettings.fogDensity <= 0.0006) {
					RenderSettings.fogDensity = 0.0006f;
					fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
					fogScript.globalDensity += 0.0008f * Time.deltaTime;
					fogScript.startDistance += -5f * Time.deltaTime;
					if (fogScript.startDistance <= 30) {
						fogScript.startDistance = 30;
						fogScript.globalDensity += -0.0005f * Time.deltaTime;
					}
					if (!overrideFog) {
						fogScript.globalDensity += 0.0005f * Time.deltaTime;
						if (fogScript.globalDensity >= 0.0038) {
							fogScript.globalDensity = 0.0038f;
						}
					}
				}
				if (overrideFog) {
					fogScript.globalDensity += -0.001f * Time.deltaTime;
					if (fogScript.globalDensity <= 0.0038) {
						fogScript.globalDensity = 0.0038f;
					}
				}
				if (dynamicSnowFade >= 0.59) {
					dynamicSnowFade = 0.59f;
				}
				rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
				windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
				float soundPitchWindSnow = 1f;
				// Target volume for the snow wind follows a slow sine: (sin(t / 32) + 0.55) / 2
				// swings between -0.225 and 0.775 over about 201 seconds. The volume chases it at
				// 0.01 per second, so it rises and falls in long gusts.
				soundPitchWindSnow = ((Mathf.Sin(Time.time / 32) + 0.55f) / 2);
				var mWindSoundSpeedHandler	= windSnowSound.GetComponent<AudioSource>();
				if (mWindSoundSpeedHandler.volume < soundPitchWindSnow)
				{
					mWindSoundSpeedHandler.volume += (Time.deltaTime * 0.01f);
				}
				if (mWindSoundSpeedHandler.volume > soundPitchWindSnow)
				{
					mWindSoundSpeedHandler.volume += -(Time.deltaTime * 0.01f);
				}
				GetComponent <UniStormThunder_C> ().enabled = false;
				if (minRainIntensity <= 0) {
					minRainIntensity = 0;
				}
				if (minFogIntensity <= 0) {
					minFogIntensity = 0;
				}
				if (mrCurrentSnowIntensity >= maxSnowStormIntensity) {
					mrCurrentSnowIntensity = maxSnowStormIntensity;
				}
				if (minSnowFogIntensity >= maxHeavySnowDustIntensity) {
					minSnowFogIntensity = maxHeavySnowDustIntensity;
				}
				if (stormClouds >= 0.55) {
					stormClouds = 0.55f;
				}
				if (fade >= 1) {
					fade = 1;
				}
				if (fadeStormClouds >= 1) {
					fadeStormClouds = 1;
				}
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity += -0.005f;
				if (sunShaftScript.sunShaftIntensity <= 0.1) {
					sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
					sunShaftScript.sunShaftIntensity = 0;
				}
				if (time >= 1) {
					time = 1;
				}
				if (dayLength >= 0 && dayLength <= 15) {
					fade = 1;
				}
			}
			if (temperature >= 33) {
				// Warm storm: rain rises one RainChangeSpeed per frame to maxStormRainIntensity
				// and mist rises 0.008 per frame to 15 (1875 frames).
				fade += Time.deltaTime * 0.04f;
				fade2 += Time.deltaTime * 0.04f;
				butterfliesFade += -0.04f;
				windyLeavesFade += -0.04f;
				fadeHorizonController += Time.deltaTime * 0.04f;
				fadeStormClouds += Time.deltaTime * 0.04f;
				time += Time.deltaTime * 0.0014f;
				windControlUp += 1f;
				sunShaftFade += -Time.deltaTime * 0.14f;
				minRainIntensity += RainChangeSpeed;
				minFogIntensity += 0.008f;
				minSnowFogIntensity += -0.024f;
				mrCurrentSnowIntensity += -0.9f;
				stormClouds += Time.deltaTime * 0.011f;
				sunIntensity += -0.005f;
				dynamicSnowFade += -Time.deltaTime * 0.0095f;
				if (minRainIntensity >= 1) {
					windZone.transform.Rotate (Vector3.up * Time.deltaTime * 3f);
					windZone.gameObject.SetActive (true);
				}
				if (windZone.transform.eulerAngles.y >= 180) {
					windZone.transform.eulerAngles = new Vector3 (0, 180, 0);
				}
				if (dynamicSnowFade <= 0.25) {
					dynamicSnowFade = 0.25f;
				}
				heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
				heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
				heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
				if (fade2 >= 0.25) {
					fade2 = 0.25f;
				}
				butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
				butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
				if (butterfliesFade <= 0) {
					butterfliesFade = 0;
				}
				snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
				snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
				rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
				rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
				mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
				mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
				windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
				windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
				RenderSettings.fogDensity += -0.00012f * Time.deltaTime;
				if (RenderSettings.fogDensity <= 0.0006) {
					RenderSettings.fogDensity = 0.0006f;
					fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
					fogScript.globalDensity += 0.0008f * Time.deltaTime;
					fogScript.startDistance += -5f * Time.deltaTime;
					if (fogScript.startDistance <= 30) {
						fogScript.startDistance = 30;
						fogScript.globalDensity += -0.0005f * Time.deltaTime;
					}
					if (!overrideFog) {
						fogScript.globalDensity += 0.0005f * Time.deltaTime;
						if (fogScript.globalDensity >= 0.0038) {
							fogScript.globalDensity = 0.0038f;
						}
					}
				}
				if (overrideFog) {
					fogScript.globalDensity += -0.001f * Time.deltaTime;
					if (fogScript.globalDensity <= 0.0038) {
						fogScript.globalDensity = 0.0038f;
					}
				}
				if (mrCurrentSnowIntensity <= 0) {
					mrCurrentSnowIntensity = 0;
				}
				if (minSnowFogIntensity <= 0) {
					minSnowFogIntensity = 0;
				}
				// Rain and wind volume climb 0.01 per second while the snow wind fades at 0.04 per
				// second.
				rainSound.GetComponent <AudioSource>().volume += (Time.deltaTime * 0.01f);
				windSound.GetComponent <AudioSource>().volume += (Time.deltaTime * 0.01f);
				windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
				// Of all the branches, only this one enables UniStormThunder_C; every other branch
				// that runs turns it off.
				GetComponent <UniStormThunder_C> ().enabled = true;
				// With the default cap of 1000 and RainChangeSpeed 1, the storm reaches full rain
				// in 1000 frames, about 17 seconds at 60 frames per second.
				if (minRainIntensity >= maxStormRainIntensity) {
					minRainIntensity = maxStormRainIntensity;
				}

				if (minFogIntensity >= maxStormMistCloudsIntensity) {
					minFogIntensity = maxStormMistCloudsIntensity;
				}
				if (stormClouds >= 0.55) {
					stormClouds = 0.55f;
				}
				if (fade2 >= 0.25) {
					fade2 = 0.25f;
				}
				if (fade >= 1) {
					fade = 1;
				}
				if (fadeStormClouds >= 1) {
					fadeStormClouds = 1;
				}
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity += -0.005f;
				if (sunShaftScript.sunShaftIntensity <= 0.1) {
					sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
					sunShaftScript.sunShaftIntensity = 0;
				}
				if (time >= 1) {
					time = 1;
				}
				if (dayLength >= 0 && dayLength <= 15) {
					fade = 1;
				}
			}
		}
		//Partly Cloudy 1
		if (weatherForecaster == 4) {
			// Partly cloudy 1: heavy clouds fade out over 25 seconds, fade2 drains from 0.25 in 25
			// seconds, and any rain, mist, snow and dust drain away.
			fade += -Time.deltaTime * 0.04f;
			fade2 += -Time.deltaTime * 0.01f;
			butterfliesFade += -0.04f;
			windyLeavesFade += -0.04f;
			fadeStormClouds += -Time.deltaTime * 0.04f;
			windControl += -Time.deltaTime * 1f;
			time += -Time.deltaTime * 0.14f;
			sunShaftFade += Time.deltaTime * 0.14f;
			minRainIntensity += -1;
			minFogIntensity += -0.04f;
			minSnowFogIntensity += -0.024f;
			mrCurrentSnowIntensity += -0.9f;
			stormClouds += -Time.deltaTime * 0.011f;
			GetComponent <Light>().enabled = false;
			sunIntensity += 0.005f;
			mSunLight.enabled = true;
			dynamicSnowFade += -Time.deltaTime * 0.0095f;
			overrideFog = false;
			heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
			if (fade2 <= 0f) {
				fade2 = 0f;
			}
			
			// Cloud set for this weather: lightClouds1 and highClouds1 on, the rest off.
			// UpdatePGOverrides can still hide them later in the frame.
			lightClouds1.GetComponent <Renderer> ().enabled = true;
			lightClouds2.GetComponent <Renderer> ().enabled = true;
			lightClouds3.GetComponent <Renderer> ().enabled = false;
			lightClouds4.GetComponent <Renderer> ().enabled = false;
			lightClouds5.GetComponent <Renderer> ().enabled = false;
			highClouds1.GetComponent <Renderer> ().enabled = true;
			highClouds2.GetComponent <Renderer> ().enabled = false;
			mostlyCloudyClouds.GetComponent <Renderer> ().enabled = false;
			butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
			butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
			if (butterfliesFade <= 0) {
				butterfliesFade = 0;
			}

			if (windyLeavesFade <= 0) {
				windyLeavesFade = 0;
			}
			snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
			snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
			rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
			rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
			mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
			mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
			windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
			windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			// Fog clears: GlobalFog density falls 0.0005 per second to 0 and the start distance
			// grows 5 per second to 300.
			fogScript.globalDensity += -0.0005f * Time.deltaTime;
			fogScript.startDistance += 5f * Time.deltaTime;
			if (dynamicSnowFade <= 0.25) {
				dynamicSnowFade = 0.25f;
			}
			if (fogScript.globalDensity <= 0) {
				fogScript.globalDensity = 0;
			}
			if (fogScript.startDistance >= 300) {
				fogScript.startDistance = 300;
			}
			if (mrCurrentSnowIntensity <= 0) {
				mrCurrentSnowIntensity = 0;
			}
			if (minSnowFogIntensity <= 0) {
				minSnowFogIntensity = 0;
			}
			rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
			windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			GetComponent <UniStormThunder_C> ().enabled = false;
			if (stormClouds <= 0) {
				stormClouds = 0;
			}
			if (minRainIntensity <= 0) {
				// Once the rain is gone, the wind zone is reset and deactivated; while rain
				// remains it swings back toward 0 at 12 degrees per second.
				minRainIntensity = 0;
				windZone.transform.rotation = Quaternion.AngleAxis(0, Vector3.up);
				windZone.gameObject.SetActive (false);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
					windZone.gameObject.SetActive (false);
				}
			}
			if (minRainIntensity >= 1) {
				windZone.transform.Rotate(-Vector3.up * Time.deltaTime * 12f);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
				}
			}
			if (minFogIntensity <= 0) {
				minFogIntensity = 0;
			}
			if (fade <= 0) {
				fade = 0;
			}

			if (fadeStormClouds <= 0) {
				fadeStormClouds = 0;
			}
			if (time <= 0) {
				time = 0;
			}
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			// Shafts rise 0.005 per frame and cap at 2, which takes 400 frames from 0. Only once
			// they are at 2 does scene fog thicken back toward the Inspector fogDensity at 0.00012
			// per second.
			sunShaftScript.sunShaftIntensity += 0.005f;
			if (sunShaftScript.sunShaftIntensity >= 2) {
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 2;
				mSunLight.enabled = true;
				RenderSettings.fogDensity += 0.00012f * Time.deltaTime;
				if (RenderSettings.fogDensity >= fogDensity) {
					RenderSettings.fogDensity = fogDensity;
				}
			}
			// Short days snap the heavy-cloud fade straight to 0.
			if (dayLength >= 0 && dayLength <= 15) {
				fade = 0;
			}
		}
		//Partly Cloudy 2
		if (weatherForecaster == 5) {
			// Partly cloudy 2 uses the same ramps as partly cloudy 1 and differs only in its cloud
			// set.
			fade += -Time.deltaTime * 0.04f;
			fade2 += -Time.deltaTime * 0.01f;
			butterfliesFade += -0.04f;
			windyLeavesFade += -0.04f;
			fadeStormClouds += -Time.deltaTime * 0.04f;
			windControl += -Time.deltaTime * 1f;
			time += -Time.deltaTime * 0.14f;
			sunShaftFade += Time.deltaTime * 0.14f;
			minRainIntensity += -1;
			minFogIntensity += -0.04f;
			minSnowFogIntensity += -0.024f;
			mrCurrentSnowIntensity += -0.9f;
			clearClouds += - Time.deltaTime * 1f;
			stormClouds += -Time.deltaTime * 0.011f;
			GetComponent <Light>().enabled = false;
			sunIntensity += 0.005f;
			mSunLight.enabled = true;
			dynamicSnowFade += -Time.deltaTime * 0.0095f;
			overrideFog = false;
			heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
			if (fade2 <= 0f) {
				fade2 = 0f;
			}
			
			// Cloud set: lightClouds3, lightClouds4 and highClouds2 on, the rest off.
			lightClouds1.GetComponent <Renderer> ().enabled = false;
			lightClouds2.GetComponent <Renderer> ().enabled = false;
			lightClouds3.GetComponent <Renderer> ().enabled = true;
			lightClouds4.GetComponent <Renderer> ().enabled = true;
			lightClouds5.GetComponent <Renderer> ().enabled = false;
			highClouds1.GetComponent <Renderer> ().enabled = false;
			highClouds2.GetComponent <Renderer> ().enabled = true;
			mostlyCloudyClouds.GetComponent <Renderer> ().enabled = false;
			butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
			butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
			if (butterfliesFade <= 0) {
				butterfliesFade = 0;
			}
			
			if (windyLeavesFade <= 0) {
				windyLeavesFade = 0;
			}
			snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
			snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
			rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
			rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
			mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
			mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
			windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
			windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalDensity += -0.0005f * Time.deltaTime;
			fogScript.startDistance += 5f * Time.deltaTime;
			if (dynamicSnowFade <= 0.25) {
				dynamicSnowFade = 0.25f;
			}
			if (fogScript.globalDensity <= 0) {
				fogScript.globalDensity = 0;
			}
			if (fogScript.startDistance >= 300) {
				fogScript.startDistance = 300;
			}
			if (mrCurrentSnowIntensity <= 0) {
				mrCurrentSnowIntensity = 0;
			}
			if (minSnowFogIntensity <= 0) {
				minSnowFogIntensity = 0;
			}
			rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
			windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			GetComponent <UniStormThunder_C> ().enabled = false;
			if (stormClouds <= 0) {
				stormClouds = 0;
			}
			if (minRainIntensity <= 0) {
				minRainIntensity = 0;
				windZone.transform.rotation = Quaternion.AngleAxis(0, Vector3.up);
				windZone.gameObject.SetActive (false);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
					windZone.gameObject.SetActive (false);
				}
			}
			if (minRainIntensity >= 1) {
				windZone.transform.Rotate(-Vector3.up * Time.deltaTime * 12f);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
				}
			}
			if (minFogIntensity <= 0) {
				minFogIntensity = 0;
			}
			if (fade <= 0) {
				fade = 0;
			}
			
			if (fadeStormClouds <= 0) {
				fadeStormClouds = 0;
			}
			if (time <= 0) {
				time = 0;
			}
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunShaftIntensity += 0.005f;
			if (sunShaftScript.sunShaftIntensity >= 2) {
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 2;
				mSunLight.enabled = true;
				RenderSettings.fogDensity += 0.00012f * Time.deltaTime;
				if (RenderSettings.fogDensity >= fogDensity) {
					RenderSettings.fogDensity = fogDensity;
				}
			}
			if (dayLength >= 0 && dayLength <= 15) {
				fade = 0;
			}
		}
		//Partly Cloudy 3
		if (weatherForecaster == 6) {
			// Partly cloudy 3 uses the same ramps as the other partly cloudy branches.
			fade += -Time.deltaTime * 0.04f;
			fade2 += -Time.deltaTime * 0.01f;
			butterfliesFade += -0.04f;
			windyLeavesFade += -0.04f;
			fadeStormClouds += -Time.deltaTime * 0.04f;
			windControl += -Time.deltaTime * 1f;
			time += -Time.deltaTime * 0.14f;
			sunShaftFade += Time.deltaTime * 0.14f;
			minRainIntensity += -1;
			minFogIntensity += -0.04f;
			minSnowFogIntensity += -0.024f;
			mrCurrentSnowIntensity += -0.9f;
			clearClouds += - Time.deltaTime * 1f;
			stormClouds += -Time.deltaTime * 0.011f;
			GetComponent <Light>().enabled = false;
			sunIntensity += 0.005f;
			mSunLight.enabled = true;
			dynamicSnowFade += -Time.deltaTime * 0.0095f;
			overrideFog = false;
			heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
			if (fade2 <= 0f) {
				fade2 = 0f;
			}
			
			// Cloud set: only lightClouds5 on.
			lightClouds1.GetComponent <Renderer> ().enabled = false;
			lightClouds2.GetComponent <Renderer> ().enabled = false;
			lightClouds3.GetComponent <Renderer> ().enabled = false;
			lightClouds4.GetComponent <Renderer> ().enabled = false;
			lightClouds5.GetComponent <Renderer> ().enabled = true;
			highClouds1.GetComponent <Renderer> ().enabled = false;
			highClouds2.GetComponent <Renderer> ().enabled = false;
			mostlyCloudyClouds.GetComponent <Renderer> ().enabled = false;
			butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
			butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
			if (butterfliesFade <= 0) {
				butterfliesFade = 0;
			}
			if (windyLeavesFade <= 0) {
				windyLeavesFade = 0;
			}
			snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
			snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
			rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
			rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
			mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
			mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
			windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
			windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalDensity += -0.0005f * Time.deltaTime;
			fogScript.startDistance += 5f * Time.deltaTime;
			if (dynamicSnowFade <= 0.25) {
				dynamicSnowFade = 0.25f;
			}
			if (fogScript.globalDensity <= 0) {
				fogScript.globalDensity = 0;
			}
			if (fogScript.startDistance >= 300) {
				fogScript.startDistance = 300;
			}
			if (mrCurrentSnowIntensity <= 0) {
				mrCurrentSnowIntensity = 0;
			}
			if (minSnowFogIntensity <= 0) {
				minSnowFogIntensity = 0;
			}
			rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
			windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			GetComponent <UniStormThunder_C> ().enabled = false;
			if (stormClouds <= 0) {
				stormClouds = 0;
			}
			if (minRainIntensity <= 0) {
				minRainIntensity = 0;
				windZone.transform.rotation = Quaternion.AngleAxis(0, Vector3.up);
				windZone.gameObject.SetActive (false);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
					windZone.gameObject.SetActive (false);
				}
			}
			if (minRainIntensity >= 1) {
				windZone.transform.Rotate(-Vector3.up * Time.deltaTime * 12f);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
				}
			}
			if (minFogIntensity <= 0) {
				minFogIntensity = 0;
			}
			if (fade <= 0) {
				fade = 0;
			}
			
			if (fadeStormClouds <= 0) {
				fadeStormClouds = 0;
			}
			if (time <= 0) {
				time = 0;
			}
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunShaftIntensity += 0.005f;
			if (sunShaftScript.sunShaftIntensity >= 2) {
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 2;
				mSunLight.enabled = true;
				RenderSettings.fogDensity += 0.00012f * Time.deltaTime;
				if (RenderSettings.fogDensity >= fogDensity) {
					RenderSettings.fogDensity = fogDensity;
				}
			}
			if (dayLength >= 0 && dayLength <= 15) {
				fade = 0;
			}
		}
		//Clear Day 1
		if (weatherForecaster == 7) {

			// Clear 1: heavy clouds fade out and only highClouds1 stays. As soon as fade2 has
			// drained to 0 the shafts jump straight to 2, and scene fog then recovers toward
			// fogDensity.
			fade += -Time.deltaTime * 0.04f;
			fade2 += -Time.deltaTime * 0.01f;
			butterfliesFade += -0.04f;
			windyLeavesFade += -0.04f;
			fadeStormClouds += -Time.deltaTime * 0.04f;
			windControl += Time.deltaTime * 0.01f;
			time += -Time.deltaTime * 0.14f;
			sunShaftFade += Time.deltaTime * 0.14f;
			sunIntensity += 0.005f;
			minRainIntensity += -1;
			minFogIntensity += -0.04f;
			minSnowFogIntensity += -0.024f;
			mrCurrentSnowIntensity += -0.9f;
			GetComponent <Light>().enabled = false;
			mSunLight.enabled = true;
			stormClouds += -Time.deltaTime * 0.011f;
			clearClouds += Time.deltaTime * 1f;
			overrideFog = false;
			dynamicSnowFade += -Time.deltaTime * 0.0095f;
			heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
			// fade2 drains at 0.01 per second, so starting from 0.25 the shafts snap to full 25
			// seconds into the clear weather.
			if (fade2 <= 0f) {
				fade2 = 0f;
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 2;
			}
			if (dynamicSnowFade <= 0.25) {
				dynamicSnowFade = 0.25f;
			}
			lightClouds1.GetComponent <Renderer> ().enabled = false;
			lightClouds2.GetComponent <Renderer> ().enabled = false;
			lightClouds3.GetComponent <Renderer> ().enabled = false;
			lightClouds5.GetComponent <Renderer> ().enabled = false;
			lightClouds4.GetComponent <Renderer> ().enabled = false;
			highClouds1.GetComponent <Renderer> ().enabled = true;
			highClouds2.GetComponent <Renderer> ().enabled = false;
			mostlyCloudyClouds.GetComponent <Renderer> ().enabled = false;
			butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
			butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
			if (butterfliesFade <= 0) {
				butterfliesFade = 0;
			}

			if (windyLeavesFade <= 0) {
				windyLeavesFade = 0;
			}
			if (snowMistFog.GetComponent <ParticleEmitter> () == null) {
				Debug.LogError("Missing snowmist from " + snowMistFog.name);
			}
			snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
			snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
			rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
			rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
			mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
			mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
			windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
			windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalDensity += -0.0005f * Time.deltaTime;
			fogScript.startDistance += 5f * Time.deltaTime;
			if (fogScript.globalDensity <= 0) {
				fogScript.globalDensity = 0;
			}
			if (fogScript.startDistance >= 300) {
				fogScript.startDistance = 300;
			}
			if (mrCurrentSnowIntensity <= 0) {
				mrCurrentSnowIntensity = 0;
			}
			if (minSnowFogIntensity <= 0) {
				minSnowFogIntensity = 0;
			}
			rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
			windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			GetComponent <UniStormThunder_C> ().enabled = false;
			if (minRainIntensity <= 0) {
				// With the rain gone, the wind zone rests at Y = 1 and stays active, unlike in the
				// partly cloudy branches, which deactivate it.
				minRainIntensity = 0;
				windZone.transform.rotation = Quaternion.AngleAxis(0, Vector3.up);
				if (windZone.transform.eulerAngles.y <= 0) {
					windZone.transform.eulerAngles = new Vector3 (0, 1f, 0);
				}
			}
			if (minRainIntensity >= 1) {
				windZone.transform.Rotate(-Vector3.up * Time.deltaTime * 5f);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 1f, 0);
				}
			}
			if (minFogIntensity <= 0) {
				minFogIntensity = 0;
			}
			if (fadeStormClouds <= 0) {
				fadeStormClouds = 0;
			}
			if (stormClouds <= 0) {
				stormClouds = 0;
			}
			if (fade <= 0) {
				fade = 0;
			}
			if (time <= 0) {
				time = 0;
			}
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunShaftIntensity += 0.005f;
			if (sunShaftScript.sunShaftIntensity >= 2) {
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 2;
				mSunLight.enabled = true;
				RenderSettings.fogDensity += 0.00012f * Time.deltaTime;
				if (RenderSettings.fogDensity >= fogDensity) {
					RenderSettings.fogDensity = fogDensity;
				}
			}
			if (dayLength >= 0 && dayLength <= 15) {
				fade = 0;
			}
		}
		//Clear Day 2
		if (weatherForecaster == 8) {

			// Clear 2 matches Clear 1 but shows highClouds2 instead of highClouds1.
			fade += -Time.deltaTime * 0.04f;
			fade2 += -Time.deltaTime * 0.01f;
			butterfliesFade += -0.04f;
			windyLeavesFade += -0.04f;
			fadeStormClouds += -Time.deltaTime * 0.04f;
			windControl += Time.deltaTime * 0.01f;
			time += -Time.deltaTime * 0.14f;
			sunShaftFade += Time.deltaTime * 0.14f;
			sunIntensity += 0.005f;
			mSunLight.enabled = true;
			minRainIntensity += -1;
			minFogIntensity += -0.04f;
			minSnowFogIntensity += -0.024f;
			mrCurrentSnowIntensity += -0.9f;
			GetComponent <Light>().enabled = false;
			stormClouds += -Time.deltaTime * 0.011f;
			clearClouds += Time.deltaTime * 1f;
			overrideFog = false;
			dynamicSnowFade += -Time.deltaTime * 0.0095f;
			heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
			if (fade2 <= 0f) {
				fade2 = 0f;
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 2;
			}
			if (dynamicSnowFade <= 0.25) {
				dynamicSnowFade = 0.25f;
			}
			lightClouds1.GetComponent <Renderer> ().enabled = false;
			lightClouds2.GetComponent <Renderer> ().enabled = false;
			lightClouds3.GetComponent <Renderer> ().enabled = false;
			lightClouds5.GetComponent <Renderer> ().enabled = false;
			lightClouds4.GetComponent <Renderer> ().enabled = false;
			highClouds1.GetComponent <Renderer> ().enabled = false;
			highClouds2.GetComponent <Renderer> ().enabled = true;
			mostlyCloudyClouds.GetComponent <Renderer> ().enabled = false;
			butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
			butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
			if (butterfliesFade <= 0) {
				butterfliesFade = 0;
			}
			if (windyLeavesFade <= 0) {
				windyLeavesFade = 0;
			}
			snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
			snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
			rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
			rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
			mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
			mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
			windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
			windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalDensity += -0.0005f * Time.deltaTime;
			fogScript.startDistance += 5f * Time.deltaTime;
			if (fogScript.globalDensity <= 0) {
				fogScript.globalDensity = 0;
			}
			if (fogScript.startDistance >= 300) {
				fogScript.startDistance = 300;
			}
			if (mrCurrentSnowIntensity <= 0) {
				mrCurrentSnowIntensity = 0;
			}
			if (minSnowFogIntensity <= 0) {
				minSnowFogIntensity = 0;
			}
			rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
			windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			GetComponent <UniStormThunder_C> ().enabled = false;
			if (minRainIntensity <= 0) {
				minRainIntensity = 0;
				windZone.transform.rotation = Quaternion.AngleAxis(0, Vector3.up);
				if (windZone.transform.eulerAngles.y <= 0) {
					windZone.transform.eulerAngles = new Vector3 (0, 1f, 0);
				}
			}
			if (minRainIntensity >= 1) {
				windZone.transform.Rotate(-Vector3.up * Time.deltaTime * 5f);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
				}
			}
			if (minFogIntensity <= 0) {
				minFogIntensity = 0;
			}
			if (fadeStormClouds <= 0) {
				fadeStormClouds = 0;
			}
			if (stormClouds <= 0) {
				stormClouds = 0;
			}
			if (fade <= 0) {
				fade = 0;
			}
			if (time <= 0) {
				time = 0;
			}
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunShaftIntensity += 0.005f;
			if (sunShaftScript.sunShaftIntensity >= 2) {
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 2;
				mSunLight.enabled = true;
				RenderSettings.fogDensity += 0.00012f * Time.deltaTime;
				if (RenderSettings.fogDensity >= fogDensity) {
					RenderSettings.fogDensity = fogDensity;
				}
			}
			if (dayLength >= 0 && dayLength <= 15) {
				fade = 0;
			}
		}
		//Mostly Cloudy
		if (weatherForecaster == 11) {
			
			// Mostly cloudy: the random pickers never yield 11; code "001" selects it. It shows
			// lightClouds2 plus mostlyCloudyClouds while the heavy clouds clear.
			fade += -Time.deltaTime * 0.04f;
			fade2 += -Time.deltaTime * 0.01f;
			butterfliesFade += -0.04f;
			windyLeavesFade += -0.04f;
			fadeStormClouds += -Time.deltaTime * 0.04f;
			windControl += -Time.deltaTime * 1f;
			time += -Time.deltaTime * 0.14f;
			sunShaftFade += Time.deltaTime * 0.14f;
			minRainIntensity += -1;
			minFogIntensity += -0.04f;
			minSnowFogIntensity += -0.024f;
			mrCurrentSnowIntensity += -0.9f;
			stormClouds += -Time.deltaTime * 0.011f;
			GetComponent <Light>().enabled = false;
			sunIntensity += 0.005f;
			mSunLight.enabled = true;
			dynamicSnowFade += -Time.deltaTime * 0.0095f;
			overrideFog = false;
			heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
			if (fade2 <= 0f) {
				fade2 = 0f;
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 2;
			}
			
			lightClouds1.GetComponent <Renderer> ().enabled = false;
			lightClouds2.GetComponent <Renderer> ().enabled = true;
			lightClouds3.GetComponent <Renderer> ().enabled = false;
			lightClouds4.GetComponent <Renderer> ().enabled = false;
			lightClouds5.GetComponent <Renderer> ().enabled = false;
			highClouds1.GetComponent <Renderer> ().enabled = false;
			highClouds2.GetComponent <Renderer> ().enabled = false;
			mostlyCloudyClouds.GetComponent <Renderer> ().enabled = true;
			butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
			butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
			if (butterfliesFade <= 0) {
				butterfliesFade = 0;
			}
			if (windyLeavesFade <= 0) {
				windyLeavesFade = 0;
			}
			snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
			snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
			rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
			rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
			mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
			mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
			windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
			windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalDensity += -0.0005f * Time.deltaTime;
			fogScript.startDistance += 5f * Time.deltaTime;
			if (dynamicSnowFade <= 0.25) {
				dynamicSnowFade = 0.25f;
			}
			
			if (fogScript.globalDensity <= 0) {
				fogScript.globalDensity = 0;
			}
			if (fogScript.startDistance >= 300) {
				fogScript.startDistance = 300;
			}
			if (mrCurrentSnowIntensity <= 0) {
				mrCurrentSnowIntensity = 0;
			}
			if (minSnowFogIntensity <= 0) {
				minSnowFogIntensity = 0;
			}
			rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
			windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			GetComponent <UniStormThunder_C> ().enabled = false;
			if (stormClouds <= 0) {
				stormClouds = 0;
			}
			if (minRainIntensity <= 0) {
				minRainIntensity = 0;
				windZone.transform.rotation = Quaternion.AngleAxis(0, Vector3.up);
				windZone.gameObject.SetActive (false);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
					windZone.gameObject.SetActive (false);
				}
			}
			if (minRainIntensity >= 1) {
				windZone.transform.Rotate(-Vector3.up * Time.deltaTime * 12f);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
				}
			}
			if (minFogIntensity <= 0) {
				minFogIntensity = 0;
			}
			if (fade <= 0) {
				fade = 0;
			}
			
			if (fadeStormClouds <= 0) {
				fadeStormClouds = 0;
			}
			if (time <= 0) {
				time = 0;
			}
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunShaftIntensity += 0.005f;
			if (sunShaftScript.sunShaftIntensity >= 2) {
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 2;
				mSunLight.enabled = true;
				RenderSettings.fogDensity += 0.00012f * Time.deltaTime;
				if (RenderSettings.fogDensity >= fogDensity) {
					RenderSettings.fogDensity = fogDensity;
				}
			}
			if (dayLength >= 0 && dayLength <= 15) {
				fade = 0;
			}
		}
		//Cloudy
		if (weatherForecaster == 9) {
			// Cloudy: heavy clouds fade in to full while fade2 is capped at 0.25, and the shafts
			// fade out. The light and high cloud layers are left as the previous weather set them.
			windControl += Time.deltaTime * 0.01f;
			fade += Time.deltaTime * 0.04f;
			fade2 += Time.deltaTime * 0.04f;
			butterfliesFade += -0.04f;
			windyLeavesFade += -0.04f;
			fadeStormClouds += -Time.deltaTime * 0.04f;
			time += -Time.deltaTime * 0.14f;
			sunIntensity += -0.005f;
			sunShaftFade += -Time.deltaTime * 0.14f;
			minRainIntensity += -1;
			minFogIntensity += -0.04f;
			minSnowFogIntensity += -0.024f;
			mrCurrentSnowIntensity += -0.9f;
			stormClouds += -Time.deltaTime * 0.011f;
			GetComponent <Light>().enabled = false;
			overrideFog = false;
			dynamicSnowFade += -Time.deltaTime * 0.0095f;
			heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
			if (fade2 >= 0.25) {
				fade2 = 0.25f;
			}
			if (dynamicSnowFade <= 0.25) {
				dynamicSnowFade = 0.25f;
			}
			butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
			butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
			if (butterfliesFade <= 0) {
				butterfliesFade = 0;
			}
			if (windyLeavesFade <= 0) {
				windyLeavesFade = 0;
			}
			snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
			snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
			rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
			rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
			mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
			mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
			windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
			windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
			fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
			fogScript.globalDensity += -0.0005f * Time.deltaTime;
			fogScript.startDistance += 5f * Time.deltaTime;
			// Scene fog thins at 0.00012 per second to 0.0005 while GlobalFog clears to 0 density
			// and a start distance of 300.
			RenderSettings.fogDensity += -0.00012f * Time.deltaTime;
			if (RenderSettings.fogDensity <= 0.0005) {
				RenderSettings.fogDensity = 0.0005f;
			}
			if (fogScript.globalDensity <= 0) {
				fogScript.globalDensity = 0;
			}
			if (fogScript.startDistance >= 300) {
				fogScript.startDistance = 300;
			}
			if (mrCurrentSnowIntensity <= 0) {
				mrCurrentSnowIntensity = 0;
			}
			if (minSnowFogIntensity <= 0) {
				minSnowFogIntensity = 0;
			}
			rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
			windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			GetComponent <UniStormThunder_C> ().enabled = false;
			if (minRainIntensity <= 0) {
				minRainIntensity = 0;
				windZone.transform.rotation = Quaternion.AngleAxis(0, Vector3.up);
				if (windZone.transform.eulerAngles.y <= 0) {
					windZone.transform.eulerAngles = new Vector3 (0, 1f, 0);
				}
			}
			if (minRainIntensity >= 1) {
				windZone.transform.Rotate(-Vector3.up * Time.deltaTime * 5f);
				if (windZone.transform.eulerAngles.y <= 1) {
					windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
				}
			}
			if (minFogIntensity <= 0) {
				minFogIntensity = 0;
				mSunLight.enabled = true;
			}
			if (fadeStormClouds <= 0) {
				fadeStormClouds = 0;
			}
			if (stormClouds <= 0) {
				stormClouds = 0;
			}
			if (fade >= 1) {
				fade = 1;
			}
			if (time <= 0) {
				time = 0;
			}
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunShaftIntensity += -0.005f;
			if (sunShaftScript.sunShaftIntensity <= 0.1) {
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 0;
			}
			if (dayLength >= 0 && dayLength <= 15) {
				fade = 1;
			}
		}
		//Maple Tree Leaves
		if (weatherForecaster == 10) {
			// Butterflies run only in months 5 to 7; in any other month weather 10 runs nothing
			// and all ramps stay where they are.
			if (monthCounter >= 5 && monthCounter <= 7) {
				fade += -Time.deltaTime * 0.04f;
				fade2 += -Time.deltaTime * 0.01f;
				fadeStormClouds += -Time.deltaTime * 0.04f;
				windControl += -Time.deltaTime * 1f;
				time += -Time.deltaTime * 0.14f;
				sunShaftFade += Time.deltaTime * 0.14f;
				minRainIntensity += -1;
				minFogIntensity += -0.04f;
				minSnowFogIntensity += -0.024f;
				mrCurrentSnowIntensity += -0.9f;
				// Butterflies rise 0.04 per frame and reach the cap of 3 after 75 frames.
				butterfliesFade += 0.04f;
				windyLeavesFade += -0.04f;
				clearClouds += - Time.deltaTime * 1f;
				stormClouds += -Time.deltaTime * 0.011f;
				GetComponent <Light>().enabled = false;
				sunIntensity += 0.005f;
				mSunLight.enabled = true;
				dynamicSnowFade += -Time.deltaTime * 0.0095f;
				overrideFog = false;
				heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
				heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
				heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
				if (fade2 <= 0f) {
					fade2 = 0f;
				}
				
				lightClouds1.GetComponent <Renderer> ().enabled = false;
				lightClouds2.GetComponent <Renderer> ().enabled = false;
				lightClouds3.GetComponent <Renderer> ().enabled = false;
				lightClouds4.GetComponent <Renderer> ().enabled = false;
				lightClouds5.GetComponent <Renderer> ().enabled = true;
				highClouds1.GetComponent <Renderer> ().enabled = false;
				highClouds2.GetComponent <Renderer> ().enabled = false;
				mostlyCloudyClouds.GetComponent <Renderer> ().enabled = false;
				butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
				butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
				if (butterfliesFade >= 3) {
					butterfliesFade = 3;
				}
				
				if (windyLeavesFade <= 0) {
					windyLeavesFade = 0;
				}
				snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
				snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
				rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
				rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
				mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
				mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
				windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
				windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
				fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
				fogScript.globalDensity += -0.0005f * Time.deltaTime;
				fogScript.startDistance += 5f * Time.deltaTime;
				if (dynamicSnowFade <= 0.25) {
					dynamicSnowFade = 0.25f;
				}
				
				if (fogScript.globalDensity <= 0) {
					fogScript.globalDensity = 0;
				}
				if (fogScript.startDistance >= 300) {
					fogScript.startDistance = 300;
				}
				if (mrCurrentSnowIntensity <= 0) {
					mrCurrentSnowIntensity = 0;
				}
				if (minSnowFogIntensity <= 0) {
					minSnowFogIntensity = 0;
				}
				rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
				windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
				windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
				GetComponent <UniStormThunder_C> ().enabled = false;
				if (stormClouds <= 0) {
					stormClouds = 0;
				}
				if (minRainIntensity <= 0) {
					minRainIntensity = 0;
					windZone.transform.rotation = Quaternion.AngleAxis(0, Vector3.up);
					windZone.gameObject.SetActive (false);
					if (windZone.transform.eulerAngles.y <= 1) {
						windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
						windZone.gameObject.SetActive (false);
					}
				}
				if (minRainIntensity >= 1) {
					windZone.transform.Rotate(-Vector3.up * Time.deltaTime * 12f);
					if (windZone.transform.eulerAngles.y <= 1) {
						windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
					}
				}
				if (minFogIntensity <= 0) {
					minFogIntensity = 0;
				}
				if (fade <= 0) {
					fade = 0;
				}
				
				if (fadeStormClouds <= 0) {
					fadeStormClouds = 0;
				}
				if (time <= 0) {
					time = 0;
				}
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity += 0.005f;
				if (sunShaftScript.sunShaftIntensity >= 2) {
					sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
					sunShaftScript.sunShaftIntensity = 2;
					mSunLight.enabled = true;
					RenderSettings.fogDensity += 0.00012f * Time.deltaTime;
					if (RenderSettings.fogDensity >= fogDensity) {
						RenderSettings.fogDensity = fogDensity;
					}
				}
				if (dayLength >= 0 && dayLength <= 15) {
					fade = 0;
				}
			}
		}
		//Heavy Rain
		if (weatherForecaster == 12 && temperature >= 33) {
			// Heavy rain runs only at 33 degrees or warmer. It has the same build-up as the warm
			// storm (rain to maxStormRainIntensity, mist to 15, thick GlobalFog) but keeps thunder
			// off.
			fade += Time.deltaTime * 0.04f;
			fade2 += Time.deltaTime * 0.04f;
			butterfliesFade += -0.04f;
			windyLeavesFade += -0.04f;
			fadeHorizonController += Time.deltaTime * 0.04f;
			fadeStormClouds += Time.deltaTime * 0.04f;
			time += Time.deltaTime * 0.0014f;
			windControlUp += 1f;
			sunShaftFade += -Time.deltaTime * 0.14f;
			minRainIntensity += RainChangeSpeed;
			minFogIntensity += 0.008f;
			minSnowFogIntensity += -0.024f;
			mrCurrentSnowIntensity += -0.9f;
			stormClouds += Time.deltaTime * 0.011f;
			
			sunIntensity += -0.005f;
			dynamicSnowFade += -Time.deltaTime * 0.0095f;
			if (minRainIntensity >= 1) {
				windZone.transform.Rotate (Vector3.up * Time.deltaTime * 3f);
				windZone.gameObject.SetActive (true);
			}
			if (windZone.transform.eulerAngles.y >= 180) {
				windZone.transform.eulerAngles = new Vector3 (0, 180, 0);
			}
			heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
			heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
			heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
			if (fade2 >= 0.25) {
				fade2 = 0.25f;
			}
			butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
			butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
			if (butterfliesFade <= 0) {
				butterfliesFade = 0;
			}
			if (windyLeavesFade <= 0) {
				windyLeavesFade = 0;
			}
			if (dynamicSnowFade <= 0.25) {
				dynamicSnowFade = 0.25f;
			}
			snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
			snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
			rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
			rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
			mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
			mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
			windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
			windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
			RenderSettings.fogDensity += -0.00012f * Time.deltaTime;
			if (RenderSettings.fogDensity <= 0.0006) {
				RenderSettings.fogDensity = 0.0006f;
				fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
				fogScript.globalDensity += 0.0008f * Time.deltaTime;
				fogScript.startDistance += -5f * Time.deltaTime;
				if (fogScript.startDistance <= 30) {
					fogScript.startDistance = 30;
					fogScript.globalDensity += -0.0005f * Time.deltaTime;
				}
				if (!overrideFog) {
					fogScript.globalDensity += 0.0005f * Time.deltaTime;
					if (fogScript.globalDensity >= 0.0038) {
						fogScript.globalDensity = 0.0038f;
					}
				}
			}
			if (overrideFog) {
				fogScript.globalDensity += -0.001f * Time.deltaTime;
				if (fogScript.globalDensity <= 0.0038) {
					fogScript.globalDensity = 0.0038f;
				}
			}
			if (mrCurrentSnowIntensity <= 0) {
				mrCurrentSnowIntensity = 0;
			}
			if (minSnowFogIntensity <= 0) {
				minSnowFogIntensity = 0;
			}
			rainSound.GetComponent <AudioSource>().volume += Time.deltaTime * 0.01f;
			windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
			windSound.GetComponent <AudioSource>().volume += (Time.deltaTime * 0.01f);
			GetComponent <UniStormThunder_C> ().enabled = false;
			if (minRainIntensity >= maxStormRainIntensity) {
				minRainIntensity = maxStormRainIntensity;
			}
			if (minFogIntensity >= maxStormMistCloudsIntensity) {
				minFogIntensity = maxStormMistCloudsIntensity;
			}
			if (stormClouds >= 0.55) {
				stormClouds = 0.55f;
			}
			if (fade2 >= 0.25) {
				fade2 = 0.25f;
			}
			if (fade >= 1) {
				fade = 1;
			}
			if (fadeStormClouds >= 1) {
				fadeStormClouds = 1;
			}
			sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
			sunShaftScript.sunShaftIntensity += -0.005f;
			if (sunShaftScript.sunShaftIntensity <= 0.1) {
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity = 0;
			}
			if (time >= 1) {
				time = 1;
			}
			if (dayLength >= 0 && dayLength <= 15) {
				fade = 1;
			}
		}
		//Fall Leaves
		if (weatherForecaster == 13) {
			// Fall leaves run only in months 8 to 10. Leaves rise 0.04 per frame to 6 (150 frames)
			// under lightClouds1, lightClouds2 and highClouds1.
			if (monthCounter >= 8 && monthCounter <= 10) {
				fade += -Time.deltaTime * 0.04f;
				fade2 += -Time.deltaTime * 0.01f;
				butterfliesFade += -0.04f;
				windyLeavesFade += 0.04f;
				fadeStormClouds += -Time.deltaTime * 0.04f;
				windControl += -Time.deltaTime * 1f;
				time += -Time.deltaTime * 0.14f;
				sunShaftFade += Time.deltaTime * 0.14f;
				minRainIntensity += -1;
				minFogIntensity += -0.04f;
				minSnowFogIntensity += -0.024f;
				mrCurrentSnowIntensity += -0.9f;
				stormClouds += -Time.deltaTime * 0.011f;
				GetComponent <Light>().enabled = false;
				sunIntensity += 0.005f;
				mSunLight.enabled = true;
				dynamicSnowFade += -Time.deltaTime * 0.0095f;
				overrideFog = false;
				heavyClouds.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade);
				heavyCloudsLayer1.GetComponent <Renderer> ().material.color = new Color (0f, 0f, 0f, fade2);
				heavyCloudsLayerLight.GetComponent <Renderer> ().material.color = new Color (0.5f, 0.5f, 0.5f, fade2);
				if (fade2 <= 0f) {
					fade2 = 0f;
					sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
					sunShaftScript.sunShaftIntensity = 2;
				}
				
				lightClouds1.GetComponent <Renderer> ().enabled = true;
				lightClouds2.GetComponent <Renderer> ().enabled = true;
				lightClouds3.GetComponent <Renderer> ().enabled = false;
				lightClouds4.GetComponent <Renderer> ().enabled = false;
				lightClouds5.GetComponent <Renderer> ().enabled = false;
				highClouds1.GetComponent <Renderer> ().enabled = true;
				highClouds2.GetComponent <Renderer> ().enabled = false;
				mostlyCloudyClouds.GetComponent <Renderer> ().enabled = false;
				butterflies.GetComponent <ParticleEmitter> ().minEmission = butterfliesFade;
				butterflies.GetComponent <ParticleEmitter> ().maxEmission = butterfliesFade;
				if (windyLeavesFade >= 6) {
					windyLeavesFade = 6;
				}
				snowMistFog.GetComponent <ParticleEmitter> ().minEmission = minSnowFogIntensity;
				snowMistFog.GetComponent <ParticleEmitter> ().maxEmission = minSnowFogIntensity;
				rain.GetComponent <ParticleEmitter> ().minEmission = minRainIntensity;
				rain.GetComponent <ParticleEmitter> ().maxEmission = minRainIntensity;
				mistFog.GetComponent <ParticleEmitter> ().minEmission = minFogIntensity;
				mistFog.GetComponent <ParticleEmitter> ().maxEmission = minFogIntensity;
				windyLeaves.GetComponent <ParticleEmitter> ().minEmission = windyLeavesFade;
				windyLeaves.GetComponent <ParticleEmitter> ().maxEmission = windyLeavesFade;
				if (butterfliesFade <= 0) {
					butterfliesFade = 0;
				}
				fogScript = cameraThing.GetComponent <Camera> ().GetComponent <GlobalFog> ();
				fogScript.globalDensity += -0.0005f * Time.deltaTime;
				fogScript.startDistance += 5f * Time.deltaTime;
				if (dynamicSnowFade <= 0.25) {
					dynamicSnowFade = 0.25f;
				}
				
				if (fogScript.globalDensity <= 0) {
					fogScript.globalDensity = 0;
				}
				if (fogScript.startDistance >= 300) {
					fogScript.startDistance = 300;
				}
				if (mrCurrentSnowIntensity <= 0) {
					mrCurrentSnowIntensity = 0;
				}
				if (minSnowFogIntensity <= 0) {
					minSnowFogIntensity = 0;
				}
				rainSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.07f;
				windSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
				windSnowSound.GetComponent <AudioSource>().volume += -Time.deltaTime * 0.04f;
				GetComponent <UniStormThunder_C> ().enabled = false;
				if (stormClouds <= 0) {
					stormClouds = 0;
				}
				if (minRainIntensity <= 0) {
					minRainIntensity = 0;
					windZone.transform.rotation = Quaternion.AngleAxis(0, Vector3.up);
					windZone.gameObject.SetActive (false);
					if (windZone.transform.eulerAngles.y <= 1) {
						windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
						windZone.gameObject.SetActive (false);
					}
				}
				if (minRainIntensity >= 1) {
					windZone.transform.Rotate(-Vector3.up * Time.deltaTime * 12f);
					if (windZone.transform.eulerAngles.y <= 1) {
						windZone.transform.eulerAngles = new Vector3 (0, 0, 0);
					}
				}
				if (minFogIntensity <= 0) {
					minFogIntensity = 0;
				}
				if (fade <= 0) {
					fade = 0;
				}
				
				if (fadeStormClouds <= 0) {
					fadeStormClouds = 0;
				}
				if (time <= 0) {
					time = 0;
				}
				sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
				sunShaftScript.sunShaftIntensity += 0.005f;
				if (sunShaftScript.sunShaftIntensity >= 2) {
					sunShaftScript = cameraThing.GetComponent <Camera> ().GetComponent <SunShafts> ();
					sunShaftScript.sunShaftIntensity = 2;
					mSunLight.enabled = true;
					RenderSettings.fogDensity += 0.00012f * Time.deltaTime;
					if (RenderSettings.fogDensity >= fogDensity) {
						RenderSettings.fogDensity = fogDensity;
					}
				}
				if (dayLength >= 0 && dayLength <= 15) {
					fade = 0;
				}
			}
		}
		if (snow_particles.GetComponent <ParticleSystem> () == null) {
			Debug.LogError("Missing snow from " + snow_particles.name);
		}
		// Runs after every branch, so snow emission follows mrCurrentSnowIntensity even in
		// weathers that only drain it.
		snow_particles.GetComponent <ParticleSystem> ().emissionRate = mrCurrentSnowIntensity;
	}

	
	/// <summary>
	/// Can be called several times per frame, once per GUI event. The slider writes
	/// currentTimeOfDay directly, even while timeStopped is set.
	/// </summary>
	void OnGUI ()
	{
		if (timeScrollBar) {
			currentTimeOfDay = GUI.HorizontalSlider (new Rect (25, 25, 200, 30), currentTimeOfDay, 0.0F, 1.0F);
		}
		if (commandPromptActive) {
			// The box takes at most 10 characters; pressing Change compares the whole text against
			// the weather codes.
			stringToEdit = GUI.TextField (new Rect (10, 430, 40, 20), stringToEdit, 10);
			if (GUI.Button (new Rect (10, 450, 60, 40), "Change")) {
				weatherCommandPrompt ();
			}
		}
	}

	void FixedUpdate() {
	}
	/// <summary>
	/// Each code is an exact string match, so "1" or " 01" matches nothing and leaves the weather
	/// unchanged. A forced weather still obeys its branch conditions: 2 and 3 choose snow or rain
	/// by temperature, 10 runs only in months 5–7, 12 only at 33 degrees or above, and 13 only in
	/// months 8–10. Unless staticWeather is set, the random roll or the day counters can replace it
	/// later.
	/// </summary>
	void weatherCommandPrompt() {
		if (stringToEdit == foggy) {
			weatherForecaster = 1;
			print ("Weather Forced: Foggy");
		}
		if (stringToEdit == lightRain_lightSnow) {
			weatherForecaster = 2;
			print ("Weather Forced: Light Rain/Light Snow (Winter Only)");
		}
		if (stringToEdit == rainStorm_snowStorm) {
			weatherForecaster = 3;
			print ("Weather Forced: Tunder Storm/Snow Storm (Winter Only)");
		}
		if (stringToEdit == partlyCloudy1) {
			weatherForecaster = 4;
			print ("Weather Forced: Partly Cloudy 1");
		}
		if (stringToEdit == partlyCloudy2) {
			weatherForecaster = 5;
			print ("Weather Forced: Partly Cloudy 2");
		}
		if (stringToEdit == partlyCloudy3) {
			weatherForecaster = 6;
			print ("Weather Forced: Partly Cloudy 3");
		}
		if (stringToEdit == clear1) {
			weatherForecaster = 7;
			print ("Weather Forced: Clear 1");
		}
		if (stringToEdit == clear2) {
			weatherForecaster = 8;
			print ("Weather Forced: Clear 2");
		}
		if (stringToEdit == cloudy) {
			weatherForecaster = 9;
			print ("Weather Forced: Cloudy");
		}
		// "004" maps to weather 10 and "001" to 11, so the code order does not follow the weather
		// numbers.
		if (stringToEdit == butterfliesSummer) {
			weatherForecaster = 10;
			print ("Weather Forced: Butterflies (Summer Only)");
		}
		if (stringToEdit == mostlyCloudy) {
			weatherForecaster = 11;
			print ("Weather Forced: Mostly Cloudy");
		}
		if (stringToEdit == heavyRain) {
			weatherForecaster = 12;
			print ("Weather Forced: Heavy Rain (No Thunder)");
		}
		if (stringToEdit == fallLeaves) {
			weatherForecaster = 13;
			print ("Weather Forced: Falling Fall Leaves (Fall Only)");
		}
	}
}
