using System;
using System.IO;
using UnityEngine;
	
public class MatterMover : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// Count of successful transfers. It is the only value Write stores with meaning, and Read
	/// resets it to 0 if it exceeds 10,000,000.
	/// </summary>
	public int mnItemsTransported = 0;
	
	/// <summary>
	/// Power spent per transfer. With the 512 cap, a full store pays for 8 transfers.
	/// </summary>
	public float mrTransportCost = 64f;
	public float mrMaxPower = 512f;
	
	public float mrCurrentPower = 0f;
	public float mrRemainingCapacity;
	public float mrSparePowerCapacity;
	public float mrTotalPowerUsed = 0.0f;

	public float mrNormalisedPower = 0f;
	
	/// <summary>
	/// Cell of the current target. The search sets all three to -1 before it scans, so -1 means no
	/// target has been found yet.
	/// </summary>
	long mEntityX, mEntityY, mEntityZ;
	
	/// <summary>
	/// Unit vector the machine faces. It is derived from the rotation flags, and both the beam
	/// search and the beam visuals step along it.
	/// </summary>
	Vector3 mForwards;
	
	bool mbLinkedToGO = false;
	
	GameObject Beam;
	GameObject BeamImpact;
	
	TextMesh DebugReadout;
	
	/// <summary>
	/// Set by LowFrequencyUpdate after a transfer and cleared by UnityUpdate, which flashes the
	/// light and resets the visual beam for that transfer.
	/// </summary>
	bool mbJustTransmitted;
	
	Light TransmissionLight;

	public bool mbNotAttachedToStorageHopper;
	public bool mbCannotFindStorageHopper;
	public bool mbSupplyingCore;
	public bool mbPlayerIsANumpty;
	public bool mbTargetHopperIsFull;
	public bool mbUnableToFindResources;
	
	float mrBeamWidth = 0.0f;

	float mrSleepTime = 0f;
	/// <summary>
	/// Beam length in cells. The search sets it to the step at which it stopped, and UnityUpdate
	/// eases mrVisualBeamLength toward it.
	/// </summary>
	public int mnBeamStrokeLength = 0;
	float mrReadoutTick;
	float mrVisualBeamLength;	// represents some visual lag over the equivalent int for smooth looks
	
	/// <summary>
	/// Counts down between forward searches. When it reaches zero or below, the target is searched
	/// again and the timer is reset to 5 seconds.
	/// </summary>
	float mrSearchTime;
	
	public MatterMover(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) :
		base(eSegmentEntity.MatterMover, SpawnableObjectEnum.MatterMover, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
		
		// Rotates the forward axis by the placement flags, so the beam points the way the block
		// was placed.
		mForwards = SegmentCustomRenderer.GetRotationQuaternion(flags)*Vector3.forward;
		
		mForwards.Normalize();
	}
	
	public override void DropGameObject()
	{
		base.DropGameObject();
		
		mbLinkedToGO = false;
	}
	/// <summary>
	/// The cached references belong to the game object and would be stale after suspension.
	/// Clearing mbLinkedToGO makes UnityUpdate look them up again.
	/// </summary>
	public override void UnitySuspended()
	{
		// References into the game object are dropped here and mbLinkedToGO is cleared, so they
		// are looked up again.
		mbLinkedToGO = false;
		Beam = null;
		BeamImpact = null;
		DebugReadout = null;
		TransmissionLight = null;
	}
	
	public override void UnityUpdate()
	{
		// Links to the game object lazily, on the first frame one exists. Until then the whole
		// visual update is skipped.
		if(!mbLinkedToGO)
		{
			if(mWrapper==null || !mWrapper.mbHasGameObject)
			{
				return;
			}
			
			if(mWrapper.mGameObjectList==null) Debug.LogError("MatterMover missing game object #0?");
			if(mWrapper.mGameObjectList[0].gameObject==null) Debug.LogError("MatterMover missing game object #0 (GO)?");
			
			mbLinkedToGO = true;
			
			Transform t = mWrapper.mGameObjectList[0].gameObject.transform.Search("Laser");
			
			if(t == null) Debug.LogError("["+mWrapper.mGameObjectList[0].gameObject+"]Matter Mover can't find Trans-form!");
			
			Beam = t.gameObject;

			if(Beam == null) Debug.LogError("Matter Mover can't find La-ser!");
				
			BeamImpact = mWrapper.mGameObjectList[0].gameObject.transform.Search("Laser Impact").gameObject;
			
			if(BeamImpact == null) Debug.LogError("Matter Mover can't find Beam Impact!");
			
			DebugReadout = mWrapper.mGameObjectList[0].gameObject.GetComponentInChildren<TextMesh>();
			
			DebugReadout.text = "Initialising...";
			
			TransmissionLight = mWrapper.mGameObjectList[0].gameObject.transform.Search("Laser Impact").gameObject.GetComponent<Light>();
		}
		
		// Shows stored power against the cap, for example "128/512".
		DebugReadout.text = mrCurrentPower+"/"+mrMaxPower;
		
		// A transfer relights the impact at range and intensity 8. Each later frame scales both by
		// 0.95, so the range falls below 0.1 after about 86 frames and the light is switched off.
		if(mbJustTransmitted)
		{
			mbJustTransmitted = false;
			mrVisualBeamLength = 1f;
			TransmissionLight.enabled = true;
			TransmissionLight.range = 8;
			TransmissionLight.intensity = 8;
		}
		else if(TransmissionLight.enabled)
		{
			TransmissionLight.range *= 0.95f;
			TransmissionLight.intensity *= 0.95f;
			
			if(TransmissionLight.range < 0.1f)
			{
				TransmissionLight.enabled = false;
			}
		}
		
		if(mrVisualBeamLength != (float)mnBeamStrokeLength)
		{
			// Grow is the gap to the target less a quarter cell. For example, with stroke 10,
			// visual 1 and a 0.02 second frame, grow is 8.75, so the beam gains 1.75 that frame.
			// Once grow drops below 0.1, the length snaps to the stroke, so the beam never
			// overshoots.
			float grow = (float)mnBeamStrokeLength - (mrVisualBeamLength + 0.25f);
			
			if(grow < 0.1f)
			{
				mrVisualBeamLength = (float)mnBeamStrokeLength;
			}
			else
			{
				mrVisualBeamLength += grow*Time.deltaTime*10f;
			}
			
			// Less one cell so the beam starts at the machine's face rather than its centre.
			float mrTrueVisualBeamLength = mrVisualBeamLength - 1f;
			
			Beam.transform.localScale = new Vector3(mrTrueVisualBeamLength, 1.0f, 1.0f);
			BeamImpact.transform.position = Beam.transform.position + (mForwards*mrTrueVisualBeamLength);
		}
		else
		{
			float mrTrueVisualBeamLength = mrVisualBeamLength - 1f;
			
			Beam.transform.localScale = new Vector3(mrTrueVisualBeamLength, mrBeamWidth, mrBeamWidth);
			
			// Once at full length the beam thins by 5% a frame, from 1.5 down to 0.1 in about 53
			// frames. It then shrinks and clears the stroke, which sends the beam back through the
			// growing branch.
			mrBeamWidth *= 0.95f;
			
			if(mrBeamWidth < 0.1f)
			{
				mrBeamWidth = 0.1f;
				
				mrVisualBeamLength*=0.9f;
				
				mnBeamStrokeLength = 0;
			}
		}
	}
	
	public override void LowFrequencyUpdate()
	{
		if(mForwards == Vector3.zero)
		{
			return;
		}
		
		// Clamps stored power to the cap before the derived values are refreshed.
		if(mrCurrentPower > mrMaxPower)
		{
			mrCurrentPower = mrMaxPower;
		}
		
		mrNormalisedPower = mrCurrentPower/mrMaxPower; 
		mrRemainingCapacity = mrMaxPower - mrCurrentPower;
		mrSparePowerCapacity = mrMaxPower - mrCurrentPower;
		
		mrReadoutTick -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		if(mrReadoutTick < 0.0f)
		{
			mrReadoutTick = 5.0f;
		}
		
		// Sleeping skips all work, including the source search, until the timer runs out.
		if(mrSleepTime > 0f)
		{
			mrSleepTime -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			return;
		}
		
		// A transfer must be fully affordable. With a cost of 64, a store of 63 does nothing.
		if(mrCurrentPower < mrTransportCost)
		{
			return;
		}
		
		StorageHopper myStorage = null;
		
		mbUnableToFindResources = false;
		
		// Checks the six face neighbours for a source hopper. The first one that holds anything
		// ends the scan. Empty hoppers are skipped and raise mbUnableToFindResources. A neighbour
		// in an unloaded segment aborts the whole update.
		for(int i=0; i<6; i++)
		{
			long xx=mnX, yy=mnY, zz=mnZ;
			if(i%6==0) xx--;
			if(i%6==1) xx++;
			if(i%6==2) yy--;
			if(i%6==3) yy++;
			if(i%6==4) zz--;
			if(i%6==5) zz++;
			
			Segment tempseg = AttemptGetSegment(xx,yy,zz);
	
			if(tempseg==null)
			{
				return;
			}
			
			ushort fem = tempseg.GetCube(xx,yy,zz);

			if(fem==505)
			{
				myStorage = (StorageHopper)tempseg.FetchEntity(eSegmentEntity.StorageHopper,xx,yy,zz);
				if(myStorage != null)
				{
					if(myStorage.mnStorageUsed==0)
					{
						myStorage = null;
						
						mbUnableToFindResources = true;
					}
					else
					{
						break;
					}
				}
			}
		}

		if(myStorage==null)
		{
			mbNotAttachedToStorageHopper = true;
			
			return;
		}
		else
		{
			mbNotAttachedToStorageHopper = false;
		}
		
		Segment seg = null;
		
		mrSearchTime -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		// The forward search runs only when the timer expires, or straight after a rotation.
		// Between searches the stored target coordinates are reused.
		if(mrSearchTime <= 0f)
		{
			mrSearchTime = 5f;
			
			mEntityX = -1; mEntityY = -1; mEntityZ = -1;
			
			mbCannotFindStorageHopper = true;
			mbSupplyingCore = false;
			
			// Walks up to 63 cells along mForwards. Each offset is truncated to a whole cell; for
			// example, forwards (0,0,1) at step 3 reaches z+3. An unloaded segment or a null cube
			// aborts the update.
			for(int i=1; i<64; i++)
			{
				mnBeamStrokeLength = i;
				
				long xx = mnX;
				long yy = mnY;
				long zz = mnZ;
				
				xx += (long)((float)mnBeamStrokeLength * (float)mForwards.x);
				yy += (long)((float)mnBeamStrokeLength * (float)mForwards.y);
				zz += (long)((float)mnBeamStrokeLength * (float)mForwards.z);
				
				seg = AttemptGetSegment(xx,yy,zz);
		
				if(seg==null)
				{
					return;
				}
				
				
				ushort cube = seg.GetCube(xx,yy,zz);
				
				if(cube==eCubeTypes.NULL)
				{
					return;
				}
				
				if(CubeHelper.IsCubeSolid(cube) || CubeHelper.HasEntity(cube))
				{
					if(cube==eCubeTypes.StorageHopper)
					{
						mEntityX = xx; mEntityY = yy; mEntityZ = zz;
						
						mbCannotFindStorageHopper = false;
					}
					else if(cube==eCubeTypes.FusionPowerCore)
					{
						mEntityX = xx; mEntityY = yy; mEntityZ = zz;
						
						mbCannotFindStorageHopper = true;
						mbSupplyingCore = true;
					}
					else
					{
						// Any other solid block or entity blocks the beam, so the machine sleeps
						// for 5 seconds before trying again.
						mrSleepTime = 5f;
						
						mbCannotFindStorageHopper = true;
						
						return;
					}
					
					break;
				}
			}
		}
		
		
		if(mEntityX==-1 && mrSearchTime<=0f)
		{
			if(mbSupplyingCore) mrSleepTime = 2.5f;
			else mrSleepTime = 5f;
			
			return;
		}
		
		// seg is null when no search ran this tick, so the segment of the cached target is fetched
		// instead.
		if(seg==null)
		{
			seg = AttemptGetSegment(mEntityX,mEntityY,mEntityZ);
			
			if(seg==null)
			{
				return;
			}
		}
		
		if(mbSupplyingCore)
		{
			FusionPowerCore t = (seg.FetchEntity(eSegmentEntity.FusionPowerCore,mEntityX,mEntityY,mEntityZ) as FusionPowerCore);
			
			if(t != null)
			{
			
				int ei = t.GetFuelItemID();
				
				// Fuels the core one item per tick, and only when the core has room and the source
				// holds that core's fuel item.
				int found = myStorage.CountHowManyOfItem(ei);
				
				if(t.CanFitFuel() && found>0)
				{
					myStorage.RemoveInventoryItem(ei,1);
					t.AddFuel();
					
					mbJustTransmitted = true;
					mrBeamWidth = 1.5f;
					mrSleepTime = 0f;
					
					mrCurrentPower-=mrTransportCost;
					mrTotalPowerUsed += mrTransportCost;
					
					mrNormalisedPower = mrCurrentPower/mrMaxPower; 
					
					mrRemainingCapacity = mrMaxPower - mrCurrentPower;
					mrSparePowerCapacity = mrMaxPower - mrCurrentPower;
					
					mnItemsTransported++;
				}
			}
		}
		else
		{
			StorageHopper targetHopper = (StorageHopper)seg.FetchEntity(eSegmentEntity.StorageHopper,mEntityX,mEntityY,mEntityZ);
			
			// A beam that points back into its own source hopper is flagged and nothing moves.
			if(myStorage == targetHopper)
			{
				mbPlayerIsANumpty = true;
				
				return;
			}
			else
			{
				mbPlayerIsANumpty = false;
			}
			
			mbTargetHopperIsFull = false;
			
			if(targetHopper != null)
			{
				if(targetHopper.mnStorageFree > 0)
				{
					ushort ct, ci;
				
					// When ct comes back 0, no cube was returned, so the first inventory item or
					// stack unit is taken instead.
					myStorage.GetSpecificCube(StorageHopper.eRequestType.eAny, out ct, out ci);
					if(ct==0)
					{
						ItemBase ib = myStorage.RemoveFirstInventoryItemOrDecrementStack();
						
						if(!targetHopper.AddItem(ib))
						{
							Debug.Log("MM failed to 'mit Item to SH?");
						}
					}
					else
					{
						targetHopper.AddCube(ct,ci);
					}
					
					mbJustTransmitted = true;
					mrBeamWidth = 1.5f;
					mrSleepTime = 0f;
					
					mrCurrentPower-=mrTransportCost;
					mrTotalPowerUsed += mrTransportCost;
					
					mrNormalisedPower = mrCurrentPower/mrMaxPower; 
					
					mrRemainingCapacity = mrMaxPower - mrCurrentPower;
					mrSparePowerCapacity = mrMaxPower - mrCurrentPower;
					
					mnItemsTransported++;
					
					// The transfer changed mnItemsTransported and power, so the entity is marked
					// to be saved and sent.
					MarkDirtyDelayed();
				}
				else
				{
					mbTargetHopperIsFull = true;
				}
			}
		}
	}
	public override void OnUpdateRotation(byte newFlags)
	{
		base.OnUpdateRotation(newFlags);
		
		mFlags = newFlags;
		
		mForwards = SegmentCustomRenderer.GetRotationQuaternion(mFlags)*Vector3.forward;
		
		mForwards.Normalize();
		
		// A new facing invalidates the beam and the target. Zeroing mrSearchTime forces a fresh
		// search on the next LowFrequencyUpdate.
		mnBeamStrokeLength = 0;
		
		mbNotAttachedToStorageHopper=true;
		mbCannotFindStorageHopper=true;
		
		mrSearchTime = 0f;
	}

	public override bool ShouldSave()
	{
		return true;
	}
	
	/// <summary>
	/// Writes one int followed by seven floats, all 0. Read must consume exactly this layout.
	/// </summary>
	public override void  Write(BinaryWriter writer)
	{
		float zero = 0f;
		
		writer.Write(mnItemsTransported);
		
		writer.Write(zero);
		writer.Write(zero);
		writer.Write(zero);
		writer.Write(zero);
		
		writer.Write(zero);
		writer.Write(zero);
		
		writer.Write(zero);
	}
	
	public override void  Read(BinaryReader reader, int entityVersion)
	{
		mnItemsTransported = reader.ReadInt32();
		
		if(mnItemsTransported > 10000000)
		{
			mnItemsTransported = 0;
		}
		
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		
		reader.ReadSingle();
		
		reader.ReadSingle();
		
		reader.ReadSingle();
		
		
		if(mrCurrentPower > mrMaxPower)
		{
			mrCurrentPower = mrMaxPower;
		}
		
		// The derived power values are refreshed after loading, because they are not stored.
		mrNormalisedPower = mrCurrentPower/mrMaxPower; 
		mrRemainingCapacity = mrMaxPower - mrCurrentPower;
	}
	
	public override bool ShouldNetworkUpdate()
	{
		return true;
	}
	
	public float GetRemainingPowerCapacity()
	{
		return (mrMaxPower-mrCurrentPower);
	}
	/// <summary>
	/// Fixed rate of 256 per delivery, half the 512 cap.
	/// </summary>
	public float GetMaximumDeliveryRate()
	{
		return 256f;
	}
	public float GetMaxPower()
	{
		return mrMaxPower;
	}
	/// <summary>
	/// A delivery is all or nothing: with 500 of 512 stored, delivering 20 returns false and adds
	/// no power.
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
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return true;
	}
	
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		HolobaseVisualisationParameters holobaseVisualisationParameters = holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
		
		holobaseVisualisationParameters.Color = Color.white;
		
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}
}
