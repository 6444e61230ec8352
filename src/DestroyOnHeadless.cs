/*
 * Removes its game object during Update once the headless-server setting is set.
 */
using UnityEngine;

public class DestroyOnHeadless : MonoBehaviour
{
	public DestroyOnHeadless ()
	{}
	
	void Update ()
	{
		if (PersistentSettings.mbHeadlessServer)
		{
			Destroy(gameObject);
		}
    }
}
