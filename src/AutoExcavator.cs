/*
 * Clears the box of cells below the machine a little at a time, on the server only.
 * LowFrequencyUpdate walks mnScanIndex through the box, GetCell turns that index into world
 * coordinates, and each solid terrain cube found costs stored power to remove. Power arrives
 * through DeliverPower into mrCurrentPower. Write and Read save and restore the scan index,
 * destroyed count, completion flag and stored power in the same order, so a reloaded excavator
 * resumes at the cell where it stopped.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// Auto excavator (cube 517). It clears a box below itself, DIG_RADIUS cubes to each side and
/// DIG_DEPTH deep: cells are scanned in order, and each solid terrain cube found is shot away for
/// POWER_PER_BLOCK power. Machines and other entity cubes are left alone.
/// </summary>
public class AutoExcavator : MachineEntity, PowerConsumerInterface
{
	public const int DIG_RADIUS = 4;
	public const int DIG_DEPTH = 16;
	public const int SCANS_PER_UPDATE = 64;
	public const float POWER_PER_BLOCK = 5f;

	/// <summary>
	/// With the shown constants SIDE is 9 and TOTAL_CELLS is 9 * 9 * 16 = 1296; PercentScanned
	/// divides the scan index by this total.
	/// </summary>
	const int SIDE = DIG_RADIUS * 2 + 1;
	const int TOTAL_CELLS = SIDE * SIDE * DIG_DEPTH;

	public float mrCurrentPower;
	public float mrMaxPower = 500f;
	public bool mbLocatedBlock;
	public bool mbWorkComplete;
	public int mnBlocksDestroyed;

	/// <summary>
	/// Index of the next cell to test, from 0 up to TOTAL_CELLS. It advances only past a cell that
	/// holds nothing to dig, so a cell that still needs power is tested again on the next update.
	/// </summary>
	int mnScanIndex;

	public float PercentScanned
	{
		get { return (float)mnScanIndex / TOTAL_CELLS; }
	}

	public AutoExcavator(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.AutoExcavator, SpawnableObjectEnum.Num, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
	}

	public override void SpawnGameObject()
	{
	}

	/// <summary>
	/// The index runs x fastest, then z, then depth. For index 100: x = mnX - 4 + 100 % 9 = mnX -
	/// 3, z = mnZ - 4 + (100 / 9) % 9 = mnZ - 2, and y = mnY - 1 - 100 / 81 = mnY - 2. Layer 0 is
	/// the one directly below the machine.
	/// </summary>
	void GetCell(int index, out long x, out long y, out long z)
	{
		x = mnX - DIG_RADIUS + index % SIDE;
		z = mnZ - DIG_RADIUS + (index / SIDE) % SIDE;
		y = mnY - 1 - index / (SIDE * SIDE);
	}

	public override void LowFrequencyUpdate()
	{
		if (WorldScript.mbIsServer && !mbWorkComplete)
		{
			// At most SCANS_PER_UPDATE cells are tested per update, and at most one cube is
			// removed, because every removal breaks out of the loop.
			for (int i = 0; i < SCANS_PER_UPDATE && mnScanIndex < TOTAL_CELLS; i++)
			{
				long x, y, z;
				GetCell(mnScanIndex, out x, out y, out z);
				Segment segment = AttemptGetSegment(x, y, z);
				// An unloaded segment stops the scan without advancing, so the same cell is tried
				// again once its segment loads.
				if (segment == null)
					break;
				ushort cube = segment.GetCube(x, y, z);
				// Air, null, transparent cubes, machines and entity cubes all count as empty and
				// are stepped over.
				mbLocatedBlock = cube != eCubeTypes.Air && cube != eCubeTypes.Null && !CubeHelper.IsCubeTransparent(cube)
				                 && !CubeHelper.IsMachine(cube) && !CubeHelper.HasEntity(cube);
				if (mbLocatedBlock)
				{
					// The cell stays current until there is power to shoot it.
					if (mrCurrentPower < POWER_PER_BLOCK)
						break;
					mrCurrentPower -= POWER_PER_BLOCK;
					WorldScript.instance.BuildFromEntity(segment, x, y, z, eCubeTypes.Air, 0);
					mnBlocksDestroyed++;
					mbLocatedBlock = false;
					MarkDirtyDelayed();
					break;
				}
				mnScanIndex++;
			}
			// Completion is recorded once. After that the server branch never runs again, and
			// WantsPowerFromEntity returns false, so no more power is offered.
			if (mnScanIndex >= TOTAL_CELLS)
			{
				mbWorkComplete = true;
				MarkDirtyDelayed();
				RequestImmediateNetworkUpdate();
			}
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
		return !mbWorkComplete;
	}

	/// <summary>
	/// An offer larger than the free capacity is refused whole rather than clipped: with 498 of 500
	/// stored, an offer of 5 is rejected.
	/// </summary>
	public bool DeliverPower(float amount)
	{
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

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	/// <summary>
	/// The field order here must match Read exactly.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		writer.Write(mnScanIndex);
		writer.Write(mnBlocksDestroyed);
		writer.Write(mbWorkComplete);
		writer.Write(mrCurrentPower);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		mnScanIndex = reader.ReadInt32();
		mnBlocksDestroyed = reader.ReadInt32();
		mbWorkComplete = reader.ReadBoolean();
		mrCurrentPower = reader.ReadSingle();
	}
}
