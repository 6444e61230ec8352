/*
 * On the server, an activation request starts a 60-second countdown. When it ends, the request
 * clears and MobSpawnManager is asked for an orbital strike at this block. A request also turns
 * OrbitalEnergyTransmitter's ready flag into a discharge request. mrSignalling is saved and
 * networked, so a pending countdown survives a reload.
 */
using UnityEngine;

public class OrbitalStrikeController : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// A negative value means idle; otherwise it holds the seconds left before the strike.
	/// </summary>
	public float mrSignalling = -1;
	
	private int mnDepthScanned;
	private bool mbLinkedToGO = false;
	private Animation mAnimation;
	
	float mrUnityActiveTime;
	GameObject AttackIndicator;
	bool mbAttackIndicatorActive;
	float mrScanDelay;

	public bool mbActivateRequested;
	
	public OrbitalStrikeController( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk ):base( eSegmentEntity.OrbitalStrikeController, SpawnableObjectEnum.OrbitalStrikeController, x,y,z,cube,flags,lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
	}
	
	// Grr we need to force the link to game object to die, as we aren't releasing it just re-registering it.
	public override void DropGameObject()
	{
		AttackIndicator = null;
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
				Debug.LogError("TS missing game object #0?");			
			}
			if(mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("TS missing game object #0 (GO)?");			
			}
			// The indicator is found and hidden when the model is linked.
			AttackIndicator = mWrapper.mGameObjectList[0].transform.Search("Attack Indicator").gameObject;
			AttackIndicator.SetActive(false);

			mbLinkedToGO = true;
			mrUnityActiveTime = 0;
		}
		
		mrUnityActiveTime += Time.deltaTime;
	}	
	
	public override void LowFrequencyUpdate()
	{
		// =============================================================================
		// Only Server
		// ================
		if(WorldScript.mbIsServer == false)
		{
			return;
		}

		// Activate the orbital strike controller as soon as the discharge controller is ready
		if( OrbitalEnergyTransmitter.mbReadyToFire && mbActivateRequested )
		{
			OrbitalEnergyTransmitter.mbReadyToFire = false;
			OrbitalEnergyTransmitter.mbRequestDischarge = true;
		}
		
		// For example, with 0.5-second steps, 60 falls below zero on the 121st update. The strike
		// is then requested once, and the negative value returns the controller to idle.
		if(mrSignalling < 0f)
		{
			if(mbActivateRequested)
			{
				mrSignalling = 60;
				 
				Debug.LogWarning("Orbital Strike requested at this location in 60 seconds!");
			}
		}
		else
		{
			mrSignalling -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			if(mrSignalling < 0)
			{
				mbActivateRequested = false;
				
				MobSpawnManager.RequestOrbitalStrike(mnX,mnY,mnZ);
			}
		}
	}
	
	public override bool ShouldNetworkUpdate() { return true; }
	public override bool ShouldSave() { return true; }
	/// <summary>
	/// Reads a float and then three ints that are discarded. The order must match Write.
	/// </summary>
	public virtual void Read(System.IO.BinaryReader reader)
	{
		mrSignalling = reader.ReadSingle();
		int value = reader.ReadInt32();
		value = reader.ReadInt32();
		value = reader.ReadInt32();
	}
	
	/// <summary>
	/// Writes mrSignalling and then three zero ints, 16 bytes in all.
	/// </summary>
	public virtual void Write(System.IO.BinaryWriter writer)
	{
		int value = 0;
		writer.Write(mrSignalling);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
	}


	public float mrCurrentPower;
	public float mrMaxPower = 100f;
	public float mrMaxTransferRate = 100f;
	// Power Delivery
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
