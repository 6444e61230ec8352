/*
 * Holds one visual's prefab, name and adjustments. Scale defaults to one on every axis, and the
 * other adjustments default to zero.
 */
using UnityEngine;

public class HolobaseVisualisationParameters
{
	public string Name;
	public GameObject	Prefab;

	public Vector3 PositionAdjustment;
	public Vector3 Scale = new Vector3(1,1,1);

	public float RotationAdjustmentY;

	public Color Color;
	public Color Tint;

	public HolobaseVisualisationParameters()
	{
		
	}

	public HolobaseVisualisationParameters(GameObject prefab)
	{
		Prefab = prefab;
	}

	public HolobaseVisualisationParameters(string name, GameObject prefab)
	{
        Name = name;
		Prefab = prefab;
	}

}
