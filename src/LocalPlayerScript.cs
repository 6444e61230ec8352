/*
 * Runs the locally controlled player: it turns input into camera look, movement, building and
 * painting, and keeps the world block position and the shared Player object up to date. Awake and
 * Start build the helper objects that get this script and attach mode-specific components; Spawn
 * or Teleport must then place the player in a WorldFrustrum before movement can run. Each physics
 * step, UpdateMovement copies the script's state into a MovementResolutionData, runs input, orbit,
 * minecart, fly-through, grapple, gravity and several PlayerCollision passes on that copy, and
 * only ApplyMovement writes the result back. Moving platforms registered through RegisterCollider
 * keep Previous, Current and Next snapshots, so the player can ride them. While orbiting and AFK,
 * an IntelliCam routine follows mobs or network players. Console handlers for build values and
 * item or research grants are included.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LocalPlayerScript : MonoBehaviour
{
    /// <summary>
    /// Compared against one component of the normalized eye-to-face vector in GetOrientationFlags;
    /// when the view onto the selected face is steeper than this, the in-plane angle is poorly
    /// defined and rotation 0 is returned instead.
    /// </summary>
    public const float MAX_ORIENTATION_ANGLE = 0.866f;
    /// <summary>
    /// Used to wrap Atan2 results from (-PI, PI] into [0, 2PI) before they are mapped to quarter
    /// turns.
    /// </summary>
    private const float TWOPI = Mathf.PI * 2.0f;

    /// <summary>
    /// Pitch and yaw are written to this holder's local Euler angles in UpdateCamera, and its
    /// forward and right vectors become mForwards and mRight.
    /// </summary>
    public GameObject                PlayerCamHolder;
    public Camera                    PlayerCamera;

    /// <summary>
    /// Instanced once in Start into selectCube and selectFace, unparented, at the world origin.
    /// </summary>
    public GameObject                selectCubePrefab;
    public GameObject                selectFacePrefab;

    /// <summary>
    /// Shown and posed by UpdateCustomPreview only while a custom design is selected with the laser
    /// drill.
    /// </summary>
    public GameObject                customBuildPreview;


    [HideInInspector]
    public Transform                 selectCube;

    [HideInInspector]
    public Transform                 selectFace;

    public float                     BlockPickerResolution = 16.0f;

    public float                     BlockPickerDistance = 64.0f;

    public RotationAxes              axes = RotationAxes.MouseXAndY;
    public float                     sensitivityX = 15F;
    public float                     sensitivityY = 15F;

    public float                     minimumX = -360F;
    public float                     maximumX = 360F;

    public float                     minimumY = -90F;
    public float                     maximumY = 90F;

    /// <summary>
    /// Accumulated pitch in degrees, clamped to [minimumY, maximumY] and applied negated as the
    /// holder's X angle, so positive values look up.
    /// </summary>
    public float                     rotationY = 0F;

    /// <summary>
    /// Divisor for look smoothing: each frame the smoothed look velocity closes 1/MouseSmoothing of
    /// the gap to the raw input, so 2.0 closes half the gap.
    /// </summary>
    public float                     MouseSmoothing = 2.0f;

    /// <summary>
    /// Smoothed per-frame look deltas carried between frames; LastMouseVelX is added to yaw and
    /// LastMouseVelY to rotationY.
    /// </summary>
    public float                     LastMouseVelX;
    public float                     LastMouseVelY;

    /// <summary>
    /// UpdateMovement raises this once it gets past the dead-player check, and ApplyMovement resets
    /// it to 0, so it counts consecutive steps that returned early without committing a move.
    /// </summary>
    public int                       AbandonCounter = 0;

    
    [HideInInspector]
    public WorldFrustrum             mPlayerFrustrum;
    [HideInInspector]
    public Player                    mPlayer;
    [HideInInspector]
    public PlayerCollision           mPlayerCollision;
    [HideInInspector]
    public PlayerBlockPicker         mPlayerBlockPicker;
    [HideInInspector]
    public PlayerBuilder             mBuilder;
    [HideInInspector]
    public PlayerConsumer            mConsumer;

    /// <summary>
    /// Integer world block holding the player's feet; Spawn, Teleport and ApplyMovement (when the
    /// floor of mPosition changes block) write it, and the Player object gets a copy.
    /// </summary>
    [HideInInspector]//these are updated, and should generally be used read-only
    public long                      mWorldX;
    [HideInInspector]
    public long                      mWorldY;
    [HideInInspector]
    public long                      mWorldZ;

    /// <summary>
    /// Position in Unity space, relative to the frustum origin; floor(mPosition) plus the frustum
    /// origin gives mWorldX/Y/Z.
    /// </summary>
    public Vector3                   mPosition;

    private Vector3                  mSpawnPosition;

    /// <summary>
    /// Fractional part of mPosition inside the current block, each axis in [0, 1); ApplyMovement
    /// recomputes it.
    /// </summary>
    public Vector3                   mBlockOffset;

    [HideInInspector]
    public Vector3                   mVelocity;

    /// <summary>
    /// Vertical offset from collision stepping; it is added only to transform.position, never to
    /// mPosition.
    /// </summary>
    public float                     mrStepAdjustment;

    /// <summary>
    /// One-shot request that DoOrbit consumes on the next movement step and then clears.
    /// </summary>
    public bool                      mbToggleOrbit = false;
    public bool                      mbFlyThrough = false;
    public bool                      mbOrbiting = false;

    public bool                      mbRidingCart = false;
    public Minecart_Unity            mRideCart = null;

    /// <summary>
    /// Orbit phase speed and elapsed phase; DoOrbit and IntelliCam advance mrOrbitTime and
    /// GetOrbitPosForTime turns it into a circle offset.
    /// </summary>
    private float                    mrOrbitSpeed = 0.0f;
    private float                    mrOrbitTime = 0.0f;
    public float                     mrOrbitScale = 64.0f;
    public float                     mrOrbitRate = 720.0f;

    /// <summary>
    /// False at the start of each UpdateMovement and on its early exits for a missing or dead
    /// player; true after that until ApplyMovement commits the step.
    /// </summary>
    public  bool                     mbAbandoned = false;
    private int                      mnUpdates = 0;

    public bool                      mbJetPack;
    /// <summary>
    /// In survival, Shift+Jump turns hover mode on at the current height and a plain Jump press
    /// turns it off; hover then holds mrHoverY to within 0.2.
    /// </summary>
    public bool                      mbJetPackHoverMode = false;
    public float                     mrHoverY = 0.0f;
    /// <summary>
    /// Set to -0.05, 0 or +0.05 by the hover controller and added to the gravity it cancels,
    /// nudging the player back toward mrHoverY.
    /// </summary>
    public float                     mrHoverAdjust = 0.0f;

    public int                       mnJetPackTapCount;

    /// <summary>
    /// Gates the Toggle Jetpack button; without it, mbJetPack can still be set by creative mid-air
    /// jumps in UpdateMovement.
    /// </summary>
    public bool                      mbHaveJetPack = false;
    public bool                      mbHasToxicFilter = false;


    /// <summary>
    /// The next four flags are written in ApplyMovement from the movement result; the fluid and
    /// magma flags come from PlayerCollision.CheckPlayerSurroundings after collision.
    /// </summary>
    [HideInInspector]
    public bool                      mbGrounded;
    [HideInInspector]
    public bool                      mbInFluid;
    [HideInInspector]
    public bool                      mbFeetInMagma;
    [HideInInspector]
    public bool                      mbHeadInMagma;

    /// <summary>
    /// Reset to 0 by DoJump and grown by deltaTime in UpdateMovementInput; creative mode only turns
    /// the jetpack on by a mid-air Jump once this exceeds 0.15 s.
    /// </summary>
    private float                    mrTimeSinceJump;
    /// <summary>
    /// Grows while the jetpack is on; in creative, landing with more than 0.5 s accumulated turns
    /// the jetpack off.
    /// </summary>
    private float                    mrJetPackTime;

    [HideInInspector]
    public bool                      mbJumping;

    [HideInInspector]
    public bool                      mbStopped;

    /// <summary>
    /// Grapple state: while mbGrapple is set, ApplyGrapple models a rope of rest length
    /// mrCurrentUnstretchedGrappleLength toward mbGrappleDestination (a Unity-space point).
    /// </summary>
    [HideInInspector]
    public bool                      mbGrapple = false;
    [HideInInspector]
    public Vector3                   mbGrappleSource;
    [HideInInspector]
    public Vector3                   mbGrappleDestination;
    /// <summary>
    /// A value below 1 makes ApplyGrapple cancel the grapple at once and zero the velocity.
    /// </summary>
    [HideInInspector]
    public float                     mrInitialGrappleLength;
    [HideInInspector]
    public float                     mrCurrentUnstretchedGrappleLength;
    [HideInInspector]
    public float                     mrCurrentDistanceToHook;
    /// <summary>
    /// Momentum mode: set after a grapple, when the jetpack is switched off in mid-air, or by the
    /// tutorial leash; horizontal speed then decays slowly and input steers within ±0.15, and
    /// landing clears it.
    /// </summary>
    [HideInInspector]
    public bool                      mbWasGrappling = false;
    /// <summary>
    /// Set once the player has been below the hook; reaching the hook's height afterwards ends the
    /// grapple.
    /// </summary>
    [HideInInspector]
    public bool                      mbGrappleBreakOnY = false;
    /// <summary>
    /// Counts down only while the player is above the hook; the grapple ends when it reaches 0.
    /// </summary>
    [HideInInspector]
    public float                     mrGrappleTimeout = -1.0f;
    [HideInInspector]
    public bool                      mbWinching = false;
    [HideInInspector]
    public float                     mrPostGrappleVelocityX = 0;
    [HideInInspector]
    public float                     mrPostGrappleVelocityZ = 0;
    /// <summary>
    /// Seconds of initial pull toward the hook, during which the winch does not shorten the rope.
    /// </summary>
    [HideInInspector]
    public float                     mrInitialGrappleTugRemaining = 0.0f;

    /// <summary>
    /// Camera directions refreshed by UpdateCamera; the horizontal forms have y removed and are
    /// normalized, falling back to world forward and right when the camera points straight up or
    /// down.
    /// </summary>
    [HideInInspector]
    public Vector3                   mForwards;
    [HideInInspector]
    public Vector3                   mForwardsHorizontal;
    [HideInInspector]
    public Vector3                   mRight;
    [HideInInspector]
    public Vector3                   mRightHorizontal;

    /// <summary>
    /// Cached block types and their segments for the blocks below the feet, at the feet and at the
    /// head; ApplyMovement refreshes them when the player changes block.
    /// </summary>
    [HideInInspector]
    public ushort                    mGroundCube;
    [HideInInspector]
    public Segment                   mGroundSegment;

    [HideInInspector]
    public ushort                    mFootCube;
    [HideInInspector]
    public Segment                   mFootSegment;

    [HideInInspector]
    public ushort                    mHeadCube;
    [HideInInspector]
    public Segment                   mHeadSegment;

    /// <summary>
    /// Set elsewhere when an item is collected; FixedUpdate reads it once, clears it and shows the
    /// pickup message and sound.
    /// </summary>
    [HideInInspector]
    public ItemBase                  mLastCollectedItem;

    /// <summary>
    /// Static, so it stays true after the first Awake of any instance.
    /// </summary>
    public static bool               mbSpawned = false;

    public GameObject                CorpseObject;
    public GameObject                TeleportObject;

    public PlayerStats               mStats;
    public PlayerPainter             mPainter;
    public WeaponSelectScript        mWeaponSelectScript;

    public ParticleSystem            IntellicamParticles;

    /// <summary>
    /// Seconds left during which fall damage is not applied; Update lowers it every frame with no
    /// floor, and Spawn sets 30 while Teleport and Respawn set 5.
    /// </summary>
    public float                     mrDeathDebounce;

    private void Awake()
    {
        // Must run before the PlayerPainter is built, which takes the paint gun from this
        // component.
        mWeaponSelectScript = GetComponent<WeaponSelectScript>();
        // Each helper is built with this script as its owner and reads the shared state fields
        // above.
        mPlayerCollision = new PlayerCollision( this );
        mPlayerBlockPicker = new PlayerBlockPicker( this );
        mBuilder = new PlayerBuilder( this );
        mConsumer = new PlayerConsumer( this );
        mStats = PlayerStats.instance;
        if (mStats==null)
        {
            Debug.LogError("Error, player missing stats? HE IS NOT A NUMBER!");
        }
        mPainter = new PlayerPainter( this, mWeaponSelectScript.PaintGun );
        // Static flag, so other code can see that a local player exists.
        mbSpawned = true;

        if ( WorldScript.meGameMode == eGameMode.eSurvival )
        {
            // Found only in survival; SpawnCorpse clones whatever CorpseObject holds, so other
            // modes rely on the inspector value.
            CorpseObject = transform.Search( "CorpseHolder" ).gameObject;
            CorpseObject.SetActive( false );
        }

        // Kept hidden until Update sees a fresh teleport.
        TeleportObject = transform.Search("TeleporterEffect").gameObject;
        TeleportObject.SetActive(false);

        // IntelliCam particles start with no emission; ToggleOrbit sets it back to 0 when AFK
        // ends.
        IntellicamParticles = GameObject.Find("IntelliCamParticles").GetComponent<ParticleSystem>();
        IntellicamParticles.emissionRate = 0.0f;
    }

    public void SetPlayer( Player player )
    {
        // Must be set before the first committed move, because UpdatePlayer and LookAtCPH write
        // into mPlayer; the builder shares the same Player.
        mPlayer = player;
        mBuilder.mPlayer = player;
    }

    // Use this for initialization
    void Start()
    {
        // Survival adds its player, temperature and dig components here; the dig script gets this
        // script as its owner so it can reach the builder's state.
        if ( WorldScript.meGameMode == eGameMode.eSurvival )
        {
            gameObject.AddComponent<SurvivalPlayerScript>();
            gameObject.AddComponent<SurvivalLocalTemperature>();

            mBuilder.mSurvivalDigScript = (SurvivalDigScript)gameObject.AddComponent<SurvivalDigScript>();
            mBuilder.mSurvivalDigScript.mOwner = this;
        }
        else
        {
            // Outside survival, four camera filter components on the children are destroyed.
            Destroy( gameObject.GetComponentInChildren<CameraFilterPack_AAA_SuperHexagon>() );
            Destroy( gameObject.GetComponentInChildren<CameraFilterPack_Blur_Dithering2x2>() );
            Destroy( gameObject.GetComponentInChildren<CameraFilterPack_Sharpen_Sharpen>() );
            Destroy( gameObject.GetComponentInChildren<CameraFilterPack_Color_BrightContrastSaturation>() );
        }

        if ( GetComponent<Rigidbody>()!=null )
        {
            // Keeps the physics engine from tipping the player; position is driven by this script.
            GetComponent<Rigidbody>().freezeRotation = true;
        }

        selectCube = ((GameObject)Instantiate( selectCubePrefab, Vector3.zero, Quaternion.identity )).transform;
        selectFace = ((GameObject)Instantiate( selectFacePrefab, Vector3.zero, Quaternion.identity )).transform;

        Vector3 playerCamPos = PlayerCamHolder.transform.localPosition;
        // Fixed eye height of 1.745 above the feet; GetOrientationFlags measures from 1.87 above
        // mPosition.
        playerCamPos.y = 1.745f;
        PlayerCamHolder.transform.localPosition = playerCamPos;

        gameObject.AddComponent<PlayerBuildToMeScript>();

        // One-slot arrays that GeneratePreviewMesh fills through ref parameters.
        workshopPreviewMeshes = new Mesh[1];
        workshopPreviewMaterials = new Material[1];

    }

    public void Spawn( WorldFrustrum frustrum, Vector3 spawnpos )
    {
        // The spawn point is given in Unity space, relative to the frustum origin.
        mSpawnPosition = spawnpos;
        mPlayerFrustrum = frustrum;
        mPosition = spawnpos;
        mVelocity = Vector3.zero;

        // The cast truncates toward zero, so spawnpos.x of 3.7 gives block 3 plus the origin.
        mWorldX = (long)spawnpos.x + mPlayerFrustrum.mOriginX;
        mWorldY = (long)spawnpos.y + mPlayerFrustrum.mOriginY;
        mWorldZ = (long)spawnpos.z + mPlayerFrustrum.mOriginZ;

        mGroundSegment = mPlayerFrustrum.GetSegment( mWorldX, mWorldY - 1, mWorldZ );
        mFootSegment = mPlayerFrustrum.GetSegment( mWorldX, mWorldY, mWorldZ );
        mHeadSegment = mPlayerFrustrum.GetSegment( mWorldX, mWorldY + 1, mWorldZ );
        mbGrounded = true;
        mbInFluid = false;
        mbHeadInMagma = false;
        mbFeetInMagma = false;
        mbJumping = false;
        mbWasGrappling = false;

        // Clears the selected weapon and its HUD so the player starts empty-handed.
        WeaponSelectScript.SetNextWeapon( eWeaponType.eNone );

        if ( UIManager.instance == null )
        {
            Debug.LogError( "Missing UIManager.instance?" );
        }
        UIManager.instance.ChangeWeaponRelatedDisplays( eWeaponType.eNone );

        // If any of the three segments isn't loaded yet, the cube caches stay as they were;
        // FixedUpdate only re-polls the segments while mFootSegment is null.
        if ( mGroundSegment == null || mFootSegment == null || mHeadSegment == null )
        {
            mrDeathDebounce = 30.0f;
            return;
        }

        mGroundCube = GetLocalCube( mGroundSegment, mWorldX, mWorldY - 1, mWorldZ );
        mFootCube = GetLocalCube( mFootSegment, mWorldX, mWorldY, mWorldZ );
        mHeadCube = GetLocalCube( mHeadSegment, mWorldX, mWorldY + 1, mWorldZ );

        // Thirty seconds of grace before fall damage can apply after a spawn.
        mrDeathDebounce = 30.0f;
    }


     /// <summary>
     /// While above 0, Update calls LookAtCPH every frame, and each call subtracts deltaTime;
     /// setting it to 2 points the view at the hub for about 2 s.
     /// </summary>
     public float RequestLookAtCPH = 0.0f;



    public void LookAtCPH()
    {
        // The hub is found by its clone name, trying the second name when the first isn't present.
        GameObject cph = GameObject.Find("_CentralPowerHub(Clone)");
        if ( cph == null )
        {
            cph = GameObject.Find("_CentralPowerHub_MB(Clone)");
        }

        if ( cph==null )
        {
            // These early returns skip the countdown, so a pending request keeps retrying until a
            // hub and camera holder exist.
            return;
        }
        if ( PlayerCamHolder == null )
        {
            return;
        }
        RequestLookAtCPH -= Time.deltaTime;

        Vector3 cphPos = cph.transform.position;
        // The direction is not normalized; Player.mLook and mForward get the raw vector, while
        // setting transform.forward uses only its direction.
        Vector3 lookTowards = (cphPos - mPosition);

        mPlayer.mLook = lookTowards;
        mPlayer.mForward = lookTowards;

        PlayerCamHolder.transform.forward = lookTowards;
    }

    private float TeleportDebounce = 0.0f;

    public void Teleport(long x, long y, long z, Vector3 look)
    {
        mWorldX = x;
        mWorldY = y;
        mWorldZ = z;

        // The Player object is updated at once as well, so the networked position jumps without
        // waiting for the next committed move.
        mPlayer.mnWorldX = x;
        mPlayer.mnWorldY = y;
        mPlayer.mnWorldZ = z;

        mPlayer.mBlockOffset = new Vector3( 0.5f, 0.5f, 0.5f );
        mVelocity = Vector3.zero;
        mPlayer.mVelocity = mVelocity;

        // Block corner in Unity space plus 0.5 on each axis, which centres the player in the
        // target block.
        mPosition = mPlayerFrustrum.GetCoordsToUnity(x, y, z) + mPlayer.mBlockOffset;

        mForwards = look;
        mPlayer.mLook = look;
        mPlayer.mForward = look;

        mbGrounded = true;
        mbInFluid = false;
        mbFeetInMagma = false;
        mbHeadInMagma = false;
        mbJumping = false;
        mbWasGrappling = false;
        // Clearing the segment caches stops UpdateMovement; FixedUpdate then looks up fresh
        // segments and resumes only once the destination's foot segment has finished generating.
        mGroundSegment = null;
        mFootSegment = null;
        mHeadSegment = null;

        mrDeathDebounce = 5.0f; //debounce death for five seconds, so your impact doesn't screw you
        // Update checks for exactly 15.0 to show the teleport effect on the first frame, then
        // counts down and hides it at 0.
        TeleportDebounce = 15.0f;
    }

    /// <summary>
    /// Update logs a warning when its own timed work takes longer than this many milliseconds.
    /// </summary>
    int mnAllowedMS = 60;


    //###########################################
    //
    // Movement Code.
    //
    //###########################################
    #region Movement

    void FixedUpdate()
    {
        // Counts physics steps.
        mnUpdates++;

        // Movement needs a cached foot segment; without one the branch below keeps polling the
        // frustum each step.
        if ( mFootSegment != null )
        {
            UpdateMovement();
        }
        else
        {
            if ( mPlayerFrustrum == null )
            {
                Debug.Log( "Error, mPlayerFrustrum just went null?" );
                return;
            }
            // Segments are only taken once the foot segment's initial generation is complete;
            // ground and head may still be null, so each cube lookup is guarded.
            Segment testSegment = mPlayerFrustrum.GetSegment( mWorldX, mWorldY, mWorldZ );
            if ( testSegment != null && testSegment.mbInitialGenerationComplete )
            {
                mGroundSegment = mPlayerFrustrum.GetSegment( mWorldX, mWorldY - 1, mWorldZ );
                mFootSegment = testSegment;
                mHeadSegment = mPlayerFrustrum.GetSegment( mWorldX, mWorldY + 1, mWorldZ );

                if ( mGroundSegment != null )
                {
                    mGroundCube = GetLocalCube( mGroundSegment, mWorldX, mWorldY - 1, mWorldZ );
                }
                if ( mFootSegment != null )
                {
                    mFootCube = GetLocalCube( mFootSegment, mWorldX, mWorldY, mWorldZ );
                }
                if ( mHeadSegment != null )
                {
                    mHeadCube = GetLocalCube( mHeadSegment, mWorldX, mWorldY + 1, mWorldZ );
                }
            }
        }

        //handle item pickup UI
        if ( mLastCollectedItem != null )
        {
            // Copied and cleared first so each collected item produces exactly one message and one
            // sound.
            ItemBase lastTempItem = mLastCollectedItem;
            mLastCollectedItem = null;

            // The scanner suppresses the text message only; the pickup sound below still plays.
            if ( WeaponSelectScript.meActiveWeapon != eWeaponType.eHandheldScanner )
            {
                // Unresearched items are shown as unknown, without their real name.
                string name = "Unknown material";

                if ( mPlayer.mResearch.IsKnown( lastTempItem ) )
                {
                    name = ItemManager.GetItemName( lastTempItem );
                }

                // Common rock pickups get a shorter 0.5 s message so frequent digging doesn't
                // flood the info line; others stay 1.5 s.
                float timeout = 1.5f;

                if ( lastTempItem.mType == ItemType.ItemCubeStack )
                {
                    if ( ((ItemCubeStack)lastTempItem).mCubeType == eCubeTypes.DeepStone )
                    {
                        timeout = 0.5f;
                    }
                    if ( ((ItemCubeStack)lastTempItem).mCubeType == eCubeTypes.RoughHewnRock )
                    {
                        timeout = 0.5f;
                    }
                    if ( ((ItemCubeStack)lastTempItem).mCubeType == eCubeTypes.Rock )
                    {
                        timeout = 0.5f;
                    }
                    if ( ((ItemCubeStack)lastTempItem).mCubeType == eCubeTypes.Rubble )
                    {
                        timeout = 0.5f;
                    }
                }

                // Rubble always shows the SuperDig hint instead of a count.
                if ( name == "Rubble" )
                {
                    UIManager.instance.SetInfoText( "Collected Rubble! Use Left-Ctrl to SuperDig Ores.", 0.5f );
                }
                else if ( PreviousTimeout > 0 )
                {
                    if ( name == mPreviousItemName )
                    {
                        mnPreviousCount += ItemManager.GetCurrentStackSize( lastTempItem );
                    }
                    else
                    {
                        mPreviousItemName = name;
                        mnPreviousCount = ItemManager.GetCurrentStackSize( lastTempItem );
                        PreviousTimeout = 5.0f;
                    }
                    // Argument {1} is the count and {0} the name, giving text like "Collected 5
                    // Copper!".
                    UIManager.instance.SetInfoText( String.Format( "Collected {1} {0}!", name, mnPreviousCount ), timeout );
                }
                else
                {
                    UIManager.instance.SetInfoText( String.Format( "Collected {1} {0}!", name, ItemManager.GetCurrentStackSize( lastTempItem ) ), timeout );
                    mnPreviousCount = 0;
                    mPreviousItemName = name;
                    PreviousTimeout = 5.0f;
                }
            }
            // Resource items play the ore sound; anything else plays the block sound.
            if ( BuildPermissionScript.IsResource( lastTempItem ) )
            {
                AudioHUDManager.instance.OrePickup();
            }
            else
            {
                AudioHUDManager.instance.BlockPickup();
            }
        }

        // Runs every physics step so the custom preview follows the selected face and its computed
        // orientation.
        UpdateCustomPreview();
    }

    /// <summary>
    /// State for merging pickup messages: the last name shown, the seconds left in its window
    /// (counted down in Update) and its running count.
    /// </summary>
    string mPreviousItemName = "";
    float PreviousTimeout = 0;
    int mnPreviousCount = 0;

    /// <summary>
    /// Static flags raised elsewhere and consumed in UpdateWorkshop, which rebuilds the workshop or
    /// custom-build preview once and clears the flag.
    /// </summary>
    public static bool mbWorkshopPreviewDirty = false;

    public static bool mbBuildPreviewDirty = false;

    System.Diagnostics.Stopwatch mUpdateWatch;

    void Update()
    {
        // Counts down every frame and goes negative; FixedUpdate only reads whether it is above 0.
        PreviousTimeout -= Time.deltaTime;


        // Teleport assigns exactly 15.0 and this same frame's countdown below lowers it, so this
        // branch runs on one frame per teleport.
        if ( TeleportDebounce == 15.0f)
        {
            TeleportObject.SetActive(true);

            if (WorldScript.meGameMode == eGameMode.eSurvival)
            {
                // Survival plays a large damage animation as part of the teleport effect.
                SurvivalPlayerScript.instance.DoDamageAnim(512.0f);
            
            }
        }
        if (TeleportDebounce > 0.0f)
        {
            TeleportDebounce -= Time.deltaTime;

            if (TeleportDebounce <= 0.0f)
            {
                TeleportObject.SetActive(false);
            }
        }


        if (RequestLookAtCPH>0.0f)
        {
            LookAtCPH();
        }

        // No floor: the value keeps falling below 0, and fall damage only checks that it is at
        // most 0.
        mrDeathDebounce -= Time.deltaTime;

        // Created lazily and reused; it times only the camera, workshop, builder and input work
        // below.
        if ( mUpdateWatch == null )
        {
            mUpdateWatch = new System.Diagnostics.Stopwatch();
        }
        mUpdateWatch.Reset();
        mUpdateWatch.Start();

        UpdateCamera();

        UpdateWorkshop();

        mBuilder.UnityUpdate();

        // Block picking, building and painting are skipped while the game is paused; camera and
        // workshop checks apply their own gates.
        if ( !UIManager.GamePaused )
        {
            UpdateInteractInput();
        }

        mUpdateWatch.Stop();

        if ( mUpdateWatch.ElapsedMilliseconds > mnAllowedMS )
        {
            Debug.LogWarning(CamDetail.mrTotalTimeElapsed.ToString("F2")+ " - error "+name+" in "+gameObject.name+" just took " + mUpdateWatch.ElapsedMilliseconds +" to update!" );
        }
    }


    public DroppedItemData DropItem( ItemBase item )
    {
        if ( item == null )
        {
            Debug.LogError( "Error, LocalPlayerScript cannot drop null item!" );
        }
        // The item is dropped in the block above the feet, thrown along the view direction at 5
        // times its unit length.
        DroppedItemData temp = ItemManager.instance.DropItem( item, mWorldX, mWorldY + 1, mWorldZ, mForwards * 5.0f );

        if ( temp == null )
        {
            Debug.LogError( "Error, LocalPlayerScript cannot drop null ItemData!" );
        }

        return temp;
    }

    float mrMeteorDebounce = 0.0f;
    GameObject MeteorObject;

    void UpdateInteractInput()
    {

        if ( Console.IsOpen || UIManager.mbEditingTextField )
        {
            return;
        }

        // The picker runs before the building gates below, so the selection markers keep updating
        // even when building is blocked.
        mPlayerBlockPicker.BlockPicker();

        if ( UIManager.AllowBuilding == false )
        {
            return;
        }

        if ( UIManager.DisallowBuildingTimer > 0.0f )
        {
            return;
        }

        // Switching the jetpack off in mid-air enters momentum mode and stores the current
        // horizontal velocity as the post-grapple velocity, so the player keeps drifting with
        // capped steering instead of stopping dead.
        if ( Input.GetButtonDown( "Toggle Jetpack" ) && mbHaveJetPack )
        {
            mbJetPack = !mbJetPack;
            if ( mbJetPack == false )
            {
                if ( !mbGrounded )
                {
                    mbWasGrappling = true;
                    mrPostGrappleVelocityX = mVelocity.x;
                    mrPostGrappleVelocityZ = mVelocity.z;
                }
            }
            else
            {
                mbWasGrappling = false;
            }
            Debug.Log( "Jetpack is " + ((mbJetPack == true) ? "on" : "off") );
        }

        // A glow stick costs 5 suit power and needs more than 5 available; it is thrown from one
        // unit above the feet along the view.
        if ( Input.GetButtonDown( "Glow Stick" ) && UIManager.AllowInteracting && SurvivalPowerPanel.mrSuitPower > 5.0f )
        {
            SurvivalPowerPanel.mrSuitPower -= 5.0f;
            Vector3 pos = mPosition + Vector3.up;
            OldCollectableManager.instance.ThrowGlowstick( pos, mForwards );
        }

        // Only the drill builds and only the paint gun paints; other weapons do nothing here.
        if ( WeaponSelectScript.meActiveWeapon == eWeaponType.eLaserDrill )
        {
            mBuilder.DoBuilding();
        }
        else if ( WeaponSelectScript.meActiveWeapon == eWeaponType.ePaintGun )
        {
            mPainter.DoPainting();
        }
    }

    /// <summary>
    /// Returns a quarter-turn count 0-3 for a block placed on the selected face, from the direction
    /// from the eye (1.87 above the feet) to the face centre; UpdateCustomPreview shifts it into
    /// bits 6-7 of the orientation byte.
    /// </summary>
    public byte GetOrientationFlags()
    {
        Vector3 selectFaceVec = mPlayerBlockPicker.selectFacePos + new Vector3(0.5f, 0.5f, 0.5f);

        Vector3 playerPos = mPosition;
        playerPos.y += 1.87f;

        int faceDirection = mPlayerBlockPicker.selectFaceDir;
        Vector3 offsetVector = selectFaceVec - playerPos;
        Vector3 offsetNormVector = Vector3.Normalize( offsetVector );

        if ( faceDirection == (int)eCubeFace.Top )
        {
            if ( offsetNormVector.y >= -MAX_ORIENTATION_ANGLE )
            {
                // Top face example: an offset toward +X gives angle 0 and rotation (0+1)%4 = 1;
                // toward +Z gives -PI/2, wrapped to 3PI/2, which scales to 3.0 and rounds to 3,
                // then (3+1)%4 = 0.
                float angleYZ = -Mathf.Atan2( offsetNormVector.z, offsetNormVector.x );
                if ( angleYZ < 0 )
                {
                    angleYZ += TWOPI;
                }
                angleYZ /= TWOPI;
                angleYZ *= 4;
                // Adding 0.5 before the byte cast rounds to the nearest quarter; a value of 3.9
                // rounds to 4, and the modulo on the next line maps 4 back to the same result as
                // 0.
                byte rot = (byte)(angleYZ + 0.5f);
                rot = (byte)((rot + 1) % 4);
                return rot;
            }
            else
            {
                return 0;
            }
        }
        else if ( faceDirection == (int)eCubeFace.Bottom )
        {
            if ( offsetNormVector.y <= MAX_ORIENTATION_ANGLE )
            {
                // The bottom face mirrors the top face: the angle is not negated and the offset is
                // 3 instead of 1.
                float angleYZ = Mathf.Atan2( offsetNormVector.z, offsetNormVector.x );
                if ( angleYZ < 0 )
                {
                    angleYZ += TWOPI;
                }
                angleYZ /= TWOPI;
                angleYZ *= 4;
                byte rot = (byte)(angleYZ + 0.5f);
                rot = (byte)((rot + 3) % 4);
                return rot;
            }
            else
            {
                return 0;
            }
        }
        else if ( faceDirection == (int)eCubeFace.North )
        {
            if ( offsetNormVector.z <= MAX_ORIENTATION_ANGLE )
            {
                float angleXY = -Mathf.Atan2( offsetNormVector.y, offsetNormVector.x );
                if ( angleXY < 0 )
                {
                    angleXY += TWOPI;
                }
                angleXY /= TWOPI;
                angleXY *= 4;
                byte rot = (byte)(angleXY + 0.5f);
                rot = (byte)((rot + 1) % 4);
                // Swaps rotations 1 and 3 and leaves 0 and 2 as they are: (1+2)%4 = 3 and (3+2)%4
                // = 1.
                rot = (byte)((rot + (2 * (rot & 1))) % 4);
                return rot;
            }
            else
            {
                return 0;
            }
        }
        else if ( faceDirection == (int)eCubeFace.South )
        {
            if ( offsetNormVector.z >= -MAX_ORIENTATION_ANGLE )
            {
                float angleXY = Mathf.Atan2( offsetNormVector.y, offsetNormVector.x );
                if ( angleXY < 0 )
                {
                    angleXY += TWOPI;
                }
                angleXY /= TWOPI;
                angleXY *= 4;
                byte rot = (byte)(angleXY + 0.5f);
                rot = (byte)((rot + 1) % 4);
                rot = (byte)((rot + (2 * (rot & 1))) % 4);
                return rot;
            }
            else
            {
                return 0;
            }
        }
        else if ( faceDirection == (int)eCubeFace.East )
        {
            if ( offsetNormVector.x <= MAX_ORIENTATION_ANGLE )
            {
                // East and West measure the angle in the Y-Z plane, using y as the second Atan2
                // argument in place of x.
                float angleXY = -Mathf.Atan2( offsetNormVector.z, offsetNormVector.y );
                if ( angleXY < 0 )
                {
                    angleXY += TWOPI;
                }
                angleXY /= TWOPI;
                angleXY *= 4;
                byte rot = (byte)(angleXY + 0.5f);
                rot = (byte)((rot + 1) % 4);
                return rot;
            }
            else
            {
                return 0;
            }
        }
        else if ( (faceDirection == (int)eCubeFace.West) )
        {
            if ( offsetNormVector.x >= -MAX_ORIENTATION_ANGLE )
            {
                float angleXY = Mathf.Atan2( offsetNormVector.z, offsetNormVector.y );
                if ( angleXY < 0 )
                {
                    angleXY += TWOPI;
                }
                angleXY /= TWOPI;
                angleXY *= 4;
                byte rot = (byte)(angleXY + 0.5f);
                rot = (byte)((rot + 3) % 4);
                return rot;
            }
            else
            {
                return 0;
            }
        }
        // Any face value outside the six handled gets rotation 0.
        return 0;
    }

    public void DisableJetPack()
    {
        mbJetPack = false;
        Debug.Log( "Jetpack is off" );
    }

    /// <summary>
    /// Works on a copy of the state; any early return leaves the script's fields untouched, and
    /// only ApplyMovement commits the result.
    /// </summary>
    private void UpdateMovement()
    {
        mbAbandoned = false;

        if ( WorldScript.mLocalPlayer == null )
        {
            return;
        }

        if ( WorldScript.mLocalPlayer.meState == PlayState.Dead )
        {
            return;
        }
        // From here until ApplyMovement succeeds, the step counts as abandoned.
        mbAbandoned = true;
        AbandonCounter++;

        // The vertical velocity before collision drives fall damage, and
        // horizontalCollisionOccurred marks a failed downward resolution.
        float tempPreCollisionYVel = 0.0f;
        bool horizontalCollisionOccurred = false;


        MovementResolutionData data = new MovementResolutionData();

        data.mVelocity = mVelocity;
        data.mPosition = mPosition;
        data.mrStepAdjustment = mrStepAdjustment;
        data.mbGrounded = mbGrounded;
        data.mbGrapple = mbGrapple;
        data.mbWasGrappling = mbWasGrappling;
        data.mbWinching = mbWinching;
        data.mrCurrentUnstretchedGrappleLength = mrCurrentUnstretchedGrappleLength;
        data.mrCurrentDistanceToHook = mrCurrentDistanceToHook;
        data.mbGrappleBreakOnY = mbGrappleBreakOnY;
        data.mrInitialGrappleTugRemaining = mrInitialGrappleTugRemaining;
        data.mrGrappleTimeout = mrGrappleTimeout;
        data.mbJetPack = mbJetPack;
        data.mrJetPackTime = mrJetPackTime;
        data.mrTimeSinceJump = mrTimeSinceJump;
        data.mrPostGrappleVelocityZ = mrPostGrappleVelocityZ;
        data.mrPostGrappleVelocityX = mrPostGrappleVelocityX;
        data.mbInFluid = mbInFluid;
        data.mbHeadInMagma = mbHeadInMagma;
        data.mbFeetInMagma = mbFeetInMagma;
        data.mnRiddenColliderIndex = mnRiddenColliderIndex;
        data.mbOrbiting = mbOrbiting;
        data.mOrbitCentre = mOrbitCentre;
        data.mrOrbitScale = mrOrbitScale;
        data.mrOrbitRate = mrOrbitRate;
        data.mrOrbitSpeed = mrOrbitSpeed;
        data.mrOrbitTime = mrOrbitTime;
        data.mbRidingCart = mbRidingCart;
        data.mRideCart = mRideCart;
        data.mbFlyThrough = mbFlyThrough;
        data.mbGravity = mbGravity;

        //	handle our inputs
        UpdateMovementInput( data );
        // Set when a jump on a teleporter teleports the player; the rest of this step would act on
        // stale state.
        if ( data.mbAbandon )
        {
            return;
        }

        // Orbit and minecart handling run before fly-through, and both may overwrite position,
        // velocity and gravity in data.
        DoOrbit( data );

        DoFlyThrough( data );

        //if in orbit - don't do most stuff.
        if ( data.mbOrbiting || data.mbRidingCart )
        {
            data.mnRiddenColliderIndex = -1;
            data.mbGrapple = false;
            data.mbWasGrappling = false;
            data.mbFeetInMagma = false;
            data.mbHeadInMagma = false;
            data.mbInFluid = false;
            data.mbWinching = false;
            data.mrStepAdjustment = 0.0f;

            ApplyMovement( data );

            return;
        }

        //final collider coords passed before inspection
        for ( int lint = mColliders.Count, i = 0; i < lint; i++ )
        {
            PlayerColliderInfo info = mColliders[ i ];
            if ( info == null )
            {
                continue;
            }
            info.NextToCurrent();
        }

        PlayerColliderInfo ridden = null;
        // The index comes from the last committed move; an unregistered slot is null, and the null
        // check below handles that.
        if ( data.mnRiddenColliderIndex >= 0 )
        {
            ridden = mColliders[ data.mnRiddenColliderIndex ];
        }
        if ( ridden != null && ridden.Current.mbUpdated )
        {
            PlayerColliderCoords Current = ridden.Current;
            PlayerColliderCoords Previous = ridden.Previous;

            // The displacement mixes block and fractional parts: Previous X 10 with offset 0.9 and
            // Current X 11 with offset 0.1 give 1 + (0.1 - 0.9) = 0.2.
            float lrxdiff = Current.mnX - Previous.mnX + (Current.mrOffsetX - Previous.mrOffsetX);
            float lrydiff = Current.mnY - Previous.mnY + (Current.mrOffsetY - Previous.mrOffsetY);
            float lrzdiff = Current.mnZ - Previous.mnZ + (Current.mrOffsetZ - Previous.mrOffsetZ);

            if ( lrxdiff != 0.0f || lrydiff != 0.0f || lrzdiff != 0.0f )
            {
                data.mPosition.x += lrxdiff;
                data.mPosition.y += lrydiff;
                data.mPosition.z += lrzdiff;

                // Top surface of the ridden collider in Unity space; a player less than 0.001
                // above it is raised to exactly 0.001 above, keeping a small gap after the
                // platform moves.
                float lrbr = Current.mnY - mPlayerFrustrum.mOriginY + Current.mrSizeY + Current.mrOffsetY;
                if ( data.mPosition.y > lrbr && data.mPosition.y < lrbr + 0.001f )
                {
                    data.mPosition.y = lrbr + 0.001f;
                }
            }
        }

        // Survival tutorial leash: until the tutorial state reaches the value tested here, a
        // player more than 7.5 blocks from the central power hub is pulled back; a hub X of 0 ends
        // the step without committing.
        if ( WorldScript.meGameMode == eGameMode.eSurvival && SurvivalPlayerScript.meTutorialState != SurvivalPlayerScript.eTutorialState.NowFuckOff )
        {
            if ( CentralPowerHub.mnCPH_X == 0 )
            {
                return;
            }

            float lrdist = 7.5f;

            long lnx = mWorldX - CentralPowerHub.mnCPH_X;
            long lny = mWorldY - CentralPowerHub.mnCPH_Y;
            long lnz = mWorldZ - CentralPowerHub.mnCPH_Z;

            // The hub block centre is used on X and Z (minus 0.5); Y uses the raw block offset,
            // measuring from the hub block's base.
            float lrdx = lnx + mBlockOffset.x - 0.5f;
            float lrdy = lny + mBlockOffset.y;
            float lrdz = lnz + mBlockOffset.z - 0.5f;

            float dist = lrdx * lrdx + lrdy * lrdy + lrdz * lrdz;

            if ( dist > lrdist * lrdist )
            {
                // The pull aims at the hub with a +2 upward bias and is scaled to length 0.2; a
                // player 10 blocks east gets (-10, 2, 0) normalized times 0.2, about (-0.196,
                // 0.039, 0).
                data.mVelocity = new Vector3( -lnx, -lny + 2, -lnz );
                data.mbWasGrappling = true;
                data.mbGrounded = false;
                data.mVelocity.Normalize();
                data.mVelocity *= 0.2f;
            }
        }

        if ( !data.mbGrapple )
        {
            if ( data.mbJetPack )
            {
                // In creative, the jetpack turns itself off once the player is grounded after more
                // than 0.5 s of use.
                data.mrJetPackTime += Time.deltaTime;

                if ( WorldScript.meGameMode == eGameMode.eCreative )
                {
                    if ( data.mbGrounded && data.mrJetPackTime > 0.5f )
                    {
                        data.mbJetPack = false;
                    }
                }
            }
            else
            {
                data.mrJetPackTime = 0.0f;

                if ( !data.mbGrounded )
                {
                    if ( WorldScript.meGameMode == eGameMode.eCreative )
                    {
                        // A creative mid-air Jump at least 0.15 s after the last jump switches the
                        // jetpack on.
                        if ( Input.GetButtonDown( "Jump" ) && data.mrTimeSinceJump > 0.15f )
                        {
                            data.mbJetPack = true;
                        }
                    }
                }
            }
        }

        if ( data.mbGrapple )
        {
            ApplyGrapple( data );
        }
        else if ( data.mbWasGrappling || (data.mbJetPack && !data.mbGrounded) )
        {
            // Momentum drag: each step keeps (1 - 0.15 dt) of the horizontal velocity, about 86%
            // after one second at 60 steps.
            data.mVelocity.x *= (1 - 0.15f * Time.deltaTime);
            data.mVelocity.z *= (1 - 0.15f * Time.deltaTime);
        }

        //	Record where the player was vertically before move
        tempPreCollisionYVel = data.mVelocity.y;

        // Airborne: gravity first, then collision; a collider hit nudges the position and resolves
        // again from that point.
        if ( !data.mbGrounded ) //not grounded.
        {
            UpdateGravity( data );
            if ( data.mbAbandon )
            {
                return;
            }

            //Check for horizontal and vertical movement.
            Vector3 restart_velocity = data.mVelocity;
            // Kept so a failed resolution can retry from the pre-collision state.
            Vector3 restart_position = data.mPosition;

            PlayerCollision.ResolveMovementResults cresults = mPlayerCollision.ResolveMovement( false, true, false, data.mVelocity, data.mPosition, data.mrStepAdjustment );
            if ( cresults.mbAbandon )
            {
                return;
            }

            if ( cresults.mbHitCollider )
            {
                data.mPosition.x += cresults.mrColliderHitAdjustmentX;
                data.mPosition.y += cresults.mrColliderHitAdjustmentY;
                data.mPosition.z += cresults.mrColliderHitAdjustmentZ;

                restart_position = data.mPosition;

                cresults = mPlayerCollision.ResolveMovement( false, true, true, data.mVelocity, data.mPosition, data.mrStepAdjustment );
            }

            data.mVelocity = cresults.mVelocity;
            data.mrStepAdjustment = cresults.mrStepAdjustment;
            data.mPosition = cresults.mPosition;
            if ( cresults.RiddenCollider != null )
            {
                data.mnRiddenColliderIndex = cresults.RiddenCollider.mnIndex;
            }
            else
            {
                data.mnRiddenColliderIndex = -1;
            }
            // When the full move can't be resolved while falling, a vertical-only retry from the
            // saved state runs; if that also fails, the landing and fall-damage branch below is
            // taken.
            if ( cresults.mbResolutionSuccessful == false )
            {
                if ( restart_velocity.y < 0.0f )
                {
                    restart_velocity.x = 0;
                    restart_velocity.z = 0;

                    PlayerCollision.ResolveMovementResults vresults = mPlayerCollision.ResolveMovement( true, true, true, restart_velocity, restart_position, data.mrStepAdjustment );
                    if ( vresults.mbAbandon )
                    {
                        return;
                    }

                    if ( vresults.mbResolutionSuccessful == false )
                    {
                        horizontalCollisionOccurred = true;
                    }
                }
            }
        }
        else
        {
            // Grounded: horizontal movement is resolved first, then gravity alone from a zero
            // velocity, and the two results are combined.
            PlayerCollision.ResolveMovementResults cresults = mPlayerCollision.ResolveMovement( false, false, false, data.mVelocity, data.mPosition, data.mrStepAdjustment );
            if ( cresults.mbAbandon )
            {
                return;
            }

            if ( cresults.mbHitCollider )
            {
                data.mPosition.x += cresults.mrColliderHitAdjustmentX;
                data.mPosition.y += cresults.mrColliderHitAdjustmentY;
                data.mPosition.z += cresults.mrColliderHitAdjustmentZ;
                cresults = mPlayerCollision.ResolveMovement( false, true, true, data.mVelocity, data.mPosition, data.mrStepAdjustment );
            }

            if ( cresults.RiddenCollider != null )
            {
                data.mnRiddenColliderIndex = cresults.RiddenCollider.mnIndex;
            }
            else
            {
                data.mnRiddenColliderIndex = -1;
            }

            data.mVelocity = cresults.mVelocity;
            data.mrStepAdjustment = cresults.mrStepAdjustment;
            data.mPosition = cresults.mPosition;

            // Horizontal result saved before the gravity-only pass reuses data.mVelocity.
            Vector3 museVelocity = data.mVelocity;

            data.mVelocity = new Vector3( 0, 0, 0 );
            UpdateGravity( data );
            if ( data.mbAbandon )
            {
                return;
            }

            cresults = mPlayerCollision.ResolveMovement( false, true, true, data.mVelocity, data.mPosition, data.mrStepAdjustment );
            if ( cresults.mbAbandon )
            {
                return;
            }

            data.mVelocity = cresults.mVelocity;
            data.mrStepAdjustment = cresults.mrStepAdjustment;
            data.mPosition = cresults.mPosition;

            if ( cresults.RiddenCollider != null )
            {
                data.mnRiddenColliderIndex = cresults.RiddenCollider.mnIndex;
            }
            else
            {
                data.mnRiddenColliderIndex = -1;
            }

            // Any vertical movement left in the gravity pass beyond ±0.001 means there is no floor
            // under the player, so they are no longer grounded.
            if ( cresults.mVelocityBackup.y < -0.001f || cresults.mVelocityBackup.y > 0.001f )
            {
                data.mbGrounded = false;
            }

            data.mVelocity.x = museVelocity.x;
            // The final vertical speed is the first pass's vertical speed plus the gravity pass's
            // result; horizontal comes only from the first pass.
            data.mVelocity.y = museVelocity.y + data.mVelocity.y;
            data.mVelocity.z = museVelocity.z;
        }

        PlayerSurroundings surroundings = mPlayerCollision.CheckPlayerSurroundings();
        // If the surroundings can't be read, the step ends uncommitted.
        if ( surroundings.Failed )
        {
            return;
        }

        data.mbInFluid = surroundings.FeetInFluid;
        data.mbFeetInMagma = surroundings.FeetInMagma;
        data.mbHeadInMagma = surroundings.HeadInMagma;

        //apply extra drag if in fluid
        if ( data.mbInFluid )
        {
            // Fluid drag pulls vertical speed toward ±0.05 at 0.5 per second without crossing it:
            // -0.2 becomes -0.19 after a 0.02 s step and stops at -0.05.
            if ( data.mVelocity.y < -0.05f )
            {
                data.mVelocity.y += 0.5f * Time.deltaTime;
                if ( data.mVelocity.y > -0.05f )
                {
                    data.mVelocity.y = -0.05f;
                }
            }
            if ( data.mVelocity.y > 0.05f )
            {
                data.mVelocity.y -= 0.5f * Time.deltaTime;
                if ( data.mVelocity.y < 0.05f )
                {
                    data.mVelocity.y = 0.05f;
                }
            }
        }
        // Tiny vertical speeds snap to exactly 0; creative jumping requires the vertical speed to
        // equal 0.0.
        if ( Mathf.Abs( data.mVelocity.y ) < 0.00001f )
        {
            data.mVelocity.y = 0;
        }

        // Stepping off a ridden collider adds its velocity once, so the player keeps the
        // platform's momentum.
        if ( ridden != null && data.mnRiddenColliderIndex == -1 )
        {
            data.mVelocity.x += ridden.Current.mrVelocityX * Time.deltaTime;
            data.mVelocity.y += ridden.Current.mrVelocityY * Time.deltaTime;
            data.mVelocity.z += ridden.Current.mrVelocityZ * Time.deltaTime;
        }

        // Boarding a collider subtracts its horizontal velocity once, so the platform's own motion
        // isn't added twice.
        if ( ridden == null && data.mnRiddenColliderIndex >= 0 )
        {
            PlayerColliderInfo info = mColliders[ data.mnRiddenColliderIndex ];
            data.mVelocity.x -= info.Current.mrVelocityX * Time.deltaTime;
            data.mVelocity.z -= info.Current.mrVelocityZ * Time.deltaTime;
        }

        // False means the destination segments weren't ready; nothing was committed and the stats
        // below are skipped.
        if ( !ApplyMovement( data ) )
        {
            return;
        }

        // The Y coordinate minus a fixed constant gives the depth value compared against the
        // stored records; a new deepest or highest record triggers the depth achievement check.
        long lnDepth = mWorldY - 4611686017890516992L;
        if ( lnDepth < mStats.DeepestDepthThisGame )
        {
            mStats.DeepestDepthThisGame = lnDepth;
        }
        if ( lnDepth < mStats.DeepestDepth )
        {
            mStats.DeepestDepth = lnDepth;
            Achievements.instance.CheckDepthBasedAchievements( lnDepth );
        }
        if ( lnDepth > mStats.HighestAltitude )
        {
            mStats.HighestAltitude = lnDepth;
            Achievements.instance.CheckDepthBasedAchievements( lnDepth );
        }

        // Uses the velocity just committed; fly-through below reads this flag.
        if ( mVelocity.magnitude < 0.01f )
        {
            mbStopped = true;
        }
        else
        {
            mbStopped = false;
        }

        // Fly-through applies its own drift straight to mPosition after the commit: it rises 2
        // units per second when stopped and sinks 0.5 per second when moving.
        if ( mbFlyThrough )
        {
            if ( mbStopped )
            {
                mPosition.y += 2.0f * Time.deltaTime;
            }
            else
            {
                mPosition.y -= 0.5f * Time.deltaTime;
            }
        }

        if ( horizontalCollisionOccurred && !mbGrounded )
        {
            if ( tempPreCollisionYVel < -0.25f && WorldScript.meGameMode == eGameMode.eSurvival && !mbGrounded )
            {
                // Fall damage is ((|vy| + 0.5)^4) * 50 - 7.5: a vertical speed of -0.5 gives 1*50
                // - 7.5 = 42.5 damage, and -0.25 gives about 8.3.
                float lrdmg = -tempPreCollisionYVel;

                lrdmg += 0.5f;
                lrdmg *= lrdmg;
                lrdmg *= lrdmg;
                lrdmg *= 50.0f;
                lrdmg -= 7.5f;

                // Damage applies only once the death grace has run out; the damage animation plays
                // at twice the damage.
                if ( lrdmg > 0 && mrDeathDebounce <= 0.0f )
                {
                    SurvivalPlayerScript.instance.DoDamageAnim( lrdmg * 2.0f );
                    SurvivalPowerPanel.Hurt( lrdmg, false );

                    AudioHUDManager.instance.DoBoneBreak( transform.gameObject.transform.position);

                    // Health below zero kills the player, and a corpse is left at the player's
                    // position.
                    if ( SurvivalPowerPanel.CurrentHealth < 0.0f )
                    {
                        SurvivalPlayerScript.instance.Die( "Died from repeated impacts!" );
                        SpawnDefaultCorpse();
                    }
                }
            }
            // The failed downward resolution is treated as landing; travelled distance is scaled
            // to 60 steps per second.
            mbGrounded = true;
            mStats.DistanceTravelled += mVelocity.magnitude * Time.deltaTime * 60.0f;
        }

        // Touching ground without a grapple ends momentum mode.
        if ( mbGrounded && !mbGrapple )
        {
            mbWasGrappling = false;
        }
    }

    /// <summary>
    /// Commits a resolved movement and returns false, changing nothing, when the player would enter
    /// a block whose segments aren't ready.
    /// </summary>
    public bool ApplyMovement(MovementResolutionData data)
    {
        Vector3 pos = data.mPosition;

        float lrpx = pos.x;
        float lrpy = pos.y;
        float lrpz = pos.z;

        // Floor, not truncation, so a negative fractional position maps to the lower block.
        long lnx = (long)UnityEngine.Mathf.Floor(pos.x) + mPlayerFrustrum.mOriginX;
        long lny = (long)UnityEngine.Mathf.Floor(pos.y) + mPlayerFrustrum.mOriginY;
        long lnz = (long)UnityEngine.Mathf.Floor(pos.z) + mPlayerFrustrum.mOriginZ;

        // While orbiting, the world block is updated without any segment checks, so the player can
        // pass over unloaded terrain.
        if ( mbOrbiting )
        {
            mWorldX = lnx;
            mWorldY = lny;
            mWorldZ = lnz;
        }
        else if ( (lnx != mWorldX) || (lny != mWorldY) || (lnz != mWorldZ) )
        {
            Segment lSegG = mPlayerFrustrum.GetSegment( lnx, lny - 1, lnz );
            Segment lSegF = mPlayerFrustrum.GetSegment( lnx, lny, lnz );
            Segment lSegH = mPlayerFrustrum.GetSegment( lnx, lny + 1, lnz );

            // All three segments must exist, have finished generating and not be destroyed;
            // otherwise the move is refused and the player stays where they were.
            if ( lSegG == null ||
                lSegF == null ||
                lSegH == null ||
                !lSegG.mbInitialGenerationComplete ||
                !lSegF.mbInitialGenerationComplete ||
                !lSegH.mbInitialGenerationComplete ||
                lSegG.mbDestroyed || lSegF.mbDestroyed || lSegH.mbDestroyed )
            {
                Debug.Log( "Moving too fast?" );
                return false;
            }


            ushort t_ground = GetLocalCube( lSegG, lnx, lny - 1, lnz );
            ushort t_foot = GetLocalCube( lSegF, lnx, lny, lnz );
            ushort t_head = GetLocalCube( lSegH, lnx, lny + 1, lnz );

            mGroundCube = t_ground;
            mGroundSegment = lSegG;

            mFootCube = t_foot;
            mFootSegment = lSegF;

            mHeadCube = t_head;
            mHeadSegment = lSegH;

            mWorldX = lnx;
            mWorldY = lny;
            mWorldZ = lnz;


        }

        mVelocity = data.mVelocity;
        mPosition = pos;
        mrStepAdjustment = data.mrStepAdjustment;

        // The step adjustment moves only the rendered transform; mPosition and the block offset
        // ignore it.
        transform.position = pos + new Vector3(0, mrStepAdjustment, 0);
        mBlockOffset.x = pos.x - Mathf.Floor( pos.x );
        mBlockOffset.y = pos.y - Mathf.Floor( pos.y );
        mBlockOffset.z = pos.z - Mathf.Floor( pos.z );

        mbGrounded = data.mbGrounded;
        mbGrapple = data.mbGrapple;
        mbWasGrappling = data.mbWasGrappling;
        mbWinching = data.mbWinching;
        mbGrappleBreakOnY = data.mbGrappleBreakOnY;
        mrCurrentDistanceToHook = data.mrCurrentDistanceToHook;
        mrCurrentUnstretchedGrappleLength = data.mrCurrentUnstretchedGrappleLength;
        mrInitialGrappleTugRemaining = data.mrInitialGrappleTugRemaining;
        mrGrappleTimeout = data.mrGrappleTimeout;

        mbHeadInMagma = data.mbHeadInMagma;
        mbFeetInMagma = data.mbFeetInMagma;
        mbInFluid = data.mbInFluid;

        mrPostGrappleVelocityX = data.mrPostGrappleVelocityX;
        mrPostGrappleVelocityZ = data.mrPostGrappleVelocityZ;

        mnRiddenColliderIndex = data.mnRiddenColliderIndex;

        mOrbitCentre = data.mOrbitCentre;
        mrOrbitScale = data.mrOrbitScale;
        mrOrbitRate = data.mrOrbitRate;
        mrOrbitSpeed = data.mrOrbitSpeed;
        mrOrbitTime = data.mrOrbitTime;

        mbRidingCart = data.mbRidingCart;
        mRideCart = data.mRideCart;

        mbOrbiting = data.mbOrbiting;
        mbFlyThrough = data.mbFlyThrough;
        mbGravity = data.mbGravity;

        // Switching off goes through DisableJetPack so it is logged; switching on is copied
        // directly.
        if ( mbJetPack && !data.mbJetPack )
        {
            DisableJetPack();
        }
        else if ( !mbJetPack && data.mbJetPack )
        {
            mbJetPack = data.mbJetPack;
        }

        mrJetPackTime = data.mrJetPackTime;
        mrTimeSinceJump = data.mrTimeSinceJump;

        // DoJump sets this flag, so the jump counter goes up once for each jump that is committed.
        if ( data.mbHasJumped )
        {
            mStats.TimesJumped++;
        }

        for ( int lint = mColliders.Count, i = 0; i < lint; i++ )
        {
            PlayerColliderInfo info = mColliders[ i ];
            if ( info == null )
            {
                continue;
            }
            // Current becomes Previous only after a committed move, so the next platform
            // displacement is measured from this point.
            info.CurrentToPrevious();
        }

        // Mirrors the committed state into the Player object.
        UpdatePlayer();

        mbAbandoned = false;
        AbandonCounter = 0;
        return true;
    }

    /// <summary>
    /// Rope model: below the hook the winch reels in at 10 units per second and stretching pulls
    /// the player in; above the hook the rope just follows the distance until the timeout ends the
    /// grapple.
    /// </summary>
    private void ApplyGrapple( MovementResolutionData data )
    {
        Vector3 toHook = mbGrappleDestination - data.mPosition;
        float lrDistanceToHook = toHook.magnitude;

        if ( mrInitialGrappleLength < 1.0f )
        {
            data.mVelocity = Vector3.zero;
            data.mbGrapple = false;
            data.mbWinching = false;
            return;
        }

        float lrUnstretchedLength = data.mrCurrentUnstretchedGrappleLength;
        float lrWinchSpeed = 10.0f;

        // Initial tug: the velocity gains 0.5 per second toward the hook and the winch is held
        // still.
        if ( data.mrInitialGrappleTugRemaining > 0.0f )
        {
            data.mrInitialGrappleTugRemaining -= Time.deltaTime;
            toHook.Normalize();
            data.mVelocity = data.mVelocity + toHook * Time.deltaTime * 0.5f;
            lrWinchSpeed = 0.0f;
        }

        // Dropping below the hook arms the break-on-height rule and starts winching.
        bool lbAboveHook = data.mPosition.y > mbGrappleDestination.y;
        if ( !lbAboveHook )
        {
            data.mbGrappleBreakOnY = true;
            data.mbWinching = true;
        }
        else
        {
            lrWinchSpeed = 0.0f;
            data.mrGrappleTimeout -= Time.deltaTime;
            if ( data.mrGrappleTimeout <= 0.0f )
            {
                data.mbGrapple = false;
                data.mbWinching = false;
                return;
            }
        }

        float lrNewLength = lrUnstretchedLength - lrWinchSpeed * Time.deltaTime;
        // The grapple ends when the rope would fall under 0.5, or when a player who was below the
        // hook rises to its height.
        if ( lrNewLength < 0.5f || (data.mPosition.y >= mbGrappleDestination.y && data.mbGrappleBreakOnY) )
        {
            data.mbGrapple = false;
            data.mbWinching = false;
            return;
        }

        // Distance after this step's predicted move, which decides between slack and stretch.
        Vector3 nextToHook = mbGrappleDestination - (data.mPosition + data.mVelocity * Time.deltaTime);
        float lrNextDistance = nextToHook.magnitude;
        if ( lrNextDistance > lrNewLength )
        {
            if ( lbAboveHook )
            {
                // Above the hook the rope only lengthens to match, so there is no pull.
                lrNewLength = lrNextDistance;
            }
            else
            {
                float lrStretch = lrNextDistance / lrNewLength;
                // Example: rest length 10 winched to 9.8, predicted distance 12.25, stretch 1.25,
                // blend 0.1 + 0.9/1.25 = 0.82 gives 9.836; more stretch means a smaller blend, so
                // the winch gains less under tension.
                lrNewLength = Mathf.Lerp( lrUnstretchedLength, lrNewLength, 0.1f + 0.9f / lrStretch );
                lrStretch = lrNextDistance / lrNewLength;
                if ( lrStretch > 1.5f )
                {
                    lrStretch = 1.5f;
                }
                // The pull uses the raw, unnormalized hook vector, so it grows with distance;
                // stretch is capped at 1.5.
                data.mVelocity = data.mVelocity + nextToHook * lrStretch * 0.1f * Time.deltaTime;
            }
        }
        else
        {
            // With slack the rest length snaps to the predicted distance.
            lrNewLength = lrNextDistance;
        }

        data.mrCurrentUnstretchedGrappleLength = lrNewLength;
        data.mrCurrentDistanceToHook = lrDistanceToHook;

        // Any upward speed from the rope lifts the player off the ground.
        if ( data.mVelocity.y > 0.0f )
        {
            data.mbGrounded = false;
        }
    }

    public void SpawnDefaultCorpse()
    {
        GameObject corpse = SpawnCorpse();
        corpse.SetActive( true );

        Vector3 corpseForward = WorldScript.mLocalPlayer.mForward;
        // The facing keeps a tiny, sign-flipped vertical part, so the corpse faces almost
        // horizontally.
        corpseForward.y *= -0.01f;
        corpseForward.Normalize();
        corpse.transform.forward = corpseForward;
    }

    public GameObject SpawnCorpse()
    {
        if ( WorldScript.meGameMode == eGameMode.eSurvival )
        {
            // Survival unlocks the survive-death achievement each time a corpse is made.
            Achievements.instance.UnlockAchievement( Achievements.eAchievements.eSurviveDeath, false );
        }

        GameObject corpse = Instantiate<GameObject>( CorpseObject );

        // The skin is looked up by the player's current skin index and loaded from Resources; if
        // it can't be loaded, the clone keeps its default materials.
        string skinName = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>().SkinNames[ mPlayer.mnCurrentSkin ];
        Material skin = Resources.Load( "PlayerSkins/" + skinName ) as Material;
        if ( skin != null )
        {
            // Renderer.materials returns a copy, so the array is changed and assigned back; only
            // the first slot of the LOD0 renderer is replaced.
            Material[] materials = corpse.transform.Search( "space_01_LOD0" ).GetComponent<Renderer>().materials;
            materials[ 0 ] = skin;
            corpse.transform.Search( "space_01_LOD0" ).GetComponent<Renderer>().materials = materials;
            corpse.transform.Search( "space_01_LOD1" ).GetComponent<Renderer>().material = skin;
            corpse.transform.Search( "space_01_LOD2" ).GetComponent<Renderer>().material = skin;
        }

        corpse.transform.position = transform.position;
        // The corpse is placed at the rendered transform, step adjustment included, and destroys
        // itself after 3600 s.
        corpse.AddComponent<DestroyObjectAfterTime>().mrLife = 3600.0f;
        return corpse;
    }

    /// <summary>
    /// Both look and forward get the camera direction.
    /// </summary>
    private void UpdatePlayer()
    {
        mPlayer.mnWorldX = mWorldX;
        mPlayer.mnWorldY = mWorldY;
        mPlayer.mnWorldZ = mWorldZ;
        mPlayer.mBlockOffset = mBlockOffset;
        mPlayer.mForward = mForwards;
        mPlayer.mVelocity = mVelocity;
        mPlayer.mLook = mForwards;
    }

    /// <summary>
    /// Working copy of every field movement may change, passed by reference through the movement
    /// steps; ApplyMovement copies it back.
    /// </summary>
    public class MovementResolutionData
    {
        public Vector3                   mVelocity;
        public Vector3                   mPosition;

        public float                     mrStepAdjustment;

        public bool                      mbGrounded;
        public bool                      mbGrapple;
        public bool                      mbWasGrappling;
        public bool                      mbWinching;
        public float                     mrCurrentUnstretchedGrappleLength;
        public float                     mrCurrentDistanceToHook;
        public bool                      mbGrappleBreakOnY;
        public float                     mrInitialGrappleTugRemaining;
        public float                     mrGrappleTimeout;

        public bool                      mbJetPack;
        public float                     mrJetPackTime;
        public float                     mrTimeSinceJump;
        /// <summary>
        /// Set by DoJump and read by ApplyMovement to count jumps.
        /// </summary>
        public bool                      mbHasJumped;

        public float                     mrPostGrappleVelocityZ;
        public float                     mrPostGrappleVelocityX;

        public bool                      mbInFluid;
        public bool                      mbFeetInMagma;
        public bool                      mbHeadInMagma;
        public int                       mnRiddenColliderIndex;

        /// <summary>
        /// Set by input handling when the step must stop at once, as after a teleporter jump.
        /// </summary>
        public bool                      mbAbandon;

        public bool                      mbOrbiting;
        public Vector3                   mOrbitCentre;
        public float                     mrOrbitScale = 64.0f;
        public float                     mrOrbitRate = 720.0f;
        public float                     mrOrbitSpeed;
        public float                     mrOrbitTime;
        public bool                      mbRidingCart = false;
        public Minecart_Unity            mRideCart = null;
        public bool                      mbFlyThrough = false;
        public bool                      mbGravity;
    }

    private void DoJump(MovementResolutionData data, float lrSpeedMul)
    {
        // Example with jump speed 10, gravity 1 and multiplier 1: (10 + 1) * 0.032 = 0.352.
        data.mVelocity.y = (WorldScript.instance.mWorldData.mrJumpSpeed * lrSpeedMul + WorldScript.instance.mWorldData.mrGravity) * 0.032f;
        data.mbGrounded = false;
        data.mrTimeSinceJump = 0.0f;
        data.mbHasJumped = true;
    }

    private void CheckGravityLimits( MovementResolutionData data )
    {
        // Clamps vertical speed to ±mrMaxFallingSpeed * deltaTime in both directions, so upward
        // speed is capped as well.
        if ( data.mVelocity.y < -WorldScript.instance.mWorldData.mrMaxFallingSpeed * Time.deltaTime )
        {
            data.mVelocity.y = -WorldScript.instance.mWorldData.mrMaxFallingSpeed * Time.deltaTime;
        }
        if ( data.mVelocity.y > WorldScript.instance.mWorldData.mrMaxFallingSpeed * Time.deltaTime )
        {
            data.mVelocity.y = WorldScript.instance.mWorldData.mrMaxFallingSpeed * Time.deltaTime;
        }
    }

    /// <summary>
    /// Turned off by orbiting, minecart riding and fly-through, and turned back on when they end.
    /// </summary>
    [HideInInspector]
    public bool mbGravity = true;
    private void UpdateGravity( MovementResolutionData data )
    {
        if ( data.mbGravity )
        {
            // Gravity is skipped only while grappling and winching together.
            if ( !data.mbGrapple || !data.mbWinching )
            {
                if ( WorldScript.meGameMode != eGameMode.eSurvival )
                {
                    // Outside survival an active jetpack cancels gravity completely.
                    if ( data.mbJetPack )
                    {
                        return;
                    }
                }

                if ( data.mbInFluid )
                {
                    // In fluid, gravity acts at one tenth strength.
                    data.mVelocity.y -= WorldScript.instance.mWorldData.mrGravity * Time.deltaTime * 0.1f;
                }
                else
                {
                    data.mVelocity.y -= WorldScript.instance.mWorldData.mrGravity * Time.deltaTime;
                }
                CheckGravityLimits( data );
            }
        }
    }

    /// <summary>
    /// Get the cube at the given world coordinates for the given segment.
    /// doesn't check if the block is still in the segment it gave.
    /// if segment is empty or not complete, it returns cube type 1
    /// </summary>
    /// <param name="segment"></param>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="z"></param>
    public ushort GetLocalCube( Segment segment, long x, long y, long z )
    {
        if ( segment == null )
        {
            Debug.LogError( "Error, segment was null in GetLocalCube" );
        }
        // Segment-local indices are world coordinates minus the segment base: world X 37 with base
        // 32 gives 5.
        int lvx = (int)(x - segment.baseX);
        int lvy = (int)(y - segment.baseY);
        int lvz = (int)(z - segment.baseZ);

        // Indices outside 0-15 are only logged; the lookup below still uses them.
        if ( lvx < 0 || lvx >= 16 || lvy < 0 || lvy >= 16 || lvz < 0 || lvz >= 16 )
        {
            Debug.Log( "Pieter fails at coding." + "X" + lvx + ".Y:" + lvy + ".Z:" + lvz );
        }
        if ( segment.mbIsEmpty || !segment.mbInitialGenerationComplete )
        {
            return 1;
        }

        return segment.GetCubeNoChecking( lvx, lvy, lvz );


    }

    /// <summary>
    /// the block data
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="z"></param>
    /// <returns></returns>
    public CubeData GetLocalCubeData( Segment segment, long x, long y, long z )
    {
        int lvx = (int)(x - segment.baseX);
        int lvy = (int)(y - segment.baseY);
        int lvz = (int)(z - segment.baseZ);

        // An empty segment has no cube array, so a blank entry is built whose sunlight is 15 when
        // the segment is sunlit and 0 otherwise.
        if ( segment.mbIsEmpty )
        {
            CubeData data;
            data = new CubeData();
            data.meFlags = eCubeFlags.None;
            data.mValue = 0;
            data.mSunLightLevel = (byte)( segment.mbSunLit ? 15 : 0 );
            data.mTorchLightLevel = 0;
            data.mLavaLightLevel = 0;
            return data;
        }

        return segment.GetCubeDataNoChecking( lvx, lvy, lvz );

    }

    /// <summary>
    /// Toggling is ignored while in a workshop or editing text. Leaving orbit drops the player 5
    /// blocks up and across from the orbit centre, clears the AFK flag with a 5 s death debounce,
    /// and reselects the drill.
    /// </summary>
    public void ToggleOrbit(MovementResolutionData data)
    {
        if ( mPlayer.mWorkshop==null && !UIManager.mbEditingTextField ) 
        {
            data.mbOrbiting = !data.mbOrbiting;
            // Gravity is always the opposite of the orbit state.
            data.mbGravity = !data.mbOrbiting;

        }
        else
        {
            return;
        }
        if ( data.mbOrbiting )
        {
            // Entering orbit stores the current position as the centre and restarts the orbit
            // phase.
            data.mOrbitCentre = data.mPosition;
            data.mrOrbitTime = 0.0f;


        }
        else
        {
            data.mPosition = data.mOrbitCentre;
            data.mPosition.x += 5;
            data.mPosition.y += 5;
            data.mPosition.z += 5;

            if ( mPlayer.mbAFK )
            {
                mPlayer.mbAFK = false;
                mrDeathDebounce = 5.0f;
                IntellicamParticles.emissionRate = 0.0f;
                if ( WorldScript.mbIsServer == false )
                {
                    // A client sends a selection update so the server learns about the AFK change.
                    NetworkManager.instance.mClientThread.mbSendSelectionChange = true;
                }
            }
            UIManager.AllowLooking = true;
            CamDetail.instance.DeactivateSteadyCam();
            WeaponSelectScript.SetNextWeapon( eWeaponType.eLaserDrill );

            ExitCurrentIntelliCamBehaviour();
        }
    }

    private void ToggleMinecart(MovementResolutionData data)
    {
        if ( data.mRideCart == null )
        {
            // Picks the nearest cart within squared distance 256, which is 16 units; each closer
            // cart found replaces the earlier one.
            Minecart_Unity[] cartsToSearch = FindObjectsOfType( typeof( Minecart_Unity ) ) as Minecart_Unity[];
            float lrDistance = 256;

            for ( int i = 0; i < cartsToSearch.Length; i++ )
            {
                Vector3 diff = (data.mPosition - cartsToSearch[ i ].transform.position);
                if ( diff.sqrMagnitude < lrDistance )
                {
                    lrDistance = diff.sqrMagnitude;
                    data.mRideCart = cartsToSearch[ i ];
                    data.mbRidingCart = true;
                    data.mbGravity = false;
                }
            }
        }
        else
        {
            // Any call with a cart set dismounts and restores gravity.
            data.mbRidingCart = false;
            data.mRideCart = null;
            data.mbGravity = true;
        }
    }

    public void DoOrbit(MovementResolutionData data)
    {
        if ( Console.IsOpen || UIManager.mbEditingTextField )
        {
            return;
        }

        // The orbit request is consumed here, inside the movement step, so the toggle applies to
        // this step's copy.
        if ( mbToggleOrbit )
        {
            ToggleOrbit( data );
            mbToggleOrbit = false;
        }

        // U toggles the minecart unless the holobase is active; Ctrl+Ctrl+O below toggles orbit.
        if ( Input.GetKeyDown( KeyCode.U ) && Holobase.mbBaseActive==false )
        {
            ToggleMinecart(data);
        }

        if ( Input.GetKeyDown( KeyCode.O ) && Input.GetKey( KeyCode.LeftControl ) && Input.GetKey( KeyCode.RightControl ) )
        {
            ToggleOrbit( data );
        }

        if ( data.mRideCart != null )
        {
            // The camera turns toward the cart's heading by deltaTime of the gap each step, an
            // easing rather than a snap.
            Vector3 diff = data.mRideCart.gameObject.transform.forward - PlayerCamHolder.transform.forward;
            PlayerCamHolder.transform.forward += diff * Time.deltaTime;
            data.mVelocity = Vector3.zero;
            // Riding pins the player 0.5 below the cart's origin with no velocity, gravity or
            // fluid state.
            data.mPosition = data.mRideCart.gameObject.transform.position + new Vector3(0, -0.5f, 0);
            data.mbGravity = false;
            data.mbGrounded = false;
            data.mbFeetInMagma = false;
            data.mbHeadInMagma = false;
            data.mbInFluid = false;

            if ( !data.mbRidingCart )
            {
                Debug.LogError( "Error, Ride cart isn't null, but we don't think we're riding one?" );
                ToggleMinecart(data);
                return;
            }

            // A cart that is being destroyed, or a held Jump, dismounts.
            if ( data.mRideCart.DestroyCalled )
            {
                ToggleMinecart( data );
                return;
            }

            if ( Input.GetButton( "Jump" ) )
            {
                ToggleMinecart( data );
                return;
            }
        }

        else if ( data.mbRidingCart )
        {
            Debug.LogWarning("Minecart destroyed!");
            data.mbGravity = true;
            data.mbRidingCart = false;
        }

        if ( data.mbOrbiting )
        {
            // Suit power can't drop below 1 while orbiting.
            if ( SurvivalPowerPanel.mrSuitPower < 1.0f )
            {
                SurvivalPowerPanel.mrSuitPower = 1.0f;
            }

            if ( mPlayer.mbAFK )
            {
                IntelliCam( data );
            }
            else
            {
                // The orbit phase grows by 0.5 * 60 * 0.5 = 15 units per second; with
                // GetOrbitPosForTime's divisor of 120 that is 0.125 rad per second, about 50 s per
                // lap.
                data.mrOrbitSpeed = 0.5f;
                data.mrOrbitTime += data.mrOrbitSpeed * Time.deltaTime * 60.0f * 0.5f;

                Vector3 OECoords;
                // The transmitter is the orbit centre (8 blocks up) unless its X and Z are both 0,
                // in which case the hub is used (5 blocks up).
                if ( OrbitalEnergyTransmitter.OET_X == 0 && OrbitalEnergyTransmitter.OET_Z == 0 )
                {
                    OECoords = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity( CentralPowerHub.mnCPH_X, CentralPowerHub.mnCPH_Y + 5, CentralPowerHub.mnCPH_Z );
                }
                else
                {
                    OECoords = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity( OrbitalEnergyTransmitter.OET_X, OrbitalEnergyTransmitter.OET_Y + 8, OrbitalEnergyTransmitter.OET_Z );
                }



                Vector3 OrbitPos = GetOrbitPosForTime( data.mrOrbitTime );

                data.mOrbitCentre = OECoords;
                // Manual orbit sets the position directly; IntelliCam's orbit eases toward the
                // same point.
                data.mPosition.x = data.mOrbitCentre.x + OrbitPos.x;
                data.mPosition.y = data.mOrbitCentre.y + OrbitPos.y;
                data.mPosition.z = data.mOrbitCentre.z + OrbitPos.z;
                data.mbGravity = false;


                PlayerCamHolder.transform.LookAt( OECoords );
                mForwards = PlayerCamHolder.transform.forward;
                mForwardsHorizontal = mForwards;
                mForwardsHorizontal.y = 0;

                mPlayer.mLook = mForwards;
                mPlayer.mForward = mForwards;
                data.mVelocity = Vector3.zero;

            }
        }
    }

    /// <summary>
    /// What the AFK camera is following; eUnknown makes IntelliCam choose again on its next call.
    /// </summary>
    private enum eIntellicamBehaviour
    {
        eUnknown,
        eOrbit,
        eTrackNetworkPlayer,
        eTrackConveyorFromOE,
        eTrackMinecart,
        eTrackAttack
    }

    private eIntellicamBehaviour meIntelliCamBehaviour = eIntellicamBehaviour.eUnknown;

    
    /// <summary>
    /// After 120 s in any behaviour IntelliCam goes back to eUnknown and chooses again.
    /// </summary>
    private float mrIntellicamTrackTimer = 0.0f;
    private Vector3 mOrbitCentre;

    private Player mCachedNetworkPlayer = null;

    /// <summary>
    /// Position of the followed player when tracking began; a jump of more than 64 units from it
    /// counts as a teleport and ends tracking.
    /// </summary>
    private Vector3 mCachedPlayerPos = new Vector3( 0, 0, 0 );
    private Vector3 mIntellicamTargetPos = new Vector3( 0, 0, 0 );

    /// <summary>
    /// Random index of the followed player; -1 when none.
    /// </summary>
    int mnTrackPlayerID = -1;

    /// <summary>
    /// Time the camera has been within one unit of its target; after 8 s tracking ends so another
    /// subject is chosen.
    /// </summary>
    float mrStillTargetTimer = 0.0f;

    MobEntity mTrackMob = null;

    /// <summary>
    /// Gives each active mob a chance to be followed; returns -1 once one is chosen, else the
    /// number of wasp-type mobs seen so the caller can retry with boosted odds.
    /// </summary>
    private int TryToTrackMob(bool lbGuarantee)
    {
        MobEntity track = null;

        int skipWorspBosses = 0;

        for ( int i = 0; i < MobManager.instance.mActiveMobs.Count; i++ )
        {
            // Percent chance to follow: tunnel nuker 100, wasp boss 50, heavy and plain wasps 2,
            // fast wasps 1; any other type keeps 0 and is never chosen.
            int threshold = 0;
            track = MobManager.instance.mActiveMobs[ i ];

            if ( track == null )
            {
                continue;
            }
            if ( track.mbActive == false )
            {
                continue;
            }
            if ( track.mType == MobType.TD_TunnelNuker ) 
            {
                threshold = 100;
            }

            if ( track.mType == MobType.TD_Wasp_Boss ) 
            {
                threshold = 50;
            }

            if ( track.mType == MobType.TD_Wasp_Heavy ) 
            { 
                threshold = 2;
            }

            if ( track.mType == MobType.TD_Wasp ) 
            { 
                threshold = 2;
            }

            if ( track.mType == MobType.TD_Wasp_Fast ) 
            { 
                threshold = 1;
            }
            // The boosted retry multiplies the chance by 16: a plain wasp goes from 2 to 32, so
            // above 100 it is certain.
            if ( lbGuarantee )
            {
                threshold *= 16;
            }

            if ( track.mType == MobType.TD_Wasp_Boss )
            {
                skipWorspBosses++;
            }
            if ( track.mType == MobType.TD_Wasp_Heavy )
            {
                skipWorspBosses++;
            }
            if ( track.mType == MobType.TD_Wasp )
            {
                skipWorspBosses++;
            }
            if ( track.mType == MobType.TD_Wasp_Fast )
            {
                skipWorspBosses++;
            }
            // These two types are never followed, even on the boosted retry.
            if ( track.mType == MobType.HiveConveyorMynock )
            {
                threshold = 0;
            }
            if ( track.mType == MobType.OozeBlob )
            {
                threshold = 0;
            }

            // Mobs with an X below 10000 produce an on-screen note, and the roll still happens.
            if ( track.mnX < 10000 ) 
            {
                UIManager.instance.SetInfoText( "IC located broken mob "+track.mnX+":"+track.mType, 8.0f );
            }

            if ( threshold <= 0 ) continue;

            // Range(0, 100) returns 0-99, so a chance of 100 or more always succeeds.
            if ( UnityEngine.Random.Range( 0, 100 ) < threshold )
            {
                mTrackMob = track;
                break;
            }
        }

        // Success is judged by mTrackMob, which ExitCurrentIntelliCamBehaviour clears; a value
        // left from before also counts.
        if ( mTrackMob == null )
        {
            UIManager.instance.SetInfoText( "IC failed to find a mob after searching "+MobManager.instance.mActiveMobs.Count +" mobs and skipping over "+skipWorspBosses+" wasps!", 2.0f );

            return skipWorspBosses;
        }

        UIManager.instance.SetInfoText( "IC now tracking a "+mTrackMob.mType.ToString(), 5.0f );

            Debug.Log( "IC now tracking a mob!" + mTrackMob.mType.ToString() );
        meIntelliCamBehaviour = eIntellicamBehaviour.eTrackAttack;
        return -1;
    }

    private void TryToTrackPlayer(int lnPlayers)
    {
        // Picks a random index from 0 to lnPlayers - 1; IntelliCam calls this up to five times and
        // keeps the first success.
        mnTrackPlayerID = UnityEngine.Random.Range( 0, lnPlayers );

        if ( NetworkManager.mbHostingServer )
        {
            NetworkServerConnection conn = NetworkManager.instance.mServerThread.connections[ mnTrackPlayerID ];

            // A connection that isn't playing abandons the search.
            if ( conn.mState != eNetworkConnectionState.Playing )
            {
                ExitCurrentIntelliCamBehaviour();
                return;
            }


            Player test = NetworkManager.instance.mServerThread.connections[ mnTrackPlayerID ].mPlayer;

            long lnx = (mPlayer.mnWorldX - test.mnWorldX);
            long lny = (mPlayer.mnWorldY - test.mnWorldY);
            long lnz = (mPlayer.mnWorldZ - test.mnWorldZ);

            // Players more than 64 blocks away on any axis are skipped without changing the
            // behaviour, which leaves the caller's retry loop running.
            if ( lnx < -64 || lnx > 64 )
            {
                return;
            }
            if ( lny < -64 || lny > 64 )
            {
                return;
            }
            if ( lnz < -64 || lnz > 64 )
            {
                return;
            }

            mCachedNetworkPlayer = test;
            Debug.Log( "IC server using "+mnTrackPlayerID );
        }

        if ( NetworkManager.mbClientRunning )
        {
            int lnt = 0;
            // Client side walks the other-player dictionary to reach the chosen index.
            foreach ( Player p in NetworkManager.instance.mClientThread.mOtherPlayers.Values )
            {
                if ( lnt == mnTrackPlayerID )
                {
                    long lnx = (mPlayer.mnWorldX - p.mnWorldX);
                    long lny = (mPlayer.mnWorldY - p.mnWorldY);
                    long lnz = (mPlayer.mnWorldZ - p.mnWorldZ);

                    if ( lnx < -64 || lnx > 64 )
                    {
                        return;
                    }
                    if ( lny < -64 || lny > 64 )
                    {
                        return;
                    }
                    if ( lnz < -64 || lnz > 64 )
                    {
                        return;
                    }

                    mCachedNetworkPlayer = p;
                    break;
                }
                lnt++;
            }
            if ( mCachedNetworkPlayer == null )
            {
                Debug.Log( "IC client found no players??" );
                ExitCurrentIntelliCamBehaviour();
                return;
            }
            Debug.Log( "IC client using " + mnTrackPlayerID + " " + mCachedNetworkPlayer.mUserName );
        }

        // IntelliCam only calls this when lnPlayers is above 0, which requires hosting or a
        // running client, so one of the branches above has run.
        mCachedPlayerPos = mPlayerFrustrum.GetCoordsToUnity( mCachedNetworkPlayer.mnWorldX, mCachedNetworkPlayer.mnWorldY, mCachedNetworkPlayer.mnWorldZ );
        meIntelliCamBehaviour = eIntellicamBehaviour.eTrackNetworkPlayer;
    }

    /// <summary>
    /// Shift+B flips this in UpdateCamera.
    /// </summary>
    public bool mbMouseSmoothing = true;

    private void IntelliCam(MovementResolutionData data)
    {
        // Manual look is off while IntelliCam drives the camera; leaving orbit turns it back on.
        UIManager.AllowLooking = false;

        if ( mrIntellicamTrackTimer > 120.0f )
        {
            meIntelliCamBehaviour = eIntellicamBehaviour.eUnknown;
            mrIntellicamTrackTimer = 0.0f;
        }
        mrIntellicamTrackTimer += Time.deltaTime;

        int lnPlayers = 0;

        if ( NetworkManager.mbHostingServer )
        {
            lnPlayers = NetworkManager.instance.mServerThread.mPlayingConnections.Count;
        }


        if ( NetworkManager.mbClientRunning )
        {
            lnPlayers = NetworkManager.instance.mClientThread.mOtherPlayers.Count;
        }

        if ( meIntelliCamBehaviour == eIntellicamBehaviour.eUnknown )
        {
            Debug.Log( "IC searching for new track behaviour!" );
            Debug.Log("IC found "+lnPlayers +" players!");

            if ( MobSpawnManager.mbAttackUnderway )
            {
                // A mob is only chosen during an attack; if the first pass fails but wasps were
                // seen, a boosted pass follows, and otherwise the camera falls back to orbiting.
                if ( TryToTrackMob( false ) > 0 )
                {
                    TryToTrackMob( true );
                }
                if ( meIntelliCamBehaviour == eIntellicamBehaviour.eTrackAttack )
                {
                    return;
                }
                else
                {
                    meIntelliCamBehaviour = eIntellicamBehaviour.eOrbit;
                }
                return;
            }

            if ( lnPlayers > 0 )
            {
                // Up to five random picks; all failing falls back to orbiting.
                for ( int i = 0; i < 5; i++ )
                {
                    TryToTrackPlayer( lnPlayers );

                    if ( meIntelliCamBehaviour == eIntellicamBehaviour.eTrackNetworkPlayer )
                    {
                        return;
                    }
                }
            }

            meIntelliCamBehaviour = eIntellicamBehaviour.eOrbit;
        }

        if ( meIntelliCamBehaviour == eIntellicamBehaviour.eOrbit )
        {
            data.mrOrbitSpeed = 0.5f;
            data.mrOrbitTime += data.mrOrbitSpeed * Time.deltaTime * 60.0f * 0.5f;
            Vector3 OECoords;
            if ( OrbitalEnergyTransmitter.OET_X == 0 && OrbitalEnergyTransmitter.OET_Z == 0 )
            {
                OECoords = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity( CentralPowerHub.mnCPH_X, CentralPowerHub.mnCPH_Y + 5, CentralPowerHub.mnCPH_Z );
            }
            else
            {
                OECoords = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity( OrbitalEnergyTransmitter.OET_X, OrbitalEnergyTransmitter.OET_Y + 8, OrbitalEnergyTransmitter.OET_Z );
            }

            Vector3 OrbitPos = GetOrbitPosForTime( data.mrOrbitTime );

            data.mOrbitCentre = OECoords;
            Vector3 target = data.mOrbitCentre + OrbitPos;
            Vector3 diff = target - data.mPosition;
            // Eases toward the orbit point by deltaTime of the remaining gap each step.
            data.mPosition += diff * Time.deltaTime;
            data.mbGravity = false;

            PlayerCamHolder.transform.LookAt( OECoords );
            mForwards = PlayerCamHolder.transform.forward;
            mForwardsHorizontal = mForwards;
            mForwardsHorizontal.y = 0;

            mPlayer.mLook = mForwards;
            mPlayer.mForward = mForwards;
            data.mVelocity = Vector3.zero;


            // Raising the timer to 105 caps an orbit at about 15 s before a new subject is chosen.
            if ( mrIntellicamTrackTimer < 105.0f )
            {
                mrIntellicamTrackTimer = 105.0f;
            }
        }

        if ( meIntelliCamBehaviour == eIntellicamBehaviour.eTrackAttack )
        {
            // Tracking ends when the attack is over or the mob is gone, inactive, at 0 health or
            // at a low X coordinate.
            if ( !MobSpawnManager.mbAttackUnderway )
            {
                Debug.Log( "IC stopping mob follow as attack ended null!" );
                UIManager.instance.SetInfoText( "IC stopping mob follow as attack ended null!", 5.0f );
                ExitCurrentIntelliCamBehaviour();
                return;
            }

            if ( mTrackMob == null )
            {
                Debug.Log( "IC stopping mob follow as it was null!" );
                UIManager.instance.SetInfoText( "IC stopping mob follow as it was null!", 5.0f );
                ExitCurrentIntelliCamBehaviour();
                return;
            }

            if ( !mTrackMob.mbActive )
            {
                Debug.Log( "IC stopping mob follow as it was not active" );
                UIManager.instance.SetInfoText( "IC stopping mob follow as it was not active", 5.0f );
                ExitCurrentIntelliCamBehaviour();
                return;
            }
            if ( mTrackMob.mnHealth == 0 )
            {
                Debug.Log( "IC stopping mob follow as it had no HP" );
                UIManager.instance.SetInfoText( "IC stopping mob follow as it had no HP", 5.0f );
                ExitCurrentIntelliCamBehaviour();
                return;
            }

            if ( mTrackMob.mnX  < 10000 )
            {
                Debug.Log( "IC stopping mob follow as it was in stupid place" );
                UIManager.instance.SetInfoText( "IC stopping mob follow as it was in stupid place" + mTrackMob.mnX + ":" + mTrackMob.mnY+":" + mTrackMob.mnZ+":", 5.0f );
                ExitCurrentIntelliCamBehaviour();
                return;
            }

            // A look vector longer than about 1.41 is normalized before it is used for offsets.
            if ( mTrackMob.mLook.sqrMagnitude > 2 )
            {
                UIManager.instance.SetInfoText( "IC fixing broken mob forwards!!!", 2.0f );
                mTrackMob.mLook.Normalize();
            }

            Vector3 refMobPos = mPlayerFrustrum.GetCoordsToUnity( mTrackMob.mnX, mTrackMob.mnY, mTrackMob.mnZ );

            // Camera target: 0.5 up, 4 to the mob's side (cross of look and up) and 3 behind it
            // along its look.
            refMobPos += Vector3.up * 0.5f;
            refMobPos += Vector3.Cross( mTrackMob.mLook, Vector3.up ) * 4.0f;
            refMobPos -= mTrackMob.mLook;
            refMobPos -= mTrackMob.mLook;
            refMobPos -= mTrackMob.mLook;


            Vector3 diff = refMobPos - data.mPosition;
            // The chase speed is capped at 8 units per second.
            if (diff.sqrMagnitude > 8 * 8)
            {
                diff.Normalize();
                diff *= 8;
            }
            data.mPosition += diff * Time.deltaTime;

            // Aims 2 units ahead of the mob with a slow turn rate of 32.
            Vector3 lookPos = mPlayerFrustrum.GetCoordsToUnity( mTrackMob.mnX, mTrackMob.mnY, mTrackMob.mnZ );
            lookPos += mTrackMob.mLook;
            lookPos += mTrackMob.mLook;
            LookTowards( lookPos, data.mPosition, 32.0f );

            mPlayer.mLook = mForwards;
            mPlayer.mForward = mForwards;



            UIManager.instance.SetInfoText( "AFK cam tracking mob " + mTrackMob.mType + "\nXr:"+(mTrackMob.mnX- 4611686017890516992L) + "Yr:"+(mTrackMob.mnY- 4611686017890516992L) + "Zr:" + (mTrackMob.mnZ - 4611686017890516992L) + "\n" + mTrackMob.mLook + "\n" + mTrackMob.mnHealth, 1.0f );


        }

        if ( meIntelliCamBehaviour == eIntellicamBehaviour.eTrackNetworkPlayer )
        {
            // A player count that shrank below the chosen index ends tracking.
            if ( mnTrackPlayerID >= lnPlayers )
            {
                ExitCurrentIntelliCamBehaviour();
                return;
            }
            if ( mCachedNetworkPlayer == null )
            {
                ExitCurrentIntelliCamBehaviour();
                return;
            }

            Vector3 lookDir = mCachedNetworkPlayer.mForward;
            // The followed player's facing, with its vertical part reduced to a quarter, places
            // the camera 2 units behind and 0.15 up.
            lookDir.y *= 0.25f;

            Vector3 lookPos = mPlayerFrustrum.GetCoordsToUnity( mCachedNetworkPlayer.mnWorldX, mCachedNetworkPlayer.mnWorldY, mCachedNetworkPlayer.mnWorldZ );
            lookPos += (Vector3.up * 0.15f);
            lookPos -= lookDir * 2;

            Vector3 checkvalue = lookPos - mCachedPlayerPos;
            if ( checkvalue.sqrMagnitude > 64 * 64 )
            {
                Debug.Log( "IC detected player teleportation of " + checkvalue.magnitude + " leaving track" );
                ExitCurrentIntelliCamBehaviour();
                return;
            }

            checkvalue = lookPos - data.mPosition;

            // The approach speed is capped at 16 units per second.
            if ( checkvalue.sqrMagnitude > 16 * 16 )
            {

                checkvalue.Normalize();
                checkvalue *= 16;
            }

            if ( checkvalue.sqrMagnitude < 1.0f )
            {
                mrStillTargetTimer += Time.deltaTime;
                if ( mrStillTargetTimer > 8.0f )
                {
                    mrStillTargetTimer = 0.0f;
                    ExitCurrentIntelliCamBehaviour();
                    return;
                }
            }
            else
            {
                mrStillTargetTimer = 0.0f;
            }

            data.mPosition += checkvalue * Time.deltaTime;

            Vector3 lookwhere = mPlayerFrustrum.GetCoordsToUnity( mCachedNetworkPlayer.mnWorldX, mCachedNetworkPlayer.mnWorldY, mCachedNetworkPlayer.mnWorldZ );

            // Aims 2 units ahead of the player and 0.25 down, turning faster (rate 4) than for
            // mobs.
            lookwhere.y -= 0.25f;
            lookwhere += lookDir * 2;
            LookTowards( lookwhere, data.mPosition, 4.0f );

            mPlayer.mLook = mForwards;
            mPlayer.mForward = mForwards;



            UIManager.instance.SetInfoText( "AFK cam tracking " + mCachedNetworkPlayer.mUserName + "\nIdle is " + mrStillTargetTimer + "\nDiff is " + checkvalue.magnitude.ToString("F4") +"\nAttack is "+MobSpawnManager.mbMobsAreSpawning, 1.0f );

        }
    }
    /// <summary>
    /// Clears every tracking target; the next IntelliCam call chooses a new behaviour.
    /// </summary>
    private void ExitCurrentIntelliCamBehaviour()
    {
        mTrackMob = null;
        mCachedNetworkPlayer = null;
        mnTrackPlayerID = -1;
        meIntelliCamBehaviour = eIntellicamBehaviour.eUnknown;
    }

    /// <summary>
    /// Moves mForwards toward the target by lookstep * deltaTime / lrRate and renormalizes; with
    /// rate 4 at 0.02 s that is 0.5% of the gap per step, and since lookDir is not normalized, far
    /// targets turn the view faster.
    /// </summary>
    private void LookTowards( Vector3 lLookPos, Vector3 lCurrentPos, float lrRate )
    {
        Vector3 lookDir = lLookPos - lCurrentPos;
        Vector3 lookstep = lookDir - mForwards;

        mForwards += lookstep * Time.deltaTime / lrRate;
        mForwards.Normalize();

        PlayerCamHolder.transform.forward = mForwards;
    }

    /// <summary>
    /// Circle of radius 32 in the XZ plane around the orbit centre at height 0; the phase is lrTime
    /// / 120 radians.
    /// </summary>
    private Vector3 GetOrbitPosForTime( float lrTime )
    {
        float lry = 0f;

        float lrX = (Mathf.Sin( lrTime / 120 )) * 32;
        float lrZ = (Mathf.Cos( lrTime / 120 )) * 32;

        Vector3 result = new Vector3( lrX, lry, lrZ );
        return result;
    }
    /// <summary>
    /// Spiral path: height rises by lrTime / 3.14, X and Z swing with radius 32 at periods set by
    /// the divisors 30 and 60, and both drift by lrTime / 15.
    /// </summary>
    private Vector3 GetSnakePos( float lrTime )
    {
        float lry = lrTime / 3.14f;

        float lrX = (Mathf.Sin( lrTime / 30 )) * 32 + lrTime / 15;
        float lrZ = (Mathf.Cos( lrTime / 60 )) * 32 + lrTime / 15;

        Vector3 result = new Vector3( lrX, lry, lrZ );
        return result;
    }
    #endregion

    public void Respawn()
    {
        // Respawn keeps the current look direction and goes through Teleport, so the segment
        // caches refill the same way.
        Teleport(WorldScript.instance.mWorldData.mSpawnX, WorldScript.instance.mWorldData.mSpawnY, WorldScript.instance.mWorldData.mSpawnZ, mPlayer.mLook);

        SurvivalHazardPanel.instance.Reset();
        SurvivalPowerPanel.instance.Reset();

        WorldScript.mLocalPlayer.meState = PlayState.Normal;
        // Suit power restarts at a quarter of the maximum.
        SurvivalPowerPanel.mrSuitPower = SurvivalPowerPanel.mrMaxSuitPower * 0.25f; //make sure he's still alive at respawn, even at 25%
        mrDeathDebounce = 5.0f; //respawn debounce, don't die instantly
    }

    public void DoFlyThrough(MovementResolutionData data)
    {
        if ( data.mbFlyThrough )
        {
            data.mbGravity = false;
            // RightShift raises the player 0.1 units per step, so the rate depends on the step
            // rate.
            if ( Input.GetKey( KeyCode.RightShift ) )
            {
                data.mPosition.y += 0.1f;
            }

            // Probes the block 8 below and 4 toward -Z; if it is solid, the player rises 8 units
            // per second.
            long lnY = mWorldY - 8;
            long lnZ = mWorldZ - 4;
            Segment segment = mPlayerFrustrum.GetSegment( mWorldX, lnY, lnZ );
            if ( segment != null && segment.mbInitialGenerationComplete && segment.maCubes != null )
            {
                // The remainder by 16 is used as the local index, so segments are taken to start
                // at multiples of 16.
                ushort cube = segment.GetCubeNoChecking( (int)(mWorldX % 16), (int)(lnY % 16), (int)(lnZ % 16) );
                if ( cube != eCubeTypes.NULL && !CubeHelper.IsTypeConsideredPassable( cube ) )
                {
                    data.mPosition.y += 8.0f * Time.deltaTime;
                }
            }
        }
    }

    private void UpdateMovementInput(MovementResolutionData data)
    {
        // Winching ignores all movement input.
        if ( data.mbWinching )
        {
            return;
        }

        if ( !data.mbGrapple && !data.mbWasGrappling )
        {
            if ( Console.IsOpen || UIManager.mbEditingTextField )
            {
                // With the console or a text field focused, horizontal speed decays by 10% per
                // step, unless the player is grappling or in momentum mode.
                data.mVelocity.x *= 0.9f;
                data.mVelocity.z *= 0.9f;

                return;
            }
        }

        if ( UIManager.AllowMovement == false )
        {
            // With movement blocked, momentum and jetpack flight keep their horizontal speed;
            // otherwise horizontal motion stops.
            if ( !data.mbGrapple && (data.mbWasGrappling || data.mbJetPack) )
            {
                //momentum-based dyno swing, don't kill your self.
            }
            else
            {
                data.mVelocity.x = 0;
                data.mVelocity.z = 0;
            }

            return;
        }

        bool inputdown = false;

        MovementInput inputMove = InputManager.GetMovement();

        // mRight keeps its vertical tilt, so strafing while looking up or down gives Direction a
        // small Y part that fly-through uses.
        Vector3 Direction = mForwardsHorizontal * inputMove.Vertical;
        Direction += mRight * inputMove.Horizontal;

        // Only clearly held input counts; it is used to break out of orbit.
        if ( Direction.sqrMagnitude > 0.1f )
        {
            inputdown = true;
        }

        float lrFlySpeedMul = 1.0f;

        if ( data.mbFlyThrough )
        {
            lrFlySpeedMul = 2.0f;
        }

        if ( data.mbJetPack )
        {
            if ( WorldScript.meGameMode == eGameMode.eCreative )
            {
                // Creative Shift multiplies flight speed by 5 while the power panel supplies fuel.
                if ( Input.GetKey( KeyCode.LeftShift ) && PowerPanelScript.instance.UseFuel() )
                {
                    lrFlySpeedMul = 5.0f;
                }
                if ( Input.GetButton( "Jump" ) )
                {
                    inputdown = true;
                    // Creative Jump climbs at 0.2 per second times the multiplier, and any
                    // downward speed is halved first.
                    data.mVelocity.y += 0.2f * Time.deltaTime * lrFlySpeedMul;
                    if ( data.mVelocity.y < 0 )
                    {
                        data.mVelocity.y *= 0.5f;
                    }
                    if ( WorldScript.meGameMode == eGameMode.eSurvival )
                    {
                        SurvivalPowerPanel.instance.UseFuel( 5.0f );
                    }
                }
                else if ( Input.GetButton( "Extract" ) )
                {
                    inputdown = true;
                    data.mVelocity.y -= 0.2f * Time.deltaTime * lrFlySpeedMul;
                }
                else
                {
                    // With no vertical input, creative jetpack vertical speed decays by 10% per
                    // step.
                    data.mVelocity.y *= 0.9f;
                }
            }
            else
            {
                if ( Input.GetButtonDown( "Jump" ) )
                {
                    if ( Input.GetKey( KeyCode.LeftShift ) )
                    {
                        mbJetPackHoverMode = true;
                        mrHoverY = data.mPosition.y;
                    }
                    else
                    {
                        mbJetPackHoverMode = false;
                    }
                }
                if ( Input.GetButton( "Jump" ) && !mbJetPackHoverMode )
                {
                    inputdown = true;
                    // Survival thrust costs 0.5 * 60 * deltaTime * multiplier * 2 fuel, 60 per
                    // second at multiplier 1; it adds upward speed only while the vertical speed
                    // is below 0.4.
                    if ( SurvivalPowerPanel.instance.UseFuel( 0.5f * (Time.deltaTime * 60.0f) * lrFlySpeedMul * 2 ) )
                    {
                        if ( data.mVelocity.y < 0.4f )
                        {
                            data.mVelocity.y += 0.4f * Time.deltaTime * lrFlySpeedMul * 2;
                        }
                    }
                }
                else if ( !data.mbGrounded )
                {
                    if ( mbJetPackHoverMode )
                    {
                        // Hover keeps the height within ±0.2 of mrHoverY and cancels gravity (plus
                        // the ±0.05 adjust) while the vertical speed is below 0.1.
                        float lrHoverDiff = mPosition.y - mrHoverY;
                        if ( lrHoverDiff > 0.2f )
                        {
                            mrHoverAdjust = -0.05f;
                        }
                        else if ( lrHoverDiff < -0.2f )
                        {
                            mrHoverAdjust = 0.05f;
                        }
                        else
                        {
                            mrHoverAdjust = 0.0f;
                        }

                        if ( SurvivalPowerPanel.instance.UseFuel( 0.5f * (Time.deltaTime * 60.0f) * 0.8f ) )
                        {
                            if ( data.mVelocity.y < 0.1f )
                            {
                                data.mVelocity.y += (WorldScript.instance.mWorldData.mrGravity + mrHoverAdjust) * Time.deltaTime;
                            }
                        }
                    }
                    else
                    {
                        // Gliding without Jump costs 0.25 per 1/60 s and slows a descent.
                        if ( SurvivalPowerPanel.instance.UseFuel( 0.5f * (Time.deltaTime * 60.0f) * 0.5f ) )
                        {
                            if ( data.mVelocity.y < 0 )
                            {
                                data.mVelocity.y += 0.4f * Time.deltaTime * 0.5f;
                            }
                        }
                    }

                }
            }
        }

        float speed = WorldScript.instance.mWorldData.mrMovementSpeed * mStats.mrSpeedScalar;
        // Only lengths above 1 are normalized, so partial analog input moves more slowly.
        if ( Direction.sqrMagnitude > 1 )
        {
            Direction = Vector3.Normalize( Direction );
        }

        Direction = (Direction * Time.deltaTime * speed * lrFlySpeedMul);

        if ( !data.mbGrapple && data.mbJetPack && !data.mbGrounded && WorldScript.meGameMode == eGameMode.eSurvival )
        {
            // Survival jetpack air control adds 3% of the input and only pushes while that axis's
            // velocity is below 0.3 in the input's direction.
            float lrxgap = Direction.x * 0.03f;
            float lrzgap = Direction.z * 0.03f;

            float lrThresh = 0.3f;

            if ( ((lrxgap > 0 && data.mVelocity.x < lrThresh) || (lrxgap < 0 && data.mVelocity.x > -lrThresh)) )
            {
                data.mVelocity.x += lrxgap;
            }
            if ( ((lrzgap > 0 && data.mVelocity.z < lrThresh) || (lrzgap < 0 && data.mVelocity.z > -lrThresh)) )
            {
                data.mVelocity.z += lrzgap;
            }
        }
        else if ( !data.mbGrapple && data.mbWasGrappling )
        {
            float lrvx = Direction.x * 0.03f;
            float lrvz = Direction.z * 0.03f;

            // Momentum steering also adds 3%, but keeps the running post-grapple total within
            // ±0.15: a total of 0.12 plus a step of 0.05 is cut to 0.03.
            if ( data.mrPostGrappleVelocityX + lrvx > 0.15f )
            {
                lrvx = 0.15f - data.mrPostGrappleVelocityX;
            }
            if ( data.mrPostGrappleVelocityX + lrvx < -0.15f )
            {
                lrvx = -0.15f - data.mrPostGrappleVelocityX;
            }

            if ( data.mrPostGrappleVelocityZ + lrvz > 0.15f )
            {
                lrvz = 0.15f - data.mrPostGrappleVelocityZ;
            }
            if ( data.mrPostGrappleVelocityZ + lrvz < -0.15f )
            {
                lrvz = -0.15f - data.mrPostGrappleVelocityZ;
            }

            data.mrPostGrappleVelocityX += lrvx;
            data.mrPostGrappleVelocityZ += lrvz;

            data.mVelocity.x += lrvx;
            data.mVelocity.z += lrvz;
        }
        else
        {
            float lrSpeedSub = 1.0f;
            if ( data.mbInFluid )
            {
                lrSpeedSub = 0.35f;
            }

            // Walking sets the horizontal velocity directly from input; fluid cuts it to 35%.
            data.mVelocity.x = Direction.x * lrSpeedSub;
            data.mVelocity.z = Direction.z * lrSpeedSub;

            if ( data.mbFlyThrough )
            {
                data.mVelocity.y = Direction.y;

                float lrflyspeed = 2.5f;
                if ( Input.GetKey( KeyCode.RightControl ) )
                {
                    lrflyspeed = 150.0f;
                }
                // Fly-through replaces the Z velocity with 0.125 * 2.5 = 0.3125, or 18.75 with
                // RightControl.
                data.mVelocity.z = 0.125f * lrflyspeed;
            }
            else
            {

                if ( WorldScript.meGameMode == eGameMode.eCreative )
                {
                    // A creative jump needs ground, a vertical speed of exactly 0, Jump held and
                    // the jetpack off.
                    if ( data.mbGrounded && data.mVelocity.y == 0.0f && Input.GetButton( "Jump" ) && !data.mbJetPack )
                    {
                        inputdown = true;
                        DoJump( data, lrFlySpeedMul );
                    }
                }
                else
                {
                    if ( Input.GetButton( "Jump" ) )
                    {
                        if ( data.mbInFluid )
                        {
                            // In fluid, Jump swims upward, capped at 0.05.
                            data.mVelocity.y += 0.2f * Time.deltaTime;
                            if ( data.mVelocity.y > 0.05f )
                            {
                                data.mVelocity.y = 0.05f;
                            }
                        }
                        else if ( data.mbGrounded && Input.GetButton( "Jump" ) )
                        {
                            inputdown = true;
                            bool jump_cancelled = true;
                            // Jumping on a teleporter tries to teleport; if that works, no jump
                            // happens and the step is abandoned.
                            if ( mGroundCube == eCubeTypes.Teleporter )
                            {
                                Teleporter teleport = (Teleporter)mGroundSegment.FetchEntity( eSegmentEntity.Teleporter, mWorldX, mWorldY - 1, mWorldZ );
                                if ( teleport == null )
                                {
                                    Debug.LogError( "No teleporter found!?" );
                                }
                                else if ( teleport.TeleportPlayer( mPlayer ) )
                                {
                                    jump_cancelled = false;
                                    data.mbAbandon = true;
                                }
                            }
                            if ( jump_cancelled )
                            {
                                DoJump( data, lrFlySpeedMul );
                            }
                        }
                    }
                }

                // Only this walking branch advances the time since the last jump.
                data.mrTimeSinceJump += Time.deltaTime;
            }
            // Any real input while orbiting leaves orbit.
            if ( data.mbOrbiting && inputdown )
            {
                ToggleOrbit( data );
            }
        }
    }

    public byte GetLightLevel()
    {
        // Returns 0 until a generated foot segment is cached; otherwise it returns the foot
        // block's sunlight.
        if ( mFootSegment == null || !mFootSegment.mbInitialGenerationComplete )
        {
            return 0;
        }

        return GetLocalCubeData( mFootSegment, mWorldX, mWorldY, mWorldZ ).mSunLightLevel;
    }


    public enum RotationAxes { MouseXAndY = 0, MouseX = 1, MouseY = 2 }

    void UpdateCamera()
    {
        if ( Console.IsOpen )
        {
            return;
        }
        if ( UIManager.GamePaused )
        {
            return;
        }
        if ( UIManager.AllowLooking == false )
        {
            return;
        }

        MovementInput input = InputManager.GetLook(PersistentSettings.InvertMouse);

        float ixmov = input.Horizontal;
        // Sensitivity settings are divided by 30, so a setting of 30 leaves the input unscaled.
        ixmov *= PersistentSettings.MouseXSensitivity / 30.0f;

        if ( Input.GetKey( KeyCode.LeftShift ) && Input.GetKeyDown( KeyCode.B ) )
        {
            mbMouseSmoothing = mbMouseSmoothing == false;
        }

        // Smoothing: with MouseSmoothing 2 and a steady input of 10, the smoothed value goes 5,
        // 7.5, 8.75.
        float mouseXVelocityDifference = ixmov - LastMouseVelX;
        if (mbMouseSmoothing)
        {
            mouseXVelocityDifference = mouseXVelocityDifference / MouseSmoothing;
        }
        LastMouseVelX += mouseXVelocityDifference;
        // Yaw is built from the holder's current angle plus this frame's delta and is not clamped.
        float rotationX = PlayerCamHolder.transform.localEulerAngles.y + LastMouseVelX * sensitivityX;

        float iymov = input.Vertical;

        if ( input.Source == eMovementInputSource.eMouse )
        {
            iymov *= sensitivityY;
            if ( PersistentSettings.InvertMouse )
            {
                iymov = -iymov;
            }
        }
        // Pad input is flipped and scaled by 8 instead of using sensitivityY.
        if ( input.Source == eMovementInputSource.ePad )
        {
            iymov = -iymov;
            iymov *= 8.0f;
        }

        iymov *= PersistentSettings.MouseYSensitivity / 30.0f;

        float mouseYVelocityDifference = iymov - LastMouseVelY;
        if (mbMouseSmoothing)
        {
            mouseYVelocityDifference = mouseYVelocityDifference / MouseSmoothing;
        }
        LastMouseVelY += mouseYVelocityDifference;
        rotationY += LastMouseVelY;
        rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);

        // Pitch is negated because a positive X angle tips the camera down.
        PlayerCamHolder.transform.localEulerAngles = new Vector3(-rotationY, rotationX, 0);

        mForwards = PlayerCamHolder.transform.forward;
        mForwardsHorizontal = mForwards;
        mForwardsHorizontal.y = 0;
        // Looking straight up or down leaves no horizontal part, so a fixed axis is used in its
        // place.
        if ( mForwardsHorizontal != Vector3.zero )
        {
            mForwardsHorizontal = Vector3.Normalize( mForwardsHorizontal );
        }
        else
        {
            mForwardsHorizontal = Vector3.forward;
        }

        mRight = PlayerCamHolder.transform.right;
        mRightHorizontal = mRight;
        mRightHorizontal.y = 0;
        if ( mRightHorizontal != Vector3.zero )
        {
            mRightHorizontal = Vector3.Normalize( mRightHorizontal );
        }
        else
        {
            mRightHorizontal = Vector3.right;
        }
    }

    /// <summary>
    /// Moving colliders the player can stand on; slots are nulled, not removed, so indices stay
    /// valid as handles.
    /// </summary>
    public List<PlayerColliderInfo> mColliders = new List<PlayerColliderInfo>();
    private readonly object mrColliderListLock = new object();
    /// <summary>
    /// Index of the collider the player stood on at the last committed move, or -1.
    /// </summary>
    public int               mnRiddenColliderIndex = -1;

    public void CleanUp()
    {
        mStats.CleanUp();
    }


    public int RegisterCollider(long x, long y, long z, float ox, float oy, float oz, float sx, float sy, float sz, float vx, float vy, float vz )
    {
        PlayerColliderInfo info = new PlayerColliderInfo();

        info.Next.mnX = x;
        info.Next.mnY = y;
        info.Next.mnZ = z;
        info.Next.mrOffsetX = ox;
        info.Next.mrOffsetY = oy;
        info.Next.mrOffsetZ = oz;
        info.Next.mrSizeX = sx;
        info.Next.mrSizeY = sy;
        info.Next.mrSizeZ = sz;
        info.Next.mrVelocityX = vx;
        info.Next.mrVelocityY = vy;
        info.Next.mrVelocityZ = vz;

        // Previous and Current start equal to Next, so a new collider gives no displacement at
        // first.
        info.Previous.CopyFrom( info.Next );
        info.Current.CopyFrom( info.Next );

        // The first free slot is reused before the list grows, and the returned index is the
        // handle for UpdateCollider and UnregisterCollider.
        lock ( mrColliderListLock )
        {
            for ( int i = 0; i < mColliders.Count; i++ )
            {
                if ( mColliders[ i ] == null )
                {
                    info.mnIndex = i;
                    mColliders[ i ] = info;
                    return i;
                }
            }

            info.mnIndex = mColliders.Count;

            mColliders.Add( info );
            return info.mnIndex;
        }
    }

    public void UpdateCollider( int index, long x, long y, long z, float ox, float oy, float oz, float sx, float sy, float sz, float vx, float vy, float vz )
    {
        if ( index < 0 || index >= mColliders.Count )
        {
            return;
        }
        PlayerColliderInfo info = mColliders[ index ];
        if ( info == null )
        {
            return;
        }

        // Only Next is written; the values reach Current when UpdateMovement promotes them, and
        // platform motion is applied only while Current is marked as updated.
        info.Next.mbUpdated = true;
        info.Next.mnX = x;
        info.Next.mnY = y;
        info.Next.mnZ = z;
        info.Next.mrOffsetX = ox;
        info.Next.mrOffsetY = oy;
        info.Next.mrOffsetZ = oz;
        info.Next.mrSizeX = sx;
        info.Next.mrSizeY = sy;
        info.Next.mrSizeZ = sz;
        info.Next.mrVelocityX = vx;
        info.Next.mrVelocityY = vy;
        info.Next.mrVelocityZ = vz;
    }

    public void UnregisterCollider( int index )
    {
        lock ( mrColliderListLock )
        {
            if ( index < 0 || index >= mColliders.Count )
            {
                return;
            }
            // Removing the ridden collider also clears the ridden index so movement doesn't look
            // it up.
            if ( index == mnRiddenColliderIndex )
            {
                mnRiddenColliderIndex = -1;
            }
            mColliders[ index ] = null;
        }
    }

    public Mesh[] workshopPreviewMeshes;

    public Material[] workshopPreviewMaterials;

    private void UpdateWorkshop()
    {
        // Workshop particles update even while the console is open.
        UpdateWorkshopParticles();

        if ( Console.IsOpen || UIManager.mbEditingTextField )
        {
            return;
        }

        // M draws a line to each workshop, fires a locator particle aimed from the workshop toward
        // the player, and sends a seeker from 2 units above the player toward it.
        if ( Input.GetKeyDown( KeyCode.M ) )
        {
            Debug.Log( CustomObjectManager.instance.mWorkshopManager.mWorkshops.Count.ToString() );

            for ( int i = 0; i < CustomObjectManager.instance.mWorkshopManager.mWorkshops.Count; i++ )
            {
                Workshop ws = CustomObjectManager.instance.mWorkshopManager.mWorkshops[ i ];
                Vector3 coords = mPlayerFrustrum.GetCoordsToUnity( ws.mnX, ws.mnY, ws.mnZ );
                UnityEngine.Debug.DrawLine( mPosition, coords );

                GameObject.Find( "WorkshopLocator" ).GetComponent<UnityEngine.ParticleSystem>().transform.position = mPosition;
                GameObject.Find( "WorkshopLocator" ).GetComponent<UnityEngine.ParticleSystem>().transform.forward = mPosition - coords;
                GameObject.Find( "WorkshopLocator" ).GetComponent<UnityEngine.ParticleSystem>().Emit( 1 );


                if ( Input.GetKeyDown( KeyCode.M ) )
                {
                    GameObject seeker = GameObject.Find( "Seeker" );
                    GameObject go = (GameObject)Instantiate( seeker, mPosition + Vector3.up + Vector3.up, Quaternion.identity );
                    go.GetComponent<SeekerScript>().mTarget = coords;
                    go.GetComponent<SeekerScript>().mbActive = true;
                }
            }
        }


        // The workshop preview is rebuilt only when flagged and a workshop is selected; the flag
        // stays set until then.
        if ( mPlayer.mWorkshop != null && mbWorkshopPreviewDirty )
        {
            CustomObjectManager.instance.mWorkshopManager.GeneratePreviewMesh( mPlayerFrustrum, mPlayer.mWorkshop, ref workshopPreviewMeshes, ref workshopPreviewMaterials );
            mbWorkshopPreviewDirty = false;
        }

        if ( mbBuildPreviewDirty )
        {
            // A custom build type refreshes the current-block mesh and the builder's preview from
            // its design; the flag is cleared either way.
            if ( CubeHelper.IsCustom( mPlayer.mBuildType ) )
            {
                CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube( mPlayer.mBuildType );
                if ( design != null )
                {
                    CurrentBlockMaterialUpdate.instance.SetMesh( design );
                    mBuilder.SetCustomPreviewMesh();
                }
            }
            mbBuildPreviewDirty = false;
        }
    }

    private void UpdateWorkshopParticles()
    {
        if ( mPlayer.mWorkshop != null )
        {
            WorldScript.instance.UpdateWorkshopParticles( mPlayer.mWorkshop );
        }
        else
        {
            WorldScript.instance.ClearWorkshopParticles();
        }
    }

    private void UpdateCustomPreview()
    {
        if ( CubeHelper.IsCustom( mPlayer.mBuildType ) && WeaponSelectScript.meActiveWeapon == eWeaponType.eLaserDrill )
        {
            CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube( mPlayer.mBuildType );
            if ( design != null )
            {
                customBuildPreview.SetActive( true );

                customBuildPreview.transform.position = mPlayerBlockPicker.selectFacePos + new Vector3( 0.5f, 0.5f, 0.5f );
                // Face direction in the low bits, quarter-turn rotation in bits 6-7.
                byte orientation = (byte)(mPlayerBlockPicker.selectFaceDir | GetOrientationFlags() << 6);
                Quaternion orient = SegmentCustomRenderer.GetRotationQuaternion( orientation );
                customBuildPreview.transform.rotation = orient;
            }
            else
            {
                customBuildPreview.SetActive( false );
            }
        }
        else
        {
            customBuildPreview.SetActive( false );
        }
    }

    public void ClearWorkshop( Workshop workshop )
    {
        // Only clears the selection when it is the workshop being cleared.
        if ( mPlayer.mWorkshop == workshop )
        {
            mPlayer.mWorkshop = null;
        }
    }

    public void SetBuildValue( string parameters )
    {
        // Sets the value for the current build block; creative only, with no item selected and
        // exactly one argument.
        if ( WorldScript.meGameMode != eGameMode.eCreative )
        {
            Console.LogTargetFunction( "value can only be used in creative mode", ConsoleMessageType.Error );
            return;
        }

        if ( mPlayer.mBuildItem >= 0 )
        {
            Console.LogTargetFunction( "cannot set value with an item selected", ConsoleMessageType.Error );
            return;
        }

        // Splitting with an empty separator set splits on whitespace; empty entries are then
        // filtered out.
        string[] parms = parameters.Split( new char[] { } );
        parms = ConsoleHelper.Filter( parms );

        if ( parms.Length != 1 )
        {
            Console.LogTargetFunction( "usage: value <v>", ConsoleMessageType.Log );
            return;
        }

        int newValue = -1;
        try
        {
            newValue = int.Parse( parms[ 0 ] );
        }
        catch ( FormatException )
        {
            Console.LogTargetFunction( "value argument could not be parsed: '" + parms[ 0 ] + "'", ConsoleMessageType.Error );
            return;
        }

        // The value must fit a ushort, 0 to 65535.
        if ( newValue < 0 || newValue > ushort.MaxValue )
        {
            Console.LogTargetFunction( "value argument out of range, use range 0 to 65535 only!", ConsoleMessageType.Error );
            return;
        }

        mBuilder.SetBuildBlock( mPlayer.mBuildType, (ushort)newValue, mPlayer.mBuildItem );
    }

    public static void ConsoleGive( string parameters )
    {
        // The first token picks the subcommand and is matched without regard to case.
        string[] parms = parameters.Split( new char[] { } );
        parms = ConsoleHelper.Filter( parms );
        if ( parms.Length == 0 )
        {
            Console.LogTargetFunction( "usage: give <command>", ConsoleMessageType.Log );
            Console.LogTargetFunction( "valid commands: research item", ConsoleMessageType.Log );
        }
        else
        {
            parms[ 0 ] = parms[ 0 ].ToLower();
            switch ( parms[ 0 ] )
            {
                case "research":
                    if ( parms.Length == 1 )
                    {
                        Console.LogTargetFunction( "usage: give research <amount>", ConsoleMessageType.Log );
                        Console.LogTargetFunction( "Adds the given amount to your available research points", ConsoleMessageType.Log );
                    }
                    else
                    {
                        int amount = 0;
                        if ( int.TryParse( parms[ 1 ], out amount ) && amount > 0 )
                        {
                            WorldScript.mLocalPlayer.mResearch.GiveResearchPoints( amount );
                            Console.LogTargetFunction( string.Format( "give player {0} research points", amount ), ConsoleMessageType.Log );
                        }
                        else
                        {
                            Console.LogTargetFunction( string.Format( "bad parameter '{0}'", parms[ 1 ] ), ConsoleMessageType.Error );
                        }
                    }
                    break;

                case "item":
                    if ( parms.Length < 3 )
                    {
                        Console.LogTargetFunction( "usage: give item \"<name>\" <amount>", ConsoleMessageType.Log );
                        Console.LogTargetFunction( "Adds amount of item with given name to your inventory", ConsoleMessageType.Log );
                        
                    }
                    else
                    {
                        // The item name is read from the raw text between the first and last
                        // double quote, so names with spaces work. With no quote the end is -1 and
                        // the start 0; with one quote the end is one less than the start, so both
                        // are rejected.
                        int nameStart = parameters.IndexOf( '"' ) + 1;
                        int nameEnd = parameters.LastIndexOf( '"' );
                        if ( nameEnd < nameStart ) // no quote at all, or only a single one
                        {
                            Console.LogTargetFunction( "error: please enclose item name in brackets (\")", ConsoleMessageType.Error );
                            return;
                        }
                        string name = parameters.Substring( nameStart, nameEnd - nameStart );

                        int amount;
                        // The amount is the last token: give item "Copper Ore" 5 splits into four
                        // tokens and gives 5 of Copper Ore.
                        if ( int.TryParse( parms[ parms.Length - 1 ], out amount ) && amount > 0 ) // last parameter is amount, see above.
                        {
                            // first try to fetch from cubes
                            ushort cubeType;
                            ushort cubeValue;
                            TerrainData.GetCubeForName( name, out cubeType, out cubeValue );
                            // Cube names are tried first, with type 0 meaning no match; otherwise
                            // the name is looked up as an item.
                            if ( cubeType != 0 )
                            {
                                WorldScript.mLocalPlayer.mInventory.CollectValue( cubeType, cubeValue, amount );
                            }
                            else
                            {
                                int itemID = ItemEntry.GetIDFromName( name, false );

                                if ( itemID == -1 )
                                {
                                    Console.LogTargetFunction( string.Format( "unknown item: [{0}]", name ), ConsoleMessageType.Error );
                                    return;
                                }
                                else
                                {
                                    ItemBase item = ItemManager.SpawnItem( itemID );

                                    // Only stackable items take the amount; other items are added
                                    // as a single item.
                                    if ( item.mType == ItemType.ItemStack )
                                    {
                                        ((ItemStack)item).mnAmount = amount;
                                    }

                                    WorldScript.mLocalPlayer.mInventory.AddItem( item );
                                }
                            }
                            Console.LogTargetFunction( string.Format( "give player {1} {0}", name, amount ), ConsoleMessageType.Log );
                        }
                        else
                        {
                            Console.LogTargetFunction( "could not parse item amount", ConsoleMessageType.Error );
                        }
                    }
                    break;

                default:
                    Console.LogTargetFunction( string.Format( "unknown give command '{0}'", parms[ 0 ] ), ConsoleMessageType.Error );
                    break;
            }
        }
    }


}
