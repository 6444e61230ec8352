using UnityEngine;

/*
This goes on the JetTurbineGenerator GameObject
with "JetTurbine" as the payload
*/
public class JetTurbineGeneratorScript : MonoBehaviour 
{
	/// <summary>
	/// Scene references only; this script has no behaviour.
	/// </summary>
	public GameObject Turbine;
	public Transform Blades;
	public AudioSource TurbineSound;
	public AudioSource JetSound;
}
