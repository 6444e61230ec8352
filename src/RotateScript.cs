using UnityEngine;

public class RotateScript : MonoBehaviour
{
	public float lrRotX = 0.0f;
	public float lrRotY = 0.0f;
	public float lrRotZ = 0.0f;
	
	// Use this for initialization
	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void Update ()
	{
		// Unlike RotateConstantlyScript, these rates are in degrees per second.
		transform.Rotate (lrRotX * Time.deltaTime, lrRotY * Time.deltaTime, lrRotZ * Time.deltaTime);
	}
}
