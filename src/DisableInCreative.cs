/*
 * Destroys its game object at Start in creative; otherwise removes only this component.
 */
using UnityEngine;

public class DisableInCreative : MonoBehaviour
{
	public DisableInCreative ()
	{}
	
	void Start ()
	{
		if (WorldScript.meGameMode == eGameMode.eCreative)
		{
			Destroy (gameObject);
		}
		else
		{
			DestroyObject(this);
		}
	}
}
