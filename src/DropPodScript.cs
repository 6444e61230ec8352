/*
 * Runs the drop pod intro once the game has started and the local player has spawned. It keeps the
 * pod at a fixed offset in front of the main camera and counts local and global statistics up on
 * text meshes. Once the local player instance exists, it advances UnlockTimer to slide the door
 * open, show baking progress and pull the pod away. When the timer passes 12, it selects the laser
 * drill and destroys itself; a server whose survival world has not completed its intro destroys
 * the pod instead.
 */
using UnityEngine;

public class DropPodScript : MonoBehaviour
{
	GameObject WarningLights;

	GameObject OpeningDoor;
	GameObject DroppodText;
	GameObject UserBlockText;
	GameObject GlobalBlockText;
	GameObject GlobalMeteorText;

	ulong BlockCountUp;
	ulong GlobalBlockCountUp;
	ulong MeteorCountup;

	public float ZMod;
	public float YMod;
	public float XMod;
	public float YRot = 90;

	float UnlockTimer;

	int mnUpdates;

    bool mbDropShipDestroyed;

    // Use this for initialization
    void Start()
    {
        // Objects are looked up by scene name, and the warning lights stay still until the
        // sequence starts.
        WarningLights = GameObject.Find("WarningOrangeLights");
        ((RotateConstantlyScript)WarningLights.GetComponent<RotateConstantlyScript>()).enabled = false;

        OpeningDoor = GameObject.Find("DropPodDoor");

        DroppodText = GameObject.Find("Droppod Text");
        UserBlockText = GameObject.Find("DP UserBlock Text");
        GlobalBlockText = GameObject.Find("DP GlobalBlock Text");
        GlobalMeteorText = GameObject.Find("DP GlobalMeteor Text");

        UserBlockText.GetComponent<TextMesh>().text = "Connecting...";
        GlobalBlockText.GetComponent<TextMesh>().text = "Connecting...";
        GlobalMeteorText.GetComponent<TextMesh>().text = "Analysing...";

    }

	void Update()
	{
        // Wait til game's started and local player is spawned
        if (!GameState.GameStarted) {
            return;
        }
		if( ! GameState.PlayerSpawned) {
			return;
		}

        if (UnlockTimer > 12f) {
			return;
		}

		if( WorldScript.mbIsServer 
		   && ! WorldScript.instance.mWorldData.mbIntroCompleted 
		   && WorldScript.meGameMode == eGameMode.eSurvival ) {
			Debug.Log("World hasn't completed intro yet - destroying DropPod!");
			// Destroy takes effect after the current frame, so the rest of this Update still runs.
			Destroy (gameObject);
		}

		mnUpdates++;
 
		string pchSpin = string.Empty;
		// Integer division changes the spinner character every 60 updates; for example, update 130
		// gives 130/60 = 2, so "|".
		if( mnUpdates / 60 % 4 == 0 ) {
			pchSpin = "-";
		} if( mnUpdates / 60 % 4 == 1 ) {
			pchSpin = "\\";
		} if( mnUpdates / 60 % 4 == 2 ) {
			pchSpin = "|";
		} if( mnUpdates / 60 % 4 == 3 ) {
			pchSpin = "/";
		}
		
		// Each counter steps toward its target once per frame and is clamped to it. With a target
		// of 3000, the meteor count shows 1750, then 3000. The <= test keeps refreshing the text
		// after the count arrives.
		if (MeteorCountup <= (ulong)Achievements.GlobalMeteors) {
			MeteorCountup += 1750;
            if (MeteorCountup > (ulong)Achievements.GlobalMeteors) MeteorCountup = (ulong)Achievements.GlobalMeteors;
            if(!PlayerStats.mbGlobalStatsReceivedFromSteam)
            {
                GlobalMeteorText.GetComponent<TextMesh>().text = "Analysing..." + pchSpin;
            }
            else
            {
                GlobalMeteorText.GetComponent<TextMesh>().text = "Global Meteors:" + MeteorCountup.ToString("F0");
            }
		}

		if (BlockCountUp <= PlayerStats.TotalBlocksBuilt) {
			BlockCountUp += 25000;
			if (BlockCountUp > PlayerStats.TotalBlocksBuilt) BlockCountUp = PlayerStats.TotalBlocksBuilt;
            if (!PlayerStats.mbGlobalStatsReceivedFromSteam)
            {
                UserBlockText.GetComponent<TextMesh>().text = "Connecting..." + pchSpin;
            }
            else
            {
                UserBlockText.GetComponent<TextMesh>().text = "Local Blocks:" + BlockCountUp.ToString("F0");
            }
		}

		if (GlobalBlockCountUp <= (ulong)Achievements.GlobalBlocksBuilt) {
			GlobalBlockCountUp += 135000000;
			if (GlobalBlockCountUp > (ulong)Achievements.GlobalBlocksBuilt) GlobalBlockCountUp = (ulong)Achievements.GlobalBlocksBuilt;
            if (!PlayerStats.mbGlobalStatsReceivedFromSteam)
            {
                GlobalBlockText.GetComponent<TextMesh>().text = "Connecting..." + pchSpin;
            }
            else
            {
                ulong nShowAmount = GlobalBlockCountUp;
                // Values above a billion or a million are shortened to one decimal: 2,500,000,000
                // shows 2.5billion and 4,200,000 shows 4.2m. Exactly 1,000,000,000 falls to the
                // million branch and shows 1000.0m.
                if (nShowAmount > 1000000000)
                {
                    float mrNumber = (float)nShowAmount / 1000000000f;
                    GlobalBlockText.GetComponent<TextMesh>().text = "Global Blocks:" + mrNumber.ToString("F1") + "billion";
                }
                else if (nShowAmount > 1000000)
                {
                    float mrNumber = (float)nShowAmount / 1000000f;
                    GlobalBlockText.GetComponent<TextMesh>().text = "Global Blocks:" + mrNumber.ToString("F1") + "m";
                }
                else
                {
                    GlobalBlockText.GetComponent<TextMesh>().text = "Global Blocks:" + GlobalBlockCountUp.ToString("F0");
                }
            }
		}

		if (Camera.main != null) {
			gameObject.transform.rotation = Camera.main.transform.rotation;
			Vector3 vForward = Camera.main.transform.forward;
			vForward *= ZMod;
			Vector3 vUp = Camera.main.transform.up;
			vUp *= YMod;
			Vector3 vRight = Camera.main.transform.right;
			vRight *= XMod;
			// The offsets run along the camera's own forward, up and right axes, so the pod stays
			// locked to the view.
			gameObject.transform.position = Camera.main.transform.position + vForward + vUp + vRight;
		}
	

		// Reset every frame, and overwritten below once the door phase is over.
		DroppodText.GetComponent<TextMesh>().text = "Preparing world...";

		if( WorldScript.instance != null 
		   && WorldScript.instance.localPlayerInstance != null ) {
			
			if (Input.GetKey (KeyCode.LeftShift)) {
				// Skip intro
				UnlockTimer += 0.15f;
			}

			// Handle the player camera.
			Vector3 vecNewCamEuler = WorldScript.instance.localPlayerInstance.PlayerCamHolder.transform.localEulerAngles;
			vecNewCamEuler *= 0.9f;
			// The camera holder's local rotation is zeroed and rotationY is halved each frame,
			// which holds the player's view steady while the pod runs.
			WorldScript.instance.localPlayerInstance.PlayerCamHolder.transform.localEulerAngles = Vector3.zero;
			WorldScript.instance.localPlayerInstance.rotationY *= 0.5f;
		
			// The timer advances 4 per second, so without LeftShift the threshold of 12 arrives
			// about 3 seconds after the player instance appears; holding LeftShift adds 0.15 more
			// per frame.
			UnlockTimer += Time.deltaTime * 4;

			((RotateConstantlyScript)WarningLights.GetComponent<RotateConstantlyScript>()).enabled = true;

			if (UnlockTimer < 1.5f) {
				OpeningDoor.transform.position += OpeningDoor.transform.up * Time.deltaTime;
			} else {
				// Tell bakery splat how far along we are
				float pct = (float)HUDManager.mnReadySegments / (float)HUDManager.mnTotalSegments;
				pct *= 100f;
				
				// Snapping above 99.95 makes nearly finished progress read 100.00; for example,
				// 99.97 becomes 100.
				if(pct > 99.95) pct = 100f;

				DroppodText.GetComponent<TextMesh>().text = "Baking " + pct.ToString("F2") + "%";
				
				OpeningDoor.transform.position += OpeningDoor.transform.right * Time.deltaTime;
		
				if (UnlockTimer > 5f) {
					// After the timer passes 5, ZMod shrinks by 2 per second, moving the pod
					// backward along the camera's view.
					ZMod -= Time.deltaTime * 2f;
				}

				if (UnlockTimer > 12f) {
					WeaponSelectScript.SetNextWeapon(eWeaponType.eLaserDrill);
					
					Destroy (gameObject);

				}
			}
		}
	}
}
