using UnityEngine;

public class TrackAnotherObjectsRotation : MonoBehaviour 
{
	public GameObject TargetObject;
	 public float TrackRate = 0.1f;
	 Quaternion lRot;
	// Use this for initialization
	void Start () 
	{
		lRot = transform.rotation;		

	}//Start()
	
	// Update is called once per frame
	void Update () 
	{
		// The rotation closes 10% of the remaining gap each frame, so tracking speed depends on
		// frame rate. TargetObject must be assigned.
		lRot = Quaternion.Slerp(lRot, TargetObject.transform.rotation, TrackRate);		
		transform.rotation = lRot;

	}//Update()
		
}//TrackAnotherObjectsRotation
