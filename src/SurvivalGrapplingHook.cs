/*
 * Drives the local player's grappling hook as a small state machine around one shared hook object
 * that is found once at start. A button press resets the hook and launches it from just above the
 * player along the player's facing. While it flies, the code polls the hook's own script for an
 * impact. On impact it copies the rope geometry and tuning values into the local player instance,
 * which does the pulling. Reeling ends when the player instance clears its grapple flag or the
 * player presses jump, and each ending arms the hook script's disable timer.
 */
using UnityEngine;

public class SurvivalGrapplingHook : MonoBehaviour {

    public enum eGrappleState
    {
        ePutAway,
        eFiring,
        eImpacted,
        eReelingIn
    }

    /// <summary>
    /// Static, so every instance of this component shares it and other classes can read it.
    /// </summary>
    public static eGrappleState meState;

    GameObject GrapplingHookInstance;

    Vector3 mPlayerStartPos;
    Vector3 mHookPosition;

    Vector3 mPlayerOverridePos;

    Vector3 mVecToHook;
    Vector3 mNormVecToHook;

    float mrWinchDist;

	// Use this for initialization
	void Start () {
	    // Looked up by name once. Every later step drives this single object, which stays hidden
	    // until the first launch.
	    GrapplingHookInstance = GameObject.Find("GrappleHookPrefab");
        GrapplingHookInstance.SetActive(false);
        meState = eGrappleState.ePutAway;
	}
	
	// Update is called once per frame
	void Update () {

        bool lbMetodDos = true;

        // While text is being typed or the console is open, nothing here runs. A press does not
        // launch the hook, and a hook in flight is not checked for impact until input returns.
        if (UIManager.mbEditingTextField || Console.IsOpen)
            return;

        // In survival mode the hook stays locked until the tutorial state reaches the value it is
        // compared against here.
        if (WorldScript.meGameMode == eGameMode.eSurvival && SurvivalPlayerScript.meTutorialState < SurvivalPlayerScript.eTutorialState.NowFuckOff)
            return;

        if (lbMetodDos)
        {

            // A press in any state except eImpacted relaunches the hook. Pressing during flight or
            // while reeling therefore drops the current grapple and fires again in the same frame.
            if (Input.GetButtonDown("Grappling Hook") && UIManager.AllowInteracting)
            {
                // new bit, in method dos, you could unfire it.
                if (meState == eGrappleState.ePutAway || meState == eGrappleState.eReelingIn || meState == eGrappleState.eFiring)
                {
                    if (meState == eGrappleState.eReelingIn || meState == eGrappleState.eFiring)
                    {
                        // Clearing both player flags releases the rope before the relaunch. As
                        // with the other releases in this file, the hook script also gets a
                        // 3-second disable timer.
                        WorldScript.instance.localPlayerInstance.mbGrapple = false;
                        WorldScript.instance.localPlayerInstance.mbWinching = false;
                        GrapplingHookInstance.GetComponent<GrappleHookScript>().mrDisableTimer = 3f;
                        meState = eGrappleState.ePutAway;
                    }

                    // The hook is hidden while it is moved one unit above the player, turned along
                    // the player's facing and prepared. It is shown again once its graphics are
                    // chosen.
                    GrapplingHookInstance.SetActive(false);
                    GrapplingHookInstance.transform.position = WorldScript.instance.localPlayerInstance.transform.position + Vector3.up;
                    GrapplingHookInstance.transform.forward = WorldScript.instance.localPlayerInstance.mForwards;
                    GrapplingHookInstance.GetComponent<GrappleHookScript>().Prepare();

                    // first check if player has upgraded to mark2
                    if (PlayerInventory.mbPlayerHasMK2BuildGun)
                    {
                        // Exactly one of the two graphics children is enabled, and that child's
                        // AudioSource becomes the hook script's looping sound, so the sound
                        // belongs to whichever model is visible.
                        GrapplingHookInstance.transform.Find("GFX_V1").gameObject.SetActive(false);
                        GrapplingHookInstance.transform.Find("GFX_V2").gameObject.SetActive(true);
                        GrapplingHookInstance.GetComponent<GrappleHookScript>().ActiveLooper = GrapplingHookInstance.transform.Find("GFX_V2").GetComponent<AudioSource>();
                    }
                    else
                    {
                        GrapplingHookInstance.transform.Find("GFX_V1").gameObject.SetActive(true);
                        GrapplingHookInstance.transform.Find("GFX_V2").gameObject.SetActive(false);
                        GrapplingHookInstance.GetComponent<GrappleHookScript>().ActiveLooper = GrapplingHookInstance.transform.Find("GFX_V1").GetComponent<AudioSource>();
                    }

                    GrapplingHookInstance.SetActive(true);
                    AudioHUDManager.instance.GrappleFire(GrapplingHookInstance.transform.position);

                    // Because the state is set to eFiring here, the impact check below runs in
                    // this same Update.
                    meState = eGrappleState.eFiring;
                }
            }

            // Checked every frame; nothing happens until the hook script reports mbImpacted.
            if (meState == eGrappleState.eFiring)
            {
                // Wait until it impacts...

                // first check if it's impacted already
                if (GrapplingHookInstance.GetComponent<GrappleHookScript>().mbImpacted)
                {
                    // unlike before, always allow grappling fun times, even if the player is over a chasm and at depth -1
                    // problem - is, you can reel-in even though you can't make the jump, which means if yuo hold
                    // reel in with the jump button held, you deflect off again.
                    // non-problem - if you miss to do this on purpose, you can offseet the jump
                    mPlayerStartPos = WorldScript.instance.localPlayerInstance.transform.position;

                    // The anchor is one unit below the hook itself. Example: a hook at (10, 20, 5)
                    // and a player at (10, 10, 5) give a destination of (10, 19, 5) and an initial
                    // rope length of 9.
                    mHookPosition = GrapplingHookInstance.transform.position;
                    mHookPosition.y--;

                    WorldScript.instance.localPlayerInstance.mbGrappleDestination = mHookPosition;
                    WorldScript.instance.localPlayerInstance.mbGrappleSource = mPlayerStartPos;
                    WorldScript.instance.localPlayerInstance.mbGrapple = true;
                    WorldScript.instance.localPlayerInstance.mbWasGrappling = true;

                    // The initial, unstretched and current lengths all start at the straight-line
                    // distance, so the rope begins neither slack nor stretched. The 5-second
                    // timeout and 0.5 tug are handed to the player instance along with them.
                    WorldScript.instance.localPlayerInstance.mrInitialGrappleLength = (mHookPosition - mPlayerStartPos).magnitude;
                    WorldScript.instance.localPlayerInstance.mrCurrentUnstretchedGrappleLength = WorldScript.instance.localPlayerInstance.mrInitialGrappleLength;
                    WorldScript.instance.localPlayerInstance.mrCurrentDistanceToHook = WorldScript.instance.localPlayerInstance.mrInitialGrappleLength;
                    WorldScript.instance.localPlayerInstance.mbGrappleBreakOnY = false;
                    WorldScript.instance.localPlayerInstance.mrGrappleTimeout = 5f;

                    WorldScript.instance.localPlayerInstance.mbWinching = false;

                    // if we use the player's current X and Z momentum then we get a fluid swing motion that feels awesome.
                    // of course then if we keep it, even with Y damping, there is a slingshot like effect after the player gets
                    // to the right level
                    WorldScript.instance.localPlayerInstance.mrPostGrappleVelocityX = 0f;
                    WorldScript.instance.localPlayerInstance.mrPostGrappleVelocityZ = 0f;
                    WorldScript.instance.localPlayerInstance.mrInitialGrappleTugRemaining = 0.5f;

                    // Because the state becomes eReelingIn here, the release checks below also run
                    // in this frame.
                    meState = eGrappleState.eReelingIn;

                    AudioHUDManager.instance.GrappleImpact(GrapplingHookInstance.transform.position);
                }
            }

            if (meState == eGrappleState.eReelingIn)
            {
                // stay latched to hook until player releases button
                if (!WorldScript.instance.localPlayerInstance.mbGrapple)
                {
                    // The player instance can end the grapple itself by clearing mbGrapple, and
                    // this side then only resets its state and arms the timer. Jump is read only
                    // while reeling and does the same from this side, after clearing both player
                    // flags.
                    GrapplingHookInstance.GetComponent<GrappleHookScript>().mrDisableTimer = 3f;
                    meState = eGrappleState.ePutAway;

                }
                else if (Input.GetButtonDown("Jump"))
                {
                    // break off on jump key
                    WorldScript.instance.localPlayerInstance.mbGrapple = false;
                    WorldScript.instance.localPlayerInstance.mbWinching = false;

                    GrapplingHookInstance.GetComponent<GrappleHookScript>().mrDisableTimer = 3f;
                    meState = eGrappleState.ePutAway;
                }

            }

        }
        else
        {
        if (Input.GetButtonDown("Grappling Hook") && UIManager.AllowInteracting)
        {
            if (meState == eGrappleState.ePutAway)
            {
                Debug.Log("Firing grappling hook!");
                GrapplingHookInstance.transform.position = WorldScript.instance.localPlayerInstance.transform.position + Vector3.up;
                GrapplingHookInstance.transform.forward = WorldScript.instance.localPlayerInstance.mForwards;
                GrapplingHookInstance.GetComponent<GrappleHookScript>().Prepare();
                GrapplingHookInstance.SetActive(true);
                AudioHUDManager.instance.GrappleFire(GrapplingHookInstance.transform.position);

                meState = eGrappleState.eFiring;
            }
        }

        if (meState == eGrappleState.eFiring)
        {
            // Wait until it impacts...

            // first check if it's impacted already
            if (GrapplingHookInstance.GetComponent<GrappleHookScript>().mbImpacted)
            {

                float yDepth = GrapplingHookInstance.transform.position.y - 1f;

                if (yDepth < WorldScript.instance.localPlayerInstance.transform.position.y)
                {
                    // override develop bit - always break off grapple if near or over abyss
                    GrapplingHookInstance.GetComponent<GrappleHookScript>().mrDisableTimer = 3f;
                    meState = eGrappleState.ePutAway;
                }
                else
                {
                    mPlayerOverridePos = WorldScript.instance.localPlayerInstance.transform.position;

                    mVecToHook = GrapplingHookInstance.transform.position - WorldScript.instance.localPlayerInstance.transform.position;
                    mNormVecToHook = mVecToHook;
                    mrWinchDist = mNormVecToHook.magnitude;
                    mNormVecToHook /= mrWinchDist;

                    meState = eGrappleState.eReelingIn;
                    WorldScript.instance.localPlayerInstance.mbGravity = false;
                    AudioHUDManager.instance.GrappleImpact(GrapplingHookInstance.transform.position);
                }

            }
        }

        if (meState == eGrappleState.eReelingIn)
        {
            WorldScript.instance.localPlayerInstance.mPosition = mPlayerOverridePos;
            float speedDistToCover = 35f;
            mPlayerOverridePos += mNormVecToHook * Time.deltaTime * speedDistToCover;

            mrWinchDist -= Time.deltaTime * speedDistToCover;
            if (mrWinchDist <= 1.5f)
            {
                WorldScript.instance.localPlayerInstance.mVelocity = Vector3.zero;
                WorldScript.instance.localPlayerInstance.mbGravity = true;

                GrapplingHookInstance.GetComponent<GrappleHookScript>().mrDisableTimer = 3f;
                meState = eGrappleState.ePutAway;
            }
        }

        }
	}

}
