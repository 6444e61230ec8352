/*
 * Server-side packet layer over Lidgren: it encodes messages for connected clients and decodes
 * what they send back. ReadIncomingPackets drains the Lidgren queue. Status changes go to
 * HandleStatusChange, data goes to ReadIncomingMessage (which dispatches on a leading int packet
 * type), and unconnected datagrams go to ReadUnconnectedMessage. A joining client walks a fixed
 * sequence: Query or Hello gets ServerInfo, HandshakeAck gets an ack and a player load, then world
 * view, player data and LoadingFinished, and its first PlayerUpdate marks it Playing. Per-tick
 * Send methods serialise lists queued on the connection or on this object and clear them once
 * sent. One fixed byte buffer, with a MemoryStream, writer and reader over it, is shared scratch
 * space: each user seeks to 0, serialises, then copies Position bytes out, so no two uses may
 * overlap.
 */
using UnityEngine;
using Lidgren.Network;
using System;
using System.IO;
using System.Collections.Generic;

public class NetworkServerIO
{
	/// <summary>
	/// Shared scratch bytes behind memStream. Blobs are serialised here first so their length is
	/// known before they are copied into a message, or received here so they can be deserialised.
	/// </summary>
	byte[] diskBuffer;
	DiskSerialiser mDiskSerialiser;
	/// <summary>
	/// Fixed-capacity stream over diskBuffer. memWriter and memReader share it, and so share its
	/// Position; a blob larger than the buffer makes the stream throw rather than grow.
	/// </summary>
	MemoryStream memStream;
	BinaryWriter memWriter;
	BinaryReader memReader;

	NetworkServerThread serverThread;

	/// <summary>
	/// Segments already opened with BeginProcessing during one ReadBuildCommands call, so each is
	/// opened and closed exactly once per batch however many orders hit it.
	/// </summary>
	HashSet<Segment> segmentBatch;

	/// <summary>
	/// Designs waiting for SendDesignList, which writes them all to one connection and then empties
	/// the list.
	/// </summary>
	public List<CustomObjectDesign> designSendList;
	/// <summary>
	/// Slot assignments waiting for SendCustomSlotAssignments, which broadcasts and then empties
	/// the list.
	/// </summary>
	public List<NetworkCustomSlotAssignment> customSlotAssignmentList;

	//-Chat

	public List<ChatLine> chatSendList;

	//-Research

	public List<CubeType> mResearchScans;
	/// <summary>
	/// Shared-research changes gathered between SendSharedResearchUpdate calls. Together with
	/// mResearchScans, all four lists are sent and cleared together, and they are kept when no
	/// client is Playing.
	/// </summary>
	public List<CubeType> mResearchBlocks;
	public List<string>   mResearchRecipes;
	public List<string>   mResearchProjects;

	public bool           mbResearchRPUpdate;

	/// <summary>
	/// Largest mob update batch seen so far. Starting at -1 makes the first SendMobUpdates call log
	/// a peak even for an empty batch.
	/// </summary>
	private int mnPeakMobUpdates = -1;

	//-Logic

	public NetworkServerIO(NetworkServerThread serverThread)
	{
		this.serverThread = serverThread;

		// 15 * 65536 = 983040 bytes. This caps any single serialised segment, design, item block
		// or research block, because MemoryStream over a supplied array cannot expand.
		diskBuffer = new byte[15*65536];
		memStream = new MemoryStream(diskBuffer);
		memWriter = new BinaryWriter(memStream);
		memReader = new BinaryReader(memStream);

		mDiskSerialiser = new DiskSerialiser();

		segmentBatch = new HashSet<Segment>();
		designSendList = new List<CustomObjectDesign>();
		customSlotAssignmentList = new List<NetworkCustomSlotAssignment>();

		chatSendList = new List<ChatLine>();

		mResearchScans    = new List<CubeType>();
		mResearchBlocks   = new List<CubeType>();
		mResearchRecipes  = new List<string>();
		mResearchProjects = new List<string>();
	}

	/// <summary>
	/// Answers a client Query with QueryResp on channel 0. The player count adds one to
	/// mnCurrentPlayerCount when WorldScript.mbHasPlayer is false, so a host without a local player
	/// counts the querying client. For example, 2 plus 1 gives 3. The mod list is appended last.
	/// </summary>
	void SendServerQuery(NetConnection targetConnection)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage();

		om.Write((int)NetworkServerPacketType.QueryResp);
		om.Write(serverThread.mServerName);
		om.Write(serverThread.mbIsDedicated);

		om.Write((int)WorldScript.meGameMode);
		om.Write(serverThread.mrUpdateInterval);

		//Add the player we sent to the server anyway!
		om.Write(serverThread.mnCurrentPlayerCount + (WorldScript.mbHasPlayer ? 0 : 1));
		om.Write(serverThread.mnMaxPlayerCount);

		AddServerModsToMessage (om);

		Debug.Log("[Network] Sent server query");

		serverThread.mServer.SendMessage(om, targetConnection, NetDeliveryMethod.ReliableOrdered, 0);
	}

	//-----------------------------------------------------

	public void AddServerModsToMessage(NetOutgoingMessage msg){
		// Lists only activated mods that have a configuration entry and are not local mods. Mods
		// without an entry are skipped silently, and a null mModSettings gives an empty list. The
		// XML string is written in every case, so SendServerQuery and SendServerInfo keep a fixed
		// layout for the reader.
		ModServerSettings serverSettings = new ModServerSettings ();
		if (ModManager.mModSettings != null) {
			foreach (ActivatedMod mod in ModManager.mModSettings.Mods) {
				ModConfiguration currentConfiguration;
				if (ModManager.mModConfigurations.ModsById.TryGetValue (mod.Id, out currentConfiguration)) {
					if (!currentConfiguration.IsLocalMod) {
						ServerMod server = new ServerMod ();
						server.Id = mod.Id;
						server.Name = currentConfiguration.Name;
						server.Version = mod.Version;
						server.IsServerOnlyMod = currentConfiguration.IsServerOnlyMod;
						serverSettings.Mods.Add (server);
					}
				}
			}
		}
		string modList = XMLParser.SerializeObject (serverSettings, typeof(ModServerSettings));
		msg.Write (modList);
	}

	/// <summary>
	/// Answers an accepted Hello on channel 0 with the world rules a client needs before the
	/// handshake. The field order here is the wire format, so any change must be mirrored in the
	/// client reader.
	/// </summary>
	public void SendServerInfo(NetConnection targetConnection)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage();

		om.Write((int)NetworkServerPacketType.ServerInfo);
		om.Write(serverThread.mServerName);
		om.Write(serverThread.mbIsDedicated);

		om.Write((int)WorldScript.meGameMode);
		om.Write(serverThread.mrUpdateInterval);

		// High-precision Lidgren timestamp, placed between the update interval and the world
		// settings, for the client to read with ReadTime.
		om.WriteTime(true);

		om.Write(WorldScript.instance.mWorldData.mnResourceLevel);
		om.Write(WorldScript.instance.mWorldData.mnPowerLevel);
		om.Write(WorldScript.instance.mWorldData.mnConveyorLevel);
		om.Write(WorldScript.instance.mWorldData.mnDayLevel);
		om.Write(WorldScript.instance.mWorldData.mnMobLevel);
		om.Write(WorldScript.instance.mWorldData.mbRushMode);

		om.Write(WorldScript.instance.mWorldData.mrRushTimer);
		om.Write((int)WorldScript.instance.mWorldData.meDeathEffect);
		om.Write(WorldScript.instance.mWorldData.mnWorldSeed);

		om.Write(WorldScript.instance.mWorldData.mrGravity);
		om.Write(WorldScript.instance.mWorldData.mrMaxFallingSpeed);

		om.Write(WorldScript.instance.mWorldData.mrMovementSpeed);
		om.Write(WorldScript.instance.mWorldData.mrJumpSpeed);

		om.Write(WorldScript.instance.mWorldData.mnSharedResearchMode);

		om.Write(UniStormWeatherSystem_C.instance.currentTimeOfDay);

		om.Write(WorldScript.instance.mWorldData.mrWorldTimePlayed);

		AddServerModsToMessage (om);

		// Mod mappings follow the mod list as a second XML string, so a client reads two strings
		// here.
		string modmappings = XMLParser.SerializeObject (ModManager.mModMappings, typeof(ModMappings));
		om.Write (modmappings);

		Debug.Log("[Network] Sent server info");

		serverThread.mServer.SendMessage(om, targetConnection, NetDeliveryMethod.ReliableOrdered, 0);
	}

	/// <summary>
	/// HandshakeResp carries no payload beyond its type. ReadHandshakeAck sends it only after the
	/// ban and whitelist checks pass.
	/// </summary>
	public void SendServerAck(NetConnection targetConnection)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage();

		om.Write((int)NetworkServerPacketType.HandshakeResp);

		Debug.Log("[Network] Sent server ack");

		serverThread.mServer.SendMessage(om, targetConnection, NetDeliveryMethod.ReliableOrdered, 0);
	}

	/// <summary>
	/// Respond to a client's 'initial world data' request with enough information for them to
	/// instance a world frustrum and request segments.
	/// </summary>
	public void SendWorldViewInformation(NetConnection targetConnection, Player player)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage();

		om.Write((int)NetworkServerPacketType.InitialWorldDataResp);
		// The reply needs the player's frustrum to exist already; HandleRequestInitialWorldData
		// requests it just before calling this.
		AddWorldViewInformation(om, player);

		serverThread.mServer.SendMessage(om, targetConnection, NetDeliveryMethod.ReliableOrdered, 0);
	}

	/// <summary>
	/// Creative initial data is the hotbar followed by the buildable and non-buildable custom slot
	/// lists.
	/// </summary>
	public void SendCreativePlayerData(NetConnection targetConnection, Player player)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage();

		om.Write((int)NetworkServerPacketType.InitialPlayerDataResp);
		AddHotBarConfig(om, player);
		AddCustomLists(om);

		serverThread.mServer.SendMessage(om, targetConnection, NetDeliveryMethod.ReliableOrdered, 0);
	}

	public void SendSurvivalPlayerDataInventory(NetConnection targetConnection, Player player)
	{
		ServerConsole.DebugLog("Sending SendSurvivalPlayerDataInventory to " + player.mUserName, ConsoleMessageType.Trace);
		NetOutgoingMessage om = serverThread.mServer.CreateMessage();

		om.Write((int)NetworkServerPacketType.InitialPlayerDataInventoryResp);
		// Inventory first, then hotbar. A client reads them in that order from one
		// InitialPlayerDataInventoryResp message, and the trace logs show the running message size
		// after each part.
		AddInventory(om, player);

		ServerConsole.DebugLog("[Inv totalled " + om.LengthBytes + " bytes]", ConsoleMessageType.Trace);

		AddHotBarConfig(om, player);

		ServerConsole.DebugLog("[HB sets len to " + om.LengthBytes + " bytes]", ConsoleMessageType.Trace);

		ServerConsole.DebugLog("Sending SendSurvivalPlayerDataInventory message to " + player.mUserName + " of size " + om.LengthBytes + " bytes", ConsoleMessageType.Trace);

		serverThread.mServer.SendMessage(om, targetConnection, NetDeliveryMethod.ReliableOrdered, 0);

		ServerConsole.DebugLog("Finished Sending SendSurvivalPlayerDataInventory to [" + player.mUserName + "]", ConsoleMessageType.Trace);
	}

	public void SendSurvivalPlayerData(NetConnection targetConnection, Player player)
	{
		Debug.LogError("DO NOT CALL THIS!");
	}

	/// <summary>
	/// Layout: the recipient's id and block position, the frustrum size and array offsets, the next
	/// skin and gender, then the other players. Each other player is written as
	/// AddInitialPlayerData, with the local host player first when one exists.
	/// </summary>
	void AddWorldViewInformation(NetOutgoingMessage msg, Player player)
	{
		msg.Write(player.mnID);

		msg.Write(player.mnWorldX);
		msg.Write(player.mnWorldY);
		msg.Write(player.mnWorldZ);

		msg.Write(player.mFrustrum.mnLoadDim);
		msg.Write(player.mFrustrum.mArrayOffsetX);
		msg.Write(player.mFrustrum.mArrayOffsetY);
		msg.Write(player.mFrustrum.mArrayOffsetZ);

		msg.Write(player.mnNextSkin);
		msg.Write(player.mnNextGender);

		// Counts everyone, including a non-headless host's local player, then writes one less to
		// drop the recipient. For example, 3 connections plus a host player gives 4 - 1 = 3 other
		// players. This assumes the recipient is one of the connections.
		int playerCount = serverThread.connections.Count;
		if (!PersistentSettings.mbHeadlessServer && serverThread.mLocalPlayer != null) {
            playerCount++;
        }
		msg.Write(playerCount-1);

		if (serverThread.mLocalPlayer != null && !PersistentSettings.mbHeadlessServer) {
			AddInitialPlayerData (msg, serverThread.mLocalPlayer);
		}
		for (int i = 0; i < serverThread.connections.Count; i++) {
			Player otherPlayer = serverThread.connections [i].mPlayer;
			// Skipped by reference, which matches the minus one in the count above.
			if (otherPlayer == player) {
				continue;
			}
			AddInitialPlayerData (msg, otherPlayer);
		}
	}

	/// <summary>
	/// Identity, then the weapon as an int, then the full AddPlayerUpdate block, which writes the
	/// weapon again as a byte.
	/// </summary>
	void AddInitialPlayerData(NetOutgoingMessage msg, Player otherPlayer)
	{
		msg.Write(otherPlayer.mnID);

		msg.Write(otherPlayer.mUserID);
		msg.Write(otherPlayer.mUserName);

		msg.Write((int)otherPlayer.mCurrentWeapon);

		AddPlayerUpdate (msg, otherPlayer);
	}

	/// <summary>
	/// Quantises a value in [-1, 1] to an sbyte by scaling by 127 and truncating toward zero; for
	/// example, 0.5 becomes 63.5 and then 63, and -0.5 becomes -63. Values outside the range are
	/// clamped to ±1 and logged with a stack trace, not rejected.
	/// </summary>
	public static sbyte FloatToByte(float lrIn)
	{
		if (lrIn < -1f) {
			Debug.LogError ("Error, your assumption on FloatToByte was incorrect!" + lrIn.ToString ("F8") + ":" + System.Environment.StackTrace);
			lrIn = -1f;
		}
		if (lrIn > 1f) {
			Debug.LogError ("Error, your assumption on FloatToByte was incorrect!" + lrIn.ToString ("F8") + ":" + System.Environment.StackTrace);
			lrIn = 1f;
		}

		int llVal = (int)(lrIn * 127f);
		if (llVal < -127) {
			llVal = -127;
			Debug.LogError ("Error, your assumption on FloatToByte was incorrect!" + lrIn.ToString ("F8") + ":" + System.Environment.StackTrace);
		}
		if (llVal > 127) {
			llVal = 127;
			Debug.LogError ("Error, your assumption on FloatToByte was incorrect!" + lrIn.ToString ("F8") + ":" + System.Environment.StackTrace);
		}

		sbyte lOut = (sbyte)llVal;

		return lOut;
	}

	/// <summary>
	/// Inverse of FloatToByte, with about 1/127 precision: 63 gives 0.496, and 127 or -127 give ±1.
	/// Its codes use 127 as the scale, so -128 (never produced by FloatToByte) decodes to about
	/// -1.008.
	/// </summary>
	public static float ByteToFloat(sbyte lIn)
	{
		float lOut = lIn / 127f;
		
		return lOut;
	}

	/// <summary>
	/// Writes the static SpiderBody state. It has a single instance, so one copy is appended to the
	/// end of each PlayerUpdate broadcast, not one per player.
	/// </summary>
	private void AddSpiderBotUpdate(NetOutgoingMessage msg)
	{
		msg.Write(SpiderBody.mTargetX);
        msg.Write(SpiderBody.mTargetY);
        msg.Write(SpiderBody.mTargetZ);

        msg.Write(SpiderBody.mCurrentX);
        msg.Write(SpiderBody.mCurrentY);
        msg.Write(SpiderBody.mCurrentZ);

        msg.Write(SpiderBody.mbDockingAtBase);
        msg.Write(SpiderBody.mbDockedAtBase);

		msg.Write(SpiderBody.mbFrontBlastersFitted);
		msg.Write(SpiderBody.mbUnderBlastersFitted);
		msg.Write(SpiderBody.mbPulseRifleFitted);

		msg.Write(SpiderBody.mrCurrentPower);

		msg.Write(SpiderBody.mnUpgradeLevel);

		msg.Write(SpiderBody.MinTargetDistance);
		msg.Write(SpiderBody.TargetDistance);

		msg.Write(SpiderBody.UnderBlaster_ServerID);
		msg.Write(SpiderBody.CannonL_ServerID);
		msg.Write(SpiderBody.CannonR_ServerID);
		msg.Write(SpiderBody.PulseL_ServerID);
		msg.Write(SpiderBody.PulseR_ServerID);

		msg.Write(SpiderBody.HeadX);
		msg.Write(SpiderBody.HeadY);
		msg.Write(SpiderBody.HeadZ);
	}

	/// <summary>
	/// Per-player state block shared by join data and the periodic broadcast. Whole-block
	/// coordinates are exact. Block offset, facing, look and power are each one byte through
	/// FloatToByte, so they must stay within [-1, 1]. Velocity keeps full floats because it is not
	/// bounded that way.
	/// </summary>
	private void AddPlayerUpdate(NetOutgoingMessage msg, Player otherPlayer)
	{
		//Let the client handle the rectification on the position as much as possible 
		msg.Write(otherPlayer.mnWorldX);
		msg.Write(otherPlayer.mnWorldY);
		msg.Write(otherPlayer.mnWorldZ);

		msg.Write(FloatToByte(otherPlayer.mBlockOffset.x));
		msg.Write(FloatToByte(otherPlayer.mBlockOffset.y));
		msg.Write(FloatToByte(otherPlayer.mBlockOffset.z));

		msg.Write(FloatToByte(otherPlayer.mForward.x));
		msg.Write(FloatToByte(otherPlayer.mForward.y));
		msg.Write(FloatToByte(otherPlayer.mForward.z));

		msg.Write(FloatToByte(otherPlayer.mLook.x));
		msg.Write(FloatToByte(otherPlayer.mLook.y));
		msg.Write(FloatToByte(otherPlayer.mLook.z));

		msg.Write(otherPlayer.mVelocity.x);
		msg.Write(otherPlayer.mVelocity.y);
		msg.Write(otherPlayer.mVelocity.z);

		msg.Write(otherPlayer.mBuildType);
		msg.Write(otherPlayer.mBuildValue);
		msg.Write(otherPlayer.mBuildItem);
		msg.Write(FloatToByte(otherPlayer.mrNetworkPowerNormalised));

		msg.Write((byte)otherPlayer.mCurrentWeapon);

		msg.Write((byte)otherPlayer.mnTorchLightLevel);

		// Narrowing casts: skin and gender above 65535, or a torch level above 255, would wrap.
		msg.Write((UInt16)otherPlayer.mnCurrentSkin);
		msg.Write((UInt16)otherPlayer.mnCurrentGender);

		msg.Write(otherPlayer.mbJetPackActive);
		msg.Write(otherPlayer.mbAFK);
		msg.Write(otherPlayer.mbHasMK2BuildGun);
		msg.Write(otherPlayer.mbTyping);
	}

	void AddInventory(NetOutgoingMessage msg, Player player)
	{

		// Sending a half-loaded inventory would overwrite the client's copy, so this throws
		// instead. The exception leaves the send method before anything is sent.
		if (!player.mInventory.mbReady) {
			Debug.LogError("We're trying to send the inventory but it's not loaded!");
			throw new AssertException("ASSERT : We're trying to send the inventory but it's not loaded!");
		}

		int itemCount = 0;
		// Resets the shared buffer. The 10 x 8 grid is walked in row order and every slot,
		// including empty ones, is passed to SerialiseItem, so the blob has one record per slot.
		// ReadInventoryBackup reads back the same 80-slot layout.
		memStream.Seek(0, SeekOrigin.Begin);

		for (int i = 0; i < 10; i++) {
			for (int j = 0; j < 8; j++) {
				ItemFile.SerialiseItem(player.mInventory.maItemInventory[i, j], memWriter);
				if (player.mInventory.maItemInventory[i, j] != null) {
					itemCount++;
				}
			}
		}

		// Position after the loop is the blob length. It is written before the raw bytes so the
		// client knows how much to take.
		int itemDataSize = (int)memStream.Position;

		msg.Write(itemDataSize);    // Writer(Raw memory to network buffer) is same interface as std C
		msg.Write(diskBuffer, 0, itemDataSize);

		Debug.Log("Sending player inventory to " + player.mUserName + " with " + itemCount + " items!");
	}

	/// <summary>
	/// Appends the research points, then four sections: scans, known blocks, recipe names and
	/// project keys, each led by an int count. Unlike AddInventory, the blob is copied with no
	/// length prefix, so the reader must parse it by the counts.
	/// </summary>
	void AddResearch(NetOutgoingMessage msg, Player player)
	{
		msg.Write(player.mResearch.mnResearchPoints);

		memStream.Seek(0, SeekOrigin.Begin);

		int itemCount = 0;
        // Count back-patching: the offset is remembered, 0 is written as a placeholder, entries
        // follow, and a non-zero total is written over the placeholder before seeking back to the
        // end. For example, 3 scans leave 3 at offset 0 and the entries after it.
        long countPos = memStream.Position;

		memWriter.Write(0); // scans

		for(int i = 0; i < player.mResearch.mBlockScans.Count; i++)
		{
            CubeType c = player.mResearch.mBlockScans[i];
            // Invalid scans are skipped and not counted, so the count can be smaller than
            // mBlockScans.Count.
            if(c == CubeType.Invalid)
                continue;
            memWriter.Write(c.type);
            memWriter.Write(c.value);
            itemCount++;
		}

        if(itemCount > 0)
        {
            long tempPos = memStream.Position;
			memStream.Seek(countPos, SeekOrigin.Begin);
            memWriter.Write(itemCount);
			memStream.Seek(tempPos, SeekOrigin.Begin);
        }

		itemCount = 0;
		countPos = memStream.Position;

		memWriter.Write(0); // blocks

		for (int i = 0; i < player.mResearch.mKnownBlocks.Count; i++)
		{
            CubeType c = player.mResearch.mKnownBlocks[i];
            memWriter.Write(c.type);
            memWriter.Write(c.value);
            itemCount++;
		}

		// An empty known-block list is still sent, with count 0, after a warning.
		if (itemCount == 0)
		{
			Debug.LogWarning("Sending empty knowledge list. player should always have starting knowledge!");
		}

		if(itemCount > 0)
        {
            long tempPos = memStream.Position;
            memStream.Seek(countPos, SeekOrigin.Begin);
            memWriter.Write(itemCount);
            memStream.Seek(tempPos, SeekOrigin.Begin);
        }

		itemCount = 0;
		countPos = memStream.Position;

		memWriter.Write(0); // recipes

		for(int i = 0; i < player.mResearch.mKnownRecipes.Count; i++)
		{
			string recipeName = player.mResearch.mKnownRecipes[i];
			memWriter.Write(recipeName);
			itemCount++;
		}

		if(itemCount > 0)
        {
	        long tempPos = memStream.Position;
        	memStream.Seek(countPos, SeekOrigin.Begin);
        	memWriter.Write(itemCount);
        	memStream.Seek(tempPos, SeekOrigin.Begin);
        }

		itemCount = 0;
        countPos = memStream.Position;

        memWriter.Write(0); // projects

		for(int i = 0; i < player.mResearch.mKnownProjects.Count; i++)
		{
			ResearchDataEntry entry = player.mResearch.mKnownProjects[i];
			memWriter.Write(entry.Key);
			itemCount++;
		}

		if(itemCount > 0)
        {
            long tempPos = memStream.Position;
            memStream.Seek(countPos, SeekOrigin.Begin);
            memWriter.Write(itemCount);
            memStream.Seek(tempPos, SeekOrigin.Begin);
        }

		// Every patch seeks back to the end, so Position here is the total size of all four
		// sections.
		int itemDataSize = (int)memStream.Position;

		msg.Write(diskBuffer, 0, itemDataSize);
	}

	/// <summary>
	/// Writes 7 x 10 = 70 slots, each as item type, cube type and cube value. Creative mode writes
	/// -1 for the item type so the layout matches survival, and ReadHotBarAssignment discards that
	/// field.
	/// </summary>
	void AddHotBarConfig(NetOutgoingMessage msg, Player player)
	{
		if (WorldScript.meGameMode == eGameMode.eSurvival)
		{
			for (int i = 0; i < 7; i++)
			{
				for (int j = 0; j < 10; j++)
				{
					msg.Write(player.mSettings.maSurvivalHotbarConfigItemTypes[i, j]);
					msg.Write(player.mSettings.maSurvivalHotbarConfigCubeTypes[i, j]);
					msg.Write(player.mSettings.maSurvivalHotbarConfigCubeValues[i, j]);
				}
			}
		}
		else   //Creative
		{
			for (int i = 0; i < 7; i++)
			{
				for (int j = 0; j < 10; j++)
				{
					msg.Write(-1);
					msg.Write(player.mSettings.maHotbarConfigCubeTypes[i, j]);
					msg.Write(player.mSettings.maHotbarConfigCubeValues[i, j]);
				}
			}
		}
	}

	/// <summary>
	/// Two int arrays, each with its own length prefix: the buildable slots first, then the
	/// non-buildable slots.
	/// </summary>
	void AddCustomLists(NetOutgoingMessage msg)
	{
		int[] slotList = CustomObjectManager.instance.mBuildableSlots;
		msg.Write(slotList.Length);
		for (int i = 0; i < slotList.Length; i++) {
			msg.Write(slotList[i]);
		}

		slotList = CustomObjectManager.instance.mNonBuildableSlots;
		msg.Write(slotList.Length);
		for (int i = 0; i < slotList.Length; i++) {
			msg.Write(slotList[i]);
		}
	}

	/// <summary>
	/// Rebuilds the shared mPlayingConnections list from Playing connections, leaving out the
	/// joiner, who already received everyone through SendWorldViewInformation. When nobody else is
	/// Playing it returns early, and the host's local join chat line is skipped too.
	/// </summary>
	public void SendPlayerJoined(Player player)
	{
		serverThread.mPlayingConnections.Clear();
		foreach(NetworkServerConnection nsc in serverThread.connections)
		{
			if (nsc.mPlayer == player) {
				continue;
			}
			if(nsc.mState != eNetworkConnectionState.Playing)
				continue;

			serverThread.mPlayingConnections.Add(nsc.mConnection);
		}

		if (serverThread.mPlayingConnections.Count == 0) {
			return;
		}

		NetOutgoingMessage om = serverThread.mServer.CreateMessage();
		om.Write((int)NetworkServerPacketType.PlayerJoined);

		AddInitialPlayerData(om, player);

		serverThread.mServer.SendMessage(om, serverThread.mPlayingConnections, NetDeliveryMethod.ReliableOrdered, 0);

		//////////////////////////////////Add a join message here.
		if (WorldScript.mbHasPlayer) {
			ChatPanelScript.AddJoinMessage(player);
		}
	}

	/// <summary>
	/// Announces a departure to every other Playing connection. The leaving player is found by id
	/// and left out of the recipients. A bool flag says whether a reason string follows. The reason
	/// "Bye" produces a leave chat line and any other value a disconnect line. When no one else is
	/// Playing it returns before both the send and the chat line.
	/// </summary>
	public void SendPlayerLeft(int id, string reason)
	{
		serverThread.mPlayingConnections.Clear();

		Player player = null;
		foreach(NetworkServerConnection nsc in serverThread.connections)
		{
			if (nsc.mPlayer.mnID == id) {
				player = nsc.mPlayer;
				continue;
			}
			if(nsc.mState != eNetworkConnectionState.Playing)
				continue;

			serverThread.mPlayingConnections.Add(nsc.mConnection);
		}

		if (serverThread.mPlayingConnections.Count == 0) {
			return;
		}

		NetOutgoingMessage om = serverThread.mServer.CreateMessage();
		
		om.Write((int)NetworkServerPacketType.PlayerLeft);
		
		om.Write(id);
		// Presence flag, so a null reason costs one bool and the reader knows whether to read a
		// string.
		om.Write(reason != null);
		if (reason != null) {
			om.Write (reason);
		}

		serverThread.mServer.SendMessage(om, serverThread.mPlayingConnections, NetDeliveryMethod.ReliableOrdered, 0);

		if (player != null) {
			if (reason != null && reason.Equals("Bye")) {
				ChatPanelScript.AddLeaveMessage(player);
			} else {
				ChatPanelScript.AddDisconnectMessage(player, reason);
			}
		}
	}

	//-Updates---------------------------------------

	public void SendPlayerUpdate()
	{
		// Broadcasts on channel 2 to every Playing connection, including each recipient's own
		// entry. Each entry is an id followed by AddPlayerUpdate. A non-headless host's local
		// player comes first and is included in the count. The SpiderBot block follows the last
		// player.
		serverThread.mPlayingConnections.Clear();
		//first check if we have any connections, discard update if we don't
		foreach(NetworkServerConnection nsc in serverThread.connections)
		{
			if(nsc.mState != eNetworkConnectionState.Playing)
				continue;

			serverThread.mPlayingConnections.Add(nsc.mConnection);
		}

		if (serverThread.mPlayingConnections.Count == 0) {
			return;
		}

		NetOutgoingMessage om = serverThread.mServer.CreateMessage();
		om.Write((int)NetworkServerPacketType.PlayerUpdate);
        om.WriteTime(true);

		int playerCount = serverThread.mPlayingConnections.Count;
		if (!PersistentSettings.mbHeadlessServer && serverThread.mLocalPlayer != null) {
            playerCount++;
        }
		om.Write(playerCount);

		if (!PersistentSettings.mbHeadlessServer && serverThread.mLocalPlayer != null) {
			om.Write (serverThread.mLocalPlayer.mnID);
			AddPlayerUpdate(om, serverThread.mLocalPlayer);
		}

		foreach(NetworkServerConnection nsc in serverThread.connections)
		{
			if(nsc.mState != eNetworkConnectionState.Playing)
				continue;

			om.Write(nsc.mPlayer.mnID);
			AddPlayerUpdate(om, nsc.mPlayer);
 		}

		AddSpiderBotUpdate (om);

 		serverThread.mServer.SendMessage(om, serverThread.mPlayingConnections, NetDeliveryMethod.ReliableOrdered, 2);
	}

	/// <summary>
	/// Sends the queued chat lines as a sender id plus text; the sender name is not sent. The list
	/// is cleared only after a send, so lines wait in chatSendList while no client is Playing.
	/// </summary>
	public void SendChatUpdate()
	{
		serverThread.mPlayingConnections.Clear();
		//first check if we have any connections, discard update if we don't
		foreach(NetworkServerConnection nsc in serverThread.connections)
		{
			if(nsc.mState != eNetworkConnectionState.Playing)
				continue;

			serverThread.mPlayingConnections.Add(nsc.mConnection);
		}

		if (serverThread.mPlayingConnections.Count == 0) {
			return;
		}

		NetOutgoingMessage om = serverThread.mServer.CreateMessage();

		om.Write((int)NetworkServerPacketType.ChatUpdate);

		om.Write(chatSendList.Count);
		for (int i = 0; i < chatSendList.Count; i++) {
			ChatLine chatLine = chatSendList[i];
			om.Write(chatLine.mPlayer);
			om.Write(chatLine.mText);
		}
		serverThread.mServer.SendMessage(om, serverThread.mPlayingConnections, NetDeliveryMethod.ReliableOrdered, 2);

		chatSendList.Clear();
	}

	/// <summary>
	/// Broadcasts accumulated shared-research changes as four count-prefixed lists, followed by the
	/// shared research point total. As with chat, the lists are cleared only after a send.
	/// </summary>
	public void SendSharedResearchUpdate()
	{
		serverThread.mPlayingConnections.Clear();
		//first check if we have any connections, discard update if we don't
		foreach(NetworkServerConnection nsc in serverThread.connections)
		{
			if(nsc.mState != eNetworkConnectionState.Playing)
				continue;

			serverThread.mPlayingConnections.Add(nsc.mConnection);
		}

		if (serverThread.mPlayingConnections.Count == 0) {
			return;
		}

		NetOutgoingMessage om = serverThread.mServer.CreateMessage();

		om.Write((int)NetworkServerPacketType.SharedResearchUpdate);

		om.Write(mResearchScans.Count);
		for (int i = 0; i < mResearchScans.Count; i++) {
			var cube = mResearchScans[i];
			om.Write(cube.Serialise());
		}

		om.Write(mResearchBlocks.Count);
		for (int i = 0; i < mResearchBlocks.Count; i++) {
			var cube = mResearchBlocks[i];
			om.Write(cube.Serialise());
		}

		om.Write(mResearchRecipes.Count);
		for (int i = 0; i < mResearchRecipes.Count; i++) {
			string recipeName = mResearchRecipes[i];
			om.Write(recipeName);
		}

		om.Write(mResearchProjects.Count);
		for (int i = 0; i < mResearchProjects.Count; i++) {
			string projectName = mResearchProjects[i];
			om.Write(projectName);
		}

		om.Write(PlayerResearch.mSharedResearch.mnResearchPoints);

		serverThread.mServer.SendMessage(om, serverThread.mPlayingConnections, NetDeliveryMethod.ReliableOrdered, 2);

		mResearchScans.Clear();
		mResearchBlocks.Clear();
		mResearchRecipes.Clear();
		mResearchProjects.Clear();
	}

	//-------------------------------

	public void SendDesignList(NetConnection targetConnection)
	{
		// Message capacity is sized to the scratch buffer plus 8 header bytes. Each design is
		// written as id, length and bytes, and the buffer is reset for each design, so each design
		// alone must fit in diskBuffer.
		NetOutgoingMessage msg = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);		// 8 byte safety margin to cover headers

		msg.Write ((int)NetworkServerPacketType.CustomDesign);
		msg.Write(designSendList.Count);

		foreach (CustomObjectDesign design in designSendList)
		{
			msg.Write(design.mId);

			memStream.Seek(0, SeekOrigin.Begin);
			CustomObjectManager.instance.mFile.SerialiseDesign(design, memWriter);

			int writeLen = (int)memStream.Position;

			msg.Write (writeLen);
			msg.Write(diskBuffer, 0, writeLen);
		}
		serverThread.mServer.SendMessage(msg, targetConnection, NetDeliveryMethod.ReliableOrdered, 0);
		designSendList.Clear();
	}

	/// <summary>
	/// Unlike the other broadcasts, this goes to every connection not Closing, so clients still
	/// loading also learn slot assignments.
	/// </summary>
	public void SendCustomSlotAssignments()
	{
		serverThread.mPlayingConnections.Clear();
		//first check if we have any connections, discard update if we don't
		foreach(NetworkServerConnection nsc in serverThread.connections)
		{
			if(nsc.mState == eNetworkConnectionState.Closing)		// valid states to receive these are (at least) Handshaking, WaitingOnWorldData, FinishedLoading, Playing
				continue;

			serverThread.mPlayingConnections.Add(nsc.mConnection);
		}

		if (serverThread.mPlayingConnections.Count == 0) {
			return;
		}

		NetOutgoingMessage msg = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		msg.Write ((int)NetworkServerPacketType.CustomSlotAssignments);
		msg.Write(customSlotAssignmentList.Count);

		foreach (NetworkCustomSlotAssignment slotAssignment in customSlotAssignmentList)
		{
			msg.Write(slotAssignment.mId);
			msg.Write(slotAssignment.mSlot);
			msg.Write((int)slotAssignment.mType);
		}

		serverThread.mServer.SendMessage(msg, serverThread.mPlayingConnections, NetDeliveryMethod.ReliableOrdered, 0);
		customSlotAssignmentList.Clear();
	}

	/// <summary>
	/// Serialises one segment into the scratch buffer and sends it length-prefixed on channel 1.
	/// Reliable ordering in Lidgren is per channel, so segments, Shift and LoadingComplete, which
	/// all use channel 1, reach the client in the order they were sent.
	/// </summary>
	public void SendSegmentContent(NetConnection targetConnection, Segment segment)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write((int)NetworkServerPacketType.QueueSegmentResponse);

		memStream.Seek (0, SeekOrigin.Begin);
		if (!mDiskSerialiser.SerialiseSegment(memWriter, segment, true))
		{
			// A false return means the segment was not serialised; nothing is sent and the created
			// message is dropped.
			Debug.LogError("Segment went null during SendSegmentContent - trying to fail gracefully!");
			if (PersistentSettings.mbHeadlessServer) Console.WriteLine("Segment went null during SendSegmentContent - trying to fail gracefully!");
			return;
		}

		int segmentDataSize = (int)memStream.Position;
		om.Write(segmentDataSize);
		om.Write(diskBuffer, 0, segmentDataSize);
		serverThread.mServer.SendMessage(om, targetConnection, NetDeliveryMethod.ReliableOrdered, 1);
	}

	/// <summary>
	/// Sent on channel 1 so it reaches the client after every segment already queued on that
	/// channel.
	/// </summary>
	public void SendFrustrumComplete(NetConnection targetConnection)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write((int)NetworkServerPacketType.LoadingComplete);

		serverThread.mServer.SendMessage(om, targetConnection, NetDeliveryMethod.ReliableOrdered, 1);
	}

	/// <summary>
	/// Overwrites the first byteCount scratch bytes with a repeating 0..254 pattern.
	/// </summary>
	void WriteDebugContent(int byteCount)
	{
		for(int i = 0; i < byteCount;i++)
		{
			diskBuffer[i] = (byte)(i%255);
		}
	}

	/// <summary>
	/// Carries the frustrum's new array offsets, using the same channel as segment data so the
	/// shift is ordered against the segments it affects.
	/// </summary>
	public void SendShift(NetworkServerConnection connection)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write((int)NetworkServerPacketType.Shift);
		om.Write(connection.mPlayer.mFrustrum.mArrayOffsetX);
		om.Write(connection.mPlayer.mFrustrum.mArrayOffsetY);
		om.Write(connection.mPlayer.mFrustrum.mArrayOffsetZ);
		serverThread.mServer.SendMessage(om, connection.mConnection, NetDeliveryMethod.ReliableOrdered, 1);
	}

	/// <summary>
	/// Forwards queued build orders to one client. Cube, Sphere and Cylinder orders add three radii
	/// and a hollow flag, the same layout ReadBuildCommands parses. The queue is cleared after
	/// sending.
	/// </summary>
	public void SendBuildCommands(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write ((int)NetworkServerPacketType.BuildCommand);
		om.Write (nsc.mBuildCommands.Count);

		// NetworkBuildOrder is a highly improperly allocated object but it is only built
		// once per complete build op so it shouldn't rack up the garbage too much.
		for (int i = 0; i < nsc.mBuildCommands.Count; i++) {
			NetworkBuildOrder bo = nsc.mBuildCommands [i];
			om.Write ((int)bo.mCommandType);
			om.Write (bo.mCubeType);
			om.Write (bo.mCubeValue);
			om.Write (bo.mFlags);
			om.Write (bo.mnX);
			om.Write (bo.mnY);
			om.Write (bo.mnZ);

			if (bo.mCommandType == NetworkBuildCommand.Cube || bo.mCommandType == NetworkBuildCommand.Sphere || bo.mCommandType == NetworkBuildCommand.Cylinder) {
				om.Write (bo.mnRadiusX);
				om.Write (bo.mnRadiusY);
				om.Write (bo.mnRadiusZ);
				om.Write (bo.mbHollow);
			}
		}
		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);

		nsc.mBuildCommands.Clear();
	}

	/// <summary>
	/// Each new entity is written as type, id and block coordinates; the client has to fetch
	/// details through later updates.
	/// </summary>
	public void SendEntityCreations(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write ((int)NetworkServerPacketType.CreateEntity);
		om.Write (nsc.mEntityCreations.Count);

		for(int i = 0; i < nsc.mEntityCreations.Count; i++) {
			SegmentEntity se = nsc.mEntityCreations[i];
			om.Write ((int)se.mType);
			om.Write (se.mnID);
			om.Write (se.mnX);
			om.Write (se.mnY);
			om.Write (se.mnZ);
		}

		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);

		nsc.mEntityCreations.Clear();
	}

	/// <summary>
	/// Writes nothing for a null entity, so callers that count entries must skip nulls themselves.
	/// Otherwise it writes the fixed header, then the entity's own update written through the
	/// shared buffer, prefixed by its length. A length of 0 means no bytes follow.
	/// </summary>
	void WriteEntityUpdate(NetOutgoingMessage msg, SegmentEntity entity)
	{
		if (entity == null) {
			return;
		}

		msg.Write ((int)entity.mType);
		msg.Write (entity.mnID);
		msg.Write (entity.mnX);
		msg.Write (entity.mnY);
		msg.Write (entity.mnZ);

		//Reset the stream and let the mstype write that
		memStream.Seek(0, SeekOrigin.Begin);
		entity.WriteNetworkUpdate (memWriter);

		int writeLen = (int)memStream.Position;
		msg.Write (writeLen);
		if (writeLen > 0) {
			msg.Write (diskBuffer, 0, writeLen);
		}
	}

	public void SendEntityUpdates(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write ((int)NetworkServerPacketType.UpdateEntity);
		// Position recorded just before the count is written, so the count can be overwritten once
		// nulls are known.
		int countPos = om.PositionInBytes;
		om.Write (nsc.mEntityUpdates.Count);

		int actualCount = 0;

		for(int i = 0; i < nsc.mEntityUpdates.Count; i++) {
			SegmentEntity se = nsc.mEntityUpdates[i];
			if (se == null) {
				continue;
			}
			actualCount++;

			WriteEntityUpdate (om, se);
		}

		//Try our hardest to send a sane update packet and not crash out the entire server
		if (actualCount != nsc.mEntityUpdates.Count) {
			Console.WriteLine ("Warning, a machine went null during update; rewriting " + nsc.mEntityUpdates.Count + " as " + actualCount);
			om.WriteAt (countPos, actualCount);
		}


		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);

		nsc.mEntityUpdates.Clear();
	}

	/// <summary>
	/// Deletions identify each entity by type, id and coordinates; the list is cleared after
	/// sending.
	/// </summary>
	public void SendEntityDeletions(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write ((int)NetworkServerPacketType.DeleteEntity);
		om.Write (nsc.mEntityDeletions.Count);

		for(int i = 0; i < nsc.mEntityDeletions.Count; i++) {
			SegmentEntity se = nsc.mEntityDeletions[i];
			om.Write ((int)se.mType);
			om.Write (se.mnID);
			om.Write (se.mnX);
			om.Write (se.mnY);
			om.Write (se.mnZ);
		}

		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);

		nsc.mEntityDeletions.Clear();
	}

	/// <summary>
	/// Each dropped item is written as server id, block position, offset and velocity, then the
	/// serialised item, length-prefixed. The buffer is reset for each item.
	/// </summary>
	public void SendDroppedItemCreations(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write ((int)NetworkServerPacketType.DroppedItemCreation);
		om.Write (nsc.mDroppedItemCreations.Count);

		for (int i = 0; i < nsc.mDroppedItemCreations.Count; i++) {
			DroppedItemData item = nsc.mDroppedItemCreations [i];
			om.Write (item.mnServerID);
			om.Write (item.mWorldX);
			om.Write (item.mWorldY);
			om.Write (item.mWorldZ);
			om.Write (item.mBlockInternalOffset.x);
			om.Write (item.mBlockInternalOffset.y);
			om.Write (item.mBlockInternalOffset.z);
			om.Write (item.mVelocity.x);
			om.Write (item.mVelocity.y);
			om.Write (item.mVelocity.z);

			memStream.Seek (0, SeekOrigin.Begin);
			ItemFile.SerialiseItem (item.mItem, memWriter);

			int writeLen = (int)memStream.Position;
			om.Write (writeLen);
			om.Write (diskBuffer, 0, writeLen);
		}

		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);
		nsc.mDroppedItemCreations.Clear ();
	}

	/// <summary>
	/// Deletions need only the server id assigned at creation.
	/// </summary>
	public void SendDroppedItemDeletions(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write ((int)NetworkServerPacketType.DroppedItemDeletion);
		om.Write (nsc.mDroppedItemDeletions.Count);

		for (int i = 0; i < nsc.mDroppedItemDeletions.Count; i++) {
			DroppedItemData item = nsc.mDroppedItemDeletions [i];
			om.Write (item.mnServerID);
		}

		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);
		nsc.mDroppedItemDeletions.Clear ();
	}

	/// <summary>
	/// Drains the pickup queue into the buffer, one item after another. Unlike the list-based
	/// senders, it sends only when at least one item was dequeued, as a count and a total byte
	/// length followed by the concatenated items.
	/// </summary>
	public void SendDroppedItemPickups(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write ((int)NetworkServerPacketType.DroppedItemPickup);
		ItemBase item;
		int count = 0;
		memStream.Seek (0, SeekOrigin.Begin);
		while (nsc.mDroppedItemPickups.TryDequeue(out item)) {
			count++;
			ItemFile.SerialiseItem(item, memWriter);
		}

		if (count > 0) {
			om.Write (count);
			int writeLen = (int)memStream.Position;
			om.Write (writeLen);
			om.Write (diskBuffer, 0, writeLen);
			serverThread.mServer.SendMessage (om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);
		}
	}

	/// <summary>
	/// Position-only refresh: velocity is not resent after creation.
	/// </summary>
	public void SendDroppedItemUpdates(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write ((int)NetworkServerPacketType.DroppedItemUpdate);
		om.Write (nsc.mDroppedItemUpdates.Count);

		for (int i = 0; i < nsc.mDroppedItemUpdates.Count; i++) {
			DroppedItemData item = nsc.mDroppedItemUpdates [i];
			om.Write (item.mnServerID);
			om.Write (item.mWorldX);
			om.Write (item.mWorldY);
			om.Write (item.mWorldZ);
			om.Write (item.mBlockInternalOffset.x);
			om.Write (item.mBlockInternalOffset.y);
			om.Write (item.mBlockInternalOffset.z);
		}

		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);
		nsc.mDroppedItemUpdates.Clear ();
	}

	/// <summary>
	/// Tells the dropping client which server id replaced its local id, so it can match later
	/// updates and deletions to its own item.
	/// </summary>
	void SendDropItemCommandResponse(NetworkServerConnection connection, int localID, DroppedItemData droppedItem)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write ((int)NetworkServerPacketType.DropItemLocalIDResponse);
		om.Write (localID);
		om.Write (droppedItem.mnServerID);

		serverThread.mServer.SendMessage(om, connection.mConnection, NetDeliveryMethod.ReliableOrdered, 2);
	}

	//Mobs
	public void SendMobCreations(NetworkServerConnection nsc)
	{
		// Each mob is written as a serialised length and its bytes, reusing the buffer from offset
		// 0 for each mob; a length of 0 means no bytes follow.
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write((int)NetworkServerPacketType.CreateMob);

		om.Write (nsc.mMobCreations.Count);

		for (int i = 0; i < nsc.mMobCreations.Count; i++)
		{
			MobEntity mob = nsc.mMobCreations[i];
			memStream.Seek(0, SeekOrigin.Begin);
			MobFile.SerialiseMob(mob, memWriter, true);
			int writeLen = (int)memStream.Position;
            om.Write(writeLen);
			if (writeLen > 0) {
				om.Write (diskBuffer, 0, writeLen);
			}
		}
		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);
		nsc.mMobCreations.Clear ();
	}

	/// <summary>
	/// Fixed header in front of each mob's custom update bytes. Position, offset and look use full
	/// floats here, unlike the quantised player block.
	/// </summary>
	void WriteMobUpdateHeader(NetOutgoingMessage msg, MobEntity mob)
	{
		msg.Write ((int)mob.mType);
		msg.Write (mob.mnServerID);
		msg.Write (mob.mnX);
		msg.Write (mob.mnY);
		msg.Write (mob.mnZ);
		msg.Write (mob.mBlockOffset.x);
		msg.Write (mob.mBlockOffset.y);
		msg.Write (mob.mBlockOffset.z);
		msg.Write (mob.mLook.x);
		msg.Write (mob.mLook.y);
		msg.Write (mob.mLook.z);
		msg.Write (mob.mnHealth);
	}

	/// <summary>
	/// Same pattern as SendEntityUpdates: null mobs are skipped, and when any was skipped the real
	/// count is passed to WriteAt at the recorded position. Each mob is written as the header and
	/// then its length-prefixed custom bytes.
	/// </summary>
	public void SendMobUpdates(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write((int)NetworkServerPacketType.MobUpdate);

		if (nsc.mMobUpdates.Count > mnPeakMobUpdates) {
			mnPeakMobUpdates = nsc.mMobUpdates.Count;
			Debug.LogWarning ("Peak mob update of " + mnPeakMobUpdates);
		}

		int count = nsc.mMobUpdates.Count;
		int countPos = om.PositionInBytes;
		om.Write (count);
		int actualCount = 0;

		for (int i = 0; i < count; i++)
		{
			MobEntity mob = nsc.mMobUpdates[i];
			if(mob == null) {
				Debug.LogError("Uh oh, mob went null during update!");
				continue;
			}
			actualCount++;

			WriteMobUpdateHeader(om, mob);

			memStream.Seek(0, SeekOrigin.Begin);
			mob.WriteNetworkUpdate(memWriter);

			int writeLen = (int)memStream.Position;
			om.Write (writeLen);
			if (writeLen > 0) {
				om.Write (diskBuffer, 0, writeLen);
			}
		}
		if (actualCount != count) {
			om.WriteAt (countPos, actualCount);
		}
		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);

		nsc.mMobUpdates.Clear();
	}

	public void SendMobDeletions(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write((int)NetworkServerPacketType.DeleteMob);
		om.Write (nsc.mMobDeletions.Count);

		for (int i = 0; i < nsc.mMobDeletions.Count; i++)
		{
			MobEntity mob = nsc.mMobDeletions[i];
			om.Write ((int)mob.mType);
			om.Write (mob.mnServerID);
		}
		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);

		nsc.mMobDeletions.Clear();
	}

	/// <summary>
	/// Replies to one client interface command. A non-zero id must come with an entity, and the
	/// exception stops processing instead of leaving that entity unrefreshed on the client. Two
	/// bool flags mark the optional entity update and the full research block.
	/// </summary>
	void SendInterfaceCommandResponse(NetworkServerConnection nsc, NetworkInterfaceResponse response, int id)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write((int)NetworkServerPacketType.InterfaceCommand);

		om.Write (id);

		if (id != 0 && response.entity == null) 
		{
			throw new AssertException ("Interface Command received with target entity, but response does not contain entity update. This will cause entity to stall on client!");
		}

		om.Write (response.entity != null);
		if (response.entity != null) {
			WriteEntityUpdate (om, response.entity);
		}

		om.Write (response.updateResearch);
		if (response.updateResearch) {
			AddResearch (om, nsc.mPlayer);
		}
		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);
	}

	/// <summary>
	/// Carries the target position and look direction as floats.
	/// </summary>
	public void SendTeleport(NetworkServerConnection nsc)
	{
		NetOutgoingMessage om = serverThread.mServer.CreateMessage(diskBuffer.Length + 8);

		om.Write((int)NetworkServerPacketType.Teleport);
		om.Write (nsc.mTeleportTarget.x);
		om.Write (nsc.mTeleportTarget.y);
		om.Write (nsc.mTeleportTarget.z);
		om.Write (nsc.mTeleportLook.x);
		om.Write (nsc.mTeleportLook.y);
		om.Write (nsc.mTeleportLook.z);

		serverThread.mServer.SendMessage(om, nsc.mConnection, NetDeliveryMethod.ReliableOrdered, 2);
	}

	//-Read functions--------------------------------
	private void ReadQuery(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		// Version check by exact string comparison. On a mismatch the connection is disconnected
		// with a reason naming both versions, and no QueryResp is sent.
		string clientSendVersion = inc.ReadString();
		NetworkManager.ConnectionStatusMessage = "Query received";

		NetworkManager.ConnectionInfoMessage = "Query received. Version: " + clientSendVersion;
		if (!clientSendVersion.Equals(HUDManager.Version)) {
			inc.SenderConnection.Disconnect ("Version Mismatch: " + clientSendVersion + " should have been " + HUDManager.Version);
			return;
		}

		SendServerQuery(inc.SenderConnection);
	}

	/// <summary>
	/// Version check, then capacity check; either failure disconnects with a reason. On success the
	/// connection moves to ReceivedHello and gets ServerInfo.
	/// </summary>
	public void ReadHello(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		string clientSendVersion = inc.ReadString();
		NetworkManager.ConnectionStatusMessage = "Client Connected";

		NetworkManager.ConnectionInfoMessage = "Hello Received. Version: " + clientSendVersion;
		if (!clientSendVersion.Equals(HUDManager.Version)) {
			inc.SenderConnection.Disconnect ("Version Mismatch: " + clientSendVersion + " should have been " + HUDManager.Version);
			if (PersistentSettings.mbHeadlessServer) Console.WriteLine("Got join from version [" + clientSendVersion + "] but was expecting [" + HUDManager.Version + "]");
			return;
		}

		if (serverThread.connections.Count >= serverThread.mnMaxPlayerCount) { 
			inc.SenderConnection.Disconnect ("Server full: " + serverThread.mnMaxPlayerCount + " maximum");
			if (PersistentSettings.mbHeadlessServer) Console.WriteLine("Player failed to join - server is full!");
			return;
		}

		if (PersistentSettings.mbHeadlessServer) Console.WriteLine("Client now connecting...");

		connection.mState = eNetworkConnectionState.ReceivedHello;

		SendServerInfo(inc.SenderConnection);
	}

	/// <summary>
	/// Reads in a fixed order: user name, 64-bit user id, then client time. The player is
	/// initialised before the ban and whitelist checks, which kick by user id, and the whitelist
	/// check also receives the name.
	/// </summary>
	public void ReadHandshakeAck(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		string username = inc.ReadString();
		ulong userid = inc.ReadUInt64 ();

		connection.mPlayer.mUserName = username;
		connection.mPlayer.mUserID = userid;

		connection.mPlayer.Initialise();

		//Not really needed, but for completion sake.
		connection.mClientTime = inc.ReadTime(true);
		connection.mbClientTimeSynched = true;

		//Can't have blacklisted users connect
		if (NetworkManager.instance.mBanListManager.CheckBan (connection.mPlayer.mUserID)) {
			serverThread.KickPlayer (connection, "Banned");
			Debug.Log ("Player " + username + " tried to connect, but is blacklisted");
			if (PersistentSettings.mbHeadlessServer) Console.WriteLine("Player " + username + " tried to connect, but is blacklisted");
			return;
		}

		//Or non-whitelisted users
		if (NetworkManager.mbUseWhiteList) {
			if (!NetworkManager.instance.mWhiteListManager.CheckWhiteList (userid, username)) {
				serverThread.KickPlayer (connection, "Not whitelisted");
				Debug.Log ("Player " + username + " tried to connect, but is not whitelisted");
				if (PersistentSettings.mbHeadlessServer) Console.WriteLine("Player " + username + " tried to connect, but is not whitelisted");
				return;
			}
		}

		// Reached only after both checks pass. The ack goes out before the new inventory is
		// created and the player load is requested, so later requests depend on that load
		// finishing.
		connection.mState = eNetworkConnectionState.ReceivedHandshake;

		SendServerAck(connection.mConnection);

		NetworkManager.ConnectionStatusMessage = "Client Connected";
		NetworkManager.ConnectionInfoMessage = "Player Connected: " + username;

		//At the moment, each player has his own full copy of the inventory. this means we need to send it to them once
		//they've successfully loaded.
		connection.mPlayer.mInventory = new PlayerInventory (connection.mPlayer);

		connection.mPlayer.RequestLoad(WorldScript.meGameMode);
	}

	/// <summary>
	/// Marks the request. If the player is not ready for this game mode, it returns without
	/// replying and leaves the state at RequestingInitialWorldData.
	/// </summary>
	public void HandleRequestInitialWorldData(NetworkServerConnection connection)
	{
		connection.mState = eNetworkConnectionState.RequestingInitialWorldData;

		if(!connection.mPlayer.CheckReady(WorldScript.meGameMode))
			return;

		// Settings that failed to load would leave no saved position, so the player starts at the
		// world spawn.
		if (!connection.mPlayer.mSettings.mbDataLoaded) {
            Debug.Log ("[Network] failed to load settings for " + connection.mPlayer.mUserName + ". Using default spawn pos");
			connection.mPlayer.mnWorldX = WorldScript.instance.mWorldData.mSpawnX;
			connection.mPlayer.mnWorldY = WorldScript.instance.mWorldData.mSpawnY;
			connection.mPlayer.mnWorldZ = WorldScript.instance.mWorldData.mSpawnZ;
		}

		// The frustrum must exist before SendWorldViewInformation reads its offsets.
		NetworkManager.instance.RequestNetworkFrustrum(connection);

		if (WorldScript.mbHasPlayer) {
			//If we are a server player, we need to 'self' existing so they spawn next frame and can be referenced later
			GameManager.instance.mPlayerSpawnQueue.Enqueue(connection.mPlayer);
		}

		connection.mState = eNetworkConnectionState.SentInitialWorldData;
		SendWorldViewInformation(connection.mConnection, connection.mPlayer);
	}

	/// <summary>
	/// The state moves to SentInitialPlayerData before sending. A game mode other than creative or
	/// survival sends nothing here.
	/// </summary>
	public void HandleRequestInitialPlayerData(NetworkServerConnection connection)
	{
		connection.mState = eNetworkConnectionState.SentInitialPlayerData;

		if(WorldScript.meGameMode == eGameMode.eCreative)
		{
			SendCreativePlayerData(connection.mConnection, connection.mPlayer);
		}
		else if(WorldScript.meGameMode == eGameMode.eSurvival)
		{
			SendSurvivalPlayerDataInventory(connection.mConnection, connection.mPlayer);
		}

		if (PersistentSettings.mbHeadlessServer) Console.WriteLine("Player " + connection.mPlayer.mUserName + " connecting...");
	}

	public void SetConnectionState(NetworkServerConnection connection, eNetworkConnectionState lNewState)
	{
		connection.mState = lNewState;
		connection.mrStateTimer = 0;	// Reset the state timer so cocnection state timeout doesn't kick in
	}

	/// <summary>
	/// WaitingOnWorldData is the state in which ReadPlayerUpdate accepts the client's first update
	/// and promotes it to Playing. SendPlayerJoined then tells the others, and the flush pushes the
	/// queue out immediately instead of on the next send cycle.
	/// </summary>
	public void HandleLoadingFinished(NetworkServerConnection connection)
	{
		SetConnectionState(connection, eNetworkConnectionState.WaitingOnWorldData);

		NetworkManager.ConnectionStatusMessage = "Client Connected";
		NetworkManager.ConnectionInfoMessage = "Player " + connection.mPlayer.mUserName + " finished loading (MTU is " + connection.mConnection.m_currentMTU + ")";
		ServerConsole.DebugLog ("[HandleLoadingFinished]" + NetworkManager.ConnectionInfoMessage, ConsoleMessageType.Log);
		SendPlayerJoined(connection.mPlayer);
		ServerConsole.DebugLog ("Player " + connection.mPlayer.mUserName + " finished load. Welcome!", ConsoleMessageType.Trace);
		serverThread.mServer.FlushSendQueue ();
	}

	/// <summary>
	/// Re-requests one segment by world coordinates. All three coordinates are read before the null
	/// checks, and the send is queued on the frustrum, not done here.
	/// </summary>
	void ReadSegmentRequest(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		NetworkManager.ConnectionStatusMessage = "Client lost data";

		NetworkManager.ConnectionInfoMessage = "Received SegmentRequest from " + connection.mPlayer.mUserName;

		long x = inc.ReadInt64();
		long y = inc.ReadInt64();
		long z = inc.ReadInt64();

		if (connection.mPlayer == null) {
			return;
		}

		WorldFrustrum frustrum = connection.mPlayer.mFrustrum;
        if (frustrum == null) {
            return;
        }

        frustrum.RequestSend (x, y, z);
	}

	/// <summary>
	/// Accepted and ignored.
	/// </summary>
	public void HandleFrustrumCompleteAck(NetworkServerConnection connection)
	{
	}

	/// <summary>
	/// Accepted only from WaitingOnWorldData or Playing, and the first accepted update makes the
	/// connection Playing, which puts it into the broadcasts. The read order is the client's wire
	/// format: time, block position, quantised offset, forward, look, float velocity and quantised
	/// power.
	/// </summary>
	public void ReadPlayerUpdate(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		if(connection == null || connection.mPlayer == null)
		{
			Debug.LogWarning("[Network] Received a player update message for an unknown connection");
			return;
		}

		if (connection.mState != eNetworkConnectionState.WaitingOnWorldData && connection.mState != eNetworkConnectionState.Playing) {
			return;
		}

		connection.mState = eNetworkConnectionState.Playing;
		double update = inc.ReadTime(true);

		connection.mPlayer.mnWorldX = inc.ReadInt64();
		connection.mPlayer.mnWorldY = inc.ReadInt64();
		connection.mPlayer.mnWorldZ = inc.ReadInt64();
		connection.mPlayer.mBlockOffset.x = ByteToFloat(inc.ReadSByte ());
		connection.mPlayer.mBlockOffset.y = ByteToFloat(inc.ReadSByte ());
		connection.mPlayer.mBlockOffset.z = ByteToFloat(inc.ReadSByte ());
		connection.mPlayer.mForward.x =  ByteToFloat(inc.ReadSByte ());
		connection.mPlayer.mForward.y =  ByteToFloat(inc.ReadSByte ());
		connection.mPlayer.mForward.z =  ByteToFloat(inc.ReadSByte ());
		connection.mPlayer.mLook.x =  ByteToFloat(inc.ReadSByte ());
		connection.mPlayer.mLook.y =  ByteToFloat(inc.ReadSByte ());
		connection.mPlayer.mLook.z =  ByteToFloat(inc.ReadSByte ());
		connection.mPlayer.mVelocity.x =  inc.ReadSingle();
        connection.mPlayer.mVelocity.y =  inc.ReadSingle();
        connection.mPlayer.mVelocity.z = inc.ReadSingle();
		connection.mPlayer.mrNetworkPowerNormalised =  ByteToFloat(inc.ReadSByte ());

        // If the incoming update time is greater than the previous, push up the client clock to keep it fresh.
        if (update > connection.mClientTime)
            connection.mClientTime = update;

		// Recorded as received even when older than mClientTime, which only moves forward.
		connection.mPlayer.mLastUpdateTime = update;
	}

	/// <summary>
	/// For Playing clients, each requested design id is recorded as handled. Designs not yet
	/// initialised are queued to load, and the rest go straight to the send queue. Unknown ids are
	/// logged and skipped.
	/// </summary>
	void ReadCustomDesignRequest(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		if (connection.mPlayer == null || connection.mState != eNetworkConnectionState.Playing) {
			return;
		}

		int requestCount = inc.ReadInt32 ();
		for (int i = 0; i < requestCount; i++)
		{
			int lnId = inc.ReadInt32();
			CustomObjectDesign design = CustomObjectManager.instance.GetDesign(lnId);
			if (design != null) {
				connection.mDesignsHandled.Add (lnId);
				if (!design.mbInited) {
					CustomObjectManager.instance.QueueDesignLoadJob (design, 0, eCustomObjectLoadOrderType.Network);
				} else {
					connection.mDesignSendQueue.Enqueue(design);
				}
			} else {
				Debug.LogWarning ("[Network] received custom design request for non existent design");
			}
		}
	}

	/// <summary>
	/// Parses the same layout SendBuildCommands writes. Each order is enqueued to mBuildOrders
	/// before its segment is checked, so an order outside the frustrum is still queued but not
	/// built here.
	/// </summary>
	void ReadBuildCommands(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		if (connection.mPlayer == null || connection.mState != eNetworkConnectionState.Playing) {
			return;
		}

		int c = inc.ReadInt32();
		WorldFrustrum frustrum = connection.mPlayer.mFrustrum;

		try
		{
			for (int i = 0; i < c; i++)
			{
				NetworkBuildOrder bo = new NetworkBuildOrder();
				bo.mOriginatingPlayer = connection.mPlayer;
				bo.mCommandType = (NetworkBuildCommand)inc.ReadInt32();
				bo.mCubeType = inc.ReadUInt16();
				bo.mCubeValue = inc.ReadUInt16();
				bo.mFlags = inc.ReadByte();
				bo.mnX = inc.ReadInt64();
				bo.mnY = inc.ReadInt64();
				bo.mnZ = inc.ReadInt64();

				if (bo.mCommandType == NetworkBuildCommand.Cube || bo.mCommandType == NetworkBuildCommand.Sphere || bo.mCommandType == NetworkBuildCommand.Cylinder) {
					bo.mnRadiusX = inc.ReadInt32 ();
					bo.mnRadiusY = inc.ReadInt32 ();
					bo.mnRadiusZ = inc.ReadInt32 ();
					bo.mbHollow = inc.ReadBoolean ();
				}

				serverThread.mBuildOrders.Enqueue(bo);

				//Let's forcibly load the segment we're writing to even though it might be not be required. That way network players can rest securely
				//in the knowledge that if they're allowed to write data... other players will definitely get it!
                Segment segment = frustrum.GetSegment (bo.mnX, bo.mnY, bo.mnZ);
                if (segment == null) {
                    Debug.LogWarning ("Network Build Order not in frustrum!");
                    continue;
                }

				// BeginProcessing runs once per segment per batch, and the finally block ends all
				// of them and clears the set even if reading throws partway through.
				if (!segmentBatch.Contains (segment)) {
					segmentBatch.Add (segment);
					segment.BeginProcessing ();
				}

				WorldScript.instance.BuildNetwork(segment, bo);
			}
		}
		finally
		{
			foreach (Segment lSegment in segmentBatch) {
				lSegment.EndProcessing ();
			}
			segmentBatch.Clear ();
			WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread ();
		}
	}

	/// <summary>
	/// Ignored until the settings file has loaded, because the hotbar lives there. It reads the
	/// 70-slot layout of AddHotBarConfig, and creative mode discards the item type field.
	/// </summary>
	void ReadHotBarAssignment(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		PlayerWorldSettings settings = connection.mPlayer.mSettings;

		//HotBar is stored in settings (current world), and is thus dependant on the settings file being loaded up
		if (!settings.mbReady) {
			Debug.LogError("Received a hotbar assignment from client " + connection.mPlayer.mUserName + " before we have loaded the hotbar server side. Ignored!");
			return;
		}

		if (WorldScript.meGameMode == eGameMode.eSurvival)
		{
			for (int i = 0; i < 7; i++)
			{
				for (int j = 0; j < 10; j++)
				{
					settings.maSurvivalHotbarConfigItemTypes[i, j] = inc.ReadInt32();
					settings.maSurvivalHotbarConfigCubeTypes[i, j] = inc.ReadUInt16();
					settings.maSurvivalHotbarConfigCubeValues[i, j] = inc.ReadUInt16();
				}
			}
			settings.MarkDirtyDelayed(60);			// consolidate these up front, because they are speed sensitive
		}
		else	// Creative
		{
			for (int i = 0; i < 7; i++)
			{
				for (int j = 0; j < 10; j++)
				{
					inc.ReadInt32();
					settings.maHotbarConfigCubeTypes[i, j] = inc.ReadUInt16();
					settings.maHotbarConfigCubeValues[i, j] = inc.ReadUInt16();
				}
			}
			settings.MarkDirtyDelayed(60);			// consolidate these up front, because they are speed sensitive
		}

		Debug.Log("[Network] Received HotBar assignment from " + connection.mPlayer.mUserName);
	}

	/// <summary>
	/// Reads the selection block and copies skin and gender into the next values as well, so later
	/// world view data reports the current look.
	/// </summary>
	void ReadSelectionChange(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		connection.mPlayer.mBuildType = inc.ReadUInt16();
		connection.mPlayer.mBuildValue = inc.ReadUInt16();
		connection.mPlayer.mBuildItem = inc.ReadInt32();
		connection.mPlayer.mCurrentWeapon = (eWeaponType)inc.ReadByte();
		connection.mPlayer.mnTorchLightLevel = inc.ReadByte();

		connection.mPlayer.mnCurrentSkin = inc.ReadUInt16();
		connection.mPlayer.mnCurrentGender = inc.ReadUInt16();
		connection.mPlayer.mnNextSkin = connection.mPlayer.mnCurrentSkin;
		connection.mPlayer.mnNextGender = connection.mPlayer.mnCurrentGender;
		connection.mPlayer.mbJetPackActive = inc.ReadBoolean();
		connection.mPlayer.mbAFK = inc.ReadBoolean();
		connection.mPlayer.mbHasMK2BuildGun = inc.ReadBoolean();
		connection.mPlayer.mbTyping = inc.ReadBoolean();

		// A custom build type whose design is not initialised is queued for loading. When the
		// player also has a workshop open, the workshop is switched to that design.
		if (CubeHelper.IsCustom (connection.mPlayer.mBuildType)) {
			CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube (connection.mPlayer.mBuildType);
			if (design != null && !design.mbInited) {
				CustomObjectManager.instance.QueueLoadBuildableSlot (connection.mPlayer.mBuildType);
			}
		}
		//custom design build request, try to load up the workshop if that's the case
		if (CubeHelper.IsCustom (connection.mPlayer.mBuildType) && connection.mPlayer.mWorkshop != null) {
			//this will queue up a load if we're not loaded yet
			CustomObjectManager.instance.mWorkshopManager.ForceChangeDesign (connection.mPlayer, connection.mPlayer.mWorkshop, connection.mPlayer.mBuildType);
		}
	}

	/// <summary>
	/// Reads a count of commands, each with an id, interface, command, drag slot, hold time, an
	/// optional string payload, an optional target entity and an optional serialised item.
	/// </summary>
	void ReadInterfaceCommand(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		int numIC = inc.ReadInt32();
		for (int i = 0; i < numIC; i++)
		{
			NetworkInterfaceCommand cmd = new NetworkInterfaceCommand();
			cmd.id = inc.ReadInt32();
			cmd.interfaceName = inc.ReadString();
			cmd.command = inc.ReadString();
			cmd.dragSlot = inc.ReadInt32();
			cmd.holdPeriod = inc.ReadSingle ();
			cmd.payload = null;
			if (inc.ReadBoolean ()) {
				cmd.payload = inc.ReadString ();
			}

			bool badMsg = false;
			cmd.target = null;
			// The target is looked up in the player's frustrum. A missing, ungenerated or
			// destroyed segment, or an entity not found, marks the command bad, but its remaining
			// fields are still read.
			if (inc.ReadBoolean ()) {
				eSegmentEntity entType = (eSegmentEntity)inc.ReadInt32 ();
				int entityID = inc.ReadInt32 ();
				long entityX = inc.ReadInt64 ();
				long entityY = inc.ReadInt64 ();
				long entityZ = inc.ReadInt64 ();
				Segment segment = connection.mPlayer.mFrustrum.GetSegment (entityX, entityY, entityZ);
				if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed) {
					badMsg = true;
				} else {
					cmd.target = segment.FetchEntity (entType, entityID);
					//We can fail this update when we don't yet have the entity, for instance due to data loss
					if (cmd.target == null) {
						badMsg = true;
					}
				}
			}

			if (inc.ReadBoolean ()) {
				int payloadLen = inc.ReadInt32 ();
				// A length outside 0..buffer size abandons this and every later command in the
				// message.
				if (payloadLen < 0 || payloadLen > diskBuffer.Length) {
					return;
				}
				// Limiting the stream length keeps DeserialiseItem from reading past this payload
				// into stale buffer bytes.
				memStream.SetLength (payloadLen);
				memStream.Seek (0, SeekOrigin.Begin);
				inc.ReadBytes (diskBuffer, 0, payloadLen);
				ItemBase itemRead = ItemFile.DeserialiseItem (memReader);
				cmd.itemContext = itemRead;
			}

			// Bad commands are dropped only after the item payload is consumed, which keeps the
			// next command aligned in the message.
			if (badMsg) {
				continue;
			}

			NetworkInterfaceResponse response = UIManager.HandleClientInterfaceCommand (connection.mPlayer, cmd);
			//If we get a null result, but we were talking to an interface, that means success!
			if (response == null && cmd.target != null) {
				response = new NetworkInterfaceResponse ();
			}
			if (response != null) {
				response.entity = cmd.target;
				SendInterfaceCommandResponse (connection, response, cmd.id);
			}
		}
	}

	/// <summary>
	/// Each dropped item carries a client-local id, block position, offset, velocity and a
	/// length-prefixed item. Items landing in unavailable segments are skipped after being read.
	/// Accepted drops are queued for broadcast and the local id is answered with the server id.
	/// </summary>
	void ReadDropItemCommand(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		int numIC = inc.ReadInt32();

		for (int i = 0; i < numIC; i++)
		{
			int localID = inc.ReadInt32();
			long x = inc.ReadInt64 ();
			long y = inc.ReadInt64 ();
			long z = inc.ReadInt64 ();
			Vector3 internalOffset = new Vector3 (inc.ReadSingle (), inc.ReadSingle (), inc.ReadSingle ());
			Vector3 velocity = new Vector3 (inc.ReadSingle (), inc.ReadSingle (), inc.ReadSingle ());

			int payloadLen = inc.ReadInt32 ();
			// A length outside 0..buffer size abandons all remaining drops in the message.
			if (payloadLen < 0 || payloadLen > diskBuffer.Length) {
				return;
			}
			memStream.SetLength (payloadLen);
			memStream.Seek (0, SeekOrigin.Begin);
			inc.ReadBytes (diskBuffer, 0, payloadLen);
			ItemBase itemRead = ItemFile.DeserialiseItem (memReader);

			Segment segment = connection.mPlayer.mFrustrum.GetSegment (x, y, z);
			if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed) {
				continue;
			}

			DroppedItemData droppedItem = ItemManager.instance.DropItemServer (itemRead, segment, x, y, z, internalOffset, velocity, connection.mPlayer.mnID);

			serverThread.mDroppedItemCreations.Enqueue (droppedItem);

			SendDropItemCommandResponse (connection, localID, droppedItem);
		}
	}

	/// <summary>
	/// Lines are stamped with the sender's id, name and game time. They appear on the host's chat
	/// panel when it has a local player and go to mChatUpdates for redistribution.
	/// </summary>
	void ReadChatEntry(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		int numLines = inc.ReadInt32();
		for (int i = 0; i < numLines; i++)
		{
			string text = inc.ReadString ();

			//The server listener names the line etc
			ChatLine line = new ChatLine();
			line.mType = ChatLine.Type.Normal;
			line.mText = text;
			line.mTimeStamp = GameManager.time;
			line.mPlayer = connection.mPlayer.mnID;
			line.mPlayerName = connection.mPlayer.mUserName;

			if (WorldScript.mbHasPlayer) {
				ChatPanelScript.mNewChat.Enqueue(line);
			}

			serverThread.mChatUpdates.Enqueue(line);
		}
	}

	/// <summary>
	/// eSegmentEntity.Num clears the target. Otherwise the entity is looked up, redirected to its
	/// linked centre for the listed multi-block types when that centre is set, and added to
	/// mEntityUpdates, so the next SendEntityUpdates refreshes it for this client.
	/// </summary>
	void ReadEntityTarget(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		eSegmentEntity entType = (eSegmentEntity)inc.ReadInt32();
		int entityID = inc.ReadInt32();
		long entityX = inc.ReadInt64();
		long entityY = inc.ReadInt64();
		long entityZ = inc.ReadInt64();

		if (entType == eSegmentEntity.Num) {
			connection.mTargetEntity = null;
		} else {
			Segment segment = connection.mPlayer.mFrustrum.GetSegment(entityX, entityY, entityZ);
			// Unavailable segments also clear the target, while an entity missing from an
			// available segment is only logged.
			if (segment == null || segment.mbDestroyed || !segment.mbInitialGenerationComplete) {
				Debug.Log("[Network] Requested Entity target in unavailable segment");
				connection.mTargetEntity = null;
			} else {
				SegmentEntity seg = segment.FetchEntity(entType, entityID);
				if (seg == null) {
					Debug.Log("[Network] Requested Entity target does not exist at given location");
				} else {
					//Redirect to the linked entities; note that we only need to test for the 'central' entities.
					if (seg.mType == eSegmentEntity.PowerStorageBlock_T4) {
						seg = ((T4_Battery)seg).mLinkedCenter ?? seg;
					}
					if (seg.mType == eSegmentEntity.T4_Conduit) {
						seg = ((T4_Conduit)seg).mLinkedCenter ?? seg;
					}
					if (seg.mType == eSegmentEntity.PowerStorageBlock_T5) {
						seg = ((T5_Battery)seg).mLinkedCenter ?? seg;
					}
					if (seg.mType == eSegmentEntity.SolarPanel_MK2) {
						seg = ((Solar_MK2)seg).mLinkedCenter ?? seg;
					}
					if (seg.mType == eSegmentEntity.Laboratory) {
						seg = ((Laboratory)seg).mLinkedCenter ?? seg;
					}
					if (seg.mType == eSegmentEntity.RefineryReactorVat) {
						seg = ((RefineryReactorVat)seg).mLinkedCenter ?? seg;
					}
					if (seg.mType == eSegmentEntity.OrbitalEnergyTransmitter) {
						seg = ((OrbitalEnergyTransmitter)seg).mLinkedCenter ?? seg;
					}
					if (seg.mType == eSegmentEntity.Turret_T4) {
						seg = ((T4_Turret)seg).mLinkedCenter ?? seg;
					}
					if (seg.mType == eSegmentEntity.SpiderBotBase) {
						seg = ((SpiderBotBase)seg).mLinkedCenter ?? seg;
					}
					connection.mEntityUpdates.Add(seg);
				}
			}
		}
	}

	/// <summary>
	/// Replaces all 80 server-side slots with the client's copy, read in the same 10 x 8 order
	/// AddInventory writes, then marks the inventory dirty. A length outside 0..buffer size ignores
	/// the whole message.
	/// </summary>
	void ReadInventoryBackup(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		int byteCount = inc.ReadInt32();
		if (byteCount < 0 || byteCount > diskBuffer.Length) {
			return;
		}
		memStream.SetLength(byteCount);
		memStream.Seek(0, SeekOrigin.Begin);

		inc.ReadBytes(diskBuffer, 0, byteCount);

		int itemCount = 0;
		for (int i = 0; i < 10; i++)
		{
			for (int j = 0; j < 8; j++)
			{
				ItemBase readItem = ItemFile.DeserialiseItem(memReader);

				connection.mPlayer.mInventory.maItemInventory[i, j] = readItem;
				if (readItem != null) {
					itemCount++;
				}
 			}
		}

		connection.mPlayer.mInventory.MarkDirty();

		Debug.Log("[Network] Received inventory with " + itemCount + " items");
	}

	/// <summary>
	/// Advances the join state only from SentInitialPlayerData; a request in any other state still
	/// gets the full research block on channel 2.
	/// </summary>
	public void HandleRequestFullResearchState(NetworkServerConnection connection)
	{
		if (connection.mState == eNetworkConnectionState.SentInitialPlayerData) {
			connection.mState = eNetworkConnectionState.SentInitialResearchData;
		}

		NetOutgoingMessage om = serverThread.mServer.CreateMessage();

		om.Write((int)NetworkServerPacketType.ResearchUpdate);
		AddResearch(om, connection.mPlayer);

		serverThread.mServer.SendMessage(om, connection.mConnection, NetDeliveryMethod.ReliableOrdered, 2);
	}

	/// <summary>
	/// Queues the requested mob for a creation message through the server thread; unknown ids are
	/// logged and dropped.
	/// </summary>
	void ReadMobRequest(NetworkServerConnection connection, NetIncomingMessage inc)
	{
		int key = inc.ReadInt32();

		if(connection.mPlayer == null)
			return;

		MobEntity entity = MobManager.instance.GetMobByID(key);
		if(entity == null)
		{
			Debug.Log("[Network] Client requested a mob which doesn't exist (id=" + key + ")");
			return;
		}

		NetworkManager.instance.mServerThread.mMobCreations.Enqueue(entity);
	}

	/// <summary>
	/// Processes every queued message, recycling each one after handling. Returns true when at
	/// least one message was read.
	/// </summary>
	public bool ReadIncomingPackets()
	{
		NetIncomingMessage msg;

		bool bAdded = false;

		while ((msg = serverThread.mServer.ReadMessage ()) != null)
		{
			switch (msg.MessageType)
			{
			case NetIncomingMessageType.DebugMessage:
			case NetIncomingMessageType.ErrorMessage:
			case NetIncomingMessageType.VerboseDebugMessage:
			case NetIncomingMessageType.WarningMessage:
				{
					string output = msg.ReadString();
					Debug.LogWarning("[Network] Error Message: " + output);
				}
				break;

			case NetIncomingMessageType.StatusChanged:
				this.HandleStatusChange(msg);
				break;

			case NetIncomingMessageType.Data:
				this.ReadIncomingMessage(msg);
				break;

			case NetIncomingMessageType.UnconnectedData:
				this.ReadUnconnectedMessage(msg);
				break;

			default:
				{
					Debug.Log("[Network] Received unhandled message type: " + msg.MessageType + " " + msg.LengthBytes + " bytes");
				}
				break;
			}
			serverThread.mServer.Recycle(msg);
			bAdded = true;
		}
		return bAdded;
	}
	/// <summary>
	/// Connected with no Tag registers a new connection. Any other status announces the departure
	/// of a known connection before removing it, so SendPlayerLeft still finds the player by id.
	/// RemoveConnection runs even when the Tag is null.
	/// </summary>
	public void HandleStatusChange(NetIncomingMessage inc)
	{
		NetConnectionStatus state = (NetConnectionStatus)inc.ReadByte();

		string reason = inc.ReadString();

		if (state == NetConnectionStatus.Connected) {
			if (inc.SenderConnection.Tag == null) {
				serverThread.AddConnection(inc.SenderConnection);
			} else {
				//Already have record
			}
		} else {
			if (inc.SenderConnection.Tag != null) {
				NetworkServerConnection nsc = inc.SenderConnection.Tag as NetworkServerConnection;
				NetworkManager.ConnectionStatusMessage = "Client Disconnected";
				NetworkManager.ConnectionInfoMessage = "Client " + nsc.mPlayer.mUserName + " disconnected.\nReason: " + reason;
				Debug.Log("[Network] " + NetworkManager.ConnectionInfoMessage);
				SendPlayerLeft(nsc.mPlayer.mnID, reason);
			}

			serverThread.RemoveConnection(inc.SenderConnection);
		}
	}	

	public void ReadIncomingMessage(NetIncomingMessage inc)
	{
		// The first int of every data packet is its type. Type 0 or Unknown, and senders without a
		// NetworkServerConnection Tag, are logged and dropped, so a client must reach Connected
		// status before its Query or Hello is handled.
		NetworkClientPacketType packetType = (NetworkClientPacketType)inc.ReadInt32();
		NetworkServerConnection nsc = inc.SenderConnection.Tag as NetworkServerConnection;

		if(packetType == NetworkClientPacketType.Unknown || packetType == 0)
		{
			Debug.LogWarning("[Network] Received bad data packet from " + inc.SenderConnection.RemoteUniqueIdentifier);
			return;
		}

		if(nsc == null)
		{
			Debug.LogWarning("[Network] Received " + packetType.ToString() + " message from unknown client?");
			return;
		}

		switch (packetType)
		{
		case NetworkClientPacketType.Query:
			this.ReadQuery(nsc, inc);
			break;
		case NetworkClientPacketType.Hello:
			this.ReadHello(nsc, inc);
			break;
		case NetworkClientPacketType.HandshakeAck:
			this.ReadHandshakeAck(nsc, inc);
			break;
		case NetworkClientPacketType.RequestInitialWorldData:
			this.HandleRequestInitialWorldData(nsc);
			break;
		case NetworkClientPacketType.RequestInitialPlayerData:
			this.HandleRequestInitialPlayerData(nsc);
			break;
		case NetworkClientPacketType.LoadingFinished:
			this.HandleLoadingFinished(nsc);
			break;
		case NetworkClientPacketType.SegmentRequest:
			this.ReadSegmentRequest(nsc, inc);
			break;
		case NetworkClientPacketType.FrustrumCompleteAck:
			this.HandleFrustrumCompleteAck(nsc);
			break;
		case NetworkClientPacketType.PlayerUpdate:
			this.ReadPlayerUpdate(nsc, inc);
			break;
		case NetworkClientPacketType.CustomDesignRequest:
			this.ReadCustomDesignRequest (nsc, inc);
			break;
		case NetworkClientPacketType.BuildCommands:
			this.ReadBuildCommands(nsc, inc);
			break;
		case NetworkClientPacketType.HotBarAssignment:
			this.ReadHotBarAssignment(nsc, inc);
			break;
		case NetworkClientPacketType.SelectionChange:
			this.ReadSelectionChange(nsc, inc);
			break;
		case NetworkClientPacketType.InterfaceCommand:
			this.ReadInterfaceCommand(nsc, inc);
			break;
		case NetworkClientPacketType.DropItemCommand:
			this.ReadDropItemCommand(nsc, inc);
			break;
		case NetworkClientPacketType.ChatEntry:
			this.ReadChatEntry(nsc, inc);
			break;
		case NetworkClientPacketType.EntityTarget:
			this.ReadEntityTarget(nsc, inc);
			break;
		case NetworkClientPacketType.InventoryBackup:
			this.ReadInventoryBackup(nsc, inc);
			break;
		case NetworkClientPacketType.RequestFullResearchState:
			this.HandleRequestFullResearchState(nsc);
			break;
		case NetworkClientPacketType.MobRequest:
			this.ReadMobRequest(nsc, inc);
			break;
		default:
			Debug.Log("[Network] Received unhandled message type: " + packetType.ToString());
			break;
		}
	}

	/// <summary>
	/// Answers any unconnected datagram, ignoring its content, with the server name, connection
	/// count, player limit, game mode and dedicated flag. Unlike connected replies, it has no
	/// leading packet type.
	/// </summary>
	public void ReadUnconnectedMessage(NetIncomingMessage inc)
	{
		// Create and send back our very own game status message. Lidgren will do the rest!
		NetOutgoingMessage om = serverThread.mServer.CreateMessage();
		om.Write(serverThread.mServerName);
		om.Write(serverThread.connections.Count);
		om.Write(serverThread.mnMaxPlayerCount);
		om.Write((int)WorldScript.meGameMode);
		om.Write(serverThread.mbIsDedicated);
		serverThread.mServer.SendUnconnectedMessage(om, inc.SenderEndPoint);
	}

}
