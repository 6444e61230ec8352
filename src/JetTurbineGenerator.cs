using System.IO;
using UnityEngine;

/// <summary>
/// Jet turbine generator (cube 524), built from a straight row of three placement blocks along X
/// or Z: an intake (eMachineBaseTypes.JetIntake) at one end and two housings (JetHousing). The
/// middle block is the centre: it burns fuel (high-calorie cubes) taken from adjacent hoppers,
/// BURN_TIME seconds each with the next one queued, spins up, and generates power that it offers
/// to its neighbours. The end blocks link to the centre.
/// </summary>
public class JetTurbineGenerator : GeneratorEntity
{
	public const ushort COMPONENT_VALUE = 0;
	public const ushort CENTER_VALUE = 1;
	public const float BURN_TIME = 120f;
	public const float MAX_RPM = 40f;
	public const float SPIN_UP_PER_SECOND = 2f;
	public const float MAX_PPS = 64f;

	public JetTurbineGenerator mLinkedCenter;
	public float mrRPM;
	public float mrBurnTime;
	public bool mbNextFuelQueued;
	public float mrCurrentPPS;

	int mnHopperSide;

	public JetTurbineGenerator(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.JetTurbineGenerator, SpawnableObjectEnum.Num, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mrMaxPower = 2000f;
		mrTransferRate = 100f;
		if (lValue == CENTER_VALUE)
			mLinkedCenter = this;
	}

	public override void SpawnGameObject()
	{
	}

	#region building

	public static void CheckHousing(WorldFrustrum frustrum, long x, long y, long z)
	{
		CheckForTurbine(frustrum, x, y, z);
	}

	public static void CheckIntake(WorldFrustrum frustrum, long x, long y, long z)
	{
		CheckForTurbine(frustrum, x, y, z);
	}

	static ushort GetPlacementValue(WorldFrustrum frustrum, long x, long y, long z)
	{
		Segment segment = frustrum.GetSegment(x, y, z);
		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
			return 0;
		if (segment.GetCube(x, y, z) != eCubeTypes.MachineBase)
			return 0;
		return segment.GetCubeData(x, y, z).mValue;
	}

	/// <summary>
	/// Tries every row of three through the placed block, along X and Z, with the intake at either
	/// end; the first complete one is built.
	/// </summary>
	static void CheckForTurbine(WorldFrustrum frustrum, long x, long y, long z)
	{
		for (int axis = 0; axis < 2; axis++)
		{
			int ax = axis == 0 ? 1 : 0;
			int az = axis == 1 ? 1 : 0;
			for (int start = -2; start <= 0; start++)
			{
				for (int dir = -1; dir <= 1; dir += 2)
				{
					// Cell i of the row is at start + i; dir picks which end holds the intake.
					bool complete = true;
					for (int i = 0; i < 3 && complete; i++)
					{
						int step = start + i;
						bool intakeCell = dir > 0 ? i == 0 : i == 2;
						ushort want = intakeCell ? eMachineBaseTypes.JetIntake : eMachineBaseTypes.JetHousing;
						complete = GetPlacementValue(frustrum, x + ax * step, y, z + az * step) == want;
					}
					if (!complete)
						continue;

					for (int i = 0; i < 3; i++)
					{
						int step = start + i;
						frustrum.Build(x + ax * step, y, z + az * step, eCubeTypes.JetTurbineGenerator, i == 1 ? CENTER_VALUE : COMPONENT_VALUE);
					}
					return;
				}
			}
		}
	}

	#endregion

	public override void LowFrequencyUpdate()
	{
		if (mValue != CENTER_VALUE)
		{
			if (mLinkedCenter == null)
				mLinkedCenter = FindCenter();
			UpdatePlayerDistanceInfo();
			return;
		}

		float dt = LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (WorldScript.mbIsServer)
		{
			if (!mbNextFuelQueued)
				mbNextFuelQueued = TakeFuel();
			if (mrBurnTime <= 0f && mbNextFuelQueued)
			{
				mrBurnTime = BURN_TIME;
				mbNextFuelQueued = false;
				MarkDirtyDelayed();
			}

			if (mrBurnTime > 0f)
			{
				mrBurnTime -= dt;
				mrRPM = Mathf.Min(MAX_RPM, mrRPM + SPIN_UP_PER_SECOND * dt);
			}
			else
			{
				mrRPM = Mathf.Max(0f, mrRPM - SPIN_UP_PER_SECOND * dt);
			}

			mrCurrentPPS = MAX_PPS * mrRPM / MAX_RPM;
			mrCurrentPower = Mathf.Min(mrMaxPower, mrCurrentPower + mrCurrentPPS * dt);
			base.LowFrequencyUpdate();
		}
		UpdatePlayerDistanceInfo();
	}

	JetTurbineGenerator FindCenter()
	{
		for (int i = 0; i < 4; i++)
		{
			long x = mnX + (i == 0 ? -1 : i == 1 ? 1 : 0);
			long z = mnZ + (i == 2 ? -1 : i == 3 ? 1 : 0);
			Segment segment = AttemptGetSegment(x, mnY, z);
			if (segment == null)
				continue;
			JetTurbineGenerator turbine = segment.FetchEntity(eSegmentEntity.JetTurbineGenerator, x, mnY, z) as JetTurbineGenerator;
			if (turbine != null && turbine.mValue == CENTER_VALUE)
				return turbine;
		}
		return null;
	}

	/// <summary>
	/// Takes one high-calorie cube from the hopper on the side looked at this update.
	/// </summary>
	bool TakeFuel()
	{
		mnHopperSide = (mnHopperSide + 1) % 6;
		long x = mnX + (mnHopperSide == 0 ? -1 : mnHopperSide == 1 ? 1 : 0);
		long y = mnY + (mnHopperSide == 2 ? -1 : mnHopperSide == 3 ? 1 : 0);
		long z = mnZ + (mnHopperSide == 4 ? -1 : mnHopperSide == 5 ? 1 : 0);
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null || segment.GetCube(x, y, z) != eCubeTypes.StorageHopper)
			return false;
		StorageHopper hopper = segment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
		if (hopper == null || hopper.mPermissions == StorageHopper.ePermissions.Locked || hopper.mPermissions == StorageHopper.ePermissions.AddOnly)
			return false;
		ushort cube, value;
		hopper.GetSpecificCube(StorageHopper.eRequestType.eHighCalorieOnly, out cube, out value);
		return cube != 0;
	}

	public override bool ShouldSave()
	{
		return mValue == CENTER_VALUE;
	}

	public override bool ShouldNetworkUpdate()
	{
		return mValue == CENTER_VALUE;
	}

	public override void Write(BinaryWriter writer)
	{
		writer.Write(mrBurnTime);
		writer.Write(mbNextFuelQueued);
		writer.Write(mrRPM);
		writer.Write(mrCurrentPower);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		mrBurnTime = reader.ReadSingle();
		mbNextFuelQueued = reader.ReadBoolean();
		mrRPM = reader.ReadSingle();
		mrCurrentPower = reader.ReadSingle();
		mrCurrentPPS = MAX_PPS * mrRPM / MAX_RPM;
	}
}
