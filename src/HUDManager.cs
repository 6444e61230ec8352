/*
 * Draws the game's heads-up display with Unity's immediate-mode GUI: a fading title panel with
 * version, server/client hints and a host or world editor, followed by a debug overlay and the
 * player, copy-paste and creative panels. Many static counters and flags live here so other
 * systems can write figures that OnGUI reads and shows. Update counts frames, polls the disk save
 * queue on the server every 240 frames, and passes typed characters to the host editor while it is
 * active. StartEdit begins that edit, and Enter ends it through StopEdit, which writes the text to
 * DiskArchiver.DEBUG_WORLD_DIR. ConsoleToggle parses console text to show or hide debug
 * categories.
 */
using UnityEngine;
using System.Collections;

public class HUDManager : MonoBehaviour {

    /// <summary>
    /// Assigned in Start, not Awake, so it stays null for any code that runs before this
    /// component's Start.
    /// </summary>
    public static HUDManager instance;

    /// <summary>
    /// Either line-ending character from Input.inputString ends editing; BACKSPACE deletes the last
    /// character of the buffer.
    /// </summary>
    public const char ENTER = '\n';
    public const char RETURN = '\r';
    public const char BACKSPACE = '\b';

    public static string Version = "6.06 - Mods vs Rockers!";

    public RenderTexture SecurityCamTex;

    public GUIStyle mStyle;
    public Texture2D CrossHairTex;

    public Texture2D LeftHudTex;
    public Texture2D RightHudTex;
    public Texture2D MainLogo;
    public Texture2D WIP_Logo;

    /// <summary>
    /// True from StartEdit until StopEdit; while true, Update sends each frame's typed text to
    /// UpdateEdit, and OnGUI shows the buffer in place of the stored host.
    /// </summary>
    public static bool mbEnteringURL;
    /// <summary>
    /// Set by StartEdit so that the first ordinary character typed after editing begins is dropped
    /// rather than added.
    /// </summary>
    static bool mbCatchFirstKey = false;
    public static string mURLstring;

    /// <summary>
    /// Shown in the Pick and Build rows of the player debug section; they are not written in this
    /// class.
    /// </summary>
    public static string mPickString = "Red Canvas";
    public static string mBuildString = "Red Canvas";
    public static bool mbShowDebug;
    public static bool mbShowThreads;
    public static bool mbShowPlayer;
    public static bool mbShowSegment;
    /// <summary>
    /// mnReadySegments over mnTotalSegments gives the "Frustrum Bake" percentage; generated, loaded
    /// and solid counts give the solid ratio.
    /// </summary>
    public static int mnTotalSegments = 0;
    public static int mnReadySegments = 0;
    public static int mnSolidSegments = 0;
    public static int mnSegmentsGenerated = 0;

    public static bool mbShowInjections;
    public static int mnInjectionsPerformed;
    public static int mnInjectionsFailed;
    /// <summary>
    /// Printed with the "P2" format and also used as a bar fraction, so 0.25 shows "25.00%" and a
    /// bar a quarter of the row's width.
    /// </summary>
    public static float LowFrequencyLoad;

    /// <summary>
    /// Drawn the same way as LowFrequencyLoad but with three decimals ("P3").
    /// </summary>
    public static float MobUpdateLoad;
    public static float PeakMobUpdateLoad = 0f;
    
    public static float FluidSimLoad;
    public static int FluidCount;
    public static int mnInjectionsQueued;

    public static int FluidSegments;
    public static int FluidSegmentsActive;

    public static bool mbShowNodeworker;
    public static int mnNodesProcessed = 0;
    public static int mnNodesLit = 0;
    public static int mnNodesLitSuccess;
    public static int mnDuplicatesProcessed;

    public static bool mbShowEntities;
    public static int mnDiskEntitiesLoaded;
    public static int mnNodesInstantiated;
    public static int mnChildrenInstantiated;
    public static int mnLiveEntities;
    public static int mnSegmentsWithEntities;

    public static bool mbShowGraphics;
    public static int mnSegmentGraphicsQueue;

    public static int mnEstimatedRAMUsage;

    public static bool mbShowDisk;
    public static int mnNodesCleaned = 0;
    public static int mnWorldShifts;
    public static int mnCurrentArchiveCount;
    public static int mnArchiveCompressedCount;
    public static int mnSegmentsSaved;
    public static int mnSegmentsLoaded;
    public static int mnSegmentsCorrupted;
    public static int mnLastCompressTime;
    public static int mnNodesQueuedForSave;
    public static int mnCompressWorkRemaining;
    /// <summary>
    /// Shown in kilobytes through integer division, so 5000 bytes appear as "4k".
    /// </summary>
    public static long mnBytesSaved;

    public static bool mbShowWorkshop;

    public static bool mbShowWorldScriptTimers;
	/// <summary>
	/// The World Update row is drawn only when this value is above 1.0.
	/// </summary>
	public static double mrMaxUpdateTime;
	public static double mrMaxCleanupTime;

    public static int mnRaycastRequestsHandled;
    public static int mnRaycastBlocksChecked;

    public static bool mbShowNetwork;
    public static int mnNetworkReceivedSegments;
    public static int mnNetworkReceivedDuplicates;

	/// <summary>
	/// Reference resolution: every Rect in this class is laid out in 1920x1080 space and scaled to
	/// the real screen through GUI.matrix in OnGUI.
	/// </summary>
	const float originalWidth = 1920f;
	const float originalHeight = 1080f;
	/// <summary>
	/// Crosshair edge length in reference pixels; DrawCrossHair doubles it while Fire1 is held.
	/// </summary>
	public float CrossHairSize = 8;
	private Vector3 scale;
	/// <summary>
	/// Alpha of the title panel. OnGUI holds it at 1 while there is no local player and then lowers
	/// it by 0.25 per second, so the panel is gone about 4 seconds after the player appears.
	/// </summary>
	private float mrLogoFade;

    /// <summary>
    /// Counts Update calls; it drives the 240-frame save-queue poll and the stepping of the memory
    /// warning.
    /// </summary>
    private int mnUpdates;
    /// <summary>
    /// Sum of SegmentUpdater.EntityMS over entity types, rebuilt in DebugGUI. The "Total Machines"
    /// row is drawn before the sum is rebuilt, so it shows the value from the previous GUI pass.
    /// </summary>
    private float mnPreviousMachineMS;

    /// <summary>
    /// Sets the default debug categories on each Awake. mbShowThreads is not touched here, so it
    /// keeps its static default of false until ConsoleToggle changes it.
    /// </summary>
    void Awake()
    {
        mbShowDebug = false;

        if (mbShowDebug) {
            Debug.LogError("SHOW DEBUG IS ON BY DEFAULT IN A BUILD");
        }

        mbShowPlayer = true;
        mbShowSegment = true;

        mbShowInjections = true;

        mbShowNodeworker = false;

        mbShowEntities = true;
        mbShowGraphics = true;

        mbShowDisk = false;

        mbShowWorkshop = false;
    }

	
	// Use this for initialization
	void Start () {
	
        instance = this;

        // Runs after instance is assigned.
        DiskArchiver.LoadDebugSettings();
	}
	
	// Update is called once per frame
	void Update () {
        mnUpdates++;

        // Runs only on the server, in the Playing state, after the game has started, and only
        // every 240th frame, so the Save Queue row can be up to 240 frames out of date.
        if (mnUpdates % 240 == 0 && WorldScript.mbIsServer && GameState.State == GameStateEnum.Playing && GameState.GameStarted) {
            mnNodesQueuedForSave = DiskThread.CountSegmentsToBeSaved();
        }

        if ( mbEnteringURL ) {
            UpdateEdit();
        }
	}

    /// <summary>
    /// Handles all characters typed this frame in order. Example: buffer "abc" with input "\bd"
    /// becomes "ab" and then "abd". An Enter ends editing, and the break drops any characters after
    /// it in the same frame.
    /// </summary>
    void UpdateEdit()
    {
        string frame_edited_string = Input.inputString;
        if (!string.IsNullOrEmpty(frame_edited_string))
        {
            foreach (char c in frame_edited_string)
            {
                if (c == RETURN || c == ENTER)
                {
                    StopEdit();
                    break;
                }
                else if (c == BACKSPACE)
                {
                    // Backspace on an empty buffer is ignored, so the Substring call never gets a
                    // negative length.
                    if (mURLstring.Length > 0)
                    {
                        mURLstring = mURLstring.Substring(0, mURLstring.Length - 1);
                    }
                }
                else
                {
                    // Only ordinary characters use up the first-key flag; Enter and Backspace are
                    // handled before this and leave it set.
                    if (mbCatchFirstKey) {
                        mbCatchFirstKey = false;
                    }
                    else {
                        mURLstring += c;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Seeds the buffer with the current DEBUG_WORLD_DIR so editing starts from the stored value.
    /// Because it is static, it can be called without the instance, and the instance's Update does
    /// the rest.
    /// </summary>
    public static void StartEdit()
    {
        mURLstring = DiskArchiver.DEBUG_WORLD_DIR;
        mbEnteringURL = true;
        mbCatchFirstKey = true;
    }

    /// <summary>
    /// Commits the buffer as entered, with no further checks.
    /// </summary>
    void StopEdit()
    {
        mbEnteringURL = false;
        DiskArchiver.DEBUG_WORLD_DIR = mURLstring;
    }

    /// <summary>
    /// The early returns come before GUI.matrix is replaced, so they need no restore. Every exit
    /// after the matrix swap must put svMat back, as both later exits do.
    /// </summary>
    void OnGUI()
	{

        if (!UIManager.HudShown)
        {
            return;
        }

        if (WorldScript.instance == null)
            return;

        // The console is drawn on every GUI pass before the IsOpen check; while it is open,
        // nothing else on the HUD is drawn.
        Console.Instance.ManualOnGUI();

        if (Console.IsOpen)
            return;

		// Example: at 1280x720 both factors are 0.667, so Rect(704, 1000, 512, 64) lands at (469,
		// 667). A box at x 704 with width 512 is centred on 960, the middle of the reference
		// width.
		scale.x = Screen.width/originalWidth;
		scale.y = Screen.height/originalHeight;
		scale.z = 1;
		var svMat = GUI.matrix; // save current matrix
		// substitute matrix - only scale is altered from standard
		GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scale);


        // The fade only starts once a local player exists; until then it is held at full opacity.
        if (WorldScript.instance.localPlayerInstance == null)
        {
            mrLogoFade = 1f;
        }
        else
        {
		    mrLogoFade -= Time.deltaTime * 0.25f;
        }


        if (mrLogoFade > 0f)
        {
		    GUI.color = new Color(1f, 1f, 1f, mrLogoFade);


            // Title text is skipped when arriving from the front end, but the memory warning below
            // is still drawn during the fade.
            if (!PersistentSettings.CameFromFrontEnd)
            {
                GUI.Box(new Rect(704, 1000, 512, 64), "Version " + Version, mStyle);

                if (WorldScript.mbIsServer)
                {
                    GUI.Box(new Rect(704, 128, 512, 64), "F1-F10 to select your World", mStyle);
                    GUI.Box(new Rect(704, 192, 512, 64), "Current world: "+DiskArchiver.DEBUG_WORLD_DIR, mStyle);

                    GUI.Box(new Rect(704, 872, 512, 64), "Press C to switch to Client", mStyle);
                    GUI.Box(new Rect(704, 936, 512, 64), "Press T to start", mStyle);
                }
                else
                {
                    // CLIENT MODE is drawn in opaque red, then the fading white is restored for
                    // the rows below it.
                    GUI.color = Color.red;
                    GUI.Box(new Rect(704, 448, 512, 64), "CLIENT MODE", mStyle);
                    GUI.color = new Color(1f, 1f, 1f, mrLogoFade);


                    GUI.Box(new Rect(704, 512, 512, 64), NetworkManager.ConnectionStatusMessage, mStyle);
                    GUI.Box(new Rect(704, 576, 512, 64), NetworkManager.ConnectionInfoMessage, mStyle);

                    // While editing, the live buffer is shown in place of the stored host, with a
                    // blinking cursor.
                    if (mbEnteringURL)
                    {
                        string final = mURLstring;

                        // A full-fat sine wave would be wasteful here :)
                        float t = Time.time;
                        // t2 is the fractional part of the time in seconds, so the cursor shows
                        // during the first half of each second: at t=12.3 it is appended, and at
                        // t=12.7 it is not.
                        float t2 = t - Mathf.Floor(t);
                        if (t2 < 0.5f)
                        {
                            final += "|";
                        }

                        GUI.Box(new Rect(704, 192, 512, 64), "Target host: " + final, mStyle);

                    }
                    else
                    {

                            GUI.Box(new Rect(704, 192, 512, 64), "Target host: " + DiskArchiver.DEBUG_WORLD_DIR, mStyle);


                            // The key hints appear only while no client thread exists.
                            if (NetworkManager.instance.mClientThread == null)
                            {
                                GUI.Box(new Rect(704, 128, 512, 64), "F1-F10 to select preset IP", mStyle);
                         
                                GUI.Box(new Rect(704, 808, 512, 64), "Press U to enter url", mStyle);
                                GUI.Box(new Rect(704, 872, 512, 64), "Press S to switch to Server", mStyle);
                                GUI.Box(new Rect(704, 936, 512, 64), "Press T to connect", mStyle);
                            }
                    }
                }
            }


            // Shown when the quality level is 5 or higher and system memory is under 3300 MB.
            if (QualitySettings.GetQualityLevel() >= 5 && SystemInfo.systemMemorySize < 3300)
            {
                // Makes the warning step down and jump back: mnUpdates % 60 is 0–59, divided by 10
                // gives 0–5, times 8 gives 0–40 pixels, moving every 10 frames. Example: mnUpdates
                // 137 gives 17, then 1, then 8, so the box sits at y 264.
                int greg = mnUpdates % 60;

                greg /= 10;
                greg *= 8;

                GUI.color = Color.red;
                GUI.Box(new Rect(704, 256+greg, 512, 64), "WARNING HIGH DETAIL AND SHIT PC", mStyle);
            }

            // Resets the colour so the fading alpha or the red does not tint anything drawn later.
            GUI.color = Color.white;


        }

        // With no local player, only the title panel is drawn; the matrix must be restored before
        // this return.
        if (WorldScript.instance.localPlayerInstance == null) {
            GUI.matrix = svMat; // restore matrix
            return;
        }

        GUI.color = new Color(1f, 1f, 1f, 1f - mrLogoFade);

        GUI.color = Color.white;


        if (UIManager.HudShown)
        {
            if (mbShowDebug)
            {
                // DebugGUI relies on the local player instance being non-null, which the return
                // above guarantees.
                DebugGUI(svMat);
            }

            if (WorldScript.instance.localPlayerInstance != null)
            {
                WorldScript.instance.localPlayerInstance.mStats.ManualGUI();
            }

            CopyPasteManager.instance.ManualGUI(304f);

            CreativeManager.instance.ManualGUI(256f);
        }
        
        GUI.matrix = svMat; // restore matrix
	}

	/// <summary>
	/// Stacks 320x48 boxes down a left column starting at (16, 16), adding 48 to rect.y per row.
	/// Sections are drawn in a fixed order, each gated by its flag, so hiding one moves every later
	/// row up. The injections section starts a second column.
	/// </summary>
	void DebugGUI(Matrix4x4 svMat)
	{
        // Returns early when WorldScript.mLocalPlayer is null. That guarantees mLocalPlayer is
        // non-null for the workshop section below, which reads it with no check of its own.
        if (WorldScript.mLocalPlayer == null)
            return;

        // Placeholder text shown when no local player instance exists; the light-level string
        // keeps its placeholder.
        string faceSelect = "None";


        string illuminationString = "-";
        string xString = "-";
        string yString = "-";
        string zString = "-";
        string xoString = "-";
        string yoString = "-";
        string zoString = "-";
        string activeProbeString = "false";
        Segment pickSegment = null;

        if (WorldScript.instance.localPlayerInstance != null)
        {
            pickSegment = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment;


            if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFaceSegment != null)
            {
                ushort faceDir = (ushort)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFaceDir;

                faceSelect = CubeHelper.GetDirectionName(faceDir);
            }

            // Coordinates are shown relative to WorldScript.mDefaultOffset, so a player at
            // mDefaultOffset + 5 on X shows "5".
            xString = (WorldScript.mLocalPlayer.mnWorldX - WorldScript.mDefaultOffset).ToString();
            yString = (WorldScript.mLocalPlayer.mnWorldY - WorldScript.mDefaultOffset).ToString();
            zString = (WorldScript.mLocalPlayer.mnWorldZ - WorldScript.mDefaultOffset).ToString();
            xoString = WorldScript.mLocalPlayer.mBlockOffset.x.ToString();
            yoString = WorldScript.mLocalPlayer.mBlockOffset.y.ToString();
            zoString = WorldScript.mLocalPlayer.mBlockOffset.z.ToString();
        }


        Rect rect = new Rect(16, 16, 320, 48);

        GUI.Box(rect, "FPS:" + BalanceShadowForFPS.FPS.ToString("F0"), mStyle);
        rect.y += 48;


        // The power row appears only in survival mode, which moves every later row down by one in
        // that mode.
        if (WorldScript.meGameMode == eGameMode.eSurvival) {
            GUI.Box(rect, "Power/Tick:" + GameManager.mrPowerLastTick.ToString("F0"), mStyle);
            rect.y += 48;
        }

        GUI.Box(rect, "Save Queue:" + mnNodesQueuedForSave.ToString(), mStyle);
        rect.y += 48;

        GUI.Box(rect, "Loaded:" + mnSegmentsLoaded.ToString(), mStyle);
        rect.y += 48;

        GUI.Box(rect, "Genned:" + mnSegmentsGenerated.ToString(), mStyle);
        rect.y += 48;

        if(mrMaxUpdateTime > 1.0) {
            GUI.Box(rect, "World Update:" + mrMaxUpdateTime.ToString("F0"), mStyle);
            rect.y += 48;
        }


        // Watchdog timers for each worker thread, shown with one decimal.
        if (mbShowThreads)
        {
            GUI.Box(rect, "--Threads--", mStyle);
            rect.y += 48;

		    GUI.Box(rect, "LFThread: " + LowFrequencyThread.WatchDogTimer.ToString("F1"), mStyle);
		    rect.y += 48;

		    GUI.Box(rect, "DiskThread: " + DiskThread.WatchDogTimer.ToString("F1"), mStyle);
		    rect.y += 48;

		    GUI.Box(rect, "PerlinGenThread: " + TerrainGenThread.WatchDogTimer.ToString("F1"), mStyle);
		    rect.y += 48;

            GUI.Box(rect, "SegmentManagerThread: " + SegmentManagerThread.WatchDogTimer.ToString("F1"), mStyle);
            rect.y += 48;

            GUI.Box(rect, "NodeWorkerThread: " + NodeWorkerThread.WatchDogTimer.ToString("F1"), mStyle);
            rect.y += 48;

            GUI.Box(rect, "MeshRendererThread: " + SegmentMeshRenderer.WatchDogTimer.ToString("F1"), mStyle);
            rect.y += 48;
        }


        if (mbShowPlayer)
        {
            GUI.Box(rect, "--Player--", mStyle);
            rect.y += 48;


		    GUI.Box(rect, "Face Select:" + faceSelect, mStyle);
		    rect.y += 48;


		    GUI.Box(rect, "X:" + xString + ".Y:" + yString + ".Z:" + zString, mStyle);
		    rect.y += 48;
		    GUI.Box(rect, "XO:" + xoString, mStyle);
		    rect.y += 48;
		    GUI.Box(rect, "YO:" + yoString, mStyle);
		    rect.y += 48;
		    GUI.Box(rect, "ZO:" + zoString, mStyle);
		    rect.y += 48;

		    GUI.Box(rect, "Light Level:" + illuminationString, mStyle);
		    rect.y += 48;

            GUI.Box(rect, "Pick:" + mPickString, mStyle);
		    rect.y += 48;
            GUI.Box(rect, "Build:" + mBuildString, mStyle);
		    rect.y += 48;
            // Reached only when the local player instance is non-null, because OnGUI returns
            // before calling DebugGUI otherwise.
            GUI.Box(rect, "Collider:"+WorldScript.instance.localPlayerInstance.mnRiddenColliderIndex.ToString(), mStyle);
            rect.y += 48;
        }


        if (mbShowSegment)
        {
            GUI.Box(rect, "--Segment--", mStyle);
            rect.y += 48;

            // The copy keeps the same row, so the coloured progress bar is drawn over the text box
            // that follows.
            Rect rect2 = rect;
		    // Example: 450 ready of 500 gives 90%, so the bar is 288 pixels wide and coloured
		    // (0.1, 0.9, 0). Any value above 99.5 snaps to 100, so a nearly finished bake reads
		    // "100.00%".
		    float greg = ((float)mnReadySegments / (float)mnTotalSegments);
		    greg *= 100f;

		    if (greg > 99.5f)
		    {
			    greg = 100;
		    }

            GUI.Box(rect, "Frustrum Bake:"+greg.ToString("F2")+"%", mStyle);

		    float fGreg = (greg/100f);
		    GUI.color = new Color(1f - fGreg, fGreg, 0f);
		    rect2.width *= fGreg;
		    GUI.Box(rect2, string.Empty, mStyle);
            GUI.color = Color.white;

            rect.y += 48;

            // The frustum counts are read from SegmentManagerThread.instance and are shown only on
            // the server.
            if (WorldScript.mbIsServer)
            {
                GUI.Box(rect, "WorldFrustrums: " + SegmentManagerThread.instance.mWorldFrustrums.Count, mStyle);
                rect.y += 48;

                GUI.Box(rect, "MachineFrustrums: " + SegmentManagerThread.instance.mMachineFrustrums.Count, mStyle);
                rect.y += 48;
            }

            // Flags for the segment currently under the block picker; the section is skipped when
            // nothing is picked.
            if (pickSegment != null)
            {

			    GUI.Box(rect, "TS.mbProcessing: " + pickSegment.IsProcessing(), mStyle);
			    rect.y += 48;

			    GUI.Box(rect, "TS.mbGraphicsDirty: " + pickSegment.mbGraphicsDirty, mStyle);
			    rect.y += 48;

			    // The "as" cast skips this row when the master frustum is not a WorldFrustrum; the
			    // row shows mbRequiresSaving.
			    WorldFrustrum fs = pickSegment.mMasterFrustrum as WorldFrustrum;
			    if (fs != null)
			    {
				    GUI.Box(rect, "FS.mbChanged: " + fs.mbRequiresSaving, mStyle);
				    rect.y += 48;
			    }

			    GUI.Box(rect, "TS.mbDirty: " + pickSegment.mbDirty, mStyle);
			    rect.y += 48;

			    GUI.Box(rect, "TS.mbHasGameObject: " + pickSegment.mbHasGameObject, mStyle);
			    rect.y += 48;

			    GUI.Box(rect, "TS.mbWasLoaded: " + pickSegment.mbWasLoaded, mStyle);
			    rect.y += 48;

			    GUI.Box(rect, "TS.mnSaves: " + pickSegment.mnSaves, mStyle);
			    rect.y += 48;

                GUI.Box(rect, "TS.mbLightingDirty: " + pickSegment.mbLightingDirty, mStyle);
                rect.y += 48;

                GUI.Box(rect, "TS.mbHasFaces: " + pickSegment.mbHasFaces, mStyle);
                rect.y += 48;

                GUI.Box(rect, "TS.NeedsLFUpdate: " + pickSegment.mbNeedsLowFrequencyUpdate, mStyle);
                rect.y += 48;

                GUI.Box(rect, "TS.NeedsUnityUpdate: " + pickSegment.mbNeedsUnityUpdate, mStyle);
                rect.y += 48;
            }

            GUI.Box(rect, "Solid:" + mnSolidSegments, mStyle);
            rect.y += 48;

		    // Solid segments as a fraction of all segments generated or loaded. Example: 300 solid
		    // out of 1000 generated and 200 loaded gives "0.25".
		    float fOne = mnSegmentsGenerated+mnSegmentsLoaded;
		    float fTwo = mnSolidSegments;

		    float fThree = fTwo / fOne;

            GUI.Box(rect, "Ratio:" + fThree.ToString("F2"), mStyle);
            rect.y += 48;
        }


        if(mbShowEntities) {
            GUI.Box(rect, "--Entities--", mStyle);
            rect.y += 48;

            GUI.Box(rect, "Live Entities:" + mnLiveEntities.ToString(), mStyle);
            rect.y += 48;

            GUI.Box(rect, "Segments with Entities:" + mnSegmentsWithEntities.ToString(), mStyle);
            rect.y += 48;
        }

        

        if (mbShowGraphics)
        {
            GUI.Box(rect, "--Graphics--", mStyle);
            rect.y += 48;

            GUI.Box(rect, "Graphics Queue:" + mnSegmentGraphicsQueue.ToString(), mStyle);
            rect.y += 48;

            GUI.Box(rect, "Instantiated:" + mnNodesInstantiated.ToString(), mStyle);
            rect.y += 48;
        }

        if (mbShowDisk)
        {
            GUI.Box(rect, "--Disk--", mStyle);
            rect.y += 48;

            GUI.Box(rect, "Cache: " + PersistentSettings.cacheUsage.ToString(), mStyle);
            rect.y += 48;

            GUI.Box(rect, "Loaded:" + mnSegmentsLoaded.ToString(), mStyle);
            rect.y += 48;

            // Integer division to kilobytes, rounding down.
            long fSave = (mnBytesSaved / 1024);

            GUI.Box(rect, "Saved:" + mnSegmentsSaved.ToString()+ " totalling "+ fSave +"k", mStyle);
            rect.y += 48;

            GUI.Box(rect, "Work remaining: " + mnCompressWorkRemaining, mStyle);
            rect.y += 48;

            GUI.Box(rect, "Total "+mnArchiveCompressedCount+". Compression took: " + mnLastCompressTime + " ms", mStyle);
            rect.y += 48;

            GUI.Box(rect, "Time since Compression:" + DiskThread.mnUpdateSinceCompression, mStyle);
            rect.y += 48;

            GUI.Box(rect, "Cleaned:" + mnNodesCleaned.ToString(), mStyle);
            rect.y += 48;

            GUI.Box(rect, "Shifts:" + mnWorldShifts.ToString(), mStyle);
            rect.y += 48;

            GUI.Box(rect, "Corrupted: " + mnSegmentsCorrupted, mStyle);
            rect.y += 48;
        }

        if(mbShowNodeworker) {
            GUI.Box(rect, "--NodeWorker--", mStyle);
            rect.y += 48;

            GUI.Box(rect, "Disk Entities Loaded:" + mnDiskEntitiesLoaded.ToString(), mStyle);
            rect.y += 48;

            GUI.Box(rect, "Processed:" + mnNodesProcessed.ToString(), mStyle);
            rect.y += 48;

            GUI.Box(rect, "Lit:" + mnNodesLit.ToString(), mStyle);
            rect.y += 48;

            GUI.Box(rect, "Success Lit:" + mnNodesLitSuccess.ToString(), mStyle);
            rect.y += 48;


            GUI.Box(rect, "Duplicates:" + mnDuplicatesProcessed.ToString(), mStyle);
            rect.y += 48;
        }

        // Starts a second column one box-width to the right (x 336) at y 0, not 16, so it ignores
        // how far the left column got.
        if (mbShowInjections)
        {
            rect.x += rect.width;
            rect.y = 0;


            

            GUI.Box(rect, "--Injections--", mStyle);
            rect.y += 48;
            GUI.Box(rect, "LFGP Load:" + LowFrequencyLoad.ToString("P2"), mStyle);

            // A load bar over the row: red rises and green falls with load, and the width scales
            // with it. Example: 0.3 gives colour (0.3, 0.7, 0) and width 96.
            Rect load = rect;
            float gr = LowFrequencyLoad;
            GUI.color = new Color(gr, 1.0f - gr, 0f);
            load.width *= gr;
            GUI.Box(load, string.Empty, mStyle);
            GUI.color = Color.white;
            rect.y += 48;


            GUI.Box(rect, "Mob Load:" + MobUpdateLoad.ToString("P3"), mStyle);

            load = rect;
            gr = MobUpdateLoad;
            GUI.color = new Color(gr, 1.0f - gr, 0f);
            load.width *= gr;
            GUI.Box(load, string.Empty, mStyle);
            GUI.color = Color.white;
            rect.y += 48;


            GUI.Box(rect, "Raycast Load:" + RaycastManager.AverageRayCastTime.ToString("F2")+"ms ("+RaycastManager.RollingPeak+")", mStyle);
            rect.y += 48;


            // Hardware rows: processor count and type, graphics device and whether it renders
            // multithreaded, then system and graphics memory in megabytes.
            GUI.Box(rect, ""+SystemInfo.processorCount + "x" + SystemInfo.processorType, mStyle);
            rect.y += 48;

            GUI.Box(rect, "" + SystemInfo.graphicsDeviceName + "x"+ SystemInfo.graphicsMultiThreaded, mStyle);
            rect.y += 48;

            GUI.Box(rect, "" + SystemInfo.systemMemorySize + "/" + SystemInfo.graphicsMemorySize, mStyle);
            rect.y += 48;


            string hackStart = string.Empty;

		    hackStart = "Fluid " + FluidSegmentsActive + "/" + FluidSegments + " " + SegmentUpdater.LastFluidMS.ToString("F2") + "/"+SegmentUpdater.PeakFluidMS.ToString("F2");
		    GUI.Box(rect, hackStart, mStyle);
            rect.y += 48;


            hackStart = "Items " + SegmentUpdater.mnTotalItemsUpdated + " " + SegmentUpdater.LastItemMS.ToString("F2") + "/" + SegmentUpdater.PeakItemMS.ToString("F2");
            GUI.Box(rect, hackStart, mStyle);
            rect.y += 48;


            // This reads mnPreviousMachineMS before the loop below rebuilds it, so it shows the
            // total from the previous pass, and it stays frozen while LeftShift is held.
            hackStart = "Total Machines " + SegmentUpdater.TotalUpdatedEntities_Readback + " in " + mnPreviousMachineMS.ToString("F2")+"ms";
            GUI.Box(rect, hackStart, mStyle);
            rect.y += 48;






            // While LeftShift is held, indexes 0–99 are read as eSegmentEntity values and
            // Unity-side timings are shown. Types over 0.15 ms get a current-time row; otherwise a
            // peak over 1 ms is shown and reduced by 2.5% on each GUI pass. A peak of 4 drops
            // below 1 after about 55 passes.
            if (Input.GetKey(KeyCode.LeftShift))
            {

                for (int i = 0; i < 100; i++)
                {

                    if (SegmentUpdater.UnityMS[i] > 0.15f)
                    {
                        string lTimingLine = SegmentUpdater.NumEntities_Readback[i] + "x" + ((eSegmentEntity)i).ToString() + " " + SegmentUpdater.UnityMS[i] + "Unity ms";
                        GUI.Box(rect, lTimingLine, mStyle);
                        rect.y += 48;
                    }
                    else if (SegmentUpdater.UnityPeakMS[i] > 1f)
                    {
                        string lTimingLine = SegmentUpdater.NumEntities_Readback[i] + "x" + ((eSegmentEntity)i).ToString() + " " + SegmentUpdater.UnityPeakMS[i] + "Unity pk";
                        SegmentUpdater.UnityPeakMS[i] *= 0.975f;

                        GUI.Box(rect, lTimingLine, mStyle);
                        rect.y += 48;
                    }
                    else
                    {

                    }

                    
                }
            }
            else
            {
                // Reset so the loop below can rebuild the total from scratch on each pass.
                mnPreviousMachineMS = 0;

                for (int i = 0; i < 100; i++)
                {
                    if (SegmentUpdater.EntityMS == null)
                        continue;

                    if (Input.GetKeyDown(KeyCode.F5) && SegmentUpdater.NumEntities_Readback[i] > 0) {
                        string total = i + ":" + SegmentUpdater.NumEntities_Readback[i] + "x" + ((eSegmentEntity)i).ToString() + " " + SegmentUpdater.EntityMS[i] + "ms";
                        Debug.Log(total);
                    }

                    mnPreviousMachineMS += SegmentUpdater.EntityMS[i];

                    if (SegmentUpdater.NumEntities_Readback == null)
                        break;

                    // A single type can produce up to three rows: one for a peak above 5 ms, one
                    // for a current time above 1.05 ms, and one for more than 1500 instances.
                    if (SegmentUpdater.EntityPeakMS[i] > 5.0f)
                    {
                        string uPK = SegmentUpdater.NumEntities_Readback[i] + "x" + ((eSegmentEntity)i).ToString() + " " + SegmentUpdater.EntityPeakMS[i] + "pk";

                        GUI.Box(rect, uPK, mStyle);
                        rect.y += 48;
                    }

                    if (SegmentUpdater.EntityMS[i] > 1.05f)
                    {
                        string uPK = SegmentUpdater.NumEntities_Readback[i] + "x" + ((eSegmentEntity)i).ToString() + " " + SegmentUpdater.EntityMS[i] + "ms";

                        GUI.Box(rect, uPK, mStyle);
                        rect.y += 48;
                    }

                    if (SegmentUpdater.NumEntities_Readback[i] > 1500)
                    {
                        string uPK = SegmentUpdater.NumEntities_Readback[i] + "x" + ((eSegmentEntity)i).ToString() + " " + SegmentUpdater.EntityMS[i] + "ms";

                        GUI.Box(rect, uPK, mStyle);
                        rect.y += 48;
                    }
                }

                // After the sum is complete, F5 also logs the full per-type dump through
                // DumpOutMachineState.
                if ( Input.GetKeyDown(KeyCode.F5) ) {
                    DumpOutMachineState();
                }
            }

        }

        if (mbShowWorkshop)
        {
            GUI.Box(rect, "--Workshop--", mStyle);
            rect.y += 48;


            // The WorldScript.mLocalPlayer null check at the top of DebugGUI covers this read; the
            // rows after "In Workshop" are drawn only when the player is in a workshop.
            Workshop workShop = WorldScript.mLocalPlayer.mWorkshop;

            activeProbeString = (workShop != null).ToString();

            GUI.Box(rect, "In Workshop: " + activeProbeString, mStyle);
            rect.y += 48;

            if (workShop != null)
            {

                GUI.Box(rect, "name: " + workShop.mName, mStyle);
                rect.y += 48;

                GUI.Box(rect, "filename: " + workShop.mDesignFileName, mStyle);
                rect.y += 48;

                GUI.Box(rect, "behaviours: " + workShop.mBehaviours.Count, mStyle);
                rect.y += 48;

                GUI.Box(rect, "dim: " + workShop.mnDim, mStyle);
                rect.y += 48;

                GUI.Box(rect, "slot: " + workShop.mSlotID, mStyle);
                rect.y += 48;

                GUI.Box(rect, "NB: " + workShop.mnNonBuildableSlot, mStyle);
                rect.y += 48;
                
            }
        }
	}

    /// <summary>
    /// Logs the machine total just rebuilt in DebugGUI, then one line for each of the 100
    /// entity-type indexes that has at least one instance, in the form "index:countxType time ms".
    /// </summary>
    void DumpOutMachineState()
    {
        Debug.Log("Machine state for tick with "+mnPreviousMachineMS+" ms!");

        for (int i = 0; i < 100; i++)
        {
                if (SegmentUpdater.NumEntities_Readback[i] > 0) {
                    string total = i + ":" + SegmentUpdater.NumEntities_Readback[i] + "x" + ((eSegmentEntity)i).ToString() + " " + SegmentUpdater.EntityMS[i] + "ms";
                    Debug.Log(total);
                }
        }

    }

	/// <summary>
	/// Centres a square on the reference screen centre (960, 540). At size 8 it draws at (956, 536,
	/// 8, 8); while Fire1 is held, it draws red at size 16 at (952, 532). It uses reference
	/// coordinates, so it relies on the scaled GUI.matrix being in place.
	/// </summary>
	void DrawCrossHair()
	{
		float greg = originalWidth/2f;
		float gri = originalHeight/2f;

		float we = CrossHairSize;

		if (Input.GetButton("Fire1"))
		{
			we *= 2f;

			GUI.color = Color.red;
		}


		GUI.DrawTexture(new Rect(greg- (we / 2f), gri- (we / 2f), we, we), CrossHairTex);
		GUI.color = Color.white;
	}


    /// <summary>
    /// Returns true when the command is recognised. Empty or null toggles the whole overlay and
    /// prints usage; "on" and "off" must match whole words, ignoring case; "hide" turns the overlay
    /// on with every category off. Anything else is tried as a prefix of each category name in
    /// order, and the first match wins.
    /// </summary>
    public static bool ConsoleToggle(string command)
    {
        if (string.IsNullOrEmpty(command))
        {
            mbShowDebug = !mbShowDebug;

            if (mbShowDebug)
            {
                Console.LogTargetFunction("Showing debug UI. usage (shorthand allowed):", ConsoleMessageType.Log);
                Console.LogTargetFunction("off (turns off UI) hide (hides all categories) <category> shows/hides category", ConsoleMessageType.Log);
                Console.LogTargetFunction("categories: player, world, injection", ConsoleMessageType.Log);
                Console.LogTargetFunction("nodeworker, entities, graphics, disk, workshop, threads", ConsoleMessageType.Log);
            }
            else
            {
                Console.LogTargetFunction("Debug UI hidden", ConsoleMessageType.Log);
            }
            return true;
        }
        else if (command.Equals("on", System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowDebug = true;
            return true;
        }
        else if (command.Equals("off", System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowDebug = false;
            return true;
        }
        else if (command.Equals("hide", System.StringComparison.CurrentCultureIgnoreCase))
        {
            // The overlay is left on with every category cleared, so only the top rows (FPS, save
            // queue and similar) remain.
            mbShowDebug = true;
            mbShowPlayer = false;
            mbShowSegment = false;
            mbShowInjections = false;
            mbShowNodeworker = false;
            mbShowEntities = false;
            mbShowGraphics = false;
            mbShowDisk = false;
            mbShowThreads = false;
            mbShowWorkshop = false;
            return true;
        }
        else if ("player".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowPlayer = !mbShowPlayer;
            return true;
        }
        else if ("world".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowSegment = !mbShowSegment;
            return true;
        }
        else if ("injections".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowInjections = !mbShowInjections;
            return true;
        }
        else if ("nodeworker".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowNodeworker = !mbShowNodeworker;
            return true;
        }
        else if ("entities".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase) || "entity".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowEntities = !mbShowEntities;
            return true;
        }
        else if ("graphics".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowGraphics = !mbShowGraphics;
            return true;
        }
        else if ("disk".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowDisk = !mbShowDisk;
            return true;
        }
        else if("workshop".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase))
        {
                mbShowWorkshop = !mbShowWorkshop;
                return true;
        }
        else if("threads".StartsWith(command, System.StringComparison.CurrentCultureIgnoreCase))
        {
            mbShowThreads = !mbShowThreads;
            return true;
        }
        // Input that is not a prefix of any category name, such as "x" or a lone "o", returns
        // false.
        return false;
    }
}
