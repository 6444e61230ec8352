/*
 * Connects the settings panel's UI sliders and labels to engine quality, audio, draw distance and
 * field of view settings. Awake finds each slider by child name and fixes how many steps it has.
 * OnEnable applies the values saved in PersistentSettings to QualitySettings, AudioListener and
 * CamDetail, then places each slider and writes each label from them. OnSliderChange reads every
 * slider back, applies any changes, copies the results into PersistentSettings and marks them
 * dirty. Distance and LOD sliders use a squared scale, so a value is slider position squared times
 * a maximum, and OnEnable inverts this with a square root.
 */
using UnityEngine;

public class SettingsPanel : MonoBehaviour
{

	UISlider CascadeSlider;
	UISlider LODSlider;
	UISlider MaxShadowSlider;

	UISlider MinShadowSlider;
	/// <summary>
	/// Drives CamDetail.UserDrawDistance on the scale set by lrMaxDrawDist.
	/// </summary>
	UISlider MaxDD;
	UISlider Anis_Filtering_Slider;
	UISlider Texture_Resolution_Slider;
	UISlider Volume_Slider;
	UISlider Vsync_Slider;
	UISlider FOV_Slider;

	/// <summary>
	/// Set only at the end of OnEnable. Until then OnSliderChange returns at once, so slider events
	/// that arrive before the sliders hold the saved values change nothing.
	/// </summary>
	bool mbBeenEnabled;
	/// <summary>
	/// Top of the draw distance scale. A slider at 1 gives 512 and a slider at 0.5 gives 0.25 * 512
	/// = 128.
	/// </summary>
	float lrMaxDrawDist = 512;
	/// <summary>
	/// Top of both shadow slider scales. A slider value v maps to v * v * 96, so 0.5 gives 24.
	/// </summary>
	float MAX_SHADOW_DIST = 96.0f;

	void Update()
	{

	}

	/// <summary>
	/// The step counts set here fix the integer choices that OnSliderChange reads back. With n
	/// steps, a slider value v gives the index (int)(v * (n - 1)), so 3 steps give 0, 1 or 2.
	/// </summary>
	void Awake()

	{

		CascadeSlider = this.gameObject.transform.Search("Cascades_Slider").GetComponent<UISlider>();
		LODSlider = this.gameObject.transform.Search("LOD_Slider").GetComponent<UISlider>();
		MaxShadowSlider = this.gameObject.transform.Search("MaxShadow_Slider").GetComponent<UISlider>();
		MinShadowSlider = this.gameObject.transform.Search("MinShadow_Slider").GetComponent<UISlider>();
		MaxDD = this.gameObject.transform.Search("MaxDraw_Slider").GetComponent<UISlider>();
		Anis_Filtering_Slider = this.gameObject.transform.Search("Filtering_Slider").GetComponent<UISlider>();
		Texture_Resolution_Slider = this.gameObject.transform.Search("Resolution_Slider").GetComponent<UISlider>();
		Volume_Slider = this.gameObject.transform.Search("Volume_Slider").GetComponent<UISlider>();
		Vsync_Slider = this.gameObject.transform.Search("Vsync_Slider").GetComponent<UISlider>();
		FOV_Slider = this.gameObject.transform.Search("FOV_Slider").GetComponent<UISlider>();
		Texture_Resolution_Slider.numberOfSteps = 4;
		Anis_Filtering_Slider.numberOfSteps = 3;
		Vsync_Slider.numberOfSteps = 3;
		CascadeSlider.numberOfSteps = 3;
		// With 50 steps the LOD bias can only take squared positions of k/49 times 16; for example
		// k = 49 gives 16.
		LODSlider.numberOfSteps = 50;

	}
	
	/// <summary>
	/// Runs each time the panel is shown. Saved values go to the engine first, and the sliders are
	/// then placed from the engine or saved state, so the panel matches the live settings before
	/// mbBeenEnabled allows edits.
	/// </summary>
	void OnEnable()
	{


		// A saved value of zero or less counts as unset and leaves the current engine value. For
		// example, a saved cascade count of 0 keeps whatever count the engine already has.
		if (PersistentSettings.MaxShadowDist > 0)
		{
			QualitySettings.shadowDistance = PersistentSettings.MaxShadowDist;
		}
		if (PersistentSettings.NumCascades > 0)
		{
			QualitySettings.shadowCascades = PersistentSettings.NumCascades;
		}
		if (PersistentSettings.LodBias > 0)
		{
			QualitySettings.lodBias = PersistentSettings.LodBias;
		}
		if (PersistentSettings.MaxDD > 0)
		{
			CamDetail.UserDrawDistance = PersistentSettings.MaxDD;
		}
		Debug.Log("Setting Vsync to " + PersistentSettings.Vsync + " from saved settings");
		// Vsync is applied with no check. The values 0, 1 and 2 map to the labels Off, On and Half
		// and to the slider positions 0, 0.5 and 1, which match its 3 steps. Any other value
		// leaves the label and the slider unchanged.
		QualitySettings.vSyncCount = PersistentSettings.Vsync;
		if (PersistentSettings.Vsync == 0)
		{
			this.gameObject.transform.Search("Label_Vsync_#").GetComponent<UILabel>().text = "Off";
		}
		if (PersistentSettings.Vsync == 1)
		{
			this.gameObject.transform.Search("Label_Vsync_#").GetComponent<UILabel>().text = "On";
		}
		if (PersistentSettings.Vsync == 2)
		{
			this.gameObject.transform.Search("Label_Vsync_#").GetComponent<UILabel>().text = "Half";
		}
		if (PersistentSettings.Vsync == 0)
		{
			Vsync_Slider.sliderValue = 0.0f;
		}
		if (PersistentSettings.Vsync == 1)
		{
			Vsync_Slider.sliderValue = 0.5f;
		}
		if (PersistentSettings.Vsync == 2)
		{
			Vsync_Slider.sliderValue = 1.0f;
		}

		// The slider's 0 to 1 range is used directly as the listener volume, and the label shows
		// it as a whole percentage, so 0.75 shows 75.
		Volume_Slider.sliderValue = PersistentSettings.MasterVolume;
		AudioListener.volume = PersistentSettings.MasterVolume;
		this.gameObject.transform.Search("Label_Volume_#").GetComponent<UILabel>().text = AudioListener.volume.ToString("P0");
		// AnisForce 0, 1 and 2 map to Disable, Enable and ForceEnable and to the slider positions
		// 0, 0.5 and 1. The label shows the enum name, except that ForceEnable shows "Forced".
		if (PersistentSettings.AnisForce == 0) QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
		if (PersistentSettings.AnisForce == 1) QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
		if (PersistentSettings.AnisForce == 2) QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
		if (PersistentSettings.AnisForce == 0)
		{
			Anis_Filtering_Slider.sliderValue = 0.0f;
		}
		if (PersistentSettings.AnisForce == 1)
		{
			Anis_Filtering_Slider.sliderValue = 0.5f;
		}
		if (PersistentSettings.AnisForce == 2)
		{
			Anis_Filtering_Slider.sliderValue = 1.0f;
		}
		this.gameObject.transform.Search("Label_Filtering_#").GetComponent<UILabel>().text = QualitySettings.anisotropicFiltering.ToString();
		if (PersistentSettings.AnisForce == 2) this.gameObject.transform.Search("Label_Filtering_#").GetComponent<UILabel>().text = "Forced";

		// Stays "?!" if TextureRes is outside 0 to 3.
		string lsIap = "?!";
		if (PersistentSettings.TextureRes == 0)
		{
			Texture_Resolution_Slider.sliderValue = 0.0f;
		}
		if (PersistentSettings.TextureRes == 1)
		{
			Texture_Resolution_Slider.sliderValue = 0.33f;
		}
		if (PersistentSettings.TextureRes == 2)
		{
			Texture_Resolution_Slider.sliderValue = 0.66f;
		}
		if (PersistentSettings.TextureRes == 3)
		{
			Texture_Resolution_Slider.sliderValue = 1.0f;
		}
		// Without AllowMaxDetail, level 3 is lowered to 2, and the lowered value is written back
		// into PersistentSettings. The slider above was already placed from the value before this
		// step.
		if (!CamDetail.AllowMaxDetail && PersistentSettings.TextureRes == 3)
		{
			PersistentSettings.TextureRes = 2;
		}
		// Each level up halves the ratio shown, from 8:1 at level 0 to 1:1 at level 3.
		if (PersistentSettings.TextureRes == 0)
		{
			lsIap = "8:1";
		}
		if (PersistentSettings.TextureRes == 1)
		{
			lsIap = "4:1";
		}
		if (PersistentSettings.TextureRes == 2)
		{
			lsIap = "2:1";
		}
		if (PersistentSettings.TextureRes == 3)
		{
			lsIap = "1:1";
		}
		this.gameObject.transform.Search("Label_Resolution_#").GetComponent<UILabel>().text = lsIap;

		this.gameObject.transform.Search("Label_Shadow Cascades_#").GetComponent<UILabel>().text = QualitySettings.shadowCascades.ToString();
		// Only the counts 0, 2 and 4 place the slider, matching its three steps. Any other count
		// leaves the slider where it was.
		if (QualitySettings.shadowCascades == 0)
			CascadeSlider.sliderValue = 0.0f;

		if (QualitySettings.shadowCascades == 2)
			CascadeSlider.sliderValue = 0.5f;

		if (QualitySettings.shadowCascades == 4)
			CascadeSlider.sliderValue = 1.0f;

		// With auto-balance on, the two shadow sliders show the min and max bounds kept by
		// BalanceShadowForFPS. The slider position is sqrt(distance / 96), the inverse of the
		// squaring in OnSliderChange, so a distance of 24 gives sqrt(0.25) = 0.5.
		if (PersistentSettings.AutoBalanceFrameRate)
		{
			MaxShadowSlider.sliderValue = (float)(Mathf.Sqrt(BalanceShadowForFPS.MaxShadowDistance / MAX_SHADOW_DIST));
			MinShadowSlider.sliderValue = (float)(Mathf.Sqrt(BalanceShadowForFPS.MinShadowDistance / MAX_SHADOW_DIST));	
			this.gameObject.transform.Search("Label_Min Shadows_#").GetComponent<UILabel>().text = BalanceShadowForFPS.MinShadowDistance.ToString("F0");
			this.gameObject.transform.Search("Label_Max Shadows_#").GetComponent<UILabel>().text = BalanceShadowForFPS.MaxShadowDistance.ToString("F0");
		}
		else
		{
			// Without auto-balance there is a single engine shadow distance, so both labels and
			// both sliders show the same value.
			this.gameObject.transform.Search("Label_Min Shadows_#").GetComponent<UILabel>().text = QualitySettings.shadowDistance.ToString("F0");
			this.gameObject.transform.Search("Label_Max Shadows_#").GetComponent<UILabel>().text = QualitySettings.shadowDistance.ToString("F0");
			Debug.Log("Assigning shadow distance of " + QualitySettings.shadowDistance);
			MaxShadowSlider.sliderValue = (float)(Mathf.Sqrt(QualitySettings.shadowDistance / MAX_SHADOW_DIST));
			MinShadowSlider.sliderValue = (float)(Mathf.Sqrt(QualitySettings.shadowDistance / MAX_SHADOW_DIST));
		}
		// This inverts the v * v * 16 mapping, so a bias of 4 gives sqrt(0.25) = 0.5. The label
		// shows one decimal followed by "x".
		LODSlider.sliderValue = (float)(Mathf.Sqrt(QualitySettings.lodBias / 16.0f));
		this.gameObject.transform.Search("Label_LOD_#").GetComponent<UILabel>().text = QualitySettings.lodBias.ToString("F1") + "x";

		if (PersistentSettings.AutoBalanceFrameRate)
		{
			// With auto-balance on, the slider shows CamDetail.SegmentDrawDistance; otherwise it
			// shows the user's draw distance. The 1.0f factor makes the division floating point
			// even if the distance is an integer.
			MaxDD.sliderValue = (float)(Mathf.Sqrt(1.0f * CamDetail.SegmentDrawDistance / lrMaxDrawDist));
			this.gameObject.transform.Search("Label_Max Distance_#").GetComponent<UILabel>().text = CamDetail.SegmentDrawDistance.ToString("F0");
		}
		else
		{
			MaxDD.sliderValue = (float)(Mathf.Sqrt(CamDetail.UserDrawDistance / lrMaxDrawDist));
			this.gameObject.transform.Search("Label_Max Distance_#").GetComponent<UILabel>().text = CamDetail.UserDrawDistance.ToString("F0");
		}
		Debug.Log("Readback of DD " + CamDetail.UserDrawDistance + " gives " + MaxDD.sliderValue);

		// Maps the field of view linearly from the range 20 to 130 onto 0 to 1, so 75 gives 55 /
		// 110 = 0.5.
		float lMinFOV = 20, lMaxFOV = 130;
		float lrFOV = PersistentSettings.DefaultFOV;
		lrFOV -= lMinFOV;
		lrFOV /= (lMaxFOV - lMinFOV);
		FOV_Slider.sliderValue = lrFOV;
		this.gameObject.transform.Search("Label_FOV_#").GetComponent<UILabel>().text = PersistentSettings.DefaultFOV + "°";
		mbBeenEnabled = true;
	}

	/// <summary>
	/// Rebuilds every setting from all the sliders on each call, not only from the slider that
	/// moved. It writes to the engine only where a value differs, then snapshots the engine values
	/// into PersistentSettings.
	/// </summary>
	void OnSliderChange()
	{
		if (!mbBeenEnabled) return;
		// Nothing is applied or saved before the local player has spawned.
		if (!LocalPlayerScript.mbSpawned) return;
		int lnPanelValue = -1;
		// With 3 steps the index is (int)(v * 2), so positions 0, 0.5 and 1 give 0, 1 and 2, which
		// map to 0, 2 and 4 cascades. lnPanelValue stays -1 only if the index falls outside 0 to
		// 2.
		int lnNewCascades = (int)(CascadeSlider.sliderValue * (CascadeSlider.numberOfSteps - 1));
		if (lnNewCascades == 0) lnPanelValue = 0;
		if (lnNewCascades == 1) lnPanelValue = 2;
		if (lnNewCascades == 2) lnPanelValue = 4;
		SetCascades(lnPanelValue);

		// Uses the squared scale, so a slider at 0.5 gives 0.25 * 96 = 24. The comparison with the
		// engine distance skips the writes when nothing has moved.
		float lfNewShadowDist = MaxShadowSlider.sliderValue * MaxShadowSlider.sliderValue * MAX_SHADOW_DIST;
		if (lfNewShadowDist != QualitySettings.shadowDistance)
		{
			// With auto-balance on, the slider only sets the upper bound, truncated to an int, and
			// leaves the engine distance to BalanceShadowForFPS. Without it, the engine distance
			// is set directly and the min slider is pulled to match, so both sliders show one
			// value.
			if (PersistentSettings.AutoBalanceFrameRate)
			{
				BalanceShadowForFPS.MaxShadowDistance = (int)lfNewShadowDist;
				this.gameObject.transform.Search("Label_Max Shadows_#").GetComponent<UILabel>().text = lfNewShadowDist.ToString("F0");
			}
			else
			{

				QualitySettings.shadowDistance = lfNewShadowDist;
				MinShadowSlider.sliderValue = MaxShadowSlider.sliderValue;
				this.gameObject.transform.Search("Label_Min Shadows_#").GetComponent<UILabel>().text = lfNewShadowDist.ToString("F0");
				this.gameObject.transform.Search("Label_Max Shadows_#").GetComponent<UILabel>().text = lfNewShadowDist.ToString("F0");
			}
		}
		// In manual mode the block above has already copied max into min, so this block only acts
		// when the min slider was the one moved. In that case it sets the engine distance and
		// pulls the max slider to match.
		float lfNewShadowDistMin = MinShadowSlider.sliderValue * MinShadowSlider.sliderValue * MAX_SHADOW_DIST;
		if (lfNewShadowDistMin != QualitySettings.shadowDistance)
		{
			if (PersistentSettings.AutoBalanceFrameRate)
			{
				BalanceShadowForFPS.MinShadowDistance = (int)lfNewShadowDistMin;
				this.gameObject.transform.Search("Label_Min Shadows_#").GetComponent<UILabel>().text = lfNewShadowDistMin.ToString("F0");
			}
			else
			{
				QualitySettings.shadowDistance = lfNewShadowDistMin;
				MaxShadowSlider.sliderValue = MinShadowSlider.sliderValue;
				this.gameObject.transform.Search("Label_Min Shadows_#").GetComponent<UILabel>().text = lfNewShadowDistMin.ToString("F0");
				this.gameObject.transform.Search("Label_Max Shadows_#").GetComponent<UILabel>().text = lfNewShadowDistMin.ToString("F0");
			}
		}

		// Squared scale capped by 16 with a floor of 0.25, so a slider at 0.5 gives 4 and a slider
		// at 0 gives 0.25.
		float newLOD = LODSlider.sliderValue * LODSlider.sliderValue * 16.0f;
		if (newLOD < 0.25f) newLOD = 0.25f;
		if (QualitySettings.lodBias != newLOD)
		{
			QualitySettings.lodBias = newLOD;
			this.gameObject.transform.Search("Label_LOD_#").GetComponent<UILabel>().text = newLOD.ToString("F1") + "x";
			Debug.LogWarning("LodBias set to " + QualitySettings.lodBias);

		}
		// Squared scale on 512 with a floor of 32, so a slider at 0.25 gives 32. This writes
		// UserDrawDistance whether or not auto-balance is on.
		float lNewDistance = MaxDD.sliderValue * MaxDD.sliderValue * lrMaxDrawDist;
		if (lNewDistance < 32) lNewDistance = 32;
		if (lNewDistance != CamDetail.UserDrawDistance)
		{			
			CamDetail.UserDrawDistance = lNewDistance;
			this.gameObject.transform.Search("Label_Max Distance_#").GetComponent<UILabel>().text = CamDetail.UserDrawDistance.ToString("F0");
		}
		// lnNewCascades is reused here as the step index for filtering, texture resolution and
		// vsync. For filtering its 3 steps give 0 to 2, which map to the same filtering modes as
		// in OnEnable.
		lnNewCascades = (int)(Anis_Filtering_Slider.sliderValue * (Anis_Filtering_Slider.numberOfSteps - 1));
		if (PersistentSettings.AnisForce != lnNewCascades)
		{
			PersistentSettings.AnisForce = lnNewCascades;
			if (PersistentSettings.AnisForce == 0) QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
			if (PersistentSettings.AnisForce == 1) QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
			if (PersistentSettings.AnisForce == 2) QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
			this.gameObject.transform.Search("Label_Filtering_#").GetComponent<UILabel>().text = QualitySettings.anisotropicFiltering.ToString();
			if (PersistentSettings.AnisForce == 2) this.gameObject.transform.Search("Label_Filtering_#").GetComponent<UILabel>().text = "Forced";
		}
		// Texture resolution has 4 steps, so (int)(v * 3) gives 3 at v = 1 and 2 at v = 2/3. The
		// same AllowMaxDetail clamp as in OnEnable lowers 3 to 2.
		lnNewCascades = (int)(Texture_Resolution_Slider.sliderValue * (Texture_Resolution_Slider.numberOfSteps - 1));
		if (PersistentSettings.TextureRes != lnNewCascades)
		{
			PersistentSettings.TextureRes = lnNewCascades;
			if (!CamDetail.AllowMaxDetail && PersistentSettings.TextureRes == 3) PersistentSettings.TextureRes = 2;
			string lsItx = "?!";
			if (PersistentSettings.TextureRes == 0)
			{
				lsItx = "8:1";
			}
			if (PersistentSettings.TextureRes == 1)
			{
				lsItx = "4:1";
			}
			if (PersistentSettings.TextureRes == 2)
			{
				lsItx = "2:1";
			}
			if (PersistentSettings.TextureRes == 3)
			{
				lsItx = "1:1";
			}
			this.gameObject.transform.Search("Label_Resolution_#").GetComponent<UILabel>().text = lsItx;
		}
		// Unlike the other settings, vsync is copied into PersistentSettings at once rather than
		// in the snapshot at the end.
		lnNewCascades = (int)(Vsync_Slider.sliderValue * (Vsync_Slider.numberOfSteps - 1));
		if (lnNewCascades != QualitySettings.vSyncCount)
		{
			QualitySettings.vSyncCount = lnNewCascades;
			PersistentSettings.Vsync = QualitySettings.vSyncCount;
			if (PersistentSettings.Vsync == 0)
			{
				this.gameObject.transform.Search("Label_Vsync_#").GetComponent<UILabel>().text = "Off";
			}
			if (PersistentSettings.Vsync == 1)
			{
				this.gameObject.transform.Search("Label_Vsync_#").GetComponent<UILabel>().text = "On";
			}
			if (PersistentSettings.Vsync == 2)
			{
				this.gameObject.transform.Search("Label_Vsync_#").GetComponent<UILabel>().text = "Half";
			}
		}
	

		// Inverts the linear FOV mapping, so 0.5 gives 75. Any value strictly between 75 and 85
		// snaps to 80, and the result is truncated to an int when stored.
		float lMinFOV = 20, lMaxFOV = 130;
		float lrFOV = FOV_Slider.sliderValue;
		lrFOV *= lMaxFOV - lMinFOV;
		lrFOV += lMinFOV;
		if (lrFOV > 75 && lrFOV < 85) lrFOV = 80;
		PersistentSettings.DefaultFOV = (int)lrFOV;
		this.gameObject.transform.Search("Label_FOV_#").GetComponent<UILabel>().text = PersistentSettings.DefaultFOV + "°";
		if (PersistentSettings.MasterVolume != Volume_Slider.sliderValue)
		{
			PersistentSettings.MasterVolume = Volume_Slider.sliderValue;
			AudioListener.volume = PersistentSettings.MasterVolume;
			this.gameObject.transform.Search("Label_Volume_#").GetComponent<UILabel>().text = AudioListener.volume.ToString("P0");
		}
		// These values are the ones OnEnable reapplies when they are positive. This snapshot and
		// MarkSettingsDirty run on every call that passes the checks at the top, even when no
		// value changed.
		PersistentSettings.MaxShadowDist = QualitySettings.shadowDistance;
		PersistentSettings.NumCascades = QualitySettings.shadowCascades;
		PersistentSettings.LodBias = QualitySettings.lodBias;
		PersistentSettings.MaxDD = CamDetail.UserDrawDistance;
		DiskThread.MarkSettingsDirty();
	}
	/// <summary>
	/// Writes the engine cascade count and updates the label only when the count differs from the
	/// current one.
	/// </summary>
	void SetCascades(int lnNumCascades)
	{
		if (lnNumCascades != QualitySettings.shadowCascades)
		{
			QualitySettings.shadowCascades = lnNumCascades;
			this.gameObject.transform.Search("Label_Shadow Cascades_#").GetComponent<UILabel>().text = lnNumCascades.ToString();
			Debug.LogWarning("Set Cascades to " + lnNumCascades);
		}
	}
}
