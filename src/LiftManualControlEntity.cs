using UnityEngine;

/// <summary>
/// Lift manual override module (cube 562): while it sits beside a tier 1 lift, that lift is under
/// manual control.
/// </summary>
public class LiftManualControlEntity : MachineEntity
{
	public bool mbAttachedToLift;

	T1_LiftEntity mLift;

	public LiftManualControlEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.Lift_ManualControl, SpawnableObjectEnum.Num, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
	}

	public override void SpawnGameObject()
	{
	}

	public override void LowFrequencyUpdate()
	{
		if (mLift == null || mLift.mbDelete)
			mLift = LiftCompressorEntity.FindAdjacentLift(this);
		mbAttachedToLift = mLift != null;
		if (mbAttachedToLift)
			mLift.mbManualControlAttached = true;
		UpdatePlayerDistanceInfo();
	}

	public override void OnDelete()
	{
		if (mLift != null)
			mLift.mbManualControlAttached = false;
		mLift = null;
		base.OnDelete();
	}
}
