// Replaces the network library (Lidgren.Network): peers, server and client. Connections run over TCP
// (one stream each, see NetConnection); unconnected messages are single UDP datagrams on the same port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
	public class NetPeerConfiguration
	{
		internal readonly string mAppIdentifier;
		public int Port;
		public int MaximumConnections = 32;
		public int SendBufferSize = 131072;
		public int ReceiveBufferSize = 131072;
		public bool EnableUPnP;

		public NetPeerConfiguration(string appIdentifier)
		{
			mAppIdentifier = appIdentifier;
		}
	}

	public class NetPeer
	{
		// Counters over all peers of the process, by sequence channel; null until the first message is queued.
		public static long[] BytesSent;
		public static int[] MessagesSent;
		public static int[] QueueLength;	// the peak number of messages waiting to go out
		internal static readonly object smCounterLock = new object();

		static readonly Stopwatch smClock = Stopwatch.StartNew();
		internal static double Now { get { return smClock.Elapsed.TotalSeconds; } }

		public readonly NetPeerConfiguration Configuration;
		public readonly AutoResetEvent MessageReceivedEvent = new AutoResetEvent(false);
		internal long mUniqueId;
		internal readonly List<NetConnection> mConnections = new List<NetConnection>();
		readonly Queue<NetIncomingMessage> mIncoming = new Queue<NetIncomingMessage>();
		protected bool mbListen;
		TcpListener mListener;
		UdpClient mUdp;
		volatile bool mbRunning;

		public NetPeer(NetPeerConfiguration config)
		{
			Configuration = config;
		}

		public void Start()
		{
			mUniqueId = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
			mUdp = new UdpClient(new IPEndPoint(IPAddress.Any, Configuration.Port));
			mbRunning = true;
			RunThread(UdpLoop, "unconnected");
			if (mbListen)
			{
				mListener = new TcpListener(IPAddress.Any, Configuration.Port);
				// A restarted server may bind while the last run's connections linger in TIME_WAIT.
				mListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				mListener.Start();
				RunThread(AcceptLoop, "accept");
			}
		}

		internal static void RunThread(ThreadStart work, string name)
		{
			Thread thread = new Thread(work);
			thread.IsBackground = true;
			thread.Name = "Net " + name;
			thread.Start();
		}

		void AcceptLoop()
		{
			while (mbRunning)
			{
				TcpClient tcp;
				try { tcp = mListener.AcceptTcpClient(); }
				catch (Exception) { return; }	// the listener was stopped
				NetConnection conn = new NetConnection(this, tcp, (IPEndPoint)tcp.Client.RemoteEndPoint, false);
				lock (mConnections) mConnections.Add(conn);
				conn.StartStreams();
			}
		}

		void UdpLoop()
		{
			while (mbRunning)
			{
				IPEndPoint from = null;
				byte[] data;
				try { data = mUdp.Receive(ref from); }
				catch (ObjectDisposedException) { return; }
				catch (SocketException) { continue; }
				NetIncomingMessage msg = new NetIncomingMessage(NetIncomingMessageType.UnconnectedData, data, data.Length);
				msg.SenderEndPoint = from;
				Deliver(msg);
			}
		}

		// The server's answer to a connect request: null when accepted (now connected), else the reason to refuse.
		internal string Admit(NetConnection conn, string appIdentifier)
		{
			if (!mbListen || appIdentifier != Configuration.mAppIdentifier) return "Wrong application identifier!";
			lock (mConnections)
			{
				int count = 0;
				foreach (NetConnection other in mConnections)
					if (other.mStatus == NetConnectionStatus.Connected) count++;
				if (count >= Configuration.MaximumConnections) return "Server full";
				conn.mStatus = NetConnectionStatus.Connected;
				return null;
			}
		}

		internal void Deliver(NetIncomingMessage msg)
		{
			lock (mIncoming) mIncoming.Enqueue(msg);
			MessageReceivedEvent.Set();
		}

		// A StatusChanged message reads as: status byte, then the reason string.
		internal void DeliverStatus(NetConnection conn, NetConnectionStatus status, string reason)
		{
			NetIncomingMessage msg = new NetIncomingMessage(NetIncomingMessageType.StatusChanged, new byte[16], 0);
			msg.Write((byte)status);
			msg.Write(reason);
			msg.PositionInBytes = 0;
			msg.SenderConnection = conn;
			msg.SenderEndPoint = conn.mRemote;
			Deliver(msg);
		}

		internal void Forget(NetConnection conn)
		{
			lock (mConnections) mConnections.Remove(conn);
		}

		public NetIncomingMessage ReadMessage()
		{
			lock (mIncoming) return mIncoming.Count > 0 ? mIncoming.Dequeue() : null;
		}

		public NetIncomingMessage WaitMessage(int maxMillis)
		{
			double end = Now + maxMillis / 1000.0;
			NetIncomingMessage msg;
			while ((msg = ReadMessage()) == null)
			{
				int left = (int)((end - Now) * 1000.0);
				if (left <= 0 || !MessageReceivedEvent.WaitOne(left)) return ReadMessage();
			}
			return msg;
		}

		// Messages are not pooled: a read message is left to the garbage collector.
		public void Recycle(NetIncomingMessage msg) { }

		public NetOutgoingMessage CreateMessage() { return new NetOutgoingMessage(64); }

		public NetOutgoingMessage CreateMessage(int initialCapacity) { return new NetOutgoingMessage(initialCapacity); }

		public NetOutgoingMessage CreateMessage(string content)
		{
			NetOutgoingMessage msg = new NetOutgoingMessage(64);
			msg.Write(content);
			return msg;
		}

		public NetConnection Connect(IPEndPoint remote, NetOutgoingMessage hail)
		{
			NetConnection conn = new NetConnection(this, new TcpClient(remote.AddressFamily), remote, true);
			lock (mConnections) mConnections.Add(conn);
			conn.ConnectOut(hail);
			return conn;
		}

		public void SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method, int sequenceChannel)
		{
			recipient.SendData(msg, sequenceChannel);
		}

		public void SendMessage(NetOutgoingMessage msg, IList<NetConnection> recipients, NetDeliveryMethod method, int sequenceChannel)
		{
			foreach (NetConnection recipient in recipients)
				recipient.SendData(msg, sequenceChannel);
		}

		public void SendUnconnectedMessage(NetOutgoingMessage msg, IPEndPoint recipient)
		{
			mUdp.Send(msg.Data, msg.LengthBytes, recipient);
		}

		// Messages go out as soon as they are queued; this only wakes the senders.
		public void FlushSendQueue()
		{
			lock (mConnections)
				foreach (NetConnection conn in mConnections) conn.WakeSender();
		}

		// Says goodbye to every connection, lets what is queued go out (up to a second each), closes the sockets.
		public void Shutdown(string bye)
		{
			mbRunning = false;
			NetConnection[] all;
			lock (mConnections) all = mConnections.ToArray();
			foreach (NetConnection conn in all) conn.Disconnect(bye);
			if (mListener != null) mListener.Stop();
			if (mUdp != null) mUdp.Close();
			foreach (NetConnection conn in all) conn.WaitClosed(1000);
		}
	}

	public class NetServer : NetPeer
	{
		public readonly NetUPnP UPnP;

		public NetServer(NetPeerConfiguration config) : base(config)
		{
			mbListen = true;
			if (config.EnableUPnP) UPnP = new NetUPnP();
		}
	}

	public class NetClient : NetPeer
	{
		public NetClient(NetPeerConfiguration config) : base(config) { }

		public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method)
		{
			NetConnection server;
			lock (mConnections) server = mConnections.Count > 0 ? mConnections[0] : null;
			if (server != null) server.SendData(msg, 0);
		}
	}

	// No router is asked on this machine: a port is never forwarded.
	public class NetUPnP
	{
		public bool ForwardPort(int port, string description)
		{
			return false;
		}
	}
}
