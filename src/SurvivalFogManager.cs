/*
 * Each frame, turns the local player's height relative to WorldScript.mDefaultOffset into a 0 to 1
 * depth factor. That factor darkens the fog, skybox tint, ambient light and a fog material, and
 * scales snow, weather sounds and cave audio. The ambience follows the smaller of the depth factor
 * and the sun angle, eased over time. Start copies the weather system's configured colors before
 * Update begins overwriting its fields. The static GlobalDepth and mrLerpedDepth expose the depth
 * to other code.
 */
using UnityEngine;

#pragma warning disable CS1591, CS0168, CS0219, CS0414, CS0108

public class SurvivalFogManager : MonoBehaviour
{
	private Material mFakeFogMat;

	public Color MorningSkyboxTint;

	public Color MiddaySkyboxTint;

	public Color DuskSkyboxTint;

	public Color NightSkyboxTint;

	public Color MorningAmbientLight;

	public Color MiddayAmbientLight;

	public Color DuskAmbientLight;

	public Color NightAmbientLight;

	private Color mAmbient;

	private Color mFogCol;

	private Color mSnowFogCol = new Color(0.75f, 0.85f, 1f, 1f);

	/// <summary>
	/// The fog density eases toward the reciprocal of this value.
	/// </summary>
	public float mrFogDensity;

	public static int GlobalDepth;

	public static float mrLerpedDepth;

	private GameObject maCaveAudio;

	/// <summary>
	/// Eased ambience, moved by a deltaTime fraction of the gap each frame.
	/// </summary>
	private float mrCurrentAmbience;

	private int mnUpdates;



	/// <summary>
	/// Runs before this object's first Update, so the copies keep the weather system's original
	/// colors rather than darkened ones.
	/// </summary>
	private void Start()
	{
		MorningAmbientLight = UniStormWeatherSystem_C.instance.MorningAmbientLight;
		MiddayAmbientLight = UniStormWeatherSystem_C.instance.MiddayAmbientLight;
		DuskAmbientLight = UniStormWeatherSystem_C.instance.DuskAmbientLight;
		NightAmbientLight = UniStormWeatherSystem_C.instance.NightAmbientLight;
		MorningSkyboxTint = UniStormWeatherSystem_C.instance.MorningSkyboxTint;
		MiddaySkyboxTint = UniStormWeatherSystem_C.instance.MiddaySkyboxTint;
		DuskSkyboxTint = UniStormWeatherSystem_C.instance.DuskSkyboxTint;
		NightSkyboxTint = UniStormWeatherSystem_C.instance.NightSkyboxTint;
		mFakeFogMat = GameObject.Find("FuckedOffWithUniStorm").GetComponent<Renderer>().material;
	}

	private void Update()
	{
		// Does nothing until both the world and the local player exist.
		if(WorldScript.instance == null)
		{
			return;
		}
		if(WorldScript.instance.localPlayerInstance == null)
		{
			return;
		}
		mnUpdates++;
		mrFogDensity = 50f;
		if(DropShipScript.DropshipSequenceActive)
		{
			mrFogDensity = 99999f;
		}
		// The target is 0.02 normally and about 0.00001 during the dropship sequence.
		RenderSettings.fogDensity += (1f / mrFogDensity - RenderSettings.fogDensity) * Time.deltaTime;
		long lDepth = WorldScript.instance.localPlayerInstance.mWorldY - WorldScript.mDefaultOffset;
		int lnDepth = (int)lDepth;
		GlobalDepth = lnDepth;
		// At the offset height or down to 16 below it, the factor is 1. At 24 below it is 0.5, and
		// at 32 below or deeper it is 0.
		float lrDepthFactor = (float)lnDepth / 16f;
		lrDepthFactor += 2f;
		if(lrDepthFactor > 1f)
		{
			lrDepthFactor = 1f;
		}
		if(lrDepthFactor < 0f)
		{
			lrDepthFactor = 0f;
		}
		mrLerpedDepth = lrDepthFactor;
		float lrAmbience = lrDepthFactor;
		float lrSunCap = SurvivalWeatherManager.mrSunAngle;
		// The sun cap has a floor of 0.05, so ambience never fully reaches black at the surface.
		if(lrSunCap < 0.05f)
		{
			lrSunCap = 0.05f;
		}
		if(lrAmbience > lrSunCap)
		{
			lrAmbience = lrSunCap;
		}
		mrCurrentAmbience += (lrAmbience - mrCurrentAmbience) * Time.deltaTime;
		lrAmbience = mrCurrentAmbience;
		mFogCol = Color.Lerp(Color.black, mSnowFogCol, lrAmbience);
		if(DifficultySettings.mbConstantDay)
		{
			UniStormWeatherSystem_C.instance.currentTimeOfDay = 0.5f;
		}
		// This runs after the constant-day check, so night wins if both flags are set.
		if(DifficultySettings.mbConstantNight)
		{
			UniStormWeatherSystem_C.instance.currentTimeOfDay = 0f;
		}
		RenderSettings.fogColor = mFogCol;
		UniStormWeatherSystem_C.instance.MorningAmbientLight = Color.Lerp(Color.black, MorningAmbientLight, lrAmbience);
		UniStormWeatherSystem_C.instance.MiddayAmbientLight = Color.Lerp(Color.black, MiddayAmbientLight, lrAmbience);
		UniStormWeatherSystem_C.instance.DuskAmbientLight = Color.Lerp(Color.black, DuskAmbientLight, lrAmbience);
		UniStormWeatherSystem_C.instance.MorningAmbientLight = Color.black;
		UniStormWeatherSystem_C.instance.MiddayAmbientLight = Color.black;
		UniStormWeatherSystem_C.instance.DuskAmbientLight = Color.black;
		UniStormWeatherSystem_C.instance.NightAmbientLight = Color.black;
		UniStormWeatherSystem_C.instance.maxLightSnowIntensity = 4000f * lrDepthFactor;
		UniStormWeatherSystem_C.instance.maxLightSnowDustIntensity = 6f * lrDepthFactor;
		// The storm factor falls linearly from 1 to 0 as time played goes from 0 to 3600. For
		// example, at 1800 with a depth factor of 1, the intensity is 5000.
		float lrStormFactor = WorldScript.instance.mWorldData.mrWorldTimePlayed / 3600f;
		lrStormFactor = 1f - lrStormFactor;
		if(lrStormFactor < 0f)
		{
			lrStormFactor = 0f;
		}
		float lrSnowStormIntensity = lrStormFactor * 10000f * lrDepthFactor;
		if(lrSnowStormIntensity < 0f)
		{
			lrSnowStormIntensity = 0f;
		}
		UniStormWeatherSystem_C.instance.maxSnowStormIntensity = lrSnowStormIntensity;
		UniStormWeatherSystem_C.instance.maxHeavySnowDustIntensity = 18f * lrDepthFactor;
		UniStormWeatherSystem_C.instance.MorningSkyboxTint = Color.Lerp(Color.black, MorningSkyboxTint, lrAmbience);
		UniStormWeatherSystem_C.instance.MiddaySkyboxTint = Color.Lerp(Color.black, MiddaySkyboxTint, lrAmbience);
		UniStormWeatherSystem_C.instance.DuskSkyboxTint = Color.Lerp(Color.black, DuskSkyboxTint, lrAmbience);
		UniStormWeatherSystem_C.instance.NightSkyboxTint = Color.Lerp(Color.black, NightSkyboxTint, lrAmbience);
		UniStormWeatherSystem_C.instance.MorningSkyboxTint = mFogCol;
		UniStormWeatherSystem_C.instance.MiddaySkyboxTint = mFogCol;
		UniStormWeatherSystem_C.instance.DuskSkyboxTint = mFogCol;
		UniStormWeatherSystem_C.instance.NightSkyboxTint = mFogCol;
		mFakeFogMat.SetColor("_Color", mFogCol);
		float volume = lrDepthFactor;
		// Weather sounds are only lowered to the depth factor, never raised.
		if(UniStormWeatherSystem_C.instance.rainSound.GetComponent<AudioSource>().volume > volume)
		{
			UniStormWeatherSystem_C.instance.rainSound.GetComponent<AudioSource>().volume = volume;
		}
		if(UniStormWeatherSystem_C.instance.windSnowSound.GetComponent<AudioSource>().volume > volume)
		{
			UniStormWeatherSystem_C.instance.windSnowSound.GetComponent<AudioSource>().volume = volume;
		}
		if(UniStormWeatherSystem_C.instance.windSound.GetComponent<AudioSource>().volume > volume)
		{
			UniStormWeatherSystem_C.instance.windSound.GetComponent<AudioSource>().volume = volume;
		}
		if(maCaveAudio == null)
		{
			maCaveAudio = GameObject.Find("CaveSound");
		}
		else
		{
			AudioSource[] components = maCaveAudio.GetComponents<AudioSource>();
			for(int i = 0; i < components.Length; i++)
			{
				// For example, volume is 0 at full depth factor and 0.5 when the factor is 0.
				components[i].volume = (1f - lrDepthFactor) / 2f;
			}
		}
		// The ambient light is capped at a 40% blend from the dark blue base toward white.
		if(lrAmbience > 0.4f)
		{
			lrAmbience = 0.4f;
		}
		RenderSettings.ambientLight = Color.Lerp(new Color32(8, 8, 32, 0), Color.white, lrAmbience);
		if(SurvivalParticleManager.instance != null)
		{
			SurvivalParticleManager.instance.Snow_Mist.startColor = RenderSettings.ambientLight;
		}
	}
}
