using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// The disk thread's worker: loads the segments a frustrum asked to have loaded (falling back to
/// generating them when there is nothing usable on disk) and saves the segments it is master of
/// that asked to be saved. All file access goes through mArchiver.
/// </summary>
public class DiskProcessor
{
	public DiskArchiver mArchiver;

	/// <summary>
	/// Made by the disk thread it works for; everything it does runs on that thread.
	/// </summary>
	public DiskProcessor(DiskThread diskThread)
	{
	}

	/// <summary>
	/// Opens the world's folders, creating them (and a new world's settings) when missing.
	/// </summary>
	public void Init(WorldData data)
	{
		mArchiver = new DiskArchiver();
		mArchiver.CreateDirectories(data);
	}

	public void CleanUp()
	{
		if (mArchiver != null)
			mArchiver.CleanUp();
	}

	public void ProcessFrustrum(WorldFrustrum frustrum)
	{
		Segment[] segments;
		Monitor.Enter(frustrum.mArrayLock);
		try
		{
			if (frustrum.maSegments == null)
				return;
			segments = (Segment[])frustrum.maSegments.Clone();
		}
		finally
		{
			Monitor.Exit(frustrum.mArrayLock);
		}
		Process(frustrum, segments);
	}

	public void ProcessMachineFrustrum(MachineFrustrum frustrum)
	{
		Segment[] segments;
		Monitor.Enter(frustrum.mArrayLock);
		try
		{
			segments = frustrum.mSegments.ToArray();
		}
		finally
		{
			Monitor.Exit(frustrum.mArrayLock);
		}
		Process(frustrum, segments);
	}

	/// <summary>
	/// Saves a segment that left every frustrum, if it still has a save pending, before it is
	/// cleaned up.
	/// </summary>
	public void ProcessSegment(Segment segment)
	{
		if (segment.mbDestroyed || !segment.mbInitialGenerationComplete)
			return;
		if (segment.mbSaveRequested || segment.mrSaveDelay > 0f)
		{
			segment.mrSaveDelay = 0f;
			mArchiver.SaveSegment(segment);
		}
	}

	// The frustrum's flags are cleared first and set again for anything left waiting, so a request
	// made while this runs is never lost.
	void Process(FrustrumBase frustrum, Segment[] segments)
	{
		frustrum.mbRequiresLoading = false;
		frustrum.mbRequiresSaving = false;
		bool loadWaiting = false;
		bool saveWaiting = false;

		for (int i = 0; i < segments.Length; i++)
		{
			Segment segment = segments[i];
			if (segment == null || segment.mbDestroyed)
				continue;

			if (segment.mbLoadRequested)
			{
				if (segment.IsProcessing())
				{
					loadWaiting = true;
					continue;
				}
				LoadSegment(frustrum, segment);
			}
			else if (segment.mbSaveRequested && segment.mMasterFrustrum == frustrum && segment.mbInitialGenerationComplete)
			{
				if (segment.IsProcessing() || segment.mbOrdersQueueing || !segment.IsEligibleForSave())
				{
					saveWaiting = true;
					continue;
				}
				segment.BeginProcessing();
				try
				{
					mArchiver.SaveSegment(segment);
				}
				finally
				{
					segment.EndProcessing();
				}
			}
		}

		if (loadWaiting)
			frustrum.mbRequiresLoading = true;
		if (saveWaiting)
			frustrum.mbRequiresSaving = true;
	}

	void LoadSegment(FrustrumBase frustrum, Segment segment)
	{
		bool loaded = false;
		segment.BeginProcessing();
		try
		{
			loaded = mArchiver.LoadSegment(segment);
		}
		catch (Exception e)
		{
			Debug.LogError("Failed to load " + segment + ", generating it instead: " + e.Message);
		}
		finally
		{
			segment.EndProcessing();
		}

		if (!loaded)
		{
			// Nothing usable on disk: the terrain generator makes the segment afresh.
			segment.mbLoadRequested = false;
			segment.mbDoPerlin = true;
			frustrum.mbRequiresGen = true;
			WorldScript.instance.mTerrainGenThread.KickThread();
			return;
		}

		if (segment.mbLightingDirty && WorldScript.instance.mNodeWorkerThread != null)
			WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
	}
}
