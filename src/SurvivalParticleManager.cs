/*
 * Holds the scene's shared particle systems and orbital strike effect templates, finds them by
 * object name in Awake, and plays or moves them from Update. Other code queues an effect at world
 * block coordinates through the static trigger methods or the static sand-drop fields. Update then
 * converts those coordinates to Unity space, centres them in the block, plays the effect and
 * clears the request by setting X back to -1. Every 180 frames it also reads the fog manager's
 * depth to switch the cold and toxic mists around the player. When the lerped depth is zero or
 * below, it moves dust and sparks to spots behind the player.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

public class SurvivalParticleManager : MonoBehaviour
{
    /// <summary>
    /// Set once in Awake. A second instance logs an error and returns before assigning anything, so
    /// the first one stays the singleton.
    /// </summary>
    public static SurvivalParticleManager instance;

    public static Vector3 mLastDebugLFPos;

    public ParticleSystem DustParticles;

    public ParticleSystem MagicSparks;

    public ParticleSystem Cold_Mist;

    public ParticleSystem Toxic_Mist;

    public ParticleSystem Raygun_Impact;

    public ParticleSystem Snow_Mist;

    public ParticleSystem DebugParticles;

    public ParticleSystem GreenShootParticles;

    public ParticleSystem ExplosionParticles;

    public ParticleSystem OozeDeathSquirt;

    public ParticleSystem OozeImpactSquirt;

    public ParticleSystem MynockImpactParticles;

    public ParticleSystem NetworkBuildParticles;

    public ParticleSystem RotateParticles;

    public ParticleSystem TDWaspCPHImpact;

    public ParticleSystem TDWaspCPHTrail;

    public ParticleSystem SandDropParticles;

    /// <summary>
    /// Vector3.zero means no trail move is pending, so a wasp attack aimed exactly at the Unity
    /// origin would leave the trail at its source.
    /// </summary>
    private Vector3 TrailDest = Vector3.zero;

    public static Color mDebugColor;

    public static Vector3 mRayStart;

    public static Vector3 mRayEnd;

    public static Color mRayColor;

    public static float mrLastDebugHeight = 128f;

    public static float RayTime = 10f;

    public ParticleSystem IceShatterParticles;

    public ParticleSystem LPTImpactFailEffect;

    public ParticleSystem MynockStealEffect;

    public GameObject mOrbitalStrikeEffectCharge;

    public GameObject mOrbitalStrikeEffectFire;

    /// <summary>
    /// Seconds left before MagicSparks emission is turned off. It is set to 5 when the sparks are
    /// moved and counted down in Update.
    /// </summary>
    private float mrMagicSparksDisableTime;

    public static bool mbInColdCavern;

    public static bool mbInToxicCavern;

    /// <summary>
    /// An X of -1 means no sand drop is pending. Update reads all three values, emits the burst and
    /// resets only X.
    /// </summary>
    public static long mDelayedSandDropX = -1;

    public static long mDelayedSandDropY;

    public static long mDelayedSandDropZ;

    /// <summary>
    /// Same -1 rule for the charge effect. Only one request is held, so a second trigger before the
    /// next Update replaces the first.
    /// </summary>
    private static long mDelayedOrbitalX = -1;

    private static long mDelayedOrbitalY;

    private static long mDelayedOrbitalZ;

    /// <summary>
    /// Pending fire effect, using the same -1 rule on X as the charge effect.
    /// </summary>
    private static long mDelayedOrbitalFireX = -1;

    private static long mDelayedOrbitalFireY;

    private static long mDelayedOrbitalFireZ;

    private static int mDelayedOrbitalFireSize;

    /// <summary>
    /// Frame counter; the depth-based checks run only when it is a multiple of 180.
    /// </summary>
    private int mnUpdates;

    public static ConcurrentQueue<Vector8> mDebugRayCasts = new ConcurrentQueue<Vector8>();

    private void Awake()
    {
        if ((UnityEngine.Object)SurvivalParticleManager.instance != (UnityEngine.Object)null)
        {
            UnityEngine.Debug.LogError("Error, SurvivalParticleManager starting up twice?!");
            return;
        }
        SurvivalParticleManager.instance = this;
        // GameObject.Find matches exact names and only finds active objects. If a name is missing,
        // GetComponent on the null result throws, and the rest of Awake does not run.
        this.Raygun_Impact = (UnityEngine.GameObject.Find("Raygun Impact").GetComponent<ParticleSystem>());
        this.ExplosionParticles = UnityEngine.GameObject.Find("ExplosionParticles").GetComponent<ParticleSystem>();
        this.DustParticles = (UnityEngine.GameObject.Find("Dust_Particles").GetComponent<UnityEngine.ParticleSystem>());
        this.MagicSparks = (UnityEngine.GameObject.Find("Sparks 5x5").GetComponent<UnityEngine.ParticleSystem>());
        this.Cold_Mist = (UnityEngine.GameObject.Find("Cold_Mist").GetComponent<UnityEngine.ParticleSystem>());
        this.Toxic_Mist = (UnityEngine.GameObject.Find("Toxic_Mist").GetComponent<UnityEngine.ParticleSystem>());
        this.Snow_Mist = (UnityEngine.GameObject.Find("Snow_Mist").GetComponent<UnityEngine.ParticleSystem>());
        this.DebugParticles = (UnityEngine.GameObject.Find("DebugParticles").GetComponent<UnityEngine.ParticleSystem>());
        this.OozeDeathSquirt = (UnityEngine.GameObject.Find("Ooze Death Squirt").GetComponent<UnityEngine.ParticleSystem>());
        this.TDWaspCPHImpact = (UnityEngine.GameObject.Find("TD Wasp CPH Impact").GetComponent<UnityEngine.ParticleSystem>());
        this.TDWaspCPHTrail = (UnityEngine.GameObject.Find("TD Wasp CPH Trail").GetComponent<UnityEngine.ParticleSystem>());
        this.NetworkBuildParticles = (UnityEngine.GameObject.Find("NetworkBuildEffect").GetComponent<UnityEngine.ParticleSystem>());
        this.RotateParticles = (UnityEngine.GameObject.Find("RotateEffect").GetComponent<UnityEngine.ParticleSystem>());
        this.SandDropParticles = (UnityEngine.GameObject.Find("Sand Drop Particles").GetComponent<UnityEngine.ParticleSystem>());
        this.IceShatterParticles = (UnityEngine.GameObject.Find("Ice Shatter Particles").GetComponent<UnityEngine.ParticleSystem>());
        this.OozeImpactSquirt = (UnityEngine.GameObject.Find("Ooze Impact Squirt").GetComponent<UnityEngine.ParticleSystem>());
        this.MynockImpactParticles = (UnityEngine.GameObject.Find("MynockImpactParticles").GetComponent<UnityEngine.ParticleSystem>());
        this.GreenShootParticles = (UnityEngine.GameObject.Find("Green Shoot Particles").GetComponent<UnityEngine.ParticleSystem>());
        if (GreenShootParticles == null)
        {
            Debug.LogError("GreenShootParticles are null?!");
        }

        LPTImpactFailEffect = (UnityEngine.GameObject.Find("LPT Impact Fail Effect").GetComponent<UnityEngine.ParticleSystem>());
        MynockStealEffect = (UnityEngine.GameObject.Find("MynockStealEffect").GetComponent<UnityEngine.ParticleSystem>());
        mOrbitalStrikeEffectCharge = (UnityEngine.GameObject.Find("OrbitalStrikeEffect"));
        if (mOrbitalStrikeEffectCharge == null)
        {
            UnityEngine.Debug.LogError("ERROR DIDNT FIND + mOrbitalStrikeEffectCharge");
        }
        // The templates are switched off so that only their instantiated copies appear. Their
        // DestroyObjectAfterTime flag is cleared here, so each clone carries the cleared value.
        mOrbitalStrikeEffectCharge.SetActive(false);
        mOrbitalStrikeEffectCharge.GetComponent<DestroyObjectAfterTime>().mbWaitingForTrigger = false;
        mOrbitalStrikeEffectFire = (UnityEngine.GameObject.Find("OrbitalStrikeEffectFire"));
        mOrbitalStrikeEffectFire.SetActive(false);
        if (mOrbitalStrikeEffectFire == null)
        {
            UnityEngine.Debug.LogError("ERROR DIDNT FIND + OrbitalStrikeEffectFire");
        }
        mOrbitalStrikeEffectFire.GetComponent<DestroyObjectAfterTime>().mbWaitingForTrigger = false;
        // these are enabled and disabled by script all the time, so they start off
        this.DustParticles.gameObject.SetActive(false);
        this.MagicSparks.gameObject.SetActive(false);
        this.Cold_Mist.gameObject.SetActive(false);
        this.Toxic_Mist.gameObject.SetActive(false);
    }

    public void AddDebugRay()
    {
    }

    public void DoTDWaspAttack(Vector3 lSource, Vector3 lDest)
    {
        // A 50-particle burst at the target. The trail's emission is turned off while it jumps to
        // the source so that it does not emit along the jump from its old spot. Update moves it to
        // TrailDest next frame, laying the trail along the path.
        TDWaspCPHImpact.gameObject.transform.position = lDest;
        TDWaspCPHImpact.Emit(50);

        TDWaspCPHTrail.enableEmission = false;
        TDWaspCPHTrail.gameObject.transform.position = lSource;
        TDWaspCPHTrail.enableEmission = true;
        TrailDest = lDest;
        // Visible only in the editor's Scene view, for one second.
        Debug.DrawLine(lSource, lDest, Color.red, 1);
    }

    public static void TriggerOrbitalExplodeGraphics(long x, long y, long z, int lnSize)
    {
        // Only records the request, and X is written last. The effect is spawned by the next
        // Update, and a later call before then overwrites these values.
        mDelayedOrbitalFireSize = lnSize;
        mDelayedOrbitalFireZ = z;
        mDelayedOrbitalFireY = y;
        mDelayedOrbitalFireX = x;
    }

    public static void TriggerOrbitalChargeGraphics(long x, long y, long z)
    {
        // X is written last because Update treats X != -1 as the signal that a request is pending.
        mDelayedOrbitalZ = z;
        mDelayedOrbitalY = y;
        mDelayedOrbitalX = x;
    }

    private void UpdateOrbitalBombardment()
    {
        if (mDelayedOrbitalX != -1)
        {
            // Block coordinates are converted relative to the player frustum, then shifted by 0.5
            // on each axis to the block centre. A block mapping to (10,3,-4) spawns at
            // (10.5,3.5,-3.5).
            Vector3 lgoPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mDelayedOrbitalX, mDelayedOrbitalY, mDelayedOrbitalZ);
            lgoPos.x += (0.5f);
            lgoPos.y += (0.5f);
            lgoPos.z += (0.5f);

            // Instantiate copies the inactive template, so the clone is activated here and the
            // template stays hidden for the next strike.
            GameObject lgo = (GameObject.Instantiate(mOrbitalStrikeEffectCharge, lgoPos, Quaternion.identity) as GameObject);
            lgo.SetActive(true);

            mDelayedOrbitalX = -1;
        }

        
        if (mDelayedOrbitalFireX != -1)
        {
            Vector3 lgoPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mDelayedOrbitalFireX, mDelayedOrbitalFireY, mDelayedOrbitalFireZ);
            lgoPos.x += (0.5f);
            lgoPos.y += (0.5f);
            lgoPos.z += (0.5f);

            GameObject lgo = (GameObject.Instantiate(mOrbitalStrikeEffectFire, lgoPos, Quaternion.identity) as GameObject);
            lgo.SetActive(true);

            mDelayedOrbitalFireX = -1;
        }
    }

    private void Update()
    {
        // Orbital requests are handled first, then sand drops, the wasp trail, the spark timer and
        // the periodic depth checks.
        UpdateOrbitalBombardment();

        if (mDelayedSandDropX != -1)
        {
            Vector3 lgoPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mDelayedSandDropX,
                                                                                  mDelayedSandDropY, mDelayedSandDropZ);
            lgoPos.x += (0.5f);
            lgoPos.y += (0.5f);
            lgoPos.z += (0.5f);

            // X is cleared before emitting, so a new request written after this point waits for
            // the following frame.
            mDelayedSandDropX = -1;

            SandDropParticles.gameObject.transform.position = lgoPos;
            SandDropParticles.Emit(50);
        }

        // Second half of DoTDWaspAttack: the trail moves from its source to the target one frame
        // after starting.
        if (TrailDest != Vector3.zero)
        {
            TDWaspCPHTrail.gameObject.transform.position = TrailDest;
            TrailDest = Vector3.zero;
        }
        mnUpdates++;
        // Counts down in real time. At 60 fps, 5 seconds runs out after about 300 frames, and
        // emission then stops while the object stays active.
        if (this.mrMagicSparksDisableTime > 0)
        {
            this.mrMagicSparksDisableTime -= Time.deltaTime;
            if (this.mrMagicSparksDisableTime <= 0)
            {
                this.MagicSparks.enableEmission = false;
            }
        }
        // At 60 fps this runs about every 3 seconds, so the mists and the dust and spark positions
        // are updated only that often.
        if (mnUpdates % 180 == 0)
        {
            // emissionRate is particles per second, so a lerped depth of 0.4 gives 20.
            Snow_Mist.emissionRate = SurvivalFogManager.mrLerpedDepth * 50f;
            // The bounds are exclusive, so -200 and -280 count as outside. Inside the band, the
            // mist is moved to the player's position at each check and the public static flag is
            // raised for other code to read.
            if (SurvivalFogManager.GlobalDepth < -200 && SurvivalFogManager.GlobalDepth > -280)
            {
                if (!Cold_Mist.gameObject.activeSelf)
                {
                    Cold_Mist.gameObject.SetActive(true);
                }
                Cold_Mist.gameObject.transform.position = WorldScript.instance.localPlayerInstance.mPosition;
                Cold_Mist.enableEmission = true;
                mbInColdCavern = true;
            }
            else
            {
                this.Cold_Mist.enableEmission = false;
                mbInColdCavern = false;
            }

            // The toxic band runs from -480 to -640, exclusive at both ends, and is handled the
            // same way as the cold mist.
            if (SurvivalFogManager.GlobalDepth < -480 && SurvivalFogManager.GlobalDepth > -640)
            {
                if (!Toxic_Mist.gameObject.activeSelf)
                {
                    Toxic_Mist.gameObject.SetActive(true);
                }
                Toxic_Mist.gameObject.transform.position = WorldScript.instance.localPlayerInstance.mPosition;
                Toxic_Mist.enableEmission = true;
                mbInToxicCavern = true;
            }
            else
            {
                Toxic_Mist.enableEmission = false;
                mbInToxicCavern = false;
            }

            // Dust and sparks are repositioned only while the lerped depth is zero or below;
            // otherwise they stay where they were last placed.
            if ((double)SurvivalFogManager.mrLerpedDepth <= 0.0)
            {
                // Only systems that are behind the player are moved, so they never jump into view.
                // Random.Range with int arguments excludes the maximum, giving 5 to 14 units back,
                // and the dust is raised 4 units.
                if (IsBehind(DustParticles))
                {
                    float lrDist = (UnityEngine.Random.Range(5, 15));
                    DustParticles.gameObject.SetActive(true);
                    Vector3 lLoc = WorldScript.instance.localPlayerInstance.mPosition - WorldScript.instance.localPlayerInstance.mForwards * lrDist;
                    lLoc.y += 4;
                    DustParticles.gameObject.transform.position = lLoc;

                }

                if (IsBehind(MagicSparks))
                {
                    // Sparks go 5 to 49 units back, are switched on and get a fresh 5-second
                    // timer.
                    float lrDist = (UnityEngine.Random.Range(5, 50));
                    MagicSparks.gameObject.SetActive(true);
                    Vector3 lLoc = WorldScript.instance.localPlayerInstance.mPosition - WorldScript.instance.localPlayerInstance.mForwards * lrDist;
                    MagicSparks.gameObject.transform.position = lLoc;
                    MagicSparks.enableEmission = true;
                    this.mrMagicSparksDisableTime = 5f;
                }
            }
        }
    }

    /// <summary>
    /// Dot product of the player's forward vector with the vector from the player to the system.
    /// For forward (0,0,1) and a system at the player's position plus (0,0,-3), it gives -3, so it
    /// returns true. A system exactly beside the player gives 0 and returns false.
    /// </summary>
    private bool IsBehind(ParticleSystem lSystem)
    {
        Vector3 lRelativePoint = (1f * (lSystem.gameObject.transform.position - WorldScript.instance.localPlayerInstance.mPosition)); // from the player to the particle system
        float lfDP = Vector3.Dot(WorldScript.instance.localPlayerInstance.mForwards, lRelativePoint);
        if (lfDP < 0)
        {
            // its behind us!
            return true;
        }

        return false;
    }
}
