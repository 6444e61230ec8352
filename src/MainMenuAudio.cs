/*
 * Sets a static instance in Start and plays menu sounds on the object named "2d Audio". Hover
 * sounds play at a tenth of full volume, and clicks play at full volume.
 */
using System.Runtime;
using UnityEngine;

public class MainMenuAudio : MonoBehaviour {
	public AudioClip MenuHoverOffSFX;

	public AudioClip MenuHoverOnSFX;

	public AudioClip MenuSelectSFX;

	public static MainMenuAudio instance;

	AudioSource Audio2D;
	
	AudioSource Audio3D;

	public MainMenuAudio()
	{

	}

	void Start() {

		// Callers such as the menu buttons reach the sounds through this field, so it is null
		// until this Start has run.
		instance = this;
		
		Audio2D = GameObject.Find ("2d Audio").GetComponent<AudioSource>();
		
		Audio3D = GameObject.Find ("3d Audio").GetComponent<AudioSource>();

	}

	public void MenuHoverOn() {
		Audio2D.PlayOneShot( MenuHoverOnSFX, 0.1f );
	}

	public void MenuHoverOff() {
		Audio2D.PlayOneShot( MenuHoverOffSFX, 0.1f );
	}

	public void MenuClick() {
		Audio2D.PlayOneShot( MenuSelectSFX );
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
