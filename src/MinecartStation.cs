/*
 * Runs three kinds of track station chosen by mValue: boost (2), unload (3) and load (4).
 * LowFrequencyUpdate counts mrCartOnUs down. While it is positive, a load station moves one item
 * from its first usable hopper into mProferredItem, and an unload station moves mProferredItem
 * into the first hopper with room. Both fields are public, so other code can set them to hand
 * items over. UnityUpdate links the model once, then shows mrCartOnUs: a load station glows and
 * hoists, and an unload station opens or closes its doors.
 */
using UnityEngine;

public class MinecartStation : MachineEntity, PowerConsumerInterface
{
	public const int BOOST_VALUE = 2;
	public const int UNLOAD_VALUE = 3;
	public const int LOAD_VALUE = 4;
	
	/// <summary>
	/// Holds the item waiting to pass between cart and hopper. Null means nothing is pending, and
	/// the station holds at most one item at a time.
	/// </summary>
	public ItemBase mProferredItem = null;

	private int mnDepthScanned;
	private bool mbLinkedToGO = false;
	private Animation mAnimation;
	private Vector3 mForwards;
	private Vector3 mUnityPosition;
	public AudioSource mAudioSource;
	public bool mbWaitForFullLoad = false;
	private GameObject LoaderBase;
	private MaterialPropertyBlock mMPB;
	private float mrGlow = 0;
	private eDoorStatus mDoorStatus = eDoorStatus.Unknown;
	float mrSpawnDelay;
	/// <summary>
	/// Seconds of cart presence left. A positive value counts as a cart on the station. It falls by
	/// the time step each update with no floor.
	/// </summary>
	public float mrCartOnUs = 0;
	
	StorageHopper[] maAttachedHoppers;
	public int mnNumAttachedValidHoppers;
	public int mnTotalHoppers;
	public int mnLastCartQuantity = 0;
	public int mnCartsSeen = 0;
	public float mrLastCartLeavTimer = 0;
	int mnUpdates = 0;
	bool mbPlayLoadAnim;

	enum eDoorStatus
		{
			Unknown,
			Open,
			Closed
		}
	
	/// <summary>
	/// The object type passed to base is not the model that is spawned; SpawnGameObject picks the
	/// model from mValue.
	/// </summary>
	public MinecartStation( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk ):base( eSegmentEntity.MinecartControl, SpawnableObjectEnum.Alien_Plant4_GlowpodPurple, x,y,z,cube,flags,lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;

		mForwards = SegmentCustomRenderer.GetRotationQuaternion( flags ) * Vector3.forward;
		mForwards.Normalize();
		
		mbWaitForFullLoad = false;

		maAttachedHoppers = new StorageHopper[6];
	}
	

	/// <summary>
	/// Picks the model from mValue. Any other value leaves Num, logs an error and still calls
	/// SpawnObject with Num.
	/// </summary>
	public override void SpawnGameObject()
	{
		SpawnableObjectEnum lType = SpawnableObjectEnum.Num;
		if(mValue == BOOST_VALUE) { lType = SpawnableObjectEnum.Minecart_Track_Boost ; }
		if(mValue == UNLOAD_VALUE) { lType = SpawnableObjectEnum.Minecart_Track_UnloadStation; }
		if(mValue == LOAD_VALUE) { lType = SpawnableObjectEnum.Minecart_Track_LoadStation; }
		if(lType == SpawnableObjectEnum.Num)
			Debug.LogError("What type of station is this!?");
		
		mWrapper = SpawnableObjectManagerScript.instance.SpawnObject( eGameObjectWrapperType.Entity, lType, mnX, mnY, mnZ, mFlags, null );
	}
	
	// Grr we need to force the link to game object to die, as we aren't releasing it just re-registering it.
	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
		mAnimation = null;
		LoaderBase = null;
		mAudioSource = null;
	}

	/// <summary>
	/// The link step runs once. It caches the position, creates the property block and finds
	/// "Loader Base" for load stations or "AudioSource" for unload stations. Setting mbLinkedToGO
	/// stops it repeating until DropGameObject clears the flag.
	/// </summary>
	public override void UnityUpdate() // NOTE: Can't be called until SpawnGameObj has been called
	{		
		if(mbLinkedToGO == false)
		{
			if(mWrapper == null || !mWrapper.mbHasGameObject)
				return;
			
			if(mWrapper.mGameObjectList == null)
			{
				Debug.LogError("Minecart Station missing game object #0?");			
			}
			if(mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("Minecart Station missing game object #0 (GO)?");			
			}
			mUnityPosition = mWrapper.mGameObjectList[0].gameObject.transform.position;
			
			mMPB = new MaterialPropertyBlock();
			
			// Clearing this on relink drops any hoist requested before the model existed.
			mbPlayLoadAnim = false;
			if(mValue == LOAD_VALUE)
			{
				LoaderBase = mWrapper.mGameObjectList[0].gameObject.transform.Search("Loader Base").gameObject;
			}
			if(mValue == UNLOAD_VALUE)
			{
				mAudioSource = (mWrapper.mGameObjectList[0].gameObject.transform.Search("AudioSource")).GetComponent<AudioSource>();
			}
			
			mAnimation = mWrapper.mGameObjectList[0].GetComponentInChildren<Animation>();
			
			mbLinkedToGO = true;
		}

		if(mValue == LOAD_VALUE)
		{
			// The glow moves toward mrCartOnUs by a deltaTime fraction each frame: glow 0, cart 2
			// and deltaTime 0.02 give 0.04. The clamp at -0.01 stops it following mrCartOnUs far
			// below zero, and the shader gets eight times the value.
			mrGlow += (mrCartOnUs - mrGlow) * Time.deltaTime;
			if(mrGlow < -0.01f) { mrGlow = -0.01f; }
			mMPB.SetFloat("_GlowMult", mrGlow*8.0f);
			LoaderBase.GetComponent<Renderer>().SetPropertyBlock( mMPB );
			// A pending hoist waits until the current animation finishes. The request stays set
			// until it plays, so it is not lost.
			if(mbPlayLoadAnim && !mAnimation.isPlaying)
			{
				mAnimation["Hoisting"].speed = 4.0f;
				mAnimation.Play("Hoisting");
				mbPlayLoadAnim = false;
				AudioSoundEffectManager.instance.PlayPositionEffect(
					AudioSoundEffectManager.instance.MinecartStationLoadAddBlock, mUnityPosition, 1.0f, 8f);
			}

		}

		if(mValue == UNLOAD_VALUE)
		{
			// Door state is tracked so that animations and sounds fire only on a change, not every
			// frame.
			if(mrCartOnUs <= 0)
			{
				if(mDoorStatus != eDoorStatus.Closed)
				{
					mAnimation.Play("Close Doors");
					mDoorStatus = eDoorStatus.Closed;
					AudioSoundEffectManager.instance.PlayPositionEffect(
						AudioSoundEffectManager.instance.MinecartStationUnLoadFinish, mUnityPosition, 1.0f, 16f);
				}
			}
			else 
			{
				if(mDoorStatus != eDoorStatus.Open)
				{
					mAnimation.Play("Open Doors");
					mDoorStatus = eDoorStatus.Open;
					mAudioSource.Play();
					AudioSoundEffectManager.instance.PlayPositionEffect(
						AudioSoundEffectManager.instance.MinecartStationUnloadStart, mUnityPosition, 1.0f, 16f);
				}
			}
		}
	}

	/// <summary>
	/// Uses the same six-face scan as the factory. lbInput true keeps hoppers with room that accept
	/// items, and false keeps non-empty hoppers that allow removal.
	/// </summary>
	void UpdateAttachedHoppers(bool lbInput)
	{
		int lnCurrentHopper = 0;
		
		mnTotalHoppers = 0;
		mnNumAttachedValidHoppers = 0;
		for(int i = 0; i < 6; i ++)
		{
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
	
	public override void LowFrequencyUpdate()
	{
		mnUpdates ++;
		// mrCartOnUs keeps falling below zero when no cart is present, which is why the glow clamp
		// exists.
		mrCartOnUs -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		// Ask our attached hopper for an item, then spawn it whens it's ready.
		if(mnNumAttachedValidHoppers == 0 && (mnUpdates % 10 == 0) && mDistanceToPlayer < 64 )
		{ 
			// While idle, the station rescans only on every tenth update and only with the player
			// within 64. A load station looks for hoppers to take from, and an unload station
			// looks for hoppers with room.
			if(mValue == LOAD_VALUE) { UpdateAttachedHoppers(false);}
			if(mValue == UNLOAD_VALUE) { UpdateAttachedHoppers(true); }
		}
		if(mrCartOnUs > 0f)
		{
			// It fetches only when nothing is pending, so a single cart visit moves one item at a
			// time through mProferredItem.
			if(mProferredItem == null && mValue == LOAD_VALUE)
			{
				UpdateAttachedHoppers(false);
				
				if(mnNumAttachedValidHoppers > 0)
				{
					// Index 0 is the first valid hopper in face order, -X first.
					mProferredItem = maAttachedHoppers[0].RemoveFirstInventoryItemOrDecrementStack();
					mbPlayLoadAnim = true;
					maAttachedHoppers[0].RequestImmediateNetworkUpdate();
				}
			}
			if(mProferredItem != null && mValue == UNLOAD_VALUE)
			{
				UpdateAttachedHoppers(true);
				
				if(mnNumAttachedValidHoppers > 0)
				{
					// If no hopper has room, mProferredItem stays held and is retried on later
					// updates while a cart is present.
					maAttachedHoppers[0].AddItem(mProferredItem);
					maAttachedHoppers[0].RequestImmediateNetworkUpdate();
					mProferredItem = null;
				}
			}
		}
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
	/// <summary>
	/// Declines power from every entity.
	/// </summary>
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return false;
	}

	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters parameters = new HolobaseEntityCreationParameters(this);
		HolobaseVisualisationParameters par = parameters.AddVisualisation(holobase.mPreviewCube);
		par.Color=Color.green;
		return holobase.CreateHolobaseEntity(parameters);
	}
	
}
