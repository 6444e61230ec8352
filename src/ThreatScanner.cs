/*
 * A powered machine that mirrors the global mob-attack state. On the server, LowFrequencyUpdate
 * copies threat, countdown, kills and attack flag from MobSpawnManager into fields, and the
 * network write sends them out. On clients, the values read from the network are pushed back into
 * MobSpawnManager's statics. Each scan needs power delivered through DeliverPower. UnityUpdate
 * links the model's attack indicator and shows or hides it from mbAttackActive.
 */
using System.IO;
using UnityEngine;

public class ThreatScanner : MachineEntity, PowerConsumerInterface
{
	private int mnDepthScanned;

	private bool mbLinkedToGO;

	private Animation mAnimation;

	/// <summary>
	/// Seconds since the model was last linked. It delays the indicator.
	/// </summary>
	private float mrUnityActiveTime;

	private GameObject AttackIndicator;

	private bool mbAttackIndicatorActive;

	/// <summary>
	/// Low-frequency time left until the next scan.
	/// </summary>
	private float mrScanDelay;

	public int mnNumKills;

	public bool mbAttackActive;

	public float mrCurrentThreat;

	public float mrNextAttackTime;

	public float mrCurrentPower;

	public float mrMaxPower = 100f;

	public float mrMaxTransferRate = 100f;

	public ThreatScanner(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.ThreatScanner, SpawnableObjectEnum.ThreatScanner, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		// Both flags are needed, or the low-frequency scan and the Unity-side indicator logic
		// would not run.
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
	}

	/// <summary>
	/// Clearing the link flag makes the next UnityUpdate search the new model again.
	/// </summary>
	public override void DropGameObject()
	{
		AttackIndicator = null;
		base.DropGameObject();
		mbLinkedToGO = false;
	}

	public override void UnityUpdate()
	{
		if (!mbLinkedToGO)
		{
			if (mWrapper == null || !mWrapper.mbHasGameObject)
			{
				return;
			}
			if (mWrapper.mGameObjectList == null)
			{
				Debug.LogError("TS missing game object #0?");
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("TS missing game object #0 (GO)?");
			}
			// Linking happens once per model: it finds the indicator, hides it, and restarts the
			// timer.
			AttackIndicator = mWrapper.mGameObjectList[0].transform.Search("Attack Indicator").gameObject;
			AttackIndicator.SetActive(false);
			mbLinkedToGO = true;
			mrUnityActiveTime = 0f;
		}
		mrUnityActiveTime += Time.deltaTime;
		if (mbAttackActive)
		{
			if (!mbAttackIndicatorActive)
			{
				// The indicator is only shown after more than 2 seconds of linked time.
				if (mrUnityActiveTime > 2f)
				{
					Debug.LogWarning("AttackActive! Starting siren!");
					AttackIndicator.SetActive(true);
					mbAttackIndicatorActive = true;
				}
			}
		}
		else if (mbAttackIndicatorActive)
		{
			// Hides the indicator as soon as the attack ends, whatever the timer says.
			AttackIndicator.SetActive(false);
			mbAttackIndicatorActive = false;
			Debug.LogWarning("Attack NOT Active! Stopping siren!");
		}
	}

	public override void LowFrequencyUpdate()
	{
		// Counts down by the thread's step and resets to 1, so scans happen about once per second.
		// With a 0.2 second step, four calls are skipped between scans.
		if (mrScanDelay > 0f)
		{
			mrScanDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			return;
		}
		mrScanDelay = 1f;
		// A scan costs 0.1 power, so a full 100 lasts about 1000 scans. Without power, neither
		// side updates its values.
		if (mrCurrentPower < 0.1f)
		{
			return;
		}
		mrCurrentPower -= 0.1f;
		// Clients take their values from ReadNetworkUpdate and feed them into MobSpawnManager.
		// Peak threat only ever rises.
		if (!WorldScript.mbIsServer)
		{
			MobSpawnManager.mbAttackUnderway = mbAttackActive;
			MobSpawnManager.mrPreviousBaseThreat = mrCurrentThreat;
			MobSpawnManager.mrSmoothedBaseThreat = mrCurrentThreat;
			if (mrCurrentThreat > MobSpawnManager.mrPeakBaseThreat)
			{
				MobSpawnManager.mrPeakBaseThreat = mrCurrentThreat;
			}
			return;
		}
		// These checks run before the fields are overwritten, so a change in attack state or kill
		// count triggers an immediate send.
		if (mbAttackActive != MobSpawnManager.mbAttackUnderway)
		{
			RequestImmediateNetworkUpdate();
		}
		if (mnNumKills != MobSpawnManager.TotalKills)
		{
			RequestImmediateNetworkUpdate();
		}
		mrNextAttackTime = MobSpawnManager.mrTDCountDown;
		mrCurrentThreat = MobSpawnManager.mrSmoothedBaseThreat;
		mnNumKills = MobSpawnManager.TotalKills;
		mbAttackActive = MobSpawnManager.mbAttackUnderway;
	}

	/// <summary>
	/// Returning true sends the state on every regular network update, not only on changes.
	/// </summary>
	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	/// <summary>
	/// Must read in the same order WriteNetworkUpdate writes: after the base data come an int32, a
	/// bool, then two floats.
	/// </summary>
	public override void ReadNetworkUpdate(BinaryReader reader)
	{
		base.ReadNetworkUpdate(reader);
		mnNumKills = reader.ReadInt32();
		mbAttackActive = reader.ReadBoolean();
		mrCurrentThreat = reader.ReadSingle();
		mrNextAttackTime = reader.ReadSingle();
	}

	public override void WriteNetworkUpdate(BinaryWriter writer)
	{
		base.WriteNetworkUpdate(writer);
		writer.Write(mnNumKills);
		writer.Write(mbAttackActive);
		writer.Write(mrCurrentThreat);
		writer.Write(mrNextAttackTime);
	}

	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower - mrCurrentPower;
	}

	public float GetMaximumDeliveryRate()
	{
		return mrMaxTransferRate;
	}

	public float GetMaxPower()
	{
		return mrMaxPower;
	}

	/// <summary>
	/// The whole amount is refused if it does not fit; nothing is partly accepted. At 95 of 100
	/// power, a delivery of 10 returns false.
	/// </summary>
	public bool DeliverPower(float amount)
	{
		if (amount > GetRemainingPowerCapacity())
		{
			return false;
		}
		mrCurrentPower += amount;
		MarkDirtyDelayed();
		return true;
	}

	/// <summary>
	/// Accepts power from any entity.
	/// </summary>
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return true;
	}

	/// <summary>
	/// Shows as a green preview cube on the holobase.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		HolobaseVisualisationParameters holobaseVisualisationParameters = holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
		holobaseVisualisationParameters.Color = Color.green;
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}
}
