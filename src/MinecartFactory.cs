/*
 * Spawns minecarts on the server one block ahead of and one above the facing direction of the
 * block. LowFrequencyUpdate counts mrSpawnDelay down to zero. In creative mode it then spawns a
 * free tier-one cart every 120 seconds. In survival it rescans the six neighbouring cubes with
 * UpdateAttachedHoppers and lets SearchAndSpawn take one cart item from a usable hopper. mForwards
 * is set from the rotation flags in the constructor and again in OnUpdateRotation, and it fixes
 * both the spawn cell and the facing of each cart.
 */
using UnityEngine;

public class MinecartFactory : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// Seconds left before the next spawn attempt: 120 after a creative spawn, 15 after a survival
	/// spawn, 1 after a survival scan, and 10 when IsTrackPiece finds no usable segment.
	/// </summary>
	public float mrSpawnDelay;

	private int mnDepthScanned;
	private bool mbLinkedToGO = false;
	private Animation mAnimation;
	private Vector3 mForwards;
	
	/// <summary>
	/// One slot per face. Only the first mnNumAttachedValidHoppers entries are filled, packed from
	/// index 0 by UpdateAttachedHoppers.
	/// </summary>
	StorageHopper[] maAttachedHoppers;
	public int mnNumAttachedValidHoppers;
	/// <summary>
	/// Counts every hopper cube beside the factory, including ones rejected as unusable.
	/// </summary>
	public int mnTotalHoppers;
	public bool mbCannotFindResource;

	public MinecartFactory( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk ):base( eSegmentEntity.MinecartControl, SpawnableObjectEnum.Minecart_Track_Factory, x,y,z,cube,flags,lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = false;

		// Spawn code truncates each component of this vector to int to get the block offset, so it
		// must stay a unit axis for a one-block step.
		mForwards = SegmentCustomRenderer.GetRotationQuaternion( flags ) * Vector3.forward;
		mForwards.Normalize();

		maAttachedHoppers = new StorageHopper[6];
	}


	// Grr we need to force the link to game object to die, as we aren't releasing it just re-registering it.
	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
	}
	
	
	/// <summary>
	/// Fetches the Animation from the first game object. The lookup repeats on each call while
	/// mbLinkedToGO is false, and DropGameObject resets that flag.
	/// </summary>
	public override void UnityUpdate() // NOTE: Can't be called until SpawnGameObj has been called
	{		
		if(mbLinkedToGO == false)
		{
			// Returns quietly until the wrapper has a game object, so calls made before spawning
			// do nothing.
			if(mWrapper == null || !mWrapper.mbHasGameObject)
				return;
			
			if(mWrapper.mGameObjectList == null)
			{
				Debug.LogError("MF missing game object #0?");			
			}
			if(mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("MF missing game object #0 (GO)?");			
			}
			
			mAnimation = mWrapper.mGameObjectList[0].GetComponentInChildren<Animation>();
		}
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

		// The delay is counted down in seconds by the low-frequency time step, and nothing spawns
		// until it reaches zero or below.
		if (mrSpawnDelay > 0)
		{
			mrSpawnDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			return;
		}

		if ( WorldScript.meGameMode == eGameMode.eCreative)
		{
			mrSpawnDelay = 120f;

			// For a factory facing +X at (10,5,10), the cart appears at (11,6,10).
			MobEntity Minecart = MobManager.instance.SpawnMob(MobType.Minecart, mSegment, mnX + (int)mForwards.x, mnY + (int)mForwards.y + 1, mnZ + (int)mForwards.z, new Vector3(0, 0, 0), mForwards);
		}
		if (WorldScript.meGameMode == eGameMode.eSurvival)
		{
			if (WorldScript.mbIsServer == false)
			{
				return;
			}
			// Passing false asks for hoppers that can be taken from: AddOnly and empty hoppers are
			// skipped.
			UpdateAttachedHoppers(false);


			// This one-second wait throttles rescans when no cart item is found. SearchAndSpawn
			// raises it to 15 when a cart does spawn.
			mrSpawnDelay = 1f;
			// Hoppers are tried in face order, and within each hopper the tiers are tried one,
			// two, three. The first success returns, so at most one cart spawns per update.
			for(int i = 0; i < mnNumAttachedValidHoppers; i++)
			{
				if(SearchAndSpawn(i, ItemEntries.MineCartT1, MobType.Minecart))
					return;
				if(SearchAndSpawn(i, ItemEntries.MineCartT2, MobType.Minecart_T2))
					return;
				if(SearchAndSpawn(i, ItemEntries.MineCartT3, MobType.Minecart_T3))
					return;
			}
		}
	}

	/// <summary>
	/// Removes exactly one item of lnItemID from slot lnHopper. Only when the removal reports 1
	/// does it sync the hopper, queue the achievement, set a 15-second delay and spawn a cart of
	/// lMobType. It returns whether a cart spawned. lnHopper must be below
	/// mnNumAttachedValidHoppers, because later slots are null.
	/// </summary>
	bool SearchAndSpawn(int lnHopper, int lnItemID, MobType lMobType)
	{
		if(maAttachedHoppers[lnHopper].RemoveInventoryItem(lnItemID, 1) == 1)
		{
			maAttachedHoppers[lnHopper].RequestImmediateNetworkUpdate();
			
			Achievements.UnlockAchievementDelayed( Achievements.eAchievements.eNotaRollercoaster );
			mrSpawnDelay = 15f;
			
			// The cart spawns one block in front of the factory and one above, as in creative mode.
			MobEntity Minecart = MobManager.instance.SpawnMob(lMobType, mSegment, mnX + (int)mForwards.x, mnY + ((int)mForwards.y) + 1, mnZ + (int)mForwards.z, new Vector3(0, 0, 0), mForwards);
			
			if (FloatingCombatTextManager.Initialised)
			{
			}
			
			return true;
		}
		return false;
	}


	/// <summary>
	/// Checks the face neighbours in the order -X, +X, -Y, +Y, -Z, +Z. A cube of type 505 counts
	/// toward mnTotalHoppers. It is kept only if it is an unlocked StorageHopper that suits
	/// lbInput: true wants hoppers that accept items and have free space, false wants hoppers that
	/// allow removal and hold something.
	/// </summary>
	void UpdateAttachedHoppers(bool lbInput)
	{
		int lnCurrentHopper = 0;
		
		mnTotalHoppers = 0;
		mnNumAttachedValidHoppers = 0;
		for(int i = 0; i < 6; i ++)
		{
			// Every slot is cleared first, so references from an earlier scan cannot survive past
			// the new count.
			maAttachedHoppers[i] = null;
			long lnX = mnX;
			long lnY = mnY;
			long lnZ = mnZ;
			if(i == 0) { lnX --; }
			if(i == 1) { lnX ++; }
			if(i == 2) { lnY --; }
			if(i == 3) { lnY ++; }
			if(i == 4) { lnZ --; }
			if(i == 5) { lnZ ++; }
			Segment lSegment = AttemptGetSegment( lnX, lnY, lnZ );
			// Neighbours in segments that cannot be fetched are skipped and do not count toward
			// either total.
			if(lSegment == null)
				continue;
			ushort CheckVal = lSegment.GetCube(lnX, lnY , lnZ );
			
			if(CheckVal == 505)
			{
				mnTotalHoppers ++;
				StorageHopper lHopper = lSegment.FetchEntity(eSegmentEntity.StorageHopper, lnX, lnY, lnZ) as StorageHopper;
				if(lHopper == null)
					continue;
				if(lHopper.mPermissions == StorageHopper.ePermissions.Locked)
					continue;
				if(lbInput == false && lHopper.mPermissions == StorageHopper.ePermissions.AddOnly)
					continue;
				if(lbInput == true && lHopper.mPermissions == StorageHopper.ePermissions.RemoveOnly)
					continue;
				if(lbInput == true && lHopper.mnStorageFree <= 0)
					continue;
				if(lbInput == false && lHopper.mnStorageUsed == 0)
					continue;

				maAttachedHoppers[lnCurrentHopper] = lHopper;
				lnCurrentHopper ++;
			}
		}
		
		mnNumAttachedValidHoppers = lnCurrentHopper;
	}
	
	public override void OnUpdateRotation( byte newFlags )
	{
		base.OnUpdateRotation(newFlags);
		mFlags = newFlags;
		mForwards = SegmentCustomRenderer.GetRotationQuaternion( mFlags ) * Vector3.forward;
		mForwards.Normalize();
	}

	/// <summary>
	/// Finds the segment for a cell, through AttemptGetSegment when mFrustrum is set and through
	/// the world otherwise. On the world path, a missing, ungenerated or destroyed segment sets a
	/// 10-second spawn delay and returns false. Any cell in a usable segment returns true.
	/// </summary>
	bool IsTrackPiece(long checkX, long checkY, long checkZ)
	{
		Segment CheckSegment = null;
		if (mFrustrum != null)
		{
			CheckSegment = AttemptGetSegment(checkX, checkY, checkZ);

			if (CheckSegment == null)
			{
				return false;
			}
		}
		else
		{
			CheckSegment = WorldScript.instance.GetSegment(checkX, checkY, checkZ);

			if (CheckSegment == null || !CheckSegment.mbInitialGenerationComplete || CheckSegment.mbDestroyed)
			{
				mrSpawnDelay = 10f;
				return false;
			}
		}

		ushort cube = CheckSegment.GetCube(checkX, checkY, checkZ);

		return true;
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
	/// <summary>
	/// The whole amount is accepted or none of it. With 90 of 100 stored, 15 is refused and 10
	/// fills the store to 100.
	/// </summary>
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

	/// <summary>
	/// The holobase preview is drawn as a green cube.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters parameters = new HolobaseEntityCreationParameters(this);
		HolobaseVisualisationParameters par = parameters.AddVisualisation(holobase.mPreviewCube);
		par.Color=Color.green;
		return holobase.CreateHolobaseEntity(parameters);
	}
	
}
