// Replaces the network library (Lidgren.Network): the message buffers the game writes and reads, and the
// message kinds. Values are stored byte-aligned, little endian as the machine has them.
using System;
using System.Net;
using System.Text;

namespace Lidgren.Network
{
	public enum NetIncomingMessageType { StatusChanged, UnconnectedData, Data, VerboseDebugMessage, DebugMessage, WarningMessage, ErrorMessage }

	public enum NetConnectionStatus { None, Connected, Disconnected }

	// Both ride one TCP stream per connection, so both arrive reliably and in order.
	public enum NetDeliveryMethod { ReliableUnordered, ReliableOrdered }

	public class NetBuffer
	{
		public byte[] Data;
		public int LengthBytes;
		// Read position of an incoming message; write position (the end) of an outgoing one.
		public int PositionInBytes;

		internal NetBuffer(byte[] data, int length)
		{
			Data = data;
			LengthBytes = length;
		}

		void Put(byte[] src, int offset, int count)
		{
			if (LengthBytes + count > Data.Length)
				Array.Resize(ref Data, Math.Max(Data.Length * 2, LengthBytes + count));
			Buffer.BlockCopy(src, offset, Data, LengthBytes, count);
			LengthBytes += count;
			PositionInBytes = LengthBytes;
		}

		public void Write(bool value) { Write((byte)(value ? 1 : 0)); }
		public void Write(byte value) { Put(new byte[] { value }, 0, 1); }
		public void Write(sbyte value) { Write((byte)value); }
		public void Write(ushort value) { Put(BitConverter.GetBytes(value), 0, 2); }
		public void Write(int value) { Put(BitConverter.GetBytes(value), 0, 4); }
		public void Write(long value) { Put(BitConverter.GetBytes(value), 0, 8); }
		public void Write(ulong value) { Put(BitConverter.GetBytes(value), 0, 8); }
		public void Write(float value) { Put(BitConverter.GetBytes(value), 0, 4); }
		internal void WriteDouble(double value) { Put(BitConverter.GetBytes(value), 0, 8); }
		public void Write(byte[] source, int offset, int count) { Put(source, offset, count); }

		// A null string is kept apart from an empty one (length -1).
		public void Write(string value)
		{
			if (value == null) { Write(-1); return; }
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			Write(bytes.Length);
			Put(bytes, 0, bytes.Length);
		}

		// Overwrites an int already written at a byte offset (as taken from PositionInBytes).
		public void WriteAt(int offset, int value)
		{
			if (offset < 0 || offset + 4 > LengthBytes) throw new ArgumentOutOfRangeException("offset");
			Buffer.BlockCopy(BitConverter.GetBytes(value), 0, Data, offset, 4);
		}

		int Take(int count)
		{
			if (count < 0 || PositionInBytes + count > LengthBytes)
				throw new IndexOutOfRangeException("Trying to read past the end of the message (" + LengthBytes + " bytes)");
			int at = PositionInBytes;
			PositionInBytes += count;
			return at;
		}

		public bool ReadBoolean() { return ReadByte() != 0; }
		public byte ReadByte() { return Data[Take(1)]; }
		public sbyte ReadSByte() { return (sbyte)ReadByte(); }
		public ushort ReadUInt16() { return BitConverter.ToUInt16(Data, Take(2)); }
		public int ReadInt32() { return BitConverter.ToInt32(Data, Take(4)); }
		public long ReadInt64() { return BitConverter.ToInt64(Data, Take(8)); }
		public ulong ReadUInt64() { return BitConverter.ToUInt64(Data, Take(8)); }
		public float ReadSingle() { return BitConverter.ToSingle(Data, Take(4)); }
		internal double ReadDouble() { return BitConverter.ToDouble(Data, Take(8)); }
		public void ReadBytes(byte[] into, int offset, int count) { Buffer.BlockCopy(Data, Take(count), into, offset, count); }

		public string ReadString()
		{
			int count = ReadInt32();
			if (count < 0) return null;
			return Encoding.UTF8.GetString(Data, Take(count), count);
		}
	}

	public class NetOutgoingMessage : NetBuffer
	{
		internal NetOutgoingMessage(int capacity) : base(new byte[Math.Max(capacity, 16)], 0) { }

		// The sender's clock in seconds; the receiver's ReadTime turns it into its own clock.
		public void WriteTime(bool highPrecision)
		{
			if (highPrecision) WriteDouble(NetPeer.Now);
			else Write((float)NetPeer.Now);
		}
	}

	public class NetIncomingMessage : NetBuffer
	{
		public NetIncomingMessageType MessageType;
		public NetConnection SenderConnection;
		public IPEndPoint SenderEndPoint;

		internal NetIncomingMessage(NetIncomingMessageType type, byte[] data, int length) : base(data, length)
		{
			MessageType = type;
		}

		// A time written by WriteTime on the other side, in this machine's clock (NetPeer.Now).
		public double ReadTime(bool highPrecision)
		{
			double remote = highPrecision ? ReadDouble() : ReadSingle();
			return SenderConnection == null ? remote : remote + SenderConnection.mrRemoteTimeOffset;
		}
	}
}
