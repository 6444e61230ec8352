using UnityEngine;

public class SpawnAndDelete : MonoBehaviour 
{
	public Transform SpawnPos;
	public GameObject SpawnObject;
	public int Rate;
	public int Total;
	int mnUpdates;
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () 
	{
		mnUpdates++;
		// Rate must not be zero, or the modulo throws.
		if(Total > 0 && mnUpdates % Rate == 0)
		{
			Total--;
			
			Vector3 loc = SpawnPos.position;
			
			GameObject lo = (GameObject)Instantiate(SpawnObject, loc, SpawnObject.transform.rotation);
			// Spawned objects become siblings of the spawner, not its children.
			lo.transform.parent = gameObject.transform.parent;
			lo.SetActive(true);
		}
	}
}
