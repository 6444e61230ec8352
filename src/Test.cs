/*
 * Minimal MonoBehaviour driving Irc: Start creates and starts a client with itself as controller,
 * Update pumps queued callbacks each frame, connecting posts a greeting, private messages are
 * logged, and quitting disposes it.
 */
using UnityEngine;

public class Test : MonoBehaviour, iIrc
{
	public Irc irc;
	// Use this for initialization

	void Start ()
	{	irc = new Irc();
		irc.controller = this;
		irc.enableLog = false;
		irc.ircNick="MyNickName";
		irc.Start();
	}
	
	// Update is called once per frame
	public void Update ()
	{
		irc.Update();
	}

	public void OnConnected()
	{
		irc.SendIrcMessage("Hello World");
	}
	
	public void OnApplicationQuit()
	{
		irc.Dispose();
	}

	public void OnPm (string nick, string message)
	{
		Debug.Log ("Message Received from user "+nick+": "+message);
	}
	public void OnMessage (string message)
	{
		Debug.Log ("Message Received from Irc "+message);
	}
}
