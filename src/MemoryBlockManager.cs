/*
 * Hands out a fixed pool of blocks, each holding two 4096-entry arrays, to Segment requesters,
 * with at most one block per owner. GetBlock and ReleaseBlock share one lock and keep the
 * allocation counters in step. When the pool is empty, GetBlock returns a shared fail block rather
 * than null. GetFreeSlots recounts the free blocks, and CleanUp drops every array.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

public class MemoryBlockManager
{
	public int mnMaxSegments;	//mnMaxBlocks actually
	public int mnAllocs;
	public int mnReleases;
	public int mnCurrentFree;
	public int mnNodesFailed;

	public MemoryBlock[] maBlocks;
	/// <summary>
	/// Returned when no block is free; its arrays and owner are null, so callers must check for it.
	/// </summary>
	MemoryBlock failBlock;
	private object mGetMutex;

	public MemoryBlockManager( int lnMaxSegments)
	{
		mnMaxSegments = lnMaxSegments;
		maBlocks = new MemoryBlock[mnMaxSegments];

		mGetMutex = new object();

		failBlock = new MemoryBlock();
		failBlock.maCubeData = null;
		failBlock.maCubes = null;
		failBlock.mOwner = null;

		mnNodesFailed = 0;

		mnCurrentFree = mnMaxSegments;
		for( int i = 0; i < mnMaxSegments; i++)
		{
			CreateEmptyBlock(i);
		}

		int lnSingleSize = 4096;
		// Estimate is 4096 entries times block count times (2 bytes per ushort plus one CubeData).
		int lnTotalSize = lnSingleSize*lnMaxSegments*(2+Marshal.SizeOf(typeof(CubeData)));
		UnityEngine.Debug.Log( "MemoryBlockManager allocated an estimated " + lnTotalSize + " bytes");
	}

	void CreateEmptyBlock(int i)
	{
		maBlocks[i].maCubeData = new CubeData[4096];
		maBlocks[i].maCubes = new ushort[4096];
		maBlocks[i].mbAllocated = false;
		maBlocks[i].mOwner = null;
	}

	public MemoryBlock GetBlock( Segment lRequester)
	{
		Monitor.Enter (mGetMutex);
		try
		{
		// Debugger-only check that a requester never holds two blocks; owners are compared by
		// reference.
		if (System.Diagnostics.Debugger.IsAttached)
		{
			for( int i = 0; i < mnMaxSegments; i++)
			{
				if( maBlocks[i].mOwner == lRequester)
				{
					throw new AssertException( "You already have worldcubes!");
				}
			}
		}
		
		// First-fit scan: the lowest-index free block is taken.
		for( int i = 0; i < mnMaxSegments; i++)
		{
			if( maBlocks[i].mbAllocated == false)
			{
				maBlocks[i].mbAllocated = true;
				maBlocks[i].mOwner = lRequester;
				mnAllocs++;
				mnCurrentFree--;
				return maBlocks[i];
			}
		}

		// A full pool is counted as a failure rather than growing the array.
		mnNodesFailed++;
		return failBlock;
		}
		finally
		{
			Monitor.Exit (mGetMutex);
		}
	}	

	void ClearBlock(int i)
	{
		// Zeroing on release means the next owner starts from cleared data.
		Array.Clear( maBlocks[i].maCubes,	 0, 4096 );
		Array.Clear( maBlocks[i].maCubeData, 0, 4096 );
	}

	public void ReleaseBlock( Segment lRequester)
	{
		Monitor.Enter (mGetMutex);
		try
		{
		// Only the first block owned by the requester is freed; an unknown requester changes
		// nothing.
		for( int i = 0; i < mnMaxSegments; i++)
		{
			if( maBlocks[i].mOwner == lRequester)
			{
				ClearBlock(i);
				maBlocks[i].mbAllocated = false;
				maBlocks[i].mOwner = null;
				mnReleases++;
				mnCurrentFree++;
				return;
			}
		}
		}
		finally
		{
			Monitor.Exit (mGetMutex);
		}
	}

	public int GetFreeSlots()
	{
		// Pairwise owner check costs n squared, so it runs only under a debugger.
		if (Debugger.IsAttached)
		{
			for( int i = 0; i < mnMaxSegments; i++)
			for( int j = 0; j < mnMaxSegments; j++)
			{
				if (i == j) continue;
				
				if (maBlocks[i].mOwner == null) continue;
				if (maBlocks[j].mOwner == null) continue;
				
				if (maBlocks[i].mOwner == maBlocks[j].mOwner)
					throw new AssertException("Duplicate block!");
			}
		}

		int lnRes = 0;
		for( int i = 0; i < mnMaxSegments; i++)
		{
			if( maBlocks[i].mbAllocated == false) lnRes++;
			else if( maBlocks[i].mOwner == null)
				throw new AssertException("Node is null wtf");
		}

		// Overwrites the running counter with the true recount.
		mnCurrentFree = lnRes;

		return lnRes;
	}

	internal void CleanUp()
	{
		if (maBlocks != null)
		for( int i = 0; i < mnMaxSegments; i++)
		{
			maBlocks[i].maCubes = null;
			maBlocks[i].maCubeData = null;
		}
		// Later calls that index maBlocks will fail after this.
		maBlocks = null;
	}
}
