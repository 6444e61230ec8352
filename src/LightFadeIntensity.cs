/*
 * Fades the attached Light by multiplying its intensity by FadeRate each frame; below 0.1 it
 * restarts at Intensity when Loop is set, otherwise disables the light until Reset.
 */
using UnityEngine;

public class LightFadeIntensity : MonoBehaviour
{
    public float Intensity = 2.0f;
    public float FadeRate = 0.95f;
    public bool InitialReset = false;
    public bool Loop = false;

    void Start()
    {
        GetComponent<Light>().intensity = 0;

        if (InitialReset)
        {
            Reset(Intensity);
        }
    }

    void Update()
    {
        // From 8 at 0.95, about 86 frames pass before 0.1.
        GetComponent<Light>().intensity *= FadeRate;
        if( GetComponent<Light>().intensity < 0.1f )
		{
			if( Loop )
			{
				Reset( Intensity );
			}
			else
			{
	            GetComponent<Light>().enabled = false;
			}
        }
    }

    public void Reset(float lrIntensity)
    {
        GetComponent<Light>().intensity = lrIntensity;
        GetComponent<Light>().enabled = true;
    }
}
