/*
 * Singleton that turns a LaunchPad's scanned grid into a flying rocket and runs its camera and
 * readouts. Start registers the instance, sets mbAvailable (which LaunchPad polls), finds the UI
 * and caches prototype part scripts. LaunchRequested only stores the pad; the next Update builds a
 * kinematic pad collider, calls DoLaunch to create the rocket, and attaches the flight camera.
 * While a rocket exists, Update moves the camera and refreshes text. A static CleanupRequested
 * flag makes the next Update tear the rocket down. The static masses, DeltaV and LaunchInProgress
 * are shared with LaunchPad.
 */
using System;

using UnityEngine;

using System.Xml.Serialization;
using Object = UnityEngine.Object;


/// <summary>
/// 
/// RocketManager scripterino
/// 
/// 
/// App-side manager for the flying rocket, handles updating/rendering of the main rocket sim, shuts it down when the sim is destroyed, ect
/// 
/// </summary>
/// 

public class RocketManager : MonoBehaviour
{
    /// <summary>
    /// False until Start runs; LaunchPad.LowFrequencyUpdate does nothing until then.
    /// </summary>
    public static bool mbAvailable = false;

    /// <summary>
    /// Set in Start; LaunchPad reaches the manager through it.
    /// </summary>
    public static RocketManager instance = null;
    public float mrOrbitalHeight = 3500;

    //UI Stuff
    public TextMesh mAltitudeMesh;
    /// <summary>
    /// Set in Start and refreshed every second Update while a rocket flies.
    /// </summary>
    public TextMesh mFuelMesh;
    public TextMesh mSpeedMesh;
    public TextMesh mMassMesh;
    public TextMesh mThrustMesh;
    /// <summary>
    /// Shows countdown, weight and fuel warnings, and the crash reason after cleanup.
    /// </summary>
    public TextMesh mErrorMesh;

    /// <summary>
    /// Template disabled in Start; cloned only when no FlightCam exists yet.
    /// </summary>
    public GameObject RocketCamera;
    /// <summary>
    /// Readout panel, hidden in Start and shown beside the rocket on launch.
    /// </summary>
    public GameObject LaunchpadScreen;
    /// <summary>
    /// The one camera reused across launches: parented to the rocket in flight and detached in
    /// Cleanup.
    /// </summary>
    public GameObject FlightCam;

    //sub-component scripts? Used for checking stuff outside of the rocket sim, doesn't really mean anything
    public RocketComponent[] maComponents;
    /// <summary>
    /// Prototypes read by LaunchPad.AttemptScan for SRB power and propellant mass.
    /// </summary>
    public RocketSRB BasicRocketSRB;
    /// <summary>
    /// Prototype engine; LaunchPad reads its EnginePower and SpecificImpulse.
    /// </summary>
    public RocketEngine BasicRocketEngine;
    /// <summary>
    /// Prototype tank; LaunchPad counts its MaxFuel as fuel mass.
    /// </summary>
    public RocketFuelTank BasicFuelTank;

    //The pad we're launching from
    private LaunchPad mLaunch;
    //The collision object we spawn to keep the rocket from faceplanting
    private GameObject mLaunchPadCollision;

    //origin for the rocket
    private Vector3 mOffset;

    //If a launch is inbound?
    public static bool LaunchInProgress = false;

    /// <summary>
    /// Update counter used to spread readout updates and to blink the error text.
    /// </summary>
    private int mnUpdates;

    //rocketmanager component updating isn't done, so instead we handle the rocket directly!
    private GameObject mRocketObject = null;

    //Called if we hit the ground
    public static bool CleanupRequested = false;

    //UI Info
    public static string CrashReason = "Unknown";

    //DeltaV calculated
    public static float DeltaV = 0;
    /// <summary>
    /// Written by LaunchPad.AttemptScan during each scan.
    /// </summary>
    public static float DryMass = 0;
    public static float FuelMass = 0;
    public static float CargoMass = 0;

    //Global power scalar, used for progression scaling
    public static float EnginePowerScalar = 1f;

    /// <summary>
    /// Needs scene objects named "LaunchPad Screen Temp" and "Rocket Camera"; if either is missing,
    /// GameObject.Find returns null and the next access throws.
    /// </summary>
    private void Start()
    {
        instance = this;

        mbAvailable = true;
        Debug.LogWarning("RocketManager; ready to rocket!");

        LaunchpadScreen = GameObject.Find("LaunchPad Screen Temp");
        mAltitudeMesh = LaunchpadScreen.transform.Search("Altitude Readout").gameObject.GetComponent<TextMesh>();
        mFuelMesh = LaunchpadScreen.transform.Search("Fuel Readout").gameObject.GetComponent<TextMesh>();
        mSpeedMesh = LaunchpadScreen.transform.Search("Speed Readout").gameObject.GetComponent<TextMesh>();
        mMassMesh = LaunchpadScreen.transform.Search("Mass Readout").gameObject.GetComponent<TextMesh>();
        mThrustMesh = LaunchpadScreen.transform.Search("Thrust Readout").gameObject.GetComponent<TextMesh>();
        mErrorMesh = LaunchpadScreen.transform.Search("Error Readout").gameObject.GetComponent<TextMesh>();

        RocketCamera = GameObject.Find("Rocket Camera");

        LaunchpadScreen.SetActive(false);
        RocketCamera.SetActive(false);

        //sub-component fetcher
        maComponents = new RocketComponent[8];
        // LaunchPad subtracts the same CoreRocket base, so slot i holds the spawnable i places
        // after CoreRocket.
        int SpawnableIndex = (int)SpawnableObjectEnum.CoreRocket;
        for (int i = 0; i < 8; i++)
        {
            maComponents[i] = SpawnableObjectManagerScript.instance.maSpawnableObjects[SpawnableIndex + i].GetComponent<RocketComponent>();
        }

        BasicFuelTank = SpawnableObjectManagerScript.instance.maSpawnableObjects[(int)SpawnableObjectEnum.BasicRocketFuelTank].GetComponent<RocketFuelTank>();
        BasicRocketEngine = SpawnableObjectManagerScript.instance.maSpawnableObjects[(int)SpawnableObjectEnum.BasicRocketEngine].GetComponent<RocketEngine>();
        BasicRocketSRB = SpawnableObjectManagerScript.instance.maSpawnableObjects[(int)SpawnableObjectEnum.BasicRocketSRB].GetComponent<RocketSRB>();

		// Computed from the prefab's unscaled EnginePower, since scaling happens only in live
		// engine instances.
		BasicRocketEngine.CalculateSpecificImpulse();
    }
    
    //Cleanup fuction for when our poor rocket fails at flying upwardsify
    private void Cleanup()
    {
        // The sim is told to self-destruct and the holder is destroyed after a 5 second delay.
        if (mRocketObject != null)
        {
            mRocketObject.GetComponent<RocketSim>().InitiateSelfDestruct("RocketManager Cleanup");
            Object.Destroy(mRocketObject, 5);
            mRocketObject = null;
        }
        if (mLaunchPadCollision != null)
        {
            Object.Destroy(mLaunchPadCollision);
            mLaunchPadCollision = null;
        }

        CleanupRequested = false;
        // Clearing this frees every LaunchPad waiting in LowFrequencyUpdate.
        LaunchInProgress = false;

        Debug.LogWarning("RocketManager Cleaned up successfully.");

        // Detached first so the camera survives the rocket's destruction; far clip and blur are
        // restored for the ground view.
        FlightCam.transform.parent = null;
        FlightCam.GetComponent<Camera>().farClipPlane = 64;
        (FlightCam.GetComponent<CameraFilterPack_Blur_Noise>()).enabled = true;

        mErrorMesh.gameObject.SetActive(true);
        mErrorMesh.text = "CONTACT LOST!\nREASON:"+CrashReason;

    }

    //App-side UI updates
    private void Update()
    {
        //Check if a rocket is inbound for a cleanup
        if (CleanupRequested)
        {
            Debug.LogWarning("RocketManager executing queued cleanup request");
            Cleanup();
            return;
        }

        //Update our update counter I guess
        mnUpdates++;

        //Update our rocket as we haven't been requested for cleanup
        if (mRocketObject != null)
        {
            //Fetch the rocket sim
            RocketSim Simulator = mRocketObject.GetComponent<RocketSim>();
            
            //Update our camera with the rockets position and attitude...
            float CamOffset = Simulator.mrAltitude / 25;
            // Altitude / 25, capped at 14 from 350 m up. Above that the background fades from fog
            // colour at rarity 1 to black at rarity 0.
            if (CamOffset > 14)
            {
                CamOffset = 14;

                FlightCam.GetComponent<Camera>().clearFlags = CameraClearFlags.Color;
                FlightCam.GetComponent<Camera>().backgroundColor = Color.Lerp(RenderSettings.fogColor, Color.black, 1-Simulator.mrAtmosphereRarity);
            }

            // Circles the rocket at radius 8, one turn per 2π x 32 ≈ 201 seconds of fixed time.
            float CamX = (Mathf.Sin(Time.fixedTime / 32) * 8);
            float CamY = (Mathf.Cos(Time.fixedTime / 32) * 8);

            // Height drops from 7 at the ground to -7 once the cap is reached.
            FlightCam.transform.localPosition = new Vector3(CamX, 7 - CamOffset, CamY);

            // At 175 m the offset is 7, so the camera aims 4 units along the target direction; -1
            // only applies at negative altitude.
            float LookMult = CamOffset / 7;
            LookMult *= 4;
            if (LookMult < -1)
            {
                LookMult = -1;
            }
            
            Vector3 LookOffset = RocketSim.TargetFlightForwards * LookMult;
            FlightCam.transform.LookAt(mRocketObject.transform.position + LookOffset);

            //Setup Gui, splits it over two frames to help reduce allocation deal
            if(mnUpdates%2 == 0)
            {
                // Net acceleration per unit mass: thrust 2000 and mass 100 give (2000 - 981) / 100
                // = 10.19.
                float FlightAccel = Simulator.mrCurrentThrust - (Simulator.mrMass * 9.81f);
                FlightAccel /= Simulator.mrMass;
        
                mAltitudeMesh.text  = "Altitude : " + Simulator.mrAltitude.ToString("F0") + "m. Accel:" + FlightAccel.ToString("F2");
                        
                mFuelMesh.text      = "Fuel : " + Simulator.mrFuel.ToString("F0") + "/" + Simulator.mrSolidFuel.ToString("F0") + "lbs";        
                        
                mSpeedMesh.text     = "Velocity: " + Simulator.mrSpeed.ToString("F0") + "m/s. Orbital Velocity:" + Simulator.mrOrbitalVel.ToString("F0") + "m/s";
                        
                mMassMesh.text      = "Mass : " + Simulator.mrMass.ToString("F0") + "lbs";
                        
                mThrustMesh.text    = "Thrust : " + Simulator.mrCurrentThrust.ToString("F0") + "/" + Simulator.mrMaxThrust.ToString("F0") + "ft/lb";

                // On for 10 counter values of every 20, so warnings blink. Later checks overwrite
                // earlier text, so the countdown wins over fuel, and fuel wins over weight.
                if(mnUpdates%20 < 10)
                {
                    if (Simulator.mbTooHeavy)
                    {
                        mErrorMesh.text = "TOO HEAVY\nNEED AT LEAST " + (Simulator.mrMass * 9.81f).ToString("F0") + "lb/ft of thrust!";
                        mErrorMesh.gameObject.SetActive(true);
                    }
                    if (Simulator.mbOutOfFuel)
                    {
                        mErrorMesh.text = "Out of fuel";
                        mErrorMesh.gameObject.SetActive(true);
                    }

                    if (RocketSim.FlightTime < 0)
                    {
                        mErrorMesh.text = "Launch in T-" + (-RocketSim.FlightTime).ToString("F0");
						mErrorMesh.gameObject.SetActive(true);
					}
				}
				else
                {
                    mErrorMesh.gameObject.SetActive(false);
                }
            }
        }

        //If we have a launch pod, kick off a launch!
        if (mLaunch != null)
        {
            //If we still have a rocket go away
            if(mRocketObject != null)
            {
                // A new request while a rocket exists tears the old one down and drops the
                // request; the pad must ask again.
                Debug.LogWarning("Rocket already in flight, but new rocket requested; clearing up");

                Cleanup();
                mLaunch = null;

                return;

            }

            // lnXNeg and lnZNeg move the origin to the footprint's corner cell, and +0.5 centres
            // it on the cube; lnXNeg -2 gives x -1.5.
            mOffset = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mLaunch.mnX, mLaunch.mnY, mLaunch.mnZ);
            mOffset.x += (mLaunch.lnXNeg + 0.5f);
            mOffset.z += (mLaunch.lnZNeg + 0.5f);

            mLaunchPadCollision = new GameObject();
            mLaunchPadCollision.transform.position = mOffset;
            BoxCollider b = mLaunchPadCollision.AddComponent<BoxCollider>();
            // Centred at half its size, so the box spans from mOffset into positive x and z, under
            // the parts placed at local (x, y, z).
            b.size = new Vector3(mLaunch.RocketX, 1, mLaunch.RocketZ);
            Vector3 c = b.size / 2f;
            b.center = c;
            mLaunchPadCollision.name = "LaunchPad Collision";
            mLaunchPadCollision.AddComponent<Rigidbody>().isKinematic = true; ;
            mLaunchPadCollision.SetActive(true);

            // Lifts the rocket slightly above the collider's top.
            mOffset.y += 0.05f;
            // Must run before the camera code, which parents to the mRocketObject created here.
            DoLaunch();
            
            GameObject lCamera;
            // Null only before the first launch; later launches reuse the detached camera.
            if (FlightCam == null)
            {
                lCamera = Instantiate(RocketCamera) as GameObject;
            }
            else
            {
                lCamera = FlightCam;
            }
            lCamera.transform.parent = mRocketObject.transform;
            lCamera.transform.localPosition = new Vector3(8, 7, 8);
            lCamera.transform.LookAt(mRocketObject.transform.position + Vector3.down);

            lCamera.GetComponent<Camera>().clearFlags = CameraClearFlags.Color;
            lCamera.GetComponent<Camera>().backgroundColor = Color.white;
            lCamera.GetComponent<Camera>().farClipPlane = 1000f;

            (lCamera.GetComponent<CameraFilterPack_Blur_Noise>()).enabled = false;
            lCamera.SetActive(true);

            FlightCam = lCamera;

            LaunchpadScreen.SetActive(true);
            // Readout panel placed 10 units along x and 4 up from the rocket origin.
            LaunchpadScreen.transform.position = mOffset + new Vector3(10, 4, 0);

            LaunchInProgress = true;
		}
    }

    //Launch sequence
    private void DoLaunch()
    {
        // Reads only RocketX by height by RocketZ cells and skips XXX entries. Each part keeps its
        // grid index as its local position and gets a collider and a RocketComponent (mass 5) if
        // its prefab lacks one.
        Debug.Log("Launching rocket from unity pos " + mOffset);

        //Fetch the rocket parameters
        int lnXRange = mLaunch.RocketX;
        int lnHeight = mLaunch.mnRocketHeight;
        int lnZRange = mLaunch.RocketZ;

        //Create a physical rocket game object to handle the rigidbody and rocketsim scripts...
        mRocketObject = new GameObject("_RocketHolder");
        mRocketObject.transform.position = mOffset;

        // Parts find this body through transform.root in their Awake.
        Rigidbody lRB = mRocketObject.AddComponent<Rigidbody>();
        lRB.isKinematic = false;
        lRB.angularDrag = 0.01f;

        //Attach the rocket sim script, this will handle the bulk of the hardcoding...
        mRocketObject.AddComponent<RocketSim>();

        //Iterate throguh the pad array, create new physical gameobjects for all of them...
        for (int x = 0; x < lnXRange; x++)
        {
            for (int y = 0; y < lnHeight; y++)
            {
                for (int z = 0; z < lnZRange; z++)
                {
                    SpawnableObjectEnum LaunchType = mLaunch.maRocketArray[x, y, z];
                    if (LaunchType == SpawnableObjectEnum.XXX)
                    {
                        continue;
                    }

                    GameObject prefab = SpawnableObjectManagerScript.instance.maSpawnableObjects[(int)LaunchType];
                    GameObject lRocketPart = Instantiate(prefab) as GameObject;
                    // Indexes are appended as text, so x 0, y 2, z 1 gives the suffix "021".
                    lRocketPart.name = LaunchType.ToString() + x + y + z;
                    lRocketPart.transform.parent = mRocketObject.transform;
                    // Set after parenting, so the stored rotation becomes the part's world
                    // rotation.
                    lRocketPart.transform.rotation = mLaunch.mCompQuat[x, y, z];
                    if(lRocketPart.GetComponent<Collider>() == null)
                    {
                        lRocketPart.AddComponent<BoxCollider>();
                    }

                    lRocketPart.transform.localPosition = new Vector3(x, y, z);
                    if (lRocketPart.GetComponent<RocketComponent>() == null)
                    {
                        lRocketPart.AddComponent<RocketComponent>();
                        lRocketPart.GetComponent<RocketComponent>().Mass = 5f;
                    }

                    lRocketPart.SetActive(true);
                }
            }
        }
       
        //clear our launch
        mLaunch = null;
    }

    //Called by a launchpad is requesting a launch!
    public void LaunchRequested(LaunchPad lLaunch)
    {
        // Logs a null or duplicate request but carries on; the pad passed in replaces any stored
        // one.
        if (lLaunch == null)
        {
            Debug.LogWarning("Can't launch a null pad?");
        }
        if (mLaunch != null)
        {
            Debug.LogWarning("Warning, RocketManager has LaunchRequested, but already has a launch prepped?");
        }

        mLaunch = lLaunch;

        // Set at once so every pad's LowFrequencyUpdate waits, even before the rocket exists.
        LaunchInProgress = true;

        Debug.LogWarning("RocketManager prepping for launch");

    }
}
