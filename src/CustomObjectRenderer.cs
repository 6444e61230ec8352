/*
 * Declares the AO_FACTOR constant and an mType field; the constructor and PopulateMesh have empty
 * bodies.
 */
using UnityEngine;

public class CustomObjectRenderer
{
	public const float AO_FACTOR = 0.7f;
	
	private CustomObjectDesign mType;
	
	public CustomObjectRenderer (CustomObjectManager lManager)
	{
	}
	
	public void PopulateMesh(Mesh mesh, CustomObjectDesign design)
	{
	}
}
