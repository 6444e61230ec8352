/*
 * Runs an IRC client on a background thread that connects directly or through a SOCKS5 proxy,
 * registers with NICK and USER, then reads server lines in a loop. The loop joins the channel once
 * a greeting is seen, answers PINGs, keeps users in step with NAMES, JOIN and PART lines, and
 * routes messages. Channel text goes through OnMessage to IrcInterface.instance on the reader
 * thread, while private messages are queued for Update to run on the caller's thread.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using UnityEngine;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Text;

[Serializable]
public class  Irc : IDisposable
{
	public bool enableLog;
	public bool enableSOCKS5;
	
	/// <summary>
	/// These fill the USER command sent at registration, as USER user user2 server :about.
	/// </summary>
	[HideInInspector]
	public string user = "UnityIrcChat", user2 = "localhost", about = "about";
	public string host = "127.0.0.1";
	public int port = 6667;
	public string SOCKS5Server = "127.0.0.1";
	public int SOCKS5Port = 1080;
	public string ircNick = "MyIrcNickName1";
	public string channel = "unity3d";

	public string[] users
	{
		get;
		set;
	}

	[HideInInspector]
	public bool success
	{
		get;
		set;
	}
	
	/// <summary>
	/// Must be set before Start: OnConnected is called on it without a null check from the reader
	/// thread.
	/// </summary>
	public iIrc controller;
	Socket _Socket;
	NetworkStream _NetworkStream;
	StreamWriter sw;
	StreamReader sr;

	public Thread _thread;
	bool started = false;
	/// <summary>
	/// Filled by the reader thread and drained by Update; both sides lock the queue itself.
	/// </summary>
	Queue<Action> actions = new Queue<Action>();
	private long startDate
	{
		get
		{
			string value = PlayerPrefs.GetString("unity_v");
			if (value == string.Empty)
				startDate = DateTime.Now.Ticks;
			
			return long.Parse(PlayerPrefs.GetString("unity_v"));
		}
		
		set
		{
			PlayerPrefs.SetString("unity_v", value.ToString());
		}
	}
	
	public void Start()
	{
		users = new string[0];
		if(started)
			return;
		started = true;
		Debug.Log ("Irc Started");	
		
		_thread = new Thread(new ThreadStart(StartThread));
		_thread.IsBackground = true;
		_thread.Start();
	}

	public void Dispose ()
	{
		if(_Socket!= null)
			_Socket.Close();
		if(_thread!=null)	
		_thread.Abort();
	}
	
	/// <summary>
	/// Turning CR and LF into spaces keeps user text on a single protocol line.
	/// </summary>
	static string StripLineBreaks(string value)
	{
		return value == null ? value : value.Replace('\r', ' ').Replace('\n', ' ');
	}
	
	public void SendIrcMessage(string s)
	{
		if(sw!= null)
		{ 
			OnMessage(ircNick+": "+s); 
			  
			sw.WriteLine("PRIVMSG #"+channel+" :"+StripLineBreaks(s));
		}else 
		  OnMessage("Not Connected");
	}
	
	public void SendIrcPrivateMessage(string u, string s)
	{
		if(sw!= null)
		{ 
			OnPmMessage(u, ircNick+": "+s); 
			
			sw.WriteLine("PRIVMSG "+StripLineBreaks(u)+" :"+StripLineBreaks(s));
		}else 
		  OnPmMessage(u, "Not Connected");
	}
	
	void StartThread()
	{
		try
	    {
			Connect();
			
			
			
			Write (string.Format ("NICK {0}", ircNick));
			Write ("USER " + user + " " + user2 + " server :" + about);
			
			// The loop only ends by an exception: a closed stream or a blank line throws, and the
			// catch reports it as Disconnected.
			while (true)
			{
				string s = sr.ReadLine();
				if(enableLog)
				Debug.Log(s);
				if ( s == null || s == string.Empty)
					throw new Exception("string is null");
				if(!success)
				{
					if (s.Contains("MOTD") || s.Contains ("twisty"))//twitchtv spesific
					{
					 Write ("JOIN #"+channel);
					 OnMessage("Connected");
					controller.OnConnected();
					 success = true;
					}
				}
				// Second way to detect registration: the server's 005 numeric, e.g. ":srv 005 me
				// ...".
				if (Regex.Match(s, ":.+? 005").Success && !success)
				{
					Write ("JOIN #"+channel);
					OnMessage("Connected");
					controller.OnConnected();
					success = true;
				}
				// The whole token up to whitespace is captured and echoed in the PONG.
				var m = Regex.Match(s, "PING \\:(\\S+)", RegexOptions.IgnoreCase);
				if (m.Success)
				{
					Write("PONG :" + m.Groups[1]);
				}
				// NAMES reply (353): ":srv 353 me = #unity3d :@op bob" merges "op" and "bob" into
				// users; Union drops duplicates.
				m = Regex.Match(s, @"\:.+? 353 .+? = #(.+?) \:(.+)");
				if (m.Success)
				{
					users = users.Union(m.Groups[2].Value.Trim().Split(' ')
						.Select(a => a.Trim('@'))).ToArray();
					success = true;
				}
				
				// A PRIVMSG addressed to our own nick is private; any other PRIVMSG, such as one
				// to the channel, falls to the else branch.
				m = Regex.Match(s, @"\:(.+?)!.*? PRIVMSG " + ircNick.Trim('@') + @" \:(.*)");
				if (m.Success)
				{
					OnPmMessage(m.Groups[1].Value, m.Groups[1].Value + ": " + m.Groups[2].Value);
				}
				else
				{
					m = Regex.Match(s, @"\:(.+?)!.*? PRIVMSG .*? \:(.*)");
					if (m.Success)
					{
						OnMessage(m.Groups[1].Value + ": " + m.Groups[2].Value);
						
					}
				}
				m = Regex.Match(s, @"\:(.+?)!.*? PART");
				if (m.Success)
				{
					// m is captured by the lambda, which runs here inside ToArray, before m is
					// reassigned.
					users = users.Where(a => a != m.Groups[1].Value).ToArray();
					OnMessage(m.Groups[1].Value+" leaved");
				}
				m = Regex.Match(s, @"\:(.+?)!.*? JOIN");
				if (m.Success)
				{
					users = users.Union(new string[]{m.Groups[1].Value}).ToArray();
					OnMessage(m.Groups[1].Value+" joined");
				}
		   }
		}catch(Exception e)
		{
			Debug.Log(e);
			
			OnMessage("Disconnected:"+e);
		}
	}
	/// <summary>
	/// Runs at most one queued action per call, after releasing the lock so the callback never
	/// blocks the reader thread's Enqueue.
	/// </summary>
	public void Update()
	{
		Action action = null;
		lock(actions)
			if(actions.Count>0)
				action = actions.Dequeue();
		if(action!=null)
			action();
	}
	private void OnMessage(string m)
	{
		Debug.Log ("OM:"+m);
		
		// Split at the first colon only: "bob: a:b" gives "bob" and " a:b"; text without a colon is
		// only logged.
		string[] ss = m.Split(new char[] {':'}, 2);
		if(ss.Length>=2)
		{
			Debug.Log (ss[0]+ " said " + ss[1]);
			IrcInterface.instance.MessageReceived(ss[0],ss[1]);
		}
		
	}
	void OnPmMessage(string u, string s)
	{
		// Deferring the call makes controller.OnPm run on whatever thread calls Update, and the
		// null check happens at that time.
		lock(actions)
		actions.Enqueue(()=>
		{
			if(controller!=null)
			  controller.OnPm(u, s);
		});
		
		
	}
	void Write(string s)
	{
		if(enableLog)
		Debug.Log (s.StartsWith("PASS ") ? "PASS ****" : s);
		
		sw.WriteLine(s);
	}
	
	void Connect()
	{
		OnMessage("Connecting");
		if(enableSOCKS5)
		 _Socket = Proxy.Socks5Connect(SOCKS5Server, SOCKS5Port,host,port);
		else
		{
			 _Socket = new TcpClient(host, port).Client;
		}
		_NetworkStream = new NetworkStream(_Socket);
		// IRC lines end in CR LF, and a byte order mark would spoil the first command.
		sw = new StreamWriter(_NetworkStream,new UTF8Encoding(false)) { NewLine = "\r\n" };
		sr = new StreamReader(_NetworkStream,System.Text.Encoding.Default);
		sw.AutoFlush = true;
	}
}
