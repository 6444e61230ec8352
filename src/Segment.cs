/*
 * Represents one 16 by 16 by 16 block of world cubes, held as a flat cube-type array with a
 * parallel per-cube data array, together with the entities, dropped items, mobs, custom objects
 * and Unity game objects that live in it. Frustrums (on the server, a list of them; on the client,
 * one master) hold the segment loaded, and removing the last one hands the segment to a cleanup
 * queue. A low-frequency update counts down delayed saves, ticks entities and runs a falling-fluid
 * simulation that backs off while nothing moves. Entity, item and mob lists reuse null slots
 * instead of shrinking, and build orders sit in a pooled ring buffer guarded by mQueueLock.
 * CleanUp expects every frustrum to be cleared first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

public class Segment
{
	/// <summary>
	/// Seconds RequestDelayedSave waits before saving; the same value appears there as a literal.
	/// </summary>
	public const float SAVE_DELAY = 30f;

	/// <summary>
	/// Same limit as the literal 500 checked in AddDroppedItem.
	/// </summary>
	public const int MAX_DROPPED_ITEMS_PER_SEGMENT = 500;

	/// <summary>
	/// Same limit as the literal 100 checked in AddMob.
	/// </summary>
	public const int MAX_MOBS_PER_SEGMENT = 100;

	/// <summary>
	/// Source of mnDebugSegmentID; each constructed segment takes the current value and bumps it.
	/// </summary>
	private static int debugSegmentCounter = 0;

	public SegmentObjectScript gameObject;

	/// <summary>
	/// Extra render objects parented under gameObject, one per layer use; made by CreateChildObject
	/// and found by GetChildObject.
	/// </summary>
	public List<SegmentObjectScript> childObjects;

	/// <summary>
	/// Created only when running as server; on clients it stays null and SetClientFrustrum sets
	/// mMasterFrustrum directly.
	/// </summary>
	public List<FrustrumBase> maFrustrums;

	/// <summary>
	/// The first frustrum added; if it is removed, maFrustrums[0] takes its place. RequestSave
	/// flags it as needing a save.
	/// </summary>
	public FrustrumBase mMasterFrustrum;

	public ZipArchive mArchive;

	public long baseX;

	public long baseY;

	public long baseZ;

	/// <summary>
	/// Cube types for the 4096 cubes, indexed (y &lt;&lt; 8) + (z &lt;&lt; 4) + x. Allocated and
	/// released together with maCubeData by GetMemoryBlock and DropMemoryBlock.
	/// </summary>
	public ushort[] maCubes;

	public CubeData[] maCubeData;

	/// <summary>
	/// One list per entity type, indexed by (int)mType, with 100 slots. Removed entities leave null
	/// slots that AddEntity reuses, so readers must skip nulls.
	/// </summary>
	public List<SegmentEntity>[] mEntities;

	public List<DroppedItemData> mDroppedItems;

	public List<MobEntity> mMobs;

	/// <summary>
	/// Keyed by each object's mnDesignId.
	/// </summary>
	public Dictionary<int, List<DynamicCustomObject>> mDynamicCustoms;

	public List<GameObjectWrapper> mGameObjects;

	/// <summary>
	/// Guards maBuildOrders and mnOrderBlockID in QueueBuildOrder, GetOrderBlock and
	/// DropOrderBlock.
	/// </summary>
	public object mQueueLock;

	public int mnVersion;

	public int mnSaves;

	public float mrTimestampForLastChange;

	/// <summary>
	/// Seconds left before a delayed save fires; counted down in LowFrequencyUpdate. A value above
	/// zero also sends ClearFrustrum's cleanup through the disk thread.
	/// </summary>
	public float mrSaveDelay;

	/// <summary>
	/// Interlocked counter of work in progress; ClearFrustrum checks it to decide which cleanup
	/// queue gets the segment.
	/// </summary>
	private int mnProcessing;

	public bool mbDirty;

	public bool mbDoPerlin;

	public bool mbInitialGenerationComplete;

	public bool mbIsEmpty;

	public bool mbSunLit;

	public bool mbHasFaces;

	public bool mbSegmentIsSolid;

	public bool mbPerlinSaysHasFaces;

	public bool mbSaveRequested;

	public bool mbLoadRequested;

	public bool mbWasLoaded;

	public bool mbDestroyed;

	public bool mbHasGameObject;

	public bool mbHasCustoms;

	public int mnNumFaces;

	public bool mbHasAir;

	public bool mbHasNonAir;

	public bool mbOrdersQueueing;

	public bool mbNeedsItemUpdate;

	public bool mbNeedsUnityUpdate;

	public bool mbHasLongRangeGraphics;

	public bool mbNeedsLowFrequencyUpdate;

	public bool mbNeedsTimePassedUpdate;

	/// <summary>
	/// Set when the segment has been handed to the segment updater; AddedFluid uses it so it is
	/// added once, and CleanUp uses it to remove it.
	/// </summary>
	public bool mbIsQueuedForUpdate;

	public bool mbInLocalFrustrum;

	public bool mbUnityUpdateSuspended;

	public RingBuffer<BuildOrder> maBuildOrders;

	public int mnOrderBlockID;

	/// <summary>
	/// Bit flags set by SetLightStatus and cleared by ClearLightStatus; IsLightComplete requires it
	/// to equal exactly 127.
	/// </summary>
	public int mnLightStatus;

	public int mnLightEdgeStatus;

	public bool mbRedoLight;

	public bool mbRedoSunLight;

	public bool mbEverHadLightingPass;

	public bool mbLightingDirty;

	public bool mbGraphicsDirty;

	public bool mbOutOfView;

	public bool mbVisibilityCulled;

	public float mrApproxDistanceToLocalPlayer;

	public int mnDebugSegmentID;

	public SegmentFluid mFluid;

	public Color mHolobaseHighlightCol = Color.white;

	public bool mbHighlightOnHoloBase;

	public bool mbValidateOnly;

	public bool mbHasFluid;

	/// <summary>
	/// Set by AttemptToMoveFluid whenever any fluid cube is examined during a tick; a tick ending
	/// with it false turns fluid handling off.
	/// </summary>
	private bool lbFoundFluid;

	/// <summary>
	/// Counts consecutive fluid ticks in which fluid existed but nothing moved; it sets the length
	/// of the next sleep.
	/// </summary>
	private int TicksWithNoFluidMovement;

	private int mnFluidMoved;

	/// <summary>
	/// Low-frequency updates left to skip before the next fluid tick; AddedFluid resets it to zero.
	/// </summary>
	public int FluidSleepTicks;

	public int mnMagmaCount;

	public bool mbDoingLowFrequencyUpdate;

	/// <summary>
	/// Starts with no cube memory, entities, customs or game objects; those are allocated lazily
	/// later.
	/// </summary>
	public Segment(long x, long y, long z)
	{
		if (WorldScript.mbIsServer)
		{
			maFrustrums = new List<FrustrumBase>(64);
		}
		baseX = x;
		baseY = y;
		baseZ = z;
		mnVersion = 0;
		mnSaves = 0;
		mbDirty = false;
		mbDestroyed = false;
		mbLightingDirty = false;
		mbRedoLight = false;
		mnLightStatus = 0;
		mbSaveRequested = false;
		mbHasFaces = false;
		mbHasGameObject = false;
		mbHasCustoms = false;
		mbIsEmpty = false;
		mbOrdersQueueing = false;
		mbGraphicsDirty = false;
		mEntities = null;
		mDynamicCustoms = null;
		mGameObjects = null;
		mQueueLock = new object();
		mnDebugSegmentID = debugSegmentCounter;
		debugSegmentCounter++;
		mFluid = new SegmentFluid();
		mFluid.mOwner = this;
	}

	/// <summary>
	/// True only once initial generation has finished and CleanUp has not run; neighbouring
	/// segments are checked with this before fluid moves into them.
	/// </summary>
	public bool IsSegmentInAGoodState()
	{
		if (!mbInitialGenerationComplete)
		{
			return false;
		}
		if (mbDestroyed)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Fluid scanning needs the generated cubes, so the flag is set first; ScanForFluid returns
	/// early without it.
	/// </summary>
	public void SetIntialGenerationComplete()
	{
		mbInitialGenerationComplete = true;
		ScanForFluid();
	}

	public void BeginProcessing()
	{
		Interlocked.Increment(ref mnProcessing);
	}

	/// <summary>
	/// The clamp stops an extra EndProcessing from leaving the counter negative, which would make
	/// IsProcessing false for the next BeginProcessing.
	/// </summary>
	public void EndProcessing()
	{
		Interlocked.Decrement(ref mnProcessing);
		if (mnProcessing < 0)
		{
			mnProcessing = 0;
		}
	}

	public bool IsProcessing()
	{
		return mnProcessing > 0;
	}

	/// <summary>
	/// Server only. Clears any fluid sleep so the next low-frequency update runs a fluid tick, and
	/// queues the segment with the updater if it is not queued yet.
	/// </summary>
	public void AddedFluid()
	{
		if (WorldScript.mbIsServer)
		{
			FluidSleepTicks = 0;
			mbHasFluid = true;
			mbNeedsLowFrequencyUpdate = true;
			if (!mbIsQueuedForUpdate)
			{
				WorldScript.instance.mSegmentUpdater.AddSegment(this);
				mbIsQueuedForUpdate = true;
			}
		}
	}

	/// <summary>
	/// Tears the segment down: marks it destroyed so other methods bail out, clears pending load,
	/// save and graphics flags, leaves the updater, drops all graphics, frees cube memory, cleans
	/// up entities, items and mobs, and detaches from the archive. All frustrums must already be
	/// cleared, or it throws at the end.
	/// </summary>
	public void CleanUp()
	{
		mbDestroyed = true;
		mbLoadRequested = false;
		mbDirty = false;
		mbGraphicsDirty = false;
		mbSaveRequested = false;
		if (mbIsQueuedForUpdate)
		{
			WorldScript.instance.mSegmentUpdater.RemoveSegment(this);
		}
		// Passing false drops every entity's graphics, long-range ones included.
		DropGameObjects(false);
		if (maCubes != null)
		{
			maCubes = null;
			maCubeData = null;
		}
		if (mEntities != null)
		{
			for (int i = 0; i < 100; i++)
			{
				List<SegmentEntity> list = mEntities[i];
				if (list == null || list.Count <= 0)
				{
					continue;
				}
				for (int j = 0; j < list.Count; j++)
				{
					SegmentEntity segmentEntity = list[j];
					if (!(segmentEntity == null))
					{
						EntityManager.instance.CleanUpEntity(segmentEntity);
					}
				}
				list.Clear();
			}
			mEntities = null;
		}
		if (mDroppedItems != null)
		{
			// Clients hand their items to ItemManager; the server only drops each item's game
			// object.
			if (!WorldScript.mbIsServer)
			{
				ItemManager.instance.RemoveClientItems(this);
			}
			else
			{
				foreach (DroppedItemData mDroppedItem in mDroppedItems)
				{
					if (!(mDroppedItem == null))
					{
						mDroppedItem.DropGameObject();
					}
				}
			}
		}
		if (mMobs != null)
		{
			for (int k = 0; k < mMobs.Count; k++)
			{
				MobEntity mobEntity = mMobs[k];
				if (!(mobEntity == null))
				{
					MobManager.instance.RemoveMob(mobEntity);
				}
			}
			mMobs = null;
		}
		if (mArchive != null)
		{
			mArchive.DropSegment(this);
			mArchive = null;
		}
		// Checked last, so the rest of the teardown has already run when the assertion throws.
		if (maFrustrums != null && maFrustrums.Count > 0)
		{
			throw new AssertException("Segment being cleaned up still has [" + maFrustrums.Count + "] frustrums!");
		}
	}

	/// <summary>
	/// Destroys the segment's own meshes and game objects and asks entities, dynamic customs,
	/// spawned wrappers, dropped items and mobs to drop theirs. With keepLongRangeGraphics true,
	/// entities whose HasLongRangeGraphics is true keep their objects; nothing else is spared.
	/// </summary>
	public void DropGameObjects(bool keepLongRangeGraphics)
	{
		if (childObjects != null && childObjects.Count > 0)
		{
			for (int i = 0; i < childObjects.Count; i++)
			{
				DestroyMeshAndGameObject(childObjects[i].gameObject);
			}
			childObjects.Clear();
		}
		if (gameObject != null)
		{
			DestroyMeshAndGameObject(gameObject.gameObject);
			gameObject = null;
			mbHasGameObject = false;
		}
		if (mEntities != null)
		{
			for (int j = 0; j < 100; j++)
			{
				List<SegmentEntity> list = mEntities[j];
				if (list == null || list.Count <= 0)
				{
					continue;
				}
				for (int k = 0; k < list.Count; k++)
				{
					SegmentEntity segmentEntity = list[k];
					if (!(segmentEntity == null) && (!keepLongRangeGraphics || !segmentEntity.HasLongRangeGraphics()))
					{
						segmentEntity.DropGameObject();
					}
				}
			}
		}
		if (mDynamicCustoms != null)
		{
			Dictionary<int, List<DynamicCustomObject>>.KeyCollection keys = mDynamicCustoms.Keys;
			foreach (int item in keys)
			{
				List<DynamicCustomObject> lDynamicCustomList = mDynamicCustoms[item];
				if (lDynamicCustomList == null)
				{
					continue;
				}
				for (int l = 0; l < lDynamicCustomList.Count; l++)
				{
					DynamicCustomObject dynamicCustomObject = lDynamicCustomList[l];
					if (dynamicCustomObject.mbHasGameObject)
					{
						Object.Destroy(dynamicCustomObject.mGameObject);
						dynamicCustomObject.mbHasGameObject = false;
					}
					CustomObjectManager.instance.mDynamicManager.RemoveObject(dynamicCustomObject);
				}
			}
			// Each custom object is taken out of the dynamic manager as well, so the whole
			// dictionary is dropped, not only its game objects.
			mDynamicCustoms = null;
		}
		if (mGameObjects != null)
		{
			for (int m = 0; m < mGameObjects.Count; m++)
			{
				SpawnableObjectManagerScript.instance.ClearObject(mGameObjects[m]);
			}
			mGameObjects = null;
		}
		if (mDroppedItems != null)
		{
			for (int n = 0; n < mDroppedItems.Count; n++)
			{
				DroppedItemData droppedItemData = mDroppedItems[n];
				if (!(droppedItemData == null))
				{
					droppedItemData.DropGameObject();
				}
			}
		}
		if (mMobs == null)
		{
			return;
		}
		for (int lnMobIndex = 0; lnMobIndex < mMobs.Count; lnMobIndex++)
		{
			MobEntity mobEntity = mMobs[lnMobIndex];
			if (!(mobEntity == null))
			{
				mobEntity.DropGameObject();
			}
		}
	}

	/// <summary>
	/// Client path: one local-player frustrum becomes the master. A frustrum not belonging to the
	/// local player throws, but only after it has been stored.
	/// </summary>
	public void SetClientFrustrum(WorldFrustrum frustrum)
	{
		if (!mbDestroyed)
		{
			mMasterFrustrum = frustrum;
			mbInLocalFrustrum = true;
			mbUnityUpdateSuspended = false;
			if (!frustrum.mbLocalPlayerFrustrum)
			{
				throw new AssertException("Can't add non player client frustrum!");
			}
		}
	}

	/// <summary>
	/// Server path. The first frustrum becomes master; a local-player frustrum also marks the
	/// segment visible locally and resumes Unity updates.
	/// </summary>
	public void AddFrustrum(FrustrumBase frustrum)
	{
		if (!mbDestroyed)
		{
			if (maFrustrums.Count == 0)
			{
				mMasterFrustrum = frustrum;
			}
			maFrustrums.Add(frustrum);
			if (frustrum.mbLocalPlayerFrustrum)
			{
				mbInLocalFrustrum = true;
				mbUnityUpdateSuspended = false;
			}
		}
	}

	/// <summary>
	/// Client path: the segment goes to the network manager's cleanup queue right away.
	/// </summary>
	public void ClearClientFrustrum()
	{
		mMasterFrustrum = null;
		mbGraphicsDirty = false;
		NetworkManager.instance.mCleanUpQueue.Enqueue(this);
	}

	/// <summary>
	/// Removes one frustrum. When none are left the segment is queued for cleanup: through the disk
	/// thread if work, unsaved changes or a save delay are pending, otherwise straight to the
	/// segment manager thread. Otherwise a new master is chosen if needed, and losing the last
	/// local-player frustrum queues the game objects to be dropped.
	/// </summary>
	public void ClearFrustrum(FrustrumBase frustrum)
	{
		if (!maFrustrums.Remove(frustrum))
		{
			Debug.Log("Tried to clear frustrum that we're not in!");
		}
		if (maFrustrums.Count == 0)
		{
			mMasterFrustrum = null;
			mbLoadRequested = false;
			mbGraphicsDirty = false;
			if (mnProcessing > 0 || mbDirty || mbSaveRequested || mrSaveDelay > 0f)
			{
				WorldScript.instance.mDiskThread.mCleanUpQueue.Enqueue(this);
			}
			else
			{
				SegmentManagerThread.instance.mCleanUpQueue.Enqueue(this);
			}
			return;
		}
		if (frustrum == mMasterFrustrum)
		{
			mMasterFrustrum = maFrustrums[0];
		}
		if (!frustrum.mbLocalPlayerFrustrum)
		{
			return;
		}
		// Only the local-player flag matters here; other frustrums may still keep the segment
		// loaded without it being drawn locally.
		bool lbLocalPlayerFrustrumRemains = false;
		for (int i = 0; i < maFrustrums.Count; i++)
		{
			FrustrumBase frustrumBase = maFrustrums[i];
			if (frustrumBase.mbLocalPlayerFrustrum)
			{
				lbLocalPlayerFrustrumRemains = true;
				break;
			}
		}
		if (!lbLocalPlayerFrustrumRemains && mbInLocalFrustrum)
		{
			mbInLocalFrustrum = false;
			mbGraphicsDirty = false;
			SegmentManagerThread.instance.mDropGameObjectsQueue.Enqueue(this);
		}
	}

	public bool ContainsFrustrum(FrustrumBase frustrum)
	{
		return maFrustrums.Contains(frustrum);
	}

	/// <summary>
	/// Half-open ranges: with baseX 1024, x values 1024 to 1039 are inside and 1040 is not.
	/// </summary>
	public bool ContainsCoordinate(long lnX, long lnY, long lnZ)
	{
		if (lnX < baseX)
		{
			return false;
		}
		if (lnY < baseY)
		{
			return false;
		}
		if (lnZ < baseZ)
		{
			return false;
		}
		if (lnX >= baseX + 16)
		{
			return false;
		}
		if (lnY >= baseY + 16)
		{
			return false;
		}
		if (lnZ >= baseZ + 16)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Runs Unity-side entity updates, timing each entity type on its own stopwatch. While
	/// suspended, only entities with long-range graphics are updated. If nothing needed an update,
	/// the segment's flag is cleared so it can drop out of Unity updates.
	/// </summary>
	public void UnityUpdate()
	{
		int lnEntityListCount = 100;
		bool lbUpdatedAny = false;
		if (mEntities != null)
		{
			for (int i = 0; i < lnEntityListCount; i++)
			{
				List<SegmentEntity> list = mEntities[i];
				if (list == null || list.Count <= 0)
				{
					continue;
				}
				SegmentUpdater.UnityStopWatch[i].Start();
				// The count is read once, so entities added to the list during this pass wait for
				// the next call.
				int count = list.Count;
				for (int j = 0; j < count; j++)
				{
					SegmentEntity segmentEntity = list[j];
					if (segmentEntity != null && !segmentEntity.mbDelete && segmentEntity.mbNeedsUnityUpdate && (!mbUnityUpdateSuspended || segmentEntity.HasLongRangeGraphics()))
					{
						segmentEntity.UnityUpdate();
						lbUpdatedAny = true;
					}
				}
				SegmentUpdater.UnityStopWatch[i].Stop();
			}
		}
		if (!lbUpdatedAny)
		{
			mbNeedsUnityUpdate = false;
		}
	}

	/// <summary>
	/// Tells every entity that needs Unity updates and lacks long-range graphics that updates are
	/// stopping, then sets the flag that UnityUpdate checks.
	/// </summary>
	public void UnitySuspended()
	{
		if (mEntities != null)
		{
			for (int i = 0; i < 100; i++)
			{
				List<SegmentEntity> list = mEntities[i];
				if (list == null || list.Count <= 0)
				{
					continue;
				}
				int count = list.Count;
				for (int j = 0; j < count; j++)
				{
					SegmentEntity segmentEntity = list[j];
					if (segmentEntity != null && !segmentEntity.mbDelete && segmentEntity.mbNeedsUnityUpdate && !segmentEntity.HasLongRangeGraphics())
					{
						segmentEntity.UnitySuspended();
					}
				}
			}
		}
		mbUnityUpdateSuspended = true;
	}

	/// <summary>
	/// Server only, after generation, for a non-empty and not destroyed segment. Stops at the first
	/// fluid cube found, since one is enough to turn on fluid ticks through AddedFluid.
	/// </summary>
	public void ScanForFluid()
	{
		if (!mbInitialGenerationComplete || mbDestroyed || mbIsEmpty || !WorldScript.mbIsServer)
		{
			return;
		}
		if (maCubes.Length != 4096)
		{
			Debug.LogError("maCubes are a stupid size");
		}
		for (int i = 0; i < 4096; i++)
		{
			if (CubeHelper.IsTypeConsideredFluid(maCubes[i]))
			{
				AddedFluid();
				break;
			}
		}
	}

	/// <summary>
	/// Tries to move one fluid cube by the given offset, into a neighbouring segment when the
	/// target falls outside this one. The move happens only when the target is air: the source
	/// becomes air and the target gets the fluid type, both through BuildFromEntity. Returning true
	/// ends the caller's list of directions for this cube.
	/// </summary>
	private bool AttemptToMoveFluid(int x, int y, int z, int lXDir, int lYDir, int lZDir, ushort lCube)
	{
		Segment segment = this;
		Segment lTargetSegment = this;
		if (mbDestroyed)
		{
			return false;
		}
		if (maCubes == null)
		{
			Debug.LogWarning(mbInitialGenerationComplete);
			Debug.LogWarning(mbDestroyed);
			Debug.LogWarning(mbIsEmpty);
			Debug.LogError("Error, why is cubes null?");
			return true;
		}
		ushort lAirType = eCubeTypes.Air;
		ushort lType = lCube;
		lbFoundFluid = true;
		long lnX = baseX + x + lXDir;
		long lnY = baseY + y + lYDir;
		long lnZ = baseZ + z + lZDir;
		// For example, x 0 with lXDir -1 gives baseX - 1, which belongs to the neighbour in -x, so
		// the neighbour must be loaded and in a good state.
		if (lnX < baseX || lnY < baseY || lnZ < baseZ || lnX >= baseX + 16 || lnY >= baseY + 16 || lnZ >= baseZ + 16)
		{
			lTargetSegment = WorldScript.instance.GetLocalSegment(lnX, lnY, lnZ);
			if (lTargetSegment == null)
			{
				return false;
			}
			if (!lTargetSegment.IsSegmentInAGoodState())
			{
				return false;
			}
		}
		ushort cube = lTargetSegment.GetCube(lnX, lnY, lnZ);
		if (cube == lAirType)
		{
			WorldScript.instance.BuildFromEntity(segment, x, y, z, lAirType, TerrainData.GetDefaultValue(lAirType));
			WorldScript.instance.BuildFromEntity(lTargetSegment, lnX, lnY, lnZ, lType, TerrainData.GetDefaultValue(lType));
			mnFluidMoved++;
			// The sand position is recorded only while the X slot holds -1, so the first sand move
			// after it is reset is the one kept.
			if (lCube == eCubeTypes.SandFluid && SurvivalParticleManager.mDelayedSandDropX == -1)
			{
				SurvivalParticleManager.mDelayedSandDropZ = baseZ + z;
				SurvivalParticleManager.mDelayedSandDropY = baseY + y;
				SurvivalParticleManager.mDelayedSandDropX = baseX + x;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// One fluid step: counts magma cubes, then on the server tries to move each fluid cube down,
	/// down in -x, down in +x, down in -z and down in +z, stopping at the first that works. A tick
	/// that finds no fluid turns fluid off; a tick with fluid but no movement sleeps longer each
	/// time; any movement resets the back-off.
	/// </summary>
	private void DoFluidTick()
	{
		if (FluidSleepTicks > 0)
		{
			FluidSleepTicks--;
			return;
		}
		int lnMagmaCount = 0;
		for (int i = 0; i < 4096; i++)
		{
			if (maCubes[i] == eCubeTypes.MagmaFluid)
			{
				lnMagmaCount++;
			}
		}
		mnMagmaCount = lnMagmaCount;
		if (WorldScript.mbIsServer)
		{
			mnFluidMoved = 0;
			lbFoundFluid = false;
			// Loops run x (j), then z (k), then y (l) innermost with y rising, so a cube that
			// falls to a lower y in the same column has already been visited and moves at most
			// once per tick.
			for (int j = 0; j < 16; j++)
			{
				for (int k = 0; k < 16; k++)
				{
					for (int l = 0; l < 16; l++)
					{
						ushort lCubeType = maCubes[GetIndexLocal(j, l, k)];
						if (CubeHelper.IsTypeConsideredFluid(lCubeType) && !AttemptToMoveFluid(j, l, k, 0, -1, 0, lCubeType) && !AttemptToMoveFluid(j, l, k, -1, -1, 0, lCubeType) && !AttemptToMoveFluid(j, l, k, 1, -1, 0, lCubeType) && !AttemptToMoveFluid(j, l, k, 0, -1, -1, lCubeType))
						{
							AttemptToMoveFluid(j, l, k, 0, -1, 1, lCubeType);
						}
					}
				}
			}
		}
		if (!lbFoundFluid)
		{
			mbHasFluid = false;
			DecideIfSegmentNeedsLF();
			TicksWithNoFluidMovement = 0;
		}
		else if (mnFluidMoved == 0)
		{
			// Back-off grows by one each idle tick: after a first idle tick one update is skipped,
			// after the next two, then three, until fluid moves or AddedFluid clears the sleep.
			TicksWithNoFluidMovement++;
			FluidSleepTicks = TicksWithNoFluidMovement;
		}
		else
		{
			TicksWithNoFluidMovement = 0;
		}
	}

	/// <summary>
	/// Keeps low-frequency updates on while there is fluid or the entity array exists, even if
	/// every list in it is empty.
	/// </summary>
	private void DecideIfSegmentNeedsLF()
	{
		mbNeedsLowFrequencyUpdate = false;
		if (mbHasFluid)
		{
			mbNeedsLowFrequencyUpdate = true;
		}
		if (mEntities != null)
		{
			mbNeedsLowFrequencyUpdate = true;
		}
	}

	/// <summary>
	/// Low-frequency work for a live, generated segment: counts down any save delay, updates
	/// entities, then runs a fluid tick while the shared fluid stopwatch shows under 100 ms.
	/// </summary>
	public void LowFrequencyUpdate()
	{
		if (!mbDestroyed)
		{
			if (!mbInitialGenerationComplete)
			{
				return;
			}
			mbDoingLowFrequencyUpdate = true;
			if (mrSaveDelay > 0f)
			{
				mrSaveDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
				if (mrSaveDelay <= 0f)
				{
					RequestSave();
				}
			}
			// When no entity needed an update the segment stops asking for low-frequency updates,
			// so a pending delayed save is forced now rather than waiting for a countdown that may
			// not run again.
			bool lbEntitiesUpdated = UpdateEntities();
			if (!lbEntitiesUpdated)
			{
				mbNeedsLowFrequencyUpdate = false;
				if (mrSaveDelay > 0f)
				{
					RequestSave();
				}
			}
			// Fluid keeps the segment in low-frequency updates even after the entity pass cleared
			// the flag.
			if (mbHasFluid)
			{
				mbNeedsLowFrequencyUpdate = true;
				if (maCubes != null && SegmentUpdater.FluidStopWatch.Elapsed.TotalMilliseconds < 100.0)
				{
					ThreadWatchDog.mbProcessingFluid = true;
					SegmentUpdater.FluidStopWatch.Start();
					DoFluidTick();
					SegmentUpdater.FluidStopWatch.Stop();
					ThreadWatchDog.mbProcessingFluid = false;
				}
			}
			mbDoingLowFrequencyUpdate = false;
		}
	}

	public void TimePassedUpdate()
	{
	}

	/// <summary>
	/// Returns true if any entity ran LowFrequencyUpdate. Entities that sync over the network also
	/// get their sync and request timers advanced by the previous step's time. Per-type stopwatches
	/// and counters in SegmentUpdater are updated as it goes.
	/// </summary>
	private bool UpdateEntities()
	{
		bool result = false;
		int lnUpdatedCount = 0;
		if (mEntities != null)
		{
			for (int i = 0; i < 100; i++)
			{
				if (mbDestroyed)
				{
					break;
				}
				if (i >= mEntities.Length)
				{
					break;
				}
				List<SegmentEntity> list = mEntities[i];
				if (list == null || list.Count <= 0)
				{
					continue;
				}
				SegmentUpdater.EntityStopWatch[i].Start();
				int count = list.Count;
				for (int j = 0; j < count; j++)
				{
					if (j > list.Count)
					{
						break;
					}
					SegmentEntity segmentEntity = list[j];
					if (segmentEntity == null || segmentEntity.mbDelete)
					{
						continue;
					}
					if (segmentEntity.mbNeedsLowFrequencyUpdate)
					{
						lnUpdatedCount++;
						segmentEntity.LowFrequencyUpdate();
						result = true;
					}
					if (segmentEntity.ShouldNetworkUpdate())
					{
						segmentEntity.mrNetworkSyncTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;
						segmentEntity.mrNetworkRequestTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;
					}
				}
				SegmentUpdater.EntityStopWatch[i].Stop();
				SegmentUpdater.NumEntities[i] += lnUpdatedCount;
				SegmentUpdater.TotalUpdatedEntities += lnUpdatedCount;
				lnUpdatedCount = 0;
			}
		}
		return result;
	}

	public bool CheckDiskPresence()
	{
		return mArchive.Exists(DiskArchiver.GetSegmentFileName(this));
	}

	/// <summary>
	/// Groups objects by design id, creating the dictionary and the list on first use.
	/// </summary>
	public void AddDynamicCustomObject(DynamicCustomObject obj)
	{
		if (mDynamicCustoms == null)
		{
			mDynamicCustoms = new Dictionary<int, List<DynamicCustomObject>>();
		}
		List<DynamicCustomObject> value;
		if (!mDynamicCustoms.TryGetValue(obj.mnDesignId, out value))
		{
			value = new List<DynamicCustomObject>();
			mDynamicCustoms.Add(obj.mnDesignId, value);
		}
		value.Add(obj);
	}

	public void RemoveDynamicCustomObject(int x, int y, int z)
	{
	}

	public void AddGameObjectWrapper(GameObjectWrapper wrapper)
	{
		if (mGameObjects == null)
		{
			mGameObjects = new List<GameObjectWrapper>();
		}
		mGameObjects.Add(wrapper);
	}

	public GameObjectWrapper GetGameObjectWrapper(long x, long y, long z)
	{
		if (mGameObjects != null)
		{
			for (int i = 0; i < mGameObjects.Count; i++)
			{
				GameObjectWrapper gameObjectWrapper = mGameObjects[i];
				if (gameObjectWrapper.mnX == x && gameObjectWrapper.mnY == y && gameObjectWrapper.mnZ == z)
				{
					return gameObjectWrapper;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// A slot-based entity at the coordinate is deleted and nothing else is touched. Otherwise
	/// every game object wrapper at that coordinate is removed and cleared, with the index stepped
	/// back after each RemoveAt so the next wrapper is not skipped.
	/// </summary>
	public void RemoveObjectsAt(long x, long y, long z)
	{
		if (mEntities != null)
		{
			SegmentEntity segmentEntity = SearchEntity(x, y, z);
			if (segmentEntity != null && EntityManager.IsEntitySlotBased(segmentEntity.mType))
			{
				EntityManager.instance.DeleteEntity(segmentEntity);
				return;
			}
		}
		if (mGameObjects == null)
		{
			return;
		}
		for (int i = 0; i < mGameObjects.Count; i++)
		{
			if (mGameObjects == null)
			{
				break;
			}
			GameObjectWrapper gameObjectWrapper = mGameObjects[i];
			if (gameObjectWrapper != null && gameObjectWrapper.mnX == x && gameObjectWrapper.mnY == y && gameObjectWrapper.mnZ == z)
			{
				if (mGameObjects != null)
				{
					mGameObjects.RemoveAt(i);
					i--;
				}
				SpawnableObjectManagerScript.instance.ClearObject(gameObjectWrapper);
			}
		}
	}

	public GameObjectWrapper SearchObject(long x, long y, long z)
	{
		if (mGameObjects == null)
		{
			return null;
		}
		for (int i = 0; i < mGameObjects.Count; i++)
		{
			GameObjectWrapper gameObjectWrapper = mGameObjects[i];
			if (!(gameObjectWrapper == null) && gameObjectWrapper.mnX == x && gameObjectWrapper.mnY == y && gameObjectWrapper.mnZ == z)
			{
				return gameObjectWrapper;
			}
		}
		return null;
	}

	/// <summary>
	/// Puts the entity in its type's list, filling the first null slot or appending, under a lock
	/// on that list. Unless only validating, it may request a delayed save and merges the entity's
	/// update needs into the segment's flags, queuing the segment with the updater when any are
	/// set.
	/// </summary>
	public void AddEntity(SegmentEntity entity, bool doSave)
	{
		if (mEntities == null)
		{
			mEntities = new List<SegmentEntity>[100];
		}
		if (mEntities[(int)entity.mType] == null)
		{
			mEntities[(int)entity.mType] = new List<SegmentEntity>();
		}
		List<SegmentEntity> list = mEntities[(int)entity.mType];
		Monitor.Enter(list);
		try
		{
			int count = list.Count;
			int i;
			for (i = 0; i < count; i++)
			{
				if (list[i] == null)
				{
					list[i] = entity;
					break;
				}
			}
			if (i == count)
			{
				list.Add(entity);
			}
		}
		finally
		{
			Monitor.Exit(list);
		}
		if (mbValidateOnly)
		{
			return;
		}
		if (doSave && entity.ShouldSave() && WorldScript.mbIsServer)
		{
			RequestDelayedSave();
		}
		// On a headless server Unity updates are reset here, but an entity that needs them sets
		// the flag again in the block below.
		if (PersistentSettings.mbHeadlessServer)
		{
			mbNeedsUnityUpdate = false;
		}
		if (entity.mbNeedsUnityUpdate || entity.mbNeedsLowFrequencyUpdate || entity.mbNeedsTimePassedUpdate)
		{
			mbNeedsUnityUpdate = mbNeedsUnityUpdate || entity.mbNeedsUnityUpdate;
			mbHasLongRangeGraphics = mbHasLongRangeGraphics || entity.HasLongRangeGraphics();
			mbNeedsLowFrequencyUpdate = mbNeedsLowFrequencyUpdate || entity.mbNeedsLowFrequencyUpdate;
			mbNeedsTimePassedUpdate = mbNeedsTimePassedUpdate || entity.mbNeedsTimePassedUpdate;
			if (!mbIsQueuedForUpdate)
			{
				WorldScript.instance.mSegmentUpdater.AddSegment(this);
			}
		}
	}

	/// <summary>
	/// Leaves a null in the slot rather than shrinking the list, so indices held by other code stay
	/// valid and AddEntity can reuse the slot.
	/// </summary>
	public void RemoveEntity(SegmentEntity entity)
	{
		if (mEntities == null)
		{
			return;
		}
		List<SegmentEntity> list = mEntities[(int)entity.mType];
		if (list == null)
		{
			return;
		}
		int count = list.Count;
		for (int i = 0; i < count; i++)
		{
			if (list[i] == entity)
			{
				list[i] = null;
				break;
			}
		}
	}

	/// <summary>
	/// Finds a live entity of one type at a world coordinate. A type outside the array is treated
	/// as a sign of a corrupted file: the archive path and file name are logged, then it throws to
	/// stop the game.
	/// </summary>
	public SegmentEntity FetchEntity(eSegmentEntity type, long x, long y, long z)
	{
		if (mEntities == null)
		{
			return null;
		}
		if ((int)type >= mEntities.Length || (int)type < 0)
		{
			Debug.LogWarning("FetchEntity Error? : Type was " + type + "segment " + ToString());
			Debug.LogWarning(string.Concat("FetchEntity Error? Archive is : [", WorldScript.instance.mDiskThread.mDiskProcessor.mArchiver.GetArchivePath(baseX / 16 / 16, baseY / 16 / 16, baseZ / 16 / 16), "]"));
			Debug.LogError("FetchEntity Error? Corrupted file is " + DiskArchiver.GetSegmentFileName(this));
			throw new AssertException("FetchEntity Error? : Type was " + type + ". This can indicate a corrupted file, so stopping game now!");
		}
		List<SegmentEntity> list = mEntities[(int)type];
		if (list == null)
		{
			return null;
		}
		int count = list.Count;
		for (int i = 0; i < count; i++)
		{
			SegmentEntity segmentEntity = list[i];
			if (segmentEntity != null && !segmentEntity.mbDelete && segmentEntity.mnX == x && segmentEntity.mnY == y && segmentEntity.mnZ == z)
			{
				return segmentEntity;
			}
		}
		return null;
	}

	public SegmentEntity FetchEntity(eSegmentEntity type, int id)
	{
		if (mEntities == null)
		{
			return null;
		}
		if ((int)type >= mEntities.Length)
		{
			throw new Exception("wait what?");
		}
		List<SegmentEntity> list = mEntities[(int)type];
		if (list == null)
		{
			return null;
		}
		int count = list.Count;
		for (int i = 0; i < count; i++)
		{
			SegmentEntity segmentEntity = list[i];
			if (segmentEntity != null && !segmentEntity.mbDelete && segmentEntity.mnID == id)
			{
				return segmentEntity;
			}
		}
		return null;
	}

	/// <summary>
	/// Searches every type list and returns the first live entity at the coordinate, or null.
	/// </summary>
	public SegmentEntity SearchEntity(long x, long y, long z)
	{
		if (mEntities == null)
		{
			return null;
		}
		for (int i = 0; i < mEntities.Length; i++)
		{
			List<SegmentEntity> list = mEntities[i];
			if (list == null || list.Count <= 0)
			{
				continue;
			}
			int count = list.Count;
			for (int j = 0; j < count; j++)
			{
				SegmentEntity segmentEntity = list[j];
				if (segmentEntity != null && !segmentEntity.mbDelete && segmentEntity.mnX == x && segmentEntity.mnY == y && segmentEntity.mnZ == z)
				{
					return segmentEntity;
				}
			}
		}
		return null;
	}

	public bool HasEntities()
	{
		if (mEntities == null)
		{
			return false;
		}
		for (int i = 0; i < mEntities.Length; i++)
		{
			List<SegmentEntity> list = mEntities[i];
			if (list == null || list.Count <= 0)
			{
				continue;
			}
			int count = list.Count;
			for (int j = 0; j < count; j++)
			{
				SegmentEntity segmentEntity = list[j];
				if (segmentEntity != null && !segmentEntity.mbDelete)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Stores an item in the first null slot or appends it. Once the list holds more than 500
	/// entries, a new item is accepted only if a null slot can be reused; otherwise it returns
	/// false. The segment is queued for item updates unless only validating.
	/// </summary>
	public bool AddDroppedItem(DroppedItemData droppedItem, bool doSave)
	{
		if (mDroppedItems == null)
		{
			mDroppedItems = new List<DroppedItemData>();
		}
		if (mDroppedItems.Count > 500)
		{
			int count = mDroppedItems.Count;
			bool lbFreeSlotFound = false;
			for (int i = 0; i < count; i++)
			{
				if (mDroppedItems[i] == null)
				{
					lbFreeSlotFound = true;
					break;
				}
			}
			if (!lbFreeSlotFound)
			{
				return false;
			}
		}
		Monitor.Enter(mDroppedItems);
		try
		{
			int count2 = mDroppedItems.Count;
			int i;
			for (i = 0; i < count2; i++)
			{
				if (mDroppedItems[i] == null)
				{
					mDroppedItems[i] = droppedItem;
					break;
				}
			}
			if (i == count2)
			{
				mDroppedItems.Add(droppedItem);
			}
		}
		finally
		{
			Monitor.Exit(mDroppedItems);
		}
		if (!mbValidateOnly && !mbNeedsItemUpdate)
		{
			WorldScript.instance.mSegmentUpdater.AddItemSegment(this);
		}
		if (doSave)
		{
			RequestDelayedSave();
		}
		return true;
	}

	/// <summary>
	/// Returns false when the item is not found; removal at the found index is left to ItemManager.
	/// </summary>
	public bool RemoveDroppedItem(DroppedItemData droppedItem)
	{
		if (mDroppedItems == null)
		{
			return false;
		}
		for (int i = 0; i < mDroppedItems.Count; i++)
		{
			if (mDroppedItems[i] == droppedItem)
			{
				ItemManager.instance.RemoveItemFromSegment(this, i);
				RequestDelayedSave();
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Adds the mob only while the list holds 100 or fewer entries; otherwise it is silently left
	/// out. A mob whose mSegment is another segment is logged but still added.
	/// </summary>
	public void AddMob(MobEntity mob, bool doSave)
	{
		if (mob.mSegment != this)
		{
			Debug.LogError("Error, attempted to add a mob into a segment that wasn't its owner?!");
		}
		if (mMobs == null)
		{
			mMobs = new List<MobEntity>();
		}
		if (mMobs.Count <= 100)
		{
			Monitor.Enter(mMobs);
			try
			{
				int count = mMobs.Count;
				int i;
				for (i = 0; i < count; i++)
				{
					if (mMobs[i] == null)
					{
						mMobs[i] = mob;
						break;
					}
				}
				if (i == count)
				{
					mMobs.Add(mob);
				}
			}
			finally
			{
				Monitor.Exit(mMobs);
			}
			if (doSave && mob.ShouldSave())
			{
				RequestDelayedSave();
			}
		}
	}

	public MobEntity GetMob(int id)
	{
		if (mMobs == null)
		{
			Debug.Log("This segment has no mobs - why are we looking in it?");
			return null;
		}
		if (id == -1)
		{
			Debug.LogError("Error, looking for mob id -1");
		}
		int count = mMobs.Count;
		for (int i = 0; i < count; i++)
		{
			MobEntity mobEntity = mMobs[i];
			if (mobEntity == null)
			{
				continue;
			}
			if (mobEntity.mnServerID != id)
			{
				Debug.Log("This segment has mob id " + mobEntity.mnServerID + " but we're looking for " + id);
			}
			else
			{
				return mobEntity;
			}
		}
		return null;
	}

	/// <summary>
	/// Nulls the mob's slot and may request a delayed save. A mob whose mSegment points elsewhere
	/// is logged and reassigned to this segment before the search.
	/// </summary>
	public bool RemoveMob(MobEntity mob, bool doSave)
	{
		if (mMobs == null)
		{
			return false;
		}
		if (mob.mSegment != this)
		{
			Debug.LogError("Error, requested mob isn't in this segment. What makes you think it is?");
			mob.mSegment = this;
		}
		for (int i = 0; i < mMobs.Count; i++)
		{
			if (mMobs[i] == mob)
			{
				mMobs[i] = null;
				if (doSave && mob.ShouldSave())
				{
					RequestDelayedSave();
				}
				return true;
			}
		}
		Debug.LogWarning("ERROR ERROR MOB REQUESTED REMOVAL FROM A SEGMENT BUT IT WASNT IN THE SEGMENT????" + mob.mType.ToString() + "\n" + Environment.StackTrace + mob.mSegment.ToString() + " vs " + ToString());
		return false;
	}

	public bool HasDroppedItems()
	{
		if (mDroppedItems == null)
		{
			return false;
		}
		return mDroppedItems.Count > 0;
	}

	/// <summary>
	/// Appends every live entity whose ShouldNetworkUpdate is true; the caller's list is not
	/// cleared first.
	/// </summary>
	public void PushEntityUpdates(List<SegmentEntity> entityUpdateList)
	{
		if (mEntities == null)
		{
			return;
		}
		for (int i = 0; i < mEntities.Length; i++)
		{
			List<SegmentEntity> list = mEntities[i];
			if (list == null || list.Count <= 0)
			{
				continue;
			}
			int count = list.Count;
			for (int j = 0; j < count; j++)
			{
				SegmentEntity segmentEntity = list[j];
				if (segmentEntity != null && !segmentEntity.mbDelete && segmentEntity.ShouldNetworkUpdate())
				{
					entityUpdateList.Add(segmentEntity);
				}
			}
		}
	}

	/// <summary>
	/// Allocates the two 4096-entry arrays together; exactly one being null throws. Returns true in
	/// every case that does not throw.
	/// </summary>
	public bool GetMemoryBlock()
	{
		if (maCubes == null)
		{
			if (maCubeData != null)
			{
				throw new AssertException("maCubes and maCubeData out of sync");
			}
			maCubes = new ushort[4096];
			maCubeData = new CubeData[4096];
		}
		return true;
	}

	public void DropMemoryBlock()
	{
		if (maCubes != null)
		{
			if (maCubeData == null)
			{
				throw new AssertException("maCubes and maCubeData out of sync");
			}
			maCubes = null;
			maCubeData = null;
		}
	}

	/// <summary>
	/// Appends a build order under mQueueLock, fetching a ring buffer block on first use, and marks
	/// the segment dirty when the buffer accepts the order. Returns false when the buffer rejects
	/// it or a NullReferenceException occurs, for example when no block could be obtained.
	/// </summary>
	public bool QueueBuildOrder(ref BuildOrder order)
	{
		Monitor.Enter(mQueueLock);
		try
		{
			if (maBuildOrders == null)
			{
				GetOrderBlock();
			}
			if (maBuildOrders.EnqueueAndIgnoreOverFlow(order))
			{
				mbDirty = true;
				return true;
			}
			return false;
		}
		catch (NullReferenceException)
		{
			return false;
		}
		finally
		{
			Monitor.Exit(mQueueLock);
		}
	}

	public bool GetOrderBlock()
	{
		Monitor.Enter(mQueueLock);
		try
		{
			if (maBuildOrders == null)
			{
				// The block comes from a shared pool; DropOrderBlock returns it using
				// mnOrderBlockID.
				WorldScript.instance.mOrderBlockManager.GetBlock(this, out maBuildOrders, out mnOrderBlockID);
			}
			return maBuildOrders != null;
		}
		finally
		{
			Monitor.Exit(mQueueLock);
		}
	}

	public void DropOrderBlock()
	{
		Monitor.Enter(mQueueLock);
		try
		{
			if (maBuildOrders != null)
			{
				WorldScript.instance.mOrderBlockManager.ReleaseBlock(this, mnOrderBlockID);
				maBuildOrders = null;
			}
		}
		finally
		{
			Monitor.Exit(mQueueLock);
		}
	}

	/// <summary>
	/// Turns an empty segment into real cube memory: every cube becomes air with sunlight 15 when
	/// sunlit, 0 otherwise, and all other data zeroed. Throws if the segment is not marked empty.
	/// </summary>
	public void PopulateEmptySegment()
	{
		if (!mbIsEmpty)
		{
			throw new AssertException("Trying to populate empty segment that isn't? " + ToString());
		}
		if (!GetMemoryBlock())
		{
			throw new AssertException("Ran out of memory blocks!");
		}
		byte b = (byte)(mbSunLit ? 15 : 0);
		for (int i = 0; i < maCubes.Length; i++)
		{
			maCubes[i] = eCubeTypes.Air;
			CubeData cubeData = default(CubeData);
			cubeData.meFlags = 0;
			cubeData.mSunLightLevel = b;
			cubeData.mTorchLightLevel = 0;
			cubeData.mLavaLightLevel = 0;
			cubeData.mValue = 0;
			maCubeData[i] = cubeData;
		}
		mbIsEmpty = false;
	}

	/// <summary>
	/// Clears every light status bit at once; the overload below clears only the given bits.
	/// </summary>
	public void RequestRegenLighting()
	{
		mnLightStatus = 0;
		mbRedoLight = true;
		mbLightingDirty = true;
	}

	public void RequestRegenLighting(int flag)
	{
		ClearLightStatus(flag);
		mbLightingDirty = true;
	}

	/// <summary>
	/// Only segments in a local-player frustrum are marked for new graphics, and the render thread
	/// is woken so it sees the flag.
	/// </summary>
	public void RequestRegenerateGraphics()
	{
		if (mbInLocalFrustrum)
		{
			mbGraphicsDirty = true;
			SegmentMeshCreator.instance.mMeshRenderer.KickRenderThread();
		}
	}

	/// <summary>
	/// Marks the segment for saving now: clears any delay and flags the master frustrum, if any, as
	/// needing a save. Does nothing before generation or after CleanUp.
	/// </summary>
	public void RequestSave()
	{
		if (!mbInitialGenerationComplete || mbDestroyed)
		{
			return;
		}
		if (!mbIsEmpty && maCubes == null)
		{
			Debug.LogError("This is the error we are seeing");
		}
		mrSaveDelay = 0f;
		mbSaveRequested = true;
		if (mMasterFrustrum != null)
		{
			mMasterFrustrum.mbRequiresSaving = true;
		}
	}

	/// <summary>
	/// If the segment will keep receiving low-frequency updates, a 30-second countdown is started;
	/// a countdown already running is not restarted, so repeated changes do not push the save back.
	/// Otherwise nothing would count down, so the save is requested at once.
	/// </summary>
	public void RequestDelayedSave()
	{
		if (mbIsQueuedForUpdate && mbNeedsLowFrequencyUpdate)
		{
			if (mrSaveDelay <= 0f)
			{
				mrSaveDelay = 30f;
			}
		}
		else
		{
			RequestSave();
		}
	}

	public bool IsLightComplete()
	{
		return mnLightStatus == 127;
	}

	/// <summary>
	/// True if any bit of flag is set, not all of them.
	/// </summary>
	public bool HasLightStatus(int flag)
	{
		return (mnLightStatus & flag) > 0;
	}

	public void SetLightStatus(int flag)
	{
		mnLightStatus |= flag;
	}

	public void ClearLightStatus(int flag)
	{
		mnLightStatus &= ~flag;
	}

	public void SetLightEdge(int flag)
	{
		mnLightEdgeStatus |= flag;
	}

	/// <summary>
	/// Out-of-range values are only logged. For x 3, y 2, z 5 the index is 512 + 80 + 3 = 595.
	/// </summary>
	public int GetIndexLocal(int x, int y, int z)
	{
		if (x < 0)
		{
			Debug.LogError("Error, GetIndexLocal doesn't support a negative X of " + x);
		}
		if (y < 0)
		{
			Debug.LogError("Error, GetIndexLocal doesn't support a negative Y of " + y);
		}
		if (z < 0)
		{
			Debug.LogError("Error, GetIndexLocal doesn't support a negative Z of " + z);
		}
		if (x > 15)
		{
			Debug.LogError("Error, GetIndexLocal doesn't support a X of " + x);
		}
		if (y > 15)
		{
			Debug.LogError("Error, GetIndexLocal doesn't support a Y of " + y);
		}
		if (z > 15)
		{
			Debug.LogError("Error, GetIndexLocal doesn't support a Z of " + z);
		}
		return (y << 8) + (z << 4) + x;
	}

	public int GetIndex(long x, long y, long z)
	{
		int lnLocalX = (int)(x - baseX);
		int lnLocalY = (int)(y - baseY);
		int lnLocalZ = (int)(z - baseZ);
		if (lnLocalX < 0)
		{
			Debug.LogError("Error, GetIndex had illegal X of " + lnLocalX);
		}
		if (lnLocalY < 0)
		{
			Debug.LogError("Error, GetIndex had illegal Y of " + lnLocalY);
		}
		if (lnLocalZ < 0)
		{
			Debug.LogError("Error, GetIndex had illegal Z of " + lnLocalZ);
		}
		if (lnLocalX > 15)
		{
			Debug.LogError("Error, GetIndex had illegal X of " + lnLocalX);
		}
		if (lnLocalY > 15)
		{
			Debug.LogError("Error, GetIndex had illegal Y of " + lnLocalY);
		}
		if (lnLocalZ > 15)
		{
			Debug.LogError("Error, GetIndex had illegal Z of " + lnLocalZ);
		}
		// Same y, z, x layout as GetIndexLocal, using offsets from the segment base. The long to
		// int casts assume the coordinate lies in or near this segment.
		return (lnLocalY << 8) + (lnLocalZ << 4) + lnLocalX;
	}

	/// <summary>
	/// Returns 0 before generation or after CleanUp and 1 for an empty segment without cube memory;
	/// otherwise reads the cube at the world coordinate.
	/// </summary>
	public ushort GetCube(long x, long y, long z)
	{
		if (!mbInitialGenerationComplete || mbDestroyed)
		{
			return 0;
		}
		if (mbIsEmpty)
		{
			return 1;
		}
		return maCubes[GetIndex(x, y, z)];
	}

	/// <summary>
	/// Empty segments have no cube data, so the default struct is returned.
	/// </summary>
	public CubeData GetCubeData(long x, long y, long z)
	{
		if (!mbInitialGenerationComplete || mbDestroyed || mbIsEmpty)
		{
			return default(CubeData);
		}
		return maCubeData[GetIndex(x, y, z)];
	}

	/// <summary>
	/// These NoChecking accessors take local 0 to 15 coordinates, do no bounds or state checks, and
	/// need the cube arrays to be allocated.
	/// </summary>
	public ushort GetCubeNoChecking(int x, int y, int z)
	{
		return maCubes[(y << 8) + (z << 4) + x];
	}

	public CubeData GetCubeDataNoChecking(int x, int y, int z)
	{
		return maCubeData[(y << 8) + (z << 4) + x];
	}

	public void GetCubeDataNoChecking(int x, int y, int z, out ushort cubeType, out CubeData cubeData)
	{
		int lnIndex = (y << 8) + (z << 4) + x;
		cubeType = maCubes[lnIndex];
		cubeData = maCubeData[lnIndex];
	}

	public void SetCubeValueNoChecking(int x, int y, int z, ushort lData)
	{
		maCubeData[(y << 8) + (z << 4) + x].mValue = lData;
	}

	public void SetCubeTypeNoChecking(int x, int y, int z, ushort lType)
	{
		maCubes[(y << 8) + (z << 4) + x] = lType;
	}

	public void SetCubeTypeNoChecking(int x, int y, int z, ushort lType, ushort val)
	{
		int lnIndex = (y << 8) + (z << 4) + x;
		maCubes[lnIndex] = lType;
		maCubeData[lnIndex].mValue = val;
	}

	public void SetFlagsNoChecking(int x, int y, int z, byte flags)
	{
		maCubeData[(y << 8) + (z << 4) + x].meFlags = flags;
	}

	public void SpawnMobGraphics()
	{
		if (mMobs == null)
		{
			return;
		}
		for (int i = 0; i < mMobs.Count; i++)
		{
			MobEntity mobEntity = mMobs[i];
			if (mobEntity != null && mobEntity.mWrapper == null)
			{
				mobEntity.SpawnGameObject();
			}
		}
	}

	/// <summary>
	/// Only possible where a player frustrum exists; positions are offsets from that frustrum's
	/// origin, converted to float.
	/// </summary>
	public void CreateGameObject()
	{
		WorldFrustrum mPlayerFrustrum = WorldScript.instance.mPlayerFrustrum;
		if (mPlayerFrustrum == null)
		{
			throw new Exception("Tried creating game object on dedicated server!");
		}
		long lnOffsetX = baseX - mPlayerFrustrum.mOriginX;
		long lnOffsetY = baseY - mPlayerFrustrum.mOriginY;
		long lnOffsetZ = baseZ - mPlayerFrustrum.mOriginZ;
		Vector3 position = new Vector3((float)lnOffsetX, (float)lnOffsetY, (float)lnOffsetZ);
		GameObject gameObject = Object.Instantiate(WorldScript.SegmentPrefab, position, Quaternion.identity) as GameObject;
		this.gameObject = gameObject.GetComponent<SegmentObjectScript>();
		this.gameObject.mSegment = this;
		HUDManager.mnNodesInstantiated++;
		mbHasGameObject = true;
	}

	public string GetName()
	{
		return string.Format("Segment [{0},{1},{2}]", (baseX - WorldScript.mDefaultOffset) / 16, (baseY - WorldScript.mDefaultOffset) / 16, (baseZ - WorldScript.mDefaultOffset) / 16);
	}

	private void DropGameObject()
	{
		if (gameObject != null)
		{
			DestroyMeshAndGameObject(gameObject.gameObject);
			gameObject = null;
			mbHasGameObject = false;
		}
	}

	public void ResetObjectUsage()
	{
		if (gameObject != null)
		{
			gameObject.inUse = false;
		}
		if (childObjects != null)
		{
			foreach (SegmentObjectScript childObject in childObjects)
			{
				childObject.inUse = false;
			}
		}
	}

	/// <summary>
	/// Pairs with ResetObjectUsage: objects whose inUse flag has not been set again since the reset
	/// are destroyed. Children are walked backwards so RemoveAt does not skip the next one.
	/// </summary>
	public void DropUnusedObjects()
	{
		if (childObjects != null)
		{
			for (int lnChildIndex = childObjects.Count - 1; lnChildIndex >= 0; lnChildIndex--)
			{
				SegmentObjectScript segmentObjectScript = childObjects[lnChildIndex];
				if (!segmentObjectScript.inUse)
				{
					DestroyMeshAndGameObject(segmentObjectScript.gameObject);
					childObjects.RemoveAt(lnChildIndex);
				}
			}
		}
		if (gameObject != null && !gameObject.inUse)
		{
			DestroyMeshAndGameObject(gameObject.gameObject);
			gameObject = null;
			mbHasGameObject = false;
		}
	}

	/// <summary>
	/// The mesh is destroyed on its own because destroying a GameObject does not free a Mesh asset.
	/// </summary>
	private void DestroyMeshAndGameObject(GameObject obj)
	{
		MeshFilter component = obj.GetComponent<MeshFilter>();
		if (component != null)
		{
			Mesh mesh = component.mesh;
			if (mesh != null)
			{
				Object.Destroy(mesh);
			}
		}
		Object.Destroy(obj);
	}

	/// <summary>
	/// Returns the index-th render object for a layer. Index 0 takes the main object when it is
	/// missing or unused, creating it if needed. Otherwise matches are counted across the main
	/// object and then the children; for example, with the main object in use on this layer, index
	/// 1 is the first matching child. With no match a new child is created.
	/// </summary>
	public SegmentObjectScript GetChildObject(SegmentRendererLayerType layerType, int index)
	{
		int lnMatchCount = 0;
		if (index == 0 && (gameObject == null || !gameObject.inUse))
		{
			if (gameObject == null)
			{
				CreateGameObject();
			}
			gameObject.layerType = layerType;
			return gameObject;
		}
		if (gameObject.layerType == layerType)
		{
			lnMatchCount++;
		}
		SegmentObjectScript segmentObjectScript = null;
		if (childObjects != null)
		{
			foreach (SegmentObjectScript childObject in childObjects)
			{
				if (childObject.layerType == layerType)
				{
					if (lnMatchCount == index)
					{
						segmentObjectScript = childObject;
						break;
					}
					lnMatchCount++;
				}
			}
		}
		if (segmentObjectScript == null)
		{
			segmentObjectScript = CreateChildObject(layerType);
		}
		return segmentObjectScript;
	}

	private SegmentObjectScript CreateChildObject(SegmentRendererLayerType layerType)
	{
		if (childObjects == null)
		{
			childObjects = new List<SegmentObjectScript>();
		}
		// The child is parented to the segment's object and sits at its position.
		GameObject gameObject = Object.Instantiate(WorldScript.SegmentPrefab, this.gameObject.transform.position, Quaternion.identity) as GameObject;
		gameObject.transform.parent = this.gameObject.transform;
		gameObject.transform.localPosition = Vector3.zero;
		SegmentObjectScript component = gameObject.GetComponent<SegmentObjectScript>();
		component.layerType = layerType;
		childObjects.Add(component);
		HUDManager.mnChildrenInstantiated++;
		return component;
	}

	/// <summary>
	/// Prints block coordinates minus the world offset, while GetName divides the same values by
	/// 16.
	/// </summary>
	public override string ToString()
	{
		return "Segment [" + (baseX - WorldScript.mDefaultOffset) + "][" + (baseY - WorldScript.mDefaultOffset) + "][" + (baseZ - WorldScript.mDefaultOffset) + "]";
	}

	public bool IsEligibleForSave()
	{
		return true;
	}
}
