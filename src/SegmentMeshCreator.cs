/*
 * Turns per-segment vertex data, collected into typed layers, into Unity meshes on child objects,
 * spreading the work over frames. SegmentLayerGroup keeps one list of layers per render type
 * (primary and secondary terrain, transparent, water, lava) and tracks which layer of each type is
 * being filled. When a layer fills, it exports that layer and moves on to the next. Each Update,
 * SegmentMeshCreator takes at most one group flagged mbReadyForMesh, choosing groups in rotation,
 * and copies every non-empty layer's exported arrays into the segment's child mesh objects. It
 * then flags that group ready for render. SegmentMeshEmbedder appends prebuilt wire meshes,
 * rotated and placed per cube side, into a group's current layer, copying them from
 * SegmentEmbeddedMesh snapshots.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

/// <summary>
/// Snapshot of a Unity Mesh's per-vertex arrays and triangle indices; Unity's Mesh array getters
/// return new arrays, so the in-place edits made by SegmentMeshEmbedder change only this snapshot,
/// not the source mesh.
/// </summary>
public class SegmentEmbeddedMesh
{
	public Vector3[] verts;
	public Vector3[] normals;
	public Vector2[] uvs;
	public Vector2[] uv2s;
	public Color32[] colours;
	public int[] indices;

	public SegmentEmbeddedMesh( Mesh mesh )
	{
		verts = mesh.vertices;
		normals = mesh.normals;
		uvs = mesh.uv;
		uv2s = mesh.uv2;
		colours = mesh.colors32;
		indices = mesh.triangles;
	}
}

/// <summary>
/// Per-segment set of render layers, one list per layer type, filled in order: each currentX index
/// names the layer of that type now receiving data, and currentLayer aliases whichever of those
/// belongs to currentLayerType. Lists other than the primary one start empty and gain their first
/// layer in SelectLayer.
/// </summary>
public class SegmentLayerGroup
{
	/// <summary>
	/// Segment whose child objects receive the meshes; PopulateMesh reads it and sets it back to
	/// null when done, so one must be assigned before the group is next flagged for meshing.
	/// </summary>
	public Segment mSegment;
	
	public List<SegmentRendererLayer> primaryTerrainLayers;
	public List<SegmentRendererLayer> secondaryTerrainLayers;
	public List<SegmentRendererLayer> transparentLayers;
	public List<SegmentRendererLayer> waterLayers;
	public List<SegmentRendererLayer> lavaLayers;

	/// <summary>
	/// Index into the matching list; BumpLayer and BumpAllLayers advance it, Reset returns it to 0.
	/// </summary>
	public int currentPrimaryLayer;
	public int currentSecondaryLayer;
	public int currentTransparentLayer;
	public int currentWaterLayer;
	public int currentLavaLayer;

	public SegmentRendererLayerType currentLayerType	= SegmentRendererLayerType.PrimaryTerrain;
	public SegmentRendererLayer currentLayer			= null;

	public SegmentObjectScript.ContentType currentUsageType		= SegmentObjectScript.ContentType.Terrain;

	/// <summary>
	/// Handshake flags: PopulateMesh clears mbReadyForMesh when it takes the group and sets
	/// mbReadyForRender once the segment's objects are updated.
	/// </summary>
	public bool mbReadyForRender	= true;
	public bool mbReadyForMesh		= false;

	public SegmentLayerGroup()
	{
		// The primary list always holds at least one layer, which is why Reset, BumpAllLayers and
		// PopulateMesh index it without a count check.
		primaryTerrainLayers = new List<SegmentRendererLayer>();
		primaryTerrainLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.PrimaryTerrain) );
		secondaryTerrainLayers = new List<SegmentRendererLayer>();
		transparentLayers = new List<SegmentRendererLayer>();
		waterLayers = new List<SegmentRendererLayer>();
		lavaLayers = new List<SegmentRendererLayer>();

		currentPrimaryLayer = 0;
		currentSecondaryLayer = 0;
		currentTransparentLayer = 0;
		currentWaterLayer = 0;
		currentLavaLayer = 0;

		currentLayer		= primaryTerrainLayers[0];
		currentLayerType	= SegmentRendererLayerType.PrimaryTerrain;
		currentUsageType	= SegmentObjectScript.ContentType.Terrain;
	}
	
	/// <summary>
	/// Clears every layer but keeps the lists, so layers added by earlier bumps are reused on the
	/// next fill instead of reallocated; filling then restarts on the first primary layer with
	/// Terrain usage.
	/// </summary>
	public void Reset()
	{
		foreach ( SegmentRendererLayer layer in primaryTerrainLayers )
		{
			layer.Reset();
		}
		foreach ( SegmentRendererLayer layer in secondaryTerrainLayers )
		{
			layer.Reset();
		}
		foreach ( SegmentRendererLayer layer in transparentLayers )
		{
			layer.Reset();
		}
		foreach ( SegmentRendererLayer layer in waterLayers )
		{
			layer.Reset();
		}
		foreach ( SegmentRendererLayer layer in lavaLayers )
		{
			layer.Reset();
		}
		
		currentPrimaryLayer = 0;
		currentSecondaryLayer = 0;
		currentTransparentLayer = 0;
		currentWaterLayer = 0;
		currentLavaLayer = 0;

		currentLayer		= primaryTerrainLayers[0];
		currentLayerType	= SegmentRendererLayerType.PrimaryTerrain;
		currentUsageType	= SegmentObjectScript.ContentType.Terrain;

		if ( currentLayer == null )
		{
			Debug.LogError( "group not inited?" );
		}
	}
	
	/// <summary>
	/// Points currentLayer at the active layer of the type CubeHelper assigns to the cube. The
	/// lookup only runs when the type changes, so a run of cubes of one type costs one comparison
	/// each; the usage type is stamped on every call because SetUsageType may have changed it
	/// since.
	/// </summary>
	public void SelectLayer( ushort cube )
	{
		SegmentRendererLayerType layerType = CubeHelper.GetLayerType(cube);

		if ( layerType != currentLayerType )
		{
			currentLayerType = layerType;
			if ( layerType == SegmentRendererLayerType.PrimaryTerrain )
			{
				currentLayer = primaryTerrainLayers[currentPrimaryLayer];
			}
			else if ( layerType == SegmentRendererLayerType.SecondaryTerrain )
			{
				// Lazily creates the first layer of this type; after that the current index always
				// names an existing entry, because BumpLayer appends before advancing past the
				// end.
				if ( secondaryTerrainLayers.Count == 0 )
				{
					secondaryTerrainLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.SecondaryTerrain) );
				}
				currentLayer = secondaryTerrainLayers[currentSecondaryLayer];
			}
			else if ( layerType == SegmentRendererLayerType.Transparent )
			{
				if ( transparentLayers.Count == 0 )
				{
					transparentLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.Transparent) );
				}
				currentLayer = transparentLayers[currentTransparentLayer];
			}
			else if ( layerType == SegmentRendererLayerType.Water )
			{
				if ( waterLayers.Count == 0 )
				{
					waterLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.Water) );
				}
				currentLayer = waterLayers[currentWaterLayer];
			}
			else if ( layerType == SegmentRendererLayerType.Lava )
			{
				if ( lavaLayers.Count == 0 )
				{
					lavaLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.Lava) );
				}
				currentLayer = lavaLayers[currentLavaLayer];
			}
		}

		currentLayer.usageType = currentUsageType;
	}

	/// <summary>
	/// Applies to the active layer now and to each layer later selected or bumped into.
	/// </summary>
	public void SetUsageType( SegmentObjectScript.ContentType usageType )
	{
		currentUsageType = usageType;
		currentLayer.usageType = currentUsageType;
	}

	// export layer, flip to next.
	public void BumpLayer()
	{
		// Only the active type advances. A following entry left from an earlier fill is reused,
		// otherwise a new layer is appended; example: primary index 0 in a one-layer list exports
		// layer 0, becomes 1, and a second layer is added.
		if ( currentLayerType == SegmentRendererLayerType.PrimaryTerrain )
		{
			primaryTerrainLayers[currentPrimaryLayer].Export();
			currentPrimaryLayer++;
			if ( currentPrimaryLayer >= primaryTerrainLayers.Count )
			{
				primaryTerrainLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.PrimaryTerrain) );
			}
			currentLayer = primaryTerrainLayers[currentPrimaryLayer];
		}
		else if ( currentLayerType == SegmentRendererLayerType.SecondaryTerrain )
		{
			secondaryTerrainLayers[currentSecondaryLayer].Export();
			currentSecondaryLayer++;
			if ( currentSecondaryLayer >= secondaryTerrainLayers.Count )
			{
				secondaryTerrainLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.SecondaryTerrain) );
			}
			currentLayer = secondaryTerrainLayers[currentSecondaryLayer];
		}
		else if ( currentLayerType == SegmentRendererLayerType.Transparent )
		{
			transparentLayers[currentTransparentLayer].Export();
			currentTransparentLayer++;
			if ( currentTransparentLayer >= transparentLayers.Count )
			{
				transparentLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.Transparent) );
			}
			currentLayer = transparentLayers[currentTransparentLayer];
		}
		else if ( currentLayerType == SegmentRendererLayerType.Water )
		{
			waterLayers[currentWaterLayer].Export();
			currentWaterLayer++;
			if ( currentWaterLayer >= waterLayers.Count )
			{
				waterLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.Water) );
			}
			currentLayer = waterLayers[currentWaterLayer];
		}
		else if ( currentLayerType == SegmentRendererLayerType.Lava )
		{
			lavaLayers[currentLavaLayer].Export();
			currentLavaLayer++;
			if ( currentLavaLayer >= lavaLayers.Count )
			{
				lavaLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.Lava) );
			}
			currentLayer = lavaLayers[currentLavaLayer];
		}

		currentLayer.usageType = currentUsageType;
	}

	// Export all layers that contain data and begin filling a new layer for each filled one.
	public void BumpAllLayers()
	{
		// Primary needs no count guard since its list is never empty; every other type needs Count
		// > 0 because its list stays empty until a cube of that type is selected. currentLayer
		// moves only for the active type; the others just advance their index for later selection.
		if ( primaryTerrainLayers[currentPrimaryLayer].verts.Count > 0 )
		{
			primaryTerrainLayers[currentPrimaryLayer].Export();
			currentPrimaryLayer++;
			if ( currentPrimaryLayer >= primaryTerrainLayers.Count )
			{
				primaryTerrainLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.PrimaryTerrain) );
			}
			// The fresh layer takes the current usage type now, since SelectLayer only re-stamps
			// the active layer.
			primaryTerrainLayers[currentPrimaryLayer].usageType = currentUsageType;
			if ( currentLayerType == SegmentRendererLayerType.PrimaryTerrain )
			{
				currentLayer = primaryTerrainLayers[currentPrimaryLayer];
			}
		}
		if (	secondaryTerrainLayers.Count > 0 &&
					secondaryTerrainLayers[currentSecondaryLayer].verts.Count > 0 )
		{
			secondaryTerrainLayers[currentSecondaryLayer].Export();
			currentSecondaryLayer++;
			if ( currentSecondaryLayer >= secondaryTerrainLayers.Count )
			{
				secondaryTerrainLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.SecondaryTerrain) );
			}
			secondaryTerrainLayers[currentSecondaryLayer].usageType = currentUsageType;
			if ( currentLayerType == SegmentRendererLayerType.SecondaryTerrain )
			{
				currentLayer = secondaryTerrainLayers[currentSecondaryLayer];
			}
		}
		if (	transparentLayers.Count > 0 &&
					transparentLayers[currentTransparentLayer].verts.Count > 0 )
		{
			transparentLayers[currentTransparentLayer].Export();
			currentTransparentLayer++;
			if ( currentTransparentLayer >= transparentLayers.Count )
			{
				transparentLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.Transparent) );
			}
			transparentLayers[currentTransparentLayer].usageType = currentUsageType;
			if ( currentLayerType == SegmentRendererLayerType.Transparent )
			{
				currentLayer = transparentLayers[currentTransparentLayer];
			}
		}
		if (	waterLayers.Count > 0 &&
					waterLayers[currentWaterLayer].verts.Count > 0 )
		{
			waterLayers[currentWaterLayer].Export();
			currentWaterLayer++;
			if ( currentWaterLayer >= waterLayers.Count )
			{
				waterLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.Water) );
			}
			waterLayers[currentWaterLayer].usageType = currentUsageType;
			if ( currentLayerType == SegmentRendererLayerType.Water )
			{
				currentLayer = waterLayers[currentWaterLayer];
			}
		}
		if (	lavaLayers.Count > 0 &&
					lavaLayers[currentLavaLayer].verts.Count > 0 )
		{
			lavaLayers[currentLavaLayer].Export();
			currentLavaLayer++;
			if ( currentLavaLayer >= lavaLayers.Count )
			{
				lavaLayers.Add( new SegmentRendererLayer(SegmentRendererLayerType.Lava) );
			}
			lavaLayers[currentLavaLayer].usageType = currentUsageType;
			if ( currentLayerType == SegmentRendererLayerType.Lava )
			{
				currentLayer = lavaLayers[currentLavaLayer];
			}
		}
	}

	// exports all layers that contain usable data
	public void ExportCurrentLayers()
	{
		// Exports without advancing any index, so the same layers stay current.
		if ( primaryTerrainLayers[currentPrimaryLayer].verts.Count > 0 )
		{
			primaryTerrainLayers[currentPrimaryLayer].Export();
		}
		if (	secondaryTerrainLayers.Count > 0 &&
			secondaryTerrainLayers[currentSecondaryLayer].verts.Count > 0 )
		{
			secondaryTerrainLayers[currentSecondaryLayer].Export();
		}
		if (	transparentLayers.Count > 0 &&
			transparentLayers[currentTransparentLayer].verts.Count > 0 )
		{
			transparentLayers[currentTransparentLayer].Export();
		}
		if (	waterLayers.Count > 0 &&
			waterLayers[currentWaterLayer].verts.Count > 0 )
		{
			waterLayers[currentWaterLayer].Export();
		}
		if (	lavaLayers.Count > 0 &&
			lavaLayers[currentLavaLayer].verts.Count > 0 )
		{
			lavaLayers[currentLavaLayer].Export();
		}
	}
}

/// <summary>
/// Scene component that, once per frame, hands one pending layer group's exported data to its
/// segment's child meshes, and holds the materials and texture size used by the renderer and
/// embedder; instance points at the most recently awoken copy.
/// </summary>
public class SegmentMeshCreator : MonoBehaviour
{
	/// <summary>
	/// Ceiling on vertices in one layer; EmbedMesh starts a new layer instead of passing it.
	/// </summary>
	public const int VERTEX_LIMIT = 64997;

	public const int LOADTOP		= 61;
	public const int LOADBOTTOM		= 62;
	public const int LOADNORTH		= 59;
	public const int LOADSOUTH		= 55;
	public const int LOADEAST		= 47;
	public const int LOADWEST		= 31;
	
	public static SegmentMeshCreator instance;

	public WorldScript world;
	public float AO_FACTOR = 0.5f;
	public Material segmentMaterial;
	public Material lavaMaterial;
	[HideInInspector]
	public TerrainUVCoord segmentUVCoord;

	public SegmentMeshRenderer mMeshRenderer;

	[HideInInspector]
	public Material currentMaterial;
	/// <summary>
	/// Pixel size of the segment material's main texture, read in Start; the embedder divides
	/// sprite rectangles by these to get 0–1 UVs.
	/// </summary>
	public float currentMaterialWidth;
	public float currentMaterialHeight;

	private int mnUpdates = 0;
	private Stopwatch mUpdateWatch;
	/// <summary>
	/// Update time in milliseconds above which a warning is logged.
	/// </summary>
	private int mnAllowedMS = 60;
	/// <summary>
	/// Index where the next search for a pending group begins; advanced by one each call to
	/// CreatePendingMeshes.
	/// </summary>
	private int mnStartLayer = 0;

	/// <summary>
	/// Awake runs before any Start, so instance and mMeshRenderer exist by then; the renderer's
	/// Init waits until Start, after the texture size is known.
	/// </summary>
	void Awake()
	{
		instance = this;

		mMeshRenderer = new SegmentMeshRenderer(this);
	}
	
	/// <summary>
	/// Needs segmentMaterial with a main texture assigned; the size is stored before
	/// mMeshRenderer.Init runs.
	/// </summary>
	void Start()
	{
		currentMaterialWidth = segmentMaterial.mainTexture.width;
		currentMaterialHeight = segmentMaterial.mainTexture.height;

		mMeshRenderer.Init();
	}
	
	void Update()
	{
		// time debug
		if ( mUpdateWatch == null )
		{
			mUpdateWatch = new Stopwatch();
		}
		// Reset then Start so the watch measures only this call.
		mUpdateWatch.Reset();
		mUpdateWatch.Start();
		
		if ( world == null )
		{
			Debug.LogError("World is null in SegmentMeshCreator?");
			return;
		}

		// Without a frustum or local player no meshes are built this frame, and the timing check
		// is skipped.
		if ( world.mPlayerFrustrum == null || WorldScript.instance == null || WorldScript.instance.localPlayerInstance == null )
		{
			return;
		}

		CreatePendingMeshes();

		// stop watch
		mUpdateWatch.Stop();
		// Only the warning depends on the timing; no work is cut short when the limit is passed.
		if ( mUpdateWatch.ElapsedMilliseconds > mnAllowedMS )
		{
			Debug.LogWarning( CamDetail.mrTotalTimeElapsed.ToString("F2") + " - error " + name + " in " + gameObject.name + " just took " + mUpdateWatch.ElapsedMilliseconds + " to update!" );
		}
	}
	
	/// <summary>
	/// Static so it can be called without a reference; does nothing if no instance has awoken.
	/// </summary>
	public static void ShutDown()
	{
		if ( instance != null )
		{
			instance.mMeshRenderer.CleanUp();
		}
	}
	
	#region Multi-Frame Mesh Building

	/// <summary>
	/// Builds at most one group's meshes per call. The search runs from mnStartLayer to the end,
	/// then wraps to the start; example with 4 groups and mnStartLayer 2: indices 2, 3, then 0, 1.
	/// Because the start advances by one every call whether or not a group was found, pending
	/// groups are taken in rotation rather than always favouring low indices.
	/// </summary>
	private void CreatePendingMeshes()
	{
		SegmentLayerGroup nextLayerGroup = null;
		for ( int i = mnStartLayer; i < mMeshRenderer.layerGroups.Length; i++ )
		{
			if ( mMeshRenderer.layerGroups[i].mbReadyForMesh )
			{
				nextLayerGroup = mMeshRenderer.layerGroups[i];
				break;
			}
		}

		// if we didn't find a group, and actually started our loop in the middle, try from the start
		if ( nextLayerGroup == null && mnStartLayer > 0 )
		{
			for ( int i = 0; i < mnStartLayer; i++ )
			{
				if ( mMeshRenderer.layerGroups[i].mbReadyForMesh )
				{
					nextLayerGroup = mMeshRenderer.layerGroups[i];
					break;
				}
			}
		}

		if ( nextLayerGroup != null )
		{
			PopulateMesh( nextLayerGroup );
		}

		// increment starting point for next berak
		mnStartLayer++;
		// Wraps so the start stays a valid index.
		if ( mnStartLayer >= mMeshRenderer.layerGroups.Length )
		{
			mnStartLayer = 0;
		}
	}
	
	#region Convenience Functions

	/// <summary>
	/// Pass-throughs to the renderer, which fills the ref arrays.
	/// </summary>
	public void RenderCustomDesign( CustomObjectDesign design, ref Mesh[] meshes, ref Material[] materials )
	{
		mMeshRenderer.RenderCustomDesign( design, ref meshes, ref materials );
	}
	public void RenderWorkshopPreview( ushort[] cubeTypePreviewBuffer, byte[] cubeFlagsPreviewBuffer,
									ushort[] cubeValuePreviewBuffer, int dim, bool doUnified,
									ref Mesh[] meshes, ref Material[] materials )
	{
		mMeshRenderer.RenderWorkshopPreview( cubeTypePreviewBuffer, cubeFlagsPreviewBuffer, cubeValuePreviewBuffer, dim, doUnified, ref meshes, ref materials );
	}

	#endregion
	
	/// <summary>
	/// Clears the ready flag first so the group is not picked again next frame. It then either
	/// releases all child objects, when the first layer of every type is empty, or writes each
	/// non-empty layer to the segment. After either path the segment reference is dropped and the
	/// group is flagged ready for render.
	/// </summary>
	private void PopulateMesh( SegmentLayerGroup targetLayerGroup )
	{
		targetLayerGroup.mbReadyForMesh = false;

		// exit conditions
		if ( targetLayerGroup.primaryTerrainLayers[0].verts.Count == 0 &&
			 (targetLayerGroup.secondaryTerrainLayers.Count == 0 || targetLayerGroup.secondaryTerrainLayers[0].verts.Count == 0) &&
			 (targetLayerGroup.transparentLayers.Count == 0 || targetLayerGroup.transparentLayers[0].verts.Count == 0) &&
			 (targetLayerGroup.waterLayers.Count == 0 || targetLayerGroup.waterLayers[0].verts.Count == 0) &&
			 (targetLayerGroup.lavaLayers.Count == 0 || targetLayerGroup.lavaLayers[0].verts.Count == 0) )
		{
			// no verts - release all child objects
			targetLayerGroup.mSegment.ResetObjectUsage();
			targetLayerGroup.mSegment.DropUnusedObjects();
			// Marks the segment clean since no mesh will be built for it.
			targetLayerGroup.mSegment.mbGraphicsDirty = false;
			targetLayerGroup.mSegment = null;
			targetLayerGroup.mbReadyForRender = true;
			return;
		}

		// make child segment mesh data visible
		// child mesh objects should already be in place and properly rotated
		targetLayerGroup.mSegment.ResetObjectUsage();

		// The child index restarts at 0 for each layer type because GetChildObject looks objects
		// up by type and index; empty layers are skipped so indices stay contiguous. Example:
		// primary layers with 10, 0 and 5 verts go to primary children 0 and 1.
		int layerCount = 0;
		foreach ( SegmentRendererLayer layer in targetLayerGroup.primaryTerrainLayers )
		{
			if ( layer.verts.Count > 0 )
			{
				AddLayerToSegment( targetLayerGroup.mSegment, layer, layerCount );
				layerCount++;
			}
		}

		layerCount = 0;
		foreach ( SegmentRendererLayer layer in targetLayerGroup.secondaryTerrainLayers )
		{
			if ( layer.verts.Count > 0 )
			{
				AddLayerToSegment( targetLayerGroup.mSegment, layer, layerCount );
				layerCount++;
			}
		}

		layerCount = 0;
		foreach ( SegmentRendererLayer layer in targetLayerGroup.transparentLayers )
		{
			if ( layer.verts.Count > 0 )
			{
				AddLayerToSegment( targetLayerGroup.mSegment, layer, layerCount );
				layerCount++;
			}
		}

		layerCount = 0;
		foreach ( SegmentRendererLayer layer in targetLayerGroup.waterLayers )
		{
			if ( layer.verts.Count > 0 )
			{
				AddLayerToSegment( targetLayerGroup.mSegment, layer, layerCount );
				layerCount++;
			}
		}

		layerCount = 0;
		foreach ( SegmentRendererLayer layer in targetLayerGroup.lavaLayers )
		{
			if ( layer.verts.Count > 0 )
			{
				AddLayerToSegment( targetLayerGroup.mSegment, layer, layerCount );
				layerCount++;
			}
		}
		
		// disable remaining objects
		targetLayerGroup.mSegment.DropUnusedObjects();
		targetLayerGroup.mSegment = null;

		targetLayerGroup.mbReadyForRender = true;
	}
	
	/// <summary>
	/// Copies one layer's export arrays into the i-th child object of that layer type, marks it in
	/// use, then clears the layer. Clear runs before the arrays are assigned so the new vertex set
	/// is not checked against the old triangle list; triangles are set after vertices so their
	/// indices refer to the new vertices.
	/// </summary>
	private void AddLayerToSegment( Segment segment, SegmentRendererLayer layer, int i )
	{
		SegmentObjectScript objScript = segment.GetChildObject( layer.layerType, i );

		objScript.inUse = true;
		objScript.layerType = layer.layerType;
		objScript.mType = layer.usageType;

		// write into mesh
		objScript.meshFilter.mesh.Clear();
		objScript.meshFilter.mesh.vertices	= layer.vertsExport;
		objScript.meshFilter.mesh.normals	= layer.normalsExport;
		objScript.meshFilter.mesh.uv		= layer.uvsExport;
		objScript.meshFilter.mesh.uv2		= layer.uv2sExport;
		objScript.meshFilter.mesh.colors32	= layer.coloursExport;
		objScript.meshFilter.mesh.triangles = layer.indicesExport;
		objScript.meshFilter.mesh.Optimize();
		objScript.meshFilter.mesh.RecalculateBounds();

		// update debug stats
		objScript.mnVerts	= layer.verts.Count;
		objScript.mnTris	= layer.verts.Count;

		objScript.meshFilter.mesh.tangents = layer.tangentsExport;

		layer.Clear();

		// update material
		objScript.meshRenderer.material = GetMaterial( layer.layerType );
	}
	
	/// <summary>
	/// Same transfer into a standalone mesh, created if the ref is null; the caller keeps the
	/// result and the layer is cleared afterwards.
	/// </summary>
	public void AddLayerToMesh( ref Mesh mesh, SegmentRendererLayer layer )
	{
		if ( mesh == null )
		{
			mesh = new Mesh();
		}
		else
		{
			mesh.Clear();
		}

		mesh.vertices	= layer.vertsExport;
		mesh.normals	= layer.normalsExport;
		mesh.uv			= layer.uvsExport;
		mesh.uv2		= layer.uv2sExport;
		mesh.colors32	= layer.coloursExport;
		mesh.triangles	= layer.indicesExport;
		
		mesh.tangents = layer.tangentsExport;

		layer.Clear();
	}
	
	/// <summary>
	/// Computes per-vertex tangents from positions, UVs and normals and stores them on the mesh.
	/// Each triangle's edge vectors and UV deltas give a direction of increasing U (sDir) and of
	/// increasing V (tDir), summed into every corner vertex; each vertex's sum is then made
	/// perpendicular to its normal, and w records handedness.
	/// </summary>
	private static void TangentSolver(Mesh theMesh)
	{
		int vertexCount = theMesh.vertexCount;
		Vector3[] vertices = theMesh.vertices;
		Vector3[] normals = theMesh.normals;
		Vector2[] texcoords = theMesh.uv;
		int[] triangles = theMesh.triangles;
		int triangleCount = triangles.Length / 3;
		
		var tangents = new Vector4[vertexCount];
		var tan1 = new Vector3[vertexCount];
		var tan2 = new Vector3[vertexCount];
		
		int tri = 0;

		// for each triangle
		for ( int i = 0; i < triangleCount; i++ )
		{
			int i1 = triangles[tri];
			int i2 = triangles[tri + 1];
			int i3 = triangles[tri + 2];
			
			Vector3 v1 = vertices[i1];
			Vector3 v2 = vertices[i2];
			Vector3 v3 = vertices[i3];
			
			Vector2 w1 = texcoords[i1];
			Vector2 w2 = texcoords[i2];
			Vector2 w3 = texcoords[i3];
			
			float x1 = v2.x - v1.x;
			float x2 = v3.x - v1.x;
			float y1 = v2.y - v1.y;
			float y2 = v3.y - v1.y;
			float z1 = v2.z - v1.z;
			float z2 = v3.z - v1.z;
			
			float s1 = w2.x - w1.x;
			float s2 = w3.x - w1.x;
			float t1 = w2.y - w1.y;
			float t2 = w3.y - w1.y;
			
			// Inverse determinant of the 2×2 UV-delta matrix; example: with s1=1, t1=0, s2=0,
			// t2=1, r is 1 and sDir equals the first edge v2−v1.
			float r = 1.0f / (s1 * t2 - s2 * t1);
			
			Vector3 sDir = new Vector3((t2 * x1 - t1 * x2) * r, (t2 * y1 - t1 * y2) * r, (t2 * z1 - t1 * z2) * r);
			Vector3 tDir = new Vector3((s1 * x2 - s2 * x1) * r, (s1 * y2 - s2 * y1) * r, (s1 * z2 - s2 * z1) * r);
			
			tan1[i1] += sDir;
			tan1[i2] += sDir;
			tan1[i3] += sDir;
			
			tan2[i1] += tDir;
			tan2[i2] += tDir;
			tan2[i3] += tDir;
			
			tri += 3;
		}
		
		for (int i = 0; i < vertexCount; ++i)
		{
			Vector3 n = normals[i];
			Vector3 t = tan1[i];
			
			// Removes the normal component from t and normalizes both, leaving a unit tangent in
			// the surface plane.
			Vector3.OrthoNormalize(ref n, ref t);
			tangents[i].x = t.x;
			tangents[i].y = t.y;
			tangents[i].z = t.z;
			
			// −1 when the bitangent built from normal and tangent points against the accumulated V
			// direction, which marks mirrored UVs.
			tangents[i].w = (Vector3.Dot(Vector3.Cross(n, t), tan2[i]) < 0.0f) ? -1.0f : 1.0f;
		}
		
		theMesh.tangents = tangents;
	}
	
	/// <summary>
	/// Lava layers use their own material; every other type shares the segment material.
	/// </summary>
	public Material GetMaterial( SegmentRendererLayerType layerType )
	{
		if ( layerType == SegmentRendererLayerType.Lava )
		{
			return lavaMaterial;
		}
		return segmentMaterial;
	}
	#endregion
}

/// <summary>
/// Appends copies of prebuilt wire meshes into a layer group's current layer for a single cube,
/// rotating them per side and mapping their UVs into one sprite of the shared texture.
/// FetchMeshData must run before AddEmbeddedMesh, which otherwise finds the wire meshes null.
/// </summary>
public class SegmentMeshEmbedder
{
	/// <summary>
	/// Default uv2.x value for pieces that are not colourised.
	/// </summary>
	public const float PAINTABLE_WHITE = 0.9997559f;

	private SegmentEmbeddedMesh mWireCap;
	private SegmentEmbeddedMesh mWireLink;
	private SegmentEmbeddedMesh mWirePlug;
	private SegmentMeshRenderer mRenderer;

	private TerrainUVCoord segmentUVCoord;
	private float currentMaterialWidth;
	private float currentMaterialHeight;

	/// <summary>
	/// Per-vertex colour written for every embedded vertex.
	/// </summary>
	public static Color32 SUNLIT = new Color32( 15, 0, 0, 255 );

	/// <summary>
	/// Takes the UV table from the parent renderer once; a later reassignment of the parent's field
	/// is not seen here.
	/// </summary>
	public SegmentMeshEmbedder( SegmentMeshRenderer parent )
	{
		mRenderer = parent;
		segmentUVCoord = parent.segmentUVCoord;
	}

	/// <summary>
	/// Snapshots the three wire meshes from PrefabHolder and realigns them in place; calling again
	/// refetches fresh copies, so the realignment is never applied twice to one snapshot.
	/// </summary>
	public void FetchMeshData()
	{
		mWireLink = new SegmentEmbeddedMesh( PrefabHolder.instance.WireLink );
		mWireCap = new SegmentEmbeddedMesh( PrefabHolder.instance.WireCap );
		mWirePlug = new SegmentEmbeddedMesh( PrefabHolder.instance.WirePlug );

		DebugOffsetWingsBullshit();
	}

	/// <summary>
	/// Only CopperWire cubes produce geometry; for any other cube the layer is still selected but
	/// nothing is appended. A wire emits one piece per side: a link where that side's bit in
	/// meFlags is set, a cap otherwise, plus a plug over a link whose neighbour is a machine.
	/// Example: meFlags 5 sets bits 1 and 4, giving links on those two sides and caps on the other
	/// four.
	/// </summary>
	public void AddEmbeddedMesh( SegmentLayerGroup targetLayerGroup, int x, int y, int z, ushort cube, ref CubeData data, ushort[] cubeCache, CubeData[] cubeDataCache )
	{
		float colourVal = PAINTABLE_WHITE;
		if ( CubeHelper.IsColorised( cube ) )
		{
			// Colourised cubes carry their paint value in mValue; example: 2048 gives 0.5.
			colourVal = data.mValue / 4096f;
		}

		targetLayerGroup.SelectLayer( cube );
		// Refreshed each call from the creator so EmbedMesh divides by the current texture size.
		currentMaterialWidth = mRenderer.mParent.currentMaterialWidth;
		currentMaterialHeight = mRenderer.mParent.currentMaterialHeight;

		if ( cube == eCubeTypes.CopperWire )
		{
			Debug.Log( "Render wire with flags: " + data.meFlags );
			for ( int i = 0; i < 6; i ++ )
			{
				byte sideBit = (byte)(1<<i);

				SegmentEmbeddedMesh source = null;
				bool maybePlug = false;
				if ( (sideBit & data.meFlags) > 0 )
				{
					source = mWireLink;
					ushort neighbour = GetConnectedCube( sideBit, cubeCache );
					if ( CubeHelper.IsMachine( neighbour ) )
					{
						maybePlug = true;
					}
					Debug.Log( "rendering wire link for " + sideBit );
				}
				else
				{
					source = mWireCap;
				}

				// Every side reuses the same source mesh; only this rotation, chosen from the side
				// bit, places it.
				Quaternion rotation = SegmentCustomRenderer.GetRotationQuaternion( sideBit );
				int sideTex = TerrainData.GetTopTexture( 570, 0 );
				Rect uvRect = segmentUVCoord.GetSprite( sideTex );

				EmbedMesh( targetLayerGroup, x, y, z, source, ref rotation, ref uvRect, colourVal );

				if ( maybePlug )
				{
					// The plug always uses the default value, not the cube's paint.
					EmbedMesh( targetLayerGroup, x, y, z, mWirePlug, ref rotation, ref uvRect, PAINTABLE_WHITE );
				}
			}
		}
		
	}

	/// <summary>
	/// Appends one mesh to the current layer after rotating and offsetting each vertex into the
	/// cube at (x, y, z). A single mesh over VERTEX_LIMIT throws; one that would push the layer
	/// over the limit moves to the next layer first. Example: a layer at 64990 verts receiving 20
	/// bumps, and vertCount is reread so the appended indices are offset by the count of the layer
	/// they land in.
	/// </summary>
	private void EmbedMesh( SegmentLayerGroup targetGroup, int x, int y, int z, SegmentEmbeddedMesh mesh, ref Quaternion rotation, ref Rect uvRect, float paintCol )
	{
		// Sprite rectangle in pixels turned into 0–1 texture space; example: x 128 on a 1024-wide
		// texture gives 0.125.
		float uvLeft	= uvRect.x / currentMaterialWidth;
		float uvTop		= uvRect.y / currentMaterialHeight;
		float uvWidth	= uvRect.width / currentMaterialWidth;
		float uvHeight	= uvRect.height / currentMaterialHeight;

		int vertCount = targetGroup.currentLayer.verts.Count;
		int appendVertCount = mesh.verts.Length;
		if ( appendVertCount > SegmentMeshCreator.VERTEX_LIMIT )
		{
			throw new AssertException( "Embedded mesh exceeds unity vert limit. TODO: automatic overflow support" );
		}
		if ( (vertCount + appendVertCount) > SegmentMeshCreator.VERTEX_LIMIT )
		{
			targetGroup.BumpLayer();
			vertCount = targetGroup.currentLayer.verts.Count; // bump credit to new layer
		}

		// Positions, colours and uv2 are appended per source vertex, normals and UVs from their
		// own arrays, so the source arrays must have matching lengths for the layer's lists to
		// stay aligned.
		for ( int i = 0; i < mesh.verts.Length; i ++ )
		{
			Vector3 vertex = mesh.verts[i];
			vertex = rotation * vertex;
			vertex.x += x + SegmentCustomRenderer.mCubeCenter.x;
			vertex.y += y + SegmentCustomRenderer.mCubeCenter.y;
			vertex.z += z + SegmentCustomRenderer.mCubeCenter.z;
			targetGroup.currentLayer.verts.Add( vertex );
			targetGroup.currentLayer.colours.Add( SUNLIT );
			Vector2 paintColour = new Vector2( paintCol, 0.0f );
			targetGroup.currentLayer.uv2s.Add( paintColour );
		}
		for ( int i = 0; i < mesh.normals.Length; i ++ )
		{
			Vector3 normal = mesh.normals[i];
			normal = rotation * normal;
			targetGroup.currentLayer.normals.Add( normal );
		}
		for ( int i = 0; i < mesh.uvs.Length; i ++ )
		{
			Vector2 uv = mesh.uvs[i];
			// Source UVs in 0–1 are squeezed into the sprite; example: uvLeft 0.125, uvWidth
			// 0.0625 and uv.x 0.5 give 0.15625.
			uv.x = uvLeft + (uv.x * uvWidth);
			uv.y = uvTop + (uv.y * uvHeight);
			targetGroup.currentLayer.uvs.Add( uv );
		}
		for ( int i = 0; i < mesh.indices.Length; i ++ )
		{
			int index = mesh.indices[i] ;
			targetGroup.currentLayer.indices.Add( vertCount + index );
		}
	}

	/// <summary>
	/// Returns the cached cube on the side named by one set bit; any value that is not one of the
	/// six single bits throws.
	/// </summary>
	private ushort GetConnectedCube( byte sideBit, ushort[] cubeCache )
	{
		if ( sideBit == 1 ) // left
		{
			return cubeCache[22];
		}
		else if ( sideBit == 2 ) // right
		{
			return cubeCache[4];
		}
		else if ( sideBit == 4 ) // bottom
		{
			return cubeCache[10];
		}
		else if ( sideBit == 8 ) // top
		{
			return cubeCache[16];
		}
		else if ( sideBit == 16 ) // back
		{
			return cubeCache[14];
		}
		else if ( sideBit == 32 ) // front
		{
			return cubeCache[12];
		}
		else
		{
			throw new AssertException( "Mesh Embedder: Bad Flag for neighbour lookup" );
		}
	}
	
	/// <summary>
	/// Realigns the three wire snapshots. Each vertex and normal is turned 180 degrees about the Z
	/// axis, which negates x and y. Each mesh is then shifted along y by offsets taken from the
	/// first vertex of the cap and of the link, both read before any rotation. Example: capOffset
	/// 0.3 and wireOffset 0.1 move the cap up 0.3, the link up 0.4 and the plug down 0.5. The cap
	/// and link need at least one vertex each.
	/// </summary>
	private void DebugOffsetWingsBullshit()
	{
		float capOffset = -mWireCap.verts[0].x;
		float wireOffset = (mWireLink.verts[0].y);
		Debug.Log( string.Format( "cap offset: {0} wire offset: {1}", capOffset, wireOffset) );
		Quaternion rotation = Quaternion.AngleAxis( 180.0f, Vector3.forward );
		for ( int i = 0; i < mWireCap.verts.Length; i ++ )
		{
			Vector3 vertex = mWireCap.verts[i];
			vertex = rotation * vertex;
			mWireCap.normals[i] = rotation * mWireCap.normals[i];
			vertex.y += capOffset;
			mWireCap.verts[i] = vertex;
		}
		for ( int i = 0; i < mWireLink.verts.Length; i ++ )
		{
			Vector3 vertex = mWireLink.verts[i];
			vertex = rotation * vertex;
			mWireLink.normals[i] = rotation * mWireLink.normals[i];
			vertex.y += capOffset + wireOffset;
			mWireLink.verts[i] = vertex;
		}
		for ( int i = 0; i < mWirePlug.verts.Length; i ++ )
		{
			Vector3 vertex = mWirePlug.verts[i];
			vertex = rotation * vertex;
			mWirePlug.normals[i] = rotation * mWirePlug.normals[i];
			vertex.y -= capOffset + (wireOffset * 2.0f);
			mWirePlug.verts[i] = vertex;
		}
	}
}
