// Stand-in for the engine's part: rendering (Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, Mesh,
// Material, Shader, Texture, Texture2D, RenderTexture, MaterialPropertyBlock, Camera, Light, TextMesh,
// LODGroup). Nothing is drawn: these hold the state the scripts set and answer as a player with no
// display would (no renderer is ever visible). Camera projections are computed for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Texture : Object
	{
		public int width { get; set; }
		public int height { get; set; }
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height) { this.width = width; this.height = height; }

		// Takes the size of PNG or JPEG data, as decoding it would; false if the data is neither.
		public bool LoadImage(byte[] data)
		{
			if (data == null) return false;
			if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
			{
				width = BigEndian(data, 16);
				height = BigEndian(data, 20);
				return true;
			}
			if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
			{
				for (int i = 2; i + 8 < data.Length; )
				{
					if (data[i] != 0xFF) return false;
					int marker = data[i + 1];
					int len = (data[i + 2] << 8) | data[i + 3];
					if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
					{
						height = (data[i + 5] << 8) | data[i + 6];
						width = (data[i + 7] << 8) | data[i + 8];
						return true;
					}
					i += 2 + len;
				}
			}
			return false;
		}

		static int BigEndian(byte[] d, int i) { return (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]; }
	}

	public class RenderTexture : Texture
	{
		/// <summary>
		/// Depth, format and readWrite are ignored and only the size is kept, unlike Unity, which
		/// makes the texture with them.
		/// </summary>
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
		{
			this.width = width;
			this.height = height;
		}

		/// <summary>
		/// Always succeeds, as no GPU texture is made.
		/// </summary>
		public bool Create() { return true; }
	}

	public class Shader : Object
	{
		static readonly Dictionary<string, int> msIds = new Dictionary<string, int>();

		// The same name always gives the same id.
		public static int PropertyToID(string name)
		{
			lock (msIds)
			{
				int id;
				if (!msIds.TryGetValue(name, out id)) { id = msIds.Count + 1; msIds[name] = id; }
				return id;
			}
		}
	}

	public class Material : Object
	{
		internal readonly Dictionary<string, object> mProperties = new Dictionary<string, object>();

		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public Vector2 mainTextureOffset { get { return Get("_MainTex_Offset", Vector2.zero); } set { SetTextureOffset("_MainTex", value); } }

		public void SetColor(string name, Color value) { mProperties[name] = value; }
		public void SetFloat(string name, float value) { mProperties[name] = value; }
		public void SetTexture(string name, Texture value) { mProperties[name] = value; }
		public void SetTextureOffset(string name, Vector2 value) { mProperties[name + "_Offset"] = value; }
		public void SetTextureScale(string name, Vector2 value) { mProperties[name + "_Scale"] = value; }

		Color GetColor(string name) { return Get(name, Color.white); }
		Texture GetTexture(string name) { return Get<Texture>(name, null); }

		T Get<T>(string name, T fallback)
		{
			object o;
			return mProperties.TryGetValue(name, out o) && o is T ? (T)o : fallback;
		}
	}

	public class MaterialPropertyBlock
	{
		// Keyed by property id (Shader.PropertyToID), so a name and its id set the same property.
		internal readonly Dictionary<int, object> mProperties = new Dictionary<int, object>();

		public void Clear() { mProperties.Clear(); }
		public void AddColor(string name, Color value) { mProperties[Shader.PropertyToID(name)] = value; }
		public void AddFloat(string name, float value) { mProperties[Shader.PropertyToID(name)] = value; }
		public void AddVector(string name, Vector4 value) { mProperties[Shader.PropertyToID(name)] = value; }
		public void SetColor(string name, Color value) { mProperties[Shader.PropertyToID(name)] = value; }
		public void SetColor(int nameID, Color value) { mProperties[nameID] = value; }
		public void SetFloat(string name, float value) { mProperties[Shader.PropertyToID(name)] = value; }
	}

	public class Mesh : Object
	{
		// The array properties hand out and take copies, as the engine does.
		Vector3[] mVertices = new Vector3[0];
		Vector3[] mNormals = new Vector3[0];
		Vector4[] mTangents = new Vector4[0];
		Vector2[] mUv = new Vector2[0];
		Vector2[] mUv2 = new Vector2[0];
		Color[] mColors = new Color[0];
		Color32[] mColors32 = new Color32[0];
		int[] mTriangles = new int[0];
		internal Bounds mBounds;

		static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

		public Vector3[] vertices { get { return Copy(mVertices); } set { mVertices = Copy(value); } }
		public Vector3[] normals { get { return Copy(mNormals); } set { mNormals = Copy(value); } }
		public Vector4[] tangents { get { return Copy(mTangents); } set { mTangents = Copy(value); } }
		public Vector2[] uv { get { return Copy(mUv); } set { mUv = Copy(value); } }
		public Vector2[] uv2 { get { return Copy(mUv2); } set { mUv2 = Copy(value); } }
		public Color[] colors { get { return Copy(mColors); } set { mColors = Copy(value); } }
		public Color32[] colors32 { get { return Copy(mColors32); } set { mColors32 = Copy(value); } }
		/// <summary>
		/// Unlike Unity, assigning triangles here neither recalculates the bounds nor checks that
		/// the indices point at existing vertices; Renderer.bounds changes only after
		/// RecalculateBounds, and a bad index throws later in RecalculateNormals.
		/// </summary>
		public int[] triangles { get { return Copy(mTriangles); } set { mTriangles = Copy(value); } }
		public int vertexCount { get { return mVertices.Length; } }

		public void Clear()
		{
			mVertices = new Vector3[0]; mNormals = new Vector3[0]; mTangents = new Vector4[0];
			mUv = new Vector2[0]; mUv2 = new Vector2[0]; mColors = new Color[0]; mColors32 = new Color32[0];
			mTriangles = new int[0]; mBounds = new Bounds();
		}

		/// <summary>
		/// Does nothing here, while Unity reorders the mesh data for rendering.
		/// </summary>
		public void Optimize() { }

		public void RecalculateBounds()
		{
			if (mVertices.Length == 0) { mBounds = new Bounds(); return; }
			Vector3 min = mVertices[0], max = mVertices[0];
			foreach (Vector3 v in mVertices)
			{
				min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
				max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
			}
			mBounds.center = (min + max) * 0.5f;
			mBounds.extents = (max - min) * 0.5f;
		}

		// Each vertex normal is the normalized sum of the normals of the triangles that use it.
		public void RecalculateNormals()
		{
			Vector3[] n = new Vector3[mVertices.Length];
			for (int i = 0; i + 2 < mTriangles.Length; i += 3)
			{
				int a = mTriangles[i], b = mTriangles[i + 1], c = mTriangles[i + 2];
				Vector3 f = Vector3.Cross(mVertices[b] - mVertices[a], mVertices[c] - mVertices[a]);
				n[a] += f; n[b] += f; n[c] += f;
			}
			for (int i = 0; i < n.Length; i++) n[i] = Vector3.Normalize(n[i]);
			mNormals = n;
		}
	}

	public class MeshFilter : Component
	{
		Mesh mMesh;

		// Reading the mesh of an empty filter gives it a new empty mesh, as the engine does.
		public Mesh mesh
		{
			get { if (mMesh == null) mMesh = new Mesh(); return mMesh; }
			set { mMesh = value; }
		}

		internal Mesh sharedMeshOrNull { get { return mMesh; } }
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		public bool castShadows = true;
		public bool receiveShadows = true;
		public string sortingLayerName = "Default";
		Material[] mMaterials = new Material[0];
		internal MaterialPropertyBlock mPropertyBlock;

		public bool isVisible { get { return false; } }
		public bool isPartOfStaticBatch { get { return false; } }

		// Like the engine's, the first material of this renderer; one is made when there is none.
		public Material material
		{
			// Unity copies the existing shared material the first time this is read; here an
			// existing material is returned as is, so changes to it reach every other user of that
			// Material object, and the materials getter below copies only the array, not the
			// materials.
			get
			{
				if (mMaterials.Length == 0 || mMaterials[0] == null)
				{
					if (mMaterials.Length == 0) mMaterials = new Material[1];
					mMaterials[0] = new Material();
					mMaterials[0].name = gameObject.name + " (Instance)";
				}
				return mMaterials[0];
			}
			set
			{
				if (mMaterials.Length == 0) mMaterials = new Material[1];
				mMaterials[0] = value;
			}
		}

		public Material[] materials
		{
			get { return (Material[])mMaterials.Clone(); }
			set { mMaterials = value == null ? new Material[0] : (Material[])value.Clone(); }
		}

		// World-space box of the mesh on this object (from its MeshFilter), scaled by the transform.
		public Bounds bounds
		{
			get
			{
				Bounds b = new Bounds();
				MeshFilter mf = GetComponent<MeshFilter>();
				if (mf != null && mf.sharedMeshOrNull != null) b = mf.sharedMeshOrNull.mBounds;
				Vector3 s = transform.lossyScale;
				b.center = transform.position + transform.rotation * new Vector3(b.center.x * s.x, b.center.y * s.y, b.center.z * s.z);
				// Extents are scaled but never rotated, so for a rotated object the box does not
				// grow the way Unity's world-space axis-aligned box does.
				b.extents = new Vector3(Math.Abs(b.extents.x * s.x), Math.Abs(b.extents.y * s.y), Math.Abs(b.extents.z * s.z));
				return b;
			}
		}

		/// <summary>
		/// Keeps the block object itself, so later changes to it show through; Unity copies the
		/// values at the call.
		/// </summary>
		public void SetPropertyBlock(MaterialPropertyBlock properties) { mPropertyBlock = properties; }
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
	}

	public class Camera : Behaviour
	{
		public Color backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
		public CameraClearFlags clearFlags = CameraClearFlags.Color;
		public float fieldOfView = 60f;
		public float nearClipPlane = 0.3f;
		public float farClipPlane = 1000f;
		public bool orthographic;
		public float orthographicSize = 5f;
		public RenderingPath renderingPath = RenderingPath.DeferredLighting;
		public RenderTexture targetTexture;

		/// <summary>
		/// Gives the set path unchanged, with none of the fallback Unity applies when the hardware
		/// cannot use that path.
		/// </summary>
		public RenderingPath actualRenderingPath { get { return renderingPath; } }

		/// <summary>
		/// Always the whole screen: the size of targetTexture is not used, unlike Unity.
		/// </summary>
		public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }

		// The first enabled camera tagged "MainCamera".
		public static Camera main
		{
			get
			{
				foreach (Object o in FindObjectsOfType(typeof(Camera)))
				{
					Camera c = (Camera)o;
					if (c.enabled && c.gameObject.tag == "MainCamera") return c;
				}
				return null;
			}
		}

		// The camera rendering at this moment: none, as nothing is rendered.
		public static Camera current { get { return null; } }

		float Aspect { get { Rect r = pixelRect; return r.height > 0f ? r.width / r.height : 1f; } }
		float HalfHeightAt(float depth) { return orthographic ? orthographicSize : depth * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); }

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float h = HalfHeightAt(p.z);
			if (Math.Abs(h) < 1e-6f) h = 1e-6f;
			return new Vector3(0.5f + p.x / (2f * h * Aspect), 0.5f + p.y / (2f * h), p.z);
		}

		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float h = HalfHeightAt(position.z);
			Vector3 p = new Vector3((position.x - 0.5f) * 2f * h * Aspect, (position.y - 0.5f) * 2f * h, position.z);
			return transform.position + transform.rotation * p;
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = WorldToViewportPoint(position);
			Rect r = pixelRect;
			return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
		}

		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			Rect r = pixelRect;
			return ViewportToWorldPoint(new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z));
		}

		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector3 near = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 dir = orthographic ? transform.rotation * Vector3.forward : near - transform.position;
			return new Ray(near, dir);
		}
	}

	public class Light : Behaviour
	{
		public Color color = Color.white;
		public float intensity = 1f;
		public float range = 10f;
		public float spotAngle = 30f;
		public LightShadows shadows = LightShadows.None;
		public LightType type = LightType.Point;
	}

	public class TextMesh : Component
	{
		public string text = "";
		public int fontSize;
		public bool richText = true;
	}

	public class LODGroup : Component
	{
		public bool enabled = true;
	}
}
