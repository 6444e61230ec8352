/*
 * Keeps every loose collectable in one list and runs their life cycle on Unity's main thread.
 * Other threads call QueueCollectableSpawn, which appends to the queue under SpawnQueueLock.
 * Update moves at most one queued entry per frame into SpawnCollectable, which instantiates the
 * prefab and adds it to maCollectables. Update also trims that list to a cap. UpdateCollision
 * takes a collector's position, pulls grounded items toward it, collects at most one and discards
 * far-off items. Start must run before any spawn, since it creates both lists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class OldCollectableManager : MonoBehaviour
{
	public ParticleSystem CollectParticles = default(ParticleSystem);

	public GameObject mCollectablePrefab = default(GameObject);

	public GameObject mCurrencyPrefab = default(GameObject);

	public GameObject mCollectableHolder = default(GameObject);

	public GameObject mGlowStickPrefab = default(GameObject);

	/// <summary>
	/// Set in Start; if more than one manager starts, the last one to start wins.
	/// </summary>
	public static OldCollectableManager instance = default(OldCollectableManager);

	public List<GameObject> maCollectables = default(List<GameObject>);

	/// <summary>
	/// Filled by QueueCollectableSpawn from any thread and emptied by Update; it is touched only
	/// while SpawnQueueLock is held.
	/// </summary>
	private List<CollectableQueueEntry> maSpawnQueue = default(List<CollectableQueueEntry>);

	/// <summary>
	/// Static, so every manager instance shares this one lock.
	/// </summary>
	private static UnityEngine.Object SpawnQueueLock = new UnityEngine.Object();

	private int mnUpdates = 0;

	/// <summary>
	/// Compared against squared distances: 512 * 512 = 262144, so items farther than 512 units from
	/// the collector can be dumped.
	/// </summary>
	public float mrDumpRange = 512f * 512f;

	private void Start()
	{
		OldCollectableManager.instance = this;
		// Every collectable and glowstick is parented under this object, so it must exist in the
		// scene when Start runs.
		this.mCollectableHolder = GameObject.Find("_Collectables");
		if (this.mCollectablePrefab == null)
		{
			Debug.LogError("Error, missing generic collectable prefab");
		}
		// Prefabs are deactivated so their instances start inactive and are switched on only after
		// setup.
		this.mCollectablePrefab.SetActive(false);
		if (this.mCurrencyPrefab == null)
		{
			Debug.LogError("Error, missing generic currency prefab");
		}
		this.mCurrencyPrefab.SetActive(false);
		if (this.mGlowStickPrefab == null)
		{
			Debug.LogError("Error, missing glowstick prefab");
		}
		this.mGlowStickPrefab.SetActive(false);
		this.maSpawnQueue = new List<CollectableQueueEntry>();
		this.maCollectables = new List<GameObject>();
	}

	private void Update()
	{
		this.mnUpdates++;
		// TryEnter does not block: if another thread holds the lock, this frame skips the queue
		// and the next frame tries again.
		if (Monitor.TryEnter(OldCollectableManager.SpawnQueueLock))
		{
			try
			{
				if (this.maSpawnQueue.Count > 0)
				{
					// Only the oldest entry is spawned per frame, so a burst of 30 queued items
					// takes 30 frames to appear.
					this.SpawnCollectable(this.maSpawnQueue[0].lUnityPos, this.maSpawnQueue[0].lType, this.maSpawnQueue[0].lnValue, this.maSpawnQueue[0].lForwards, this.maSpawnQueue[0].lrSpeed);
					this.maSpawnQueue.RemoveAt(0);
				}
			}
			finally
			{
				Monitor.Exit(OldCollectableManager.SpawnQueueLock);
			}
		}
		// Survival keeps only the 10 newest entries; the oldest is destroyed and dropped from the
		// list.
		if (WorldScript.meGameMode == eGameMode.eSurvival)
		{
			if (this.maCollectables.Count > 10)
			{
				UnityEngine.Object.Destroy(this.maCollectables[0].GetComponent<MeshFilter>().mesh);
				UnityEngine.Object.Destroy(this.maCollectables[0]);
				this.maCollectables.RemoveAt(0);
			}
		}
		else
		{
			// Outside survival the cap is 512 items, and it drops to 32 when the frame rate falls
			// below 30.
			int lnMaxCollectables = 512;
			if (CamDetail.FPS < 30f)
			{
				lnMaxCollectables = 32;
			}
			if (this.maCollectables.Count > lnMaxCollectables)
			{
				// Instead of the oldest item, one rotating slot is checked per frame. With 33
				// items and mnUpdates at 100, slot 100 % 33 = 1 is examined. Resources and
				// craftable items are kept, so the list can stay above the cap.
				int index = this.mnUpdates % this.maCollectables.Count;
				ushort mType = this.maCollectables[index].GetComponent<CollectableScript>().mType;
				if (!BuildPermissionScript.IsResource(mType) && !CraftingManager.IsCraftable(mType))
				{
					UnityEngine.Object.Destroy(this.maCollectables[index].GetComponent<MeshFilter>().mesh);
					UnityEngine.Object.Destroy(this.maCollectables[index]);
					this.maCollectables.RemoveAt(index);
				}
			}
		}
	}

	/// <summary>
	/// Prepare reads this transform, so position and forward must be set before it is called.
	/// </summary>
	public void ThrowGlowstick(Vector3 lPos, Vector3 direction)
	{
		GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(this.mGlowStickPrefab, lPos, Quaternion.identity);
		gameObject.transform.parent = this.mCollectableHolder.transform;
		gameObject.transform.position = lPos;
		gameObject.transform.forward = direction;
		gameObject.GetComponent<PhysicsObjectScript>().Prepare();
		gameObject.SetActive(true);
	}

	/// <summary>
	/// Callable from any thread; the spawn itself happens later in Update. Type 0 is rejected with
	/// an error and nothing is queued.
	/// </summary>
	public void QueueCollectableSpawn(Vector3 lUnityPos, ushort lType, ushort lnValue, Vector3 lForwards, float lrSpeed)
	{
		if (lType == 0)
		{
			Debug.LogError("Cannot queue Collectable with Type 0!");
		}
		else
		{
			Monitor.Enter(OldCollectableManager.SpawnQueueLock);
			try
			{
				CollectableQueueEntry collectableQueueEntry = new CollectableQueueEntry();
				collectableQueueEntry.lUnityPos = lUnityPos;
				collectableQueueEntry.lType = lType;
				collectableQueueEntry.lnValue = lnValue;
				collectableQueueEntry.lForwards = lForwards;
				collectableQueueEntry.lrSpeed = lrSpeed;
				this.maSpawnQueue.Add(collectableQueueEntry);
			}
			finally
			{
				Monitor.Exit(OldCollectableManager.SpawnQueueLock);
			}
		}
	}

	/// <summary>
	/// Must run on the main thread because it instantiates objects. A zero forward vector is
	/// replaced by up so the object gets a defined facing.
	/// </summary>
	public void SpawnCollectable(Vector3 lUnityPos, ushort lType, ushort lnValue, Vector3 lForwards, float lrSpeed)
	{
		if (!WorldScript.mbIsServer)
		{
			Debug.Log("Spawning client collectable");
		}
		if (lForwards == Vector3.zero)
		{
			lForwards = Vector3.up;
		}
		if (lType == 0)
		{
			Debug.LogError("Can't spawn type 0!");
		}
		GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(this.mCollectablePrefab, lUnityPos, Quaternion.identity);
		gameObject.transform.parent = this.mCollectableHolder.transform;
		gameObject.transform.position = lUnityPos;
		gameObject.transform.forward = lForwards;
		// lrSpeed scales the prefab's own speed rather than replacing it, so a value of 1 keeps
		// the default.
		gameObject.GetComponent<CollectableScript>().mrSpeed *= lrSpeed;
		gameObject.GetComponent<CollectableScript>().SetType(lType, 1, lnValue);
		gameObject.SetActive(true);
		this.maCollectables.Add(gameObject);
	}

	/// <summary>
	/// Returns the one item collected in this call, or null if none was within collect range.
	/// </summary>
	public CollectableScript UpdateCollision(Vector3 lPos, float lrMagRange, float lrMagStrength, float lrCollectRange, bool lbDoNotCollectCraftedItems)
	{
		// Both ranges are squared once so every distance test can use sqrMagnitude without a
		// square root.
		lrMagRange *= lrMagRange;
		lrCollectRange *= lrCollectRange;
		CollectableScript result = null;
		for (int i = 0; i < this.maCollectables.Count; i++)
		{
			CollectableScript component = this.maCollectables[i].GetComponent<CollectableScript>();
			if (lbDoNotCollectCraftedItems && CraftingManager.IsCraftable(component.mType))
			{
				continue;
			}
			// Items still in flight, or awake for less than 2 seconds, are skipped entirely: they
			// are not pulled, collected or dumped.
			if (!component.mbOnGround)
			{
				continue;
			}
			if (component.mrAwakeTime < 2f)
			{
				continue;
			}
			Vector3 lOffset = lPos - component.mUnityPosition;
			float sqrMagnitude = lOffset.sqrMagnitude;
			if (sqrMagnitude < lrMagRange)
			{
				// Pull falls off linearly with squared distance. With a range of 8 (64 squared)
				// and an item 4 away (16), pull is (1 - 16/64) * strength = 0.75 * strength.
				float lrPull = sqrMagnitude / lrMagRange;
				lrPull = 1f - lrPull;
				lrPull *= lrMagStrength;
				lOffset.Normalize();
				// Pull is added only while the item moves slower than 2 units per second (squared
				// speed 4), which limits how far the magnet can speed it up.
				if (component.mVel.sqrMagnitude < 4f)
				{
					component.mVel += lrPull * lOffset;
				}
				if (sqrMagnitude < lrCollectRange)
				{
					// Unity defers Destroy to the end of the frame, so the caller can still read
					// the returned script this frame. The loop stops after this first collection.
					result = this.maCollectables[i].GetComponent<CollectableScript>();
					this.CollectParticles.transform.position = component.mUnityPosition;
					this.CollectParticles.Emit(20);
					UnityEngine.Object.Destroy(this.maCollectables[i].GetComponent<MeshFilter>().mesh);
					UnityEngine.Object.Destroy(this.maCollectables[i]);
					this.maCollectables.RemoveAt(i);
					i--;
					break;
				}
			}
			else if (sqrMagnitude > this.mrDumpRange)
			{
				ushort mType = component.mType;
				if (!BuildPermissionScript.IsResource(mType) && !CraftingManager.IsCraftable(mType))
				{
					UnityEngine.Object.Destroy(this.maCollectables[i]);
					this.maCollectables.RemoveAt(i);
					i--;
				}
			}
		}
		return result;
	}

	public void SpawnDoodad()
	{
	}
}
