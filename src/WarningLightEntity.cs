/*
 * Models a warning light that attaches to the block behind it, one step against its up vector, and
 * lights up according to how empty that block's machine is. LowFrequencyUpdate first searches that
 * cell for a storage hopper, conveyor or power consumer, then keeps setting mbAttachedIsEmpty from
 * the attached machine's state. UnityUpdate reads that flag every frame to switch, spin and fade
 * the spawned model's light. A light still unattached after five low-frequency updates is removed
 * by the server and dropped as an item. mValue selects one of four variants, which fixes the name,
 * model and blink pattern.
 */
using System;
using System.IO;
using UnityEngine;

public class WarningLightEntity : MachineEntity
{
	public WarningLightEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) : base(eSegmentEntity.WarningLight, SpawnableObjectEnum.Arachnid_Rock, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		this.mbNeedsLowFrequencyUpdate = true;
		this.mbNeedsUnityUpdate = true;
		this.flags = flags;
		this.mValue = lValue;
		// mValue 0 to 3 each pick a name; any other value keeps the default mName.
		if (this.mValue == 0)
		{
			this.mName = "Emergency Siren";
		}
		if (this.mValue == 1)
		{
			this.mName = "Emergency Orange Light";
		}
		if (this.mValue == 2)
		{
			this.mName = "Emergency Red Light";
		}
		if (this.mValue == 3)
		{
			this.mName = "Emergency Strobe Light";
		}
		// mUp is world up rotated by the placement flags; the attached block is looked for against
		// this direction.
		this.mUp = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.up;
		this.mUp.Normalize();
	}

	public override void DropGameObject()
	{
		// Clearing mbLinkedToGO makes UnityUpdate search the new model again after the next spawn.
		SpawnableObjectManagerScript.instance.ClearObject(this.mWrapper);
		this.mWrapper = null;
		base.DropGameObject();
		this.mbLinkedToGO = false;
		this.mLight = null;
		this.ActiveObject = null;
	}

	public override void SpawnGameObject()
	{
		// Values outside 0 to 3 fall back to this model.
		SpawnableObjectEnum spawnableObjectEnum = SpawnableObjectEnum.Arachnid_Rock;
		if (this.mValue == 0)
		{
			spawnableObjectEnum = SpawnableObjectEnum.EmergencySiren;
		}
		if (this.mValue == 1)
		{
			spawnableObjectEnum = SpawnableObjectEnum.EmergencyOrange;
		}
		if (this.mValue == 2)
		{
			spawnableObjectEnum = SpawnableObjectEnum.EmergencyRedLight;
		}
		if (this.mValue == 3)
		{
			spawnableObjectEnum = SpawnableObjectEnum.EmergencyStrobe;
		}
		this.mWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.StaticModel, spawnableObjectEnum, this.mnX, this.mnY, this.mnZ, this.flags, null);
	}

	private SegmentEntity GetAttachedSegmentEntity()
	{
		// Each float component is truncated to long, so for an axis-aligned up such as (0,1,0) the
		// search cell is directly below, at y minus 1.
		long searchX = this.mnX - (long)this.mUp.x;
		long searchY = this.mnY - (long)this.mUp.y;
		long searchZ = this.mnZ - (long)this.mUp.z;
		Segment segment = base.AttemptGetSegment(searchX, searchY, searchZ);
		if (segment == null)
		{
			// An unloaded segment restarts the update count. This puts LowFrequencyUpdate back
			// into its search phase instead of counting toward removal.
			this.mnUpdates = 0;
			return null;
		}
		return segment.SearchEntity(searchX, searchY, searchZ);
	}

	public override void LowFrequencyUpdate()
	{
		this.mnUpdates++;
		base.UpdatePlayerDistanceInfo();
		// For the first five updates the light only searches. After that, an unattached light is
		// removed and an attached one is monitored.
		if (this.mnUpdates > 5)
		{
			if (!this.mbAttached)
			{
				if (WorldScript.mbIsServer)
				{
					// On the server only, this replaces the light's own cell with block type 1. It
					// then drops a stack of item 1000 carrying mValue, with its lifetime extended
					// tenfold.
					WorldScript.instance.BuildFromEntity(this.mSegment, this.mnX, this.mnY, this.mnZ, 1, 0);
					DroppedItemData droppedItemData = ItemManager.DropNewCubeStack(1000, this.mValue, 1, this.mnX, this.mnY, this.mnZ, Vector3.zero);
					if (droppedItemData != null)
					{
						droppedItemData.mrLifeRemaining *= 10f;
					}
				}
				return;
			}
			// Clearing mbAttached here makes the next update remove the light.
			if (this.mAttachedPCI == null && this.mAttachedHopper == null && this.mAttachedConveyor == null)
			{
				Debug.LogWarning("WL no longer has PCI or Hopper - detaching and dropping off next frame!");
				this.mbAttached = false;
				return;
			}
			// Checked every fifth update. If the segment is loaded but the entity is gone, the
			// references are cleared while mbAttached stays true. The next update then reaches the
			// check above and detaches.
			if (this.mnUpdates % 5 == 0 && this.GetAttachedSegmentEntity() == null)
			{
				bool hasPCI = this.mAttachedPCI != null;
				bool hasHopper = this.mAttachedHopper != null;
				bool hasConveyor = this.mAttachedConveyor != null;
				Debug.LogWarning("WL attached entity is now missing!PCI:" + hasPCI.ToString() + ",Hopper:" + hasHopper.ToString());
				this.mAttachedHopper = null;
				this.mAttachedPCI = null;
				this.mAttachedConveyor = null;
				return;
			}
			if (this.mAttachedPCI != null && this.mAttachedHopper != null)
			{
				Debug.LogError("Error, WL was attached to power AND SH?");
			}
			if (this.mAttachedHopper != null)
			{
				// A hopper counts as empty only when it holds nothing.
				if (this.mAttachedHopper.mnStorageUsed == 0)
				{
					this.mbAttachedIsEmpty = true;
				}
				else
				{
					this.mbAttachedIsEmpty = false;
				}
				// Network refresh intervals differ by type: every 300 updates for a hopper, 25 for
				// a conveyor and 5 for a power consumer.
				if (this.mnUpdates % 300 == 0)
				{
					this.mAttachedHopper.RequestImmediateNetworkUpdate();
				}
			}
			if (this.mAttachedConveyor != null)
			{
				// Counts as empty when both the per-minute rate and this minute's item count are
				// below 3.
				if (this.mAttachedConveyor.mnItemsPerMinute < 3 && this.mAttachedConveyor.mnItemsThisMinute < 3)
				{
					this.mbAttachedIsEmpty = true;
				}
				else
				{
					this.mbAttachedIsEmpty = false;
				}
				if (this.mnUpdates % 25 == 0)
				{
					this.mAttachedConveyor.RequestImmediateNetworkUpdate();
				}
			}
			if (this.mAttachedPCI != null)
			{
				float remainingPowerCapacity = this.mAttachedPCI.GetRemainingPowerCapacity();
				float maxPower = this.mAttachedPCI.GetMaxPower();
				// Counts as empty when remaining capacity is over 90% of the maximum; for example,
				// 95 of 100 gives 0.95.
				if (remainingPowerCapacity / maxPower > 0.9f)
				{
					this.mbAttachedIsEmpty = true;
				}
				else
				{
					this.mbAttachedIsEmpty = false;
				}
				if (this.mnUpdates % 5 == 0)
				{
					((SegmentEntity)this.mAttachedPCI).RequestImmediateNetworkUpdate();
				}
			}
		}
		else if (this.mAttachedPCI == null && this.mAttachedHopper == null && this.mAttachedConveyor == null)
		{
			long searchX = this.mnX - (long)this.mUp.x;
			long searchY = this.mnY - (long)this.mUp.y;
			long searchZ = this.mnZ - (long)this.mUp.z;
			Segment segment = base.AttemptGetSegment(searchX, searchY, searchZ);
			if (segment == null)
			{
				this.mnUpdates = 0;
				return;
			}
			SegmentEntity segmentEntity = segment.SearchEntity(searchX, searchY, searchZ);
			if (segmentEntity == null)
			{
				// With no entity found, the count keeps rising, and the light is removed if none
				// appears before the count passes five.
				return;
			}
			// Types are tested in the order hopper, conveyor, then power consumer interface, and
			// the first match wins.
			if (segmentEntity.mType == eSegmentEntity.StorageHopper)
			{
				this.mbAttached = true;
				this.mAttachedHopper = (StorageHopper)segmentEntity;
				Debug.LogWarning(this.mName + " attached to storage hopper!");
			}
			else if (segmentEntity.mType == eSegmentEntity.Conveyor)
			{
				this.mbAttached = true;
				this.mAttachedConveyor = (ConveyorEntity)segmentEntity;
				Debug.LogWarning(this.mName + " attached to conveyorbelt!");
			}
			else if (segmentEntity is PowerConsumerInterface)
			{
				this.mbAttached = true;
				this.mAttachedPCI = (PowerConsumerInterface)segmentEntity;
				Debug.LogWarning(this.mName + " attached to PowerConsumerInterface!");
			}
			else
			{
				// mbAttached stays false here, so once the count passes five the light is removed.
				Debug.LogWarning(this.mName + " attached to non PowerConsumerInterface - deleting soon!!");
			}
		}
	}

	public override void UnityUpdate()
	{
		// Linking happens once, on the first frame the wrapper has a game object. The model's
		// light intensity and rotation speed are recorded as targets, and the light starts dark.
		if (!this.mbLinkedToGO)
		{
			if (this.mWrapper == null || !this.mWrapper.mbHasGameObject)
			{
				return;
			}
			this.mbLinkedToGO = true;
			Transform transform = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("ActiveObject");
			if (transform != null)
			{
				this.ActiveObject = transform.gameObject;
			}
			Transform transform2 = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("ActiveLight");
			if (transform2 != null)
			{
				this.mLight = transform2.gameObject.GetComponent<Light>();
				if (this.mLight == null)
				{
					Debug.LogWarning("WL Found an [ActiveLight] but no child thereof?");
				}
			}
			this.mRotCon = this.mWrapper.mGameObjectList[0].GetComponentInChildren<RotateConstantlyScript>();
			if (this.mRotCon != null)
			{
				this.mrRotateSpeed = this.mRotCon.YRot;
			}
			if (this.mLight != null)
			{
				this.mrLightIntensity = this.mLight.intensity;
				this.mLight.intensity = 0f;
			}
			if (this.ActiveObject != null)
			{
				this.ActiveObject.SetActive(false);
			}
		}
		// The light is lit when the attached machine's emptiness matches mbOnWhenEmpty, and never
		// when unattached.
		bool isLit = false;
		if (this.mbAttachedIsEmpty)
		{
			if (this.mbOnWhenEmpty)
			{
				isLit = true;
			}
		}
		else if (!this.mbOnWhenEmpty)
		{
			isLit = true;
		}
		if (!this.mbAttached)
		{
			isLit = false;
		}
		if (this.ActiveObject != null && isLit != this.ActiveObject.activeSelf)
		{
			this.ActiveObject.SetActive(isLit);
		}
		if (this.mRotCon != null)
		{
			if (isLit)
			{
				// Spin-up adds deltaTime per frame until the recorded speed is reached. When the
				// light is off, the speed decays by 5% per frame instead.
				if (this.mRotCon.YRot < this.mrRotateSpeed)
				{
					this.mRotCon.YRot += Time.deltaTime;
				}
			}
			else
			{
				this.mRotCon.YRot *= 0.95f;
			}
		}
		if (this.mLight != null)
		{
			bool fadeOut = !isLit;
			// Lights behind the player and more than 128 away, or whose dot value is below a
			// quality-dependent bound, fade out as if switched off.
			if (this.mDotWithPlayerForwards < 0f && this.mDistanceToPlayer > 128f)
			{
				fadeOut = true;
			}
			if (this.mDotWithPlayerForwards < (float)(-6 - CamDetail.CurrentQualityLevel))
			{
				fadeOut = true;
			}
			if (fadeOut)
			{
				// Each frame keeps 90% of the intensity; from 1.0 it falls below 0.05 after 29
				// frames. At that point the light and active object are turned off.
				this.mLight.intensity *= 0.9f;
				if (this.mLight.intensity < 0.05f)
				{
					this.mLight.enabled = false;
					if (this.ActiveObject != null)
					{
						this.ActiveObject.SetActive(false);
					}
				}
			}
			else
			{
				if (this.mLight.intensity < 0.05f)
				{
					this.mLight.enabled = true;
				}
				if (this.ActiveObject != null)
				{
					this.ActiveObject.SetActive(true);
				}
				this.mLight.enabled = true;
				float targetFactor = 1f;
				float easeRate = 1f;
				// mnUpdates advances in LowFrequencyUpdate, so these patterns follow low-frequency
				// ticks rather than frames. The strobe (3) targets full intensity one tick in five
				// with a fast ease of 30, and the red light (2) is dark for 6 of every 12 ticks.
				if (this.mValue == 2 || this.mValue == 3)
				{
					if (this.mValue == 3)
					{
						if (this.mnUpdates % 5 != 0)
						{
							targetFactor = 0f;
						}
						easeRate = 30f;
					}
					if (this.mValue == 2)
					{
						if (this.mnUpdates % 12 < 6)
						{
							targetFactor = 0f;
						}
						easeRate = 1f;
					}
					this.mLight.intensity += (targetFactor * this.mrLightIntensity - this.mLight.intensity) * Time.deltaTime * easeRate;
				}
				else
				{
					// Other variants ease toward the recorded intensity, closing a deltaTime
					// fraction of the gap each frame.
					this.mLight.intensity += (this.mrLightIntensity - this.mLight.intensity) * Time.deltaTime;
				}
			}
			// Keeps the light's shadow mode in step with mbShadows, assigning it only when the two
			// differ.
			if (this.mLight.shadows == LightShadows.None)
			{
				if (this.mbShadows)
				{
					this.mLight.shadows = LightShadows.Hard;
				}
			}
			else if (!this.mbShadows)
			{
				this.mLight.shadows = LightShadows.None;
			}
		}
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// The layout is two bools followed by two floats written as zero. Read must consume the same
	/// four values in the same order.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		writer.Write(this.mbOnWhenEmpty);
		writer.Write(this.mbShadows);
		float value = 0f;
		writer.Write(value);
		writer.Write(value);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		this.mbOnWhenEmpty = reader.ReadBoolean();
		this.mbShadows = reader.ReadBoolean();
		// The two floats are read and discarded to stay aligned with Write.
		reader.ReadSingle();
		reader.ReadSingle();
	}

	/// <summary>
	/// When true, the light is lit while the attached machine is empty; when false, it is lit while
	/// the machine is not empty.
	/// </summary>
	public bool mbOnWhenEmpty = true;

	public bool mbShadows;

	public bool mbAttached;

	private ConveyorEntity mAttachedConveyor;

	private StorageHopper mAttachedHopper;

	private PowerConsumerInterface mAttachedPCI;

	public string mName = "Someone messed this up";

	private ushort mValue;

	private byte flags;

	private int mnUpdates;

	/// <summary>
	/// Up direction from the placement flags; the attached cell is one step against it.
	/// </summary>
	public Vector3 mUp;

	/// <summary>
	/// Written by LowFrequencyUpdate and read every frame by UnityUpdate.
	/// </summary>
	public bool mbAttachedIsEmpty;

	/// <summary>
	/// Recorded from the model's rotator when linking; spin-up stops once this speed is reached.
	/// </summary>
	private float mrRotateSpeed;

	private bool mbLinkedToGO;

	private Light mLight;

	/// <summary>
	/// Recorded from the model's light when linking; fade-in and blinking ease toward it.
	/// </summary>
	private float mrLightIntensity;

	private GameObject ActiveObject;

	private RotateConstantlyScript mRotCon;

	private bool mbJustLoaded;
}
