/*
 * Runs the dedicated server's text console. It sets up a console window and reads typed lines
 * through ConsoleInput. Each line goes first to the built-in server commands in
 * AttemptDedicatedCommand and, if none matches, to the shared Console command handler. Each frame,
 * Update polls input and counts down to UpdateServerReadout, which prints a multi-section status
 * report every SERVER_READOUT_TIME seconds, or at once after the report command. Commands and
 * reports read live state from the network, mob, item, disk and world singletons, write coloured
 * lines straight to the system console, and return the foreground colour to green afterwards.
 */
using UnityEngine;
using System;
using Lidgren.Network;

public class ServerConsole : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance's Awake; a later component's Awake returns early and leaves it
    /// pointing at the first.
    /// </summary>
    public static ServerConsole instance;

    /// <summary>
    /// Seconds between automatic status readouts; also quoted in the save and disk-thread stall
    /// warnings.
    /// </summary>
    private static float SERVER_READOUT_TIME = 180.0f;

    /// <summary>
    /// Subtracted from the stored world coordinates of items and mobs before printing, so reports
    /// show positions relative to this offset rather than raw values.
    /// </summary>
    const long WORLD_OFFSET = 4611686017890516992L;

	Windows.ConsoleWindow console = new Windows.ConsoleWindow();
	/// <summary>
	/// Raises OnInputText for each completed line once hooked in Awake, but only while it is polled
	/// through input.Update every frame.
	/// </summary>
	Windows.ConsoleInput input = new Windows.ConsoleInput();

    string strInput;

    /// <summary>
    /// Accumulated from Time.deltaTime in Update; shown as the session time and, during world
    /// conversion, as the conversion time.
    /// </summary>
    float mrServerUpTime = 0.0f;
    int mnUpdates = 0;

    /// <summary>
    /// Last command entered, replayed when the user types "r"; cleared again whenever a command
    /// falls through unrecognised.
    /// </summary>
    string mLastCommand = string.Empty;

    /// <summary>
    /// Countdown to the next readout; setting it at or below zero, as the report command does,
    /// makes the next Update print immediately.
    /// </summary>
    float mrTimeUntilServerReadout = SERVER_READOUT_TIME;

	/// <summary>
	/// Always logs to Unity's log with a [SERVER] prefix, and echoes the bare string to the system
	/// console only when running headless.
	/// </summary>
	public static void DoServerString(string lStr)
	{
		UnityEngine.Debug.Log("[SERVER]" + lStr);
        if (!PersistentSettings.mbHeadlessServer)
            return;
		System.Console.WriteLine(lStr);
	}

    
    /// <summary>
    /// Broadcasts a line to all players as chat from player -1 named [SERVER], by queuing it on
    /// NetworkManager.
    /// </summary>
    public static void SendGlobalMessage(string lLine)
    {
        ChatLine Chatty = new ChatLine();
        Chatty.mPlayer = -1;
        Chatty.mPlayerName = "[SERVER]";
        Chatty.mText = lLine;
        Chatty.mType = ChatLine.Type.Normal;
        NetworkManager.instance.QueueChatMessage(Chatty);
    }

	/// <summary>
	/// Output callback handed to Console.Instance.CatchCommand. It colours the line by message
	/// type, writes it to both the system console and the Unity log, then restores the resting
	/// green. A type not listed keeps whatever colour was already set.
	/// </summary>
	public static void DebugLog(string msg, ConsoleMessageType type)
	{
		if (type == ConsoleMessageType.Trace)
		{
			System.Console.ForegroundColor = ConsoleColor.DarkYellow;
		}

		if (type == ConsoleMessageType.Warning)
		{
			System.Console.ForegroundColor = ConsoleColor.Yellow;
		}

		if (type == ConsoleMessageType.Error)
		{
			System.Console.ForegroundColor = ConsoleColor.Red;
		}

		if (type == ConsoleMessageType.Special)
		{
			System.Console.ForegroundColor = ConsoleColor.Magenta;
		}

		if (type == ConsoleMessageType.Default)
		{
			System.Console.ForegroundColor = ConsoleColor.White;
		}


		System.Console.WriteLine(msg);
        UnityEngine.Debug.Log("[NETWORK CONSOLE]" + msg);
		System.Console.ForegroundColor = ConsoleColor.Green;
	}

	/// <summary>
	/// Sets up the single server console. A duplicate component only prints a warning and returns,
	/// skipping DontDestroyOnLoad, window setup and the input hook.
	/// </summary>
	void Awake()
	{
		if (instance != null)
		{
			System.Console.WriteLine("Probable error, this was already instantiated");
			return;
		}

		// Keeps the console alive across scene loads, so input handling and readouts survive a
		// world change.
		DontDestroyOnLoad(gameObject);

		console.Initialize();
		console.SetTitle("FC Server [" + HUDManager.Version + "]");
		// Typed lines reach the command handlers only through this subscription.
		input.OnInputText += OnInputText;

		UnityEngine.Debug.Log("Console Started");



        System.Console.WriteLine("*****************************************************");
        System.Console.WriteLine("FC Server " + HUDManager.Version+" starting up...");
        System.Console.WriteLine("THIS SERVER IS LICENSED FOR PERSONAL USE ONLY");
        System.Console.WriteLine("FOR COMMERCIAL LICENSING PLEASE CONTACT INFO@IXMENIA.NET");
        System.Console.WriteLine("*****************************************************");
        


        // Assigned after the window is initialised; any Awake that runs later sees it set and
        // backs out.
        instance = this;

		// Unity only runs at 30 fps by default , we want more
		QualitySettings.vSyncCount = 0;
		Application.targetFrameRate = 60;

        // The server plays no audio; Update also reasserts zero every frame.
        AudioListener.volume = 0.0f;
	}

	/// <summary>
	/// Dedicated server commands take priority. Only lines they don't recognise are offered to the
	/// shared Console handler, and if that also rejects the line an error is printed. Either way
	/// the colour ends green.
	/// </summary>
	void OnInputText(string obj)
	{
		if (AttemptDedicatedCommand(obj))
		{
			System.Console.ForegroundColor = ConsoleColor.Green;
			return;
		}

        if (!Console.Instance.CatchCommand(obj, DebugLog))
        {
            System.Console.ForegroundColor = ConsoleColor.Red;
            System.Console.WriteLine("Error, command was not understood");

        }
		System.Console.ForegroundColor = ConsoleColor.Green;
	}


    /// <summary>
    /// Echoes a player chat line to the console as [h:m:s:][name]:text, with unpadded time fields.
    /// Chat starting with "inventorysearch" in any case is also run as a server command, letting
    /// players search every inventory. Because it goes through AttemptDedicatedCommand, it also
    /// becomes the command that "r" repeats.
    /// </summary>
    public void DoChat(ChatLine line)
    {
        if (line.mText.ToLower().StartsWith("inventorysearch"))
        {
            AttemptDedicatedCommand(line.mText);
        }

        System.Console.ForegroundColor = ConsoleColor.Magenta;
        System.Console.WriteLine("[" + System.DateTime.Now.Hour+ ":" + System.DateTime.Now.Minute + ":" + System.DateTime.Now.Second+ ":]["+ line.mPlayerName + "]:" + line.mText);
        System.Console.ForegroundColor = ConsoleColor.Green;
    }

	/// <summary>
	/// Parses and runs one built-in server command. It returns true when it recognises the command
	/// word, even if the arguments were bad, and false so the caller can try the shared handler.
	/// Matching is case-insensitive: the command word and pFirstArg are lowercased, while
	/// pAdditionalArgs keeps the original casing.
	/// </summary>
	bool AttemptDedicatedCommand(string command)
	{
		// "r" replays the last stored command through this same path; with nothing stored, "r"
		// falls through as an ordinary unrecognised command.
		if (command == "r" && mLastCommand != string.Empty)
		{
			return AttemptDedicatedCommand(mLastCommand);
		}
		else if (command != "r")
		{
			// Stored before it is known whether the command is recognised; the fall-through at the
			// end clears it again.
			mLastCommand = command;
		}
		
		string rawCommand = command;
		
		string pAdditionalArgs = string.Empty;
		
		command = command.ToLowerInvariant();
		string pCommand = command;
		string pFirstArg = string.Empty;
		
		// Check we have spaces
		if (command.Contains(" ") == true)
		{
			// Splits at the first space only. For "Chat Hello World", pCommand is "chat",
			// pFirstArg is "hello world" and pAdditionalArgs is "Hello World"; without a space
			// both argument strings stay empty.
			int indexOfSpace = command.IndexOf(' ');
			
			pCommand = command.Substring(0, indexOfSpace);
			pFirstArg = command.Substring(command.IndexOf(' ') + 1, command.Length - indexOfSpace - 1);
			pAdditionalArgs = rawCommand.Substring(command.IndexOf(' ') + 1, rawCommand.Length - indexOfSpace - 1);
		}
		if (pCommand == "quit" || pCommand == "exit")
		{
            // Broadcasts the warning and sleeps the main thread for 100 ms before LeaveWorld(true)
            // begins leaving the world.
            SendGlobalMessage("Server going down in 10 seconds! Stop building!");
            System.Threading.Thread.Sleep(100);
            System.Console.ForegroundColor = ConsoleColor.Green;
            System.Console.WriteLine("Server closing down.");
            System.Console.ForegroundColor = ConsoleColor.Red;
            GameManager.instance.LeaveWorld(true);
            System.Console.WriteLine("Please wait for this window to close!");
			return true;
		}
        else if (pCommand == "chat")
        {
            // Sends the rest of the line with its original casing, unlike the other commands,
            // which see lowercased arguments.
            ChatLine Chatty = new ChatLine();
            Chatty.mPlayer = -1;
            Chatty.mPlayerName = "[SERVER]";
            Chatty.mText = pAdditionalArgs;
            Chatty.mType = ChatLine.Type.Normal;
            NetworkManager.instance.QueueChatMessage(Chatty);
            return true;
        }

        else if (pCommand == "inventorysearch" || pCommand=="quietsearch")
        {
            // inventorysearch also broadcasts each hit as chat; quietsearch only prints it to the
            // console.
            bool lbChat = false;
            if (pCommand == "inventorysearch")
                lbChat = true;

            if (pFirstArg == string.Empty)
            {
                System.Console.WriteLine("Can't inventorysearch without a parameter!");
            }
            else
            {
                // Only playing connections are searched. The term is already lowercase, which
                // matches DumpInventory's comparison against lowercased item text.
                int lnNumCon = NetworkManager.instance.mServerThread.connections.Count;
                for (int i = 0; i < lnNumCon; i++)
                {
                    NetworkServerConnection lCon = NetworkManager.instance.mServerThread.connections[i];
                    if (lCon.mState != eNetworkConnectionState.Playing)
                        continue;
                    DumpInventory(lCon.mPlayer.mInventory,pFirstArg, lbChat);
                    
                }
            }
            return true;

        }
		else if (pCommand == "inventory")
		{
			// With no argument, every playing connection's inventory is dumped; otherwise the
			// argument is an index into the connections list, as numbered by the report.
			if (pFirstArg == string.Empty)
			{
				int lnNumCon = NetworkManager.instance.mServerThread.connections.Count;
				for (int i = 0; i < lnNumCon; i++)
				{
					NetworkServerConnection lCon = NetworkManager.instance.mServerThread.connections[i];
					if (lCon.mState != eNetworkConnectionState.Playing)
						continue;
					DumpInventory(lCon.mPlayer.mInventory);
				}
			}
			else
			{
				int lnConID = -1;
				if (int.TryParse(pFirstArg, out lnConID))
				{
					int lnNumCon = NetworkManager.instance.mServerThread.connections.Count;

					// Range check before indexing. An out-of-range number prints usage with the
					// ID, and a non-number prints usage without it.
					if (lnConID < 0 || lnConID >= lnNumCon)
                    {
                        System.Console.WriteLine("Usage : Inventory <num> where <num> is the player index. Type report for a player list (ID was "+lnConID+")");
						return true;
                    }

					NetworkServerConnection lCon = NetworkManager.instance.mServerThread.connections[lnConID];
					if (lCon.mState == eNetworkConnectionState.Playing)
					{
						DumpInventory(lCon.mPlayer.mInventory);
					}
					else
					{
						System.Console.WriteLine("Error, can't dump inventory for non-playing connection");
					}
				}
				else
				{
					System.Console.WriteLine("Usage : Inventory <num> where <num> is the player index. Type report for a player list");
				}
			}
			return true;
		}
		else if (pCommand == "report")
		{
			// Forces the readout on the next Update instead of waiting for the countdown; the
			// regular interval resumes after it prints.
			mrTimeUntilServerReadout = -1.0f;
			return true;
		}
		else if(pCommand == "mobs")
		{
			DoMobReport(pFirstArg);

			return true;
		}
        else if (pCommand == "items")
        {
            DoItemReport(pFirstArg);
            return true;
        }
        else if (pCommand == "mobrate")
        {
            // Sets MobManager.UpdateDivRate, with 0 treated as 1, and announces 1/rate as a
            // percentage: "mobrate 4" announces "Rate set to 25%/sec". A non-numeric argument is
            // silently ignored.
            int lnDivRate = -1;
            if (int.TryParse(pFirstArg, out lnDivRate))
            {
                if (lnDivRate == 0)
                    lnDivRate = 1;
                MobManager.UpdateDivRate = lnDivRate;
                SendGlobalMessage("Rate set to " + (1.0f / lnDivRate).ToString("P0") + "/sec");
            }
            return true;
        }

		else if (pCommand == "rate")
		{
			// Rate is a value in segments sent per second
			System.Console.ForegroundColor = ConsoleColor.Cyan;
			// Without an argument, the current rate derived from the send delay is printed and
			// also broadcast.
			if (pFirstArg == string.Empty)
			{
				System.Console.WriteLine("Error, no speed paramater located!");
				System.Console.WriteLine("Usage : Rate <Segments Per Sec> where 0 is unlimited");
				System.Console.WriteLine("Current Rate : " + (1.0f / NetworkServerThread.SegmentSendDelay)+"/sec");

                SendGlobalMessage("Rate set to " + (1.0f / NetworkServerThread.SegmentSendDelay) + "/sec");
			}
			else
			{
				int lnFrequency = -1;
				if (int.TryParse(pFirstArg, out lnFrequency))
				{
					// 0 stores a negative delay, meaning no waiting between segment sends. Other
					// values become seconds between sends: "rate 20" stores 0.05, and negatives
					// are clamped to 1/sec.
					if (lnFrequency == 0)
					{
						// No delay in sending segments
						NetworkServerThread.SegmentSendDelay = -2.0f;
                        System.Console.WriteLine("Network Send speed set to UNLIMITED!\nThis is best for LANs", 5);
                        SendGlobalMessage("Rate set to UNLIMITED!");
					}
					else
					{
						if (lnFrequency < 1) lnFrequency = 1;
						NetworkServerThread.SegmentSendDelay = 1.0f / lnFrequency;
						System.Console.WriteLine("Network Send speed set to "+lnFrequency+"/sec!");
                        SendGlobalMessage("Rate set to " + (1.0f / NetworkServerThread.SegmentSendDelay) + "/sec");
					}
				}
				else
				{
					System.Console.ForegroundColor = ConsoleColor.Cyan;
					System.Console.WriteLine("Error, couldn't work out what "+pFirstArg+" was!");
					System.Console.WriteLine("Usage : Rate <Segments Per Sec> where 0 is unlimited");
				}
			}
			return true;
		}

		

		// Unrecognised, so it is forgotten and "r" won't repeat a command this method can't run.
		mLastCommand = string.Empty;

		return false;
	}


    /// <summary>
    /// Walks the segments in the segment updater's item list, skipping null and destroyed ones, and
    /// prints each dropped item with its offset-adjusted position and remaining life. A non-empty
    /// search keeps only items whose text contains it, ignoring case, and the summary then also
    /// reports how many items were examined.
    /// </summary>
    private void DoItemReport(string lSearch)
    {
        int lnNumTotal = ItemManager.instance.mDroppedItems.Count;
        int lnNumInSegs = WorldScript.instance.mSegmentUpdater.itemUpdateList.Count;
        int lnCounter = 0;
        int lnNumItemsSearched = 0;
        int lnClean = 0;
        if (lSearch != string.Empty)
        {
            System.Console.WriteLine("Item sub-search with parameter [" + lSearch + "] over "+ lnNumInSegs+" item-containing segments");
            for(int h=0;h< lnNumInSegs;h++)
            {
                Segment lSeg = WorldScript.instance.mSegmentUpdater.itemUpdateList[h];
                if (lSeg == null)
                    continue;
                if (lSeg.mbDestroyed)
                    continue;
                for (int j = 0, J = lSeg.mDroppedItems.Count; j < J; ++j)
                {
                    if (lSeg.mDroppedItems == null)
                    {
                        lnClean++;
                        continue;
                    }
                    if (lSeg.mDroppedItems[j] == null)
                        continue;
                    ItemBase lBase = lSeg.mDroppedItems[j].mItem;
                    string Line = lBase.ToString();
                    lnNumItemsSearched++;
                    if (Line.ToLower().Contains(lSearch.ToLower()))
                    {
                        Line = Line + " at " + (lSeg.mDroppedItems[j].mWorldX - WORLD_OFFSET) + ":" + (lSeg.mDroppedItems[j].mWorldY - WORLD_OFFSET) + ":" + (lSeg.mDroppedItems[j].mWorldZ - WORLD_OFFSET) + ". Life: " + lSeg.mDroppedItems[j].mrLifeRemaining.ToString("F2");
                        System.Console.WriteLine(Line);
                        lnCounter++;
                    }
                }
            }
            System.Console.WriteLine("Located " + lnCounter + " after searching over " + lnNumItemsSearched + " items."+lnClean+" searched Segments had no items!");
            return;
        }

        System.Console.WriteLine("Item over " + lnNumInSegs + " item-containing segments");
        for (int h = 0; h < lnNumInSegs; h++)
        {
            Segment lSeg = WorldScript.instance.mSegmentUpdater.itemUpdateList[h];
            if (lSeg == null)
                continue;
            if (lSeg.mbDestroyed)
                continue;
            for (int j = 0, J = lSeg.mDroppedItems.Count; j < J; ++j)
            {
                if (lSeg.mDroppedItems == null)
                {
                    lnClean++;
                    continue;
                }
                if (lSeg.mDroppedItems[j] == null)
                    continue;
                ItemBase lBase = lSeg.mDroppedItems[j].mItem;
                string Line = lBase.ToString();
                Line = Line + " at " + (lSeg.mDroppedItems[j].mWorldX - WORLD_OFFSET) + ":" + (lSeg.mDroppedItems[j].mWorldY - WORLD_OFFSET) + ":" + (lSeg.mDroppedItems[j].mWorldZ - WORLD_OFFSET) + ". Life: " + lSeg.mDroppedItems[j].mrLifeRemaining.ToString("F2");
                System.Console.WriteLine(Line);
                lnCounter++;
            }
        }
        System.Console.WriteLine("Located " + lnCounter+"."+ lnClean + " searched Segments had no items!");
    }


	/// <summary>
	/// With a search term, first lists the active mobs whose type name contains it, ignoring case.
	/// Each line shows position, server ID, health, and an extra field for blob, camo-bot and hive
	/// conveyor types. The summary with update load, threat and per-type counts is printed in every
	/// case.
	/// </summary>
	void DoMobReport(string lSearch)
	{
		if (lSearch != string.Empty)
		{
			System.Console.WriteLine("Mob sub-search with parameter [" + lSearch+"]");
			int lnNumMobs = MobManager.instance.mActiveMobs.Count;
			for (int i = 0; i < lnNumMobs; i++)
			{
				MobEntity lMob = MobManager.instance.mActiveMobs[i];
				if (lMob == null)
					continue;
				if (lMob.mType.ToString().ToLower().Contains(lSearch.ToLower()))
				{
					string lLine = string.Empty;

					lLine = lMob.mType.ToString() + " at " + (lMob.mnX - WORLD_OFFSET) + ":" + (lMob.mnY - WORLD_OFFSET) + ":" + (lMob.mnZ - WORLD_OFFSET) + ". ID " + lMob.mnServerID + ".";
					lLine += "HP:" + lMob.mnHealth+".";
					// The casts are chosen by mType, so each of these type values must belong to
					// the matching subclass for the field read to succeed.
					if(lMob.mType == MobType.OozeBlob)
						lLine += "Type: "+(lMob as BlobMob).meBlobType.ToString();
					if(lMob.mType == MobType.CamoBot)
						lLine += "State: " + (lMob as CamoBotMob).mState.ToString();
					if(lMob.mType == MobType.HiveConveyorMynock)
						lLine += "Stolen: " + (lMob as HiveMob).mnItemsStolen.ToString();
					System.Console.ForegroundColor = ConsoleColor.Cyan;
					System.Console.WriteLine(lLine);
				}
			}
		}
		System.Console.ForegroundColor = ConsoleColor.White;
		System.Console.WriteLine("**********************");
		System.Console.WriteLine("***** MOB REPORT *****");
		System.Console.ForegroundColor = ConsoleColor.Cyan;

        System.Console.WriteLine("Mob Updates " + MobUpdateThread.mnThreadedUpdates + ", load is" + HUDManager.MobUpdateLoad.ToString("P2"));

        System.Console.WriteLine("Threat is " + MobSpawnManager.mrSmoothedBaseThreat.ToString("P2"));

		int lnTotal = 0;
		// Indexes maActiveMobCount by MobType value and prints only the types with at least one
		// active mob, for example "3xOozeBlobs found."
		for (int i = 0; i < 23; i++)
		{
			if (MobManager.maActiveMobCount[i] > 0)
			{
				int lnNum = MobManager.maActiveMobCount[i];
				lnTotal += lnNum;
				string lLine = lnNum + "x" + (MobType)i + "s found.";
				System.Console.WriteLine(lLine);
			}
		}

		System.Console.ForegroundColor = ConsoleColor.White;
		System.Console.WriteLine("**********************");
		System.Console.ForegroundColor = ConsoleColor.Cyan;
	}



	
	/// <summary>
	/// Colours the line by Unity log type. It moves off a partly typed input line before writing,
	/// so the log text doesn't mix into it, then redraws the user's input line underneath.
	/// </summary>
	void HandleLog(string message, string stackTrace, LogType type)
	{

		if (type == LogType.Warning)
		{
			System.Console.ForegroundColor = ConsoleColor.Yellow;
		}
		else if (type == LogType.Error)
		{
			System.Console.ForegroundColor = ConsoleColor.Red;
		}
		else
		{
			System.Console.ForegroundColor = ConsoleColor.White;
		}

		// Jump to a newline to avoid issues if we get a log on the same line as we don't have text-wrap
		if (System.Console.CursorLeft != 0)
			input.ClearLine();


		System.Console.WriteLine(message);

		input.RedrawInputLine();

	}

	/// <summary>
	/// Per-frame order: count the update, mute audio, advance the session time, poll typed input
	/// (which may run commands, including report), then tick the readout.
	/// </summary>
	void Update()
	{
        mnUpdates++;

        AudioListener.volume = 0.0f;

		mrServerUpTime += Time.deltaTime;

		input.Update();

        UpdateServerReadout();
		
	}


    /// <summary>
    /// Snapshots taken at the previous readout; if either is unchanged at the next one, a stall
    /// warning is printed. Starting at -1 keeps the first readout from warning unless the counter
    /// itself is -1.
    /// </summary>
    int mnSegmentSaved = -1;
    int mnDiskLoops = -1;
    /// <summary>
    /// Counts down by frame time and, once due, prints the full status report and re-arms for
    /// SERVER_READOUT_TIME.
    /// </summary>
    void UpdateServerReadout()
    {
        // Only dump back the report every so often
        mrTimeUntilServerReadout -= Time.deltaTime;
        if (mrTimeUntilServerReadout > 0)
            return;

        mrTimeUntilServerReadout = SERVER_READOUT_TIME;
        // While the world is being converted, only the elapsed session time is printed, and the
        // next check comes after 15 s instead of the full interval.
        if (WorldScript.instance.mDiskThread != null && WorldLoadState.State == WorldLoadStateEnum.WorldConversion)
        {
            System.TimeSpan t = System.TimeSpan.FromSeconds(mrServerUpTime);
            // Formats seconds as days, hours, minutes and seconds: 90061 s prints 01d:01h:01m:01s.
            string answer = string.Format("{0:D2}d:{1:D2}h:{2:D2}m:{3:D2}s",
                                            t.Days,
                                            t.Hours,
                                            t.Minutes,
                                            t.Seconds);
            System.Console.WriteLine("Current Conversion Time : " + answer);
            // No network stats during conversions
            mrTimeUntilServerReadout = 15.0f;
            return;
        }

        System.Console.ForegroundColor = ConsoleColor.White;
        System.Console.WriteLine("*****************************************************");
        System.Console.ForegroundColor = ConsoleColor.Cyan;
        System.Console.WriteLine("Game Paused : " + GameManager.mbPaused);
        System.TimeSpan lTime = System.TimeSpan.FromSeconds(WorldScript.instance.mWorldData.mrWorldTimePlayed);
        string lAnswer = string.Format("{0:D2}d:{1:D2}h:{2:D2}m:{3:D2}s",
                                        lTime.Days,
                                        lTime.Hours,
                                        lTime.Minutes,
                                        lTime.Seconds);
        System.Console.WriteLine("World Uptime : "+lAnswer);

        lTime = System.TimeSpan.FromSeconds(mrServerUpTime);
        lAnswer = string.Format("{0:D2}d:{1:D2}h:{2:D2}m:{3:D2}s",
                                        lTime.Days,
                                        lTime.Hours,
                                        lTime.Minutes,
                                        lTime.Seconds);
        System.Console.WriteLine("Server Session Time : " + lAnswer);


		System.Console.ForegroundColor = ConsoleColor.White;
		System.Console.WriteLine("***** OVERALL *****");
		System.Console.ForegroundColor = ConsoleColor.Cyan;

		System.Console.WriteLine("Bars Smelted : " + GameManager.mnTotalBars);
		System.Console.WriteLine("Ore Extracted : " + GameManager.mnTotalOre);
        System.Console.WriteLine("PTG Power : " + GameManager.mrTotalPyroPower.ToString("F0"));
        System.Console.WriteLine("Solar Power : " + GameManager.mrTotalSolarPower.ToString("F0"));
        System.Console.WriteLine("Turbine Power : " + GameManager.mrTotalJetPower.ToString("F0"));
		System.Console.WriteLine("Total Power : " + GameManager.mrTotalPowerGenerated.ToString("F0"));
		System.Console.WriteLine("Total Power(Min) : " + GameManager.mrTotalPowerGeneratedMin.ToString("F0"));


		System.Console.ForegroundColor = ConsoleColor.White;
		System.Console.WriteLine("***** Last minute *****");
		System.Console.ForegroundColor = ConsoleColor.Cyan;


		System.Console.WriteLine("Bars Smelted : " + GameManager.mnBarsLastMin);
		System.Console.WriteLine("Ore Extracted : " + GameManager.mnOresLastMin);
		System.Console.WriteLine("Power : " + GameManager.mrPowerLastMin.ToString("F0"));


		System.Console.ForegroundColor = ConsoleColor.White;
		System.Console.WriteLine("***** Network *****");
		System.Console.ForegroundColor = ConsoleColor.Cyan;

		string lSentString = string.Empty;
		// Per-channel totals over 128 channels; channels that have sent nothing are left out of
		// the listing and the total.
		if (NetPeer.BytesSent != null)
		{
			long lnTotal = 0;
			for (int i = 0; i < 128; i++)
			{
				if (NetPeer.BytesSent[i] > 0)
				{
					// Bytes are first turned into kilobytes and then scaled: 5,242,880 bytes is
					// 5120 k, which is over 1024, so it prints 5.00mb.
					float lnByte = (NetPeer.BytesSent[i])/1024;
					string lBytes;
					if (lnByte > 1024*1024)
					{
						lnByte = lnByte / (1024 * 1024);
						lBytes = lnByte.ToString("F4")+"gb";
					}
					else if (lnByte > 1024)
					{
						lnByte = lnByte / (1024);
						lBytes = lnByte.ToString("F2")+"mb";
					}
					else
					{
						lBytes = lnByte.ToString("F2") + "k";
					}
                    lSentString += "Channel " + i + " has sent : " + lBytes + " with peak queue of " + NetPeer.QueueLength[i] + " over " + NetPeer.MessagesSent[i] + " messages\n";
					lnTotal += NetPeer.BytesSent[i];
				}
			}
			lSentString += "Total K Sent : " + (lnTotal / 1024);
		}
		else
		{
			lSentString += "\nWaiting to send first packet!";
		}
		System.Console.ForegroundColor = ConsoleColor.Cyan;
		System.Console.WriteLine(lSentString);

		
		System.Console.ForegroundColor = ConsoleColor.White;

		// Lists every connection by its list index, which is the number the inventory command
		// takes.
		int lnNumCon = NetworkManager.instance.mServerThread.connections.Count;

		System.Console.WriteLine("***** Current Players : " + lnNumCon + " *****");

		System.Console.ForegroundColor = ConsoleColor.Cyan;

		int lnTotalSent = 0;
		int lnTotals = 0;
		for (int i = 0; i < lnNumCon; i++)
		{
			NetworkServerConnection lCon = NetworkManager.instance.mServerThread.connections[i];
			if (lCon == null)
				continue;
			if (lCon.mPlayer == null)
				continue;
			System.TimeSpan t = System.TimeSpan.FromSeconds(lCon.mPlayer.mrConnectionTime);
			string answer = string.Format("{0:D2}h:{1:D2}m:{2:D2}s",
								t.Hours,
								t.Minutes,
								t.Seconds);
			string lString = string.Empty;

			// Connections without a frustrum print only a marker and are left out of the sent
			// totals.
			if (lCon.mPlayer.mFrustrum == null)
				lString = "NO FRUSTRUM!!";
			else
			{
				lString = i+":[" + lCon.mPlayer.mUserName + "] \t [" + answer + "]";
				// Packet loss is the share of resent messages in all traffic: 90 sent and 10
				// resent gives 1 - 0.9 = 10.00%.
				float lrTraffic = (lCon.mConnection.Statistics.ResentMessages + lCon.mConnection.Statistics.SentMessages);
				float lrFrequency = (float)lCon.mConnection.Statistics.SentMessages / lrTraffic;
				float lrQuality = 1.0f - lrFrequency;
				lString += "[PacketLoss:" + lrQuality.ToString("P2") + "]";
				// Sent/total from the player's frustrum, with the percentage left at 0 when the
				// total is 0; both numbers also feed the server-wide sum printed below.
				lString += ".Sent " + lCon.mPlayer.mFrustrum.mnNumSent + "/" + lCon.mPlayer.mFrustrum.mnTotal;
				float lrPercent = 0.0f;
				if (lCon.mPlayer.mFrustrum.mnTotal > 0)
					lrPercent = (float)lCon.mPlayer.mFrustrum.mnNumSent / (float)lCon.mPlayer.mFrustrum.mnTotal;
				lString += "(" + lrPercent.ToString("P0") + ")";
				lnTotalSent += lCon.mPlayer.mFrustrum.mnNumSent;
				lnTotals += lCon.mPlayer.mFrustrum.mnTotal;
			}


			System.Console.WriteLine(lString);
		}
		System.Console.ForegroundColor = ConsoleColor.Yellow;

		float lrPercentF = 0.0f;
		if (lnTotals > 0)
			lrPercentF = (float)lnTotalSent / (float)lnTotals;
		System.Console.WriteLine("Server hase currently sent " + lnTotalSent + " of a total of " + lnTotals + "(" + lrPercentF.ToString("P0") + ")");


		System.Console.ForegroundColor = ConsoleColor.White;
		System.Console.WriteLine("***** DISK *****");
		System.Console.ForegroundColor = ConsoleColor.Cyan;
		System.Console.WriteLine("Cache: " + PersistentSettings.cacheUsage.ToString());
		System.Console.WriteLine("Loaded:" + HUDManager.mnSegmentsLoaded.ToString() + ". Disk Counter "+DiskThread.counter);

        if (GameManager.mbPaused)
        {
            System.Console.ForegroundColor = ConsoleColor.Red;
            System.Console.WriteLine("**** Warning! Server is paused! ****");
            System.Console.ForegroundColor = ConsoleColor.White;
        }

        if (mnSegmentSaved == HUDManager.mnSegmentsSaved)
        {
            System.Console.ForegroundColor = ConsoleColor.Red;
            System.Console.WriteLine("Warning! Server did not save in the last " + SERVER_READOUT_TIME + "s!");
            System.Console.ForegroundColor = ConsoleColor.White;
        }

        if (mnDiskLoops == DiskThread.counter)
        {
            System.Console.ForegroundColor = ConsoleColor.Red;
            System.Console.WriteLine("Warning! DiskThread has stopped updating " + SERVER_READOUT_TIME + "s!");
            System.Console.ForegroundColor = ConsoleColor.White;
        }
        // Snapshots are taken after both comparisons, so each check always compares against the
        // previous readout.
        mnSegmentSaved = HUDManager.mnSegmentsSaved;
        mnDiskLoops = DiskThread.counter;

        // Bytes saved are shown in whole kilobytes.
        long mnHoldSeg = HUDManager.mnBytesSaved / 1024;
        System.Console.WriteLine("Saved:" + HUDManager.mnSegmentsSaved.ToString() + " totalling " + mnHoldSeg + "k");
        System.Console.WriteLine("Work remaining: " + HUDManager.mnCompressWorkRemaining);
        System.Console.WriteLine("Archives Compressed " + HUDManager.mnArchiveCompressedCount+"("+DiskThread.mnUpdateSinceCompression.ToString("F2")+"s since compression");
        System.Console.WriteLine("Cleaned/Shifts/Corrupted:" + HUDManager.mnNodesCleaned .ToString()+ "/" +HUDManager.mnWorldShifts+ "/" + HUDManager.mnSegmentsCorrupted);


		System.Console.ForegroundColor = ConsoleColor.White;
		System.Console.WriteLine("***** LOAD *****");
		System.Console.ForegroundColor = ConsoleColor.Cyan;

		string lSt = string.Empty;
		lSt += "[";
		// Draws a 55-character bar filled in proportion to LowFrequencyLoad: at 0.5, indices 0 to
		// 27 fall below 27.5, giving 28 stars.
		int lnNum = 55;
		for (int i = 0; i < lnNum; i++)
		{
			if (i < HUDManager.LowFrequencyLoad*lnNum)
				lSt += "*";
			else
				lSt += "-";
		}
		lSt += "] Machines : " + LowFrequencyThread.mrPreviousUpdateTimeInMS.ToString("F2")+"ms";
		System.Console.WriteLine(lSt);
        System.Console.WriteLine("[" + SegmentUpdater.TotalUpdatedEntities_Readback + "] machines are using up " + HUDManager.LowFrequencyLoad.ToString("P2") + " allocated machine time");
        System.Console.WriteLine("" + MobManager.mnActiveMobCount + " mobs are using up " + HUDManager.MobUpdateLoad.ToString("P2") + "(Peak was " + HUDManager.PeakMobUpdateLoad.ToString("P2") + ")");
        string lCom = "Items "+SegmentUpdater.mnTotalItemsUpdated+". Max was "+ SegmentUpdater.mnPeakItemsUpdated+ ". Current time "+SegmentUpdater.LastItemMS.ToString("F2")+"ms. Peak was "+SegmentUpdater.PeakItemMS.ToString("F2")+"ms";
        System.Console.WriteLine(lCom);
        // Peaks decay by 5% on each readout, so an old spike fades from later reports.
        HUDManager.PeakMobUpdateLoad *= 0.95f;
        SegmentUpdater.PeakItemMS *= 0.95f;
        System.Console.WriteLine(SegmentManagerThread.instance.mMachineFrustrums.Count.ToString() + " active machine frustae (CPH is holding "+CentralPowerHub.mHeldSegments+" segments!)");

		System.Console.ForegroundColor = ConsoleColor.Cyan;
		// GetTotalMemory(false) reports the managed heap without forcing a collection; it is shown
		// in megabytes.
		System.Console.WriteLine("GC is reporting " + ((GC.GetTotalMemory(false) / (1024.0f * 1024.0f))).ToString("F2") + "Mb");

		System.Console.ForegroundColor = ConsoleColor.White;
		System.Console.WriteLine("***** Timings *****");
		System.Console.ForegroundColor = ConsoleColor.Cyan;
		
		System.Console.WriteLine("Segment Manager took " + LowFrequencyThread.mr_SM_LFU.ToString("F2") + "ms");
		System.Console.WriteLine("Gameplay Manager took " + LowFrequencyThread.mr_GM_LFU.ToString("F2") + "ms");
		System.Console.WriteLine("Injection Manager took " + LowFrequencyThread.mr_IJ_LFU.ToString("F2") + "ms");
		System.Console.WriteLine("Segment Updater took " + LowFrequencyThread.mr_SU_LFU.ToString("F2") + "ms");
        System.Console.WriteLine("Fluid took " + SegmentUpdater.LastFluidMS.ToString("F2")+"ms");
        System.Console.WriteLine("Items took " + SegmentUpdater.LastItemMS.ToString("F2")+"ms");
        System.Console.WriteLine("Machines took " + SegmentUpdater.LastMachinesMS.ToString("F2")+"ms");

		System.Console.WriteLine("Item Manager took " + LowFrequencyThread.mr_IM_LFU.ToString("F2") + "ms");

		System.Console.ForegroundColor = ConsoleColor.Green;



		System.Console.ForegroundColor = ConsoleColor.White;
		System.Console.WriteLine("*****************************************************");
		System.Console.ForegroundColor = ConsoleColor.Green;
    }
	

	/// <summary>
	/// Prints every non-empty slot of the player's 10 by 8 item grid under the player's name; a
	/// null inventory prints nothing.
	/// </summary>
	public void DumpInventory(PlayerInventory lInventory)
	{
		if (lInventory == null) return;

		System.Console.ForegroundColor = ConsoleColor.DarkYellow;
		System.Console.WriteLine("*****************************************************");
		System.Console.ForegroundColor = ConsoleColor.Yellow;
		System.Console.WriteLine("Dumping out Inventory contents for " + lInventory.mPlayer.mUserName);
		for (int i = 0; i < 10; i++)
		{
			for (int j = 0; j < 8; j++)
			{
				if (lInventory.maItemInventory[i, j] == null)
					continue;
				System.Console.WriteLine(lInventory.maItemInventory[i, j].ToString());
			}
		}
		System.Console.ForegroundColor = ConsoleColor.DarkYellow;
		System.Console.WriteLine("*****************************************************");
	}
	/// <summary>
	/// Prints, and optionally broadcasts as chat, each slot whose lowercased text contains lSearch.
	/// The term itself is not lowercased here, so callers must pass it in lowercase, as
	/// AttemptDedicatedCommand does.
	/// </summary>
	public void DumpInventory(PlayerInventory lInventory, string lSearch, bool lbSendChat)
	{
		if (lInventory == null) return;
		for (int i = 0; i < 10; i++)
		{
			for (int j = 0; j < 8; j++)
			{
				if (lInventory.maItemInventory[i, j] == null)
					continue;

				string lString = lInventory.maItemInventory[i, j].ToString();
				string lLower = lString.ToLower();
				if (lLower.Contains(lSearch))
				{
					System.Console.WriteLine(lInventory.mPlayer.mUserName+" has " + lString);
					if(lbSendChat)
						SendGlobalMessage(lInventory.mPlayer.mUserName + " has " + lString);
				}
			}
		}
	}

	/// <summary>
	/// Shuts the console window down when the component is destroyed.
	/// </summary>
	void OnDestroy()
	{
		console.Shutdown();
	}
}
