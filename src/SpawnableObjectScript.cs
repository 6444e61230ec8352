using UnityEngine;

/// <summary>
/// Sits on every spawnable prefab: says which kind it is (read once by SpawnableObjectManagerScript
/// to index its templates) and, on each clone, carries the wrapper it was spawned for.
/// </summary>
public class SpawnableObjectScript : MonoBehaviour
{
	public SpawnableObjectEnum spawnableObjectID;
	[HideInInspector]
	public GameObjectWrapper wrapper;
}
