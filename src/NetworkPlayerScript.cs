/*
 * Drives the on-screen body of another player from its networked Player data, and does nothing
 * until mPlayer is assigned. Each frame, Update copies skin, gender and helmet choices and swaps
 * drill models when the weapon changes. It then records a Snapshot whenever the player's last
 * update time advances and eases the transform and facing toward the newest snapshot. UpdateState
 * chooses idle, run and helmet animations from how far the body still has to travel, shows a
 * typing screen, and destroys the object once the player is marked disconnected. A drill light
 * ramps up or fades depending on weapon, depth, sun and torch level.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class NetworkPlayerScript : MonoBehaviour
{
    // Constants

    public const double RENDER_DELAY           = 0.300;  // 300 ms
    public const double MAX_EXTRAPOLATION      = 1.0000; // 1000ms
    /// <summary>
    /// CheckSnapshots drops a snapshot that is more than this many seconds behind the current
    /// clock.
    /// </summary>
    public const double SNAPSHOT_WINDOW        = 1.6000; // 1600ms

    public const long   RENDER_DELAY_TICKS      = TimeSpan.TicksPerMillisecond * 300;  // 300 ms
    public const long   MAX_EXTRAPOLATION_TICKS = TimeSpan.TicksPerMillisecond * 1000; // 1000ms
    public const long   SNAPSHOT_WINDOW_TICKS   = TimeSpan.TicksPerMillisecond * 1600; // 1600ms

    public const float HEIGHT_OFFSET = 1.00f;

    // External properties

    public UnityEngine.Light DrillLight = null;
    public GameObject MK1Drill = null;
    public GameObject MK2Drill = null;
    public GameObject BlingDrill = null;
    public GameObject TypingScreen = null;

    public bool mbActive = false;

    public Transform TextHolder = null;
    public TextMesh TextContent;
    public Transform AvatarHolder = null;

    public GameObject Helmet = null;

    // Internal properties
    Transform cachedTransform;
    [HideInInspector]
    public Player mPlayer;

    private bool mbNameDirty = false;

    /// <summary>
    /// One recorded network state. time uses the same clock as Player.mLastUpdateTime, and pos is
    /// already in Unity space.
    /// </summary>
    public struct Snapshot
    {
        public double time;
        public Vector3 pos;
        public Vector3 forward;
        public Vector3 look;
        public Vector3 velocity;
    };

    /// <summary>
    /// Kept in arrival order: CheckSnapshots trims from the front, and InterpolateValues searches
    /// the whole list for the newest entry.
    /// </summary>
    List<Snapshot> mSnapshotList = new List<Snapshot>();

    Vector3 previousPos;
    Vector3 targetPos;
    /// <summary>
    /// Starts at 0, so the first positive mLastUpdateTime records a snapshot.
    /// </summary>
    double previousSnapshotTime;
    long previousSnapshotTick;

    public NetworkPlayerSkin mSkinControl;

    /// <summary>
    /// The weapon and MK2 flag the drill models were last set for; Update changes the models only
    /// when one of them differs.
    /// </summary>
    private eWeaponType mVisualWeaponType;

    private int mnUpdates = 0;

    private bool mbIsV2;

    private Animation mHelmetAnim;
    private Animation mAnim;
    private float mrIdleTime;
    /// <summary>
    /// Tracks whether the helmet is open, so the open and close animations play only on a change
    /// even though they are requested every frame.
    /// </summary>
    private bool mbHelmetOpen;
    /// <summary>
    /// The gap from the body to its target, set by InterpolateValues and read by UpdateState to
    /// decide between idle and run; it is a distance, not a speed per second.
    /// </summary>
    private Vector3 mVel;

    #region Initialization
    /// <summary>
    /// Finds the child parts by name, hides both drill models and the typing screen, and sets skin,
    /// helmet and gender to -1 before any player data arrives. With eTutorialNone as the starting
    /// visual weapon, the first Update changes the drill models only if the player holds another
    /// weapon or has the MK2 gun.
    /// </summary>
    void Awake()
    {
        this.mbNameDirty = true;
        this.cachedTransform = this.transform;
        this.previousSnapshotTick = 0;

        this.DrillLight = this.transform.Search("Drill Spotlight").GetComponent<Light>();
        this.MK1Drill = this.transform.Search("MK1_Drill").gameObject;
        this.MK2Drill = this.transform.Search("MK2_Drill").gameObject;

        MK1Drill.SetActive(false);
        MK2Drill.SetActive(false);

        mVisualWeaponType = eWeaponType.eTutorialNone;

        // Texts
        this.TypingScreen = this.transform.Search("Screen").gameObject;
        TypingScreen.SetActive(false);        
        GameObject avatar = transform.Search("Space_01").gameObject;
        AvatarHolder = avatar.transform;
        mAnim = avatar.GetComponent<Animation>();

        Helmet = this.transform.Search("HumanhelmetNew").gameObject;
        mHelmetAnim = Helmet.GetComponent<Animation>();

        mSkinControl = gameObject.GetComponent<NetworkPlayerSkin>();
        mSkinControl.AssignHelmetSkinID(-1);
        mSkinControl.AssignSkin(-1);
        mSkinControl.AssignGender(-1);
    }
    #endregion

    #region Injection and Helper functions

    void QueueSnapshot()
    {
        Snapshot s;
        s = new Snapshot();

        // Converts the player's world block position into Unity space through the local player's
        // frustrum and adds the sub-block offset.
        s.pos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mPlayer.mnWorldX, mPlayer.mnWorldY, mPlayer.mnWorldZ) + mPlayer.mBlockOffset;
        s.forward = mPlayer.mForward;
        s.look = mPlayer.mLook;
        s.velocity = mPlayer.mVelocity;
        s.time = mPlayer.mLastUpdateTime;
        mSnapshotList.Add(s);
        
    }

    
    #endregion

    #region Update Functions
    
    void Update()
    {
        // Wait until mPlayer exists
        if (mPlayer == null)
            return;

        mbActive = true;

        // Update skin if it's changed
        if (mPlayer.mnNextSkin <= -1)
            mPlayer.mnNextSkin = 0;
        if (mPlayer.mnNextSkin > 65530)
            mPlayer.mnNextSkin = 0;

        if (mPlayer.mnNextGender <= -1)
            mPlayer.mnNextGender = 0;
        if (mPlayer.mnNextGender > 65530)
            mPlayer.mnNextGender = 0;

        mPlayer.mnNextHelmet = mPlayer.mnNextSkin;

        if (mPlayer.mnNextSkin != mSkinControl.mnCurrentSkin)
            Debug.Log("Assigning Skin " + mPlayer.mnNextSkin + " to player " + mPlayer.mUserName);

        if (mPlayer.mnNextGender != mSkinControl.mnCurrentGender)
            Debug.Log("Assigning Gender " + mPlayer.mnNextGender + " to player " + mPlayer.mUserName);

        mSkinControl.AssignSkin(mPlayer.mnNextSkin);
        mSkinControl.AssignHelmetSkinID(mPlayer.mnNextHelmet);
        mSkinControl.AssignGender(mPlayer.mnNextGender);

        mSkinControl.SetGlow(mPlayer.mrNetworkPowerNormalised);

        mPlayer.mnCurrentSkin = mPlayer.mnNextSkin;
        mPlayer.mnCurrentHelmet = mPlayer.mnNextHelmet;

        // Toggle lights

        if (mPlayer.mCurrentWeapon != mVisualWeaponType || mPlayer.mbHasMK2BuildGun != mbIsV2)
        {
            // Both models are hidden first, and then only the laser drill shows one again, chosen
            // as MK2 or MK1 by the gun flag.
            MK1Drill.SetActive(false);
            MK2Drill.SetActive(false);

            mVisualWeaponType = mPlayer.mCurrentWeapon;
            mbIsV2 = mPlayer.mbHasMK2BuildGun;

            if (mVisualWeaponType == eWeaponType.eLaserDrill)
            {
                if (mPlayer.mbHasMK2BuildGun)
                {
                    MK2Drill.SetActive(true);
                }
                else
                {
                    MK1Drill.SetActive(true);
                }
            }
        }

        mnUpdates++;

        // On the server, a body whose connection is gone stops here, before animation and
        // movement, because the clock below comes from that connection.
        if (WorldScript.mbIsServer && mPlayer.mConnection == null)
            return;

        // Set state
        UpdateState();

        // Do interpolation
        double currentTime;
        // The server reads the client's clock from the connection, and a client reads the server's
        // clock from its thread. A client without a thread skips movement this frame.
        if (WorldScript.mbIsServer)
        {
            currentTime = mPlayer.mConnection.mClientTime;
        }
        else
        {
            if (NetworkManager.instance.mClientThread == null)
            {
                return;
            }

            currentTime = NetworkManager.instance.mClientThread.mServerTime;
        }

        // CheckSnapshots runs first so that a snapshot arriving this frame is already in the list
        // when interpolation looks for the newest one.
        CheckSnapshots(currentTime);
        InterpolateValues(currentTime - RENDER_DELAY);

        // Awake sets the flag, so the name label is written once, on the first frame that gets
        // this far.
        if (mbNameDirty)
        {
            this.TextContent.text = mPlayer.mUserName;
            mbNameDirty = false;
        }

        // Given the current lighting level, turn on Torch MK2 light.

        long x, y, z;

        WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(cachedTransform.position, out x, out y, out z);

        // The light is wanted only with the laser drill and a torch level above 0, and only when y
        // is at -40 or below or the sun angle is 0 or less.
        bool dobling = true;
        if (mVisualWeaponType != eWeaponType.eLaserDrill)
        {
            dobling = false;
        }
        if (y > -40 && SurvivalWeatherManager.mrSunAngle > 0f)
        {
            dobling = false;
        }

        float lightLevel = mPlayer.mnTorchLightLevel;

        if (lightLevel <= 0)
        {
            dobling = false;
        }

        // The intensity rises by about one per second until it reaches 4, and can pass 4 by one
        // frame's step. Otherwise it loses 5% per frame, so starting from 4 it is about 0.18 after
        // 60 frames.
        if (dobling)
        {
            if (DrillLight.intensity < 4f)
                DrillLight.intensity += Time.deltaTime;
        }
        else
        {
            DrillLight.intensity *= 0.95f;
        }
    }

    private void OpenHelmet()
    {
        if (mbHelmetOpen)
            return;

        mbHelmetOpen = true;
        mHelmetAnim.Play("helmet_open");
    }
    private void CloseHelmet()
    {
        if (!mbHelmetOpen)
            return;

        mbHelmetOpen = false;
        mHelmetAnim.Play("helmet_close");
    }
    void UpdateState()
    {
        // Unity delays Destroy until the end of the frame, so the rest of this method and of
        // Update still runs once after the leave effect.
        if (mPlayer.meAnimationState == PlayerAnimationState.Disconnected)
        {
            GameManager.instance.mPlayerLeaveEffect.transform.position = base.gameObject.transform.position;
            GameManager.instance.mPlayerLeaveEffect.GetComponent<ParticleSystem>().Emit(500);
            mPlayer.mGameObject = null;
            mPlayer.mbHasGameObject = false;
            GameObject.Destroy(this.gameObject);
        }

        // With a squared gap under 0.5 (about 0.71 units) the body counts as idle. For the first 3
        // s it cross-fades to "idle fight" and after that to "idle"; after 10 s idle, or while
        // typing, the helmet opens.
        if (mVel.sqrMagnitude < 0.5f)
        {
            mrIdleTime += Time.deltaTime;

            if (mrIdleTime > 3)
                mAnim.CrossFade("idle", 1f);
            else
            {
                mAnim.CrossFade("idle fight", 0.3f);
            }

            if (mrIdleTime > 10 || mPlayer.mbTyping)
                OpenHelmet();
            else
                CloseHelmet();
        }
        else
        {
            // Any movement resets the idle timer; the helmet is left as it is on this path.
            mrIdleTime = 0f;
            mAnim.CrossFade("run", 0.1f);
        }

        // Typing opens the helmet once on the rising edge; the idle logic above keeps it open while
        // typing.
        if (mPlayer.mbTyping)
        {
            if (!TypingScreen.activeSelf)
            {
                TypingScreen.SetActive(true);            
                OpenHelmet();
            }
        } 
        else
        {
            if (TypingScreen.activeSelf)
            {
                TypingScreen.SetActive(false);
                CloseHelmet();
            }
        }
    }

    /// <summary>
    /// Adds a snapshot only when the player's update time has moved forward, then drops at most one
    /// stale snapshot per call and never the last remaining one. With currentTime 10.0, the oldest
    /// snapshot is dropped if its time is below 8.4.
    /// </summary>
    void CheckSnapshots(double currentTime)
    {
        if (mPlayer.mLastUpdateTime > previousSnapshotTime)
        {
            previousSnapshotTime = mPlayer.mLastUpdateTime;
            QueueSnapshot();
        }

        if (mSnapshotList.Count > 1)
        {
            // Get rid of stale snapshots.
            if (mSnapshotList[0].time < currentTime - SNAPSHOT_WINDOW)
            {
                mSnapshotList.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Uses only the newest snapshot by time, aiming one unit above its position, and moves a fixed
    /// share of the remaining gap each frame: at 60 fps that is 5/60, about 8%, so the body trails
    /// smoothly instead of snapping. AFK players are lifted 999.9 units above their real position.
    /// </summary>
    void InterpolateValues(double renderTime)
    {
        double maxTime = -999;
        int maxIndex = -1;

        for (int i = 0; i < mSnapshotList.Count; i++)
        {
            Snapshot s = mSnapshotList[i];

            if (s.time > maxTime)
            {
                maxTime = s.time;
                maxIndex = i;
            }
        }

        if (maxIndex == -1)
            return;

        Vector3 targetPos = mSnapshotList[maxIndex].pos + new Vector3(0,1,0);

        if (mPlayer.mbAFK)
            targetPos.y += 999.9f;

        Vector3 diff = targetPos - cachedTransform.position;

        mVel = diff;

        cachedTransform.position += diff * Time.deltaTime * 5f;


        // The facing's pitch is squeezed before normalising so the body stays upright: (0, 0.8,
        // 0.6) becomes (0, 0.015, 0.6) and then about (0, 0.025, 1.0). AvatarHolder then turns
        // toward it by the gap times deltaTime, and the name label turns to face the local camera.
        Vector3 targetForward = mSnapshotList[maxIndex].forward;
        if (targetForward.y > 0.015f)
            targetForward.y = 0.015f;
        if (targetForward.y < -0.015f)
            targetForward.y = -0.015f;
        targetForward.Normalize();

        if (targetForward.y > 0.5f)
            targetForward.y = 0.5f;
        if (targetForward.y < -0.5f)
            targetForward.y = -0.5f;
        targetForward.Normalize();

        diff = targetForward - AvatarHolder.forward;
        this.AvatarHolder.forward += diff * Time.deltaTime;
        this.TextHolder.LookAt(WorldScript.instance.localPlayerInstance.PlayerCamHolder.transform.position);
    }

    /// <summary>
    /// Snaps the body to a position one unit up and turns it toward pos + forward in a single step,
    /// unlike the eased movement in InterpolateValues.
    /// </summary>
    void ApplyValues(Vector3 pos, Vector3 forward, Vector3 look, Vector3 velocity)
    {
        pos.y += 1;
        cachedTransform.position = pos;

        this.AvatarHolder.LookAt(pos + forward);
        this.TextHolder.LookAt(WorldScript.instance.localPlayerInstance.PlayerCamHolder.transform.position);
    }

    #endregion
}
