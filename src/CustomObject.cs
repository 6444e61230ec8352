/*
 * Holds one placed custom object: its design type number, Unity-space position, 64-bit cube
 * coordinates and a lighting vector for rendering.
 */
using UnityEngine;

public class CustomObject
{
	public CustomObject(int type, byte flags, long lnCubeX, long lnCubeY, long lnCubeZ, Vector3 unityPos)
	{
		mType = type;
		mPosition = unityPos;
		mnX = lnCubeX;
		mnY = lnCubeY;
		mnZ = lnCubeZ;
	}

    public void CleanUp()
    {
    }

    public int mType;
	public Vector3 mPosition;
	public long mnX, mnY, mnZ;
	
	// Render lighting (nasty!)
	public Vector4 mLighting;
}
