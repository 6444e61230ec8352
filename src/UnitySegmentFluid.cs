/*
 * A Unity component that draws a segment's fluid. Start adds a child object with a mesh renderer
 * using GameManager's fluid material and hides this object's own renderer. Updatex finds the
 * segment's SegmentFluid through SegmentObjectScript and calls RebuildMesh when the fluid is
 * dirty. RebuildMesh builds one horizontal quad per non-empty cell, raised in proportion to its
 * pressure, then clears the dirty state. xOnGUI uses Display to draw each non-zero pressure as a
 * screen label.
 */
using System.Collections.Generic;
using UnityEngine;

public class UnitySegmentFluid : MonoBehaviour
{
	private string mDebugStr = "I am the middle of the fluid";
    GameObject mFluidChild;
    SegmentObjectScript mUnitySegment;
	SegmentFluid mFluid;


    void Start()
    {
        mFluidChild = new GameObject();
        mFluidChild.AddComponent<MeshRenderer>();
        mFluidChild.AddComponent<MeshFilter>();
        mFluidChild.transform.parent = transform;
        mFluidChild.transform.localPosition = Vector3.zero;
        mFluidChild.name = "Fluid Child";

        mFluidChild.GetComponent<MeshRenderer>().material = GameManager.instance.FluidMaterial;
        // Hides the segment's own renderer so only the child's fluid mesh is drawn.
        gameObject.GetComponent<Renderer>().enabled = false;
        
    }

    void Updatex()
    {
        if (mUnitySegment == null)
        {
            mUnitySegment = GetComponent<SegmentObjectScript>();
        }
        // Nothing is done until the segment is attached. The fluid reference is cached once it is.
        if (mUnitySegment.mSegment == null)
        {
            return;
        }
		if (mFluid == null)
		{
			mFluid = mUnitySegment.mSegment.mFluid;
		}
		if (!mFluid.mbInitialised)
		{
			return;
		}
		if (mFluid.mbFluidDirty)
        {
            if (mFluid.mbFluidAsleep)
            {
                Debug.LogWarning("Rebuilding temp ASLEEP fluid for load!");
            }
            RebuildMesh();
        }


    }


    /// <summary>
    /// Rebuilds the child mesh from scratch on every call.
    /// </summary>
    void RebuildMesh()
    {
        List<Vector3> lVertices = new List<Vector3>();
        List<int> lTris = new List<int>();
        List<Vector2> lUVs = new List<Vector2>();
        Mesh lMesh = mFluidChild.GetComponent<MeshFilter>().mesh;
        lMesh.Clear();
        List<Color> lColours = new List<Color>();
        Vector3 lSegmentPos = transform.position;


        int lnVertexCount = 0;


        for (int x = 0; x < 16; x++)
        {
            for (int y = 0; y < 16; y++)
            {
                for (int z = 0; z < 16; z++)
                {
                    float lFluid = mFluid.maFluidPressure[x,y,z];
                    if (lFluid == 0)
                    {
                        continue;
                    }
                    // Surface height is pressure / 64, capped at 1. A pressure of 32 draws at half
                    // a block, and 64 or more at a full block.
                    float lOffset = (lFluid) / 64f;
                    if (lOffset > 1)
                    {
                        lOffset = 1;
                    }
                    
                        // Each quad reaches 0.01 past its cell edges, so neighbouring quads
                        // overlap.
                        lVertices.Add(new Vector3(x - 0.01f, y + lOffset, z - 0.01f));//0
                        lVertices.Add(new Vector3(x + 1.01f, y + lOffset, z - 0.01f));//1
                        lVertices.Add(new Vector3(x + 1.01f, y + lOffset, z + 1.01f));//2
                        lVertices.Add(new Vector3(x - 0.01f, y + lOffset, z + 1.01f));//3
                        lTris.Add(lnVertexCount + 3);
                        lTris.Add(lnVertexCount + 1);
                        lTris.Add(lnVertexCount + 0);

                        lTris.Add(lnVertexCount + 3);
                        lTris.Add(lnVertexCount + 2);
                        lTris.Add(lnVertexCount + 1);

                        // UVs use world X and Z, so the texture lines up across segment borders.
                        lUVs.Add(new Vector2(lSegmentPos.x + x, lSegmentPos.z + z));
                        lUVs.Add(new Vector2(lSegmentPos.x + x + 1, lSegmentPos.z + z));
                        lUVs.Add(new Vector2(lSegmentPos.x + x + 1, lSegmentPos.z + z + 1));
                        lUVs.Add(new Vector2(lSegmentPos.x + x, lSegmentPos.z + z + 1));


                        // Grey level and alpha both follow the height. A sleeping grid is drawn
                        // entirely in red.
                        Color lColour = new Color(lOffset, lOffset, lOffset, lOffset);
                        if (mFluid.mbFluidAsleep)
                        {
                            lColour = new Color(1f, 0f, 0f, 1f);
                        }
                        lColours.Add(lColour);
                        lColours.Add(lColour);
                        lColours.Add(lColour);
                        lColours.Add(lColour);

                        lnVertexCount += 4;
                        lMesh.Clear();
                        lMesh.vertices = lVertices.ToArray();
                        lMesh.triangles = lTris.ToArray();
                        lMesh.uv = lUVs.ToArray();
                        lMesh.colors = lColours.ToArray();
                        lMesh.RecalculateNormals();

                    
                }
            }

        }

        // Clears the dirty state. Sleeping grids are not ticked, so a grid that fell asleep is
        // redrawn once after its final tick and not again until it wakes.
        mFluid.mbFluidDirty = false;
        mFluid.mrDirtyTime = 0f;
        mFluid.mnDirtyCount = 0;
    }

    void OnDestroy()
    {
    }

	/// <summary>
	/// Looked up once by name and then shared by all instances through the static field.
	/// </summary>
	static ParticleSystem lp = null;
	void xOnGUI()
	{	
		if (mFluid == null)
		{			
			return;
		}
		if (!mFluid.mbInitialised)
		{
			return;
		}
		if (Camera.main == null)
		{
			return;
		}
		if (lp == null)
		{
			lp = GameObject.Find("DebugParticles").GetComponent<ParticleSystem>();		
		}
		for (int x = 0; x < 16; x++)
		{
			for (int z = 0; z < 16; z++)
			{
				for (int y = 0; y <16; y++)
				{
					byte density = mFluid.maFluidPressure[x, y, z];
					if (density != 0)
					{
						// Each label is placed at the centre of its cell.
						Vector3 lPos = transform.position + new Vector3(x,y,z) + new Vector3(0.5f,0.5f,0.5f);
						Display(lPos, "F:" +density.ToString("F0"));

					}
				}
			}
		}
	}

	void Display(Vector3 lPos, string lString)
	{
		const float lrTinyLetterScale = 4.5f;
		Vector3 lAboveNode = lPos;
		Vector3 worldPos = Camera.main.WorldToScreenPoint(lAboveNode);
		// Points behind the camera are skipped.
		if (worldPos.z < 0)
		{
			return;
		}
		// Flips Y because screen coordinates start at the bottom and GUI coordinates start at the
		// top.
		worldPos.y = Screen.height - worldPos.y;
		// 4.5 px per character on each side, so "F:40" gives 18 px, a box 36 px wide centred on
		// the point and 24 px tall above it.
		float lrBoxWidth = lString.Length;
		lrBoxWidth *= lrTinyLetterScale;
		GUI.Box(new Rect(worldPos.x - lrBoxWidth, worldPos.y - 24f, lrBoxWidth * 2, 24f), lString);//Use new pixel coords
	}
}
