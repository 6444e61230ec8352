/*
 * Keeps a fixed pool of order blocks, each wrapping a 4096-entry build-order ring buffer made up
 * front, and lends them to segments. Free IDs sit in mFreeList from position mnFreeListCurrent
 * upward, used like a stack. GetBlock and ReleaseBlock run under one mutex, and a release is
 * accepted only from the segment recorded as owner. CleanUp empties and drops every buffer and
 * both arrays.
 */
using System;

public class OrderBlockManager
{
    public int mnMaxOrderBlocks;
    public int mnAllocs = 0;
    public int mnReleases = 0;

    public OrderBlock[] maBlocks;

    public int mnFreeListCurrent;
    /// <summary>
    /// With three blocks: 0,1,2 and current 0; two gets return 0 and 1, leaving current 2;
    /// releasing 0 writes it at position 1, current 1, so the next get returns 0.
    /// </summary>
    public int[] mFreeList;

    private System.Object mGetMutex;

    public int mnNodesFailed = 0;

    public OrderBlockManager( int lnMaxOrderBlocks ) {
        mnMaxOrderBlocks = lnMaxOrderBlocks;
        maBlocks = new OrderBlock[ lnMaxOrderBlocks ];

        mFreeList = new int[lnMaxOrderBlocks];
        mGetMutex = new System.Object();

        mnNodesFailed = 0;

        //prefill blocks
        for( int i=0; i < mnMaxOrderBlocks; ++i ) {
            CreateEmptyBlock( i );
            mFreeList[i] = i;
        }
        mnFreeListCurrent = 0;
    }

    private void CreateEmptyBlock( int i ) {
        maBlocks[i].maBuildOrders = new RingBuffer<BuildOrder>(4096, "Order block " + i);
        maBlocks[i].mbAllocated = false;
        maBlocks[i].mOwner = null;
    }

    // Gets a free order block ID
    private int GetID() {
        // Every ID is handed out; -1 tells GetBlock the pool is exhausted.
        if( mnFreeListCurrent == mnMaxOrderBlocks ) {
            return -1;
        } else {
            return mFreeList[mnFreeListCurrent++];
        }
    }

    // Releases a order block ID
    private void ReleaseID( int id ) {
        if( mnFreeListCurrent == 0 ) {
            UnityEngine.Debug.LogWarning( "Order block release id failed, all ids are already released?" );
            return;
        }

        mFreeList[--mnFreeListCurrent] = id;
    }

    // Gets an order block which oneself should exclusively use
    public void GetBlock( Segment lRequester, out RingBuffer<BuildOrder> orderBlock, out int blockID ) {

        System.Threading.Monitor.Enter( mGetMutex );

        try
        {
            int id = GetID();
            // On failure the outputs are null and -1 and mnNodesFailed counts it, so callers must
            // check blockID.
            if( id != -1 && !maBlocks[id].mbAllocated ) {
                maBlocks[id].mbAllocated = true;
                maBlocks[id].mOwner = lRequester;

                mnAllocs++;
                orderBlock = maBlocks[id].maBuildOrders;
                blockID = id;
                return;
            }
            else
            {
                mnNodesFailed++;
                orderBlock = null;
                blockID = -1;
            }

        }
        finally
        {
            System.Threading.Monitor.Exit( mGetMutex );
        }
    }

    // Releases an order block owned by oneself
    public void ReleaseBlock( Segment lRequester, int blockID ) {
        
        System.Threading.Monitor.Enter( mGetMutex );

        try
        {
            // A mismatched owner or an unallocated block only logs a warning. Otherwise the ring
            // buffer is emptied before the ID goes back, so the next borrower starts with no
            // orders.
            if ( maBlocks[blockID].mOwner == lRequester && maBlocks[blockID].mbAllocated ) {
                maBlocks[blockID].maBuildOrders.DumpAll();
                maBlocks[blockID].mbAllocated = false;
                maBlocks[blockID].mOwner = null;

                mnReleases++;

                ReleaseID( blockID );
            }
            else
            {
                UnityEngine.Debug.LogWarning("Order block " + blockID + " not owned by segment trying to release it");
            }
        }
        finally
        {
            System.Threading.Monitor.Exit( mGetMutex );
        }
    }

    // Destroys all resources being used by the order blocks
    internal void CleanUp( ) {
        if( maBlocks != null ) {
            for( int i=0; i < mnMaxOrderBlocks; ++i ) {

                maBlocks[i].maBuildOrders.DumpAll();
                maBlocks[i].maBuildOrders = null;
            }
            maBlocks = null;
            mFreeList = null;
        }
    }
}
