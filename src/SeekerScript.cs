/*
 * Moves a lit object toward mTarget at a speed that grows every frame. An optional initial force
 * bends the path and shrinks by 5% per frame, and the object is destroyed once its
 * remaining-distance counter falls below -15.
 */
using UnityEngine;

public class SeekerScript : MonoBehaviour
{
	private float mrSpeed = 1.0f;
	public Vector3 mInitialForce = Vector3.zero;
	public bool GravOrbit=false;
	private Vector3 mPos;
	public Vector3 mTarget;
	private Vector3 mVTT;
	public float mrLife;
	public bool mbActive;
	public bool mbHasShadow;

	// Use this for initialization
	void Start () 
	{
		mPos  = transform.position;
		mVTT  = mTarget - mPos;
		mrLife = mVTT.magnitude;
		mVTT.Normalize();
		mbHasShadow = false;
		GetComponent<Light>().shadows = LightShadows.None;
        // Hard shadows only at quality level 5; every other level gets none.
        if (QualitySettings.GetQualityLevel() == 5)
		{
			mbHasShadow=true;
			GetComponent<Light>().shadows = LightShadows.Hard;
		}
	}
	
	// Update is called once per frame
	void Update () 
	{
		if (!mbActive)
			return;
		mrSpeed+=Time.deltaTime;
		mrLife-=Time.deltaTime*mrSpeed;
        // With no initial force, mrLife drops by exactly the distance moved each frame, so -15
        // means about fifteen units past the target.
        if (mrLife < -15)
        {
            GameObject.Destroy(gameObject);
            return;
        }
		
		mPos += mVTT*Time.deltaTime*mrSpeed;
		transform.position = mPos;
		if (mInitialForce!=Vector3.zero)
		{
			mPos = mPos + mInitialForce*Time.deltaTime;
			mVTT  = mTarget - mPos;
			mrLife = mVTT.magnitude;
			mVTT.Normalize();
			mInitialForce *= 0.95f;
			if (mInitialForce.y <0.01f)
				mInitialForce = Vector3.zero;
		}
	}
}
