/*
 * On start, gives mTarget's renderer a random material from mSkins, each index equally likely.
 */
using UnityEngine;

public class WaspSkinSelector : MonoBehaviour {
	public Material[] mSkins;

	public GameObject mTarget;

	// Use this for initialization
	void Start () {

		
		int lnSkin = UnityEngine.Random.Range(0,mSkins.Length);
		
		// Hax!
		mTarget.GetComponent<Renderer>().material = mSkins[lnSkin];
	}

}
