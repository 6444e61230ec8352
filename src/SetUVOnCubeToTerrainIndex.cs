using UnityEngine;

/// <summary>
/// Dresses a single cube model (dropped items, the build preview, carried ore) in the terrain atlas:
/// each face of the mesh is pointed at the block's top, side or bottom tile, and the paint colour
/// goes into uv2.x as the segment renderer does it. Custom designs are rendered into customMeshes.
/// </summary>
public static class SetUVOnCubeToTerrainIndex
{
	public static Mesh[] customMeshes;
	public static Material[] customMaterials;

	// The preview's plain cube, put back after a custom design was shown on it.
	private static Mesh mCubeMesh;

	public static void StoreCubeMesh(GameObject cubeObject)
	{
		MeshFilter filter = cubeObject.GetComponent<MeshFilter>();
		if (filter != null)
			mCubeMesh = filter.mesh;
	}

	public static void SetCustom(CustomObjectDesign design, GameObject target)
	{
		SegmentMeshCreator.instance.RenderCustomDesign(design, ref customMeshes, ref customMaterials);
		if (customMeshes == null || customMeshes.Length == 0)
			return;
		MeshFilter filter = target.GetComponent<MeshFilter>();
		if (filter != null)
			filter.mesh = customMeshes[0];
		Renderer renderer = target.GetComponent<Renderer>();
		if (renderer != null)
			renderer.material = customMaterials[0];
	}

	public static void SetUVAndOverrideStaticMesh(int cube, ushort value, GameObject target)
	{
		MeshFilter filter = target.GetComponent<MeshFilter>();
		if (filter != null && mCubeMesh != null)
			filter.mesh = mCubeMesh;
		SetUVAndMaterialBlock((ushort)cube, value, target);
	}

	public static void SetUVAndMaterialBlock(ushort cube, ushort value, GameObject target)
	{
		Renderer renderer = target.GetComponent<Renderer>();
		if (renderer == null)
			renderer = target.GetComponentInChildren<Renderer>();
		SetMaterialUV(renderer, cube, value, true);
	}

	/// <summary>
	/// Maps the renderer's cube mesh (a unit cube centred on its origin) onto the block's tiles,
	/// choosing each vertex's face from its normal; bSetMaterial also gives it the block's layer
	/// material.
	/// </summary>
	public static void SetMaterialUV(Renderer renderer, ushort cube, ushort value, bool bSetMaterial)
	{
		if (renderer == null || SegmentMeshCreator.instance == null)
			return;
		MeshFilter filter = renderer.GetComponent<MeshFilter>();
		if (filter == null || filter.mesh == null)
			return;

		Material material = SegmentMeshCreator.instance.GetMaterial(CubeHelper.GetLayerType(cube));
		if (material == null || material.mainTexture == null)
			return;
		float width = material.mainTexture.width;
		float height = material.mainTexture.height;
		TerrainUVCoord atlas = new TerrainUVCoord((int)width, (int)height, 128, 128, 9);
		int topTexture = TerrainData.GetTopTexture(cube, value);
		int sideTexture = TerrainData.GetSideTexture(cube, value);
		int bottomTexture = TerrainData.GetBottomTexture(cube, value);
		float paint = CubeHelper.IsColorised(cube) ? value / 4096f : 1f - 1f / 4096f;

		Mesh mesh = filter.mesh;
		Vector3[] vertices = mesh.vertices;
		Vector3[] normals = mesh.normals;
		Vector2[] uv = new Vector2[vertices.Length];
		Vector2[] uv2 = new Vector2[vertices.Length];
		for (int i = 0; i < vertices.Length; i++)
		{
			Vector3 v = vertices[i] + new Vector3(0.5f, 0.5f, 0.5f);
			Vector3 n = i < normals.Length ? normals[i] : Vector3.up;
			int tile;
			float s, t;
			if (Mathf.Abs(n.y) >= Mathf.Abs(n.x) && Mathf.Abs(n.y) >= Mathf.Abs(n.z))
			{
				tile = n.y > 0f ? topTexture : bottomTexture;
				s = v.x;
				t = v.z;
			}
			else if (Mathf.Abs(n.x) >= Mathf.Abs(n.z))
			{
				tile = sideTexture;
				s = v.z;
				t = v.y;
			}
			else
			{
				tile = sideTexture;
				s = v.x;
				t = v.y;
			}
			Rect rect = atlas.GetSprite(tile);
			uv[i] = new Vector2((rect.x + Mathf.Clamp01(s) * rect.width) / width, (rect.y + Mathf.Clamp01(t) * rect.height) / height);
			uv2[i] = new Vector2(paint, 0f);
		}
		mesh.uv = uv;
		mesh.uv2 = uv2;

		if (bSetMaterial)
			renderer.material = material;
	}
}
