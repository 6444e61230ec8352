/*
 * Gives a mob one of the materials in AvailableSkins: a random one at Start when ChooseRandomSkin
 * is set, or a chosen index through SetSkin.
 */
using UnityEngine;

public class MobMaterialSelection : MonoBehaviour {

	public Material[] AvailableSkins;
	public bool ChooseRandomSkin;

	// Use this for initialization
	void Start () {
		if ( ChooseRandomSkin )
		{
			// Random.Range with int bounds leaves out the upper bound, so the index runs from 0 to
			// Length minus one.
			int lnSkin = UnityEngine.Random.Range(0,AvailableSkins.Length);

			// Hax!
			GetComponentInChildren<Renderer>().material = AvailableSkins[lnSkin];

			Debug.Log("Randomising skin");
		}

	}

	public void SetSkin ( int lnWhich )
	{
		if ( lnWhich >= AvailableSkins.Length )
		{
			Debug.LogError("Error, illegal skinID " + lnWhich  );
			return;
		}


		// The object's own renderer is preferred; the first child renderer is the fallback.
		Renderer lRenderer = GetComponent<Renderer>();
		if ( lRenderer == null )
			lRenderer = GetComponentInChildren<Renderer>();

		lRenderer.material = AvailableSkins[lnWhich];



	}


}
