/*
 * Flies the intro drop ship in a straight line from the intro manager's start coordinates to its
 * impact coordinates at a fixed speed, then plays the crash. Start only gathers scene objects. The
 * first Update that finds a world and a local player sets up the path and sets mbReady. Later
 * Updates move the ship by the distance left. The static DropshipSequenceActive flag is true from
 * setup until impact, when the intro manager is told the impact is complete.
 */
using UnityEngine;

public class DropShipScript : MonoBehaviour 
{
	[HideInInspector]
	public float CrashSpeed = 65;
	
	public AudioClip ImpactSFX;
	
	/// <summary>
	/// Shared by every instance and looked up only on the first Start, while the dust particles are
	/// found again on each Start.
	/// </summary>
	static Light MeteorImpactLight = null;
	static ParticleSystem MeteorImpactDustParticles = null;

	public AudioSource HeatSourceAudio;
	public GameObject UpwardsExplosion;
	public GameObject ChunksExplosion;
	public GameObject IntroCameraPosition;

	private RotateConstantlyScript rotateScript;

	public static bool DropshipSequenceActive = false;

	public static DropShipScript instance;
	
	/// <summary>
	/// Full start-to-target distance, which divides mrTripDistanceLeft to give the interpolation
	/// fraction.
	/// </summary>
	float tripDistance;
	
	[HideInInspector]
	public float mrTripDistanceLeft;
	[HideInInspector]
	public float mrTripTimeLeft;
	
	float mrSpeed;
	
	bool mbDestroyed;
	
	Vector3 mStart, mTarget;

    [HideInInspector]
	public bool mbReady = false;

    Vector3 mPlayerOverridePos;
	
	// Use this for initialization
	void Start () 
	{
		MeteorImpactDustParticles = GameObject.Find("MeteorImpactDust").GetComponent<ParticleSystem>();
		if (MeteorImpactLight == null)
		{
			MeteorImpactLight = GameObject.Find ("MeteorImpactLight").GetComponent<Light>();
			if (QualitySettings.GetQualityLevel() <= 4)
				MeteorImpactLight.shadows = LightShadows.None;
			MeteorImpactLight.enabled = false;
		}

		//Disable smoke for now.
		Transform t = base.transform.Search("DropShipSmoke");
		t.gameObject.GetComponent<ParticleSystem>().enableEmission = false;

		rotateScript = GetComponent<RotateConstantlyScript> ();

		instance = this;
	}
	
	void FixedUpdate () 
	{
		if (mbDestroyed)
			return;
		if (mbReady == false)
			return;
	}
	
	void Update () 
	{
		if (mbDestroyed)
			return;

        if (!mbReady)
        {
            if (WorldScript.instance == null)
                return;
            if (WorldScript.instance.localPlayerInstance == null)
                return;
            
            if (!HeatSourceAudio.isPlaying)
                HeatSourceAudio.Play();

			IntroManager intro = GameManager.instance.mIntroManager;
			mStart = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(intro.mStartX, intro.mStartY, intro.mStartZ);
			mTarget = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(intro.mImpactX, intro.mImpactY, intro.mImpactZ);
			
			tripDistance = (mTarget - mStart).magnitude;
			mrTripTimeLeft = tripDistance / CrashSpeed;


			// Trips shorter than 20 seconds get their start pushed away from the target. The
			// factor is 20 over the trip time: 650 m at 65 per second gives 10 s and a factor of
			// 2. Distance and time are then recomputed from the moved start.
			if (mrTripTimeLeft < 20.0f)
			{
				float lerpFactor = 20.0f / mrTripTimeLeft;
				Debug.Log ("Lerp factor: " + lerpFactor);
				mStart = Util.LerpProperly(mTarget, mStart, lerpFactor);
				float oldDistance = tripDistance;
				tripDistance = (mTarget - mStart).magnitude;
				mrTripTimeLeft = tripDistance / CrashSpeed;
				Debug.Log ("Moved dropship backwards " + (tripDistance-oldDistance).ToString("N1") + "m");
			}
			
			
			Debug.Log ("Crash distance: " + tripDistance.ToString("N1") + "m. Duration: " + mrTripTimeLeft.ToString("N2") + "s");
			mrTripDistanceLeft = tripDistance;


			//Enable smkoke            
			Transform t = base.transform.Search("DropShipSmoke");
			t.GetComponent<ParticleSystem>().enableEmission = true;

			base.transform.position = mStart;

			//Rot to target
			this.transform.LookAt(mTarget);

			DropshipSequenceActive = true;
			Debug.LogWarning("Enabling Dropship Sequence");

			mPlayerOverridePos = Vector3.zero;
			
			mbReady = true;

			return;
		}

		// The integer Range excludes 100, so there is roughly a one-in-100 chance each frame of
		// extra debris.
		if (Random.Range(0, 100) == 0)
		{
			Object.Instantiate(ChunksExplosion, base.transform.position, Quaternion.identity);
		}

		mrTripDistanceLeft -= Time.deltaTime * CrashSpeed;
		mrTripTimeLeft -= Time.deltaTime;

		// A fraction of 1 places the ship at the start and 0 at the target. Vector3.Lerp clamps,
		// so an overshoot below zero stays at the target.
		Vector3 newPos = Vector3.Lerp(mTarget, mStart, mrTripDistanceLeft/tripDistance);
		base.transform.position = newPos;

		rotateScript.ZRot = Mathf.Cos (Time.deltaTime) * 0.4f;

		//BOOM: hit target
		if (mrTripDistanceLeft <= 0)
		{
			// Impact happens once the distance left reaches zero. mbDestroyed stops all further
			// Update work while the object waits 10 seconds to be removed.
			Debug.Log("BOOM!");
			mbDestroyed = true;

			if (MeteorImpactLight != null)
			{
				MeteorImpactLight.intensity = 8;
				MeteorImpactLight.transform.position = base.transform.position;
				MeteorImpactLight.enabled = true;
			}
			DropshipSequenceActive = false;
			
			Transform t = base.transform.Search("DropShipModel");
			
			t.GetComponent<Renderer>().enabled = false;
			
			Object.Instantiate(UpwardsExplosion, base.transform.position, Quaternion.identity);
			Object.Instantiate(ChunksExplosion, base.transform.position, Quaternion.identity);

			Object.Destroy(base.transform.Search("_HeatGlow").gameObject);
	
			Debug.LogWarning("Setting dropship to delete in  10 seconds");
			Object.Destroy(gameObject, 10);
			
			//Unlock the GUI
            GameManager.instance.mIntroManager.ImpactComplete();
		}
	}
}
