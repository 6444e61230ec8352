using UnityEngine;

public class TeleportToSpawnOnTrigger : MonoBehaviour 
{
	Vector3 SpawnPos;
	
	/// <summary>
	/// The starting position is captured in Awake, before any move, so the object resets to where
	/// it began.
	/// </summary>
	void Awake()
	{
		SpawnPos = transform.position;
	}
	
	// Update is called once per frame
	void Update () {
	
	}
	
	void OnTriggerEnter(Collider lCol)
	{
		transform.position = SpawnPos;
	}
}
