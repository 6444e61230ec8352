/*
 * Runs updates for queued world segments and keeps timing and count statistics for them. Segments
 * join updateList once through AddSegment. UnityUpdate visits that list every frame, and
 * LowFrequencyUpdate runs the segment pass and then the item pass. Segments that hold items sit in
 * their own list, which is pruned as they go idle. All statistics are static fields, so every
 * instance shares them and each pass overwrites them. FullSegmentEntityCheck separately brings
 * each eligible segment's entity lists into line with its cubes, deleting entities that don't
 * match and creating missing ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public class SegmentUpdater
{
	/// <summary>
	/// Segments queued for Unity and low-frequency updates; the segment's mbIsQueuedForUpdate flag
	/// keeps each one to a single entry.
	/// </summary>
	public List<Segment> updateList;

	/// <summary>
	/// Segments needing item updates; may briefly contain null slots left by RemoveItemSegment
	/// until the next item pass compacts the list.
	/// </summary>
	public List<Segment> itemUpdateList;

	// Stats
	public static int[] NumEntities;
	public static int TotalUpdatedEntities;
	/// <summary>
	/// Copies of NumEntities and TotalUpdatedEntities, taken at the end of the segment pass so
	/// readers get the last complete pass rather than counts being rebuilt.
	/// </summary>
	public static int[] NumEntities_Readback;
	public static int TotalUpdatedEntities_Readback;
	public static int MostNumerousCount;

	public static System.Diagnostics.Stopwatch[] EntityStopWatch;
	public static float[] EntityMS;
	/// <summary>
	/// Unlike the other peak fields, entity peaks decay by 1% on each pass that does not set a new
	/// peak.
	/// </summary>
	public static float[] EntityPeakMS;

	public static System.Diagnostics.Stopwatch[] UnityStopWatch;
	public static float[] UnityMS;
	public static float[] UnityPeakMS;

	public static System.Diagnostics.Stopwatch FluidStopWatch;
	public static float PeakFluidMS;
	public static float LastFluidMS;

	public static System.Diagnostics.Stopwatch ItemStopWatch;
	public static float PeakItemMS;
	public static float LastItemMS;

	public static float LastMachinesMS;

	public static int mnTotalItemsUpdated;
	public static int mnPeakItemsUpdated;

	public static int mnNumWaspCalmers_Live;
	public static int mnNumWaspAgitators_Live;

	public static int mnNumWaspCalmers;
	public static int mnNumWaspAgitators;

	public static int mnNumHoovers;

	/// <summary>
	/// The Unity timing arrays are static but are reallocated here, so constructing a second
	/// instance discards the earlier timings. The entity arrays are created lazily in
	/// UpdateSegments instead.
	/// </summary>
	public SegmentUpdater ()
	{
		updateList = new List<Segment> ();
		itemUpdateList = new List<Segment> ();

		UnityMS = new float[100];
		UnityPeakMS = new float[100];
		UnityStopWatch = new System.Diagnostics.Stopwatch[100];
		for (int x=0; x<100; x++)
		{
			UnityStopWatch[x] = new System.Diagnostics.Stopwatch();
		}

		FluidStopWatch = new System.Diagnostics.Stopwatch ();
		ItemStopWatch = new System.Diagnostics.Stopwatch ();
	}

	public void AddSegment (Segment segment)
	{
		// A segment already queued is ignored, so repeated calls never duplicate it in updateList.
		if (segment.mbIsQueuedForUpdate)
			return;

		updateList.Add (segment);
		segment.mbIsQueuedForUpdate = true;
	}

	public void AddItemSegment (Segment segment)
	{
		// There is no duplicate check here; a segment added twice gets two entries and is updated
		// once for each.
		segment.mbNeedsItemUpdate = true;
		itemUpdateList.Add (segment);
	}

	public void RemoveSegment (Segment segment)
	{
		// Clears the flag even if the segment was not in the list, so a later AddSegment will
		// queue it again.
		updateList.Remove (segment);
		segment.mbIsQueuedForUpdate = false;
	}

	public void RemoveItemSegment (Segment segment)
	{
		segment.mbNeedsItemUpdate = false;
		// Matching entries are set to null rather than removed, so list indices stay valid;
		// UpdateSegmentItems later drops the nulls with RemoveAll.
		for (int x=0; x<itemUpdateList.Count; x++)
		{
			if (itemUpdateList[x] == segment )
			{
				itemUpdateList[x] = null;
			}
		}
	}

	public void UnityUpdate ()
	{
		// A headless server returns before the reset, leaving the Unity timing arrays unchanged.
		if (PersistentSettings.mbHeadlessServer)
			return;
		
		for (int x=0; x<100; x++)
		{
			UnityStopWatch[x].Reset();
		}

		// The count is captured once, so segments appended during this loop wait for the next
		// frame.
		for (int i=updateList.Count, j=0; j<i; j++)
		{
			Segment segment = updateList[j];
			if (segment == null)
				continue;

			if (segment.mbDestroyed)
				continue;

			if (!segment.mbInLocalFrustrum)
			{
				// Out-of-view segments are suspended only once, guarded by mbUnityUpdateSuspended.
				// Those with long-range graphics still fall through and can receive UnityUpdate.
				if (!segment.mbUnityUpdateSuspended)
				{
					segment.UnitySuspended();
				}

				if (!segment.mbHasLongRangeGraphics)
				{
					continue;
				}
			}

			if (segment.mbNeedsUnityUpdate)
			{
				segment.UnityUpdate ();
			}
		}

		for (int x=0; x<100; x++)
		{
			UnityMS[x] = (float)UnityStopWatch[x].Elapsed.TotalMilliseconds;
			if (UnityMS[x]>UnityPeakMS[x])
				UnityPeakMS[x] = UnityMS[x];
		}
	}

	void UpdateSegments ()
	{
		// Entity stat arrays are allocated on the first pass only, with NumEntities being null as
		// the trigger.
		if (NumEntities == null)
		{
			// Reset stats
			EntityMS = new float[100];
			EntityPeakMS = new float[100];
			EntityStopWatch = new System.Diagnostics.Stopwatch[100];
			NumEntities_Readback = new int[100];
			NumEntities = new int[100];
			for (int x=0; x<100; x++)
			{
				EntityStopWatch[x] = new System.Diagnostics.Stopwatch();
			}
		}

		TotalUpdatedEntities = 0;
		for (int x=0; x<100; x++)
		{
			NumEntities[x] = 0;
			EntityStopWatch[x].Reset();
		}

		int NumFluidSegments = 0;
		int NumSleepingFluidSegments = 0;
		mnNumWaspCalmers_Live = 0;
		mnNumWaspAgitators_Live = 0;
		// Each segment runs inside its own try block, so an exception is logged and the remaining
		// segments are still updated.
		for (int ix=0; ix<updateList.Count; ix++)
		if (ix < updateList.Count)
		{
			if (updateList [ix] == null)
				continue;
			try{
				Segment segment = updateList [ix];
				if (segment == null)
					continue;
				if (segment.mbDestroyed)
					continue;

				if (segment.mbNeedsLowFrequencyUpdate)
				{
					segment.LowFrequencyUpdate ();
				}

				if (segment.mbHasFluid)
				{
					NumFluidSegments++;
					// For example, 10 fluid segments of which 3 have FluidSleepTicks above zero
					// are reported further down as 10 total and 7 active.
					if (segment.FluidSleepTicks > 0)
					{
						NumSleepingFluidSegments++;
					}

					if (!segment.mbNeedsLowFrequencyUpdate)
					{
						UnityEngine.Debug.LogError ("Segment has fluid, but doesn't need update?");
					}
				}
			}
			catch (System.Exception e)
			{
				UnityEngine.Debug.LogError ("Error doing low frequency segment update. " + e.Message);
			}
		}

		// Persist wasp counts
		mnNumWaspCalmers = mnNumWaspCalmers_Live;
		mnNumWaspAgitators = mnNumWaspAgitators_Live;

		// Stats update
		LastFluidMS = (float)FluidStopWatch.Elapsed.TotalMilliseconds;
		if (LastFluidMS > PeakFluidMS)
			PeakFluidMS = LastFluidMS;
		FluidStopWatch.Reset ();

		LastMachinesMS = 0.0f;
		MostNumerousCount = 0;
		TotalUpdatedEntities_Readback = TotalUpdatedEntities;
		for (int i=0; i<100; i++)
		{
			NumEntities_Readback[i] = NumEntities[i];
			if (NumEntities[i] > MostNumerousCount)
				MostNumerousCount = NumEntities[i];

			EntityMS[i] = (float)EntityStopWatch[i].Elapsed.TotalMilliseconds;
			if (EntityMS[i] > EntityPeakMS[i])
			{
				EntityPeakMS[i] = EntityMS[i];
			}
			else
			{
				// A peak of 10 ms followed by a 4 ms pass becomes 9.9 ms, so one old spike fades
				// out instead of staying forever.
				EntityPeakMS[i] *= 0.99f;

			}
			LastMachinesMS += EntityMS[i];
		}

		// Each check compares one readback slot against its own threshold, and any single one
		// unlocks the same achievement; for example, 33 entries in slot 42 exceeds 32.
		if (NumEntities_Readback[30] > 10 * 1000)
			Achievements.UnlockAchievementDelayed ( Achievements.eAchievements.eDireWolf20);
		if (NumEntities_Readback[19] > 512)
			Achievements.UnlockAchievementDelayed (Achievements.eAchievements.eDireWolf20);
		if ( NumEntities_Readback[21] > 512)
			Achievements.UnlockAchievementDelayed (Achievements.eAchievements.eDireWolf20);
		if (NumEntities_Readback[24] > 256)
			Achievements.UnlockAchievementDelayed (Achievements.eAchievements.eDireWolf20);
		if (NumEntities_Readback[42] > 32)
			Achievements.UnlockAchievementDelayed (Achievements.eAchievements.eDireWolf20);
		if (NumEntities_Readback[17] > 128)
			Achievements.UnlockAchievementDelayed (Achievements.eAchievements.eDireWolf20);


		// Stats update - Fluids
		HUDManager.FluidSegments = NumFluidSegments;
		HUDManager.FluidSegmentsActive = NumFluidSegments - NumSleepingFluidSegments;

		// Reset hoover count
		mnNumHoovers = 0;
	}

	void UpdateSegmentItems ()
	{
		int numItems = 0;
		ItemStopWatch.Start ();
		for (int i=0; i<itemUpdateList.Count; i++)
		{
			Segment segment = itemUpdateList[i];
			// Null slots come from RemoveItemSegment or from earlier idle removals in this loop.
			if (segment == null || segment.mbDestroyed)
				continue;
			int numActiveItems = ItemManager.instance.UpdateSegmentItems (segment);
			if ( numActiveItems == 0)
			{
				segment.mbNeedsItemUpdate = false;
				// Idle segments are nulled in place so the index i stays valid, then the list is
				// compacted once after the loop.
				itemUpdateList[i] = null;
			}
			numItems += numActiveItems;
		}
		itemUpdateList.RemoveAll (s => s == null);

		LastItemMS = (float)ItemStopWatch.Elapsed.TotalMilliseconds;
		if (LastItemMS > PeakItemMS)
			PeakItemMS = LastItemMS;
		ItemStopWatch.Reset ();

		mnTotalItemsUpdated = numItems;
		// The items peak never decays; it only rises.
		if (numItems > mnPeakItemsUpdated)
			mnPeakItemsUpdated = numItems;
	}

	public void LowFrequencyUpdate ()
	{
		// Reset stats
		GameManager.mnNumPTGs_Transitory = 0;
		GameManager.mnNumOreExtractors_Transitory = 0;
		GameManager.mnNumOreExtractors_With_Issues_Transitory = 0;

		UpdateSegments ();

		UpdateSegmentItems ();

		// Update UI
		GameManager.mnNumPTGs = GameManager.mnNumPTGs_Transitory;
		GameManager.mnNumOreExtractors = GameManager.mnNumOreExtractors_Transitory;
		GameManager.mnNumOreExtractors_With_Issues = GameManager.mnNumOreExtractors_With_Issues_Transitory;
	}

	public void FullSegmentEntityCheck ()
	{
		UnityEngine.Debug.Log ("Doing full segment entity check");
		for (int i=0; i<SegmentManagerThread.instance.mWorldFrustrums.Count; i++)
		{
			WorldFrustrum worldFrustrum = SegmentManagerThread.instance.mWorldFrustrums [i];
			if (worldFrustrum == null)
				continue;
		if (worldFrustrum.mbActive == false)
			continue;
		// Frustums that are inactive or in the middle of a shift are skipped entirely.
		if (worldFrustrum.mbDoShift == true)
			continue;
			for (int j=0; j<worldFrustrum.maSegments.Length; j++)
			{
				Segment segment = worldFrustrum.maSegments [j];
				if (segment == null)
					continue;
				if (segment.mbDestroyed)
					continue;
				if (segment.IsProcessing () == true)
					continue;
				if (segment.mbInitialGenerationComplete == false)
					continue;
				if (segment.mbIsEmpty == true)
					continue;
				if (segment.mbHasCustoms == false)
					continue;
				// A segment is checked only through its master frustum, so a segment listed by
				// several frustums is processed once.
				if (segment.mMasterFrustrum != worldFrustrum)
					continue;

				// Process entities
				SegmentEntityCheck (segment);
			}
		}

		for (int i=0; i<SegmentManagerThread.instance.mMachineFrustrums.Count; i++)
		{
			MachineFrustrum machineFrustrum = SegmentManagerThread.instance.mMachineFrustrums [i];
			if (machineFrustrum.mbActive == false)
				continue;
			for (int j = 0; j < machineFrustrum.mSegments.Count; j++)
			{
				Segment segment = machineFrustrum.mSegments [j];
				if (segment == null)
					continue;
				if (segment.mbDestroyed)    
					continue;
				if (segment.IsProcessing () == true)
					continue;
				if (segment.mbInitialGenerationComplete == false)
					continue;
				if (segment.mbIsEmpty == true)
					continue;
				if (segment.mbHasCustoms == false)
					continue;
				if (segment.mMasterFrustrum != machineFrustrum)
					continue;

				// Process entities
				SegmentEntityCheck (segment);
			}
		}
	}

	void SegmentEntityCheck (Segment segment)
	{
		if (segment.mEntities != null)
		{
			for (int j = 0; j < segment.mEntities.Length; j++)
			{
				List<SegmentEntity> entityList = segment.mEntities [j];
				if (entityList == null)
					continue;
				for (int k = 0; k < entityList.Count; k++)
				{
					SegmentEntity entity = entityList [k];
					if ((entity == null) || (entity.mbDelete) )
						continue;

					// Only slot-based entity types are compared with their cube; others are left
					// alone.
					if ( !EntityManager.IsEntitySlotBased (entity.mType))
						continue;

					// World coordinates are reduced to a local cube position inside the 16-wide
					// segment; for example, mnX 37 gives local x 5.
					int x = (int)(entity.mnX % 16);
					int y = (int)(entity.mnY % 16);
					int z = (int)(entity.mnZ % 16);

					ushort cube = segment.GetCubeNoChecking (x, y, z);
					if (CubeHelper.IsCustom (cube))
					{
						CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube (cube);
						// A custom cube with no design skips the entity entirely, including the
						// type comparison below.
						if (design == null)
							continue;
						if (!design.mbHasEntity)
						{
							// The design has no entity - delete the entity
							EntityManager.instance.DeleteEntity (entity);
						}
					}
					// An entity whose type differs from the type implied by its cube is deleted.
					if (EntityManager.GetEntityTypeFromBlock (cube) != entity.mType)
					{
						EntityManager.instance.DeleteEntity (entity);
					}

				}
			}
		}

		// Check for missing entities
		for (int x = 0; x < 16; x++)
		{
			for (int y = 0; y < 16; y++)
			{
				for (int z = 0; z < 16; z++)
				{
					// Packs the loop counters as x*256 + y*16 + z; for example, x=1, y=2, z=3
					// gives index 291.
					int index = (x << 8) + (y << 4) + z;
					ushort sC = segment.maCubes [index];
					if (CubeHelper.HasEntity (sC))
					{
						// This should have an entity - check if it exists
						eSegmentEntity eType = EntityManager.GetEntityTypeFromBlock (sC);
						// eSegmentEntity.Num means the cube maps to no entity type, so nothing is
						// fetched or created.
						if (eType == eSegmentEntity.Num)
							continue;
						// The loop's x counter is offset from baseY, y from baseZ, and z from
						// baseX, matching the order used to build the index.
						SegmentEntity SE = segment.FetchEntity (eType, segment.baseX + z, segment.baseY + x, segment.baseZ + y);
						if (SE == null)
						{
							// Make an entity
							CubeData cubeData = segment.maCubeData [index];

							// The new entity takes its flags and value from the cube data at the
							// same index.
							EntityManager.instance.CreateSegmentEntityFromCube (segment, segment.baseX + z, segment.baseY + x, segment.baseZ + y, sC, cubeData.meFlags, cubeData.mValue, false, false);

						}
					}
				}
			}
		}
	}
}
