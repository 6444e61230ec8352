/*
 * Moves a thrown object by hand each frame instead of through Unity physics. It integrates its own
 * velocity and tests the world cube just ahead. It falls through air, water and NULL cubes and
 * bounces off anything else. Prepare must be called once before the first Update, since it sets
 * the position, velocity and world offset.
 */
using UnityEngine;

public class PhysicsObjectScript : MonoBehaviour
{
	public enum eAudioType
	{
		eGlowStick = 0
	}

	public eAudioType meType = eAudioType.eGlowStick;

	private bool mbDoneDust = false;

	public float mrGravity = -5f;

	public float mrFloorOffset = 0.25f;

	private Vector3 mUnityPosition = default(Vector3);

	private Vector3 mVel = default(Vector3);

	private float mrSleepTime = 0f;

	public long mnOffsetX = 0L;

	public long mnOffsetY = 0L;

	public long mnOffsetZ = 0L;

	public void Prepare()
	{
		this.mUnityPosition = base.transform.position;
		WorldFrustrum playerFrustrum = WorldScript.instance.mPlayerFrustrum;
		// Storing the frustum origin lets Update turn local Unity coordinates into absolute cube
		// coordinates by adding it.
		this.mnOffsetX = playerFrustrum.mOriginX;
		this.mnOffsetY = playerFrustrum.mOriginY;
		this.mnOffsetZ = playerFrustrum.mOriginZ;
		// Launch speed is 20 units per second along the object's forward.
		this.mVel = base.transform.forward * 20f;
	}

	private void Update()
	{
		Vector3 lStep = this.mVel * Time.deltaTime;
		Vector3 mUnityPosition = this.mUnityPosition;
		// The probe sits one unit ahead along the direction of travel, so solid cubes are found
		// before the object enters them; at zero velocity it is the current position.
		Vector3 lProbePos = this.mUnityPosition + lStep.normalized;
		this.mUnityPosition += lStep;
		long x = this.mnOffsetX + (long)Mathf.Floor(lProbePos.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(lProbePos.y - this.mrFloorOffset);
		long z = this.mnOffsetZ + (long)Mathf.Floor(lProbePos.z);
		ushort cube = WorldScript.instance.GetCube(x, y, z);
		bool lbPassable = false;
		if (cube == eCubeTypes.Air)
		{
			lbPassable = true;
		}
		if (cube == eCubeTypes.Water)
		{
			lbPassable = true;
		}
		float lrGravityStep = this.mrGravity * Time.deltaTime;
		// The clamp only matters on long frames: with gravity at -5 it takes effect once deltaTime
		// exceeds 0.2 seconds.
		if (lrGravityStep < -1f)
		{
			lrGravityStep = -1f;
		}
		if (cube == eCubeTypes.NULL)
		{
			this.mVel.y += lrGravityStep;
			this.mrSleepTime = 1f;
		}
		else if (lbPassable)
		{
			this.mVel.y += lrGravityStep;
			this.mrSleepTime = 1f;
		}
		else
		{
			if (Mathf.Abs(this.mVel.y) > 1.5f)
			{
				Debug.Log("GS impact at " + this.mVel.y);
				AudioHUDManager.instance.GlowStickImpact(this.mUnityPosition);
			}
			// On a solid cube the vertical speed flips, all velocity is cut to a quarter and the
			// position rolls back to where the frame began. After one second of resting contact
			// the sleep timer runs out and velocity is zeroed.
			this.mVel.y = 0f - this.mVel.y;
			this.mVel *= 0.25f;
			this.mUnityPosition = mUnityPosition;
			this.mrSleepTime -= Time.deltaTime;
			if (this.mrSleepTime < 0f)
			{
				this.mVel = Vector3.zero;
			}
		}
		if (base.GetComponent<Renderer>().isVisible)
		{
			base.transform.rotation = Quaternion.AngleAxis((0.5f + base.transform.position.y) * 90f, Vector3.forward);
		}
		base.transform.position = this.mUnityPosition;
	}
}
