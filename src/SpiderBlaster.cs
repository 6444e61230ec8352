/*
 * Runs one spider-bot weapon that picks a wasp mob, turns toward it and fires cloned projectiles
 * while the body's shared power lasts. On the server, FindTarget chooses a target and Update
 * writes its server ID into the SpiderBody static slot for this weapon's SpecificWeapon, or -1
 * when there is none. Clients read that slot each frame and resolve the mob through MobManager.
 * With a target, Update aims, checks range and vertical angle, and calls Shoot each SwingTime if
 * lined up; without one it drifts back to the head's facing and fades the flash.
 */
using UnityEngine;

public class SpiderBlaster : MonoBehaviour 
{
	private SpiderHead mHead;
	private SpiderBody mBody;

	public Light ShootLight;
	public GameObject mShootProjectile;
	private GameObject MuzzleFlash;
	public bool HorizontalDeflection = true;

	/// <summary>
	/// Limit on the y component of the unit direction to the target, so 0.35 allows about 20
	/// degrees above or below level; used both when picking and when keeping a target.
	/// </summary>
	public float mrMaxAngle = 0.35f;
	public bool mbControlBodyForwardsHigh;
	public bool mbControlBodyForwardsLow;
	public bool mbOnlyAllowTargettingInFront;
	/// <summary>
	/// Blend weight in Shoot between the barrel's facing (1 - value) and the exact direction to the
	/// target (value).
	/// </summary>
	public float mrAimAssist;

	public bool BlasterSFX;
	public bool CannonSFX;
	public bool GatlingSFX;

	public float PowerPerShot;
	public enum eSpecificWeapon
	{
		eUnderBlaster,
		eCannonL,
		eCannonR,
		ePulseL,
		ePulseR,
	}
	public eSpecificWeapon SpecificWeapon;
	public float LightAndMuzzleFadeRate = 0.75f;
	public float SwingTime = 0.1f;
	private Light mStatusLight;
	/// <summary>
	/// Static, so every blaster shares one value; only blasters with a ControlBodyForwards flag
	/// write it through SetTargetPos.
	/// </summary>
	public static Vector3 mCurrentTargetPos;
	private bool mbPlayerSpawned = false;
	private MobEntity mTarget;
	private float mrSwingTimer;
	/// <summary>
	/// Unit vector pointing from the target back to this blaster, kept from the last aimed frame
	/// for Shoot's aim assist.
	/// </summary>
	private Vector3 mPersonalVTT;
	private float mrTargetSearchDelay;
	/// <summary>
	/// Together with MaxTargetHealth, forms the inclusive health band a wasp must fall in for
	/// FindTarget to accept it.
	/// </summary>
	public float MinTargetHealth;
	public float MaxTargetHealth = 10000.0f;
	public float ShotgunFactor;
	
	void Awake()
	{
		mBody = transform.root.GetComponentInChildren<SpiderBody>();
		mHead = transform.root.GetComponentInChildren<SpiderHead>();
		ShootLight = transform.Search("BlasterLight").GetComponent<Light>();
		MuzzleFlash = transform.Search("BlasterMuzzle").gameObject;
		// Falls back to a child template when none is assigned; both the template and the flash
		// start inactive, so only the clones Shoot activates ever fly.
		if((mShootProjectile == null))
		{
			mShootProjectile = transform.Search("SpiderBot_Projectile").gameObject;
		}
		mShootProjectile.SetActive(false);
		MuzzleFlash.SetActive(false);
	}

	void FadeLight()
	{
		if((ShootLight.enabled == false))
		{
			return;
		}

		// Each call multiplies intensity by the fade rate, so from the 8.0 set on firing with 0.75
		// it takes 18 calls to drop under 0.05 and switch off.
		if((ShootLight.intensity < 0.05f))
		{
			ShootLight.enabled = false;
			MuzzleFlash.SetActive(false);
		}
		else
		{
			ShootLight.intensity *= LightAndMuzzleFadeRate;
		}
	}

	void SetTargetPos(Vector3 lPos)
	{
		if((mbControlBodyForwardsHigh == true))
		{
			mCurrentTargetPos = lPos;
		}
		else if((mbControlBodyForwardsLow == true) && (SpiderBody.mbFrontBlastersFitted == false))
		{
			mCurrentTargetPos = lPos;
		}
	}

	void ReleaseTarget()
	{
		mTarget = null;
		SetTargetPos(Vector3.zero);
	}
	
	void Update() 
	{
		// Waits until the world and the local player exist; once set, the check is never repeated.
		if((mbPlayerSpawned == false))
		{
			if((WorldScript.instance == null))
			{
				return;
			}
			if((WorldScript.instance.localPlayerInstance == null))
			{
				return;
			}
			mbPlayerSpawned = true;
		}

		if((WorldScript.mbIsServer == true))
		{
			if((mTarget != null))
			{
				if((SpecificWeapon == eSpecificWeapon.eUnderBlaster))
				{
					SpiderBody.UnderBlaster_ServerID = mTarget.mnServerID;
				}
				if((SpecificWeapon == eSpecificWeapon.eCannonL))
				{
					SpiderBody.CannonL_ServerID = mTarget.mnServerID;
				}
				if((SpecificWeapon == eSpecificWeapon.eCannonR))
				{
					SpiderBody.CannonR_ServerID = mTarget.mnServerID;
				}
				if((SpecificWeapon == eSpecificWeapon.ePulseL))
				{
					SpiderBody.PulseL_ServerID = mTarget.mnServerID;
				}
				if((SpecificWeapon == eSpecificWeapon.ePulseR))
				{
					SpiderBody.PulseR_ServerID = mTarget.mnServerID;
				}
			}
			else
			{
				if((SpecificWeapon == eSpecificWeapon.eUnderBlaster))
				{
					SpiderBody.UnderBlaster_ServerID = -1;
				}
				if((SpecificWeapon == eSpecificWeapon.eCannonL))
				{
					SpiderBody.CannonL_ServerID = -1;
				}
				if((SpecificWeapon == eSpecificWeapon.eCannonR))
				{
					SpiderBody.CannonR_ServerID = -1;
				}
				if((SpecificWeapon == eSpecificWeapon.ePulseL))
				{
					SpiderBody.PulseL_ServerID = -1;
				}
				if((SpecificWeapon == eSpecificWeapon.ePulseR))
				{
					SpiderBody.PulseR_ServerID = -1;
				}
			}
		}
		else
		{
			// Stays -1 unless SpecificWeapon matches one of the five slots.
			int lnServerID = -1;
			if((SpecificWeapon == eSpecificWeapon.eUnderBlaster))
			{
				lnServerID = SpiderBody.UnderBlaster_ServerID;
			}
			if((SpecificWeapon == eSpecificWeapon.eCannonL))
			{
				lnServerID = SpiderBody.CannonL_ServerID;
			}
			if((SpecificWeapon == eSpecificWeapon.eCannonR))
			{
				lnServerID = SpiderBody.CannonR_ServerID;
			}
			if((SpecificWeapon == eSpecificWeapon.ePulseL))
			{
				lnServerID = SpiderBody.PulseL_ServerID;
			}
			if((SpecificWeapon == eSpecificWeapon.ePulseR))
			{
				lnServerID = SpiderBody.PulseR_ServerID;
			}

			if((mTarget != null))
			{
				if((lnServerID == -1))
				{
					mTarget = null;
				}
				else if((mTarget.mnServerID != lnServerID))
				{
					mTarget = MobManager.instance.GetMobByID(lnServerID);
				}
			}
			else
			{
				if((lnServerID != -1))
				{
					// If the ID is not known locally yet, the rest of the frame is skipped,
					// including the light fade.
					mTarget = MobManager.instance.GetMobByID(lnServerID);
					if((mTarget == null))
					{
						return;
					}
				}
			}
		}


		mrTargetSearchDelay -= Time.deltaTime;
		// Drops the target on every peer as soon as shared power cannot pay for one shot, although
		// a new search below needs power strictly above PowerPerShot.
		if((SpiderBody.mrCurrentPower < PowerPerShot))
		{
			mTarget = null;
		}

		if((mTarget == null))
		{
			// Eases the barrel toward the head's facing by deltaTime/5 of the gap each frame,
			// about 0.33 percent per frame at 60 fps.
			transform.forward += ( mHead.transform.forward - transform.forward) * (Time.deltaTime / 5.0f);
			FadeLight();
			SetTargetPos(Vector3.zero);

			if((WorldScript.mbIsServer == true))
			{
				// Searches every frame while defending the base, otherwise at most once a second
				// because the delay is reset to 1.0 after each search.
				if((SpiderBody.mbDefendingBase == true) || (mrTargetSearchDelay <= 0.0f))
				{
					if((SpiderBody.mrCurrentPower > PowerPerShot))
					{
						FindTarget();
					}
					mrTargetSearchDelay = 1.0f;
				}
			}
		}
		else
		{
			if((mTarget.mbActive == false) || (mTarget.mnHealth <= 0))
			{
				mTarget = null;
				return;
			}

			if((mTarget is TD_WaspMob) && (((TD_WaspMob)mTarget).mbLeaving == true))
			{
				mTarget = null;
				return;
			}

			Vector3 lLocalTargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mTarget.mnX, mTarget.mnY, mTarget.mnZ);
			SetTargetPos(lLocalTargetPos);
			// Points from the target to the blaster, the reverse of the vector used in FindTarget.
			Vector3 lTargetForwards = transform.position - lLocalTargetPos;
			// 8192 is about 90.5 units squared, more than the 64 units FindTarget allows, so a
			// target is kept a little past the range at which it was picked.
			if(lTargetForwards.sqrMagnitude > 8192.0f)
			{
				mTarget = null;
				return;
			}
			lTargetForwards.Normalize();
			if((lTargetForwards.y < -mrMaxAngle) || (lTargetForwards.y > mrMaxAngle))
			{
				mTarget = null;
				return;
			}

			mPersonalVTT = lTargetForwards;
			float lrSwingSpeed = 1.0f;
			if(PersistentSettings.mbHeadlessServer == true)
			{
				lrSwingSpeed = 5.0f;
			}
			if(HorizontalDeflection == true)
			{
				// Pushing forward away from the reversed vector turns the barrel toward the
				// target.
				transform.forward += (transform.forward - lTargetForwards) * Time.deltaTime * lrSwingSpeed;
			}
			else
			{
				Vector3 treetop;
				treetop = lTargetForwards;
				// Vertical-only mounts take their horizontal heading from the head and track just
				// the target's height.
				treetop.x = -mHead.transform.forward.x;
				treetop.z = -mHead.transform.forward.z;
				transform.forward += (transform.forward - treetop) * Time.deltaTime * lrSwingSpeed;
			}
			mrSwingTimer -= Time.deltaTime;

			if((mrSwingTimer < 0.0f))
			{
				// Below -0.5 means the barrel is within 60 degrees of the direction to the target;
				// the timer is reset even when not aligned, so the next attempt waits SwingTime.
				float lrTargetAlignment = Vector3.Dot(lTargetForwards, transform.forward);
				if((lrTargetAlignment < -0.5f))
				{
					Shoot();
					MuzzleFlash.SetActive(true);
					ShootLight.enabled = true;
					ShootLight.intensity = 8.0f;
					if(WorldScript.mbIsServer == true)
					{
						mTarget.mbNetworkUpdateRequested = true;
					}
				}
				mrSwingTimer = SwingTime;
			}
			else
			{
				// The flash fades only on frames when the swing timer is still running.
				FadeLight();
			}
		}
	}

	void FindTarget()
	{
		int lnActiveMobs = MobManager.instance.mActiveMobs.Count;
		for (int x = 0; x < lnActiveMobs; x++)
		{
			MobEntity lTarget = MobManager.instance.mActiveMobs[x];
			if((lTarget != null))
			{
				bool lbValid = false;
				if((lTarget.mType == MobType.TD_Wasp))
				{
					lbValid = true;
				}

				if((lTarget.mnHealth < 0))
				{
					lbValid = false;
				}

				if((lTarget.mnHealth < MinTargetHealth))
				{
					lbValid = false;
				}
				if((lTarget.mnHealth > MaxTargetHealth))
				{
					lbValid = false;
				}
		
				// Only TD_Wasp mobs reach here, which is what makes the TD_WaspMob casts valid.
				if((lbValid == true))
				{
					// A random roll out of 100 skips some wasps so that turrets spread their
					// picks: Fast passes only on a roll of 0 to 10, Normal 0 to 25, Heavy 0 to 75,
					// other types always.
					int lnChance = 100;
					if(((TD_WaspMob)lTarget).mWaspType == TD_WaspMob.eWaspType.Fast)
					{
						lnChance = 10;
					}
					if(((TD_WaspMob)lTarget).mWaspType == TD_WaspMob.eWaspType.Normal)
					{
						lnChance = 25;
					}
					if(((TD_WaspMob)lTarget).mWaspType == TD_WaspMob.eWaspType.Heavy)
					{
						lnChance = 75;
					}

					int lnRng = Random.Range(0,100);
					if((lnRng > lnChance))
					{
						continue;
					}

					Vector3 lLocalTargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(lTarget.mnX, lTarget.mnY, lTarget.mnZ);
					Vector3 lTargetForwards = Vector3.zero;
					// Points from the blaster to the mob, so here a dot below -0.5 means the mob
					// is more than 120 degrees off the barrel.
					lTargetForwards = lLocalTargetPos - transform.position;

					// 4096 means a limit of 64 units; the first mob passing every check is taken,
					// in mActiveMobs order.
					if(lTargetForwards.sqrMagnitude > 4096.0f)
					{
						continue;
					}

					lTargetForwards.Normalize();
					if(mbOnlyAllowTargettingInFront == true)
					{
						float lTargetAlignment = Vector3.Dot(transform.forward, lTargetForwards);
						if((lTargetAlignment < -0.5f))
						{
							continue;
						}
					}

					if((lTargetForwards.y < -mrMaxAngle) || (lTargetForwards.y > mrMaxAngle))
					{
						continue;
					}
					mTarget = lTarget;
					return;
				}
			}
		}
	}

	void Shoot()
	{
		GameObject newProjectileObject = (GameObject)Instantiate(mShootProjectile, ShootLight.transform.position, transform.rotation); 
		if((WorldScript.instance.localPlayerInstance != null))
		{
			Vector3 lOffset = WorldScript.instance.localPlayerInstance.mPosition - newProjectileObject.transform.position;
			// Sound plays only when the local player is within 32 units of the spawn point.
			if((lOffset.sqrMagnitude < 32.0f * 32.0f))
			{
				if(BlasterSFX == true)
				{
					AudioSoundEffectManager.instance.PlayPositionEffect(AudioSoundEffectManager.instance.SpiderBotBlaster, transform.position, 1, 48);
				}
				if(CannonSFX == true)
				{
					AudioSoundEffectManager.instance.PlayPositionEffect(AudioSoundEffectManager.instance.SpiderBotCannon, transform.position, 1, 48);
				}
				if(GatlingSFX == true)
				{
					AudioSoundEffectManager.instance.PlayPositionEffect(AudioSoundEffectManager.instance.SpiderBotGatling, transform.position, 1, 48);
				}
			}
		}

		Vector3 newForwards;
		// With mrAimAssist 0.25 the shot follows 75 percent of the barrel's facing plus 25 percent
		// of the true direction to the target.
		Vector3 lForwards = newProjectileObject.transform.forward * (1f - mrAimAssist);
		Vector3 lAssist = - mPersonalVTT * mrAimAssist;
		newForwards = lForwards + lAssist;
		if((ShotgunFactor > 0.0f))
		{
			// Adds a random offset whose size is ShotgunFactor, so 0.1 can turn the shot off its
			// path by roughly that fraction.
			newForwards += Random.onUnitSphere * ShotgunFactor;
		}
		newProjectileObject.transform.forward = newForwards;


		newProjectileObject.GetComponent<RaygunProjectile>().mbActive = true;
		newProjectileObject.GetComponent<RaygunProjectile>().mrGroundIgnoreTime = 1.0f;
		newProjectileObject.SetActive(true);
		// Power is only deducted on the server.
		if((WorldScript.mbIsServer == true))
		{
			SpiderBody.mrCurrentPower -= PowerPerShot;
		}
	}
}
