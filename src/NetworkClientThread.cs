/*
 * Runs a client's connection to a game server on its own background thread, using a Lidgren
 * NetClient. Start spawns the thread, InternalUpdate calls InitClient, which resolves a typed
 * server command and connects, and then loops until mbQuit is set. Each pass reads packets through
 * NetworkClientIO, sends the requests the world-loading stage calls for, drains the thread-safe
 * queues that other code fills into io's send lists, and retries build orders whose segments had
 * not yet arrived. The loop waits up to 100 ms on an AutoResetEvent that KickThread or CleanUp can
 * signal early, and each pass's elapsed time becomes mDeltaTime for the countdown timers.
 * CloseClient shuts the connection and releases the other players once the loop ends or throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Lidgren.Network;
using UnityEngine;
using Debug=UnityEngine.Debug;

/// <summary>
/// Holds the connection state and per-pass timers shared between the Unity main thread, which calls
/// UnityUpdate and the public handlers, and the worker thread running InternalUpdate.
/// </summary>
public class NetworkClientThread
{
    /// <summary>
    /// 1048576 bytes is 1 MiB.
    /// </summary>
    public const int MESSAGE_BUFFER_SIZE = 1048576; 
    public const int TOKEN_BUFFER_SIZE = 1024;
    /// <summary>
    /// 2 MiB, applied to the NetPeerConfiguration in Connect before the client starts.
    /// </summary>
    public const int RECEIVE_BUFFER_SIZE = 2097152;

    /// <summary>
    /// Seconds between scans for missing segments, also added to the frustrum's
    /// time-since-last-segment on every scan.
    /// </summary>
    public const float SEGMENT_RECEIVED_CHECK_INTERVAL = 5.0f;
    /// <summary>
    /// Minimum seconds between entity-target sends in UpdateTargetEntity.
    /// </summary>
    public const float TARGET_ENTITY_COOLDOWN = 0.5f;
    /// <summary>
    /// Seconds between inventory backups; UnityUpdate counts this down and SendOutgoingPackets
    /// sends and resets it once it reaches zero.
    /// </summary>
    public const float INVENTORY_BACKUP_INTERVAL = 60.0f;

    /// <summary>
    /// Static, so it keeps the exception that ended InternalUpdate after this instance has been
    /// dropped from NetworkManager.
    /// </summary>
    public static Exception ThreadCrashException = null;
    public Thread mThread = null;
    /// <summary>
    /// Lets KickThread, CleanUp and KillWithFire wake the loop out of its 100 ms wait instead of
    /// waiting for it to time out.
    /// </summary>
    AutoResetEvent ewh = null;
    /// <summary>
    /// Checked once per loop pass, so setting it ends the thread only after the current pass and
    /// wait finish.
    /// </summary>
    bool mbQuit = false;
    public eNetworkConnectionState mConnectionState = eNetworkConnectionState.NotConnected;
    public eNetworkConnectionSteamState mSteamState = eNetworkConnectionSteamState.NotConnected;
    public Stopwatch mStopwatch = new Stopwatch();

    public IPAddress serverIP = null;
    public ushort serverPort = 0;
    public IPEndPoint serverEndPoint = null;
    public string mServerName = string.Empty;
    public bool mbServerSecure = false;

    /// <summary>
    /// Seconds between player position updates; SetPlaying and UpdatePosition reload
    /// mrPositionUpdateTimer from this.
    /// </summary>
    public float mrUpdateInterval = 0.1f;
    /// <summary>
    /// Countdown in seconds to the next missing-segment scan, kept between passes by
    /// UpdateSegmentReceivedCheck.
    /// </summary>
    public float mrSegmentCheckInterval = 0.0f;
    float mrPositionUpdateTimer = 0.0f;
    private float mrTargetEntityTimer = 0.0f;
    private float mrInventoryBackupTimer = 0.0f;

    public bool mbForceInventoryUpdate = false;

    public NetworkClientIO io = null;
    public Player mPlayer = null;
    public Player mUpdatePlayer = null;

    /// <summary>
    /// The last entity reported to the server, so the same selection isn't reported again as a new
    /// target.
    /// </summary>
    private SegmentEntity mPreviousTargetEntity = null;

    public Dictionary<int, Player> mOtherPlayers;
    /// <summary>
    /// These queues are filled by other threads and drained on the network thread, each into the
    /// matching io send list.
    /// </summary>
    public ConcurrentQueue<NetworkBuildOrder> mBuildOrders;
    public ConcurrentQueue<NetworkInterfaceCommand> mInterfaceCommands;
    public ConcurrentQueue<DroppedItemData> mDroppedItemCommands;
    public ConcurrentQueue<int> mCustomDesignRequests;
    public ConcurrentQueue<ChatLine> mChatEntries;

    /// <summary>
    /// Build orders for segments not yet present in the frustrum, only touched on the network
    /// thread by HandleShift and HandleOtherWork.
    /// </summary>
    public List<NetworkBuildOrder> mPendingBuildOrders;
    public bool mbRequestResearchState;

    /// <summary>
    /// Seconds taken by the previous loop pass, measured with mStopwatch; every timer on this
    /// thread counts down by it.
    /// </summary>
    public float mDeltaTime;
    public NetClient mClient = null;

    public bool mbServerTimeSynched = false;
    /// <summary>
    /// Advanced on the main thread by Time.deltaTime once mbServerTimeSynched is set.
    /// </summary>
    public double mServerTime = 0.0;

    public bool mbSendLoadingComplete = false;
    public bool mbSendSelectionChange = false;

    /// <summary>
    /// Set by SetPlaying; CloseClient only sends a final inventory backup when this is true.
    /// </summary>
    public bool mbHavePlayed;

    /// <summary>
    /// The collections are created here rather than in Start, so any thread can enqueue into them
    /// before the worker thread exists.
    /// </summary>
    public NetworkClientThread()
    {
        // initialise these safely here for all threads ...
        mOtherPlayers = new Dictionary<int, Player>();
        mBuildOrders = new ConcurrentQueue<NetworkBuildOrder>();
        mInterfaceCommands = new ConcurrentQueue<NetworkInterfaceCommand>();
        mDroppedItemCommands = new ConcurrentQueue<DroppedItemData>();
        mCustomDesignRequests = new ConcurrentQueue<int>();
        mChatEntries = new ConcurrentQueue<ChatLine>();
        mPendingBuildOrders = new List<NetworkBuildOrder>();
    }

    // ###################################################################
    // PUBLIC THREAD INTEFACE ############################################
    // ###################################################################
    public void Start()
    {
        // The event starts unsignalled, so the first wait in the loop runs for its full timeout
        // unless KickThread fires.
        ewh = new AutoResetEvent(false);
        mbQuit = false;
        // The game stays paused from here until SetPlaying runs after the world data arrives.
        GameManager.mbPaused = true;
        mThread = new Thread(InternalUpdate);
        mThread.Start();
    }
    /// <summary>
    /// Called from the Unity main thread each frame, so these timers run on frame time, not on the
    /// network thread's mDeltaTime.
    /// </summary>
    public void UnityUpdate()
    {
        if(mbServerTimeSynched)
        {
            mServerTime += Time.deltaTime;
        }

        // May go below zero; SendOutgoingPackets treats any value <= 0 as due and resets it to
        // INVENTORY_BACKUP_INTERVAL.
        mrInventoryBackupTimer -= Time.deltaTime;
    }

    //this is not called as a thread handler.
    public void CleanUpInternal()
    {
        // Only flags the loop to stop and drops the reference; it neither wakes nor waits for the
        // thread.
        mbQuit = true;
        mThread = null;
    }
    /// <summary>
    /// Signals the loop to stop, wakes it from its wait, then waits up to 2000 ms for it to finish
    /// and aborts it if it has not.
    /// </summary>
    public void CleanUp()
    {
        mbQuit = true;
        // Returns when Start never ran or the thread was already released.
        if (ewh == null || mThread == null)
            return;

        ewh.Set();
        try
        {
            if (!mThread.Join(2000))
            {
                mThread.Abort();
                Debug.Log("Failed to close network client thread, aborting");
            }
        }
        catch (ThreadStateException)
        {
            //thread[s] not running.
        }
        mThread = null;
    }
    // ###################################################################
    // ###################################################################
    // ###################################################################
    // LOOP & INTERNAL CONNECTIVITY BETWEEN INCLUDE CLASSES ##############
    // REFERS TO NetworkClientIO ########################################
    // ###################################################################
    private bool InitClient()
    {
        io = new NetworkClientIO(this);

        mrSegmentCheckInterval = SEGMENT_RECEIVED_CHECK_INTERVAL;
        mbHavePlayed = false;

        if (!string.IsNullOrEmpty(NetworkManager.instance.mServerCommand)) // server to connect to manually typed
        {
            IPAddress addr;
            ushort port;
            // On a command that doesn't parse, the main menu is told the connect failed and its
            // button is shown again, and io is dropped before the thread exits.
            if (!NetworkManager.instance.ParseServerCommand(out addr, out port))
            {
                if (GameState.State == GameStateEnum.MainMenu)
                {
                    MainMenuCamScript.mbNetworkConnectFailed = true;
                    NetworkManager.ConnectionShowButton = true;
                }
                io = null;
                return false;
            }
            // Cleared before connecting, so a later thread start doesn't reuse the same command.
            NetworkManager.instance.mServerCommand = string.Empty;
            LocateServer(addr, port);
            return true;
        }

        Debug.Log("[Network] No connection method found, client thread started in unconnected state");
        return false;
    }

    public void CancelConnection(string message)
    {
        if (mClient != null)
            mClient.Shutdown(message);
    }
    /// <summary>
    /// Runs on the network thread after the loop ends or after an exception, and releases
    /// everything the session held.
    /// </summary>
    private void CloseClient()
    {
        if (mbHavePlayed)
        {
            // update on exit ...
            io.SendInventoryBackup();
        }

        // The pause sits between the final backup send and Shutdown, so that send gets 150 ms
        // before the connection is closed.
        Thread.Sleep(150);

        // Other clients are sent this reason when this one leaves; HandlePlayerLeft shows "Bye" as
        // a normal leave message, not as a disconnect.
        mClient.Shutdown("Bye");

        NetworkManager.instance.ClearRichPresenceInformation();

        // cleanup players if world doesn't ...
        foreach (Player _p in mOtherPlayers.Values)
        {
            // Only players that have a scene object are queued, so GameManager can remove them on
            // the main thread.
            if (_p.mbHasGameObject)
                GameManager.instance.mPlayerDropQueue.Enqueue(_p);
        }
        if (mPendingBuildOrders.Count > 0)
        {
            Debug.Log("[Network] " + mPendingBuildOrders.Count + " pending build orders remaining on close");
            mPendingBuildOrders.Clear();
        }

        // Drops NetworkManager's reference and running flag, so a new client thread can be created
        // afterwards.
        NetworkManager.instance.mClientThread = null;
        NetworkManager.mbClientRunning = false;
        mOtherPlayers.Clear();

        Debug.Log("[Network] Client closed");
    }
    // ###################################################################
    // ###################################################################
    // ###################################################################
    public void KickThread()
    {
        // nothing to do - except trigger an io loop ...
        ewh.Set();
    }


    /// <summary>
    /// Stores the endpoint, sets the status text to Connecting, and opens the connection at once
    /// through Connect.
    /// </summary>
    public void LocateServer(IPAddress serverIP, ushort serverPort)
    {
        mConnectionState = eNetworkConnectionState.Connecting;
        mSteamState = eNetworkConnectionSteamState.PendingAuthentication;
        this.serverIP = serverIP;
        this.serverPort = serverPort;
        serverEndPoint = new IPEndPoint(serverIP, serverPort);
        NetworkManager.ConnectionStatusMessage = "Connecting";
        NetworkManager.ConnectionInfoMessage = string.Format("Connecting to server at {0}:{1}", serverIP.ToString(), serverPort);
        Debug.Log(NetworkManager.ConnectionInfoMessage);
        Connect();
    }

    /// <summary>
    /// Requires serverEndPoint and io to be set, so it is reached through LocateServer after
    /// InitClient has built io.
    /// </summary>
    public void Connect()
    {
        NetPeerConfiguration peerConfig = new NetPeerConfiguration("fortresscraftevolved");
        peerConfig.ReceiveBufferSize = RECEIVE_BUFFER_SIZE;
        WorldLoadState.NotifyConnectingToServer();
        mClient = new NetClient(peerConfig);
        mClient.Start();
        // The hail message goes to the server with the connect request; the outcome comes back as
        // incoming packets that io reads.
        mClient.Connect(serverEndPoint, io.GetHailMessage());
        NetworkManager.mbClientRunning = true;
    }
    /// <summary>
    /// Returns at once if already disconnected or closing, so a repeated call changes nothing;
    /// otherwise it sets mbQuit and the loop's exit runs CloseClient.
    /// </summary>
    public void Disconnect()
    {
        if (mConnectionState == eNetworkConnectionState.NotConnected || mConnectionState == eNetworkConnectionState.Closing)
            return;
        NetworkManager.mbClientRunning = false;

        mConnectionState = eNetworkConnectionState.Closing;
        NetworkManager.ConnectionStatusMessage = "Disconnected";
        NetworkManager.ConnectionInfoMessage = "No longer connected";
        Debug.Log(NetworkManager.ConnectionInfoMessage);

        mbQuit = true;
        NetworkManager.instance.mClientThread = null;
    }


    /// <summary>
    /// Builds the local player objects and acknowledges the handshake; it must run before
    /// InitPlayer, which uses mPlayer.
    /// </summary>
    public void HandleSuccessfulConnection()
    {
        mPlayer = new Player();
        mUpdatePlayer = new Player();
        mPlayer.mbIsLocalPlayer = true;
        mPlayer.mUserID = PersistentSettings.UserID;
        mPlayer.mUserName = PersistentSettings.UserName;
        // delay the missing segment check so the main thread can catch up before loading the map...
        mrSegmentCheckInterval = 0.01f * 5000;
        io.SendHandshakeAck();
    }
    /// <summary>
    /// A zero in any position coordinate is only logged; setup still goes on with those values.
    /// </summary>
    public void InitPlayer(int frustrumsize, long originX, long originY, long originZ, long posX, long posY, long posZ)
    {
        if (posX == 0 || posY == 0 || posZ == 0)
        {
            Debug.LogError("[Network] Server sent us broken save data");
        }

        // Only a client may build a local player from server data, so a process that is also the
        // server stops here.
        if (WorldScript.mbIsServer)
            throw new AssertException("[Network] WorldScript.mbIsServer is true on a client connect?!?!?");
        
        mPlayer.Initialise();
        mPlayer.mInventory = new PlayerInventory(mPlayer);
        WorldScript.mLocalPlayer = mPlayer;
        // The frustrum comes from NetworkManager at the server-given origin and size, and is
        // linked back to the player.
        mPlayer.mFrustrum = NetworkManager.instance.RequestClientFrustrum(frustrumsize, originX, originY, originZ);
        mPlayer.mFrustrum.mPlayer = mPlayer;

        mPlayer.mnWorldX = posX;
        mPlayer.mnWorldY = posY;
        mPlayer.mnWorldZ = posZ;

        // Starts the backup countdown at the full 60 seconds once the player exists.
        mrInventoryBackupTimer = INVENTORY_BACKUP_INTERVAL;
    }
    /// <summary>
    /// Unknown IDs are ignored; a known player is removed, announced in chat as leaving or
    /// disconnecting by reason, and queued for scene removal when it has a game object.
    /// </summary>
    public void HandlePlayerLeft(int leavingPlayerID, string reason)
    {
        Player _p;
        if (mOtherPlayers.TryGetValue(leavingPlayerID, out _p))
        {
            mOtherPlayers.Remove(leavingPlayerID);
            Debug.Log("Player " + _p.mUserName + " left. Reason: " + reason);
            // A null reason is shown as a disconnect.
            if (reason != null && reason.Equals("Bye"))
                ChatPanelScript.AddLeaveMessage(_p);
            else
                ChatPanelScript.AddDisconnectMessage(_p, reason);

            if (_p.mbHasGameObject)
                GameManager.instance.mPlayerDropQueue.Enqueue(_p);
        }
    }

    /// <summary>
    /// Resets both connection states to NotConnected, unlocks the server browser input, and ends
    /// the thread with the same mbQuit path Disconnect uses.
    /// </summary>
    public void HandlePingFailed()
    {
        mConnectionState = eNetworkConnectionState.NotConnected;
        mSteamState = eNetworkConnectionSteamState.NotConnected;
        NetworkManager.ConnectionStatusMessage = "Not Connected";
        NetworkManager.ConnectionInfoMessage = "Could not reach server";
        NetworkManager.ConnectionShowButton = true;
        Debug.Log(NetworkManager.ConnectionInfoMessage);
        ServerBrowserPanelScript.mbInputLocked = false;

        mbQuit = true;
        NetworkManager.instance.mClientThread = null;
    }

    /// <summary>
    /// Moves the frustrum to the server's new origin and drops pending build orders that fall
    /// outside it.
    /// </summary>
    public void HandleShift(long targetX, long targetY, long targetZ)
    {
        Debug.Log("[Network] Handling frustrum shift from server");
        mPlayer.mFrustrum.ClientShift(targetX, targetY, targetZ);

        if (mPendingBuildOrders.Count > 0)
        {
            int purged = 0;
            for (int a = 0; a < mPendingBuildOrders.Count; a++)
            {
                NetworkBuildOrder bOrder = mPendingBuildOrders[a];
                if (!mPlayer.mFrustrum.ContainsNetworkOrder(bOrder))
                {
                    // Stepping a back after RemoveAt keeps the item that slid into slot a from
                    // being skipped.
                    mPendingBuildOrders.RemoveAt(a);
                    a--;
                    purged++;
                }
            }
            Debug.Log("[Network] purged " + purged + " pending build orders after shift");
        }
    }

    // ###################################################################
    // ###################################################################
    // ###################################################################
    // INTERNAL THREAD WORKING LOOP ######################################
    // HANDLES NETWORK PACKETS LOCALLY - ALL NetWorkClientIO references ##
    // DIE HERE ##########################################################
    // ###################################################################
    private bool ConnectedNetworkUpdate()
    {
        bool _bStallSleep = io.ReadIncomingPackets();

        _bStallSleep = SendOutgoingPackets() || _bStallSleep;
        if (!_bStallSleep)
            _bStallSleep = HandleOtherWork();

        return _bStallSleep;
    }

    /// <summary>
    /// Before Playing, it sends the single request that matches the current WorldLoadState; once
    /// Playing, it drives all the periodic sends. It always flushes and returns false.
    /// </summary>
    private bool SendOutgoingPackets()
    {

        if (WorldLoadState.State != WorldLoadStateEnum.Playing)
        {
            // The state moves on before the message goes out, so the next pass doesn't send
            // loading-finished again.
            if (WorldLoadState.State == WorldLoadStateEnum.SendLoadingFinished)
            {
                mConnectionState = eNetworkConnectionState.WaitingOnWorldData;
                WorldLoadState.NotifySentLoadingFinished();
                io.SendLoadingFinished();
            }

            if (WorldLoadState.State == WorldLoadStateEnum.RequestWorldView)
            {
                io.SendRequestInitialWorldData();
            }

            if (WorldLoadState.State == WorldLoadStateEnum.RequestInitialPlayerData)
            {
                io.SendRequestInitialPlayerData();
            }

            if (WorldLoadState.State == WorldLoadStateEnum.RequestInitialResearchData)
            {
                io.SendRequestInitialResearchData();
            }
        }

        // Segment checks also run during WaitingOnWorldData, so missing segments are requested
        // while the world is still loading.
        if (mConnectionState == eNetworkConnectionState.WaitingOnWorldData || mConnectionState == eNetworkConnectionState.Playing)
        {
            UpdateSegmentReceivedCheck();
        }

        if(mConnectionState == eNetworkConnectionState.Playing)
        {
            UpdatePosition();
            UpdateCustomDesignRequests();
            UpdateBuildOrders();
            UpdateInterfaceCommands();
            UpdateItemDropCommands();
            UpdateHotBarConfig();
            UpdateChat();
            UpdateTargetEntity();
            
            if (mrInventoryBackupTimer <= 0.0f)
            {
                io.SendInventoryBackup();
                mrInventoryBackupTimer = INVENTORY_BACKUP_INTERVAL;
            }

            if (mbSendSelectionChange)
            {
                io.SendSelectionChange();
                mbSendSelectionChange = false;
            }
            if (mbRequestResearchState)
            {
                io.SendRequestFullResearchState();
                mbRequestResearchState = false;
            }
        }

        // One flush per pass sends everything that the Update calls above queued.
        mClient.FlushSendQueue();
        return false;
    }

    /// <summary>
    /// Example: with mDeltaTime near 0.1, the 5-second interval takes about 50 passes to expire.
    /// </summary>
    private void UpdateSegmentReceivedCheck()
    {
        mrSegmentCheckInterval -= mDeltaTime;
        if (mrSegmentCheckInterval <= 0.0f)
        {
            UpdateSegmentReceived();
            mrSegmentCheckInterval = NetworkClientThread.SEGMENT_RECEIVED_CHECK_INTERVAL;
        }
    }


    /// <summary>
    /// Scans every cell of the frustrum's cube and asks the server again for each segment that is
    /// still null and whose unreceived timer says a retry is due.
    /// </summary>
    private void UpdateSegmentReceived()
    {
        //Double Check not populated segments and request them from the server.
        if (mPlayer == null || mPlayer.mFrustrum == null)
            return;

        // Counts the full check interval as passed, whether or not a segment came in.
        mPlayer.mFrustrum.mTimeSinceLastSegmentReceived += NetworkClientThread.SEGMENT_RECEIVED_CHECK_INTERVAL;

        // A load dimension of 10 means 1000 cells are checked on each scan.
        int _loadDim = mPlayer.mFrustrum.mnLoadDim;
        for (int x = 0; x < _loadDim; x++)
        {
            for (int y = 0; y < _loadDim; y++)
            {
                for (int z = 0; z < _loadDim; z++)
                {
                    Segment _buildingSegment = mPlayer.mFrustrum.GetSegmentLocalNoChecking(x, y, z);
                    if (_buildingSegment == null && mPlayer.mFrustrum.UpdateUnreceivedTimer(x, y, z))
                    {
                        // Segments are 16 blocks wide, so cell x = 2 maps to world X =
                        // mArrayOffsetX + 32.
                        long _i = mPlayer.mFrustrum.mArrayOffsetX + (x * 16);
                        long _j = mPlayer.mFrustrum.mArrayOffsetY + (y * 16);
                        long _k = mPlayer.mFrustrum.mArrayOffsetZ + (z * 16);
                        io.SendSegmentRequest(_i, _j, _k);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sends a player update whenever the countdown reaches zero and reloads it, so with
    /// mrUpdateInterval 0.1 an update goes out about every 0.1 s.
    /// </summary>
    private void UpdatePosition()
    {
        mrPositionUpdateTimer -= mDeltaTime;
        if (mrPositionUpdateTimer <= 0)
        {
            io.SendPlayerUpdate();
            mrPositionUpdateTimer = mrUpdateInterval;
        }
    }

    /// <summary>
    /// Moves every queued ID into io's list and sends them as one batch; the Count check skips the
    /// work when nothing was queued.
    /// </summary>
    private void UpdateCustomDesignRequests()
    {
        if (mCustomDesignRequests.Count > 0)
        {
            int requestId;
            while (mCustomDesignRequests.TryDequeue(out requestId))
            {
                io.customRequestSendList.Add(requestId);
            }
            if (io.customRequestSendList.Count > 0)
            {
                io.SendCustomRequests();
            }
        }
    }

    /// <summary>
    /// Drains the build queue into io's list in one batch; queued order is kept because TryDequeue
    /// returns items first in, first out.
    /// </summary>
    private void UpdateBuildOrders()
    {
        if (mBuildOrders.Count > 0)
        {
            NetworkBuildOrder newBuildCommand;
            while (mBuildOrders.TryDequeue(out newBuildCommand))
            {
                io.buildCommandSendList.Add(newBuildCommand);
            }
            if (io.buildCommandSendList.Count > 0)
            {
                io.SendBuildOrders();
            }
        }
    }

    /// <summary>
    /// Drains queued interface commands into io's list and sends them together in one call.
    /// </summary>
    private void UpdateInterfaceCommands()
    {
        if (mInterfaceCommands.Count > 0)
        {
            NetworkInterfaceCommand command;
            while (mInterfaceCommands.TryDequeue(out command))
            {
                io.interfaceCommandSendList.Add(command);
            }
            if (io.interfaceCommandSendList.Count > 0)
            {
                io.SendInterfaceCommands();
            }
        }
    }

    /// <summary>
    /// Drains queued dropped-item commands into io's list and sends them together in one call.
    /// </summary>
    private void UpdateItemDropCommands()
    {
        if (mDroppedItemCommands.Count > 0)
        {
            DroppedItemData command;
            while (mDroppedItemCommands.TryDequeue(out command))
            {
                io.droppedItemCommandList.Add(command);
            }
            if (io.droppedItemCommandList.Count > 0)
            {
                io.SendDroppedItemCommands();
            }
        }
    }

    /// <summary>
    /// Only one hotbar assignment goes out per pass; when both managers are dirty, the survival one
    /// waits until the next pass.
    /// </summary>
    private void UpdateHotBarConfig()
    {
        if (HotBarManager.mbInited && HotBarManager.mbNetworkConfigDirty)
        {
            io.SendHotBarAssignment();
            HotBarManager.mbNetworkConfigDirty = false;
        }
        else if (SurvivalHotBarManager.mbInited && SurvivalHotBarManager.mbNetworkConfigDirty)
        {
            io.SendHotBarAssignment();
            SurvivalHotBarManager.mbNetworkConfigDirty = false;
        }
    }

    /// <summary>
    /// Drains queued chat lines into io's list and sends them in one call.
    /// </summary>
    private void UpdateChat()
    {
        if (mChatEntries.Count > 0)
        {
            ChatLine command;
            while (mChatEntries.TryDequeue(out command))
            {
                io.chatSendList.Add(command);
            }
            if (io.chatSendList.Count > 0)
            {
                io.SendChatEntry();
            }
        }
    }

    /// <summary>
    /// Reports the entity under the cursor to the server, at most once per cooldown; with no new
    /// target it falls back to an entity in the selected face segment.
    /// </summary>
    private void UpdateTargetEntity()
    {
        mrTargetEntityTimer -= mDeltaTime;
        if (mrTargetEntityTimer > 0.0f)
            return;

        SegmentEntity _tgtEnt = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;

        // server doesn't need to know about this entity...
        if (_tgtEnt != null && !_tgtEnt.ShouldNetworkUpdate())
            _tgtEnt = null;

        if (_tgtEnt != null && _tgtEnt == this.mPreviousTargetEntity)
        {
            // no changes to the target entity ...
            // keep updating it until it expires however.
            // storage hopper does not send an update
            // like normal ents because contents always
            // change.
            if (_tgtEnt.mType != eSegmentEntity.StorageHopper)
            {
                // While the same entity stays selected, it is sent again only once its request
                // timer passes one second.
                if (_tgtEnt.mrNetworkRequestTimer > 1.0f)
                {
                    io.SendEntityTarget(_tgtEnt);
                }
            }
        }

        // new target entity - send update ...
        if (_tgtEnt != this.mPreviousTargetEntity && _tgtEnt != null)
        {
            io.SendEntityTarget(_tgtEnt);
            mPreviousTargetEntity = _tgtEnt;
            mrTargetEntityTimer = TARGET_ENTITY_COOLDOWN;
        }

        // Try to reacquire target reference ...
        if (_tgtEnt == null || _tgtEnt == this.mPreviousTargetEntity)
        {
            // game stopped
            if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment == null)
                return;

            // The fallback search only runs with a face segment that has entity lists.
            Segment _seg = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFaceSegment;
            if (_seg == null)
                return;

            if (_seg.mEntities == null)
                return;
            if (_seg.mEntities.Length == 0)
                return;

            // _h walks at most 100 entity slots and _i counts entries, capping the search at 4096;
            // setting _i to 99999 makes the outer loop end after an inner break.
            int _h = 0;
            for (int _i = 0; _i < 4096; _i++)
            {
                if (_h >= 100)
                {
                    // no entity found... skip
                    _i = 99999;
                    break;
                }
                
                if (_seg.mEntities[_h] == null)
                {
                    _h++;
                    continue;
                }

                if (_seg.mEntities[_h].Count == 0)
                {
                    _h++;
                    continue;
                }

                int entryCount = _seg.mEntities[_h].Count;
                for (int _j = 0; _j < entryCount; _j++)
                {
                    _i++;
                    if (_seg.mEntities[_h][_j] == null)
                        continue;

                    // Entities synced within the last 10 seconds are skipped, so only stale ones
                    // are sent.
                    if (_seg.mEntities[_h][_j].mrNetworkSyncTimer < 10.0f)
                        continue;

                    // since this is in the selected segment send an entity update
                    // overrides cooldown since might have jumped from another entity
                    // with the cursor.
                    io.SendEntityTarget(_seg.mEntities[_h][_j]);
                    _i = 99999; // force bail
                    break;
                }
                _h++;
            }

            // The cooldown restarts after any fallback search, whether or not something was sent.
            mrTargetEntityTimer = TARGET_ENTITY_COOLDOWN;
        }
    }

    /// <summary>
    /// Applies pending build orders whose segment is now in the frustrum; it returns true while any
    /// orders remain, so the loop yields instead of waiting 100 ms.
    /// </summary>
    private bool HandleOtherWork()
    {
        if (mPendingBuildOrders.Count > 0)
        {
            // Normally when we build a block its done in response to an update within an existing segment, but
            // since we're a client we might have receivced an update for a segment we havent received yet.
            // Here we check if we've received a segment we previously haven't ...
            long lastX = 0;
            long lastY = 0;
            long lastZ = 0;
            Segment lastSegment = null;
            int processed = 0;

            for (int a = 0; a < mPendingBuildOrders.Count; a++)
            {
                NetworkBuildOrder bOrder = mPendingBuildOrders[a];
                // Rounding down to a multiple of 16 gives the segment origin, so 37 becomes 32 and
                // -1 becomes -16; the segment is looked up again only when that origin changes
                // between orders.
                long sX = (bOrder.mnX >> 4) << 4;
                long sY = (bOrder.mnY >> 4) << 4;
                long sZ = (bOrder.mnZ >> 4) << 4;
                if (sX != lastX || sY != lastY || sZ != lastZ)
                {
                    lastX = sX;
                    lastY = sY;
                    lastZ = sZ;
                    lastSegment = mPlayer.mFrustrum.GetSegment(bOrder.mnX, bOrder.mnY, bOrder.mnZ);
                    // A missing segment keeps lastSegment null, so later orders for that same
                    // segment are also skipped on this pass.
                    if (lastSegment == null) // wait ...
                        continue;
                }

                if (lastSegment != null)
                {
                    WorldScript.instance.BuildNetwork(lastSegment, bOrder);
                    // Stepping a back after RemoveAt keeps the next order from being skipped.
                    mPendingBuildOrders.RemoveAt(a);
                    a--;
                    processed++;
                }
            }
            if (processed > 0)
            {
                Debug.Log("[Network] processed " + processed + " pending orders");
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Has no work while unconnected, so the loop just waits on the event each pass.
    /// </summary>
    private bool UnconnectedNetworkUpdate()
    {
        return false;
    }

    /// <summary>
    /// Called when the client enters play: it unpauses the game, starts position updates after one
    /// interval, and in survival marks the research state to be requested on the next send pass.
    /// </summary>
    public void SetPlaying()
    {
        mrPositionUpdateTimer = mrUpdateInterval;
        mConnectionState = eNetworkConnectionState.Playing;
        GameManager.mbPaused = false;

        mbHavePlayed = true;

        // request research state ...
        if (WorldScript.instance.mWorldData.meGameMode == eGameMode.eSurvival)
            mbRequestResearchState = true;

        NetworkManager.ConnectionStatusMessage = string.Empty;
    }

    /// <summary>
    /// The worker thread's body: setup, the work loop, then CloseClient; an abort skips
    /// CloseClient, while any other exception is logged, kept in ThreadCrashException and shown as
    /// the disconnect reason before CloseClient runs.
    /// </summary>
    private void InternalUpdate()
    {
        try
        {
            //Setup
            Debug.Log("[Network] client thread started");
            if (!InitClient())
            {
                Debug.Log("[Network] Network client failed init, closing");
                NetworkManager.instance.mClientThread = null;
                return;
            }

            //Work
            while (!mbQuit)
            {
                mStopwatch.Reset();
                mStopwatch.Start();

                bool _bStallSleep = false;
                // UnconnectedNetworkUpdate only runs while the state is NotConnected, which is how
                // HandlePingFailed leaves it.
                if (mConnectionState != eNetworkConnectionState.NotConnected)
                {
                    _bStallSleep = ConnectedNetworkUpdate();
                }
                else
                {
                    _bStallSleep = UnconnectedNetworkUpdate();
                }

                if (!_bStallSleep)
                {
                    // The wait ends after 100 ms or as soon as the event is signalled.
                    ewh.WaitOne(100);
                }
                else
                    Thread.Sleep(0);

                mStopwatch.Stop();
                // The elapsed time includes the wait, so a full 100 ms wait gives an mDeltaTime of
                // 0.1.
                mDeltaTime = (float)mStopwatch.Elapsed.TotalMilliseconds / 1000f;
            }

            //Shutdown
            CloseClient();
            Debug.Log("[Network] client thread terminated");
        }
        catch (ThreadAbortException)
        {
            //controlled thread quit
            Debug.Log("[Network] client thread killed with FIRE.");
        }
        catch (Exception e)
        {
            Debug.LogError("Exception in Network client thread");
            Debug.LogException(e);
            ThreadCrashException = e;
            NetworkManager.ConnectionStatusMessage = "Disconnected";
            NetworkManager.ConnectionInfoMessage = "Exception in network thread: " + e.Message;
            CloseClient();
        }
    }

    /// <summary>
    /// Stops the thread without waiting: it signals the loop and aborts the thread at once, and
    /// InternalUpdate catches the abort and skips CloseClient.
    /// </summary>
    internal void KillWithFire()
    {
        mbQuit = true;
        if (ewh != null)
            ewh.Set();

        //this one has an overhead make sure you're on another thread when you do this.
        if (mThread != null)
            mThread.Abort();

        mThread = null;
    }
}
/// <summary>
/// Pairs an ID with a slot and a load-order type.
/// </summary>
public class NetworkCustomSlotAssignment
{
    public int mId;
    public int mSlot;
    public eCustomObjectLoadOrderType mType;
}
/// <summary>
/// An Exception subclass with the three standard constructors, each passing its arguments to the
/// base class.
/// </summary>
public class NetworkException : Exception
{
    public NetworkException()
        : base()
    {

    }
    public NetworkException(string message)
        : base(message)
    {

    }
    public NetworkException(string message, Exception inner)
        : base(message, inner)
    {

    }
}
