/*
 * A block entity that joins a manufacturing plant it touches, remembers the plant's coordinates,
 * and passes all power-consumer calls on to that plant. When placed, it looks at its six face
 * neighbours for a plant, reached either directly or through another module's plant. If it finds
 * none, or finds two different plants, it removes itself and drops itself as an item. When a
 * module is deleted, neighbouring modules run a breadth-first search through modules of the same
 * plant to confirm they still reach it; any that fail detach, tell their own neighbours to check,
 * and dig themselves out. Saved modules keep only the plant coordinates and resolve the plant
 * reference later in the low-frequency update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ManufacturingPlantModule : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// These values are the mValue codes that SpawnGameObject maps to models, e.g. 30 selects the
	/// Extruder object; any other value keeps the LaserReciever type passed to the base
	/// constructor.
	/// </summary>
	public const ushort Printer = 10;

	public const ushort Compressor = 20;

	public const ushort Extruder = 30;

	public const ushort ChipEtcher = 40;

	public const ushort HydrojetCutter = 50;

	public const ushort RoboticWelder = 60;

	public const ushort Incubator = 70;

	public const ushort AssemblyStation = 80;

	/// <summary>
	/// Stays null until a plant is found and after a detach; while it is null the power methods
	/// return 0 or false.
	/// </summary>
	public ManufacturingPlant mPlant;

	/// <summary>
	/// The plant coordinates are the only state written to disk; FetchPlant uses them after loading
	/// to find mPlant again.
	/// </summary>
	public long mnPlantX;

	public long mnPlantY;

	public long mnPlantZ;

	public ManufacturingPlantModule(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.ManufacturingPlantModule, SpawnableObjectEnum.LaserReciever, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		// Low-frequency updates are what let a loaded module, whose mPlant starts null, resolve
		// its plant.
		mbNeedsLowFrequencyUpdate = true;
		// Loaded modules skip the neighbour search because their plant link comes from Read and
		// FetchPlant instead.
		if (!loadFromDisk)
		{
			if (!CheckNeighbourPlants())
			{
				// Returns before RegisterModule, so the plant never learns of a module that could
				// not attach.
				DigSelf();
				return;
			}
			// CheckNeighbourPlants has just set mPlant, so registration uses the plant that was
			// found.
			mPlant.RegisterModule(mValue);
			MarkDirtyDelayed();
			Debug.Log("Found plant at: [" + (mnPlantX - WorldScript.mDefaultOffset) + ", " + (mnPlantY - WorldScript.mDefaultOffset) + ", " + (mnPlantZ - WorldScript.mDefaultOffset) + "]");
		}
	}

	public override void SpawnGameObject()
	{
		switch (mValue)
		{
		case 10:
			mObjectType = SpawnableObjectEnum.Printer;
			break;
		case 20:
			mObjectType = SpawnableObjectEnum.Compressor;
			break;
		case 30:
			mObjectType = SpawnableObjectEnum.Extruder;
			break;
		case 40:
			mObjectType = SpawnableObjectEnum.ChipEtcher;
			break;
		case 50:
			mObjectType = SpawnableObjectEnum.HydrojetCutter;
			break;
		case 60:
			mObjectType = SpawnableObjectEnum.RoboticWelder;
			break;
		case 70:
			mObjectType = SpawnableObjectEnum.Incubator;
			break;
		case 80:
			mObjectType = SpawnableObjectEnum.AssemblyStation;
			break;
		}
		base.SpawnGameObject();
	}

	/// <summary>
	/// Checks the faces in the order +x, -x, +y, -y, +z, -z and fails as soon as two neighbours
	/// give different plants; e.g. plant A at +x and a module of plant B at -y returns false. A
	/// neighbour that gives null, such as an empty cell, an ungenerated segment or an unattached
	/// module, is ignored. On success it copies both the reference and the coordinates.
	/// </summary>
	public bool CheckNeighbourPlants()
	{
		ManufacturingPlant manufacturingPlant = null;
		ManufacturingPlant manufacturingPlant2 = null;
		manufacturingPlant = CheckForPlant(mnX + 1, mnY, mnZ);
		if (manufacturingPlant != null)
		{
			manufacturingPlant2 = manufacturingPlant;
		}
		manufacturingPlant = CheckForPlant(mnX - 1, mnY, mnZ);
		if (manufacturingPlant != null)
		{
			if (manufacturingPlant2 != null && manufacturingPlant2 != manufacturingPlant)
			{
				return false;
			}
			manufacturingPlant2 = manufacturingPlant;
		}
		manufacturingPlant = CheckForPlant(mnX, mnY + 1, mnZ);
		if (manufacturingPlant != null)
		{
			if (manufacturingPlant2 != null && manufacturingPlant2 != manufacturingPlant)
			{
				return false;
			}
			manufacturingPlant2 = manufacturingPlant;
		}
		manufacturingPlant = CheckForPlant(mnX, mnY - 1, mnZ);
		if (manufacturingPlant != null)
		{
			if (manufacturingPlant2 != null && manufacturingPlant2 != manufacturingPlant)
			{
				return false;
			}
			manufacturingPlant2 = manufacturingPlant;
		}
		manufacturingPlant = CheckForPlant(mnX, mnY, mnZ + 1);
		if (manufacturingPlant != null)
		{
			if (manufacturingPlant2 != null && manufacturingPlant2 != manufacturingPlant)
			{
				return false;
			}
			manufacturingPlant2 = manufacturingPlant;
		}
		manufacturingPlant = CheckForPlant(mnX, mnY, mnZ - 1);
		if (manufacturingPlant != null)
		{
			if (manufacturingPlant2 != null && manufacturingPlant2 != manufacturingPlant)
			{
				return false;
			}
			manufacturingPlant2 = manufacturingPlant;
		}
		if (manufacturingPlant2 != null)
		{
			mPlant = manufacturingPlant2;
			mnPlantX = manufacturingPlant2.mnX;
			mnPlantY = manufacturingPlant2.mnY;
			mnPlantZ = manufacturingPlant2.mnZ;
		}
		return manufacturingPlant2 != null;
	}

	/// <summary>
	/// Needs a segment that exists and has finished generation; a plant cube gives its own entity,
	/// while a module cube gives that module's mPlant, which may be null.
	/// </summary>
	public ManufacturingPlant CheckForPlant(long x, long y, long z)
	{
		Segment segment = WorldScript.instance.GetSegment(x, y, z);
		if (segment != null && segment.mbInitialGenerationComplete)
		{
			switch (segment.GetCube(x, y, z))
			{
			case eCubeTypes.ManufacturingPlant:
				return segment.FetchEntity(eSegmentEntity.ManufacturingPlant, x, y, z) as ManufacturingPlant;
			case eCubeTypes.ManufacturingPlantModule:
				return (segment.FetchEntity(eSegmentEntity.ManufacturingPlantModule, x, y, z) as ManufacturingPlantModule).mPlant;
			}
		}
		return null;
	}

	/// <summary>
	/// Clears mPlant, replaces the cube through BuildFromEntity with type 1 and value 0, and drops
	/// one item of this cube and value only when a local player exists.
	/// </summary>
	public void DigSelf()
	{
		mPlant = null;
		WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, 1, 0);
		if (WorldScript.mLocalPlayer != null)
		{
			ItemCubeStack crateItem = ItemManager.SpawnCubeStack(mCube, mValue, 1);
			ItemManager.instance.DropItem(crateItem, mnX, mnY, mnZ, Vector3.up * 0.25f);
		}
		Debug.Log("Removing disconnected module " + mValue);
	}

	/// <summary>
	/// Only an attached module notifies anyone, so deleting an unattached module triggers no
	/// checks.
	/// </summary>
	public override void OnDelete()
	{
		if (mPlant != null)
		{
			// A local copy is kept because mPlant is cleared first; with it null, neighbours'
			// searches will not queue this module as part of the plant.
			ManufacturingPlant manufacturingPlant = mPlant;
			mPlant = null;
			NeighboursChanged();
			manufacturingPlant.RetraceModules();
		}
	}

	private void NeighboursChanged()
	{
		NeighbourChanged(mnX + 1, mnY, mnZ);
		NeighbourChanged(mnX - 1, mnY, mnZ);
		NeighbourChanged(mnX, mnY + 1, mnZ);
		NeighbourChanged(mnX, mnY - 1, mnZ);
		NeighbourChanged(mnX, mnY, mnZ + 1);
		NeighbourChanged(mnX, mnY, mnZ - 1);
	}

	private void NeighbourChanged(long x, long y, long z)
	{
		Segment segment = WorldScript.instance.GetSegment(x, y, z);
		if (segment != null && segment.mbInitialGenerationComplete && segment.GetCube(x, y, z) == eCubeTypes.ManufacturingPlantModule)
		{
			(segment.FetchEntity(eSegmentEntity.ManufacturingPlantModule, x, y, z) as ManufacturingPlantModule)?.PlantConfigurationChanged();
		}
	}

	/// <summary>
	/// Only attached modules check, and a failing module clears mPlant before it cascades. When
	/// neighbours call back into it, the null check returns at once, which ends the recursion.
	/// </summary>
	public void PlantConfigurationChanged()
	{
		Debug.Log("Plant configuration changed");
		if (mPlant != null && !CheckConnection())
		{
			mPlant = null;
			CheckNeighbourConnections();
			DigSelf();
		}
	}

	/// <summary>
	/// A breadth-first search from this module through modules with the same mPlant that stops at
	/// the first plant reached. E.g. in the chain plant-A-B-C with B deleted, C finds B with a null
	/// mPlant and skips it, its queue empties, and it returns false. Reaching a different plant
	/// first also counts as failure.
	/// </summary>
	private bool CheckConnection()
	{
		List<ManufacturingPlantModule> list = new List<ManufacturingPlantModule>();
		Queue<ManufacturingPlantModule> queue = new Queue<ManufacturingPlantModule>();
		list.Add(this);
		ManufacturingPlant manufacturingPlant = null;
		manufacturingPlant = QueueNeighbours(list, queue, mnX, mnY, mnZ);
		// The search ends when a plant is found or when no more same-plant modules remain to
		// visit.
		while (queue.Count > 0 && manufacturingPlant == null)
		{
			ManufacturingPlantModule manufacturingPlantModule = queue.Dequeue();
			list.Add(manufacturingPlantModule);
			manufacturingPlant = QueueNeighbours(list, queue, manufacturingPlantModule.mnX, manufacturingPlantModule.mnY, manufacturingPlantModule.mnZ);
		}
		return manufacturingPlant != null && manufacturingPlant == mPlant;
	}

	/// <summary>
	/// Returns the first plant found among the six faces in fixed order; once it returns, the
	/// remaining faces of that cell are not queued.
	/// </summary>
	private ManufacturingPlant QueueNeighbours(List<ManufacturingPlantModule> visitedModules, Queue<ManufacturingPlantModule> queuedModules, long x, long y, long z)
	{
		ManufacturingPlant manufacturingPlant = QueueBlock(visitedModules, queuedModules, x + 1, y, z);
		if (manufacturingPlant != null)
		{
			return manufacturingPlant;
		}
		manufacturingPlant = QueueBlock(visitedModules, queuedModules, x - 1, y, z);
		if (manufacturingPlant != null)
		{
			return manufacturingPlant;
		}
		manufacturingPlant = QueueBlock(visitedModules, queuedModules, x, y + 1, z);
		if (manufacturingPlant != null)
		{
			return manufacturingPlant;
		}
		manufacturingPlant = QueueBlock(visitedModules, queuedModules, x, y - 1, z);
		if (manufacturingPlant != null)
		{
			return manufacturingPlant;
		}
		manufacturingPlant = QueueBlock(visitedModules, queuedModules, x, y, z + 1);
		if (manufacturingPlant != null)
		{
			return manufacturingPlant;
		}
		manufacturingPlant = QueueBlock(visitedModules, queuedModules, x, y, z - 1);
		if (manufacturingPlant != null)
		{
			return manufacturingPlant;
		}
		return null;
	}

	/// <summary>
	/// A plant cube is returned at once, whichever plant it is. A module already visited or queued
	/// is skipped. A module of the same plant is queued, one of a different non-null plant gives
	/// that plant, and an unattached module is ignored.
	/// </summary>
	private ManufacturingPlant QueueBlock(List<ManufacturingPlantModule> visitedModules, Queue<ManufacturingPlantModule> queuedModules, long x, long y, long z)
	{
		Segment segment = WorldScript.instance.GetSegment(x, y, z);
		if (segment != null && segment.mbInitialGenerationComplete)
		{
			switch (segment.GetCube(x, y, z))
			{
			case eCubeTypes.ManufacturingPlant:
				return segment.FetchEntity(eSegmentEntity.ManufacturingPlant, x, y, z) as ManufacturingPlant;
			case eCubeTypes.ManufacturingPlantModule:
			{
				ManufacturingPlantModule manufacturingPlantModule = segment.FetchEntity(eSegmentEntity.ManufacturingPlantModule, x, y, z) as ManufacturingPlantModule;
				if (manufacturingPlantModule != null && !visitedModules.Contains(manufacturingPlantModule) && !queuedModules.Contains(manufacturingPlantModule))
				{
					if (manufacturingPlantModule.mPlant == mPlant)
					{
						queuedModules.Enqueue(manufacturingPlantModule);
					}
					else if (manufacturingPlantModule.mPlant != null)
					{
						return manufacturingPlantModule.mPlant;
					}
				}
				break;
			}
			}
		}
		return null;
	}

	/// <summary>
	/// Each adjacent module re-runs PlantConfigurationChanged, so a detach spreads through the
	/// whole cut-off group one module at a time.
	/// </summary>
	public void CheckNeighbourConnections()
	{
		ManufacturingPlantModule manufacturingPlantModule = CheckForModule(mnX + 1, mnY, mnZ);
		if (manufacturingPlantModule != null)
		{
			manufacturingPlantModule.PlantConfigurationChanged();
		}
		manufacturingPlantModule = CheckForModule(mnX - 1, mnY, mnZ);
		if (manufacturingPlantModule != null)
		{
			manufacturingPlantModule.PlantConfigurationChanged();
		}
		manufacturingPlantModule = CheckForModule(mnX, mnY + 1, mnZ);
		if (manufacturingPlantModule != null)
		{
			manufacturingPlantModule.PlantConfigurationChanged();
		}
		manufacturingPlantModule = CheckForModule(mnX, mnY - 1, mnZ);
		if (manufacturingPlantModule != null)
		{
			manufacturingPlantModule.PlantConfigurationChanged();
		}
		manufacturingPlantModule = CheckForModule(mnX, mnY, mnZ + 1);
		if (manufacturingPlantModule != null)
		{
			manufacturingPlantModule.PlantConfigurationChanged();
		}
		manufacturingPlantModule = CheckForModule(mnX, mnY, mnZ - 1);
		if (manufacturingPlantModule != null)
		{
			manufacturingPlantModule.PlantConfigurationChanged();
		}
	}

	public ManufacturingPlantModule CheckForModule(long x, long y, long z)
	{
		Segment segment = WorldScript.instance.GetSegment(x, y, z);
		if (segment != null && segment.mbInitialGenerationComplete)
		{
			switch (segment.GetCube(x, y, z))
			{
			case eCubeTypes.ManufacturingPlantModule:
				return segment.FetchEntity(eSegmentEntity.ManufacturingPlantModule, x, y, z) as ManufacturingPlantModule;
			}
		}
		return null;
	}

	/// <summary>
	/// While mPlant is null this retries every low-frequency update, because the plant segment may
	/// not be loaded yet.
	/// </summary>
	public override void LowFrequencyUpdate()
	{
		if (mPlant == null)
		{
			FetchPlant();
		}
	}

	/// <summary>
	/// Waits while the segment is missing or still generating. If the saved coordinates no longer
	/// hold a plant cube, the module removes itself. If the cube is present but its entity is not
	/// found, mPlant stays null and the next update tries again.
	/// </summary>
	public void FetchPlant()
	{
		Segment segment = WorldScript.instance.GetSegment(mnPlantX, mnPlantY, mnPlantZ);
		if (segment != null && segment.mbInitialGenerationComplete)
		{
			Debug.Log("Target segment exists");
			ushort cube = segment.GetCube(mnPlantX, mnPlantY, mnPlantZ);
			if (cube == eCubeTypes.ManufacturingPlant)
			{
				Debug.Log("plant block found");
				mPlant = segment.FetchEntity(eSegmentEntity.ManufacturingPlant, mnPlantX, mnPlantY, mnPlantZ) as ManufacturingPlant;
				if (!(mPlant == null))
				{
					Debug.Log("Previously saved plant found");
				}
			}
			else
			{
				DigSelf();
			}
		}
	}

	/// <summary>
	/// Reads three longs in the same order Write stores them, so the order must stay matched;
	/// entityVersion is not used.
	/// </summary>
	public override void Read(BinaryReader reader, int entityVersion)
	{
		mnPlantX = reader.ReadInt64();
		mnPlantY = reader.ReadInt64();
		mnPlantZ = reader.ReadInt64();
	}

	public override void Write(BinaryWriter writer)
	{
		writer.Write(mnPlantX);
		writer.Write(mnPlantY);
		writer.Write(mnPlantZ);
	}

	/// <summary>
	/// Always saving keeps the plant coordinates, because nothing else links a reloaded module to
	/// its plant.
	/// </summary>
	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// Each power method passes the call to the plant, so the plant serves as the single power
	/// store for all its modules; a detached module reports zero capacity and refuses power.
	/// </summary>
	public float GetRemainingPowerCapacity()
	{
		if (mPlant == null)
		{
			return 0f;
		}
		return mPlant.GetRemainingPowerCapacity();
	}

	public float GetMaximumDeliveryRate()
	{
		if (mPlant == null)
		{
			return 0f;
		}
		return mPlant.GetMaximumDeliveryRate();
	}

	public float GetMaxPower()
	{
		if (mPlant == null)
		{
			return 0f;
		}
		return mPlant.GetMaxPower();
	}

	public bool DeliverPower(float amount)
	{
		if (mPlant == null)
		{
			return false;
		}
		return mPlant.DeliverPower(amount);
	}

	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		if (mPlant != null)
		{
			return mPlant.WantsPowerFromEntity(entity);
		}
		return false;
	}
}
