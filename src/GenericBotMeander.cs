/*
 * Flies a bot in wandering hops around the local player. Each hop aims at a random point near the
 * player; after 15 seconds of flight with speed under 1 the bot lands, waits 5 seconds on solid
 * ground and picks a new point. Update keeps calling Configure until the world, frustrum and
 * player exist; Configure then records the frustrum origin used to turn Unity positions into world
 * cubes. Each frame eases velocity toward a decaying target velocity and probes the cube under the
 * bot. That probe either pushes the bot up off solid ground or counts landing time, and xOnGUI
 * shows the landing state.
 */
using System;
using UnityEngine;

public class GenericBotMeander : MonoBehaviour
{
	private void Start()
	{
		this.mbConfigured = false;
	}

	private void Configure()
	{
		if (this.mbConfigured)
		{
			return;
		}
		if (WorldScript.instance == null)
		{
			return;
		}
		if (WorldScript.instance.mPlayerFrustrum == null)
		{
			return;
		}
		if (WorldScript.instance.localPlayerInstance == null)
		{
			return;
		}
		WorldFrustrum lFrustrum = WorldScript.instance.mPlayerFrustrum;
		this.mnOffsetX = lFrustrum.mOriginX;
		this.mnOffsetY = lFrustrum.mOriginY;
		this.mnOffsetZ = lFrustrum.mOriginZ;
		this.mUnityPosition = base.transform.position;
		this.mTarget = WorldScript.instance.localPlayerInstance.gameObject;
		if (this.mTarget == null)
		{
			Debug.Log("Couldn't find player?!");
			return;
		}
		this.SetRandomHeading();
		this.mbConfigured = true;
	}

	private void SetRandomHeading()
	{
		this.mTargetCentre = this.mTarget.transform.position;
		// The point lies -10 to 9.9 from the player on x and z and 0.1 to 9.9 above it. The whole
		// offset becomes the target velocity, so farther points start faster hops.
		this.mTargetCentre.x = this.mTargetCentre.x + (float)UnityEngine.Random.Range(-100, 100) / 10f;
		this.mTargetCentre.z = this.mTargetCentre.z + (float)UnityEngine.Random.Range(-100, 100) / 10f;
		this.mTargetCentre.y = this.mTargetCentre.y + (float)UnityEngine.Random.Range(1, 100) / 10f;
		this.mTargetVel = this.mTargetCentre - this.mUnityPosition;
		this.mIdealForwards = this.mTargetVel;
		this.mIdealForwards.Normalize();
		this.mrFlightTimer = 0f;
	}

	private void Update()
	{
		if (!this.mbConfigured)
		{
			this.Configure();
			return;
		}
		// Once configured, the object destroys itself at any quality level up to 999; only a
		// higher level reaches the flight code below.
		if (QualitySettings.GetQualityLevel() <= 999)
		{
			global::UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		this.mnUpdates++;
		// The step uses last frame's velocity, before the easing below changes it.
		Vector3 lStep = this.mVel * Time.deltaTime;
		// The target velocity decays by 1% per frame and its Y sinks by deltaTime until it passes
		// -0.75, giving a slow glide down.
		this.mTargetVel *= 0.99f;
		if (this.mTargetVel.y > -0.75f)
		{
			this.mTargetVel.y = this.mTargetVel.y - Time.deltaTime;
		}
		Vector3 lFacing = this.mVel;
		// Halving Y keeps the model from pitching as steeply as it moves.
		lFacing.y /= 2f;
		this.mrFlightTimer += Time.deltaTime;
		if (this.mrFlightTimer > 15f && this.mVel.sqrMagnitude < 1f)
		{
			this.mbLanding = true;
		}
		if (this.mbLanding)
		{
			// While landing, the bot falls until the probe hits solid, and then its vertical speed
			// halves each frame. Horizontal speed shrinks by 10% per frame.
			if (!this.mbIntersectingGround)
			{
				this.mVel.y = this.mVel.y - Time.deltaTime;
			}
			else
			{
				this.mVel.y = this.mVel.y * 0.5f;
			}
			this.mVel.x = this.mVel.x * 0.9f;
			this.mVel.z = this.mVel.z * 0.9f;
			// A zero hover height moves the probe to just 0.5 below the position, so the bot
			// settles lower.
			this.mrHoverHeight = 0f;
			if (this.mrLandtimer > 5f)
			{
				this.mrLandtimer = 0f;
				this.SetRandomHeading();
				this.mbLanding = false;
			}
		}
		else if (lFacing != Vector3.zero)
		{
			base.transform.forward = lFacing;
		}
		Vector3 lVelGap = this.mTargetVel - this.mVel;
		// Velocity closes a tenth of the gap per second; a gap of 5 with deltaTime 0.02 adds 0.01.
		this.mVel += lVelGap * Time.deltaTime * 0.1f;
		this.mUnityPosition += lStep;
		long x = this.mnOffsetX + (long)Mathf.Floor(this.mUnityPosition.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(this.mUnityPosition.y - 0.5f - this.mrHoverHeight);
		long z = this.mnOffsetZ + (long)Mathf.Floor(this.mUnityPosition.z);
		ushort lProbeCube = WorldScript.instance.GetCube(x, y, z);
		bool lbAirOrWater = false;
		if (lProbeCube == eCubeTypes.Air)
		{
			lbAirOrWater = true;
		}
		if (lProbeCube == eCubeTypes.Water)
		{
			lbAirOrWater = true;
		}
		// A NULL lookup counts as not touching, so the bot isn't pushed up where the world has no
		// data.
		if (lProbeCube == eCubeTypes.NULL)
		{
			this.mbIntersectingGround = false;
		}
		else if (lbAirOrWater)
		{
			this.mbIntersectingGround = false;
		}
		else if (this.mbLanding)
		{
			// Landing time accumulates only while the probe sits in solid, so the 5-second wait
			// counts ground contact.
			this.mrLandtimer += Time.deltaTime;
			this.mbIntersectingGround = true;
		}
		else
		{
			// Solid ground outside landing cancels downward speed and raises both velocities,
			// lifting the bot until the probe clears the ground.
			if (this.mVel.y < 0f)
			{
				this.mVel.y = 0f;
			}
			this.mVel.y = this.mVel.y + Time.deltaTime * 1f;
			this.mTargetVel.y = this.mTargetVel.y + Time.deltaTime * 1f;
			this.mbIntersectingGround = true;
		}
		base.transform.position = this.mUnityPosition;
	}

	public void xOnGUI()
	{
		// Info is rebuilt before the camera check, so it stays current even when nothing is drawn.
		this.Info = string.Empty;
		if (this.mbLanding)
		{
			this.Info += "Landing ";
		}
		if (this.mbIntersectingGround)
		{
			this.Info += "Intersect ";
		}
		if (this.mrLandtimer > 0f)
		{
			this.Info += this.mrLandtimer.ToString("F2");
		}
		if (Camera.current == null)
		{
			return;
		}
		Vector3 position = base.transform.position;
		Vector3 lScreenPos = Camera.current.WorldToScreenPoint(position);
		if (lScreenPos.z < 0f)
		{
			return;
		}
		lScreenPos.y = (float)Screen.height - lScreenPos.y;
		string info = this.Info;
		float lrHalfWidth = (float)info.Length;
		lrHalfWidth *= this.lrNameScale;
		GUI.Box(new Rect(lScreenPos.x - lrHalfWidth, lScreenPos.y - 24f, lrHalfWidth * 2f, 24f), info);
	}

	public long mnOffsetX;

	public long mnOffsetY;

	public long mnOffsetZ;

	public float mrHoverHeight = 2.5f;

	public Vector3 mUnityPosition;

	public Vector3 mVel;

	public Vector3 mTargetVel;

	public bool mbOnGround;

	private Vector3 mTargetCentre;

	private GameObject mTarget;

	public string Info = string.Empty;

	private bool mbConfigured;

	private Vector3 mIdealForwards;

	private int mnUpdates;

	private float mrFlightTimer;

	private bool mbIntersectingGround;

	private bool mbLanding;

	private float mrLandtimer;

	private float lrNameScale = 4f;
}
