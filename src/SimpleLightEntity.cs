using UnityEngine;
using Pumpkin.Collections;

/// <summary>
/// Has no behaviour; Start and Update are empty.
/// </summary>
public class SimpleLightEntity : MonoBehaviour
{
	// Use this for initialization
	void Start () 
	{
		
	}
	
	// Update is called once per frame
	void Update () 
	{
		
	}
}
