/*
 * Runs a game network server on its own background thread on top of Lidgren's NetServer, carrying
 * world state from the game to connected clients. Game code on other threads puts build orders,
 * entity, mob, dropped-item, chat and research changes into concurrent queues. Each pass of the
 * server loop reads incoming packets through a NetworkServerIO helper, drains those queues, sorts
 * each item into per-connection batches by whether that player's frustum accepts the item's
 * segment, and hands the batches to the helper to send. World segments stream to joining clients
 * one at a time, nearest first, with a round robin over connections and a timed pacing delay.
 * Start must run before KickThread, and Close, CleanUp or KillWithFire end the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

using Lidgren.Network;

/// <summary>
/// Producers on other threads reach the server thread only through the ConcurrentQueue fields, a
/// few flags and the locked connection snapshot. Every private Send method runs only from the loop
/// in InternalUpdate.
/// </summary>
public class NetworkServerThread
{
    public const int STEAM_PORT = 8766;	// the UDP port for Steam Authentication and Server Browser functions
    public const int QUERY_PORT = 27018;		// the UDP port for status queries
    public const uint ANY_IP = 0;		// listen on any available ip address (use multiple NICs or multiple ips within a subnet)
    public const int MAX_PLAYERS_DEFAULT = 16; // default and max players
    /// <summary>
    /// InitServer adds this to the player cap to size Lidgren's MaximumConnections, which gives
    /// peers still handshaking room beyond the player limit.
    /// </summary>
    public const int CONNECTING_PLAYER_MAX = 10; // Max players in the handshake state
    /// <summary>
    /// Size in bytes of Lidgren's send buffer, 2 MiB.
    /// </summary>
    public const int SEND_BUFFER_SIZE = 2097152;

    /// <summary>
    /// Stays null unless the constructor finds that the world has a player, the game has started
    /// and that player has spawned.
    /// </summary>
    public Player mLocalPlayer;

    public bool mbIsDedicated;
    public string mPassword;
    /// <summary>
    /// Rewritten on every loop pass by UpdatePlayerCount, so any value set from outside lasts at
    /// most one pass.
    /// </summary>
    public int mnCurrentPlayerCount;
    /// <summary>
    /// AddConnection refuses new connections once connections.Count reaches this value. InitServer
    /// also uses it to size Lidgren's connection limit.
    /// </summary>
    public int mnMaxPlayerCount;
    public string mServerName;
    public uint mPublicIP;
    public IPAddress mLocalAddress;
    /// <summary>
    /// Holds the exception that ended InternalUpdate so other code can inspect it. It is static, so
    /// every instance shares it and it outlives the instance.
    /// </summary>
    public static Exception ThreadCrashException;

    public Thread mThread;

    /// <summary>
    /// Created by Start. A single Set wakes the loop from its 50 ms idle wait, and because it is an
    /// AutoResetEvent the signal resets after that one wait.
    /// </summary>
    private AutoResetEvent ewh;
    /// <summary>
    /// It is volatile because Close, CleanUp and KillWithFire write it from other threads while the
    /// loop reads it on every pass.
    /// </summary>
    private volatile bool mbQuit;

    public float mrUpdateInterval = 0.1f;
    /// <summary>
    /// Seconds between entity-update sweeps. SendEntityUpdateData resets its countdown to this
    /// value.
    /// </summary>
    public float mrEntityUpdateInterval = 1f;

    private NetworkServerIO io;

    /// <summary>
    /// Index of the connection SendWorldData tries first. It is set to one past the last connection
    /// served, so the next pass starts with the following connection.
    /// </summary>
    private int mWorldDataRobinPosition;

    /// <summary>
    /// Counts down by mDeltaTime. When it drops to zero or below, positions are broadcast and the
    /// timer is reset to PLAYER_UPDATE_INTERVAL.
    /// </summary>
    private float mrPositionUpdateTimer;
    /// <summary>
    /// Counts down by mDeltaTime and is reset to mrEntityUpdateInterval after each entity sweep.
    /// </summary>
    private float mrEntityUpdateTimer;
    /// <summary>
    /// Adds up the elapsed seconds of every loop pass and is never reset.
    /// </summary>
    public float mrDebugTimer;

    public NetServer mServer;
    /// <summary>
    /// Holds every tracked connection in any state. The send methods iterate it without the lock,
    /// while adding, removing and clearing happen under protectedConnectionLock.
    /// </summary>
    public List<NetworkServerConnection> connections;
    private readonly object protectedConnectionLock;
    /// <summary>
    /// Changed in the same locked blocks as connections. GetConnections copies it so code on other
    /// threads can iterate safely.
    /// </summary>
    private List<NetworkServerConnection> protectedConnections;
    public List<NetworkServerConnection> pendingConnections;
    /// <summary>
    /// Raw Lidgren connections counted by GetNumPlayers. RemoveConnection removes from this list
    /// even when no wrapper matched.
    /// </summary>
    public List<NetConnection> mPlayingConnections;

    public ConcurrentQueue<Player> mPlayerCleanupQueue;

    /// <summary>
    /// SendBuildData drains this queue and relays each order to every playing connection whose
    /// frustum contains it, skipping the player who issued it.
    /// </summary>
    public ConcurrentQueue<NetworkBuildOrder> mBuildOrders;

    /// <summary>
    /// Each entity queue is drained by its matching SendEntity method. An item goes only to playing
    /// connections whose frustum CheckSent accepts the entity's segment base coordinates.
    /// </summary>
    public ConcurrentQueue<SegmentEntity> mEntityCreations;
    public ConcurrentQueue<SegmentEntity> mEntityUpdates;
    public ConcurrentQueue<SegmentEntity> mEntityDeletions;

    /// <summary>
    /// Fully drained into io.chatSendList and sent to all clients as a single SendChatUpdate.
    /// </summary>
    public ConcurrentQueue<ChatLine> mChatUpdates;

    /// <summary>
    /// Drained only inside HandleWorldData, so these are sent only on passes where some connection
    /// is being served world data.
    /// </summary>
    public ConcurrentQueue<NetworkCustomSlotAssignment> mCustomSlotAssignments;

    /// <summary>
    /// Dropped-item queues. Creations skip the player who dropped the item. Deletions and updates
    /// go to every playing connection whose frustum accepts the item's segment.
    /// </summary>
    public ConcurrentQueue<DroppedItemData> mDroppedItemCreations;
    public ConcurrentQueue<DroppedItemData> mDroppedItemDeletions;
    public ConcurrentQueue<DroppedItemData> mDroppedItemUpdates;

    /// <summary>
    /// Mob queues, fanned out to connections by the same frustum test used for entities.
    /// </summary>
    public ConcurrentQueue<MobEntity> mMobCreations;
    public ConcurrentQueue<MobEntity> mMobUpdates;
    public ConcurrentQueue<MobEntity> mMobDeletions;

    /// <summary>
    /// The research queues are drained only while PlayerResearch.mbShareResearch is true. Until
    /// then, items stay queued.
    /// </summary>
    public ConcurrentQueue<CubeType> mResearchScans;
    public ConcurrentQueue<CubeType> mResearchBlocks;
    public ConcurrentQueue<string> mResearchRecipes;
    public ConcurrentQueue<string> mResearchProjects;
    /// <summary>
    /// When true, forces one shared research update even if all four research queues are empty. It
    /// is cleared when used.
    /// </summary>
    public bool mbResearchUpdateRP;

    /// <summary>
    /// Reset and restarted at the top of each loop pass, so it measures that pass's work plus its
    /// wait or yield.
    /// </summary>
    public Stopwatch mStopwatch = new Stopwatch();

    /// <summary>
    /// Duration in seconds of the previous loop pass, used by all countdowns and by segment pacing
    /// in the next pass. Example: an idle pass that waits the full 50 ms gives about 0.05. It is
    /// static, so every instance shares it.
    /// </summary>
    public static float mDeltaTime;

    /// <summary>
    /// Only allocates lists and queues. No thread or socket exists until Start, and the Lidgren
    /// server is created later on the server thread by InitServer.
    /// </summary>
    public NetworkServerThread(bool dedicated, string password, int playerCount)
    {
        this.mbIsDedicated = dedicated;
        this.mPassword = password;
        this.mnMaxPlayerCount = playerCount;

        this.pendingConnections = new List<NetworkServerConnection>();
        this.connections = new List<NetworkServerConnection>(playerCount + 1);
        this.protectedConnections = new List<NetworkServerConnection>(playerCount + 1);
        this.protectedConnectionLock = new object();
        this.mPlayingConnections = new List<NetConnection>(playerCount + 1);
        this.mBuildOrders = new ConcurrentQueue<NetworkBuildOrder>();
        this.mEntityCreations = new ConcurrentQueue<SegmentEntity>();
        this.mEntityUpdates = new ConcurrentQueue<SegmentEntity>();
        this.mEntityDeletions = new ConcurrentQueue<SegmentEntity>();

        this.mChatUpdates = new ConcurrentQueue<ChatLine>();

        this.mCustomSlotAssignments = new ConcurrentQueue<NetworkCustomSlotAssignment>();

        this.mDroppedItemCreations = new ConcurrentQueue<DroppedItemData>();
        this.mDroppedItemDeletions = new ConcurrentQueue<DroppedItemData>();
        this.mDroppedItemUpdates = new ConcurrentQueue<DroppedItemData>();

        this.mMobCreations = new ConcurrentQueue<MobEntity>();
        this.mMobUpdates = new ConcurrentQueue<MobEntity>();
        this.mMobDeletions = new ConcurrentQueue<MobEntity>();

        this.mResearchScans = new ConcurrentQueue<CubeType>();
        this.mResearchBlocks = new ConcurrentQueue<CubeType>();
        this.mResearchRecipes = new ConcurrentQueue<string>();
        this.mResearchProjects = new ConcurrentQueue<string>();

        // The host player is captured only if it already exists when this instance is built. It is
        // not picked up later.
        if (WorldScript.mbHasPlayer && GameState.GameStarted && GameState.PlayerSpawned)
        {
            this.mLocalPlayer = WorldScript.instance.mPlayerFrustrum.mPlayer;
        }
    }

    /// <summary>
    /// Copies the list under the lock and returns the copy. Callers on other threads can iterate it
    /// while the server thread adds or removes connections, and changing the copy has no effect on
    /// the server's lists.
    /// </summary>
    public List<NetworkServerConnection> GetConnections()
    {
        lock (protectedConnectionLock)
        {
            List<NetworkServerConnection> list = new List<NetworkServerConnection>(protectedConnections.Count);
            list.AddRange(protectedConnections);
            return list;
        }
    }

    /// <summary>
    /// Counts mPlayingConnections. This can differ from mnCurrentPlayerCount, which includes the
    /// host player and every non-handshake connection that has a Player.
    /// </summary>
    public int GetNumPlayers()
    {
        return mPlayingConnections.Count;
    }

    /// <summary>
    /// InitServer overwrites this with UserOverridePort first, so a change to UserOverridePort
    /// takes effect the next time a server starts.
    /// </summary>
    public static ushort GAME_PORT = 27012;
    /// <summary>
    /// Starts out as the default game port, because static initialisers run in textual order and
    /// GAME_PORT is assigned first.
    /// </summary>
    public static ushort UserOverridePort = GAME_PORT;
    /// <summary>
    /// Picks the pacing mode in HandleWorldData: a delay scaled by progress when true, or a check
    /// of Lidgren's send window when false.
    /// </summary>
    public static bool mbSmartSend = true;
    /// <summary>
    /// Upper limit on designs taken from one connection's mDesignSendQueue in a single
    /// HandleWorldData call.
    /// </summary>
    public const int MAX_DESIGNS_SENT_PER_BATCH = 8;
    /// <summary>
    /// Minimum accumulated seconds between segment sends to one connection, 1/16 s by default.
    /// InitServer lowers it for dedicated servers.
    /// </summary>
    public static float SegmentSendDelay = 1.0f / 16.0f;

    /// <summary>
    /// Creates the wake event and starts the loop thread. InitServer runs on that thread, so the
    /// socket opens some time after Start returns.
    /// </summary>
    public void Start()
    {
        ewh = new AutoResetEvent(false);
        mbQuit = false;
        mThread = new Thread(new ThreadStart(InternalUpdate));
        mThread.Start();
    }

    /// <summary>
    /// Asks the loop to exit and waits up to 2 seconds for it to finish, which includes
    /// CloseServer. If the thread does not finish in time it is aborted, and the abort path in
    /// InternalUpdate does not run CloseServer.
    /// </summary>
    public void CleanUp()
    {
        UnityEngine.Debug.Log("NetworkServerThread Cleanup()! " + System.Environment.StackTrace);
        mbQuit = true;
        if (ewh != null && mThread != null)
        {
            // Wakes the loop so it sees mbQuit at once instead of after its 50 ms wait.
            ewh.Set();
            try
            {
                // Join throws ThreadStateException for a thread that was never started. The empty
                // handler below lets cleanup go on in that case.
                if (!mThread.Join(2000))
                {
                    mThread.Abort();
                    UnityEngine.Debug.Log("Failed to close network server thread, aborting");
                }
            }
            catch (ThreadStateException)
            {
            }
            // Cleared whether the thread joined or was aborted, so a second CleanUp call skips
            // this block.
            mThread = null;
        }
    }

    /// <summary>
    /// Seconds between position broadcasts in SendOutgoingPackets.
    /// </summary>
    public const float PLAYER_UPDATE_INTERVAL = 0.1f;
    public const float ENTITY_UPDATE_INTERVAL = 1.0f;

    /// <summary>
    /// Per-frame work using Unity's Time.deltaTime. It walks the GetConnections snapshot because
    /// the server thread may be adding or removing connections at the same moment. Each synced
    /// client clock advances by the frame time, and only players in the Playing state are updated.
    /// </summary>
    public void UnityUpdate()
    {
        List<NetworkServerConnection> list = GetConnections();
        for (int i = 0; i < list.Count; i++)
        {
            NetworkServerConnection netConn = list[i];
            if (netConn.mState == eNetworkConnectionState.Playing && netConn.mPlayer != null)
            {
                netConn.mPlayer.UnityUpdate();
            }
            if (netConn.mbClientTimeSynched)
            {
                netConn.mClientTime += Time.deltaTime;
            }
        }
    }

    /// <summary>
    /// Wakes an idle loop so queued data goes out now rather than after up to 50 ms. It relies on
    /// Start having created ewh.
    /// </summary>
    public void KickThread()
    {
        ewh.Set();
    }

    /// <summary>
    /// Runs once on the server thread before the loop. It fixes the port, names the server, creates
    /// the IO helper, starts Lidgren with UPnP enabled, tightens segment pacing for dedicated
    /// servers, and publishes status text.
    /// </summary>
    private void InitServer()
    {
        // Every later use of GAME_PORT in this session sees the user's choice.
        NetworkServerThread.GAME_PORT = UserOverridePort;
        Debug.Log("[Network] Initalising Server");
        if (PersistentSettings.mbHeadlessServer)
        {
            mServerName = "[DED]" + WorldScript.instance.mWorldData.mName;
        }
        else
        {
            mServerName = PersistentSettings.UserName + "'s " + WorldScript.instance.mWorldData.mName;
        }

        // The IO helper must exist before the loop starts, because NetworkUpdate calls into it on
        // every pass.
        this.io = new NetworkServerIO(this);

        // Lidgren accepts only peers whose configuration uses the same application identifier
        // string.
        NetPeerConfiguration netPeerConfiguration = new NetPeerConfiguration("fortresscraftevolved");
        netPeerConfiguration.SendBufferSize = SEND_BUFFER_SIZE;
        netPeerConfiguration.Port = (int)NetworkServerThread.GAME_PORT;
        // Example: 16 players plus 10 handshake slots gives Lidgren 26 connections, while
        // AddConnection still stops at 16 tracked wrappers.
        netPeerConfiguration.MaximumConnections = this.mnMaxPlayerCount + NetworkServerThread.CONNECTING_PLAYER_MAX;
        netPeerConfiguration.EnableUPnP = true;

        Debug.Log("[Network] Starting NetServer");
        this.mServer = new NetServer(netPeerConfiguration);
        this.mServer.Start();
        // Dedicated servers pace segments at 1/256 s, or 1/4096 s in survival mode, against the
        // default of 1/16 s.
        if (this.mbIsDedicated)
        {
            // SegmentSendDelay is static and nothing here restores it, so the lowered value stays
            // for any later server in the same process.
            NetworkServerThread.SegmentSendDelay = 0.00390625f;
            if (WorldScript.meGameMode == eGameMode.eSurvival)
            {
                NetworkServerThread.SegmentSendDelay = 0.00024414062f;
            }
        }

        //  handle uPnP

        if (this.mServer.UPnP != null && this.mServer.UPnP.ForwardPort((int)GAME_PORT, "FortressCraft Evolved Server"))
        {
            Debug.LogWarning("uPnP  successfully forwarded [FortressCraft Evolved Server] on port " + GAME_PORT);
            uPnPSuccess = true;
        }
        else
        {
            // Reached both when Lidgren created no UPnP helper and when ForwardPort returned
            // false.
            Debug.LogWarning("uPnP has FAILED to forward a port! You may need to enable uPnP or manually port forward [" + GAME_PORT + "]");
            uPnPSuccess = false;
        }

        NetworkManager.ConnectionStatusMessage = "Hosting Server for " + this.mnMaxPlayerCount + " players";
        NetworkManager.ConnectionInfoMessage = "IP Address for people to join : " + PersistentSettings.IPAddress;
        if (uPnPSuccess)
        {
            NetworkManager.ConnectionInfoMessage += "\nuPnP has successfully punched port [" + GAME_PORT + "]";
        }
        else
        {
            NetworkManager.ConnectionInfoMessage += "\nuPnP failed. You will need to manually forward  [" + GAME_PORT + "] or enable uPnP";

        }
        // Set only after the Lidgren server has started. CloseServer sets it back to false.
        NetworkManager.mbHostingServer = true;
        Debug.Log("[Network] Server started on port: " + GAME_PORT);
        // Headless servers also print readiness and the UPnP result to the console.
        if (PersistentSettings.mbHeadlessServer)
        {
            NetworkManager.ConnectionStatusMessage = "Hosting Server for" + this.mnMaxPlayerCount + " players";
            NetworkManager.ConnectionInfoMessage = "IP Address for people to join : " + PersistentSettings.IPAddress;
            if (uPnPSuccess)
            {
                Debug.LogWarning("uPnP  successfully forwarded [FortressCraft Evolved Server] on port " + GAME_PORT);
            }
            else
            {
                Console.WriteLine("uPnP has FAILED to forward a port! You may need to enable uPnP or manually port forward [" + GAME_PORT + "]");
            }
            Console.WriteLine("Server now ready for players to join!");
        }
    }

    /// <summary>
    /// Asks the loop to stop without blocking. The loop exits and runs CloseServer on its own
    /// thread, and unlike CleanUp this neither joins nor aborts the thread.
    /// </summary>
    public void Close()
    {
        UnityEngine.Debug.Log("NetworkServerThread Close()! " + Environment.StackTrace);
        mbQuit = true;
        if (ewh != null)
        {
            ewh.Set();
        }
    }

    /// <summary>
    /// Runs on the server thread after the loop exits or after a caught exception. It detaches from
    /// NetworkManager, empties the connection lists under the lock so GetConnections returns
    /// nothing, then flushes queued packets before Lidgren's Shutdown sends the disconnect reason.
    /// </summary>
    private void CloseServer()
    {
        NetworkManager.mbHostingServer = false;
        NetworkManager.instance.mServerThread = null;
        // Rich presence is cleared only for a non-dedicated host.
        if (!mbIsDedicated)
        {
            NetworkManager.instance.ClearRichPresenceInformation();
        }

        lock (protectedConnectionLock)
        {
            this.connections.Clear();
            this.protectedConnections.Clear();
            this.pendingConnections.Clear();
        }

        if (mServer != null)
        {
            mServer.FlushSendQueue();
            mServer.Shutdown("Server shutdown");
            mServer = null;
        }
        Debug.Log("[Network] Server closed");
        NetworkManager.ConnectionStatusMessage = "Disconnected";
        NetworkManager.ConnectionInfoMessage = "Server closed.";
    }

    /// <summary>
    /// Returns true only when a new wrapper is created. A NetConnection that is already tracked
    /// gets its Tag pointed back at the existing wrapper and returns false.
    /// </summary>
    public bool AddConnection(NetConnection newConnection)
    {
        // Matches on the NetConnection reference, scanning at most mnMaxPlayerCount wrappers.
        foreach (NetworkServerConnection conn in connections)
        {
            if (conn.mConnection == newConnection)
            {
                newConnection.Tag = conn;
                return false; // It's already connected
            }
        }
        // The cap counts handshaking connections as well as players. A rejected connection gets no
        // Tag and is disconnected.
        if (connections.Count >= (mnMaxPlayerCount))
        {
            newConnection.Disconnect("Server full");
            return false;
        }

        // Each new wrapper starts in Handshake with a fresh Player, and the two hold references to
        // each other.
        NetworkServerConnection serverConnection = new NetworkServerConnection();
        serverConnection.mPlayer = new Player();
        serverConnection.mPlayer.mConnection = serverConnection;
        serverConnection.mState = eNetworkConnectionState.Handshake;
        serverConnection.mConnection = newConnection;
        // Both lists and the Tag change inside one lock, so a snapshot from GetConnections never
        // sees the wrapper in one list but not the other.
        lock (protectedConnectionLock)
        {
            connections.Add(serverConnection);
            newConnection.Tag = serverConnection;
            protectedConnections.Add(serverConnection);
        }
        NetworkManager.ConnectionInfoMessage = "Client connection incoming";
        return true;
    }

    /// <summary>
    /// Finds the wrapper by reference. It marks it NotConnected and flags its player Disconnected,
    /// cleans up the player, gives its frustum back to SegmentManagerThread, then removes the
    /// wrapper from both lists. An unknown connection leaves those lists unchanged.
    /// </summary>
    public void RemoveConnection(NetConnection senderConnection)
    {
        NetworkServerConnection conn = null;
        foreach (NetworkServerConnection networkConnectionScript in connections)
        {
            if (networkConnectionScript.mConnection == senderConnection)
            {
                conn = networkConnectionScript;
                break;
            }
        }
        if (conn != null)
        {
            // The state changes first, so UnityUpdate running over an older snapshot stops
            // updating this player.
            conn.mState = eNetworkConnectionState.NotConnected;
            if (conn.mPlayer != null)
            {
                conn.mPlayer.meAnimationState = PlayerAnimationState.Disconnected;
                if (PersistentSettings.mbHeadlessServer)
                {
                    // The headless log line is written only when the player has a skin other than
                    // -1.
                    if (conn.mPlayer.mnCurrentSkin != -1)
                    {
                        Console.WriteLine("Player Cleanup for " + conn.mPlayer.mUserName + " using skin " + conn.mPlayer.mnCurrentSkin);
                    }
                }
                conn.mPlayer.CleanUp();
                if (conn.mPlayer.mFrustrum != null)
                {
                    SegmentManagerThread.instance.DropWorldFrustrum(conn.mPlayer.mFrustrum);
                }
            }
            lock (protectedConnectionLock)
            {
                connections.Remove(conn);
                this.protectedConnections.Remove(conn);
            }
        }
        // Always try to remove player - he may be disconnecting without handshake data
        mPlayingConnections.Remove(senderConnection);
    }

    /// <summary>
    /// Only asks Lidgren to disconnect. The wrapper stays in the lists until RemoveConnection runs
    /// for it.
    /// </summary>
    public void KickPlayer(NetworkServerConnection connection, string reason)
    {
        connection.mConnection.Disconnect(reason);
    }

    /// <summary>
    /// One loop pass: read packets, send, recount players, then service initial world-data
    /// requests. The result, true if reading or sending did anything, decides whether the loop
    /// waits or only yields.
    /// </summary>
    private bool NetworkUpdate()
    {
        bool didWork = io.ReadIncomingPackets();
        // The send call sits left of || so it runs even when reading already did work. Swapping
        // the operands would skip sending on busy passes.
        didWork = SendOutgoingPackets() || didWork;
        UpdatePlayerCount();
        CheckDiskLoading();
        return didWork;
    }

    /// <summary>
    /// Calls io.HandleRequestInitialWorldData on every pass for each connection with a player in
    /// RequestingInitialWorldData. A connection that stays in that state is handled again on the
    /// next pass.
    /// </summary>
    private void CheckDiskLoading()
    {
        for (int i = 0; i < connections.Count; i++)
        {
            Player p = connections[i].mPlayer;
            if (p != null)
            {
                if (connections[i].mState == eNetworkConnectionState.RequestingInitialWorldData)
                {
                    io.HandleRequestInitialWorldData(connections[i]);
                }
            }
        }
    }

    private void UpdatePlayerCount()
    {
        int playerCount = 0;

        // The host's own player counts towards the total, alongside each connection that has a
        // Player and has said hello. One still in the Handshake state is not counted: the server
        // list's query connection stays there until it closes, and is no player.
        if (WorldScript.mbHasPlayer)
        {
            playerCount++;
        }

        for (int i = 0; i < connections.Count; i++)
        {
            Player p = connections[i].mPlayer;
            if (p != null && connections[i].mState != eNetworkConnectionState.Handshake)
            {
                playerCount++;
            }
        }
        mnCurrentPlayerCount = playerCount;
    }

    /// <summary>
    /// Runs every sender in a fixed order, each call placed left of || so none is skipped, and
    /// returns true if any of them sent. Nothing is sent while the game is leaving the world.
    /// </summary>
    private bool SendOutgoingPackets()
    {
        if (GameState.State == GameStateEnum.LeavingWorld)
        {
            return false;
        }

        bool result = false;

        bool sent = SendShiftData();
        result = (sent || result);
        sent = SendWorldData();
        result = (sent || result);
        sent = SendBuildData();
        result = (sent || result);
        sent = SendEntityData();
        result = (sent || result);
        sent = SendChatEntries();
        result = (sent || result);
        sent = SendTeleportData();
        result = (sent || result);
        sent = SendDroppedItemData();
        result = (sent || result);
        sent = SendMobData();
        result = (sent || result);

        // Research is sent only while sharing is on. Otherwise its queues keep growing untouched.
        if (PlayerResearch.mbShareResearch)
        {
            sent = SendResearchData();
            result = (sent || result);
        }

        // Example: with passes of 0.03 s, the first pass broadcasts at once, then the timer goes
        // 0.07, 0.04, 0.01, -0.02, so every fourth pass broadcasts. A broadcast also marks the
        // pass busy, which skips the idle wait.
        mrPositionUpdateTimer -= mDeltaTime;
        if (mrPositionUpdateTimer <= 0f)
        {
            io.SendPlayerUpdate();
            mrPositionUpdateTimer = PLAYER_UPDATE_INTERVAL;
            result = true;
        }

        // Last chance to send current data
        mServer.FlushSendQueue();
        return result;
    }

    /// <summary>
    /// Applies to any connection with a player and frustum, in any state. The flag is cleared
    /// before SendShift, so if it is set again while the shift is sent, it is kept for the next
    /// pass.
    /// </summary>
    private bool SendShiftData()
    {
        bool result = false;
        for (int i = 0; i < connections.Count; i++)
        {
            NetworkServerConnection nsc = connections[i];
            if (nsc.mPlayer != null && nsc.mPlayer.mFrustrum != null)
            {
                if (nsc.mPlayer.mFrustrum.mbSendNetworkShift)
                {
                    nsc.mPlayer.mFrustrum.mbSendNetworkShift = false;
                    io.SendShift(nsc);
                    result = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Serves at most one connection per pass. It scans from mWorldDataRobinPosition to the end,
    /// then wraps from 0 up to the start. Example: with 3 connections and a start of 1, if
    /// connection 1 has nothing but 2 does, 2 is served and the position becomes 3, which the next
    /// pass resets to 0.
    /// </summary>
    private bool SendWorldData()
    {
        int robin = mWorldDataRobinPosition;

        // Resets when the list has shrunk or when the last pass served the final connection.
        if (robin >= connections.Count)
        {
            robin = 0;
        }

        bool served = false;
        for (int i = robin; i < connections.Count; i++)
        {
            NetworkServerConnection connection = connections[i];
            if (connection == null)
            {
                ServerConsole.DebugLog("Connection was null - did we do something in the wrong order?", ConsoleMessageType.Error);
            }
            else if (connection.mPlayer == null)
            {
                ServerConsole.DebugLog("Connection.mPlayer was null - did we do something in the wrong order?", ConsoleMessageType.Error);
            }
            else if (connection.mPlayer.mFrustrum == null)
            {
                // Not ready for it yet
            }
            else if (connection.mDesignSendQueue == null)
            {
                ServerConsole.DebugLog("Connection.mDesignSendQueue was null - did we do something in the wrong order?", ConsoleMessageType.Error);
            }
            else
            {
                if (HandleWorldData(connection))
                {
                    mWorldDataRobinPosition = i + 1;
                    served = true;
                    break;
                }
            }
        }

        if (!served)
        {
            // Wrap-around half of the scan, covering the indices before the start point.
            for (int i = 0; i < robin; i++)
            {
                NetworkServerConnection connection = connections[i];
                if (HandleWorldData(connection))
                {
                    mWorldDataRobinPosition = i + 1;
                    served = true;
                    break;
                }
            }
        }

        // True when some connection was sent designs or a segment on this pass.
        return served;
    }

    /// <summary>
    /// One unit of streaming for one connection: up to eight queued designs, then all pending slot
    /// assignments, then at most one segment once the pacing delay has passed. It returns true when
    /// a segment is sent, or when designs were sent and the call stops before the segment step.
    /// Slot assignments alone never make it true.
    /// </summary>
    private bool HandleWorldData(NetworkServerConnection connection)
    {
        // Only connections waiting on world data or already playing are streamed to.
        if (connection.mState != eNetworkConnectionState.WaitingOnWorldData && connection.mState != eNetworkConnectionState.Playing)
            return false;
        if (!connection.mPlayer.mFrustrum.mbNeedsNetworkData && connection.mDesignSendQueue.Count == 0)
            return false;

        // Time is added only while the connection has work, so an idle connection does not build
        // up credit.
        connection.mrTimeSinceSegmentSent += mDeltaTime;
        float sendDelay = SegmentSendDelay;

        // New send algorithm dynamically focuses network on new players
        if (mbSmartSend)
        {
            // Example with mnTotal 1000 and a 1/16 s base: under 100 sent gives -1, so every call
            // may send. From 100 to 141 gives 1/128 s, from 142 to 249 gives 1/32 s, from 250 to
            // 500 keeps 1/16 s, and above 500 gives 0.625 s.
            if (connection.mPlayer.mFrustrum.mnNumSent < connection.mPlayer.mFrustrum.mnTotal / 4)
            {
                sendDelay /= 2f;
            }
            if (connection.mPlayer.mFrustrum.mnNumSent < connection.mPlayer.mFrustrum.mnTotal / 7)
            {
                sendDelay /= 4f;
            }
            if (connection.mPlayer.mFrustrum.mnNumSent < connection.mPlayer.mFrustrum.mnTotal / 10)
            {
                sendDelay = -1f;
            }
            if (connection.mPlayer.mFrustrum.mnNumSent > connection.mPlayer.mFrustrum.mnTotal / 2)
            {
                sendDelay *= 10f;
            }
        }

        // Skip send until connection catches up
        if (!mbSmartSend)
        {
            // Without smart send, the code asks Lidgren about the reliable-ordered channel 1. A
            // negative free window with a positive base delay sets this connection's timer to -2,
            // so its next segment waits at least 2 accumulated seconds longer.
            int motivesQueued;
            int windowSpace;
            connection.mConnection.GetSendQueueInfo(NetDeliveryMethod.ReliableOrdered, 1, out motivesQueued, out windowSpace);
            if (windowSpace < 0 && SegmentSendDelay > 0)
            {
                Console.WriteLine("Rate limited connection for player " + connection.mPlayer.mUserName + " is full, with " + windowSpace + " freeWindowSlots!");
                NetworkManager.ConnectionStatusMessage = "Sending World Data";
                NetworkManager.ConnectionInfoMessage = "Send queue for player " + connection.mPlayer.mUserName + " is full!";
                // Skip until send window catches up
                connection.mrTimeSinceSegmentSent = -2f;
                return false;
            }
        }

        int designs = 0;

        // Moves up to MAX_DESIGNS_SENT_PER_BATCH designs into io.designSendList and sends them to
        // this connection as one list.
        if (connection.mDesignSendQueue.Count > 0)
        {
            while (connection.mDesignSendQueue.Count > 0)
            {
                CustomObjectDesign c = connection.mDesignSendQueue.Dequeue();
                io.designSendList.Add(c);
                designs++;
                if (designs == MAX_DESIGNS_SENT_PER_BATCH)
                    break;
            }
            if (designs > 0)
            {
                io.SendDesignList(connection.mConnection);
            }
        }

        // Slot assignments are shared, not per connection. They are drained completely here and
        // handed to io.SendCustomSlotAssignments, so they move only while some connection is being
        // served world data.
        if (mCustomSlotAssignments.Count > 0)
        {
            int slots = 0;

            NetworkCustomSlotAssignment assignment;
            while (mCustomSlotAssignments.TryDequeue(out assignment))
            {
                io.customSlotAssignmentList.Add(assignment);
                slots++;
            }

            if (slots > 0)
            {
                io.SendCustomSlotAssignments();
            }
        }

        // A full batch of designs ends the call and the segment waits for a later pass. A frustum
        // that needs no more data also stops here.
        if (designs == MAX_DESIGNS_SENT_PER_BATCH || !connection.mPlayer.mFrustrum.mbNeedsNetworkData)
            return designs > 0;

        // Example: with a 1/32 s delay and passes of 0.01 s, the timer reads 0.01, 0.02, 0.03,
        // then 0.04, so a segment goes out on every fourth call. A delay of -1 never blocks.
        if (connection.mrTimeSinceSegmentSent < sendDelay)
            return false;

        Segment segment;
        int index;

        {
            // A null segment with true means try again later: the frustum is shifting, its lock is
            // busy, or segments are still generating. A null segment with false means no cell is
            // left to wait on, or the frustum's arrays are null.
            bool foundSegment = FindUnsentSegment(connection, out segment, out index);

            if (segment != null)
            {
                // The pacing timer restarts only when a segment is actually sent.
                connection.mrTimeSinceSegmentSent = 0f;
                io.SendSegmentContent(connection.mConnection, segment);
                connection.mnSegmentsSent++;
                NetworkManager.ConnectionStatusMessage = "Sending World Data";
                NetworkManager.ConnectionInfoMessage = "Sent " + connection.mnSegmentsSent + " segments to " + connection.mPlayer.mUserName;
                return true;
            }
            if (!foundSegment)
            {
                // Marks the frustum complete and tells the client. After this, the early check
                // skips the connection unless designs are queued.
                connection.mPlayer.mFrustrum.mbNeedsNetworkData = false;
                io.SendFrustrumComplete(connection.mConnection);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the nearest unsent cell whose segment has finished generating and is not destroyed.
    /// That cell is marked sent and counted in mnNumSent before returning. The bool means keep
    /// trying: true with a found segment or with cells still pending, false when nothing remains.
    /// </summary>
    private bool FindUnsentSegment(NetworkServerConnection connection, out Segment segment, out int index)
    {
        WorldFrustrum worldFrustrum = connection.mPlayer.mFrustrum;

        // A frustum that is shifting or due to shift gets a try-again result without its arrays
        // being touched.
        if (worldFrustrum.mbDoShift || worldFrustrum.mbShifting)
        {
            segment = null;
            index = -1;
            return true;
        }

        // The search starts at the frustum centre and walks outward in shells of equal Manhattan
        // distance i, so the closest segments are sent first. Example: mnLoadDim 9 gives a
        // halfWidth of 4, and i runs 0..11 because a corner is at most 3*4 away.
        int halfWidth = worldFrustrum.mnLoadDim >> 1;
        int centre = halfWidth;
        // Set whenever an unsent cell holds a segment that is missing, still generating or
        // destroyed. After a full scan it becomes the return value.
        bool waitingOnSegment = false;

        // TryEnter instead of a blocking lock: if another thread holds the frustum's array lock,
        // this pass gives up with try-again and the network loop does not stall.
        if (!Monitor.TryEnter(connection.mPlayer.mFrustrum.mArrayLock))
        {
            segment = null;
            index = -1;
            return true;
        }
        try
        {
            for (int i = 0; i < halfWidth * 3; i++)
            {
                // Clamping j to the half-width keeps every x offset inside the cube. The y offset
                // (kLimit) and the z offset (zOffset) are then chosen so that |j|+|k|+|z| equals i.
                int jLimit = (i < halfWidth) ? i : halfWidth;
                for (int j = -jLimit; j <= jLimit; j++)
                {
                    int absJ = Mathf.Abs(j);
                    // Example with halfWidth 4 and i 6: j 2 leaves 4, so k runs -4..4 and zOffset
                    // runs 0..4. With j 0, kLimit is capped at 4 and zOffset runs 2..6.
                    int kLimit = (i - absJ < halfWidth) ? (i - absJ) : halfWidth;
                    for (int k = -kLimit; k <= kLimit; k++)
                    {
                        int zOffset = i - absJ - Mathf.Abs(k);
                        // zOffset is never negative here, because |k| is at most i minus |j|, so
                        // only the upper bound filters. Example: i 6, j 0, k 1 gives zOffset 5,
                        // which is past halfWidth 4, so that cell is skipped.
                        if (zOffset >= -halfWidth && zOffset <= halfWidth)
                        {
                            int x = centre + j;
                            int y = centre + k;
                            int z = centre + zOffset;

                            index = worldFrustrum.GetLocalIndex(x, y, z);
                            // Missing arrays end the search with false, meaning there is nothing
                            // to wait on.
                            if (worldFrustrum.maSegmentsSent == null || worldFrustrum.maSegments == null)
                            {
                                segment = null;
                                return false;
                            }

                            if (!worldFrustrum.maSegmentsSent[index])
                            {
                                segment = worldFrustrum.maSegments[index];
                                if (segment != null && segment.mbInitialGenerationComplete && !segment.mbDestroyed)
                                {
                                    // The cell is marked sent here, under the array lock, and
                                    // HandleWorldData sends the segment right after. mnNumSent
                                    // drives the smart-send tiers.
                                    worldFrustrum.mnNumSent++;
                                    worldFrustrum.maSegmentsSent[index] = true;
                                    return true;
                                }
                                // The cell is unsent but its segment is absent, unfinished or
                                // destroyed, so the frustum is not done yet.
                                waitingOnSegment = true;
                            }

                            // Each (j,k) pair fixes |z|, so the mirrored cell at -zOffset is tried as
                            // well. When zOffset is 0 the two cells are the same, so the mirror is
                            // skipped.
                            if (zOffset != 0)
                            {
                                z = centre - zOffset;

                                index = worldFrustrum.GetLocalIndex(x, y, z);
                                if (!worldFrustrum.maSegmentsSent[index])
                                {
                                    if (worldFrustrum.maSegments == null)
                                    {
                                        segment = null;
                                        UnityEngine.Debug.LogError("Error, frustrum.maSegments just went null!");
                                        return false;
                                    }

                                    segment = worldFrustrum.maSegments[index];
                                    if (segment != null && segment.mbInitialGenerationComplete && !segment.mbDestroyed)
                                    {
                                        worldFrustrum.mnNumSent++;
                                        worldFrustrum.maSegmentsSent[index] = true;
                                        return true;
                                    }
                                    waitingOnSegment = true;
                                }
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            // Runs on every return inside the try, including the early ones, so the array lock is
            // always released.
            Monitor.Exit(connection.mPlayer.mFrustrum.mArrayLock);
        }

        segment = null;
        index = -1;
        // Nothing could be sent this call. The result is true only if some unsent cell is still
        // waiting on its segment.
        return waitingOnSegment;
    }

    /// <summary>
    /// Works in two phases. First each queued order is copied into the mBuildCommands of every
    /// playing connection that should see it. Then each connection with commands is sent any needed
    /// custom designs, followed by the commands. It returns true whenever the queue had items at
    /// the check, even if no connection qualified.
    /// </summary>
    private bool SendBuildData()
    {
        if (mBuildOrders.Count > 0)
        {
            NetworkBuildOrder order;
            bool send = false;

            // The Count above is only a snapshot. This loop drains everything present, including
            // orders added in the meantime.
            while (mBuildOrders.TryDequeue(out order))
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkServerConnection c = connections[i];
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        // Don't send build order back to the originating player
                        if (order.mOriginatingPlayer == c.mPlayer)
                        {
                            continue;
                        }
                        // Only relay build order if it is within a player's returned frustrum
                        if (c.mPlayer.mFrustrum.ContainsNetworkOrder(order))
                        {
                            c.mBuildCommands.Add(order);
                            send = true;
                        }
                    }
                }
            }

            if (send)
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkServerConnection c = connections[i];
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        if (c.mBuildCommands.Count > 0)
                        {
                            // Designs go out before the build commands that reference them.
                            SendCustomDesignsFromBuildCommands(c);
                            io.SendBuildCommands(c);
                        }
                    }
                }
            }

            return true;
        }
        return false;
    }

    /// <summary>
    /// Looks up the design id for each custom cube in the pending commands. mDesignsHandled.Add
    /// returns false for ids already present, so each design is queued to a connection at most
    /// once. All found designs go out in one list message.
    /// </summary>
    private void SendCustomDesignsFromBuildCommands(NetworkServerConnection nsc)
    {
        bool sendList = false;
        for (int i = 0; i < nsc.mBuildCommands.Count; i++)
        {
            NetworkBuildOrder nbo = nsc.mBuildCommands[i];
            if (CubeHelper.IsCustom(nbo.mCubeType))
            {
                int designid = CustomObjectManager.instance.GetDesignIDFromCube(nbo.mCubeType);
                if (designid != -1 && nsc.mDesignsHandled.Add(designid))
                {
                    CustomObjectDesign des = CustomObjectManager.instance.GetDesign(designid);
                    if (des.mbInited)
                    {
                        io.designSendList.Add(des);
                        nsc.mPlayer.mFrustrum.CheckNewDesignID(designid);
                        sendList = true;
                    }
                }

            }
        }
        if (sendList)
            io.SendDesignList(nsc.mConnection);
    }

    /// <summary>
    /// Sends all pending chat lines in one SendChatUpdate, and headless servers also echo each line
    /// to their console. It returns true if the queue had items at the check.
    /// </summary>
    private bool SendChatEntries()
    {
        if (mChatUpdates.Count > 0)
        {
            ChatLine chat;
            bool send = false;
            while (mChatUpdates.TryDequeue(out chat))
            {
                io.chatSendList.Add(chat);

                if (PersistentSettings.mbHeadlessServer)
                {
                    ServerConsole.instance.DoChat(chat);
                }

                send = true;
            }

            if (send)
            {
                io.SendChatUpdate();
            }

            return true;
        }
        return false;
    }

    /// <summary>
    /// For each playing connection with a pending teleport, sends it and clears the flag. The flag
    /// is cleared only after the send.
    /// </summary>
    private bool SendTeleportData()
    {
        bool result = false;

        for (int i = 0; i < connections.Count; i++)
        {
            NetworkServerConnection c = connections[i];

            if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
            {
                if (c.mbDoTeleport)
                {

                    io.SendTeleport(c);
                    c.mbDoTeleport = false;

                    result = true;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Runs creations, updates and deletions in that order, each call left of || so all three run.
    /// </summary>
    private bool SendEntityData()
    {
        bool result = SendEntityCreationData();
        result = (SendEntityUpdateData() || result);
        result = (SendEntityDeletionData() || result);

        return result;
    }

    /// <summary>
    /// This fan-out pattern is shared by the entity, mob and dropped-item senders. The shared queue
    /// is drained into the lists of playing connections whose frustum CheckSent accepts the item's
    /// segment base coordinates. Then the matching io sender runs for each connection whose list is
    /// not empty.
    /// </summary>
    private bool SendEntityCreationData()
    {
        bool sent = false;
        if (mEntityCreations.Count > 0)
        {
            SegmentEntity seg;
            while (mEntityCreations.TryDequeue(out seg))
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkServerConnection c = connections[i];
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        if (c.mPlayer.mFrustrum.CheckSent(seg.mSegment.baseX, seg.mSegment.baseY, seg.mSegment.baseZ))
                        {
                            c.mEntityCreations.Add(seg);
                            sent = true;
                        }
                    }
                }
            }
        }
        if (sent)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                NetworkServerConnection c = connections[i];
                if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                {
                    if (c.mEntityCreations.Count > 0)
                    {
                        io.SendEntityCreations(c);
                    }
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same fan-out as creations, plus a timed sweep that adds entities to the lists even when the
    /// queue is empty.
    /// </summary>
    private bool SendEntityUpdateData()
    {
        bool sent = false;
        if (mEntityUpdates.Count > 0)
        {
            SegmentEntity seg;
            while (mEntityUpdates.TryDequeue(out seg))
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkServerConnection c = connections[i];
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        if (c.mPlayer.mFrustrum.CheckSent(seg.mSegment.baseX, seg.mSegment.baseY, seg.mSegment.baseZ))
                        {
                            c.mEntityUpdates.Add(seg);
                            sent = true;
                        }
                    }
                }
            }
        }

        // Every mrEntityUpdateInterval seconds, 1 s by default, each playing connection also gets
        // one more segment's entities through UpdateNextEntitySegment, plus its mTargetEntity if
        // set.
        mrEntityUpdateTimer -= mDeltaTime;
        if (mrEntityUpdateTimer <= 0)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                NetworkServerConnection c = connections[i];
                if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                {
                    if (UpdateNextEntitySegment(c))
                    {
                        sent = true;
                    }
                    if (c.mTargetEntity != null)
                    {
                        c.mEntityUpdates.Add(c.mTargetEntity);
                        sent = true;
                    }
                }
            }
            mrEntityUpdateTimer = mrEntityUpdateInterval;
        }

        if (sent)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                NetworkServerConnection c = connections[i];
                if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                {
                    if (c.mEntityUpdates.Count > 0)
                    {
                        io.SendEntityUpdates(c);
                    }
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same fan-out as creations, but it reads the deletion queue and fills the per-connection
    /// deletion lists.
    /// </summary>
    private bool SendEntityDeletionData()
    {
        bool sent = false;
        if (mEntityDeletions.Count > 0)
        {
            SegmentEntity seg;
            while (mEntityDeletions.TryDequeue(out seg))
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkServerConnection c = connections[i];
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        if (c.mPlayer.mFrustrum.CheckSent(seg.mSegment.baseX, seg.mSegment.baseY, seg.mSegment.baseZ))
                        {
                            c.mEntityDeletions.Add(seg);
                            sent = true;
                        }
                    }
                }
            }
        }
        if (sent)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                NetworkServerConnection c = connections[i];
                if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                {
                    if (c.mEntityDeletions.Count > 0)
                    {
                        io.SendEntityDeletions(c);
                    }
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Creations run first, and each call sits left of || so both run.
    /// </summary>
    private bool SendDroppedItemData()
    {
        bool result = SendDroppedItemCreationData();
        result = (SendDroppedItemDeletionData() || result);
        return result;
    }

    /// <summary>
    /// Unlike the entity senders, it skips the connection whose player dropped the item and items
    /// without a segment. Null entries, connections and lists are logged and passed over rather
    /// than sent.
    /// </summary>
    private bool SendDroppedItemCreationData()
    {
        bool send = false;

        if (io == null)
        {
            UnityEngine.Debug.LogError("Error, io was null in SendDroppedItemCreationData!");
            return false;
        }
        if (mDroppedItemCreations == null)
        {
            UnityEngine.Debug.LogError("Error, mDroppedItemCreations was null in SendDroppedItemCreationData!");
            return false;
        }
        if (mDroppedItemCreations.Count > 0)
        {
            DroppedItemData dropped;
            while (mDroppedItemCreations.TryDequeue(out dropped))
            {
                if (dropped == null)
                {
                    UnityEngine.Debug.LogError("Error, item was null in SendDroppedItemCreationData!");
                }
                else if (connections != null)
                {
                    for (int i = 0; i < connections.Count; i++)
                    {
                        NetworkServerConnection c = connections[i];
                        if (c != null)
                        {
                            if (c.mDroppedItemCreations == null)
                            {
                                UnityEngine.Debug.LogError("Error, mDroppedItemCreations was null in SendDroppedItemCreationData!");
                            }
                            else
                            {
                                if (c.mPlayer.mFrustrum == null)
                                {
                                    UnityEngine.Debug.LogError("Error, mPlayer.mFrustrum was null in SendDroppedItemCreationData!");
                                }
                                else
                                {
                                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                                    {
                                        if (c.mPlayer.mnID != dropped.mnSourcePlayerID && dropped.mSegment != null)
                                        {
                                            if (c.mPlayer.mFrustrum.CheckSent(dropped.mSegment.baseX, dropped.mSegment.baseY, dropped.mSegment.baseZ))
                                            {
                                                c.mDroppedItemCreations.Add(dropped);
                                                send = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        if (send)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                NetworkServerConnection c = connections[i];
                if (c == null)
                {
                    UnityEngine.Debug.LogError("Error, nsc was null in SendDroppedItemCreationData");
                }
                else
                {
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        if (c.mDroppedItemCreations == null)
                        {
                            UnityEngine.Debug.LogError("Error, mDroppedItemCreations was null in SendDroppedItemCreationData!");
                        }
                        else if (c.mDroppedItemCreations.Count > 0)
                        {
                            io.SendDroppedItemCreations(c);
                        }
                    }
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fans out both the deletion and update queues, then sends deletions, pickups and updates per
    /// connection. mDroppedItemPickups is never filled in this class, and this method only sends
    /// what is already in it.
    /// </summary>
    private bool SendDroppedItemDeletionData()
    {
        if (mDroppedItemDeletions.Count > 0)
        {
            DroppedItemData dropped;
            while (mDroppedItemDeletions.TryDequeue(out dropped))
            {
                if (dropped == null)
                {
                    UnityEngine.Debug.LogError("Error, dequeued null drop item - why was this queued up?");
                }
                else if (dropped.mSegment == null)
                {
                    UnityEngine.Debug.LogWarning("Error, dequeued drop item with null segment - HOW was this queued up?");
                }
                else
                {
                    for (int i = 0; i < connections.Count; i++)
                    {
                        NetworkServerConnection c = connections[i];
                        if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                        {
                            if (c.mPlayer.mFrustrum.CheckSent(dropped.mSegment.baseX, dropped.mSegment.baseY, dropped.mSegment.baseZ))
                            {
                                c.mDroppedItemDeletions.Add(dropped);
                            }
                        }
                    }
                }
            }
        }

        if (mDroppedItemUpdates.Count > 0)
        {
            DroppedItemData dropped;
            while (mDroppedItemUpdates.TryDequeue(out dropped))
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkServerConnection c = connections[i];
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        if (c.mPlayer.mFrustrum.CheckSent(dropped.mSegment.baseX, dropped.mSegment.baseY, dropped.mSegment.baseZ))
                        {
                            c.mDroppedItemUpdates.Add(dropped);
                        }
                    }
                }
            }
        }

        // This send phase runs on every pass, not only when a queue had items. The result reflects
        // actual sends.
        bool sent = false;
        for (int i = 0; i < connections.Count; i++)
        {
            NetworkServerConnection c = connections[i];
            if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
            {
                if (c.mDroppedItemDeletions.Count > 0)
                {
                    io.SendDroppedItemDeletions(c);
                    sent = true;
                }
                if (c.mDroppedItemPickups.Count > 0)
                {
                    io.SendDroppedItemPickups(c);
                    sent = true;
                }
                if (c.mDroppedItemUpdates.Count > 0)
                {
                    io.SendDroppedItemUpdates(c);
                    sent = true;
                }
            }
        }
        return sent;
    }

    /// <summary>
    /// Creations, updates and deletions run in that order, each call left of || so all three run.
    /// </summary>
    private bool SendMobData()
    {
        bool result = SendMobCreationData();
        result = (SendMobUpdateData() || result);
        result = (SendMobDeletionData() || result);

        return result;
    }

    /// <summary>
    /// Same fan-out as entity creations, using the mob's segment.
    /// </summary>
    private bool SendMobCreationData()
    {
        bool send = false;
        if (this.mMobCreations.Count > 0)
        {
            MobEntity m;
            while (mMobCreations.TryDequeue(out m))
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkServerConnection c = connections[i];
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        if (c.mPlayer.mFrustrum.CheckSent(m.mSegment.baseX, m.mSegment.baseY, m.mSegment.baseZ))
                        {
                            c.mMobCreations.Add(m);
                            send = true;
                        }
                    }
                }
            }
        }

        if (send)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                NetworkServerConnection c = connections[i];
                if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                {
                    if (c.mMobCreations.Count > 0)
                    {
                        io.SendMobCreations(c);
                    }
                }
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same fan-out, applied to mob updates. There is no timed sweep here.
    /// </summary>
    private bool SendMobUpdateData()
    {
        bool send = false;
        if (this.mMobUpdates.Count > 0)
        {
            MobEntity m;
            while (mMobUpdates.TryDequeue(out m))
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkServerConnection c = connections[i];
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        if (c.mPlayer.mFrustrum.CheckSent(m.mSegment.baseX, m.mSegment.baseY, m.mSegment.baseZ))
                        {
                            c.mMobUpdates.Add(m);
                            send = true;
                        }
                    }
                }
            }
        }

        if (send)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                NetworkServerConnection c = connections[i];
                if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                {
                    if (c.mMobUpdates.Count > 0)
                    {
                        io.SendMobUpdates(c);
                    }
                }
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike mob creations and updates, the send phase always runs, and the result is true only
    /// when some connection was sent deletions.
    /// </summary>
    private bool SendMobDeletionData()
    {
        if (this.mMobDeletions.Count > 0)
        {
            MobEntity m;
            while (mMobDeletions.TryDequeue(out m))
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkServerConnection c = connections[i];
                    if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
                    {
                        if (c.mPlayer.mFrustrum.CheckSent(m.mSegment.baseX, m.mSegment.baseY, m.mSegment.baseZ))
                        {
                            c.mMobDeletions.Add(m);
                        }
                    }
                }
            }
        }

        bool send = false;
        for (int i = 0; i < connections.Count; i++)
        {
            NetworkServerConnection c = connections[i];
            if (c.mPlayer != null && c.mState == eNetworkConnectionState.Playing)
            {
                if (c.mMobDeletions.Count > 0)
                {
                    io.SendMobDeletions(c);
                    send = true;
                }
            }
        }
        return send;
    }

    /// <summary>
    /// Moves every queued scan, block, recipe and project into io's research lists. One combined
    /// SendSharedResearchUpdate goes out if anything moved or mbResearchUpdateRP was set.
    /// </summary>
    private bool SendResearchData()
    {
        bool send = false;

        if (mResearchScans.Count > 0)
        {
            CubeType ct;
            while (mResearchScans.TryDequeue(out ct))
            {
                io.mResearchScans.Add(ct);
                send = true;
            }
        }

        if (mResearchBlocks.Count > 0)
        {
            CubeType ct;
            while (mResearchBlocks.TryDequeue(out ct))
            {
                io.mResearchBlocks.Add(ct);
                send = true;
            }
        }

        if (mResearchRecipes.Count > 0)
        {
            string rp;
            while (mResearchRecipes.TryDequeue(out rp))
            {
                io.mResearchRecipes.Add(rp);
                send = true;
            }
        }

        if (mResearchProjects.Count > 0)
        {
            string rp;
            while (mResearchProjects.TryDequeue(out rp))
            {
                io.mResearchProjects.Add(rp);
                send = true;
            }
        }

        if (mbResearchUpdateRP)
        {
            // The flag alone triggers an update, even with empty lists.
            mbResearchUpdateRP = false;
            send = true;
        }

        if (send)
        {
            io.SendSharedResearchUpdate();
        }

        return send;
    }

    /// <summary>
    /// A round robin over the frustum's segment array. It finds the next generated, live segment
    /// with entities after the last one used, wrapping to the start, and pushes that segment's
    /// entity updates into the connection's list. Example: 27 segments, last position 25, and only
    /// segment 3 qualifies. The first loop checks 26, the wrap loop checks 0 to 25 and picks 3,
    /// which becomes the new position.
    /// </summary>
    private bool UpdateNextEntitySegment(NetworkServerConnection nsc)
    {
        if (nsc == null)
        {
            UnityEngine.Debug.LogError("NSC is null in UpdateNextEntitySegment!");
            return false;
        }
        if (nsc.mPlayer == null)
        {
            UnityEngine.Debug.LogError("nsc.mPlayer is null in UpdateNextEntitySegment!");
            return false;
        }
        if (nsc.mPlayer.mFrustrum == null)
        {
            UnityEngine.Debug.LogError("nsc.mPlayer.mFrustrum is null in UpdateNextEntitySegment!");
            return false;
        }
        if (nsc.mPlayer.mFrustrum.maSegments == null)
        {
            UnityEngine.Debug.LogError("nsc.mPlayer.mFrustrum.maSegments is null in UpdateNextEntitySegment!");
            return false;
        }
        int segmentIndex;
        int startIndex = nsc.mnEntityUpdateRoundRobinPosition + 1;
        int segmentCount = nsc.mPlayer.mFrustrum.maSegments.Length;
        Segment segment = null;
        bool foundSegment = false;

        segmentIndex = startIndex;
        for (; segmentIndex < segmentCount; segmentIndex++)
        {
            segment = nsc.mPlayer.mFrustrum.maSegments[segmentIndex];
            if (segment != null && segment.mbInitialGenerationComplete && !segment.mbDestroyed && segment.HasEntities())
            {
                foundSegment = true;
                break;
            }
        }

        if (!foundSegment)
        {
            segmentIndex = 0;
            // The bound includes the previous position, so a segment that is the only one
            // qualifying is picked again on every sweep.
            for (; segmentIndex <= nsc.mnEntityUpdateRoundRobinPosition; segmentIndex++)
            {
                segment = nsc.mPlayer.mFrustrum.maSegments[segmentIndex];
                if (segment != null && segment.mbInitialGenerationComplete && !segment.mbDestroyed && segment.HasEntities())
                {
                    foundSegment = true;
                    break;
                }
            }
        }

        if (foundSegment)
        {
            segment.PushEntityUpdates(nsc.mEntityUpdates);
            nsc.mnEntityUpdateRoundRobinPosition = segmentIndex;
        }

        return foundSegment;
    }

    /// <summary>
    /// The thread body: initialise, loop until mbQuit, then run CloseServer. Idle passes wait up to
    /// 50 ms on ewh, while busy passes only yield. An exception in setup or in the loop is logged
    /// and stored, and the server is closed. An abort skips CloseServer.
    /// </summary>
    private void InternalUpdate()
    {
        try
        {
            Debug.Log("[Network] Server thread started");
            InitServer();
            while (!this.mbQuit)
            {
                mStopwatch.Reset();
                mStopwatch.Start();
                bool didWork = false;
                didWork = NetworkUpdate();

                if (!didWork)
                {
                    // Returns early when KickThread, Close, CleanUp or KillWithFire signals ewh.
                    this.ewh.WaitOne(50);
                }
                else
                { // try and yield the thread
                    // Sleep(0) gives up the rest of the time slice to other ready threads without
                    // waiting, so a busy server keeps sending.
                    Thread.Sleep(0);
                }
                mStopwatch.Stop();
                // The next pass uses this value. Example: 4 ms of work plus a full 50 ms wait
                // gives about 0.054.
                mDeltaTime = (float)mStopwatch.Elapsed.TotalMilliseconds / 1000.0f;
                mrDebugTimer += mDeltaTime;
            }
            this.CloseServer();
            Debug.Log("Network server thread terminated");
        }
        catch (ThreadAbortException)
        {
            // Reached when CleanUp or KillWithFire aborts the thread. CloseServer does not run on
            // this path.
            Debug.Log("Network server thread killed with FIRE.");
        }
        catch (Exception exception)
        {
            Debug.LogError("Exception in Network server thread");
            Debug.LogException(exception);
            // Kept in the static field for code outside the thread to read after the crash.
            NetworkServerThread.ThreadCrashException = exception;
            if (PersistentSettings.mbHeadlessServer)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("**** SERVER EXCEPTION ****");
                Console.WriteLine(exception.Message);
                Console.WriteLine(exception.InnerException);
                Console.WriteLine(exception.StackTrace);
                Console.WriteLine("**************************");
                Console.ForegroundColor = ConsoleColor.White;
            }
            // The server is also shut down after a crash, so NetworkManager stops reporting it as
            // hosting.
            this.CloseServer();
        }
    }

    //Aborts the server thread. Use when unity is exiting to properly clean up.
    internal void KillWithFire()
    {
        // Unlike CleanUp, it aborts at once without waiting for the loop. The loop's abort handler
        // does not run CloseServer.
        UnityEngine.Debug.Log("NetworkServerThread Killed with Fire! " + Environment.StackTrace);
        mbQuit = true;
        if (ewh != null)
        {
            ewh.Set();
        }
        if (mThread != null)
        {
            mThread.Abort();
        }
        // Cleared even when no thread existed, so a later CleanUp skips its join.
        mThread = null;
    }

    /// <summary>
    /// Result of the last InitServer's port-forward attempt. It is static, so every instance shares
    /// it.
    /// </summary>
    public static bool uPnPSuccess;
}
