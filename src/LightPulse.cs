/*
 * Drives the Light's intensity along a sine wave from 0 to Intensity; Rate gets a random 0.9 to
 * 1.1 factor, so lights drift apart.
 */
using UnityEngine;

public class LightPulse : MonoBehaviour
{
    public float Rate = 1f;
    public float Intensity = 1f;
    private float mrRot;

	void Start ()
	{
        Rate *= Random.Range(0.9f,1.1f);
        if( GetComponent<Light>() == null )
        {
            Debug.LogError( "Error, no light attached to "+gameObject.name );
        }
	}
	
	void Update ()
	{
        mrRot += Time.deltaTime * Rate;
        float lrS = Mathf.Sin( mrRot );
        lrS++;
        lrS /= 2;
        lrS *= Intensity;
        GetComponent<Light>().intensity = lrS;
	}
}
