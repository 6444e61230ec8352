/*
 * Runs the in-game chat panel. Lines typed locally, received from the network, produced by
 * commands or added by other code are queued as ChatLine objects, moved into a shared history each
 * frame and drawn as pooled labels. Update works in a fixed order: it syncs the local player's
 * typing flag, handles the closing delay, reads keyboard input while the panel is open, then
 * rebuilds or fades the visible lines. While closed, only lines younger than CHAT_DISPLAY_TIME
 * show and fade out. While open, the history is drawn from the newest line backwards until the
 * space is full.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One chat entry. mTimeStamp is compared against the current time to fade and expire the line, and
/// system-style lines leave mPlayer at 0 and mPlayerName null.
/// </summary>
public class ChatLine
{
	public enum Type
	{
		Normal,
		Emote,
		Join,
		Leave,
		Disconnect,
		System,
		Error
	}
	public Type mType;
	public string mPlayerName;
	public int mPlayer;
	public string mText;
	public float mTimeStamp;
}

/// <summary>
/// Component on each pooled display label. SpawnChatMessage fills mHeight from the rendered label,
/// and mLine is kept so the fade pass can read the line's timestamp.
/// </summary>
public class ChatPanelLineScript : MonoBehaviour
{
	public UILabel mLabel;
	[HideInInspector]
	public float mHeight;
	[HideInInspector]
	public ChatLine mLine;
}

public class ChatPanelScript : MonoBehaviour {

	public UISprite	Chat_Background;
	public UISprite	Chat_Input_Background;
	public ChatPanelLineScript Chat_Message_Display_Label;	// label for message display
	public UILabel Chat_Message_Input_Label;	// label for input display
	public GameObject DisplayLabelHolder;

	/// <summary>
	/// Pool that hands out and takes back copies of the template display label, parented under
	/// DisplayLabelHolder.
	/// </summary>
	private GameObjectManager mDisplayLabelManager;
	/// <summary>
	/// Labels currently shown, newest first, in the order SpawnChatMessage placed them.
	/// </summary>
	private List<ChatPanelLineScript> mCurrentLines;
	private float ChatHeight;
	/// <summary>
	/// Running y used while stacking labels during a rebuild; it is reset each time the lines are
	/// redrawn.
	/// </summary>
	private float ChatDisplayPosition;
	private float currentTopOffset;
	private string inputString;
	public bool mbActive;
	/// <summary>
	/// Set by HideUI and cleared at the start of the next Update. Until then ShouldShow is false
	/// and ShowUI throws.
	/// </summary>
	private bool wasActive;
	/// <summary>
	/// Set by StopEdit; Update then waits until Return is no longer held before calling HideUI.
	/// </summary>
	private bool closing;
	/// <summary>
	/// Forces UpdateMessages to release all labels and respawn them from the history.
	/// </summary>
	private bool mbDirty;
	/// <summary>
	/// How many lines back from the newest the open view starts. While it is nonzero, each new line
	/// bumps it so the view keeps showing the same entries. HideUI resets it to 0.
	/// </summary>
	private int mnChatOffset;

	public static Vector3 mChatOffset;
	public static Vector3 mInputOffset;
	public static float mrTime;

	/// <summary>
	/// Lines stay fully opaque for CHAT_FADE_START seconds, then fade linearly to zero until
	/// CHAT_DISPLAY_TIME, after which the closed panel drops them.
	/// </summary>
	public const float CHAT_DISPLAY_TIME = 10.0f;
	public const float CHAT_FADE_START = 8.0f;
	public const int MAX_CHAT_LENGTH = 400;
	/// <summary>
	/// Hex colors inserted as NGUI color tags by FormatChatLine.
	/// </summary>
	public const string SystemMessageColor = "22AA22";
	public const string ErrorMessageColor = "FF1111";
	public const string EmoteMessageColor = "FFFF00";

	/// <summary>
	/// Static, so it is shared by every instance; entries are only ever appended here.
	/// </summary>
	public static List<ChatLine> mChatHistory = new List<ChatLine>();
	/// <summary>
	/// Inbox drained into mChatHistory by UpdateMessages; the static Add methods and UpdateInput
	/// enqueue here.
	/// </summary>
	public static ConcurrentQueue<ChatLine> mNewChat = new ConcurrentQueue<ChatLine>();

	// Use this for initialization
	void Awake () 
	{

		
	}

	/// <summary>
	/// Order matters. The input offset is cached before HideUI, and the template label is measured
	/// for its line height before it is deactivated, so it only serves as the pool's source.
	/// Calling HideUI here also sets wasActive, so the panel cannot be shown in the first frame.
	/// </summary>
	void Start ()
	{
		inputString = string.Empty;

		mDisplayLabelManager = new GameObjectManager(Chat_Message_Display_Label.gameObject, DisplayLabelHolder.gameObject);
		mCurrentLines = new List<ChatPanelLineScript>();
		mInputOffset = Chat_Message_Input_Label.cachedTransform.localPosition;

		HideUI ();
		
		mChatOffset = Chat_Message_Display_Label.transform.localPosition;
		ChatHeight = Chat_Message_Display_Label.mLabel.lineHeight;

		Chat_Message_Display_Label.gameObject.SetActive (false);
	}

	/// <summary>
	/// Opens the input box. It must not be called between HideUI and the next Update, because
	/// wasActive is still set and it throws. Marking dirty makes the next UpdateMessages draw the
	/// full history instead of only recent lines.
	/// </summary>
	public void ShowUI ()
	{
		if(wasActive)
			throw(new AssertException("Sam coding fail"));
		Chat_Background.cachedGameObject.SetActive (true);
		Chat_Input_Background.cachedGameObject.SetActive (true);
		Chat_Message_Input_Label.cachedGameObject.SetActive (true);
		mbActive = true;
		UIManager.EditingTextField ();
		Chat_Message_Input_Label.text = string.Empty;
		mbDirty = true;
	}

	/// <summary>
	/// Closes the input box, hands text focus back through UIManager, and resets scrolling so the
	/// closed view starts at the newest line again.
	/// </summary>
	public void HideUI ()
	{
		Chat_Background.cachedGameObject.SetActive (false);
		Chat_Input_Background.cachedGameObject.SetActive (false);
		Chat_Message_Input_Label.cachedGameObject.SetActive (false);
		mbActive = false;
		UIManager.TextFieldSubmit ();
		mbDirty = true;
		wasActive = true;
		mnChatOffset = 0;
	}

	/// <summary>
	/// True only when the panel is closed and did not close during this frame.
	/// </summary>
	public bool ShouldShow ()
	{
		return(!mbActive && !wasActive);
	}
	
	// Update is called once per frame
	void Update () 
	{
		// Stored statically so other code can read the time of this panel's last Update.
		mrTime = Time.time;

		if(mbActive) {
			UIManager.ForceNGUIUpdate = 0.1f;
		}

		// Copies the open state to the local player only when it changes. A client also flags its
		// network thread; the server skips that step.
		if(WorldScript.mLocalPlayer != null && WorldScript.mLocalPlayer.mbTyping != mbActive) {
			WorldScript.mLocalPlayer.mbTyping = mbActive;
			
			if(!WorldScript.mbIsServer) {
				NetworkManager.instance.mClientThread.mbSendSelectionChange = true;
			}
		}

		// Cleared before anything else so ShowUI works again from this frame on.
		if(wasActive)
			wasActive= false;
		// After StopEdit the panel stays open, with input ignored, until Return is released.
		if(closing) {
			if(Input.GetKey (KeyCode.Return)) {
				// Wait some more
			} else {
				HideUI ();
				closing = false;
			}
		} else if(mbActive) {
			UpdateInput ();
		}
		UpdateMessages ();
	}

	/// <summary>
	/// Reads this frame's typed characters into inputString, handling Enter and backspace, then
	/// redraws the input label with a blinking cursor. Escape only starts closing, so the rest of
	/// the method still runs this frame.
	/// </summary>
	void UpdateInput()
	{
		// escape stops edit
		if(Input.GetKeyDown(KeyCode.Escape))
			StopEdit ();
		
		string newInput = Input.inputString;
		if(!string.IsNullOrEmpty(newInput)) {
			// Filter away control characters
			foreach(char c in newInput) {
				// Enter on blank text closes the panel. Otherwise, text starting with a slash
				// becomes a command, and anything else is queued locally and sent through the
				// network manager. The method returns at the first Enter, so characters after it
				// in the same frame are not read.
				if(c == '\r' || c == '\n') {
					if(string.IsNullOrEmpty(inputString.Trim()))
						StopEdit();
					else {
						if(inputString.StartsWith("/")) {
							ProcessCommand (inputString);
						} else {
							ChatLine newLine = new ChatLine();
							newLine.mType = ChatLine.Type.Normal;
							newLine.mPlayer = WorldScript.mLocalPlayer.mnID;
							newLine.mPlayerName = WorldScript.mLocalPlayer.mUserName;
							newLine.mText = inputString;
							newLine.mTimeStamp = Time.time;
							mNewChat.Enqueue (newLine);
							NetworkManager.instance.QueueChatMessage(newLine);
						}
						inputString = string.Empty;
					}
					return;
				}
				// Backspace removes the last character. Other characters are appended only while
				// the text is shorter than MAX_CHAT_LENGTH, so input stops at 400 characters.
				if(c == (char)0x8) {
					if(inputString.Length > 0)
						inputString = inputString.Substring (0, inputString.Length - 1);
				} else if (inputString.Length < MAX_CHAT_LENGTH) {
					inputString += c;
				}
			}
		}
		
		// Update the array
		string labelText = inputString;
		UILabel label = Chat_Message_Input_Label;
		{
			// The cursor blinks once a second. For Time.time 3.2 the fraction 0.2 is under 0.5, so
			// a bar is drawn; for 3.7 a space is drawn instead, keeping the width stable.
			float f = Time.time;
			float val = f - Mathf.Floor(f);
			if(val < 0.5f)
			{
				labelText += "|";
			}
			else
			{
				labelText += " ";
			}
			
			// When the text is wider than the label, only the tail that fits is kept, and the
			// label is right-pivoted and moved one line width to the right so the newest
			// characters stay against the right edge. Otherwise it is left-aligned at the stored
			// offset.
			string end = label.font.GetEndOfLineThatFits(labelText, label.lineWidth / label.cachedTransform.localScale.x, false, UIFont.SymbolStyle.None);
			if(end != labelText)
			{
				labelText = end;
				Vector3 newPosition = mInputOffset;
				newPosition.x += label.lineWidth;
				label.pivot = UIWidget.Pivot.Right;
				label.cachedTransform.localPosition = newPosition;
			}
			else
			{
				label.pivot = UIWidget.Pivot.Left;
				label.cachedTransform.localPosition = mInputOffset;
			}
		}
		Chat_Message_Input_Label.text = labelText;
	}

	/// <summary>
	/// The players command lists the local player, then either the server's connections or the
	/// client's known other players. Every slash command, this one included, is also passed without
	/// its slash to Console, whose replies come back through AddConsoleMessage.
	/// </summary>
	void ProcessCommand(string inputString)
	{
		string command = GetCommand(inputString);
		string args = GetArguments(inputString);
		
		if(command.StartsWith("players"))
		{
			AddSystemMessage("Players currently online:");
			Player player = WorldScript.mLocalPlayer;
			AddSystemMessage(string.Format(" - {0}", player.mUserName));
			if(WorldScript.mbIsServer)
			{
				List<NetworkServerConnection> list = NetworkManager.instance.mServerThread.GetConnections();
				for(int i=0; i<list.Count; i++)
				{
					player = list[i].mPlayer;
					if(player != null)
						AddSystemMessage(string.Format(" - {0}", player.mUserName));
				}
			}
			else
			{
				//loop through each player
				foreach(KeyValuePair<int, Player> kp in NetworkManager.instance.mClientThread.mOtherPlayers)
				{
					player = kp.Value;
					AddSystemMessage(string.Format(" - {0}", player.mUserName));
				}
			}
		}

		// Some things are still handled in Console for API reasons
		Console.CatchExternalCommand (inputString.Substring (1, inputString.Length - 1), AddConsoleMessage);
	}
	
	/// <summary>
	/// Text after the slash up to the first space: both "/players all" and "/players" give
	/// "players".
	/// </summary>
	string GetCommand(string inputString)
	{
		int index = inputString.IndexOf(' ');
		
		if(index == -1)
		{
			index = inputString.Length;
		}
		
		return inputString.Substring(1, index - 1);
	}
	
	/// <summary>
	/// Everything after the first space, or an empty string when there is none: "/players all"
	/// gives "all".
	/// </summary>
	string GetArguments(string inputString)
	{
		int index = inputString.IndexOf(' ');
		
		if(index != -1)
		{
			return inputString.Substring(inputString.IndexOf(' ') + 1);
		}
		else
			return string.Empty;
	}

	/// <summary>
	/// Clears the typed text and defers closing to Update, which calls HideUI once Return is
	/// released.
	/// </summary>
	public void StopEdit ()
	{
		inputString = string.Empty;
		closing = true;
	}

	/// <summary>
	/// Moves queued lines into the history and rebuilds the labels when dirty. While the panel is
	/// closed, it also fades or removes the shown lines each frame.
	/// </summary>
	void UpdateMessages()
	{
		// See if any regular messages are included
		if(mNewChat.Count > 0) {
			ChatLine line;
			while(mNewChat.TryDequeue(out line)) {
				mChatHistory.Add (line);
				// At offset 0 the view follows the newest line and needs a redraw. When scrolled
				// back, bumping the offset keeps the index (Count-1)-mnChatOffset on the same
				// entry.
				if(mnChatOffset == 0) {
					mbDirty = true;
				} else {
					mnChatOffset ++;
				}
			}
		}
		
		if(mbDirty) {
			// Clear all the labels and respawn
			for(int i=0; i<mCurrentLines.Count; i++) {
				mDisplayLabelManager.ReleaseObject(mCurrentLines[i].gameObject);
			}
			mCurrentLines.Clear ();
			// Starts one line height below the display anchor; SpawnChatMessage adds each label's
			// height as it stacks older lines.
			ChatDisplayPosition = mChatOffset.y - ChatHeight;
			if(mbActive) {
				// Open panel: walks back from the scrolled-to line at full opacity until a label
				// no longer fits.
				for(int i=(mChatHistory.Count-1)-mnChatOffset; i>=0; i--) {
					ChatLine line = mChatHistory[i];
					if(!SpawnChatMessage (line, 1.0f)) {
						currentTopOffset = (mChatHistory.Count-1) - i;
						break;
					}
				}
			} else {
				// We need to limit messages to recent ones
				float recentTime = Time.time;
				for(int i=mChatHistory.Count-1; i>=0; i--) {
					ChatLine line = mChatHistory[i];
					float timeDiff = recentTime - line.mTimeStamp;
					if(timeDiff < CHAT_DISPLAY_TIME) {
						float alpha = 1.0f;
						if(timeDiff > CHAT_FADE_START) {
							alpha = 1.0f - (timeDiff - CHAT_FADE_START) / (CHAT_DISPLAY_TIME - CHAT_FADE_START);
						}
						if(!SpawnChatMessage(line, alpha)) {
							currentTopOffset = (mChatHistory.Count-1) - i;
							break;
						}
					} else {
						break;
					}
				}
			}
			mbDirty = false;
		}
		// Show old chat messages
		if(!mbActive && mCurrentLines.Count > 0) {
			float recentTime = Time.time;

			for(int i=0; i<mCurrentLines.Count; i++) {
				ChatPanelLineScript line = mCurrentLines[i];
				float timeDiff = recentTime - line.mLine.mTimeStamp;
				if(timeDiff < CHAT_DISPLAY_TIME) {
					float alpha = 1.0f;
					if(timeDiff > CHAT_FADE_START) {
						alpha = (timeDiff - CHAT_FADE_START) / (CHAT_DISPLAY_TIME - CHAT_FADE_START);
						alpha = 1.0f - alpha;
					}
					Color newCol = line.mLabel.color;
					newCol.a = alpha;
					line.mLabel.color = newCol;
				} else {
					mCurrentLines.RemoveAt (i);
					i--;
					mDisplayLabelManager.ReleaseObject(line.gameObject);
				}
			}
		}
	}

	/// <summary>
	/// Takes a pooled label, formats and measures it, and places it at the running
	/// ChatDisplayPosition plus its height. If that y passes the anchor mChatOffset.y, the label
	/// goes straight back to the pool and false tells the caller to stop. ChatDisplayPosition has
	/// already advanced by then.
	/// </summary>
	bool SpawnChatMessage(ChatLine line, float alpha) {
		ChatPanelLineScript script = mDisplayLabelManager.GetObject().GetComponent<ChatPanelLineScript>();
		script.mLine = line;
		script.mLabel.text = FormatChatLine(line);
		script.mHeight = Util.GetLabelHeight(script.mLabel);
		
		Vector3 position = mChatOffset;
		position.y = ChatDisplayPosition;
		position.y += script.mHeight;
		ChatDisplayPosition += script.mHeight;
		
		if(position.y > mChatOffset.y) {
			mDisplayLabelManager.ReleaseObject(script.gameObject);
			return(false);
		} else {
			script.mLabel.cachedTransform.localPosition = position;
			Color col = Color.white;
			col.a = alpha;
			script.mLabel.color = col;
			mCurrentLines.Add(script);
			return(true);
		}
	}

	/// <summary>
	/// Builds NGUI markup for each line type, wrapping colored types in a hex color tag closed by
	/// [-]. A Normal line from "Player1" saying "hi" becomes "[Player1] hi". Unlisted types fall
	/// back to the raw text.
	/// </summary>
	string FormatChatLine(ChatLine line)
	{
		switch(line.mType) {
		case ChatLine.Type.Normal:
			return(string.Format ("[{0}] {1}", line.mPlayerName, line.mText));
		case ChatLine.Type.Emote:
			return(string.Format ("[{2}]* {0} {1}[-]", line.mPlayerName, line.mText, EmoteMessageColor));
		case ChatLine.Type.Join:
			return(string.Format ("[{1}]{0} joined.[-]", line.mPlayerName, SystemMessageColor));
		case ChatLine.Type.Leave:
			return(string.Format ("[{1}]{0} left.[-]", line.mPlayerName, SystemMessageColor));
		case ChatLine.Type.Disconnect:
			return(string.Format ("[{2}]{0} disconnected. reason: {1}[-]", line.mPlayerName, line.mText, SystemMessageColor));
		case ChatLine.Type.System:
			return(string.Format ("[{1}]{0}[-]", line.mText, SystemMessageColor));
		case ChatLine.Type.Error:
			return(string.Format ("[{1}]{0}[-]", line.mText, ErrorMessageColor));
		}
		return(line.mText);
	} 

	/// <summary>
	/// The static Add methods only enqueue; their lines appear once UpdateMessages drains the
	/// queue.
	/// </summary>
	public static void AddNormalMessage(Player player, string text)
	{
		ChatLine newLine = new ChatLine();
		newLine.mType = ChatLine.Type.Normal;
		newLine.mPlayer = player.mnID;
		newLine.mPlayerName = player.mUserName;
		newLine.mText = text;
		newLine.mTimeStamp = GameManager.time;
		mNewChat.Enqueue (newLine);
	}

	/// <summary>
	/// Callback for Console replies: errors and warnings show in the error color, everything else
	/// as system text.
	/// </summary>
	void AddConsoleMessage(string message, ConsoleMessageType msgType)
	{
		ChatLine newLine = new ChatLine();
		newLine.mType = (msgType == ConsoleMessageType.Error || msgType == ConsoleMessageType.Warning)? ChatLine.Type.Error : ChatLine.Type.System;
		newLine.mText = message;
		newLine.mTimeStamp = GameManager.time;
		newLine.mPlayerName = null;
		newLine.mPlayer = 0;
		mNewChat.Enqueue (newLine);
	}

	public static void AddSystemMessage(string message)
	{
		ChatLine newLine = new ChatLine();
		newLine.mType = ChatLine.Type.System;
		newLine.mText = message;
		newLine.mTimeStamp = GameManager.time;
		newLine.mPlayerName = null;
		newLine.mPlayer = 0;
		mNewChat.Enqueue (newLine);
	}

	/// <summary>
	/// Join and Leave lines carry only the player; their wording is built in FormatChatLine.
	/// </summary>
	public static void AddJoinMessage(Player player)
	{
		ChatLine newLine = new ChatLine();
		newLine.mType = ChatLine.Type.Join;
		newLine.mText = null;
		newLine.mTimeStamp = GameManager.time;
		newLine.mPlayerName = player.mUserName;
		newLine.mPlayer = player.mnID;
		mNewChat.Enqueue (newLine);
	}

	public static void AddLeaveMessage(Player player)
	{
		ChatLine newLine = new ChatLine();
		newLine.mType = ChatLine.Type.Leave;
		newLine.mText = null;
		newLine.mTimeStamp = GameManager.time;
		newLine.mPlayerName = player.mUserName;
		newLine.mPlayer = player.mnID;
		mNewChat.Enqueue (newLine);
	}

	/// <summary>
	/// Disconnect lines carry the reason in mText, which FormatChatLine prints after the player
	/// name.
	/// </summary>
	public static void AddDisconnectMessage(Player player, string reason)
	{
		ChatLine newLine = new ChatLine();
		newLine.mType = ChatLine.Type.Disconnect;
		newLine.mText = reason;
		newLine.mTimeStamp = GameManager.time;
		newLine.mPlayerName = player.mUserName;
		newLine.mPlayer = player.mnID;
		mNewChat.Enqueue (newLine);
	}
}
