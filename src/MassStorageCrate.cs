/*
 * Implements a storage crate block that keeps items in a fixed array of slots and joins
 * face-adjacent crates into one network run by a single center crate. During low-frequency
 * updates, a newly placed crate checks its six neighbours and then joins a center, becomes a new
 * center, or merges several centers into one. A crate loaded from disk instead looks up its saved
 * center by coordinates. The center holds the member list and the totals for the whole network,
 * and it sends network-wide storing and iteration through its own slots first and then through
 * each member. When a crate is removed, the surviving group is split into connected pieces by a
 * breadth-first search. Unity updates scale a fill model from local slot usage and hide the
 * visuals when the player is far away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.IO;

public class MassStorageCrate : MachineEntity
{
    private const ushort STORAGE_CRATE_CUBE_TYPE = eCubeTypes.MassStorageCrate;

    /// <summary>
    /// Slot array allocated in the constructor; a null entry is a free slot. StoreItem puts one
    /// count-1 clone in each slot, while AddItem stores the item exactly as it is passed in.
    /// </summary>
    public ItemBase[] mItems;

    /// <summary>
    /// Capacity used by every slot loop in this class and by the storage totals. The slot array
    /// length is taken from this value at construction.
    /// </summary>
    public int STORAGE_CRATE_SIZE = 25;

    /// <summary>
    /// Selects which step LowFrequencyUpdate runs. Loading and Connected do nothing there.
    /// </summary>
    public MassStorageCrate.State mState = MassStorageCrate.State.LookingForCenter;

    public bool mbIsCenter = false;
    /// <summary>
    /// Filled only on a center. It lists the other members but not the center itself, because
    /// RegisterComponent rejects self-registration.
    /// </summary>
    public List<MassStorageCrate> mConnectedCrates;

    /// <summary>
    /// The Total fields are sums over the center and its members, computed by CountUpStorage.
    /// LocalFreeStorage is the count of null slots in this crate alone.
    /// </summary>
    public int TotalUsedStorage = 0, TotalAvailableStorage = 0, TotalFreeStorage = 0, LocalFreeStorage = 0;
    /// <summary>
    /// Set on non-center members and cleared to null by PromoteCenter, so GetCenter has to check
    /// mbIsCenter before using it.
    /// </summary>
    public MassStorageCrate mConnectedCenter = null;

    /// <summary>
    /// Saved center position. Write refreshes it from the live center, and UpdateFetchCenter
    /// resolves it after loading.
    /// </summary>
    public long mnConnectedX = 0, mnConnectedY = 0, mnConnectedZ = 0;

    /// <summary>
    /// Records whether the child objects have been found on the current game object. It is reset
    /// when the object is dropped or suspended.
    /// </summary>
    private bool mbLinkedToGO = false;

    /// <summary>
    /// Set whenever local counts or membership change. The next LowFrequencyUpdate recomputes the
    /// totals and asks the Unity side to redraw.
    /// </summary>
    public bool mbNeedsCountUp = false;
    private bool mbUnityNeedsRechecking = false;

    /// <summary>
    /// Both timers are reduced by the elapsed low-frequency time step on every update, with no
    /// clamp at zero.
    /// </summary>
    public float mrInputLockTimer = 0.0f;
    public float mrOutputLockTimer = 0.0f;

    /// <summary>
    /// On a center, or on a crate without a center, these counters collect add and remove events
    /// for the whole network.
    /// </summary>
    public int mnTotalItemsAdded = 0;
    public int mnTotalItemsRemoved = 0;

    private GameObject DockingCrate, StorageVisualisation;

    /// <summary>
    /// mnLastFreeStorage is the free count last drawn; -999 forces a redraw. mnUsedStorage is the
    /// previous used count, which CountUpFreeStorage compares against to detect removals.
    /// </summary>
    private int mnLastFreeStorage = 0, mnUpdates = 0, mnUsedStorage = 0;

    /// <summary>
    /// A crate from disk starts in Loading, so it does no neighbour search until Read chooses
    /// FetchCenter or Connected. A new crate starts looking for a center with every slot free.
    /// </summary>
    public MassStorageCrate( Segment segment, long x, long y, long z,
                             ushort cube, byte flags, ushort lValue, bool fromDisk )
        : base(eSegmentEntity.MassStorageCrate, SpawnableObjectEnum.MassStorageCrate, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
        mItems = new ItemBase[STORAGE_CRATE_SIZE];
        mConnectedCrates = new List <MassStorageCrate>();

        if (!fromDisk )
        {
            mState = MassStorageCrate.State.LookingForCenter;
            LocalFreeStorage = STORAGE_CRATE_SIZE;
        }
        else
        {
            mState = MassStorageCrate.State.Loading;
        }
        
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
		
	}

       
    /// <summary>
    /// Removing a connected center hands the group to its first member and orders a re-verify,
    /// because this crate's removal may have disconnected the group. Removing a non-center asks its
    /// center to re-verify. Afterwards the server drops the contents at the crate's position.
    /// </summary>
    public override void OnDelete()
    {
        //Check if we have to split groups
        if (mState == State.Connected)
        {
            if (mbIsCenter)
            {
                //We're a centre, and we're being removed!
                if (mConnectedCrates.Count > 0)
                {
                    //There are still other groups in this network!
                    MassStorageCrate lCenter = mConnectedCrates[0];
                    // Removed from the list before merging, so that MergeWithCenter does not try
                    // to register the new center with itself, which RegisterComponent would reject
                    // as an error.
                    mConnectedCrates.RemoveAt(0);
                    lCenter.PromoteCenter();
                    // includingSelf is false, so the departing crate does not join the group it is
                    // leaving.
                    MergeWithCenter(lCenter, false);
                    mConnectedCrates.Clear();
                    // The new center will split the inherited members into connected groups on its
                    // next low-frequency update.
                    lCenter.RequestVerifyConnection();
                }
            }
            else
            {
                //We're not a centre!
                mConnectedCenter.RequestVerifyConnection();
            }
        }

        //Spit out the items into the game!
        int lnSlot = 0;
        // This pass only logs. lnSlot counts the non-null items rather than recording slot
        // indices.
        foreach (ItemBase item in mItems)
        {
            if (item != null)
            {
                Debug.Log("MSC dropping item " + lnSlot.ToString() + ":" + ItemManager.GetItemName(item.mnItemID) + " of type " + item.mType.ToString());
                lnSlot++;
            }
        }

        // Only the server spawns dropped items into the world.
        if (WorldScript.mbIsServer)
        {
            foreach (ItemBase item in mItems)
            {
                if (item != null)
                {
                    Debug.Log("MSC dropping " + ItemManager.GetItemName(item.mnItemID) + " of type " + item.mType.ToString());
                    if (item.mType == ItemType.ItemCubeStack)
                    {
                        ItemCubeStack lStack = (ItemCubeStack)item;
                        // A stack with cube type 0 is logged and not dropped.
                        if (lStack.mCubeType == 0)
                        {
                            Debug.LogError("Error, non null stack had cubeType 0?");
                            continue;
                        }
                        ItemManager.instance.DropItem(lStack, mnX, mnY, mnZ, Vector3.zero);
                    }
                    else
                    {
                        ItemManager.instance.DropItem(item, mnX, mnY, mnZ, Vector3.zero);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Switches the state to VerifyConnection so that SplitGroup runs next, and makes sure the
    /// segment is queued for low-frequency updates. If updates are already requested, only the
    /// state changes.
    /// </summary>
    private void RequestVerifyConnection()
    {
        mState = State.VerifyConnection;
        if (!mbNeedsLowFrequencyUpdate)
        {
            mbNeedsLowFrequencyUpdate = true;
            mSegment.mbNeedsLowFrequencyUpdate = true;
            if (!mSegment.mbIsQueuedForUpdate)
                WorldScript.instance.mSegmentUpdater.AddSegment(mSegment);
        }
    }

    /// <summary>
    /// Order: update player distance, age the lock timers, recompute totals if flagged, then run
    /// the step for the current state.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        UpdatePlayerDistanceInfo();
        mrInputLockTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        mrOutputLockTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (mbNeedsCountUp)
        {
            CountUpStorage();
            // Makes UnityUpdate compare the free count against the last drawn value.
            mbUnityNeedsRechecking = true;
        }

        if (mState == MassStorageCrate.State.LookingForCenter)
        {
            UpdateLookingForCenter();
        }
        else if (mState == MassStorageCrate.State.FetchCenter)
        {
            UpdateFetchCenter();
        }
        else if (mState == MassStorageCrate.State.VerifyConnection)
        {
            SplitGroup();
        }
    }

    /// <summary>
    /// Assigns only when the state differs. Several methods set mState directly instead.
    /// </summary>
    private void SetNewState(State lNewState)
    {
        if (mState != lNewState)
        {
            mState = lNewState;
        }
    }

    /// <summary>
    /// Sums the capacity, free slots and used slots of this crate and every listed member. Example:
    /// a center with 20 free and one member with 25 free gives available 50, free 45 and used 5.
    /// </summary>
    private void CountUpStorage()
    {
        TotalAvailableStorage = STORAGE_CRATE_SIZE;
        TotalFreeStorage = LocalFreeStorage;
        TotalUsedStorage = STORAGE_CRATE_SIZE - LocalFreeStorage;
        for (int ii = 0; ii < mConnectedCrates.Count; ii++)
        {
            TotalAvailableStorage += mConnectedCrates[ii].STORAGE_CRATE_SIZE;
            TotalFreeStorage += mConnectedCrates[ii].LocalFreeStorage;
            TotalUsedStorage += STORAGE_CRATE_SIZE - mConnectedCrates[ii].LocalFreeStorage;
        }

        mbNeedsCountUp = false;
    }

    /// <summary>
    /// The six face neighbours are examined here, as in the search used when splitting. Any
    /// neighbour that cannot be resolved yet aborts the whole attempt, and it is retried on a later
    /// update while the state is still LookingForCenter.
    /// </summary>
    private void UpdateLookingForCenter()
    {
        //We are looking to become attached to a center
        //To do this, we examine our neighbours
        //If they are already centers, we join to them
        //If they are crates, and they have joined a center, join that center

        //We do this by storing the centers we find

        HashSet<MassStorageCrate> lFoundCenters = new HashSet<MassStorageCrate>();
        // Checks in the order +X, -X, +Y, -Y, +Z, -Z. A false result from any neighbour abandons
        // this attempt, and it is retried on a later update.
        if (!LookForCenter(mnX + 1, mnY, mnZ, lFoundCenters))
            return;
        if (!LookForCenter(mnX - 1, mnY, mnZ, lFoundCenters))
            return;
        if (!LookForCenter(mnX, mnY + 1, mnZ, lFoundCenters))
            return;
        if (!LookForCenter(mnX, mnY - 1, mnZ, lFoundCenters))
            return;
        if (!LookForCenter(mnX, mnY, mnZ + 1, lFoundCenters))
            return;
        if (!LookForCenter(mnX, mnY, mnZ - 1, lFoundCenters))
            return;

        // No settled neighbour center was found, so this crate starts its own network with an
        // empty member list.
        if (lFoundCenters.Count == 0)
        {
            //We've not found a center nearby
            mbIsCenter = true;
            SetNewState(State.Connected);
            MarkDirtyDelayed();
            mbNeedsCountUp = true;
            mbNeedsLowFrequencyUpdate = true;
            Debug.Log("Storage crate forming new center");
        }
        else if (lFoundCenters.Count == 1)
        {
            //We've found a single center nearby
            MassStorageCrate lNewCenter = null;
            // Takes the only element out of the set.
            foreach (MassStorageCrate lCenter in lFoundCenters)
            {
                lNewCenter = lCenter;
            }
            mConnectedCenter = lNewCenter;
            lNewCenter.RegisterComponent(this);
            SetNewState(State.Connected);
            MarkDirtyDelayed();
            Debug.Log("Storage crate found a center");
        }
        else
        {
            //We've found multiple centers nearby
            //We consider one of them the "Primary Center", merge everything else into that, and make ourselves join that center
            MassStorageCrate lNewCenter = null;
            // The center that enumerates first becomes the primary, and HashSet order decides
            // which one that is. Every other center merges itself and all its members into the
            // primary.
            foreach (MassStorageCrate lCenter in lFoundCenters)
            {
                if (lNewCenter == null)
                {
                    lNewCenter = lCenter;
                }
                else
                {
                    lCenter.MergeWithCenter(lNewCenter, true);
                }
            }
            mConnectedCenter = lNewCenter;
            lNewCenter.RegisterComponent(this);
            SetNewState(State.Connected);
            MarkDirtyDelayed();
            Debug.Log("Storage crate found a center and merged groups!");
        }
    }

    /// <summary>
    /// Returns null for a non-center whose center link is not yet set.
    /// </summary>
    public MassStorageCrate GetCenter()
    {
        if (mbIsCenter)
            return this;
        return mConnectedCenter;
    }

    /// <summary>
    /// Returns false when the caller must retry: the segment is unavailable, the crate entity is
    /// missing, or the neighbour is in a transient state (Loading, FetchCenter or
    /// VerifyConnection). Cubes that are not crates, and crates still looking for a center, return
    /// true without adding anything.
    /// </summary>
    private bool LookForCenter(long x, long y, long z, HashSet<MassStorageCrate> foundCenters)
    {
        Segment lSegment = AttemptGetSegment(x, y, z );
        if (lSegment == null)
            return false;
        ushort lCube = lSegment.GetCube(x, y, z);

        //If the cube isn't the storage crate, ignore it
        if (lCube == STORAGE_CRATE_CUBE_TYPE)
        {
            MassStorageCrate lOtherCrate = lSegment.FetchEntity(eSegmentEntity.MassStorageCrate, x, y, z) as MassStorageCrate;
            if (lOtherCrate == null)
            {
                //This can happen rarely if the insert/extract routine has been given an invalid cube ID
                //This may happen if the crate slot thinks it is in, is not currently loaded
                //Later when more is loaded, it WILL be correct
                return false;
            }
            if (lOtherCrate.mState == State.LookingForCenter)
            {
                //Ignore
            }
            else if (lOtherCrate.mState == State.Connected)
            {
                // The set removes duplicates, so several neighbours in the same network add that
                // center only once.
                if (!foundCenters.Contains(lOtherCrate.GetCenter()))
                    foundCenters.Add(lOtherCrate.GetCenter());
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Waits in FetchCenter while the segment or entity at the saved position cannot be resolved.
    /// It falls back to LookingForCenter when that position holds no crate or holds a crate that is
    /// not a center.
    /// </summary>
    private void UpdateFetchCenter()
    {
        Segment lSegment = AttemptGetSegment(mnConnectedX, mnConnectedY, mnConnectedZ );
        if (lSegment == null )
            return;
        ushort lCube = lSegment.GetCube(mnConnectedX, mnConnectedY, mnConnectedZ);
        if (lCube == STORAGE_CRATE_CUBE_TYPE)
        {
            //We still have our centre!
            MassStorageCrate lOtherCrate = lSegment.FetchEntity(eSegmentEntity.MassStorageCrate, mnConnectedX, mnConnectedY, mnConnectedZ) as MassStorageCrate;
            if (lOtherCrate == null)
                return;

            if (!lOtherCrate.mbIsCenter)
            {
                //Houston, we have a problem. Our centre isn't a centre
                mState = State.LookingForCenter;
                return;
            }

            if (lOtherCrate == this)
                mState = State.LookingForCenter;

            // Links to the center and registers with it, which also flags both crates for a
            // recount.
            mConnectedCenter = lOtherCrate;
            lOtherCrate.RegisterComponent(this);
            SetNewState(State.Connected);
        }
        else
        {
            //Crap, we have to find a new center! Can't be attached to a non-center!
            mState = State.LookingForCenter;
            return;
        }
    }

    /// <summary>
    /// Adds a member to this center's list once. Repeated registrations are logged and ignored, and
    /// self-registration is refused. Both crates are flagged so the totals get recomputed.
    /// </summary>
    private void RegisterComponent(MassStorageCrate other)
    {
        if (other == this)
        {
            Debug.LogError("Crate being registered to itself!");
            return;
        }

        //Check if we've already registered it. If we have, error

        if (mConnectedCrates.Contains(other))
        {
            if (other.mState != State.Connected)
                Debug.LogWarning("Register component that's already registered; state wrong" + other.mState.ToString());
            if (other.GetCenter() != this)
                Debug.LogWarning("Register component that's already registered; incorrect centre");
            Debug.LogWarning("Warning, connected crate already had this!");
            return;
        }

        mConnectedCrates.Add(other);
        Segment lSegment = AttemptGetSegment(other.mnX, other.mnY, other.mnZ);
        other.mbNeedsCountUp = true;
        mbNeedsCountUp = true;
        mbNeedsLowFrequencyUpdate = true;
    }

    /// <summary>
    /// Demotes this crate and moves every member it lists, plus itself when includingSelf is true,
    /// onto targetCenter. Moved crates are marked dirty so the new center link is saved.
    /// </summary>
    private void MergeWithCenter(MassStorageCrate targetCenter, bool includingSelf)
    {
        mbIsCenter = false;
        if (includingSelf)
        {
            mConnectedCenter = targetCenter;
            targetCenter.RegisterComponent(this);
        }
            

        foreach (MassStorageCrate crate in mConnectedCrates)
        { 
            //Swap over to the target center
            targetCenter.RegisterComponent(crate);
            crate.mConnectedCenter = targetCenter;

            crate.MarkDirtyDelayed();
        }

        mConnectedCrates.Clear();
        MarkDirtyDelayed();
    }

    /// <summary>
    /// Only sets the center flag and clears the link. The state and member list are left for the
    /// caller to manage.
    /// </summary>
    private void PromoteCenter()
    {
        Debug.Log("Storage Crate promoted to center!");
        mbIsCenter = true;
        mConnectedCenter = null;
        MarkDirtyDelayed();
    }

    /// <summary>
    /// Takes a snapshot of the members that are not flagged for deletion, partitions them through
    /// the recursive overload, and then returns this center to Connected.
    /// </summary>
    private void SplitGroup()
    {
        //We store all the local crates into a collection
        HashSet<MassStorageCrate> lLocalCrates = new HashSet<MassStorageCrate>();
        foreach (MassStorageCrate crate in mConnectedCrates)
        {
            if (crate.mbDelete)
                continue;
            lLocalCrates.Add(crate);
        }
        mbNeedsCountUp = true;
        int lSplits = 0;
        Debug.Log("Storage crate group splitting " + lLocalCrates.Count + " crates");
        SplitGroup(lLocalCrates, ref lSplits);
        Debug.Log("Storage crate group split " + lSplits + " times");
        SetNewState(State.Connected);
    }

    /// <summary>
    /// Rebuilds this center's member list from the crates physically reachable from it, removing
    /// them from the set. Any crates left over form other groups: one is promoted and recursively
    /// does the same with the rest. Example: the set is {B, C, D} and only B touches this crate.
    /// The search takes B, C is promoted, and C's search takes D, so the split count is 1.
    /// </summary>
    private void SplitGroup(HashSet<MassStorageCrate> crates, ref int splitCount)
    {

        mConnectedCrates.Clear();
        SearchForCrates(crates);
        Debug.Log("Group has " + (mConnectedCrates.Count + 1) + " crates after search");
        //SearchForCrates marks all connected crates as our neighbour

        //Are there any crates left?
        if (crates.Count == 0)
            return;

        //Yes, there are crates left, this is another isolated group
        splitCount++;

        //Choose any one
        var enumerator = crates.GetEnumerator();
        MassStorageCrate lCenter = null;
        while (enumerator.MoveNext())
        {
            lCenter = enumerator.Current;
            break;
        }
        
        //Promote it to a new center!
        lCenter.PromoteCenter();

        //We now remove crates.
        //The current hashset will thus contain nodes connected to our new center and nodes connected to us
        //This means we are now connected to our original center
        //This is fine as we already register ourselves to our original center
        crates.Remove(lCenter);

        //Now we can get this center to repeat this whole merry process to split the cubes!
        Debug.Log("Storage crate group splitting " + crates.Count + " crates");
        // Each level removes at least the promoted crate from the set, so the recursion ends once
        // the set is empty.
        lCenter.SplitGroup(crates, ref splitCount);
    }
    /// <summary>
    /// Breadth-first search over face-adjacent crate cubes starting from this crate. Every crate
    /// reached is registered here and pointed at this center, and it is removed from the candidate
    /// set if it is there.
    /// </summary>
    private void SearchForCrates(HashSet<MassStorageCrate> crates)
    {
        //We do a breadth-first search
        HashSet<MassStorageCrate> lPickedCrates = new HashSet<MassStorageCrate>();

        Queue<MassStorageCrate> lQueuedCrates = new Queue<MassStorageCrate>();

        // Adding the start crate first keeps it from being queued as a neighbour of its own
        // neighbours.
        lPickedCrates.Add(this);
        SearchForCrateNeighbours(mnX, mnY, mnZ, lPickedCrates, lQueuedCrates);

        //We need to Dequeue crates
        while (lQueuedCrates.Count > 0)
        {
            MassStorageCrate lCurrent = lQueuedCrates.Dequeue();
            lPickedCrates.Add(lCurrent);
            if (crates.Contains(lCurrent))
                crates.Remove(lCurrent);
            // Duplicate registrations are ignored by RegisterComponent, so a crate already in the
            // list stays listed once.
            RegisterComponent(lCurrent);

            if (lCurrent.mConnectedCenter != this)
            {
                Debug.Log("Changed center on split");
                lCurrent.mConnectedCenter = this;
                lCurrent.MarkDirtyDelayed();
            }
            SearchForCrateNeighbours(lCurrent.mnX, lCurrent.mnY, lCurrent.mnZ, lPickedCrates, lQueuedCrates);
        }
    }

    /// <summary>
    /// Queues unvisited, unqueued crates in the six face directions, picked by index 0 to 5. If
    /// neither segment lookup resolves a position, that direction is skipped rather than failing
    /// the search, so crates beyond it are not reached.
    /// </summary>
    private void SearchForCrateNeighbours(long x, long y, long z, HashSet<MassStorageCrate> visitedCrates, Queue<MassStorageCrate> queuedCrates)
    {
        for (int ii = 0; ii < 6; ii++)
        {
            //Set the new search pos appropriately
            long lSX = x, lSY = y, lSZ = z;
            if (ii == 0)
                lSX--;
            if (ii == 1)
                lSX++;
            if (ii == 2)
                lSY--;
            if (ii == 3)
                lSY++;
            if (ii == 4)
                lSZ--;
            if (ii == 5)
                lSZ++;

            //Check the segment exists
            Segment lSegment = AttemptGetSegment(lSX, lSY, lSZ );
            if (lSegment == null)
            {
                // Second lookup through the world when the entity's own segment lookup returns
                // null.
                lSegment = WorldScript.instance.GetSegment(lSX, lSY, lSZ);
                if (lSegment == null)
                {
                    Debug.Log("SearchForCrateNeighbours did not find segment");
                    continue;
                }
            }

            //Get the cube in it
            ushort lCube = lSegment.GetCube(lSX, lSY, lSZ);

            //If the cube isn't the storage crate, ignore it
            if (lCube == STORAGE_CRATE_CUBE_TYPE)
            {
                MassStorageCrate lOtherCrate = lSegment.FetchEntity(eSegmentEntity.MassStorageCrate, lSX, lSY, lSZ) as MassStorageCrate;
                if (lOtherCrate == null)
                {
                    //This can probably not happen
                    //It can happen if the inset/extract routine has been given an invalid cube id
                    continue;
                }
                //Check if the crate has been visited already
                if (visitedCrates.Contains(lOtherCrate))
                    continue;
                // Stops the same crate from being queued twice through two different neighbours.
                if (queuedCrates.Contains(lOtherCrate))
                    continue;

                //Finally, queue it for visiting
                queuedCrates.Enqueue(lOtherCrate);
            }
        }
    }

    /// <summary>
    /// Clears the link flag so that the next UnityUpdate finds the child objects again on a new
    /// game object.
    /// </summary>
    public override void DropGameObject()
    {
		base.DropGameObject();
        mbLinkedToGO = false;
    }

    /// <summary>
    /// Drops the references to the child objects. A later UnityUpdate links them again once the
    /// wrapper has a game object.
    /// </summary>
    public override void UnitySuspended()
    {
        //Simply manually drop the entity references, keeping the segment cleaner. It's not our responsibility!
        mbLinkedToGO = false;
        StorageVisualisation = null;
        DockingCrate = null;
    }

    /// <summary>
    /// Finds the child objects lazily the first time a game object exists. After that it switches
    /// the dock renderer and the fill model by distance and view, and rescales the fill model when
    /// the local free count changes.
    /// </summary>
    public override void UnityUpdate()
    {
        if (!mbLinkedToGO)
        {
            if (mWrapper == null || !mWrapper.mbHasGameObject)
                return;
            if (mWrapper.mGameObjectList == null)
                Debug.LogError("MSC missing game object #0?");
            if (mWrapper.mGameObjectList[0].gameObject == null)
                Debug.LogError("MSC missing game object #0 (GO)?");

            StorageVisualisation = mWrapper.mGameObjectList[0].gameObject.transform.Search("StorageCratePivot").gameObject;

            DockingCrate = mWrapper.mGameObjectList[0].gameObject.transform.Search("Docking_Port").gameObject;
            mbLinkedToGO = true;
            mbUnityNeedsRechecking = true;
            // Free counts are never negative, so this guarantees that the next recheck redraws.
            mnLastFreeStorage = -999;
            StorageVisualisation.SetActive(false);
        }

        // Beyond 32 units, well behind the player, or in a segment outside the view, both the fill
        // model and the dock renderer are hidden.
        if (mDistanceToPlayer > 32.0f || mbWellBehindPlayer || mSegment.mbOutOfView)
        {
            if (StorageVisualisation.activeSelf)
            {
                StorageVisualisation.SetActive(false);
            }

            DockingCrate.GetComponent<Renderer>().enabled = false;
        }
        else
        {
            DockingCrate.GetComponent<Renderer>().enabled = true;
            
            // The fill model is shown again only when the crate holds at least one item.
            if (LocalFreeStorage != STORAGE_CRATE_SIZE)
            {
                if (!StorageVisualisation.activeSelf)
                {
                    StorageVisualisation.SetActive(true);
                }
            }
        }
        if (mbUnityNeedsRechecking)
        {
            if (mnLastFreeStorage != LocalFreeStorage)
            {
                
                if (LocalFreeStorage == STORAGE_CRATE_SIZE)
                {
                    StorageVisualisation.SetActive(false);
                }
                else
                {
                    StorageVisualisation.SetActive(true);
                    // Example: 15 of 25 slots free gives 1 - 0.6 = 0.4, then 0.4 * 0.85 = 0.34
                    // scale. A full crate reaches at most 0.85.
                    float lAmount = 1.0f - ((float)LocalFreeStorage / (float)STORAGE_CRATE_SIZE);
                    lAmount *= 0.85f;
                    StorageVisualisation.transform.localScale = new Vector3(lAmount, lAmount, lAmount);
                    // Integer Random.Range excludes its upper bound, so each redraw adds a yaw
                    // turn of -15 to 14 degrees to the current rotation.
                    StorageVisualisation.transform.Rotate(0, UnityEngine.Random.Range(-15, 15), 0);
                }
                mnLastFreeStorage = LocalFreeStorage;
            }
            mbUnityNeedsRechecking = false;
        }
        mnUpdates++;
    }

    public override bool ShouldSave()
    {
        return true;
    }
	
	/// <summary>
	/// Layout: center flag, three Int64 center coordinates (zeros for a center), Int32 slot count,
	/// then every slot through ItemFile.SerialiseItem. Read expects this same order.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
        writer.Write(mbIsCenter);
        if (mbIsCenter)
        {
            writer.Write((long)0);
            writer.Write((long)0);
            writer.Write((long)0);
        }
        else
        {
            if (mConnectedCenter != null)
            {
                mnConnectedX = mConnectedCenter.mnX;
                mnConnectedY = mConnectedCenter.mnY;
                mnConnectedZ = mConnectedCenter.mnZ;
            }
            writer.Write(mnConnectedX);
            writer.Write(mnConnectedY);
            writer.Write(mnConnectedZ);
        }

        writer.Write(mItems.Length);

        for (int ii = 0; ii < mItems.Length; ii++)
        {
            ItemFile.SerialiseItem(mItems[ii], writer);
        }
	}


    /// <summary>
    /// Reads the layout written by Write. Items past the array length are still deserialised so the
    /// stream position stays correct, but they are discarded. Non-stack items with id -1 are
    /// cleared.
    /// </summary>
    public override void Read(BinaryReader reader, int entityVersion)
    {
        mbIsCenter = reader.ReadBoolean();
        Int64 lnCenterX = reader.ReadInt64();
        Int64 lnCenterY = reader.ReadInt64();
        Int64 lnCenterZ = reader.ReadInt64();

        int lnItems = reader.ReadInt32();
        for (int jj = 0; jj < lnItems; jj++)
        {
            ItemBase lItem = ItemFile.DeserialiseItem(reader);
            if (jj < mItems.Length )
            {
                mItems[jj] = lItem;
            }

            if (lItem != null && jj < mItems.Length)
            {
                //Fix rubbish
                if (lItem.mnItemID == -1 && lItem.mType != ItemType.ItemCubeStack)
                {
                    Debug.LogWarning("Error, MSC had an illega item stored in it, fixing!");
                    mItems[jj] = null;
                }
            }
            
        }
        // The load-time flag keeps this call from cascading to a center, since the center is not
        // linked yet.
        CountUpFreeStorage(true);

        if (mbIsCenter)
        {
            SetNewState(State.Connected);
            mbNeedsCountUp = true;
        }
        else
        {
            // Non-centers resolve their saved center on later low-frequency updates.
            mState = State.FetchCenter;
            mnConnectedX = lnCenterX;
            mnConnectedY = lnCenterY;
            mnConnectedZ = lnCenterZ;           
        }
    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    /// <summary>
    /// Places the item as given into the first free slot. It returns false, with a warning, when
    /// all slots are full. The added counter goes to the center when one is linked, and otherwise
    /// to this crate.
    /// </summary>
    public bool AddItem(ItemBase lItem)
    {
        //Put item in first free slot
        for (int ii = 0; ii < STORAGE_CRATE_SIZE; ii++)
        {
            if (mItems[ii] == null)
            {
                mItems[ii] = lItem;
                MarkDirtyDelayed();
                CountUpFreeStorage(false);
                if (!mbIsCenter && mConnectedCenter!=null)
                    mConnectedCenter.mnTotalItemsAdded++;
                else
                    mnTotalItemsAdded++;
                return true;
            }
        }
        
        Debug.LogWarning("Error, attempted to add to MSC, but no free space?! Y U NO CHECK!");
        return false;
    }
    
    /// <summary>
    /// Non-centers pass the call to their center and return 0 when they have none. The center fills
    /// its own slots first and then each live member in list order, returning the count stored.
    /// Example: a stack of 30 with 10 free at the center and 25 in one member gives 10 + 20, so 30
    /// is returned.
    /// </summary>
    public int StoreInNetwork(ItemBase lItem)
    {
        //Try to add to the center
        if (!mbIsCenter)
        {
            if (mConnectedCenter != null)
            {
                return mConnectedCenter.StoreInNetwork(lItem);
            }
            return 0;
        }

        int lnAmountToStore = ItemManager.GetCurrentStackSize(lItem);
        // From here on this variable holds the amount still waiting to be stored.
        int lnAmountStored = lnAmountToStore;
        lnAmountStored -= StoreItem(lItem, lnAmountStored);

        if (lnAmountStored <= 0)
        {
            return lnAmountToStore;
        }

        for (int ii = 0; ii < mConnectedCrates.Count; ii++)
        {
            MassStorageCrate lCrate = mConnectedCrates[ii];
            if (lCrate == null || lCrate.mbDelete)
                continue;
            lnAmountStored -= lCrate.StoreItem(lItem, lnAmountStored);
            if (lnAmountStored <= 0)
            {
                return lnAmountToStore;
            }
        }
        return lnAmountToStore - lnAmountStored;
    }

    /// <summary>
    /// Fills free slots with count-1 clones of the item until the requested amount is placed or the
    /// slots run out, and returns the number placed.
    /// </summary>
    protected int StoreItem(ItemBase lItem, int amountToStore)
    {
        int lnLeftToStore = amountToStore;
        //Fill free slots in this crate with one item each
        for(int ii =0; ii < STORAGE_CRATE_SIZE; ii++)
        {
            if (mItems[ii] == null)
            {
                ItemBase lStore = ItemManager.CloneItem(lItem);
                ItemManager.SetItemCount(lStore, 1);
                mItems[ii] = lStore;
                amountToStore--;
                if (amountToStore == 0)
                    break;
                
                if (!mbIsCenter && mConnectedCenter != null)
                    mConnectedCenter.mnTotalItemsAdded++;
                else
                    mnTotalItemsAdded++;
            }
        }

        // Recounts and marks the crate for saving only when at least one unit was placed.
        if ((lnLeftToStore - amountToStore) > 0)
        {
            CountUpFreeStorage(false);
            MarkDirtyDelayed();
        }

        return lnLeftToStore - amountToStore;
    }

    /// <summary>
    /// Cube stacks are matched on cube type alone; other items are matched on item id. The result
    /// is the first matching slot index, or -1.
    /// </summary>
    public int GetItemSlot(ItemBase lItem)
    {
        if (lItem.mType == ItemType.ItemCubeStack)
        {
            return ContainsCubeStackSlot(((ItemCubeStack)lItem).mCubeType);
        }
        else
        {
            return ContainsItemSlot(lItem.mnItemID);
        }
    }

    public int ContainsCubeStackSlot(ushort lnCubeID)
    {
        for (int ii = 0; ii < STORAGE_CRATE_SIZE; ii++)
        {
            if (mItems[ii] == null)
                continue;

            if (mItems[ii].mType != ItemType.ItemCubeStack)
                continue;

            ItemCubeStack lCubeStack = (ItemCubeStack)mItems[ii];
            if (lCubeStack.mCubeType == lnCubeID)
            {
                return ii;
            }
        }

        return -1;
    }

    public int ContainsItemSlot(int lnItemID)
    {
        // Id -1 is treated as never present.
        if (lnItemID == -1)
            return -1;

        for (int ii = 0; ii < STORAGE_CRATE_SIZE; ii++)
        {
            if (mItems[ii] == null)
                continue;

            if (mItems[ii].mnItemID == lnItemID)
            {
                return ii;
            }
        }

        return -1;
    }

    /// <summary>
    /// Recounts local free and used slots. A drop in the used count against the previous count
    /// records one removal event, not one per item. A non-center at runtime then recounts its
    /// center, so the center's totals refresh on its next update.
    /// </summary>
    public void CountUpFreeStorage(bool lbLoadTime)
    {
        MassStorageCrate lCenter = mConnectedCenter;
        int lnPrevUsedStorage = mnUsedStorage;
        mnUsedStorage = 0;
        LocalFreeStorage = 0;
        for (int ii = 0; ii < STORAGE_CRATE_SIZE; ii++)
        {
            if (mItems[ii] == null)
            {
                LocalFreeStorage++;
            }
            else
            {
                mnUsedStorage++;
            }
        }

        if (mnUsedStorage < lnPrevUsedStorage)
        {
            if (!mbIsCenter && lCenter != null)
                lCenter.mnTotalItemsRemoved++;
            else
                mnTotalItemsRemoved++;
        }

        // Flags the next LowFrequencyUpdate to recompute the totals and redraw.
        mbNeedsCountUp = true;

        if (!mbIsCenter && !lbLoadTime && lCenter != null)
        {
            if (!lCenter.mbIsCenter)
            {
                Debug.Log("Mass sotrage create is connected to a centre that is not marked as centre.");
            }
            else
            {
                lCenter.CountUpFreeStorage(false);
            }
        }
    }

    public int RemoveNetworkItem(int itemType, int amount)
    {
        return 0;
    }

    public int RemoveNetworkCube(ushort cubeType, ushort cubeValue, int amount)
    {
        return 0;
    }

    /// <summary>
    /// Holobase preview: the preview cube flattened to 0.2 height and tinted grey.
    /// </summary>
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters param = new HolobaseEntityCreationParameters(this);

        HolobaseVisualisationParameters e = param.AddVisualisation(holobase.mPreviewCube);
        e.Scale = new Vector3(1f, 0.2f, 1f);
        e.Color = Color.grey;

        return holobase.CreateHolobaseEntity(param);
    }

    /// <summary>
    /// Non-centers pass the call to their center. The center visits its own non-null slots and then
    /// each live member's slots in list order. If the callback returns false, the whole walk stops.
    /// </summary>
    public void IterateNetworkContents(IterateItem itemFunc)
    {
        if (!mbIsCenter)
        {
            if (mConnectedCenter != null)
            {
                mConnectedCenter.IterateNetworkContents(itemFunc);
            }
            return;
        }

        if (!IterateContents(itemFunc))
        {
            //Early exit, don't continue
            return;
        }
        for (int ii = 0; ii < mConnectedCrates.Count; ii++)
        {
            MassStorageCrate lCrate = mConnectedCrates[ii];
            if (lCrate == null || lCrate.mbDelete)
                continue;
            if (!lCrate.IterateContents(itemFunc))
            {
                //Early exit, don't continue
                return;
            }
        }
    }

    /// <summary>
    /// Returns false as soon as the callback asks to stop, which lets the caller end the network
    /// walk.
    /// </summary>
    private bool IterateContents(IterateItem itemFunc)
    {
        for (int ii = 0; ii < STORAGE_CRATE_SIZE; ii++)
        {
            ItemBase lItem = mItems[ii];
            if (lItem == null)
                continue;
            if (!itemFunc(lItem))
                return false;
        }
        return true;
    }

    public enum State
    {
        Center = 0,
        LookingForCenter,
        /// <summary>
        /// Set only by the constructor for crates loaded from disk, and left when Read picks the
        /// next state.
        /// </summary>
        Loading,
        FetchCenter,
        Connected,
        VerifyConnection
    }

    /// <summary>
    /// Return false to stop iteration over the network.
    /// </summary>
    public delegate bool IterateItem(ItemBase item);
}
