/*
 * Swaps the material on the renderer found under this object as "cube4_ARTHER" for one loaded from
 * Resources/ARTHERSkins by name. It also sets _GlowMult on that renderer through a property block
 * made in Awake.
 */
using UnityEngine;

public class ARTHERSkin : MonoBehaviour
{
    Material mStartMat;
    Renderer mRend;

    MaterialPropertyBlock mMPB;

    float mrGlow = -1.0f;

    /// <summary>
    /// Looks the renderer up once and caches it, so either public method can be called first.
    /// </summary>
    void ConfigRend() {
        if (mRend == null ) {
            mRend = this.transform.Search("cube4_ARTHER").GetComponent<Renderer>();
        }
    }


    public void AssignSkinByName(string lSkin) {
        ConfigRend();
        // Keeps the material present before the first swap, so a missing skin reverts to it rather
        // than keeping the last skin.
        if (mStartMat == null) {
            mStartMat = mRend.material;
        }
        Material lMat = UnityEngine.Resources.Load("ARTHERSkins/" + lSkin) as Material;
        if ( lMat == null ) {
            Debug.LogWarning("ARTHER Skin [" + lSkin + "] not found!");
            lMat = mStartMat;
        } else {
			Debug.LogWarning("ARTHER using skin [" + lSkin + "]!");
        }
        mRend.material = lMat;
    }

    public void SetGlow( float lrScalar ) {
        // E.g. a scalar of 0.5 gives a _GlowMult of 8.
        float lrGlow = lrScalar * 16f;

        if ( mrGlow == lrGlow ) {
            return;
        }

        ConfigRend();
        mMPB.SetFloat( "_GlowMult", lrGlow );
        mRend.SetPropertyBlock( mMPB );
    }

	void Awake () {
        mMPB = new MaterialPropertyBlock();
	}

    void xUpdate() {

        if (Input.GetKey( KeyCode.RightShift ) ) {
			AssignSkinByName("Bling_01");
        }

    }
}
