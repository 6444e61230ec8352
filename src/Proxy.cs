using System;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// SOCKS5 client (RFC 1928), no authentication: connects to the proxy and asks it for a TCP
/// connection to host:port. The returned socket then carries that connection.
/// </summary>
public static class Proxy
{
	public static Socket Socks5Connect(string proxyHost, int proxyPort, string host, int port)
	{
		Socket lSocket = new TcpClient(proxyHost, proxyPort).Client;
		try
		{
			// Greeting: version 5, one method offered, "no authentication".
			lSocket.Send(new byte[] { 5, 1, 0 });
			byte[] lReply = Receive(lSocket, 2);
			if (lReply[0] != 5 || lReply[1] != 0)
				throw new Exception("SOCKS5 proxy refused the authentication method");

			// CONNECT by domain name: version, command 1, reserved, address type 3, length, name, port.
			byte[] lName = Encoding.ASCII.GetBytes(host);
			if (lName.Length > 255)
				throw new ArgumentException("Host name too long for SOCKS5", "host");
			byte[] lRequest = new byte[7 + lName.Length];
			lRequest[0] = 5; lRequest[1] = 1; lRequest[2] = 0; lRequest[3] = 3;
			lRequest[4] = (byte)lName.Length;
			Array.Copy(lName, 0, lRequest, 5, lName.Length);
			lRequest[5 + lName.Length] = (byte)(port >> 8);
			lRequest[6 + lName.Length] = (byte)port;
			lSocket.Send(lRequest);

			// Reply: version, status, reserved, address type, bound address, bound port.
			lReply = Receive(lSocket, 4);
			if (lReply[0] != 5)
				throw new Exception("Not a SOCKS5 proxy");
			if (lReply[1] != 0)
				throw new Exception("SOCKS5 proxy could not connect to " + host + ":" + port + " (status " + lReply[1] + ")");
			int lnAddress = lReply[3] == 1 ? 4 : lReply[3] == 4 ? 16 : Receive(lSocket, 1)[0];
			Receive(lSocket, lnAddress + 2);
			return lSocket;
		}
		catch
		{
			lSocket.Close();
			throw;
		}
	}

	static byte[] Receive(Socket socket, int count)
	{
		byte[] lBuffer = new byte[count];
		for (int lnRead = 0; lnRead < count; )
		{
			int n = socket.Receive(lBuffer, lnRead, count - lnRead, SocketFlags.None);
			if (n == 0)
				throw new Exception("SOCKS5 proxy closed the connection");
			lnRead += n;
		}
		return lBuffer;
	}
}
