/*
 * Edits the configurable light the local player has selected, using sliders for red, green, blue,
 * intensity and range plus shadow checkboxes. After Configure looks up the widgets once, Update
 * first copies the light's values into the widgets and on later frames writes widget values back
 * to the light. When this instance is not the server, it also sends each change as a network
 * interface command. HandleNetworkCommand applies such commands to the target light, checking and
 * clamping each payload, and sets mbNetworkUpdated so an open panel reloads from the light.
 */
using UnityEngine;

public class LightPanelScript : MonoBehaviour
{
	/// <summary>
	/// Interface name for network commands; the three colour markers separate the components in a
	/// Color payload.
	/// </summary>
	public const string InterfaceName = "LightPanel";
	public const string NICRed = "red";
	public const string NICGreen = "green";
	public const string NICBlue = "blue";
	
	
	UISlider mRedSlider;
	UISlider mGreenSlider;
	UISlider mBlueSlider;
	
	UISlider mIntensitySlider;
	UISlider mRangeSlider;
	
	UICheckbox mMorningCheck;
	UICheckbox mDaytimeCheck;
	UICheckbox mEveningCheck;
	UICheckbox mNightCheck;
	
	
	UILabel Light_Warnings_Label;
	UISprite Light_Hue_Indicator;
	UILabel RangeLabel;
	UILabel IntensityLabel;
	UICheckbox ShadowsNone;
	UICheckbox ShadowsSoft;
	UICheckbox ShadowsHard;
	
	bool mbConfigured = false;
	
	/// <summary>
	/// False means the widgets still have to be loaded from the light. It is cleared on enable and
	/// after a network update.
	/// </summary>
	bool mbUpdatedFromLight = false;
	
	// Use this for initialization
	void Start()
	{
	}
	
	// Update is called once per frame
	void Update()
	{
		// The first frame only looks up the widgets.
		if (!mbConfigured) {
			Configure();
			return;
		}
		LocalPlayerScript player = WorldScript.instance.localPlayerInstance;
		ConfigurableLight selected = player.mPlayerBlockPicker.selectedEntity as ConfigurableLight;
		if (selected == null)
			return;
		
		// A change that arrived over the network forces the widgets to reload, so stale slider
		// values do not overwrite it.
		if(selected.mbNetworkUpdated) {
			mbUpdatedFromLight = false;
			selected.mbNetworkUpdated = false;
		}
			
		if (!mbUpdatedFromLight) {
			
			UpdateFromLight(selected);
			mbUpdatedFromLight = true;
		}
		else {
			UpdateEntity(selected);
			// tell the world about an update if you need to
		
			Light_Hue_Indicator.color = new Color(mRedSlider.sliderValue, mGreenSlider.sliderValue, mBlueSlider.sliderValue, 1.0f);
			
			// Hard or Soft shadows replace the default text, and a range above 10 appends its
			// warning to whichever text is set.
			Light_Warnings_Label.text = "Light is configured optimally";
			if (selected.mShadows == LightShadows.Hard)
				Light_Warnings_Label.text = "Shadows can be slow\n";
			if (selected.mShadows == LightShadows.Soft)
				Light_Warnings_Label.text = "Soft Shadows are very slow - uses sparingly\n";
			if (selected.mRange > 10)
				Light_Warnings_Label.text += "Warning, large light sizes can have adverse performance";
			
			IntensityLabel.text = selected.mIntensity.ToString("F2");
        	RangeLabel.text = selected.mRange.ToString("F2");
		}
	}
	
	/// <summary>
	/// Sliders hold 0..1. Range maps to 0..256 and intensity to 0..8, so 0.5 gives range 128 and
	/// intensity 4. Each property is set and sent only when it differs from the light's current
	/// value.
	/// </summary>
	void UpdateEntity(ConfigurableLight entity) {
		// set up the range
		float newRange = mRangeSlider.sliderValue * 256;
		if (entity.mRange != newRange) {
			entity.SetRange(newRange);
			if (!WorldScript.mbIsServer)
				NetworkManager.instance.SendInterfaceCommand(LightPanelScript.InterfaceName, "Range", newRange.ToString (), null, entity);
		}
		
		float newIntensity = mIntensitySlider.sliderValue * 8;
		if (entity.mIntensity != newIntensity) {
			entity.SetIntensity(newIntensity);
			if (!WorldScript.mbIsServer)
				NetworkManager.instance.SendInterfaceCommand(LightPanelScript.InterfaceName, "Intensity", newIntensity.ToString(), null, entity);
		}
		
		float newR = mRedSlider.sliderValue;
		float newG = mGreenSlider.sliderValue;
		float newB = mBlueSlider.sliderValue;
		if (entity.mrRed != newR || entity.mrGreen != newG || entity.mrBlue != newB) {
			entity.SetColor(newR, newG, newB);
			// The Color payload is each marker followed by its value, for example
			// red0.5green0.25blue1.
			if (!WorldScript.mbIsServer)
				NetworkManager.instance.SendInterfaceCommand(LightPanelScript.InterfaceName, "Color", string.Format("{0}{1}{2}{3}{4}{5}", NICRed, newR, NICGreen, newG, NICBlue, newB), null, entity);
		}
		
		// Soft wins if both Soft and Hard are checked, and None is used when neither is.
		LightShadows newS = LightShadows.None;
		if (this.ShadowsHard.isChecked) {
			newS = LightShadows.Hard;
		}
		if (this.ShadowsSoft.isChecked) {
			newS = LightShadows.Soft;
		}
		
		if (entity.mShadows != newS) {
			entity.SetShadows(newS);
			if (!WorldScript.mbIsServer)
				NetworkManager.instance.SendInterfaceCommand(LightPanelScript.InterfaceName, "Shadows", ((int)newS).ToString (), null, entity);
		}
		
	}
	
	void UpdateFromLight(ConfigurableLight entity) {
		mRedSlider.sliderValue = entity.mrRed;
		mGreenSlider.sliderValue = entity.mrGreen;
		mBlueSlider.sliderValue = entity.mrBlue;
		
		
		// Inverse of the scaling in UpdateEntity.
		mRangeSlider.sliderValue =  entity.mRange / 256;
		mIntensitySlider.sliderValue = entity.mIntensity / 8;
		
		// All boxes are cleared first so that only the box for the light's mode stays checked.
		ShadowsHard.isChecked = false;
		ShadowsSoft.isChecked = false;
		ShadowsNone.isChecked = false;
		
		if(entity.mShadows == LightShadows.Hard)
			ShadowsHard.isChecked = true;
		if(entity.mShadows == LightShadows.Soft)
			ShadowsSoft.isChecked = true;
		if(entity.mShadows == LightShadows.None)
			ShadowsNone.isChecked = true;
	}
	
	/// <summary>
	/// Reopening the panel reloads the widgets from the light on the next Update.
	/// </summary>
	void OnEnable() {
		mbUpdatedFromLight = false;
	}
	
	void Configure() {
		mRedSlider = GameObject.Find("Red_Slider").GetComponent<UISlider>();
        mGreenSlider = GameObject.Find("Green_Slider").GetComponent<UISlider>();
        mBlueSlider = GameObject.Find("Blue_Slider").GetComponent<UISlider>();
		// Step counts quantise the sliders: 256 colour steps, 64 intensity steps and 512 range
		// steps.
		mBlueSlider.numberOfSteps = 256;
		mRedSlider.numberOfSteps = 256;
		mGreenSlider.numberOfSteps = 256;

        mIntensitySlider = GameObject.Find("Intensity_Slider").GetComponent<UISlider>();
		mIntensitySlider.numberOfSteps = 64;
		
		mRangeSlider = GameObject.Find("Range_Slider").GetComponent<UISlider>();
		mRangeSlider.numberOfSteps = 512;
		
		ShadowsNone = GameObject.Find("Checkbox_None").GetComponent<UICheckbox>();
		ShadowsSoft = GameObject.Find("Checkbox_Soft").GetComponent<UICheckbox>();
		ShadowsHard = GameObject.Find("Checkbox_Hard").GetComponent<UICheckbox>();
		
		Light_Hue_Indicator = GameObject.Find("Light_Hue_Indicator").GetComponent<UISprite>();
		Light_Warnings_Label = GameObject.Find("Light_Warnings_Label").GetComponent<UILabel>();
		RangeLabel = GameObject.Find("Light_Range_Label").GetComponent<UILabel>();
		IntensityLabel = GameObject.Find("Light_Intensity_Label").GetComponent<UILabel>();
		
		Light_Warnings_Label.text = "Light is configured optimally";
		
		mbConfigured = true;
	}
	
	/// <summary>
	/// Applies one command to the target light and returns null on every path. The update flag is
	/// set before the payload is checked, so even a rejected command makes an open panel reload.
	/// Range is clamped to 0..256, intensity to 0..8 and colour components to 0..1, and shadows
	/// must be a defined LightShadows value.
	/// </summary>
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) {
		ConfigurableLight entity = nic.target as ConfigurableLight;
		if (entity != null) {
			entity.mbNetworkUpdated = true;
			if (nic.command.Equals("Range")) {
				float newRange;
				if (!TryParseInRange(nic.payload, 256f, out newRange)) {
					Debug.LogWarning("Invalid Configurable Light range payload");
					return null;
				}
				entity.SetRange(newRange);
				return null;
			}
			if (nic.command.Equals("Intensity")) {
				float newIntensity;
				if (!TryParseInRange(nic.payload, 8f, out newIntensity)) {
					Debug.LogWarning("Invalid Configurable Light intensity payload");
					return null;
				}
				entity.SetIntensity(newIntensity);
				return null;
			}
			if (nic.command.Equals("Shadows")) {
				int shadows;
				if (!int.TryParse(nic.payload, out shadows) || !System.Enum.IsDefined(typeof(LightShadows), shadows)) {
					Debug.LogWarning("Invalid Configurable Light shadows payload");
					return null;
				}
				LightShadows newShadows = (LightShadows)shadows;
				entity.SetShadows(newShadows);
				return null;
			}
			if (nic.command.Equals("Color")) {
				string payload = nic.payload;
				// Needs red at the start and the green and blue markers in order without overlap,
				// and each piece between them must parse. For example, red0.5green0.25blue1 gives
				// 0.5, 0.25 and 1.
				int gIndex = payload != null ? payload.IndexOf(NICGreen) : -1;
				int bIndex = payload != null ? payload.IndexOf(NICBlue) : -1;
				float newR, newG, newB;
				if (payload == null || !payload.StartsWith(NICRed) || gIndex < NICRed.Length || bIndex < gIndex + NICGreen.Length
					|| !TryParseInRange(payload.Substring(NICRed.Length, gIndex - NICRed.Length), 1f, out newR)
					|| !TryParseInRange(payload.Substring(gIndex + NICGreen.Length, bIndex - gIndex - NICGreen.Length), 1f, out newG)
					|| !TryParseInRange(payload.Substring(bIndex + NICBlue.Length, payload.Length - bIndex - NICBlue.Length), 1f, out newB)) {
					Debug.LogWarning("Invalid Configurable Light color payload");
					return null;
				}
				entity.SetColor(newR, newG, newB);
				return null;
			}
			
			Debug.LogWarning("Unknown Configurable Light NIC command: " + nic.command);
		}
		else {
			Debug.LogWarning("Could not find target Configurable Light for network command!");
		}
		return null;
	}
	
	/// <summary>
	/// Fails on text that does not parse or on NaN. Any other value, infinities included, is
	/// clamped to 0..max.
	/// </summary>
	private static bool TryParseInRange(string text, float max, out float value) {
		if (!float.TryParse(text, out value) || float.IsNaN(value))
			return false;
		value = Mathf.Clamp(value, 0f, max);
		return true;
	}
	
}
