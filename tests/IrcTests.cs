// IRC chat of the main menu: the level's IrcGui connects to a listener on this machine standing in for the
// IRC server, registers, joins, shows channel lines in IrcInterface's text, opens a private-message window
// per user, and sends the player's lines.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

public class IrcTests
{
	// One line as the client wrote it: ends in CR LF, read as raw bytes so a byte order mark would show.
	static string Line(NetworkStream stream)
	{
		List<byte> la = new List<byte>();
		for (int c = stream.ReadByte(); c != '\n'; c = stream.ReadByte())
		{
			Assert.True(c >= 0, "connection closed");
			la.Add((byte)c);
		}
		Assert.Equal((byte)'\r', la[la.Count - 1]);
		return Encoding.UTF8.GetString(la.ToArray(), 0, la.Count - 1);
	}

	static void Send(NetworkStream stream, string line)
	{
		byte[] la = Encoding.UTF8.GetBytes(line + "\r\n");
		stream.Write(la, 0, la.Length);
	}

	// In an application domain of its own: a menu left by another test of this process may still have a level load queued.
	[Fact]
	public void MainMenuChatJoinsShowsChannelLinesKeepsPrivateWindowsAndSends()
	{
		Game.Isolated(JoinShowAndSend);
	}

	static void JoinShowAndSend()
	{
		TcpListener lListener = new TcpListener(IPAddress.Loopback, 0);
		lListener.Start();
		try
		{
			Game.Start("MainMenu");
			Irc lIrc = IrcGui.instance.ircProtocol;
			Assert.Equal("127.0.0.1", lIrc.host);
			lIrc.port = ((IPEndPoint)lListener.LocalEndpoint).Port;
			Assert.True(Game.RunUntil(() => lListener.Pending(), 10));
			using (TcpClient lClient = lListener.AcceptTcpClient())
			{
				NetworkStream lStream = lClient.GetStream();
				lStream.ReadTimeout = 10000;
				Assert.Equal("NICK Player", Line(lStream));
				Assert.StartsWith("USER ", Line(lStream));
				Send(lStream, ":irc.local 001 Player :Welcome");
				Send(lStream, ":irc.local 376 Player :End of MOTD command");
				Assert.Equal("JOIN #chat", Line(lStream));
				// The server pings with its dotted host name; the reply echoes it whole.
				Send(lStream, "PING :irc.local");
				Assert.Equal("PONG :irc.local", Line(lStream));

				TextMesh lText = GameObject.Find("IRC Text").GetComponent<TextMesh>();
				Send(lStream, ":bob!b@127.0.0.1 PRIVMSG #chat :see http://x");
				Assert.True(Game.RunUntil(() => lText.text.EndsWith("\nbob: see http://x"), 10), lText.text);

				Send(lStream, ":bob!b@127.0.0.1 PRIVMSG Player :psst");
				PmWnd lPm = null;
				Assert.True(Game.RunUntil(() => GameObject.Find("bob") != null && (lPm = GameObject.Find("bob").GetComponent<PmWnd>()) != null, 10));
				Send(lStream, ":bob!b@127.0.0.1 PRIVMSG Player :again");
				Assert.True(Game.RunUntil(() => lPm.Msgs.EndsWith("bob: psst\nbob: again\n"), 10), lPm.Msgs);
				Assert.Same(lPm, GameObject.Find("bob").GetComponent<PmWnd>());

				lIrc.SendIrcMessage("hi all");
				Assert.Equal("PRIVMSG #chat :hi all", Line(lStream));
				lPm.ircProtocol.SendIrcPrivateMessage(lPm.nick, "back\r\nQUIT");
				Assert.Equal("PRIVMSG bob :back  QUIT", Line(lStream));
			}
		}
		finally
		{
			lListener.Stop();
		}
	}
}
