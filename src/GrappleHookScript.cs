/*
 * Prepare must run before Update does anything; it sets the launch velocity to 30 along the
 * object's forward and resets the impact and fade state. Update then integrates the flight and
 * probes the cube one unit ahead along the launch direction. After an impact it only fades the
 * looping sound while the local player is grounded. A positive mrDisableTimer fades this object's
 * own audio and deactivates it when the timer runs out.
 */
using UnityEngine;

/// <summary>
/// Hook projectile that flies from its forward direction under light gravity until it lands in a
/// non-passable cube or reaches unloaded terrain.
/// </summary>
public class GrappleHookScript : MonoBehaviour
{
	public Vector3 mPos;
	private long mPosX;
	private long mPosY;
	private long mPosZ;
    private Vector3 mVel;
    private float mrGravity = -5;
    public bool mbImpacted;
    public float mrDisableTimer;
    private bool mbPrepared;
    private Vector3 mForwards;

    private ParticleSystem ImpactParticles;
    public AudioSource ActiveLooper;

    public void Prepare()
    {
        mForwards = gameObject.transform.forward;
		mPos = gameObject.transform.position;
		mVel = mForwards * 30;
        mbImpacted = false;
        mbPrepared = true;
        mrDisableTimer = 0;
        if(ImpactParticles==null)
        {
            ImpactParticles = transform.Search("ImpactEffect").GetComponent<ParticleSystem>();
        }
        GetComponent<AudioSource>().volume = 1.0f;
	}
	
	// Update is called once per frame
	void Update ()
    {
        if (!mbPrepared)
            return;

        if (mrDisableTimer > 0)
        {
            GetComponent<AudioSource>().volume *= 0.9f;
            mrDisableTimer -= Time.deltaTime;
            if (mrDisableTimer <= 0.0f)
            {
            
                gameObject.SetActive(false);
            }
        }
        if (mbImpacted)
        {
            if(WorldScript.instance.localPlayerInstance.mbGrounded)
            {
                ActiveLooper.volume *= 0.9f;
            }
            return;
        }

        // In flight the loop is held at 0.55, gravity lowers the y velocity by 5 per second, and
        // the hook spins 8 degrees per frame.
        ActiveLooper.volume = 0.55f;

		mVel.y += mrGravity * Time.deltaTime;
		mPos += mVel * Time.deltaTime;

		transform.Rotate(0, 0, 8);

		// The probe point uses the direction captured in Prepare, not the current velocity, so it
		// stays one unit ahead along the original aim.
		Vector3 checkPos = mPos + mForwards;
		if (checkPos.x < 0)
			checkPos.x -= 1.0f;
		if (checkPos.y < 0)
			checkPos.y -= 1.0f;
		if (checkPos.z < 0)
			checkPos.z -= 1.0f;
		WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(checkPos, out mPosX, out mPosY, out mPosZ);
		ushort cube = WorldScript.instance.GetCube(mPosX, mPosY, mPosZ);
		if (cube == eCubeTypes.NULL)
        {
            // Reaching unloaded terrain ends the flight by moving the hook far out of view.
            mPos += new Vector3(0, -99999, 0);
            mbImpacted = true;
        }
        // A solid hit freezes the hook where it is and emits 128 impact particles.
        if (!CubeHelper.IsTypeConsideredPassable(cube))
        {
            mbImpacted = true;
            mVel = Vector3.zero;
            ImpactParticles.Emit(128);
        }

        transform.position = mPos;
	}
}
