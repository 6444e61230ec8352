/*
 * Gives each beam object its own strip of an eight-row sprite sheet and its own length, then makes
 * it blink. Start takes the next value of a static counter shared by all instances. It maps the
 * first four UVs of the object's mesh to that strip through SetBeamIndex, and pulls vertices 1 and
 * 3 back along z by seven units per index. Update then toggles the renderer and the optional light
 * on a 120-frame cycle.
 */
using UnityEngine;

public class BeamUV : MonoBehaviour {

	public Light mEmissionLight;
	
	private static int lnBeam = 1;
	
	void SetBeamIndex(int lnIndex)
	{
		Mesh cubeMesh = this.gameObject.transform.GetComponent<MeshFilter>().mesh;
		Vector2[] UVs = cubeMesh.uv;
		
		float CubeUVwidth = 1f;
		float CubeUVstart = 0f;
		
		// the width of the icon in the sprite map
		float LaserSpriteWidth = 1f/8f;
		
		// Each strip is one eighth of the texture in v, so index 1 spans v from 0.125 to 0.25.
		float start = (lnIndex * LaserSpriteWidth);
		float end = start + LaserSpriteWidth;
		
		UVs[0] = new Vector2( CubeUVwidth, start );
		UVs[3] = new Vector2( CubeUVstart, start );
		UVs[2] = new Vector2( CubeUVwidth, end );
        UVs[1] = new Vector2( CubeUVstart, end );       
		cubeMesh.uv = UVs;
		
		Debug.Log("Beam now using laser index " + lnIndex);
	}
	
	// Use this for initialization
	void Start () 
	{
		SetBeamIndex(lnBeam);

		Mesh cubeMesh = this.gameObject.transform.GetComponent<MeshFilter>().mesh;
		
		Vector3[] vertices = cubeMesh.vertices;

		vertices[1].z -= lnBeam * 7f;
		vertices[3].z -= lnBeam * 7f;
		lnBeam++;

		cubeMesh.vertices = vertices;
		
		cubeMesh.RecalculateBounds();
		
	}
	
	void TurnBeamOn()
	{
		GetComponent<Renderer>().enabled = true;
		
		if( mEmissionLight != null )
		{
			mEmissionLight.enabled = true;
		}
	}
	
	void TurnBeamOff()
	{
		GetComponent<Renderer>().enabled = false;
		
		if( mEmissionLight != null )
		{
			mEmissionLight.enabled = false;			
		}
	}
	
	int mnUpdates;
	// Update is called once per frame
	void Update () 
	{
		mnUpdates++;
		
		// The beam is visible from each multiple of 120 frames until 60 frames later, so it spends
		// half of each cycle on and half off.
		if( mnUpdates % 120 == 0 )
		{
			TurnBeamOn();	
		}
		
		if( mnUpdates % 120 == 60 )
		{
			TurnBeamOff();	
		}
			
	}
}
