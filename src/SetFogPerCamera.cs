/*
 * Sets global fog to enableFog only while this camera renders, then restores the previous fog
 * setting after rendering.
 */
using UnityEngine;

public class SetFogPerCamera : MonoBehaviour {
    public bool enableFog;
    bool previousFogState;

    void OnPreRender()
    {

        previousFogState = RenderSettings.fog;
        RenderSettings.fog = enableFog;
    }


    void OnPostRender()
    {
        RenderSettings.fog = previousFogState;
    }
}
