/*
 * Refreshes server-list entries on a background thread. Callers queue ServerManagementEntry
 * objects, and the thread takes one at a time: it resolves the host, connects with Lidgren and
 * sends a query, then fills the entry from the reply or sets mFailReason. An AutoResetEvent wakes
 * the thread, which waits on it only when the queue is empty. Start must run before QueueUpdate or
 * KickThread because it creates the event and the queue. CleanUp stops the thread with a bounded
 * wait, while KillWithFire aborts it at once.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Net;
using System.Diagnostics;
using Lidgren.Network;


public class MainMenuNetworkThread {
	/// <summary>
	/// Set by the worker when it dies on an unexpected exception, so other code can see the failure
	/// after the thread has ended.
	/// </summary>
	public static Exception ThreadCrashException;

	public const int UPDATE_WAIT_TIME = 500; // ms

	private AutoResetEvent ewh;
	public Thread mThread;
	public ConcurrentQueue<ServerManagementEntry> mUpdateQueue;
	private ServerManagementEntry currentEntry;

	public bool mbQuit;

	public void Start() {
		ewh = new AutoResetEvent( false );
		mbQuit = false;
		mUpdateQueue = new ConcurrentQueue<ServerManagementEntry>();
		mThread = new Thread(InternalUpdate );
		mThread.Start();
	}

	public void CleanUp() {
		mbQuit = true;
		if ( ewh == null || mThread == null ) {
			return;
		}
		ewh.Set();
		try{
			// Gives the worker up to 2000 ms to finish its current query and leave the loop before
			// it is aborted.
			if (!mThread.Join( 2000 )) {
				mThread.Abort();
				UnityEngine.Debug.Log("Failed to close Main menu network thread, aborting");
			}
		} catch (ThreadStateException) {
			//ignore
		}
		mThread = null;
	}

	public void QueueUpdate(ServerManagementEntry entry) {
		// An entry already queued or being queried is not added again, and mDirty stays true until
		// UpdateServer finishes it. The thread is woken in every case.
		if (!mUpdateQueue.Contains(entry) && entry != currentEntry) {
			entry.mDirty = true;
			mUpdateQueue.Enqueue(entry);
		}
		KickThread();
	}

	public void KickThread() {
		ewh.Set();
	}

	private bool NetworkUpdate() {
		// Returns true after handling one entry, so InternalUpdate loops again without waiting.
		if (mUpdateQueue.Count == 0) return false;
		currentEntry = mUpdateQueue.Dequeue();
		UpdateServer(currentEntry);
		currentEntry = null;
		return true;
	}
	
	private void UpdateServer(ServerManagementEntry entry) {
		entry.mFailReason = null;

		// Resolve the server address first
		if (NetworkManager.ResolveHostAddress(entry.mHostAddress, out entry.mAddress, out entry.mPort)) {
			QueryServer(entry);
		} else {
			entry.mFailReason = NetworkManager.ConnectionInfoMessage;
        }
		// The entry is marked as updated even on failure; mFailReason then holds the reason.
		entry.mHadInitialUpdate = true;
        entry.mDirty = false;
	}

	private void QueryServer(ServerManagementEntry entry)
	{
		NetPeerConfiguration config = new NetPeerConfiguration("fortresscraftevolved");
		IPEndPoint endpoint = new IPEndPoint(entry.mAddress, entry.mPort);

		NetClient c = new NetClient(config);
		c.Start();

		UnityEngine.Debug.Log("[Network] Connecting to " + endpoint.ToString());
		var outmsg = c.CreateMessage(string.Format("FortressCraft Evolved Client. Version [{0}]", HUDManager.Version));
		c.Connect(endpoint, outmsg);
		var event_wh = c.MessageReceivedEvent;

		if (event_wh != null) UnityEngine.Debug.Log("[Network] EWH inited manually because Lidgren bug");

		// success means the exchange is over, not that it worked: a timeout, a disconnect or any
		// data packet all end the loop.
		bool success = false;
		while (!success)
		{
			// Each wait lasts at most 500 ms, and no message at all within it counts as a timeout.
			NetIncomingMessage im = c.WaitMessage(UPDATE_WAIT_TIME);
			if (im == null)
			{
				entry.mFailReason = "Connection timed out";
				success = true; // Yes
				break;
			}

			switch (im.MessageType)
			{
				case NetIncomingMessageType.StatusChanged:
					var status = (NetConnectionStatus)im.ReadByte();
					// On Disconnected, the string following the status byte is taken as the fail
					// reason; intermediate statuses are passed over.
					if (status == NetConnectionStatus.Disconnected) {
						entry.mFailReason = im.ReadString();
						success = true;
					} else if (status == NetConnectionStatus.Connected) {
						var queryMessage = c.CreateMessage();
						queryMessage.Write((int)NetworkClientPacketType.QueryServerInfo);
						queryMessage.Write(HUDManager.Version);
						c.SendMessage(queryMessage, NetDeliveryMethod.ReliableOrdered);
						UnityEngine.Debug.Log("[Network] Sent Query");
					}
					break;
				case NetIncomingMessageType.Data:
					// Only ServerQueryInfo fills the entry; any other packet type records a
					// version-mismatch reason.
					var packetType = (NetworkServerPacketType)im.ReadInt32();
					switch (packetType)
					{
						case NetworkServerPacketType.ServerQueryInfo:
							ReadServerQueryInfo(entry, im);
							entry.mAverageRoundtripTime = im.SenderConnection.AverageRoundtripTime;
							break;
						default:
							entry.mFailReason = "Recieved bad data from server. Version mismatch?";
							break;
					}
					success = true; // Yes
					break;
				default: break;
			}
			c.Recycle(im);
		}

		c.Shutdown("Thanks for server info!");
		
		if (entry.mFailReason != null) {
			UnityEngine.Debug.Log("[Network] Server update failed: " + entry.mFailReason);
		} else {
			UnityEngine.Debug.Log("[Network] Server update completed.");
		}
	}

	private void ReadServerQueryInfo(ServerManagementEntry entry, NetIncomingMessage im)
	{
		// Values are read in a fixed order, so reordering these reads would shift every later
		// field.
		UnityEngine.Debug.Log("[Network] Query info received");
		entry.mName = im.ReadString();
		entry.mDedicated = im.ReadBoolean();
		entry.mGameMode = (eGameMode)im.ReadInt32();
		entry.mUpdateInterval = im.ReadSingle();
		entry.mCurrentPlayers = im.ReadInt32();
		entry.mMaxPlayers = im.ReadInt32();
		var xml = im.ReadString();
		// A null XML string gives default mod settings instead of being parsed.
		if (xml != null) {
			entry.mServerModSettings = (ModServerSettings)XMLParser.DeserializeObject(xml, typeof(ModServerSettings));
		} else {
			entry.mServerModSettings = new ModServerSettings();
		}
	}

    private void InternalUpdate()
    {
		try
		{
			UnityEngine.Debug.Log("Main menu network thread started");
			while (!mbQuit)
			{
				bool waitForEvent = false;

				waitForEvent = NetworkUpdate();

				// Sleeps on the event only when the queue is empty; otherwise Sleep(0) yields and
				// the next entry is taken.
				if (!waitForEvent)
				{
					ewh.WaitOne();
				}
				else
				{
					Thread.Sleep(0);
				}
			}
			UnityEngine.Debug.Log("Main menu network thread terminated");
		}
		catch (ThreadAbortException)
		{
			UnityEngine.Debug.Log("Main menu network thread killed with FIRE.");
		}
		catch (Exception e)
		{
			UnityEngine.Debug.LogError("Exception in Main menu network thread");
			UnityEngine.Debug.LogException(e);
			ThreadCrashException = e;
		}
    }

	internal void KillWithFire()
	{
		mbQuit = true;
		if (ewh != null) ewh.Set();
		if (mThread != null) mThread.Abort();
		mThread = null;
	}
}
