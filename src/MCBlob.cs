using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Metaballs of the holobase's tactical view. Each blob is {x, y, z, radius} in this object's
/// space; the field at p is the sum of radius / distance^2 over the blobs, and the surface where
/// it equals isoLevel is built into this object's mesh (marching tetrahedra) when Recalc is set.
/// </summary>
public class MCBlob : MonoBehaviour
{
	/// <summary>
	/// The world position the blob coordinates are measured from (the central power hub).
	/// </summary>
	public static Vector3 PositionOverride;

	public float[][] blobs = new float[0][];
	public float isoLevel = 200f;
	public bool Recalc;

	static readonly int[,] CORNERS = { { 0, 0, 0 }, { 1, 0, 0 }, { 1, 1, 0 }, { 0, 1, 0 }, { 0, 0, 1 }, { 1, 0, 1 }, { 1, 1, 1 }, { 0, 1, 1 } };
	static readonly int[,] TETRAHEDRA = { { 0, 5, 1, 6 }, { 0, 1, 2, 6 }, { 0, 2, 3, 6 }, { 0, 3, 7, 6 }, { 0, 7, 4, 6 }, { 0, 4, 5, 6 } };

	List<Vector3> mVertices = new List<Vector3>();
	List<int> mTriangles = new List<int>();

	void Update()
	{
		if (!Recalc)
			return;
		Recalc = false;
		BuildMesh();
	}

	float Field(Vector3 p)
	{
		float lrSum = 0f;
		for (int i = 0; i < blobs.Length; i++)
		{
			float dx = p.x - blobs[i][0], dy = p.y - blobs[i][1], dz = p.z - blobs[i][2];
			lrSum += blobs[i][3] / Mathf.Max(dx * dx + dy * dy + dz * dz, 1e-12f);
		}
		return lrSum;
	}

	/// <summary>
	/// A lone blob's surface lies at sqrt(radius / isoLevel) from its centre. Cells are a third of
	/// the smallest such distance wide, and only cells within twice that distance of a blob, where
	/// its own share of the field falls to a quarter of isoLevel, are visited.
	/// </summary>
	void BuildMesh()
	{
		mVertices.Clear();
		mTriangles.Clear();
		float lrCell = float.MaxValue;
		for (int i = 0; i < blobs.Length; i++)
			lrCell = Mathf.Min(lrCell, Mathf.Sqrt(blobs[i][3] / isoLevel) / 3f);

		HashSet<long> lVisited = new HashSet<long>();
		Vector3[] lCorner = new Vector3[8];
		float[] lValue = new float[8];
		for (int b = 0; b < blobs.Length; b++)
		{
			int lnReach = Mathf.CeilToInt(2f * Mathf.Sqrt(blobs[b][3] / isoLevel) / lrCell) + 1;
			int cx = Mathf.FloorToInt(blobs[b][0] / lrCell), cy = Mathf.FloorToInt(blobs[b][1] / lrCell), cz = Mathf.FloorToInt(blobs[b][2] / lrCell);
			for (int x = cx - lnReach; x <= cx + lnReach; x++)
				for (int y = cy - lnReach; y <= cy + lnReach; y++)
					for (int z = cz - lnReach; z <= cz + lnReach; z++)
					{
						if (!lVisited.Add(((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF)))
							continue;
						for (int c = 0; c < 8; c++)
						{
							lCorner[c] = new Vector3((x + CORNERS[c, 0]) * lrCell, (y + CORNERS[c, 1]) * lrCell, (z + CORNERS[c, 2]) * lrCell);
							lValue[c] = Field(lCorner[c]);
						}
						for (int t = 0; t < 6; t++)
							Tetrahedron(lCorner, lValue, TETRAHEDRA[t, 0], TETRAHEDRA[t, 1], TETRAHEDRA[t, 2], TETRAHEDRA[t, 3]);
					}
		}

		Mesh lMesh = GetComponent<MeshFilter>().mesh;
		lMesh.Clear();
		lMesh.vertices = mVertices.ToArray();
		lMesh.triangles = mTriangles.ToArray();
		lMesh.RecalculateNormals();
		lMesh.RecalculateBounds();
	}

	void Tetrahedron(Vector3[] p, float[] v, int a, int b, int c, int d)
	{
		int[] lIds = { a, b, c, d };
		List<int> lIn = new List<int>(4), lOut = new List<int>(4);
		foreach (int i in lIds)
			(v[i] > isoLevel ? lIn : lOut).Add(i);
		if (lIn.Count == 0 || lOut.Count == 0)
			return;

		// Outward is from the inside corners towards the outside ones.
		Vector3 lOutward = Vector3.zero;
		foreach (int i in lOut) lOutward += p[i] / lOut.Count;
		foreach (int i in lIn) lOutward -= p[i] / lIn.Count;

		if (lIn.Count == 2)
		{
			Vector3 e0 = Cross(p, v, lIn[0], lOut[0]), e1 = Cross(p, v, lIn[0], lOut[1]);
			Vector3 e2 = Cross(p, v, lIn[1], lOut[1]), e3 = Cross(p, v, lIn[1], lOut[0]);
			Triangle(e0, e1, e2, lOutward);
			Triangle(e0, e2, e3, lOutward);
			return;
		}
		List<int> lLone = lIn.Count == 1 ? lIn : lOut, lRest = lIn.Count == 1 ? lOut : lIn;
		Triangle(Cross(p, v, lLone[0], lRest[0]), Cross(p, v, lLone[0], lRest[1]), Cross(p, v, lLone[0], lRest[2]), lOutward);
	}

	/// <summary>
	/// The point on edge i-j where the field crosses isoLevel.
	/// </summary>
	Vector3 Cross(Vector3[] p, float[] v, int i, int j)
	{
		float t = (isoLevel - v[i]) / (v[j] - v[i]);
		return p[i] + (p[j] - p[i]) * t;
	}

	void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
	{
		int n = mVertices.Count;
		bool lbFlip = Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f;
		mVertices.Add(a);
		mVertices.Add(lbFlip ? c : b);
		mVertices.Add(lbFlip ? b : c);
		mTriangles.Add(n);
		mTriangles.Add(n + 1);
		mTriangles.Add(n + 2);
	}
}
