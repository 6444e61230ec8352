using UnityEngine;

/// <summary>
/// The game's Steam session. Initialized is true only once a Steam client has been attached;
/// mbStatsReceived once the user's stats have arrived from it, so stats are written only after
/// that. SteamBlocksDeleted counts the blocks deleted this session for the "blocksdeleted" stat.
/// With no Steam client Initialized stays false and the callers take their no-Steam branches.
/// </summary>
public class SteamManager : MonoBehaviour
{
	public static bool Initialized;
	public static bool mbStatsReceived;
	public static int SteamBlocksDeleted;
}
