/*
 * Holds one server-management row's host, resolved address and port, last reported server details,
 * timing figures, and its server-side and client-side mod settings.
 */
using System.Net;

public class ServerManagementEntry
{
	public bool mHadInitialUpdate;

	public bool mDirty;

	public string mFailReason;

	public string mHostAddress;

	public IPAddress mAddress;

	public ushort mPort;

	public string mName;

	public bool mDedicated;

	public eGameMode mGameMode;

	public int mCurrentPlayers;

	public int mMaxPlayers;

	public float mUpdateInterval;

	public float mAverageRoundtripTime;

	public ModServerSettings mServerModSettings;

	public ModSettings mClientModSettings;
}
