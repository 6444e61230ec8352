/*
 * Keeps a power store of up to 1500, filled through the power consumer calls, tracks its facing
 * direction from the rotation flags, and saves its charge. The low-frequency update does nothing,
 * and the Unity update only records that a game object exists.
 */
using System;
using System.IO;
using UnityEngine;

public class ARTHERRechargeStation : MachineEntity, PowerConsumerInterface
{
	public bool Active;

	public float mrCurrentPower;
    public float mrNormalisedPower;
	public float mrPowerSpareCapacity;
    /// <summary>
    /// Unit vector the block faces, derived from the rotation flags in the constructor and again in
    /// OnUpdateRotation.
    /// </summary>
    public Vector3 mForwards;
	public float mrMaxPower = 1500.0f;

    private bool mbLinkedToGO;

	public ARTHERRechargeStation(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) : 
		base(eSegmentEntity.ARTHERRechargeStation, SpawnableObjectEnum.ARTHERRechargeStation, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		this.mbNeedsLowFrequencyUpdate = true;
		this.mbNeedsUnityUpdate = true;
        mForwards = SegmentCustomRenderer.GetRotationQuaternion(this.mFlags) * Vector3.forward;
        mForwards.Normalize();
	}

	public override void DropGameObject()
	{
		base.DropGameObject ();
        mbLinkedToGO = false;
	}

	public override void LowFrequencyUpdate ()
	{
	}
	
	public override void UnityUpdate()
	{
        if (this.mbLinkedToGO == false)
        {
            if (this.mWrapper == null || this.mWrapper.mbHasGameObject == false)
            {
                return;
            }


            this.mbLinkedToGO = true;
        }
	}
			



	public override void OnUpdateRotation(byte newFlags)
	{
		base.OnUpdateRotation(newFlags);
		this.mFlags = newFlags;

        mForwards = SegmentCustomRenderer.GetRotationQuaternion(this.mFlags) * Vector3.forward;
        mForwards.Normalize();
	}

	
	// PowerConsumerInterface
	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower - mrCurrentPower;
	}	
	
	public float GetMaximumDeliveryRate()
	{
		return 10f;
	}
	
	public float GetMaxPower()
	{
		return mrMaxPower;
	}
	
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return (true);
	}	

	/// <summary>
	/// Refuses any amount larger than the room left and adds nothing; an accepted delivery also
	/// calls MarkDirtyDelayed.
	/// </summary>
	public bool DeliverPower(float amount)
	{
		if(amount > GetRemainingPowerCapacity())
		{
			return false;
		}
		
		mrCurrentPower += amount;

		MarkDirtyDelayed();
		
		return true;
	}
	
	public override bool ShouldNetworkUpdate ()
	{
		return true;
	}
	
	public override bool ShouldSave ()
	{
		return true;
	}

	/// <summary>
	/// Layout is four floats: the charge, then three zeros; Read must consume the same four in the
	/// same order.
	/// </summary>
	public override void Write (BinaryWriter writer)
	{
		float dummy = 0;
		writer.Write (this.mrCurrentPower);

        writer.Write(dummy);
        writer.Write(dummy);
        writer.Write(dummy);
	}

	public override void Read (BinaryReader reader, int entityVersion)
	{
		this.mrCurrentPower = reader.ReadSingle();

        // The three padding floats are read and discarded so the reader ends after this entity's
        // data.
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
	}

	public override HoloMachineEntity CreateHolobaseEntity (Holobase holobase)
	{
		HolobaseEntityCreationParameters p = new HolobaseEntityCreationParameters (this);

		// The holobase shows this machine as the preview cube.
		p.AddVisualisation (holobase.mPreviewCube);

		HoloMachineEntity lEntity = holobase.CreateHolobaseEntity (p);
		
		return lEntity;
	}
}
