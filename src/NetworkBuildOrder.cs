/*
 * Holds one build command's parameters as public fields, all zero, false or null by default, with
 * no methods; callers fill and read only the fields that command needs.
 */
using UnityEngine;

public class NetworkBuildOrder {
	public Player mOriginatingPlayer = null;
	public NetworkBuildCommand mCommandType = default(NetworkBuildCommand);
	public ushort mCubeType = 0;
	public ushort mCubeValue = 0;
	public byte mFlags = 0;
	/// <summary>
	/// Position coordinates are long, while the radii below are int.
	/// </summary>
	public long mnX = 0;
	public long mnY = 0;
	public long mnZ = 0;
	public int mnRadiusX = 0;
	public int mnRadiusY = 0;
	public int mnRadiusZ = 0;
	public bool mbHollow = false;
	public float mrTimePeriod = 0.0f;
	public int mnEntityType = 0;
	public int mnEntityId = 0;
}
