/*
 * Moves a companion object that floats beside its owning player. Spawn must run first: until it
 * sets the owner script, Update returns at once. Each frame Update blinks the lights, times the
 * wave and idle animations, refreshes a text sign, then pulls the object toward a point next to
 * the player and adds a slow wobble. mPosition drives the transform, while mWorldX/Y/Z keep a
 * separate whole-number world coordinate.
 */
using UnityEngine;

public class ARTHERPet : MonoBehaviour {
	public WorldFrustrum	mFrustrum; 
	private GameObject		mOwner;
	private LocalPlayerScript mOwnerScript;
	private Vector3			mVelocity;
	private Vector3			mPosition;
	private long			mWorldX;
	private long			mWorldY;
	private long			mWorldZ;
	public AnimationClip	WaveAnim;
	public AnimationClip	IdleAnim;
	public Animation		LOD0Anim;
	public AudioClip		WaveSFX;
	public AudioClip		OrderSFX;
	public AudioSource		mAudioSource;
	public Light			GreenLight;
	public Light			RedLight;
	public Light			NavLight;
	private TextMesh		mCurrentBlockSign;
	private int				mnUpdates;
	private float			mrReturnToIdleTimer;
	private bool			mbMoreOrLessInPosition;
	
	public void Spawn(Vector3 lSpawnPos, GameObject lPlayerOwner)
	{
		mPosition = lSpawnPos;
		mVelocity = Vector3.zero;
		
		mOwner = lPlayerOwner;
		mOwnerScript = lPlayerOwner.GetComponent<LocalPlayerScript>();
		
		// The world coordinate is the truncated local position plus the frustum origin; for
		// example, x 10.7 with origin 1000 gives 1010.
		mWorldX = (long)lSpawnPos.x+mFrustrum.mOriginX;
		mWorldY = (long)lSpawnPos.y+mFrustrum.mOriginY;
		mWorldZ = (long)lSpawnPos.z+mFrustrum.mOriginZ;
		
		LOD0Anim.Play(IdleAnim.name);
		
		if( mOwner == null )
		{
			Debug.Log("ARTHER has no owner?");
		}
		
		if( mOwnerScript == null )
		{
			Debug.Log("ARTHER has no mOwnerScript?");
		}
		mCurrentBlockSign = gameObject.GetComponentInChildren<TextMesh>();
		if( mCurrentBlockSign == null )
		{
			Debug.LogError("Missing Block Sign in ARTHER?");
		}
	}
	
	// Use this for initialization
	void Start () 
	{
		if( mAudioSource == null )
			Debug.LogError("No audio source on ARTHER assigned?");
	}
	
	void UpdateLights()
	{
		// This counts updates, not time: the lights switch on at count 0 and off at 15 of each 60,
		// so they are lit for a quarter of the cycle.
		if( (mnUpdates % 60) == 0 )
		{
			GreenLight.enabled = true;
			RedLight.enabled = true;
		}
		if( (mnUpdates % 60) == 15 )
		{
			GreenLight.enabled = false;
			RedLight.enabled = false;
		}
	}
	
	
	// Update is called once per frame
	void Update () 
	{
		if( mOwnerScript == null )
			return;
		
		mnUpdates++;
		
		UpdateLights();
		
		if( mrReturnToIdleTimer > 0.0f )
		{
			mrReturnToIdleTimer -= Time.deltaTime;
			// The crossfade to idle happens once, on the frame the countdown crosses zero.
			if( mrReturnToIdleTimer <= 0.0f )
			{
				LOD0Anim.CrossFade( IdleAnim.name, 1.0f);
				Debug.Log("ARTHER : Idle!");
			}
		}
		
		// A random wave can only start once the pet has settled, at odds of 1 in 500000 per frame.
		if( (mbMoreOrLessInPosition == true) && Random.Range(0,500000) == 32)
		{
			// The fade lasts 0.20 to 0.59 seconds, and idle returns after 0.35 to 2.34 seconds.
			float	l_Length = (float)Random.Range(20,60) / 100.0f;
			LOD0Anim.CrossFade( WaveAnim.name, l_Length);
			mrReturnToIdleTimer = 0.35f + ((float)Random.Range(0,200) / 100.0f);
			Debug.Log("ARTHER : Wave!");
			mAudioSource.PlayOneShot( WaveSFX );
		}
		if( Input.GetKeyDown( KeyCode.RightShift ))
		{
			float	l_Length = (float)Random.Range(20,60) / 100.0f;
			LOD0Anim.CrossFade( WaveAnim.name, l_Length);
			mrReturnToIdleTimer = 0.35f + ((float)Random.Range(0,200) / 100.0f);
			Debug.Log("ARTHER : Wave!");
			mAudioSource.PlayOneShot( WaveSFX );
		}
		
		if( WeaponSelectScript.meActiveWeapon == eWeaponType.eWeatherStaff )
		{
			if( mCurrentBlockSign.text != WeatherControlScript.meCurrentWeather.ToString() )
			{
				mCurrentBlockSign.text = WeatherControlScript.meCurrentWeather.ToString();
				// When the text changes, the size resets to 0 and then grows by one per frame to
				// 52, so new text swells in over 52 frames.
				mCurrentBlockSign.fontSize = 0;
			}
		}
		else
		{
			if( mCurrentBlockSign.text != HUDManager.mBuildString )
			{
				mCurrentBlockSign.text = HUDManager.mBuildString;
				mCurrentBlockSign.fontSize = 0;
			}
		}
		if( mCurrentBlockSign.fontSize < 52 )
		{
			mCurrentBlockSign.fontSize++;
		}
		
		
		// The target point is two units ahead of the player, two to the left and one up.
		Vector3		l_Pos = mOwnerScript.mPosition + mOwnerScript.mForwardsHorizontal * 2.0f + mOwnerScript.mRightHorizontal *-2.0f + Vector3.up;
		if( WeaponSelectScript.meActiveWeapon == eWeaponType.eBlockEditor )
		{
			l_Pos += Vector3.up * 32.0f;
		}
		
		if( Input.GetButton("SteadyCam"))
		{
			l_Pos += Vector3.up * 32.0f;
		}
		
		// Snapping both target and position to the dropship makes the attraction zero, so the pet
		// counts as in position.
		if( DropShipScript.DropshipSequenceActive == true )
		{
			 l_Pos = DropShipScript.instance.gameObject.transform.position;
			mPosition = l_Pos;
			mVelocity = Vector3.zero;
			Debug.Log("ARTHER HIDING");
		}
		
		Vector3 	l_Attraction = l_Pos - mPosition;
		float		l_AttractDist = l_Attraction.sqrMagnitude;
		
		// A squared distance of 2 is a distance of about 1.41 units.
		if( l_AttractDist > 2.0f )
		{
			// Velocity eases toward the offset and then loses 10% each frame. It is added to the
			// position per frame, without deltaTime.
			mVelocity  += (l_Attraction - mVelocity)*Time.deltaTime*0.1f;
			mVelocity *= 0.9f;
			
			Vector3	l_AForwards = l_Attraction;
			l_AForwards.y  *= 0.25f;
			transform.forward += (l_AForwards - transform.forward)*Time.deltaTime*1.0f;
			
			l_Attraction.Normalize();
			l_Attraction *= Time.deltaTime;
			
			// The casts truncate toward zero, so velocity parts smaller than 1 add nothing here.
			mWorldX += (long)mVelocity.x;
			mWorldY += (long)mVelocity.y;
			mWorldZ += (long)mVelocity.z;
		}
		
		if( l_AttractDist <= 2.0f )
		{
			mbMoreOrLessInPosition = true;
			// Once close, the pet turns toward the player's own position with almost no pitch and
			// sheds 5% of its speed each frame.
			l_Pos = mOwnerScript.mPosition + Vector3.up;
			l_Attraction = l_Pos - mPosition;
			l_Attraction.Normalize();
			
			Vector3	l_AForwards = l_Attraction;
			l_AForwards.y  *= 0.01f;
			transform.forward += (l_AForwards - transform.forward)*Time.deltaTime*1.0f;
			
			mVelocity *= 0.95f;
		}
		else
		{
			mbMoreOrLessInPosition = false;
		}
		
		mPosition += mVelocity;
		
		transform.position = mPosition;
		
		
		
		// Each frame adds a small rotation of at most 1/45 degree on X and Z and 1/15 degree on Y.
		float	lXRot = Mathf.Sin((float)(mnUpdates)/520.0f)/45.0f;
		float	lYRot = Mathf.Cos((float)(mnUpdates)/680.0f)/15.0f;
		float	lZRot = Mathf.Cos((float)(mnUpdates)/720.0f)/45.0f;
		
		gameObject.transform.Rotate( new Vector3(lXRot, lYRot,lZRot ));
		
		
	}
}
