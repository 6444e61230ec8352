/*
 * IrcGuiBase holds a lazily loaded GUI skin, an input string and a message log persisted in
 * PlayerPrefs under a key built from the GameObject's name. PmWnd extends it into a draggable
 * private-chat window for one nick, sending typed text through Irc.SendIrcPrivateMessage and
 * clearing the field.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using System.Net.Sockets;

public class IrcGuiBase : MonoBehaviour  
{

	GUISkin Skin;
	public GUISkin skin
	{
		get
		{
			if(Skin == null)
			   Skin = Resources.Load<GUISkin>("IrcSkin");
			return Skin;
		}
	}
	string msgs;
	public string Msgs
	{
		get
		{
			if(msgs == null)

			  msgs = PlayerPrefs.GetString("msgs"+name);
			return msgs;
		}
		
		set
		{
			msgs = value;
			// Only the last 5000 characters are kept and saved: a 5200-character log loses its
			// first 200.
			msgs = msgs.Substring(Math.Max(0,msgs.Length - 5000));
			PlayerPrefs.SetString("msgs"+name, msgs);
		}
	}
	
	protected  int id;
	public  string Input = string.Empty;
}

public class PmWnd: IrcGuiBase
{
    public Irc ircProtocol;
	public string nick;
	
	public Rect closeButton = new Rect(280,-2,60,17);
	public Rect msgRect= new Rect(10,22,320,188);
	public Rect inputRect = new Rect(5,219,254,20);
	public Rect buttonRect = new Rect(270,217,59,22);
	
	
	public  Rect wndRect  = new Rect(186,7,338,250);

	public void Awake()
	{
		// A random id, and the window's corner placed in the top-left quarter of the screen with
		// its original size.
		id = UnityEngine.Random.Range(0,9999);
		wndRect = new Rect(UnityEngine.Random.Range(0,Screen.width/2),UnityEngine.Random.Range(0,Screen.height/2), wndRect.width, wndRect.height);
	}
	bool onfront = false;
	public void OnGUI()
	{
		this.wndRect = GUI.Window(id, wndRect, Draw, nick);
		
		// Only on the first OnGUI is the window raised and focused.
		if(!onfront)
		{
			GUI.BringWindowToFront(id);
			GUI.FocusWindow(id);
			onfront = true;
		}
	}
	
	public void Draw(int id)
	{
		Rect scroll = new Rect(0,0,msgRect.width,msgRect.height);
			GUI.BeginGroup(msgRect);
			GUI.Box(scroll, string.Empty);
		    GUI.TextArea(scroll, Msgs, skin.FindStyle("msgs"));
			  
			GUI.EndGroup();
		Input= GUI.TextField(inputRect, Input);
			if(GUI.Button(buttonRect, "Send"))
			{ 
				ircProtocol.SendIrcPrivateMessage(nick, Input);
				Input = string.Empty;
			}
			if(GUI.Button(closeButton, "Close"))
			{
				Destroy(gameObject);
			}
		GUI.DragWindow();
	}
	
}
