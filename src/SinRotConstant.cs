using UnityEngine;

public class SinRotConstant : MonoBehaviour
{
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
	}//Start()
	
	// Called once per physics step
	void FixedUpdate ()
    {
	
		mrTime += Time.fixedDeltaTime;
		
		Vector3 lRot = Vector3.zero;

		// Each step rotates by this many degrees relative to the current orientation, so the angle
		// accumulates rather than swinging around a fixed pose.
		lRot.x += Mathf.Sin(mrTime * RateX) * ScaleX;
		lRot.y += Mathf.Sin(mrTime * RateY) * ScaleY;
		lRot.z += Mathf.Sin(mrTime * RateZ) * ScaleZ;
	
		transform.Rotate(lRot);
	
	}//FixedUpdate()
	
}//SinRotConstant
