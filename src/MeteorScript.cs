/*
 * Drives one meteor that flies straight at mGroundZero, speeding up every frame, and tracks which
 * world cube it occupies. Update does nothing until mGroundZero is nonzero, then retries Configure
 * each frame until the world and player frustum exist. Configure converts the Unity origin to
 * world coordinates and sets a unit heading. On entering a cube that is not passable, the meteor
 * explodes the world there, plays dust, light and sound through shared static objects, and removes
 * itself 15 s later.
 */
using UnityEngine;

public class MeteorScript : MonoBehaviour {

    /// <summary>
    /// A zero vector means not yet assigned, and Update skips every frame until this is set.
    /// </summary>
    public Vector3 mGroundZero = new Vector3(); // where do I hit?
    /// <summary>
    /// These hold the world coordinates of the Unity origin. Configure fills them in, and they are
    /// added to the floored Unity position to find the current cube.
    /// </summary>
    public long mnOffsetX = 0;
    public long mnOffsetY = 0;
    public long mnOffsetZ = 0;
    public Vector3 mUnityPosition = new Vector3();
    public Vector3 mVel = new Vector3();
    public bool mbOnGround = false;

    public Vector3 mVTT = new Vector3(); // vector to target

    static ParticleSystem MeteorImpactDustParticles = null;
    public AudioClip ImpactSFX = null;
    static Light MeteorImpactLight = null;
    long mOldCubeX;
    long mOldCubeY;
    long mOldCubeZ;
    bool mbDestroyed = false;
    bool mbConfigured = false;
    /// <summary>
    /// This value is passed to WorldScript.Explode as the blast size and also used to scale the
    /// dust effect.
    /// </summary>
    int mImpactScale = 16;
    // Use this for initialization
    void Start () {
        // The dust system is looked up by every meteor, but the light is found only once and then
        // shared. At quality levels 4 and below, its shadows are turned off.
        MeteorImpactDustParticles = GameObject.Find("MeteorImpactDust").GetComponent<ParticleSystem>();
        if (MeteorImpactLight == null)
        {
            MeteorImpactLight = GameObject.Find("MeteorImpactLight").GetComponent<Light>();
            if (QualitySettings.GetQualityLevel() <= 4)
            { 
                MeteorImpactLight.shadows = LightShadows.None;
            }
        }
    }
	
	// Update is called once per frame
	void Update () {

        if (mGroundZero == Vector3.zero)
        {
            return;
        }
        if (mbDestroyed)
        {
            return;
        }

        if (!mbConfigured)
        {
            Configure();
            return;
        }

        // Speed grows 1% per frame rather than per second, so 100 frames multiply it by about 2.7
        // whatever the frame rate.
        mVel *= 1.01f;

        mUnityPosition += mVel * Time.deltaTime;
        transform.position = mUnityPosition;

        WorldFrustrum f = WorldScript.instance.mPlayerFrustrum;
        long aX = mnOffsetX + (long)(Mathf.Floor(mUnityPosition.x));
        // Y is lowered by half a unit before flooring. For example, y = 3.4 floors 2.9 to cube 2.
        long aY = mnOffsetY + (long)(Mathf.Floor(mUnityPosition.y - 0.5f)); // integer nudges from centre
        long aZ = mnOffsetZ + (long)(Mathf.Floor(mUnityPosition.z));

        if (mOldCubeX == aX
            && mOldCubeY == aY
            && mOldCubeZ == aZ)
        {
            // While the meteor is still in the same cube as last frame, the cube lookup is
            // skipped.
            return;
        }
        mOldCubeX = aX;
        mOldCubeY = aY;
        mOldCubeZ = aZ;

        ushort t = f.GetCube(aX, aY, aZ);

      
        bool bPassable = CubeHelper.IsTypeConsideredPassable(t);
        // Cube type 0 is always treated as passable.
        if (t == 0)
        {
            bPassable = true;
        }

        if (bPassable == false)
        {
            Debug.Log("Meteor hit : " + t);
            Explode();
            // The object stays for 15 s with its meshes hidden while the impact clip plays.
            // mbDestroyed stops Update from running the impact code again.
            Destroy(gameObject, 15);
            mbDestroyed = true;
            MeteorImpactLight.intensity = 8f;
            MeteorImpactLight.transform.position = mUnityPosition;
            MeteorImpactLight.enabled = true;

            MeshRenderer[] rends = GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer rend in rends)
            {
                rend.enabled = false;
            }

            GetComponent<AudioSource>().Stop();
            GetComponent<AudioSource>().loop = false;
            GetComponent<AudioSource>().clip = ImpactSFX;
            GetComponent<AudioSource>().Play();
            return;

        }
        else
        {
            // Once the meteor has passed below the frustum's Y offset without hitting anything, it
            // is removed with no explosion.
            if (aY < f.mArrayOffsetY)
            {
                Destroy(gameObject);
            }
        }

    }

    /// <summary>
    /// Every early return leaves mbConfigured false, so Update calls this again next frame until
    /// the world is ready.
    /// </summary>
    void Configure()
    {
        if (mbConfigured)
        {
            return;
        }
        if (WorldScript.instance == null)
        {
            return;
        }
        if (WorldScript.instance.mPlayerFrustrum == null)
        {
            return;
        }

        GetComponent<AudioSource>().Play();

        WorldFrustrum f = WorldScript.instance.mPlayerFrustrum;
        f.GetCoordsFromUnity(Vector3.zero, out mnOffsetX, out mnOffsetY, out mnOffsetZ); // get orign of unity space
        mUnityPosition = transform.position;

        // Because the heading is normalized, the meteor starts at 1 unit per second before the
        // per-frame growth.
        mVTT = mGroundZero - mUnityPosition;
        mVTT.Normalize();
        mVel = mVTT;

        transform.LookAt(mGroundZero);

        mbConfigured = true;
    }

    void Explode()
    {
        Achievements.instance.ExplodedMeteor();

        // These coordinates use a plain cast that truncates toward zero, not Floor with the
        // half-unit Y nudge that Update uses.
        long aX = mnOffsetX;
        long aY = mnOffsetY;
        long aZ = mnOffsetZ;

        aX += (long)mUnityPosition.x;
        aY += (long)mUnityPosition.y ;
        aZ += (long)mUnityPosition.z;

        MeteorImpactDustParticles.transform.position = mUnityPosition;
        MeteorImpactDustParticles.transform.localScale = new Vector3(mImpactScale, mImpactScale, mImpactScale );
        MeteorImpactDustParticles.Emit(2048);

        Debug.Log("Meteor exploding with size : " + mImpactScale);
        WorldScript.instance.Explode(aX, aY, aZ, mImpactScale);

    }
}
