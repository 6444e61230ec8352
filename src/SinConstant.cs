/*
 * Each physics step moves the object by a sine of elapsed time on each axis, with Rate in radians
 * per second and Scale as amplitude.
 */
using UnityEngine;

public class SinConstant : MonoBehaviour
{
	Transform mTrans;
	public float RateX = 0.0f;
	public float ScaleX = 0f;
	public float RateY = 0.0f;
	public float ScaleY = 0;
	public float RateZ = 0.0f;
	public float ScaleZ = 0;
	float mrTime = 0.0f;
	
	// Use this for initialization
	void Start ()
    {
		mTrans = transform;
	}//Start()
	
	// Called once per physics step
	void FixedUpdate ()
    {
	
		mrTime += Time.fixedDeltaTime;
		Vector3 lPos = mTrans.position;
		
		// The offset is added to the current position, so the path is a running sum of sines.
		lPos.x += Mathf.Sin(mrTime * RateX) * ScaleX;
		lPos.y += Mathf.Sin(mrTime * RateY) * ScaleY;
		lPos.z += Mathf.Sin(mrTime * RateZ) * ScaleZ;
	
		mTrans.position = lPos;
	
	}//FixedUpdate()
	
}//SinConstant
