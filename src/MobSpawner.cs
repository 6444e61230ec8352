/*
 * Spawns mobs of mType on low-frequency updates, either once when mbRequestSpawn is set or as a
 * run of mnSpawnAmount started by SpawnMobs. Each update spawns at most one mob, at a random cell
 * one block above and near the spawner. Stored power is drained eight units per update whenever
 * that much is held.
 */
using UnityEngine;
using System;

public class MobSpawner : MachineEntity, PowerConsumerInterface
{
	public MobType mType = MobType.TD_Wasp_Heavy;
	public bool mbRequestSpawn = false;
	float mrSpawnDelay;
	public int mnSpawnAmount = 0;

	
	
	private bool mbLinkedToGO = false;
	private Animation mAnimation;
	private System.Random mRand;
	
	
	public MobSpawner( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk ):base( eSegmentEntity.MobSpawner, SpawnableObjectEnum.GeologicalSurveyor, x,y,z,cube,flags,lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
			
		mRand = new System.Random();
	}
	
	/// <summary>
	/// Only the amount is stored. lrRate plays no part in the spawn timing here.
	/// </summary>
	public void SpawnMobs( int lnAmount, float lrRate )
	{
		mnSpawnAmount = lnAmount; 
	}
	
	// Grr we need to force the link to game object to die, as we aren't releasing it just re-registering it.
	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
	}
	
	
	public override void UnityUpdate() // NOTE: Can't be called until SpawnGameObj has been called
	{		
		if(mbLinkedToGO == false)
		{
			if(mWrapper == null || !mWrapper.mbHasGameObject)
				return;
			
			if(mWrapper.mGameObjectList == null)
			{
				Debug.LogError("RA missing game object #0?");			
			}
			if(mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("RA missing game object #0 (GO)?");			
			}
			
			mAnimation = mWrapper.mGameObjectList[0].GetComponentInChildren<Animation>();
			
			mbLinkedToGO = true;
		}
	}
	
	
	public override void LowFrequencyUpdate()
	{
		// Spawning is held off while mrSpawnDelay is positive, counting down in seconds.
		if(mrSpawnDelay > 0)
		{
			mrSpawnDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			return;
		}
		
		// One mob spawns per update, so an amount of 3 gives three mobs over three updates. A
		// request made with an amount of 0 drives mnSpawnAmount to -1, which no longer triggers a
		// spawn.
		if(mbRequestSpawn || mnSpawnAmount > 0)
		{
			mnSpawnAmount --;

			// Next(-4,5) gives -4 to 4, so mobs land in a 9 by 9 area centred on the spawner.
			MobEntity robit = MobManager.instance.SpawnMob(mType, mSegment, mnX + mRand.Next(-4,5), mnY + 1, mnZ + mRand.Next(-4,5),  new Vector3(0, -0.5f, 0), Vector3.forward);
			mbRequestSpawn = false;
		}

		// Below 8 stored, nothing is taken.
		if(mrCurrentPower >= 8)
		{
			mrCurrentPower -= 8;
		}

	}




	// Power Delivery
	public float mrCurrentPower;
	public float mrMaxPower = 100f;
	public float mrMaxTransferRate = 100f;
	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower-mrCurrentPower;
	}
	
	public float GetMaximumDeliveryRate()
	{
		return mrMaxTransferRate;
	}
	public float GetMaxPower()
	{
		return mrMaxPower;	
	}
	public bool DeliverPower(float amount)
	{
		if(amount> GetRemainingPowerCapacity()) return false;
		mrCurrentPower+=amount;
		MarkDirtyDelayed();
		return true;
	}
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return true;
	}
	
}
