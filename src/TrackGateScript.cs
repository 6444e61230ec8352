using UnityEngine;

/*
This goes on the TrackGate GameObject
with "TrackGate" as the payload
*/
public class TrackGateScript : MonoBehaviour 
{
	/// <summary>
	/// Beam materials and parts for the gate's lasers; this script has no behaviour.
	/// </summary>
	public Material targettingBeam;
	public Material connectedBeam;
	public Material networkBeam;
	public Material poweredBeam;
	public GameObject OuterRing;
	public GameObject ForwardLaser;
	public GameObject ForwardLaserImpact;
	public GameObject BackwardLaser;
	public GameObject BackwardLaserImpact;
	public Renderer ForwardBeam1;
	public Renderer ForwardBeam2;
	public Renderer BackwardBeam1;
	public Renderer BackwardBeam2;
}
