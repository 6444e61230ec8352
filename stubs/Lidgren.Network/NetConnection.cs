// Replaces the network library (Lidgren.Network): one connection between two peers. It is a TCP stream of
// frames [int32 payload length][byte kind][payload]; a sender thread writes the queued frames in order, a
// reader thread turns the frames that arrive into messages for the peer.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
	public class NetConnectionStatistics
	{
		public int SentMessages;
		public int ResentMessages;	// TCP repeats lost packets below this layer: nothing is resent here
	}

	/// <summary>
	/// All messages go reliably and in order through one TCP stream, whatever delivery method is
	/// asked for. Lidgren itself runs over UDP and honours unreliable and sequenced delivery.
	/// </summary>
	public class NetConnection
	{
		const byte CONNECT = 1, ACCEPT = 2, DATA = 3, BYE = 4, PING = 5, PONG = 6;
		const int WINDOW_SIZE = 64;			// messages a channel may have waiting before it counts as full
		const double PING_INTERVAL = 1.0;	// seconds
		/// <summary>
		/// This timeout is fixed here. Lidgren takes it from the peer configuration's
		/// ConnectionTimeout.
		/// </summary>
		const double TIMEOUT = 25.0;		// seconds without a frame from the other side

		public object Tag;
		public long RemoteUniqueIdentifier;
		public float AverageRoundtripTime;	// seconds
		public int m_currentMTU = 1408;		// a message is one frame whatever its size; this is the nominal packet size
		public readonly NetConnectionStatistics Statistics = new NetConnectionStatistics();
		/// <summary>
		/// It stays null on the client because ACCEPT carries no hail. In Lidgren, a server can
		/// send a hail when it approves the connection.
		/// </summary>
		public NetIncomingMessage RemoteHailMessage;	// on the server: the hail the client connected with

		internal NetConnectionStatus mStatus = NetConnectionStatus.None;
		internal readonly IPEndPoint mRemote;
		internal double mrRemoteTimeOffset;	// add to the other side's clock to get this side's
		readonly NetPeer mPeer;
		readonly TcpClient mTcp;
		readonly bool mbOutgoing;
		readonly object mLock = new object();
		readonly Queue<KeyValuePair<int, byte[]>> mSendQueue = new Queue<KeyValuePair<int, byte[]>>();
		readonly int[] mQueued = new int[128];
		readonly AutoResetEvent mSendEvent = new AutoResetEvent(false);
		NetworkStream mStream;
		Thread mSender, mReader;
		bool mbClosing;
		double mrConnectSent, mrLastHeard;

		internal NetConnection(NetPeer peer, TcpClient tcp, IPEndPoint remote, bool outgoing)
		{
			mPeer = peer;
			mTcp = tcp;
			mRemote = remote;
			mbOutgoing = outgoing;
			tcp.NoDelay = true;
			tcp.SendBufferSize = peer.Configuration.SendBufferSize;
			tcp.ReceiveBufferSize = peer.Configuration.ReceiveBufferSize;
			tcp.SendTimeout = (int)(TIMEOUT * 1000);
		}

		internal void ConnectOut(NetOutgoingMessage hail)
		{
			NetPeer.RunThread(delegate
			{
				try { mTcp.Connect(mRemote); }
				catch (Exception) { End("Could not connect to " + mRemote, false); return; }
				NetOutgoingMessage request = new NetOutgoingMessage(64);
				request.Write(mPeer.Configuration.mAppIdentifier);
				request.Write(mPeer.mUniqueId);
				request.WriteDouble(NetPeer.Now);
				if (hail != null) request.Write(hail.Data, 0, hail.LengthBytes);
				mrConnectSent = NetPeer.Now;
				Queue(CONNECT, request, -1);
				StartStreams();
			}, "connect");
		}

		internal void StartStreams()
		{
			lock (mLock)
			{
				if (mbClosing) { mTcp.Close(); return; }
				mStream = mTcp.GetStream();
				mrLastHeard = NetPeer.Now;
				mSender = new Thread(SendLoop);
				mReader = new Thread(ReadLoop);
				mSender.IsBackground = mReader.IsBackground = true;
				mSender.Name = mReader.Name = "Net connection " + mRemote;
				mSender.Start();
				mReader.Start();
			}
		}

		static byte[] Frame(byte kind, NetBuffer payload)
		{
			byte[] frame = new byte[5 + payload.LengthBytes];
			Buffer.BlockCopy(BitConverter.GetBytes(payload.LengthBytes), 0, frame, 0, 4);
			frame[4] = kind;
			Buffer.BlockCopy(payload.Data, 0, frame, 5, payload.LengthBytes);
			return frame;
		}

		// Channel -1 is this library's own traffic, which the counters leave out.
		void Queue(byte kind, NetBuffer payload, int channel)
		{
			byte[] frame = Frame(kind, payload);
			lock (mLock)
			{
				if (mbClosing) return;
				mSendQueue.Enqueue(new KeyValuePair<int, byte[]>(channel, frame));
				if (channel >= 0)
				{
					int queued = ++mQueued[channel];
					lock (NetPeer.smCounterLock)
					{
						if (NetPeer.BytesSent == null)
						{
							NetPeer.BytesSent = new long[128];
							NetPeer.MessagesSent = new int[128];
							NetPeer.QueueLength = new int[128];
						}
						if (queued > NetPeer.QueueLength[channel]) NetPeer.QueueLength[channel] = queued;
					}
				}
			}
			mSendEvent.Set();
		}

		internal void SendData(NetOutgoingMessage msg, int channel)
		{
			if (mStatus == NetConnectionStatus.Connected) Queue(DATA, msg, channel);
		}

		internal void WakeSender() { mSendEvent.Set(); }

		internal void WaitClosed(int maxMillis)
		{
			Thread sender = mSender;
			if (sender != null) sender.Join(maxMillis);
		}

		/// <summary>
		/// The delivery method is ignored, and only the channel index selects a counter. Lidgren
		/// keeps separate sender channels for each delivery method. Here, queued counts frames not
		/// yet written to the socket.
		/// </summary>
		public void GetSendQueueInfo(NetDeliveryMethod method, int sequenceChannel, out int queued, out int freeWindowSlots)
		{
			lock (mLock) queued = mQueued[sequenceChannel];
			freeWindowSlots = WINDOW_SIZE - queued;
		}

		// What is queued still goes out, then the reason; both sides then see StatusChanged Disconnected.
		public void Disconnect(string byeMessage)
		{
			End(byeMessage, true);
		}

		// Ends the connection once. It is reported if it was connected, or was this side's attempt to connect.
		void End(string reason, bool tellRemote)
		{
			bool report;
			lock (mLock)
			{
				if (mbClosing) return;
				if (tellRemote)
				{
					NetOutgoingMessage bye = new NetOutgoingMessage(32);
					bye.Write(reason);
					mSendQueue.Enqueue(new KeyValuePair<int, byte[]>(-1, Frame(BYE, bye)));
				}
				mbClosing = true;
				report = mStatus == NetConnectionStatus.Connected || (mbOutgoing && mStatus == NetConnectionStatus.None);
				mStatus = NetConnectionStatus.Disconnected;
				if (mSender == null) mTcp.Close();
			}
			mSendEvent.Set();
			mPeer.Forget(this);
			if (report) mPeer.DeliverStatus(this, NetConnectionStatus.Disconnected, reason);
		}

		void SendLoop()
		{
			double nextPing = NetPeer.Now + PING_INTERVAL;
			try
			{
				while (true)
				{
					if (NetPeer.Now - mrLastHeard > TIMEOUT)
					{
						End("Connection timed out", false);
						lock (mLock) mSendQueue.Clear();
					}
					if (NetPeer.Now >= nextPing && mStatus == NetConnectionStatus.Connected)
					{
						NetOutgoingMessage ping = new NetOutgoingMessage(8);
						ping.WriteDouble(NetPeer.Now);
						Queue(PING, ping, -1);
						nextPing = NetPeer.Now + PING_INTERVAL;
					}
					KeyValuePair<int, byte[]> item = default(KeyValuePair<int, byte[]>);
					lock (mLock)
					{
						if (mSendQueue.Count > 0) item = mSendQueue.Dequeue();
						else if (mbClosing) break;
					}
					if (item.Value == null) { mSendEvent.WaitOne(250); continue; }
					mStream.Write(item.Value, 0, item.Value.Length);
					if (item.Key < 0) continue;
					lock (mLock) mQueued[item.Key]--;
					Interlocked.Increment(ref Statistics.SentMessages);
					lock (NetPeer.smCounterLock)
					{
						NetPeer.BytesSent[item.Key] += item.Value.Length;
						NetPeer.MessagesSent[item.Key]++;
					}
				}
				// Half-close, so the other side reads everything before it sees the end.
				mTcp.Client.Shutdown(SocketShutdown.Send);
				mReader.Join(2000);
			}
			catch (Exception) { }	// the stream broke: the reader reports the loss
			try { mTcp.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
			mTcp.Close();
		}

		void ReadLoop()
		{
			byte[] head = new byte[5];
			try
			{
				while (Fill(head, 5))
				{
					int length = BitConverter.ToInt32(head, 0);
					byte[] body = new byte[length];
					if (!Fill(body, length)) break;
					mrLastHeard = NetPeer.Now;
					Handle(head[4], new NetIncomingMessage(NetIncomingMessageType.Data, body, length));
				}
			}
			catch (Exception) { }
			End("Connection lost", false);
		}

		bool Fill(byte[] into, int count)
		{
			for (int got = 0; got < count; )
			{
				int read = mStream.Read(into, got, count - got);
				if (read <= 0) return false;
				got += read;
			}
			return true;
		}

		void Handle(byte kind, NetIncomingMessage msg)
		{
			switch (kind)
			{
			case CONNECT:
				string refusal = mPeer.Admit(this, msg.ReadString());
				if (refusal != null) { End(refusal, true); return; }
				RemoteUniqueIdentifier = msg.ReadInt64();
				mrRemoteTimeOffset = NetPeer.Now - msg.ReadDouble();
				int hailLength = msg.LengthBytes - msg.PositionInBytes;
				byte[] hail = new byte[hailLength];
				msg.ReadBytes(hail, 0, hailLength);
				RemoteHailMessage = new NetIncomingMessage(NetIncomingMessageType.Data, hail, hailLength);
				RemoteHailMessage.SenderConnection = this;
				RemoteHailMessage.SenderEndPoint = mRemote;
				NetOutgoingMessage accept = new NetOutgoingMessage(16);
				accept.Write(mPeer.mUniqueId);
				accept.WriteDouble(NetPeer.Now);
				Queue(ACCEPT, accept, -1);
				mPeer.DeliverStatus(this, NetConnectionStatus.Connected, string.Empty);
				break;
			case ACCEPT:
				double roundtrip = NetPeer.Now - mrConnectSent;
				AverageRoundtripTime = (float)roundtrip;
				RemoteUniqueIdentifier = msg.ReadInt64();
				mrRemoteTimeOffset = NetPeer.Now - roundtrip / 2 - msg.ReadDouble();
				lock (mLock)
				{
					if (!mbOutgoing || mbClosing || mStatus != NetConnectionStatus.None) return;
					mStatus = NetConnectionStatus.Connected;
				}
				mPeer.DeliverStatus(this, NetConnectionStatus.Connected, string.Empty);
				break;
			case DATA:
				if (mStatus != NetConnectionStatus.Connected) return;
				msg.SenderConnection = this;
				msg.SenderEndPoint = mRemote;
				mPeer.Deliver(msg);
				break;
			case BYE:
				End(msg.ReadString(), false);
				break;
			case PING:
				NetOutgoingMessage pong = new NetOutgoingMessage(8);
				pong.WriteDouble(msg.ReadDouble());
				Queue(PONG, pong, -1);
				break;
			case PONG:
				float roundtripNow = (float)(NetPeer.Now - msg.ReadDouble());
				AverageRoundtripTime = AverageRoundtripTime > 0f ? AverageRoundtripTime * 0.7f + roundtripNow * 0.3f : roundtripNow;
				break;
			}
		}
	}
}
