/*
 * Spawns a TotalX by TotalZ grid of active SchematicBase copies at Start, offset from this
 * object's position and parented to it; e.g. 3 by 2 with both gaps 4 puts six copies at x offsets
 * 0–8 and z offsets 0–4.
 */
using UnityEngine;

public class SpawnSchematics : MonoBehaviour 
{
	public GameObject SchematicBase;
	
	public int TotalX;
	public int TotalZ;
	public int GapX;
	public int GapZ;
	
	// Use this for initialization
	void Start () 
	{
		for(int x=0;x<TotalX;x++)
		{
			for(int z=0;z<TotalZ;z++)
			{
				GameObject lGO = (GameObject)Instantiate(SchematicBase);
				
				Vector3 lvec = transform.position;
				lvec.x += x*GapX;
				lvec.z += z*GapZ;
				lGO.transform.position = lvec;
				lGO.transform.parent = gameObject.transform;
				lGO.SetActive(true);
			}
		}
	}
	
	// Update is called once per frame
	void Update () 
	{
	}
}
