using UnityEngine;

/// <summary>
/// Start destroys the object at once, so the Update body never runs.
/// </summary>
public class ManufactureBot : MonoBehaviour {

    // Use this for initialization
    void Start () {
        Destroy(this.gameObject);
	}
	
	// Update is called once per frame
	void Update () {
        if (WorldScript.instance == null)
            return;
        if (WorldScript.instance.localPlayerInstance == null)
            return;
        //I want to be in front of the player.
        Vector3 lTarget = WorldScript.instance.localPlayerInstance.gameObject.transform.position;

        lTarget += WorldScript.instance.localPlayerInstance.mForwards * 6f;
        Vector3 lVecToPlayer = lTarget - this.transform.position;
        if (lVecToPlayer == Vector3.zero)
            return;
        float lrDist = lVecToPlayer.magnitude;
        // Normalising only under 1 unit means the approach step below scales with the full
        // distance.
        if (lrDist < 1f)
            lVecToPlayer.Normalize();
        Vector3 lFacing = lVecToPlayer;
        lFacing.y *= 0.25f;
        this.transform.forward += (lFacing - this.transform.forward) * Time.deltaTime * 0.1f;
        // Below depth -25 the distance is forced to 0, so the bot only rises.
        if (SurvivalFogManager.GlobalDepth < -25)
            lrDist = 0f;
        if (lrDist > 15f)
        {
            this.transform.position += lVecToPlayer * Time.deltaTime * 0.1f;
        }
        else
        {//stupid bug wants to fly off map.
            transform.position += Vector3.up * Time.deltaTime;
        }
    }
}
