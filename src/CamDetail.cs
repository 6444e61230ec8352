/*
 * Tunes the camera to the hardware and quality level, plays a short start-up lens effect, and
 * balances segment draw distance against frame rate. Start reads system info once, disables or
 * adjusts post effects for the current quality level and sets the initial fisheye and noise
 * strengths. FixedUpdate decays those effects, eases the main camera's FOV, and after 360 ticks
 * raises or lowers SegmentDrawDistance using the frame rate that Update measures over three-second
 * windows. The static flags and distances are shared with other scripts: BalanceShadowForFPS reads
 * mbDisableShadows and caps shadow distance at SegmentDrawDistance, and DestroyObjectAfterTime
 * reads mbFrameRateLow.
 */
using UnityEngine;
using UnityEngine.VR;

public class CamDetail : MonoBehaviour
{
    /// <summary>
    /// Assigned in Start, so it stays null until the first instance starts, and the most recently
    /// started instance replaces it.
    /// </summary>
    public static CamDetail instance;
    /// <summary>
    /// Every post-effect tweak in Start and FixedUpdate is skipped when this is null; otherwise the
    /// GetComponent calls expect each named effect to be attached to it.
    /// </summary>
    public Camera ControlledCam;	// not a good name now; this is a script to adjust camera properties based on quality and environment
    public float mrFogDensity = 200.0f;	//rendering detail; less performance at higher number.
    UILabel DebugReadout;
    bool mbGreenScreen = false;
    /// <summary>
    /// Filled in when green screen is switched on and written back when it is switched off, so they
    /// only hold meaningful values after the first enable.
    /// </summary>
    CameraClearFlags mePreGreenClearFlags;
    Color mPreGreenBackground;

    public static bool mbDisableSunAndShafts = false;
    /// <summary>
    /// When set, BalanceShadowForFPS forces the shadow distance to 0 on every fixed tick.
    /// </summary>
    public static bool mbDisableShadows = false;

    static public bool mbEnableBloom = true;

    /// <summary>
    /// Toggles debug options from a console line; only the first word is used, and each recognised
    /// word flips its flag rather than setting it.
    /// </summary>
    public void ParseCommand(string parameters)
    {
        // Split() with no arguments splits on whitespace, so repeated spaces produce empty
        // entries; Filter removes them, so a blank line leaves zero entries and prints the usage
        // text.
        string[] commands = parameters.Split();
        commands = ConsoleHelper.Filter(commands);
        if (commands.Length == 0)
        {
            Console.LogTargetFunction("usage: shadow/sun/greenscreen",ConsoleMessageType.Log);
            return;
        }

        // Lowercasing lets "Shadow" or "SHADOW" match the lowercase case labels.
        string cmd = commands[0].ToLower(); // Always use lowercase

        switch (cmd)
        {

            case "shadow":
                mbDisableShadows = !mbDisableShadows;
                Console.LogTargetFunction("Shadows Disabled : " + mbDisableShadows.ToString(), ConsoleMessageType.Log);
                break;

            case "sun":
                mbDisableSunAndShafts = !mbDisableSunAndShafts;
                Console.LogTargetFunction("Sun Disabled : " + mbDisableSunAndShafts.ToString(), ConsoleMessageType.Log);
                break;

            case "bloom":
                    mbEnableBloom = !mbEnableBloom;
                    ControlledCam.GetComponent<BloomAndLensFlares>().enabled = mbEnableBloom;
                Console.LogTargetFunction("Bloom Enabled : " + mbEnableBloom.ToString(), ConsoleMessageType.Log);
                break;

            case "greenscreen":
                mbGreenScreen = !mbGreenScreen;
                if (mbGreenScreen)
                {
                    UniStormWeatherSystem_C.mbDisableClouds = true;
                    UniStormWeatherSystem_C.mbForceNightSkyBox = true;
                    // The current clear flags and background are saved before they are
                    // overwritten; this uses the Camera on this object, not ControlledCam.
                    mePreGreenClearFlags = GetComponent<Camera>().clearFlags;
                    mPreGreenBackground = GetComponent<Camera>().backgroundColor;
                    GetComponent<Camera>().backgroundColor = Color.green;
                    GetComponent<Camera>().clearFlags = CameraClearFlags.SolidColor;
                    Console.LogTargetFunction("Green screen enabled", ConsoleMessageType.Log);
                }
                else
                {
                    UniStormWeatherSystem_C.mbDisableClouds = false;
                    UniStormWeatherSystem_C.mbForceNightSkyBox = false;
                    GetComponent<Camera>().backgroundColor = mPreGreenBackground;
                    GetComponent<Camera>().clearFlags = mePreGreenClearFlags;
                    Console.LogTargetFunction("Green screen disabled", ConsoleMessageType.Log);
                }
                break;
            default:
                Console.LogTargetFunction("unknown command: " + commands[0], ConsoleMessageType.Error);
                break;
        }
    }

    /// <summary>
    /// Seconds spent at or below half the target accumulate here, and are cleared when FPS
    /// recovers.
    /// </summary>
    public float mrFrameRateCriticalTime = 0.0f;

    /// <summary>
    /// Becomes SegmentDrawDistance on every tick after the first 360 while frame-rate auto-balance
    /// is off.
    /// </summary>
    static public float UserDrawDistance = 666;
    /// <summary>
    /// Adjusted by FixedUpdate and also used by BalanceShadowForFPS as an upper bound on shadow
    /// distance.
    /// </summary>
    static public float SegmentDrawDistance = 128;
    /// <summary>
    /// Stays -1 until Start copies the processor count into it.
    /// </summary>
    static public int NumCPUs = -1;
    static public bool AllowMaxDetail = true;   // Should we set everything to maximum quality, where hardware allows.

    static public float TargetFOV = 80.0f;

    /// <summary>
    /// Read by DestroyObjectAfterTime, which shortens object lifetimes while this is true.
    /// </summary>
    static public bool mbFrameRateLow = false;  // are we maxing out CPU/GPU and struggling to hit target frame rate?
    static public bool mbPrepareForScreenshot = false;  // are we in screenshot mode, trying to maximise graphical quality at the expense of performance?
    static public float mrTotalTimeElapsed;

    void Start()
    {

        instance = this;

        int graphicsLevel = SystemInfo.graphicsShaderLevel;
        int fillRate = SystemInfo.graphicsPixelFillrate;
        int VRAM = SystemInfo.graphicsMemorySize;
        int CPUs = SystemInfo.processorCount;

        // Machines reporting two or fewer logical processors get the CompressOnExit cache mode.
        if (CPUs <=2) {
            Debug.LogWarning("Detected Dual-Core CPU setup; setting CompressOnExit!");
            PersistentSettings.cacheUsage = CacheUsageType.CompressOnExit;
        }

        // graphicsMemorySize is in megabytes, so a 1024 MB card counts as below 1025 and loses max
        // detail.
        if (VRAM < 1025) // Unity had problems with this on some 1 Gb machines, so let's set the frame rate low for everyone; seems to stop crashes anyway.
            AllowMaxDetail = false;

        Debug.Log("CPU:"+CPUs);
        Debug.Log("VRam:" + VRAM);
        Debug.Log("ShaderLevel:" + graphicsLevel);
        Debug.Log("FillRate:" + fillRate);
        Debug.Log("RAM:" + SystemInfo.systemMemorySize);

        NumCPUs = CPUs;

		CurrentQualityLevel = QualitySettings.GetQualityLevel ();
        if (ControlledCam != null)
        {
		// Levels 0 to 2 turn off depth of field, antialiasing and tonemapping; levels 4 and 5
		// raise depth-of-field resolution; level 3 keeps the component defaults.
		if (QualitySettings.GetQualityLevel () <= 2) {
			ControlledCam.GetComponent<DepthOfField34> ().enabled = false;
			ControlledCam.GetComponent<AntialiasingAsPostEffect> ().enabled = false;
			ControlledCam.GetComponent<Tonemapping> ().enabled = false;
		}
		if (QualitySettings.GetQualityLevel () == 4) {
			ControlledCam.GetComponent<DepthOfField34> ().resolution = DofResolution.Medium;
		}
		if (QualitySettings.GetQualityLevel () == 5) {
			ControlledCam.GetComponent<DepthOfField34> ().resolution = DofResolution.High;
            Debug.Log("Setting everything to maximum quality!");
            
            // In Creative mode Update overwrites fog density every frame, so this value only
            // persists in other modes.
            RenderSettings.fogDensity = 0.005f;
		}


        // Starting strengths for the intro effect; FixedUpdate shrinks the fisheye from these
        // values and then disables it.
        ControlledCam.GetComponent<NoiseEffect>().grainIntensityMax = 5.0f;
        ControlledCam.GetComponent<NoiseEffect>().grainIntensityMin = 5.0f;
        ControlledCam.GetComponent<Fisheye>().strengthX = 2.0f;
        ControlledCam.GetComponent<Fisheye>().strengthY = 2.0f;

        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            ControlledCam.GetComponent<DepthOfField34>().enabled = false;
        }
        }

        GameObject FPSReadout = GameObject.Find("Debug FPS Readout");
        if (FPSReadout != null)
        {
            FPSReadout.SetActive(false);   // debug readout for performance stuff.
        }

        // Setting 180 makes the next FixedUpdate start the noise burst at intensity 95. Because
        // the field is public and static, setting it back to 180 replays the burst.
        mnNoiseTime = 180;

		// Turns off threaded visibility on the same two-or-fewer processor count that set the
		// cache mode above.
		if (NumCPUs <= 2 )
        {
            PersistentSettings.ManyThreadedComputer = false;
            Debug.LogError("Only 2 Logical/Physical CPUs detected. Your PC does not meet the minimum requirements for FortressCraft, and you may experience a number of visual or performance issues. Threaded visibility has been disabled");
        }
    }

    UILabel mFPSReadout;

    public static int CurrentQualityLevel;
    /// <summary>
    /// Holds the LOD bias from before steady cam so DeactivateSteadyCam can restore it.
    /// </summary>
    public static float mrLODBias;
    int mnUpdates = 0;
    public static int mnNoiseTime;

    void FixedUpdate()
    {
        // Refreshes the debug text every 15 fixed ticks, and only while a label is assigned.
        if (mFPSReadout != null && mnUpdates % 15 == 0)
        {
            string strText = "FPS:" + BalanceShadowForFPS.FPS.ToString("F2");
            strText += ("\nShad:" + QualitySettings.shadowDistance.ToString("F2"));
            strText += ("\nMn/Mx:" + BalanceShadowForFPS.MinShadowDistance.ToString("F0") + "/" + BalanceShadowForFPS.MaxShadowDistance.ToString("F0"));
            strText += ("\nLOD:" + QualitySettings.lodBias.ToString("F2"));
            strText += ("\nDD:" + SegmentDrawDistance.ToString("F0"));
            strText += ("\nVSync:" + QualitySettings.vSyncCount.ToString());
            mFPSReadout.text = strText;
        }

        mnUpdates++;
        if (ControlledCam != null)
        {
            // Each tick multiplies the fisheye by 0.96 for 179 ticks, so 2.0 × 0.96^179 ≈ 0.0013;
            // on tick 180 the effect is disabled.
            if (mnUpdates < 180)
            {
                ControlledCam.GetComponent<Fisheye>().strengthX *= 0.96f;
                ControlledCam.GetComponent<Fisheye>().strengthY *= 0.96f;
            }
            if (mnUpdates == 180)
            {
                ControlledCam.GetComponent<Fisheye>().enabled = false;
            }
            if (mnNoiseTime > 0)
            {
                // At 180 the grain jumps to 95, then falls 4% per tick: 95 × 0.96^178 ≈ 0.07 just
                // before the count reaches 0 and the effect is switched off.
                if (mnNoiseTime == 180)
                {
                    ControlledCam.GetComponent<NoiseEffect>().grainIntensityMax = 95.0f;
                    ControlledCam.GetComponent<NoiseEffect>().grainIntensityMin = 95.0f;
                    ControlledCam.GetComponent<NoiseEffect>().enabled = true;
                }
                else
                {
                    ControlledCam.GetComponent<NoiseEffect>().grainIntensityMax *= 0.96f;
                    ControlledCam.GetComponent<NoiseEffect>().grainIntensityMin *= 0.96f;
                }
                mnNoiseTime--;
                if (mnNoiseTime <= 0)
                {
                    ControlledCam.GetComponent<NoiseEffect>().enabled = false;
                }
            }
            // Eases the FOV by a fraction deltaTime × 15 of the remaining gap. With a 0.02 s step
            // that is 30%, so zooming from 80 to 20 moves 18 degrees on the first tick. This is
            // skipped when a VR device is present.
            if (VRDevice.isPresent == false)
            {
                if (Camera.main != null)
                {
                    float fovDiff = TargetFOV - Camera.main.fieldOfView;
                    Camera.main.fieldOfView += (fovDiff * Time.deltaTime * 15.0f);
                }
            }

            // TargetFOV is set after the easing step, so a Zoom press takes effect on the
            // following tick.
            TargetFOV = PersistentSettings.DefaultFOV;
            if (Input.GetButton("Zoom"))
            {
                TargetFOV = 20.0f;
            }
        }

        // The first 360 ticks skip balancing and steady-cam handling, which gives the frame-rate
        // reading time to settle.
        if (mnUpdates < 360) { return; }

        if (PersistentSettings.AutoBalanceFrameRate == true)
        {
            mbFrameRateLow = false;
            // This is CamDetail.FPS, which changes only every three seconds. While it stays at or
            // below half the target, more than one second of accumulated time lowers the target by
            // 1. The target cannot drop below 10.
            if (FPS <= PersistentSettings.TargetFrameRate / 2)
            {
                mrFrameRateCriticalTime += Time.deltaTime;
                if (mrFrameRateCriticalTime > 1.0f)
                {
                    Debug.LogWarning("Warning, target FPS of " + PersistentSettings.TargetFrameRate + " was impossible to reach! (Current " + FPS + ")");
                    mrFrameRateCriticalTime = 0.0f;

                    if (PersistentSettings.TargetFrameRate > 10)
                    {
                        PersistentSettings.TargetFrameRate--;	// reduce and try again
                    }
                }
            }
            else
            {
                mrFrameRateCriticalTime = 0.0f;
            }

            // Above target the distance grows by 0.1 per tick, so at 50 ticks per second it gains
            // 5 units a second.
            if (FPS > PersistentSettings.TargetFrameRate && SegmentDrawDistance < 512)
            {
                SegmentDrawDistance += 0.1f;
            }

            // More than 5 below target shrinks the distance; more than 10 below also flags a low
            // frame rate. The shrink only runs while above 32, but halving can go lower: 40
            // becomes 39.9 and then 19.95.
            if (FPS < PersistentSettings.TargetFrameRate - 5)
            {
                if (FPS < PersistentSettings.TargetFrameRate - 10)
                    mbFrameRateLow = true;
                if (SegmentDrawDistance > 32)
                {
                    SegmentDrawDistance -= 0.1f;
                    if (FPS <= 5)
                        SegmentDrawDistance /= 2;	// fast handle very low FPS values; mostly happens right after joining a game.
                }
            }
            // The 512 cap is skipped in screenshot mode, which lets steady cam's 9999.9 survive
            // from one tick to the next.
            if (mbPrepareForScreenshot == false && SegmentDrawDistance > 512)
            {
                SegmentDrawDistance = 512;	// set a hard limit on this distance.
            }
        }
        else
        {
            // With auto-balance off, the low flag is simply "under 15 FPS" and the distance
            // follows the user's setting.
            if (FPS < 15.0f)
            {
                mbFrameRateLow = true;
            }
            else
            {
                mbFrameRateLow = false;
            }
            SegmentDrawDistance = UserDrawDistance;
        }
		// Steady cam can only be turned on by key when there is no intro manager and the tutorial
		// has reached the state named here. The early returns for text editing, an open console or
		// a pause also skip the steady-cam block below for that tick.
		if(GameManager.instance.mIntroManager == null){
			if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.NowFuckOff &&
		    	Input.GetButtonDown("SteadyCam") && UIManager.AllowInteracting == true && UIManager.SteadyCamActive == false)
				{
					if (UIManager.mbEditingTextField == true || Console.IsOpen == true)
						return;
					else if (UIManager.GamePaused == true)
						return; 
						
					ActivateSteadyCam();
				}
		}

        if (UIManager.SteadyCamActive)
        {
            // Re-applied on every tick while steady cam is active, so it overrides whatever the
            // balancing above produced.
            SegmentDrawDistance = 9999.9f;
            if (WorldScript.meGameMode == eGameMode.eCreative) //really bad idea but allows users to cover entire world from one static spot. NB:: change this some how and you will gut fps like a fish. 
            {
                QualitySettings.shadowDistance = 150;
            }
            mbPrepareForScreenshot = true;
        }
    }

    static public float FPS;
    /// <summary>
    /// Highest three-second average seen since start; it is never reset.
    /// </summary>
    static public float MaxFPS;

    /// <summary>
    /// Does nothing if steady cam is already on. The current LOD bias is saved before it is raised
    /// to 8, so it can be restored exactly later. The weapon is unequipped and mouse smoothing is
    /// set to 25.
    /// </summary>
    public void ActivateSteadyCam()
    {
        if (UIManager.SteadyCamActive == true)
            return;

        WeaponSelectScript.SetNextWeapon(eWeaponType.eNone);
        WorldScript.instance.localPlayerInstance.MouseSmoothing = 25.0f;
        mrLODBias = QualitySettings.lodBias;
        QualitySettings.lodBias = 8.0f;
        UIManager.SteadyCamActive = true;
    }

    /// <summary>
    /// Restores the saved LOD bias and clears screenshot mode so the 512 cap applies again. Mouse
    /// smoothing is set to 2.0, not to its earlier value.
    /// </summary>
    public void DeactivateSteadyCam()
    {
        if (UIManager.SteadyCamActive == false)
            return;
        QualitySettings.lodBias = mrLODBias;
        mbPrepareForScreenshot = false;
        UIManager.SteadyCamActive = false;
        WorldScript.instance.localPlayerInstance.MouseSmoothing = 2.0f;
    }

    void Update()
    {
		if(WorldScript.meGameMode == eGameMode.eCreative){
		    // Creative fog density is 1 / (50 + 50 × level): level 3 gives 200 and a density of
		    // 0.005, and a 64-bit build at level 5 gives 400 and 0.0025.
		    mrFogDensity = 50+(QualitySettings.GetQualityLevel()*50);
            if (WorldScript.Is64Bit && QualitySettings.GetQualityLevel() == 5)
            {
                mrFogDensity = 400.0f;
            }
            RenderSettings.fogDensity = (1 / mrFogDensity);
		}
        UpdateFPS();
    }

    /// <summary>
    /// These counters are separate from BalanceShadowForFPS's own, so the two FPS values can
    /// differ.
    /// </summary>
    float UpdateInterval = 3;
    float TimeLeft;
    float Accum;
    int Frames;

    /// <summary>
    /// Averages each frame's instantaneous rate (timeScale / deltaTime) over a three-second window.
    /// For example, frames of 0.02 s and 0.04 s give 50 and 25, an average of 37.5. TimeLeft starts
    /// at 0, so the very first frame publishes a one-frame reading. Adding the interval, rather
    /// than resetting to it, carries any overshoot into the next window.
    /// </summary>
    void UpdateFPS()
    {
        mrTotalTimeElapsed += Time.deltaTime;
        
        TimeLeft -= Time.deltaTime;
        Accum += Time.timeScale / Time.deltaTime;
        ++Frames;
        if (TimeLeft <= 0.0)
        {
            FPS = Accum / Frames;
            if(FPS > MaxFPS)
            {
                MaxFPS = FPS;
            }

            TimeLeft += UpdateInterval;
            Accum = 0;
            Frames = 0;
        }
    }
}
