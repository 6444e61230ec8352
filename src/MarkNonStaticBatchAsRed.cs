/*
 * Counts frames and, on the sixtieth Update only, logs the renderer count and tints every renderer
 * outside a static batch red.
 */
using UnityEngine;

public class MarkNonStaticBatchAsRed : MonoBehaviour
{
	int mnUpdates;
	
	// Use this for initialization
	void Start () 
	{
	
	}
	
	// Update is called once per frame
	void Update () 
	{
		mnUpdates ++;
		
		
		// The counter keeps climbing past 60, so the equality test makes the tint run on one
		// frame.
		if ( mnUpdates == 60 )
		{
			Renderer [] allRenderers;
			allRenderers = FindObjectsOfType ( typeof(Renderer) ) as Renderer [];
			int n;
			Debug.Log ( "Found " + allRenderers.Length.ToString() + " renderers");
			for ( n = 0; n < allRenderers.Length; n ++ )
			{
				if ( !allRenderers [ n ].isPartOfStaticBatch )
					allRenderers [ n ].material.color = Color.red;
			}
		}
		
	
	}
}
