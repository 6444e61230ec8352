/*
 * Moves a fired projectile along its forward axis and destroys it once its lifetime runs out. Hits
 * come from three paths: a server-side scan of nearby mobs for spider-blaster shots, a block and
 * wasp test when the projectile enters a new world cell, and physics trigger contacts. A hit sets
 * mrTimeLeft to 0 or -1, so the next Update destroys the object. While retriggering is allowed, a
 * negative mrTimeLeft makes trigger contacts be ignored. DamageMob adds coloured floating damage
 * text and impact particles.
 */
using UnityEngine;

public class RaygunProjectile : MonoBehaviour
{
	public bool mbActive;
	public int mnDamage = 10;
	public Wasp[] maWasps;
	private Transform mTrans;
	private float mrTimeLeft = 5f;
	public float Speed;
	private long mnX;
	private long mnY;
	private long mnZ;
	public bool mbSpiderBlasterSFX;
	public bool mbPlayerBlasterSFX = true;
	public bool mbAllowRetrigger = true;
	/// <summary>
	/// For this many seconds after launch, the block and wasp checks are skipped.
	/// </summary>
	public float mrGroundIgnoreTime;
	public ParticleSystem ImpactEffect;
	private float mrPrevTimeStep;

	private void Start()
	{
		mTrans = base.transform;
	}

	private void Update()
	{
		if (!mbActive)
		{
			return;
		}
		mrGroundIgnoreTime -= Time.deltaTime;
		// Speed scales with damage: 10 gives 1×, and a charged shot of 35 gives 1 + 25/250 = 1.1×.
		float lrSpeedScale = 1f + (float)(mnDamage - 10) / 250f;
		mTrans.position += mTrans.forward * Time.deltaTime * Speed * lrSpeedScale;
		mrPrevTimeStep = Time.deltaTime;
		if (mrPrevTimeStep < 0f)
		{
			mrPrevTimeStep = -mrPrevTimeStep;
		}
		mrTimeLeft -= mrPrevTimeStep;
		if (mrTimeLeft < 0f)
		{
			Object.Destroy(base.gameObject);
			return;
		}
		if (WorldScript.mbIsServer && mbSpiderBlasterSFX)
		{
			long lWorldX = 0L;
			long lWorldY = 0L;
			long lWorldZ = 0L;
			WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(mTrans.position, out lWorldX, out lWorldY, out lWorldZ);
			// Any living mob within 2 cells on every axis (a 5×5×5 box) is hit. With retriggering
			// allowed the loop continues, so several mobs can be damaged in one frame.
			for (int i = 0; i < MobManager.instance.mActiveMobs.Count; i++)
			{
				MobEntity mobEntity = MobManager.instance.mActiveMobs[i];
				if (mobEntity != null && mobEntity.mnHealth > 0 && 
					mobEntity.mnX >= lWorldX - 2L && 
					mobEntity.mnY >= lWorldY - 2L && 
					mobEntity.mnZ >= lWorldZ - 2L && 
					mobEntity.mnX <= lWorldX + 2L && 
					mobEntity.mnY <= lWorldY + 2L && 
					mobEntity.mnZ <= lWorldZ + 2L)
				{
					// DamageMob runs before TakeDamage, so the text colour reflects health before
					// this hit.
					DamageMob(mobEntity);
					mobEntity.TakeDamage(mnDamage);
					mrTimeLeft = -1f;
					if (!mbAllowRetrigger)
					{
						return;
					}
				}
			}
			if (mrTimeLeft < -1f)
			{
				mbAllowRetrigger = false;
			}
		}
		if (WorldScript.instance != null && mrGroundIgnoreTime <= 0f)
		{
			long lWorldX = 0L;
			long lWorldY = 0L;
			long lWorldZ = 0L;
			WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(mTrans.position, out lWorldX, out lWorldY, out lWorldZ);
			// The block and wasp tests run only when the projectile crosses into a new cell.
			if (lWorldX != mnX || lWorldY != mnY || lWorldZ != mnZ)
			{
				mnX = lWorldX;
				mnY = lWorldY;
				mnZ = lWorldZ;
				ushort localCube = WorldScript.instance.GetLocalCube(mnX, mnY, mnZ);
				if (!CubeHelper.IsTypeConsideredPassable(localCube))
				{
					// The projectile steps back one unit so the sound and particles appear outside
					// the solid block.
					base.transform.position -= base.transform.forward;
					mrTimeLeft = 0f;
					if (mbPlayerBlasterSFX)
					{
						RayGunSFX.instance.PlayImpactSFX(mTrans.position);
					}
					if (mbSpiderBlasterSFX)
					{
						SpiderBotBlasterSFX.instance.PlayImpactSFX(mTrans.position);
					}
					if (ImpactEffect == null)
					{
						ImpactEffect = SurvivalParticleManager.instance.Raygun_Impact;
					}
					ImpactEffect.transform.position = mTrans.position;
					ImpactEffect.Emit(15);
					if (mbSpiderBlasterSFX && WorldScript.mbIsServer)
					{
						// Server spider shots clear only these block types to air; other solid
						// blocks just stop the projectile.
						bool lbReplaceable = false;
						if (localCube == eCubeTypes.Snow)
						{
							lbReplaceable = true;
						}
						if (localCube == eCubeTypes.Dirt)
						{
							lbReplaceable = true;
						}
						if (localCube == eCubeTypes.Giger)
						{
							lbReplaceable = true;
						}
						if (localCube == eCubeTypes.Tree)
						{
							lbReplaceable = true;
						}
						if (localCube == eCubeTypes.Leaves)
						{
							lbReplaceable = true;
						}
						if (lbReplaceable)
						{
							Segment localSegment = WorldScript.instance.GetLocalSegment(mnX, mnY, mnZ);
							if (localSegment != null && localSegment.IsSegmentInAGoodState())
							{
								WorldScript.instance.BuildFromEntity(localSegment, mnX, mnY, mnZ, eCubeTypes.Air, TerrainData.GetDefaultValue(eCubeTypes.Air));
							}
						}
					}
				}
				else
				{
					// Wasps are checked only in passable cells; a squared distance under 2 means
					// within about 1.41 units.
					for (int j = 0; j < maWasps.Length; j++)
					{
						if ((maWasps[j].gameObject.transform.position - mTrans.position).sqrMagnitude < 2f)
						{
							mrTimeLeft = 0f;
							maWasps[j].Damage(mnDamage);
							if (mbPlayerBlasterSFX)
							{
								RayGunSFX.instance.PlayImpactSFX(mTrans.position);
							}
						}
					}
				}
			}
		}
	}

	private void DamageMob(MobEntity lMob)
	{
		int mnHealth = lMob.mnHealth;
		int lnStartHealth = lMob.mnStartHealth;
		// If health exceeds the recorded start health, the start is raised so the ratio never
		// exceeds 1. A start of 0 is treated as 1 to avoid dividing by zero.
		if (mnHealth > lnStartHealth)
		{
			lMob.mnStartHealth = mnHealth;
			lnStartHealth = mnHealth;
		}
		if (lnStartHealth == 0)
		{
			lnStartHealth = 1;
		}
		// The colour runs from red at no health to green at full; 50 of 100 gives the midpoint.
		Color mColour = Color.Lerp(Color.red, Color.green, (float)mnHealth / (float)lnStartHealth);
		FloatingCombatTextManager.instance.QueueText(base.transform.position, 0.75f, mnDamage.ToString(), mColour, 1f);
		if (ImpactEffect == null)
		{
			ImpactEffect = SurvivalParticleManager.instance.Raygun_Impact;
		}
		ImpactEffect.transform.position = mTrans.position;
		ImpactEffect.Emit(15);
	}

	private void OnTriggerEnter(Collider lCol)
	{
		// Once a hit has set a negative lifetime, further contacts are ignored while retriggering
		// is allowed.
		if (mbAllowRetrigger && mrTimeLeft < 0f)
		{
			return;
		}
		// The server applies trigger damage for spider shots, and non-headless instances apply it
		// for player shots.
		if (WorldScript.mbIsServer && mbSpiderBlasterSFX)
		{
			lCol.gameObject.GetComponent<GenericMobCollisionDetection>().Damage(mnDamage);
		}
		if (!PersistentSettings.mbHeadlessServer && !mbSpiderBlasterSFX)
		{
			lCol.gameObject.GetComponent<GenericMobCollisionDetection>().Damage(mnDamage);
		}
		object mPayload = lCol.gameObject.GetComponent<SpawnableObjectScript>().wrapper.mPayload;
		MobEntity lMob = mPayload as MobEntity;
		DamageMob(lMob);
		mrTimeLeft = -1f;
	}
}
