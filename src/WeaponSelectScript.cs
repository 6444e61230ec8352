/*
 * Picks which handheld tool the local player holds and shows the matching model. Each frame,
 * Update sets the pending weapon from the tutorial state or from input (shift plus the scroll
 * wheel cycles, buttons jump straight to a tool). When the pending weapon differs from the active
 * one, it hides the old model, shows the new one, sets HUD rules and tells the UI. The static
 * fields let other code request a switch through SetNextWeapon, which the next Update then
 * applies.
 */
using UnityEngine;
using System;

#pragma warning disable 0184
public class WeaponSelectScript : MonoBehaviour
{
	/// <summary>
	/// Shared by all code through the statics; a switch happens only when meNextWeapon differs from
	/// meActiveWeapon.
	/// </summary>
	public static eWeaponType meActiveWeapon = eWeaponType.eNone;
	public static eWeaponType meNextWeapon;

	public GameObject LaserDrillMK1;
	public GameObject LaserDrillMK2;
	public GameObject PaintGun;
	public GameObject WeatherStaff;
	public GameObject HandheldScanner;
	public GameObject Raygun;

	public GameObject UICam;

	/// <summary>
	/// The MK2 state last seen, used to swap the drill model when the inventory flag changes.
	/// </summary>
	public static bool mbHadMK2Gun = false;

	// Use this for initialization
	void Start()
	{
		// The drill model is shown while the active weapon is still eNone, so the first Update
		// switches from eNone to the drill and applies its HUD rules.
		meActiveWeapon = eWeaponType.eNone;
		meNextWeapon = eWeaponType.eLaserDrill;

		LaserDrillMK1.SetActive(false);
		LaserDrillMK2.SetActive(false);
		SetWeaponActive(eWeaponType.ePaintGun, false);
		SetWeaponActive(eWeaponType.eWeatherStaff, false);
		SetWeaponActive(eWeaponType.eHandheldScanner, false);
		SetWeaponActive(eWeaponType.eRayGun, false);

		SetWeaponActive(eWeaponType.eLaserDrill, true);
	}
	
	// Update is called once per frame
	void Update()
	{
        // While typing, or while paused, the method returns early, so pending switches and the MK2
        // model swap wait until input is free again.
        if (UIManager.mbEditingTextField || Console.IsOpen)
        {
            return;
        }

        if (UIManager.GamePaused)
			return;

        // Before the player has scanned something, input is ignored: the default is eTutorialNone,
        // the tutorial scan states force the scanner, and one later state forces the drill.
        if (WorldScript.meGameMode == eGameMode.eSurvival && SurvivalPlayerScript.meTutorialState < SurvivalPlayerScript.eTutorialState.ScannedSomething)
 		{
 			LaserDrillMK1.SetActive(false);
			LaserDrillMK2.SetActive(false);
			SetNextWeapon(eWeaponType.eTutorialNone);

            if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.ScanSomething || SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.ResearchSomething)
                SetNextWeapon(eWeaponType.eHandheldScanner);
            if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.NowFuckOff)
                SetNextWeapon(eWeaponType.eLaserDrill);
 		}
		else
		{
			if (UIManager.AllowInteracting)
			{
				#region weapon select
				// Shift plus scroll down, survival: drill, ray gun, scanner, paint gun, drill.
				// Creative: drill, weather staff, paint gun, drill.
				if (Input.GetAxis ("Mouse ScrollWheel") < 0f && Input.GetKey (KeyCode.LeftShift))
				{
					if (meActiveWeapon == eWeaponType.eNone)
						meNextWeapon = eWeaponType.eLaserDrill;
					else if (meActiveWeapon == eWeaponType.eLaserDrill && WorldScript.meGameMode == eGameMode.eSurvival)
						meNextWeapon = eWeaponType.eRayGun;
					else if (meActiveWeapon == eWeaponType.eLaserDrill)
						meNextWeapon = eWeaponType.eWeatherStaff;
					else if (meActiveWeapon == eWeaponType.eRayGun){
                        var weaponType = eWeaponType.eHandheldScanner;
                        meNextWeapon = weaponType;
                        meNextWeapon = weaponType;
                    } else if (meActiveWeapon == eWeaponType.eHandheldScanner || meActiveWeapon == eWeaponType.eWeatherStaff)
						meNextWeapon = eWeaponType.ePaintGun;
					else 
						meNextWeapon = eWeaponType.eLaserDrill;
				}
				// Shift plus scroll up, survival: drill, paint gun, scanner, ray gun, drill.
				// Creative: drill, paint gun, weather staff, drill.
				if (Input.GetAxis ("Mouse ScrollWheel") > 0f && Input.GetKey (KeyCode.LeftShift))
				{
					if (meActiveWeapon == eWeaponType.eNone)
						meNextWeapon = eWeaponType.eLaserDrill;
					else if (meActiveWeapon == eWeaponType.eLaserDrill)
						meNextWeapon = eWeaponType.ePaintGun;
					else if (meActiveWeapon == eWeaponType.ePaintGun && WorldScript.meGameMode == eGameMode.eSurvival)
					{
                        var weaponType = eWeaponType.eHandheldScanner;
                        meNextWeapon = weaponType;
                        meNextWeapon = weaponType;
                    }
					else if (meActiveWeapon == eWeaponType.ePaintGun)
						meNextWeapon = eWeaponType.eWeatherStaff;
					else if (meActiveWeapon == eWeaponType.eHandheldScanner)
						meNextWeapon = eWeaponType.eRayGun;
					else if (meActiveWeapon == eWeaponType.eRayGun || meActiveWeapon == eWeaponType.eWeatherStaff)
						meNextWeapon = eWeaponType.eLaserDrill;
					else 
						meNextWeapon = eWeaponType.eLaserDrill;
				}
				if (Input.GetButtonDown ("Build Gun") && UIManager.AllowInteracting)
					meNextWeapon = eWeaponType.eLaserDrill;
				// Ray gun and scanner keys work only in survival, and the weather staff key only
				// in creative.
				if (WorldScript.meGameMode == eGameMode.eSurvival)
				{
					if (Input.GetButtonDown ("Ray Gun") && UIManager.AllowInteracting)
						meNextWeapon = eWeaponType.eRayGun;
					if (Input.GetButtonDown ("Scanning Tool") && UIManager.AllowInteracting)
						meNextWeapon = eWeaponType.eHandheldScanner;
				}
				if (WorldScript.meGameMode == eGameMode.eCreative && Input.GetButtonDown ("Weather Staff") && UIManager.AllowInteracting)
					meNextWeapon = eWeaponType.eWeatherStaff;
				if (Input.GetButtonDown ("Paint Gun") && UIManager.AllowInteracting)
					meNextWeapon = eWeaponType.ePaintGun;
				#endregion
			}
		}
		if (meNextWeapon != meActiveWeapon)
		{
            // Clients copy the choice into the local player and flag the client thread so the
            // selection is sent to the server.
            if (!WorldScript.mbIsServer)
            {
                WorldScript.instance.localPlayerInstance.mPlayer.mCurrentWeapon = meNextWeapon;
                NetworkManager.instance.mClientThread.mbSendSelectionChange = true;
            }
            
            //if the player switches to a weapon, it should disable steady cam mode.
            if (meNextWeapon != eWeaponType.eNone && UIManager.SteadyCamActive)
            {
                CamDetail.instance.DeactivateSteadyCam();
            }
            Debug.LogWarning ("Switching from weapon " + meActiveWeapon.ToString() + " to " + meNextWeapon.ToString());
			// The old weapon is hidden before the new one is shown; when both are the drill, the
			// drill models are reset between the two calls.
			SetWeaponActive (meActiveWeapon, false);
			SetWeaponActive (meNextWeapon, true);
			meActiveWeapon = meNextWeapon;
			UIManager.instance.ChangeWeaponRelatedDisplays(meActiveWeapon);
		}
		// Reapplying the drill makes SetWeaponActive choose MK1 or MK2 again, so a newly gained
		// MK2 gun appears without a switch.
		if (WeaponSelectScript.mbHadMK2Gun != PlayerInventory.mbPlayerHasMK2BuildGun)
		{
			if (meActiveWeapon == eWeaponType.eLaserDrill)
				SetWeaponActive(eWeaponType.eLaserDrill, true);
			WeaponSelectScript.mbHadMK2Gun = PlayerInventory.mbPlayerHasMK2BuildGun;
		}
	}

	public static void SetNextWeapon(eWeaponType leType)
	{
		meNextWeapon = leType;
	}

	void SetWeaponActive(eWeaponType leType, bool lbActive)
	{
		// The two "none" states only set HUD rules and show no model.
		if (leType == eWeaponType.eNone)
		{
			if(lbActive)
				UIManager.UpdateUIRules("Weapon", UIRules.HideHud | UIRules.HideHotBar | UIRules.HideCrossHair);
			return;
		}
		if (leType == eWeaponType.eTutorialNone)
		{
			if (lbActive)
				UIManager.UpdateUIRules("Weapon", UIRules.HideHotBar | UIRules.ShowCrossHair);
			return;
		}
		GameObject lGO = null;
		// Both drill models are hidden first; outside survival MK2 is always used, in survival it
		// depends on whether the inventory has the MK2 gun.
		if (leType == eWeaponType.eLaserDrill)
		{
			LaserDrillMK1.SetActive(false);
			LaserDrillMK2.SetActive(false);
			lGO = LaserDrillMK2;
			if (WorldScript.meGameMode == eGameMode.eSurvival)
				if (PlayerInventory.mbPlayerHasMK2BuildGun)
					lGO = LaserDrillMK2;
				else
					lGO = LaserDrillMK1;
			if (lbActive)
				UIManager.UpdateUIRules("Weapon", UIRules.ShowHotBar | UIRules.ShowCrossHair);
		}

		if (leType == eWeaponType.eWeatherStaff)
		{
			lGO = WeatherStaff;
			if (lbActive) UIManager.UpdateUIRules("Weapon", UIRules.HideHotBar | UIRules.ShowCrossHair);
		}
		if (leType == eWeaponType.eHandheldScanner)
		{
			lGO = HandheldScanner;
			if (lbActive) UIManager.UpdateUIRules("Weapon", UIRules.HideHotBar | UIRules.ShowCrossHair);
		}
		if (leType == eWeaponType.eRayGun)
		{
			lGO = Raygun;
			if (lbActive) UIManager.UpdateUIRules("Weapon", UIRules.HideHotBar | UIRules.HideCrossHair);
		}
		if (leType == eWeaponType.ePaintGun)
		{
			if(lbActive)
			{
				UIManager.UpdateUIRules("Weapon",UIRules.HideHotBar | UIRules.ShowCrossHair);	
				// The achievement unlock is attempted every time the paint gun is shown.
				Achievements.instance.UnlockAchievement(Achievements.eAchievements.eUsePaintGun, false);
			}
			lGO = PaintGun;
		}
		lGO.SetActive(lbActive);
	}

}
