using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Owns every dropped item: creation, physics, pickup, expiry and the queues that keep server and
/// client copies in step. The constructor publishes itself as the static instance, so the last one
/// built wins.
/// </summary>
public class ItemManager
{
	//How many seconds until an item disappears
	public const float ITEM_LIFETIME = 300f;

	//How much velocity an item keeps each update (drag)
	public const float GROUND_DRAG_COEFFICIENT = 0.9f;

	//how fast do items drift upwards when they get stuck in the terrain
	public const float RESOLVE_UPWARDS_SPEED = 1f;

	//how accurate the Item collision is
	public const float COLLISION_STEP_SIZE = 0.5f;

	//How long it takes for a client to lerp to the correct position if the server has to correct it
	public const float CLIENT_CORRECTION_SPEED = 1f;

	//maximum velocity
	public const float MaxItemSpeed = 16f;

	//how far an object can travel in one tick
	public const float MaxItemSpeedTick = 3.2f;

	//how often clients get an item transform updates
	public const float CLIENT_ITEM_UPDATE_INTERVAL = 5f;

	//the time in which all items should get updates - for spreading out the workload
	public const float CLIENT_ITEM_UPDATE_TIME_TARGET = 3f;

	//the range in which items get drawn to the player
	public const float mrDumpRange = 262144f;

	//how strong gravity is for items on the client
	public const float mrGravity = 5f;

	//the offset a player should travel to before the item starts dumping to them
	public const float mrFloorOffset = 0f;

	//the speed the item dump travels at
	public const float mrSpeed = 0.0125f;

	public static ItemManager instance;

	///<summary>
	/// List of all items on the server, or of all items nearby a client.
	/// </summary>
	public List<DroppedItemData> mDroppedItems;

	//time until the next round of item updates is pushed to clients
	private float mrClientUpdateCooldown;

	/// <summary>
	/// Items sent to clients per low-frequency update while a push round runs. It is recomputed at
	/// the start of each round and never goes below 1.
	/// </summary>
	private int mnPushCountPerUpdate = 1;

	/// <summary>
	/// True while a push round is walking through mDroppedItems. A new round cannot start until
	/// this clears, even if the cooldown has run out.
	/// </summary>
	private bool mbUpdatePushInProgress;
	/// <summary>
	/// Index into mDroppedItems where the next batch of the current push round starts.
	/// </summary>
	private int mnPushOffset;

	/// <summary>
	/// Guards nextID so that callers on different threads each get their own ID.
	/// </summary>
	object IDLock = new object();

	public ItemFile mItemFile = new ItemFile();

	//network id for tracking the item after the item despawns on server or when client is out of range and update no longer received
	private int nextID;

	private int mLFUpdates;
	/// <summary>
	/// Set to 1 when the last item pass was slow and reset to 0 once a pass needs no garbage
	/// reduction. It is handed to QueryIfGarbage.
	/// </summary>
	private int mnPanicLevel;
	/// <summary>
	/// While true, items that QueryIfGarbage flags lose an extra second of life on each update.
	/// </summary>
	private bool mbReduceGarbage;

	public ItemManager()
	{
		mDroppedItems = new List<DroppedItemData>();
		instance = this;
	}

	/// <summary>
	/// Wrappers are released before the list is cleared, because afterwards nothing would reference
	/// them. Null slots left by removals are skipped.
	/// </summary>
	public void CleanUp()
	{

		if (mDroppedItems.Count > 0)
		{

			foreach (DroppedItemData lDropped in mDroppedItems)
			{

				if (lDropped == null) continue;

				if (lDropped.mWrapper != null)
				{

					SpawnableObjectManagerScript.instance.ClearObject(lDropped.mWrapper);

					lDropped.mWrapper = null;

				}

			}

			mDroppedItems.Clear();
		}

	}

	// Store the item in an empty slot in the list of all items in the world
	void StoreItem(DroppedItemData droppedItem)
	{
		// Removals only null out a slot, so indices stay stable during iteration and push rounds.
		// New items refill the first gap before the list is allowed to grow.
		for (int i = 0; i < this.mDroppedItems.Count; i++)
		{
			//find a free slot and put the new item in it
			if (this.mDroppedItems[i] == null)
			{
				this.mDroppedItems[i] = droppedItem;
				return;
			}
		}

		//no free slot, so make a new one
		this.mDroppedItems.Add(droppedItem);
	}
	/// <summary>
	/// Creates an ItemBase reference to an Item.
	/// </summary>
	/// <param name="itemID">The way that we identify the type of item. </param>
	/// <returns>The reference to the ItemBase.</returns>
	public static ItemBase SpawnItem(int itemID)
	{

		// Every SpawnItem path indexes ItemEntry.mEntries, so the entries must be loaded before
		// any item is created.
		if(!ItemEntry.mbEntriesLoaded)
		{
			throw new AssertException("Items weren't loaded yet fool!");
		}

		// Negative IDs throw, but IDs past the table end only log and return null, so callers must
		// handle a null result.
		if (itemID < 0)
		{
			//a negative item ID is a cube stack, which can't be spawned here
			throw new AssertException("Illegal item Spawn "+itemID);
		}
		if (itemID >= ItemEntry.mEntries.Length)
		{
			Debug.LogError("Illegal item Spawn " + itemID +System.Environment.StackTrace);
			return null;
		}
		ItemEntry lEntry = ItemEntry.mEntries[itemID];

		if(lEntry == null)
		{
			Debug.LogWarning("SpawnItem - Item with id "+itemID+" doesn't exist!" + System.Environment.StackTrace);
			return null;
		}


		ItemBase returnVal = null;
		// Stacks start at 1, durability items start full, and charge and location items start at
		// zero.
		switch (lEntry.Type)
		{
			case ItemType.ItemSingle:
				returnVal = new ItemSingle(lEntry.ItemID);
				break;
			case ItemType.ItemStack:
				returnVal = new ItemStack(lEntry.ItemID, 1);
				break;
			case ItemType.ItemDurability:
                returnVal = new ItemDurability(lEntry.ItemID, lEntry.MaxDurability, lEntry.MaxDurability);
                break;

            case ItemType.ItemCharge:
                returnVal = new ItemCharge(lEntry.ItemID, 0);
                break;

            case ItemType.ItemLocation:
                returnVal = new ItemLocation(lEntry.ItemID, 0, 0, 0, Vector3.forward);
                break;

			default:
				throw new NotImplementedException("No support to spawn item type: "+lEntry.Type);
		}
		return returnVal;
	}

	//Get the right subclass of ItemBase for a given recipe
	public static ItemBase SpawnItem(CraftData recipe)
	{
		if(!ItemEntry.mbEntriesLoaded)
		{
			throw new AssertException("Items weren't loaded yet fool!");
		}

		ItemBase returnVal = null;

		// When a recipe sets both an item type and a cube type, the cube stack is returned and the
		// spawned item is discarded.
		if (recipe.CraftableItemType >= 0)
		{
            returnVal = SpawnItem(recipe.CraftableItemType);
            SetItemCount(returnVal, recipe.CraftedAmount);

		}
		if (recipe.CraftableCubeType != 0)
		{
			return SpawnCubeStack(recipe.CraftableCubeType, recipe.CraftableCubeValue, recipe.CraftedAmount);
		}

		return returnVal;
	}

	/// <summary>
	/// Create an ItemCubeStack
	/// </summary>
	public static ItemCubeStack SpawnCubeStack(ushort cubeType, ushort cubeValue, int amount)
	{
		// A Null cube type is only logged, and the stack is still created.
		if(cubeType == eCubeTypes.Null)
		{
			Debug.LogWarning("ERROR! Attempting to spawn NULL cubestack!");
		}


		ItemCubeStack Stack = new ItemCubeStack(cubeType, cubeValue, amount);
		return Stack;
	}

	public static DroppedItemData DropNewCubeStack(ushort cube, ushort value, int amount, long x, long y, long z, Vector3 velocity)
	{
		ItemCubeStack lStack = SpawnCubeStack(cube, value, amount);
		return instance.DropItem(lStack,x,y,z,velocity);
	}

	/// <summary>
	/// Returns null when the target segment is missing, destroyed or not fully generated. The
	/// caller keeps ownership of the item in that case.
	/// </summary>
	public DroppedItemData DropItem(ItemBase item, long x, long y, long z, Vector3 velocity)
	{
		if (item == null)
		{
			Debug.LogError("Error, can't drop a null item? Who tried to?");
		}
		Segment lSeg = WorldScript.instance.GetSegment(x, y, z);

		//Don't allow dropping onto a null segment
		//Don't allow dropping onto a destroyed segment
		//Don't allow dropping onto am incomplete Segment
		if (lSeg == null || !lSeg.mbInitialGenerationComplete || lSeg.mbDestroyed)
		{
			Debug.LogWarning("DropItem failing because segment wasn't ready for it!");
			return null;
		}
		return DropItem(item, lSeg, x,y,z, velocity);
	}

	public DroppedItemData DropItem(ItemBase item, Segment segment, long x, long y, long z, Vector3 velocity)
	{

		// The coordinate checks only log. The drop still goes ahead at those coordinates.
		if (x < 16)
		{
			Debug.LogError("Item dropped in the first 16m of the world! "+x);
		}
		if (y < 16)
		{
			Debug.LogError("Item dropped in the first 16m of the world! " + y);
		}
		if (z < 16)
		{
			Debug.LogError("Item dropped in the first 16m of the world! " + z);
		}

		if(!ItemEntry.mbEntriesLoaded)
		{
			throw new AssertException("Items weren't loaded yet fool!");
		}

		DroppedItemData returnVal = new DroppedItemData();
		returnVal.mItem = item;
		returnVal.mVelocity = velocity;
		returnVal.mWorldX = x;
		returnVal.mWorldY = y;
		returnVal.mWorldZ = z;
		// Fresh drops start in the centre of their block.
		returnVal.mBlockInternalOffset = new Vector3(0.5f, 0.5f, 0.5f);



        // A visible object is only spawned while the block is inside the player frustum.
        // UpdateItem creates or clears it later as the item moves.
        if (WorldScript.instance.mPlayerFrustrum.ContainsCoords(x, y, z))
		{
			GameObjectWrapper lWrapper;
			if (item.mType == ItemType.ItemCubeStack)
			{
				lWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.Item, SpawnableObjectEnum.ItemCube, x, y, z, 65, returnVal);
			}
			else
			{
				ItemEntry lItem = ItemEntry.mEntries[item.mnItemID];
				if(lItem == null)
				{
					throw new AssertException("Item with id "+item.mnItemID+" doesn't exist!");
				}
				lWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.Item, lItem.Object, x, y, z, 65, returnVal);
			}

			returnVal.mWrapper = lWrapper;
			lWrapper.mItemData = returnVal;
		}


		//assign it an ID, and co-ordinates
		if (WorldScript.mbIsServer)
		{
			// The server gives out the authoritative ID. The item is queued for clients only when
			// this process also hosts.
			returnVal.mnServerID = GetDroppedItemID();

			if(NetworkManager.mbHostingServer)
			{
				NetworkManager.instance.mServerThread.mDroppedItemCreations.Enqueue(returnVal);
			}
		}
		else
		{
			//if a client, store the item on the client now - not when the server confirms
			if (NetworkManager.mbClientRunning)
			{
				// A client stores the item right away under a local ID. The server's ID arrives
				// later through UpdateServerID and is matched on mnLocalID.
				StoreItem(returnVal);
				returnVal.mnLocalID = GetDroppedItemID();


				NetworkManager.instance.mClientThread.mDroppedItemCommands.Enqueue(returnVal);
			}

		}

        returnVal.mSegment = segment;
		segment.AddDroppedItem(returnVal, true);

		return returnVal;
	}

	/*
	 * this version of DropItem is only called when a client gets a message about an item from the server, and need to index the item
	 * @param item - the item to be placed
	 * @param ID - the server-side ID of the item
	 * @param x - the world x co-ord of the item
	 * @param y - the world y co-ord of the item
	 * @param z - the world z co-ord of the item
	 * @param offset - the position within the world co-ord
	 * @param velocity - the speed at which the item is moving - used to animate it locally
	 */
	public DroppedItemData DropClientItem(ItemBase item, int serverID, long x, long y, long z, Vector3 offset, Vector3 velocity)
	{
		if (x < 16)
		{
			Debug.LogError("Item dropped in the first 16m of the world! "+x);
		}
		if (y < 16)
		{
			Debug.LogError("Item dropped in the first 16m of the world! " + y);
		}
		if (z < 16)
		{
			Debug.LogError("Item dropped in the first 16m of the world! " + z);
		}

		if(!ItemEntry.mbEntriesLoaded)
		{
			throw new AssertException("Items weren't loaded yet fool!");
		}

		DroppedItemData returnVal = new DroppedItemData();
		returnVal.mItem = item;
		returnVal.mVelocity = velocity;
		returnVal.mWorldX = x;
		returnVal.mWorldY = y;
		returnVal.mWorldZ = z;
		returnVal.mBlockInternalOffset = offset;
		// The item is dropped silently when the client has no segment at those coordinates. In
		// that case no ID is used and nothing is stored.
		returnVal.mSegment = WorldScript.instance.GetClientSegment(x, y, z);
		if (returnVal.mSegment == null)
		{
			return null;
		}
		//give the item its ID, and add it to the list
		returnVal.mnServerID = serverID;
		returnVal.mnLocalID = GetDroppedItemID();

		AddItem(returnVal);

		returnVal.mSegment.AddDroppedItem(returnVal, true);

		return returnVal;
	}

	/*
 * this version of DropItem is called on the server for an item dropped by a player, and needs to index the item
 * @param item - the item to be placed
 * @param segment - the segment the item is dropped into
 * @param x - the world x co-ord of the item
 * @param y - the world y co-ord of the item
 * @param z - the world z co-ord of the item
 * @param offset - the position within the world co-ord
 * @param velocity - the speed at which the item is moving - used to animate it locally
 * @param playerID - the player who dropped the item
 */
	public DroppedItemData DropItemServer(ItemBase item, Segment segment, long x, long y, long z, Vector3 offset, Vector3 velocity, int playerID)
	{
		if (x < 16)
		{
			Debug.LogError("Item dropped in the first 16m of the world! "+x);
		}
		if (y < 16)
		{
			Debug.LogError("Item dropped in the first 16m of the world! " + y);
		}

		if (z < 16)
		{
			Debug.LogError("Item dropped in the first 16m of the world! " + z);
		}


		if(!ItemEntry.mbEntriesLoaded)
		{
			throw new AssertException("Items weren't loaded yet fool!");
		}

		DroppedItemData returnVal = new DroppedItemData();
		returnVal.mItem = item;
		returnVal.mVelocity = velocity;
		returnVal.mWorldX = x;
		returnVal.mWorldY = y;
		returnVal.mWorldZ = z;
		returnVal.mBlockInternalOffset = offset;
		// The null check comes after the fields are filled but before an ID is taken, so a
		// rejected drop uses up no server ID.
		returnVal.mSegment = segment;


		if (returnVal.mSegment == null)
		{
			return null;
		}
		//give the item its ID, and add it to the list
		returnVal.mnServerID = GetDroppedItemID();
		// Records who dropped the item so it can be traced back to its player.
		returnVal.mnSourcePlayerID = playerID;

		// AddItem is used here instead of the block in DropItem, so the item enters mDroppedItems
		// and also gets a wrapper if it is visible.
		AddItem(returnVal);

		returnVal.mSegment.AddDroppedItem(returnVal, true);

		return returnVal;
	}

	// store the world co-ords and create an object to represent the item
	public void AddItem(DroppedItemData droppedItem)
	{

		//add it to the dropped items list
		StoreItem(droppedItem);


		//and then create an in-world representation of the item
		if (WorldScript.instance.mPlayerFrustrum.ContainsCoords(droppedItem.mWorldX, droppedItem.mWorldY, droppedItem.mWorldZ))
		{
			GameObjectWrapper lWrapper;
			if (droppedItem.mItem.mType == ItemType.ItemCubeStack)
			{
				lWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.Item, SpawnableObjectEnum.ItemCube, droppedItem.mWorldX, droppedItem.mWorldY, droppedItem.mWorldZ, 65, droppedItem);
			}
			else
			{
				ItemEntry lItem = ItemEntry.mEntries[droppedItem.mItem.mnItemID];
				if(lItem == null)
				{
					throw new AssertException("Item with id "+droppedItem.mItem.mnItemID+" doesn't exist!");
				}
				lWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.Item, lItem.Object, droppedItem.mWorldX, droppedItem.mWorldY, droppedItem.mWorldZ, 65, droppedItem);
			}

			droppedItem.mWrapper = lWrapper;
			lWrapper.mItemData = droppedItem;

		}

	}

	/// <summary>
	/// Returns an ID number that can be stored to uniquely identify an item.
	/// 
	/// </summary>
	/// <returns>The id of the dropped item.</returns>
	public int GetDroppedItemID()
	{
		Monitor.Enter(IDLock);
		try
		{
			// Post-increment returns the current value, so IDs start at 0. Arithmetic is unchecked
			// by default, so after int.MaxValue the counter wraps to negative values.
			return nextID++;
		}
		finally
		{
			Monitor.Exit(IDLock);
		}
	}

	/// <summary>
	/// Used by the client to associate a server send ID with a local ID.
	/// </summary>
	/// <param name="localID">Local ID.</param>
	/// <param name="serverID">Server ID.</param>
	public bool UpdateServerID(int localID, int serverID)
	{
		// The first item whose local ID matches is updated. Returns false if the item has already
		// been removed.
		foreach(DroppedItemData data in mDroppedItems)
		{

			if(data == null)continue;

			if(data.mnLocalID == localID)
			{
				data.mnServerID = serverID;
				return true;

			}
		}
		return false;
	}


	/*
* a client has told us to delete a certain item
* @param serverID - the server-side ID of the item containingSegment wants to delete
*/
	public void RemoveClientItem(int serverID)
	{
		//try and find it in the list of items, and delete it
		for (int i = 0; i < this.mDroppedItems.Count; i++)
		{

			if (this.mDroppedItems[i] == null) continue;

			if (this.mDroppedItems[i].mnServerID == serverID)
			{
	            //remove it from the items array
				DroppedItemData lData = this.mDroppedItems[i];
				// The slot is nulled rather than removed so that other indices stay valid.
				this.mDroppedItems[i] = null;

				if (lData.mSegment != null)
				{
					if (lData.mWrapper != null)
					{
						// The last visible position is recorded before the item is removed, so
						// pickup effects can start from where the item was.
						SurvivalPlayerScript.mItemCollectionPos = lData.mWrapper.mUnityPosition;
					}

					lData.mSegment.RemoveDroppedItem(lData);
				}



                lData.DropGameObject();
				return;
			}
		}
	}

	public void RemoveClientItems(Segment segment)
	{
		// Each item is looked up by reference in the global list and its slot is nulled. The
		// segment's own list is then cleared in one go.
		if (segment.mDroppedItems == null || segment.mDroppedItems.Count == 0) return;

		foreach (DroppedItemData lData in segment.mDroppedItems)
		{
			if (lData == null)continue;
			for (int i = 0; i < mDroppedItems.Count; i++)
			{
				DroppedItemData lData2 = mDroppedItems[i];
					
				if (lData == lData2)
				{
					mDroppedItems[i] = null;
					break;
				}
			}

			if (lData.mWrapper != null)
			{
				SpawnableObjectManagerScript.instance.ClearObject(lData.mWrapper);
				lData.mWrapper = null;
			}
		}
		segment.mDroppedItems.Clear();
	}

	//this is run often by the Server manager - managed items will have their positions updated by clients
	public void LowFrequencyUpdate()
	{
		mLFUpdates++;

        // Only clients step items from the global list. On the server, items are stepped per
        // segment through UpdateSegmentItems.
        if (!WorldScript.mbIsServer)
        {
            for (int i = 0; i < mDroppedItems.Count; i++)
            {
                DroppedItemData lData = mDroppedItems[i];
                if (lData == null) continue;
                if (!UpdateItem(lData))
                {
                    mDroppedItems[i] = null;

                }
            }
        }
		if (NetworkManager.mbHostingServer)
		{

			mrClientUpdateCooldown -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			if (mrClientUpdateCooldown < 0 && !mbUpdatePushInProgress)
			{
				mbUpdatePushInProgress = true;
				mrClientUpdateCooldown = CLIENT_ITEM_UPDATE_INTERVAL;
				mnPushOffset = 0;

				// Spreads one full pass over about CLIENT_ITEM_UPDATE_TIME_TARGET seconds.
				// Example: 300 items / 3 s * 0.1 s step = 10 per update, which gives 30 updates
				// for the whole list.
				mnPushCountPerUpdate = (int)((mDroppedItems.Count / CLIENT_ITEM_UPDATE_TIME_TARGET) * LowFrequencyThread.mrPreviousUpdateTimeStep);
				if (mnPushCountPerUpdate < 1) mnPushCountPerUpdate = 1;
			}

			if (mbUpdatePushInProgress)
			{

                int iDropItemArrayLength = mDroppedItems.Count;
				for (int i = 0; i < mnPushCountPerUpdate; i++)
				{
					// The round ends once the offset reaches the list length. With an empty list
					// it ends on the first iteration.
					if (i + mnPushOffset >= iDropItemArrayLength)
					{
						mbUpdatePushInProgress = false;
						break;
					}
					DroppedItemData lData = mDroppedItems[i + mnPushOffset];

					//empty slot in the list, so skip the update for this item
					if (lData == null) continue;


					NetworkManager.instance.mServerThread.mDroppedItemUpdates.Enqueue(lData);
				}

				// Advances by the whole batch even when the round ended early. That does no harm,
				// because the next round resets the offset to 0.
				mnPushOffset += mnPushCountPerUpdate;
			}

		}

	}

    //check all items in anew segment and attract them to the specified x,y,z position
    public DroppedItemData UpdateCollectionSpecificSegment(long x, long y, long z, Vector3 offset, float lrMagRange, float lrMagStrength, float lrCollectRange, Segment segment, int lnMaxStack)
    {
        //REcycling this value, not used afterwards, saves on calcs...
        lrMagRange *= lrMagRange;
        // Both ranges are squared once here because UpdateCollectionItem compares them against
        // squared distances.
        lrCollectRange *= lrCollectRange;
        int lnItems = 0;


        if ((segment == null) || (!segment.mbInitialGenerationComplete) || (segment.mbDestroyed))
        {
            return null;
        }
        if (segment.HasDroppedItems())
        {
            int lnInnerItems = segment.mDroppedItems.Count;
            for (int j = 0; j < lnInnerItems; j++)
            {
                DroppedItemData lData = segment.mDroppedItems[j];
                if (lData == null) continue;

                // Only the first collectable item is taken. Each call returns at most one item,
                // and the caller calls again for more.
                lnItems++;
                //Skip item if already stacked to limit (if requested, 0 is infinite)
                if ((lData.mItem.mType == ItemType.ItemStack) && (((ItemStack)lData.mItem).mnAmount >= lnMaxStack))
                    continue;


                if (UpdateCollectionItem(lData, x, y, z, offset, lrMagRange, lrMagStrength, lrCollectRange))
                {
                    if (lData.mWrapper != null)
                    {

                        if(lData.mWrapper.mbHasGameObject)
                        {
                            SurvivalPlayerScript.mItemCollectionPos = lData.mWrapper.mUnityPosition;
                        }

                        lData.DropGameObject();
                    }
                    // Nulls the slot by index, which keeps j valid for the segment list, and
                    // queues a deletion for clients when this process hosts.
                    RemoveItemFromSegment(segment, j);
                    // The segment's stored contents changed, so it is flagged for saving.
                    segment.RequestDelayedSave();

                    return lData;

                }
            }
        }
        return null;
    }

	//Collect the nearest item, when a player comes into range
	public DroppedItemData UpdateCollection(long x, long y, long z, Vector3 offset, float lrMagRange, float lrMagStrength, float lrCollectRange, int lnMaxStack)
	{
        //REcycling this value, not used afterwards, saves on calcs...
        lrMagRange *= lrMagRange;
        lrCollectRange *= lrCollectRange;
		int lnItems = 0;

		long lSegmentX, lSegmentY, lSegmentZ;
		// Searches the 3x3x3 block of segments around the player, stepping 16 per segment, so
		// items just across a segment border are still found.
		WorldHelper.GetSegmentCoords(x, y, z, out lSegmentX, out lSegmentY, out lSegmentZ);


		for (int lOuterY = -1; lOuterY <= 1; lOuterY++)
		{
			for (int lOuterZ = -1; lOuterZ <= 1; lOuterZ++)
			{
				for (int lOuterX = -1; lOuterX <= 1; lOuterX++)
				{
					//get worldspace coords
					long CSegmentX = lSegmentX + (lOuterX * 16);
					long CSegmentY = lSegmentY + (lOuterY * 16);
					long CSegmentZ = lSegmentZ + (lOuterZ * 16);

					Segment lSeg = WorldScript.instance.GetSegment(CSegmentX, CSegmentY, CSegmentZ);
					if ((lSeg == null) || (!lSeg.mbInitialGenerationComplete) || (lSeg.mbDestroyed))
					{
						continue;
					}
					if (lSeg.HasDroppedItems())
					{
						int lnInnerItems = lSeg.mDroppedItems.Count;
						for (int j = 0; j < lnInnerItems; j++)
						{
							DroppedItemData lData = lSeg.mDroppedItems[j];
							if (lData == null) continue;

							lnItems++;
                            //Skip item if already stacked to limit (if requested, 0 is infinite)
                            if ((lData.mItem.mType == ItemType.ItemStack) && (((ItemStack)lData.mItem).mnAmount >= lnMaxStack))
                                continue;

                            


							if (UpdateCollectionItem(lData,x,y,z,offset,lrMagRange,lrMagStrength,lrCollectRange))
							{
								if (lData.mWrapper != null)
								{
	                                if (lData.mWrapper.mbHasGameObject)
	                                {
	                                    SurvivalPlayerScript.mItemCollectionPos = lData.mWrapper.mUnityPosition;
	                                }

									// Unlike UpdateCollectionSpecificSegment, this clears the
									// wrapper directly instead of calling DropGameObject.
									SpawnableObjectManagerScript.instance.ClearObject(lData.mWrapper);
									lData.mWrapper = null;
								}
								 
                                RemoveItemFromSegment(lSeg, j);
                                lSeg.RequestDelayedSave();

                                return lData;                                

							}
						}
					}

				}
			}

		}
		return null;
	}
	/**
	* clientside version of updateCollection
	*/
	public void UpdateClientCollection(long x, long y, long z, Vector3 offset, float lrMagRange, float lrMagStrength)
	{
		//Recycling this value, not used afterwards, saves on calcs...
		lrMagRange *= lrMagRange;

		for (int i = 0; i < this.mDroppedItems.Count; i++)
		{
            DroppedItemData lData = mDroppedItems[i];
            if (lData == null) continue;
            // A collect range of -1 can never be beaten by a squared distance, so on a client
            // items are only pulled toward the player and never collected here.
            UpdateCollectionItem(lData,x,y,z,offset,lrMagRange,lrMagStrength,-1);
		}
	}

	/// <summary>
	/// Returns true only when the item is close enough to collect. Otherwise, if it is inside the
	/// magnet range, the pull is added to its velocity. Both ranges arrive already squared.
	/// </summary>
	private bool UpdateCollectionItem(DroppedItemData itemData, long x, long y, long z, Vector3 offset, float lrMagRange, float lrMagStrength, float lrCollectRange)
	{

		//If the item was dropped by someone else, its not collectible 
		if (itemData.mbHandledExternally) return false;


		//if the item is not on the ground, we can't get it
		if (!itemData.mbOnGround) return false;

		//If the item was dropped less than 1.5 seconds ago, we cant get it
		if (itemData.mrAwakeTime < 1.5f) return false;

		//find the distance between us and the item
		Vector3 vecDistance = new Vector3((float)(x - itemData.mWorldX), (float)(y - itemData.mWorldY), (float)(z - itemData.mWorldZ)) + offset - itemData.mBlockInternalOffset;
		
        //get the square value as it's faster to calculate (ignore the expensive sqr prefix root)
		float sqrDistance = vecDistance.sqrMagnitude;

		//see if the item is within the pickup range effect 
		if (sqrDistance < lrMagRange)
		{
            //within the collection range, so the item gets collected
            if (sqrDistance < lrCollectRange)
            {
                // The pull falls off with squared distance. Example: magnet range 4 gives 16 after
                // squaring. An item at squared distance 4 gets (1 - 4/16) * strength = 0.75 *
                // strength along the direction to the player.
                return true;
            }

            //find the magintude of the attraction - the more distance the less attraction there is (distance being a percentage of the max range)

            //Get the percentage - where 1 means the player is next to the item, and 0 means the item is just on the edge of pickup range 
            float lrPercentage = sqrDistance / lrMagRange;
            //invert it, so 1 measn the item is next to the plaer, and 0 means it is just on the edge of pickup range
            lrPercentage = 1.0f - lrPercentage;
            //apply the strength factor to get the overall magnitude of attraction to apply
            lrPercentage *= lrMagStrength;

            
            //normalise the vector relative to us
            vecDistance.Normalize();

            //and apply the magnitude to the normalised vector to get a final direction and attraction magnitude
            itemData.mVelocity += (lrPercentage * vecDistance);

            
        }

		return false;
	}

    public void RemoveItemFromSegment(Segment lSeg, int lnOffset)
    {
        if (lSeg == null)
        {
            Debug.LogWarning("Error, can't remove item from a null Segment!" + System.Environment.StackTrace);
            return;
        }

		// The deletion is queued before the slot is nulled, because the slot holds the only
		// reference still needed here.
		if (NetworkManager.mbHostingServer && lSeg.mDroppedItems[lnOffset] != null)
		{	
			//hand a message about item deletion to the ServerThread
			NetworkManager.instance.mServerThread.mDroppedItemDeletions.Enqueue(lSeg.mDroppedItems[lnOffset]);
		}

       lSeg.mDroppedItems[lnOffset] = null;


    }


	/*
	 * This loop must be run on all items at all times
	 * It makes the items inside of it update correctly, and deletes old items, etc.
	 * The segment must pass it a reference to itself
	 * The ItemManager class must not have seen it before (called only once per frame)
	 */
	public int UpdateSegmentItems(Segment segment)
	{
		// The garbage flag is reset for each segment. The panic level carries over until a pass
		// finishes without needing garbage reduction.
		mbReduceGarbage = false;
		//for a segment, run through all the items inside it and animate them, update them on the server, update the containing Segment, and so on
		if (segment.mDroppedItems == null || segment.mDroppedItems.Count == 0) return 0;

		int lnItems = 0;

		// A slow previous item pass of more than 50 ms switches on garbage reduction for this
		// segment.
		if (SegmentUpdater.LastItemMS > 50)
		{
			mnPanicLevel = 1;
			mbReduceGarbage = true;

		}

		// For each drop item in this region, update items 
		for (int i = 0; i < segment.mDroppedItems.Count; i++)
		{
			DroppedItemData lData = segment.mDroppedItems[i];

            if (lData == null) continue;
			

            lnItems++;
            // Segments holding more than 125 live items also switch on garbage reduction, starting
            // from the 126th item.
            if (lnItems > 125)
			{
				mbReduceGarbage = true;

			}

			if (!UpdateItem(lData))
			{

                // The slot is nulled instead of removed, so the loop index stays correct.
                RemoveItemFromSegment(segment, i);
                // The expired item also leaves the global list, so it is no longer pushed to clients;
                // it keeps its segment, which the queued deletion is sent by.
                int lnSlot = mDroppedItems.IndexOf(lData);
                if (lnSlot >= 0) mDroppedItems[lnSlot] = null;
				
			}
		}

		if (!mbReduceGarbage)
		{
			mnPanicLevel = 0;
		}
		return lnItems;
	}


	/*
	 * Update a single item, return false if it needs to be deleted
	 */
	public bool UpdateItem(DroppedItemData itemData)
	{

		//Null items get zapped...
		if (itemData == null) return false;

		//server handles client dropped items - so ignore them
		if (itemData.mbHandledExternally) return true;


		itemData.mrAwakeTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
		itemData.mrLifeRemaining -= LowFrequencyThread.mrPreviousUpdateTimeStep;



		if (mbReduceGarbage && itemData.QueryIfGarbage(mnPanicLevel))
		{
			// The extra life loss is on top of the normal time step. Example: with a 0.1 s step, a
			// flagged item loses 1.1 s per update.
			itemData.mrLifeRemaining--;
		}

        if (itemData.mrLifeRemaining < 0)
        {
            if(itemData.mWrapper != null)
            {
                SpawnableObjectManagerScript.instance.ClearObject(itemData.mWrapper);
                itemData.mWrapper = null;
           }
            return false;

        }

		//if this item isn't moving don't bother updating it yet (dont update every iteration to save on processing)
		if (itemData.mbOnGround && itemData.mVelocity == Vector3.zero)
		{
			// Resting items are woken only on every 5th low-frequency update. Clearing mbOnGround
			// lets gravity run, and the next collision sets it again if the item is still
			// supported.
			if (mLFUpdates % CLIENT_ITEM_UPDATE_INTERVAL == 0)
			{
				itemData.mbOnGround = false;
			}
			else
			{
				return true;
			}
		}

		//if an item is on the ground it shouldn't unexpectedly start falling, so reset the fallTime
		if (itemData.mbOnGround)
		{
			// Horizontal drag of 0.9 per update on the ground. Velocity is snapped to zero below
			// 0.01 (squared below 0.0001), so the resting shortcut can take over.
			itemData.mrFallTime = 0;
			if (itemData.mVelocity != Vector3.zero)
			{
				itemData.mVelocity *= GROUND_DRAG_COEFFICIENT;
				if (itemData.mVelocity.sqrMagnitude < 0.0001)
				{
					itemData.mVelocity = Vector3.zero;
				}

			}

		}
		else
		{
			itemData.mrFallTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
		}


		Vector3 vecMovement = Vector3.zero;

		//item has to wait for an update from the server
		if (!itemData.mbHasTargetCoords)
		{
			// Free fall: drag is applied to the vertical speed first, then gravity of mrGravity
			// per second is added.
			itemData.mVelocity.y *= GROUND_DRAG_COEFFICIENT;
			itemData.mVelocity.y -= mrGravity * LowFrequencyThread.mrPreviousUpdateTimeStep;//apply gravity
			vecMovement = itemData.mVelocity * LowFrequencyThread.mrPreviousUpdateTimeStep;
		}
		else
		{

			//get the target position from the server (which doesn't appear to return the same block offset)
			Vector3 vecMovementRemaining = new Vector3((float)(itemData.mTargetX - itemData.mWorldX), (float)(itemData.mTargetY - itemData.mWorldY), (float)(itemData.mTargetZ - itemData.mWorldZ)) + itemData.mTargetBlockOffset - itemData.mBlockInternalOffset;

			//make sure we're not so close, that there's no point moving towards it - saves OCPU time
			if (vecMovementRemaining.sqrMagnitude < (LowFrequencyThread.mrPreviousUpdateTimeStep * LowFrequencyThread.mrPreviousUpdateTimeStep))
			{
				//close enough, so just snap to the correct position
				itemData.mVelocity = Vector3.zero;
				// If the target is within one step's length (compared as squares), the item jumps
				// straight to it and the server correction ends.
				itemData.mbHasTargetCoords = false;
				vecMovement = vecMovementRemaining;

			}
			else
			{

				//move towards the target position
				itemData.mVelocity = vecMovementRemaining.normalized * CLIENT_CORRECTION_SPEED;


				vecMovement = itemData.mVelocity * LowFrequencyThread.mrPreviousUpdateTimeStep;


			}
		}
		long lWorldX, lWorldY, lWorldZ;
		lWorldX = itemData.mWorldX;
		lWorldY = itemData.mWorldY;
		lWorldZ = itemData.mWorldZ;
		Vector3 blockOffset = itemData.mBlockInternalOffset;

		float movementMagnitude = vecMovement.magnitude;
		//safety, nobody in the survival game moves that fast
		if (movementMagnitude > MaxItemSpeedTick)
		{

			// Clamps movement to 3.2 per tick. That is MaxItemSpeed 16 over a 0.2 s step, and the
			// velocity is rescaled to match.
			vecMovement = vecMovement / movementMagnitude * MaxItemSpeedTick;
			itemData.mVelocity = vecMovement / LowFrequencyThread.mrPreviousUpdateTimeStep;
			movementMagnitude = (float)MaxItemSpeedTick;
		}

		//convert the total movement into unit steps, keeping track of the remainder at the end
		Vector3 unitMovement = vecMovement * COLLISION_STEP_SIZE / movementMagnitude;

		//keep track of which blockspace we're actually supposed to be in
		Segment dropSegment = itemData.mSegment;
		if (dropSegment == null)
		{
			Debug.LogError("Error, Item was in null targetSegment?");
			return false;
		}

		//simulate movement in chunks - catching where it collides with terrain and compensating
		for (float distanceTravelled = 0; distanceTravelled < movementMagnitude; distanceTravelled += COLLISION_STEP_SIZE)
		{
			//if this step will take us too far, we need to scale back the vector we are travelling
			if (movementMagnitude - distanceTravelled < COLLISION_STEP_SIZE)
			{
				// The last step is shortened to the remainder. Example: a magnitude of 1.2 moves
				// in steps of 0.5, 0.5 and then 0.2.
				float standardToRemainderRatio = (movementMagnitude - distanceTravelled);
				unitMovement = unitMovement * (standardToRemainderRatio / COLLISION_STEP_SIZE);
			}

			Vector3 proposedOffset = blockOffset;
			proposedOffset += unitMovement;

			//keep a copy of the x,y,z coordinates for the proposed position, so we can see if we need to update them later on
			long ixWorldCopy = lWorldX;
			long iyWorldCopy = lWorldY;
			long izWorldCopy = lWorldZ;

			// Wraps the offset into the next block when it leaves 0..1, updating the copied block
			// coordinates.
			DroppedItemData.UpdateBlockOffset(ref ixWorldCopy, ref iyWorldCopy, ref izWorldCopy, ref proposedOffset);


			//quick and dirty block level check, when it is in the max small step range
			if (ixWorldCopy == lWorldX && iyWorldCopy == lWorldY && izWorldCopy == lWorldZ)
			{
				blockOffset = proposedOffset;

			}
			else
			{

				//MOST of the time it will be in the same segment as we left it, so instead of doing GetACTUALsegment each time, check against the last known segment
				//first time round this will be pretty simple, given it will have already been initialised
				long lDSegmentX, lDSegmentY, lDSegmentZ;
				WorldHelper.GetSegmentCoords(ixWorldCopy, iyWorldCopy, izWorldCopy, out lDSegmentX, out lDSegmentY, out lDSegmentZ);
				// The cached segment is reused while the item stays inside it. A missing or
				// unready neighbour stops the movement for this tick.
				if (lDSegmentX != dropSegment.baseX || lDSegmentY != dropSegment.baseY || lDSegmentZ != dropSegment.baseZ)
				{
					//crap, gotta get get the actual one
					dropSegment = WorldScript.instance.GetSegment(lDSegmentX, lDSegmentY, lDSegmentZ);
					if (dropSegment == null || !dropSegment.mbInitialGenerationComplete || dropSegment.mbDestroyed)
					{
						//tried to get a null or invalid segment, abort movement
						break;
					}
				}
				//otherwise keep using Targetsegment as long as we are still moving around the same place
				ushort lCube = dropSegment.GetCube(ixWorldCopy, iyWorldCopy, izWorldCopy);


				//no chain no segment, no nothing
				if (lCube == eCubeTypes.Null)
				{
					// A Null cube means the terrain there is not available, so the item stays
					// where the last good step left it.
					break;
				}
				else if (CubeHelper.IsTypeConsideredPassable(lCube))
				{
					//air, so move into the new block
					lWorldX = ixWorldCopy;
					lWorldY = iyWorldCopy;
					lWorldZ = izWorldCopy;
					blockOffset = proposedOffset;

				}
				else
				{

					//terrain! so collide with it
					Vector3 collisionAdjustment = ResolveItemCollision(itemData, unitMovement, lWorldX, lWorldY, lWorldZ, lWorldX - ixWorldCopy, lWorldY - iyWorldCopy, lWorldZ - izWorldCopy);

					// The rest of the steps continue along the deflected direction. The velocity
					// is rebuilt from that unit step, scaled back to a per-second speed.
					unitMovement = collisionAdjustment;
					itemData.mVelocity = collisionAdjustment * movementMagnitude / (LowFrequencyThread.mrPreviousUpdateTimeStep * COLLISION_STEP_SIZE);
					blockOffset += unitMovement;
					DroppedItemData.UpdateBlockOffset(ref lWorldX, ref lWorldY, ref lWorldZ, ref blockOffset);



				}

			}

		}
		itemData.mWorldX = lWorldX;
		itemData.mWorldY = lWorldY;
		itemData.mWorldZ = lWorldZ;
		itemData.mBlockInternalOffset = blockOffset;

        // The item joins the new segment first and leaves the old one only if that succeeds, so it
        // is never left in no segment.
        if ((itemData.mSegment != dropSegment) && (dropSegment != null) && (dropSegment.mbInitialGenerationComplete) && (!dropSegment.mbDestroyed))
        {
            if (dropSegment.AddDroppedItem(itemData, true))
            {
                itemData.mSegment.RemoveDroppedItem(itemData);
                itemData.mSegment = dropSegment;
            }
		}
		// Wrappers are only managed in processes that have a local player. They are created on
		// entering the frustum and cleared on leaving it.
		if (WorldScript.mbHasPlayer)
		{
			if (WorldScript.instance.mPlayerFrustrum.ContainsCoords(lWorldX, lWorldY, lWorldZ))
			{

				if (itemData.mWrapper == null)
				{

					if (itemData.mItem == null)
					{
						Debug.LogWarning("Warmning, no item associated with ItemManager item!");
						// Returning false makes the caller remove an item that has no ItemBase.
						return false;
					}
					GameObjectWrapper itemWrapper;
					if (itemData.mItem.mType == ItemType.ItemCubeStack)
					{
						itemWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.Item, SpawnableObjectEnum.ItemCube, lWorldX, lWorldY, lWorldZ, 65, itemData);
					}
					else
					{
						ItemEntry lItem = ItemEntry.mEntries[itemData.mItem.mnItemID];
						if(lItem == null)
						{
							throw new AssertException("Item with id "+itemData.mItem.mnItemID+" doesn't exist!");
						}
						itemWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.Item, lItem.Object, lWorldX, lWorldY, lWorldZ, 65, itemData);
					}

					itemData.mWrapper = itemWrapper;
					itemWrapper.mItemData = itemData;
				}
			}
			
			else
			{
				if (itemData.mWrapper != null)
				{
					SpawnableObjectManagerScript.instance.ClearObject(itemData.mWrapper);
					itemData.mWrapper = null;
				}
			}
		}

		return true;

	}

	/*
 * client fixer to make sure that items in the world are actually stored where the player is.
 */
	public void UpdateClientItem(int serverID, long x, long y, long z, Vector3 blockOffset)
	{

		//try and find it in the list of items
		for (int i = 0; i < this.mDroppedItems.Count; i++)
		{
			DroppedItemData lData = this.mDroppedItems[i];
			if (lData == null) continue;
			if (lData.mnServerID == serverID)
			{
				// Small drifts are tolerated. A correction target is set only when the client copy
				// is more than 1 m (squared distance above 1) from the server position.
				Vector3 targetMove = new Vector3(x - lData.mWorldX, y - lData.mWorldY, z - lData.mWorldZ) + blockOffset - lData.mBlockInternalOffset;
				//if the item is more than 1m out of position, move it towards the server's position
				if (targetMove.sqrMagnitude > 1)
				{
					lData.mTargetX = x;
					lData.mTargetY = y;
					lData.mTargetZ = z;
					lData.mTargetBlockOffset = blockOffset;
					lData.mbHasTargetCoords = true;
				}

				return;
			}
		}
	}

	/*
 * Collide the item with terrain, so they bounce off it like a ball 
 * 
 * NOTE: delta = (collided position - item position) - always 1 (in some direction)
 */
	Vector3 ResolveItemCollision(DroppedItemData item, Vector3 velocity, long collisionX, long collisionY, long collisionZ, long deltaX, long deltaY, long deltaZ)
	{
		// Delta is the current block minus the blocked block. More than one non-zero axis means a
		// diagonal move into a corner.
		if (deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ > 1)
		{
			return ResolveItemCornerCollision(item, velocity, collisionX, collisionY, collisionZ, deltaX, deltaY, deltaZ);
		}

		//remove the component of the velocity parallel to the now calculated normal, and continue moving in the same direction
		Vector3 normal = new Vector3(deltaX, deltaY, deltaZ);
		// Delta is a unit axis vector here, so this removes the velocity along that axis and keeps
		// the sliding part.
		normal *= Vector3.Dot(normal, velocity);
		velocity -= normal;

		//if the item has collided while moving down, it must have hit something below it
		if (deltaY > 0)
		{
			item.mbOnGround = true;
			item.mrFallTime = 0;
		}


		return velocity;
	}

	/*
 * Collide the item with corners - first figure out which is the most likely plane to have collided with, then reduce
 * to the normal collision equation above and return
 */
	Vector3 ResolveItemCornerCollision(DroppedItemData item, Vector3 velocity, long collisionX, long collisionY, long collisionZ, long deltaX, long deltaY, long deltaZ)
	{
		// Each axis is tested on its own: the neighbour is probed with only that axis stepped.
		// Only the axes that turn out solid are removed from the velocity.
		if (deltaX != 0)
		{
			long lRelCoordX, lRelCoordY, lRelCoordZ;
			lRelCoordX = collisionX - deltaX;
			lRelCoordY = collisionY;
			lRelCoordZ = collisionZ;
			
			ushort lCube;
			// The item's own segment is read when it contains the probe. Otherwise the lookup goes
			// through the world.
			if (item.mSegment.ContainsCoordinate(lRelCoordX, lRelCoordY, lRelCoordZ))
			{
				lCube = item.mSegment.GetCube(lRelCoordX,lRelCoordY,lRelCoordZ);
			}
			else
			{
				lCube = WorldScript.instance.GetCube(lRelCoordX, lRelCoordY, lRelCoordZ);
			}
			
			if (!CubeHelper.IsTypeConsideredPassable(lCube))
			{
				//remove the component of the velocity parallel to the now calculated normal, and continue moving in the same direction
				Vector3 normal = new Vector3(deltaX, 0, 0);
				normal *= Vector3.Dot(normal, velocity);
				velocity -= normal;
				deltaX = 0;
			}
		}
		if (deltaY != 0)
		{
			long lRelCoordX, lRelCoordY, lRelCoordZ;
			lRelCoordX = collisionX;
			lRelCoordY = collisionY - deltaY;
			lRelCoordZ = collisionZ;

			ushort lCube;
			if (item.mSegment.ContainsCoordinate(lRelCoordX, lRelCoordY, lRelCoordZ))
			{
				lCube = item.mSegment.GetCube(lRelCoordX, lRelCoordY, lRelCoordZ);
			}
			else
			{
				lCube = WorldScript.instance.GetCube(lRelCoordX, lRelCoordY, lRelCoordZ);
			}

			if (!CubeHelper.IsTypeConsideredPassable(lCube))
			{
				//remove the component of the velocity parallel to the now calculated normal, and continue moving in the same direction
				Vector3 normal = new Vector3(0, deltaY, 0);
				normal *= Vector3.Dot(normal, velocity);
				velocity -= normal;
				if (deltaY > 0)
				{
					item.mbOnGround = true;
				}
				deltaY = 0;
			}
		}
		if (deltaZ != 0)
		{
			long lRelCoordX, lRelCoordY, lRelCoordZ;
			lRelCoordX = collisionX;
			lRelCoordY = collisionY;
			lRelCoordZ = collisionZ - deltaZ;

			ushort lCube;
			if (item.mSegment.ContainsCoordinate(lRelCoordX, lRelCoordY, lRelCoordZ))
			{
				lCube = item.mSegment.GetCube(lRelCoordX, lRelCoordY, lRelCoordZ);
			}
			else
			{
				lCube = WorldScript.instance.GetCube(lRelCoordX, lRelCoordY, lRelCoordZ);
			}
			if (!CubeHelper.IsTypeConsideredPassable(lCube))
			{
				//remove the component of the velocity parallel to the now calculated normal, and continue moving in the same direction
				Vector3 normal = new Vector3(0, 0, deltaZ);
				normal *= Vector3.Dot(normal, velocity);
				velocity -= normal;
				deltaZ = 0;
			}
		}
		// If two or more axes are still set, the whole diagonal component is removed.
		if (deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ > 1)
		{
			//in the extremely rare event that this actually occurs, neutralise the calculated direction
			Vector3 lItemDelta = new Vector3(deltaX, deltaY, deltaZ);
			lItemDelta *= Vector3.Dot(lItemDelta, velocity);
			velocity -= lItemDelta;
		}
		return velocity;
	}


	/// <summary>
	/// Get the correct item name for a given piece of item data.
	/// </summary>
	/// <param name="item">Any object that contains data on a player's inventory.</param>
	/// <returns>The name of the item, for the object entry to the Tooltip.</returns>
	public static string GetItemName(ItemBase item)
	{
		// Null gives a placeholder name instead of throwing.
		if (item == null)
		{
			return "NULL ITEM";
		}

		if (item.mType == ItemType.ItemCubeStack)
		{

			ItemCubeStack lCube = item as ItemCubeStack;

			// Cube stacks are named by cube type and value. All other items are named through
			// their item ID.
			return TerrainData.GetNameForValue(lCube.mCubeType, lCube.mCubeValue);

		}
		else
		{
			return GetItemName(item.mnItemID);
		}

	}

	/// <summary>
	/// Get the correct item icon for a given piece of item data.
	/// </summary>
	public static string GetItemIcon(ItemBase item)
	{
		if (item == null)
		{
			return "empty";
		}

		if (item.mType == ItemType.ItemCubeStack)
		{

			ItemCubeStack lCube = item as ItemCubeStack;

			return TerrainData.GetIconNameForValue(lCube.mCubeType, lCube.mCubeValue);

		}
		else
		{
			return GetItemIcon(item.mnItemID);
		}

	}

	/// <summary>
	/// Return the size of the current item stack.
	/// </summary>
	/// <param name="item">The item to be queried.</param>
	/// <returns>Integer stack size.</returns>
	public static int GetCurrentStackSize(ItemBase item)
	{
		// Null counts as an empty stack. Non-stack items always count as 1.
		if(item == null)
		{
			return 0;
		}

		if (item.mType == ItemType.ItemCubeStack)
		{

			ItemCubeStack lCube = item as ItemCubeStack;
			return lCube.mnAmount;

		}
		else if (item.mType == ItemType.ItemStack)
		{
			ItemStack lNormal = item as ItemStack;

			return lNormal.mnAmount;
		}
		return 1;
	}

	/// <summary>
	/// Sets the size of the current item stack, for non-single items.
	/// </summary>
	/// <param name="item">The item to be modified.</param>
	public static bool SetItemCount(ItemBase item, int amount)
	{
		// Returns false for null items, and for non-stack items asked to hold more than 1. Stack
		// types accept any amount without checking.
		if (item == null)
		{
			return false;
		}
		
		if (item.mType == ItemType.ItemCubeStack)
		{
			
			ItemCubeStack lCube = item as ItemCubeStack;
			lCube.mnAmount = amount;

			return true;
			
		}
		else if (item.mType == ItemType.ItemStack)
		{
			ItemStack lNormal = item as ItemStack;
			
			lNormal.mnAmount = amount;

			return true;
		}
		else if (amount > 1)
		{
			//way to many items error
			return false;
		}
		return true;
	}

	/// <summary>
	/// Get the correct item icon for a given piece of item data.
	/// </summary>
	/// <param name="item">Any object that contains data on a player's inventory.</param>
	/// <returns>The Icon name of the item, for the object entry to the Tooltip.</returns>
	public static string GetItemIcon(int itemID)
	{

		// The ID is not range-checked here, unlike GetItemName(int).
		ItemEntry lItem = ItemEntry.mEntries[itemID];

		if(lItem == null)
		{
			return "NULL ITEM";
		}
		return lItem.Sprite;


	}



	/// <summary>
	/// Get the correct item name for a given piece of item data.
	/// </summary>
	/// <param name="item">Any object that contains data on a player's inventory.</param>
	/// <returns>The name of the item, for the object entry to the Tooltip.</returns>
	public static string GetItemName(int itemID)
	{

		// IDs out of range give "Unknown". Missing entries give a separate placeholder.
		if (itemID >= ItemEntry.mEntries.Length)
		{
			Debug.LogWarning("Error, cannot find item ID "+itemID+" max is only "+ItemEntry.mEntries.Length);
			return "Unknown";
		}
		if (itemID < 0)
		{
			Debug.LogWarning("Error, cannot find item ID " + itemID );
			return "Unknown";
		}
		ItemEntry lItem = ItemEntry.mEntries[itemID];

		if(lItem == null)
		{
			return "UNIMPLEMENTED ITEM";
		}

		return lItem.Name;

	}



	public static int GetMaxStackSize(ItemBase item)
	{

		// Cube stacks take their limit from TerrainData, item stacks from their entry. Everything
		// else stacks to 1.
		if (item.mType == ItemType.ItemCubeStack)
		{

			ItemCubeStack lCubeStack = item as ItemCubeStack;
			return TerrainData.GetMaxStackSize(lCubeStack.mCubeType);


		}
		else if (item.mType == ItemType.ItemStack)
		{
			return ItemEntry.mEntries[item.mnItemID].MaxStack;
		}
		return 1;
	}


	/// <summary>
	/// Used to combine 2 stacks. item removed.
	/// </summary>
	/// <param name="existingItem">Existing item</param>
	/// <param name="itemToAdd">Item to add</param>
	/// <returns>True if successful</returns>
	public static bool StackWholeItems(ItemBase existingItem, ItemBase itemToAdd, bool limitStackSize)
	{
		//not the same item
		if (existingItem.mnItemID != itemToAdd.mnItemID)
		{
			return false;
		}
		else
		{
			if (existingItem.mType == ItemType.ItemStack)
			{
				ItemStack lExisting = existingItem as ItemStack;
				ItemStack lToAdd = itemToAdd as ItemStack;

				// With limitStackSize on, a merge that would overflow is refused completely, with
				// no partial transfer. Without it the total may go past the maximum.
				if (limitStackSize && lExisting.mnAmount + lToAdd.mnAmount > GetMaxStackSize(lExisting))
				{
					return false;
				}
				else
				{
					lExisting.mnAmount += lToAdd.mnAmount;
					return true;
				}

			}
			else if (existingItem.mType == ItemType.ItemCubeStack)
			{
				ItemCubeStack lExisting = existingItem as ItemCubeStack;
				ItemCubeStack lToAdd = itemToAdd as ItemCubeStack;

				//not the same type
				if (lExisting.mCubeType != lToAdd.mCubeType || lExisting.mCubeValue != lToAdd.mCubeValue)
				{
					return false;
				}
				else if (limitStackSize && lExisting.mnAmount + lToAdd.mnAmount > TerrainData.GetMaxStackSize(lExisting.mCubeType))
				{
					return false;
				}
				else
				{
					lExisting.mnAmount += lToAdd.mnAmount;
	                return true;
				}
			}            
		}
		return false;
	}



	/// <summary>
	/// Used to combine 2 stacks where there is a transfer of items from one stack to another. Traditional right click in Minecraft.
	/// </summary>
	/// <param name="existingItem">Existing item</param>
	/// <param name="itemToAdd">Item to add</param>
	/// <param name="itemsToMove">How many to move at most; 0 or less means the whole stack. Never more than the room left in the existing stack.</param>
	/// <returns># of items moved</returns>
	public static int StackPartialItems(ItemBase existingItem, ItemBase itemToAdd, int itemsToMove)
	{
		//not the same item
		if (existingItem.mnItemID != itemToAdd.mnItemID)
		{
			return 0;
		}
		else
		{
			if (existingItem.mType == ItemType.ItemCubeStack)
			{
				ItemCubeStack lExisting = existingItem as ItemCubeStack;
				ItemCubeStack lToAdd = itemToAdd as ItemCubeStack;

				//not the same type
				if (lExisting.mCubeType != lToAdd.mCubeType || lExisting.mCubeValue != lToAdd.mCubeValue)
				{
					return 0;
				}
			}
			else if (existingItem.mType != ItemType.ItemStack)
			{
				return 0;
			}

			// At most itemsToMove (the whole source amount when it is zero or negative), and at
			// most the room left in the existing stack; the source stack loses what moved.
			int lnExisting = GetCurrentStackSize(existingItem);
			int lnToAdd = GetCurrentStackSize(itemToAdd);
			int lnTransferAmount = Math.Min(itemsToMove > 0 ? Math.Min(itemsToMove, lnToAdd) : lnToAdd, Math.Max(0, GetMaxStackSize(existingItem) - lnExisting));
			SetItemCount(existingItem, lnExisting + lnTransferAmount);
			SetItemCount(itemToAdd, lnToAdd - lnTransferAmount);
			return lnTransferAmount;
		}
	}

    /// <summary>
    /// Add an item to a cargo thing like craftingSpace
    /// </summary>
    public static void FitCargo(List<ItemBase> cargoList, ItemBase itemToFit)
    {
        //try and find a free space to put it in
        for (int i = 0; i < cargoList.Count; i++)
        {
            //find an existing entry
            ItemBase item = cargoList[i];

            //a blank place to put an item
            if (item == null)
            {

                // The item goes into the first empty slot. Matching stacks that sit after that
                // slot are not merged, and no stack limit is applied.
                cargoList[i] = itemToFit;
                return;
            }
            if (item.mType == itemToFit.mType)
            {
                //add to an existing stack
                if (item.mType == ItemType.ItemCubeStack)
                {
                    ItemCubeStack cubeStack = item as ItemCubeStack;
                    ItemCubeStack fitStack = itemToFit as ItemCubeStack;
                    if (cubeStack.mCubeType == fitStack.mCubeType && cubeStack.mCubeValue == fitStack.mCubeValue)
                    {
                        cubeStack.mnAmount += fitStack.mnAmount;

                        return;
                    }
                }
                else if (item.mType == ItemType.ItemStack)
                {
                    if (item.mnItemID == itemToFit.mnItemID)
                    {
                        ItemStack itemStack = item as ItemStack;
                        ItemStack fitItem = itemToFit as ItemStack;
                        itemStack.mnAmount += fitItem.mnAmount;
                        return;
                    }
                }
            }
        }

        //otherwise adds it as a new stack
        cargoList.Add(itemToFit);

    }

	/// <summary>
	/// Provides a clone of an existing item.
	/// 
	/// </summary>
	/// <returns>A new clone of the existing item.</returns>
	/// <param name="item">Item.</param>
	public static ItemBase CloneItem(ItemBase item)
	{
		ItemBase returnVal;
		// A non-negative ID is a normal item. Otherwise the item is treated as a cube stack and
		// rebuilt from its cube type, value and amount.
		if (item.mnItemID >= 0)
		{
			//spawn a new item
			returnVal = SpawnItem(item.mnItemID);
            
			// Stack amounts, durability, charge and location are copied.
			if (item.mType == ItemType.ItemStack)
			{
				((ItemStack)returnVal).mnAmount = ((ItemStack)item).mnAmount;
			}
            else if (item.mType == ItemType.ItemDurability)
            {
                ItemDurability lDurabilitySource = item as ItemDurability;
                ItemDurability lDurabilityTarget = returnVal as ItemDurability;
                lDurabilityTarget.mnCurrentDurability = lDurabilitySource.mnCurrentDurability;
                lDurabilityTarget.mnMaxDurability = lDurabilitySource.mnMaxDurability;
            }
            else if (item.mType == ItemType.ItemCharge)
            {
                ((ItemCharge)returnVal).mChargeLevel = ((ItemCharge)item).mChargeLevel;
            }
            else if (item.mType == ItemType.ItemLocation)
            {
                ItemLocation lLocationSource = item as ItemLocation;
                ItemLocation lLocationTarget = returnVal as ItemLocation;
                lLocationTarget.mLocX = lLocationSource.mLocX;
                lLocationTarget.mLocY = lLocationSource.mLocY;
                lLocationTarget.mLocZ = lLocationSource.mLocZ;
                lLocationTarget.mLookVector = lLocationSource.mLookVector;
            }

		}
		else
		{
			//spawn a new cubestack of the existing type
			ItemCubeStack itemAsCubeStack = item as ItemCubeStack;
			returnVal = SpawnCubeStack(itemAsCubeStack.mCubeType, itemAsCubeStack.mCubeValue, itemAsCubeStack.mnAmount);
		}

		return returnVal;
	}

    /// <summary>
    /// Used to limit stack size transfers
    /// </summary>
    /// <returns></returns>
	public static bool ExceedsMaxStack(ItemBase lItem1, ItemBase lItem2)
    {
		// Both totals come from lItem1's type. GetTotalStack returns -1 on mismatched types, which
		// never exceeds a limit.
		int lnMaxStack = GetMaxStackSize(lItem1);
		int lnTotalStack = GetTotalStack(lItem1, lItem2);
        return (lnTotalStack) > lnMaxStack;
    }

	public static int GetTotalStack(ItemBase lItem1, ItemBase lItem2)
    {

        // A mismatch of type or kind returns -1. A mismatch of cube type or item ID only logs, and
        // the sum is still returned.
        if (lItem1.mType != lItem2.mType)
        {
            Debug.LogError("You can't get a stack for a " + lItem1.mType+ " and a "+lItem2.mType);
			return -1;
        }

        if(lItem1.mType != ItemType.ItemCubeStack && lItem1.mType != ItemType.ItemStack)
        {
            Debug.LogError("You can't get a stack for a "+lItem1.mType+"!");
			return -1;
        }


        if (lItem1.mType == ItemType.ItemCubeStack)
        {
            ItemCubeStack lCubeStackSource = (lItem1 as ItemCubeStack);
            ItemCubeStack lCubeStackTarget = (lItem2 as ItemCubeStack);

			if (lCubeStackSource.mCubeType != lCubeStackTarget.mCubeType)
			{
				Debug.LogError("Don't compare 2 types of cube stack, it won't make sense!");
			}
			if (lCubeStackSource.mCubeValue != lCubeStackTarget.mCubeValue)
			{
				Debug.LogError("Don't compare 2 types of cube stack, it won't make sense!");
			}
	
			return (lCubeStackSource.mnAmount + lCubeStackTarget.mnAmount);
        }


        if(lItem1.mType == ItemType.ItemStack)
        {
					ItemStack lStackSource = (lItem1 as ItemStack);
					ItemStack lstackTarget = (lItem2 as ItemStack);
			
					if (lStackSource.mnItemID != lstackTarget.mnItemID)
					{
						Debug.LogError("Don't compare 2 types of item stack, it won't make sense!");
					}
					return (lStackSource.mnAmount + lstackTarget.mnAmount);

        }
		return -1;
    }


	/// <summary>
	/// Only stack types can match. Single, durability and other items always compare as different.
	/// </summary>
	public static bool AreItemsTheSame(ItemBase lItem1, ItemBase lItem2)
	{
		if (lItem1.mType != lItem2.mType)
		{
			return false;
		}

		if (lItem1.mType == ItemType.ItemCubeStack)
		{
			ItemCubeStack lCubeStackSource = (lItem1 as ItemCubeStack);
			ItemCubeStack lCubeStackTarget = (lItem2 as ItemCubeStack);
			
			if(lCubeStackSource.mCubeType != lCubeStackTarget.mCubeType)
			{
				return false;
			}
			if(lCubeStackSource.mCubeValue != lCubeStackTarget.mCubeValue)
			{
				return false;
			}

			return true;
		}
		if (lItem1.mType == ItemType.ItemStack)
		{
			ItemStack lStackSource = (lItem1 as ItemStack);
			ItemStack lstackTarget = (lItem2 as ItemStack);

			if (lStackSource.mnItemID != lstackTarget.mnItemID)
			{
				return false;
			}
			
			return true;
			
		}
		return false;
	}
}
