/*
 * Registers the game's developer console commands and sends each one to a handler, which mostly
 * passes the raw parameter string to another system. Start pairs every command word with its help
 * text and a handler named by string, tied to this GameObject. This means the handler methods
 * below are reached by name rather than called directly. Handlers that act on the local player
 * check GameState.PlayerSpawned first and do nothing otherwise. Several handlers trim the argument
 * before passing it on.
 */
using System;
using System.Security.Cryptography;
using Ionic.Zip;
using UnityEngine;

public class ConsoleCommands : MonoBehaviour
{
	/// <summary>
	/// The last argument must match a handler method name in this class exactly; because it is a
	/// string, the compiler will not catch a mismatch after a handler is renamed.
	/// </summary>
	private void Start()
	{
		CreateCommand("workshop", "Workshop menu. usage: setname setbehaviour clearbehaviour selectslot", CmdParameterType.String, "Workshop");
		CreateCommand("sign", "Set sign text. usage: sign <text> - use \\n for newline", CmdParameterType.String, "Sign");
		CreateCommand("world", "Change world paramters. usage: world <parameter>", CmdParameterType.String, "World");
		CreateCommand("paint", "Paint a paintable block. usage: paint <r> <g> <b>  *values 0 to 15 only*", CmdParameterType.String, "Paint");
		CreateCommand("debug", "Show debug information", CmdParameterType.String, "DebugToggle");
		CreateCommand("cache", "Set cache state", CmdParameterType.String, "Cache");
		CreateCommand("flushcache", "flush any existing cached world data", CmdParameterType.String, "FlushCache");
		CreateCommand("orbit", "Start camera orbit mode", CmdParameterType.String, "Orbit");
		CreateCommand("afk", "Start streamer AFK mode", CmdParameterType.String, "AFK");
		CreateCommand("teleport", "Teleport the player to coordinates", CmdParameterType.String, "Teleport");
		CreateCommand("kill", "Kill the player in survival mode", CmdParameterType.String, "Kill");
		CreateCommand("value", "Set the build value", CmdParameterType.String, "Value");
		CreateCommand("detail", "Tweak Detail Parameters", CmdParameterType.String, "Detail");
		CreateCommand("whitelist", "Change whitelist settings", CmdParameterType.String, "Whitelist");
		CreateCommand("spawn", "Change spawn location", CmdParameterType.String, "Spawn");
		CreateCommand("waypoint", "manage waypoints", CmdParameterType.String, "Waypoint");
		CreateCommand("give", "Give items or research. usage: give <command>", CmdParameterType.String, "Give");
		CreateCommand("spawnmob", "Spawn a mob next to the player. usage: spawnmob <type>", CmdParameterType.String, "SpawnMob");
		CreateCommand("uirules", "Show UI rules in effect", CmdParameterType.String, "UIRules");
		CreateCommand("coords", "Lost? Tell your friends!", CmdParameterType.String, "Coords");
		CreateCommand("skin", "Select a Body Skin by ID", CmdParameterType.String, "Skin");
		CreateCommand("helmet", "Select a Helmet Skin by ID", CmdParameterType.String, "Helmet");
		CreateCommand("kick", "kick a player when hosting", CmdParameterType.String, "KickPlayer");
		CreateCommand("ban", "ban a player when hosting", CmdParameterType.String, "BanPlayer");
		CreateCommand("unban", "unban a player when hosting", CmdParameterType.String, "UnbanPlayer");
	}

	private void Skin(string parameters)
	{
		int result = -1;
		// For "skin 3" result becomes 3; for "skin abc" TryParse fails and the else branch logs
		// the input unchanged.
		if (int.TryParse(parameters, out result))
		{
			string text = NetworkPlayerSkin.CheckSkinPermissions(result);
			// An empty string from the permission check means the skin may be used; any other text
			// is the refusal, logged as is, and the skin stays unchanged.
			if (text == string.Empty)
			{
				// Only the pending skin is stored here; applying it is left to whatever reads
				// mnNextSkin.
				WorldScript.instance.localPlayerInstance.mPlayer.mnNextSkin = result;
				Console.LogTargetFunction("Set skin " + result, ConsoleMessageType.Trace);
			}
			else
			{
				Console.LogTargetFunction(text, ConsoleMessageType.Trace);
			}
		}
		else
		{
			Console.LogTargetFunction("Can't assign skin [" + parameters + "]", ConsoleMessageType.Trace);
		}
	}

	private void Helmet(string parameters)
	{
		int result = -1;
		// Unlike Skin, no permission check runs, so any parsed integer, negatives included,
		// becomes the next helmet.
		if (int.TryParse(parameters, out result))
		{
			WorldScript.instance.localPlayerInstance.mPlayer.mnNextHelmet = result;
			Console.LogTargetFunction("Set helmet " + result, ConsoleMessageType.Trace);
		}
		else
		{
			Console.LogTargetFunction("Can't assign helmet [" + parameters + "]", ConsoleMessageType.Trace);
		}
	}

	private void CreateCommand(string command, string description, CmdParameterType type, string functionName)
	{
		Console.AddCommand(new ConsoleCommand(command, description, type, base.gameObject, functionName));
	}

	private void Detail(string parameters)
	{
		CamDetail.instance.ParseCommand(parameters);
	}

	private void Workshop(string parameters)
	{
		CustomObjectManager.instance.mWorkshopManager.mConsole.ParseCommand(parameters);
	}

	private void Sign(string parameters)
	{
		global::Sign.SetTextConsole(parameters);
	}

	private void World(string parameters)
	{
		WorldData.SetWorldParametersConsole(parameters);
	}

	private void Paint(string parameters)
	{
		WorldScript.Paint(parameters);
	}

	private void DebugToggle(string parameters)
	{
		// Trim is skipped for null or empty input because calling it on null would throw; null
		// reaches ConsoleToggle as is.
		if (!string.IsNullOrEmpty(parameters))
		{
			parameters = parameters.Trim();
		}
		// Debug settings are written to disk only when the toggle recognised the parameter, so a
		// mistyped option never rewrites the saved settings.
		if (!HUDManager.ConsoleToggle(parameters))
		{
			Console.LogTargetFunction("Unknown debug parameter: " + parameters, ConsoleMessageType.Error);
		}
		else
		{
			DiskArchiver.WriteDebugSettings();
		}
	}

	private void UIRules()
	{
		UIManager.instance.LogUIRules();
	}

	private void Cache(string parameters)
	{
		DiskArchiver.ConsoleCache(parameters);
	}

	private void FlushCache(string parameters)
	{
		// The argument is ignored.
		SegmentManagerThread.instance.FlushCache();
		Console.LogTargetFunction("Cache being flushed. This may take a while!", ConsoleMessageType.Log);
	}

	private void Orbit(string parameters)
	{
		// Without a spawned player the command does nothing and logs nothing.
		if (GameState.PlayerSpawned)
		{
			WorldScript.instance.localPlayerInstance.mbToggleOrbit = true;
		}
	}

	private void AFK(string parameters)
	{
		if (GameState.PlayerSpawned)
		{
			WorldScript.instance.localPlayerInstance.mbToggleOrbit = true;
			WorldScript.instance.localPlayerInstance.mPlayer.mbAFK = true;
			// Only a client raises the selection-change flag on its client thread; a host skips
			// this step.
			if (!WorldScript.mbIsServer)
			{
				NetworkManager.instance.mClientThread.mbSendSelectionChange = true;
			}
			// While AFK, the camera particle emission rate is raised to 256; nothing in this
			// handler sets it back.
			WorldScript.instance.localPlayerInstance.IntellicamParticles.emissionRate = 256f;
		}
	}

	private void Teleport(string parameters)
	{
		// The raw request is logged before WorldScript.Teleport is called, so it appears whatever
		// the teleport then does.
		Console.LogTargetFunction("Teleporting! " + parameters, ConsoleMessageType.Log);
		WorldScript.Teleport(parameters);
	}

	private void Kill(string parameters)
	{
		WorldScript.Kill();
	}

	private void Value(string parameters)
	{
		// The build value is set only for a spawned player; otherwise the argument is dropped
		// without a message.
		if (GameState.PlayerSpawned)
		{
			WorldScript.instance.localPlayerInstance.SetBuildValue(parameters);
		}
	}

	private void Whitelist(string parameters)
	{
		// Whitelist changes are accepted only on the machine hosting the server; elsewhere an
		// error is logged and nothing is forwarded.
		if (NetworkManager.mbHostingServer)
		{
			WhiteListManager.ConsoleCommand(parameters);
		}
		else
		{
			Console.LogTargetFunction("Whitelist commands only available if host is running", ConsoleMessageType.Error);
		}
	}

	private void Coords(string parameters)
	{
		if (GameState.PlayerSpawned)
		{
			// Subtracting mDefaultOffset turns internal world positions into the numbers shown to
			// players, then the result is cast to int: a player at mDefaultOffset + 12 on X
			// reports 12.
			int x = (int)(WorldScript.instance.localPlayerInstance.mWorldX - WorldScript.mDefaultOffset);
			int y = (int)(WorldScript.instance.localPlayerInstance.mWorldY - WorldScript.mDefaultOffset);
			int z = (int)(WorldScript.instance.localPlayerInstance.mWorldZ - WorldScript.mDefaultOffset);
			// Chat goes out only while a client connection is running; the local log line and the
			// achievement happen either way.
			if (NetworkManager.mbClientRunning)
			{
				GameManager.DoEasyChat("I'm at " + x + "," + y + "," + z);
			}
			Console.LogTargetFunction("You're at " + x + "," + y + "," + z, ConsoleMessageType.Log);
			Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eOpinionsareLike);
		}
	}

	private void Spawn(string parameters)
	{
		WorldScript.SetSpawn();
	}

	private void Waypoint(string parameters)
	{
		// Uses the same null-guarded trim as DebugToggle before handing the text to the waypoint
		// manager.
		if (!string.IsNullOrEmpty(parameters))
		{
			parameters = parameters.Trim();
		}
		WaypointManager.ConsoleCommand(parameters);
	}

	private void Give(string parameters)
	{
		if (!string.IsNullOrEmpty(parameters))
		{
			parameters = parameters.Trim();
		}
		LocalPlayerScript.ConsoleGive(parameters);
	}

	private void SpawnMob(string parameters)
	{
		if (!string.IsNullOrEmpty(parameters))
		{
			parameters = parameters.Trim();
		}
		MobManager.SpawnConsoleMob(parameters);
	}

	private void KickPlayer(string parameters)
	{
		// Trimmed so that surrounding spaces do not become part of the argument passed to
		// MultiplayerConsoleCommands.
		if (!string.IsNullOrEmpty(parameters))
		{
			parameters = parameters.Trim();
		}
		MultiplayerConsoleCommands.KickPlayer(parameters);
	}

	private void BanPlayer(string parameters)
	{
		if (!string.IsNullOrEmpty(parameters))
		{
			parameters = parameters.Trim();
		}
		MultiplayerConsoleCommands.BanPlayer(parameters);
	}

	private void UnbanPlayer(string parameters)
	{
		if (!string.IsNullOrEmpty(parameters))
		{
			parameters = parameters.Trim();
		}
		MultiplayerConsoleCommands.UnbanPlayer(parameters);
	}

	private void WhitelistPlayer(string parameters)
	{
		if (!string.IsNullOrEmpty(parameters))
		{
			parameters = parameters.Trim();
		}
		// Passes the trimmed argument on in the same way as the kick, ban and unban handlers.
		MultiplayerConsoleCommands.WhitelistPlayer(parameters);
	}
}
