/*
 * While mbActive, the object flies toward mTarget, speeding up each frame, and rises when solid
 * cubes lie just below it. Five seconds after it comes close to the target, it destroys itself.
 * Start caches the position and the unit direction from the public mTarget.
 */
using System;
using UnityEngine;


public class @SurvivalSeekerScript : MonoBehaviour
{
	public bool GravOrbit;
	
	private void  Start ()
	{
		this.FlaggedDeathTimer = false;
		this.mPos = base.transform.position;
		this.mVTT = this.mTarget - this.mPos;
		this.mrDistanceLeft = this.mVTT.magnitude;
		this.mVTT.Normalize();
		this.mbHasShadow = false;
		// Hard shadows are switched on only when the quality index is exactly 5; at every other
		// level they stay off.
		base.gameObject.GetComponent<Light>().shadows = LightShadows.None;
		if (QualitySettings.GetQualityLevel() == 5)
		{
			this.mbHasShadow = true;
			base.gameObject.GetComponent<Light>().shadows = LightShadows.Hard;
		}
	}
	
	private void  Update ()
	{
		if (!this.mbActive)
		{
			return;
		}

		// The move uses the direction computed in the previous frame (or in Start), so steering
		// lags one frame behind.
		this.mPos += this.mVTT * Time.deltaTime * this.mrSpeed;
		base.transform.position = this.mPos;
		// Below 5 units remaining, steering and lift are skipped and the death timer is started; speed decays 5%
		// per frame, so the final approach drifts along the last direction.
		if (this.mrDistanceLeft < 5.0f)
		{
			this.mrSpeed *= 0.95f;
			if (!this.FlaggedDeathTimer)
			{
				Destroy(base.gameObject, 5.0f);
				this.FlaggedDeathTimer = true;
			}
			return;
		}
		this.mrSpeed += Time.deltaTime;
		this.mPos += this.mInitialForce * Time.deltaTime;
		this.mVTT = this.mTarget - this.mPos;
		this.mrDistanceLeft = this.mVTT.magnitude;
		// At 1 unit or less the raw vector is kept unnormalized, which slows the final step.
		if (this.mrDistanceLeft > 1.0f)
		{
			this.mVTT.Normalize();
		}
		else
		{
			if (!this.FlaggedDeathTimer)
			{
				Destroy(base.gameObject, 5.0f);
				this.FlaggedDeathTimer = true;
			}
		}

		WorldFrustrum frustrum = WorldScript.instance.mPlayerFrustrum;
		long xx;
		long yy;
		long zz;
		frustrum.GetCoordsFromUnity(base.transform.position, out xx, out yy, out zz);
		// Each solid cube among the two directly below adds 30 units per second of upward push.
		ushort type = frustrum.GetCube(xx, yy - 1L, zz);
		if (!CubeHelper.IsTypeConsideredPassable(type))
			this.mInitialForce.y += Time.deltaTime * 30f;
		
		type = frustrum.GetCube(xx, yy - 2L, zz);
		if (!CubeHelper.IsTypeConsideredPassable(type))
			this.mInitialForce.y += Time.deltaTime * 30f;
		
		// The push decays by 5% per frame, so the lift fades once the ground below is clear.
		this.mInitialForce *= 0.95f;
	}
	
	private float mrSpeed = 1f;
	private Vector3 mPos;
	public Vector3 mTarget;
	private Vector3 mVTT;
	public float mrDistanceLeft;
	public Vector3 mInitialForce = Vector3.zero;
	
	public bool mbActive;
	public bool mbHasShadow;
	public bool FlaggedDeathTimer;
}
