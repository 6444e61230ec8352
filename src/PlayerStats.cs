/*
 * Keeps the player's lifetime statistics, writes them to a Steam stats service, and fires
 * milestone achievement progress. Game code calls the counting methods (BuildABlock,
 * AddPowerToStats and others), which update fields and either call SetStat or mark the stats
 * dirty. Update then pushes dirty values through SetStat, uploads after a debounce, saves the
 * local Stats.dat file every minute, and keeps calling Load until it succeeds. Load and Save must
 * read and write the same fields in the same order and types. An Alt+J overlay drawn by ManualGUI
 * shows the stats as logarithmic "gate" bars.
 */
using UnityEngine;
using System;
using System.IO;
using Steamworks;
using Ionic.Zip;

public class PlayerStats : MonoBehaviour
{


    //For displaying debug info
    public GUIStyle Style;

    //Simulation stats
    [HideInInspector] public float DistanceTravelled;
    /// <summary>
    /// Kept as floats, so counts stay exact only up to 16,777,216.
    /// </summary>
    [HideInInspector] public float BlocksBuilt;
    [HideInInspector] public float BlocksDeleted;

    /// <summary>
    /// Saved as single floats, so magnitudes past 16,777,216 are rounded when written to Stats.dat.
    /// </summary>
    [HideInInspector] public long HighestAltitude;
    [HideInInspector] public long DeepestDepth;
    [HideInInspector] public long DeepestDepthThisGame;


    //Social stats
    [HideInInspector] public float SocialPresence;  //how many other players have you worked with

    [HideInInspector] public float TimesJumped;
    /// <summary>
    /// Part of the global build total in Update and of Stats.dat, but BuiltB2Me does not change it.
    /// </summary>
    [HideInInspector] public UInt64 B2MeBuilds;	//maze
    [HideInInspector] public UInt64 SuperBuildTotal;  //size of gate
    [HideInInspector] public UInt64 CopyPasteTotal;   //bytes copypasted

    /// <summary>
    /// Seven entries, matching the loops in Load and Save; allocated in Start, so Load must not run
    /// before Start.
    /// </summary>
    [HideInInspector] public bool[] mBuiltWorkShop;

    /// <summary>
    /// Rewritten by DrawStatsLine to 1 plus one percent per gate of the matching stat, e.g. 14
    /// gates gives 1.14.
    /// </summary>
    [HideInInspector] public float mrSpeedScalar = 1f;
    [HideInInspector] public float mrBuildDistance = 1f;
    [HideInInspector] public float mrJumpScalar = 1f;

    //Fuck math
    public float PowerPerRank = 1.175f;
    /// <summary>
    /// Start at -1 so the first dirty pass in Update always sees a change and records the current
    /// value.
    /// </summary>
    private int mnPreviousPowerStat = -1;
    private int mnOldWaspsKilled = -1;
    private int mnPreviousOresSmelted = -1;
    private int mnPreviousItemsCrafted = -1;

    [HideInInspector] public int DetailsBuilt;

    /// <summary>
    /// Static, so Update compares against the last total it reported across instances.
    /// </summary>
    public static UInt64 TotalBlocksBuilt;
    public static int TotalLocalBlocksBuilt;

    [HideInInspector] public float SurvivalPowerGenerated;
    [HideInInspector] public int SurvivalOresSmelted;
    [HideInInspector] public int SurvivalItemCrafted;
    [HideInInspector] public int SurvivalItemAutoCrafted;
    [HideInInspector] public int WaspsKilled;

    [HideInInspector] public int OETCharged;
    /// <summary>
    /// Seconds a SetStat or MarkStatsDirty call waits before Update uploads.
    /// </summary>
    public float mrUploadDelayTime = 5f;

    /// <summary>
    /// Fractional seconds carried between frames for the play-time counters.
    /// </summary>
    private float mrSeconds;
    public UInt32 mnSecondsElapsed;
    public UInt32 mnSecondsElapsedThisSession;

    private bool mbLoadedStats;
    public static PlayerStats instance;

    /// <summary>
    /// Set by counting methods and by the 30-second check in Update; cleared after Update pushes
    /// all survival stats.
    /// </summary>
    private bool mbStatsDirty;
    /// <summary>
    /// Static countdown: each successful SetStat resets it, so steady changes push the upload back
    /// until 60 seconds pass since the last one.
    /// </summary>
    public static float mrStatUploadDebounce;
    public float mrTimeSinceLastUpload;

    public float mrTimeSinceLastSave;

    private bool mbEnabled;

    private float mrY;

    #region STATS REQUESTING/STORING/RETRIEVING

    public static bool mbCreated = false;

    public static bool mbUserStatsReceivedFromSteam;
    public static bool mbGlobalStatsReceivedFromSteam;
    public static bool mbLeaderboardsReceivedFromSteam;
    private bool mbStatsFailedToBeReceived;

    /// <summary>
    /// Adds a count to the running total and sends it, cast to Int32, without marking the stats
    /// dirty.
    /// </summary>
    public void SuperBuilt ( int lnCount )
    {
        SuperBuildTotal += (UInt64) lnCount;

        SetStat( "SuperBuilt", (Int32) SuperBuildTotal );
    }

    public void MarkStatsDirty ()
    {
        mbStatsDirty = true;
        mrStatUploadDebounce = mrUploadDelayTime;
    }

    public void CPBuilt ( int lnCount )
    {
        CopyPasteTotal += (UInt64) lnCount;

        SetStat( "CopyPaste", (Int32) CopyPasteTotal );
    }

    /// <summary>
    /// The running count lives in Achievements.SteamBuild2Me; B2MeBuilds is left unchanged.
    /// </summary>
    public void BuiltB2Me( int lnCount )
    {
        Achievements.SteamBuild2Me += lnCount;
        Debug.LogWarning( "Player has now B2ME " + Achievements.SteamBuild2Me + "!" );

        SetStat( "Build2Me", Achievements.SteamBuild2Me );

        MarkStatsDirty();
    }

    /// <summary>
    /// Detail builds count in both DetailsBuilt and BlocksBuilt.
    /// </summary>
    public void BuildABlock(bool lbDetail)
    {
        if (lbDetail == true)
        {
            DetailsBuilt++;
        }

        BlocksBuilt++;

        SetStat("detailsbuilt", DetailsBuilt);
        // The cast applies before the division, so 2,499 blocks sends 2.
        SetStat("blocksbuilt_1k", (int) BlocksBuilt / 1000);
        SetStat("blocksbuilt", (int)BlocksBuilt);

        // Reports progress each 500 blocks toward 50,000, e.g. 1,500 shows 1,500/50,000.
        if (BlocksBuilt % 500 == 0)
        {
            SteamUserStats.IndicateAchievementProgress("ePajitnovComplex", (uint) BlocksBuilt, 50000);
        }
    }

    /// <summary>
    /// Counts in SteamManager.SteamBlocksDeleted, not in BlocksDeleted, and reports progress each
    /// 500.
    /// </summary>
    public void DeleteABlock()
    {
        SteamManager.SteamBlocksDeleted++;

        SetStat("blocksdeleted", SteamManager.SteamBlocksDeleted);

        if (SteamManager.SteamBlocksDeleted % 500 == 0)
        {
            SteamUserStats.IndicateAchievementProgress("eBlocksDeleted", (uint) SteamManager.SteamBlocksDeleted, 50000);
        }
    }

    /// <summary>
    /// Values are sent only once Steam is initialized and its stats are received; otherwise the
    /// call does nothing and the debounce is untouched.
    /// </summary>
    private void SetStat ( string lStat, Int32 lnValue )
    {
        if (SteamManager.Initialized == true && SteamManager.mbStatsReceived == true)
        {
            SteamUserStats.SetStat( lStat, lnValue );
            mrStatUploadDebounce = mrUploadDelayTime;
        }
    }

    private void SetStat( string lStat, float lrValue )
    {
        if( SteamManager.Initialized == true && SteamManager.mbStatsReceived == true )
        {
            SteamUserStats.SetStat( lStat, lrValue );
            mrStatUploadDebounce = mrUploadDelayTime;
        }
    }

    #endregion

    void Start()
    {
        //fucking singletons cunt
        if (instance != null)
        {
            // A second component removes itself, so instance stays the first one started.
            Destroy(this);
            return;
        }

        Debug.Log("***Player Stats Active on object" + gameObject.name);

        mBuiltWorkShop = new bool[7];

        instance = this;
        mbCreated = true;

    }

    /// <summary>
    /// Screen layout for the overlay: each line is 48 high and steps down by Gap.
    /// </summary>
    public float StatsY = 256;
    public float StatsX = 384;
    public float Gap = 48;
    public float StatsWidth = 384;
    public float BarWidth = 512;
    public float ValWidth = 128;

    /// <summary>
    /// Returns PowerPerRank raised to the stat's gate index, the lower edge of its band; zero maps
    /// to zero.
    /// </summary>
    float GetLowerGateStat(float lrStat)
    {
        //cunt, how do we find the gate the stat belongs in?

        //STUPID FUCKING IF STAT IS ZERO, THEN THERE IS NO INEQUALITY, SO YOUR LOWER GATE IS ACTUALLY ZERO
        if (lrStat == 0)
            return 0;

        //which gate are we thinking of again?
        int lnGate = GetGatesForStat(lrStat);

        float lrGateStat = Mathf.Pow(PowerPerRank, lnGate);

        return lrGateStat;
    }

    /// <summary>
    /// Same as the lower edge but one gate higher; for a stat of 10, 1.175^15 ≈ 11.23.
    /// </summary>
    float GetUpperGateStat(float lrStat)
    {

        //STUPID FUCKING IF STAT IS ZERO, THEN THERE IS NO INEQUALITY, SO YOUR LOWER GATE IS ACTUALLY ZERO
        if (lrStat == 0)
            return 0;

        //which gate are we thinking of again?
        int lnGate = GetGatesForStat(lrStat);

        lnGate++; //fucking upper gate

        float lrGateStat = Mathf.Pow(PowerPerRank, lnGate);

        return lrGateStat;
    }

    /// <summary>
    /// Truncated logarithm base PowerPerRank: 10 gives log ≈ 14.28, so gate 14, whose lower edge is
    /// 1.175^14 ≈ 9.56.
    /// </summary>
    int GetGatesForStat(float lrStat)
    {
        if (lrStat == 0)
            return 0;

        int lnGate = (int)Mathf.Log(lrStat, PowerPerRank);

        return lnGate;
    }


    /// <summary>
    /// Writes Stats.dat even without Steam, then pushes stats to Steam when it is initialized.
    /// </summary>
    public void CleanUp()
    {
        // always save
        Save();

        //shit the bed if steam is not initialised.
        if (SteamManager.Initialized == false)
            return;

        Debug.Log("OAQ uploading stats");

        SteamUserStats.StoreStats();

        Debug.Log("OAQ uploaded stats successfully!");

    }

    /// <summary>
    /// OETCharged is not read from Stats.dat, so the first achievement check sees 0 on the first
    /// charge after start.
    /// </summary>
    public void ChargedOET()
    {
        if (OETCharged == 0)
        {
            Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eToInfinityandBeyond);
        }

        // mbCharged limits the rush-mode achievement to the first charge on this component.
        if (DifficultySettings.mbRushMode == true && mbCharged == false)
        {
            Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eMustGoFaster);
        }

        // Marking dirty lets Update send RushModeUnlocked as 1.
        OETCharged = 1;
        mbStatsDirty = true;

        mbCharged = true;

    }

    private bool mbCharged;

    /// <summary>
    /// The upload timer advances even on a headless server, but nothing after the headless check
    /// runs there.
    /// </summary>
    void Update()
    {

        mrTimeSinceLastUpload += Time.deltaTime;

        if (PersistentSettings.mbHeadlessServer == true)
        {
            return;
        }

        if (mbStatsDirty == true)
        {

            //fuck hackers
            float lrWHarr = 121000f * 1000 * 1000;

            // Values above 1.21e11 are zeroed and logged before being sent.
            if (SurvivalPowerGenerated > lrWHarr)
            {
                ErrorReporter.instance.HandleLog("Player has allegedly generated " + SurvivalPowerGenerated + "! Zeroising before SetStat!", "StatsUpload", LogType.Exception);
                SurvivalPowerGenerated = 0;
            }

            SetStat("powergenerated", SurvivalPowerGenerated);
            SetStat("oresmelted", SurvivalOresSmelted);
            SetStat("itemscrafted", SurvivalItemCrafted);
            SetStat("itemsautocrafted", SurvivalItemAutoCrafted);
            SetStat("waspskilled", WaspsKilled);

            SetStat("RushModeUnlocked", OETCharged);

            // here is where we fire off achievements for WASPS, etc
            if (mnOldWaspsKilled != WaspsKilled)
            {
                mnOldWaspsKilled = WaspsKilled;

                // After the assignment the old value equals the new count, so progress fires when
                // the count lands on a multiple of 100 below 10,000, e.g. 300.
                if (WaspsKilled > 0 && mnOldWaspsKilled % 100 == 0 && mnOldWaspsKilled < 10000)
                {
                    SteamUserStats.IndicateAchievementProgress("eWaspsKilled", (uint) mnOldWaspsKilled, 10000);

                    if (UIManager.instance != null)
                    {
                        UIManager.instance.SetInfoTextCached("Progression! You've killed " + mnOldWaspsKilled + " helpless innocent lifeforms!", 5.0f);
                    }
                }
            }

            // Power in thousands: 2,000,500 gives 2,000, which is a multiple of 1,000, so progress
            // reports 2,000,000 of 100,000,000.
            int lnNewPower = (int) (SurvivalPowerGenerated / 1000);

            if (mnPreviousPowerStat != lnNewPower)
            {
                mnPreviousPowerStat = lnNewPower;
                if (lnNewPower > 0 && mnPreviousPowerStat % 1000 == 0 && mnPreviousPowerStat * 1000 < 100000000)
                {
                    SteamUserStats.IndicateAchievementProgress("ePowerGenerated", (uint) (mnPreviousPowerStat * 1000), 100000000);
                    UIManager.instance.SetInfoTextCached("Progression! You've generated " + mnPreviousPowerStat + "k power!", 5.0f);
                }
            }

            if( mnPreviousOresSmelted != SurvivalOresSmelted )
            {
                mnPreviousOresSmelted = SurvivalOresSmelted;

                if (SurvivalOresSmelted > 0 && mnPreviousOresSmelted % 1000 == 0 && mnPreviousOresSmelted < 1000000)
                {
                    SteamUserStats.IndicateAchievementProgress("eOreSmelted", (uint) mnPreviousOresSmelted, 1000000);
                    UIManager.instance.SetInfoTextCached("Progression! You've smelted " + mnPreviousOresSmelted + " ingots!" , 5.0f);
                }

            }


            if (mnPreviousItemsCrafted != SurvivalItemCrafted)
            {
                mnPreviousItemsCrafted = SurvivalItemCrafted;

                if (SurvivalItemCrafted > 0 && mnPreviousItemsCrafted % 100 == 0 && mnPreviousItemsCrafted < 10000)
                {
                    SteamUserStats.IndicateAchievementProgress("eCraftedItems", (uint) mnPreviousItemsCrafted, 10000);

                    UIManager.instance.SetInfoTextCached("Progression! You've crafted " + mnPreviousItemsCrafted + " items!", 5.0f);
                }

            }

            mbStatsDirty = false;
        }

        // The check runs before the increment, so a save happens on the first frame after 60
        // seconds have gathered.
        if (mrTimeSinceLastSave > 60)
        {
            mrTimeSinceLastSave = 0;
            Save();
        }

        mrTimeSinceLastSave += Time.deltaTime;

        if (mrStatUploadDebounce > 0)
        {
            // The 60-second fallback is only checked while a countdown is running.
            mrStatUploadDebounce -= Time.deltaTime;

            //every 5 seconds, or if it has never been uploaded in 60 seconds
            if (mrStatUploadDebounce <= 0 || mrTimeSinceLastUpload > 60f )
            {
                Debug.LogWarning("Uploading Stats - WaspsKilled is " + WaspsKilled);
                mrTimeSinceLastUpload = 0f;

                if (SteamUserStats.StoreStats() == true)
                {
                    Debug.LogWarning("Stats Stored ok!");
                }
                else
                {
                    Debug.LogWarning("Error, failed to upload stats");
                }
            }
        }

        // Until Load sets mbLoadedStats, Update returns here each frame, so build totals and play
        // time are not tracked; Load keeps returning early while Steam is not initialized or the
        // file is missing.
        if (mbLoadedStats == false)
        {
            Load();
            return;
        }

        #region Track worldwide blocks built

        // Sums every build source; TotalLocalBlocksBuilt keeps an int truncation of it.
        UInt64 lnNewBuildTotal = CopyPasteTotal + SuperBuildTotal + (UInt64) BlocksBuilt + B2MeBuilds;

        TotalLocalBlocksBuilt = (int) lnNewBuildTotal;

        if (lnNewBuildTotal != TotalBlocksBuilt)
        {

            // Progress fires only when the new total lands exactly on a multiple of 500.
            if (lnNewBuildTotal % 500 == 0)
            {
                SteamUserStats.IndicateAchievementProgress("eWorkingNightAndDay", (uint) lnNewBuildTotal, 100000000);
            }

            SetStat("globalblocksbuilt", (int) lnNewBuildTotal);
            TotalBlocksBuilt = lnNewBuildTotal;
        }

        #endregion

        // At most one second is counted per frame, and the remainder carries over.
        mrSeconds += Time.deltaTime;

        if (mrSeconds > 1)
        {
            mnSecondsElapsed++;
            mnSecondsElapsedThisSession++;

            mrSeconds -= 1f;

            // Once 30 seconds pass without an upload, marking dirty makes the next pass call
            // SetStat, which starts a new five-second countdown.
            if (mrTimeSinceLastUpload > 30f)
            {
                mbStatsDirty = true;
            }
        }

        // Alt+J toggles the overlay unless the console or a text field has input.
        if (Console.IsOpen == false && UIManager.mbEditingTextField == false)
        {
            if (Input.GetKeyDown(KeyCode.J) && Input.GetKey(KeyCode.LeftAlt))
            {
                mbEnabled = !mbEnabled;
            }
        }

    }

    /// <summary>
    /// Draws the overlay only when Alt+J has enabled it; mrY restarts at StatsY each call as the
    /// cursor for lines.
    /// </summary>
    public void ManualGUI()
    {
        if (mbEnabled == false)
            return;

        mrY = StatsY;

        DrawStatsLine("Distance Travelled", DistanceTravelled, "Speed", ref mrSpeedScalar);
        DrawStatsLine("Blocks Built", BlocksBuilt, "Build Distance", ref mrBuildDistance);
        // Shares mrBuildDistance with the line above, so this line's gate value replaces the one
        // set for Blocks Built.
        DrawStatsLine("Blocks Destroyed", BlocksDeleted, "Break Distance", ref mrBuildDistance);
        DrawStatsLine("Times Jumped", TimesJumped, "Jump Power", ref mrJumpScalar);

        // Extra space before the stats that have no attribute bar.
        mrY += 128;

        float lrMisc = 0;
        DrawStatsLine("Deepest Depth", (float)DeepestDepth, string.Empty, ref lrMisc);
        DrawStatsLine("Highest Altitude", (float)HighestAltitude, string.Empty, ref lrMisc);
        DrawTimeLine("Time Played", mnSecondsElapsed, string.Empty, ref lrMisc);
    }

    /// <summary>
    /// Draws only the name and a time value; the attribute argument is not changed.
    /// </summary>
    private void DrawTimeLine(string lStatName, UInt32 lSeconds, string lAttribName, ref float lAttrib)
    {
        Rect lRect = new Rect(StatsX, mrY, StatsWidth, 48f);
        mrY += Gap;

        GUI.Box(lRect, lStatName, Style);
        lRect.x += StatsWidth;

        // 3,725 seconds prints as 01:02:05.
        TimeSpan lSpan = new TimeSpan(0, 0, (int) lSeconds);

        GUI.Box(lRect, "[" + lSpan.ToString() + "]", Style);
        lRect.x += ValWidth;

        lRect.width = BarWidth;

        if (lAttribName == string.Empty)
            return;
       
    }

    /// <summary>
    /// Draws the name and value; with an attribute name it also draws a bar for progress through
    /// the current gate and the attribute as a percentage.
    /// </summary>
    private void DrawStatsLine(string lStatName, float lStat, string lAttribName, ref float lAttrib)
    {

        #region draw stat   

        Rect lRect = new Rect(StatsX, mrY, StatsWidth, 48f);
        mrY += Gap;

        GUI.Box(lRect, lStatName, Style);
        lRect.x += StatsWidth;

        GUI.Box(lRect, "[" + lStat.ToString("F0") + "]", Style);
        lRect.x += ValWidth;

        lRect.width = BarWidth;

        if (lAttribName == string.Empty)
            return;

        #endregion
            
        #region draw bar
        GUI.color = Color.red;

        string lHashtags = string.Empty;
        // For a stat of 10, the gates truncate to 9 and 11: span 2, offset 1, so the bar is half
        // full, 32 of 64 marks.
        int lnLowerGate = (int)GetLowerGateStat( lStat );
        int lnUpperGate = (int)GetUpperGateStat( lStat );

        int lnGateSpan = lnUpperGate - lnLowerGate;
        int lnOffset = (int) lStat - lnLowerGate;

        // With a zero span this division is not a real ratio, so the check below sets the bar to
        // empty; a stat of 1 gives edges 1 and 1.
        float lrBarPercent = (float)lnOffset / (float) lnGateSpan;

        //not particularly clean but if there is no gate span, then we're in the opening rank. never filled
        if ( lnGateSpan == 0 )
            lrBarPercent = 0;

        // Draws up to 64 marks scaled by the fraction.
        for (int i = 0; i < ( ( 64 * lrBarPercent ) ); i++)
        {
            lHashtags += "|";
        }

        GUI.Label(lRect, lHashtags, Style);
        GUI.color = Color.white;
        #endregion

        #region draw attributes
        lRect.x += BarWidth;
        lRect.width = StatsWidth;

        GUI.Box(lRect, lAttribName, Style);
        lRect.x += StatsWidth;

        lAttrib *= 100.0f;
        GUI.Box(lRect, "[" + lAttrib.ToString("F0") + "%]", Style);
        lRect.x += BarWidth;

        GUI.Box(lRect, "[X%]", Style);

        #endregion

        // Writes back through ref, e.g. 14 gates sets the scalar to 1.14.
        lAttrib = 1.0f + ( GetGatesForStat( lStat ) * 0.01f );
    }

    /// <summary>
    /// Reads Stats.dat in the order Save writes it.
    /// </summary>
    void Load()
    {
        //shit the bed if steam is not initialised.
        if (SteamManager.Initialized == false)
            return;

        Debug.LogWarning("**** PLAYER STATS LOADING ****");
        string lsPath = PersistentSettings.CheckAndCreatePlayerDirectory();

        string lsModeFileFullPath = lsPath + Path.DirectorySeparatorChar + "Stats.dat";

        if (File.Exists(lsModeFileFullPath) == false)
        {
            Debug.Log("Didn't load stats, as stats file " + lsModeFileFullPath + " is missing!");
            return;
        }

        Stream lFileStream = File.Open(lsModeFileFullPath, FileMode.Open);

        //if the stream is null, escape
        if (lFileStream == null)
        {
            Debug.Log("Null stream - first run?");
            return;
        }

        // Field order here must match Save exactly: seven floats, a UInt32, three UInt64s, seven
        // bools and an Int32.
        BinaryReader lReader = new BinaryReader(lFileStream);

        try
        {
            DistanceTravelled = lReader.ReadSingle();
            BlocksBuilt = lReader.ReadSingle();
            BlocksDeleted = lReader.ReadSingle();
            // Altitude and depth come back from floats and are truncated to whole numbers.
            HighestAltitude = (long) lReader.ReadSingle();
            DeepestDepth = (long) lReader.ReadSingle();
            SocialPresence = lReader.ReadSingle();
            TimesJumped = lReader.ReadSingle();
            mnSecondsElapsed = lReader.ReadUInt32();

            B2MeBuilds = lReader.ReadUInt64();
            SuperBuildTotal = lReader.ReadUInt64();
            CopyPasteTotal = lReader.ReadUInt64();

            for (int i = 0; i < 7; i++)
            {
                mBuiltWorkShop[i] = lReader.ReadBoolean();
            }

            DetailsBuilt = lReader.ReadInt32();
        }

        catch(Exception e)
        {
            // On a short or mismatched file, fields read before the error keep their new values
            // and the rest keep their current ones.
            Debug.Log("Error reading stats file. Did the version just change?" + e.Message);
        }

        lReader.Close();
        lFileStream.Close();
            
        // Set even after a read error, so Update stops retrying and the Save below rewrites the
        // file in the current layout.
        mbLoadedStats = true;

        Debug.LogWarning("Read back stats ok. Player has built" + BlocksBuilt + " blocks so far, and deleted " + BlocksDeleted + " blocks");
        Debug.LogWarning("Player has played for " + mnSecondsElapsed + " and gone as deep as " + DeepestDepth);

        Save();
    }

    /// <summary>
    /// Pushes stats to Steam when it is initialized, then writes every saved field to Stats.dat.
    /// </summary>
    void Save()
    {
        if (SteamManager.Initialized)
        {
            SteamUserStats.StoreStats();
        }

        string lsPath = PersistentSettings.CheckAndCreatePlayerDirectory();
        string lsModeFileFullPath = lsPath + System.IO.Path.DirectorySeparatorChar + "Stats.dat";

        // OpenOrCreate starts writing at offset 0 of any file already present.
        System.IO.Stream lStream = System.IO.File.Open(lsModeFileFullPath, System.IO.FileMode.OpenOrCreate);
        System.IO.BinaryWriter lWriter = new System.IO.BinaryWriter(lStream);

        lWriter.Write(DistanceTravelled);
        lWriter.Write(BlocksBuilt);
        lWriter.Write(BlocksDeleted);
        lWriter.Write((float)HighestAltitude);
        lWriter.Write((float)DeepestDepth);
        lWriter.Write((float)SocialPresence);
        lWriter.Write(TimesJumped);
        lWriter.Write(mnSecondsElapsed);

        lWriter.Write(B2MeBuilds);
        lWriter.Write(SuperBuildTotal);
        lWriter.Write(CopyPasteTotal);

        for (int i = 0; i < 7; i++)
        {
            lWriter.Write(mBuiltWorkShop[i]);
        }

        lWriter.Write(DetailsBuilt);

        lWriter.Close();
        lStream.Close();

        Debug.Log("Player.Stats Save finished ok!");
    }

    /// <summary>
    /// Adds power to the survival total and marks it for the next upload pass.
    /// </summary>
    public void AddPowerToStats(float lrPower)
    {
        // Caps a single tick at 500000.
        if (lrPower > 500000f)
        {
            Debug.LogError("Error, stupid playerstats PowerTick of " + lrPower + " - clamping to 500,000!");
            // A tick of 750,000 is clamped to 500,000 before it is added.
            lrPower = 500000f;
        }
        SurvivalPowerGenerated += lrPower;
        mbStatsDirty = true;
    }
}
