/*
 * Once the game has started, mnDelay frames have passed and mbWaitingForTrigger is false, shrinks
 * the object's starting scale by mScaleRate per second and destroys the object when any axis drops
 * below Min.
 */
using UnityEngine;

public class ScaleAndDestroy : MonoBehaviour
{
	Vector3 mScale;
	public Vector3 mScaleRate;
	public bool mbWaitingForTrigger = false;
	public float Min = 0.1f;
	int mnUpdates;
	public int mnDelay = 2;
	void Start()
	{
		mScale = transform.localScale;
		
	}
	
	// Update is called once per frame
	void Update ()
	{
		if ( !GameState.GameStarted )
			return;
			
		if ( mnDelay > 0 )
		{
			mnDelay --;
			return;
			
		}
			
			
		if ( mbWaitingForTrigger )
			return;
			
			
		mScale -= mScaleRate * Time.deltaTime;
		if ( mScale.x < Min ||
			 mScale.y < Min ||
		     mScale.z < Min )  
		{
			Destroy ( gameObject );
			return;
		}
			
		gameObject.transform.localScale = mScale;
		
	}
	
	
}
