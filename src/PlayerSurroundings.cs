/*
 * Holds flags for fluid and magma at the player's feet and head.
 */
using UnityEngine;

public class PlayerSurroundings {
	public bool Failed;
	
	public bool FeetInFluid;
	public bool FeetInMagma;
	public bool HeadInMagma;
	
	public PlayerSurroundings(){
	}
}
