/*
 * Holds prefabs, meshes and materials assigned in the inspector, and exposes the most recently
 * awoken instance through the static instance field.
 */
using UnityEngine;

public class PrefabHolder : MonoBehaviour 
{
	public GameObject ARTHERPrefab;
	public GameObject HarvesterPrefab;
    public Material HoloPreviewMaterial;
    public GameObject DropShipPrefab;
    public Mesh WireCap;
    public Mesh WireLink;
    public Mesh WirePlug;
    public Material FrozenConveyorBelt;
	
	public GameObject SegmentBoundaryCube;
	
	public static PrefabHolder instance;
	
	void Awake()
    {
		instance = this;
	}
}
