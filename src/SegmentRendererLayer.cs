using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One mesh worth of geometry for a segment: the lists are filled face by face, Export copies them
/// into the arrays a Mesh takes (and works out tangents), Clear empties everything once the mesh
/// has been written. Lists are cleared rather than reallocated so they keep their capacity.
/// </summary>
public class SegmentRendererLayer
{
	public SegmentRendererLayerType layerType;
	public SegmentObjectScript.ContentType usageType = SegmentObjectScript.ContentType.Terrain;

	public List<Vector3> verts = new List<Vector3>();
	public List<Vector3> normals = new List<Vector3>();
	public List<Vector2> uvs = new List<Vector2>();
	public List<Vector2> uv2s = new List<Vector2>();
	public List<Color32> colours = new List<Color32>();
	public List<int> indices = new List<int>();

	public Vector3[] vertsExport;
	public Vector3[] normalsExport;
	public Vector2[] uvsExport;
	public Vector2[] uv2sExport;
	public Color32[] coloursExport;
	public int[] indicesExport;
	public Vector4[] tangentsExport;

	public SegmentRendererLayer(SegmentRendererLayerType type)
	{
		layerType = type;
	}

	public void Export()
	{
		vertsExport = verts.ToArray();
		normalsExport = normals.ToArray();
		uvsExport = uvs.ToArray();
		uv2sExport = uv2s.ToArray();
		coloursExport = colours.ToArray();
		indicesExport = indices.ToArray();
		tangentsExport = CalculateTangents();
	}

	/// <summary>
	/// Per-vertex tangents from the triangles' UV directions, orthonormalised against the normal,
	/// w holding the handedness of the bitangent.
	/// </summary>
	Vector4[] CalculateTangents()
	{
		int count = vertsExport.Length;
		Vector3[] tan1 = new Vector3[count];
		Vector3[] tan2 = new Vector3[count];
		for (int i = 0; i + 2 < indicesExport.Length; i += 3)
		{
			int i1 = indicesExport[i], i2 = indicesExport[i + 1], i3 = indicesExport[i + 2];
			if (i1 >= count || i2 >= count || i3 >= count || i3 >= uvsExport.Length || i1 >= uvsExport.Length || i2 >= uvsExport.Length)
				continue;
			Vector3 e1 = vertsExport[i2] - vertsExport[i1];
			Vector3 e2 = vertsExport[i3] - vertsExport[i1];
			Vector2 w1 = uvsExport[i2] - uvsExport[i1];
			Vector2 w2 = uvsExport[i3] - uvsExport[i1];
			float d = w1.x * w2.y - w2.x * w1.y;
			// Triangles with degenerate UVs give no direction.
			if (d == 0f)
				continue;
			float r = 1f / d;
			Vector3 sDir = (e1 * w2.y - e2 * w1.y) * r;
			Vector3 tDir = (e2 * w1.x - e1 * w2.x) * r;
			tan1[i1] += sDir; tan1[i2] += sDir; tan1[i3] += sDir;
			tan2[i1] += tDir; tan2[i2] += tDir; tan2[i3] += tDir;
		}

		Vector4[] tangents = new Vector4[count];
		for (int i = 0; i < count; i++)
		{
			Vector3 n = i < normalsExport.Length ? normalsExport[i] : Vector3.up;
			Vector3 t = tan1[i];
			Vector3.OrthoNormalize(ref n, ref t);
			float w = Vector3.Dot(Vector3.Cross(n, t), tan2[i]) < 0f ? -1f : 1f;
			tangents[i] = new Vector4(t.x, t.y, t.z, w);
		}
		return tangents;
	}

	/// <summary>
	/// Empties the lists for a new build.
	/// </summary>
	public void Reset()
	{
		verts.Clear();
		normals.Clear();
		uvs.Clear();
		uv2s.Clear();
		colours.Clear();
		indices.Clear();
	}

	/// <summary>
	/// Empties the lists and drops the exported arrays once a mesh has taken them.
	/// </summary>
	public void Clear()
	{
		Reset();
		vertsExport = null;
		normalsExport = null;
		uvsExport = null;
		uv2sExport = null;
		coloursExport = null;
		indicesExport = null;
		tangentsExport = null;
	}
}
