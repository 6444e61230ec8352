/*
 * Moves cargo one unit at a time. Each low-frequency update counts the carry timer down at a speed
 * set by the conveyor value. Once the timer reaches zero, the server tries AttemptDeliver into the
 * cell ahead along mForwards. An empty plain conveyor instead pulls from a hopper behind it with
 * AttemptCollect. AddCube and AddItem each clear the other form of cargo, and mbReadyToConvey
 * tracks whether any cargo is held. The lock timers, mynock timers and the per-minute throughput
 * window all run off the same update step. Write and Read send cargo, filter settings and the
 * conveyed count in a fixed order.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// Conveyor family (cube 513). A conveyor carries one cube or one item along mForwards: cargo
/// enters with mrCarryTimer at 1 and reaches the far end at 0, where it is handed to the conveyor,
/// hopper or smelter in front. An empty conveyor takes cargo from a hopper behind it, through its
/// filter: values 1 and 3 filter by request type, 12 by an exemplar item.
/// </summary>
public class ConveyorEntity : MachineEntity
{
	public const int FILTER_CONVEYOR = 1;
	public const int TRANSPORT_PIPE = 2;
	public const int TRANSPORT_PIPE_FILTER = 3;
	public const int BASIC_CONVEYOR = 11;
	public const int ADVANCED_FILTER = 12;
	public const int MOTORISED_CONVEYOR = 15;

	public Vector3 mForwards;
	public Vector3 mUp;

	/// <summary>
	/// Cube form of the cargo; 0 means no cube is carried.
	/// </summary>
	public ushort mCarriedCube;
	public ushort mCarriedValue;
	/// <summary>
	/// Item form of the cargo, used for anything that is not a single cube.
	/// </summary>
	public ItemBase mCarriedItem;

	/// <summary>
	/// True while the conveyor is empty and can take new cargo.
	/// </summary>
	public bool mbReadyToConvey = true;
	/// <summary>
	/// Recomputed at every delivery attempt once the timer is at 0: true while nothing ahead takes
	/// the cargo.
	/// </summary>
	public bool mbConveyorBlocked;
	public bool mbConveyorFrozen;
	public bool mbRecommendPlayerUnfreeze;
	public int mnCurrentPenaltyFactor;

	/// <summary>
	/// Starts at 1 on entry (or at the start value given to AddCube) and runs down to 0; delivery
	/// is tried only at 0.
	/// </summary>
	public float mrCarryTimer;
	/// <summary>
	/// While above zero the conveyor neither takes nor hands over cargo (robot arms and ports hold
	/// it); cargo already on it keeps moving.
	/// </summary>
	public float mrLockTimer;
	public float mrRobotLockTimer;

	/// <summary>
	/// Request filter, used only when the value is FILTER_CONVEYOR or TRANSPORT_PIPE_FILTER.
	/// </summary>
	public StorageHopper.eRequestType meRequestType = StorageHopper.eRequestType.eAny;
	/// <summary>
	/// Exemplar for ADVANCED_FILTER: an item ID when not -1, otherwise a cube type when not 0. With
	/// neither set, that filter takes nothing.
	/// </summary>
	public int ExemplarItemID = -1;
	public ushort ExemplarBlockID;
	public ushort ExemplarBlockValue;
	public string ExemplarString = "None";
	/// <summary>
	/// Passed to the hopper's remove calls to invert the exemplar match.
	/// </summary>
	public bool mbInvertExemplar;

	public float mrMynockCounter;
	public float mrMynockDebounce;
	public bool mbMynockNeeded;

	public int mConveyedItems;
	public int mnItemsThisMinute;
	/// <summary>
	/// mnItemsThisMinute counts deliveries in the current 60-unit window; when the window closes,
	/// the count is copied to mnItemsPerMinute and reset.
	/// </summary>
	public int mnItemsPerMinute;
	public int mnCarryNetworkDebt;
	float mrMinuteTimer;

	public ConveyorEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.Conveyor, GetObjectType(lValue), x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		SetDirections(flags);
	}

	static SpawnableObjectEnum GetObjectType(ushort value)
	{
		// Only these values map to a spawnable model; every other value, plain conveyors included,
		// gets Num, which SpawnGameObject treats as having no model.
		switch (value)
		{
			case 4: return SpawnableObjectEnum.Stamper_T1;
			case 5: return SpawnableObjectEnum.Extruder_T1;
			case 6: return SpawnableObjectEnum.Coiler_T1;
			case 8: return SpawnableObjectEnum.PipeExtruder_T1;
			default: return SpawnableObjectEnum.Num;
		}
	}

	void SetDirections(byte flags)
	{
		Quaternion rotation = SegmentCustomRenderer.GetRotationQuaternion(flags);
		// mForwards gives both the delivery cell ahead and the collection cell behind.
		mForwards = RoundToAxis(rotation * Vector3.forward);
		mUp = RoundToAxis(rotation * Vector3.up);
	}

	/// <summary>
	/// Rotations leave small float errors; neighbours are found by whole-cube offsets.
	/// </summary>
	public static Vector3 RoundToAxis(Vector3 direction)
	{
		return new Vector3(Mathf.Round(direction.x), Mathf.Round(direction.y), Mathf.Round(direction.z));
	}

	/// <summary>
	/// Plain conveyors have no model of their own (Num); only the plants built on the block do.
	/// </summary>
	public override void SpawnGameObject()
	{
		if (mObjectType != SpawnableObjectEnum.Num)
			base.SpawnGameObject();
	}

	public override void OnUpdateRotation(byte newFlags)
	{
		base.OnUpdateRotation(newFlags);
		SetDirections(newFlags);
	}

	/// <summary>
	/// Values 4 to 10 are processing plants built on the conveyor block, not plain conveyors.
	/// </summary>
	public bool IsConveyor()
	{
		return mValue < 4 || mValue > 10;
	}

	public bool IsCarryingCargo()
	{
		return mCarriedCube != 0 || mCarriedItem != null;
	}

	float GetCarrySpeed()
	{
		float speed = 1f;
		// Speed scales how fast mrCarryTimer falls, so crossing takes 1 / speed of update time: 1
		// by default, 2 for BASIC_CONVEYOR, 0.25 for transport pipes, 0.125 for
		// MOTORISED_CONVEYOR, each halved again with fast conveyors.
		if (mValue == BASIC_CONVEYOR)
			speed = 0.5f;
		else if (mValue == TRANSPORT_PIPE || mValue == TRANSPORT_PIPE_FILTER)
			speed = 4f;
		else if (mValue == MOTORISED_CONVEYOR)
			speed = 8f;
		if (DifficultySettings.mbFastConveyors)
			speed *= 2f;
		return speed;
	}

	#region cargo

	public void AddCube(ushort cube, ushort value, float startTimer)
	{
		// Overwrites any current cargo without checking mbReadyToConvey; AttemptDeliver checks
		// that flag on the receiver before calling.
		mCarriedCube = cube;
		mCarriedValue = value;
		mCarriedItem = null;
		mrCarryTimer = startTimer;
		mbReadyToConvey = false;
		MarkDirtyDelayed();
	}

	/// <summary>
	/// A single cube arrives as a cube, anything else as an item.
	/// </summary>
	public void AddItem(ItemBase item)
	{
		if (item == null)
			return;
		ItemCubeStack stack = item as ItemCubeStack;
		// A stack of exactly one becomes cube cargo with the timer at 1. A larger stack stays one
		// item, so the whole stack travels together.
		if (stack != null && stack.mnAmount == 1)
		{
			AddCube(stack.mCubeType, stack.mCubeValue, 1f);
			return;
		}
		mCarriedItem = item;
		mCarriedCube = 0;
		mCarriedValue = 0;
		mrCarryTimer = 1f;
		mbReadyToConvey = false;
		MarkDirtyDelayed();
	}

	public void RemoveCube()
	{
		ClearConveyor();
	}

	public void ClearConveyor()
	{
		mCarriedCube = 0;
		mCarriedValue = 0;
		mCarriedItem = null;
		mrCarryTimer = 0f;
		mbReadyToConvey = true;
		MarkDirtyDelayed();
	}

	ItemBase GetCargoAsItem()
	{
		if (mCarriedItem != null)
			return mCarriedItem;
		// Cube cargo is wrapped in a new one-cube stack for receivers that take items.
		return ItemManager.SpawnCubeStack(mCarriedCube, mCarriedValue, 1);
	}

	#endregion

	#region filter

	public void SwitchRequestType()
	{
		// Steps to the next request type and wraps back to 0 when the count reaches eNum.
		meRequestType = (StorageHopper.eRequestType)(((int)meRequestType + 1) % (int)StorageHopper.eRequestType.eNum);
		MarkDirtyDelayed();
		RequestImmediateNetworkUpdate();
	}

	public void SetExemplar(ItemBase exemplar)
	{
		ItemCubeStack stack = exemplar as ItemCubeStack;
		if (stack != null)
		{
			ExemplarItemID = -1;
			ExemplarBlockID = stack.mCubeType;
			ExemplarBlockValue = stack.mCubeValue;
			ExemplarString = TerrainData.GetNameForValue(stack.mCubeType, stack.mCubeValue);
		}
		else
		{
			ExemplarItemID = exemplar.mnItemID;
			ExemplarBlockID = 0;
			ExemplarBlockValue = 0;
			ExemplarString = ItemManager.GetItemName(exemplar);
		}
		MarkDirtyDelayed();
		RequestImmediateNetworkUpdate();
	}

	/// <summary>
	/// Takes one unit out of the hopper through this conveyor's filter.
	/// </summary>
	ItemBase TakeFromHopper(StorageHopper hopper)
	{
		if (mValue == ADVANCED_FILTER)
		{
			if (ExemplarItemID != -1)
				return hopper.RemoveSingleSpecificItemByID(ExemplarItemID, mbInvertExemplar);
			if (ExemplarBlockID != 0)
				return hopper.RemoveSingleSpecificCubeStack(ItemManager.SpawnCubeStack(ExemplarBlockID, ExemplarBlockValue, 1), mbInvertExemplar);
			return null;
		}

		StorageHopper.eRequestType request = StorageHopper.eRequestType.eAny;
		if (mValue == FILTER_CONVEYOR || mValue == TRANSPORT_PIPE_FILTER)
			request = meRequestType;

		ushort cube, value;
		// When GetSpecificCube reports cube 0, a single matching item is taken from the hopper
		// instead.
		hopper.GetSpecificCube(request, out cube, out value);
		if (cube != 0)
			return ItemManager.SpawnCubeStack(cube, value, 1);
		return hopper.RemoveSingleSpecificItem(request);
	}

	#endregion

	public override void LowFrequencyUpdate()
	{
		float dt = LowFrequencyThread.mrPreviousUpdateTimeStep;

		// The lock timers are clamped at 0, so the later <= 0 tests hold as soon as a lock runs
		// out.
		if (mrLockTimer > 0f)
			mrLockTimer = Mathf.Max(0f, mrLockTimer - dt);
		if (mrRobotLockTimer > 0f)
			mrRobotLockTimer = Mathf.Max(0f, mrRobotLockTimer - dt);
		if (mrMynockDebounce > 0f)
			mrMynockDebounce -= dt;
		if (mrMynockCounter > 0f)
		{
			mrMynockCounter -= dt;
			// Once the infestation ends the conveyor is left alone for a while.
			if (mrMynockCounter <= 0f)
				mrMynockDebounce = 60f;
		}

		mrMinuteTimer += dt;
		// Subtracting 60 rather than zeroing keeps the leftover, so a total of 61 carries 1 into
		// the next window.
		if (mrMinuteTimer >= 60f)
		{
			mrMinuteTimer -= 60f;
			mnItemsPerMinute = mnItemsThisMinute;
			mnItemsThisMinute = 0;
		}

		if (IsCarryingCargo())
		{
			// The update that brings the timer to 0 does not also deliver; delivery is first tried
			// on the next update.
			if (mrCarryTimer > 0f)
				mrCarryTimer = Mathf.Max(0f, mrCarryTimer - dt * GetCarrySpeed());
			else if (WorldScript.mbIsServer && mrLockTimer <= 0f)
				mbConveyorBlocked = !AttemptDeliver();
		}
		else if (WorldScript.mbIsServer && mrLockTimer <= 0f && mrRobotLockTimer <= 0f && IsConveyor())
		{
			AttemptCollect();
		}

		UpdatePlayerDistanceInfo();
	}

	/// <summary>
	/// Hands the cargo to what stands in front; false if nothing there takes it.
	/// </summary>
	bool AttemptDeliver()
	{
		long x = mnX + (long)mForwards.x;
		long y = mnY + (long)mForwards.y;
		long z = mnZ + (long)mForwards.z;
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null)
			return false;

		bool delivered = false;
		ushort cube = segment.GetCube(x, y, z);
		if (cube == eCubeTypes.Conveyor)
		{
			ConveyorEntity next = segment.FetchEntity(eSegmentEntity.Conveyor, x, y, z) as ConveyorEntity;
			// The receiver must be empty and unlocked; a full or locked conveyor ahead leaves the
			// cargo here.
			if (next != null && next.mbReadyToConvey && next.mrLockTimer <= 0f && next.mrRobotLockTimer <= 0f)
			{
				// Item cargo goes through AddItem, so a one-unit stack becomes cube cargo on the
				// next conveyor.
				if (mCarriedItem != null)
					next.AddItem(mCarriedItem);
				else
					next.AddCube(mCarriedCube, mCarriedValue, 1f);
				next.RequestImmediateNetworkUpdate();
				delivered = true;
			}
		}
		else if (cube == eCubeTypes.StorageHopper)
		{
			StorageHopper hopper = segment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
			// Locked and RemoveOnly hoppers refuse input; otherwise the hopper's AddItem result
			// decides success.
			if (hopper != null && hopper.mPermissions != StorageHopper.ePermissions.Locked && hopper.mPermissions != StorageHopper.ePermissions.RemoveOnly)
				delivered = hopper.AddItem(GetCargoAsItem());
		}
		else if (cube == eCubeTypes.OreSmelter)
		{
			OreSmelter smelter = segment.FetchEntity(eSegmentEntity.OreSmelter, x, y, z) as OreSmelter;
			ItemCubeStack stack = mCarriedItem as ItemCubeStack;
			// Cube cargo offers one ore and a stack item offers its whole amount. Any other item
			// is not delivered to a smelter.
			if (smelter != null && mCarriedCube != 0)
				delivered = smelter.AcceptOre(mCarriedCube, 1);
			else if (smelter != null && stack != null)
				delivered = smelter.AcceptOre(stack.mCubeType, stack.mnAmount);
		}

		if (delivered)
		{
			mConveyedItems++;
			mnItemsThisMinute++;
			// Cargo is cleared only after a successful handover, so it stays on this conveyor when
			// nothing takes it.
			ClearConveyor();
			RequestImmediateNetworkUpdate();
		}
		return delivered;
	}

	void AttemptCollect()
	{
		// The cell behind is the opposite of the delivery direction.
		long x = mnX - (long)mForwards.x;
		long y = mnY - (long)mForwards.y;
		long z = mnZ - (long)mForwards.z;
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null || segment.GetCube(x, y, z) != eCubeTypes.StorageHopper)
			return;

		StorageHopper hopper = segment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
		if (hopper == null || hopper.mnStorageUsed == 0)
			return;
		// Locked and AddOnly hoppers cannot be drawn from.
		if (hopper.mPermissions == StorageHopper.ePermissions.Locked || hopper.mPermissions == StorageHopper.ePermissions.AddOnly)
			return;

		ItemBase item = TakeFromHopper(hopper);
		if (item != null)
		{
			AddItem(item);
			RequestImmediateNetworkUpdate();
		}
	}

	#region save and network

	public override bool ShouldSave()
	{
		return true;
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public override int GetVersion()
	{
		return 0;
	}

	public override void Write(BinaryWriter writer)
	{
		writer.Write(mCarriedCube);
		writer.Write(mCarriedValue);
		writer.Write(mrCarryTimer);
		ItemFile.SerialiseItem(mCarriedItem, writer);
		writer.Write((int)meRequestType);
		writer.Write(ExemplarItemID);
		writer.Write(ExemplarBlockID);
		writer.Write(ExemplarBlockValue);
		writer.Write(mbInvertExemplar);
		writer.Write(mConveyedItems);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		mCarriedCube = reader.ReadUInt16();
		mCarriedValue = reader.ReadUInt16();
		mrCarryTimer = reader.ReadSingle();
		mCarriedItem = ItemFile.DeserialiseItem(reader);
		meRequestType = (StorageHopper.eRequestType)reader.ReadInt32();
		ExemplarItemID = reader.ReadInt32();
		ExemplarBlockID = reader.ReadUInt16();
		ExemplarBlockValue = reader.ReadUInt16();
		mbInvertExemplar = reader.ReadBoolean();
		mConveyedItems = reader.ReadInt32();
		// The ready flag is not saved; it is derived from whether any cargo was read.
		mbReadyToConvey = !IsCarryingCargo();

		// ExemplarString is rebuilt from the stored IDs; with no exemplar set, it keeps its
		// current value.
		if (ExemplarItemID != -1)
			ExemplarString = ItemManager.GetItemName(ExemplarItemID);
		else if (ExemplarBlockID != 0)
			ExemplarString = TerrainData.GetNameForValue(ExemplarBlockID, ExemplarBlockValue);
	}

	#endregion
}
