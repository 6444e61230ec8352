/*
 * Holds one inventory entry: a cube type, its value and a count.
 */
using UnityEngine;

public class  PlayerInventorySlot
{
	public ushort meCubeValue;
	public ushort meCubeType;
	public int mnCount;
}
