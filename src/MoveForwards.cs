using UnityEngine;

/// <summary>
/// Moves the object along its own forward axis every frame.
/// </summary>
public class MoveForwards : MonoBehaviour 
{
	public float Speed=1;

	// Use this for initialization
	void Start ()
	{
		
	}

	// Update is called once per frame
	void Update ()
	{
		// Scaled by deltaTime, so Speed is in units per second whatever the frame rate.
		transform.position+=transform.forward*Time.deltaTime*Speed;
	}

}
