/*
 * Makes a menu scene object act as a button. NGUI hover and click events drive the hover sounds,
 * the glow of a child light, and a click message carrying clickName, which goes to the
 * MainMenuCamScript object found in Start. A click starts a one-second debounce that mutes hover
 * sounds.
 */
using UnityEngine;

public class ClickableMenuObjectScript : MonoBehaviour {
	
	public string clickName = "Default Button";

	Light mLight;
	
	float mrHoverDebounce;

	MainMenuCamScript mainCam;
	
	private bool mbOver;

	public ClickableMenuObjectScript() {

	}

	void Awake() {
		
	}

	// Use this for initialization
	void Start () {
		// Find the main menu camera script
		mainCam = FindObjectOfType(typeof(MainMenuCamScript)) as MainMenuCamScript;

		if( mainCam == null ) {
			throw new AssertException( "ClickableMenuObjectScript " + gameObject.name + " could not find MainMenuCamScript" );
		}

		mLight = GetComponentInChildren<Light>();

	}

	// Called by NGUI
	void OnClick() {
		mainCam.gameObject.SendMessage("OnSceneObjectClick", clickName);

		MainMenuAudio.instance.MenuClick ();

		mrHoverDebounce = 1f;
	}
	
	// Update is called once per frame
	void Update () {

		mrHoverDebounce -= Time.deltaTime;

		if (mLight != null) {
			if( mbOver ) {
				mLight.intensity += 0.75f;
			}
			else {
				// When not hovered, the intensity decays geometrically each frame, for example 4 →
				// 3 → 2.25.
				mLight.intensity *= 0.75f;
			}
		}
	}

	// Called by NGUI
	void OnHover(bool isOver) {

		if (mrHoverDebounce <= 0f && mLight != null) {
			if (isOver && !mbOver) {
				MainMenuAudio.instance.MenuHoverOn();
			}
			else if( !isOver && mbOver ) {
				MainMenuAudio.instance.MenuHoverOff();
			}
		}

		// The hover state updates even while sounds are muted, so the next sound plays only on a
		// real change of state.
		mbOver = isOver;
	}
}
