/*
 * Runs a server-only creature that stays near the local player. It closes up when the player is
 * close, whether the player faces it or has it behind them; otherwise it opens and walks toward a
 * point near the player. Update waits for the world and player, places the bot with
 * TeleportNearPlayer, then drifts it up or down by whether its cube and the one below are
 * passable. UpdateHide picks Hiding or Opening from distance and facing, and SetNewState plays the
 * matching animation and sound. The two sound debounce timers are static, so all CamoBots share
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CamoBot : MonoBehaviour
{
	private void Spawn(long x, long y, long z)
	{
		this.mnX = x;
		this.mnY = y;
		this.mnZ = z;
		// Y is clamped between mnMinY and mnMaxY, set in Start, before the world position is
		// turned into Unity coordinates.
		if (this.mnY > this.mnMaxY)
		{
			this.mnY = this.mnMaxY;
		}
		if (this.mnY < this.mnMinY)
		{
			this.mnY = this.mnMinY;
		}
		this.mUnityPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(this.mnX, this.mnY, this.mnZ);
	}

	private void Start()
	{
		if (!WorldScript.mbIsServer)
		{
			base.gameObject.SetActive(false);
			return;
		}
		this.mnMaxY = 4611686017890516792L;
		this.mnMinY = 4611686017890516712L;
		// meState starts at its default Hiding, so the SetNewState call below only resets the
		// timer. The closed animation is therefore started here directly.
		base.gameObject.GetComponent<Animation>()["CamoBotOff"].speed = 4f;
		base.gameObject.GetComponent<Animation>().CrossFade("CamoBotOff");
		this.SetNewState(CamoBot.eState.Hiding);
		this.mbVisible = true;
		this.mnUpdates = UnityEngine.Random.Range(0, 1000);
		// Range with int bounds excludes the upper one. The spin rate therefore lies between 5/240
		// and 19/240, the tracking offsets run from -15 to 14, and the distance tweaks from -5 to
		// 4.
		this.mrSpinRate = (float)UnityEngine.Random.Range(5, 20) / 240f;
		this.mrTrackPlayerXMod = (float)UnityEngine.Random.Range(-15, 15);
		this.mrTrackPlayerZMod = (float)UnityEngine.Random.Range(-15, 15);
		this.BehindHideDist += (float)UnityEngine.Random.Range(-5, 5);
		this.HideDistance += (float)UnityEngine.Random.Range(-5, 5);
		this.FarFeelingSafeDistance += (float)UnityEngine.Random.Range(-5, 5);
	}

	private void TeleportNearPlayer()
	{
		// The spawn point starts 4 units ahead of the player and one unit along the player's up
		// vector, then is scattered by -16 to 15 on x and z.
		Vector3 lSpawnPos = WorldScript.instance.localPlayerInstance.mPosition + WorldScript.instance.localPlayerInstance.mForwards * 4f + WorldScript.instance.localPlayerInstance.transform.up;
		lSpawnPos.x += (float)UnityEngine.Random.Range(-16, 16);
		lSpawnPos.z += (float)UnityEngine.Random.Range(-16, 16);
		long x;
		long y;
		long z;
		WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(lSpawnPos, out x, out y, out z);
		this.Spawn(x, y, z);
		base.transform.position = this.mUnityPos + this.mHeightMod;
	}

	private void Update()
	{
		this.mnUpdates++;
		if (!this.mbInitialised)
		{
			if (WorldScript.instance == null)
			{
				return;
			}
			if (WorldScript.instance.localPlayerInstance == null)
			{
				return;
			}
			// A zero forward vector means the player isn't set up yet, so placement waits.
			if (WorldScript.instance.localPlayerInstance.mForwards == Vector3.zero)
			{
				return;
			}
			this.TeleportNearPlayer();
			this.mbInitialised = true;
			return;
		}
		else
		{
			// Counts down frames after a NULL cube was seen; when the count reaches zero the bot
			// is moved back near the player.
			if (this.NullTeleportSleepDelay > 0)
			{
				this.NullTeleportSleepDelay--;
				if (this.NullTeleportSleepDelay == 0)
				{
					this.TeleportNearPlayer();
				}
				return;
			}
			// The bot acts only while mnY minus WorldScript.mDefaultOffset lies from -300 to -180.
			// Outside that band it stays closed and level, and every 600 updates it tries again
			// near the player.
			int lnRelY = (int)(this.mnY - WorldScript.mDefaultOffset);
			if (lnRelY < -300 || lnRelY > -180)
			{
				Vector3 forward = base.transform.forward;
				forward.y = 0f;
				base.transform.forward = forward;
				this.SetNewState(CamoBot.eState.Hiding);
				this.mbVisible = true;
				if (this.mnUpdates % 600 == 0)
				{
					this.TeleportNearPlayer();
				}
				return;
			}
			// Every in-band CamoBot subtracts frame time from the shared timers, so with several
			// bots they run down faster than real time.
			CamoBot.mrOpenSFXDebounce -= Time.deltaTime;
			CamoBot.mrCloseSFXDebounce -= Time.deltaTime;
			this.mrStateTimer += Time.deltaTime;
			Vector3 unityPos = this.mUnityPos;
			// World coordinates are refreshed from mUnityPos each frame, so the cube probes follow
			// the drifted position.
			WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(unityPos, out this.mnX, out this.mnY, out this.mnZ);
			ushort lCube = WorldScript.instance.GetCube(this.mnX, this.mnY, this.mnZ);
			ushort lCubeBelow = WorldScript.instance.GetCube(this.mnX, this.mnY - 1L, this.mnZ);
			if (lCube == eCubeTypes.NULL || lCubeBelow == eCubeTypes.NULL)
			{
				// 1200 frames pass before TeleportNearPlayer runs.
				this.NullTeleportSleepDelay = 1200;
				return;
			}
			bool lbPassable = CubeHelper.mabIsCubePassable[(int)lCube];
			bool lbPassableBelow = CubeHelper.mabIsCubePassable[(int)lCubeBelow];
			// Drift is per frame, not scaled by time. Open over open sinks 0.1, solid over solid
			// rises 0.1 from the two checks together, and solid over open rises 0.05.
			float lrDriftY = 0f;
			if (lbPassable && lbPassableBelow)
			{
				lrDriftY -= 0.1f;
			}
			if (!lbPassable && !lbPassableBelow)
			{
				lrDriftY += 0.05f;
			}
			if (!lbPassable)
			{
				lrDriftY += 0.05f;
			}
			// Open over solid means standing on a floor, so the Y fraction eases away; for
			// example, Y 3.3 with deltaTime 0.02 drops by 0.06. While hiding, x and z are also
			// pulled so that x+0.5 and z+0.5 become whole numbers; for example, x 2.8 drifts
			// toward 2.5.
			if (lbPassable && !lbPassableBelow)
			{
				float lrFraction = this.mUnityPos.y - (float)((int)this.mUnityPos.y);
				if (lrFraction > 0.01f)
				{
					this.mUnityPos.y = this.mUnityPos.y - lrFraction * Time.deltaTime * 10f;
				}
				if (this.meState == CamoBot.eState.Hiding)
				{
					lrFraction = this.mUnityPos.x + 0.5f - (float)((int)(this.mUnityPos.x + 0.5f));
					this.mUnityPos.x = this.mUnityPos.x - lrFraction * Time.deltaTime * 10f;
					lrFraction = this.mUnityPos.z + 0.5f - (float)((int)(this.mUnityPos.z + 0.5f));
					this.mUnityPos.z = this.mUnityPos.z - lrFraction * Time.deltaTime * 10f;
				}
			}
			this.mUnityPos.y = this.mUnityPos.y + lrDriftY;
			base.transform.position = this.mUnityPos + this.mHeightMod;
			Vector3 lToPlayer = WorldScript.instance.localPlayerInstance.mPosition - base.transform.position;
			// Hide checks run every 12 updates. Between HideDistance and FarFeelingSafeDistance
			// UpdateHide isn't called, so the current state holds.
			if (this.mnUpdates % 12 == 0)
			{
				float lrDot = Vector3.Dot(WorldScript.instance.localPlayerInstance.mForwards, lToPlayer);
				float lrDistToPlayer = lToPlayer.magnitude;
				if (lrDistToPlayer < this.HideDistance || lrDistToPlayer > this.FarFeelingSafeDistance)
				{
					this.UpdateHide(lrDistToPlayer, lrDot);
				}
			}
			// Scaling the z part by 0.75 each frame for the first 5 seconds of hiding turns the
			// facing away from the z axis.
			if (this.meState == CamoBot.eState.Hiding && this.mrStateTimer < 5f)
			{
				Vector3 lForward = base.transform.forward;
				lForward.z *= 0.75f;
				base.transform.forward = lForward;
			}
			// After 2 seconds of opening the bot starts walking in either branch.
			if (this.meState == CamoBot.eState.Opening && this.mrStateTimer >= 2f)
			{
				if (lCubeBelow != this.mCamoType)
				{
					this.SetNewState(CamoBot.eState.LookingForCamo);
				}
				else
				{
					this.SetNewState(CamoBot.eState.LookingForCamo);
				}
			}
			if (this.meState == CamoBot.eState.LookingForCamo)
			{
				// Walk speed equals the time spent in this state, capped at 3, and the walk
				// animation speed follows it until the cap. At 1.5 seconds the bot moves 1.5 units
				// per second with the animation at half speed.
				float lrWalkSpeed = this.mrStateTimer;
				if (lrWalkSpeed > 3f)
				{
					lrWalkSpeed = 3f;
				}
				else
				{
					base.gameObject.GetComponent<Animation>()["CamoBotWalk"].speed = lrWalkSpeed / 3f;
				}
				Vector3 lHeading = base.transform.forward;
				Vector3 lFlatHeading = lHeading;
				lFlatHeading.y = 0f;
				this.mUnityPos += lFlatHeading * lrWalkSpeed * Time.deltaTime;
				// Each frame the pitch moves a 25th of the way toward ten times the drift, so the
				// bot tilts down when sinking and up when climbing.
				float lrPitchStep = (lrDriftY * 10f - lHeading.y) / 25f;
				lHeading.y += lrPitchStep;
				base.transform.forward = lHeading;
				// Beyond 16 units (256 squared) the bot steers toward the player plus its own
				// random offset, at its spin rate.
				if (lToPlayer.sqrMagnitude > 256f)
				{
					Vector3 lToTarget = WorldScript.instance.localPlayerInstance.mPosition + new Vector3(this.mrTrackPlayerXMod, 0f, this.mrTrackPlayerZMod) - base.transform.position;
					base.transform.forward += (lToTarget - base.transform.forward) * Time.deltaTime * this.mrSpinRate;
					return;
				}
			}
			return;
		}
	}

	private void UpdateHide(float lrDistToPlayer, float lrDot)
	{
		bool lbShouldHide = false;
		// lToPlayer runs from the bot to the player, so a positive dot with the player's forward
		// means the bot is behind the player. Behind, it hides within BehindHideDist; in front,
		// within HideDistance. A dot of exactly 0 never hides.
		if (lrDot > 0f)
		{
			if (lrDistToPlayer < this.BehindHideDist)
			{
				lbShouldHide = true;
			}
		}
		else if (lrDot < 0f && lrDistToPlayer < this.HideDistance)
		{
			lbShouldHide = true;
		}
		if (lbShouldHide)
		{
			// mbVisible is set true with Hiding and false with Opening, so it records which of the
			// two was entered last. Re-hiding also needs 0.2 seconds in the current state.
			if (!this.mbVisible && this.mrStateTimer > 0.2f)
			{
				Vector3 forward = base.transform.forward;
				forward.y = 0f;
				base.transform.forward = forward;
				this.SetNewState(CamoBot.eState.Hiding);
				this.mbVisible = true;
			}
			return;
		}
		if (this.mbVisible)
		{
			this.SetNewState(CamoBot.eState.Opening);
			this.mbVisible = false;
		}
	}

	private void SetNewState(CamoBot.eState leNewState)
	{
		// The timer resets even when the state doesn't change.
		this.mrStateTimer = 0f;
		if (this.meState == leNewState)
		{
			return;
		}
		this.meState = leNewState;
		if (this.meState == CamoBot.eState.Opening)
		{
			base.gameObject.GetComponent<Animation>().CrossFade("CamoBotOn", 0.1f, PlayMode.StopAll);
			if (CamoBot.mrOpenSFXDebounce < 0f)
			{
				// Opening plays maSFX[0] and closing plays maSFX[7], so the list needs at least
				// eight clips. Each sound is then blocked for one second across all bots.
				base.gameObject.GetComponent<AudioSource>().PlayOneShot(this.maSFX[0]);
				CamoBot.mrOpenSFXDebounce = 1f;
			}
		}
		if (this.meState == CamoBot.eState.Hiding)
		{
			base.gameObject.GetComponent<Animation>().CrossFade("CamoBotOff", 0.1f, PlayMode.StopAll);
			if (CamoBot.mrCloseSFXDebounce < 0f)
			{
				base.gameObject.GetComponent<AudioSource>().PlayOneShot(this.maSFX[7]);
				CamoBot.mrCloseSFXDebounce = 1f;
			}
		}
		if (this.meState == CamoBot.eState.LookingForCamo)
		{
			base.gameObject.GetComponent<Animation>().CrossFade("CamoBotWalk", 1f, PlayMode.StopAll);
		}
	}

	public static float mrOpenSFXDebounce;

	public static float mrCloseSFXDebounce;

	public List<AudioClip> maSFX;

	public Vector3 mHeightMod = new Vector3(0f, 0.5f, 0f);

	public float BehindHideDist = 32f;

	public float HideDistance = 48f;

	public float FarFeelingSafeDistance = 72f;

	private ushort mCamoType = eCubeTypes.RoughHewnRock;

	private float mrStateTimer;

	public CamoBot.eState meState;

	private long mnX;

	private long mnY;

	private long mnZ;

	public Vector3 mUnityPos;

	private float mrSpinRate;

	private float mrTrackPlayerXMod;

	private float mrTrackPlayerZMod;

	private long mnMinY;

	private long mnMaxY;

	private int mnUpdates;

	private bool mbVisible;

	private bool mbInitialised;

	private int NullTeleportSleepDelay;

	public enum eState
	{
		Hiding,
		Opening,
		LookingForCamo,
		Attacking,
		Running
	}
}
