/*
 * Marks one stop of the camera tour. On Awake it finds its LookAt child, hides its focus object
 * and turns off its own renderer and LookAt's. Its public values set the travel, pause and sound
 * timing that Museum uses.
 */
using UnityEngine;



public class MuseumNode : MonoBehaviour {

    public GameObject mLookAt;
    public AudioClip mEntrySound;
    public GameObject FocusObject;

    public float LookSpeedMod = 2.0f;
    public float SpeedMod = 1.0f;

    public float Delay = 1.0f;
    public float TravelTime = 1.0f;

    public float AudioDelay = 0.0f;

	void Awake () {
        mLookAt = this.transform.Search("LookAt").gameObject;

        if ( mLookAt == null ) {
            Debug.LogError( "Museum Node [" + this.gameObject + "] has missing LookAt" );
        }

        if ( FocusObject != null ) {
            FocusObject.SetActive(false);
        }
		

        this.gameObject.GetComponent<Renderer>().enabled = false;
        mLookAt.GetComponent<Renderer>().enabled = false;
	}
	
}
