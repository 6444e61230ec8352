/*
 * Counts mrLife down in seconds once the game has started and no trigger is pending, then destroys
 * the object.
 */
using UnityEngine;

public class DestroyObjectAfterTime : MonoBehaviour {

    public float mrLife = 60;
    public bool mbWaitingForTrigger = false;
    public bool DecayFasterAtLowFPS = false;

	// Update is called once per frame
	void Update () {

        if (GameState.GameStarted == false)
            return;

        if (mbWaitingForTrigger == true)
        {
            return;
        }
        // While the frame rate is flagged low, 5% of the remaining life is also removed each
        // frame, so 60 seconds becomes 57 after one frame.
        if (DecayFasterAtLowFPS && CamDetail.mbFrameRateLow)
        {
            mrLife *= 0.95f;
        }
        mrLife -= Time.deltaTime;
        if (mrLife <= 0)
        {
            Object.Destroy(gameObject);
            return;
        }
	}
}
