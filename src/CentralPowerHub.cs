/*
 * Runs the central power hub, a 3x3x3 multiblock whose center entity (lValue 0 or 1) owns all the
 * working state, while the other 26 blocks only forward fuel queries to it through mLinkedCenter.
 * Each low-frequency tick on the center links waiting neighbours, scans one outer-shell cell for
 * consumers and hoppers, hands power out round-robin, then updates health, segment paging
 * highlights, the clearing column above the hub, sky-visibility raycasts and generation from
 * isotope, solar and burned fuel. UnityUpdate binds the game object once and drives visuals and
 * tutorial pieces from the same fields. Health, Destroyed, the visibility cache and the random
 * generator are static, so they hold whatever the most recently constructed center set; Damage and
 * GetValidVisIndex read and write them without an instance.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;



public class CentralPowerHub : MachineEntity
{
	public const float TakePowerTransferRate = 120.0f;
	/// <summary>
	/// Divisor for mrNormalisedMaterialConsumption in UpdatePower, so 30 seconds of burn left shows
	/// as 0.5 in the UI animation.
	/// </summary>
	public const float AddPowerTransferRate = 60.0f;

	/// <summary>
	/// Stored energy. The constructor sets it to full, and LowFrequencyUpdate, UpdatePower and Read
	/// clamp it to mrMaxPower.
	/// </summary>
	public float													mrCurrentPower;
	public float													mrMaxPower = 1000.0f;
	public float													mrTransferRate = 32.0f;			// Distribute 32 joules / sec (model value, NOT frame time value)
	public string													mText;
	/// <summary>
	/// mrRemainingCapacity and mrSparePowerCapacity are both derived as max minus current at the
	/// start and end of UpdatePower, so within that method they are the values from before the
	/// isotope gain.
	/// </summary>
	public float													mrRemainingCapacity;
	public float													mrSparePowerCapacity;
	public float													mrNormalisedPower;
	public float													mrNormalisedMaterialConsumption;
	public float													mrTimeLeftToConsumeMaterial;	// 0 if not currently consuming material, 
	/// <summary>
	/// Total calories of the fuel item being burned, picked by cube type in AddResourceToConsume.
	/// </summary>
	private float													mrCaloriesInConsumedMaterial;
	/// <summary>
	/// Base isotope trickle per unit of low-frequency time step, multiplied by mrIsotopeRateScalar;
	/// with a step of 1 it adds 0.1.
	/// </summary>
	private float													mrIsotopeRate = 0.1f;
	/// <summary>
	/// Even burn rate: the item's calories divided by the burn time.
	/// </summary>
	private float													mrCaloriesPerSec;
	public float													mrCaloriesLeftToConsume;
	private float													mrSolarEfficiency = 1.0f;
	private float													mrIsotopeRateScalar = 1.0f;
	private float													mrSolarRateScalar = 1.0f;
	public string													ConsumableName = "Empty";
	public string													ConsumableIconName = "Empty";

	/// <summary>
	/// Consumers and hoppers found on the outer shell by LookForPowerConsumersAndHoppers, one cell
	/// per tick; entries are pruned when null or flagged for deletion.
	/// </summary>
	public List<PowerConsumerInterface>							mAttachedPCI = new List<PowerConsumerInterface>();
	public List<StorageHopper>									mExtractInventories = new List<StorageHopper>();

	bool         				    mbDoDebugResearchStationInjection = true;
	eGameMode       mPrevGameMode = eGameMode.eUnknown;

	/// <summary>
	/// mbCheckedSolar becomes true once the upward probe in UpdatePower ends; mbSolarBlocked then
	/// says whether it found a solid cube first. mnSolarCheckLength is how far up the probe has
	/// reached.
	/// </summary>
	private bool													mbCheckedSolar = false;
	private int														mnSolarCheckLength = 0;
	private bool													mbSolarBlocked = false;
	/// <summary>
	/// Set in UnityUpdate from the object's up vector; only an upright hub runs the solar probe.
	/// </summary>
	private bool													mbUpright = false;
	/// <summary>
	/// False until UnityUpdate has cached the object's children; DropGameObject and UnitySuspended
	/// reset it so the cache is rebuilt.
	/// </summary>
	private bool													mbLinkedToGo = false;
	private GameObject[]											maPanels;
	/// <summary>
	/// Multiplies fuel burn output only; 1, 2.5 or 5, or 12.5 when both difficulty flags are set.
	/// </summary>
	private float													mrPowerScalar;

	/// <summary>
	/// Seconds spent burning fuel versus not, summed from the low-frequency time step.
	/// </summary>
	public float													mrWorkTime = 0.0f;
	public float													mrIdleTime = 0.0f;

	// Validate visability jazz

	// int of 0->8 represents which tile of the 3x3 we are testing vis for
	// 0 = -x,+y,-z
	// 1 = 0,+y,-z
	// 2 = +x,+y,-z
	// 3 = -x,+y,0
	// 4 = 0,+y,0
	// 5 = +x,+y,0
	// 6 = -x,+y,+z
	// 7 = 0,+y,+z
	// 8 = +x,+y,+z

	public static long[] mnCPH_Valid_Vis_X;        // 999 = No valid tile
	/// <summary>
	/// A slot is valid only while its X entry is not 999; Y and Z are written alongside X but are
	/// never checked.
	/// </summary>
	public static long[] mnCPH_Valid_Vis_Y;
	public static long[] mnCPH_Valid_Vis_Z;

	/// <summary>
	/// Slot 0..8 being raycast; it advances after each completed test.
	/// </summary>
	private int mnNextRayCastID = 0;

	/// <summary>
	/// Pending raycast; null means a new one is issued on the next tick.
	/// </summary>
	private RaycastRequest mRCR = null;

	private static System.Random mRand;



	// Health + Balance

	public static float												Health;
	/// <summary>
	/// Destroyed is driven by Health in UpdateHealth and is saved with the center.
	/// </summary>
	public static bool												Destroyed = false;
	/// <summary>
	/// Segment count of the frustum, taken when a single-segment page request is met.
	/// </summary>
	public static int												mHeldSegments = 0;

	// Visuals

	private GameObject DestroyedEffect;
	private GameObject TutorialEffect;
	private GameObject ShieldEffect;
	private float TargetGlow;
	private float CurrentGlow;
	private MaterialPropertyBlock mMPB;
	private GameObject Tutorial_Storage, Tutorial_Conveyor1, Tutorial_Conveyor2, Tutorial_Conveyor3, Tutorial_LPT0;
	private Renderer CPH_Base_Renderer;

	/// <summary>
	/// Layer counter for ClearLaser; it cycles 0..127 and resets to 0 whenever a cell cannot be
	/// reached.
	/// </summary>
	private int mnClearY = 0;

	/// <summary>
	/// A pending single-segment page request; it is treated as pending only while all three
	/// coordinates are nonzero, so a 0 on any axis means no request.
	/// </summary>
	public static long												mnMinecartX = 0;
	public static long												mnMinecartY = 0;
	public static long												mnMinecartZ = 0;

	/// <summary>
	/// A pending 3x3x3 page request around this point, with the same all-nonzero rule.
	/// </summary>
	public static long												mn3x3PageX = 0;
	public static long												mn3x3PageY = 0;
	public static long												mn3x3PageZ = 0;

	/// <summary>
	/// Set by Damage so the next UpdateHealth sends an immediate network update.
	/// </summary>
	private static bool												mbNeedsUpdateDueToDamage = false;

	/// <summary>
	/// Counts down in UpdatePower; each time it drops below zero a network update is forced and it
	/// restarts at 5.
	/// </summary>
	private float													mrReadoutTick;

	private long													mnTestVisX;
	private long													mnTestVisY;
	private long													mnTestVisZ;

	/// <summary>
	/// Selects which of six face neighbours the single-block form feeds this tick.
	/// </summary>
	protected int													mnRountRobinCount;

	// ------------------- NEW REBALANCE: 3x3x3 multiblock information ------------------

	// calculate everything from center block
	public static long mnCPH_X = 0;
	/// <summary>
	/// Center coordinates copied in the constructor.
	/// </summary>
	public static long mnCPH_Y = 0;
	public static long mnCPH_Z = 0;

	// we determine things like feed area etc based on the small multiblock to keep it simple
	private static int MB_X = 3;
	private static int MB_Y = 3;
	private static int MB_Z = 3;
	/// <summary>
	/// With a size of 3, integer division gives -(3/2) = -1, so each axis spans -1..1 around the
	/// center.
	/// </summary>
	private static int MB_MIN_X = -(MB_X / 2);  // round down because int rounds down
	private static int MB_MIN_Y = -(MB_Y / 2);
	private static int MB_MIN_Z = -(MB_Z / 2);

	private static int MB_MAX_X = -MB_MIN_X;
	private static int MB_MAX_Y = -MB_MIN_Y;
	private static int MB_MAX_Z = -MB_MIN_Z;

	private static int MB_OUTER_X = MB_MAX_X * 2;
	private static int MB_OUTER_Y = MB_MAX_Y * 2;
	private static int MB_OUTER_Z = MB_MAX_Z * 2;

	/// <summary>
	/// The center starts at ReacquiringLink and becomes Linked after 26 neighbours link; other
	/// blocks move from WaitingForLink to Linked when the center claims them.
	/// </summary>
	public MachineEntity.MBMState									mMBMState = MachineEntity.MBMState.WaitingForLink;
	public long														mLinkX;
	public long														mLinkY;
	public long														mLinkZ;
	public CentralPowerHub											mLinkedCenter = null;
	/// <summary>
	/// Neighbours claimed so far; linking stops at 26, which is every block of the 3x3x3 except the
	/// center.
	/// </summary>
	private int														mnLinkedBlocks = 0;

	public bool														mbIsCenter = false;

	/// <summary>
	/// Face (0..5) and cell within that face for RoundRobinSide.
	/// </summary>
	public int														mnCurrentSide = 0;
	public int														mnCurrentSideIndex = 0;
	private int														mnHopperRoundRobinPosition = 0;
	private int														mnPowerRoundRobinPosition = 0;

    /// <summary>
    /// Saved with the center; Read limits it to 0..1000000.
    /// </summary>
    public static int mnMissilesFired = 0;
	/// <summary>
	/// The server copies its weather clock here every tick; clients ease their own clock toward it
	/// in UnityUpdate. -1 means it has not been set.
	/// </summary>
	public float													mrStoredTimeOfDay = -1;

	/// <summary>
	/// Server only, and ignored once Health is negative. The amount is quartered, so 40 damage
	/// removes 10 health. A hit from 5 health with 400 damage leaves -95, and the next UpdateHealth
	/// then marks the hub destroyed and sets Health to 0.
	/// </summary>
	public static void Damage(float lrAmount)
	{
		if (!WorldScript.mbIsServer)
			return;
	
		if (Health < 0)
			return;

		lrAmount /= 4; // Balance, 400% lifespan

		Health -= lrAmount;

		mbNeedsUpdateDueToDamage = true;
	}

	/// <summary>
	/// Only the center (lValue 0 or 1) sets up power, difficulty scaling and the static state.
	/// Other blocks stay in WaitingForLink until a center links them. Easy power multiplies the
	/// solar and fuel scalars by 2.5 and rush mode by 5, stacking to 12.5, and either one raises
	/// the maximum to 2000. Power starts full and Health starts at 100.
	/// </summary>
	public CentralPowerHub( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue )
		: base( eSegmentEntity.CentralPowerHub, SpawnableObjectEnum.CentralPowerHub, x, y, z, cube, flags, lValue, Vector3.zero, segment )
{
		mMBMState = MachineEntity.MBMState.WaitingForLink;
		mbIsCenter = ( lValue == 0 || lValue == 1 );
		if ( mbIsCenter)
		{
			mMBMState = MachineEntity.MBMState.ReacquiringLink;
			flags = 65;
			mFlags = 65;

			mbNeedsLowFrequencyUpdate = true;
            mbNeedsUnityUpdate = true;

			mrMaxPower = 1000.0f;

			mrTransferRate = 32.0f;

			mrPowerScalar = 1.0f;
			mrSolarRateScalar = 1.0f;
			if (DifficultySettings.mbEasyPower)
			{
				mrSolarRateScalar *= 2.5f;
				mrPowerScalar *= 2.5f;
				mrMaxPower = 2000f;
			}
			if (DifficultySettings.mbRushMode)
			{
				mrSolarRateScalar *= 5f;
				mrPowerScalar *= 5f;
				mrMaxPower = 2000f;
			}

			mrCurrentPower = mrMaxPower;

			mnCPH_X = x;
			mnCPH_Y = y;
			mnCPH_Z = z;

			Health = 100f;

			mnCPH_Valid_Vis_X = new long[9];
			mnCPH_Valid_Vis_Y = new long[9];
			mnCPH_Valid_Vis_Z = new long[9];

			// Only X is filled with 999, because X alone marks whether a slot is valid.
			for ( int i=0;i<9;i++ )
			{
				mnCPH_Valid_Vis_X[i] = 999;
			}

			mRand = new System.Random();

			// Segments built only for validation skip this step. The world settings are rewritten
			// only when the stored hub coordinates differ from this entity's position.
			if ( !segment.mbValidateOnly )
			{
				if ( WorldScript.instance.mWorldData.mCPHCoordX != mnX || WorldScript.instance.mWorldData.mCPHCoordY != mnY || WorldScript.instance.mWorldData.mCPHCoordZ != mnZ )
				{
					WorldScript.instance.mWorldData.mCPHCoordX = mnX;
					WorldScript.instance.mWorldData.mCPHCoordY = mnY;
					WorldScript.instance.mWorldData.mCPHCoordZ = mnZ;
					WorldScript.instance.SaveWorldSettings();
				}
			}
		}
	}

	/// <summary>
	/// Value 0 spawns the single-block model and value 1 the multiblock model; non-center blocks
	/// spawn nothing.
	/// </summary>
	public override void SpawnGameObject()
	{
		if (mValue == 0)
			mObjectType = SpawnableObjectEnum.CentralPowerHub;
		if (mValue == 1)
			mObjectType = SpawnableObjectEnum.CentralPowerHub_MB;
		if (mbIsCenter)
			base.SpawnGameObject();
	}


	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGo = false;
	}


	/// <summary>
	/// Non-center blocks ask the center and return false when unlinked. The center accepts fuel
	/// only when no burn is running and the normalised power is at most 0.5; for example, 400/1000
	/// = 0.4 returns true.
	/// </summary>
	public  bool WantsToConsumeResources()
	{
		if (mbIsCenter == false)
		{
			CentralPowerHub lCH = mLinkedCenter;
			if (lCH == null)
				return false;

			return lCH.WantsToConsumeResources();
		}
		else
		{
			if (mrTimeLeftToConsumeMaterial > 0)
				return false;
			if (mrNormalisedPower > 0.5f)
				return false;
			return true;
		}
	}



	/// <summary>
	/// Non-center blocks pass the item to the center, and unlinked ones drop it. The center starts
	/// a new burn only when none is running.
	/// </summary>
	public void AddResourceToConsume(ushort lType)
	{
		if ( mbIsCenter == false)
		{
			CentralPowerHub lCH = mLinkedCenter;
			if (lCH != null)
				lCH.AddResourceToConsume(lType);
		}
		else
		{
			if (mrTimeLeftToConsumeMaterial > 0f)
			{
				UnityEngine.Debug.Log("Cannot consume more material. Why are you trying to give this CPH something?");
			}
			else
			{
				// DefaultJoule is the fallback; coal, enriched coal and the wood-like types
				// override it. The calories are then spread evenly over ResourceBurnTime.
				mrCaloriesInConsumedMaterial = SurvivalData.DefaultJoule;
				if (lType == eCubeTypes.OreEnrichedCoal)
					mrCaloriesInConsumedMaterial = SurvivalData.EnrichedFossileJoule;
				if (lType == eCubeTypes.OreCoal)
					mrCaloriesInConsumedMaterial = SurvivalData.FossileJoule;
				if (lType == eCubeTypes.Wood || lType == eCubeTypes.WoodInlay || lType == eCubeTypes.Tree || lType == eCubeTypes.TreeStump || lType == eCubeTypes.AlienPlant)
					mrCaloriesInConsumedMaterial = SurvivalData.WoodenJoule;
				mrTimeLeftToConsumeMaterial = SurvivalData.ResourceBurnTime;
				mrCaloriesPerSec = mrCaloriesInConsumedMaterial / mrTimeLeftToConsumeMaterial;
				mrCaloriesLeftToConsume = mrCaloriesInConsumedMaterial;

				ConsumableName = TerrainData.mEntries [lType].Name;
				ConsumableIconName = TerrainData.mEntries [lType].IconName;

				// The display name and icon are hidden if the local player has not researched the
				// material.
				if ( !WorldScript.mLocalPlayer.mResearch.IsKnown( lType, 0 ) )
				{
					ConsumableName = "Unknown Material";
					ConsumableIconName = "Unknown";
				}

				UnityEngine.Debug.Log("CPH now consuming material " + ConsumableName + " with a total of " + mrCaloriesLeftToConsume + " Calories");

				if (WorldScript.meGameMode == eGameMode.eSurvival)
				{
					if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.PutFuelInCPH)
						SurvivalPlayerScript.TutorialSectionComplete();

				}
				// Pushes the new burn state to clients at once instead of waiting for the 5-second
				// readout.
				RequestImmediateNetworkUpdate();
			}
		}
	}


	/// <summary>
	/// Drops every cached child reference so the next UnityUpdate rebinds them through
	/// mbLinkedToGo. The tutorial effect is the only one this class instantiates, so it is the only
	/// one destroyed. The weather time stop that clients set is released.
	/// </summary>
	public override void UnitySuspended()
	{
		// Seems unintuitive, but it's necessary. It's not true unity suspend. NeedsUnitySpawn doesn't even get raised, it's
		// all handled by when it leaves the frustrum

		mbLinkedToGo = false;
		maPanels = null;

		DestroyedEffect = null;
		if (TutorialEffect != null)
		{
			UnityEngine.Object.Destroy(TutorialEffect);
			TutorialEffect = null;
		}
		ShieldEffect = null;

		Tutorial_Storage = null;
		Tutorial_Conveyor1 = null;
		Tutorial_Conveyor2 = null;
		Tutorial_Conveyor3 = null;
		Tutorial_LPT0 = null;

		UniStormWeatherSystem_C.timeStopped = false;
	}

	/// <summary>
	/// The single-block form keeps its default look. For the multiblock form, the DLC flag swaps
	/// the base material and the twelve filter renderers; otherwise the UV scrollers under the base
	/// are removed.
	/// </summary>
	private void SetCPHSkin()
	{
		if (mValue == 0)
			return;
		DLCOwnership.CheckDLC();
		CPH_Base_Renderer = mWrapper.mGameObjectList[0].gameObject.transform.Search("CPH_Base").GetComponent<Renderer>();

		if (DLCOwnership.mbHasPatreon)
		{
			Material mat = Resources.Load("CPH/Patreon CPH") as Material;
			CPH_Base_Renderer.material = mat;
			mat = Resources.Load("CPH/Patreon CPH Filter") as Material;
			for (int i = 1; i <= 12; i++)
			{
				mWrapper.mGameObjectList[0].gameObject.transform.Search("Filter_Single Base " + i).GetComponent<Renderer>().material = mat;
			}
			Resources.UnloadUnusedAssets();
		}
		else
		{
			UVScroller[] scrollers = CPH_Base_Renderer.gameObject.GetComponentsInChildren<UVScroller>();
			for (int i = 0; i < scrollers.Length; i++)
			{
				GameObject.Destroy(scrollers[i]);
			}
		}
	}

	/// <summary>
	/// Center only. On the first call after the wrapper has an object, caches children, effects and
	/// panels and sets up the look; after that, every frame updates tutorial visibility, glow,
	/// panel tilt and, on clients, the weather clock.
	/// </summary>
	public override void UnityUpdate()
	{
		if ( !mbIsCenter )
			return;

		if (!mbLinkedToGo)
		{
			if (mWrapper == null || !mWrapper.mbHasGameObject)
				return;

			if (mWrapper.mGameObjectList == null)
			{
				UnityEngine.Debug.LogError("CPH missing game object #0?");
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				UnityEngine.Debug.LogError("CPH missing game object #0 (GO)?");
			}

			// Feeds mbUpright, which gates the upward solar probe in UpdatePower.
			if (mWrapper.mGameObjectList[0].gameObject.transform.up.y > 0)
			{
				mbUpright = true;
			}
			else
			{
				mbUpright = false;
			}

			mbLinkedToGo = true;

			mMPB = new MaterialPropertyBlock();
			SetCPHSkin();

			// Read Solar Panels:
			CPH_SolarPanel[] lCPH_Panels = mWrapper.mGameObjectList[0].gameObject.GetComponentsInChildren<CPH_SolarPanel>();
			maPanels = new GameObject[lCPH_Panels.Length];

			for ( int i=0;i<lCPH_Panels.Length;i++ )
			{
				maPanels[i] = lCPH_Panels[i].gameObject;
			}

			// Find the right DestroyedEffect
			DestroyedEffect = mWrapper.mGameObjectList[0].gameObject.transform.Search("DestroyedEffect").gameObject;
			ShieldEffect = mWrapper.mGameObjectList[0].gameObject.transform.Search("Tutorial Forcefield").gameObject;

			// switch off copperhead if there is enough oil around
			float lHeavyOilPercent = WorldScript.instance.mWorldData.mrWorldTimePlayed / 7200f;

			if (lHeavyOilPercent > 1)
			{
				mWrapper.mGameObjectList[0].gameObject.transform.Search("FireFX Flame 00").gameObject.SetActive(false);
				mWrapper.mGameObjectList[0].gameObject.transform.Search("FireFX Flame 03 +Smoke").gameObject.SetActive(false);
				mWrapper.mGameObjectList[0].gameObject.transform.Search("Fire Light").gameObject.SetActive(false);
				mWrapper.mGameObjectList[0].gameObject.transform.Search("Copperhead_Akula").GetComponent<HurtPlayerOnStay>().enabled = false;
				mWrapper.mGameObjectList[0].gameObject.transform.Search("Copperhead_Akula").GetComponent<HurtPlayerOnStay>().gameObject.GetComponent<Collider>().enabled = false;
			}
			else
			{
				lHeavyOilPercent = 1f - lHeavyOilPercent;
				if (lHeavyOilPercent < 0)
					lHeavyOilPercent = 0;
				mWrapper.mGameObjectList[0].gameObject.transform.Search("FireFX Flame 00").GetComponent<ParticleSystem>().emissionRate = 25 * lHeavyOilPercent;
				mWrapper.mGameObjectList[0].gameObject.transform.Search("FireFX Flame 03 +Smoke").GetComponent<ParticleSystem>().emissionRate = 100 * lHeavyOilPercent;
				mWrapper.mGameObjectList[0].gameObject.transform.Search("Fire Light").GetComponent<Light>().range = lHeavyOilPercent * 16;
				UnityEngine.Debug.Log("WorldScript.instance.mWorldData.mrWorldTimePlayed is only " + WorldScript.instance.mWorldData.mrWorldTimePlayed + " so keeping copperhead alive");
			}

			// Only the multiblock model has tutorial pieces. Without easy resources the whole
			// group is hidden; with it, each piece is cached and hidden until the server-side
			// check below shows it.
			if (mValue == 1)
			{
				if (!DifficultySettings.mbEasyResources)
				{
					mWrapper.mGameObjectList[0].gameObject.transform.Search("_ConveyorTutorial").gameObject.SetActive(false);
				}
				else
				{
					Tutorial_Conveyor1 = mWrapper.mGameObjectList[0].gameObject.transform.Search("_ConveyorHolderBasic_Tut_1").gameObject;
					Tutorial_Conveyor2 = mWrapper.mGameObjectList[0].gameObject.transform.Search("_ConveyorHolderBasic_Tut_2").gameObject;
					Tutorial_Conveyor3 = mWrapper.mGameObjectList[0].gameObject.transform.Search("_ConveyorHolderBasic_Tut_3").gameObject;
					Tutorial_Storage = mWrapper.mGameObjectList[0].gameObject.transform.Search("_StorageHolder_Tutorial").gameObject;
					Tutorial_LPT0 = mWrapper.mGameObjectList[0].gameObject.transform.Search("_LaserTut").gameObject;
					Tutorial_Conveyor1.SetActive(false);
					Tutorial_Conveyor2.SetActive(false);
					Tutorial_Conveyor3.SetActive(false);
					Tutorial_Storage.SetActive(false);
					Tutorial_LPT0.SetActive(false);
				}
			}
		} // !mbLinkedToGo

		// In survival, clients destroy every tutorial piece and the shield, so only the server
		// shows them.
		if (WorldScript.meGameMode == eGameMode.eSurvival && !WorldScript.mbIsServer && mValue == 1)
		{
			if (Tutorial_Conveyor1 != null)
			{
				UnityEngine.Object.Destroy(Tutorial_Conveyor1);
			}
			if (Tutorial_Conveyor2 != null)
			{
				UnityEngine.Object.Destroy(Tutorial_Conveyor2);
			}
			if (Tutorial_Conveyor3 != null)
			{
				UnityEngine.Object.Destroy(Tutorial_Conveyor3);
			}
			if (Tutorial_Storage != null)
			{
				UnityEngine.Object.Destroy(Tutorial_Storage);
			}
			if (Tutorial_LPT0 != null)
			{
				UnityEngine.Object.Destroy(Tutorial_LPT0);
			}
			if (ShieldEffect != null)
			{
				UnityEngine.Object.Destroy(ShieldEffect);
			}

			Tutorial_Conveyor1 = null;
			Tutorial_Conveyor2 = null;
			Tutorial_Conveyor3 = null;
			Tutorial_Storage = null;
			Tutorial_LPT0 = null;
			ShieldEffect = null;
		}

		// Keep CPH visuals in check and effect it's visuals:
		if (WorldScript.meGameMode == eGameMode.eSurvival && WorldScript.mbIsServer)
		{

			// During the tutorial the shield stays on, and the glow target is 16 except while
			// waiting for fuel, when it is 0. After the tutorial the glow tracks charge: 500/1000
			// gives 4.
			if (SurvivalPlayerScript.meTutorialState < SurvivalPlayerScript.eTutorialState.TutorialComplete)
			{
				if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.PutFuelInCPH)
				{
					TargetGlow = 0f;
				}
				else
				{
					TargetGlow = 16f;
				}
				ShieldEffect.SetActive(true);
			}
			else
			{
				TargetGlow = mrCurrentPower / mrMaxPower * 8;
				ShieldEffect.SetActive(false);
			}

			// The fuel prompt effect and the welcome panel are created once while the tutorial
			// waits for fuel, and the effect is destroyed when that state ends. For the
			// single-block form the effect sits two units above the hub.
			if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.PutFuelInCPH)
			{
				if (TutorialEffect == null)
				{
					if (mValue == 1)
					{
						TutorialEffect = (GameObject) UnityEngine.Object.Instantiate(SurvivalSpawns.instance.AddCoalMB, mWrapper.mGameObjectList[0].gameObject.transform.position, Quaternion.identity);
					}
					else
					{
						TutorialEffect = (GameObject) UnityEngine.Object.Instantiate(SurvivalSpawns.instance.AddCoal, mWrapper.mGameObjectList[0].gameObject.transform.position + UnityEngine.Vector3.up + UnityEngine.Vector3.up, Quaternion.identity);
					}
					TutorialEffect.SetActive(true);
					UIManager.instance.ShowConfirmationPanel("Tutorial", "Welcome to the tutorial!\nThe forcefield will disappear when the tutorial is completed", "OK", null, ConfirmationPanelClosed);
				}
			}
			else
			{
				if (TutorialEffect != null)
				{
					UnityEngine.Object.Destroy(TutorialEffect);
					TutorialEffect = null;
				}
			}
			// Check if any of our tutorial stuff can now be destroyed:
			if (mValue == 1 && SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.NowFuckOff && WorldScript.instance.mWorldData.mrWorldTimePlayed < 600f && DifficultySettings.mbEasyResources)
			{
				ushort temp = mSegment.GetCube(mnX + 3, mnY - 1, mnZ);
				if (temp == 513)
				{
					Tutorial_Conveyor1.SetActive(false);
				}
				else
				{
					Tutorial_Conveyor1.SetActive(true);
				}
				temp = mSegment.GetCube(mnX + 4, mnY - 1, mnZ);
				if (temp == 513)
				{
					Tutorial_Conveyor2.SetActive(false);
				}
				else
				{
					Tutorial_Conveyor2.SetActive(true);
				}
				temp = mSegment.GetCube(mnX + 5, mnY - 1, mnZ);
				if (temp == 513)
				{
					Tutorial_Conveyor3.SetActive(false);
				}
				else
				{
					Tutorial_Conveyor3.SetActive(true);
				}
				temp = mSegment.GetCube(mnX + 2, mnY - 1, mnZ);
				if (temp == 505)
				{
					Tutorial_Storage.SetActive(false);
				}
				else
				{
					Tutorial_Storage.SetActive(true);
				}
				temp = mSegment.GetCube(mnX + 2, mnY - 1, mnZ + 2);
				if (temp == 507)
				{
					Tutorial_LPT0.SetActive(false);
				}
				else
				{
					Tutorial_LPT0.SetActive(true);
				}
			}
		}

		// While destroyed, stored power loses 5% per rendered frame, so 1000 becomes 950 and then
		// 902.5; the decay depends on frame rate.
		if (Destroyed)
		{
			DestroyedEffect.SetActive(true);
			CurrentGlow = 0;
			mrCurrentPower *= (1f - 0.05f);
		}
		else
		{
			DestroyedEffect.SetActive(false);
		}

		if (mValue == 1)
		{
			// The glow moves toward its target by a deltaTime fraction of the gap; with a 0.1 s
			// frame, going from 0 toward 8 reaches 0.8.
			CurrentGlow += (TargetGlow - CurrentGlow) * Time.deltaTime;
			mMPB.SetFloat("_GlowMult", CurrentGlow);
			CPH_Base_Renderer.SetPropertyBlock(mMPB);
		}

		// Allow visualising the orientation of the CPH

		if ( !mbCheckedSolar )
		{
			return;
		}

		// Panels tilt at 5 degrees per second while the sun angle is positive, and tilt back at 25
		// degrees per second otherwise, while their x angle is above 341 or at most 90.
		if ( mbSolarBlocked == false )
		{
			for ( int i=0;i<maPanels.Length;i++ )
			{
				if ( SurvivalWeatherManager.mrSunAngle > 0.0f )
				{
					if ( maPanels[i].transform.rotation.eulerAngles.x < 431.0f )
					{
						maPanels[i].transform.eulerAngles += new Vector3( Time.deltaTime * 5.0f, 0.0f, 0.0f );
					}
				}
				else
				{
					if ( maPanels[i].transform.rotation.eulerAngles.x > 341.0f || maPanels[i].transform.rotation.eulerAngles.x <= 90.0f )
					{
						maPanels[i].transform.eulerAngles -= new Vector3(Time.deltaTime * 25.0f, 0.0f, 0.0f);
					}
				}
			}
		}

		// Clients stop their own weather clock and follow the server's stored time. If the local
		// clock is ahead, it jumps straight to the stored value; if behind, it closes dt/10 of the
		// gap per frame, so a gap of 2 with dt 0.1 adds 0.02.
		if (!WorldScript.mbIsServer)
		{
			UniStormWeatherSystem_C.timeStopped = true;
			if (mrStoredTimeOfDay < UniStormWeatherSystem_C.instance.currentTimeOfDay)
			{
				// Fix incase the world being loaded is behind the last one loaded.
				UniStormWeatherSystem_C.instance.currentTimeOfDay = mrStoredTimeOfDay;
			}
			else
			{
				float diff = mrStoredTimeOfDay - UniStormWeatherSystem_C.instance.currentTimeOfDay;
				diff *= Time.deltaTime / 10f;
				UniStormWeatherSystem_C.instance.currentTimeOfDay += diff;
			}
		}
	}

	void ConfirmationPanelClosed(bool ok)
	{
		UIManager.instance.HideConfirmationPanel();
	}

	/// <summary>
	/// Each tick clears one square layer of cells at height mnClearY + 2 above the hub. The
	/// half-width is mnClearY - 1 limited to 1..2, so layers 0 to 2 are 3x3 and layer 3 and above
	/// are 5x5. The single-block form also always clears the cell directly above the hub.
	/// </summary>
	private void ClearLaser()
	{
		if (mValue == 0)
		{
			AttemptToDig(mnX, mnY + 1, mnZ); // Make sure block above is always clear

			int lnRange = mnClearY - 1;
			if (lnRange < 1)
				lnRange = 1;
			if (lnRange > 2)
				lnRange = 2;

			for (int x = -lnRange; x < lnRange + 1; ++x)
			{
				for (int z = -lnRange; z < lnRange + 1; ++z)
				{
					// Any unreachable cell restarts the sweep from layer 0, so the column is
					// rebuilt from the bottom once segments load.
					if (!AttemptToDig(mnX + x, mnY + mnClearY + 2, mnZ + z))
					{
						// Fail, restart, do not increment mnClearY
						mnClearY = 0;
						return;
					}
				}
			}
		}
		else
		{
			int lnRange = mnClearY - 1;
			if (lnRange < 1)
				lnRange = 1;
			if (lnRange > 2)
				lnRange = 2;

			for (int x = -lnRange; x < lnRange + 1; ++x)
			{
				for (int z = -lnRange; z < lnRange + 1; ++z)
				{
					if (!AttemptToDig(mnX + x, mnY + mnClearY + 2, mnZ + z))
					{
						// Fail, restart, do not increment mnClearY
						mnClearY = 0;
						return;
					}
				}
			}
		}

		// After layer 127 the sweep wraps to 0.
		mnClearY++;
		mnClearY %= 128;
	}

	/// <summary>
	/// Returns false only when the segment is unavailable: with a frustum, when AttemptGetSegment
	/// gives null; without one, when the segment is missing, ungenerated or destroyed. A cell that
	/// is already air counts as success without a build call.
	/// </summary>
	private bool AttemptToDig( long checkX, long checkY, long checkZ )
	{
		Segment lSegment = null;

		if ( mFrustrum != null )
		{
			lSegment = AttemptGetSegment( checkX, checkY, checkZ );
			if ( lSegment == null )
			{
				return false;
			}
		}
		else
		{
			lSegment = WorldScript.instance.GetSegment( checkX, checkY, checkZ );
			if ( lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed )
			{
				return false;
			}
		}

		ushort checkCube = lSegment.GetCube( checkX, checkY, checkZ );

		if ( checkCube != eCubeTypes.Air )
		{
			WorldScript.instance.BuildFromEntity( lSegment, checkX, checkY, checkZ, eCubeTypes.Air, TerrainData.GetDefaultValue( (ushort)eCubeTypes.Air ) );
		}

		return true;
	}

	/// <summary>
	/// A Health of -9999 or below is the permanent-destroyed marker: hardcore sets it once the hub
	/// is destroyed, and the repair code is never reached after that. Outside hardcore, rush mode
	/// resets it to -10, so the next tick clamps Health to 0 and repair resumes. Any other Health
	/// at or below 0 marks the hub destroyed and clamps to 0.
	/// </summary>
	private void UpdateHealth()
	{
		if ( mbNeedsUpdateDueToDamage )
		{
			mbNeedsUpdateDueToDamage = false;	// I know it looks redundant but it keeps code in one place

			RequestImmediateNetworkUpdate();
		}

		if ( Health <= -9999f )
		{
			// We're destroyed

			if ( !Destroyed )
			{
				Achievements.UnlockAchievementDelayed( Achievements.eAchievements.eGameOver );
				Destroyed = true;
				RequestImmediateNetworkUpdate();

			}
			if (DifficultySettings.mbRushMode)
			{
				if (DifficultySettings.meDeathEffect != DifficultySettings.DeathEffect.HardCore)
				{
					Health = -10f;
				}
			}
			return;
		}

		if (Health < 100)
		{
			// Repairing

			if (Health <= 0f)
			{
				if (!Destroyed)
				{
					Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eGameOver);
					RequestImmediateNetworkUpdate();
					Destroyed = true;
				}

				Health = 0;
			}

			// Repair adds one low-frequency time step per tick, so climbing from 0 to past 100
			// takes about 100 time units; only passing 100 clears Destroyed.
			if(DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.HardCore)
			{
				// If player was destroyed, they stay that way
				if(Destroyed)
					Health = -9999f;
			}
			else
			{
				// Otherwise, we can repair
				Health += LowFrequencyThread.mrPreviousUpdateTimeStep;
			}

			if ( Health > 100f )
			{
				Health = 100f;

				if ( Destroyed )
				{
					Destroyed = false;
					Debug.LogWarning( "*** CPH has been repaired and is no longer Destroyed ***" );
				}
			}
		}
		else
		{
			if ( Health > 100f )
			{
				Health = 100f;
			}

			if ( Destroyed )
			{
				Debug.LogWarning( "*** CPH has been repaired and is no longer Destroyed ***" );
				Destroyed = false;
				RequestImmediateNetworkUpdate();
			}
		}
	}

	/// <summary>
	/// Server only. A single-segment request is met once that segment loads in the frustum: it is
	/// highlighted and the request cleared. For the 3x3x3 request, each loaded segment of the 27
	/// (16 blocks apart) is highlighted, and the request clears only when all 27 have loaded, so it
	/// is retried every tick until then.
	/// </summary>
	private void UpdateExternalControl()
	{
		if ( !WorldScript.mbIsServer )
			return;

		if ( mnMinecartZ != 0 && mnMinecartX != 0 && mnMinecartY != 0 )
		{
			Segment lCheckCartSegment = AttemptGetSegment( mnMinecartX, mnMinecartY, mnMinecartZ );
			if ( lCheckCartSegment != null )
			{
                lCheckCartSegment.mbHighlightOnHoloBase = true;

				mnMinecartZ = 0;
				mnMinecartX = 0;
				mnMinecartY = 0;

				mHeldSegments = mFrustrum.mSegments.Count;
			}
		}

		if ( mn3x3PageZ != 0 && mn3x3PageX != 0 && mn3x3PageY != 0 )
		{
			bool lbAllClear = true;

			for ( int x = -1; x <= 1; x++ )
			{
				for ( int y = -1; y <= 1; y++ )
				{
					for ( int z = -1; z <= 1; z++ )
					{
						Segment lCheckCartSegment = AttemptGetSegment( mn3x3PageX + ( x * 16 ), mn3x3PageY + ( y * 16 ), mn3x3PageZ + ( z * 16 ) );
						if ( lCheckCartSegment == null )
						{
							lbAllClear = false;
						}
						else
						{
                            lCheckCartSegment.mbHighlightOnHoloBase = true;

						}
					}
				}
			}

			if ( lbAllClear )
			{
				mn3x3PageZ = 0;
				mn3x3PageX = 0;
				mn3x3PageY = 0;
			}
		}
	}

	/// <summary>
	/// In order: re-derives the ratios, adds the isotope trickle, clamps, adds solar, burns fuel,
	/// runs the readout timer, steps the solar probe, and re-derives the ratios so the UI and
	/// network see values from after the update.
	/// </summary>
	private void UpdatePower()
	{
		mrNormalisedPower = mrCurrentPower / mrMaxPower;
		mrRemainingCapacity = mrMaxPower - mrCurrentPower;
		mrSparePowerCapacity = mrMaxPower - mrCurrentPower;

		float lrInComingPower = mrIsotopeRateScalar  * mrIsotopeRate * LowFrequencyThread.mrPreviousUpdateTimeStep;

		if ( PlayerStats.mbCreated )
			PlayerStats.instance.AddPowerToStats( lrInComingPower );

		mrCurrentPower += lrInComingPower;


		if ( mrCurrentPower > mrMaxPower )
		{
			mrCurrentPower = mrMaxPower;
		}


	
		// Solar gain is scalar x efficiency x time step x sun angle. When it does not fit in spare
		// capacity, power is set to max and none of it is recorded as generated.
		if ( !mbSolarBlocked && SurvivalWeatherManager.mrSunAngle > 0.0f )
		{
			// SOLAR POWER! HAHAHAHA
			float lrSolarRate = mrSolarRateScalar * mrSolarEfficiency * LowFrequencyThread.mrPreviousUpdateTimeStep * SurvivalWeatherManager.mrSunAngle;  // Also accounts for sun angle and blockages, etc

			if ( mrSparePowerCapacity >= lrSolarRate )
			{
				mrCurrentPower += lrSolarRate;
				GameManager.PowerGenerated( lrSolarRate );
				GameManager.mrTotalSolarPower += lrSolarRate;
			}
			else
			{
				mrCurrentPower = mrMaxPower;
			}
		}


		mrNormalisedMaterialConsumption = mrTimeLeftToConsumeMaterial / AddPowerTransferRate; // Used to show UI animation
		if (mrTimeLeftToConsumeMaterial > 0.0f)
		{
			mrTimeLeftToConsumeMaterial -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			// Material consumption
			if ( mrTimeLeftToConsumeMaterial <= 0f )
			{
				ConsumableName = "Empty";
			}

			// Output uses mrPowerScalar, but the calorie countdown below does not, so with a
			// scalar of 2.5 the same fuel yields 2.5 times the energy. If the output does not fit,
			// power is set to max.
			float lrBurningThisFrame = mrCaloriesPerSec * mrPowerScalar * LowFrequencyThread.mrPreviousUpdateTimeStep;

			if ( mrSparePowerCapacity > lrBurningThisFrame )
			{
				GameManager.PowerGenerated( lrBurningThisFrame );

				if ( PlayerStats.mbCreated )
					PlayerStats.instance.AddPowerToStats( lrBurningThisFrame );

				mrCurrentPower += lrBurningThisFrame;
			}
			else
			{
				mrCurrentPower = mrMaxPower;
			}

			mrCaloriesLeftToConsume -= mrCaloriesPerSec * LowFrequencyThread.mrPreviousUpdateTimeStep;

			if (mrCaloriesLeftToConsume < 0f)
			{
				mrCaloriesLeftToConsume = 0f;
			}

			MarkDirtyDelayed();

			mrWorkTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
		}
		else
		{
			mrIdleTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
		}


		mrReadoutTick -= LowFrequencyThread.mrPreviousUpdateTimeStep;

		if ( mrReadoutTick < 0.0f )
		{
			mrReadoutTick = 5.0f;
			RequestImmediateNetworkUpdate();
		}

		// Calculate solar panel stuffs
		if ( mbUpright && !mbCheckedSolar )
		{
			mnSolarCheckLength ++;

			long lnSolarCheckY = mnY + mnSolarCheckLength;

			ushort lnCheckCube = WorldScript.instance.GetCube( mnX, lnSolarCheckY, mnZ );

			if ( CubeHelper.IsCubeSolid( lnCheckCube ) )
			{
				mbCheckedSolar = true;
				mbSolarBlocked = true;
			}

			if ( lnCheckCube == eCubeTypes.Null )
			{
				mbCheckedSolar = true;
				mbSolarBlocked = false;
			}
		}


		mrNormalisedPower = mrCurrentPower / mrMaxPower;
		mrRemainingCapacity = mrMaxPower - mrCurrentPower;
		mrSparePowerCapacity = mrMaxPower - mrCurrentPower;
	}

	/// <summary>
	/// Center only. Power is distributed before generation in UpdatePower, so energy made in one
	/// tick is handed out on a later tick.
	/// </summary>
	public override void LowFrequencyUpdate()
	{
		if ( !mbIsCenter )
			return;

		// The server records its clock each tick so the saved and networked value stays current
		// for clients.
		if (WorldScript.mbIsServer)
		{ // Server
			mrStoredTimeOfDay = UniStormWeatherSystem_C.instance.currentTimeOfDay;
		}

		if ( WorldScript.instance.mWorldData.mCPHCoordX != mnX || WorldScript.instance.mWorldData.mCPHCoordY != mnY || WorldScript.instance.mWorldData.mCPHCoordZ != mnZ )
		{
			WorldScript.instance.mWorldData.mCPHCoordX = mnX;
			WorldScript.instance.mWorldData.mCPHCoordY = mnY;
			WorldScript.instance.mWorldData.mCPHCoordZ = mnZ;
			WorldScript.instance.SaveWorldSettings();

			Debug.LogError( "Error, CPH has re-located, or CPH Coords were incorrect in file!" );
		}

		// The first game mode seen is locked in; any later change is logged and reverted.
		if ( mPrevGameMode == eGameMode.eUnknown )
		{
			mPrevGameMode = WorldScript.meGameMode;
		}
		else
			if ( mPrevGameMode != WorldScript.meGameMode )
		{
			Debug.LogError( "Error, gamemode has changed from " + mPrevGameMode + " to " + WorldScript.meGameMode + "!" );

			WorldScript.meGameMode = mPrevGameMode;
		}

		if ( mnLinkedBlocks < 26 )
			LinkTogether();

		if ( mrCurrentPower > mrMaxPower )
		{
			mrCurrentPower = mrMaxPower;
		}

		// The multiblock form collects consumers from its outer shell and feeds them as a list;
		// the single-block form feeds its six face neighbours in turn.
		if ( mValue == 1 )
		{
			LookForPowerConsumersAndHoppers();
			DistributePower();
		}
		else
		{
			BackwardsCompatibilityDistributePower();
		}

		UpdateHealth();

		UpdateExternalControl();

		ClearLaser();

		UpdateAttackClearance();

		UpdatePower();


		base.LowFrequencyUpdate();
	}


	/// <summary>
	/// Walks the 26 neighbour cells. The first cell whose segment is missing, ungenerated or
	/// destroyed ends the pass, and the remaining cells are retried on the next tick. Only blocks
	/// in WaitingForLink are claimed and counted, so a block is never counted twice.
	/// </summary>
	private void LinkTogether()
	{
		for ( long checkY = MB_MIN_Y;  checkY <= MB_MAX_Y; checkY++ )
		{
			for ( long checkZ = MB_MIN_Z; checkZ <= MB_MAX_Z; checkZ++ )
			{
				for ( long checkX = MB_MIN_X; checkX <= MB_MAX_X; checkX++ )
				{
					if ( checkX == 0 && checkY == 0 && checkZ == 0 )
						continue;
					Segment lSegment = WorldScript.instance.GetSegment( mnX + checkX, mnY + checkY, mnZ + checkZ );
					if ( lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed )
						return;
					ushort lCube = lSegment.GetCube(mnX+checkX, mnY+checkY, mnZ+checkZ );
					if ( lCube == eCubeTypes.CentralPowerHub )
					{
						CentralPowerHub lCPH = lSegment.FetchEntity( eSegmentEntity.CentralPowerHub, mnX + checkX, mnY + checkY, mnZ + checkZ ) as CentralPowerHub;
						if ( lCPH != null )
						{
                            if ( lCPH.mMBMState == MBMState.WaitingForLink )
							{
								// Hello! Lets' connect
                                lCPH.mLinkX = mnX;
                                lCPH.mLinkY = mnY;
                                lCPH.mLinkZ = mnZ;
                                lCPH.mLinkedCenter = this;
                                lCPH.mMBMState = MBMState.Linked;
								mnLinkedBlocks++;
							}
						}

					}
				}
			}
		}

		if ( mnLinkedBlocks >= 26 )
		{
			mMBMState = MBMState.Linked;
		}

	}

	/// <summary>
	/// Works across ticks: one call issues a raycast from a test point toward the cell mnY + 3 +
	/// mValue above the center, and a later call reads the result once it is ready.
	/// </summary>
	private void UpdateAttackClearance()
	{
		if ( mRCR == null )
		{
			// No ray-cast yet. Formulate one up

			// Start off with everything in same chunk as CPH
			int lnChunkX = 0;
			int lnChunkY = 0;
			int lnChunkZ = 0;

			// Determine chunk to ray-cast in
			lnChunkX = ( mnNextRayCastID % 3 ) - 1;
			lnChunkZ = ( ( mnNextRayCastID / 3 ) % 3 ) - 1;

			// Figure out safe working level (Should be above cap iff possible)
			lnChunkY = mRand.Next( 3, 8 );

			if ( lnChunkX == 0 && lnChunkZ == 0 )
			{
				lnChunkY += 8;
			}

			mnTestVisX = mnX + ( lnChunkX * 16 );
			mnTestVisY = mnY + ( lnChunkY );
			mnTestVisZ = mnZ + ( lnChunkZ * 16 );

			mRCR = RaycastManager.instance.RequestRaycast( mnTestVisX, mnTestVisY, mnTestVisZ, Vector3.zero, mnX, mnY + 3 + mValue, mnZ, Vector3.zero );
		}
		else
		{
			if ( mRCR == null || mRCR.mResult == null )
			{
				return;
			}

			bool lbHitSomething = mRCR.mResult.mbHitSomething;

			if ( lbHitSomething )
			{
				long lnHitX = mRCR.mResult.mnHitX - mnX;

				long lnHitY = mRCR.mResult.mnHitY - mnY;

				long lnHitZ = mRCR.mResult.mnHitZ - mnZ;

				// A hit inside the hub's own blocks (the 3x3x3 box, or the single cell for value
				// 0) counts as a clear line.
				if ( mValue == 1 )
				{
					// Standard - 3x3 in center
					if ( lnHitX >= -1 && lnHitX <= 1 && lnHitY >= -1 && lnHitY <= 1 && lnHitZ >= -1 && lnHitZ <= 1 )
					{
						// Inside CPH struct, treat it as a hole again
						lbHitSomething = false;
					}
				}
				else
				{
					// Original single block center
					if ( lnHitX == 0 && lnHitY == 0 && lnHitZ == 0 )
					{
						// Inside CPH struct, treat it as a hole again
						lbHitSomething = false;
					}
				}
			}

			// A clear result overwrites the slot with the new point.
			if ( !lbHitSomething )
			{
				// It hit nothing. Store this result

				mnCPH_Valid_Vis_X[ mnNextRayCastID ] = mnTestVisX;
				mnCPH_Valid_Vis_Y[ mnNextRayCastID ] = mnTestVisY;
				mnCPH_Valid_Vis_Z[ mnNextRayCastID ] = mnTestVisZ;
			}
			else
			{
				// It hit something. Does our old one still work?

				if ( mnCPH_Valid_Vis_X[ mnNextRayCastID ] != 999 )
				{
					// Yes?! Request a new raycast:

					mRCR = RaycastManager.instance.RequestRaycast( mnCPH_Valid_Vis_X[ mnNextRayCastID ], mnCPH_Valid_Vis_Y[ mnNextRayCastID ], mnCPH_Valid_Vis_Z[ mnNextRayCastID ], Vector3.zero, mnX, mnY + 3 + mValue, mnZ, Vector3.zero );

					// And forget the cache
					mnCPH_Valid_Vis_X[ mnNextRayCastID ] = 999;
					mnCPH_Valid_Vis_Y[ mnNextRayCastID ] = 999;
					mnCPH_Valid_Vis_Z[ mnNextRayCastID ] = 999;

					return;
				}
				// We're now no longer testing anywhere
			}

			mnNextRayCastID++;
			mnNextRayCastID %= 9;
			mRCR = null;
		}
	}

	// True Random, prefers cache centre if conditions allow
	public static int GetValidVisIndex( bool lbForceCentre )
	{
		if ( lbForceCentre && mnCPH_Valid_Vis_X[ 4 ] != 999 )
		{
			return 4;
		}

		// Otherwise, random
		int lRand = mRand.Next( 0, 9 );

		if ( mnCPH_Valid_Vis_X[ lRand ] != 999 )
		{
			return lRand;
		}

		// Didn't hit. We need to try all other entries until one is found that is valid
		for ( int i = 0; i < 9; i++ )
		{
			if ( i == 4 )
				continue;	// Already TRIED center

			if ( mnCPH_Valid_Vis_X[ i ] != 999 )
			{
				return i;
			}
		}

		// Center is worth one test though
		if ( mnCPH_Valid_Vis_X[ 4 ] != 999 )
		{
			return 4;
		}

		// Can't find anything
		return -1;
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// Read accepts version 0, which has byte-sized burn fields, and version 1, which has floats.
	/// </summary>
	public override int GetVersion()
	{
		return 1;
	}

	/// <summary>
	/// Only the center writes, and Read reads only on the center, so the other blocks carry no
	/// payload. The static Health, Destroyed and missile count are saved here.
	/// </summary>
	public override void Write(System.IO.BinaryWriter writer)
	{
		if (!mbIsCenter)
			return;

		writer.Write(mrCurrentPower);
		writer.Write(mrMaxPower);
		writer.Write(mrIsotopeRateScalar);
		writer.Write(mrSolarRateScalar);

		writer.Write(Health);
		writer.Write(Destroyed);

		writer.Write(mrTimeLeftToConsumeMaterial);
		writer.Write(mrCaloriesPerSec);
		writer.Write(mrCaloriesLeftToConsume);

		writer.Write(mnMissilesFired);
		writer.Write(mrStoredTimeOfDay);
	}


	public override void Read(System.IO.BinaryReader reader, int entityVersion)
	{
		if (!mbIsCenter)
			return;

		// Field order here mirrors Write exactly: four floats, health, destroyed flag, three
		// consumption floats, missile count, time of day. Changing one side without the other
		// misaligns every later value.
		mrCurrentPower = reader.ReadSingle();
		mrMaxPower = reader.ReadSingle();

		if (mrPowerScalar == 4)
			mrMaxPower = 2000;

		mrIsotopeRateScalar = reader.ReadSingle();
		mrSolarRateScalar = reader.ReadSingle();

		Health = reader.ReadSingle();
		Debug.LogWarning( "CPH loaded with health of " + Health );
		Destroyed = reader.ReadBoolean();

		// Version 0 saves kept these three as single bytes, each a whole number from 0 to 255.
		if (entityVersion == 0)
		{
			mrTimeLeftToConsumeMaterial = reader.ReadByte();
			mrCaloriesPerSec = reader.ReadByte();
			mrCaloriesLeftToConsume = reader.ReadByte();
		}
		else
		{
			mrTimeLeftToConsumeMaterial = reader.ReadSingle();
			mrCaloriesPerSec = reader.ReadSingle();
			mrCaloriesLeftToConsume = reader.ReadSingle();
		}

		mnMissilesFired = reader.ReadInt32();
		// Counts outside 0..1000000 are reset to 0.
		if ( mnMissilesFired > 1000000 )
			mnMissilesFired = 0;
		if ( mnMissilesFired < 0 )
			mnMissilesFired = 0;

		mrStoredTimeOfDay = reader.ReadSingle();

		// Clamping after load keeps saved power within the current maximum, and the ratios are
		// re-derived so the UI is correct before the first UpdatePower.
		if (mrCurrentPower > mrMaxPower)
		{
			mrCurrentPower = mrMaxPower;
		}
		mrNormalisedPower = mrCurrentPower / mrMaxPower;
		mrRemainingCapacity = mrMaxPower - mrCurrentPower;
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	/// <summary>
	/// Returns the offset of one cell just outside the 3x3x3 shell and advances the cursor. Each
	/// face has 9 cells, so all 54 take 54 ticks. Side 0, index 5 gives y = 5/3 - 1 = 0, x = -2, z
	/// = 5%3 - 1 = 1. Every branch sets lnSideMax, so its starting value is not used.
	/// </summary>
	private void RoundRobinSide(out int y, out int x, out int z)
	{
		int lnSideMax = 9; // if it fails to find a side?

		if ( mnCurrentSide == 0 ) // -x
		{
			// move along y and z
			y = mnCurrentSideIndex / MB_Z + MB_MIN_Y;
			x = MB_MIN_X - 1;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			lnSideMax = MB_Y * MB_Z;
		}
		else if ( mnCurrentSide == 1 ) // +x
		{
			// move along y and z
			y = ( mnCurrentSideIndex / MB_Z ) + MB_MIN_Y;
			x = MB_MAX_X + 1;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			lnSideMax = MB_Y * MB_Z;
		}
		else if ( mnCurrentSide == 2 ) // +z
		{
			// move along x and z
			y = mnCurrentSideIndex / MB_X + MB_MIN_Y;
			x = mnCurrentSideIndex % MB_X + MB_MIN_X;
			z = MB_MAX_Z + 1;
			lnSideMax = MB_Y * MB_X;
		}
		else if ( mnCurrentSide == 3 ) // -z
		{
			// move along x and z
			y = mnCurrentSideIndex / MB_X + MB_MIN_Y;
			x = mnCurrentSideIndex % MB_X + MB_MIN_X;
			z = MB_MIN_Z - 1;
			lnSideMax = MB_Y * MB_X;
		}
		else if ( mnCurrentSide == 4 ) // -y
		{
			y = MB_MIN_Y - 1;
			x = ( mnCurrentSideIndex / MB_Z ) + MB_MIN_X;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			lnSideMax = MB_X * MB_Z;
		}
		else // 5 case
		{
			y = MB_MAX_Y + 1;
			x = ( mnCurrentSideIndex / MB_Z ) + MB_MIN_X;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			lnSideMax = MB_X * MB_Z;
		}

		mnCurrentSideIndex++;
		if ( mnCurrentSideIndex == lnSideMax )
		{
			mnCurrentSideIndex = 0;
			mnCurrentSide = ( mnCurrentSide + 1 ) % 6; // loop around 6 sides
		}
	}

	/// <summary>
	/// Examines the one cell chosen by RoundRobinSide. A single entity can be added to both lists.
	/// Each pass prunes stale entries and adds the entity only if it is not already present.
	/// </summary>
	private void LookForPowerConsumersAndHoppers()
	{
		// Look for a single power consumer to round robin per tick

		int lnChangeY;
		int lnChangeX;
		int lnChangeZ;

		RoundRobinSide(out lnChangeY, out lnChangeX, out lnChangeZ);

		long checkX = lnChangeX + mnX;
		long checkY = lnChangeY + mnY;
		long checkZ = lnChangeZ + mnZ;


		Segment lSegment = AttemptGetSegment( checkX, checkY, checkZ );
		if ( lSegment == null )
			return;

		ushort checkCube = lSegment.GetCube( checkX, checkY, checkZ );

		if ( !CubeHelper.HasEntity( checkCube ) )
			return;

		SegmentEntity checkE = lSegment.SearchEntity( checkX, checkY, checkZ );

		PowerConsumerInterface pci = checkE as PowerConsumerInterface;

		for ( int i = 0; i < mAttachedPCI.Count; i++ )
		{
			PowerConsumerInterface mAttachedPCIX = mAttachedPCI[ i ];
			if ( mAttachedPCIX == null || ( mAttachedPCIX as SegmentEntity ).mbDelete == true )
			{
				mAttachedPCI.RemoveAt( i );
				i--;
			}
			else if ( mAttachedPCIX == pci )
			{
				pci = null;
			}
		}

		if ( pci != null )
		{
			mAttachedPCI.Add( pci );
		}

		StorageHopper lStorageHopper = checkE as StorageHopper;

		for ( int i = 0; i < mExtractInventories.Count; i++ )
		{
			StorageHopper lStorageHopperX = mExtractInventories[ i ];
			if ( lStorageHopperX == null || lStorageHopperX.mbDelete == true )
			{
				mExtractInventories.RemoveAt( i );
				i--;
			}
			else if ( lStorageHopperX == lStorageHopper )
			{
				lStorageHopper = null;
			}
		}

		if ( lStorageHopper != null )
		{
			mExtractInventories.Add( lStorageHopper );
		}
	}

	/// <summary>
	/// The cursor wraps to 0 when the list has shrunk below it; each call moves it one step.
	/// </summary>
	private PowerConsumerInterface FetchRoundRobinPowerConsumer()
	{
		if ( mAttachedPCI.Count == 0 )
		{
			return null;
		}

		if ( mnPowerRoundRobinPosition >= mAttachedPCI.Count )
		{
			mnPowerRoundRobinPosition = 0;
		}

		return mAttachedPCI[ mnPowerRoundRobinPosition++ ];
	}

	private StorageHopper FetchRoundRobinHopper()
	{
		if ( mExtractInventories.Count == 0 )
		{
			return null;
		}

		if ( mnHopperRoundRobinPosition >= mExtractInventories.Count )
		{
			mnHopperRoundRobinPosition = 0;
		}

		return mExtractInventories[ mnHopperRoundRobinPosition++ ];
	}

	/// <summary>
	/// Each attached consumer is offered power once per tick, in rotating order. The amount is the
	/// smallest of stored power, the consumer's delivery rate, mrTransferRate and its remaining
	/// capacity: 500, 50, 32 and 10 give 10. Power is deducted only when DeliverPower returns true.
	/// </summary>
	protected void DistributePower()
	{
		int ciAttachedCount = mAttachedPCI.Count;

		if ( ciAttachedCount > 0 )
		{
			// My attached power consumers in priority:
			for ( int i = 0; i < ciAttachedCount; i++ )
			{
				PowerConsumerInterface pci = FetchRoundRobinPowerConsumer();
				if ( pci == null )
				{
					// This should no longer be possible.
					return;
				}

				if ( pci.WantsPowerFromEntity( this ) )
				{
					float lrSendAmount = mrCurrentPower;
					float lrMaxDeliveryRate = pci.GetMaximumDeliveryRate();
					float lrRemainingCapacity = pci.GetRemainingPowerCapacity();

					if ( lrSendAmount > lrMaxDeliveryRate )
					{
						lrSendAmount = lrMaxDeliveryRate;
					}

					if ( lrSendAmount > mrTransferRate )
					{
						lrSendAmount = mrTransferRate;
					}

					if ( lrSendAmount > lrRemainingCapacity )
					{
						lrSendAmount = lrRemainingCapacity;
					}

					if ( lrSendAmount > 0.0f && pci.DeliverPower( lrSendAmount ) )
					{
						mrCurrentPower -= lrSendAmount;
						MarkDirtyDelayed();
					}
				}
			}
		}
	}

	/// <summary>
	/// Feeds one of the six face neighbours per tick, cycling -x, +x, -y, +y, -z, +z.
	/// </summary>
	protected void BackwardsCompatibilityDistributePower()
	{
		// Got power to transfer?
		if ( mrCurrentPower <= 0.0f )
			return;

		// Determine a check offset
		long checkX = mnX;
		long checkY = mnY;
		long checkZ = mnZ;

		// Round robin 1/6th of power transfer every quarter of a second
		if ( mnRountRobinCount % 6 == 0 )
		{
			checkX--;
		}
		if ( mnRountRobinCount % 6 == 1 )
		{
			checkX++;
		}
		if ( mnRountRobinCount % 6 == 2 )
		{
			checkY--;
		}
		if ( mnRountRobinCount % 6 == 3 )
		{
			checkY++;
		}
		if ( mnRountRobinCount % 6 == 4 )
		{
			checkZ--;
		}
		if ( mnRountRobinCount % 6 == 5 )
		{
			checkZ++;
		}

		TransferPowerToAdjacentItem( checkX, checkY, checkZ );

		mnRountRobinCount++;
	}

	/// <summary>
	/// Uses the same smallest-of-four rule as DistributePower, for a single adjacent cell.
	/// </summary>
	protected void TransferPowerToAdjacentItem( long checkX, long checkY, long checkZ )
	{
		Segment segment = AttemptGetSegment( checkX, checkY, checkZ );

		if ( segment == null )
			return;

		ushort checkCube = segment.GetCube( checkX, checkY, checkZ );

		if ( !CubeHelper.HasEntity( checkCube ) )
			return;

		SegmentEntity checkE = segment.SearchEntity( checkX, checkY, checkZ );

		if ( checkE as PowerConsumerInterface != null )
		{
			PowerConsumerInterface pci = ( PowerConsumerInterface ) checkE;

			if ( pci.WantsPowerFromEntity( this ) )
			{
				float lrSendAmount = mrCurrentPower;
				float lrMaxDeliveryRate = pci.GetMaximumDeliveryRate();
				float lrRemainingCapacity = pci.GetRemainingPowerCapacity();

				if ( lrSendAmount > lrMaxDeliveryRate )
				{
					lrSendAmount = lrMaxDeliveryRate;
				}

				if ( lrSendAmount > mrTransferRate )
				{
					lrSendAmount = mrTransferRate;
				}

				if ( lrSendAmount > lrRemainingCapacity )
				{
					lrSendAmount = lrRemainingCapacity;
				}

				if ( lrSendAmount > 0.0f && pci.DeliverPower( lrSendAmount ) )
				{
					mrCurrentPower -= lrSendAmount;
					MarkDirtyDelayed();
				}
			}
		}
	}

	/// <summary>
	/// Shows the hub as a white preview cube on the holobase.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters parameters = new HolobaseEntityCreationParameters(this);

		HolobaseVisualisationParameters visualisation = parameters.AddVisualisation(holobase.mPreviewCube);
		visualisation.Color = Color.white;

		return holobase.CreateHolobaseEntity(parameters);
	}
}
