using UnityEngine;

/// <summary>
/// Falls in a straight line at one unit per second toward mGroundZero and explodes in the first
/// solid cube it enters.
/// </summary>
public class DeorbitContainer : MonoBehaviour {
	
	public long mnOffsetX, mnOffsetY, mnOffsetZ;
	
	//Position right before we change to cubes
	public Vector3	mUnityPosition;
	public Vector3 mGroundZero;
	public Vector3		mVTT;
	public Vector3		mVel;
	
	static ParticleSystem MeteorImpactDustParticles = null;
	
	//Last thing we encountered
	long mOldCubeX, mOldCubeY, mOldCubeZ;
	
	bool mbDestroyed;
	
	Light ImpactLight;
	
	//Explosion scale (power of 2)
	int mImpactScale = 16;
	
	
	void Start () 
	{
		if (WorldScript.instance == null)
			return;
		if (WorldScript.instance.mPlayerFrustrum == null)
			return;
		
		//Set the offset
		WorldFrustrum wmf = WorldScript.instance.mPlayerFrustrum;
		// The world coordinates of the Unity origin, so any Unity position plus this offset gives
		// the cube coordinate.
		wmf.GetCoordsFromUnity(Vector3.zero, out mnOffsetX, out mnOffsetY, out mnOffsetZ);
		
		//Setup unity stuff
		mUnityPosition = this.transform.position;
		
		//Target
		mVTT = mGroundZero - mUnityPosition;
		// Normalised, so the speed is always one unit per second whatever the distance to
		// mGroundZero.
		mVTT.Normalize();
		mVel = mVTT;
		
		//Rot to target
		this.transform.LookAt (mGroundZero);
		
		// Shared by every container through a static field, so only the most recently started one
		// sets it.
		MeteorImpactDustParticles = GameObject.Find("MeteorImpactDust").GetComponent<ParticleSystem>();
	}
	
	void Update () 
	{
		if (mbDestroyed)
			return;
		
		//Velocity
		mUnityPosition += mVel * (Time.deltaTime);
		
		//Set unity position
		transform.position = mUnityPosition;
		
		//Check for obstacles
		WorldFrustrum wmf = WorldScript.instance.mPlayerFrustrum;
		long newX = mnOffsetX + (long)Mathf.Floor(mUnityPosition.x);
		// Half a unit lower, so the cube under the container's centre is the one tested.
		long newY = mnOffsetY + (long)Mathf.Floor(mUnityPosition.y-0.5f);
		long newZ = mnOffsetZ + (long)Mathf.Floor(mUnityPosition.z);
		
		//New cube, check it
		if ((mOldCubeX == newX) && (mOldCubeY == newY) && (mOldCubeZ == newZ))
			return;
		else 
		{
			mOldCubeX = newX;
			mOldCubeY = newY;
			mOldCubeZ = newZ;
		}
		
		//if we hit something then explode!
		ushort c = wmf.GetCube (newX, newY, newZ);
		// Cube type zero always counts as passable, whatever the helper returns.
		bool passable = CubeHelper.IsTypeConsideredPassable(c);
		//Hack for intro level.
		if (c == 0)
		{
			passable = true;			
		}
		
		if (!passable)
		{
			Debug.Log ("Deorbit Container hit : " + c);
			Explode ();
			//Clear away delete the container in 15 seconds
			Object.Destroy (gameObject, 15);
			// Set after Explode, so later frames skip all movement and cube checks.
			mbDestroyed = true;
			
			if (ImpactLight != null)
			{
				ImpactLight.intensity = 8;
				ImpactLight.transform.position = mUnityPosition;
				ImpactLight.enabled = true;
			}
			
			MeshRenderer[] AllRends = GetComponentsInChildren<MeshRenderer>();
			foreach (MeshRenderer m in AllRends)
			{
				m.enabled = false;
			}
		}
		else
		{
			//Clean up anything that end shooting out the bottom of the world frustrum
			if (newY < wmf.mArrayOffsetY)
			{
				Object.Destroy(gameObject);
			}
		}
		
		
	}

	void Explode ()
	{
		Achievements.instance.ExplodedMeteor();
		
		long newX = mnOffsetX;
		long newY = mnOffsetY;
		long newZ = mnOffsetZ;
		newX += (long)Mathf.Floor(mUnityPosition.x);
		newY += (long)Mathf.Floor(mUnityPosition.y);
		newZ += (long)Mathf.Floor(mUnityPosition.z);
		
		MeteorImpactDustParticles.transform.position = mUnityPosition;
		MeteorImpactDustParticles.transform.localScale = new Vector3(mImpactScale, mImpactScale, mImpactScale);
		// The shared dust system is moved and scaled to the blast before emitting, so each impact
		// reuses the same particles.
		MeteorImpactDustParticles.Emit(2048);
		
		Debug.Log ("Deorbit container exploding with size : " + mImpactScale);
		
		//Booom
		WorldScript.instance.Explode (newX, newY, newZ, mImpactScale);
	}
}
