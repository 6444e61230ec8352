/*
 * Runs a scripted camera tour through the MuseumNode list in maNodes. It holds the local player
 * without gravity at a computed position and turns the camera toward a computed look point. Each
 * node sets how long to travel to it, how long to pause afterwards and when its entry sound plays,
 * and its focus object is shown only while that node is current. The tour holds at node 0 for 3
 * seconds, waits for Space, then holds for 25 more seconds before flying on. After the last node
 * it wraps back to that start.
 */
using UnityEngine;
using System.Collections.Generic;

public class Museum : MonoBehaviour {

    public float mrTimeUntilNextNode;
    public float mrDelay;
    public float mrPreDelay;

    public float mrAudioDelay;
    int mnCurrentNode;

    bool mbWaitingForSpace = false;

    public List<MuseumNode> maNodes;

    public Vector3 mCurrentPos;

    public Vector3 mCurrentLook;

    public GameObject mTransformHolder;

    public Museum() {
    }

	void Start () {
        Destroy(this.gameObject);
	    	
	}
    Vector3 mVel;

    /// <summary>
    /// At index 0 it resets to the start and sets the 3 second hold and the Space wait. It still
    /// advances to node 1, whose timings are loaded below.
    /// </summary>
    void MoveToNextNode() {

        if ( mnCurrentNode == 0 ) {
            mCurrentPos = maNodes[0].transform.position;
            mCurrentLook = maNodes[0].mLookAt.transform.position;

            mrPreDelay = 3f;
            mbWaitingForSpace = true;
        }

        if ( maNodes[mnCurrentNode].FocusObject != null ) {
            maNodes[mnCurrentNode].FocusObject.SetActive(false);
        }


        mnCurrentNode++;

        // Past the last node it wraps to 0 and recurses once, which reruns the start setup and
        // lands on node 1.
        if (mnCurrentNode >= maNodes.Count) {

            mnCurrentNode = 0;
            MoveToNextNode();
            return;
        }

        mrTimeUntilNextNode = maNodes[mnCurrentNode].TravelTime;
        mrDelay = maNodes[mnCurrentNode].Delay;
        mrAudioDelay = maNodes[mnCurrentNode].AudioDelay;

        if ( maNodes[mnCurrentNode].FocusObject != null ) {
            maNodes[mnCurrentNode].FocusObject.SetActive(true);
        }
    }

    void Update () {
	    // Right Control zeroes all current waits and stops audio, skipping ahead.
	    if ( Input.GetKeyDown( KeyCode.RightControl ) ) {
		    mrDelay = 0.0f;
		    mrTimeUntilNextNode = 0.0f;
		    mrPreDelay = 0.0f;
		    this.GetComponent<AudioSource>().Stop();
	    }	
	}

    Vector3 mLookVel;
    void FixedUpdate() {

		// wait for game to start
		if ( !GameState.GameStarted ) {
			return;
		}

		if ( !GameState.PlayerSpawnedAndHadUpdates ) {
			return;
		}

        PersistentSettings.AutoBalanceFrameRate = true;
        PersistentSettings.TargetFrameRate = 30;

        if (mrPreDelay > 0.0f) {
            WorldScript.instance.localPlayerInstance.mbGravity = false;
            WorldScript.instance.localPlayerInstance.mVelocity = Vector3.zero;
            WorldScript.instance.localPlayerInstance.mPosition = mCurrentPos;
            mCurrentLook.y = mCurrentPos.y;
            mTransformHolder.transform.position = mCurrentPos;
            mTransformHolder.transform.LookAt(mCurrentLook);
            WorldScript.instance.localPlayerInstance.PlayerCamHolder.transform.forward = mTransformHolder.transform.forward;
            WorldScript.instance.localPlayerInstance.mForwards = mTransformHolder.transform.forward;

            mrPreDelay -= Time.fixedDeltaTime;

            // Node 1's entry sound plays whenever a hold runs out, both after the first 3 second
            // hold and after the 25 second one.
            if (mrPreDelay <= 0.0f) {
                this.GetComponent<AudioSource>().PlayOneShot(maNodes[1].mEntrySound);

            }
            return;
        }



        // Entry sounds for nodes after 1 play once their AudioDelay runs out; setting the timer to
        // -999.9 keeps the sound from repeating.
        if (mrAudioDelay >= 0.0f && mnCurrentNode > 1) {
            mrAudioDelay -= Time.fixedDeltaTime;
            if (mrAudioDelay <= 0.0f) {
                if (maNodes[mnCurrentNode].mEntrySound != null) {
                    this.GetComponent<AudioSource>().Stop();
                    this.GetComponent<AudioSource>().PlayOneShot(maNodes[mnCurrentNode].mEntrySound);
                    mrAudioDelay = -999.9f;
                }
            }
        }

        // While waiting for Space nothing else advances; Space starts the 25 second hold with node
        // 0's sound.
        if (mbWaitingForSpace) {
            if (Input.GetKey(KeyCode.Space)) {
                mbWaitingForSpace = false;
                mrPreDelay = 25.0f;
                this.GetComponent<AudioSource>().PlayOneShot(maNodes[0].mEntrySound);
            }
            return;
        }


        mrTimeUntilNextNode -= Time.fixedDeltaTime;
        if (mrTimeUntilNextNode > 0.0f) {

            Vector3 delta = maNodes[mnCurrentNode].transform.position - mCurrentPos;


            Vector3 lookDelta = maNodes[mnCurrentNode] .mLookAt.transform.position - mCurrentLook;
            // Position and look point each follow a damped spring, where acceleration is the
            // distance times the node's speed factor minus the current velocity. E.g. 10 units
            // away at rest with SpeedMod 1 and a 0.02 s step, velocity becomes 0.2 and position
            // moves 0.004.
            Vector3 lookAccell = lookDelta * maNodes[mnCurrentNode].LookSpeedMod - mLookVel;
            mLookVel += lookAccell * Time.fixedDeltaTime;

            
            Vector3 accell = delta * maNodes[mnCurrentNode].SpeedMod - mVel;
            mVel += accell * Time.fixedDeltaTime;
            
            mCurrentPos += mVel* Time.fixedDeltaTime;
            mCurrentLook += mLookVel * Time.fixedDeltaTime;


            // The look height is locked to the camera height so the view stays level.
            mCurrentLook.y = mCurrentPos.y;

            WorldScript.instance.localPlayerInstance.mbGravity = false;
            WorldScript.instance.localPlayerInstance.mVelocity = Vector3.zero;
            WorldScript.instance.localPlayerInstance.mPosition = mCurrentPos;
            mTransformHolder.transform.position = mCurrentPos;
            mTransformHolder.transform.LookAt(mCurrentLook);
            mTransformHolder.transform.position = mCurrentLook;
            


            WorldScript.instance.localPlayerInstance.PlayerCamHolder.transform.forward = mTransformHolder.transform.forward;
            WorldScript.instance.localPlayerInstance.mForwards = mTransformHolder.transform.forward;
        } else {

            // After the travel time runs out, the node's Delay is spent before moving on.
            if (mrDelay > 0.0f) {
                mrDelay -= Time.fixedDeltaTime;
                return;
            }

            MoveToNextNode();
        }
    }

    
}
