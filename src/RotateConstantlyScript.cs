/*
 * Spins the object by XRot, YRot and ZRot scaled by Time.deltaTime * 60, so each value is degrees
 * per frame at 60 fps; for example, YRot 2 gives 120 degrees a second.
 */
using UnityEngine;

public class RotateConstantlyScript : MonoBehaviour 
{
	public float XRot = 0.0f;
	public float YRot = 0.0f;
	public float ZRot = 0.0f;

	public bool ForceRotation = false;  // ie: nla, ship creation screen

	int mnUpdates;

	Renderer mRenderer;
	bool mbHasRenderer = false;
	void Start () 
	{
		if ( gameObject.GetComponent < Renderer > () == null )
			mbHasRenderer = false;
		else
		{
			mbHasRenderer = true;
			mRenderer = gameObject.GetComponent <Renderer> ();
		}

	}
	
	void Update () 
	{
		if ( PersistentSettings.mbHeadlessServer )
		{
			enabled = false;

			return;
		}
		
		// A low frame rate pauses spinning unless ForceRotation is set.
		if ( !ForceRotation && CamDetail.mbFrameRateLow )
			return;
		mnUpdates ++;	
		if ( XRot == 0 && YRot == 0 && ZRot == 0 )
			return;
			
		// Unforced objects that have a renderer only spin while visible.
		if ( mbHasRenderer && !ForceRotation )
		{
			
			if (  mRenderer.isVisible )
				transform.Rotate (XRot * Time.deltaTime * 60, YRot * Time.deltaTime * 60, ZRot * Time.deltaTime * 60);
		}
		else
			transform.Rotate (XRot * Time.deltaTime * 60, YRot * Time.deltaTime * 60, ZRot * Time.deltaTime * 60);
	}
}
