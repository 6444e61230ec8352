/*
 * Merges two side conveyors into the one in front. In LowFrequencyUpdate it takes one cargo from
 * the side chosen by mbNextIsA, moves it to the forward conveyor, then flips the side. GetInput
 * and GetOutput find and validate the conveyors. UnityUpdate eases a dial toward the side that
 * will be served next. mValue selects the mode: 1 pays power for each transfer, and 0 runs for
 * free on every third update.
 */
using System;
using UnityEngine;

public class ZipperMerge : MachineEntity, PowerConsumerInterface
{
	private bool mbLinkedToGO;

	private Animation mAnimation;

	private bool mbForce5050;

	/// <summary>
	/// Picks the input side: true takes from +mRight, false from -mRight.
	/// </summary>
	private bool mbNextIsA;

	private Vector3 mRight;

	private Vector3 mForwards;

	private bool mbDoHandoffAnim;

	private GameObject Merger_Dial;

	private int mnLFUpdates;

	public float mrCurrentPower;

	public float mrMaxPower = 5f;

	public float mrMaxTransferRate = 100f;

	public ZipperMerge(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.Zipper_Merge, SpawnableObjectEnum.Zipper_Merge, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
		// The facing and right axes come from the block's rotation flags. They are later cast to
		// whole-block offsets.
		mForwards = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.forward;
		mForwards.Normalize();
		mRight = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.right;
		mRight.Normalize();
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
	}

	/// <summary>
	/// The frame that links the dial returns early, so the dial first moves on the next frame.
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
				Debug.LogError("ZipperMerge missing game object #0?");
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("ZipperMerge missing game object #0 (GO)?");
			}
			Merger_Dial = mWrapper.mGameObjectList[0].transform.Search("Merger_Dial").gameObject;
			mbLinkedToGO = true;
			return;
		}
		// The dial aims right or left, tilted slightly forward, and closes 15 times deltaTime of
		// the gap each frame.
		Vector3 lDialTarget = -mRight;
		if (mbNextIsA)
		{
			lDialTarget = -lDialTarget;
		}
		lDialTarget += mForwards * 0.1f;
		Merger_Dial.transform.forward += (lDialTarget - Merger_Dial.transform.forward) * Time.deltaTime * 15f;
	}

	public override void LowFrequencyUpdate()
	{
		mnLFUpdates++;
		float lrPowerCost = 2f * LowFrequencyThread.mrPreviousUpdateTimeStep;
		// In mode 1, a transfer needs the full cost of 2 per second of step stored. With a 1
		// second step that is 2, and the maximum of 5 covers two.
		if (mValue == 1 && mrCurrentPower < lrPowerCost)
		{
			return;
		}
		// In mode 0 no power is used, but only every third update can transfer.
		if (mValue == 0 && mnLFUpdates % 3 != 0)
		{
			return;
		}
		ConveyorEntity input = GetInput();
		if (input == null)
		{
			return;
		}
		ConveyorEntity output = GetOutput();
		if (!(output == null))
		{
			// A carried item and a carried cube are handled separately. Each handoff charges power
			// and switches sides, so one side is never served twice in a row.
			if (input.mCarriedItem != null)
			{
				output.AddItem(input.mCarriedItem);
				input.ClearConveyor();
				output.RequestImmediateNetworkUpdate();
				input.RequestImmediateNetworkUpdate();
				mbDoHandoffAnim = true;
				mrCurrentPower -= lrPowerCost;
				mbNextIsA = !mbNextIsA;
			}
			if (input.mCarriedCube != 0)
			{
				output.AddCube(input.mCarriedCube, input.mCarriedValue, 1f);
				input.ClearConveyor();
				output.RequestImmediateNetworkUpdate();
				input.RequestImmediateNetworkUpdate();
				mbDoHandoffAnim = true;
				mrCurrentPower -= lrPowerCost;
				mbNextIsA = !mbNextIsA;
			}
		}
	}

	/// <summary>
	/// Returns the block one step forward only if it is a conveyor that is ready and empty;
	/// otherwise null.
	/// </summary>
	private ConveyorEntity GetOutput()
	{
		long x = mnX;
		long y = mnY;
		long z = mnZ;
		x += (int)mForwards.x;
		y += (int)mForwards.y;
		z += (int)mForwards.z;
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null)
		{
			return null;
		}
		if (segment.GetCube(x, y, z) != eCubeTypes.Conveyor)
		{
			return null;
		}
		ConveyorEntity conveyorEntity = segment.FetchEntity(eSegmentEntity.Conveyor, x, y, z) as ConveyorEntity;
		if (conveyorEntity == null)
		{
			return null;
		}
		if (!conveyorEntity.IsConveyor())
		{
			return null;
		}
		if (!conveyorEntity.mbReadyToConvey)
		{
			return null;
		}
		if (conveyorEntity.IsCarryingCargo())
		{
			return null;
		}
		return conveyorEntity;
	}

	/// <summary>
	/// Looks one block to the chosen side for a conveyor that is carrying cargo and not yet ready.
	/// </summary>
	private ConveyorEntity GetInput()
	{
		long x = mnX;
		long y = mnY;
		long z = mnZ;
		if (mbNextIsA)
		{
			x += (int)mRight.x;
			y += (int)mRight.y;
			z += (int)mRight.z;
		}
		else
		{
			x -= (int)mRight.x;
			y -= (int)mRight.y;
			z -= (int)mRight.z;
		}
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null)
		{
			return null;
		}
		if (segment.GetCube(x, y, z) != eCubeTypes.Conveyor)
		{
			return null;
		}
		ConveyorEntity conveyorEntity = segment.FetchEntity(eSegmentEntity.Conveyor, x, y, z) as ConveyorEntity;
		if (conveyorEntity == null)
		{
			return null;
		}
		if (!conveyorEntity.IsConveyor())
		{
			return null;
		}
		if (conveyorEntity.mbReadyToConvey)
		{
			return null;
		}
		if (!conveyorEntity.IsCarryingCargo())
		{
			return null;
		}
		// Keeps it only if the conveyor faces the merger. A conveyor one block to -X facing +X
		// gives a dot product of 1 and is accepted; one facing +Z gives 0 and is rejected.
		Vector3 lhs = new Vector3(mnX - conveyorEntity.mnX, mnY - conveyorEntity.mnY, mnZ - conveyorEntity.mnZ);
		float lrAlignment = Vector3.Dot(lhs, conveyorEntity.mForwards);
		if (lrAlignment > 0.9f)
		{
			return conveyorEntity;
		}
		return null;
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
	/// Refuses the whole amount if it exceeds the room left under 5.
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
}
