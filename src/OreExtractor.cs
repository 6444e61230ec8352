using System.IO;
using UnityEngine;

/// <summary>
/// Ore extractor (cube 503). It finds an ore cube beside it and, with power, wears it down one
/// unit of the cube's value per cycle, storing the ore; the exhausted cube is removed and the
/// search starts again. Stored ore leaves through an adjacent hopper (StorageHopper pulls it) or
/// the player (ExtractorMachineWindow.DropStoredOre).
/// </summary>
public class OreExtractor : MachineEntity, PowerConsumerInterface
{
	public enum eState
	{
		eSearchingForOre,
		eMining,
		eOutOfPower,
		eOutOfStorage,
		eDrillStuck,
	}

	public const float EXTRACTION_TIME = 30f;
	public const int MAX_STORED_ORE = 100;
	public const int MAX_CUTTER_DURABILITY = 10000;
	/// <summary>
	/// The hardest ore the standard cutter head digs.
	/// </summary>
	public const float CUTTER_HARDNESS = 250f;

	public eState meState = eState.eSearchingForOre;
	public ushort mnOreType;
	public int mnStoredOre;
	long mnOreX, mnOreY, mnOreZ;

	public int mnDrillRate = 1;
	public int mnCutterDurability = MAX_CUTTER_DURABILITY;
	public float mrEfficiency = 1f;
	public float mrTimeUntilNextOre = EXTRACTION_TIME;

	public float mrCurrentPower;
	public float mrMaxPower = 500f;
	public float mrPowerUsage = 1f;
	public float mrAveragePPS;
	public float mrWorkTime;
	public float mrIdleTime;

	int mnSearchSide;

	public OreExtractor(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.OreExtractor, SpawnableObjectEnum.Num, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
	}

	/// <summary>
	/// Drawn from its cube, with no model of its own.
	/// </summary>
	public override void SpawnGameObject()
	{
	}

	public string GetCutterHeadName()
	{
		return "Standard Cutter Head";
	}

	public string GetDrillMotorName()
	{
		return "Basic Drill Motor";
	}

	public override void LowFrequencyUpdate()
	{
		float dt = LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (WorldScript.mbIsServer)
		{
			eState oldState = meState;
			float powerBefore = mrCurrentPower;
			if (mnOreType == 0)
				SearchForOre();
			else
				UpdateMining(dt);
			if (dt > 0)
				mrAveragePPS += ((powerBefore - mrCurrentPower) / dt - mrAveragePPS) * 0.1f;
			if (oldState != meState)
				RequestImmediateNetworkUpdate();
		}
		UpdatePlayerDistanceInfo();
	}

	/// <summary>
	/// Checks one side per update for an ore cube.
	/// </summary>
	void SearchForOre()
	{
		meState = eState.eSearchingForOre;
		mrIdleTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
		mnSearchSide = (mnSearchSide + 1) % 6;
		long x = mnX, y = mnY, z = mnZ;
		switch (mnSearchSide)
		{
			case 0: y--; break;
			case 1: x--; break;
			case 2: x++; break;
			case 3: z--; break;
			case 4: z++; break;
			default: y++; break;
		}
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null)
			return;
		ushort cube = segment.GetCube(x, y, z);
		if (!CubeHelper.IsOre(cube))
			return;

		mnOreType = cube;
		mnOreX = x;
		mnOreY = y;
		mnOreZ = z;
		mrTimeUntilNextOre = EXTRACTION_TIME / mnDrillRate;
		MarkDirtyDelayed();
	}

	void UpdateMining(float dt)
	{
		Segment segment = AttemptGetSegment(mnOreX, mnOreY, mnOreZ);
		if (segment == null)
			return;
		if (segment.GetCube(mnOreX, mnOreY, mnOreZ) != mnOreType)
		{
			// The ore was used up or dug away; its type stays while stored ore of it waits to leave.
			if (mnStoredOre == 0)
				mnOreType = 0;
			return;
		}
		if (TerrainData.GetHardness(mnOreType, 0) > CUTTER_HARDNESS || mnCutterDurability <= 0)
		{
			meState = eState.eDrillStuck;
			mrIdleTime += dt;
			return;
		}
		if (mnStoredOre >= MAX_STORED_ORE)
		{
			meState = eState.eOutOfStorage;
			mrIdleTime += dt;
			return;
		}
		float need = mrPowerUsage * DifficultySettings.mrResourcesFactor * dt;
		if (mrCurrentPower < need)
		{
			meState = eState.eOutOfPower;
			mrIdleTime += dt;
			return;
		}

		meState = eState.eMining;
		mrCurrentPower -= need;
		mrWorkTime += dt;
		mrTimeUntilNextOre -= dt;
		if (mrTimeUntilNextOre > 0f)
			return;

		mrTimeUntilNextOre = EXTRACTION_TIME / mnDrillRate;
		mnStoredOre++;
		mnCutterDurability--;

		int x = (int)(mnOreX & 15), y = (int)(mnOreY & 15), z = (int)(mnOreZ & 15);
		ushort value = segment.GetCubeData(mnOreX, mnOreY, mnOreZ).mValue;
		if (value > 1)
		{
			segment.SetCubeValueNoChecking(x, y, z, (ushort)(value - 1));
			segment.RequestSave();
		}
		else
		{
			// The last unit: the cube is gone and the extractor looks for more once its ore has left.
			WorldScript.instance.BuildFromEntity(segment, mnOreX, mnOreY, mnOreZ, eCubeTypes.Air, 0);
		}
		MarkDirtyDelayed();
		RequestImmediateNetworkUpdate();
	}

	#region power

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
		MarkDirtyDelayed();
		return true;
	}

	#endregion

	#region save and network

	public override bool ShouldSave()
	{
		return true;
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public override void Write(BinaryWriter writer)
	{
		writer.Write((int)meState);
		writer.Write(mnOreType);
		writer.Write(mnOreX);
		writer.Write(mnOreY);
		writer.Write(mnOreZ);
		writer.Write(mnStoredOre);
		writer.Write(mnCutterDurability);
		writer.Write(mrTimeUntilNextOre);
		writer.Write(mrCurrentPower);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		meState = (eState)reader.ReadInt32();
		mnOreType = reader.ReadUInt16();
		mnOreX = reader.ReadInt64();
		mnOreY = reader.ReadInt64();
		mnOreZ = reader.ReadInt64();
		mnStoredOre = reader.ReadInt32();
		mnCutterDurability = reader.ReadInt32();
		mrTimeUntilNextOre = reader.ReadSingle();
		mrCurrentPower = reader.ReadSingle();
	}

	#endregion
}
