/*
 * Drives a player-owned eight-legged walker bot: each frame it sets its body height from its feet,
 * picks a destination, walks toward it, falls when no foot holds, and steps the foot that is
 * furthest from its ideal position. It waits for the player spawn and then loads its state from
 * the player's persistent state. On the server it chooses targets, docks at bases and writes state
 * back; on a client it follows the static target and current coordinates instead. Power, fitted
 * weapons, docking flags and coordinates are static, so other code reads and changes them through
 * the class (for example AddPower), and the last bot to write them wins.
 */
using UnityEngine;

public class SpiderBody : MonoBehaviour
{
	/// <summary>
	/// Seconds between foot steps; each time mrFootMoveDelay runs out, Update moves at most one
	/// foot.
	/// </summary>
	public float mrFootDelay = 0.35f;

	/// <summary>
	/// Position that Update builds up and LateUpdate writes to the transform, so edits to
	/// transform.position made elsewhere are overwritten each frame.
	/// </summary>
	public Vector3 mPos;
	public float mrRideHeight;

	public SpiderHead mSpiderHead;
	public GameObject SpiderBotHead;

	public SpiderAudio mAudio;

	private SpiderFoot[] maFeet;

	public float mrSpeed;
	
	private bool mbFalling;
	private float mrFallingVel;

	/// <summary>
	/// Each upgrade level adds 150000 to mrMaxPower.
	/// </summary>
	public static int mnUpgradeLevel = 0;

	public static bool mbUnderBlastersFitted = false;
	public static bool mbFrontBlastersFitted = false;
	public static bool mbPulseRifleFitted = false;

	public GameObject LowerTurretL;
	public GameObject LowerTurretR;
	public GameObject UpperTurretL;
	public GameObject UpperTurretR;
	public GameObject UnderBlaster;
	
	public static bool MarkDataDirty = false;
	
	public static float HeadX;
	public static float HeadY;
	public static float HeadZ;
	
	private int mnUpdates;
	public static bool mbPlayerSpawned = false;

	private float mrFootMoveDelay = 0.0f;

	public Vector3 mTargetPos;
	
	public static long mTargetX;
	public static long mTargetY;
	public static long mTargetZ;
	
	public static long mCurrentX;
	public static long mCurrentY;
	public static long mCurrentZ;

	/// <summary>
	/// Rebuilt every frame; UpdateSpeedAndRideHeight's walk speed is multiplied by this count plus
	/// 0.5.
	/// </summary>
	public int mnFeetInNullSpaceCount = 0;
	
	private float mrTargetSpeed = 0.0f;
	
	/// <summary>
	/// Four entries, copied from the persistent state when the server links.
	/// </summary>
	public static int[] maMissileID = new int[4];
	
	public static float mrMaxPower = 0.0f;
	public static float mrCurrentPower = 0.0f;
	
	private int BaseLinkFail = 0;
	
	private float mrSaveTimer = 0.0f;
	
	/// <summary>
	/// Reset by AddPower; UpdateBaseDock only lets an attack pull the bot out of its dock once this
	/// passes 10 seconds.
	/// </summary>
	private static float mrTimeSincePodCollection = 0.0f;
	
	public static bool mbDockedAtBase = false;
	public static bool mbDockingAtBase = false;
	public static bool mbDefendingBase = false;
	
	public SpiderBotBase mDockBase = null;
	
	/// <summary>
	/// Filled in by other code; nothing in this class reads or writes these IDs.
	/// </summary>
	public static int UnderBlaster_ServerID = -1;
	public static int CannonL_ServerID = -1;
	public static int CannonR_ServerID = -1;
	public static int PulseL_ServerID = -1;
	public static int PulseR_ServerID = -1;
	
	public static float TargetDistance = 32.0f;
	public static float MinTargetDistance = 16.0f;
	
	private float mrOrbitRotator = 0.0f;
	private float mrOrbitBaseTime = 0.0f;
	private float mrWaitTime = 0.0f;
	
	public Vector3 mVTT;
	private float mrDistToTarget;

	public static float mrLastPower = 0.0f;

	void Start()
	{
		// Collects every SpiderFoot under the root and points each one back at this body; Update
		// indexes feet 0 to 7, so the hierarchy must hold at least eight.
		maFeet = transform.root.GetComponentsInChildren<SpiderFoot>();
		
		mAudio = transform.root.GetComponentInChildren<SpiderAudio>();
		
		LowerTurretL = transform.Search("LowerTurretHolderL").gameObject;
		LowerTurretR = transform.Search("LowerTurretHolderR").gameObject;
		UpperTurretL = transform.Search("TurretHolderL").gameObject;
		UpperTurretR = transform.Search("TurretHolderR").gameObject;
		UnderBlaster = transform.Search("BlasterBodyJoint").gameObject;
	
		// All weapon mounts start hidden; ModulateUpgrades shows the fitted ones once the
		// persistent data is linked.
		LowerTurretL.SetActive(false);
		LowerTurretR.SetActive(false);
		UpperTurretL.SetActive(false);
		UpperTurretR.SetActive(false);
		UnderBlaster.SetActive(false);

		Debug.Log ("Spider has " + maFeet.Length + " feet!");
		
		for (int i = 0; i < maFeet.Length; i++)
		{
			if (maFeet[i] == null)
			{
				Debug.LogError ("Spider can't find feet!");
			}
			
			maFeet[i].mBody = this;
		}
		
		SpiderBotHead = transform.Search("SpiderBotHead").gameObject;
		mSpiderHead = SpiderBotHead.GetComponent<SpiderHead>();
		
		mPos = transform.position;
	}

	/// <summary>
	/// When not silent, only mounts whose active state differs from the static flags are toggled,
	/// and the skin is reapplied only if one changed. Silent mode sets every mount and always
	/// reapplies. If ReapplySkin fails, mbPlayerSpawned is cleared, so Update runs
	/// LinkAgainstPersistentData again on a later frame and retries.
	/// </summary>
	void ModulateUpgrades(bool lbSilently)
	{
		bool lbApplySkin = false;

		if (!lbSilently)
		{
			if (UnderBlaster.activeSelf != mbUnderBlastersFitted)
			{
				UnderBlaster.SetActive (mbUnderBlastersFitted);
				lbApplySkin = true;
			}
			
			if (LowerTurretL.activeSelf != mbFrontBlastersFitted)
			{
				LowerTurretL.SetActive (mbFrontBlastersFitted);
				lbApplySkin = true;
			}
			
			if (LowerTurretR.activeSelf != mbFrontBlastersFitted)
			{
				LowerTurretR.SetActive (mbFrontBlastersFitted);
				lbApplySkin = true;
			}
			
			if (UpperTurretL.activeSelf != mbPulseRifleFitted)
			{
				UpperTurretL.SetActive (mbPulseRifleFitted);
				lbApplySkin = true;
			}
			
			if (UpperTurretR.activeSelf != mbPulseRifleFitted)
			{
				UpperTurretR.SetActive (mbPulseRifleFitted);
				lbApplySkin = true;
			}
		}
		else
		{
			LowerTurretL.SetActive (mbFrontBlastersFitted);
			LowerTurretR.SetActive (mbFrontBlastersFitted);
			UpperTurretL.SetActive (mbPulseRifleFitted);
			UpperTurretR.SetActive (mbPulseRifleFitted);
			UnderBlaster.SetActive (mbUnderBlastersFitted);
			
			lbApplySkin = true;
		}
		
		if (lbApplySkin)
		{
			if (!SpiderSkin.instance.ReapplySkin())
			{
				mbPlayerSpawned = false; 
			}
		}
	}

	/// <summary>
	/// If the base still offers an item, undocking is refused and the base's collection inhibit is
	/// set instead. Otherwise both docking flags are cleared and the base is told at once that the
	/// bot has gone.
	/// </summary>
	void LeaveDock()
	{
		
		if (mDockBase.mProferredItem != null)
		{
			Debug.LogWarning ("SpiderBot waiting for offload off current item before leaving");
			mDockBase.mrCollectionInhibit = 1;
			return;
		}

		
		if (!mbDockingAtBase)
		{
			Debug.LogError ("Error, SpiderBot tried to undock, but wasn't docked?");
		}
		
		if (mDockBase == null)
		{
			Debug.LogError ("Error, Spiderbot tried to undock, but had no dock?");
		}
		
		mbDockingAtBase = false;
		
		mDockBase.mbSpiderBotDocked = false;
		mDockBase.RequestImmediateNetworkUpdate ();
		mDockBase = null;
		
		mbDockedAtBase = false;
		Debug.Log ("SpiderBot Undocked!");
	}

	/// <summary>
	/// Only called on the server, at the moment docking completes. During an attack, with more than
	/// 5000 power and no pod collected for 10 seconds, the bot leaves only if a weapon is fitted;
	/// with none fitted it stays. Otherwise it leaves once power is within 1000 of the maximum,
	/// e.g. above 149000 when the maximum is 150000.
	/// </summary>
	void UpdateBaseDock()
	{
		if (MobSpawnManager.mbAttackUnderway && mrCurrentPower > 5000.0f && mrTimeSincePodCollection > 10.0f)
		{
			if (mbFrontBlastersFitted || mbUnderBlastersFitted || mbPulseRifleFitted)
			{
				Debug.LogWarning ("SpiderBot at " + mrCurrentPower.ToString ("F2") + " and leaving due to attack!");
				LeaveDock ();
				return;
			}
			else
			{
				return;
			}
		}
		
		if (mrCurrentPower > mrMaxPower - 1000.0f)
		{
			Debug.LogWarning ("SpiderBot at " + mrCurrentPower.ToString ("F2") + " and leaving due to full power!");
			LeaveDock ();
		}
	}

	void UpdateSpeedAndRideHeight()
	{
		// Eases speed toward the target by a deltaTime fraction of the gap, e.g. speed 0, target 1
		// and a 0.02 s frame give 0.02.
		mrSpeed += ((mrTargetSpeed - mrSpeed) * Time.deltaTime);
		
		// HeadToBase sets TargetDistance to 0, so while docking this branch runs whenever any
		// distance remains.
		if (mrDistToTarget > TargetDistance)
		{
			mrTargetSpeed = 1.0f;
			
			if (mSpiderHead.mbHeadFacingWrongWay)
			{
				mrSpeed = 0.0f;
			}
			
			if (mbDockingAtBase)
			{
				mrTargetSpeed = 2.0f;
			}
			
			if (mbDefendingBase)
			{
				mrTargetSpeed = 2.0f;
			}
			
			// On a client that is docked, a distance over 4 is zeroed, which sends the target
			// speed to 0 below and keeps the bot in the dock-settling branch.
			if (!WorldScript.mbIsServer && mbDockedAtBase && mbDockingAtBase && mrDistToTarget > 4.0f)
			{
				mrDistToTarget = 0.0f;
			}
			
			if (mrDistToTarget < 8.0f)
			{
				// The bot slows in proportion to its closeness, e.g. 4 units away gives a target
				// speed of 0.5.
				mrTargetSpeed = mrDistToTarget / 8.0f;
				
				if (!WorldScript.mbIsServer && mbDockedAtBase && mbDockingAtBase && mrDistToTarget > 4.0f)
				{
					mrDistToTarget = 0.0f;
				}
				
				if (mbDockingAtBase)
				{
					// In the last 4 units the bot slides x and z straight at the dock and rises
					// toward a 4.5 ride height at 1 unit per second. Only the server marks the bot
					// docked, once it is within 0.05 and above 4.45 in height.
					if (mrDistToTarget < 4.0f)
					{
						mPos.x += ((mTargetPos.x - mPos.x) * Time.deltaTime) * 1.0f;
						mPos.z += ((mTargetPos.z - mPos.z) * Time.deltaTime) * 1.0f;
						
						if (mrRideHeight < 4.5f)
						{
							mrRideHeight += Time.deltaTime;
						}
						
						if (WorldScript.mbIsServer && mrDistToTarget < 0.05f && mrRideHeight > 4.45f)
						{
							mbDockedAtBase = true;
							
							mDockBase.mbSpiderBotDocked = true;
							mDockBase.RequestImmediateNetworkUpdate ();
							
							UpdateBaseDock ();
						}
					}
					
					// Returning here skips the backing-off rule and the settle toward a 2.0 ride
					// height below.
					return;
				}
			}
		}
		else
		{
			mrTargetSpeed *= 0.9f;
		}
		
		// When the bot is nearer than MinTargetDistance (16 outside docking), a negative target
		// speed makes it back away.
		if (mrDistToTarget < MinTargetDistance)
		{
			mrTargetSpeed = -0.5f;
		}
		
		if (mrRideHeight < 2.0f)
		{
			mrRideHeight += Time.deltaTime;
		}
		
		if (mrRideHeight > 2.0f)
		{
			mrRideHeight -= Time.deltaTime;
		}
	}

	/// <summary>
	/// Only the server writes these values; clients get them through the shared statics.
	/// </summary>
	void UpdatePersistentData()
	{
		if (WorldScript.mbIsServer)
		{
			PlayerPersistentState lPersistent = WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState;
			lPersistent.mnSpiderLoadX = mTargetX;
			lPersistent.mnSpiderLoadY = mTargetY;
			lPersistent.mnSpiderLoadZ = mTargetZ;
			
			lPersistent.mbSpiderDocked = mbDockingAtBase;
			
			lPersistent.mbUnderBlastersFitted = mbUnderBlastersFitted;
			lPersistent.mbFrontBlastersFitted = mbFrontBlastersFitted;
			lPersistent.mbPulseRifle = mbPulseRifleFitted;
			
			lPersistent.mrSpiderPower = mrCurrentPower;
			
			lPersistent.mnPowerUpgradeLevel = mnUpgradeLevel;
			
			lPersistent.MarkDirty();
		}
	}

	/// <summary>
	/// A client only needs a nonzero upgrade level; while it reads 0, the bot stays unspawned and
	/// Update retries on a later frame. The server copies target, docking, weapons, power and
	/// missiles from the persistent state and clamps power to the maximum.
	/// </summary>
	void LinkAgainstPersistentData()
	{
		if (!WorldScript.mbIsServer)
		{
			if (mnUpgradeLevel == 0)
			{
				mbPlayerSpawned = false;
				return;
			}
			
			mrMaxPower = (mnUpgradeLevel * 150000);
			ModulateUpgrades(true);
		}
		else if (WorldScript.mbIsServer)
		{
			PlayerPersistentState lPersistent = WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState;
			if (lPersistent.CheckReady() == false)
			{
				Debug.LogError ("Error, spiderbot really expected the persistent state to be ready by now!");
				mbPlayerSpawned = false;
				return;
			}
			
			mTargetX = lPersistent.mnSpiderLoadX;
			mTargetY = lPersistent.mnSpiderLoadY;
			mTargetZ = lPersistent.mnSpiderLoadZ;
			mbDockingAtBase = lPersistent.mbSpiderDocked;
			
			mbUnderBlastersFitted = lPersistent.mbUnderBlastersFitted;
			mbFrontBlastersFitted = lPersistent.mbFrontBlastersFitted;
			mbPulseRifleFitted = lPersistent.mbPulseRifle;
			
			mrCurrentPower = lPersistent.mrSpiderPower;
			mnUpgradeLevel = lPersistent.mnPowerUpgradeLevel;
			
			mnUpgradeLevel = 1;
			
			
			// Max power is 150000 per level, e.g. 150000 at level 1; stored power above that is
			// cut down to it.
			mrMaxPower = (mnUpgradeLevel * 150000);
			
			if (mrCurrentPower > mrMaxPower)
			{
				mrCurrentPower = mrMaxPower;
			}
			
			for (int i = 0; i < 4; i++)
			{
				maMissileID[i] = lPersistent.mnMissileTypes[i];
			}
			
			mTargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mTargetX, mTargetY, mTargetZ);
			
			// A docked save with no base present clears docking and retries. After more than 1000
			// failed tries, the bot counts as spawned with docking off, and ModulateUpgrades is
			// skipped on that pass.
			if (mbDockingAtBase)
			{
				if (EntityManager.maSpiderBases.Count == 0)
				{
					mbPlayerSpawned = false;
					mbDockingAtBase = false;
					
					BaseLinkFail++;
					
					
					if (BaseLinkFail > 1000)
					{
						mbPlayerSpawned = true; 
					}
					return;
				}
				
				HeadToBase (EntityManager.maSpiderBases[0]);
			}
			
			ModulateUpgrades(true);
		}
	}

	/// <summary>
	/// Static so that other code can credit power; it also marks the data for saving and restarts
	/// the pod timer that UpdateBaseDock checks.
	/// </summary>
	public static void AddPower(float lrPower)
	{
		mrCurrentPower += lrPower;
		MarkDataDirty = true;
		mrTimeSincePodCollection = 0.0f;
	}

	void Update()
	{
		mrTimeSincePodCollection += Time.deltaTime;
		
		if (!mbPlayerSpawned)
		{
			// Linking waits for the world, the local player and the game state's spawn flag.
			// mrLastPower is seeded here so the loaded power does not show as a gain.
			if (WorldScript.instance != null && WorldScript.instance.localPlayerInstance != null)
			if (GameState.PlayerSpawnedAndHadUpdates)
			{
				mbPlayerSpawned = true;
				LinkAgainstPersistentData();
				mrLastPower = mrCurrentPower;
				
			}
			return;
		}
		
		// Forces a save at least every 60 seconds on top of the saves requested through
		// MarkDataDirty.
		mrSaveTimer -= Time.deltaTime;
		if (mrSaveTimer < 0.0f)
		{
			MarkDataDirty = true;
			mrSaveTimer = 60;
		}
		
		if (MarkDataDirty)
		{
			UpdatePersistentData();
		
			MarkDataDirty = false;
		}
		
		ModulateUpgrades(false);
		
		if (mrCurrentPower > mrMaxPower)
		{
			mrCurrentPower = mrMaxPower;
		}
		
		if (mrCurrentPower > mrLastPower)
		{
			// A gain over 100 is shown rounded up to whole thousands, e.g. a delta of 2500 gives
			// ceil(2.5)=3, shown as 3000, and 150 shows as 1000. Because mrLastPower is updated
			// every frame, only the gain from a single frame is compared.
			float lrDelta = mrCurrentPower - mrLastPower;
			if (lrDelta > 100)
			{
				int lnDeltaPower = Mathf.CeilToInt (lrDelta / 1000.0f);
				
				if (lnDeltaPower == 0)
				{
					lnDeltaPower = 1;
				}
				
				lnDeltaPower *= 1000;
				
				if (FloatingCombatTextManager.instance != null)
				FloatingCombatTextManager.instance.QueueText (transform.position + new Vector3 (0, 5.0f, 0), 1.75f, "Gained " + lnDeltaPower + " power!", Color.cyan, 1.5f).mrStartRadiusRand = 0.0f;
			}
		}
		mrLastPower = mrCurrentPower;

		mrFootMoveDelay -= Time.deltaTime;

		// Calculate body height from foot positions
		mnUpdates++;
		float lrMeanFootHeight = 0.0f;
		for (int lnFoot = 0; lnFoot < 8; lnFoot++)
		{
			lrMeanFootHeight+= maFeet[lnFoot].mFootPos.y;
		}
		// Example: every foot at y 10 with ride height 2 puts the body at 12, or 13.5 while
		// defending.
		lrMeanFootHeight/= 8.0f;
		lrMeanFootHeight+= mrRideHeight;
		
		if (mbDefendingBase)
		{
			lrMeanFootHeight+= 1.5f;
		}
		
		mnFeetInNullSpaceCount = 0;
		for (int lnFoot = 0; lnFoot < 8; lnFoot++)
		{
			// A foot in null space drifts toward its ideal position at a deltaTime fraction of the
			// gap per frame. Any foot more than 12 units from its ideal position jumps there at
			// once.
			if (maFeet[lnFoot].mbFootInNullSpace)
			{
				mnFeetInNullSpaceCount++;
				maFeet[lnFoot].CalcIdealPos();
				maFeet[lnFoot].mFootPos += ((maFeet[lnFoot].mCurrentIdealPos - maFeet[lnFoot].mFootPos) * Time.deltaTime);
			}
			
			if (maFeet[lnFoot].mrCurrentError > 12.0f)
			{
				maFeet[lnFoot].MoveToIdealPos();
			}
			
		}
		
		// Fast body height adjustment if we're below the feet
		mPos.y = lrMeanFootHeight;
		float lrBodyMeanHeightDelta = lrMeanFootHeight - mPos.y;
		
		if (mPos.y < lrMeanFootHeight - 0.15f)
		{
			mPos.y += Time.deltaTime * 0.15f;
		}
		
		if (mPos.y > lrMeanFootHeight + 0.15f)
		{
			mPos.y -= Time.deltaTime * 0.15f;
		}
		
		if (lrBodyMeanHeightDelta < -0.5f || lrBodyMeanHeightDelta > 0.5f)
		{
			mPos.y += (lrBodyMeanHeightDelta) * Time.deltaTime;
		}
		if (lrBodyMeanHeightDelta < -1.0f || lrBodyMeanHeightDelta > 1.0f)
		{
			mPos.y += (lrBodyMeanHeightDelta) * Time.deltaTime;
		}
		if (lrBodyMeanHeightDelta < -2.0f || lrBodyMeanHeightDelta > 2.0f)
		{
			mPos.y += (lrBodyMeanHeightDelta) * Time.deltaTime;
			mPos.y += (lrBodyMeanHeightDelta) * Time.deltaTime;
		}

		UpdateSpeedAndRideHeight();
		
		// Moves along the head's facing. The multiplier is 0.5 with no feet in null space and
		// rises by one for each such foot, e.g. 3 such feet give 3.5 times the speed.
		mPos += SpiderBotHead.transform.forward * Time.deltaTime * mrSpeed * (mnFeetInNullSpaceCount + 0.5f);
		
		// A client eases its position by 10% of the gap per second toward the server's published
		// block coordinates. The server publishes its own position into those same statics.
		if (!WorldScript.mbIsServer)
		{
			Vector3 lvSmoothPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity (mCurrentX, mCurrentY, mCurrentZ);
			mPos += (lvSmoothPos - mPos) * Time.deltaTime * 0.1f;
		}
		else
		{
			WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity (mPos, out mCurrentX, out mCurrentY, out mCurrentZ);
		}
		
		// The bot falls only after spawning and only when no foot is grounded, planted, embedded
		// or in null space. Fall speed grows by 1 each second, and the body and every foot drop by
		// the same amount.
		mbFalling = true;
		if (!mbPlayerSpawned)
		{
			mbFalling = false;
		}
		
		for (int lnFoot = 0; lnFoot < 8; lnFoot++)
		{
			if (maFeet[lnFoot].mbGrounded || maFeet[lnFoot].mbPlanted || maFeet[lnFoot].mbEmbedded || maFeet[lnFoot].mbFootInNullSpace)
			{
				mbFalling = false;
			}
		}
		
		if (mbFalling)
		{
			mrFallingVel += Time.deltaTime;
			mPos.y -= mrFallingVel * Time.deltaTime;
			
			for (int lnFoot = 0; lnFoot < 8; lnFoot++)
			{
				maFeet[lnFoot].mFootPos.y -= mrFallingVel * Time.deltaTime;
			}
		}
		else
		{
			mrFallingVel = 0.0f;
		}

		UpdateTargetPos();
		
		// Each step tick measures the horizontal distance to the target, ignoring y, for
		// UpdateSpeedAndRideHeight, and then moves the single foot that GetHighestError picks.
		if (mrFootMoveDelay < 0)
		{
			mrFootMoveDelay = mrFootDelay;
			
			if (mbPlayerSpawned)
			{
				Vector3 lv = mTargetPos - transform.position;
				
				Debug.DrawRay (transform.position, lv * 16.0f, Color.cyan, 0.5f);
				Debug.DrawRay (transform.position, SpiderBotHead.transform.forward * 16.0f, Color.magenta, 0.5f);
				Debug.DrawRay (mTargetPos, transform.up * 16.0f, Color.green, 0.5f);
				lv.y = 0.0f;
				mrDistToTarget = lv.magnitude;
				
				mVTT = lv;
			}
			
			int lnFoot = GetHighestError();
			if (lnFoot != -1)
			{
				maFeet[lnFoot].MoveToIdealPos();
			}
		}
	}

	/// <summary>
	/// Aims at the base block plus 0.5 on x and z, and zeroes both distance limits, so the bot
	/// neither stops at 32 units nor backs off at 16. The bot keeps walking until the dock-settling
	/// branch takes over.
	/// </summary>
	void HeadToBase(SpiderBotBase lBase)
	{
		mbDockingAtBase = true;
		mbDefendingBase = false;
		
		mTargetX = lBase.mnX;
		mTargetY = lBase.mnY;
		mTargetZ = lBase.mnZ;
		
		mTargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity (lBase.mnX, lBase.mnY, lBase.mnZ);
		
		mTargetPos.x += 0.5f;
		mTargetPos.z += 0.5f;
		
		TargetDistance = 0.0f;
		MinTargetDistance = 0.0f;
		
		mDockBase = lBase;
		mDockBase.RequestImmediateNetworkUpdate();
	}

	void UpdateTargetPos()
	{
		// A client rebuilds its target from the static block coordinates, adding the same 0.5 dock
		// offset that HeadToBase uses.
		if (!WorldScript.mbIsServer)
		{
			mTargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity (mTargetX, mTargetY, mTargetZ);
			
			if (mbDockingAtBase)
			{
				mTargetPos.x += 0.5f;
				mTargetPos.z += 0.5f;
			}
			
			return;
		}
		
		// While docking, the server keeps the base as the target until the base is missing or
		// marked for deletion.
		if (mbDockingAtBase)
		{
			if (mDockBase == null || mDockBase.mbDelete)
			{
				mbDockingAtBase = false;
				Debug.LogWarning("Spiderbot lost base - did someone delete it?");
			}
			return;
		}

		mbDockingAtBase = false;
		TargetDistance = 32.0f;
		MinTargetDistance = 16.0f;
		
		WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity (mTargetPos, out mTargetX, out mTargetY, out mTargetZ);
		
		// Rules are checked in priority order. First, a base offering item 2500, 2501 or 2502
		// draws the bot. Next, with no attack and power under 75% of the maximum, the bot docks at
		// the first base. Then, at 16 power or less, it docks or stops where it is. After that, it
		// heads for the blaster's target. During an attack, it goes to the spawn area. Otherwise,
		// it orbits.
		for (int lnBase = 0; lnBase < EntityManager.maSpiderBases.Count; lnBase++)
		{
			if (EntityManager.maSpiderBases[lnBase].mProferredItem != null)
			{
				int lItemID = EntityManager.maSpiderBases[lnBase].mProferredItem.mnItemID;
				switch (lItemID)
				{
					case 2500:
					case 2501:
					case 2502:
						HeadToBase (EntityManager.maSpiderBases[lnBase]);
						return;
				}
			}
		}
		
		if (!MobSpawnManager.mbAttackUnderway && mrCurrentPower < mrMaxPower * 0.75f)
		{
			if(EntityManager.maSpiderBases.Count == 0)
			{
			DoOrbit();
			}
			else
			{
				HeadToBase (EntityManager.maSpiderBases[0]);
				return;
			}
		}
		else if (mrCurrentPower <= 16.0f)
		{
			if(EntityManager.maSpiderBases.Count == 0)
			{ 
			mTargetPos = this.transform.position;
			}
			else
			{
				HeadToBase (EntityManager.maSpiderBases[0]);
				return;
			}
		}
		else if (SpiderBlaster.mCurrentTargetPos != Vector3.zero)
		{
			mTargetPos = SpiderBlaster.mCurrentTargetPos;
			mbDefendingBase = MobSpawnManager.mbAttackUnderway;
		}
		else if (MobSpawnManager.mbAttackUnderway && !mbDockingAtBase && MobSpawnManager.mnSpawnCentreX != -1)
		{
			long lnTargetX;
			long lnTargetY;
			long lnTargetZ;
			
			// The spawn centre is added to the hub as an offset and halved with integer division,
			// so an x offset of 101 puts the target 50 blocks from the hub.
			lnTargetX = CentralPowerHub.mnCPH_X + (MobSpawnManager.mnSpawnCentreX / 2);
			lnTargetY = CentralPowerHub.mnCPH_Y + (MobSpawnManager.mnSpawnCentreY / 2);
			lnTargetZ = CentralPowerHub.mnCPH_Z + (MobSpawnManager.mnSpawnCentreZ / 2);
			
			mTargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity (lnTargetX, lnTargetY, lnTargetZ);
			mbDefendingBase = true;
		}
		else
		{
			mbDefendingBase = false;
			DoOrbit();
		}
	}
	/// <summary>
	/// Alternates an orbit phase and a wait phase. Orbiting circles the hub at radius 64, advancing
	/// one radian per 60 seconds. Waiting leaves mTargetPos unchanged. With both timers at 0, the
	/// first call orbits once and then starts a wait of 5 to 29 seconds; after that wait, orbiting
	/// lasts 45 to 89 seconds, since integer Random.Range excludes its upper bound.
	/// </summary>
	void DoOrbit()
	{
			if (mrOrbitBaseTime >= 0)
			{
				mrOrbitBaseTime -= Time.deltaTime;
				mrOrbitRotator += Time.deltaTime / 60.0f;
				
				long lnTargetX;
				long lnTargetY;
				long lnTargetZ;
				
				lnTargetX = CentralPowerHub.mnCPH_X;
				lnTargetY = CentralPowerHub.mnCPH_Y;
				lnTargetZ = CentralPowerHub.mnCPH_Z;
				
				Vector3 lvTargetPos;
				lvTargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity (lnTargetX, lnTargetY, lnTargetZ);
				lvTargetPos.x += Mathf.Sin (mrOrbitRotator) * 64.0f;
				lvTargetPos.z += Mathf.Cos (mrOrbitRotator) * 64.0f;
				
				mTargetPos = lvTargetPos;
				
				
				if (mrOrbitBaseTime <= 0)
				{
					mrWaitTime = UnityEngine.Random.Range (5, 30);
				}
			}
			else if (mrWaitTime >= 0)
			{
				mrWaitTime -= Time.deltaTime;
				
				if (mrWaitTime <= 0)
				{
					mrOrbitBaseTime = UnityEngine.Random.Range (45, 90);
				}
			}
	}

	/// <summary>
	/// Runs after every Update, so the transform receives mPos once per frame, after all of this
	/// frame's movement.
	/// </summary>
	void LateUpdate()
	{
		transform.position = mPos;
	}

	/// <summary>
	/// Considers only feet that are grounded or unable to land. The threshold grows with speed,
	/// e.g. 1.25 at rest and 2.75 at speed 1. Returns the foot with the largest error above it, or
	/// -1 when no foot qualifies.
	/// </summary>
	int GetHighestError()
	{
		int lBest = -1;
		float lrBest = 1.25f + (mrSpeed * 1.5f);
		
		for (int lnFoot = 0; lnFoot < 8; lnFoot++)
		{
			maFeet[lnFoot].CalculateError();
			
			if (maFeet[lnFoot].mbGrounded || maFeet[lnFoot].mbFootUnableToLand)
			{
				
				if (maFeet[lnFoot].mrCurrentError > lrBest)
				{
					lrBest = maFeet[lnFoot].mrCurrentError;
					lBest = lnFoot;
				}
			}
		}
		
		
		return lBest;
	}
}
