/*
 * Unity component that, each frame once the player has spawned, moves its object to the player's
 * current segment. The player frustrum converts that segment to Unity coordinates, and 8 is added
 * on each axis.
 */
using UnityEngine;

public class SegmentBoundaryCubeScript : MonoBehaviour {
	static Vector3 offset = new Vector3(8, 8, 8);
	long segX;
	long segY;
	long segZ;
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		if(!GameState.PlayerSpawned)
			return;
		long newSegX, newSegY, newSegZ;
		WorldHelper.GetSegmentCoords(
			WorldScript.mLocalPlayer.mnWorldX, WorldScript.mLocalPlayer.mnWorldY, WorldScript.mLocalPlayer.mnWorldZ,
			out newSegX, 
			out newSegY, 
			out newSegZ);

		// The position is only recomputed when the segment coordinates differ from the cached
		// ones.
		if(newSegX != segX || newSegY != segY || newSegZ != segZ){
			segX = newSegX;
			segY = newSegY;
			segZ = newSegZ;
			Vector3 worldPos =  WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(segX, segY, segZ) + offset;
			
			transform.position = worldPos;
		}
		
	}
}
