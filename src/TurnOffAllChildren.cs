/*
 * On start, deactivates every object in this hierarchy that has a Renderer, including this object
 * itself. GetComponentsInChildren also returns the root's own Transform, so the logged count
 * includes the root.
 */
using UnityEngine;

public class TurnOffAllChildren : MonoBehaviour 
{
	// Use this for initialization
	void Start () 
	{
		Transform[] lTransforms = gameObject.GetComponentsInChildren<Transform>();
		
		Debug.Log("This object has " + lTransforms.Length.ToString() + " children.");
		
		for(int lnChild = 0; lnChild < lTransforms.Length; lnChild++)
		{
			if(lTransforms[lnChild].GetComponent<Renderer>() == null)
			{
				continue;
			}
			lTransforms[lnChild].gameObject.SetActive(false);
		}
		
	}//Start()

}//TurnOffAllChildren
