/*
 * Each frame after the player spawns, places the object mrForwardMod units in front of the local
 * player, adds the world-space PosMod offset, and optionally copies the player's rotation.
 */
using UnityEngine;

public class AttachToLocalPlayer : MonoBehaviour
{
	public float mrForwardMod = 2f;

	public Vector3 PosMod = Vector3.zero;

	public bool mbMatchRotation = true;

	private void Start()
	{
	}

	private void Update()
	{
		if (GameState.PlayerSpawned)
		{
			base.transform.position = WorldScript.instance.localPlayerInstance.transform.position + WorldScript.instance.localPlayerInstance.transform.forward * mrForwardMod + PosMod;
			if (mbMatchRotation)
			{
				base.transform.rotation = WorldScript.instance.localPlayerInstance.transform.rotation;
			}
		}
	}
}
