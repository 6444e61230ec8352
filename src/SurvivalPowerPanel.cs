/*
 * Tracks the survival suit's power and health as static values shared with other code, and drives
 * the power panel's battery, health and headlight widgets from them. Awake sets the starting power
 * and the instance. Start looks up the panel widgets by scene object name. Once the player has
 * spawned, Update runs each frame: it syncs with the player's persistent state, spends power to
 * regenerate health and run the headlight, adds solar charge and redraws the bars. Other code adds
 * power with GivePower, spends it with UseFuel and deals damage with Hurt or HurtWithReason, where
 * damage beyond zero health comes out of suit power.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SurvivalPowerPanel : MonoBehaviour
{
	public static float mrHeadLightEfficiency = 1f;
	/// <summary>
	/// Capacity of the suit. Awake starts the suit at a quarter of it (64 of 256), and the value is
	/// replaced once the persistent state is loaded.
	/// </summary>
	public static float mrMaxSuitPower = 256f;
	public static float mrSolarEfficiency = 1f;

	public const float MaxHealth = 100f;
	public static SurvivalPowerPanel instance;

	public static float mrSuitPower;

	/// <summary>
	/// Recomputed by GivePower and at the end of Update, so it can lag changes made by UseFuel or
	/// Hurt until the next frame.
	/// </summary>
	public static float mrSuitFreeCapacity;

	public UISprite Battery_1;

	public UISprite Battery_2;

	private float mrPowerInBrightness;

	private float mrPowerUsageBrightness;

	public UISprite Power_Out_Highlight;

	public UISprite Power_In_Highlight;

	public UILabel Battery1_Label;

	public UILabel Battery2_Label;


	public UISprite HealthBar;

	public UISprite Power_Health_Recharge;

	public UISprite Jetpack;
	public GameObject HeadlightOff;
	public GameObject Headlight_Med;
	public GameObject Headlight_Hi;
	public GameObject Headlight_Low;
	private int mnUpdates;
	public static float mrNormalisedPower;
	private float mrLightDistance;
	private float mrTargLightDist;
	private Light mHeadlight;
	public static float CurrentHealth;
	private float LerpedHealth;
	private bool mbGrabbedFromLoad;
	private int mnFixedUpdates;
	private float mrLastSolarGain;
	public static float mrTimeSinceDamage;
	
	/// <summary>
	/// Adds power and clamps at capacity, so any overflow is lost: with 250 of 256 stored, giving
	/// 10 leaves 256 stored and 0 free.
	/// </summary>
	public static void GivePower(float lrPower)
	{
		mrSuitPower += lrPower;
		if(mrSuitPower > mrMaxSuitPower)
		{
			mrSuitPower = mrMaxSuitPower;
		}
		mrSuitFreeCapacity = mrMaxSuitPower - mrSuitPower;
	}
	/// <summary>
	/// Restores the upgrade multipliers to their base values, including the heater and insulation
	/// values on SurvivalHazardPanel.instance, which must already exist.
	/// </summary>
	public static void ResetUpgrades()
	{
		mrSolarEfficiency = 1f; 
		mrHeadLightEfficiency = 1f;
		SurvivalHazardPanel.instance.mrSuitHeaterEfficiency = 2f; 
		SurvivalHazardPanel.instance.mrSuitHeaterPower = 1f;
		SurvivalHazardPanel.instance.mrSuitInsulation = 30F;
	}

	private void Awake()
	{
		mrSuitPower = mrMaxSuitPower * 0.25f;
		mrSuitFreeCapacity = mrMaxSuitPower - mrSuitPower;
		instance = this;



        if (WorldScript.meGameMode == eGameMode.eCreative)
		{
			Debug.LogError("Survival power panel active in Creative mode!");
		}
	}
	
	private void Start()
	{
		// Every widget is looked up by scene object name, so renaming any of them breaks Start.
		// Only the off icon is left showing, which matches a target range of 0.
		GameObject lPowerPanel = GameObject.Find("Power_Panel");
		Battery_1 = GameObject.Find("Fill_Level_1_Overlay").GetComponent<UISprite>();
		Battery_2 = GameObject.Find("Fill_Level_2_Overlay").GetComponent<UISprite>();
		Jetpack = GameObject.Find("Power_Jetpack_On").GetComponent<UISprite>();
		HeadlightOff = lPowerPanel.transform.Search("Power_MiningHat_Off").gameObject;
		Headlight_Med = lPowerPanel.transform.Search("Power_MiningHat_On_Med").gameObject;
		Headlight_Hi = lPowerPanel.transform.Search("Power_MiningHat_On_High").gameObject;
		Headlight_Low = lPowerPanel.transform.Search("Power_MiningHat_On_Low").gameObject;
		HeadlightOff.SetActive(true);
		Headlight_Low.SetActive(false);
		Headlight_Med.SetActive(false);
		Headlight_Hi.SetActive(false);
		Battery_1.fillAmount = 0f;
		Battery_2.fillAmount = 0f;
		Power_In_Highlight = GameObject.Find("Power_In_Highlight").GetComponent<UISprite>();
		Power_Out_Highlight = GameObject.Find("Power_Out_Highlight").GetComponent<UISprite>();
		Battery1_Label = GameObject.Find("Battery1_Label").GetComponent<UILabel>();
		Battery2_Label = GameObject.Find("Battery2_Label").GetComponent<UILabel>();

		Power_Health_Recharge = lPowerPanel.transform.Search("Power_Health_Recharge").gameObject.GetComponent<UISprite>();
		HealthBar = lPowerPanel.transform.Search("Power_Health_Overlay").gameObject.GetComponent<UISprite>();
		HealthBar.fillAmount = 0f;
		LerpedHealth = 0f;
		CurrentHealth = MaxHealth;
	}
	
	
	private void FixedUpdate()
	{
		mnFixedUpdates++;
	}
	
	private void Update()
	{
		// Nothing below runs until the player has spawned and had updates, so the bars keep their
		// Start values until then.
		if(!GameState.PlayerSpawnedAndHadUpdates)
		{
			return;
		}
		
		if(CurrentHealth < -1f)
		{
			CurrentHealth = -1f;
		}
		
        if (WorldScript.mbHasPlayer)
		{
			if(mrSuitPower > mrMaxSuitPower)
			{
				mrSuitPower = mrMaxSuitPower;
			}
			if(mrNormalisedPower > 1f)
			{
				mrNormalisedPower = 1f;
			}
			if(mrNormalisedPower < 0f)
			{
				mrNormalisedPower = 0f;
			}
			WorldScript.instance.localPlayerInstance.mPlayer.mrNetworkPowerNormalised = mrNormalisedPower;
		}
		
		// On the first frame the persistent state is ready, max power, power and health are loaded
		// from it. On every later frame the live values are written back, so the persistent state
		// mirrors the current frame.
		if(WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mbReady)
		{
			if(!mbGrabbedFromLoad)
			{
				mrMaxSuitPower = WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mrMaxSuitPower;
				mrSuitPower = WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mrSuitPower;
				CurrentHealth = WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mrHealth;
				if(mrSuitPower < 0f)
				{
					mrSuitPower = 0f;
				}
				mbGrabbedFromLoad = true;
			}
			else
			{
				WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mrMaxSuitPower = mrMaxSuitPower;
				WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mrSuitPower = mrSuitPower;
				WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mrHealth = CurrentHealth;
			}
		}
		
		// LerpedHealth closes a deltaTime fraction of the gap each frame, so the bar eases toward
		// the real value instead of jumping to it.
		LerpedHealth += (CurrentHealth - LerpedHealth) * Time.deltaTime;
		mrTimeSinceDamage += Time.deltaTime;
		
		HealthBar.fillAmount = LerpedHealth / MaxHealth;
		
		// Below 20 health the bar shows full for 15 of every 60 fixed updates. Below 10 the second
		// test also applies, and because its window contains the first one, the flash becomes 15
		// of every 30.
		if(CurrentHealth < 20f)
		{
			if((mnFixedUpdates % 60) < 15)
			{
				HealthBar.fillAmount = 1f;
			}
		}
		
		if(CurrentHealth < 10f)
		{
			if((mnFixedUpdates % 30) < 15)
			{
				HealthBar.fillAmount = 1f;
			}
		}
		
		// While damaged and holding more than 1 power, health regenerates at 1 point per second at
		// a cost of 1 power per second. The recharge sprite fills a fifth per second and restarts
		// from 0 when it reaches the eased health fraction. Otherwise the sprite fades by 5% per
		// frame.
		if(CurrentHealth < MaxHealth)
		{
			if(mrSuitPower > 1f)
			{
				mrSuitPower -= Time.deltaTime;
				CurrentHealth += Time.deltaTime;
				if(CurrentHealth > MaxHealth)
				{
					CurrentHealth = MaxHealth;
				}
				
				Power_Health_Recharge.fillAmount += Time.deltaTime / 5f;
				if(Power_Health_Recharge.fillAmount >= (LerpedHealth / MaxHealth))
				{
					Power_Health_Recharge.fillAmount = 0f;
				}
			}
			else
			{
				Power_Health_Recharge.fillAmount *= 0.95f;
			}
		}
		else
		{
			Power_Health_Recharge.fillAmount *= 0.95f;
		}
		
		if(Power_Health_Recharge.fillAmount < 0f)
		{
			Power_Health_Recharge.fillAmount = 0f;
		}
		
		mnUpdates++;
		
		if(mrSuitPower < 0f)
		{
			Debug.LogError("Negative suit power - how has this happened?");
			mrSuitPower = 0f;
		}
		
		float lrPowerThisFrame = 0f;

		// The headlight is found lazily by name. If there is no local player instance yet, the
		// rest of Update (labels, light, solar charge and bar fill) is skipped this frame.
		if(mHeadlight == null)
		{
            if (WorldScript.instance.localPlayerInstance == null)
			{
				return;
			}
			mHeadlight = GameObject.Find("Player Headlight").GetComponent<Light>();
		}
		
		Battery1_Label.text = mrSuitPower.ToString("F0") + "/" + mrMaxSuitPower.ToString("F0");
		Battery2_Label.text = SurvivalFogManager.GlobalDepth.ToString() + "m";


		// Holding right shift replaces the depth readout with save progress, unless a text field
		// is being edited.
		if (Input.GetKey(KeyCode.RightShift) && !UIManager.mbEditingTextField)
		{
			if (HUDManager.mnNodesQueuedForSave == 0)
			{
				if (HUDManager.mnCompressWorkRemaining > 0)
				{
					Battery2_Label.text = HUDManager.mnCompressWorkRemaining + " archives to compress!";
				}
				else
				{
					Battery2_Label.text = "Safe to exit";
				}
			}
			else
			{
				Battery2_Label.text = "Save Count : " + HUDManager.mnSegmentsSaved;
				Battery2_Label.text += "\nSave Queue : " + HUDManager.mnNodesQueuedForSave;
			}
			
		}


		// Range eases toward the target at 5 times deltaTime per second, and the cone widens with
		// it: at range 150 the spot angle is 80 + 30 = 110 degrees.
		mrLightDistance += (mrTargLightDist - mrLightDistance ) * Time.deltaTime * 5f;
		mHeadlight.range = mrLightDistance;
		mHeadlight.spotAngle = 80f + (mrLightDistance / 5);
		
		// Each press cycles 0, 15, 50, 150 and back to 0; a target that was decremented by the
		// drain below goes to the next step above it.
		if(Input.GetButtonDown("Headlight") && UIManager.AllowInteracting && !UIManager.mbEditingTextField)
		{
			if(mrTargLightDist < 15f)
			{
				mrTargLightDist = 15f;
			}
			else if(mrTargLightDist < 50f)
			{
				mrTargLightDist = 50f;
			}
			else if(mrTargLightDist < 150f)
			{
				mrTargLightDist = 150f;
			}
			else
			{
				mrTargLightDist = 0f;
			}

			HeadlightOff.SetActive(false);
			Headlight_Low.SetActive(false);
			Headlight_Med.SetActive(false);
			Headlight_Hi.SetActive(false);
			if(mrTargLightDist == 0f)
			{
				HeadlightOff.SetActive(true);
			}
			if(mrTargLightDist == 15f)
			{
				Headlight_Low.SetActive(true);
			}
			if(mrTargLightDist == 50f)
			{
				Headlight_Med.SetActive(true);
			}
			if(mrTargLightDist == 150f)
			{
				Headlight_Hi.SetActive(true);
			}
		}
		
		// Drain follows the current range, not the target: range 150 with efficiency 1 costs 15
		// power per second. When power cannot cover the drain or is at or below 1, the target
		// drops by 1 per frame instead, dimming the light down to 0.
		float lrThisUpdate = mrLightDistance * 0.1f * Time.deltaTime / mrHeadLightEfficiency;
		
		if(lrThisUpdate <= mrSuitPower && mrSuitPower > 1f)
		{
			mrSuitPower -= lrThisUpdate;
			lrPowerThisFrame += lrThisUpdate;
		}
		else
		{
			mrTargLightDist--;
			if(mrTargLightDist < 0f)
			{
				mrTargLightDist = 0f;
			}
		}

		// Solar charge applies only while the sun angle is positive and depth is above -50. It
		// adds sun angle times efficiency per second, so 1 power per second at noon with no
		// upgrade. mrLastSolarGain is zeroed only once power is full.
		if(mrSuitPower < mrMaxSuitPower)
		{
            if (SurvivalWeatherManager.mrSunAngle > 0 && SurvivalFogManager.GlobalDepth > -50)
            {
                mrLastSolarGain = Time.deltaTime * (SurvivalWeatherManager.mrSunAngle * mrSolarEfficiency);
                mrSuitPower += mrLastSolarGain;

                if (mrSuitPower > mrMaxSuitPower)
                {
                    mrSuitPower = mrMaxSuitPower;
                }
            }
		}
		else
		{
			mrLastSolarGain = 0f;
		}

		if(WorldScript.instance.localPlayerInstance.mbJetPack)
		{
			Jetpack.cachedGameObject.SetActive(true);
		}
		else
		{
			Jetpack.cachedGameObject.SetActive(false);
		}

		// The persistent state is marked dirty only on the frame the charge crosses from below
		// full to full.
		mrSuitFreeCapacity = mrMaxSuitPower - mrSuitPower;
		float lrPrevNormalised = mrNormalisedPower;
		mrNormalisedPower = mrSuitPower / mrMaxSuitPower;
		if(lrPrevNormalised < 1f)
		{
			if(mrNormalisedPower >= 1f)
			{
				if(WorldScript.mbHasPlayer)
				{
					WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.MarkDirty();
				}
			}
		}
        Battery_1.fillAmount = mrNormalisedPower;

    }
	
	/// <summary>
	/// Spends power only when enough is stored; otherwise it returns false and leaves power
	/// unchanged. mrPowerUsageBrightness rises by deltaTime per successful call, capped at 1.
	/// </summary>
	public bool UseFuel(float lrUsage)
	{
		if(mrSuitPower < lrUsage)
		{
			return false;
		}
		
		mrSuitPower -= lrUsage;
		if(mrSuitPower < 0f)
		{
			mrSuitPower = 0f;
			Debug.LogError("How did the suit power just go negative?");
		}
		
		
		mrPowerUsageBrightness += Time.deltaTime;
		if(mrPowerUsageBrightness > 1f)
		{
			mrPowerUsageBrightness = 1f;
		}
		
		return true;
	}
	
	/// <summary>
	/// Refills power to capacity, lifts health to at least 5, then marks the persistent state dirty
	/// if a player exists.
	/// </summary>
	public void Reset()
	{
		mrSuitPower = mrMaxSuitPower;
		if(CurrentHealth < 5f)
		{
			CurrentHealth = 5f;
		}
		if(WorldScript.mbHasPlayer)
		{
			WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.MarkDirty();
		}
	}
	
	/// <summary>
	/// Calls Die with the given reason only when Hurt reports health below 0. The 999 that Hurt
	/// returns while the player is dead or debounced never triggers it.
	/// </summary>
	public static float HurtWithReason(float lrDamage, bool lbSilent, string lDeathReason)
	{
		float lrHealthLeft = Hurt(lrDamage, lbSilent);
		if(lrHealthLeft < 0f)
		{
			if(SurvivalPlayerScript.instance != null)
			{
				SurvivalPlayerScript.instance.Die(lDeathReason);
			}
		}
		return lrHealthLeft;
	}
	
	/// <summary>
	/// Returns 999 with no change while the death debounce runs or the player is dead. Damage past
	/// zero health comes out of suit power, floored at 0: at 10 health, 30 damage leaves health at
	/// -20 and takes 20 power. Silent damage leaves mrTimeSinceDamage counting.
	/// </summary>
	public static float Hurt(float lrDamage, bool lbSilent)
	{
		if(WorldScript.instance.localPlayerInstance.mrDeathDebounce > 0f)
		{
			return 999f;
		}
		if(WorldScript.mLocalPlayer.meState == PlayState.Dead)
		{
			return 999f;
		}
		if(!lbSilent)
		{
			mrTimeSinceDamage = 0f;
		}
		CurrentHealth -= lrDamage;
		if(CurrentHealth < 0f)
		{
			mrSuitPower += CurrentHealth;
			if(mrSuitPower < 0f)
			{
				mrSuitPower = 0f;
			}
		}
		return CurrentHealth;
	}
}
