using UnityEngine;

/// <summary>
/// The IRC chat's controller: owns the connection (ircProtocol), whose channel messages go to
/// IrcInterface, and opens a PmWnd for each private message. The server is set by mHost/mPort,
/// a server on this machine by default.
/// </summary>
public class IrcGui : IrcGuiBase, iIrc
{
	public static IrcGui instance;

	public string mHost = "127.0.0.1";
	public int mPort = 6667;
	public string mChannel = "chat";
	public string mNick = "Player";

	public Irc ircProtocol = new Irc();

	void Awake()
	{
		instance = this;
		ircProtocol.host = mHost;
		ircProtocol.port = mPort;
		ircProtocol.channel = mChannel;
		ircProtocol.ircNick = mNick;
		ircProtocol.controller = this;
	}

	void Start()
	{
		ircProtocol.Start();
	}

	void Update()
	{
		ircProtocol.Update();
	}

	void OnDestroy()
	{
		ircProtocol.Dispose();
		if (instance == this)
			instance = null;
	}

	public void OnPm(string user, string message)
	{
		// One window per user: a later message goes to the window still open for that user.
		GameObject lWindow = GameObject.Find(user);
		PmWnd lPm = lWindow == null ? null : lWindow.GetComponent<PmWnd>();
		if (lPm == null)
		{
			lPm = new GameObject(user).AddComponent<PmWnd>();
			lPm.ircProtocol = ircProtocol;
			lPm.nick = user;
		}
		lPm.Msgs += message + "\n";
	}

	public void OnMessage(string message)
	{
		Msgs += message + "\n";
	}

	/// <summary>
	/// Called on the connection's thread once the channel is joined.
	/// </summary>
	public void OnConnected()
	{
		Debug.Log("IRC connected to " + ircProtocol.host + " #" + ircProtocol.channel);
	}
}
