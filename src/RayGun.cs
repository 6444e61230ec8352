/*
 * Drives a held gun each frame. It places the gun relative to its parent with a recoil offset.
 * Holding Fire1 spends suit power on quick shots; holding Fire2 builds a charge that fires a
 * stronger shot on release. Each shot clones an inactive projectile template, sets its damage,
 * activates it, and starts a 0.125 s cooldown that blocks firing and pulls the gun back. A
 * decaying glow value is pushed to the barrel renderer through a property block.
 */
using UnityEngine;
using System.Collections.Generic;

public class RayGun : MonoBehaviour
{
	public GameObject ChargeEffect;
	public ParticleSystem MuzzleFlash;
	public List<AudioClip> maGunShootSFX;
	public GameObject mShootProjectile;
	public Vector3 mOffset;
	/// <summary>
	/// Cooldown in seconds after a shot. While it is zero or more, firing is blocked and the value
	/// is subtracted from mOffset.z, so the gun sits back by that amount.
	/// </summary>
	private float mrSwingTimer;
	/// <summary>
	/// Seconds that Fire2 has been held with enough power; it sets the charged shot's damage and
	/// the effect intensities.
	/// </summary>
	private float mrCharge;
	/// <summary>
	/// Suit power drained per second while charging.
	/// </summary>
	private float mrChargePower = 5f;
	/// <summary>
	/// Suit power per quick shot; firing needs strictly more power than this.
	/// </summary>
	private float mrShotPower = 1f;
	public ParticleSystem ChargeRipple;
	public ParticleSystem ChargeRing;
	private MaterialPropertyBlock GlowBlock;
	/// <summary>
	/// Shader glow multiplier. A quick shot sets it to 32, charging raises it, and it is multiplied
	/// by 0.9 every frame.
	/// </summary>
	private float mrGlow;
	private Renderer mGunRenderer;

	private void Start()
	{
		if (mShootProjectile == null)
		{
			Debug.LogWarning ("Warning, unable to find RayGun projectile; attempting emergency search!");
			mShootProjectile = GameObject.Find ("Raygun_Projectile");
		}
		// The projectile is only a template, so it stays inactive; clones are configured first and
		// then activated.
		mShootProjectile.SetActive (false);
		mGunRenderer = base.transform.Search ("Cannon_Barrel").GetComponent<Renderer> ();
		GlowBlock = new MaterialPropertyBlock ();
		mrGlow = 0;
		// These lookups replace any references assigned in the inspector.
		ChargeRipple = base.transform.Search ("Ripple Effect").GetComponent<ParticleSystem> ();
		ChargeRing = base.transform.Search ("Ring Effect").GetComponent<ParticleSystem> ();
	}

	private void Update()
	{
		// While building is disallowed the whole method returns early, so the cooldown and glow
		// freeze too.
		if (!UIManager.AllowBuilding)
		{
			return;
		}
		if (UIManager.DisallowBuildingTimer > 0f)
		{
			return;
		}
		// Example: with mOffset.z 0.5 right after a shot (timer 0.125), the gun sits 0.375 forward
		// of the parent.
		Vector3 vector = base.transform.parent.position;
		vector += base.transform.forward * (mOffset.z - mrSwingTimer);
		vector += base.transform.right * mOffset.x;
		vector += base.transform.up * mOffset.y;
		base.transform.position = vector;
		Vector3 forward;
		if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment == null ||
			WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.CurrentDistance < 2)
		{
			forward = WorldScript.instance.localPlayerInstance.mForwards;
		}
		else
		{
			Vector3 a2 = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFacePos - WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos;
			Vector3 a3 = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos;
			a3 += new Vector3(0.5f, 0.5f, 0.5f);
			a3 += a2 * 0.5f;
			forward = a3 - base.transform.position;
		}
		// The decay is per frame, not per second: from 32, ten frames leave about 11.2.
		mrGlow *= 0.9f;
		if (mrSwingTimer < 0f)
		{
			// Fire1 and Fire2 are checked in the same frame, so a quick shot and charging can
			// happen together.
			if (Input.GetButton("Fire1") && SurvivalPowerPanel.mrSuitPower > mrShotPower)
			{
				SurvivalPowerPanel.mrSuitPower -= mrShotPower;
				GameObject gameObject = (GameObject)Object.Instantiate(mShootProjectile, MuzzleFlash.transform.position, base.transform.rotation);
				gameObject.GetComponent<RaygunProjectile>().mbActive = true;
				gameObject.GetComponent<RaygunProjectile>().mnDamage = 10;
				gameObject.SetActive(true);
				mrSwingTimer = 0.125f;
				int index = Random.Range(0, maGunShootSFX.Count);
				base.gameObject.GetComponent<AudioSource>().pitch = Random.Range(0.85f, 1.2f);
				base.gameObject.GetComponent<AudioSource>().PlayOneShot(maGunShootSFX[index], 0.5f);
				MuzzleFlash.Emit(30);
				ChargeEffect.GetComponent<Light>().intensity = 8f;
				mrGlow = 32f;
			}
			if (Input.GetButton("Fire2"))
			{
				if (SurvivalPowerPanel.mrSuitPower > mrChargePower * Time.deltaTime)
				{
					mrCharge += Time.deltaTime;
					// Glow climbs 1.5 per frame but only until it reaches 64 times the charge;
					// after 0.5 s the cap is 32.
					if (mrGlow < mrCharge * 64f)
					{
						mrGlow += 1.5f;
					}
					ChargeRing.SetEmissionRate(mrCharge * 15f);
					ChargeRipple.SetEmissionRate(mrCharge * 50f);
					ChargeEffect.GetComponent<ParticleSystem>().emissionRate = mrCharge * 50f;
					ChargeEffect.GetComponent<AudioSource>().volume = mrCharge * 7f;
					ChargeEffect.GetComponent<AudioSource>().pitch = mrCharge * 7f;
					// When power cannot cover this frame's drain, charge simply holds at its
					// current value.
					SurvivalPowerPanel.mrSuitPower -= mrChargePower * Time.deltaTime;
					ChargeEffect.GetComponent<Light>().intensity = mrCharge * 4f;
				}
			}
			else if (mrCharge > 0f)
			{
				// Unlike the quick shot, the charged shot spawns one unit ahead of the gun instead
				// of at the muzzle.
				GameObject gameObject2 = (GameObject)Object.Instantiate(
					mShootProjectile, 
					base.transform.position + base.transform.forward, 
					base.transform.rotation);
				gameObject2.GetComponent<RaygunProjectile>().mbActive = true;
				gameObject2.GetComponent<RaygunProjectile>().mnDamage = (int)(mrCharge * 50f);
				gameObject2.SetActive(true);
				mrSwingTimer = 0.125f;
				int index2 = Random.Range(0, maGunShootSFX.Count);
				base.gameObject.GetComponent<AudioSource>().pitch = Random.Range(0.85f, 1.2f);
				base.gameObject.GetComponent<AudioSource>().PlayOneShot(maGunShootSFX[index2], 0.5f);
				MuzzleFlash.Emit(30);
				// Clearing the charge stops the next frame from firing again.
				mrCharge = 0f;
				ChargeEffect.GetComponent<ParticleSystem>().emissionRate = 0f;
				ChargeEffect.GetComponent<AudioSource>().volume = 0f;
				ChargeEffect.GetComponent<AudioSource>().pitch = 0f;
				ChargeEffect.GetComponent<Light>().intensity = 0f;
				ChargeRing.SetEmissionRate(0f);
				ChargeRipple.SetEmissionRate(0f);
			}
			else
			{
				ChargeEffect.GetComponent<ParticleSystem>().emissionRate = 0f;
				ChargeEffect.GetComponent<AudioSource>().volume = 0f;
				ChargeEffect.GetComponent<AudioSource>().pitch = 0f;
				ChargeEffect.GetComponent<Light>().intensity = 0f;
				ChargeRing.SetEmissionRate(0f);
				ChargeRipple.SetEmissionRate(0f);
			}
		}
		else
		{
			// The light fades by 5% per frame while the cooldown runs.
			mrSwingTimer -= Time.deltaTime;
			ChargeEffect.GetComponent<Light>().intensity *= 0.95f;
		}
		GlowBlock.SetFloat("_GlowMult",mrGlow);
		mGunRenderer.SetPropertyBlock(GlowBlock);
	}
}
