/*
 * Joins face-adjacent storage crate blocks into groups, each led by one center crate that lists
 * the other members, while every member points back to its center. On the server a newly placed
 * crate checks its six neighbours and then becomes a center, joins the one center it finds, or
 * merges several centers into one. Crates loaded from a save, or told of a new center over the
 * network, wait in FetchCenter until the stored center coordinates resolve to a loaded crate.
 * Deleting a crate sends its center into VerifyConnection, which rebuilds the membership with a
 * breadth-first flood fill and promotes a new center for each piece that no longer touches the
 * rest. Save and network data share one layout: the center flag, three center coordinates, the
 * member coordinates (network data from centers only), then the items.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

public class StorageCrate : MachineEntity
{
	/// <summary>
	/// LowFrequencyUpdate acts only on LookingForCenter, FetchCenter and VerifyConnection. Loading
	/// covers a crate built from disk until Read replaces it with Connected or FetchCenter.
	/// </summary>
	public enum State
	{
		Center = 0,
		LookingForCenter = 1,
		Loading = 2,
		FetchCenter = 3,
		Connected = 4,
		VerifyConnection = 5,
	}

	/// <summary>
	/// Number of item slots. Write records mItems.Length, and Read keeps only as many items as fit
	/// in these slots.
	/// </summary>
	public const int STORAGE_CRATE_SIZE = 2;

	public ItemBase[] mItems;
	public StorageCrate.State mState;

	/// <summary>
	/// When true, GetCenter returns this crate, mConnectedCenter is not consulted, and
	/// mConnectedCrates holds the rest of the group.
	/// </summary>
	public bool mbIsCenter;

	/// <summary>
	/// Filled only on a center. RegisterComponent rejects the center itself and duplicates, so each
	/// member appears at most once.
	/// </summary>
	public List<StorageCrate> mConnectedCrates;
	public StorageCrate mConnectedCenter;

	/// <summary>
	/// Center coordinates as last read from a save or network update. UpdateFetchCenter resolves
	/// them, and each write refreshes them from mConnectedCenter when it is set.
	/// </summary>
	public long mnConnectedX;
	public long mnConnectedY;
	public long mnConnectedZ;

	bool mbLinkedToGO;
	int mnUpdates;

	/// <summary>
	/// A placed crate starts searching for a group at once. A loaded crate waits in Loading for
	/// Read, and the update flag ensures the first LowFrequencyUpdate runs.
	/// </summary>
	public StorageCrate(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool fromDisk)
		: base(eSegmentEntity.StorageCrate, SpawnableObjectEnum.Num, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mItems = new ItemBase[STORAGE_CRATE_SIZE];
		mConnectedCrates = new List<StorageCrate>();
		if (!fromDisk)
		{
			mState = State.LookingForCenter;
		}
		else
		{
			mState = State.Loading;
		}
		mbNeedsLowFrequencyUpdate = true;
	}

	public override void OnDelete()
	{
		// Group repair happens only for a crate that had finished joining a group, and only on the
		// server.
		if (mState == State.Connected)
		{
			if (mbIsCenter)
			{
				if (WorldScript.mbIsServer && mConnectedCrates.Count > 0)
				{
					// The heir is removed from the list before promotion so that MergeWithCenter
					// does not register it to itself. MergeWithCenter is passed false so the
					// deleted crate is not added to the new group.
					StorageCrate newCenter = mConnectedCrates[0];
					mConnectedCrates.RemoveAt(0);
					newCenter.PromoteCenter();
					MergeWithCenter(newCenter, false);
					mConnectedCrates.Clear();
					// Losing the old center can leave the members in separate pieces, so the new
					// center checks its connectivity.
					newCenter.RequestVerifyConnection();
				}
			}
			else
			{
				if (WorldScript.mbIsServer)
				{
					// Losing a member can cut the group in two. SplitGroup skips members already
					// flagged mbDelete.
					mConnectedCenter.RequestVerifyConnection();
				}
			}
		}

		// drop items on floor
		if (!WorldScript.mbIsServer)
		{
			return;
		}
		// Only the server drops the contents; empty slots are skipped.
		foreach (ItemBase item in mItems)
		{
			if (item == null)
			{
				continue;
			}
			ItemManager.instance.DropItem(item, mnX, mnY, mnZ, Vector3.zero);
		}
	}

	/// <summary>
	/// Sets the state first, then wakes both this crate and its segment, queuing the segment with
	/// the updater if it is not queued already, so SplitGroup runs on a later low-frequency pass.
	/// </summary>
	void RequestVerifyConnection()
	{
		mState = State.VerifyConnection;
		if (!mbNeedsLowFrequencyUpdate)
		{
			mbNeedsLowFrequencyUpdate = true;
			mSegment.mbNeedsLowFrequencyUpdate = true;
			if (!mSegment.mbIsQueuedForUpdate)
			{
				WorldScript.instance.mSegmentUpdater.AddSegment(mSegment);
			}
		}
	}

	public override void LowFrequencyUpdate()
	{
		if (mState == State.LookingForCenter)
		{
			UpdateLookingForCenter();
		}
		else if (mState == State.FetchCenter)
		{
			UpdateFetchCenter();
		}
		else if (mState == State.VerifyConnection)
		{
			SplitGroup();
		}
		else if (mbNeedsLowFrequencyUpdate)
		{
			mbNeedsLowFrequencyUpdate = false;
		}
	}

	void UpdateLookingForCenter()
	{
		// Only the server decides group membership. Each neighbour check that returns false leaves
		// the state at LookingForCenter with the update flag still set, so the whole scan is
		// retried on the next update.
		if (!WorldScript.mbIsServer)
		{
			return;
		}
		HashSet<StorageCrate> foundCenters = new HashSet<StorageCrate>();
		if (!LookForCenter(mnX + 1, mnY, mnZ, foundCenters))
		{
			return;
		}

		if (!LookForCenter(mnX - 1, mnY, mnZ, foundCenters))
		{
			return;
		}

		if (!LookForCenter(mnX, mnY + 1, mnZ, foundCenters))
		{
			return;
		}

		if (!LookForCenter(mnX, mnY - 1, mnZ, foundCenters))
		{
			return;
		}

		if (!LookForCenter(mnX, mnY, mnZ + 1, foundCenters))
		{
			return;
		}

		if (!LookForCenter(mnX, mnY, mnZ - 1, foundCenters))
		{
			return;
		}

		// No connected neighbour, so this crate starts its own group with no members.
		if (foundCenters.Count == 0)
		{
			mbIsCenter = true;
			mState = State.Connected;
			RequestImmediateNetworkUpdate();
			MarkDirtyDelayed();
			Debug.Log("Storage crate forming new center");
			return;
		}
		else if (foundCenters.Count == 1)
		{
			// HashSet has no indexer, so the loop is used to take its single element.
			StorageCrate target = null;
			foreach (StorageCrate crate in foundCenters)
			{
				target = crate;
			}
			mConnectedCenter = target;
			target.RegisterComponent(this);
			mState = State.Connected;
			MarkDirtyDelayed();
			Debug.Log("Storage crate found a center");
			return;
		}
		else
		{
			// The first center in enumeration order survives and the others fold into it. Example:
			// groups of 3 and 5 crates meet at this crate; if the 3-crate center is kept, it gains
			// the other center and its 4 members, then this crate, for 8 members and 9 crates in
			// all.
			StorageCrate targetCenter = null;
			foreach (StorageCrate crate in foundCenters)
			{
				if (targetCenter == null)
				{
					targetCenter = crate;
				}
				else
				{
					crate.MergeWithCenter(targetCenter, true);
				}
			}
			mConnectedCenter = targetCenter;
			targetCenter.RegisterComponent(this);
			targetCenter.RequestImmediateNetworkUpdate();
			mState = State.Connected;
			MarkDirtyDelayed();
			Debug.Log("Storage crate found a center and merged groups!");
			return;
		}
	}

	/// <summary>
	/// Can return null for a member whose center has not been resolved yet.
	/// </summary>
	public StorageCrate GetCenter()
	{
		if (mbIsCenter)
		{
			return this;
		}

		return mConnectedCenter;
	}

	/// <summary>
	/// Returns false to mean "not ready, retry later": the segment is not loaded, the entity is
	/// missing, or the crate is in some state other than LookingForCenter or Connected. A non-crate
	/// block, or a crate that is still searching, returns true and contributes no center.
	/// </summary>
	bool LookForCenter(long x, long y, long z, HashSet<StorageCrate> foundCenters)
	{
		Segment lTargetSegment = AttemptGetSegment(x, y, z);
		if (lTargetSegment == null)
		{
			return false;
		}

		ushort lNeighborCube = lTargetSegment.GetCube(x, y, z);
		if (lNeighborCube == eCubeTypes.StorageCrate)
		{
			StorageCrate lStorageCrate = lTargetSegment.FetchEntity(eSegmentEntity.StorageCrate, x, y, z) as StorageCrate;
			if (lStorageCrate == null)
			{
				return false;
			}
			// Two newly placed neighbouring crates do not block each other: whichever updates
			// first becomes a center, and the other finds it on its next pass.
			if (lStorageCrate.mState == State.LookingForCenter)
			{
				return true;
			}
			if (lStorageCrate.mState != State.Connected)
			{
				return false;
			}
			if (!foundCenters.Contains(lStorageCrate.GetCenter()))
			{
				foundCenters.Add(lStorageCrate.GetCenter());
			}
		}
		return true;
	}

	/// <summary>
	/// Stays in FetchCenter and retries while the segment at the stored coordinates is not loaded
	/// or its entity is missing.
	/// </summary>
	void UpdateFetchCenter()
	{
		Segment lTargetSegment = AttemptGetSegment(mnConnectedX, mnConnectedY, mnConnectedZ);
		if (lTargetSegment == null)
		{
			return;
		}

		ushort lNeighborCube = lTargetSegment.GetCube(mnConnectedX, mnConnectedY, mnConnectedZ);
		if (lNeighborCube == eCubeTypes.StorageCrate)
		{
			StorageCrate lStorageCrate = lTargetSegment.FetchEntity(eSegmentEntity.StorageCrate, mnConnectedX, mnConnectedY, mnConnectedZ) as StorageCrate;
			if (lStorageCrate == null)
			{
				return;
			}
			mConnectedCenter = lStorageCrate;
			lStorageCrate.RegisterComponent(this);

			if (mbIsCenter)
			{
				return;
			}
			mState = State.Connected;
		}
		else
		{
			// it's not a crate! center must have been deleted!
			
			// we're the server, so it's our responsibility to fix it
			if (WorldScript.mbIsServer)
			{
				mState = State.LookingForCenter;
			}
			else if (!mbIsCenter)
			{
				// we're a client, so we just wait until the server catches it up
				mState = State.FetchCenter;
			}
		}
	}

	/// <summary>
	/// After adding the member, requests a network update from it so that its WriteNetworkUpdate
	/// sends its center coordinates.
	/// </summary>
	void RegisterComponent(StorageCrate other)
	{
		if (other == this)
		{
			Debug.LogWarning("Crate being registered to itself!");
			return;
		}

		if (mConnectedCrates.Contains(other))
		{
			Debug.LogWarning("Register component that's already registered");
			return;
		}
		mConnectedCrates.Add(other);
		Segment lSegment = AttemptGetSegment(other.mnX, other.mnY, other.mnZ);
		other.RequestImmediateNetworkUpdate();
	}

	/// <summary>
	/// Clears mbIsCenter first so that GetCenter on this crate follows mConnectedCenter. Each
	/// former member is pointed at the target and marked dirty so that its saved center coordinates
	/// change. The list is cleared because only centers keep members.
	/// </summary>
	void MergeWithCenter(StorageCrate targetCenter, bool includingSelf)
	{
		mbIsCenter = false;
		if (includingSelf)
		{
			mConnectedCenter = targetCenter;
			targetCenter.RegisterComponent(this);
		}

		// we want to merge our connected crates into the target center
		// our connected crates probably have me as their center)
		foreach (StorageCrate connectedCrate in mConnectedCrates)
		{
			targetCenter.RegisterComponent(connectedCrate);
			connectedCrate.mConnectedCenter = targetCenter;
			connectedCrate.MarkDirtyDelayed();
		}
		mConnectedCrates.Clear();
		RequestImmediateNetworkUpdate();
		targetCenter.RequestImmediateNetworkUpdate();
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Leaves mConnectedCrates untouched; MergeWithCenter or SearchForCrates fills it afterwards.
	/// </summary>
	void PromoteCenter()
	{
		Debug.Log("Storage Crate promoted to center!");
		mbIsCenter = true;
		mConnectedCenter = null;
		RequestImmediateNetworkUpdate();
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Candidates are the current members not flagged for deletion. The recursion moves them into
	/// groups, and the center then returns to Connected.
	/// </summary>
	void SplitGroup()
	{
		HashSet<StorageCrate> crates = new HashSet<StorageCrate>();
		foreach (StorageCrate crate in mConnectedCrates)
		{
			if (crate.mbDelete)
			{
				continue;
			}
			crates.Add(crate);
		}

		int splitCount = 0;
		Debug.Log("Storage crate group splitting " + crates.Count + " crates");
		SplitGroup(crates, ref splitCount);
		Debug.Log("Storage crate group split " + splitCount + " times");
		mState = State.Connected;
	}

	/// <summary>
	/// The flood fill claims every crate it reaches and removes it from the candidate set, so any
	/// leftover candidate lies in a separate piece. Example: 5 candidates and the fill reaches 3;
	/// the first of the other 2 is promoted and fills from itself, reaching the last one, so
	/// splitCount ends at 1. The recursion goes one level deeper for each extra piece.
	/// </summary>
	void SplitGroup(HashSet<StorageCrate> crates, ref int splitCount)
	{
		mConnectedCrates.Clear();
		SearchForCrates(crates);
		Debug.Log("Group has " + (mConnectedCrates.Count+1) + " crates after search");

		if (crates.Count == 0)
		{
			return;
		}

		splitCount++;
		StorageCrate target = null;
		foreach (StorageCrate crate in crates)
		{
			target = crate;
			break;
		}
		target.PromoteCenter();
		crates.Remove(target);

		Debug.Log("Storage crate group splitting " + crates.Count + " crates");
		target.SplitGroup(crates, ref splitCount);
	}

	/// <summary>
	/// The breadth-first search follows any face-adjacent crate block, not just candidates. Each
	/// crate reached is registered here and re-pointed to this center.
	/// </summary>
	void SearchForCrates(HashSet<StorageCrate> crates)
	{
		HashSet<StorageCrate> visitedCrates = new HashSet<StorageCrate>();
		Queue<StorageCrate> queuedCrates = new Queue<StorageCrate>();

		// Marking this crate visited first keeps it from being queued as its own neighbour.
		visitedCrates.Add(this);
		SearchForCrateNeighbours(mnX, mnY, mnZ, visitedCrates, queuedCrates);
		while (queuedCrates.Count > 0)
		{
			StorageCrate crate = queuedCrates.Dequeue();
			visitedCrates.Add(crate);

			if (crates.Contains(crate))
			{
				crates.Remove(crate);
			}

			RegisterComponent(crate);

			if (crate.mConnectedCenter != this)
			{
				// we found a crate who's center was wrong
				Debug.Log("Changed center on split");
				crate.mConnectedCenter = this;
				crate.MarkDirtyDelayed();
			}

			SearchForCrateNeighbours(crate.mnX, crate.mnY, crate.mnZ, visitedCrates, queuedCrates);
		}

		// we want all the crates on our side to have us as center
		RequestImmediateNetworkUpdate();
	}

	void SearchForCrateNeighbours(long x, long y, long z, HashSet<StorageCrate> visitedCrates, Queue<StorageCrate> queuedCrates)
	{
		// Indices 0 to 5 map to -X, +X, -Y, +Y, -Z and +Z.
		for (int index = 0; index < 6; index++)
		{
			long neighborX = x;
			long neighborY = y;
			long neighborZ = z;
			switch (index)
			{
				case 0:
					{
						neighborX--;
						break;
					}
				case 1:
					{
						neighborX++;
						break;
					}
				case 2:
					{
						neighborY--;
						break;
					}
				case 3:
					{
						neighborY++;
						break;
					}
				case 4:
					{
						neighborZ--;
						break;
					}
				case 5:
					{
						neighborZ++;
						break;
					}
				default:
					break;
			}

			// Falls back to WorldScript.GetSegment when AttemptGetSegment returns null; the
			// neighbour is skipped only if both return null.
			Segment lTargetSegment = AttemptGetSegment(neighborX, neighborY, neighborZ);
			if (lTargetSegment == null)
			{
				lTargetSegment = WorldScript.instance.GetSegment(neighborX, neighborY, neighborZ);
				if (lTargetSegment == null)
				{
					Debug.Log("SearchForCrateNeighbours did not find segment");
					continue;
				}
			}

			ushort lNeighborCube = lTargetSegment.GetCube(neighborX, neighborY, neighborZ);
			if (lNeighborCube == eCubeTypes.StorageCrate)
			{
				StorageCrate lStorageCrate = lTargetSegment.FetchEntity(eSegmentEntity.StorageCrate, neighborX, neighborY, neighborZ) as StorageCrate;
				if (lStorageCrate == null)
				{
					continue;
				}
				// visited closed nodes
				if (visitedCrates.Contains(lStorageCrate))
				{
					continue;
				}
				// avoid duplicates in the open queue
				if (queuedCrates.Contains(lStorageCrate))
				{
					continue;
				}
				queuedCrates.Enqueue(lStorageCrate);
			}
		}
	}

	public override void UnityUpdate()
	{
		// Linking waits until the wrapper reports a game object; the checks then run once, and
		// later frames only increment mnUpdates.
		if (!mbLinkedToGO)
		{
			if (mWrapper == null || !mWrapper.mbHasGameObject)
			{
				return;
			}
			if (mWrapper.mGameObjectList == null)
			{
				Debug.LogError("Teleporter missing game object #0?");
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("Teleporter missing game object #0 (GO)?");
			}
			mbLinkedToGO = true;
		}

		mnUpdates++;
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// The layout is a bool, three longs (zeros for a center), an int slot count, and one
	/// serialised item per slot. A member writes its live center position when it has one,
	/// otherwise the coordinates it loaded with.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		// Is Center
		writer.Write(mbIsCenter);
		if (mbIsCenter)
		{
			// no coordinates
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
			// write out center
			writer.Write((long)mnConnectedX);
			writer.Write((long)mnConnectedY);
			writer.Write((long)mnConnectedZ);
		}

		writer.Write(mItems.Length);
		for (int j = 0; j < mItems.Length; j++)
		{
			ItemFile.SerialiseItem(mItems[j], writer);
		}
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		// Is Center
		mbIsCenter = reader.ReadBoolean();

		// coordinates
		long connectedX = reader.ReadInt64();
		long connectedY = reader.ReadInt64();
		long connectedZ = reader.ReadInt64();

		// Every stored item is deserialised to keep the reader aligned, but items past
		// mItems.Length are dropped.
		int itemCount = reader.ReadInt32();
		for (int j = 0; j < itemCount; j++)
		{
			ItemBase item = ItemFile.DeserialiseItem(reader);
			if (j < mItems.Length)
			{
				mItems[j] = item;
			}
		}

		// A center rebuilds its member list as members resolve it through FetchCenter. A member
		// keeps the stored coordinates for UpdateFetchCenter.
		if (mbIsCenter)
		{
			mState = StorageCrate.State.Connected;
		}
		else
		{
			mState = StorageCrate.State.FetchCenter;
			mnConnectedX = connectedX;
			mnConnectedY = connectedY;
			mnConnectedZ = connectedZ;
			mConnectedCrates.Clear();
		}
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	/// <summary>
	/// Same layout as Write, except that a center inserts the member count and each member's
	/// coordinates between the center coordinates and the items. ReadNetworkUpdate reads that list
	/// only when the flag is true.
	/// </summary>
	public override void WriteNetworkUpdate(BinaryWriter writer)
	{
		// Is Center
		writer.Write(mbIsCenter);
		if (mbIsCenter)
		{
			// no coordinates
			writer.Write((long)0);
			writer.Write((long)0);
			writer.Write((long)0);

			int count = mConnectedCrates.Count;
			writer.Write(count);
			for (int i = 0; i < count; i++)
			{
				writer.Write(mConnectedCrates[i].mnX);
				writer.Write(mConnectedCrates[i].mnY);
				writer.Write(mConnectedCrates[i].mnZ);
			}
		}
		else
		{
			if (mConnectedCenter != null)
			{
				mnConnectedX = mConnectedCenter.mnX;
				mnConnectedY = mConnectedCenter.mnY;
				mnConnectedZ = mConnectedCenter.mnZ;
			}
			// write out center
			writer.Write((long)mnConnectedX);
			writer.Write((long)mnConnectedY);
			writer.Write((long)mnConnectedZ);
		}

		writer.Write(mItems.Length);
		for (int j = 0; j < mItems.Length; j++)
		{
			ItemFile.SerialiseItem(mItems[j], writer);
		}
	}

	public override void ReadNetworkUpdate(BinaryReader reader)
	{
		// Is Center
		mbIsCenter = reader.ReadBoolean();

		// coordinates
		long connectedX = reader.ReadInt64();
		long connectedY = reader.ReadInt64();
		long connectedZ = reader.ReadInt64();
		if (mbIsCenter)
		{
			int count = reader.ReadInt32();
			// A negative count is rejected before any list is built.
			if (count < 0)
			{
				throw new InvalidDataException("Storage crate connected count is negative: " + count);
			}
			// grow the lists as entries arrive so the size follows the data actually received
			List<long> connectedCratesX = new List<long>();
			List<long> connectedCratesY = new List<long>();
			List<long> connectedCratesZ = new List<long>();
			for (int i = 0; i < count; i++)
			{
				connectedCratesX.Add(reader.ReadInt64());
				connectedCratesY.Add(reader.ReadInt64());
				connectedCratesZ.Add(reader.ReadInt64());
			}
			// found[j] records which incoming entries already match a current member. The loop
			// below removes members missing from the incoming list.
			bool[] found = new bool[count];

			// check for elements to be removed from my connected crates
			for (int i = 0; i < mConnectedCrates.Count; i++)
			{
				bool foundMatch = false;
				for (int j = 0; j < count; j++)
				{
					StorageCrate crate = mConnectedCrates[i];
					if (crate.mnX == connectedCratesX[j] && crate.mnY == connectedCratesY[j] && crate.mnZ == connectedCratesZ[j])
					{
						foundMatch = true;
						found[j] = true;
						break;
					}
				}

				if (!foundMatch)
				{
					// Stepping i back re-examines the element that shifted into the removed slot.
					mConnectedCrates.RemoveAt(i);
					i--;
				}
			}

			// now add any crates we don't have
			for (int i = 0; i < count; i++)
			{
				// Unmatched entries are resolved to loaded crates and attached directly. Entries
				// whose segment or entity is not available are skipped.
				if (!found[i])
				{
					Segment lTargetSegment = AttemptGetSegment(connectedCratesX[i], connectedCratesY[i], connectedCratesZ[i]);
					if (lTargetSegment == null)
					{
						continue;
					}

					ushort lCube = lTargetSegment.GetCube(connectedCratesX[i], connectedCratesY[i], connectedCratesZ[i]);
					if (lCube == eCubeTypes.StorageCrate)
					{
						StorageCrate lStorageCrate = lTargetSegment.FetchEntity(eSegmentEntity.StorageCrate, connectedCratesX[i], connectedCratesY[i], connectedCratesZ[i]) as StorageCrate;
						if (lStorageCrate == null)
						{
							continue;
						}
						mConnectedCrates.Add(lStorageCrate);
						lStorageCrate.mConnectedCenter = this;
						lStorageCrate.mState = State.Connected;
					}
				}
			}
			
		}

		// Item handling matches Read: surplus items are read and discarded.
		int itemCount = reader.ReadInt32();
		for (int j = 0; j < itemCount; j++)
		{
			ItemBase item = ItemFile.DeserialiseItem(reader);
			if (j < mItems.Length)
			{
				mItems[j] = item;
			}
		}

		if (mbIsCenter)
		{
			mState = State.Connected;
		}
		else
		{
			// Members are cleared and the center is fetched again only when the received center
			// coordinates differ from the stored ones.
			if (mnConnectedX != connectedX || mnConnectedY != connectedY || mnConnectedZ != connectedZ)
			{
				mState = State.FetchCenter;
				mnConnectedX = connectedX;
				mnConnectedY = connectedY;
				mnConnectedZ = connectedZ;
				mConnectedCrates.Clear();
				// Wakes the crate and its segment so the FetchCenter state is processed.
				if (!mbNeedsLowFrequencyUpdate)
				{
					mbNeedsLowFrequencyUpdate = true;
					mSegment.mbNeedsLowFrequencyUpdate = true;
					if (!mSegment.mbIsQueuedForUpdate)
					{
						WorldScript.instance.mSegmentUpdater.AddSegment(mSegment);
					}
				}
			}
		}
	}

	/// <summary>
	/// Shows the crate on the holobase as the preview cube, coloured brown.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters lParams = new HolobaseEntityCreationParameters(this);
		HolobaseVisualisationParameters lBase = lParams.AddVisualisation(holobase.mPreviewCube);
		lBase.Color = holobase.ColBrown;
		return holobase.CreateHolobaseEntity(lParams);
	}
}
