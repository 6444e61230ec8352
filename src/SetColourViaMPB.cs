/*
 * Tints this object's MeshRenderer with Col1 through a MaterialPropertyBlock's _TintColor on the
 * first Update, then disables itself.
 */
using UnityEngine;

public class SetColourViaMPB : MonoBehaviour {
   public MaterialPropertyBlock mMPB1=null;

	public Color Col1=Color.magenta;

	public void Update () {
      mMPB1 = new MaterialPropertyBlock();
      mMPB1.SetColor("_TintColor", Col1);

		MeshRenderer lR1=gameObject.GetComponent<MeshRenderer>();
	   lR1.SetPropertyBlock(mMPB1);

		
		this.enabled = false;
	}
}
