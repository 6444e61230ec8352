/*
 * Tints this object's MeshRenderer through a property block, using either the fixed Col1 or, when
 * mbRandomColour is set, a random hue built by HSVToRGB. Update counts frames, calls SetCol on the
 * fifth one and then switches itself off. Without random colour it switches off on its first
 * frame. The block is static, so all instances share one block and clear it before each use.
 */
using UnityEngine;
using System;

public class SetMPBColor : MonoBehaviour 
{

	public Color Col1 = Color.green;
	public string MaterialName = "_TintColor";
	public static MaterialPropertyBlock mMPB1;
	public bool mbRandomColour;
	public float Saturation = 1f;
	public float Glow = 1f;
	int mnUpdates = 0;

	public void SetCol()
	{
		if(mbRandomColour)
		{
			// Hue falls between 0.001 and 1 and value is fixed at 1, so Saturation sets how pale
			// the colour is and Glow scales its brightness.
			Col1 = HSVToRGB(UnityEngine.Random.Range (0.001f, 1.0f), Saturation, 1.0f, Glow);
		}
		
		if(mMPB1 == null)
		{
			mMPB1 = new MaterialPropertyBlock();
		}
			
		// Clearing drops any property that another instance left in the shared block.
		mMPB1.Clear();
		mMPB1.AddColor(MaterialName, Col1);
		
		MeshRenderer lRenderer = gameObject.GetComponent<MeshRenderer>();		
		lRenderer.SetPropertyBlock(mMPB1);
	
	}//SetCol()
	
	void Update() 
	{
		if(mbRandomColour == false)
		{
			this.enabled = false;
			return;
		}
			
		mnUpdates++;
		if(mnUpdates == 5)
		{
			SetCol ();		
			this.enabled = false;
		}
		
	}//Update()
	
	  public static Color HSVToRGB(float H, float S, float V, float lrGlow)
    {
        if (S == 0f)
            return new Color(lrGlow, lrGlow, lrGlow);
        if (V == 0f)
            return Color.black;

        Color lRGB = Color.black;
        // Example: H 0.5, S 1, V 1 gives lfsH 3, lnI 3 and difference 0, so lrV1 is 0, lrV2 is 1,
        // lrV3 is 0, and case 4 yields cyan (0, 1, 1).
        float lfsH = H * 6f;
        int lnI = Mathf.FloorToInt(lfsH);
        float lrIDifference = lfsH - lnI;
        float lrV1 = V * (1f - S);
        float lrV2 = V * (1f - S * lrIDifference);
        float lrV3 = V * (1f - S * (1f - lrIDifference));
        // Cases 1 to 6 are the six hue sectors. Case 7 catches an H of exactly 1 as red, and case
        // 0 catches a hue just below zero.
        switch (lnI + 1)
        {
            case 0:
                lRGB.r = V;
                lRGB.g = lrV1;
                lRGB.b = lrV2;
                break;
            case 1:
                lRGB.r = V;
                lRGB.g = lrV3;
                lRGB.b = lrV1;
                break;
            case 2:
                lRGB.r = lrV2;
                lRGB.g = V;
                lRGB.b = lrV1;
                break;
            case 3:
                lRGB.r = lrV1;
                lRGB.g = V;
                lRGB.b = lrV3;
                break;
            case 4:
                lRGB.r = lrV1;
                lRGB.g = lrV2;
                lRGB.b = V;
                break;
            case 5:
                lRGB.r = lrV3;
                lRGB.g = lrV1;
                lRGB.b = V;
                break;
            case 6:
                lRGB.r = V;
                lRGB.g = lrV1;
                lRGB.b = lrV2;
                break;
            case 7:
                lRGB.r = V;
                lRGB.g = lrV3;
                lRGB.b = lrV1;
                break;
        }
        lRGB.r = Mathf.Clamp(lRGB.r, 0f, 1f);
        lRGB.g = Mathf.Clamp(lRGB.g, 0f, 1f);
        lRGB.b = Mathf.Clamp(lRGB.b, 0f, 1f);
        lRGB.r *= lrGlow;
        lRGB.g *= lrGlow;
        lRGB.b *= lrGlow;
        return lRGB;
    }//HSVToRGB()

}//SetMPBColor
