/*
 * Converts between the client's game state and the messages it exchanges with the server over a
 * Lidgren client owned by the client thread. Outgoing traffic goes through the public Send
 * methods. Several of them drain list fields that other code fills first, and they clear those
 * lists once the message is handed to SendMessage. Incoming traffic enters through
 * ReadIncomingPackets, which drains the client's queue, and ReadIncomingMessage, which reads a
 * leading Int32 packet type and hands the rest of the message to the matching reader. Every reader
 * must consume fields in exactly the order and width the server writes them, because one missed or
 * extra read shifts every later field. Item, entity, mob, design and segment payloads all pass
 * through one fixed byte buffer, with a MemoryStream, BinaryWriter and BinaryReader laid over it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lidgren.Network;
using UnityEngine;

//THIS IS UGLY AF but I was keen on maintaining the server pattern of having all the IO contained in here, so here it is
public class NetworkClientIO
{
    /// <summary>
    /// Set by ReadServerInfo from the server's flag. It is static, so it keeps the last value read
    /// until another server info packet replaces it.
    /// </summary>
    public static bool mbHostIsDedicated = false;

    public const int MESSAGE_BUFFER_SIZE = 1048576;

    /// <summary>
    /// Build orders waiting for SendBuildOrders, which writes them all into one message and then
    /// empties the list.
    /// </summary>
    public List<NetworkBuildOrder> buildCommandSendList = new List<NetworkBuildOrder>();

    /// <summary>
    /// Fixed backing array for memStream. Every serialised payload, in or out, is staged here, so
    /// its length caps what ReadIntoDiskBuffer and the entity and mob header readers accept.
    /// </summary>
    private byte[] diskBuffer;

    /// <summary>
    /// Custom design IDs waiting for SendCustomRequests. The list is emptied after each send.
    /// </summary>
    public List<int> customRequestSendList = new List<int>();

    /// <summary>
    /// Used only by ReadSegmentContent to turn a segment payload in diskBuffer into a Segment.
    /// </summary>
    private DiskSerialiser mDiskSerialiser;

    /// <summary>
    /// Each of these queues is written by its own Send method and cleared right after that message
    /// goes out.
    /// </summary>
    public List<NetworkInterfaceCommand> interfaceCommandSendList = new List<NetworkInterfaceCommand>();
    public List<DroppedItemData> droppedItemCommandList = new List<DroppedItemData>();
    public List<ChatLine> chatSendList = new List<ChatLine>();

    /// <summary>
    /// The writer and the reader share this stream and its position, so every use seeks to the
    /// start first. An outgoing payload must be copied into its message before another read or
    /// write reuses the buffer.
    /// </summary>
    private MemoryStream memStream;
    private BinaryWriter memWriter;
    private BinaryReader memReader;

    /// <summary>
    /// Holds the NetClient, the local player, the other players and the connection state that
    /// nearly every method here reads or changes.
    /// </summary>
    private NetworkClientThread clientThread;

    /// <summary>
    /// DateTime tick stamp of the previous player update, used by ReadPlayerUpdate to derive
    /// debugLastUpdateTime in seconds.
    /// </summary>
    private long debugLastUpdateTick;
    public float debugLastUpdateTime;

    public int debugUpdatesReceived;

    /// <summary>
    /// Segments that have had BeginProcessing called during the current build or entity-creation
    /// packet. It is cleared in a finally block, so each packet starts with an empty batch.
    /// </summary>
    private HashSet<Segment> segmentBatch;
    /// <summary>
    /// Custom IDs collected while one segment is deserialised. It is cleared before each segment.
    /// </summary>
    private HashSet<UInt16> encounteredCustoms;

    public NetworkClientIO(NetworkClientThread clientThread)
    {
        this.clientThread = clientThread;
        // A MemoryStream built over an existing array cannot grow, so no payload staged here can
        // exceed these 983040 bytes.
        diskBuffer = new byte[983040];
        memStream = new MemoryStream(diskBuffer);
        memWriter = new BinaryWriter(memStream);
        memReader = new BinaryReader(memStream);
        mDiskSerialiser = new DiskSerialiser();

        segmentBatch = new HashSet<Segment>();
        encounteredCustoms = new HashSet<UInt16>();
    }

    public eNetworkConnectionState GetCurrentConnectionState()
    {
        // Without a client thread the state is reported as Error instead of throwing.
        if (clientThread == null)
        {
            return eNetworkConnectionState.Error;
        }
        return clientThread.mConnectionState;
    }


    // OUTGOING PACKETS
    // ================

    void SendHello()
    {
        // Sent from HandleConnectionStatusChange once the connection reaches Connected.
        // WorldLoadState is told before the message leaves. The message carries only the packet
        // type and the client version.
        WorldLoadState.NotifySendingHello();

        NetOutgoingMessage message = clientThread.mClient.CreateMessage();

        message.Write((int)NetworkClientPacketType.Hello);
        message.Write(HUDManager.Version);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableUnordered);

        Debug.Log("[Network] Sent Hello");
    }

    public void SendHandshakeAck()
    {
        // The user name and user ID follow the packet type, and the time stamp comes after them.
        // The server's reader must expect this order.
        WorldLoadState.NotifySendingAck();

        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.Acknowledge);
        message.Write(PersistentSettings.UserName);
        message.Write(PersistentSettings.UserID);

        // also sent server time as first action to synchronize clocks
        message.WriteTime(true);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        Debug.Log("[Network] Sent Ack");
    }

    public void SendRequestInitialWorldData()
    {
        // Like the other initial requests, this notifies WorldLoadState of the step it starts
        // before it sends a message that holds only the packet type.
        WorldLoadState.NotifyRequestedWorldView();
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.RequestInitialWorldView);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        Debug.Log("[Network] Sent RequestInitialPlayerData");
    }

    public void SendRequestInitialPlayerData()
    {
        WorldLoadState.NotifyRequestedInitialPlayerData();
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.RequestInitialPlayerData);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        Debug.Log("[Network] Sent RequestInitialPlayerData");
    }

    public void SendRequestInitialResearchData()
    {
        // Initial research uses the same RequestResearchState packet as later full refreshes.
        // ReadFullResearchState advances the load state only while it is waiting for research
        // data.
        WorldLoadState.NotifyRequestedInitialResearchData();
        SendRequestFullResearchState();
    }

    public void SendLoadingFinished()
    {
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.LoadingFinished);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        Debug.Log("[Network] Sent LoadingFinished");
    }

    public void SendSegmentRequest(Int64 baseX, Int64 baseY, Int64 baseZ)
    {
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();

        // Three Int64 base coordinates follow the packet type.
        message.Write((int)NetworkClientPacketType.SegmentRequest);
        message.Write(baseX);
        message.Write(baseY);
        message.Write(baseZ);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);
    }

    public void SendMobRequest(Int32 mobId)
    {
        // Sent by ReadMobUpdateHeader when an update names a mob ID the client does not have yet.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();

        message.Write((int)NetworkClientPacketType.MobRequest);
        message.Write(mobId);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);
    }

    public void SendFrustrumCompleteAck()
    {
        // Reply to the server's FrustrumComplete packet, sent from HandleFrustrumComplete.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.FrustrumCompleteAck);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        Debug.Log("[Network] Sent FrustrumCompleteAck");
    }

    public void SendPlayerUpdate()
    {
        // Position goes as whole-block Int64 coordinates plus an offset inside the block. Offset,
        // forward, look and power are packed through NetworkServerIO.FloatToByte, while velocity
        // goes as three full floats.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.PlayerUpdate);
        message.WriteTime(true);
        message.Write(clientThread.mPlayer.mnWorldX);
        message.Write(clientThread.mPlayer.mnWorldY);
        message.Write(clientThread.mPlayer.mnWorldZ);
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mBlockOffset.x));
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mBlockOffset.y));
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mBlockOffset.z));
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mForward.x));
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mForward.y));
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mForward.z));
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mLook.x));
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mLook.y));
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mLook.z));
        message.Write(clientThread.mPlayer.mVelocity.x);
        message.Write(clientThread.mPlayer.mVelocity.y);
        message.Write(clientThread.mPlayer.mVelocity.z);
        message.Write(NetworkServerIO.FloatToByte(clientThread.mPlayer.mrNetworkPowerNormalised));

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);
    }

    public void SendCustomRequests()
    {
        // A count-prefixed list of Int32 IDs. The list is cleared only after SendMessage, so every
        // ID queued before the call goes into this message. An empty list still sends a message
        // with a count of 0.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();

        message.Write((int)NetworkClientPacketType.CustomRequests);
        message.Write(customRequestSendList.Count);

        for (int i = 0; i < customRequestSendList.Count; ++i)
        {
            int ID = customRequestSendList[i];
            message.Write(ID);
        }

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        customRequestSendList.Clear();
    }

    public void SendBuildOrders()
    {
        // Every order writes its command type, cube type and value, flags and three Int64
        // coordinates. Only shape commands add more fields after that.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.BuildOrders);
        message.Write(buildCommandSendList.Count);

        for (int i = 0; i < buildCommandSendList.Count; ++i)
        {
            NetworkBuildOrder order = buildCommandSendList[i];

            message.Write((int)order.mCommandType);
            message.Write(order.mCubeType);
            message.Write(order.mCubeValue);
            message.Write(order.mFlags);
            message.Write(order.mnX);
            message.Write(order.mnY);
            message.Write(order.mnZ);

            // ReadBuildCommands tests the same three types, so adding a shape type means changing
            // both places. For example, a Sphere order gets three radius values and the hollow
            // flag after mnZ, while any other command ends at mnZ.
            if (order.mCommandType == NetworkBuildCommand.Cube ||
                order.mCommandType == NetworkBuildCommand.Sphere ||
                order.mCommandType == NetworkBuildCommand.Cylinder)
            {
                message.Write(order.mnRadiusX);
                message.Write(order.mnRadiusY);
                message.Write(order.mnRadiusZ);
                message.Write(order.mbHollow);
            }
        }
        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        buildCommandSendList.Clear();
    }

    public void SendInterfaceCommands()
    {
        // For each command, the fixed fields go first, then three optional parts. Each optional
        // part is preceded by a bool presence flag that the server reads to decide whether the
        // part follows.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.InterfaceCommands);
        message.Write(interfaceCommandSendList.Count);

        for (int i = 0; i < interfaceCommandSendList.Count; ++i)
        {
            NetworkInterfaceCommand command = interfaceCommandSendList[i];

            message.Write(command.id);
            message.Write(command.interfaceName);
            message.Write(command.command);
            message.Write(command.dragSlot);
            message.Write(command.holdPeriod);

            // An empty payload string is sent as absent, the same as null.
            message.Write(!string.IsNullOrEmpty(command.payload));
            if (!string.IsNullOrEmpty(command.payload))
            {
                message.Write(command.payload);
            }

            message.Write(command.target != null);
            if (command.target != null)
            {
                message.Write((Int32)command.target.mType);
                message.Write(command.target.mnID);
                message.Write(command.target.mnX);
                message.Write(command.target.mnY);
                message.Write(command.target.mnZ);
            }

            message.Write(command.itemContext != null);
            if (command.itemContext != null)
            {
                // The item is serialised into diskBuffer from offset 0. The stream position
                // afterwards is its byte length, which is written as an Int32 before exactly that
                // many bytes are copied in.
                memStream.Seek(0, SeekOrigin.Begin);
                ItemFile.SerialiseItem(command.itemContext, memWriter);

                int count = (int)memStream.Position;
                message.Write(count);
                message.Write(diskBuffer, 0, count);
            }

            Debug.Log("[Network] Sent " + command.interfaceName + " interface command " + command.command);
        }

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        interfaceCommandSendList.Clear();
    }

    public void SendRequestFullResearchState()
    {
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.RequestResearchState);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        Debug.Log("[Network] Sent RequestFullResearchState");
    }

    public void SendDroppedItemCommands()
    {
        // Each dropped item carries its local ID, position, offset and velocity as plain values.
        // Its item follows as a length-prefixed blob staged in diskBuffer, the same way as an
        // interface command's item context.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.DroppedItemCommands);
        message.Write(droppedItemCommandList.Count);

        for (int i = 0; i < droppedItemCommandList.Count; ++i)
        {
            DroppedItemData item = droppedItemCommandList[i];
            message.Write(item.mnLocalID);

            message.Write(item.mWorldX);
            message.Write(item.mWorldY);
            message.Write(item.mWorldZ);
            message.Write(item.mBlockInternalOffset.x);
            message.Write(item.mBlockInternalOffset.y);
            message.Write(item.mBlockInternalOffset.z);
            message.Write(item.mVelocity.x);
            message.Write(item.mVelocity.y);
            message.Write(item.mVelocity.z);

            memStream.Seek(0, SeekOrigin.Begin);
            ItemFile.SerialiseItem(item.mItem, memWriter);

            Int32 count = (Int32)memStream.Position;
            message.Write(count);
            message.Write(diskBuffer, 0, count);
        }

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        droppedItemCommandList.Clear();
    }

    public void SendHotBarAssignment()
    {

        // The hotbar is a grid of 7 rows by 10 columns, 70 slots, and each slot writes item type,
        // cube type and cube value. Survival reads from SurvivalHotBarManager; any other mode
        // reads from the block-only HotBarManager arrays.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.HotBarAssignment);

        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            for (int y = 0; y < 7; ++y)
            {
                for (int x = 0; x < 10; ++x)
                {
                    SurvivalHotBarManager.HotBarEntry entry = SurvivalHotBarManager.instance.maEntries[y, x];
                    message.Write(entry.itemType);
                    message.Write(entry.cubeType);
                    message.Write(entry.cubeValue);
                }
            }
        }
        else
        {
            for (int y = 0; y < 7; ++y)
            {
                for (int x = 0; x < 10; ++x)
                {
                    // Creative slots hold blocks only, so -1 fills the item type. A negative block
                    // type is clamped to 0 before the UInt16 cast, so for example -1 is sent as 0.
                    message.Write(-1); //itemType
                    int cubeType = HotBarManager.maBlocks[y, x];
                    if (cubeType < 0)
                    {
                        cubeType = 0;
                    }
                    message.Write((UInt16)cubeType);

                    message.Write(HotBarManager.maBlockValues[y, x]);
                }
            }
        }

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);
    }

    public void SendChatEntry()
    {
        // Only the text of each queued line is sent. ReadChatUpdate shows that lines come back
        // from the server tagged with a player ID.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.Chat);
        message.Write(chatSendList.Count);

        for (int i = 0; i < chatSendList.Count; ++i)
        {
            ChatLine line = chatSendList[i];
            message.Write(line.mText);
        }

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);

        chatSendList.Clear();
    }

    public void SendSelectionChange()
    {
        // The field order is build type, build value, build item, weapon and torch level as bytes,
        // skin and gender as UInt16, then four flags. The Byte casts keep only the low eight bits
        // of the weapon and torch values.
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.SelectionChange);

        message.Write(clientThread.mPlayer.mBuildType);
        message.Write(clientThread.mPlayer.mBuildValue);
        message.Write(clientThread.mPlayer.mBuildItem);
        message.Write((Byte)clientThread.mPlayer.mCurrentWeapon);
        message.Write((Byte)clientThread.mPlayer.mnTorchLightLevel);
        message.Write((UInt16)clientThread.mPlayer.mnCurrentSkin);
        message.Write((UInt16)clientThread.mPlayer.mnCurrentGender);
        message.Write(clientThread.mPlayer.mbJetPackActive);
        message.Write(clientThread.mPlayer.mbAFK);
        message.Write(PlayerInventory.mbPlayerHasMK2BuildGun);
        message.Write(clientThread.mPlayer.mbTyping);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);
        Debug.Log("[Network] Sent selection change");
    }

    public void SendEntityTarget(SegmentEntity target)
    {
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.EntityTarget);

        // A null target is sent as type eSegmentEntity.Num with ID 0 and zero coordinates, so the
        // message always has the same shape.
        if (target == null)
        {
            message.Write((Int32)eSegmentEntity.Num);
            message.Write(0);

            message.Write(0L);
            message.Write(0L);
            message.Write(0L);
        }
        else
        {
            message.Write((Int32)target.mType);
            message.Write(target.mnID);

            message.Write(target.mnX);
            message.Write(target.mnY);
            message.Write(target.mnZ);

            // Debug aid: while right shift is held, floating text marks the entity being
            // requested.
            if (WorldScript.RightShiftPressed && FloatingCombatTextManager.Initialised)
            {
                string text = "Req " + target.mType;

                FloatingCombatTextManager.instance.QueueText(target.mnX, target.mnY, target.mnZ, 1f, text, Color.cyan, 1f);
            }

            // The entity's request timer restarts once a request for it has gone out.
            target.mrNetworkRequestTimer = 0f;
        }

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);
    }

    public void SendInventoryBackup()
    {
        Debug.Log("[Network] Client sending Inventory to Server!");
        NetOutgoingMessage message = clientThread.mClient.CreateMessage();
        message.Write((int)NetworkClientPacketType.InventoryBackup);


        // All 80 slots, x outer (10) and y inner (8), are serialised back to back into diskBuffer.
        // ExtractInventory reads them back in the same order. The total length is sent as an Int32
        // ahead of the bytes.
        memStream.Seek(0, SeekOrigin.Begin);
        for (int x = 0; x < 10; ++x)
        {
            for (int y = 0; y < 8; ++y)
            {
                ItemFile.SerialiseItem(clientThread.mPlayer.mInventory.maItemInventory[x, y], memWriter);
            }
        }
        Int32 count = (Int32)memStream.Position;
        message.Write(count);
        message.Write(diskBuffer, 0, count);

        clientThread.mClient.SendMessage(message, NetDeliveryMethod.ReliableOrdered);
    }

    // INCOMING PACKETS
    // ================

    public NetOutgoingMessage GetHailMessage()
    {
        // Hail text sent with the connection request, built around HUDManager.Version.
        return clientThread.mClient.CreateMessage(string.Format("FortressCraft Evolved Client. Version [{0}]", HUDManager.Version));
    }

    private void ReadServerInfo(NetIncomingMessage im)
    {
        // Fields are read in the server's order: name, dedicated flag, game mode, update interval,
        // time, difficulty and physics values, time of day, world time, mod settings XML and mod
        // mappings XML.
        String serverName = im.ReadString();
        bool dedicated = im.ReadBoolean();
        mbHostIsDedicated = dedicated;
        WorldScript.meGameMode = (eGameMode)im.ReadInt32();

        // This world description is stored in PersistentSettings.SelectedWorld only at the very
        // end, after HandleSuccessfulConnection.
        WorldData worldData = new WorldData
        {
            mPath = null,
            meGameMode = WorldScript.meGameMode
        };
        // Reading the server time here marks the clocks as synchronised for the client thread.
        clientThread.mrUpdateInterval = im.ReadSingle();
        clientThread.mServerTime = im.ReadTime(true);
        clientThread.mbServerTimeSynched = true;

        Debug.LogWarning("Client connected, server time was" + clientThread.mServerTime);

        worldData.mnResourceLevel = im.ReadInt32();
        worldData.mnPowerLevel = im.ReadInt32();
        worldData.mnConveyorLevel = im.ReadInt32();
        worldData.mnDayLevel = im.ReadInt32();
        worldData.mnMobLevel = im.ReadInt32();
        worldData.mbRushMode = im.ReadBoolean();
        worldData.mrRushTimer = im.ReadSingle();
        worldData.meDeathEffect = (DifficultySettings.DeathEffect)im.ReadInt32();
        worldData.mnWorldSeed = im.ReadInt32();
        worldData.mrGravity = im.ReadSingle();
        worldData.mrMaxFallingSpeed = im.ReadSingle();
        worldData.mrMovementSpeed = im.ReadSingle();
        worldData.mrJumpSpeed = im.ReadSingle();
        worldData.mnSharedResearchMode = im.ReadInt32();

        float serverTOD = im.ReadSingle();
        Debug.LogWarning("Server has sent us a remote TimeOfDay" + serverTOD + " and has instructed UniStorm to override");
        // The server's time of day is placed in the weather system's initial value before the
        // world loads.
        UniStormWeatherSystem_C.mrInitialTimeOfDay = serverTOD;

        float serverWorldTime = im.ReadSingle();
        worldData.mrWorldTimePlayed = serverWorldTime;

        string settings = im.ReadString();
        // A null settings string is replaced by a blank ModServerSettings, so mod loading always
        // has an object to work with.
        if (settings != null)
        {
            ModManager.mServerModSettings = (ModServerSettings)XMLParser.DeserializeObject(settings, typeof(ModServerSettings));
        }
        else
        {
            ModManager.mServerModSettings = new ModServerSettings(); // make a blank mod settings if the server didn't supply one (LEGACY SERVER!)
        }
        string error;
        // If client mods fail to load, the connection is cancelled and the method returns at once.
        // The mappings string and the rest of the message stay unread, and no world data is
        // stored.
        if (!ModManager.LoadClientMods(out error))
        {
            Debug.Log(error);
            clientThread.CancelConnection(error);
            return;
        }


        settings = im.ReadString(); // and mappings
        if (settings != null)
        {
            ModManager.mModMappings = (ModMappings)XMLParser.DeserializeObject(settings, typeof(ModMappings));
            // A mapping string that fails to parse into an object falls back to empty mappings.
            // Only a parsed mapping is distributed.
            if (ModManager.mModMappings == null)
            {
                ModManager.mModMappings = new ModMappings();
            }
            else
            {
                ModManager.mModMappings.Distribute();
            }
        }
        else
        {
            ModManager.mModMappings = new ModMappings(); // make a blank mod settings if the server didn't supply one (LEGACY SERVER!)
        }

        NetworkManager.ConnectionStatusMessage = "Connected";

        string details = "";
        details += "Connected to host \"" + serverName;
        if (WorldScript.meGameMode == eGameMode.eCreative)
        {
            details += "\nCreative mode server";
        }
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            details += "\nSurvival mode server";
        }
        details += "\n" + (dedicated ? "Dedicated server" : "Locally-hosted server");

        // Example: 90061 seconds of world time formats as 01d:01h:01m:01s.
        TimeSpan time = TimeSpan.FromSeconds(worldData.mrWorldTimePlayed);
        string answer = string.Format("{0:D2}d:{1:D2}h:{2:D2}m:{3:D2}s", time.Days, time.Hours, time.Minutes, time.Seconds);
        details += "\nServer Uptime : " + answer;
        NetworkManager.ConnectionInfoMessage = details;

        Debug.Log("During ReadServerInfo, itemdata was loaded : " + ItemEntry.mbEntriesLoaded);
        clientThread.HandleSuccessfulConnection();

        Debug.Log("[Network] Setting world data for loading");
        PersistentSettings.SelectedWorld = worldData;
    }

    private void ReadServerAck(NetIncomingMessage im)
    {
        Debug.Log("[Network] Acknowledge by server, preparing to enter world");
        // The server's acknowledgement moves the connection into Loading. From then on
        // ReadPlayerJoined stores new players without queuing spawns until the state becomes
        // Playing.
        clientThread.mConnectionState = eNetworkConnectionState.Loading;

        WorldLoadState.NotifyReceivedServerAck();
    }

    private void ReadWorldViewInformation(NetIncomingMessage im)
    {
        Debug.Log("[Network] received world view information");
        ExtractWorldViewInformation(im);

        WorldLoadState.NotifyReceivedWorldView();
    }

    private void ExtractWorldViewInformation(NetIncomingMessage im)
    {
        // The local player's ID and position come first, then the world-time counters passed to
        // InitPlayer, then skin and helmet.
        Int32 ID = im.ReadInt32();
        clientThread.mPlayer.mnID = ID;

        Int64 nX = im.ReadInt64();
        Int64 nY = im.ReadInt64();
        Int64 nZ = im.ReadInt64();

        Int32 worldTimeHours = im.ReadInt32();
        Int64 ticksPlayed = im.ReadInt64();
        Int64 ticksAlive = im.ReadInt64();
        Int64 ticksSinceLastClear = im.ReadInt64();

        clientThread.InitPlayer(worldTimeHours, ticksPlayed, ticksAlive, ticksSinceLastClear, nX, nY, nZ);

        clientThread.mPlayer.mnNextSkin = im.ReadInt32();
        clientThread.mPlayer.mnNextHelmet = im.ReadInt32();
        Debug.Log("[Network] Received player information: ID " + ID + " @ " + (nX - 4611686017890516992L) + ", " + (nY - 4611686017890516992L) + ", " + (nZ - 4611686017890516992L) );

        // Each other player arrives as ID, user ID, name and weapon Int32, followed by a full
        // ExtractPlayerUpdate block.
        Int32 count = im.ReadInt32();
        Debug.Log("[Network] Server told us we had skin " + clientThread.mPlayer.mnNextSkin);

        for (int i = 0; i < count; ++i)
        {
            Player otherPlayer = new Player();
            otherPlayer.mnID = im.ReadInt32();
            otherPlayer.mUserID = im.ReadUInt64();
            otherPlayer.mUserName = im.ReadString();
            otherPlayer.Initialise();
            otherPlayer.mCurrentWeapon = (eWeaponType)im.ReadInt32();

            ExtractPlayerUpdate(im, otherPlayer, clientThread.mServerTime);

            // For a duplicate ID, the stored player is kept. The new one has still been read in
            // full, which keeps the stream aligned, and is then dropped.
            if (clientThread.mOtherPlayers.ContainsKey(otherPlayer.mnID))
            {
                Debug.LogWarning("WArning, player " + otherPlayer.mUserName + " received in world view data, but we already had their ID " + otherPlayer.mnID + " stored?");

            }
            else
            {
                clientThread.mOtherPlayers.Add(otherPlayer.mnID, otherPlayer);
            }
            Debug.Log("[Network] Other player on server: " + otherPlayer.mUserName + " with skin " + otherPlayer.mnNextSkin);
        }

    }

    private void ReadCreativePlayerData(NetIncomingMessage im)
    {
        // Creative data holds the hotbar and then the custom lists, with no inventory or research.
        // The data-loaded flag is set only after both have been read.
        Debug.Log("[Network] received creative player data");
        ExtractHotBarConfig(im);
        ExtractCustomLists(im);

        clientThread.mPlayer.mSettings.mbDataLoaded = true;
        WorldLoadState.NotifyReceivedCreativePlayerData();
    }

    private void ReadSurvivalPlayerInventory(NetIncomingMessage im)
    {
        // This lighter survival packet has inventory and hotbar only, with no custom lists or
        // research. It reports false to WorldLoadState, unlike ReadSurvivalPlayerData.
        Debug.Log("[Network] received survival player data inventory");
        ExtractInventory(im); // inventory is first, as it's the quickest to process
        Debug.Log("[Network] Extracted Inventory Ok");

        ExtractHotBarConfig(im);
        Debug.Log("[Network] Hotbar Configured");

        clientThread.mPlayer.mWaypointManager.MarkClientReady(); // For survival, we will use the serverside waypoints
        clientThread.mPlayer.mPersistentState.SetDefaultsForClient(); // For survival, we will use the serverside persistent State
        clientThread.mPlayer.mPersistentState.MarkClientReady();

        clientThread.mPlayer.mSettings.mbDataLoaded = true;

        WorldLoadState.NotifyReceivedSurvivalPlayerData(false);
    }


    private void ReadSurvivalPlayerData(NetIncomingMessage im)
    {
        // The full survival packet: inventory, hotbar, custom lists and research, in that order.
        // The waypoint and persistent-state setup is the same as in the inventory-only variant.
        Debug.Log("[Network] received survival player data blurb");
        ExtractInventory(im); // inventory is first, as it's the quickest to process
        Debug.Log("[Network] Extracted Inventory Ok");

        ExtractHotBarConfig(im);
        Debug.Log("[Network] Hotbar Configured");

        ExtractCustomLists(im);
        Debug.Log("[Network] Custom Lists extracted");

        ExtractResearch(im);
        Debug.Log("[Network] Research Extracted");

        clientThread.mPlayer.mWaypointManager.MarkClientReady(); // For survival, we will use the serverside waypoints
        clientThread.mPlayer.mPersistentState.SetDefaultsForClient(); // For survival, we will use the serverside persistent State
        clientThread.mPlayer.mPersistentState.MarkClientReady();

        clientThread.mPlayer.mSettings.mbDataLoaded = true;

        WorldLoadState.NotifyReceivedSurvivalPlayerData(true);
    }

    private void ExtractSpiderBotUpdate(NetIncomingMessage im)
    {

        // Fills the static SpiderBody fields from the block appended at the end of every
        // PlayerUpdate packet. The field order must match the server's writer exactly.
        SpiderBody.mTargetX = im.ReadInt64();
        SpiderBody.mTargetY = im.ReadInt64();
        SpiderBody.mTargetZ = im.ReadInt64();
        SpiderBody.mCurrentX = im.ReadInt64();
        SpiderBody.mCurrentY = im.ReadInt64();
        SpiderBody.mCurrentZ = im.ReadInt64();

        SpiderBody.mbDockingAtBase = im.ReadBoolean();
        SpiderBody.mbDockedAtBase = im.ReadBoolean();

        SpiderBody.mbFrontBlastersFitted = im.ReadBoolean();
        SpiderBody.mbUnderBlastersFitted = im.ReadBoolean();
        SpiderBody.mbPulseRifleFitted = im.ReadBoolean();

        SpiderBody.mrCurrentPower = im.ReadSingle();
        SpiderBody.mnUpgradeLevel = im.ReadInt32();

        SpiderBody.MinTargetDistance = im.ReadSingle();
        SpiderBody.TargetDistance = im.ReadSingle();
        SpiderBody.UnderBlaster_ServerID = im.ReadInt32();
        SpiderBody.CannonL_ServerID = im.ReadInt32();
        SpiderBody.CannonR_ServerID = im.ReadInt32();
        SpiderBody.PulseL_ServerID = im.ReadInt32();
        SpiderBody.PulseR_ServerID = im.ReadInt32();
        SpiderBody.HeadX = im.ReadSingle();
        SpiderBody.HeadY = im.ReadSingle();
        SpiderBody.HeadZ = im.ReadSingle();
    }

    private void ExtractPlayerUpdate(NetIncomingMessage im, Player otherPlayer, double updateTime)
    {
        // Shared by world view, join and update packets. Every call reads the same fixed-width
        // block, even for a throwaway Player, so the next field in the stream stays aligned.
        otherPlayer.mnWorldX = im.ReadInt64();
        otherPlayer.mnWorldY = im.ReadInt64();
        otherPlayer.mnWorldZ = im.ReadInt64();

        otherPlayer.mBlockOffset.x = NetworkServerIO.ByteToFloat(im.ReadSByte());
        otherPlayer.mBlockOffset.y = NetworkServerIO.ByteToFloat(im.ReadSByte());
        otherPlayer.mBlockOffset.z = NetworkServerIO.ByteToFloat(im.ReadSByte());
        otherPlayer.mForward.x = NetworkServerIO.ByteToFloat(im.ReadSByte());
        otherPlayer.mForward.y = NetworkServerIO.ByteToFloat(im.ReadSByte());
        otherPlayer.mForward.z = NetworkServerIO.ByteToFloat(im.ReadSByte());
        otherPlayer.mLook.x = NetworkServerIO.ByteToFloat(im.ReadSByte());
        otherPlayer.mLook.y = NetworkServerIO.ByteToFloat(im.ReadSByte());
        otherPlayer.mLook.z = NetworkServerIO.ByteToFloat(im.ReadSByte());

        otherPlayer.mVelocity.x = im.ReadSingle();
        otherPlayer.mVelocity.y = im.ReadSingle();
        otherPlayer.mVelocity.z = im.ReadSingle();

        // From the build type on, the order follows SendSelectionChange, with a power byte
        // inserted after the build item.
        otherPlayer.mBuildType = im.ReadUInt16();
        otherPlayer.mBuildValue = im.ReadUInt16();
        otherPlayer.mBuildItem = im.ReadInt32();

        otherPlayer.mrNetworkPowerNormalised = NetworkServerIO.ByteToFloat(im.ReadSByte());
        otherPlayer.mCurrentWeapon = (eWeaponType)im.ReadByte();

        otherPlayer.mnTorchLightLevel = im.ReadByte();
        otherPlayer.mnNextSkin = im.ReadUInt16();
        otherPlayer.mnNextGender = im.ReadUInt16();

        otherPlayer.mbJetPackActive = im.ReadBoolean();
        otherPlayer.mbAFK = im.ReadBoolean();
        otherPlayer.mbHasMK2BuildGun = im.ReadBoolean();
        otherPlayer.mbTyping = im.ReadBoolean();

        // Records the server time the update belongs to.
        otherPlayer.mLastUpdateTime = updateTime;
    }

    private void ReadIntoDiskBuffer(NetIncomingMessage im, int byteCount, string context)
    {
        // Negative lengths and lengths above diskBuffer's size throw AssertException, which
        // abandons the rest of the packet. Otherwise the stream length is set to byteCount so
        // memReader cannot read past the payload, and the stream is rewound before the copy.
        if (byteCount < 0 || byteCount > diskBuffer.Length)
        {
            throw new AssertException("[Network] received " + context + " of " + byteCount + " bytes, which does not fit the diskbuffer (" + diskBuffer.Length + ")");
        }
        memStream.SetLength(byteCount);
        memStream.Seek(0, SeekOrigin.Begin);
        im.ReadBytes(diskBuffer, 0, byteCount);
    }

    private void ExtractInventory(NetIncomingMessage im)
    {
        // Reads one length-prefixed blob holding all 80 slots, in the same x-then-y order that
        // SendInventoryBackup writes. Empty slots come back as null, overwrite what the slot held,
        // and are left out of the logged count.
        Int32 count = im.ReadInt32();
        ReadIntoDiskBuffer(im, count, "inventory");

        Int32 itemCount = 0;
        for (int x = 0; x < 10; ++x)
        {
            for (int y = 0; y < 8; ++y)
            {
                ItemBase item = ItemFile.DeserialiseItem(memReader);
                clientThread.mPlayer.mInventory.maItemInventory[x, y] = item;
                if (item != null) { ++itemCount; }
            }
        }
        clientThread.mPlayer.mInventory.MarkClientReady();
        Debug.Log("[Network] Received inventory with " + itemCount + " items");
    }

    private void ExtractResearch(NetIncomingMessage im)
    {
        // Research points come first, then four count-prefixed lists. Cubes go as a UInt16 type
        // plus an Int32 value. ReadSharedResearchUpdate uses a different layout (cube strings,
        // points last), so the two readers cannot be swapped.
        clientThread.mPlayer.mResearch.mnResearchPoints = im.ReadInt32();

        Int32 scanCount = im.ReadInt32();
        for (int i = 0; i < scanCount; ++i)
        {
            // Each cube starts from CubeType.Invalid and has its type and value overwritten from
            // the stream.
            CubeType cube = CubeType.Invalid;
            cube.type = im.ReadUInt16();
            cube.value = im.ReadInt32();
            clientThread.mPlayer.mResearch.AddSharedScan(cube);
        }

        Int32 blockCount = im.ReadInt32();
        for (int i = 0; i < blockCount; ++i)
        {
            CubeType cube = CubeType.Invalid;
            cube.type = im.ReadUInt16();
            cube.value = im.ReadInt32();
            clientThread.mPlayer.mResearch.AddSharedBlock(cube);
        }

        Int32 recipeCount = im.ReadInt32();
        for (int i = 0; i < recipeCount; ++i)
        {
            string recipe = im.ReadString();
            clientThread.mPlayer.mResearch.AddSharedRecipe(recipe);
        }

        Int32 projectCount = im.ReadInt32();
        for (int i = 0; i < projectCount; ++i)
        {
            string projectName = im.ReadString();
            ResearchDataEntry project = ResearchDataEntry.GetResearchDataEntry(projectName);
            clientThread.mPlayer.mResearch.AddSharedProject(project);
        }

        clientThread.mPlayer.mResearch.MarkClientReady();
        Debug.Log("[Network] Received research with " + scanCount + " scans, " + blockCount + " known blocks, " + recipeCount + " recipes and " + projectCount + " projects");
    }

    private void ExtractHotBarConfig(NetIncomingMessage im)
    {
        // Always reads 70 slots of Int32, UInt16, UInt16, whatever the mode, because the wire
        // layout is the same for both.
        PlayerWorldSettings settings = clientThread.mPlayer.mSettings;
        Int32 filledSlotCount = 0;

        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            for (int y = 0; y < 7; ++y)
            {
                for (int x = 0; x < 10; ++x)
                {
                    Int32 itemType = im.ReadInt32();
                    UInt16 cubeType = im.ReadUInt16();
                    UInt16 cubeValue = im.ReadUInt16();

                    settings.maSurvivalHotbarConfigItemTypes[y, x] = itemType;
                    settings.maSurvivalHotbarConfigCubeTypes[y, x] = cubeType;
                    settings.maSurvivalHotbarConfigCubeValues[y, x] = cubeValue;

                    // A survival slot counts as filled if it has an item (item type 0 or more) or
                    // a non-zero cube. A creative slot counts only by its cube.
                    if (itemType >= 0 || cubeType != 0)
                    {
                        ++filledSlotCount;
                    }
                }
            }

            // The live hotbar is refreshed only if its manager already exists. If it does not, the
            // values stay in settings.
            if (SurvivalHotBarManager.mbInited)
            {
                SurvivalHotBarManager.instance.FillSavedBlocks();
            }
        }
        else
        {

            for (int y = 0; y < 7; ++y)
            {
                for (int x = 0; x < 10; ++x)
                {
                    // In creative mode the item type is read to keep alignment and then discarded.
                    Int32 itemType = im.ReadInt32();
                    UInt16 cubeType = im.ReadUInt16();
                    UInt16 cubeValue = im.ReadUInt16();

                    settings.maHotbarConfigCubeTypes[y, x] = cubeType;
                    settings.maHotbarConfigCubeValues[y, x] = cubeValue;

                    if (cubeType != 0)
                    {
                        ++filledSlotCount;
                    }
                }
            }

            if (HotBarManager.mbInited)
            {
                HotBarManager.instance.FillSavedBlocks();
            }
        }

        settings.MarkClientReady();
        Debug.Log("[Network] Received hotbar config with " + filledSlotCount + " configured slots");
    }

    private void ExtractCustomLists(NetIncomingMessage im)
    {
        // Two count-prefixed ID lists are written by position into the buildable and non-buildable
        // slot arrays. Any ID without a local design gets a placeholder from AddClientDesign.
        Int32 buildableCount = im.ReadInt32();
        for (int i = 0; i < buildableCount; ++i)
        {
            Int32 ID = im.ReadInt32();
            CustomObjectManager.instance.mBuildableSlots[i] = ID;
            CustomObjectDesign design = CustomObjectManager.instance.GetDesign(ID);
            if (design == null)
            {
                CustomObjectManager.instance.AddClientDesign(ID);
            }
        }

        buildableCount = im.ReadInt32();
        for (int i = 0; i < buildableCount; ++i)
        {
            Int32 ID = im.ReadInt32();
            CustomObjectManager.instance.mNonBuildableSlots[i] = ID;
            CustomObjectDesign design = CustomObjectManager.instance.GetDesign(ID);
            if (design == null)
            {
                CustomObjectManager.instance.AddClientDesign(ID);
            }
        }

        Debug.Log("[Network] Received design slots");
    }

    private void ReadPlayerJoined(NetIncomingMessage im)
    {
        // Uses the same layout as an entry in the world view's player list.
        Player otherPlayer = new Player();
        otherPlayer.mnID = im.ReadInt32();
        otherPlayer.mUserID = im.ReadUInt64();
        otherPlayer.mUserName = im.ReadString();
        otherPlayer.Initialise();
        otherPlayer.mCurrentWeapon = (eWeaponType)im.ReadInt32();

        ExtractPlayerUpdate(im, otherPlayer, clientThread.mServerTime);

        if (clientThread.mOtherPlayers.ContainsKey(otherPlayer.mnID))
        {
            Debug.LogWarning("WArning, player " + otherPlayer.mUserName + " joined, but we already had their ID " + otherPlayer.mnID + " stored?");

        }
        else
        {
            clientThread.mOtherPlayers.Add(otherPlayer.mnID, otherPlayer);
        }

        // A spawn is queued only while Playing. During loading the player is just stored in
        // mOtherPlayers.
        if (clientThread.mConnectionState == eNetworkConnectionState.Playing)
        {
            GameManager.instance.mPlayerSpawnQueue.Enqueue(otherPlayer);
        }

        Debug.Log("Player " + otherPlayer.mUserName + " joined.");

        ChatPanelScript.AddJoinMessage(otherPlayer);
    }

    private void ReadPlayerLeft(NetIncomingMessage im)
    {
        // The error text is present only when the following bool is true. It stays null otherwise.
        int id = im.ReadInt32();
        string error = null;

        bool gotError = im.ReadBoolean();
        if (gotError)
        {
            error = im.ReadString();
        }

        clientThread.HandlePlayerLeft(id, error);
    }

    private void ReadPlayerUpdate(NetIncomingMessage im)
    {
        // Server time only moves forward. An older timestamp still labels these updates but leaves
        // mServerTime unchanged.
        double updateTime = im.ReadTime(true);
        if (updateTime > clientThread.mServerTime)
        {
            clientThread.mServerTime = updateTime;
        }

        Int32 playerCount = im.ReadInt32();
        // DateTime ticks are 100 ns, so 10,000,000 make a second. For example, a delta of
        // 5,000,000 ticks gives 0.5 s.
        Int64 now = DateTime.Now.Ticks;
        Int64 delta = now - debugLastUpdateTick;
        debugLastUpdateTick = now;
        debugLastUpdateTime = (float)(delta / 10000000.0);

        debugUpdatesReceived++;
        for (int i = 0; i < playerCount; ++i)
        {
            Int32 ID = im.ReadInt32();

            // The local player's own entry goes into mUpdatePlayer, not mPlayer.
            if (ID == clientThread.mPlayer.mnID)
            {
                ExtractPlayerUpdate(im, clientThread.mUpdatePlayer, updateTime);
            }
            else
            {
                Player otherPlayer;
                if (clientThread.mOtherPlayers.TryGetValue(ID, out otherPlayer))
                {
                    ExtractPlayerUpdate(im, otherPlayer, updateTime);
                }
                else
                {
                    // unknown player, read their fields anyway to keep the stream aligned
                    ExtractPlayerUpdate(im, new Player(), updateTime);
                }
            }
        }

        // The spider bot block always follows the player entries, so it must be read last.
        ExtractSpiderBotUpdate(im);
    }

    private void ReadPlayerTeleport(NetIncomingMessage im)
    {
        // Whole-block coordinates and the in-block offset are handed straight to WorldScript's
        // teleport.
        Int64 wX = im.ReadInt64();
        Int64 wY = im.ReadInt64();
        Int64 wZ = im.ReadInt64();
        float xOff = im.ReadSingle();
        float yOff = im.ReadSingle();
        float zOff = im.ReadSingle();

        WorldScript.instance.TeleportPlayer(wX, wY, wZ, new Vector3(xOff, yOff, zOff));
    }

    private void ReadChatUpdate(NetIncomingMessage im)
    {
        Int32 lineCount = im.ReadInt32();
        for (int i = 0; i < lineCount; ++i)
        {
            int ID = im.ReadInt32();
            string text = im.ReadString();

            // Lines from the local player's own ID are skipped.
            if(clientThread.mPlayer.mnID == ID)
            {
                continue;
            }

            Player otherPlayer;
            // Lines from known players show as normal chat. ID -1 shows as a system line with a
            // [SERVER] prefix, and any other unknown ID is dropped.
            if (clientThread.mOtherPlayers.TryGetValue(ID, out otherPlayer))
            {
                ChatPanelScript.AddNormalMessage(otherPlayer, text);
            }
            else if(ID == -1)
            {
                ChatPanelScript.AddSystemMessage("[SERVER]" + text);
            }
        }
    }

    private void ReadSharedResearchUpdate(NetIncomingMessage im)
    {
        // Scans and blocks arrive as serialised CubeType strings. Recipes and projects arrive as
        // names, and research points come after the four lists.
        Int32 count = im.ReadInt32();
        for (int i = 0; i < count; ++i)
        {
            CubeType cube = CubeType.Deserialise(im.ReadString());
            WorldScript.mLocalPlayer.mResearch.AddSharedScan(cube);
        }

        count = im.ReadInt32();
        for (int i = 0; i < count; ++i)
        {
            CubeType cube = CubeType.Deserialise(im.ReadString());
            WorldScript.mLocalPlayer.mResearch.AddSharedBlock(cube);
        }

        count = im.ReadInt32();
        for (int i = 0; i < count; ++i)
        {
            string recipe = im.ReadString();
            WorldScript.mLocalPlayer.mResearch.AddSharedRecipe(recipe);
        }

        count = im.ReadInt32();
        for (int i = 0; i < count; ++i)
        {
            string projectname = im.ReadString();
            ResearchDataEntry data = ResearchDataEntry.GetResearchDataEntry(projectname);
            WorldScript.mLocalPlayer.mResearch.AddSharedProject(data);
        }

        WorldScript.mLocalPlayer.mResearch.mnResearchPoints = im.ReadInt32();
        // Flags the UI to refresh its research display.
        UIManager.mbResearchUpdated = true;
    }

    private void ReadFullResearchState(NetIncomingMessage im)
    {
        ExtractResearch(im);
        // The load state advances only while it is waiting for research. Later full refreshes just
        // replace the research data.
        if (WorldLoadState.State == WorldLoadStateEnum.WaitingForResearchData)
        {
            WorldLoadState.NotifyReceivedResearchData();
        }
    }

    private void ReadCustomDesigns(NetIncomingMessage im)
    {
        // Each design arrives as ID, byte length and serialised body, staged in diskBuffer.
        Int32 designCount = im.ReadInt32();
        for (int i = 0; i < designCount; ++i)
        {
            Int32 ID = im.ReadInt32();
            Int32 length = im.ReadInt32();
            ReadIntoDiskBuffer(im, length, "custom design");

            CustomObjectDesign design = CustomObjectManager.instance.GetDesign(ID);
            // An unknown ID gets a placeholder design, and the serialised body is then
            // deserialised into it.
            if (design == null)
            {
                design = CustomObjectManager.instance.AddClientDesign(ID);
            }

            CustomObjectManager.instance.mFile.DeserialiseDesign(design, memReader);
            design.mbNewDesign = false; // Clients don't have to recognise a design as new.
            design.CalcBooleans();

            DebugReceivedDesign(design);
        }


        // The frustrum, workshop, preview and block panel are refreshed once per packet, and only
        // when at least one design arrived.
        if (designCount > 0)
        {
            // some designs changed, rebuild our static customs reference
            clientThread.mPlayer.mFrustrum.RebuildStaticCustoms();
            CustomObjectManager.instance.mWorkshopManager.HandleNetworkDesignsReceived();
            CustomObjectPreviewManager.instance.HandleNewDesignsLoaded();
            BlockSelectPanel.instance.mbBlocksDirty = true;
           
        }
    }

    private void DebugReceivedDesign(CustomObjectDesign design)
    {
        // Tallies the design's cubes that are neither NULL nor Air.
        Int32 cubeCount = 0;
        for (int i = 0; i < design.maCubes.Length; i++)
        {
            UInt16 type = design.maCubes[i];
            if (type == eCubeTypes.NULL || type == eCubeTypes.Air) continue;
            ++cubeCount;
        }
    }

    private void ReadCustomSlotAssignments(NetIncomingMessage im)
    {
        // Each entry is a triple of slot ID, design ID and load order, handed as-is to
        // CustomObjectManager.
        Int32 count = im.ReadInt32();
        for (int i = 0; i < count; ++i)
        {
            Int32 slotID = im.ReadInt32();
            Int32 designID = im.ReadInt32();
            eCustomObjectLoadOrderType loadOrder = (eCustomObjectLoadOrderType)im.ReadInt32();

            CustomObjectManager.instance.HandleNetworkSlotAssignment(slotID, designID, loadOrder);
        }
    }

    private void ReadSegmentContent(NetIncomingMessage im)
    {
        // Before the player and frustrum exist, the segment message is dropped unread.
        if (clientThread.mPlayer == null || clientThread.mPlayer.mFrustrum == null)
        {
            Debug.Log("[Network] Received segment content, but frustrum not ready yet!"); //this happens because of threading, do nothing
            return;
        }

        // Blocks the reading thread in 100 ms sleeps until the game has started. No other queued
        // message is handled in the meantime.
        while (!GameState.GameStarted)
        {
            System.Threading.Thread.Sleep(100);
        }

        int byteCount = im.ReadInt32();

        // The 8 bytes are the Int32 packet type and this Int32 byte count. For example, a
        // 1008-byte message should carry byteCount 1000. A mismatch is only logged, and reading
        // continues.
        if (byteCount != im.LengthBytes - 8)
        {
            Debug.LogError("[Network] segment message size error, byteCount doesn't take up rest of message!");
        }

        ReadIntoDiskBuffer(im, byteCount, "segment content");

        // Created at zero coordinates and passed to DeserialiseSegment together with the buffer
        // contents.
        Segment segment = new Segment(0L,0L,0L);

        encounteredCustoms.Clear();
        if (mDiskSerialiser.DeserialiseSegment(memReader, segment, true, encounteredCustoms))
        {
            // On success the segment is marked generated and added to the frustrum. Graphics are
            // requested only when it has faces, and each custom ID seen inside it is checked
            // against the known designs.
            segment.SetIntialGenerationComplete();
            clientThread.mPlayer.mFrustrum.AddNetworkSegment(segment);
            if (segment.mbHasFaces)
            {
                segment.RequestRegenerateGraphics();
            }

            foreach (UInt16 ID in encounteredCustoms)
            {
                clientThread.mPlayer.mFrustrum.CheckNewDesignID(ID);
            }
        }
        else
        {
            Debug.Log("[Network] Segment failed to load!");
        }
    }

    private void HandleFrustrumComplete()
    {
        Debug.Log("[Network] Received frustrum complete. received " + HUDManager.mnNetworkReceivedSegments + " segments total");
        SendFrustrumCompleteAck();
    }

    private void ReadFrustrumShift(NetIncomingMessage im)
    {
        // Three Int64 base coordinates, handed to the client thread's shift handling.
        Int64 baseX = im.ReadInt64();
        Int64 baseY = im.ReadInt64();
        Int64 baseZ = im.ReadInt64();

        clientThread.HandleShift(baseX, baseY, baseZ);

    }

    private void ReadBuildCommands(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();
        WorldFrustrum frustrum = clientThread.mPlayer.mFrustrum;
        try
        {
            for (int i = 0; i < count; ++i)
            {
                NetworkBuildOrder build = new NetworkBuildOrder();
                // The read order mirrors SendBuildOrders, including the radius fields that only
                // Cube, Sphere and Cylinder orders carry.
                build.mCommandType = (NetworkBuildCommand)im.ReadInt32();
                build.mCubeType = im.ReadUInt16();
                build.mCubeValue = im.ReadUInt16();
                build.mFlags = im.ReadByte();
                build.mnX = im.ReadInt64();
                build.mnY = im.ReadInt64();
                build.mnZ = im.ReadInt64();

                if (build.mCommandType == NetworkBuildCommand.Cube ||
                    build.mCommandType == NetworkBuildCommand.Sphere ||
                    build.mCommandType == NetworkBuildCommand.Cylinder)
                {
                    build.mnRadiusX = im.ReadInt32();
                    build.mnRadiusY = im.ReadInt32();
                    build.mnRadiusZ = im.ReadInt32();
                    build.mbHollow = im.ReadBoolean();
                }

                // Orders outside the frustrum are dropped with a warning.
                if (!frustrum.ContainsNetworkOrder(build))
                {
                    Debug.LogWarning("Network Build Order not in frustrum!");
                    continue;
                }

                Segment segment = frustrum.GetSegment(build.mnX, build.mnY, build.mnZ);
                // An order for a segment that is not loaded goes to mPendingBuildOrders. The
                // warning fires only when the pending count is a multiple of 1000, so at 1000,
                // 2000 and so on.
                if (segment == null)
                {
                    clientThread.mPendingBuildOrders.Add(build);
                    int pendingCount = clientThread.mPendingBuildOrders.Count;
                    if (pendingCount % 1000 == 0)
                    {
                        Debug.LogWarning("received build order for " + TerrainData.GetNameForValue(build.mCubeType, build.mCubeValue) + " in unavailable segment. " + pendingCount + " orders in pending list");
                    }
                    continue;
                }

                // BeginProcessing is called once per segment per packet, however many orders touch
                // that segment.
                if (!segmentBatch.Contains(segment))
                {
                    segmentBatch.Add(segment);
                    segment.BeginProcessing();
                }

                WorldScript.instance.BuildNetwork(segment, build);
            }
        }
        finally
        {
            // Every segment that began processing is ended even if an order throws. After that the
            // batch is cleared and the node worker is kicked once per packet.
            foreach (Segment segment in segmentBatch)
            {
                segment.EndProcessing();
            }
            segmentBatch.Clear();
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
        }
    }

    private void ReadEntityCreation(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();
        WorldFrustrum frustrum = clientThread.mPlayer.mFrustrum;
        try
        {
            for (int i = 0; i < count; ++i)
            {
                eSegmentEntity entityType = (eSegmentEntity)im.ReadInt32();
                Int32 entityID = im.ReadInt32();
                Int64 baseX = im.ReadInt64();
                Int64 baseY = im.ReadInt64();
                Int64 baseZ = im.ReadInt64();

                // Each creation is wrapped as a CreateEntity build order, so it follows the same
                // frustrum, pending-list and batching path as build commands.
                NetworkBuildOrder build = new NetworkBuildOrder();
                build.mCommandType = NetworkBuildCommand.CreateEntity;
                build.mnX = baseX;
                build.mnY = baseY;
                build.mnZ = baseZ;
                build.mnEntityType = (Int32)entityType;
                build.mnEntityId = entityID;

                if (!frustrum.ContainsNetworkOrder(build))
                {
                    Debug.LogWarning("Network Build Order not in frustrum!");
                    continue;
                }

                Segment segment = frustrum.GetSegment(build.mnX, build.mnY, build.mnZ);
                if (segment == null)
                {
                    clientThread.mPendingBuildOrders.Add(build);
                    int pendingCount = clientThread.mPendingBuildOrders.Count;
                    if (pendingCount % 1000 == 0)
                    {
                        Debug.LogWarning("received build order for " + TerrainData.GetNameForValue(build.mCubeType, build.mCubeValue) + " in unavailable segment. " + pendingCount + " orders in pending list");
                    }
                    continue;
                }

                if (!segmentBatch.Contains(segment))
                {
                    segmentBatch.Add(segment);
                    segment.BeginProcessing();
                }

                WorldScript.instance.BuildNetwork(segment, build);

            }
        
        }
        finally
        {
            foreach (Segment segment in segmentBatch)
            {
                segment.EndProcessing();
            }
            segmentBatch.Clear();
            WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
        }
    }

    private SegmentEntity ReadEntityUpdateHeader(NetIncomingMessage im)
    {
        eSegmentEntity entityType = (eSegmentEntity)im.ReadInt32();
        Int32 entityID = im.ReadInt32();
        Int64 baseX = im.ReadInt64();
        Int64 baseY = im.ReadInt64();
        Int64 baseZ = im.ReadInt64();

        // The payload is read into diskBuffer before the segment lookup, so the stream stays
        // aligned even when the entity is not found. A byteCount of 0 leaves the buffer as it was.
        Int32 byteCount = im.ReadInt32();
        if (byteCount > 0)
        {
            if (byteCount > diskBuffer.Length)
            {
                throw new AssertException("[Network] received entity update for type " + entityType + " which is larger than diskbuffer, wtf! ");
            }
            memStream.SetLength(byteCount);
            memStream.Seek(0, SeekOrigin.Begin);
            im.ReadBytes(diskBuffer, 0, byteCount);
        }

        Segment segment = clientThread.mPlayer.mFrustrum.GetSegment(baseX, baseY, baseZ);
        // Only an existing, fully generated and undestroyed segment is searched for the entity.
        if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
        {
            return null;
        }
        SegmentEntity entity = segment.FetchEntity(entityType, entityID);

        return entity;
    }

    private void ReadEntityUpdates(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();
        string entitySizeStatText = string.Empty;
        // Starts just after the count, so the first measured length covers the first entity's
        // header and payload.
        int previousPosition = im.PositionInBytes;
        for (int i = 0; i < count; ++i)
        {
            SegmentEntity entity = ReadEntityUpdateHeader(im);
            if (entity == null)
            {
                continue;
            }

            // The header has already consumed this entity's payload, so skipping it keeps the
            // stream aligned. ReadInterfaceCommandResponse clears the pending ID.
            if (entity.mnInterfaceCommandID != 0)
            {
                //skip entity if waiting for interface command callback
                continue;
            }

            // Debug aid: while right shift is held, floating text marks each updated entity.
            if (WorldScript.RightShiftPressed && FloatingCombatTextManager.Initialised)
            {
                string text = "Upd " + entity.mType;

                FloatingCombatTextManager.instance.QueueText(entity.mnX, entity.mnY, entity.mnZ, 1f, text, Color.green, 1f);
            }

            entity.mrNetworkSyncTimer = 0f;
            entity.ReadNetworkUpdate(memReader);
            entity.mbNetworkUpdated = true;
            // Size stats cover only the first seven iterations that reach this point. Because
            // previousPosition moves only here, a length can include the bytes of entities skipped
            // before it.
            if (i < 7)
            {
                int newPosition = im.PositionInBytes;
                int length = newPosition - previousPosition;
                previousPosition = im.PositionInBytes;
                mnTotalEntityBytes += length;

                entitySizeStatText += i + " " + entity.mType.ToString() + " " + length + " bytes\n";
            }
            
        }

        // Whole-message size, kept as current, peak and running average.
        mnEntityBytes = im.LengthBytes;
        if(mnEntityBytes>mnPeakEntityBytes)
        {
            mnPeakEntityBytes = mnEntityBytes;
        }
        // Moving average with weight 1/25. For example, an average of 100 and a new value of 200
        // give 100 + 100/25 = 104.
        mrAverageEntityBytes += ((((float)mnEntityBytes) - mrAverageEntityBytes) / 25f);

        mPreviousEntityUpdateString = entitySizeStatText;

        mnEntityUpdates = count;

        if(mnEntityUpdates>mnPeakEntityUpdates)
        {
            mnPeakEntityUpdates = mnEntityUpdates;
        }
        
        mrAverageEntityUpdates += (((float)mnEntityUpdates) - mrAverageEntityUpdates) / 25f;

    }
    /// <summary>
    /// Static statistics shared by every instance, written only by ReadEntityUpdates.
    /// </summary>
    public static int mnEntityUpdates;
    public static float mrAverageEntityUpdates;
    public static int mnPeakEntityUpdates;
    public static float mrAverageEntityBytes;
    public static int mnEntityBytes;
    public static int mnPeakEntityBytes;
    public static string mPreviousEntityUpdateString;
    public static int mnTotalEntityBytes;

    private void ReadEntityDeletion(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();
        // Each deletion names its entity by type, ID and segment coordinates. A missing segment or
        // entity is skipped without a warning.
        for (int i = 0; i < count; ++i)
        {
            eSegmentEntity entityType = (eSegmentEntity)im.ReadInt32();
            Int32 entityID = im.ReadInt32();
            Int64 baseX = im.ReadInt64();
            Int64 baseY = im.ReadInt64();
            Int64 baseZ = im.ReadInt64();

            Segment segment = clientThread.mPlayer.mFrustrum.GetSegment(baseX, baseY, baseZ);
            if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed) { continue; }
            SegmentEntity entity = segment.FetchEntity(entityType, entityID);
            if (entity != null)
            {
                EntityManager.instance.DeleteEntity(entity);
            }
            
        }
    }

    private void ReadInterfaceCommandResponse(NetIncomingMessage im)
    {
        Int32 ID = im.ReadInt32();

        bool hasEntity = im.ReadBoolean();
        if (hasEntity)
        {
            SegmentEntity entity = ReadEntityUpdateHeader(im);
            // The update applies only when the entity's pending ID is at most this response's ID.
            // For example, pending 5 with response 5 clears it and applies, while pending 6 with
            // response 5 leaves it pending and ignores the payload.
            if (entity != null && entity.mnInterfaceCommandID <= ID)
            {
                entity.mnInterfaceCommandID = 0;
                entity.ReadNetworkUpdate(memReader);
                entity.mrNetworkSyncTimer = 0f;
                entity.mbNetworkUpdated = true;
                entity.mbNetworkInterfaceUpdated = true;
            }
        }


        // A research block may follow, marked by its own presence flag.
        bool hasResearch = im.ReadBoolean();
        if (hasResearch)
        {
            ExtractResearch(im);
        }
    }

    private void ReadDroppedItemCreation(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();

        for (int i = 0; i < count; ++i)
        {
            Int32 ID = im.ReadInt32();
            Int64 worldX = im.ReadInt64();
            Int64 worldY = im.ReadInt64();
            Int64 worldZ = im.ReadInt64();
            Vector3 offset = new Vector3(im.ReadSingle(), im.ReadSingle(), im.ReadSingle());
            Vector3 velocity = new Vector3(im.ReadSingle(), im.ReadSingle(), im.ReadSingle());

            // The item blob is read and deserialised before the segment check, so items for
            // unavailable segments still consume their bytes and are then skipped.
            Int32 byteCount = im.ReadInt32();
            ReadIntoDiskBuffer(im, byteCount, "dropped item");

            ItemBase item = ItemFile.DeserialiseItem(memReader);

            Segment segment = clientThread.mPlayer.mFrustrum.GetSegment(worldX, worldY, worldZ);
            if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed) { continue; }
            DroppedItemData data = ItemManager.instance.DropClientItem(item, ID, worldX, worldY, worldZ, offset, velocity);
        }
    }

    private void ReadDroppedItemDeletion(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();

        // Removal goes by server ID alone, with no segment check.
        for (int i = 0; i < count; ++i)
        {
            Int32 ID = im.ReadInt32();
            ItemManager.instance.RemoveClientItem(ID);
        }
    }

    private void ReadDroppedItemUpdate(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();

        for (int i = 0; i < count; ++i)
        {
            // Position and in-block offset replace the item's current placement, keyed by server
            // ID.
            Int32 ID = im.ReadInt32();
            Int64 worldX = im.ReadInt64();
            Int64 worldY = im.ReadInt64();
            Int64 worldZ = im.ReadInt64();
            float offsetX = im.ReadSingle();
            float offsetY = im.ReadSingle();
            float offsetZ = im.ReadSingle();

            ItemManager.instance.UpdateClientItem(ID, worldX, worldY, worldZ, new Vector3(offsetX, offsetY, offsetZ));
        }
    }

    private void ReadDroppedItemPickup(NetIncomingMessage im)
    {
        // One length-prefixed buffer holds droppedCount items back to back. Each one is added to
        // the inventory and becomes the last collected item.
        Int32 droppedCount = im.ReadInt32();
        Int32 byteCount = im.ReadInt32();
        ReadIntoDiskBuffer(im, byteCount, "item pickup");

        for (int i = 0; i < droppedCount; ++i)
        {
            ItemBase item = ItemFile.DeserialiseItem(memReader);
            clientThread.mPlayer.mInventory.AddItem(item);
            WorldScript.instance.localPlayerInstance.mLastCollectedItem = item;
        }
    }

    private void ReadDropItemCommandResponse(NetIncomingMessage im)
    {
        // Links an item this client dropped under a local ID to the ID the server assigned. A
        // missing local item is only logged.
        Int32 localID = im.ReadInt32();
        Int32 serverID = im.ReadInt32();

        if (!ItemManager.instance.UpdateServerID(localID, serverID))
        {
            Debug.LogWarning("[Network] Received server ID " + serverID + " for local item ID " + localID + ", but that item does not exist.");
        }
    }

    private void ReadMobCreation(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();
        for (int i = 0; i < count; ++i)
        {
            // Each mob has its own length-prefixed blob, so a skipped mob still consumes its
            // bytes.
            Int32 byteCount = im.ReadInt32();
            ReadIntoDiskBuffer(im, byteCount, "mob creation");

            MobEntity mob = MobFile.DeserialiseMob(memReader, true);
            // A mob already known by its server ID is skipped.
            MobEntity existingMob = MobManager.instance.GetMobByID(mob.mnServerID);
            if (existingMob != null)
            {
                // was created after some lag-inducing cliffhanger it seems
                continue;
            }

            // These zero-coordinate checks only log. The mob still goes on to the segment lookup.
            if(mob.mnX==0)
            {
                Debug.LogError("Very unlikley mob spawn of "+mob.mnX+":"+ mob.mnY+":"+ mob.mnZ);
            }

            if (mob.mnY == 0)
            {
                Debug.LogError("Very unlikley mob spawn of " + mob.mnX + ":" + mob.mnY + ":" + mob.mnZ);
            }
            if (mob.mnZ == 0)
            {
                Debug.LogError("Very unlikley mob spawn of " + mob.mnX + ":" + mob.mnY + ":" + mob.mnZ);
            }
            Segment segment = clientThread.mPlayer.mFrustrum.GetSegment(mob.mnX, mob.mnY, mob.mnZ);
            // Placement happens only in a ready segment: the mob is registered with MobManager,
            // added to the segment, and then its game object is spawned.
            if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed) { continue; }
            mob.mSegment = segment;
            MobManager.instance.AddMob(mob);
            segment.AddMob(mob, false);
            mob.SpawnGameObject();
        }
    }

    private void ReadMobUpdate(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();
        for (int i = 0; i < count; ++i)
        {
            MobEntity mob = ReadMobUpdateHeader(im);
            if (mob != null)
            {
                // A null result from the header means its payload was read but not applied.
                mob.ReadNetworkUpdate(memReader, mob.GetVersion());
            }
            else
            {
                Debug.Log("Failed to perform mob update for mob probably due to null segment");
            }
        }
    }

    private MobEntity ReadMobUpdateHeader(NetIncomingMessage im)
    {
        // Out-of-range types are only logged, and the value is still cast and used.
        int typeI = im.ReadInt32();
        if (typeI < 0)
        {
            Debug.LogError("Cannot instantiate mob type " + typeI+" in ReadMobUpdateHeader");
        }
        if (typeI > 23)
        {
            Debug.LogError("Cannot instantiate mob type " + typeI + " in ReadMobUpdateHeader");
        }
        MobType type = (MobType)typeI;
        Int32 mobID = im.ReadInt32();
        Int64 baseX = im.ReadInt64();
        Int64 baseY = im.ReadInt64();
        Int64 baseZ = im.ReadInt64();
        // Low coordinates are only logged, and the values are still used for the lookup.
        if (baseX < 100000)
        {
            Debug.LogError("Error, mob position is bollocks" + baseX);
        }
        if (baseY < 100000)
        {
            Debug.LogError("Error, mob position is bollocks" + baseY);
        }
        if (baseZ < 100000)
        {
            Debug.LogError("Error, mob position is bollocks" + baseZ);
        }

        float offsetX = im.ReadSingle();
        float offsetY = im.ReadSingle();
        float offsetZ = im.ReadSingle();
        Vector3 offset = new Vector3(offsetX, offsetY, offsetZ);

        float lookX = im.ReadSingle();
        float lookY = im.ReadSingle();
        float lookZ = im.ReadSingle();
        Vector3 look = new Vector3(lookX, lookY, lookZ);

        Int32 health = im.ReadInt32();
        Int32 byteCount = im.ReadInt32();
        // The payload is read before the segment and mob lookups, so the stream stays aligned
        // whatever they find.
        if (byteCount > 0)
        {
            if (byteCount > diskBuffer.Length)
            {
                throw new AssertException("[Network] received mob update for type " + type + " which is larger than diskbuffer, wtf! (" + byteCount + " was more than "+ diskBuffer.Length);
            }
            memStream.SetLength(byteCount);
            memStream.Seek(0, SeekOrigin.Begin);
            im.ReadBytes(diskBuffer, 0, byteCount);
        }

        Segment segment = clientThread.mPlayer.mFrustrum.GetSegment(baseX, baseY, baseZ);
        if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
        {
            return null;
        }

        // An unknown mob triggers a MobRequest to the server, and null is returned.
        MobEntity mob = MobManager.instance.GetMobByID(mobID);
        if (mob == null)
        {
            Debug.Log("Unable to locate mob with ID" + mobID);
            NetworkManager.instance.mClientThread.io.SendMobRequest(mobID);
        }
        else
        {
            mob.NetworkPositionUpdate(baseX, baseY, baseZ, offset, look);
            // Start health is raised to the current health before the new value is written. For
            // example, start 100 and current 120 make start 120, and then the received health
            // replaces the current value.
            if (mob.mnHealth > mob.mnStartHealth)
            {
                mob.mnStartHealth = mob.mnHealth;
            }
            mob.mnHealth = health;
        }

        return mob;
    }

    private void ReadMobDeletion(NetIncomingMessage im)
    {
        Int32 count = im.ReadInt32();
        for (int i = 0; i < count; ++i)
        {
            // The first Int32 of each entry is read and discarded. Only the ID is used.
            im.ReadInt32();
            Int32 ID = im.ReadInt32();
            MobManager.instance.RemoveClientMob(ID);
        }
    }

    public bool ReadIncomingPackets()
    {
        // Drains every queued message in one call and returns true if at least one was read.
        bool receivedData = false;

        NetIncomingMessage im;
        while ((im = clientThread.mClient.ReadMessage()) != null)
        {
            switch (im.MessageType)
            {
                case NetIncomingMessageType.DebugMessage:
                case NetIncomingMessageType.VerboseDebugMessage:
                case NetIncomingMessageType.WarningMessage:
                case NetIncomingMessageType.ErrorMessage:
                    string text = im.ReadString();
                    Debug.Log("[Network] Received: " + text);
                    break;
                case NetIncomingMessageType.StatusChanged:
                    HandleConnectionStatusChange(im);
                    break;
                case NetIncomingMessageType.Data:
                    ReadIncomingMessage(im);
                    break;
                case NetIncomingMessageType.UnconnectedData:
                    ReadUnconnectedMessage(im);
                    break;
                default:
                    ServerConsole.DoServerString("[Network] Received unhandled message type: " + im.MessageType + " " + im.LengthBytes + " bytes");
                    break;
            }
            // Only messages with a non-zero length are handed back to the client for recycling.
            if (im.LengthBytes > 0)
            {
                clientThread.mClient.Recycle(im);
            }
            receivedData = true;
        }
        return receivedData;
    }

    private void HandleConnectionStatusChange(NetIncomingMessage im)
    {
        // Lidgren places the status byte and a reason string at the start of a StatusChanged
        // message.
        NetConnectionStatus status = (NetConnectionStatus)im.ReadByte();
        string reason = im.ReadString();

        Debug.Log("[Network] " + status.ToString() + ": " + reason);

        // Connected moves the state to Handshake and sends Hello. Any other status, including
        // intermediate ones, takes the disconnect branch below and triggers CleanUpInternal.
        if (status == NetConnectionStatus.Connected)
        {
            clientThread.serverEndPoint = im.SenderEndPoint;
            clientThread.mConnectionState = eNetworkConnectionState.Handshake;
            NetworkManager.ConnectionStatusMessage = "Connected";
            NetworkManager.ConnectionInfoMessage = "Connected to host!";
            SendHello();
        }
        else
        {
            NetworkManager.ConnectionStatusMessage = "Disconnected";
            NetworkManager.ConnectionInfoMessage = "Reason: " + reason;
            // On the main menu the failure is also shown, together with a retry button.
            if (GameState.State == GameStateEnum.MainMenu)
            {
                MainMenuCamScript.mbNetworkConnectFailed = true;
                NetworkManager.ConnectionShowButton = true;
            }
            clientThread.CleanUpInternal();
        }
    }

    private void ReadIncomingMessage(NetIncomingMessage im)
    {
        // The first Int32 of every data message is the packet type. Each reader then consumes the
        // rest.
        NetworkServerPacketType type = (NetworkServerPacketType)im.ReadInt32();

        switch (type)
        {
            case NetworkServerPacketType.Error:
            case NetworkServerPacketType.Unknown:
                Debug.LogWarning("[Network] Received bad data packet from server");
                return;
            case NetworkServerPacketType.ServerInfo:
                ReadServerInfo(im);
                break;
            case NetworkServerPacketType.ServerAck:
                ReadServerAck(im);
                break;
            case NetworkServerPacketType.WorldViewInformation:
                ReadWorldViewInformation(im);
                break;
            case NetworkServerPacketType.CreativePlayerData:
                ReadCreativePlayerData(im);
                break;
            case NetworkServerPacketType.SurvivalPlayerData:
                // Missing item entries are only logged. The packet is still read.
                if (!ItemEntry.mbEntriesLoaded)
                {
                    Debug.LogError("Error, Client recieved SurvivalPlayerData but hasn't loaded items!");
                }
                
                ReadSurvivalPlayerData(im);
                break;
            case NetworkServerPacketType.SurvivalPlayerDataInventory:
                if (!ItemEntry.mbEntriesLoaded)
                {
                    Debug.LogError("Error, Client recieved SurvivalPlayerData but hasn't loaded items!");
                }
                ReadSurvivalPlayerInventory(im);
                break;
            case NetworkServerPacketType.PlayerJoined:
                ReadPlayerJoined(im);
                break;
            case NetworkServerPacketType.PlayerLeft:
                ReadPlayerLeft(im);
                break;
            case NetworkServerPacketType.ChatUpdate:
                ReadChatUpdate(im);
                break;
            case NetworkServerPacketType.CustomDesigns:
                ReadCustomDesigns(im);
                break;
            case NetworkServerPacketType.CustomSlotAssignments:
                ReadCustomSlotAssignments(im);
                break;
            case NetworkServerPacketType.SegmentContent:
                ReadSegmentContent(im);
                break;
            case NetworkServerPacketType.FrustrumShift:
                ReadFrustrumShift(im);
                break;
            case NetworkServerPacketType.FrustrumComplete:
                HandleFrustrumComplete();
                break;
            case NetworkServerPacketType.PlayerUpdate:
                ReadPlayerUpdate(im);
                break;
            case NetworkServerPacketType.PlayerTeleport:
                ReadPlayerTeleport(im);
                break;
            case NetworkServerPacketType.BuildCommands:
                ReadBuildCommands(im);
                break;
            case NetworkServerPacketType.EntityCreation:
                ReadEntityCreation(im);
                break;
            case NetworkServerPacketType.EntityUpdates:
                ReadEntityUpdates(im);
                break;
            case NetworkServerPacketType.EntityDeletion:
                ReadEntityDeletion(im);
                break;
            case NetworkServerPacketType.InterfaceCommandResponse:
                ReadInterfaceCommandResponse(im);
                break;
            case NetworkServerPacketType.DroppedItemCreation:
                ReadDroppedItemCreation(im);
                break;
            case NetworkServerPacketType.DroppedItemUpdate:
                ReadDroppedItemUpdate(im);
                break;
            case NetworkServerPacketType.DroppedItemDeletion:
                ReadDroppedItemDeletion(im);
                break;
            case NetworkServerPacketType.DroppedItemPickup:
                ReadDroppedItemPickup(im);
                break;
            case NetworkServerPacketType.DropItemCommandResponse:
                ReadDropItemCommandResponse(im);
                break;
            case NetworkServerPacketType.MobCreation:
                ReadMobCreation(im);
                break;
            case NetworkServerPacketType.MobUpdate:
                ReadMobUpdate(im);
                break;
            case NetworkServerPacketType.MobDeletion:
                ReadMobDeletion(im);
                break;
            case NetworkServerPacketType.SharedResearchUpdate:
                ReadSharedResearchUpdate(im);
                break;
            case NetworkServerPacketType.FullResearchState:
                ReadFullResearchState(im);
                break;
            default:
                Debug.Log("[Network] Received unhandled message type: " + type.ToString());
                break;
        }
    }

    /// <summary>
    /// Unconnected data is accepted and left unread.
    /// </summary>
    public void ReadUnconnectedMessage(NetIncomingMessage im)
    {

    }
}
