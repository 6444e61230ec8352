/*
 * Holds the server's state for one client connection. It carries the connection object, the
 * player, time-sync and teleport requests, and collections of pending build orders and of entity,
 * dropped-item and mob changes for that client. The class has only fields and no methods.
 */
using Lidgren.Network;
using System.Collections.Generic;
using UnityEngine;

public class NetworkServerConnection
{
    public eNetworkConnectionState mState;

    // Lidgren data
    public NetConnection mConnection;

    // Info
    public Player mPlayer;
    
    // Time sync
    public bool mbClientTimeSynched = false;
    public double mClientTime;

    // Teleport controls
    public bool mbDoTeleport;
    /// <summary>
    /// Both start as default-constructed values, so the Vector3 is the zero vector until a teleport
    /// is set.
    /// </summary>
    public CubeCoord mTeleportTarget = new CubeCoord();
    public Vector3 mTeleportLook = new Vector3();

    // State synchronization
    public float mrStateTimer;

    // Entities to track
    public SegmentEntity mTargetEntity; // Player entity
    /// <summary>
    /// Kept per connection, so each client has its own pending creations, updates and deletions.
    /// </summary>
    public List<NetworkBuildOrder> mBuildCommands = new List<NetworkBuildOrder>();
    public List<SegmentEntity> mEntityCreations = new List<SegmentEntity>();
    public List<SegmentEntity> mEntityUpdates = new List<SegmentEntity>();
    public List<SegmentEntity> mEntityDeletions = new List<SegmentEntity>();
    public List<DroppedItemData> mDroppedItemCreations = new List<DroppedItemData>();
    public List<DroppedItemData> mDroppedItemDeletions = new List<DroppedItemData>();
    public List<DroppedItemData> mDroppedItemUpdates = new List<DroppedItemData>();
    /// <summary>
    /// Pickups and the design send queue use ConcurrentQueue, unlike the other pending collections,
    /// which are plain lists.
    /// </summary>
    public ConcurrentQueue<ItemBase> mDroppedItemPickups = new ConcurrentQueue<ItemBase>();
    public List<MobEntity> mMobCreations = new List<MobEntity>();
    public List<MobEntity> mMobUpdates = new List<MobEntity>();
    public List<MobEntity> mMobDeletions = new List<MobEntity>();
    /// <summary>
    /// Starts null, unlike the other collections, so readers must check it before use.
    /// </summary>
    public HashSet<int> mInterfaceCustomDesignIds = null;
    public ConcurrentQueue<CustomObjectDesign> mDesignSendQueue = new ConcurrentQueue<CustomObjectDesign>();
    /// <summary>
    /// IDs of designs already handled for this client; adding an ID that is already there leaves
    /// the set unchanged.
    /// </summary>
    public HashSet<int> mDesignsHandled = new HashSet<int>();
    /// <summary>
    /// Stored per connection, so a rotating pass over entity updates can resume where it stopped.
    /// </summary>
    public int mnEntityUpdateRoundRobinPosition;
    public float mrTimeSinceSegmentSent;
    public int mnSegmentsSent;
    
}
