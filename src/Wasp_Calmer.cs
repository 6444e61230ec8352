/*
 * A powered machine that uses 4 power per second while the global orbital power is 10 or less.
 * LowFrequencyUpdate charges the cost and counts running machines in SegmentUpdater. UnityUpdate
 * compares stored power with lrDesiredPower to either ramp the emitter toward a distance target or
 * let it fade. It spins the cylinder from emission and hides the base and cylinder by distance.
 */
using UnityEngine;

public class Wasp_Calmer : MachineEntity, PowerConsumerInterface
{
	private bool mbLinkedToGO;

	private ParticleSystem mEmitter;

	private RotateConstantlyScript mRotCont;

	private GameObject mBase;

	private GameObject mCylinder;

	/// <summary>
	/// Power needed for one low-frequency step. The value 99999 marks the machine as not running.
	/// </summary>
	private float lrDesiredPower;

	public float mrCurrentPower;

	public float mrMaxPower = 120f;

	public float mrMaxTransferRate = 100f;

	public Wasp_Calmer(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.Wasp_Calmer, SpawnableObjectEnum.Wasp_Calmer, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
	}

	/// <summary>
	/// Clearing the link makes the next UnityUpdate search the new model.
	/// </summary>
	public override void DropGameObject()
	{
		base.DropGameObject();
		mEmitter = null;
		mRotCont = null;
		mbLinkedToGO = false;
	}

	/// <summary>
	/// On the first frame with a model it links the cylinder, base and emitter, starting emission
	/// at zero.
	/// </summary>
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
				Debug.LogError("Wasp_Calmer missing game object #0?");
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("Wasp_Calmer missing game object #0 (GO)?");
			}
			mCylinder = mWrapper.mGameObjectList[0].transform.Search("Cylinder").gameObject;
			mBase = mWrapper.mGameObjectList[0].transform.Search("Base").gameObject;
			mEmitter = mWrapper.mGameObjectList[0].transform.Search("GFX").GetComponent<ParticleSystem>();
			mRotCont = mCylinder.GetComponent<RotateConstantlyScript>();
			mEmitter.emissionRate = 0f;
			mbLinkedToGO = true;
		}
		// The fade path also covers the 99999 marker, so emission dies away while orbital power is
		// above 10.
		if (mrCurrentPower < lrDesiredPower)
		{
			mEmitter.emissionRate *= 0.9f;
		}
		else
		{
			// The target is 10 at distance 0, 5 at 16 and 0 beyond 32, or 0 when well behind the
			// player. Emission moves toward it by one unit per second.
			float lrTargetRate = (32f - mDistanceToPlayer) / 3.2f;
			if (lrTargetRate < 0f)
			{
				lrTargetRate = 0f;
			}
			if (mbWellBehindPlayer)
			{
				lrTargetRate = 0f;
			}
			if (mEmitter.emissionRate < lrTargetRate)
			{
				mEmitter.emissionRate += Time.deltaTime;
			}
			if (mEmitter.emissionRate > lrTargetRate)
			{
				mEmitter.emissionRate -= Time.deltaTime;
			}
		}
		bool lbVisible = true;
		if (mSegment.mbOutOfView)
		{
			lbVisible = false;
		}
		if (mDistanceToPlayer > CamDetail.SegmentDrawDistance * 0.33f)
		{
			lbVisible = false;
		}
		if (lbVisible != mBase.activeSelf)
		{
			mBase.SetActive(lbVisible);
		}
		// The cylinder's lbVisible is recomputed from scratch with a half-draw-distance limit,
		// independent of the base's one-third limit.
		lbVisible = true;
		if (mSegment.mbOutOfView)
		{
			lbVisible = false;
		}
		if (mDistanceToPlayer > CamDetail.SegmentDrawDistance * 0.5f)
		{
			lbVisible = false;
		}
		if (lbVisible != mCylinder.activeSelf)
		{
			mCylinder.SetActive(lbVisible);
		}
		// Spin follows emission: 10 gives 1.
		mRotCont.YRot = mEmitter.emissionRate / 10f;
	}

	public override void LowFrequencyUpdate()
	{
		UpdatePlayerDistanceInfo();
		// Above 10 global orbital power, the machine takes nothing, is not counted, and its
		// display fades.
		if (OrbitalEnergyTransmitter.mrGlobalPower > 10f)
		{
			lrDesiredPower = 99999f;
			return;
		}
		// At 4 per second, the 120 maximum lasts about 30 seconds.
		lrDesiredPower = 4f * LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (!(mrCurrentPower < lrDesiredPower))
		{
			mrCurrentPower -= lrDesiredPower;
			SegmentUpdater.mnNumWaspCalmers_Live++;
		}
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
	/// Refuses the whole amount if it exceeds the room left under 120.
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
