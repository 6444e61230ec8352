/*
 * A powered machine that consumes 24 power per second. LowFrequencyUpdate charges the cost and
 * counts powered machines in SegmentUpdater. UnityUpdate uses lrDesiredPower, which that update
 * sets, to decide whether to ramp the particle emitter up or let it decay. Emission follows
 * distance to the player, the cylinder spins in proportion to it, and the base and cylinder hide
 * by distance.
 */
using UnityEngine;

public class Wasp_Agitator : MachineEntity, PowerConsumerInterface
{
	private bool mbLinkedToGO;

	private ParticleSystem mEmitter;

	private RotateConstantlyScript mRotCont;

	private GameObject mBase;

	private GameObject mCylinder;

	/// <summary>
	/// Power needed for one low-frequency step. It is written on that thread and compared on the
	/// Unity side.
	/// </summary>
	private float lrDesiredPower;

	public float mrCurrentPower;

	public float mrMaxPower = 240f;

	public float mrMaxTransferRate = 100f;

	public Wasp_Agitator(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.Wasp_Agitator, SpawnableObjectEnum.Wasp_Agitator, x, y, z, cube, flags, lValue, Vector3.zero, segment)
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
	/// On the first frame with a model it finds the cylinder, base and emitter, starting emission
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
				Debug.LogError("Wasp_Agitator missing game object #0?");
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("Wasp_Agitator missing game object #0 (GO)?");
			}
			mCylinder = mWrapper.mGameObjectList[0].transform.Search("Cylinder").gameObject;
			mBase = mWrapper.mGameObjectList[0].transform.Search("Base").gameObject;
			mEmitter = mWrapper.mGameObjectList[0].transform.Search("GFX").GetComponent<ParticleSystem>();
			mRotCont = mCylinder.GetComponent<RotateConstantlyScript>();
			mEmitter.emissionRate = 0f;
			mbLinkedToGO = true;
		}
		// If the stored power cannot cover one step, emission shrinks by 10% per frame toward
		// zero.
		if (mrCurrentPower < lrDesiredPower)
		{
			mEmitter.emissionRate *= 0.9f;
		}
		else
		{
			// The target falls from 10 at distance 0 to 5 at 16 and 0 at 32 or more. It is zero
			// when the machine is well behind the player.
			float lrTargetRate = (32f - mDistanceToPlayer) / 3.2f;
			if (lrTargetRate < 0f)
			{
				lrTargetRate = 0f;
			}
			if (mbWellBehindPlayer)
			{
				lrTargetRate = 0f;
			}
			// Emission moves toward the target by one unit per second, not in one jump.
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
		// The base hides beyond a third of draw distance; the cylinder keeps the same lbVisible and
		// also hides beyond two thirds, so it never shows while out of view.
		if (mDistanceToPlayer > CamDetail.SegmentDrawDistance * 0.33f)
		{
			lbVisible = false;
		}
		if (lbVisible != mBase.activeSelf)
		{
			mBase.SetActive(lbVisible);
		}
		if (mDistanceToPlayer > CamDetail.SegmentDrawDistance * 0.66f)
		{
			lbVisible = false;
		}
		if (lbVisible != mCylinder.activeSelf)
		{
			mCylinder.SetActive(lbVisible);
		}
		// Spin follows emission: 10 particles per second turns at 1.
		mRotCont.YRot = mEmitter.emissionRate / 10f;
	}

	/// <summary>
	/// The cost is deducted only when a full step's cost is stored. At the 240 maximum, the machine
	/// runs about 10 seconds without new power.
	/// </summary>
	public override void LowFrequencyUpdate()
	{
		UpdatePlayerDistanceInfo();
		lrDesiredPower = 24f * LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (!(mrCurrentPower < lrDesiredPower))
		{
			mrCurrentPower -= lrDesiredPower;
			// Counted only on steps where power was actually paid.
			SegmentUpdater.mnNumWaspAgitators_Live++;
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
	/// Refuses the whole amount if it exceeds the remaining room up to 240.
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
	/// Shows as a red preview cube on the holobase.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		HolobaseVisualisationParameters holobaseVisualisationParameters = holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
		holobaseVisualisationParameters.Color = Color.red;
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}
}
