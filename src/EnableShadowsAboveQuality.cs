/*
 * Gives the Light hard shadows at quality mnMinQuality or above, and no shadows below it.
 */
using UnityEngine;

public class EnableShadowsAboveQuality : MonoBehaviour {

    public int mnMinQuality = 4;

	// Use this for initialization
	void Start () {
        if (QualitySettings.GetQualityLevel() >= mnMinQuality)
        {
            GetComponent<Light>().shadows = LightShadows.Hard;
        }
        else
        {
            GetComponent<Light>().shadows = LightShadows.None;
        }
	}
}
