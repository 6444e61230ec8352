/*
 * In survival, Start deactivates the game object when OnlyDisable is set and destroys it
 * otherwise; in other modes only this component is removed.
 */
using UnityEngine;

public class DisableInSurvival : MonoBehaviour
{
	public bool OnlyDisable = false;
	
	public DisableInSurvival ()
	{}
	
	void Start ()
	{
		if (WorldScript.meGameMode == eGameMode.eSurvival )
		{
			if (OnlyDisable == true)
			{
				gameObject.SetActive(false);
				DestroyObject(this);
			}
			else
			{
				Destroy (gameObject);
			}
		}
		else
		{
			DestroyObject(this);
		}
    }
}
