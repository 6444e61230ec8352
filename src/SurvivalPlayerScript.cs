/*
 * Runs the local player's survival-mode layer: a static tutorial progression, outward-sweeping
 * block "pings", a hold-to-scan handheld scanner that can flood-fill an ore vein, toxic-cavern
 * damage with camera filters, the rush-mode timer and death handling. Start finds scene templates
 * and camera filters and grants starting research. Update then runs the frame logic in order:
 * persisted-death check, rush timer, one-time UI setup, up to 512 ping steps, scan hints and
 * scanning. FixedUpdate drives the full-screen filters. DoPing only arms the sweep fields
 * (mnPingX, mnPingY, mnRad, mbDoingPing); UpdatePing, called from Update, does the work across
 * frames. Suit power on SurvivalPowerPanel is shared and spent by pings, scans and tutorial
 * rewards.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SurvivalPlayerScript : MonoBehaviour
{
	/// <summary>
	/// Steps are listed in play order, because TutorialSectionComplete advances by incrementing the
	/// value and comparisons such as "&lt; ScanSomething" rely on this ordering.
	/// </summary>
	public enum eTutorialState
	{
		GetFuelFromStorage,
		PutFuelInCPH,
		GetPowerFromBattery,
		PutPowerIntoExtractor,
		RemoveCoalFromHopper,
		ScanSomething,
		ResearchSomething,
		CraftSomething,
		NowFuckOff,
		/// <summary>
		/// These aliases reuse the numeric values of ScanSomething, ResearchSomething and the last
		/// step, so a check against either name of a pair behaves identically.
		/// </summary>
		GetIron = ScanSomething, ScannedSomething = ResearchSomething, TutorialComplete = NowFuckOff,
	}

	/// <summary>
	/// Static, so it is shared across the whole session; Start overwrites it with the last step
	/// when the loaded world has already finished the tutorial.
	/// </summary>
	static public eTutorialState meTutorialState = eTutorialState.PutFuelInCPH;

	/// <summary>
	/// Advances one step and grants any reward tied to the step it lands on. Without easy resources
	/// the two extractor and hopper steps are skipped. For example, from GetPowerFromBattery, ++
	/// gives PutPowerIntoExtractor, which is skipped to RemoveCoalFromHopper, which is skipped to
	/// ScanSomething, and the ScanSomething power reward below then fires.
	/// </summary>
	static public void TutorialSectionComplete()
	{
		Debug.LogWarning("Tutorial Moving from " + meTutorialState);
		++meTutorialState;

		// The two skip checks must stay in this order, because the second one tests the result of
		// the first.
		if(!DifficultySettings.mbEasyResources)
			if (meTutorialState == eTutorialState.PutPowerIntoExtractor)
				++meTutorialState;

		if (!DifficultySettings.mbEasyResources)
			if (meTutorialState == eTutorialState.RemoveCoalFromHopper)
				++meTutorialState;

		Debug.LogWarning("Tutorial Now at state " + meTutorialState);

		// Rewards 128 suit power, clamped to the maximum; with a hypothetical max of 1000 and 950
		// current, the result is 1078, clamped to 1000.
		if (meTutorialState == eTutorialState.ScanSomething)
		{
			SurvivalPowerPanel.mrSuitPower += 128;
			if(SurvivalPowerPanel.mrSuitPower > SurvivalPowerPanel.mrMaxSuitPower)
				SurvivalPowerPanel.mrSuitPower = SurvivalPowerPanel.mrMaxSuitPower;
		}

		// Reachable only with easy resources, since otherwise this state was skipped above.
		if(meTutorialState == eTutorialState.PutPowerIntoExtractor )
		{
			SurvivalPowerPanel.mrSuitPower += 128;
			if(SurvivalPowerPanel.mrSuitPower > SurvivalPowerPanel.mrMaxSuitPower)
				SurvivalPowerPanel.mrSuitPower = SurvivalPowerPanel.mrMaxSuitPower;
		}


		if( meTutorialState == eTutorialState.CraftSomething )
		{
			ItemBase someCopper = ItemManager.SpawnItem(ItemEntries.CopperBar);
			WorldScript.mLocalPlayer.mInventory.AddItem(someCopper);
			WorldScript.mLocalPlayer.mInventory.AddItem(someCopper);
		}

		// The last step gives easy-resources players extra items, then persists completion and
		// sets the handbook display delay to 5.
		if( meTutorialState == eTutorialState.NowFuckOff )
		{
			if(DifficultySettings.mbEasyResources)
			{
				//extra ammo:
				WorldScript.mLocalPlayer.mInventory.CollectValue(513, 0, 3);
				WorldScript.mLocalPlayer.mInventory.CollectValue(505, 2, 1);
			}

			CompleteTutorial();
			UIManager.mrHandbookDisplayDelay = 5.0f;
		}

	}

	/// <summary>
	/// Can be called from any step. It jumps straight to the final state, hands the player the
	/// laser drill, and saves the world flag so that Start skips the tutorial on the next load.
	/// </summary>
	static public void CompleteTutorial()
	{
		meTutorialState = eTutorialState.NowFuckOff;
		
		WeaponSelectScript.SetNextWeapon(eWeaponType.eLaserDrill);
		WorldScript.instance.mWorldData.mbTutorialCompleted = true;
		WorldScript.instance.SaveWorldSettings();
	}

	/// <summary>
	/// DoPing resets this to 0, and Update adds frame time to it every frame.
	/// </summary>
	static public float TimeSincePing = 1000.0f;
	/// <summary>
	/// Rises at 2 per second in a toxic cavern without a filter, capped at 40, and otherwise decays
	/// by 2% per fixed step. Starting at 20 means the sharpen filter begins enabled and fades out
	/// as the level decays.
	/// </summary>
	static public float mrToxicLevel = 20.0f;


	/// <summary>
	/// Set in Awake, so the most recently awakened instance wins.
	/// </summary>
	static public SurvivalPlayerScript instance;

	void Awake()
	{
		instance = this;
	}
	/// <summary>
	/// Only type 0 has an effect. It centres the completion effect on the selected block by adding
	/// half a cube to the block corner, then emits 1 particle from it and 64 from its "Subeffect"
	/// child, as a finished scan does.
	/// </summary>
	public void DoEffectAtPlayerSelection(int lnType)
	{
		//type 0 is ore
		if (lnType == 0)
		{
			ScanCompletionEffect.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos + new Vector3(0.5f, 0.5f, 0.5f);
			ScanCompletionEffect.Emit(1);
			ScanCompletionEffect.transform.Search("Subeffect").GetComponent<ParticleSystem>().Emit(64);
		}
	}
	private bool mbInited = false;

	/// <summary>
	/// Adds the helper components, caches scene objects and camera filters, then sets up tutorial
	/// state and the starting research.
	/// </summary>
	void Start()
	{
		UnityEngine.Debug.LogWarning("*** Configuring Survival Player ***");
		this.gameObject.AddComponent<SurvivalGrapplingHook>();
		this.gameObject.AddComponent<SurvivalParticleManager>();
		this.gameObject.AddComponent<RocketManager>();

		this.gameObject.AddComponent<FloatingCombatTextManager>();

		// OrePing, OrePing_Alt_1 and OreSphere are templates. They are hidden here and later
		// cloned with Instantiate and activated. GameObject.Find only returns active objects, so
		// this lookup has to happen before they are deactivated.
		mPingObj = GameObject.Find("OrePing");
		mPingObj.SetActive(false);
		mPingObj.GetComponent<MeshRenderer>().material.SetColor("Text Color",Color.green);
		mPingObj_Alt = GameObject.Find("OrePing_Alt_1");
		mPingObj_Alt.SetActive(false);
		ItemCollectionDigiStruct = GameObject.Find("Item Collect Effect").GetComponent<ParticleSystem>();

		mPingSphere = GameObject.Find("OreSphere");
		mPingSphere.SetActive(false);

		GameObject lMeteor = GameObject.Find("Meteorite");
		lMeteor.SetActive(false);

		mSharpenEffect = this.gameObject.GetComponentInChildren<CameraFilterPack_Sharpen_Sharpen>();

		mHexFilter = this.gameObject.GetComponentInChildren<CameraFilterPack_AAA_SuperHexagon>();
		m2x2Blur = this.gameObject.GetComponentInChildren<CameraFilterPack_Blur_Dithering2x2>();
		mBCSEffect = this.gameObject.GetComponentInChildren<CameraFilterPack_Color_BrightContrastSaturation>();

		// Blur and brightness/contrast/saturation start off; ControlFullScreenEffects turns them
		// on when toxic or damage state calls for them.
		mBCSEffect.enabled = false;
		m2x2Blur.enabled = false;

		ScanningEffect = GameObject.Find("ScanEffect").GetComponent<ParticleSystem>();
		VeinScanEffect = GameObject.Find("VeinScanEffect").GetComponent<ParticleSystem>();
		ScanCompletionEffect = GameObject.Find("ScanCompletionEffect").GetComponent<ParticleSystem>();

		UnityEngine.Debug.LogWarning("Player has already played for " + PlayerStats.instance.mnSecondsElapsed);
		UnityEngine.Debug.LogWarning("Player has gone as deep as " + PlayerStats.instance.DeepestDepth);

		UnityEngine.Debug.LogWarning("SPS starting up - mbTutorialCompleted is " + WorldScript.instance.mWorldData.mbTutorialCompleted);
		// A finished world jumps to the last tutorial step. A new tutorial instead starts with no
		// usable weapon and receives research that depends on the easy-resources setting.
		if(WorldScript.instance.mWorldData.mbTutorialCompleted)
		{
			meTutorialState = eTutorialState.NowFuckOff;
		}
		else
		{
			WeaponSelectScript.SetNextWeapon(eWeaponType.eTutorialNone);
			if(DifficultySettings.mbEasyResources)
			{
				//give a few recipes
				WorldScript.mLocalPlayer.mResearch.GiveResearch(eCubeTypes.OreCoal,TerrainData.GetDefaultValue(eCubeTypes.OreCoal));

				CraftData stuff = CraftData.GetCraftDataForType((ushort)(100 + 421),(ushort)50);
				WorldScript.mLocalPlayer.mResearch.GiveResearch(stuff);
			}
			else
			{
				WorldScript.mLocalPlayer.mResearch.GiveResearch(eCubeTypes.Wood, TerrainData.GetDefaultValue(eCubeTypes.Wood));
			}
		}
	}
	/// <summary>
	/// Num follows the real modes and acts as a count marker.
	/// </summary>
	public enum ePingMode
	{
		UnknownMaterial,
		Ore,
		Air,
		ColoredOre,
		Num
	}

	/// <summary>
	/// Suit power cost per mode. Any value not matched, such as Num, falls through to 64.
	/// </summary>
	public static float GetRequiredPower(ePingMode lPingMode)
	{
		if(lPingMode == ePingMode.ColoredOre)
		{
			return 384.0f;
		}
		else if(lPingMode == ePingMode.Ore)
		{
			return 64.0f;
		}
		else if(lPingMode == ePingMode.UnknownMaterial)
		{
			return 32.0f;
		}
		else if(lPingMode == ePingMode.Air)
		{
			return 64.0f;
		}
		return 64.0f;
	}

	/// <summary>
	/// Arms a new sweep. It sets the starting L1 radius, the growth rate and the cap on hits for
	/// the mode, then limits maxRadius to the loaded area. It spends power only when requirePower
	/// is set, and returns false without starting when the power is short.
	/// </summary>
	public bool DoPing(ePingMode lPingMode,ushort filter, bool requirePower)
	{
		mPingMode = lPingMode;
		// 0 means no filter; any other value makes OrePing accept only that exact cube type.
		mFilterType = filter;//For ore ping only!
		float lrRequiredPower = -1.0f;

		maxRadius = 96;//Oh so you CAN ping stuff not on screen, eh?
		if(mPingMode == ePingMode.Ore)
		{
			mnRad = 2;
			mnRadGrowRate = 4;

			mnMaxFind = 384;
		}
		if(mPingMode == ePingMode.ColoredOre)
		{
			mnRad = 2;
			mnRadGrowRate = 6;

			mnMaxFind = 2048;
		}
		if(mPingMode == ePingMode.UnknownMaterial)
		{
			mnRadGrowRate = 4;
			mnRad = 1;
			mnMaxFind = 384;
		}
		if(mPingMode == ePingMode.Air)
		{
			mnRad = 24;
			mnRadGrowRate = 16;
			mnMaxFind = 256;
		}
		//If I can ping stuff that isn't rendered then go ahead and change this
		int lMData = (WorldScript.instance.mnLoadDistance +2)*16;
		if(maxRadius > lMData)
		{
			maxRadius = lMData;
		}

		lrRequiredPower = GetRequiredPower(mPingMode);
		if(lrRequiredPower < 0.0f)
		{
			UnityEngine.Debug.LogError("Error, unknown ping type? " + lPingMode);
		}

		// The comparison is strict, so with exactly 64 suit power an Ore ping is refused.
		if(requirePower == false || SurvivalPowerPanel.mrSuitPower > lrRequiredPower)
		{
			TimeSincePing = 0.0f;
			
			// The cursor restarts at the origin of the current shell. mbDoingPing lets Update's
			// loop pick the sweep up on the next frame.
			mnPingX = 0;
			mnPingY = 0;
			mbDoingPing = true;
			mnFound = 0;

			AudioHUDManager.instance.PlayerOrePing();
			if(requirePower)
			{
				SurvivalPowerPanel.mrSuitPower -= lrRequiredPower;
			}

			// The expanding sphere visual spawns one unit above the player and grows to a maximum
			// of 356.
			Vector3 lPos = (WorldScript.instance.localPlayerInstance.transform.position);
			lPos.y += 1;
			GameObject lObj = (GameObject)Instantiate(mPingSphere,lPos,Quaternion.identity);
			lObj.SetActive(true);
			lObj.GetComponent<GrowConstantly>().mbWaitingForTrigger = false;
			lObj.GetComponent<GrowConstantly>().Max = 356.0f;
		}
		else
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Inside FixedUpdate, Unity's Time.deltaTime yields the fixed step. The per-second rates in
	/// ControlFullScreenEffects are scaled by that, while the multiplicative decays apply once per
	/// fixed step.
	/// </summary>
	void FixedUpdate()
	{
		ControlFullScreenEffects();
	}

	/// <summary>
	/// Vector3.zero means nothing is pending. After 30 particles are emitted the position is reset,
	/// so each position set on mItemCollectionPos plays once.
	/// </summary>
	public void DoItemCollectionEffect()
	{
		if(mItemCollectionPos != Vector3.zero)
		{
			ItemCollectionDigiStruct.transform.position = mItemCollectionPos;
			ItemCollectionDigiStruct.Emit(30);
			mItemCollectionPos = Vector3.zero;
		}
	}

	public static Vector3 mItemCollectionPos;

	/// <summary>
	/// Order matters here. The persisted-death check runs first, then work that needs the local
	/// player, then a one-time setup on the first frame the player exists, and finally ping, hint
	/// and scan work.
	/// </summary>
	void Update()
	{
		// A Health of -9999 marks a death carried over from a saved game. Die returns early once
		// the state is Dead, so repeating this call every frame does nothing further.
		if(CentralPowerHub.Health == -9999)
		{
			string lDeathMessage = "You died in a previous game! You're still dead!";
			if(DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.HardCore)
			{
				lDeathMessage += "\nThe CPH does not heal on Hardcore difficulty!";
			}

			Die(lDeathMessage);
			return;
		}

		SurvivalPlayerScript.TimeSincePing += Time.deltaTime;
		DoItemCollectionEffect();

		if(WorldScript.mLocalPlayer == null)
		{
			return;
		}

		// mnUpdates is incremented only after the null-player early return, so this setup runs on
		// the first frame the local player exists, not on the first frame overall.
		if(mnUpdates == 0)
		{
			WorldScript.mLocalPlayer.mInventory.VerifySuitUpgrades();
			SurvivalHotBarManager.SpawnSurvivalHotBar();

			GameObject lUI = GameObject.Find("UI Camera");
			if(DifficultySettings.mbRushMode)
			{
				RushModeLabel = lUI.transform.Search("RushMode_Timer_Label").gameObject.GetComponent<UILabel>();
				lUI.transform.Search("RushMode_Panel").gameObject.SetActive(true);
			}
			else
			{
				GameObject.Destroy(lUI.transform.Search("RushMode_Panel").gameObject);
			}
		}

		if(CentralPowerHub.Health > -9999)
		{
			mrRushTimer += Time.deltaTime;
			
			// The server pushes its timer into world data every frame. A client adopts a pushed
			// value once and then marks it consumed with -1.
			if(WorldScript.mbIsServer)
			{
				WorldScript.instance.mWorldData.mrRushTimer = mrRushTimer;
			}
			else
			{
				if(WorldScript.instance.mWorldData.mrRushTimer != -1)
				{
					mrRushTimer = WorldScript.instance.mWorldData.mrRushTimer;
					WorldScript.instance.mWorldData.mrRushTimer = -1.0f;
					
				}
			}

			// Catches the timer up to the world's played time. From a timer of 10 with 100 played,
			// one frame gives 10+50+1 = 61 and the next gives 61+50+1 = 112, which ends the
			// catch-up.
			if(mrRushTimer < WorldScript.instance.mWorldData.mrWorldTimePlayed)
			{
				mrRushTimer += WorldScript.instance.mWorldData.mrWorldTimePlayed/2.0f;
				mrRushTimer ++;
			}
			// Every 60 accumulated seconds, the timer is written back as the world's played time.
			mrRushWorldSaveRequest += Time.deltaTime;
			if(mrRushWorldSaveRequest >= 60.0f)
			{
				mrRushWorldSaveRequest = 0.0f;
				WorldScript.UpdateWorldPlayedTime(mrRushTimer);
			}
		}

		if(DifficultySettings.mbRushMode)
		{
			// Whole days are folded into the hour field. For example, 93784 s (1 day 2 h 3 min 4
			// s) shows as "26:03:04". D2 pads to at least two digits but does not truncate, so 100
			// hours or more shows three digits.
			System.TimeSpan lSpan = System.TimeSpan.FromSeconds(mrRushTimer);
			int lDays = lSpan.Hours;
			lDays += lSpan.Days*24;
			string lText = string.Format("{0:D2}:{1:D2}:{2:D2}",lDays,lSpan.Minutes,lSpan.Seconds);
			RushModeLabel.text = lText;
		}

		mnUpdates++;
		// While dead, 40 digistruct particles are emitted every frame. Otherwise the player dies
		// once both health and suit power are depleted.
		if(WorldScript.mLocalPlayer.meState == PlayState.Dead)
		{
			if (mDigiStruct == null)
			{
				UnityEngine.Debug.LogError("Error, mDigiStruct was null in Update!");
			}
			mDigiStruct.Emit(40);
		}
		else if(SurvivalPowerPanel.CurrentHealth < 0 && SurvivalPowerPanel.mrSuitPower < 1.0f)
		{
			Die("Ran out of health for some reason!");
		}
		if(WorldScript.instance == null)
		{
			UnityEngine.Debug.LogError("Error, WorldScript.instance was null in Update!");
		}
		// The digistruct particle system is looked up only once, after the game reports the player
		// as spawned.
		if(!mbInited && GameState.PlayerSpawned)
		{
			mbInited = true;
			mDigiStruct = GameObject.Find("Player Digistruct").GetComponent<ParticleSystem>();
			if(mDigiStruct == null)
			{
				Debug.LogError("Missing mDigiStruct!");
			}
		}
		// Runs once, on the first frame Steam and Achievements are both available. It returns
		// early, so that frame skips the ping, hint and scan work.
		if(SteamManager.Initialized && Achievements.instance != null && !mbShoppingListConfigured )
		{
			mbShoppingListConfigured = true;
			if(Achievements.instance == null)
			{
				UnityEngine.Debug.LogError("Error, Achievements.instance is null!");
			}
			if(Achievements.instance.IsAchievementUnlocked(Achievements.eAchievements.eSurvive) == false)
			{
				UnityEngine.Debug.LogWarning("User has never been in survival?");
			}
			else
			{
				UnityEngine.Debug.LogWarning("User is returning to survival!");
			}
			return;
		}

		// Each UpdatePing step tests at most two cells, so a frame examines at most 1024 cells;
		// the loop ends as soon as the sweep finishes.
		if(mbDoingPing)
		{
			for(int lb = 0; lb < 512; ++lb)
			{
				UpdatePing();
				if(mbDoingPing == false)
					break;
			}
		}
		UpdateNoScanHint();
		UpdateScanning();

	}
	private float mrToxicTime = 0.0f;
	/// <summary>
	/// Handles toxic-cavern damage, toxic-level decay, and blur, sharpen, saturation and hex damage
	/// filters.
	/// </summary>
	void ControlFullScreenEffects()
	{
		//Toxic fumes in the cavern of doom! Extra damage foo!
		if(SurvivalParticleManager.mbInToxicCavern && WorldScript.instance.localPlayerInstance.mbHasToxicFilter == false)
		{
			mrToxicTime += Time.deltaTime;
			mrToxicLevel += Time.deltaTime*2.0f;
			if(mrToxicLevel > 40)
				mrToxicLevel = 40.0f;

			m2x2Blur.enabled = true;
			// Blur strength is the square of the toxic level divided by 12: a level of 24 gives 4,
			// and the cap of 40 gives about 11.1. It is recomputed every step while in the cavern.
			mrBlurX = (mrToxicLevel/12f)*(mrToxicLevel/12f);

			if(WorldScript.instance.localPlayerInstance.mbHasToxicFilter && Random.Range(0,100) < 8)
			{
				mrToxicTime *= 0.9f;
				mrToxicLevel *= 0.9f;
			}

			// The pulse counter starts at 0, so the first step in the cavern lands a big hit: 1800
			// times the step, or 36 at a 0.02 s fixed step. After that, one big hit lands every 5
			// seconds, with 1 per second of the other kind in between.
			mrToxidHealthPulse -= Time.deltaTime;
			if(mrToxidHealthPulse < 0.0f)
			{
				SurvivalPowerPanel.Hurt(Time.deltaTime*1800.0f,false);
				mrToxidHealthPulse = 5.0f;//Every 5 seconds
			}
			else
			{
				SurvivalPowerPanel.Hurt(Time.deltaTime*1.0f,true);//1.0f per second
			}

			if(SurvivalPowerPanel.CurrentHealth < 0)
			{
				Die("Died from Toxic Fumes\nTry crafting a Toxic Filter!");
			}

		}
		else
		{
			// Outside the cavern, both values shrink by 2% per fixed step toward zero.
			mrToxicLevel *= 0.98f;
			mrToxicTime *= 0.98f;
		}

		// Saturation falls linearly with exposure time: 22.5 s gives 0.5 and 45 s gives 0.
		if(mrToxicTime > 0.1f)
		{
			mBCSEffect.enabled = true;
			CameraFilterPack_Color_BrightContrastSaturation.ChangeSaturation = (1.0f-(mrToxicTime/45f));

		}
		else
		{
			mBCSEffect.enabled=false;
		}

		if (mrToxicLevel > 0.1f)
		{
			// Sharpen strength is half the toxic level, so the cap of 40 gives 20.
			CameraFilterPack_Sharpen_Sharpen.ChangeValue = (mrToxicLevel / 2);
			mSharpenEffect.enabled = true;
		}
		else
		{
			mSharpenEffect.enabled = false;
		}

		// Blur fades by 0.5% per step, and below 36 by about 4% in total per step. It switches off
		// under 0.5. The vertical component swings with a sine of the horizontal one.
		if(m2x2Blur.enabled)
		{
			mrBlurX *= 0.995f;
			if(mrBlurX < 36)
			{
				mrBlurX *= 0.965f;
			}

			float lrY = UnityEngine.Mathf.Sin(mrBlurX * 0.135f) * (mrBlurX * 0.25f);
			CameraFilterPack_Blur_Dithering2x2.ChangeDistance = new Vector2(mrBlurX,lrY);

			if(mrBlurX < 0.5f)
			{
				m2x2Blur.enabled = false;
			}
		}

		//Damage Hexa effect
		if(SurvivalPowerPanel.mrTimeSinceDamage < 2.0f)
		{
			AlphaHexa = -SurvivalPowerPanel.mrTimeSinceDamage*5;
			Radius = SurvivalPowerPanel.mrTimeSinceDamage;
		}

		mHexFilter.HexaSize = mrHexSize;
		CameraFilterPack_AAA_SuperHexagon.ChangeSpotSize = SpotSize;
		CameraFilterPack_AAA_SuperHexagon.ChangeRadius = Radius;
		CameraFilterPack_AAA_SuperHexagon.ChangeBorderSize = BorderSize;

		CameraFilterPack_AAA_SuperHexagon.ChangeAlphaHexa = AlphaHexa;
		// The hex filter is off only while AlphaHexa sits within ±0.03, which covers the untouched
		// default of 0 and the first few milliseconds after a hit.
		if(AlphaHexa >= -0.03f && AlphaHexa < 0.03f)
		{
			mHexFilter.enabled = false;
		}
		else
		{
			mHexFilter.enabled = true;

		}
	}

	/// <summary>
	/// Inspector-tunable settings, copied into the SuperHexagon filter's static controls every
	/// fixed step.
	/// </summary>
	public float mrHexSize = 3.3f;
	public float SpotSize = 2.5f;
	public float Radius = 0.25f;
	public float BorderSize = 1.0f;
	public float AlphaHexa;

	/// <summary>
	/// During survival this hint waits until the tutorial reaches ScanSomething. After that it
	/// checks the block under the cursor every 40th update, and only while no scan is running.
	/// </summary>
	void UpdateNoScanHint()
	{
		if(WorldScript.meGameMode == eGameMode.eSurvival && meTutorialState < eTutorialState.ScanSomething)
		{
			return;
		}
		if(mbScanning == false && (mnUpdates%40)==0)
		{
			ushort lType = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType;
			ushort lVal	 = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockValue;
			// Unscanned blocks prompt a scan or a switch to the scanner; blocks that are scanned
			// but unresearched point the player to the Research Station.
			if(WorldScript.mLocalPlayer.mResearch.IsScanned(lType,lVal) == false)
			{
				if(WeaponSelectScript.meActiveWeapon == eWeaponType.eHandheldScanner)
				{
					string lText = "Unknown block detected...\nHold RMB to scan!";
					UIManager.instance.SetInfoText(lText,0.75f);
				}
				else
				{
					UIManager.instance.SetInfoText("Unknown block detected...\nPress M to switch to Ore Scanner!",0.75f);
					ARTHERPetSurvival.instance.SetARTHERReadoutText("Unknown block detected... Press M to switch to Ore Scanner!",10.0f);
				}
			}
			else if(WorldScript.mLocalPlayer.mResearch.IsKnown(lType,lVal) == false)
			{
				string lText = "Block has been scanned but not researched!\nReturn to your Research Station to identify it!" +
					"\nX to return to Build Gun";
				UIManager.instance.SetInfoText(lText,0.75f);
			}
			else if (WeaponSelectScript.meActiveWeapon == eWeaponType.eHandheldScanner)
			{
				//check for it not being a machine type
				TerrainDataEntry lEntry = TerrainData.mEntries[(int) lType];
				bool bIsMachine = false;

				if(lEntry == null || lEntry.tags == null)
				{
					Debug.LogWarning("Warning, whatever they had selected had no tags?");
					return;
				}

				for(int lT = 0; lT < lEntry.tags.Count; ++ lT)
				{
					if(lEntry.tags[lT] == TerrainData.eTags.Machinery)
						bIsMachine = true;
				}

				bIsMachine = true;

				if(bIsMachine == false)
				{
					string lName = TerrainData.GetNameForValue(lType,lVal);
					string lText = lName;
					lText += "has been researched!\n";
					if (meTutorialState != eTutorialState.NowFuckOff)
					{
						lText += "X to return to Build Gun\n";
					}
					UIManager.instance.SetInfoText(lText,0.75f);
				}
			}

		}
	}


	/// <summary>
	/// Hold-to-scan state machine. mbScanning marks that a session has started, mbScanDone marks
	/// the current target type as finished, and mScanTimer counts down from scanTime. Releasing the
	/// button or leaving the scanner clears both flags.
	/// </summary>
	void UpdateScanning()
	{
		if(OreScannerControl.mbVeinScanning && WeaponSelectScript.meActiveWeapon == eWeaponType.eHandheldScanner)
		{
			ushort lType = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType;
			ushort lVal	 = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockValue;

			if(mbScanning == false)
			{
				if(lType != eCubeTypes.NULL)
				{
					mScanTimer = scanTime;
					mScanType = lType;
					mbScanning = true;
					OreScannerControl.mbStartScanSound = true;
				}
			}

			if(mbScanDone == false)
			{
				//Do Scanning
				ScanningEffect.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos + new Vector3(0.5f,0.5f,0.5f);
				ScanningEffect.Emit(1);
				// Looking at a different cube type mid-scan restarts the countdown and the scan
				// sound.
				if(lType != mScanType)
				{
					mScanType = lType;
					mScanTimer = scanTime;
					AudioHUDManager.instance.Toggle();
					OreScannerControl.mbStartScanSound = true;
				}

				if(WorldScript.mLocalPlayer.mResearch.IsKnown(lType,lVal) == false)
				{
					if(WorldScript.mLocalPlayer.mResearch.IsScanned(lType,lVal) == false)
					{
						UIManager.instance.SetInfoText("Scanning unknown block...\nContinue to hold button to complete Scan",1.0f);
					}
					else
					{
						UIManager.instance.SetInfoText("Cannot re-scan block...\nAlready Scanned!\nReturn to your Research Station!",1.0f);
					}
				}
				else
				{
					string lActualName = TerrainData.GetNameForValue(lType,lVal);
					string lText = "ERROR";
					if(CubeHelper.IsOre(lType) == true)
					{
						lText = "Scanning " + lActualName + " vein...\nContinue to hold button to complete Scan";
					}
					else
					{
						lText = "Block Type: " + lActualName;
						lText = lText + "\nDistance : " + WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.CurrentDistance.ToString("F2") + "m.";
					}
					
					UIManager.instance.SetInfoText(lText,1.0f);
				}



				// With the defaults (5 per second over 3 s), a full scan drains 15 suit power.
				// When power falls short the timer resets to full instead of pausing, so progress
				// is lost.
				float lrCost = scanCost*Time.deltaTime;
				if(SurvivalPowerPanel.mrSuitPower >= lrCost)
				{
					mScanTimer -= Time.deltaTime;
					SurvivalPowerPanel.mrSuitPower -= lrCost;
				}
				else
				{
					mScanTimer = scanTime;
					OreScannerControl.mbStopScanSound = true;
				}
					
				// On completion the effect plays at the block centre, the scanner is flagged as
				// complete, and DoScan applies the result once, because mbScanDone blocks repeats.
				if(mScanTimer <= 0.0f)
				{
					mbScanDone = true;

					ScanCompletionEffect.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos + new Vector3(0.5f,0.5f,0.5f);
					ScanCompletionEffect.Emit(1);
					ScanCompletionEffect.transform.Search("Subeffect").GetComponent<ParticleSystem>().Emit(64);

					OreScannerControl.mbScanComplete = true;
					DoScan();
				}
			}
			else
			{
				// After completion, only a change of cube type re-arms the scanner. Another block
				// of the same type, even with a different value, is not rescanned.
				if(lType != mScanType)
				{
					mbScanDone = false;
					mScanType = lType;
					mScanTimer = scanTime;
					AudioHUDManager.instance.Toggle();
					OreScannerControl.mbStartScanSound = true;
				}
			}
		}
		else
		{
			if (mbScanning)
			{
				OreScannerControl.mbStopScanSound = true;
			}
			mbScanning = false;
			mbScanDone = false;
		}
	}

	/// <summary>
	/// Suit power drained per second of scanning, and seconds of holding needed to complete a scan.
	/// </summary>
	public float scanCost = 5.0f;
	public float scanTime = 3.0f;

    [HideInInspector]
	public bool mbScanning = false;
    [HideInInspector]
	public bool mbScanDone = false;
    [HideInInspector]
	public float mScanTimer = 0.0f;
    [HideInInspector]
	public ushort mScanType = 0;

    [HideInInspector]
	public ushort mFilterType = 0;

	/// <summary>
	/// Does nothing if the player is already dead. Otherwise it shows the death panel and sets the
	/// Dead state, then applies the difficulty's item penalty and posts the reason to chat.
	/// </summary>
	public void Die(string reason)
	{
		if(WorldScript.mLocalPlayer.meState == PlayState.Dead)
		{
			return;
		}

		if (UIManager.SteadyCamActive)
		{
			CamDetail.instance.DeactivateSteadyCam();
		}

		WeaponSelectScript.SetNextWeapon(eWeaponType.eLaserDrill);
		UIManager.instance.ShowDeathPanel(reason);
		WorldScript.mLocalPlayer.meState = PlayState.Dead;

		if(DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.Clumsy)
		{
			PlayerInventory lInventory = WorldScript.mLocalPlayer.mInventory;

			// Walks slot coordinates 0–9 by 0–7. Each occupied slot is removed, then dropped with
			// a random unit velocity and a lifetime of 86400.
			for(int lx = 0; lx < 10; lx++)
			{
				for(int ly = 0; ly < 8; ly++)
				{
					ItemBase lInstance = lInventory.GetItemAt(lx, ly);
					if(lInstance == null)
					{
						continue;
					}

					lInventory.RemoveItemAt(lx, ly);
					DroppedItemData lDroppedItem = WorldScript.instance.localPlayerInstance.DropItem(lInstance);
					lDroppedItem.mVelocity = UnityEngine.Random.onUnitSphere;
					lDroppedItem.mrLifeRemaining = 60*60*24;// never die, for the most part
				}
			}
			SurvivalHotBarManager.MarkAsDirty();
			SurvivalHotBarManager.MarkContentDirty();
		}

		// IronMan wipes the inventory outright; both penalty branches mark the hotbar layout and
		// contents for refresh.
		if(DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.IronMan)
		{
			WorldScript.mLocalPlayer.mInventory.ClearInventory();

			SurvivalHotBarManager.MarkAsDirty();
			SurvivalHotBarManager.MarkContentDirty();
		}

		GameManager.DoEasyChat(reason);
	}

	/// <summary>
	/// Every marker gets a faint purple by default. In ColoredOre mode a listed cube type replaces
	/// that colour, and the result is pushed through the child SetMPBColor component.
	/// </summary>
	void SetColorFromOre(ushort lCube,GameObject lObj)
	{
		Color lInitCol = new Color(0.5f,0.1f,1.0f,0.05f);
		if(mPingMode == ePingMode.ColoredOre)
		{


			if(lCube == eCubeTypes.OreCopper)
			{
				//Green
				lInitCol = new Color(0.05f,0.85f,0.1f,0.05f);
			}
			if(lCube == eCubeTypes.OreIron)
			{
				
				//Gold
				lInitCol = new Color(1.0f,0.3f,0.1f,0.05f);
			}
			if(lCube == eCubeTypes.OreTin)
			{
				//Blue
				lInitCol = new Color(0.15f,0.25f,0.9f,0.05f);
			}
			if(lCube == eCubeTypes.OreLithium)
			{
				//Cyan
				lInitCol = new Color(0.05f,0.9f,0.85f,0.05f);
			}
			if(lCube == eCubeTypes.OreBioMass)
			{
				//Diamond
				lInitCol = new Color(0.05f,0.35f,0.85f,0.05f);
			}
			if(lCube == eCubeTypes.OreTitanium)
			{
				//Cobalt
				lInitCol = new Color(0.15f,0.2f,1.0f,0.05f);
			}
			if(lCube == eCubeTypes.OreGold)
			{
				//Iron
				lInitCol = new Color(1.0f,1.0f,0.1f,0.05f);
			}
			if(lCube == eCubeTypes.OreNickel)
			{
				//cobalt
				lInitCol = new Color(0.15f,0.6f,0.4f,0.05f);
			}
			if (lCube == eCubeTypes.Uranium_T7)
			{
				//Fel
				lInitCol = new Color(0.75f,1.0f,0.0f,0.05f);
				
			}
			if(lCube == eCubeTypes.OreDiamond_T4_2)
			{
				//red
				lInitCol = new Color(1.0f,0.0f,0.0f,0.05f);
			}
			if(lCube == eCubeTypes.OreEmerald_T4_1)
			{
				//blue
				lInitCol = new Color(0.0f,0.0f,1.0f,0.05f);
			}
			if(lCube == eCubeTypes.OreRuby_T5_1)
			{
				//green
				lInitCol = new Color(0.0f,1.0f,0.0f,0.05f);
			}
			if(lCube == eCubeTypes.HardenedResin)
			{
				//SECRET SCANNABLE OBJECT!
				lInitCol = new Color(0.025f,0.025f,0.035f,0.075f);
			}

		}
		lObj.GetComponentInChildren<SetMPBColor>().Col1 = lInitCol;
		lObj.GetComponentInChildren<SetMPBColor>().SetCol();
	}

	/// <summary>
	/// Performs one step of a surface sweep over L1 (Manhattan) shells of radius mnRad. For the
	/// current x and y it sets z = R - |x| - |y| and tests the cells at +z and -z, then advances y,
	/// x and finally the radius. For example, at R=2, x=0, y=0 it tests (0,0,2) and (0,0,-2). It
	/// returns true when this step found a match.
	/// </summary>
	bool UpdatePing()
	{
		bool lbSound= false;
		if(lDebugParticle == null)
		{
			lDebugParticle = GameObject.Find("DebugParticles");
		}

		int lnX = mnPingX;
		int lnY = mnPingY;
		int lnZ = 0;

		int lnRad = mnRad;

		bool lbInRadius = true;
		int lnXY = Mathf.Abs(lnX);
		// Both limits are capped at maxRadius, so on a shell larger than the loaded area the x and
		// y ranges stay within the cap.
		int lnOtherSize = (lnRad - lnXY >= maxRadius) ? maxRadius : lnRad-lnXY;
		int lnMax = (lnRad >= maxRadius) ? maxRadius : lnRad;

		lnZ = (lnRad - lnXY) - Mathf.Abs(lnY);
		if(lnZ < -maxRadius || lnZ > maxRadius)
			lbInRadius = false;

		if(lbInRadius)
		{
			long lWorldX = WorldScript.instance.localPlayerInstance.mWorldX + lnX;
			long lWorldY = WorldScript.instance.localPlayerInstance.mWorldY + lnY;
			long lWorldZ = WorldScript.instance.localPlayerInstance.mWorldZ+ lnZ;

			Segment lSeg = WorldScript.instance.GetSegment(lWorldX,lWorldY,lWorldZ);
			// Cells in missing, ungenerated or destroyed segments are skipped without counting as
			// a hit.
			if(lSeg == null || !lSeg.mbInitialGenerationComplete || lSeg.mbDestroyed)
			{
			}
			else
			{
				ushort lCube = lSeg.GetCube(lWorldX,lWorldY,lWorldZ);
				ushort lValue = lSeg.GetCubeData(lWorldX,lWorldY,lWorldZ).mValue;
				
				bool lbFound = false;
				if(mPingMode == ePingMode.Ore || mPingMode == ePingMode.ColoredOre)
				{
					lbFound = OrePing(lCube,lValue);
				}
				else if(mPingMode == ePingMode.UnknownMaterial)
				{
					lbFound = UnknownMaterialPing(lCube,lValue);
				}
				else if(mPingMode == ePingMode.Air)
				{
					if(lCube == eCubeTypes.Air)
						lbFound = true;
				}
				
				// In ColoredOre mode, HardenedResin counts as a hit even when OrePing rejects it.
				if(mPingMode == ePingMode.ColoredOre)
				{
					if(lCube == eCubeTypes.HardenedResin)
					{
						lbFound = true;
					}
				}
				if (lbFound)
				{
					lbSound= true;
					Vector3 lPos = WorldScript.instance.localPlayerInstance.transform.position;
					// The marker sits at the centre of the hit cell: the player position floored
					// to a cube corner, plus the offset, plus half a cube.
					lPos.x = Mathf.Floor(lPos.x);
					lPos.y = Mathf.Floor(lPos.y);
					lPos.z = Mathf.Floor(lPos.z);
					lPos += new Vector3((float)lnX,(float)lnY,(float)lnZ);
					lPos += new Vector3(0.5f,0.5f,0.5f);
					
					GameObject lfxObj = SpawnPingObject(lPos,lCube);
					// Shrink speed depends on the largest axis offset: within 2 cubes 2.0, within
					// 15 cubes 1.25, within 31 cubes 1.1, otherwise the prefab's own rate. Ore
					// markers then shrink at half that rate, so they stay visible longer.
					if(lnX > -3 && lnY > -3 && lnZ > -3 && lnX < 3 && lnY < 3 && lnZ < 3)
					{
						lfxObj.GetComponent<ShrinkAndDestroy>().ShrinkRate = 
							2.0f;
					}
					else if(lnX > -16 && lnY > -16 && lnZ > -16 && lnX < 16 && lnY < 16 && lnZ < 16)
					{
						lfxObj.GetComponent<ShrinkAndDestroy>().ShrinkRate = 
							1.25f;
					}
					else if(lnX > -32 && lnY > -32 && lnZ > -32 && lnX < 32 && lnY < 32 && lnZ < 32)
					{
						lfxObj.GetComponent<ShrinkAndDestroy>().ShrinkRate = 
							1.1f;
					}
					if(CubeHelper.IsOre(lCube))
					{
						lfxObj.GetComponent<ShrinkAndDestroy>().ShrinkRate /= 2.0f;
					}

					SetColorFromOre(lCube,lfxObj);
					AudioHUDManager.instance.PlayerOreFound();
					mnFound++;
					// Reaching the mode's hit cap ends the whole sweep, not just this step.
					if(mnFound >= mnMaxFind)
					{
						UnityEngine.Debug.LogWarning("Stopping Ping due to MaxFind");
						mbDoingPing = false;
						return false;
					}
				}
			}
			
			// When z is 0 the mirrored cell is the same cell, so it is tested only once.
			if(lnZ != 0)
			{
				lWorldZ = WorldScript.instance.localPlayerInstance.mWorldZ - lnZ;
				
				lSeg = WorldScript.instance.GetSegment(lWorldX,lWorldY,lWorldZ);
				if(lSeg != null && lSeg.mbInitialGenerationComplete && !lSeg.mbDestroyed)
				{
					ushort lCube = lSeg.GetCube(lWorldX,lWorldY,lWorldZ);
					ushort lValue = lSeg.GetCubeData(lWorldX,lWorldY,lWorldZ).mValue;
					
					bool lbFound = false;
					if(mPingMode == ePingMode.Ore || mPingMode == ePingMode.ColoredOre)
					{
						lbFound = OrePing(lCube,lValue);
					}
					else if(mPingMode == ePingMode.UnknownMaterial)
					{
						lbFound = UnknownMaterialPing(lCube,lValue);
					}
					else if(mPingMode == ePingMode.Air)
					{
						if(lCube == eCubeTypes.Air)
							lbFound = true;
					}
					
					if(mPingMode == ePingMode.ColoredOre)
					{
						if(lCube == eCubeTypes.HardenedResin)
						{
							lbFound = true;
						}
					}
					if (lbFound)
					{
						lbSound= true;
						Vector3 lPos = WorldScript.instance.localPlayerInstance.transform.position;
						lPos.x = Mathf.Floor(lPos.x);
						lPos.y = Mathf.Floor(lPos.y);
						lPos.z = Mathf.Floor(lPos.z);
						lPos += new Vector3((float)lnX,(float)lnY,(float)-lnZ);
						lPos += new Vector3(0.5f,0.5f,0.5f);
						
						GameObject lfxObj = SpawnPingObject(lPos,lCube);
						// The bounds are symmetric, so testing the positive lnZ gives the same
						// band as the mirrored -lnZ cell.
						if(lnX > -3 && lnY > -3 && lnZ > -3 && lnX < 3 && lnY < 3 && lnZ < 3)
						{
							lfxObj.GetComponent<ShrinkAndDestroy>().ShrinkRate = 
								2.0f;
						}
						else if(lnX > -16 && lnY > -16 && lnZ > -16 && lnX < 16 && lnY < 16 && lnZ < 16)
						{
							lfxObj.GetComponent<ShrinkAndDestroy>().ShrinkRate = 
								1.25f;
						}
						else if(lnX > -32 && lnY > -32 && lnZ > -32 && lnX < 32 && lnY < 32 && lnZ < 32)
						{
							lfxObj.GetComponent<ShrinkAndDestroy>().ShrinkRate = 
								1.1f;
						}
						if(CubeHelper.IsOre(lCube))
						{
							lfxObj.GetComponent<ShrinkAndDestroy>().ShrinkRate /= 2.0f;
						}
						
						SetColorFromOre(lCube,lfxObj);
						AudioHUDManager.instance.PlayerOreFound();
						mnFound++;
						if(mnFound >= mnMaxFind)
						{
							UnityEngine.Debug.LogWarning("Stopping Ping due to MaxFind");
							mbDoingPing = false;
							return false;
						}
					}
				}
			}
		}

		// Moves y to the next cell. At the end of a row it steps x and restarts y at -(R-|x|).
		// Past the last x the radius grows: by 1 below 5, by 2 up to 16 when the rate exceeds 1,
		// then by the mode's rate. For Ore (rate 4) this gives 2,3,4,5,7,9,…,17,21,25…, so larger
		// shells are sampled sparsely.
		mnPingY++;
		if(mnPingY > lnOtherSize)
		{
			mnPingX++;
			if(mnPingX > lnMax)
			{
				if(mnRad < 5)
					mnRad ++;
				else if(mnRad <= 16)
				{
					if(mnRadGrowRate > 1)
						mnRad += 2;
					else
						mnRad += mnRadGrowRate;
				}
				else
				{
					mnRad += mnRadGrowRate;
				}
				lnMax = (mnRad >= maxRadius) ? maxRadius : mnRad;
				mnPingX = -lnMax;
			}
			lnXY = Mathf.Abs(mnPingX);
			lnOtherSize = (mnRad - lnXY >= maxRadius) ? maxRadius : mnRad-lnXY;
			mnPingY = -lnOtherSize;
		}
		
		// The sweep ends once the radius passes the loaded-area cap set in DoPing.
		if(mnRad > maxRadius)
		{
			UnityEngine.Debug.LogWarning("Stopping Ping due to MaxRad");
			mbDoingPing = false;
			return false;
		}
		return lbSound;
		
	}
	/// <summary>
	/// Four cube types use the alternate marker template. The chosen template is cloned at the
	/// position, activated, and its shrink timer started.
	/// </summary>
	GameObject SpawnPingObject(Vector3 lPos,ushort CubeType)
	{
		GameObject lPOBJ = mPingObj;
		if(CubeType == eCubeTypes.HardenedResin)
		{
			lPOBJ = mPingObj_Alt;
		}
		if(CubeType == eCubeTypes.OreGold)//Iron
		{
			lPOBJ = mPingObj_Alt;
		}
		if(CubeType == eCubeTypes.OreNickel)//Cobalt Raw
		{
			lPOBJ = mPingObj_Alt;
		}
		if(CubeType == eCubeTypes.OreTitanium)//Cobalt
		{
			lPOBJ = mPingObj_Alt;
		}
		GameObject lObj = (GameObject)Instantiate(lPOBJ,lPos,Quaternion.identity);
		lObj.SetActive(true);
		lObj.GetComponent<ShrinkAndDestroy>().mbWaitingForTrigger = false;
		return lObj;
	}

	/// <summary>
	/// Matches any cube the player has not researched, apart from air, alien plants and crystals.
	/// </summary>
	bool UnknownMaterialPing(ushort lCube,ushort lValue)
	{
		if(lCube == eCubeTypes.Air)
			return false;
		if(lCube == eCubeTypes.AlienPlant)
			return false;
		if(lCube == eCubeTypes.Crystal)
			return false;

		return (!WorldScript.mLocalPlayer.mResearch.IsKnown(lCube,lValue));
	}

	/// <summary>
	/// Ore pings show only researched blocks. With a filter set, only the cube type is compared and
	/// the value is ignored; without one, any resource type matches.
	/// </summary>
	bool OrePing(ushort lCube,ushort lValue)
	{
		if(!WorldScript.mLocalPlayer.mResearch.IsKnown(lCube,lValue))
			return false;

		if (mFilterType != 0)
			return lCube == mFilterType;
			
		return BuildPermissionScript.IsResource(lCube);
	}

	bool MachinePing(ushort lCube,ushort lValue)
	{
		return CubeHelper.HasEntity(lCube);
	}

	/// <summary>
	/// Both collections exist only while AnalyseVein runs and are set to null when it finishes.
	/// </summary>
	private System.Collections.Generic.Queue<CubeCoord> queuedLocations;//This queue contains the locations that need exploring
	private System.Collections.Generic.HashSet<CubeCoord> visitedLocations;//This hash contains all the locations we've successfully touched into an array already
	
	ushort searchType = 0;//Type we're searching for.
	int searchVolume;
	int searchOreTotal = 0;

	/// <summary>
	/// Applies a completed scan of the selected block. An unknown, unscanned block is recorded as
	/// scanned and can advance the ScanSomething tutorial step. An unknown block that is already
	/// scanned is refused. A known ore triggers a vein analysis, and any other known block just
	/// shows its name.
	/// </summary>
	void DoScan()
	{
        UnityEngine.Debug.Log("Doing scan");

		ushort lType = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType;
		ushort lVal	 = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockValue;

		if(WorldScript.mLocalPlayer.mResearch.IsKnown(lType,lVal) == false)
		{
			if(WorldScript.mLocalPlayer.mResearch.IsScanned(lType, lVal) == false)
			{
				//Scan and then return we have to analyse again...
				WorldScript.mLocalPlayer.mResearch.Scan(lType,lVal);

				AudioHUDManager.instance.OrePickup();
				if(WorldScript.meGameMode == eGameMode.eSurvival)
				{
					if(meTutorialState == eTutorialState.ScanSomething)
					{
						TutorialSectionComplete();
						UIManager.instance.SetInfoText("Scanned new Block!\nReturn to your Research Station!",5);
					}
					else
					{
						UIManager.instance.SetInfoText("Scanned new Block!\nReturn to your Research Station!\nX to select Build Gun",5);
					}
				}
			}
			else
			{
				if(meTutorialState > eTutorialState.NowFuckOff)
				{
					UIManager.instance.SetInfoText("Already Scanned!\nReturn to your Research Station!\nX to select Build Gun",5);
				}
				else
				{
					UIManager.instance.SetInfoText("Already Scanned!\nReturn to your Research Station!",5);
				}
				AudioHUDManager.instance.HUDFail();
			}
		}
		else if (CubeHelper.IsOre(lType))
		{
			//Explore the currently selected ore
			AnalyseVein();
			AudioHUDManager.instance.OrePickup();
		}
		else
		{
			string lName = TerrainData.GetNameForValue(lType,lVal);
			string lText = string.Format("Block Type: {0}\nAlready Known",lName);
			UIManager.instance.SetInfoText(lText,2.0f);
			AudioHUDManager.instance.HUDFail();
		}
	}
	
	/// <summary>
	/// Breadth-first flood fill from the selected block through face-adjacent cells of the same
	/// cube type. Each matched cell adds 1 m3 to the volume and its value, capped per cell, to the
	/// ore total. Cells whose type comes back as NULL stop the fill in that direction.
	/// </summary>
	void AnalyseVein()
	{
		queuedLocations = new System.Collections.Generic.Queue<CubeCoord>();
		visitedLocations = new System.Collections.Generic.HashSet<CubeCoord>();
		
		searchType = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType;
		
		searchVolume = 0;
		searchOreTotal = 0;
		
		SearchNeighbour(WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockX, WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockY, WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockZ);
		CubeCoord lCoords = CubeCoord.Invalid;
		
		while (queuedLocations.Count > 0)
		{
			lCoords = queuedLocations.Dequeue();
			visitedLocations.Add(lCoords);
			
			SearchNeighbour(lCoords.x + 1, lCoords.y, lCoords.z);
			SearchNeighbour(lCoords.x - 1, lCoords.y, lCoords.z);
			SearchNeighbour(lCoords.x, lCoords.y + 1, lCoords.z);
			SearchNeighbour(lCoords.x, lCoords.y - 1, lCoords.z);
			SearchNeighbour(lCoords.x, lCoords.y, lCoords.z + 1);
			SearchNeighbour(lCoords.x, lCoords.y, lCoords.z - 1);
		}
		
		string lOreName = "unknown";
		TerrainDataEntry lTDEntry = TerrainData.mEntries[(int)searchType]; // should be non-null; if so, it's a bug somewhere in here
		if (lTDEntry != null)
		{
			lOreName = lTDEntry.Name;
		}

		// N0 adds thousands separators. From one million upward the total is shown in millions
		// with four decimals, so 2500000 appears as "2.5000m".
		string lText = string.Format("Ore Report:\nType: {0}\nVolume: {1} m3\nTotal Ore Amount: {2:N0}", lOreName,searchVolume, searchOreTotal);
		if(searchOreTotal >= 1000000)
		{
			lText = string.Format("Ore Report:\nType: {0}\nVolume: {1} m3\nTotal Ore Amount: {2:N4}m", lOreName,searchVolume, searchOreTotal / 1000000.0);
		}
		Debug.Log(lText);
		UIManager.instance.SetInfoText(lText,10);

		queuedLocations = null;
		visitedLocations = null;
	}
	
	void SearchNeighbour(long x, long y, long z)
	{
		ushort lCube = WorldScript.instance.mPlayerFrustrum.GetCube(x, y, z);
		
		if (lCube == eCubeTypes.NULL)
			return;
		
		if (lCube == searchType)
		{
			CubeCoord lLoc = new CubeCoord(x, y, z);
			// Checking both the visited set and the queue ensures each cell is counted and shown
			// exactly once, even though neighbouring cells reach it several times.
			if (!visitedLocations.Contains(lLoc) && !queuedLocations.Contains(lLoc))
			{
				queuedLocations.Enqueue(lLoc);
				searchVolume += 1;
				int lOreValue = WorldScript.instance.mPlayerFrustrum.GetCubeData(x, y, z).mValue;
				
				VeinScanEffect.transform.position = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(x,y,z) + new Vector3(0.5f,0.5f,0.5f);
				VeinScanEffect.Emit(1);
				// A single cell contributes at most 1280, so a cell holding 1500 adds 1280.
				if (lOreValue > 1280)
					lOreValue = 1280;
				searchOreTotal += lOreValue;
			}
		}
	}


	private float mrToxidHealthPulse = 0.0f;
	
	/// <summary>
	/// Starts a horizontal blur of the given strength, which ControlFullScreenEffects then decays.
	/// For example, 40 loses 0.5% per step until it drops below 36, then about 4% per step, and
	/// switches off under 0.5.
	/// </summary>
	public void DoDamageAnim(float lrAmount)
	{
		m2x2Blur.enabled = true;
		mrBlurX = lrAmount;
		CameraFilterPack_Blur_Dithering2x2.ChangeDistance = new Vector2(mrBlurX,0);
	}
	private CameraFilterPack_AAA_SuperHexagon mHexFilter;
	private CameraFilterPack_Blur_Dithering2x2 m2x2Blur = null;
	private CameraFilterPack_Sharpen_Sharpen mSharpenEffect;
	private CameraFilterPack_Color_BrightContrastSaturation mBCSEffect;

	bool mbShoppingListConfigured = false;
	float mrDeathTimer;
	float mrBlurX;

	float mrRushTimer = 0;
	float mrRushWorldSaveRequest = 0;

	UILabel RushModeLabel;
	/// <summary>
	/// Also paces UpdateNoScanHint, which runs only on every 40th update.
	/// </summary>
	int mnUpdates=0;//Needed to layout the HP bar when we start

	GameObject mPingObj;
	GameObject mPingObj_Alt;
	GameObject mPingSphere;
	public ParticleSystem mDigiStruct;
	GameObject lDebugParticle = null;
	public Material PingMaterial;

	int mnRadGrowRate=4;

	/// <summary>
	/// Sweep cursor: current x and y within the shell and the current L1 radius, advanced only by
	/// UpdatePing and reset by DoPing.
	/// </summary>
	int mnPingX;
	int mnPingY;
	int mnRad;
	/// <summary>
	/// Outer radius limit for the sweep, overwritten by DoPing before each ping.
	/// </summary>
	int maxRadius = 64;
	int maxx;
	int maxy;
	/// <summary>
	/// Per-ping cap on hits and the running count of hits; the sweep stops when the count reaches
	/// the cap.
	/// </summary>
	int mnMaxFind = 256;
	int mnFound;

	ParticleSystem ScanningEffect;
	ParticleSystem VeinScanEffect;
	ParticleSystem ScanCompletionEffect;
	ParticleSystem ItemCollectionDigiStruct;
	bool mbDoingPing = false;
	ePingMode mPingMode;
}
