/*
 * Upgrades a straight line of conveyors, one per update, on the server. UpgradeNext looks at the
 * cell mnSearchDistance cubes along mForwards, and FindUpgradeHopper picks the neighbouring hopper
 * that supplies the new conveyor value. A conveyor that already has that value is passed over. Any
 * other conveyor is swapped when there is enough power and the hopper gives up one conveyor, and
 * the old conveyor goes into that same hopper. The walk ends at the first cell that is not a
 * conveyor or that lies past MAX_SEARCH_DISTANCE; rotating the machine calls Reset and restarts
 * the walk at distance 1.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// Auto upgrader (cube 545). It walks the straight conveyor line in front of it and replaces each
/// conveyor with the conveyor kind held in an attached hopper, for mrPowerPerUpgrade each; the old
/// conveyor goes back into that hopper. Reset starts the walk again from the first conveyor.
/// </summary>
public class AutoUpgrader : MachineEntity, PowerConsumerInterface
{
	public const int MAX_SEARCH_DISTANCE = 64;

	public Vector3 mForwards;
	public float mrCurrentPower;
	public float mrMaxPower = 500f;
	public float mrPowerPerUpgrade = 20f;

	/// <summary>
	/// Distance of the next cell to check; 1 is the cell directly in front.
	/// </summary>
	public int mnSearchDistance = 1;
	public int mnConversions;
	public bool mbUpgradeComplete;
	public bool mbNotFacingConveyor;
	public int mnNumValidAttachedHoppers;
	public int mnNumInvalidAttachedHoppers;

	public AutoUpgrader(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.AutoUpgrader, SpawnableObjectEnum.Num, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		// Rounded so that the per-axis offsets computed in UpgradeNext are whole cubes.
		mForwards = ConveyorEntity.RoundToAxis(SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.forward);
	}

	public override void SpawnGameObject()
	{
	}

	public override void OnUpdateRotation(byte newFlags)
	{
		base.OnUpdateRotation(newFlags);
		mForwards = ConveyorEntity.RoundToAxis(SegmentCustomRenderer.GetRotationQuaternion(newFlags) * Vector3.forward);
		Reset();
	}

	public void Reset()
	{
		mnSearchDistance = 1;
		mbUpgradeComplete = false;
		mbNotFacingConveyor = false;
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Counts the attached hoppers and returns the first one holding conveyors, with the conveyor
	/// value it holds.
	/// </summary>
	StorageHopper FindUpgradeHopper(out ushort upgradeValue)
	{
		upgradeValue = 0;
		StorageHopper found = null;
		mnNumValidAttachedHoppers = 0;
		mnNumInvalidAttachedHoppers = 0;
		// Checks the six face neighbours in the order -x, +x, -y, +y, -z, +z; i picks the axis and
		// sign, so i = 3 is the cell above.
		for (int i = 0; i < 6; i++)
		{
			long x = mnX + (i == 0 ? -1 : i == 1 ? 1 : 0);
			long y = mnY + (i == 2 ? -1 : i == 3 ? 1 : 0);
			long z = mnZ + (i == 4 ? -1 : i == 5 ? 1 : 0);
			Segment segment = AttemptGetSegment(x, y, z);
			if (segment == null || segment.GetCube(x, y, z) != eCubeTypes.StorageHopper)
				continue;
			StorageHopper hopper = segment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
			if (hopper == null)
				continue;

			ItemCubeStack conveyors = null;
			// Only the first non-empty conveyor stack in a hopper is looked at, and its value
			// becomes the upgrade value.
			foreach (ItemBase item in hopper.maItemInventory)
			{
				ItemCubeStack stack = item as ItemCubeStack;
				if (stack != null && stack.mCubeType == eCubeTypes.Conveyor && stack.mnAmount > 0)
				{
					conveyors = stack;
					break;
				}
			}
			// A hopper with no conveyors, or with Locked permissions, is counted as invalid. Both
			// counts are reset and rebuilt on every call.
			if (conveyors == null || hopper.mPermissions == StorageHopper.ePermissions.Locked)
			{
				mnNumInvalidAttachedHoppers++;
				continue;
			}
			mnNumValidAttachedHoppers++;
			// When several hoppers qualify, all of them are counted, but the first one in
			// neighbour order supplies the value and the conveyors.
			if (found == null)
			{
				found = hopper;
				upgradeValue = conveyors.mCubeValue;
			}
		}
		return found;
	}

	public override void LowFrequencyUpdate()
	{
		if (WorldScript.mbIsServer && !mbUpgradeComplete && !mbNotFacingConveyor)
			UpgradeNext();
		UpdatePlayerDistanceInfo();
	}

	void UpgradeNext()
	{
		ushort upgradeValue;
		StorageHopper hopper = FindUpgradeHopper(out upgradeValue);

		// The casts truncate, which is why mForwards is rounded to whole axes beforehand.
		long x = mnX + (long)(mForwards.x * mnSearchDistance);
		long y = mnY + (long)(mForwards.y * mnSearchDistance);
		long z = mnZ + (long)(mForwards.z * mnSearchDistance);
		Segment segment = AttemptGetSegment(x, y, z);
		// An unloaded segment changes nothing, and the same distance is tried again next update.
		if (segment == null)
			return;

		if (segment.GetCube(x, y, z) != eCubeTypes.Conveyor || mnSearchDistance > MAX_SEARCH_DISTANCE)
		{
			// If the very first cell is not a conveyor, the machine is not facing a line;
			// otherwise the line has ended, or the cell at distance 65 was reached. Either flag
			// stops LowFrequencyUpdate from calling here until Reset.
			if (mnSearchDistance <= 1)
				mbNotFacingConveyor = true;
			else
				mbUpgradeComplete = true;
			MarkDirtyDelayed();
			return;
		}

		CubeData data = segment.GetCubeData(x, y, z);
		// With no usable hopper the walk waits at this cell instead of skipping it, so no conveyor
		// is passed over while no upgrades are available.
		if (data.mValue == upgradeValue || hopper == null)
		{
			if (hopper != null)
				mnSearchDistance++;
			return;
		}
		// Not enough power: the walk waits at this same cell.
		if (mrCurrentPower < mrPowerPerUpgrade)
			return;

		// The conveyor is taken out of the hopper before any power is spent or any block rebuilt,
		// so a failed removal costs nothing.
		if (hopper.RemoveInventoryCube(eCubeTypes.Conveyor, upgradeValue, 1) != 1)
			return;
		mrCurrentPower -= mrPowerPerUpgrade;
		// The old orientation flags are kept, so the upgraded conveyor still points the same way.
		WorldScript.instance.BuildOrientationFromEntity(segment, x, y, z, eCubeTypes.Conveyor, upgradeValue, data.meFlags);
		// The removed conveyor goes back into the same hopper with its old value.
		hopper.AddItem(ItemManager.SpawnCubeStack(eCubeTypes.Conveyor, data.mValue, 1));
		mnConversions++;
		mnSearchDistance++;
		MarkDirtyDelayed();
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
		// An offer larger than the free capacity is refused whole rather than clipped.
		if (amount > GetRemainingPowerCapacity())
			return false;
		mrCurrentPower += amount;
		MarkDirtyDelayed();
		return true;
	}

	public override bool ShouldSave()
	{
		return true;
	}

	public override void Write(BinaryWriter writer)
	{
		// mbNotFacingConveyor is not written, so after a load it starts false and the first cell
		// is checked again.
		writer.Write(mnSearchDistance);
		writer.Write(mnConversions);
		writer.Write(mbUpgradeComplete);
		writer.Write(mrCurrentPower);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		mnSearchDistance = reader.ReadInt32();
		mnConversions = reader.ReadInt32();
		mbUpgradeComplete = reader.ReadBoolean();
		mrCurrentPower = reader.ReadSingle();
	}
}
