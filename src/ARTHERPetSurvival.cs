/*
 * Drives the survival-mode companion robot that follows the local player. Each frame, Update first
 * syncs power with the player's persistent state. It then runs power, attachment, light and
 * readout upkeep before picking a target position and adding velocity to mPosition. Power comes in
 * from sunlight, recharge docks and turrets, and goes out to the player's suit battery and to
 * turret shot power. SetDock or SetTurret starts docking and ReleaseFromDock ends it, which Update
 * also calls when a station vanishes or charging finishes. Spawn has to run first, because Update
 * returns early until it sets the owner script.
 */
using UnityEngine;
using System.Linq;
using System;
using System.Reflection;

public class ARTHERPetSurvival : MonoBehaviour {
    /// <summary>
    /// Awake assigns this, so it holds whichever component woke most recently, and other code
    /// reaches the robot through it.
    /// </summary>
    public static ARTHERPetSurvival instance = null;
    /// <summary>
    /// Fetched from the same object in Start; UpdatePower pushes the smoothed glow into it every
    /// frame.
    /// </summary>
    public ARTHERSkin mSkin = null;
    // Core fnctionality

    public enum eArtherReadout
    {
        /// <summary>
        /// Default mode: UpdateReadout picks status or hint text in this mode, and returns to it
        /// whenever the readout timer expires.
        /// </summary>
        eStatus = 0,
        /// <summary>
        /// Set when the HUD build string changes; it keeps the status branch of UpdateReadout idle
        /// until the timer runs out.
        /// </summary>
        eShowingBlock = 1,
    };

    /// <summary>
    /// eFalling is the damaged state: damage particles emit and block-based physics replace the
    /// follow movement.
    /// </summary>
    public enum eState
    {
        eFlying = 0,
        eFalling = 1,

    };

    public eArtherReadout meReadout = eArtherReadout.eStatus;
    /// <summary>
    /// Reassigned in Update every frame: forced to eFlying while mbMovementModuleFound is true,
    /// otherwise flipped at random.
    /// </summary>
    public eState meState = eState.eFlying;

    /// <summary>
    /// UpdateReadout compares this with mbHadModule, so each change produces one online or offline
    /// message.
    /// </summary>
    public bool mbMovementModuleFound = false;
    /// <summary>
    /// Raises the base solar charge rate from 2 to 16 per second before sun-angle scaling and lets
    /// the solar array unfold; while false the array is scaled to zero.
    /// </summary>
    public bool mbSolarModuleEquipped = false;
    /// <summary>
    /// Set by AttachBattery along with the raised cap; UpdateAttachements mirrors it onto
    /// BatteryObject.
    /// </summary>
    public bool mbBatteryEquipped = false;
    /// <summary>
    /// The three cosmetic flags only take visible effect when one of the two ownership flags
    /// checked in UpdateAttachements is set.
    /// </summary>
    public bool mbHatEquipped = false;
    public bool mbMoustacheEquipped = false;
    public bool mbMonocleEquipped = false;

    /// <summary>
    /// Spawn adds this frustrum's origin to the spawn position to seed the long world coordinates.
    /// </summary>
    public WorldFrustrum mFrustrum = null;

    /// <summary>
    /// Toggled by Tab. True keeps the follow target 2 units ahead and -3 along the player's
    /// horizontal right; false moves it to 8 ahead and -4.
    /// </summary>
    public bool ForceClose = true;

    /// <summary>
    /// Capped at mrMaxPower by solar and dock charging and drained by suit transfers and turret
    /// feeding. Update loads it from the persistent player state once and writes it back every
    /// frame afterwards.
    /// </summary>
    public float mrCurrentPower = 256.0f;
    /// <summary>
    /// Only AttachBattery changes this, raising it to 2048.
    /// </summary>
    public float mrMaxPower = 256.0f;

    private GameObject mOwner = null;
    private LocalPlayerScript mOwnerScript = null;

    /// <summary>
    /// Displacement per frame, not per second: Update adds it to mPosition once per frame without a
    /// deltaTime factor.
    /// </summary>
    private Vector3 mVelocity = Vector3.zero;

    /// <summary>
    /// Position the robot keeps for itself; the last lines of Update copy it into
    /// transform.position.
    /// </summary>
    private Vector3 mPosition = Vector3.zero;
    /// <summary>
    /// Long world coordinates seeded in Spawn; they advance by truncated velocity only while flying
    /// toward a target more than 2 units away.
    /// </summary>
    private long mWorldX = 0;
    private long mWorldY = 0;
    private long mWorldZ = 0;

    public AnimationClip WaveAnim = null;
    public AnimationClip IdleAnim = null;
    public Animation LOD0Anim = null;
    public AudioClip WaveSFX = null;
    public AudioClip OrderSFX = null;

    public AudioSource mAudioSource = null;

    public Light GreenLight = null;
    public Light RedLight = null;
    public Light NavLight = null;

    public Light ElectricLight = null;

    /// <summary>
    /// Player frustrum origin captured in Spawn. The falling code adds it to the floored transform
    /// position to find the block coordinates around the robot.
    /// </summary>
    public long mnOffsetX = 0L;
    public long mnOffsetY = 0L;
    public long mnOffsetZ = 0L;

    /// <summary>
    /// Floating sign text. Its fontSize is reset to 0 on a new readout and grows by 4 per frame up
    /// to 52, so a pop-in takes 13 frames (0, 4, ... 52).
    /// </summary>
    private TextMesh mCurrentBlockSign = null;
	private	ParticleSystem ElectricParticles = null;
	private	ParticleSystem FireParticles = null;
	private	ParticleSystem SmokeParticles = null;

    /// <summary>
    /// Counts seconds spent falling over segments that are missing or not ready; after 30 seconds
    /// Update teleports the robot behind the player.
    /// </summary>
    private float mrNullTimer = 0.0f;

    /// <summary>
    /// Uniform scale of the solar array. UpdatePower keeps it between 0.1 and 1 and animates it at
    /// 1 unit per second.
    /// </summary>
    private float mrSolarScale = 0.1f;
    public GameObject SolarHolder = null;

    public GameObject BatteryObject = null;

    public GameObject MoustacheObject = null;
    public GameObject TopHatObject = null;
    public GameObject MonocleObject = null;

    /// <summary>
    /// Frame countdown. Start sets it to 120, and every frame without a movement module sets it to
    /// 5. When it reaches exactly zero while the module is found, damage particles stop emitting.
    /// </summary>
    private int mnDeleteSmokeTimer = 0;

    public GameObject SeekerPrefab = null;
    public GameObject mCentralPowerHub = null;

    public GameObject EyePos = null;
    private GameObject RechargeEffectPlane = null;

    /// <summary>
    /// Starts at 120 seconds and drops every frame without bound; UpdateReadout only launches
    /// seekers while it is positive.
    /// </summary>
    public float mrSeekerTimer = 0.0f;

    /// <summary>
    /// Static, so every instance and any outside code share one docked flag.
    /// </summary>
    public static bool mbDocked = false;
    /// <summary>
    /// When true, UpdateReadout shows the SuperDig hint once and clears the flag.
    /// </summary>
    public static bool mbRubbleSpawned = false;

    /// <summary>
    /// Block position of the current dock or turret. Update aims at its centre by adding 0.5 on
    /// each axis, plus half a unit along the robot's up.
    /// </summary>
    private Vector3 mDockPos = Vector3.zero;
    private Quaternion mDockRot = new Quaternion();

    private ARTHERRechargeStation mDock = null;
    private ARTHERTurretStation mTurret = null;

    private GameObject Arther_Charging_Effect = null;

    /// <summary>
    /// Blink countdowns. Each adds back its own period (1.1 s and 1.055 s), so the two lights drift
    /// in and out of phase.
    /// </summary>
    private float mrGreenLightToggleTime = 0.0f;
    private float mrRedLightToggleTime = 0.0f;

    /// <summary>
    /// Frame counter; every 60th frame Update tries to discharge into the suit battery.
    /// </summary>
    private int mnUpdates = 0;

    /// <summary>
    /// Seconds left in a wave before cross-fading back to idle; it only counts down while positive.
    /// </summary>
    private float mrReturnToIdleTimer = 0.0f;

    /// <summary>
    /// True while within 2 units of the follow target; it enables the rare spontaneous wave.
    /// </summary>
    private bool mbMoreOrLessInPosition = false;

    private bool mbInSun = false;
    private bool mbFlying = false;

    /// <summary>
    /// Smoothed skin glow. UpdatePower eases it toward the power fraction, and readout messages and
    /// waves bump it up.
    /// </summary>
    private float mrGlow = 0.0f;

    /// <summary>
    /// Set by GotOre; SunRise and the ore hints read them to decide which resource to suggest next.
    /// </summary>
    public bool mbExtractedIron = false;
    public bool mbExtractedLithium = false;
    public bool mbExtractedGold = false;
    public bool mbExtractedTitanium = false;
    public bool mbExtractedNickel = false;
    public bool mbExtractedBiomass = false;

    /// <summary>
    /// Last build string seen on the HUD; a change switches the readout to block mode.
    /// </summary>
    private string mStoredBuildString = "";

    /// <summary>
    /// mrReadoutTimer counts down to the next status refresh. On expiry it resets to exactly
    /// mrReadoutLength, and status branches test equality with that value so they run only on the
    /// reset frame.
    /// </summary>
    private float mrReadoutTimer = 0.0f;
    private float mrReadoutLength = 5.0f;

    /// <summary>
    /// Previous module flag, so the online message fires once per change rather than every frame.
    /// </summary>
    private bool mbHadModule = false;
    /// <summary>
    /// Previous attack flag, used the same way for attack start and end messages.
    /// </summary>
    private bool mbAttackWasActive = false;
    /// <summary>
    /// When true, the ore-vein hint fires once and clears it.
    /// </summary>
    public static bool ExtractorEnteringClearing = false;

    /// <summary>
    /// False until the first frame where the persistent state is ready; that frame loads power, and
    /// later frames save it.
    /// </summary>
    private bool mbGrabbedFromLoad = false;

    /// <summary>
    /// Set false while the handbook prompt is showing, so the PRESS H sign is cleared exactly once
    /// afterwards.
    /// </summary>
    private bool mbFinishedTutorial = true;

    /// <summary>
    /// Clears the docked state for every reader, because mbDocked is static. Only the turret has a
    /// flag to clear; it is told before its reference is dropped.
    /// </summary>
    public void ReleaseFromDock()
    {
        mbDocked = false;
        mDock = null;

        if (mTurret != null)
        {
            mTurret.ARTHERDocked = false;
            mTurret = null;
        }
    }

    /// <summary>
    /// Only records the target pose and turret. Update does the approach, rotation and power
    /// exchange.
    /// </summary>
    public void SetTurret(Vector3 lDockPos, Quaternion lRot, ARTHERTurretStation lTurret)
    {
        mDockPos = lDockPos;
        mDockRot = lRot;
        mbDocked = true;
        mTurret = lTurret;
    }

    /// <summary>
    /// Only records the target pose and dock. Update does the approach and charging, and undocks
    /// once power is full.
    /// </summary>
    public void SetDock(Vector3 lDockPos, Quaternion lRot, ARTHERRechargeStation lDock)
    {
        mDockPos = lDockPos;
        mDockRot = lRot;
        mbDocked = true;
        mDock = lDock;
    }

    /// <summary>
    /// Raises the cap from 256 to 2048 but leaves current power as it is; the battery mesh appears
    /// on the next UpdateAttachements.
    /// </summary>
    public void AttachBattery()
    {
        mbBatteryEquipped = true;
        mrMaxPower = 2048.0f;
    }

    /// <summary>
    /// Places the robot and binds it to its owner. It sets the owner script that Update waits for,
    /// so nothing moves before this call. World coordinates use mFrustrum's origin, while the
    /// falling physics uses the player frustrum origin captured here separately.
    /// </summary>
    public void Spawn( Vector3 lSpawnPos, GameObject lPlayerOwner )
    {
        Debug.Log("*** Spawning Survival ARTHER ***");
        mPosition = lSpawnPos;

        mVelocity = Vector3.zero;

        mOwner = lPlayerOwner;
        mOwnerScript = lPlayerOwner.GetComponent<LocalPlayerScript>();

        // The cast truncates toward zero, so an x of -3.7 becomes -3 before the origin is added.
        mWorldX = (long)lSpawnPos.x + mFrustrum.mOriginX;
        mWorldY = (long)lSpawnPos.y + mFrustrum.mOriginY;
        mWorldZ = (long)lSpawnPos.z + mFrustrum.mOriginZ;

        WorldFrustrum lWorldFrustrum = WorldScript.instance.mPlayerFrustrum;

        mnOffsetX = lWorldFrustrum.mOriginX;
        mnOffsetY = lWorldFrustrum.mOriginY;
        mnOffsetZ = lWorldFrustrum.mOriginZ;

        // Starts on the idle clip; waves later cross-fade back to it.
        LOD0Anim.Play(IdleAnim.name);

        // These checks only log; Update keeps returning early for as long as mOwnerScript is null.
        if (mOwner == null)
            Debug.Log("ARTHER has no owner?");

        if (mOwnerScript == null)
            Debug.Log("ARTHER has no mOwnerScript?");

        // The sign object is activated before the lookup, because GetComponentInChildren without
        // arguments skips inactive children.
        GameObject lCurrentBlockSign = transform.Search("ARTHER_Current_Block_Name").gameObject;
        lCurrentBlockSign.SetActive(true);

        mCurrentBlockSign = gameObject.GetComponentInChildren<TextMesh>();

        if (mCurrentBlockSign == null)
        {
            Debug.LogError("Missing Block Sign in ARTHER?");
        }
    }

    void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Looks up child parts by name, then hides the battery, cosmetics, seeker template, recharge
    /// plane, eye marker and charging effect. Update and its helpers show each of these later when
    /// needed.
    /// </summary>
    void Start()
    {
        if (mAudioSource == null)
        {
            Debug.LogError("No audio source on ARTHER assigned?");
        }

		ElectricParticles = transform.Search("Damage_Electric").GetComponent<ParticleSystem>();
		FireParticles = transform.Search("Damage_Fire").GetComponent<ParticleSystem>();
		SmokeParticles = transform.Search("Damage_Smoke").GetComponent<ParticleSystem>();

        SolarHolder = transform.Search("Solar Array").gameObject;
        BatteryObject = transform.Search("ARTHER_Battery_Object").gameObject;
        BatteryObject.SetActive(false);

        MoustacheObject = transform.Search("Arther Moustache").gameObject;
        TopHatObject = transform.Search("Arther Hat").gameObject;
        MonocleObject = transform.Search("Arther Monocle").gameObject;

        MoustacheObject.SetActive(false);
        TopHatObject.SetActive(false);
        MonocleObject.SetActive(false);

        // Damage particles get 120 frames before they can be shut off once the module is found.
        mnDeleteSmokeTimer = 120;

        if (SeekerPrefab == null)
        {
            Debug.LogError("Error, " + gameObject.name + " has missing SeekerPrefab!");
        }

        // Disabling the template makes each instantiated copy start inactive, until UpdateReadout
        // fills in its target and activates it.
        SeekerPrefab.SetActive(false);
        mrSeekerTimer = 120.0f;

        RechargeEffectPlane = transform.Search("Recharge Player Effect Plane").gameObject;
        RechargeEffectPlane.SetActive(false);

        EyePos = transform.Search("Arther_Eye_Pos").gameObject;
        EyePos.SetActive(false);

        Arther_Charging_Effect = transform.Search("Arther_Charging_Effect").gameObject;
        Arther_Charging_Effect.SetActive(false);

        mSkin = GetComponent<ARTHERSkin>();
    }

    /// <summary>
    /// Runs every frame from Update. Below 16 power the nav light fades 5% per frame; otherwise it
    /// climbs by 1 per second while under 8.
    /// </summary>
    void UpdateLights()
    {
		mrGreenLightToggleTime -= Time.deltaTime;
		mrRedLightToggleTime -= Time.deltaTime;

        if (mrCurrentPower < 16)
        {
            NavLight.intensity *= 0.95f;
        }
        else
        {
            if (NavLight.intensity < 8)
            {
                NavLight.intensity += Time.deltaTime;
            }
        }

        // The blinking lights go dark at low power and also whenever the frame rate is flagged
        // low.
        if (CamDetail.mbFrameRateLow || mrCurrentPower < 16 )
        {
            GreenLight.enabled = false;
            RedLight.enabled = false;
        }
        else
        {
            // Adding the period, instead of resetting to it, keeps the average blink rate steady
            // when a frame overshoots.
            if (mrGreenLightToggleTime < 0.0f)
            {
                mrGreenLightToggleTime += 1.1f;
                GreenLight.enabled = !GreenLight.enabled;
            }

            if (mrRedLightToggleTime < 0.0f)
            {
                mrRedLightToggleTime += 1.055f;
                RedLight.enabled = !RedLight.enabled;
            }
        }

        // The arc light from a suit transfer loses 20% per frame and has a 5% chance per frame to
        // gain 1. From a start of 4 or 5 it takes about 17 to 18 flicker-free frames to reach 0.1,
        // when the light and the recharge plane switch off.
        if (ElectricLight.enabled == true && ElectricLight.intensity > 0.1f)
        {
            ElectricLight.intensity *= 0.8f;

            if (UnityEngine.Random.Range(0, 100) < 5)
            {
                ElectricLight.intensity += 1.0f;
            }

            if (ElectricLight.intensity <= 0.1f)
            {
                ElectricLight.enabled = false;
                RechargeEffectPlane.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Runs every frame from Update. It charges from sunlight, folds the solar array in or out, and
    /// eases the skin glow.
    /// </summary>
    void UpdatePower()
    {
        // Charge per second before sun-angle scaling: 2 without the solar module, 16 with it.
        float lrChargeRate = 2.0f;
        
        if (mbSolarModuleEquipped == true)
        {
            lrChargeRate = 16.0f;
        }

        bool lbInSun = false;

        // Counts as in sun only when the sun angle is positive and the fog depth is at or above
        // -40.
        if (SurvivalWeatherManager.mrSunAngle > 0 && SurvivalFogManager.GlobalDepth >= -40)
        {
            lbInSun = true; 
        }

        mbInSun = lbInSun;

        // The rate scales linearly with sun angle; with the module at angle 0.5 it becomes 8 per
        // second.
        lrChargeRate *= SurvivalWeatherManager.mrSunAngle;

        if (lbInSun == true) 
        {
            // Clamped after adding, so solar charging never leaves power above mrMaxPower.
            if (mrCurrentPower < mrMaxPower)
            {
                mrCurrentPower += Time.deltaTime * lrChargeRate;
                if (mrCurrentPower > mrMaxPower)
                {
                    mrCurrentPower = mrMaxPower;
                }
            }

            // Unfolds at 1 unit per second, so going from 0.1 to 1 takes about 0.9 seconds.
            if (mrSolarScale < 1.0f && mbSolarModuleEquipped)
            {
                mrSolarScale += Time.deltaTime;
                if (mrSolarScale > 1.0f)
                {
                    mrSolarScale = 1.0f;
                }
                SolarHolder.transform.localScale = new Vector3(mrSolarScale, mrSolarScale, mrSolarScale);
            }
        }
        else
        {
            // Out of the sun, the array folds back toward 0.1 at the same rate.
            if (mrSolarScale > 0.1f)
            {
                SolarHolder.transform.localScale = new Vector3(mrSolarScale, mrSolarScale, mrSolarScale);

                mrSolarScale -= Time.deltaTime;
                if (mrSolarScale < 0.1f)
                {
                    SolarHolder.transform.localScale = new Vector3(mrSolarScale, mrSolarScale, mrSolarScale);
                    mrSolarScale = 0.1f;
                }
            }
        }

        // Without the module, zero scale is written every frame and overrides the writes above.
        if (mbSolarModuleEquipped == false)
        {
            SolarHolder.transform.localScale = new Vector3(0.0f, 0.0f, 0.0f);
        }

        // Target glow is the power fraction, capped at 1 and quartered in sunlight; 128 of 256
        // power in sun gives 0.125.
        float lrGlow = mrCurrentPower / mrMaxPower;
        if (lrGlow > 1.0f)
            lrGlow = 1.0f;

        if (mbInSun == true)
            lrGlow = lrGlow / 4.0f;

        // Each frame closes a deltaTime share of the gap, about a one-second time constant, so
        // bumps from messages fade back smoothly.
        mrGlow += (lrGlow - mrGlow ) * Time.deltaTime;
        mSkin.SetGlow(mrGlow);
    }

    /// <summary>
    /// Six specific ore IDs each set one extraction flag; any other value changes nothing. This
    /// class only ever sets these flags, never clears them.
    /// </summary>
    public void GotOre(ushort lOre)
    {
        if (lOre == 84)
            mbExtractedIron = true;

        if (lOre == 85)
            mbExtractedLithium = true;

        if (lOre == 86)
            mbExtractedGold = true;

        if (lOre == 151)
            mbExtractedTitanium = true;

        if (lOre == 150)
            mbExtractedNickel = true;

        if (lOre == 153)
			mbExtractedBiomass = true;
    }

    /// <summary>
    /// Turns play time into a day number at 1440 units per day, counting from day 1. It then names
    /// the first unmet goal whose day gate has passed. For example, 5000 units gives 5000 / 1440 =
    /// 3 truncated, plus 1, which is day 4; that is past the first gate, so the first ore prompt
    /// appears if its flag is still false.
    /// </summary>
    public void SunRise()
    {
        float lrPlayTime = WorldScript.instance.mWorldData.mrWorldTimePlayed;
        int lnDay = (int)(lrPlayTime / 1440.0f);

        lnDay++;

        // From day 288 on, only the plain sunrise message is shown.
        if (lnDay < 288)
        {
            if (lnDay > 3 && !mbExtractedIron)
            {
                SetARTHERReadoutText("Sunrise detected on day " + lnDay + ". We need to go to at least -65m and automate Iron collection.", 10.0f, false);
            }
            else if (lnDay > 6 && !mbExtractedLithium)
            {
                SetARTHERReadoutText("Sunrise detected on day " + lnDay + ". We need to go to at least -120m and automate Lithium collection.", 10.0f, false);
            }
            else if (lnDay > 12 && !mbExtractedGold)
            {
                SetARTHERReadoutText("Sunrise detected on day " + lnDay + ". We need to go to at least -300m and automate Gold collection.", 10.0f, false);
            }
            else if (lnDay > 12 && !mbExtractedTitanium)
            {
                SetARTHERReadoutText("Sunrise detected on day " + lnDay + ". We need to go to at least -350m and automate Titanium collection.", 10.0f, false);
            }
            else if (lnDay > 12 && !mbExtractedNickel)
            {
                SetARTHERReadoutText("Sunrise detected on day " + lnDay + ". We need to go to at least -400m and automate Nickel collection.", 10.0f, false);
            }
            else
            {
                SetARTHERReadoutText("Sunrise detected on day " + lnDay + ".", 10.0f, false);
            }
        }
        else
        {
            SetARTHERReadoutText("Sunrise detected on day " + lnDay + ".", 10.0f, false);
        }
    }

    /// <summary>
    /// Returns before the game starts or when the world is missing. Otherwise it reports whole days
    /// left out of 30*24*60*40 = 1,728,000 units at 1440 per day, which is 1,200 days from zero
    /// play time.
    /// </summary>
    public void SunSet()
    {
        if (GameState.GameStarted == false)
        {
            return;
        }

        if (WorldScript.instance == null)
        {
            return;
        }

        float lrPlayTime = WorldScript.instance.mWorldData.mrWorldTimePlayed;
        float lrTotalTotalTime = 30f * 24f * 60f * 40f;
        float lrRemainingTime = lrTotalTotalTime - lrPlayTime;
        int lnDaysRemaining = (int)(lrRemainingTime / 1440.0f);
		SetARTHERReadoutText("The sun is setting. Surface temperature dropping. Nova estimated arrival : " + lnDaysRemaining + " days.", 10.0f, false);
    }

    /// <summary>
    /// Runs every frame from Update. It first sends one-off messages on module and attack changes,
    /// then runs the readout timer. Status branches that test mrReadoutTimer == mrReadoutLength act
    /// only on the frame the timer was just reset. Branches that set 8, 15 or 30 seconds push the
    /// next refresh further away.
    /// </summary>
    void UpdateReadout()
    {
        if (mbHadModule != mbMovementModuleFound)
        {
            if (mbMovementModuleFound)
            {
                SetARTHERReadoutText("A.R.T.H.E.R. Version 1.337f now online.", 10.0f, false);
            }
            else
            {
                SetARTHERReadoutText("ERROR, NO A.R.T.H.E.R. POWER CORE LOCATED. ++?????++ Out of Cheese Error. Redo From Start.", 10.0f, false);
            }
            mbHadModule = mbMovementModuleFound;
        }

        // Compared with the last frame's value, so an attack's start and end each give one
        // message; the end message depends on whether the hub was destroyed.
        if (mbAttackWasActive != MobSpawnManager.mbAttackUnderway)
        {
            mbAttackWasActive = MobSpawnManager.mbAttackUnderway;
            if (mbAttackWasActive == true)
            {
                SetARTHERReadoutText("SURFACE ATTACK DETECTED!", 10.0f, false);
            }
            else
            {
                if (CentralPowerHub.Destroyed == true)
                {
                    SetARTHERReadoutText("Central Power Hub has been destroyed! Auto-repair activated...", 10.0f, false);
                }
                else
                {
                    SetARTHERReadoutText("No more surface attack vectors detected. Returning to base scan.", 10.0f, false);
                }
            }
        }

        mrReadoutTimer -= Time.deltaTime;

        // On expiry the readout returns to status mode and the sign restarts its pop-in from font
        // size 0.
        if (mrReadoutTimer <= 0.0f)
        {
            meReadout = eArtherReadout.eStatus;
            mCurrentBlockSign.fontSize = 0;

            mrReadoutTimer = mrReadoutLength;
        }

        // A new build string forces block mode for one full readout period, so no status text runs
        // until the timer expires.
        if (mStoredBuildString != HUDManager.mBuildString)
        {
            mStoredBuildString = HUDManager.mBuildString;
            meReadout = eArtherReadout.eShowingBlock;
            mrReadoutTimer = mrReadoutLength;
            mCurrentBlockSign.fontSize = 0;
        }

        if (meReadout == eArtherReadout.eStatus)
        {
            // While falling without easy resources, every frame repeats the power-core request. On
            // each refresh a seeker is launched toward the hub, but only during roughly the first
            // 120 seconds after Start, while mrSeekerTimer stays positive.
            if (meState == eState.eFalling)
            {
                if (DifficultySettings.mbEasyResources == false)
                {
                    mCurrentBlockSign.text = "Need Power Core!\nPlease craft me one!";

                    SetARTHERReadoutText("A.R.T.H.E.R. NEEDS A POWER CORE CRAFTED!", 10.0f);
                }

                if (mrReadoutTimer == mrReadoutLength)
                {
                    if (mrSeekerTimer > 0.0f)
                    {
                        // The hub is found by its clone name once and then cached; if it is not
                        // found, the rest of this frame's readout is skipped.
                        if (mCentralPowerHub == null)
                        {
                            mCentralPowerHub = GameObject.Find("_CentralPowerHub(Clone)");
                        }

                        if (mCentralPowerHub == null)
                        {
                            return;
                        }

                        // Each seeker is a copy of the inactive template. Its target and an upward
                        // kick of 8 are set before it is activated.
                        GameObject lSeeker = (GameObject)Instantiate(SeekerPrefab, transform.position, Quaternion.identity);
                        lSeeker.GetComponent<SurvivalSeekerScript>().mTarget = mCentralPowerHub.transform.position;
                        lSeeker.GetComponent<SurvivalSeekerScript>().mInitialForce = Vector3.up * 8.0f;
                        lSeeker.GetComponent<SurvivalSeekerScript>().mbActive = true;
                        lSeeker.SetActive(true);
                    }
                }
            }

            // When the integration flag is active, a frame-rate readout replaces every flying
            // hint.
            if (OculusIntegration.IntegrationActive)
            {
                SetARTHERReadoutText("FPS:" + CamDetail.FPS.ToString("F2"), 10.0f);
            }
            else
            {
                if (meState == eState.eFlying)
                {
                    if (mrReadoutTimer == mrReadoutLength)
                    {
                        // Until the first help screen has been shown, each refresh repeats the
                        // handbook prompt with a wave, a sound and full glow, and shortens the
                        // next refresh to 5 seconds.
                        if (UIManager.ShownFirstHelpScreen == false)
                        {
                            mbFinishedTutorial = false;
                            SetARTHERReadoutText("Central Power Hub diagnostics complete. Please press H to access the handbook and complete the startup process.", 10.0f);
                            mCurrentBlockSign.text = "PRESS H!";
                            mrReadoutTimer = 5.0f;
                            // Integer Range excludes its maximum, so the cross-fade lasts 0.20 to
                            // 0.59 seconds.
                            float lrTime = UnityEngine.Random.Range(20, 60) / 100.0f;
                            LOD0Anim.CrossFade(WaveAnim.name, lrTime);

                            // The wave lasts 0.35 to 2.34 seconds before Update cross-fades back
                            // to idle.
                            mrReturnToIdleTimer = 0.35f + (UnityEngine.Random.Range(0, 200) / 100.0f);

                            mAudioSource.PlayOneShot(WaveSFX);

                            mrGlow = 1.0f;
                        }
                        else
                        {
                            // Clears the PRESS H sign once, on the first refresh after the help
                            // screen.
                            if (mbFinishedTutorial == false)
                            {
                                mbFinishedTutorial = true;
                                mCurrentBlockSign.text = "";
                            }

                            if (mbMovementModuleFound)
                            {
                                // Draws a hint slot from 0 to 9; values 7 to 9 match none of the
                                // branches below. Overrides then apply in order: low power forces
                                // 0, rubble and pending scans set -1, and docking forces 0 last,
                                // so docking wins.
                                int lnWhat = UnityEngine.Random.Range(0, 10);

                                // Percent of capacity; with the battery, 512 of 2048 is 25%.
                                float lrPercent = (mrCurrentPower / mrMaxPower) * 100.0f;

                                if (lrPercent < 10)
                                {
                                    lnWhat = 0;
                                }

                                if (mbRubbleSpawned == true)
                                {
                                    mbRubbleSpawned = false;
                                    SetARTHERReadoutText("You won't get rubble if you SuperDig! Hold Left-Ctrl to SuperDig!", 10.0f);
                                    mrReadoutTimer = 8.0f;
                                    lnWhat = -1;
                                }

                                // Counts scans whose type is not 0, and only near the surface
                                // (depth -40 or above). For example, four scans with one of type 0
                                // gives a reminder for 3.
                                if (WorldScript.mLocalPlayer.mResearch.mBlockScans.Count > 0 && SurvivalFogManager.GlobalDepth >= -40)
                                {
                                    int lnScansRemaining = WorldScript.mLocalPlayer.mResearch.mBlockScans.Count;
                                    for (int i = 0; i < WorldScript.mLocalPlayer.mResearch.mBlockScans.Count; i++)
                                    {
                                        if (WorldScript.mLocalPlayer.mResearch.mBlockScans[i].type == 0)
                                        {
                                            lnScansRemaining--;
                                        }
                                    }
                                    if (lnScansRemaining > 0)
                                    {
                                        SetARTHERReadoutText("Reminder : You have " + lnScansRemaining + " unprocessed scans!", 10.0f);
                                        mrReadoutTimer = 15.0f;
                                        lnWhat = -1;
                                    }
                                }

                                if (mbDocked)
                                {
                                    lnWhat = 0;
                                }

                                if (lnWhat == 0)
                                {
                                    // Power messages cover more than 25% up to 75%. The solar
                                    // message appears only when the truncated percent is a
                                    // multiple of 5: 40.7% truncates to 40 and shows, 41.2% does
                                    // not.
                                    if (lrPercent <= 75.0f * 1.0f)
                                    {
                                        if (lrPercent > 25.0f * 1.0f)
                                        {
                                            if (mbInSun)
                                            {
                                                if ((int)lrPercent % 5 == 0)
                                                {
                                                    SetARTHERReadoutText("ARTHER Recharging via Solar Energy..." + lrPercent.ToString("F0") + "%", 10.0f);
                                                }
                                            }
                                            else
                                            {
                                                if (SurvivalWeatherManager.mrSunAngle > 0.0f)
                                                {
                                                    if (lrPercent > 1.0f)
                                                    {
                                                        SetARTHERReadoutText("ARTHER Power Low! No access to Solar Energy at this location.", 10.0f);
                                                    }
                                                }
                                            }
                                            // Any reading in this band pushes the next refresh to
                                            // 15 seconds, even if no message was sent.
                                            mrReadoutTimer = 15.0f;
                                        }
                                    }
                                    // The docked message only appears at truncated quarter marks,
                                    // so 50.3% gives 50 and shows; 0% matches too.
                                    if (mbDocked == true && mDock != null)
                                    {
                                        if ((int)lrPercent % 25 == 0)
                                        {
                                            SetARTHERReadoutText("Docked and Recharging...", 10.0f);
                                        }
                                    }
                                }

                                if (lnWhat == 1)
                                {
                                    // Suggests a generator when none exist, the player has been
                                    // deeper than -64, and total jet power is at most 10.
                                    if (GameManager.mnNumPTGs == 0 && WorldScript.instance.localPlayerInstance.mStats.DeepestDepth < -64L && GameManager.mrTotalJetPower <= 10.0f)
                                    {
                                        SetARTHERReadoutText("You should build a Pyrothermic Generator!");
                                        mrReadoutTimer = 15.0f;
                                    }
                                }

                                if (lnWhat == 2)
                                {
                                    // The coal and ore warnings wait for 120 seconds of
                                    // simulation, so an empty start does not trigger them.
                                    if (GameManager.mrTotalTimeSimulated > 120f)
                                    {
                                        if (GameManager.mnNumPTGs > 1 && GameManager.mnTotalCoalBurnedInLastMinute == 0 && GameManager.mnTotalCoalBurnedInCurrentMinute == 0)
                                        {
                                            SetARTHERReadoutText("Warning! No Coal burned in the last minute! Press K to examine the Holobase. Located " + GameManager.mnNumPTGs + " inactive PTGs!");
                                            mrReadoutTimer = 30.0f;
                                        }
                                    }
                                }

                                if (lnWhat == 3)
                                {
                                    if (GameManager.mrTotalTimeSimulated > 120f)
                                    {
                                        if (GameManager.mnOresLastMin == 0)
                                        {
                                            SetARTHERReadoutText("Warning! No Ore Extracted in the last minute! Press K to examine the Holobase");
                                            mrReadoutTimer = 30.0f;
                                        }
                                    }
                                }

                                // Vein exhaustion comes first and is shown once. Otherwise it asks
                                // for extractors when there are none, or, on the server only,
                                // reports how many have issues.
                                if (lnWhat == 4)
                                {
                                    if (ExtractorEnteringClearing == true)
                                    {
                                        SetARTHERReadoutText("Warning! One of our Ore Veins has been exhausted and has started clearing!");
                                        mrReadoutTimer = 30.0f;
                                        ExtractorEnteringClearing = false;
                                    }
                                    else
                                    {
                                        if (GameManager.mnNumOreExtractors == 0)
                                        {
                                            SetARTHERReadoutText("We need to build Ore Extractors!");
                                            mrReadoutTimer = 30.0f;
                                        }
                                        else
                                        {
                                            if (GameManager.mnNumOreExtractors_With_Issues != 0 && WorldScript.mbIsServer == true)
                                            {
                                                SetARTHERReadoutText("" + GameManager.mnNumOreExtractors_With_Issues + " of your " + GameManager.mnNumOreExtractors + " Ore Extractors have issues! Press K to examine the Holobase");
                                                mrReadoutTimer = 30.0f;
                                            }
                                        }
                                    }
                                }

                                // Checks extraction flags in the order iron, lithium, nickel,
                                // gold, titanium, biomass. With all of them set no text is sent,
                                // but the timer still becomes 30.
                                if (lnWhat == 5)
                                {
                                    if (GameManager.mrTotalTimeSimulated > 120f)
                                    {
                                        float lrDepth = WorldScript.instance.localPlayerInstance.mStats.DeepestDepth;
                                        if (mbExtractedIron == false)
                                        {
                                            // At a deepest depth shallower than -25, the generic
                                            // scanner hint is shown; deeper players get the iron
                                            // hint.
                                            if (lrDepth > -25)
                                            {
                                                SetARTHERReadoutText("Most Ores are found deeper underground. Press M to select the Scanner and Ping Unknown.");
                                            }
                                            else
                                            {
                                                SetARTHERReadoutText("We can find Iron if we go deeper! Press M to select the Scanner.");
                                            }
                                        }
                                        else
                                            if (mbExtractedLithium == false)
                                        {
                                            SetARTHERReadoutText("We can find Lithium if we go deeper! Press M to select the Scanner.");
                                        }
                                        else
                                            if (mbExtractedNickel == false)
                                        {
                                            SetARTHERReadoutText("We need to find Nickel. We should go deeper and Ping Unknown.");
                                        }
                                        else
                                            if (mbExtractedGold == false)
                                        {
                                            SetARTHERReadoutText("We need to find Gold. We should go deeper and Ping Unknown.");
                                        }
                                        else
                                            if (mbExtractedTitanium == false)
                                        {
                                            SetARTHERReadoutText("We need to find Titanium. We should go deeper and Ping Unknown.");
                                        }
                                        else
                                            if (mbExtractedBiomass == false)
                                        {
                                            SetARTHERReadoutText("If we continue deeper and Ping Unknown, we may be able to locate a new fuel source.");
                                        }

                                        mrReadoutTimer = 30.0f;
                                    }
                                }

                                // Only shown while the previous base threat is under 1; the
                                // smelter flag is cleared after one warning.
                                if (lnWhat == 6)
                                {
                                    if (MobSpawnManager.mrPreviousBaseThreat < 1.0f)
                                    {
                                        if (OreSmelter.SmelterIsAttachedToAddRemoveHopper == true)
                                        {
                                            OreSmelter.SmelterIsAttachedToAddRemoveHopper = false;
                                            SetARTHERReadoutText("Warning! Smelter detected attached to Add/Remove Storage Hopper - did you mean to set permissions?");
                                            mrReadoutTimer = 30.0f;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws 0 to 199. Values below 17 also play a half-volume wave with pitch 0.9 to 1.1. Values 0
    /// to 17 set a quip with a 2 second timer and return, so a quip shows about 18 times in 200.
    /// </summary>
    void SetRandomIdleString()
    {
        int i = UnityEngine.Random.Range(0, 200);

        if (i < 17)
        {
            float lrTime = UnityEngine.Random.Range(20, 60) / 100.0f;
            LOD0Anim.CrossFade(WaveAnim.name, lrTime);

            mrReturnToIdleTimer = 0.35f + (UnityEngine.Random.Range(0, 200) / 100.0f);

            mAudioSource.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
            mAudioSource.PlayOneShot(WaveSFX, 0.5f);
        }

        if (i == 0)
        {
            mCurrentBlockSign.text = "You must construct additional Pylons!";
            mrReadoutTimer = 2.0f;
            return;
        }
        if (i == 1)
        {
            mCurrentBlockSign.text = "Stairs? NOOOOOOOOOOOOOOOOOOO!";
            mrReadoutTimer = 2.0f;
            return;
        }
        if (i == 2)
        {
            mCurrentBlockSign.text = "Exterminate!";
            mrReadoutTimer = 2.0f;
            return;
        }
        if (i == 3)
        {
            mCurrentBlockSign.text = "I think you ought to know I'm feeling very depressed.";
            mrReadoutTimer = 2.0f;
            return;
        }
        if (i == 4)
        {
            mCurrentBlockSign.text = "Transform and roll out!";
            mrReadoutTimer = 2.0f;
            return;
        }
        if (i == 5)
        {
            mCurrentBlockSign.text = "This way, minion!";
            mrReadoutTimer = 2.0f;
            return;
        }
        if (i == 6)
        {
            mCurrentBlockSign.text = "DISAPPOINTED!";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 7)
        {
            mCurrentBlockSign.text = "Klaatu Barato Nikto!";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 8)
        {
            mCurrentBlockSign.text = "Or we could use the teleporter?";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 9)
        {
            mCurrentBlockSign.text = "ARTHER is alive!";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 10)
        {
            mCurrentBlockSign.text = "Bring back life form.\nPriority One.\nAll other  priorities rescinded!";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 11)
        {
            mCurrentBlockSign.text = "Bite my shiny metal ass.";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 12)
        {
            mCurrentBlockSign.text = "Master has given ARTHER a sock!";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 13)
        {
            mCurrentBlockSign.text = "Directive?!";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 14)
        {
            mCurrentBlockSign.text = "Look at me. I am the captain now.";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 15)
        {
            mCurrentBlockSign.text = "Now look back to me. I'm on a horse.";
            mrReadoutTimer = 2.0f;
            return;
        }

        if (i == 16)
        {
            mCurrentBlockSign.text = "I DON'T WANT TO STOP HUMPING THE LASER!";
            mrReadoutTimer = 2.0f;
            return;
        }
        if (i == 17)
        {
            mCurrentBlockSign.text = "Android hell IS a real place where I WILL be sent if I misbehave!";
            mrReadoutTimer = 2.0f;
            return;
        }
        // Values 18 to 199 fall through to the status line, with power printed as a whole number
        // such as 256.
        mCurrentBlockSign.text = "All Systems Nominal\n" + mrCurrentPower.ToString("F0") + " power available";
    }

    /// <summary>
    /// Shared message path for every readout. It writes the sign only when asked, always adds 0.25
    /// glow (UpdatePower eases it back down), and forwards text and duration to the hot bar when
    /// that exists. Most callers leave the sign alone, so the sign and the hot bar can show
    /// different text.
    /// </summary>
    public void SetARTHERReadoutText( string lStr, float lrTime = 10.0f, bool UpdatePhysicalArther = false )
    {
        if (UpdatePhysicalArther)
        {
            mCurrentBlockSign.text = lStr;
        }

        mrGlow += 0.25f;

        if (SurvivalHotBarManager.instance != null)
        {
            SurvivalHotBarManager.instance.SetARTHERString(lStr, lrTime);
        }
    }

    /// <summary>
    /// Keeps attachment visibility in step with the equip flags, calling SetActive only when the
    /// state differs. Without either ownership flag, all three cosmetics are forced off every
    /// frame, whatever their equip flags say.
    /// </summary>
    void UpdateAttachements()
    {
        if (BatteryObject.activeSelf == false && mbBatteryEquipped == true)
        {
            BatteryObject.SetActive(true);
        }
        if (BatteryObject.activeSelf == true && mbBatteryEquipped == false)
        {
            BatteryObject.SetActive(false);
        }

        if ( DLCOwnership.mbHasAmpuTea  == true || DLCOwnership.mbHasDapperDLC == true )
        {
            if (MoustacheObject.activeSelf == false && mbMoustacheEquipped == true)
            {
                MoustacheObject.SetActive(true);
            }
            if (MoustacheObject.activeSelf == true && mbMoustacheEquipped == false)
            {
                MoustacheObject.SetActive(false);
            }

            if (MonocleObject.activeSelf == false && mbMonocleEquipped == true)
            {
                MonocleObject.SetActive(true);
            }
            if (MonocleObject.activeSelf == true && mbMonocleEquipped == false)
            {
                MonocleObject.SetActive(false);
            }

            if (TopHatObject.activeSelf == false && mbHatEquipped == true)
            {
                TopHatObject.SetActive(true);
            }
            if (TopHatObject.activeSelf == true && mbHatEquipped == false)
            {
                TopHatObject.SetActive(false);
            }
        }
        else
        {
            MoustacheObject.SetActive(false);
            TopHatObject.SetActive(false);
            MonocleObject.SetActive(false);
        }
    }

    /// <summary>
    /// Per-frame driver, whose order matters: persistence sync, power and attachments, lights, suit
    /// discharge, arc effect, animation, readout, target choice, docking, state, physics, and
    /// finally integration. The early returns in the docking checks skip integration for that
    /// frame.
    /// </summary>
    void Update()
    {
        if (mOwnerScript == null)
        {
            return;
        }

        // The first ready frame loads the saved power before anything writes, so the default 256
        // never overwrites the save; after that, every frame writes power back.
        if (WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mbReady)
        {
            if (mbGrabbedFromLoad == false)
            {
                mrCurrentPower = WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mrArtherPower;
                Debug.LogWarning("Arther reloaded from disk with " + mrCurrentPower + " power!");
                mbGrabbedFromLoad = true;
            }
            else
            {
                WorldScript.instance.localPlayerInstance.mPlayer.mPersistentState.mrArtherPower = mrCurrentPower;
            }
        }

        UpdatePower();
        UpdateAttachements();

        mnUpdates++;

        UpdateLights();

        mrSeekerTimer -= Time.deltaTime;

        // Every 60 frames, up to 64 power moves into the suit. This needs room for a full 64 and
        // the player within 5 units. With 40 power, 40 moves. With 1.5 power the amount truncates
        // to 1 and nothing moves, because it must exceed 1.
        if (mnUpdates % 60 == 0)
        {
            // discharge arther into the players suit battery
            int lnAmount = 64;
            if (SurvivalPowerPanel.mrSuitFreeCapacity >= lnAmount)
            {
                if (lnAmount >= mrCurrentPower)
                {
                    lnAmount = (int)mrCurrentPower;
                }

                if ((int)mrCurrentPower >= lnAmount)
                {
                    if (lnAmount > 1)
                    {
                        Vector3 lDelta = transform.position - WorldScript.instance.localPlayerInstance.transform.position;
                        // Compares squared length with 25 to test the 5 unit range without a
                        // square root.
                        if (lDelta.sqrMagnitude < 5 * 5)
                        {
                            ElectricLight.enabled = true;
                            ElectricLight.intensity = UnityEngine.Random.Range(4, 6);
                            mrCurrentPower -= lnAmount;
                            SurvivalPowerPanel.mrSuitPower += lnAmount;
                            SurvivalPowerPanel.mrSuitFreeCapacity -= lnAmount;
                        }
                    }
                }
            }
        }

        // While the arc light is lit, the recharge plane runs from the eye toward a point one unit
        // above the player and one forward vector behind. Each frame it gets a random roll of up
        // to 33.5 degrees and a random width of 4 to 11, and its length scales with distance.
        if (ElectricLight.enabled == true)
        {
            Vector3 lv3Dir = transform.position;

            Vector3 lv3Pos = WorldScript.instance.localPlayerInstance.transform.position + (Vector3.up * 1.0f);
            Vector3 lv3Backwards = lv3Pos - WorldScript.instance.localPlayerInstance.mForwards;

            lv3Dir = lv3Dir - lv3Backwards;

            float lrDist = lv3Dir.magnitude;

            Vector3 LocalPos = transform.position - (lv3Dir / 2.0f);

            RechargeEffectPlane.transform.position = EyePos.transform.position;
            RechargeEffectPlane.transform.forward = -lv3Dir;
            RechargeEffectPlane.transform.Rotate(0, 0, UnityEngine.Random.Range(-33.5f, 33.5f), Space.Self);
            RechargeEffectPlane.transform.localScale = new Vector3(UnityEngine.Random.Range(4,12), UnityEngine.Random.Range(4, 12), lrDist * 8.0f);
            RechargeEffectPlane.SetActive(true);

            EyePos.SetActive(true);
        }
        else
        {
            EyePos.SetActive(false);
        }

        // Counts down the wave; when it crosses zero, the animation cross-fades to idle over 1
        // second.
        if (mrReturnToIdleTimer > 0.0f)
        {
            mrReturnToIdleTimer -= Time.deltaTime;

            if (mrReturnToIdleTimer <= 0.0f)
            {
                float lrTime = 1;
                LOD0Anim.CrossFade(IdleAnim.name, lrTime);
                Debug.Log("ARTHER : Idle!");
            }
        }

        // Once settled, each frame has a 1 in 500,000 chance of a spontaneous wave.
        if (mbMoreOrLessInPosition == true)
        {
            if (UnityEngine.Random.Range(0, 500000) == 32)
            {
                float lrTime = UnityEngine.Random.Range(20, 60) / 100.0f;
                LOD0Anim.CrossFade(WaveAnim.name, lrTime);
                mrReturnToIdleTimer = 0.35f + (UnityEngine.Random.Range(0, 200) / 100.0f);

                Debug.Log("ARTHER : Wave!");
                mAudioSource.PlayOneShot(WaveSFX, 0.5f);
            }
        }

        // Right Shift replays the wave with full glow and resends the current hot bar text through
        // SetARTHERReadoutText.
        if (Input.GetKeyDown(KeyCode.RightShift))
        {
            mrGlow = 1.0f;

            float lrTime = UnityEngine.Random.Range(20, 60) / 100.0f;
            LOD0Anim.CrossFade(WaveAnim.name, lrTime);
            mrReturnToIdleTimer = 0.35f + (UnityEngine.Random.Range(0, 200) / 100.0f);

            Debug.Log("ARTHER : Wave!");
            mAudioSource.PlayOneShot(WaveSFX);

            SetARTHERReadoutText(SurvivalHotBarManager.instance.mARTHERText);
        }

        UpdateReadout();

        // Grows the sign back toward 52 after UpdateReadout resets it to 0.
        if (mCurrentBlockSign.fontSize < 52)
        {
            mCurrentBlockSign.fontSize += 4;
        }

        // Default follow offset: 2 along the player's horizontal forward and -3 along horizontal
        // right, with 1 up added below.
        float lrOffsetDist = 2.0f;
        float lrOffsetAlt = -3.0f;

		// Tab, with neither Left Shift nor Left Alt held, toggles the near and far offsets. If
		// docked, it undocks and stays near.
		if (Input.GetKeyDown(KeyCode.Tab) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.LeftAlt) )
        {
            ForceClose = !ForceClose;
            mbMoreOrLessInPosition = false;

            if (mbDocked)
            {
                ReleaseFromDock();
                ForceClose = true;
            }
        }

        if (ForceClose == false)
        {
            lrOffsetDist = 8.0f;
            lrOffsetAlt = -4.0f;
        }

        Vector3 lv3TargetPos = mOwnerScript.mPosition + (mOwnerScript.mForwardsHorizontal * lrOffsetDist) + (mOwnerScript.mRightHorizontal * lrOffsetAlt) + Vector3.up;

        // Holding Left Shift removes the sideways offset and centres the target in front of the
        // player.
        if (Input.GetKey(KeyCode.LeftShift))
        {
            lv3TargetPos -= (mOwnerScript.mRightHorizontal * lrOffsetAlt);
        }

        // Until the tutorial state reaches the checked value, the target is raised 64 units. The
        // steady-cam button and the block editor each add 32 more.
        if (SurvivalPlayerScript.meTutorialState != SurvivalPlayerScript.eTutorialState.NowFuckOff)
        {
            lv3TargetPos.y += 64.0f;
        }

        if (Input.GetButton("SteadyCam"))
        {
            lv3TargetPos.y += 32.0f;
        }

        if (WeaponSelectScript.meActiveWeapon == eWeaponType.eBlockEditor)
        {
            lv3TargetPos.y += 32.0f;
        }

        // A docked target replaces the follow target. If the station is gone or flagged for
        // deletion, the robot undocks and the rest of the frame is skipped, including integration.
        if (mbDocked == true)
        {
            if (mDock == null && mTurret == null)
            {
                ReleaseFromDock();
                return;
            }

            if (mDock != null && mDock.mbDelete == true)
            {
                ReleaseFromDock();
                return;
            }

            if (mTurret != null && mTurret.mbDelete == true)
            {
                ReleaseFromDock();
                return;
            }

            // Centre of the station block, plus half a unit along the robot's current up.
            lv3TargetPos = mDockPos;
            lv3TargetPos.x += 0.5f;
            lv3TargetPos.y += 0.5f;
            lv3TargetPos.z += 0.5f;

            lv3TargetPos += (transform.up * 0.5f);
        }

        // During the dropship sequence the robot snaps to the ship with zero velocity, overriding
        // any dock target.
        if (DropShipScript.DropshipSequenceActive == true)
        {
            lv3TargetPos = DropShipScript.instance.gameObject.transform.position;
            mPosition = lv3TargetPos;
            mVelocity = Vector3.zero;
        }

        // With the module, the state is forced to flying and the countdown runs down. Without it,
        // each frame has a 1 in 250 chance to start falling and 1 in 1000 to recover, and the
        // countdown is held at 5, so finding the module later stops the particles 5 frames on.
        if (mbMovementModuleFound == true)
        {
            meState = eState.eFlying;

            mnDeleteSmokeTimer--;
            if (mnDeleteSmokeTimer == 0)
            {
                ElectricParticles.enableEmission = false;
                FireParticles.enableEmission = false;
                SmokeParticles.enableEmission = false;
            }
        }
        else
        {
            if (UnityEngine.Random.Range(0, 250) == 0)
            {
                meState = eState.eFalling;
            }

            if (UnityEngine.Random.Range(0, 1000) == 0)
            {
                meState = eState.eFlying;
            }

            mnDeleteSmokeTimer = 5;
        }

        // While flying with the countdown still positive, emission is also turned off every frame.
        if (meState == eState.eFlying)
        {
            if (mnDeleteSmokeTimer > 0)
            {
                ElectricParticles.enableEmission = false;
                FireParticles.enableEmission = false;
                SmokeParticles.enableEmission = false;
            }
        }

        if (meState == eState.eFalling)
        {
            ElectricParticles.enableEmission = true;
            FireParticles.enableEmission = true;
            SmokeParticles.enableEmission = true;
        }

        // While docked, the target rotation comes from the station's flags, and the robot lerps
        // toward it by deltaTime each frame.
        if (meState == eState.eFlying)
        {
            if (mbDocked == true)
            {
                if (mDock != null)
                {
                    mDockRot = SegmentCustomRenderer.GetRotationQuaternion(mDock.mFlags);
                }

                if (mTurret != null)
                {
                    mDockRot = SegmentCustomRenderer.GetRotationQuaternion(mTurret.mFlags);
                }

                transform.rotation = Quaternion.Lerp(transform.rotation, mDockRot, Time.deltaTime);

                Vector3 lv3TargetMov = lv3TargetPos - mPosition;

                // Velocity moves toward the remaining offset by 10% of the gap per second and is
                // then damped by 0.9 per frame, so the approach is slow.
                mVelocity += (lv3TargetMov - mVelocity) * Time.deltaTime * 0.1f;
                mVelocity *= 0.9f;

                if (mDock != null)
                {
                    // Charges within about 1.41 units (squared distance under 2) at up to 25 per
                    // second, limited to the space left under mrMaxPower. At 60 fps that is about
                    // 0.417 per frame; with only 0.2 of room, 0.2 is taken. With no room left, it
                    // undocks.
                    if (lv3TargetMov.sqrMagnitude < 2.0f)
                    {
                        float lrRechargeRate = 25.0f * Time.deltaTime; // 25 per second?

                        float lrMaxCharge = (mrCurrentPower + lrRechargeRate);

                        if (lrMaxCharge > mrMaxPower)
                        {
                            lrMaxCharge = mrMaxPower;
                        }

                        lrMaxCharge = lrMaxCharge - mrCurrentPower;
                        lrRechargeRate = lrMaxCharge;

                        if (lrRechargeRate > 0.0f)
                        {
                            // The dock needs more than this frame's amount and more than 1 power;
                            // otherwise charging pauses but the robot stays docked.
                            if (mDock.mrCurrentPower > lrRechargeRate && mDock.mrCurrentPower > 1.0f)
                            {
                                if (Arther_Charging_Effect.activeSelf == false)
                                {
                                    Arther_Charging_Effect.SetActive(true);
                                    AudioSpeechManager.instance.PlayARTHERRecharge();
                                }
                                mDock.mrCurrentPower -= lrRechargeRate;
                                mrCurrentPower += lrRechargeRate;

                                // Filling up ends the dock and hides the charging effect.
                                if (mrCurrentPower >= mrMaxPower)
                                {
                                    ReleaseFromDock();
                                    Arther_Charging_Effect.SetActive(false);
                                }
                            }
                            else
                            {
                                Arther_Charging_Effect.SetActive(false);
                            }
                        }
                        else
                        {
                            ReleaseFromDock();
                            Arther_Charging_Effect.SetActive(false);
                        }
                    }
                    else
                    {
                        Arther_Charging_Effect.SetActive(false);
                    }
                }

                if (mTurret != null)
                {
                    // Works within 0.5 units: takes up to 1 per second from the turret, then feeds
                    // 0.5 per second into shot power while it is below 9. If its own power drops
                    // to this frame's feed amount or less, it undocks and skips the rest of the
                    // frame.
                    if (lv3TargetMov.sqrMagnitude < 0.25f)
                    {
                        float lrRechargeRate = 1.0f * Time.deltaTime;
                        if (mTurret.mrCurrentPower > lrRechargeRate)
                        {
                            // Power only gets clamped when it is already above the cap; at exactly
                            // the cap it still takes this frame's amount, and the next frame
                            // clamps it.
                            if (mrCurrentPower > mrMaxPower)
                            {
                                mrCurrentPower = mrMaxPower;
                            }
                            else
                            {
                                mTurret.mrCurrentPower -= lrRechargeRate;
                                mrCurrentPower += lrRechargeRate;
                            }
                        }

                        lrRechargeRate = 0.5f * Time.deltaTime;
                        if (mrCurrentPower > lrRechargeRate)
                        {
                            if (mTurret.mrShotPower < 9.0f)
                            {
                                mTurret.mrShotPower += lrRechargeRate;
                                mrCurrentPower -= lrRechargeRate;
                            }
                        }
                        else
                        {
                            ReleaseFromDock();
                            return;
                        }

                        // Snaps exactly onto the turret and takes the turret object's facing.
                        mPosition = lv3TargetPos;
                        mVelocity = Vector3.zero;
                        if (mTurret.mTurretObject != null)
                        {
                            transform.forward = mTurret.mTurretObject.transform.forward;
                        }

                        // The turret flag follows whether the robot is close enough, every frame.
                        mTurret.ARTHERDocked = true;
                    }
                    else
                    {
                        mTurret.ARTHERDocked = false;
                    }
                }
            }
            else
            {
                // a hacky catch all
                Arther_Charging_Effect.SetActive(false);

                // Undocked follow: the charging effect is hidden here, so leaving a dock by any
                // route clears it.
                Vector3 lv3RemainingDistance = lv3TargetPos - mPosition;

                float lrRemainingDistance = lv3RemainingDistance.sqrMagnitude;

                // More than 2 units away, velocity eases toward the offset and the nose turns
                // toward it at 5 per second with vertical pitch quartered.
                if (lrRemainingDistance > 2.0f * 2.0f)
                {
                    mVelocity += (lv3RemainingDistance - mVelocity) * Time.deltaTime * 0.1f;
                    mVelocity *= 0.9f;

                    Vector3 lv3Forward = lv3RemainingDistance;
                    lv3Forward.y *= 0.25f;

                    transform.forward += (lv3Forward - transform.forward) * Time.deltaTime * 5.0f;

                    lv3RemainingDistance.Normalize();
                    lv3RemainingDistance *= Time.deltaTime;

                    // World coordinates move by truncated velocity, so components under 1 per
                    // frame leave them unchanged.
                    mWorldX += (long)(mVelocity.x);
                    mWorldY += (long)(mVelocity.y);
                    mWorldZ += (long)(mVelocity.z);
                }

                // Within 2 units the robot counts as settled, turns toward the player's head
                // height with almost no pitch, and sheds 5% of its velocity per frame.
                if (lrRemainingDistance <= 2.0f * 2.0f)
                {
                    mbMoreOrLessInPosition = true;

                    lv3TargetPos = mOwnerScript.mPosition + Vector3.up;

                    lv3RemainingDistance = lv3TargetPos - mPosition;
                    lv3RemainingDistance.Normalize();

                    Vector3 lv3Forward = lv3RemainingDistance;
                    lv3Forward.y *= 0.01f;
                    transform.forward += (lv3Forward - transform.forward) * Time.deltaTime * 1.0f;

                    mVelocity *= 0.95f;
                }
                else
                {
                    mbMoreOrLessInPosition = false;
                }
            }
        }

        // Falling physics samples the block at the robot, lifted 0.15, and the block below, both
        // turned into world coordinates with the offsets captured in Spawn.
        if (meState == eState.eFalling)
        {
            Vector3 lv3Pos = transform.position;

            long lWorldX = mnOffsetX + (long)Mathf.Floor(lv3Pos.x);
            long lWorldY = mnOffsetY + (long)Mathf.Floor(lv3Pos.y + 0.15f);
            long lWorldZ = mnOffsetZ + (long)Mathf.Floor(lv3Pos.z);

            Segment lLocalSegment = WorldScript.instance.GetLocalSegment(lWorldX, lWorldY, lWorldZ);
            Segment lBelowSegment = WorldScript.instance.GetLocalSegment(lWorldX, lWorldY - 1L, lWorldZ);

            if (lLocalSegment != null && lBelowSegment != null && lLocalSegment.IsSegmentInAGoodState() && lBelowSegment.IsSegmentInAGoodState())
            {
                ushort lCubeType = lLocalSegment.GetCube(lWorldX, lWorldY, lWorldZ);
                ushort lBelowCubeType = lBelowSegment.GetCube(lWorldX, lWorldY - 1L, lWorldZ);

                bool lbAir = true;
                bool lbBelowAir = true;
                // Each flag goes false when its block is passable or NULL, so true means a
                // non-passable block.
                if (CubeHelper.IsTypeConsideredPassable(lCubeType) || lCubeType == eCubeTypes.NULL)
                {
                    lbAir = false;
                }

                if (CubeHelper.IsTypeConsideredPassable(lBelowCubeType) || lBelowCubeType == eCubeTypes.NULL)
                {
                    lbBelowAir = false;
                }

                // Both passable: velocity drops by 0.025 per second each frame (velocity is per
                // frame), and the robot tumbles by a fixed 1, 2, 3 degrees per frame.
                if (lbAir == false && lbBelowAir == false)
                {
                    mVelocity.y -= Time.deltaTime * 0.025f;
                    transform.Rotate(new Vector3(1.0f, 2.0f, 3.0f));
                }

                // Passable here with a non-passable block below: resting, so velocity is damped,
                // vertical harder than horizontal.
                if (lbAir == false && lbBelowAir == true)
                {
                    mVelocity.y *= 0.9f;
                    mVelocity.x *= 0.925f;
                    mVelocity.z *= 0.925f;
                }

                // Both non-passable: any downward speed is cancelled and the robot rises by
                // deltaTime each frame until it is clear.
                if (lbAir == true && lbBelowAir == true)
                {
                    if (mVelocity.y < 0.0f)
                    {
                        mVelocity.y = 0.0f;
                    }

                    mVelocity.y += Time.deltaTime;
                }
            }
            else
            {
                // Missing or unready segments add to the recovery timer, which only resets once
                // the robot is no longer falling.
                mrNullTimer += Time.deltaTime;
            }
        }
        else
        {
            mrNullTimer = 0.0f;
        }

        // After 30 seconds of that, the robot is placed 15 units behind the player and stopped.
        if (mrNullTimer > 30.0f)
        {
			Vector3 lv3RecoverPos = WorldScript.instance.localPlayerInstance.transform.position - WorldScript.instance.localPlayerInstance.transform.forward * 15;
			transform.position = lv3RecoverPos;
			mPosition = lv3RecoverPos;
			mVelocity = Vector3.zero;
			mrNullTimer = 0.0f;
        }

        // Velocity is applied once per frame with no deltaTime factor, and mPosition then drives
        // the transform.
        mPosition += mVelocity;
        transform.position = mPosition;
    }
}
