/*
 * Turns a charge explosive's payload state into visuals, sound and player damage. Start takes the
 * payload from the spawnable wrapper, hides the glows and finds child effects by name. Update
 * waits until the explosive is primed, then turns the remaining fuse into a ratio that drives
 * particle emission, effect scale, audio pitch and the glow stages. OnDestroy runs only for a
 * primed explosive: it plays explosion or dud audio, detaches the post-explosion effect and hurts
 * the player by distance. Update and OnDestroy both do nothing while Start has left the payload
 * null.
 */
using UnityEngine;

/*
This goes on the ChargeableExplosive GameObject
with "ChargeExplosive" as the payload
*/
public class ChargeableExplosiveScript : MonoBehaviour
{
	/// <summary>
	/// Fuse-ratio thresholds at which each glow stage turns on; FUSE4 also multiplies the charge
	/// level to extend the fuse total used in Update.
	/// </summary>
	public const float FUSE5 = 0.83f;
	public const float FUSE4 = 0.66f;
	public const float FUSE3 = 0.50f;
	public const float FUSE2 = 0.33f;
	public const float FUSE1 = 0.16f;
	public const float ROTATE_SPEED = 2.0f; //rotation speed per level of charge
	public const float PITCH_PER_CHARGE = 0.33f; //audio pitch added per level of charge
	public const float EXPLOSION_PARTICLE_LIFE = 10.0f;
	/// <summary>
	/// Stays null when the wrapper is missing, which turns Update and OnDestroy into no-ops.
	/// </summary>
	private ChargeExplosive explosive;

	public GameObject Bomb_Base;
	public GameObject Bomb_Sphere;
	public GameObject Bomb_Panels;
	public GameObject Bomb_Glow1;
	public GameObject Bomb_Glow2;
	public GameObject Bomb_Glow3;
	public GameObject Bomb_Glow4;
	public GameObject Bomb_Glow5;

	private RotateConstantlyScript PanelRotate;
	public GameObject UpwardsExplosion;
	public GameObject ChunksExplosion;
	public GameObject CountDownChargeEffect;
	public GameObject WarpEffect;
	public GameObject Post_Explo;

	/// <summary>
	/// Smoothed fuse ratio that scales the warp effect; it is seeded on the first primed frame so
	/// it does not jump from zero.
	/// </summary>
	private float mrLerpedFuse;

	void Start()
	{
		GameObjectWrapper wrapper = GetComponent<SpawnableObjectScript>().wrapper;
		// With no wrapper there is no payload, and the script stays idle.
		if (wrapper == null)
			return;
		explosive = wrapper.mPayload as ChargeExplosive;
		if(explosive == null)
			throw new AssertException("Charge Explosive script could not find payload object!");
		Bomb_Glow1.SetActive(false);
		Bomb_Glow2.SetActive(false);
		Bomb_Glow3.SetActive(false);
		Bomb_Glow4.SetActive(false);
		Bomb_Glow5.SetActive(false);
		Bomb_Base.SetActive(true);
		CountDownChargeEffect = transform.Search("ChargingEffect").gameObject;
		CountDownChargeEffect.SetActive(false);
		WarpEffect = transform.Search("WarpEffect").gameObject;
		WarpEffect.SetActive(false);
		Post_Explo = transform.Search ("Post_Explo").gameObject;
		// The post-explosion systems are set to play once, because after detaching they outlive
		// this object.
		ParticleSystem[] children = Post_Explo.GetComponentsInChildren<ParticleSystem> ();
		for (int i = 0; i < children.Length; i++) 
		{
			children[i].loop = false;
		}
		Post_Explo.SetActive (false);
		PanelRotate = Bomb_Panels.GetComponent<RotateConstantlyScript>();
		PanelRotate.YRot = ROTATE_SPEED * explosive.mrChargeLevel;
	}

	//if the object exists and is primed when destroyed, boost the explosion based on charge
	void OnDestroy()
	{
		if(explosive == null)
			return;
		if(explosive.mbPrimed)
		{
			Debug.Log("Boooooom!");
			if(explosive.mrChargeLevel > 0.0f)
			{
				Vector3 pos = transform.position;
				AudioHUDManager.instance.ChargeExplosive(pos, explosive.mrChargeLevel);
				// Damage radius grows with charge, e.g. charge 2 gives a range of 10 units.
				float rRange = explosive.mrChargeLevel * 5.0f;
				Debug.LogWarning("Activating Post-Explosion!");
				// Detached from this object so it keeps playing after the object is destroyed.
				Post_Explo.transform.parent = null;
				Post_Explo.SetActive(true);

				//check if the player was hurt by the charge explosive post blast. Lethal if too close!
				if(GameState.PlayerSpawnedAndHadUpdates)
				{
					Vector3 diff = WorldScript.instance.localPlayerInstance.mPosition - transform.position;
					float rDist = diff.magnitude;
					Debug.LogWarning("Player was " + rDist + " from the explosion");
					// Damage falls linearly to zero at the range edge, e.g. range 10 at distance 6
					// gives (10-6)*25 = 100, while distance 12 gives -50 and no damage.
					float rDam = (rRange - rDist);
					rDam *= 25.0f;
					if(rDam < 0.0f)
					{
						Debug.LogWarning("Player was outside the range of the explosion");
					}
					else
					{
						Debug.LogWarning("Player will take " + rDam + " damage");
						SurvivalPowerPanel.HurtWithReason(rDam, false, "Some days you just can't get rid of a bomb!");
					}
				}
				ShakeCamera.instance.DoShake(1.0f, 4.0f);

			}
			else
				AudioHUDManager.instance.ChargeDud(transform.position);
		}
	}

	void Update()
	{
		if(explosive == null)
			return;
		PanelRotate.YRot = ROTATE_SPEED * explosive.mrChargeLevel;
		if(explosive.mbPrimed)
		{
			// Bomb_Base is still active only on the first primed frame, because this block hides
			// it, so the setup runs once.
			if(Bomb_Base.activeSelf)
			{
				Bomb_Base.SetActive(false);
				CountDownChargeEffect.SetActive(true);
				WarpEffect.SetActive (true);
				Debug.LogWarning("Bomb Primed and counting down!");
				//should do a smooth lerp start
				mrLerpedFuse = 1.0f-(explosive.mrFuse/(5.0f+explosive.mrChargeLevel*FUSE4));
			}
			// Ratio of fuse spent against 5 + charge*0.66, e.g. charge 3 makes the total 6.98, and
			// mrFuse 3.49 then gives 0.5.
			float rFuseRatio = 1.0f-(explosive.mrFuse/(5.0f+explosive.mrChargeLevel*FUSE4));
			// Moves the smoothed value toward the real ratio by a share of the gap per second, so
			// it trails behind.
			mrLerpedFuse += (rFuseRatio-mrLerpedFuse)*Time.deltaTime;
			float rAudioClock = (1.0f-rFuseRatio);
			// Target pitch rises with both fuse progress and charge, e.g. ratio 1 at charge 3
			// gives 1.99; it is then clamped to 0.4..5 and approached gradually.
			float rAudioLerp = (1.0f+rFuseRatio*explosive.mrChargeLevel*ChargeableExplosiveScript.PITCH_PER_CHARGE);

			CountDownChargeEffect.GetComponent<ParticleSystem> ().emissionRate = (1.0f-rFuseRatio) * 2000.0f;

			CountDownChargeEffect.transform.localScale = new Vector3(8.0f*rAudioClock,8.0f*rAudioClock,8.0f*rAudioClock);
			float rMaxExplosionScale = explosive.mrChargeLevel * 5.0f;
			WarpEffect.transform.localScale = new Vector3(mrLerpedFuse*rMaxExplosionScale*1.75f,mrLerpedFuse*rMaxExplosionScale*1.75f,mrLerpedFuse*rMaxExplosionScale*1.75f);
			if(!Bomb_Sphere.GetComponent<AudioSource>().isPlaying)
				Bomb_Sphere.GetComponent<AudioSource>().Play();
			float rClampPitch = Mathf.Clamp(rAudioLerp,0.4f,5.0f);
			Bomb_Sphere.GetComponent<AudioSource>().pitch += (rClampPitch - Bomb_Sphere.GetComponent<AudioSource>().pitch) * Time.deltaTime;
			// The glows add up, e.g. ratio 0.5 lights glows 1 to 3.
			Bomb_Glow5.SetActive(rFuseRatio>=FUSE5);
			Bomb_Glow4.SetActive(rFuseRatio>=FUSE4);
			Bomb_Glow3.SetActive(rFuseRatio>=FUSE3);
			Bomb_Glow2.SetActive(rFuseRatio>=FUSE2);
			Bomb_Glow1.SetActive(rFuseRatio>=FUSE1);
		}
	}

}
