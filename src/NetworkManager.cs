/*
 * Holds the single networking coordinator that starts, stops and feeds either a server thread or a
 * client thread, and turns game events into entries on those threads' queues. InitInstance creates
 * the shared instance. ProcessCommandLine stores a connect target, which ResolveHostAddress later
 * splits into host and port and resolves to an IPv4 address. Most queueing methods check which
 * thread exists and do nothing when the one they need is null, so callers can use them in any
 * mode. Custom object designs are tracked per connection by a set of handled ids and a send queue,
 * which are filled from segment scans, finished loads and new workshop designs. UnityUpdate pumps
 * both threads each frame and then drains segments waiting for clean-up.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

public class NetworkManager
{
    #region Statics

    public const string STEAM_PRODUCT = "fortresscraftevolved";
    public const string STEAM_GAME_DESCRIPTION = "FortressCraft Evolved Server";
    public const string STEAM_FOLDER_NAME = "FortressCraft";
    public const string STEAM_GAME_NAME = "FortressCraft Evolved";
    /// <summary>
    /// ProcessCommandLine matches this token case-insensitively, and it is also the prefix of the
    /// rich-presence connect string, so both use the same token format.
    /// </summary>
    public const string STEAM_CONNECT_COMMAND = "+connect";

    public const int CONTROL_CHANNEL = 0;
    public const int WORLD_DATA_CHANNEL = 1;
    public const int UPDATE_CHANNEL = 2;

    public const ulong AppID = 0;
    /// <summary>
    /// Half-width, in 16-block segments, of the cube of segments sent to each remote player;
    /// RequestNetworkFrustrum uses it everywhere except the tutorial.
    /// </summary>
    public static int NETWORK_FRUSTRUM_SIZE = 8;
    public static bool mbHostingServer = false;
    public static bool mbClientRunning = false;
    public static bool mbConnectedToSteam = false;
    public static bool mbUseWhiteList = false;

    /// <summary>
    /// Reused by UnityUpdate to time each clean-up pass; it is private and touched nowhere else.
    /// </summary>
    private System.Diagnostics.Stopwatch mWatch = new System.Diagnostics.Stopwatch();
   

    /// <summary>
    /// Set by InitInstance. The constructor is protected, so code outside this class and its
    /// subclasses reaches the manager only through this field.
    /// </summary>
    public static NetworkManager instance;

    protected NetworkManager() { }

    /// <summary>
    /// Supplies ids for interface commands that have a target. It starts at 1, so it never hands
    /// out 0, the id SendInterfaceCommand uses for untargeted commands.
    /// </summary>
    public static int NextInterfaceID = 1;

    /// <summary>
    /// Status texts for the connection, overwritten by StartServer, StartClient and every failure
    /// path of ResolveHostAddress.
    /// </summary>
    public static string ConnectionStatusMessage = "Not Connected";
    public static string ConnectionInfoMessage = "Networking not in use.";

    /// <summary>
    /// Creates the instance only on the first call, but re-runs InitSteamHandlers on every call.
    /// </summary>
    public static void InitInstance() 
    {
        if (instance == null)
        {
            instance = new NetworkManager();
        }

        instance.InitSteamHandlers();
        
    }


    #endregion

    #region Member vars

    /// <summary>
    /// At most one of each thread exists at a time: StartServer and StartClient return early while
    /// the field is set, and only CleanUp clears it.
    /// </summary>
    public NetworkClientThread mClientThread;
    public NetworkServerThread mServerThread;

    /// <summary>
    /// Created and loaded by StartServer. Both stay null on a pure client, which DiskUpdate checks
    /// for.
    /// </summary>
    public BanListManager mBanListManager;
    public WhiteListManager mWhiteListManager;

    public static bool ConnectionShowButton = false;
    public ServerBrowserEntry mConnectionTarget;
    /// <summary>
    /// Connect target text, either host or host:port. ProcessCommandLine sets it, and StartClient
    /// and ParseServerCommand read it.
    /// </summary>
    public string mServerCommand;

    /// <summary>
    /// Segments waiting for CleanUp. StartClient creates the queue and UnityUpdate drains it.
    /// </summary>
    public ConcurrentQueue<Segment> mCleanUpQueue;
    public static bool ThreadRunning = false;

    #endregion

    #region Handler callbacks

    public void InitSteamHandlers()
    {
    }

    /// <summary>
    /// Shuts down the server thread first, then the client thread, and nulls each field so a later
    /// StartServer or StartClient can create fresh threads.
    /// </summary>
    public void CleanUp()
    {
        if (mServerThread != null)
        {
            mServerThread.CleanUp();
            mServerThread = null;
        }

        if (mClientThread != null)
        {
            mClientThread.CleanUp();
            mClientThread = null;
        }
    }
    #endregion

    #region command line

    /// <summary>
    /// Finds the first token equal to STEAM_CONNECT_COMMAND, ignoring case, and stores the token
    /// after it as mServerCommand; for arguments ending in "+connect host:port" it stores
    /// "host:port". If the command is the last argument, there is no next token and mServerCommand
    /// keeps its previous value. Null or empty tokens are skipped while searching, but an empty
    /// token right after the command is still taken as the value.
    /// </summary>
    public void ProcessCommandLine()
    {
        int connect_index = -1;

        for (int i = 0; i < BootStrap.CommandLineArgs.Length; i++)
        {
            string token = BootStrap.CommandLineArgs[i];

            if (String.IsNullOrEmpty(token))
            {
                continue;
            }

            if (token.Equals(STEAM_CONNECT_COMMAND, StringComparison.InvariantCultureIgnoreCase))
            {
                connect_index = i + 1;
                break;
            }
        }

        if (connect_index >= 0 && connect_index < BootStrap.CommandLineArgs.Length)
        {
            mServerCommand = BootStrap.CommandLineArgs[connect_index];
        }
    }
    #endregion
    
    #region Rich Presence

    /// <summary>
    /// Publishes a join string and a status line as rich presence, and logs both even when the
    /// platform layer is not initialised.
    /// </summary>
    public void UpdateRichPresenceConnectionInfo(uint serverIP, ushort serverPort, string serverName)
    {
        byte ip0 = (byte)((serverIP & 0xFF000000) >> 24);
        byte ip1 = (byte)((serverIP & 0x00FF0000) >> 16);
        byte ip2 = (byte)((serverIP & 0x0000FF00) >> 8);
        byte ip3 = (byte)((serverIP & 0x000000FF) >> 0);

        // The bytes are printed lowest byte first. For octets a.b.c.d, IpAddressToIP packs a into
        // the lowest byte, so ip3 is a and "{4}.{3}.{2}.{1}" prints a.b.c.d again, followed by ":"
        // and the port.
        string connectString = String.Format("{0} {4}.{3}.{2}.{1}:{5}", STEAM_CONNECT_COMMAND, ip0, ip1, ip2, ip3, serverPort);        

        if (SteamManager.Initialized)
        {
            Steamworks.SteamFriends.SetRichPresence("connect", connectString);
            Steamworks.SteamFriends.SetRichPresence("status", serverName);
        }

        Debug.Log("Setting Rich Presence info.\nConnect: " + connectString + "\nStatus: " + serverName);
    }

    /// <summary>
    /// Sets both rich-presence keys to empty strings, undoing UpdateRichPresenceConnectionInfo; the
    /// log line is written whatever the platform state.
    /// </summary>
    public void ClearRichPresenceInformation()
    {
        if (SteamManager.Initialized)
        {
            Steamworks.SteamFriends.SetRichPresence("connect", String.Empty);
            Steamworks.SteamFriends.SetRichPresence("status", String.Empty);
        }

        Debug.Log("Clearing Rich Presence info.");
    }

    #endregion

    #region Steam Callbacks

    /// <summary>
    /// Logs the message and then the full exception with its stack trace; nothing is rethrown to
    /// the caller.
    /// </summary>
    public void HandleSteamException(Exception e)
    {
        UnityEngine.Debug.LogError("Exception in steam: " + e.Message);
        UnityEngine.Debug.LogException(e);        
    }

    #endregion

    #region NetworkZ

    public void StartServer(bool dedicated, int playerCount)
    {
        Debug.LogWarning("***STARTING SERVER***");

        // The warning above is logged on every call, but a second call while a server thread
        // exists returns here before changing anything.
        if (mServerThread != null)
            return;

        ConnectionStatusMessage = "Starting server";
        ConnectionInfoMessage = String.Empty;

        // Both lists are loaded before the server thread is created, and ThreadRunning is raised
        // before Start is called.
        mBanListManager = new BanListManager();
        mBanListManager.Load();

        mWhiteListManager = new WhiteListManager();
        mWhiteListManager.Load();

        mServerThread = new NetworkServerThread(dedicated, null, playerCount);
        ThreadRunning = true;
        mServerThread.Start();
    }

    /// <summary>
    /// Starts the client thread once. The info text quotes mServerCommand as it is at the moment of
    /// this call.
    /// </summary>
    public void StartClient()
    {
        if (mClientThread != null)
            return;

        ConnectionStatusMessage = "Connecting";
        ConnectionInfoMessage = "Resolving " + mServerCommand;

        mClientThread = new NetworkClientThread();
        // A new queue replaces any earlier one, so segments still waiting in the old queue are
        // dropped.
        mCleanUpQueue = new ConcurrentQueue<Segment>();
        mClientThread.Start();
    }

    /// <summary>
    /// Asks both threads to stop but leaves the fields set, so StartServer and StartClient stay
    /// blocked until CleanUp clears them.
    /// </summary>
    public void Disconnect()
    {
        if (mClientThread != null)
        {
            mClientThread.Disconnect();
        }

        if (mServerThread != null)
        {
            mServerThread.Close();            
        }       
    }

    #endregion

    #region Server commands

    /// <summary>
    /// Resolves mServerCommand; ResolveHostAddress holds the parsing rules and failure messages.
    /// </summary>
    public bool ParseServerCommand(out IPAddress serverIP, out ushort serverPort)
    {
        return ResolveHostAddress(mServerCommand, out serverIP, out serverPort);
    }

    /// <summary>
    /// Splits address at its first colon into host and port, resolves the host by DNS and returns
    /// the first IPv4 result. Without a colon, the default game port is used. Each failure sets
    /// both status texts, nulls serverIP, zeroes serverPort and returns false. On success,
    /// serverPort keeps the parsed or default value.
    /// </summary>
    public static bool ResolveHostAddress(string address, out IPAddress serverIP, out ushort serverPort)
    {
        // The host group may contain no colon or backslash, so it ends at the first colon and the
        // whole rest of the text becomes the port.
        System.Text.RegularExpressions.Regex portParse = new System.Text.RegularExpressions.Regex(@"^([^\\:]+):(.+)$");
        System.Text.RegularExpressions.Match portMatch = portParse.Match(address);

        if (!portMatch.Success)
        {
            // No port specified, use the default
            serverPort = NetworkServerThread.GAME_PORT;
        }
        else
        {
            // Address and Port specified
            try
            {
                // ushort.Parse throws for text that is not a number or is above 65535 (for example
                // 70000); the catch below handles both cases.
                serverPort = ushort.Parse(portMatch.Groups[2].Value);
            }
            catch (Exception)
            {
                ConnectionStatusMessage = "Illegally formed address?";
                ConnectionInfoMessage = "Address [" + address + "] failed to resolve";
                serverIP = null;
                serverPort = 0;
                return false;
            }

            // Split address out 
            address = portMatch.Groups[1].Value;
        }

        IPAddress[] resolvedAddresses;
        
        try
        {
            // Dns.GetHostAddresses accepts both host names and numeric addresses; any exception it
            // throws is reported as a failed lookup.
            resolvedAddresses = Dns.GetHostAddresses(address);
        }
        catch (Exception)
        {
            ConnectionStatusMessage = "DNS lookup failed";
            ConnectionInfoMessage = "Could not resolve address";
            serverIP = null;
            serverPort = 0;
            return false;
        }

        if (resolvedAddresses.Length == 0)
        {
            ConnectionStatusMessage = "Unable to connect";
            ConnectionInfoMessage = "Address \"" + address + "\" is an IPv6 address. Our network library only supports IPv4";
            serverIP = null;
            serverPort = 0;
            return false;
        }
        else
        {
            // Takes the first InterNetwork (IPv4) entry in the order DNS returned them. If there
            // is none, it sets the same messages as the empty-result case.
            for (int i = 0; i < resolvedAddresses.Length; i++)
            {
                if (resolvedAddresses[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    serverIP = resolvedAddresses[i];
                    return true;
                }
            }

            ConnectionStatusMessage = "Unable to connect";
            ConnectionInfoMessage = "Address \"" + address + "\" is an IPv6 address. Our network library only supports IPv4";
            serverIP = null;
            serverPort = 0;
            return false;
        }
    }
    #endregion

    #region Queueing Functions
    /// <summary>
    /// In the tutorial the size is raised to 16 for this request only.
    /// </summary>
    public void RequestNetworkFrustrum(NetworkServerConnection connection)
    {
        int lnFrustrumSize = NETWORK_FRUSTRUM_SIZE;
        if (WorldScript.meGameMode == eGameMode.eTutorial)
            lnFrustrumSize = 16;

        // Origin sits lnFrustrumSize segments of 16 below the player, so the requested cube
        // of size*2+1 segments is centred on the player's segment. With size 8, the origin is 128
        // blocks below and the cube spans 17 segments per axis.
        long playerX = connection.mPlayer.mnWorldX - (lnFrustrumSize * 16);
        long playerY = connection.mPlayer.mnWorldY - (lnFrustrumSize * 16);
        long playerZ = connection.mPlayer.mnWorldZ - (lnFrustrumSize * 16);

        // Snaps each coordinate to a multiple of 16 toward zero: 130 becomes 128, and -130 becomes
        // -128, because C# keeps the sign on the remainder.
        playerX -= playerX % 16;
        playerY -= playerY % 16;
        playerZ -= playerZ % 16;

        // Requests lnFrustrumSize*2+1 segments per axis, then links the frustrum and the player in
        // both directions and flags the frustrum for network data.
        WorldFrustrum frustrum = SegmentManagerThread.instance.RequestWorldFrustrum(lnFrustrumSize*2+1, playerX, playerY, playerZ, true, false);
        connection.mPlayer.mFrustrum = frustrum;
        frustrum.mPlayer = connection.mPlayer;        
        frustrum.mbNeedsNetworkData = true;
    }

    /// <summary>
    /// Builds the frustrum directly rather than through SegmentManagerThread, and links it to no
    /// player.
    /// </summary>
    public WorldFrustrum RequestClientFrustrum(int frustrumsize, long originX, long originY, long originZ)
    {
        WorldFrustrum frustrum = new WorldFrustrum(frustrumsize, 0, originX, originY, originZ, true , true) ;
        return frustrum;
    }

    /// <summary>
    /// Handles a design that has finished loading. It is queued for every connection that is
    /// waiting on world data or playing and has already recorded the design id, as
    /// QueueCustomDesign does before starting a load. Connections in other states, or that never
    /// recorded the id, are skipped.
    /// </summary>
    public void HandleLoadedCustom(CustomObjectDesign design)
    {
        if (mServerThread != null)
        {
            List<NetworkServerConnection> connections = mServerThread.GetConnections();

            for (int i = 0; i < connections.Count; i++)
            {
                NetworkServerConnection connection = connections[i];

                if (connection.mState == eNetworkConnectionState.WaitingOnWorldData || connection.mState == eNetworkConnectionState.Playing)
                {
                    if (connection.mDesignsHandled.Contains(design.mId))
                    {
                        connection.mDesignSendQueue.Enqueue(design);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sends a workshop's new design to every remote player whose frustrum covers the workshop's
    /// segment. Local frustrums, entries that are not WorldFrustrum, and closing connections are
    /// skipped; mDesignsHandled is neither checked nor updated.
    /// </summary>
    public void HandleNewCustom(Workshop workshop, CustomObjectDesign design)
    {
        if (mServerThread != null)
        {
            for (int i = 0; i < workshop.mSegment.maFrustrums.Count; i++)
            {
                WorldFrustrum frustrum = workshop.mSegment.maFrustrums[i] as WorldFrustrum;

                if (frustrum == null || frustrum.mbLocalPlayerFrustrum)
                {
                    continue;
                }

                if (frustrum.mPlayer.mConnection.mState == eNetworkConnectionState.Closing)
                {
                    continue;
                }

                frustrum.mPlayer.mConnection.mDesignSendQueue.Enqueue(design);
            }
        }
    }

    public void QueueCustomDesign(Player player, CustomObjectDesign design)
    {
        // Sends a design to a remote player at most once, because HashSet.Add returns false for an
        // id already recorded. The local-player test comes first, so a local player's connection
        // is never read. An uninitialised design is only queued for loading, and
        // HandleLoadedCustom then queues it for connections holding the id.
        if (!player.mbIsLocalPlayer && player.mConnection.mDesignsHandled.Add(design.mId))
        {
            if (!design.mbInited)
            {
                CustomObjectManager.instance.QueueDesignLoadJob(design, 0, eCustomObjectLoadOrderType.Network);
            }
            else
            {
                player.mConnection.mDesignSendQueue.Enqueue(design);
            }
        }
    }

    /// <summary>
    /// Unlike QueueCustomDesign, this ignores whether the id was already handled, so an inited
    /// design is queued again for a remote player. An uninitialised design has its id recorded and
    /// is queued for loading, which leaves the send to HandleLoadedCustom.
    /// </summary>
    public void QueueCustomDesignResend(Player player, CustomObjectDesign design)
    {
        if (!design.mbInited)
        {
            player.mConnection.mDesignsHandled.Add(design.mId);
            CustomObjectManager.instance.QueueDesignLoadJob(design, 0, eCustomObjectLoadOrderType.Network);
        }
        else
        {
            if (!player.mbIsLocalPlayer && design.mbInited)
            {
                player.mConnection.mDesignSendQueue.Enqueue(design);
            }
        }
    }

    /// <summary>
    /// Queues every custom design used by a segment's cubes for a remote player. Null arguments are
    /// reported on the server console rather than thrown, and empty segments or the local player
    /// return at once.
    /// </summary>
    public void QueueCustomDesignFromSegment(Player player, Segment segment)
    {
        if (player == null)
        {
            ServerConsole.DoServerString("Warning, attempted to QueueCustomDesignFromSegment for a null player!");
            return;
        }
        if (segment == null)
        {
            ServerConsole.DoServerString("Warning, attempted to QueueCustomDesign from a NULL segment for player " + player.mUserName);
            return;
        }

        if (segment.mbIsEmpty || player.mbIsLocalPlayer)
            return;

        HashSet<int> designHandles = player.mConnection.mDesignsHandled;
        // Scans every cube. GetDesignIDFromCube returns -1 when there is no design, and the shared
        // handled set means each design is queued only once per connection, even across repeated
        // cubes and many segments.
        for (int i = 0; i < segment.maCubes.Length; i++)
        {
            ushort cubeType = segment.maCubes[i];
            if (CubeHelper.IsCustom(cubeType))
            {
                int designID = CustomObjectManager.instance.GetDesignIDFromCube(cubeType);
                if (designID != -1 && designHandles.Add(designID))
                {
                    CustomObjectDesign design = CustomObjectManager.instance.GetDesign(designID);
                    player.mConnection.mDesignSendQueue.Enqueue(design);
                }
            }
        }

    }


    /// <summary>
    /// Client side only: puts the design id on the client thread's request queue, and is ignored
    /// when no client thread exists.
    /// </summary>
    public void RequestCustomDesign(CustomObjectDesign design)
    {
        if (mClientThread != null)
        {
            mClientThread.mCustomDesignRequests.Enqueue(design.mId);
        }
    }

    /// <summary>
    /// Server side only: wraps the id, slot and load order type into one assignment entry for the
    /// server thread; the call is dropped when not hosting.
    /// </summary>
    public void HandleCustomSlotAssignment(int id, ushort slotId, eCustomObjectLoadOrderType type)
    {
        if (mServerThread != null)
        {
            NetworkCustomSlotAssignment assignment = new NetworkCustomSlotAssignment();
            assignment.mId = id;
            assignment.mSlot = slotId;
            assignment.mType = type;
            mServerThread.mCustomSlotAssignments.Enqueue(assignment);
        }
    }


    /// <summary>
    /// Server side only; the update is dropped when not hosting.
    /// </summary>
    public void QueueEntityUpdate(SegmentEntity segmentEntity)
    {
        if (mServerThread != null)
        {
            mServerThread.mEntityUpdates.Enqueue(segmentEntity);
        }
    }

    /// <summary>
    /// Turns a segment-local build order into a world-space network order. When both threads exist
    /// the server queue wins, because it is picked second; with neither, nothing happens.
    /// Coordinates add the segment base, so baseX 1024 plus order.x 5 gives mnX 1029.
    /// </summary>
    public void QueueBuildOrder(Segment segment, ref BuildOrder order)
    {
        ConcurrentQueue<NetworkBuildOrder> orderQueue = null;

        if (mClientThread != null)
        {
            orderQueue = mClientThread.mBuildOrders;
        }

        if (mServerThread != null)
        {
            orderQueue = mServerThread.mBuildOrders;
        }

        if (orderQueue == null)
        {
            return;
        }

        NetworkBuildOrder netOrder = new NetworkBuildOrder();

        // Throws AssertException for a command code without a mapping, before anything is queued.
        netOrder.mCommandType = GetBuildCommandType(order.command);
        netOrder.mCubeType = order.type;
        netOrder.mCubeValue = order.val;
        netOrder.mFlags = order.flag;

        netOrder.mnX = segment.baseX + order.x;
        netOrder.mnY = segment.baseY + order.y;
        netOrder.mnZ = segment.baseZ + order.z;

        orderQueue.Enqueue(netOrder);
    }

    public void QueueChatMessage(ChatLine line)
    {
        // Impose a maximum message size on CTS chat
        if (line.mText.Length > 400)
        {
            // Truncation changes the caller's ChatLine object itself, and it happens even when no
            // thread exists. A server queues the line as a chat update and a client as a chat
            // entry; the server is checked first.
            line.mText = line.mText.Substring(0, 400);
        }
        if (mServerThread != null)
        {
            mServerThread.mChatUpdates.Enqueue(line);
        }
        else if (mClientThread != null)
        {
            mClientThread.mChatEntries.Enqueue(line);
        }
        else
        {
            return;
        }
    }

    /// <summary>
    /// Client side only: queues an interface command for the client thread, and logs an error when
    /// there is no client thread or command queue. A target gets a fresh id from NextInterfaceID,
    /// which is also stored on the target, so the target carries the id of its latest command.
    /// Commands without a target use id 0.
    /// </summary>
    public void SendInterfaceCommand(string interfaceName, string command, string payload, ItemBase itemContext, SegmentEntity target, float holdPeriod = 0f )
    {
        NetworkInterfaceCommand nic = new NetworkInterfaceCommand();

        if (nic == null)
        {
            UnityEngine.Debug.LogError("SendInterfaceCommand had null nic!" );
            return;
        }

        if (mClientThread == null)
        {
            UnityEngine.Debug.LogError("SendInterfaceCommand had null mClientThread!");
            return;
        }

        if (mClientThread.mInterfaceCommands == null)
        {
            UnityEngine.Debug.LogError("mClientThread.mInterfaceCommands had null mClientThread.mInterfaceCommands!");
            return;
        }

        if (target != null)
        {
            nic.id = NextInterfaceID++;
            target.mnInterfaceCommandID = nic.id;
        }
        else
        {
            nic.id = 0;
        }

        nic.interfaceName = interfaceName;
        nic.command = command;
        nic.payload = payload;
        nic.itemContext = itemContext;
        nic.target = target;
        nic.holdPeriod = holdPeriod;

        mClientThread.mInterfaceCommands.Enqueue(nic);
    }

    /// <summary>
    /// Maps the raw byte codes 0 to 6 onto NetworkBuildCommand; the order of the cases does not
    /// affect the mapping, and any other code throws.
    /// </summary>
    private NetworkBuildCommand GetBuildCommandType(byte command)
    {
        switch (command)
        {
            case 0: return NetworkBuildCommand.Build;
            case 1: return NetworkBuildCommand.Delete;
            case 3: return NetworkBuildCommand.Replace;
            case 4: return NetworkBuildCommand.Model;
            case 2: return NetworkBuildCommand.Source;
            case 5: return NetworkBuildCommand.Regen;
            case 6: return NetworkBuildCommand.UpdateFlags;
        }
        throw new AssertException("No support for network sending build command type: " + command);
    }
    #endregion

    #region Update Cycles
    /// <summary>
    /// Passes the periodic disk update on to the ban and white lists, which exist only after
    /// StartServer.
    /// </summary>
    public void DiskUpdate()
    {
        if (mBanListManager != null)
        {
            mBanListManager.DiskUpdate();
        }
        if (mWhiteListManager != null)
        {
            mWhiteListManager.DiskUpdate();
        }
    }

    /// <summary>
    /// Pumps the server thread, then the client thread, then drains the clean-up queue in the same
    /// call.
    /// </summary>
    public void UnityUpdate()
    {
        if(mServerThread != null)
        {
            mServerThread.UnityUpdate();
        }

        if (mClientThread != null)
        {
            mClientThread.UnityUpdate();
        }

        if (mCleanUpQueue != null && !mCleanUpQueue.IsEmpty)
        {
            mWatch.Reset();
            mWatch.Start();

            double elapsed;
            int count = 0;

            while (!mCleanUpQueue.IsEmpty)
            {
                Segment s;

                bool bReadOK = mCleanUpQueue.TryDequeue(out s);

                if (bReadOK == true)
                {
                    // A segment still in a low-frequency update goes back on the queue instead of
                    // being cleaned; every other dequeued segment has CleanUp called and is
                    // counted.
                    if (s.mbDoingLowFrequencyUpdate)
                        mCleanUpQueue.Enqueue(s);
                    else
                    {
                        s.CleanUp();
                        count++;
                    }
                }
                else
                {
                    break;
                }
            }

            // The cleaned count is added to a HUD total. The pass time in milliseconds replaces
            // the HUD maximum only when it is higher than the previous record.
            HUDManager.mnNodesCleaned += count;

            mWatch.Stop();
            elapsed = mWatch.Elapsed.TotalMilliseconds;
            if (elapsed > HUDManager.mrMaxCleanupTime)
                HUDManager.mrMaxCleanupTime = elapsed;
            
        }
    }

    /// <summary>
    /// Queues every known other player for spawning. It needs a client thread, because
    /// mClientThread is dereferenced without a check.
    /// </summary>
    public void SpawnOtherPlayerObjects()
    {
        foreach( Player p in mClientThread.mOtherPlayers.Values)
            GameManager.instance.mPlayerSpawnQueue.Enqueue(p);
    }

    #endregion

    #region Helper functions

    public static string IPToString(uint serverIP)
    {
        // Prints the most significant byte as the first octet and the least significant byte as
        // the last.
        return string.Format("{0}.{1}.{2}.{3}", (serverIP & 0xFF000000) >> 24, (serverIP & 0x00FF0000) >> 16, (serverIP & 0x0000FF00) >> 8, (serverIP & 0x000000FF));
    }

    /// <summary>
    /// Packs an IPv4 address with its first byte in the lowest bits: octets a.b.c.d give a + (b
    /// &lt;&lt; 8) + (c &lt;&lt; 16) + (d &lt;&lt; 24). An IPv6 address has 16 bytes and throws
    /// AssertException.
    /// </summary>
    public static uint IpAddressToIP(IPAddress adr)
    {
        byte[] addressBytes = adr.GetAddressBytes();
        uint result = 0;

        if (addressBytes.Length > 4)
        {
            throw new AssertException("Can't supply steam with IP: IPv6 not implemented");
        }

        for (int i = 0; i < 4; i++)
        {
            // The & 0x1F keeps the shift within 0 to 31; for i from 0 to 3 it leaves the shifts 0,
            // 8, 16 and 24 unchanged.
            result += ((uint)addressBytes[i]) << ((i * 8) & 0x1F);
        }
        return result;
    }
    #endregion
}
