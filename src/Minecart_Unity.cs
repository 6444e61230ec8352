using UnityEngine;

/// <summary>
/// Unity side of a minecart model; a player riding it lets go once the model is destroyed.
/// </summary>
public class Minecart_Unity : MonoBehaviour
{
	public bool DestroyCalled;

	void OnDestroy()
	{
		DestroyCalled = true;
	}
}
