/*
 * Pairs one design with the transient meshes and materials rendered as its preview.
 */
using UnityEngine;

public class CustomObjectPreview
{
	public CustomObjectDesign mDesign;
	
	public bool mbHasTransientMesh;
	public Mesh[] mTransientMeshes;
	public Material[] mTransientMaterials;
	
	public CustomObjectPreview ()
	{
	}
}
