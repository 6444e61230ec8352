/*
 * Console commands that let a hosting player kick, ban or unban others by user name. Each command
 * first checks that this instance is both the world server and hosting a network server. If not,
 * it only logs a message. Kick and ban split the argument text on whitespace, filter the pieces,
 * and join them with single spaces to rebuild the name. They match that name, ignoring case,
 * against the players on the server thread's connections and act on the first match. Unban passes
 * the joined text straight to the ban list manager.
 */
using UnityEngine;
using System;

public abstract class MultiplayerConsoleCommands
{
	protected MultiplayerConsoleCommands()
	{
	}

	public static void KickPlayer(string parameters)
	{
		if (!WorldScript.mbIsServer || !NetworkManager.mbHostingServer)
		{
			Console.LogTargetFunction("only works when hosting a server!", ConsoleMessageType.Log);
			return;
		}
		// Split with no arguments breaks on whitespace, so a name containing spaces arrives as
		// several pieces that are joined again for the comparison.
		var args = parameters.Split();
		args = ConsoleHelper.Filter(args);
		if (args.Length == 0)
		{
			Console.LogTargetFunction("usage: kick <playername>", ConsoleMessageType.Log);
			return;
		}
		// If no connection's player matches, the method returns without logging anything.
		NetworkServerConnection target = null;
		for (var i = 0; i < NetworkManager.instance.mServerThread.connections.Count; i++)
		{
			var c = NetworkManager.instance.mServerThread.connections[i];
			if (c.mPlayer != null && c.mPlayer.mUserName != null && c.mPlayer.mUserName.Equals(string.Join(" ", args), StringComparison.OrdinalIgnoreCase))
			{
				target = c;
				break;
			}
		}
		if (target != null)
		{
			NetworkManager.instance.mServerThread.KickPlayer(target, "Server kick");
		}
	}

	public static void BanPlayer(string parameters)
	{
		if (!WorldScript.mbIsServer || !NetworkManager.mbHostingServer)
		{
			Console.LogTargetFunction("only works when hosting a server!", ConsoleMessageType.Log);
			return;
		}
		var args = parameters.Split();
		args = ConsoleHelper.Filter(args);
		if (args.Length == 0)
		{
			Console.LogTargetFunction("usage: ban <playername>", ConsoleMessageType.Log);
			return;
		}
		NetworkServerConnection target = null;
		for (var i = 0; i < NetworkManager.instance.mServerThread.connections.Count; i++)
		{
			var c = NetworkManager.instance.mServerThread.connections[i];
			if (c.mPlayer != null && c.mPlayer.mUserName != null && c.mPlayer.mUserName.Equals(string.Join(" ", args), StringComparison.OrdinalIgnoreCase))
			{
				target = c;
				break;
			}
		}
		if (target != null)
		{
			// The ban is recorded first; the connection is then kicked with its own reason text,
			// distinct from the plain kick command.
			NetworkManager.instance.mBanListManager.BanPlayer(target.mPlayer);
			NetworkManager.instance.mServerThread.KickPlayer(target, "Server ban");
		}
	}

	public static void UnbanPlayer(string parameters)
	{
		if (!WorldScript.mbIsServer || !NetworkManager.mbHostingServer)
		{
			Console.LogTargetFunction("only works when hosting a server!", ConsoleMessageType.Log);
			return;
		}
		var args = parameters.Split();
		args = ConsoleHelper.Filter(args);
		if (args.Length == 0)
		{
			Console.LogTargetFunction("usage: unban <playername>", ConsoleMessageType.Log);
			return;
		}
		// Unlike kick and ban, no connected player is needed here; the joined name goes to the
		// manager as typed.
		NetworkManager.instance.mBanListManager.UnbanPlayer(string.Join(" ", args));
	}

	public static void WhitelistPlayer(string parameters)
	{
		if (!WorldScript.mbIsServer || !NetworkManager.mbHostingServer)
		{
			Console.LogTargetFunction("only works when hosting a server!", ConsoleMessageType.Log);
			return;
		}
		Console.LogTargetFunction("Not implemented, too much bother to convert from the UI code atm. sorry!", ConsoleMessageType.Log);
	}
}
