/*
 * Lets the weather staff choose and drive the weather. Update only records scroll-wheel or
 * page-key input. While the staff is the active weapon, FixedUpdate turns that input into a step
 * through the weather list, pushes settings into the shared UniStorm instance, and handles fire
 * buttons for the glow, time of day and meteors. When the staff is put away, day/night is restored
 * once. The chosen weather lives in a static field, and the component publishes itself through a
 * static instance.
 */
using System;
using UnityEngine;

public class WeatherControlScript : MonoBehaviour
{
	/// <summary>
	/// Order matters: scrolling steps through these by value, and eNumWeathers marks the wrap
	/// point, so it must stay last.
	/// </summary>
	public enum eWeatherType
	{
		eSun,
		eLightning,
		eSnow,
		eRain,
		eDayNight,
		eMeteor,
		eNumWeathers
	}

	public ParticleSystem LightningParticles;

	public ParticleSystem RainParticles;

	public ParticleSystem SnowParticles;

	public ParticleSystem SunParticles;

	public GameObject StaffMeteorMeteor;

	public GameObject SunMoonPivotObject;

	public GameObject StormGlowObject;

	public GameObject MeteorObject;

	/// <summary>
	/// Static, so the chosen weather can be read without a reference to this component.
	/// </summary>
	public static eWeatherType meCurrentWeather;

	private bool mbActive;

	/// <summary>
	/// Seconds left before another meteor may be spawned; it counts down each step only while
	/// eMeteor is chosen.
	/// </summary>
	private float mrMeteorDebounce;

	public static WeatherControlScript instance;

	/// <summary>
	/// Counts physics steps; snow uses it to emit on every tenth step.
	/// </summary>
	private int mnUpdates;

	/// <summary>
	/// A scroll or page key seen by Update, kept until the next physics step takes it, so that it
	/// is taken once however many steps a frame runs, and not lost in a frame that runs none.
	/// </summary>
	private bool mbScrollDown;

	private bool mbScrollUp;

	private void Start()
	{
		meCurrentWeather = eWeatherType.eDayNight;
		SunMoonPivotObject.SetActive(false);
		// Found by name in the scene, then hidden and used only as the template for the meteors
		// cloned below.
		MeteorObject = GameObject.Find("Meteorite");
		MeteorObject.SetActive(false);
		StaffMeteorMeteor.SetActive(false);
		instance = this;
		Achievements.instance.UnlockAchievement(Achievements.eAchievements.eControlWeather, false);
	}

	private void OnEnable()
	{
	}

	private void Awake()
	{
	}

	private void Update()
	{
		// A negative wheel axis or PageDown means down, which moves to the previous weather in
		// FixedUpdate.
		if (Input.GetKeyDown(KeyCode.PageDown) || Input.GetAxis("Mouse ScrollWheel") < 0f)
		{
			mbScrollDown = true;
		}
		if (Input.GetKeyDown(KeyCode.PageUp) || Input.GetAxis("Mouse ScrollWheel") > 0f)
		{
			mbScrollUp = true;
		}
	}

	private void FixedUpdate()
	{
		mnUpdates++;
		// Leaving the staff restores day/night and its models once, on the first step after the
		// switch, not on every step.
		if (WeaponSelectScript.meActiveWeapon != eWeaponType.eWeatherStaff)
		{
			// A scroll made while the staff is away, or the one that put it away, is not kept for its
			// return.
			mbScrollDown = mbScrollUp = false;
			if (mbActive)
			{
				mbActive = false;
				meCurrentWeather = eWeatherType.eDayNight;
				SunMoonPivotObject.SetActive(true);
				StaffMeteorMeteor.SetActive(false);
			}
			return;
		}
		bool bGlowing = false;
		// Set so that the first step after the staff is put away knows to restore day/night.
		mbActive = true;
		eWeatherType eNewWeather = meCurrentWeather;
		if (mbScrollDown)
		{
			mbScrollDown = false;
			// With left Shift or left Control held, the scroll is consumed but does not change the
			// weather.
			if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.LeftControl))
			{
				eNewWeather--;
				if (NetworkManager.mbClientRunning && eNewWeather == eWeatherType.eMeteor)
				{
					eNewWeather--;
				}
			}
		}
		if (mbScrollUp)
		{
			mbScrollUp = false;
			if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.LeftControl))
			{
				eNewWeather++;
				// On a network client, eDayNight (4) up lands on eMeteor (5) and steps once more
				// to eNumWeathers (6), which wraps to eSun below.
				if (NetworkManager.mbClientRunning && eNewWeather == eWeatherType.eMeteor)
				{
					eNewWeather++;
				}
			}
		}
		// eMeteor (5) up gives 6, which becomes eSun (0).
		if (eNewWeather >= eWeatherType.eNumWeathers)
		{
			eNewWeather = eWeatherType.eSun;
		}
		// Scrolling down from eSun wraps to eMeteor, or to eDayNight on a network client, which
		// never picks meteors.
		if (eNewWeather < 0)
		{
			eNewWeather = eWeatherType.eMeteor;
			if (NetworkManager.mbClientRunning)
			{
				eNewWeather = eWeatherType.eDayNight;
			}
		}
		// A change only applies settings on this step; the temperature and month easing and the
		// fire effects run only on steps where the weather stays the same.
		if (eNewWeather != meCurrentWeather)
		{
			meCurrentWeather = eNewWeather;
			if (meCurrentWeather == eWeatherType.eSun)
			{
				// Each weather writes its own forecaster value to UniStorm; eDayNight and eMeteor
				// leave it as it was.
				UniStormWeatherSystem_C.instance.weatherForecaster = 7f;
			}
			if (meCurrentWeather == eWeatherType.eSun)
			{
				UniStormWeatherSystem_C.instance.weatherForecaster = 7f;
			}
			if (meCurrentWeather == eWeatherType.eSun)
			{
				UniStormWeatherSystem_C.instance.weatherForecaster = 7f;
			}
			if (meCurrentWeather == eWeatherType.eSnow)
			{
				UniStormWeatherSystem_C.instance.weatherForecaster = 2f;
			}
			if (meCurrentWeather == eWeatherType.eRain)
			{
				UniStormWeatherSystem_C.instance.weatherForecaster = 12f;
			}
			if (meCurrentWeather == eWeatherType.eLightning)
			{
				UniStormWeatherSystem_C.instance.weatherForecaster = 3f;
			}
			// Only eDayNight shows the sun and moon pivot, and only eMeteor shows the staff
			// meteor.
			if (meCurrentWeather == eWeatherType.eDayNight)
			{
				SunMoonPivotObject.SetActive(true);
			}
			else
			{
				SunMoonPivotObject.SetActive(false);
			}
			if (meCurrentWeather == eWeatherType.eMeteor)
			{
				StaffMeteorMeteor.SetActive(true);
			}
			else
			{
				StaffMeteorMeteor.SetActive(false);
			}
			Debug.Log("New Weather : " + meCurrentWeather.ToString());
		}
		else
		{
			// Other weathers target 25; sun, lightning and rain raise the target.
			float rTargetTemperature = 25f;
			if (meCurrentWeather == eWeatherType.eSun)
			{
				rTargetTemperature = 100f;
			}
			if (meCurrentWeather == eWeatherType.eLightning)
			{
				rTargetTemperature = 50f;
			}
			if (meCurrentWeather == eWeatherType.eRain)
			{
				rTargetTemperature = 50f;
			}
			if (Input.GetButton("Fire1"))
			{
				if (meCurrentWeather == eWeatherType.eSnow)
				{
					UniStormWeatherSystem_C.instance.weatherForecaster = 3f;
				}
				if (meCurrentWeather == eWeatherType.eLightning)
				{
					UniStormThunder_C.instance.lightningStrikeOdds = 1.1f;
				}
				bGlowing = true;
			}
			// Eases temperature toward the target by deltaTime times the gap; with a 0.02 s step
			// and temperature 25 heading to 100, it rises by 1.5.
			UniStormWeatherSystem_C.instance.temperature += (rTargetTemperature - UniStormWeatherSystem_C.instance.temperature) * Time.deltaTime;
			float rTargetMonth = 6f;
			if (meCurrentWeather == eWeatherType.eSnow)
			{
				rTargetMonth = 11f;
			}
			// Eases the month by a twenty-fifth of the gap per step, independent of deltaTime:
			// going from 6 toward 11, the first step adds 0.2.
			UniStormWeatherSystem_C.instance.monthCounter += (rTargetMonth - UniStormWeatherSystem_C.instance.monthCounter) / 25f;
		}
		// Right Control advances time of day in any weather, wrapping past 1 so the value stays
		// within the 0 to 1 range.
		if (Input.GetKey(KeyCode.RightControl))
		{
			UniStormWeatherSystem_C.instance.currentTimeOfDay += Time.deltaTime * 0.25f;
			if (UniStormWeatherSystem_C.instance.currentTimeOfDay > 1f)
			{
				UniStormWeatherSystem_C.instance.currentTimeOfDay -= 1f;
			}
		}
		// In eDayNight, Fire1 moves time forward and Fire2 moves it back, each turning the pivot 5
		// degrees a step to match; holding both cancels the time change.
		if (meCurrentWeather == eWeatherType.eDayNight)
		{
			if (Input.GetButton("Fire1"))
			{
				bGlowing = true;
				UniStormWeatherSystem_C.instance.currentTimeOfDay += Time.deltaTime * 0.25f;
				if (UniStormWeatherSystem_C.instance.currentTimeOfDay > 1f)
				{
					UniStormWeatherSystem_C.instance.currentTimeOfDay -= 1f;
				}
				SunMoonPivotObject.transform.Rotate(0f, 0f, 5f);
			}
			if (Input.GetButton("Fire2"))
			{
				bGlowing = true;
				UniStormWeatherSystem_C.instance.currentTimeOfDay -= Time.deltaTime * 0.25f;
				if (UniStormWeatherSystem_C.instance.currentTimeOfDay < 0f)
				{
					UniStormWeatherSystem_C.instance.currentTimeOfDay++;
				}
				SunMoonPivotObject.transform.Rotate(0f, 0f, -5f);
			}
		}
		// The glow snaps to full size while a button acts, then shrinks by 15% on x and z each
		// step after release.
		if (bGlowing)
		{
			StormGlowObject.transform.localScale = new Vector3(1.1f, 1.01f, 1.1f);
		}
		else
		{
			Vector3 localScale = StormGlowObject.transform.localScale;
			localScale.x *= 0.85f;
			localScale.z *= 0.85f;
			StormGlowObject.transform.localScale = localScale;
		}
		if (meCurrentWeather == eWeatherType.eRain)
		{
			RainParticles.Emit(5);
		}
		if (meCurrentWeather == eWeatherType.eSun)
		{
			SunParticles.Emit(1);
		}
		if (meCurrentWeather == eWeatherType.eLightning)
		{
			LightningParticles.Emit(5);
		}
		// Snow emits one particle every tenth step, lighter than rain and lightning at five a
		// step.
		if (meCurrentWeather == eWeatherType.eSnow && mnUpdates % 10 == 0)
		{
			SnowParticles.Emit(1);
		}
		if (meCurrentWeather == eWeatherType.eMeteor)
		{
			mrMeteorDebounce -= Time.deltaTime;
			// Left click drops a meteor from 256 units above a point up to 256 units off the
			// selected block on x and z, with that block set as its ground zero.
			if (Input.GetMouseButtonDown(0) && mrMeteorDebounce < 0f)
			{
				// Half a second must then pass before either button can spawn again.
				mrMeteorDebounce = 0.5f;
				Vector3 selectBlockPos = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos;
				Vector3 position = selectBlockPos;
				position.x += UnityEngine.Random.Range(-256, 256);
				position.z += UnityEngine.Random.Range(-256, 256);
				position.y += 256f;
				GameObject fallingMeteor = UnityEngine.Object.Instantiate(MeteorObject, position, Quaternion.identity) as GameObject;
				fallingMeteor.GetComponent<MeteorScript>().mGroundZero = selectBlockPos;
				fallingMeteor.SetActive(true);
				Achievements.instance.UnlockAchievement(Achievements.eAchievements.eMeteorite, false);
			}
			// Right click instead places the meteor one unit above the selected block, so it
			// starts right at its target.
			if (Input.GetMouseButtonDown(1) && mrMeteorDebounce < 0f)
			{
				mrMeteorDebounce = 0.5f;
				Vector3 selectBlockPos2 = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos;
				Vector3 position2 = selectBlockPos2 + Vector3.up;
				GameObject droppedMeteor = UnityEngine.Object.Instantiate(MeteorObject, position2, Quaternion.identity) as GameObject;
				droppedMeteor.GetComponent<MeteorScript>().mGroundZero = selectBlockPos2;
				droppedMeteor.SetActive(true);
				Achievements.instance.UnlockAchievement(Achievements.eAchievements.eVoxelInParticular, false);
			}
		}
	}
}
