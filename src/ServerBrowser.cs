/*
 * Declares an empty ServerBrowser and ServerBrowserEntry, a plain holder for one server's address,
 * port, ping, map, player counts and flags.
 */
using UnityEngine;

public class ServerBrowser
{
	public ServerBrowser()
	{
	}
}
public class ServerBrowserEntry
{
	public uint mnIPAddress;
	public ushort mnConnectionPort;
	public int mnPing;
	public string mMap;
	public string mGameDescription;
	public int mnPlayers;
	public int mnMaxPlayers;
	public bool mbPassword;
	public bool mbSecure;
	public int mnServerVersion;
	public string mName;
	public string mDisplayString;
}
