/*
 * Runs a flying insect that wanders near the local player on the server, while clients simply
 * deactivate it. Update steers it by probing cubes below and ahead, alternates between straight
 * flight and random spins, and switches to a faster panic mode after damage or when the player is
 * close in front. Once health falls below zero, Damage drops an item and respawns the same object
 * near the player through TeleportNearPlayer, which calls Spawn to clamp the height.
 */
using UnityEngine;

public class Wasp : MonoBehaviour
{
	/// <summary>
	/// Shared by every wasp, and found once by scene object name.
	/// </summary>
	private static ParticleSystem ImpactGore;

	public GameObject ExplodeEffect;

	private long mnX;

	private long mnY;

	private long mnZ;

	public Vector3 mUnityPos;

	public float mrSpinRate;

	public float mrSpinTime;

	private bool mbInitialised;

	private long mnMinY;

	private long mnMaxY;

	private float mrYVel;

	private int mnUpdates;

	private float mrSpeed = 1f;

	private int mnHealth = 100;

	private float mrPanicTimer;

	private bool mbHeavilyArmoured;

	private int NullTeleportSleepDelay;

	private void Start()
	{
		if (!WorldScript.mbIsServer)
		{
			base.gameObject.SetActive(false);
			return;
		}
		ExplodeEffect.SetActive(false);
		mnMaxY = 4611686017890517012L;
		mnMinY = 4611686017890516712L;
		if (ImpactGore == null)
		{
			ImpactGore = GameObject.Find("Insect Gore Impact").GetComponent<ParticleSystem>();
		}
	}

	private void Spawn(long x, long y, long z)
	{
		mnX = x;
		mnY = y;
		mnZ = z;
		// The height is clamped to the band set in Start before being converted to Unity space.
		if (mnY > mnMaxY)
		{
			mnY = mnMaxY;
		}
		if (mnY < mnMinY)
		{
			mnY = mnMinY;
		}
		mUnityPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mnX, mnY, mnZ);
	}

	public void Damage(int lnDamage)
	{
		if (mnHealth < 0)
		{
			return;
		}
		mnHealth -= lnDamage;
		mrPanicTimer = 5f;
		ImpactGore.transform.position = base.transform.position;
		ImpactGore.Emit(50);
		// Death needs health below zero, so 100 damage to a 100-health wasp leaves it alive at 0.
		if (mnHealth >= 0)
		{
			return;
		}
		GameObject lExplosion = (GameObject)Object.Instantiate(ExplodeEffect, base.transform.position, Quaternion.identity);
		lExplosion.SetActive(true);
		PlayerStats.instance.WaspsKilled++;
		PlayerStats.instance.MarkStatsDirty();
		// lnItemID is 0, 2 or 4 and 2 becomes 4, giving base IDs 4002 or 4006, or 4000 for an armoured
		// wasp rolling 0; a roll of 0 to 90 (91 in 100) then subtracts one, and the floor keeps
		// the result at least 4000.
		int lnItemID = Random.Range(0, 3);
		lnItemID *= 2;
		if (lnItemID == 0 && mbHeavilyArmoured)
		{
			lnItemID = -2;
		}
		if (lnItemID == 2)
		{
			lnItemID += 2;
		}
		lnItemID += 4002;
		if (Random.Range(0, 100) <= 90)
		{
			lnItemID--;
		}
		if (lnItemID < 4000)
		{
			lnItemID = 4000;
		}
		ItemBase itemBase = ItemManager.SpawnItem(lnItemID);
		if (itemBase == null)
		{
			Debug.LogError("Error, old wasp couldn't spawn item ID " + lnItemID);
		}
		else
		{
			ItemManager.instance.DropItem(itemBase, mnX, mnY, mnZ, Vector3.zero);
		}
		// The same object is reused: it reappears near the player with a new armour roll, which
		// gives 250 health one time in four and 100 otherwise.
		TeleportNearPlayer();
		if (Random.Range(0, 100) < 25)
		{
			mbHeavilyArmoured = true;
		}
		else
		{
			mbHeavilyArmoured = false;
		}
		if (mbHeavilyArmoured)
		{
			mnHealth = 250;
		}
		else
		{
			mnHealth = 100;
		}
	}

	private void TeleportNearPlayer()
	{
		// The point is eight units behind the player and one up, then offset on x and z by whole
		// numbers from -38 to 37.
		Vector3 position = WorldScript.instance.localPlayerInstance.mPosition - WorldScript.instance.localPlayerInstance.mForwards * 8f + WorldScript.instance.localPlayerInstance.transform.up;
		position.x += Random.Range(-38, 38);
		position.z += Random.Range(-38, 38);
		WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(position, out mnX, out mnY, out mnZ);
		Spawn(mnX, mnY, mnZ);
		base.transform.position = mUnityPos;
		// The wasp faces opposite the player's heading, and its vertical speed is cut to a tenth.
		base.gameObject.transform.forward = -WorldScript.instance.localPlayerInstance.mForwards;
		mrYVel *= 0.1f;
	}

	private void Update()
	{
		if (!mbInitialised)
		{
			if (WorldScript.instance == null)
			{
				return;
			}
			if (WorldScript.instance.localPlayerInstance == null)
			{
				return;
			}
			// Waits for a non-zero player facing, because the teleport point and heading are taken
			// from it.
			if (WorldScript.instance.localPlayerInstance.mForwards == Vector3.zero)
			{
				return;
			}
			TeleportNearPlayer();
			mbInitialised = true;
		}
		else
		{
			// After unloaded cubes were found, the wasp freezes for 1200 frames and then teleports
			// back near the player.
			if (NullTeleportSleepDelay > 0)
			{
				NullTeleportSleepDelay--;
				if (NullTeleportSleepDelay == 0)
				{
					TeleportNearPlayer();
				}
				return;
			}
			Vector3 forward = base.transform.forward;
			mnUpdates++;
			if (mrSpinTime >= 0f)
			{
				mrSpinTime -= Time.deltaTime;
				if (mrSpinTime <= 0f)
				{
					// Every 3 or 4 seconds the wasp toggles between flying straight and spinning
					// at a random rate from -30 to 29.9 degrees a second, four times faster while
					// panicking.
					mrSpinTime = Random.Range(3, 5);
					if (mrSpinRate == 0f)
					{
						mrSpinRate = Random.Range(-300, 300) / 10f;
						if (mrPanicTimer > 0f)
						{
							mrSpinRate *= 4f;
						}
					}
					else
					{
						mrSpinRate = 0f;
					}
				}
			}
			Vector3 unityPos = mUnityPos;
			WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(unityPos, out mnX, out mnY, out mnZ);
			ushort lCubeBelow = WorldScript.instance.GetCube(mnX, mnY - 1, mnZ);
			ushort lCubeFarBelow = WorldScript.instance.GetCube(mnX, mnY - 3, mnZ);
			// Probes one and three cubes below, plus the cube five units ahead along the facing,
			// truncated to whole cubes.
			ushort lCubeAhead = WorldScript.instance.GetCube((long)(forward.x * 5f) + mnX, mnY, (long)(forward.z * 5f) + mnZ);
			if (lCubeBelow == eCubeTypes.NULL || lCubeFarBelow == eCubeTypes.NULL)
			{
				NullTeleportSleepDelay = 1200;
				return;
			}
			bool lbPassableBelow = CubeHelper.mabIsCubePassable[lCubeBelow];
			bool lbPassableFarBelow = CubeHelper.mabIsCubePassable[lCubeFarBelow];
			bool lbPassableAhead = CubeHelper.mabIsCubePassable[lCubeAhead];
			// A solid cube ahead cuts speed by a quarter each frame; solid cubes below push
			// upward, the nearer one harder, while open space beneath pulls down, and 0.99 damping
			// per frame bounds the vertical speed.
			if (!lbPassableAhead)
			{
				mrSpeed *= 0.75f;
			}
			if (!lbPassableBelow)
			{
				mrYVel += Time.deltaTime * 5f;
			}
			if (!lbPassableFarBelow)
			{
				mrYVel += Time.deltaTime;
			}
			if (lbPassableFarBelow && lbPassableBelow)
			{
				mrYVel -= Time.deltaTime;
			}
			mrYVel *= 0.99f;
			mUnityPos.y += mrYVel * Time.deltaTime;
			// The 0.1 floor keeps the wasp creeping forward even when mrSpeed has decayed to
			// nearly zero.
			mUnityPos += forward * Time.deltaTime * (mrSpeed + 0.1f);
			base.transform.Rotate(0f, mrSpinRate * Time.deltaTime, 0f);
			base.transform.position = mUnityPos;
			if (mrPanicTimer <= 0f)
			{
				// While calm the wasp heals one point per frame up to 100, so armoured health
				// above 100 is not topped up, and it slows by 5% per frame.
				if (mnHealth < 100)
				{
					mnHealth++;
				}
				mrSpeed *= 0.95f;
				// Once every 60 updates, a player in front and within 16 units (squared distance
				// 256) starts a five-second panic.
				if (mnUpdates % 60 != 0)
				{
					return;
				}
				Vector3 toPlayer = WorldScript.instance.localPlayerInstance.mPosition - mUnityPos;
				float lrCalmDot = Vector3.Dot(forward, toPlayer);
				if (lrCalmDot > 0f)
				{
					if (toPlayer.sqrMagnitude < 256f)
					{
						mrPanicTimer = 5f;
					}
				}
				return;
			}
			// Audio pitch follows the remaining panic time plus 0.1, capped at 2.
			float lrPitch = mrPanicTimer + 0.1f;
			if (lrPitch > 2f)
			{
				lrPitch = 2f;
			}
			GetComponent<AudioSource>().pitch = lrPitch;
			mrPanicTimer -= Time.deltaTime;
			if (mrSpeed < 5f)
			{
				mrSpeed += 0.1f;
			}
			// Every fifth update in panic, a player in front extends the panic and, if within 16
			// units while the wasp flies straight, forces a spin on the next frame; otherwise the
			// spin rate decays.
			if (mnUpdates % 5 != 0)
			{
				return;
			}
			Vector3 lToPlayer = WorldScript.instance.localPlayerInstance.mPosition - mUnityPos;
			float lrPanicDot = Vector3.Dot(forward, lToPlayer);
			if (lrPanicDot > 0f)
			{
				mrPanicTimer += 0.125f;
				if (lToPlayer.sqrMagnitude < 256f && mrSpinRate == 0f)
				{
					mrSpinTime = 0f;
				}
			}
			else
			{
				mrSpinRate *= 0.95f;
			}
		}
	}
}
