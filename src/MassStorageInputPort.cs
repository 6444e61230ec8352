/*
 * Moves an item held by this machine into a network of mass storage crates, using a drone that is
 * simulated on the low-frequency thread and animated on the Unity thread. LowFrequencyUpdate runs
 * a state machine with these steps: attach to a crate on one of the four horizontal neighbours,
 * wait for an item, choose and lock a target crate, send the drone, add the item, then bring the
 * drone back. The two threads share mrCarryTimer. UnityUpdate holds it at 1 while the drone is
 * moving and sets it to 0 once the drone has landed, so the low-frequency countdown only finishes
 * after the animation does.
 */
using System;
using UnityEngine;

public class MassStorageInputPort : MachineEntity
{
	/// <summary>
	/// Starts in Unknown so the first low-frequency tick looks for a crate. The facing vector is
	/// built from the rotation bits in flags and is used later to aim the idle drone.
	/// </summary>
	public MassStorageInputPort(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool fromDisk)
		: base(eSegmentEntity.MassStorageInputPort, SpawnableObjectEnum.MassStorageInputPort, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		this.meState = MassStorageInputPort.eState.Unknown;
		this.mbNeedsLowFrequencyUpdate = true;
		this.mbNeedsUnityUpdate = true;
		this.mForwards = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.forward;
		this.mForwards.Normalize();
		// This overrides the field initializer of 10, so a search starts at 1. The limit grows by
		// 1 after each pass that finds no close or free crate.
		this.mrMaxSearchDistance = 1f;
	}

	/// <summary>
	/// Compares squared lengths, so no square root is needed, and the test is strict. An adjacent
	/// crate at offset (1,0,0) has sqrMagnitude 1, which fails against a limit of 1 and passes once
	/// the limit is 2.
	/// </summary>
	private bool IsCrateCloseEnough(MassStorageCrate lCrate)
	{
		float offsetX = (float)this.mnX - (float)lCrate.mnX;
		float offsetY = (float)this.mnY - (float)lCrate.mnY;
		float offsetZ = (float)this.mnZ - (float)lCrate.mnZ;
		Vector3 offset = new Vector3(offsetX, offsetY, offsetZ);
		return offset.sqrMagnitude < this.mrMaxSearchDistance * this.mrMaxSearchDistance;
	}

	public override void LowFrequencyUpdate()
	{
		if (this.meState == MassStorageInputPort.eState.Unknown)
		{
			this.SetNewState(MassStorageInputPort.eState.LookingForAttachedStorage);
		}
		if (this.meState == MassStorageInputPort.eState.LookingForAttachedStorage)
		{
			this.LookForAttachedStorage();
		}
		// Runs on every tick after the attach attempt, so a port with no neighbouring crate keeps
		// retrying, and its state timer is reset each time.
		if (this.mAttachedCrate == null)
		{
			this.SetNewState(MassStorageInputPort.eState.LookingForAttachedStorage);
			return;
		}
		if (this.meState == MassStorageInputPort.eState.Idling)
		{
			// The switch to SearchingForStorage skips SetNewState, so the state timer is not
			// reset, and the search block below runs in this same tick.
			if (this.mCarriedItem != null)
			{
				this.meState = MassStorageInputPort.eState.SearchingForStorage;
				this.mbCarriedCubeNeedsConfiguring = true;
			}
			this.mrStateTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;
		}
		if (this.meState == MassStorageInputPort.eState.SearchingForStorage)
		{
			if (this.mCarriedItem == null)
			{
				Debug.LogWarning("Error, MSIP SearchingForStorage but not carrying item?!");
				this.meState = MassStorageInputPort.eState.Idling;
				return;
			}
			if (this.mAttachedCrate.GetCenter() == null)
			{
				return;
			}
			int count = this.mAttachedCrate.GetCenter().mConnectedCrates.Count;
			// First pass: look for a crate that already holds a slot with the same mType as the
			// carried item. The crate must also have free space and must not be locked. The first
			// such crate that is too far ends the whole tick.
			for (int i = 0; i < count; i++)
			{
				MassStorageCrate massStorageCrate = this.mAttachedCrate.GetCenter().mConnectedCrates[i];
				for (int j = 0; j < massStorageCrate.mItems.Length; j++)
				{
					if (massStorageCrate.LocalFreeStorage != 0)
					{
						if (massStorageCrate.mrInputLockTimer <= 0f)
						{
							if (massStorageCrate.mItems[j] != null)
							{
								if (!this.IsCrateCloseEnough(massStorageCrate))
								{
									this.mrMaxSearchDistance += 1f;
									return;
								}
								if (massStorageCrate.mItems[j].mType == this.mCarriedItem.mType)
								{
									this.mTargetCrate = massStorageCrate;
									this.mTargetCrate.mrInputLockTimer = 5f;
									this.mrCarryTimer = -1f;
									this.SetNewState(MassStorageInputPort.eState.SendingDrone);
									return;
								}
							}
						}
					}
				}
			}
			// Second pass: fall back to any free, unlocked crate, starting with the centre.
			// AssignTargetCrateIfFree does not check distance, so only the attached crate's
			// distance limits this pass.
			if (!this.IsCrateCloseEnough(this.mAttachedCrate))
			{
				this.mrMaxSearchDistance += 1f;
				return;
			}
			if (this.AssignTargetCrateIfFree(this.mAttachedCrate.GetCenter()))
			{
				return;
			}
			for (int k = 0; k < count; k++)
			{
				MassStorageCrate lCrate = this.mAttachedCrate.GetCenter().mConnectedCrates[k];
				if (this.AssignTargetCrateIfFree(lCrate))
				{
					return;
				}
			}
			// Nothing in this class lowers mrMaxSearchDistance, so after a failed pass the reach
			// stays larger for every later item.
			this.mrStateTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;
			this.mrMaxSearchDistance += 1f;
		}
		if (this.meState == MassStorageInputPort.eState.SendingDrone)
		{
			if (this.mCarriedItem == null)
			{
				Debug.LogError("Error, trying to send drone, but not carrying an item");
			}
			if (this.mTargetCrate == null)
			{
				Debug.LogError("Error, trying to send drone, but TargetCrate is null!");
			}
			// mrStateTimer is 0 only on the first tick after SetNewState, so the drone target is
			// set once per trip. That first tick also overwrites the -1 carry timer left by the
			// crate assignment.
			if (this.mrStateTimer == 0f)
			{
				this.mUnityDroneTarget = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(this.mTargetCrate.mnX, this.mTargetCrate.mnY, this.mTargetCrate.mnZ) + new Vector3(0.5f, 1.5f, 0.5f);
				this.mrCarryDistance = 5f;
				this.mrCarryTimer = this.mrCarryDistance;
			}
			this.mrCarryTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			if (this.mrCarryTimer < 0f)
			{
				// Delivery clears the crate's input lock so other ports can target it again. It
				// also drops the carried item and flags the clamp model for rebuilding, and the
				// return leg counts down from mrCarryDistance.
				this.mTargetCrate.AddItem(this.mCarriedItem);
				this.mTargetCrate.mrInputLockTimer = 0f;
				this.mTargetCrate = null;
				this.SetNewState(MassStorageInputPort.eState.RetrievingDrone);
				this.mrCarryTimer = 1f;
				this.mCarriedItem = null;
				this.mrCarryTimer = this.mrCarryDistance;
				this.mbCarriedCubeNeedsConfiguring = true;
			}
			this.mrStateTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;
		}
		if (this.meState == MassStorageInputPort.eState.RetrievingDrone)
		{
			this.mrCarryTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			if (this.mrCarryTimer < 0f)
			{
				this.SetNewState(MassStorageInputPort.eState.Idling);
			}
			this.mrStateTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;
		}
	}

	/// <summary>
	/// Claims a crate that has free space and is not locked. It sets a 5-second input lock so other
	/// ports skip the crate while this drone is on its way.
	/// </summary>
	private bool AssignTargetCrateIfFree(MassStorageCrate lCrate)
	{
		if (lCrate.LocalFreeStorage == 0)
		{
			return false;
		}
		if (lCrate.mrInputLockTimer > 0f)
		{
			return false;
		}
		this.mTargetCrate = lCrate;
		this.mTargetCrate.mrInputLockTimer = 5f;
		this.mrCarryTimer = -1f;
		this.SetNewState(MassStorageInputPort.eState.SendingDrone);
		return true;
	}

	/// <summary>
	/// Checks x-1, x+1, z-1 and z+1 at the same height, in that order. It attaches to the first
	/// crate that is a centre or already knows its centre, so a crate not yet joined to a network
	/// is passed over.
	/// </summary>
	private void LookForAttachedStorage()
	{
		for (int i = 0; i < 4; i++)
		{
			long x = this.mnX;
			long y = this.mnY;
			long z = this.mnZ;
			if (i == 0)
			{
				x -= 1L;
			}
			if (i == 1)
			{
				x += 1L;
			}
			if (i == 2)
			{
				z -= 1L;
			}
			if (i == 3)
			{
				z += 1L;
			}
			Segment segment = this.AttemptGetSegment(x, y, z);
			if (segment == null)
			{
				segment = WorldScript.instance.GetSegment(x, y, z);
				if (segment == null)
				{
					Debug.Log("LookForAttachedStorage did not find segment");
					continue;
				}
			}
			ushort cube = segment.GetCube(x, y, z);
			if (cube == eCubeTypes.MassStorageCrate)
			{
				MassStorageCrate massStorageCrate = segment.FetchEntity(eSegmentEntity.MassStorageCrate, x, y, z) as MassStorageCrate;
				if (massStorageCrate == null)
				{
					continue;
				}
				if (massStorageCrate.mbIsCenter || massStorageCrate.GetCenter() != null)
				{
					this.mAttachedCrate = massStorageCrate;
					this.SetNewState(MassStorageInputPort.eState.Idling);
					break;
				}
			}
		}
	}

	/// <summary>
	/// Every state change made through here restarts mrStateTimer, which the SendingDrone branch
	/// uses to detect its first tick.
	/// </summary>
	private void SetNewState(MassStorageInputPort.eState lNewState)
	{
		this.meState = lNewState;
		this.mrStateTimer = 0f;
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		this.mbLinkedToGO = false;
	}

	/// <summary>
	/// Clearing mbLinkedToGO makes the next UnityUpdate look up the drone objects again and rebuild
	/// the carried model.
	/// </summary>
	public override void UnitySuspended()
	{
		this.mbLinkedToGO = false;
		this.CarryDrone = null;
		if (this.mCarriedObjectItem != null)
		{
			UnityEngine.Object.Destroy(this.mCarriedObjectItem);
		}
		this.mCarriedObjectItem = null;
		this.CarryDroneClamp = null;
	}

	public override void UnityUpdate()
	{
		// The first linked frame only caches the drone and clamp objects and records the rest
		// position. Animation begins on the following frame.
		if (!this.mbLinkedToGO)
		{
			if (this.mWrapper == null)
			{
				return;
			}
			if (this.mWrapper.mGameObjectList == null)
			{
				return;
			}
			if (this.mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("MSIP missing game object #0 (GO)?");
			}
			this.CarryDrone = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("CarryDrone").gameObject;
			this.CarryDroneClamp = this.mWrapper.mGameObjectList[0].gameObject.transform.Search("ClampPoint").gameObject;
			this.mUnityDroneRestPos = this.CarryDrone.transform.position;
			this.mUnityDronePos = this.CarryDrone.transform.position;
			this.mbCarriedCubeNeedsConfiguring = true;
			this.mbLinkedToGO = true;
			return;
		}
		else
		{
			if (this.meState == MassStorageInputPort.eState.Idling || this.meState == MassStorageInputPort.eState.SearchingForStorage)
			{
				Vector3 idleFacing = this.mForwards;
				idleFacing.x += 0.1f;
				idleFacing.Normalize();
				// Eases the drone's forward vector a fraction of the gap each frame toward the
				// machine's facing, nudged slightly along x.
				this.CarryDrone.transform.forward += (idleFacing - this.CarryDrone.transform.forward) * Time.deltaTime * 0.5f;
			}
			if (this.meState == MassStorageInputPort.eState.SendingDrone)
			{
				// A zero target means the low-frequency thread has not yet set one, so the drone
				// waits.
				if (this.mUnityDroneTarget == Vector3.zero)
				{
					return;
				}
				Vector3 toTarget = this.mUnityDroneTarget - this.mUnityDronePos;
				float targetDistance = toTarget.magnitude;
				toTarget /= targetDistance;
				// Within 0.1 of the target, the drone sinks at 1 unit per second. Starting from
				// the cruise height of 0.25, it must fall a full unit to pass -0.75, and only then
				// is the carry timer released. Until then it stays at 1.
				if (targetDistance < 0.1f)
				{
					this.mrDroneHeight -= Time.deltaTime;
					if (this.mrDroneHeight < -0.75f)
					{
						this.mrCarryTimer = 0f;
					}
					else
					{
						this.mrCarryTimer = 1f;
					}
				}
				else
				{
					this.mrCarryTimer = 1f;
					// While travelling, the drone first climbs to mrDroneTargetHeight, spinning 1
					// degree per frame. After that it moves horizontally toward the target at 1
					// unit per second.
					if (this.mrDroneHeight < this.mrDroneTargetHeight)
					{
						this.mrDroneHeight += Time.deltaTime;
						this.CarryDrone.transform.Rotate(0f, 1f, 0f);
					}
					else
					{
						this.mUnityDronePos += toTarget * Time.deltaTime;
					}
				}
				this.CarryDrone.transform.position = this.mUnityDronePos + new Vector3(0f, this.mrDroneHeight, 0f);
				Vector3 targetTurn = toTarget - this.CarryDrone.transform.forward;
				if (toTarget != Vector3.zero)
				{
					// Turning ignores the vertical component, so the drone only yaws toward its
					// destination.
					targetTurn.y = 0f;
					this.CarryDrone.transform.forward += targetTurn * Time.deltaTime * 2.5f;
				}
			}
			if (this.mbCarriedCubeNeedsConfiguring)
			{
				this.mbCarriedCubeNeedsConfiguring = false;
				if (this.mCarriedObjectItem != null)
				{
					UnityEngine.Object.Destroy(this.mCarriedObjectItem);
				}
				if (this.mCarriedItem != null)
				{
					ItemType type = this.mCarriedItem.mType;
					// Only non-cube-stack items get a model on the clamp. The model is looked up
					// through the item's entry and the spawnable object table, then parented to
					// the clamp with zero local offset.
					if (type != ItemType.ItemCubeStack)
					{
						int index = (int)ItemEntry.mEntries[this.mCarriedItem.mnItemID].Object;
						GameObject objectToSpawn = SpawnableObjectManagerScript.instance.maSpawnableObjects[index];
						this.mCarriedObjectItem = (GameObject)UnityEngine.Object.Instantiate(objectToSpawn, this.CarryDroneClamp.transform.position, this.CarryDroneClamp.transform.rotation);
						this.mCarriedObjectItem.transform.parent = this.CarryDroneClamp.transform;
						this.mCarriedObjectItem.transform.localPosition = Vector3.zero;
						this.mCarriedObjectItem.transform.rotation = Quaternion.identity;
						this.mCarriedObjectItem.SetActive(true);
					}
				}
			}
			if (this.meState == MassStorageInputPort.eState.RetrievingDrone)
			{
				Vector3 toRest = this.mUnityDroneRestPos - this.mUnityDronePos;
				float restDistance = toRest.magnitude;
				toRest /= restDistance;
				// Near the rest point, the drone snaps to it and sinks until its height goes below
				// 0. That sets the carry timer to 0, which lets the low-frequency thread return to
				// Idling.
				if (restDistance < 0.1f)
				{
					this.mrDroneHeight -= Time.deltaTime;
					this.mUnityDronePos = this.mUnityDroneRestPos;
					if (this.mrDroneHeight < 0f)
					{
						this.mrCarryTimer = 0f;
					}
					else
					{
						this.mrCarryTimer = 1f;
					}
				}
				else
				{
					this.mrCarryTimer = 1f;
					if (this.mrDroneHeight < this.mrDroneTargetHeight)
					{
						this.mrDroneHeight += Time.deltaTime;
						this.CarryDrone.transform.Rotate(0f, 1f, 0f);
					}
					else
					{
						this.mUnityDronePos += toRest * Time.deltaTime;
					}
				}
				this.CarryDrone.transform.position = this.mUnityDronePos + new Vector3(0f, this.mrDroneHeight, 0f);
				Vector3 restTurn = toRest - this.CarryDrone.transform.forward;
				if (restDistance > 0f && toRest != Vector3.zero)
				{
					restTurn.y = 0f;
					this.CarryDrone.transform.forward += restTurn * Time.deltaTime * 2.5f;
				}
			}
			return;
		}
	}

	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		HolobaseVisualisationParameters holobaseVisualisationParameters = holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
		// Shows the port in the holobase as a red preview cube.
		holobaseVisualisationParameters.Color = Color.red;
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}

	/// <summary>
	/// Cruise height above mUnityDronePos that the drone climbs to before moving horizontally.
	/// </summary>
	private float mrDroneTargetHeight = 0.25f;

	public MassStorageInputPort.eState meState;

	/// <summary>
	/// Neighbouring crate whose centre links this port to the crate network. It is null until
	/// LookForAttachedStorage succeeds.
	/// </summary>
	private MassStorageCrate mAttachedCrate;

	/// <summary>
	/// Crate locked for the current trip. It is cleared once the item is added.
	/// </summary>
	private MassStorageCrate mTargetCrate;

	/// <summary>
	/// Nothing in this class assigns a non-null item. The port leaves Idling as soon as this
	/// becomes non-null.
	/// </summary>
	public ItemBase mCarriedItem;

	/// <summary>
	/// Shared countdown. The low-frequency thread subtracts its time step, while UnityUpdate
	/// overwrites the value with 1 or 0 depending on the drone's progress.
	/// </summary>
	public float mrCarryTimer;

	public float mrCarryDistance;

	/// <summary>
	/// Vertical offset added to mUnityDronePos. It rises to mrDroneTargetHeight during travel and
	/// falls below zero on landing.
	/// </summary>
	private float mrDroneHeight;

	public float mrMaxSearchDistance = 10f;

	private Vector3 mForwards;

	public float mrStateTimer;

	private bool mbLinkedToGO;

	private GameObject CarryDrone;

	private GameObject CarryDroneClamp;

	private GameObject mCarriedObjectItem;

	private bool mbCarriedCubeNeedsConfiguring;

	private Vector3 mUnityDronePos;

	/// <summary>
	/// Stays zero until the first SendingDrone tick computes it, which holds the Unity animation
	/// back until then.
	/// </summary>
	private Vector3 mUnityDroneTarget;

	private Vector3 mUnityDroneRestPos;

	/// <summary>
	/// States normally advance in declaration order. After RetrievingDrone the port returns to
	/// Idling, and any tick without an attached crate sends it back to LookingForAttachedStorage.
	/// </summary>
	public enum eState
	{
		Unknown,
		LookingForAttachedStorage,
		Idling,
		SearchingForStorage,
		SendingDrone,
		RetrievingDrone
	}
}
