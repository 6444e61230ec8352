/*
 * Pulls items that match a chosen exemplar out of an attached mass-storage crate group and hands
 * them to a neighbouring storage hopper or conveyor. LowFrequencyUpdate runs a state machine. It
 * finds a crate beside the machine and idles until some crate in the group holds the exemplar. It
 * then locks that crate and counts a carry timer down, removes the item, and counts down again for
 * the return trip. Once the drone is back, it tries to offload on each tick. The Unity thread
 * animates the drone and rewrites mrCarryTimer each frame, holding it at 1 while the drone flies
 * and 0 on arrival, so a linked machine's trips end only when the visible flight ends. Dirty flags
 * pass exemplar and cargo changes from the low-frequency side to the Unity side for rebuilding the
 * models.
 */
using System;
using System.IO;
using UnityEngine;

public class MassStorageOutputPort : MachineEntity
{
	/// <summary>
	/// A normal trip runs Unknown, LookingForAttachedStorage, Idling, SendingDrone,
	/// RetrievingDrone, DroppingOff and then back to Idling.
	/// </summary>
	public enum eState
	{
		Unknown,
		LookingForAttachedStorage,
		Idling,
		SendingDrone,
		RetrievingDrone,
		DroppingOff
	}

	public MassStorageOutputPort.eState meState;

	/// <summary>
	/// Crate found beside the machine by LookForAttachedStorage; while it is null, every
	/// low-frequency tick returns to searching.
	/// </summary>
	private MassStorageCrate mAttachedCrate;

	/// <summary>
	/// Crate the current trip visits; its mrOutputLockTimer is held at 5 while the drone is on its
	/// way there.
	/// </summary>
	private MassStorageCrate mSourceCrate;

	/// <summary>
	/// Item kind to fetch; while it is null, UpdateIdling starts no trips.
	/// </summary>
	public ItemBase Exemplar;

	public ItemBase mCarriedItem;

	/// <summary>
	/// A value of -1 marks a trip whose timer has not been started yet; UpdateSendingDrone replaces
	/// it only on an exact match.
	/// </summary>
	public float mrCarryTimer;

	public float mrCarryDistance;

	private Vector3 mForwards;

	private float mrDroneHeight;

	private float mrDroneTargetHeight;

	private bool mbHoloPreviewDirty;

	public float mrStateTimer;

	private bool mbLinkedToGO;

	private GameObject CarryDrone;

	private GameObject CarryDroneClamp;

	private GameObject Thrust_Particles;

	private GameObject mCarriedObjectItem;

	private GameObject HoloPreview;

	private GameObject HoloCubePreview;

	/// <summary>
	/// Set when the carried item changes; UnityUpdate consumes it by calling ConfigureCarry to
	/// rebuild the carried model.
	/// </summary>
	private bool mbCarriedCubeNeedsConfiguring;

	private Vector3 mUnityDronePos;

	private Vector3 mUnityDroneTarget;

	/// <summary>
	/// Drone position captured when the parts are first linked; the retrieval flight returns the
	/// drone here.
	/// </summary>
	private Vector3 mUnityDroneRestPos;

	/// <summary>
	/// Cleared by SendDroneToCrate so the Unity-space target is computed once per trip.
	/// </summary>
	private bool mbConfiguredDroneTarget;

	public MassStorageOutputPort(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool fromDisk)
		: base(eSegmentEntity.MassStorageOutputPort, SpawnableObjectEnum.MassStorageOutputPort, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		meState = eState.Unknown;
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
		// The rotation encoded in flags turns the world forward axis into this machine's facing,
		// which the idle drone turns toward.
		mForwards = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.forward;
		mForwards.Normalize();
	}

	private void SendDroneToCrate(MassStorageCrate lCrate)
	{
		mSourceCrate = lCrate;
		// An existing lock only produces a log entry; the lock is still taken over below.
		if (mSourceCrate.mrOutputLockTimer > 0f)
		{
			Debug.LogError("Cannot send drone to create, already locked by another!");
		}
		// UpdateSendingDrone writes this 5 back on every tick of the outbound trip.
		mSourceCrate.mrOutputLockTimer = 5f;
		mrCarryTimer = -1f;
		SetNewState(eState.SendingDrone);
		mbConfiguredDroneTarget = false;
	}

	public void SetExemplar(ItemBase lItem)
	{
		if (mSourceCrate != null && mSourceCrate.mrOutputLockTimer > 0f)
		{
			Debug.LogWarning("Warning, changing exemplar whilst we have a SourceCrate locked!");
		}
		// When either the old or the new exemplar is null, the preview is flagged and the value is
		// assigned. A cube stack of the same cube type, or another item with the same ID, returns
		// early without any change. For example, a stack of cube type A replaced by one of type B
		// rebuilds the preview.
		if (Exemplar == null || lItem == null)
		{
			mbHoloPreviewDirty = true;
			if (lItem == null)
			{
				Debug.Log("MSOP Cleared Exemplar");
			}
		}
		else
		{
			if (lItem.mType == ItemType.ItemCubeStack)
			{
				if (Exemplar.mType == ItemType.ItemCubeStack)
				{
					if (((ItemCubeStack)lItem).mCubeType != ((ItemCubeStack)Exemplar).mCubeType)
					{
						mbHoloPreviewDirty = true;
						Debug.Log("MSOP Set Exemplar to different CubeStack type");
					}
					else
					{
						return;
					}
				}
				else
				{
					mbHoloPreviewDirty = true;
					Debug.Log("MSOP Set Exemplar to CubeStack type");
				}
			}
			else if (lItem.mnItemID != Exemplar.mnItemID)
			{
				mbHoloPreviewDirty = true;
				Debug.Log("MSOP Set Exemplar to " + ItemManager.GetItemName(lItem.mnItemID));
			}
			else
			{
				return;
			}
		}
		Exemplar = lItem;
		MarkDirtyDelayed();
	}

	private void UpdateIdling()
	{
		// Cargo still held, for instance restored by Read or left by a failed offload, is flown
		// home and dropped before any new fetch starts.
		if (mCarriedItem != null)
		{
			SetNewState(eState.RetrievingDrone);
		}
		else
		{
			if (Exemplar == null)
			{
				return;
			}
			// The center crate is tried first, then the connected crates in list order. The first
			// unlocked crate that holds the exemplar gets the drone, so at most one trip starts
			// per tick.
			MassStorageCrate center = mAttachedCrate.GetCenter();
			if (center != null)
			{
				if (center.mrOutputLockTimer <= 0f && center.GetItemSlot(Exemplar) != -1)
				{
					SendDroneToCrate(center);
					return;
				}
				int count = center.mConnectedCrates.Count;
				for (int i = 0; i < count; i++)
				{
					if (center.mConnectedCrates[i].mrOutputLockTimer <= 0f && center.mConnectedCrates[i].GetItemSlot(Exemplar) != -1)
					{
						SendDroneToCrate(center.mConnectedCrates[i]);
						break;
					}
				}
			}
		}
	}

	public override void LowFrequencyUpdate()
	{
		// The state checks run in sequence, so a machine in Unknown moves to searching and
		// searches within the same tick. If no crate is found, the null check below returns before
		// any trip logic runs.
		if (meState == eState.Unknown)
		{
			SetNewState(eState.LookingForAttachedStorage);
		}
		if (meState == eState.LookingForAttachedStorage)
		{
			LookForAttachedStorage();
		}
		if (mAttachedCrate == null)
		{
			SetNewState(eState.LookingForAttachedStorage);
			return;
		}
		if (meState == eState.Idling)
		{
			UpdateIdling();
		}
		if (meState == eState.SendingDrone)
		{
			UpdateSendingDrone();
		}
		if (meState == eState.RetrievingDrone)
		{
			// For a linked machine, UnityUpdateRetrievingDrone keeps this at 1 until the drone
			// lands, so the drop-off waits for the animation.
			mrCarryTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			if (mrCarryTimer < 0f)
			{
				SetNewState(eState.DroppingOff);
				return;
			}
		}
		if (meState == eState.DroppingOff)
		{
			if (mCarriedItem == null)
			{
				Debug.LogWarning("Warning, attempting to DroppingOff NULL cargo");
				SetNewState(eState.Idling);
			}
			// Offload is tried once per tick until a neighbour accepts the cargo; the machine
			// stays in DroppingOff meanwhile.
			if (AttemptToOffloadCargo())
			{
				// With mCarriedItem now null, ConfigureCarry only destroys the carried model.
				mbCarriedCubeNeedsConfiguring = true;
				SetNewState(eState.Idling);
				return;
			}
		}
		// Time spent in the current state; ticks that change state and return skip this step,
		// leaving the reset value of 0.
		mrStateTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;
	}

	private void UpdateSendingDrone()
	{
		if (mSourceCrate == null)
		{
			Debug.LogError("Error, trying to send drone, but mSourceCrate is null!");
		}
		mSourceCrate.mrOutputLockTimer = 5f;
		// The trip length is 5 seconds when a game object is linked, otherwise mrCarryDistance + 2
		// = 7 seconds. For a linked machine the Unity side rewrites the timer anyway.
		if ((double)mrCarryTimer == -1.0)
		{
			mrCarryDistance = 5f;
			if (mbLinkedToGO)
			{
				mrCarryTimer = 5f;
			}
			else
			{
				mrCarryTimer = mrCarryDistance + 2f;
			}
		}
		mrCarryTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (mrCarryTimer < 0f)
		{
			// The slot is looked up again because the crate's contents may have changed during the
			// flight.
			int itemSlot = mSourceCrate.GetItemSlot(Exemplar);
			if (itemSlot == -1)
			{
				Debug.LogError("Error, SourceCrate no longer contains item?! (LockTimer was " + mSourceCrate.mrOutputLockTimer + ")");
				SetNewState(eState.RetrievingDrone);
				return;
			}
			mCarriedItem = mSourceCrate.mItems[itemSlot];
			// An ID of -1 is accepted only for cube stacks; any other item with that ID is removed
			// from the crate and not carried.
			if (mCarriedItem.mnItemID == -1 && mCarriedItem.mType != ItemType.ItemCubeStack)
			{
				Debug.LogError("Error, MSOP grabbed back ItemID -1!");
				mCarriedItem = null;
				mSourceCrate.mrOutputLockTimer = 0f;
				mSourceCrate.mItems[itemSlot] = null;
				mSourceCrate.CountUpFreeStorage(false);
				SetNewState(eState.RetrievingDrone);
			}
			else
			{
				// Pickup releases the lock, empties the slot and recounts the crate's free space
				// before the return trip begins.
				mSourceCrate.mrOutputLockTimer = 0f;
				mSourceCrate.mItems[itemSlot] = null;
				mSourceCrate.CountUpFreeStorage(false);
				mbCarriedCubeNeedsConfiguring = true;
				SetNewState(eState.RetrievingDrone);
				if (mbLinkedToGO)
				{
					mrCarryTimer = 5f;
				}
				else
				{
					mrCarryTimer = mrCarryDistance + 2f;
				}
			}
		}
	}

	private bool AttemptToOffloadCargo()
	{
		if (mCarriedItem == null)
		{
			Debug.LogWarning("Warning, attempting to offload NULL cargo");
			return false;
		}
		// The six faces are checked in the order -X, +X, -Y, +Y, -Z, +Z, and the first neighbour
		// that accepts the cargo takes it.
		for (int i = 0; i < 6; i++)
		{
			long lStartX = mnX;
			long lStartY = mnY;
			long lStartZ = mnZ;
			if (i % 6 == 0)
			{
				lStartX--;
			}
			if (i % 6 == 1)
			{
				lStartX++;
			}
			if (i % 6 == 2)
			{
				lStartY--;
			}
			if (i % 6 == 3)
			{
				lStartY++;
			}
			if (i % 6 == 4)
			{
				lStartZ--;
			}
			if (i % 6 == 5)
			{
				lStartZ++;
			}
			Segment segment = AttemptGetSegment(lStartX, lStartY, lStartZ);
			if (segment == null)
			{
				continue;
			}
			ushort cube = segment.GetCube(lStartX, lStartY, lStartZ);
			if (cube == eCubeTypes.StorageHopper)
			{
				StorageHopper storageHopper = segment.FetchEntity(eSegmentEntity.StorageHopper, lStartX, lStartY, lStartZ) as StorageHopper;
				// Hoppers set to Locked or RemoveOnly are skipped, and an AddItem that returns
				// false moves the search on to the next face.
				if (storageHopper != null && storageHopper.mPermissions != StorageHopper.ePermissions.Locked && storageHopper.mPermissions != StorageHopper.ePermissions.RemoveOnly && storageHopper.AddItem(mCarriedItem))
				{
					mCarriedItem = null;
					return true;
				}
				continue;
			}
			if (cube == eCubeTypes.Conveyor)
			{
				ConveyorEntity conveyorEntity = segment.FetchEntity(eSegmentEntity.Conveyor, lStartX, lStartY, lStartZ) as ConveyorEntity;
				// A conveyor accepts the cargo only when it is ready to convey and its lock timer
				// is exactly 0.
				if (conveyorEntity != null && conveyorEntity.mbReadyToConvey && conveyorEntity.mrLockTimer == 0f)
				{
					conveyorEntity.AddItem(mCarriedItem);
					mCarriedItem = null;
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Every state change resets mrStateTimer to 0.
	/// </summary>
	private void SetNewState(eState lNewState)
	{
		meState = lNewState;
		mrStateTimer = 0f;
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
	}

	/// <summary>
	/// Destroys the spawned preview and carried-item objects and drops the prefab references.
	/// mbLinkedToGO is cleared too, so the parts are looked up again on resume.
	/// </summary>
	public override void UnitySuspended()
	{
		mbLinkedToGO = false;
		CarryDrone = null;
		if (mCarriedObjectItem != null)
		{
			UnityEngine.Object.Destroy(mCarriedObjectItem);
		}
		if (HoloPreview != null)
		{
			UnityEngine.Object.Destroy(HoloPreview);
		}
		HoloPreview = null;
		mCarriedObjectItem = null;
		CarryDroneClamp = null;
		Thrust_Particles = null;
	}

	/// <summary>
	/// The first call that finds the wrapper's game object only looks up the drone parts and
	/// returns, so animation starts on the following frame.
	/// </summary>
	public override void UnityUpdate()
	{
		if (!mbLinkedToGO)
		{
			if (mWrapper == null)
			{
				return;
			}
			if (mWrapper.mGameObjectList == null)
			{
				return;
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("MSIP missing game object #0 (GO)?");
			}
			CarryDrone = mWrapper.mGameObjectList[0].gameObject.transform.Search("CarryDrone").gameObject;
			CarryDroneClamp = mWrapper.mGameObjectList[0].gameObject.transform.Search("ClampPoint").gameObject;
			Thrust_Particles = mWrapper.mGameObjectList[0].gameObject.transform.Search("Thrust_Particles").gameObject;
			HoloCubePreview = mWrapper.mGameObjectList[0].gameObject.transform.Search("HoloCube").gameObject;
			HoloCubePreview.SetActive(false);
			// The rest position and the current position start equal, so a retrieval started
			// before any flight finds the drone already home.
			mUnityDroneRestPos = CarryDrone.transform.position;
			mUnityDronePos = CarryDrone.transform.position;
			mbCarriedCubeNeedsConfiguring = true;
			mbLinkedToGO = true;
			return;
		}
		// The old preview object is destroyed before any new one is built, so repeated exemplar
		// changes leave at most one spawned preview.
		if (mbHoloPreviewDirty)
		{
			if (HoloPreview != null)
			{
				UnityEngine.Object.Destroy(HoloPreview);
			}
			if (Exemplar != null)
			{
				// Cube stacks reuse the built-in HoloCube. Other items spawn their own model 1.5
				// units above the machine, with the hologram material, no shadows and a constant
				// spin.
				if (Exemplar.mType == ItemType.ItemCubeStack)
				{
					HoloCubePreview.SetActive(true);
				}
				else
				{
					int lnObjectIndex = (int)ItemEntry.mEntries[Exemplar.mnItemID].Object;
					GameObject gameObject = SpawnableObjectManagerScript.instance.maSpawnableObjects[lnObjectIndex];
					HoloPreview = UnityEngine.Object.Instantiate(gameObject, mWrapper.mGameObjectList[0].gameObject.transform.position + new Vector3(0f, 1.5f, 0f), Quaternion.identity) as GameObject;
					HoloPreview.transform.parent = mWrapper.mGameObjectList[0].gameObject.transform;
					if (HoloPreview.GetComponent<Renderer>() != null)
					{
						HoloPreview.GetComponent<Renderer>().material = PrefabHolder.instance.HoloPreviewMaterial;
						HoloPreview.GetComponent<Renderer>().castShadows = false;
						HoloPreview.GetComponent<Renderer>().receiveShadows = false;
					}
					HoloPreview.gameObject.AddComponent<RotateConstantlyScript>();
					HoloPreview.gameObject.GetComponent<RotateConstantlyScript>().YRot = 1f;
					HoloPreview.gameObject.GetComponent<RotateConstantlyScript>().XRot = 0.35f;
					HoloPreview.SetActive(true);
					HoloCubePreview.SetActive(false);
				}
			}
			else
			{
				HoloCubePreview.SetActive(false);
			}
			mbHoloPreviewDirty = false;
		}
		if (meState == eState.Idling || meState == eState.DroppingOff)
		{
			Vector3 lTargetForwards = mForwards;
			lTargetForwards.x += 0.1f;
			lTargetForwards.Normalize();
			// Each frame the drone moves 0.5 × deltaTime of the way toward the target facing,
			// mForwards nudged 0.1 along x, so it turns gradually instead of snapping.
			CarryDrone.transform.forward += (lTargetForwards - CarryDrone.transform.forward) * Time.deltaTime * 0.5f;
			if (Thrust_Particles.activeSelf)
			{
				Thrust_Particles.SetActive(false);
			}
		}
		else if (!Thrust_Particles.activeSelf)
		{
			Thrust_Particles.SetActive(true);
		}
		if (mbCarriedCubeNeedsConfiguring)
		{
			ConfigureCarry();
		}
		UnityUpdateSendingDrone();
		UnityUpdateRetrievingDrone();
	}

	/// <summary>
	/// Rebuilds the model hanging from the clamp to match mCarriedItem. A cube stack with ID -1
	/// gets no model, and any other item with ID -1 is only logged.
	/// </summary>
	private void ConfigureCarry()
	{
		mbCarriedCubeNeedsConfiguring = false;
		if (mCarriedObjectItem != null)
		{
			UnityEngine.Object.Destroy(mCarriedObjectItem);
		}
		if (mCarriedItem != null)
		{
			if (mCarriedItem.mnItemID == -1)
			{
				if (mCarriedItem.mType != ItemType.ItemCubeStack)
				{
					Debug.LogError("Error, Mass Storage carrying illegal item ID of " + mCarriedItem.mnItemID);
				}
				return;
			}
			int lnObjectIndex = (int)ItemEntry.mEntries[mCarriedItem.mnItemID].Object;
			GameObject gameObject = SpawnableObjectManagerScript.instance.maSpawnableObjects[lnObjectIndex];
			mCarriedObjectItem = UnityEngine.Object.Instantiate(gameObject, CarryDroneClamp.transform.position, CarryDroneClamp.transform.rotation) as GameObject;
			mCarriedObjectItem.transform.parent = CarryDroneClamp.transform;
			mCarriedObjectItem.transform.localPosition = Vector3.zero;
			mCarriedObjectItem.transform.rotation = Quaternion.identity;
			mCarriedObjectItem.SetActive(true);
		}
	}

	/// <summary>
	/// Flight home: away from the rest point, the drone climbs while spinning until it reaches
	/// mrDroneTargetHeight, then moves 1 unit per second toward the rest point. Within 0.1 units it
	/// descends, and at height 0 it snaps into place and sets the timer to 0, which lets
	/// LowFrequencyUpdate move on to DroppingOff.
	/// </summary>
	private void UnityUpdateRetrievingDrone()
	{
		if (meState == eState.RetrievingDrone)
		{
			Vector3 lDirection = mUnityDroneRestPos - mUnityDronePos;
			float magnitude = lDirection.magnitude;
			// When the drone is already at the rest position, the magnitude is 0. The vector
			// becomes NaN, which is why the forward update below is guarded by the magnitude check.
			lDirection /= magnitude;
			if (magnitude < 0.1f)
			{
				mrDroneHeight -= Time.deltaTime;
				if (mrDroneHeight < 0f)
				{
					mrDroneHeight = 0f;
					mUnityDronePos = mUnityDroneRestPos;
					mrCarryTimer = 0f;
				}
				else
				{
					mrCarryTimer = 1f;
				}
			}
			else
			{
				mrCarryTimer = 1f;
				if (mrDroneHeight < mrDroneTargetHeight)
				{
					mrDroneHeight += Time.deltaTime;
					CarryDrone.transform.Rotate(0f, 1f, 0f);
				}
				else
				{
					mUnityDronePos += lDirection * Time.deltaTime;
				}
			}
			CarryDrone.transform.position = mUnityDronePos + new Vector3(0f, mrDroneHeight, 0f);
			Vector3 lForwardsDelta = lDirection - CarryDrone.transform.forward;
			lForwardsDelta.y = 0f;
			if (magnitude > 0f && lForwardsDelta != Vector3.zero)
			{
				CarryDrone.transform.forward += lForwardsDelta * Time.deltaTime * 2.5f;
			}
		}
	}

	/// <summary>
	/// Flight out: the drone climbs and travels as on the way home. Within 0.1 units of the target
	/// it sinks, and only below a height of -0.75 does it set the timer to 0, which lets the pickup
	/// go ahead.
	/// </summary>
	private void UnityUpdateSendingDrone()
	{
		if (meState != eState.SendingDrone)
		{
			return;
		}
		if (!mbConfiguredDroneTarget)
		{
			mbConfiguredDroneTarget = true;
			// The crate's world coordinates are converted into Unity space and offset by (0.5,
			// 1.5, 0.5), which centres the target over the block and 1.5 units above it.
			mUnityDroneTarget = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mSourceCrate.mnX, mSourceCrate.mnY, mSourceCrate.mnZ) + new Vector3(0.5f, 1.5f, 0.5f);
		}
		if (!(mUnityDroneTarget == Vector3.zero))
		{
			Vector3 lDirection = mUnityDroneTarget - mUnityDronePos;
			float magnitude = lDirection.magnitude;
			lDirection /= magnitude;
			if (magnitude < 0.1f)
			{
				mrDroneHeight -= Time.deltaTime;
				if (mrDroneHeight < -0.75f)
				{
					mrCarryTimer = 0f;
				}
				else
				{
					mrCarryTimer = 1f;
				}
			}
			else
			{
				mrCarryTimer = 1f;
				if (mrDroneHeight < mrDroneTargetHeight)
				{
					mrDroneHeight += Time.deltaTime;
					CarryDrone.transform.Rotate(0f, 1f, 0f);
				}
				else
				{
					mUnityDronePos += lDirection * Time.deltaTime;
				}
			}
			CarryDrone.transform.position = mUnityDronePos + new Vector3(0f, mrDroneHeight, 0f);
			Vector3 lForwardsDelta = lDirection - CarryDrone.transform.forward;
			lForwardsDelta.y = 0f;
			CarryDrone.transform.forward += lForwardsDelta * Time.deltaTime * 2.5f;
		}
	}

	/// <summary>
	/// Only the four horizontal neighbours are checked, in the order -X, +X, -Z, +Z. A segment that
	/// AttemptGetSegment cannot supply is requested from WorldScript instead. A crate is accepted
	/// only if it is a center or has one.
	/// </summary>
	private void LookForAttachedStorage()
	{
		for (int i = 0; i < 4; i++)
		{
			long lStartX = mnX;
			long lStartY = mnY;
			long lStartZ = mnZ;
			if (i == 0)
			{
				lStartX--;
			}
			if (i == 1)
			{
				lStartX++;
			}
			if (i == 2)
			{
				lStartZ--;
			}
			if (i == 3)
			{
				lStartZ++;
			}
			Segment segment = AttemptGetSegment(lStartX, lStartY, lStartZ);
			if (segment == null)
			{
				segment = WorldScript.instance.GetSegment(lStartX, lStartY, lStartZ);
				if (segment == null)
				{
					Debug.Log("LookForAttachedStorage did not find segment");
					continue;
				}
			}
			ushort cube = segment.GetCube(lStartX, lStartY, lStartZ);
			if (cube != eCubeTypes.MassStorageCrate)
			{
				continue;
			}
			MassStorageCrate massStorageCrate = segment.FetchEntity(eSegmentEntity.MassStorageCrate, lStartX, lStartY, lStartZ) as MassStorageCrate;
			if (!(massStorageCrate == null))
			{
				if (massStorageCrate.mbIsCenter || massStorageCrate.GetCenter() != null)
				{
					mAttachedCrate = massStorageCrate;
					SetNewState(eState.Idling);
					break;
				}
				continue;
			}
		}
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// Nine zero floats come before the exemplar and the carried item; Read skips the same nine
	/// floats, so the two methods must keep this layout in step.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		float value = 0f;
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		ItemFile.SerialiseItem(Exemplar, writer);
		ItemFile.SerialiseItem(mCarriedItem, writer);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		Exemplar = ItemFile.DeserialiseItem(reader);
		mCarriedItem = ItemFile.DeserialiseItem(reader);
		// State is not saved; Unknown makes the machine search for its crate again, and the dirty
		// flag rebuilds the preview once parts are linked.
		meState = eState.Unknown;
		mbHoloPreviewDirty = true;
		// The same rule as at pickup applies: an ID of -1 is allowed only for cube stacks, so any
		// other such cargo is dropped.
		if (mCarriedItem != null && mCarriedItem.mnItemID == -1 && mCarriedItem.mType != ItemType.ItemCubeStack)
		{
			Debug.LogWarning("Error, saved MSOP had illegal item!");
			mCarriedItem = null;
		}
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		HolobaseVisualisationParameters holobaseVisualisationParameters = holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
		// The machine appears in the holobase as a yellow preview cube.
		holobaseVisualisationParameters.Color = Color.yellow;
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}
}
