using UnityEngine;

/// <summary>
/// Lift compression module (cube 561). Placed beside a tier 1 lift and given power, it keeps
/// telling the lift it has a powered compressor, which lets the lift extend beyond its
/// unassisted range.
/// </summary>
public class LiftCompressorEntity : MachineEntity, PowerConsumerInterface
{
	public const float POWER_PER_SECOND = 2f;

	public bool mbAttachedToLift;
	public bool mbCompressorActive;
	public float mrCurrentPower;
	public float mrMaxPower = 100f;

	T1_LiftEntity mLift;

	public LiftCompressorEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.Lift_Compressor, SpawnableObjectEnum.Num, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
	}

	public override void SpawnGameObject()
	{
	}

	/// <summary>
	/// The first tier 1 lift found on any side, or null.
	/// </summary>
	public static T1_LiftEntity FindAdjacentLift(MachineEntity machine)
	{
		for (int i = 0; i < 6; i++)
		{
			long x = machine.mnX + (i == 0 ? -1 : i == 1 ? 1 : 0);
			long y = machine.mnY + (i == 2 ? -1 : i == 3 ? 1 : 0);
			long z = machine.mnZ + (i == 4 ? -1 : i == 5 ? 1 : 0);
			Segment segment = machine.AttemptGetSegment(x, y, z);
			if (segment == null || segment.GetCube(x, y, z) != eCubeTypes.T1_Lift)
				continue;
			T1_LiftEntity lift = segment.FetchEntity(eSegmentEntity.T1_Lift, x, y, z) as T1_LiftEntity;
			if (lift != null)
				return lift;
		}
		return null;
	}

	public override void LowFrequencyUpdate()
	{
		if (mLift == null || mLift.mbDelete)
			mLift = FindAdjacentLift(this);
		mbAttachedToLift = mLift != null;

		float need = POWER_PER_SECOND * LowFrequencyThread.mrPreviousUpdateTimeStep;
		mbCompressorActive = mbAttachedToLift && mrCurrentPower >= need;
		if (mbCompressorActive)
		{
			mrCurrentPower -= need;
			mLift.HasPoweredCompressor();
		}
		UpdatePlayerDistanceInfo();
	}

	public float GetMaxPower()
	{
		return mrMaxPower;
	}

	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower - mrCurrentPower;
	}

	public float GetMaximumDeliveryRate()
	{
		return float.MaxValue;
	}

	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return true;
	}

	public bool DeliverPower(float amount)
	{
		if (amount > GetRemainingPowerCapacity())
			return false;
		mrCurrentPower += amount;
		return true;
	}
}
