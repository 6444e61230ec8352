/*
 * Builds mesh data for custom block designs. A design is a dim×dim×dim grid of sub-cubes, and each
 * solid sub-cube adds quads for its enabled faces to the current layer of a SegmentLayerGroup.
 * Each quad is sized 1/dim, rotated about the unit cube's centre by the slot's rotation flags,
 * then moved to the world offset. A rotation byte holds face bits in its low six bits and a 0..3
 * orientation in the top two. Lookup tables turn that byte into a quaternion or into remaps of
 * grid coordinates and face flags, and RotateCW and the Flip methods rewrite the byte itself. The
 * static tables are filled by the instance constructor.
 */
using UnityEngine;

public class SegmentCustomRenderer {
	/// <summary>
	/// Components are on a 0..15 scale that TransformColorRange stretches to 0..255 before storing,
	/// so every vertex colour the face builders write comes out as (255, 0, 0, 255).
	/// </summary>
	public static Color32 WHITE = new Color32(15, 0, 0, 255);
	/// <summary>
	/// Owning renderer; its mParent supplies the material size used to normalise sprite rectangles.
	/// </summary>
	private SegmentMeshRenderer mRenderer;
	/// <summary>
	/// Atlas lookup taken from the parent at construction; GetSprite returns pixel rectangles that
	/// the face builders divide by the material size.
	/// </summary>
	private TerrainUVCoord segmentUVCoord;

	/// <summary>
	/// Set by each AddCustom call and read by AddFace, so calls on one instance must not
	/// interleave.
	/// </summary>
	private SegmentLayerGroup targetGroup;
	/// <summary>
	/// Refreshed for every solid sub-cube right after its layer is selected; sprite pixel
	/// rectangles are divided by them to get 0..1 UVs.
	/// </summary>
	private float currentMaterialWidth, currentMaterialHeight;

	/// <summary>
	/// Set once per AddCustom from the rotation flags and applied to every vertex and normal that
	/// AddFace emits.
	/// </summary>
	private Quaternion customRotation;
	/// <summary>
	/// When true, each sub-cube shows only its own 1/dim by 1/dim cell of the sprite instead of the
	/// whole sprite.
	/// </summary>
	private bool doUnifiedTexture;

	/// <summary>
	/// Fills the static delegate and quaternion tables as well as the instance fields, so every
	/// construction rebuilds those shared tables.
	/// </summary>
	public SegmentCustomRenderer(SegmentMeshRenderer parent) {
		mRenderer = parent;
		segmentUVCoord = parent.segmentUVCoord;
		InitTransforms();
		InitQuaternions();
	}

	/// <summary>
	/// Pivot for RotateVertex: design geometry lies in the unit cube 0..1, so rotating about (0.5,
	/// 0.5, 0.5) keeps it inside that cube.
	/// </summary>
	static SegmentCustomRenderer() {
		mCubeCenter = new Vector3(.5f, .5f, .5f);
	}

	public static SegmentCustomRenderState GetRenderState(ushort slot) {
		// Checks run in a fixed order: missing id, missing design, not yet initialised, then
		// dynamic before static. A design flagged both dynamic and static reports Dynamic, and one
		// flagged neither reports Skipped.
		int id = CustomObjectManager.instance.GetDesignIDFromCube(slot);
		
		if (id == -1)
			return SegmentCustomRenderState.NoDesign;

		CustomObjectDesign design = CustomObjectManager.instance.GetDesign(id);

		if (design == null) {
			Debug.Log("CustomRenderer - slot has design id, but design doesn't exist!");
			return SegmentCustomRenderState.NoDesign;
		}

		if (!design.mbInited) {
			return SegmentCustomRenderState.NotLoaded;
		}

		if (design.mbIsDynamic)
			return SegmentCustomRenderState.Dynamic;

		if (!design.mbIsStatic)
			return SegmentCustomRenderState.Skipped;

		return SegmentCustomRenderState.Static;
	}

	// This overload is for custom objects that are parts of regular Segments (aka 1x1x1)
	public void AddCustomSlot(SegmentLayerGroup targetGroup, float x, float y, float z, ushort slot, ref CubeData data, ushort[] cubeCache, CubeData[] cubeDataCache) {
		// Expects the slot to resolve to an existing design, as when GetRenderState reports Static
		// or Dynamic, because the design's fields are read directly. The cube's own meFlags become
		// the rotation flags for the whole design.
		int id = CustomObjectManager.instance.GetDesignIDFromCube(slot);
		CustomObjectDesign design = CustomObjectManager.instance.GetDesign(id);

		AddCustom(targetGroup,
					x, y, z,
					design.maCubes, design.maFlags, design.maValues,
					data.meFlags,
					design.mnDim,
					design.mbUnifiedTexture);
	}

	public void AddCustom(
		SegmentLayerGroup targetGroup,
		float x, float y, float z,  
		ushort[] cubeTypePreviewBuffer, 
		byte[] cubeFlagsPreviewBuffer, 
		ushort[] cubeValuePreviewBuffer,
		byte rotationFlags,
		int dim,
		bool doUnified)
	{
		this.targetGroup = targetGroup;
		doUnifiedTexture = doUnified;
		// Computed once per call, so every sub-cube of this design shares the same rotation.
		this.customRotation = GetRotationQuaternion(rotationFlags);
		Vector3 baseOffset = new Vector3(x, y, z);
		// Edge length of one sub-cube: with dim 4 it is 0.25, so dim sub-cubes span exactly one
		// unit, which the rotation about mCubeCenter depends on. dim must be positive.
		float deltaPos = 1f / dim;

		int dimSquared = dim * dim;
		int dimMinusOne = dim - 1;
		for (int yi = 0; yi < dim; yi++) {
			for (int zi = 0; zi < dim ; zi++) {
				for (int xi = 0; xi < dim ; xi++) {
					int tx = xi;
					int ty = yi;
					int tz = zi;
                    
					// Buffers are laid out y-major, then z, then x, and must hold dim³ entries.
					// For dim 4 and (x 1, y 2, z 3) the index is 2*16 + 3*4 + 1 = 45.
					int at = ty * dimSquared + tz * dim + tx;
					ushort cTypePreview = cubeTypePreviewBuffer[at];
					byte cFlagsPreview = cubeFlagsPreviewBuffer[at];
					ushort lValuePreview = cubeValuePreviewBuffer[at];

					// Non-solid sub-cubes produce no geometry.
					if(!CubeHelper.IsCubeSolid(cTypePreview)) {
						continue;
					}

					// The layer is chosen per cube type before any face is added, so each quad
					// lands in the layer for its type. The material size is read from the parent
					// only after this selection.
					targetGroup.SelectLayer(cTypePreview);

					currentMaterialWidth = mRenderer.mParent.currentMaterialWidth;
					currentMaterialHeight = mRenderer.mParent.currentMaterialHeight;
					byte relevantFlags = cFlagsPreview;

					Vector3 subBlockOffset = new Vector3(xi * deltaPos, yi * deltaPos, zi * deltaPos);

					// This is 4095/4096, used when the type is not colourised. A colourised type
					// maps its value onto 0..1 by dividing by 4096, so 2048 gives 0.5. The result
					// goes to uv2.x of every vertex of the sub-cube.
					float paintCol = 0.999755859375f;
					if(CubeHelper.IsColorised(cTypePreview)) {
						paintCol = lValuePreview / 4096f;
					}

					// ShouldRenderFacet decides, from the sub-cube's own unrotated flags and one
					// face mask, whether each quad is emitted. The masks used are 0x01 top, 0x02
					// bottom, 0x08 north, 0x04 south, 0x10 west and 0x20 east.
					if(CubeHelper.ShouldRenderFacet(relevantFlags, 0x01)) {
						AddTopFace(
							baseOffset, subBlockOffset, deltaPos,
							cTypePreview, lValuePreview,
							xi, zi,
							paintCol);

					}

					if(CubeHelper.ShouldRenderFacet(relevantFlags, 0x02)) {
						AddBottomFace(
							baseOffset, subBlockOffset, deltaPos,
							cTypePreview, lValuePreview,
							xi, zi,
							paintCol);
					}

					// Side faces pass dimMinusOne - yi as v, so the highest row of sub-blocks
					// takes the first sprite cell along v. With dim 4, yi 3 gives v 0 and yi 0
					// gives v 3.
					if(CubeHelper.ShouldRenderFacet(relevantFlags, 0x08)) {
						AddNorthFace(
							baseOffset, subBlockOffset, deltaPos,
							cTypePreview, lValuePreview,
							xi, dimMinusOne - yi,
							paintCol);
					}

					if(CubeHelper.ShouldRenderFacet(relevantFlags, 0x04)) {
						AddSouthFace(
							baseOffset, subBlockOffset, deltaPos,
							cTypePreview, lValuePreview,
							xi, dimMinusOne - yi,
							paintCol);
					}

					if(CubeHelper.ShouldRenderFacet(relevantFlags, 0x10)) {
						AddWestFace(	
							baseOffset, subBlockOffset, deltaPos,
							cTypePreview, lValuePreview,
							zi, dimMinusOne - yi,
							paintCol);
					}

					if(CubeHelper.ShouldRenderFacet(relevantFlags, 0x20)) {
						AddEastFace(	
							baseOffset, subBlockOffset, deltaPos,
							cTypePreview, lValuePreview,
							zi, dimMinusOne - yi,
							paintCol);
					}
				}
			}
		}
	}

	private void RotateFace(Quaternion rotation) {
		int indicesToAffect = targetGroup.currentLayer.verts.Count - 4;
		for (int i = indicesToAffect; i < indicesToAffect + 4; i++) {
			Vector3 pos = targetGroup.currentLayer.verts[i];
			Vector3 normal = targetGroup.currentLayer.normals[i];
			RotateVertex(ref pos, ref normal, rotation);
			targetGroup.currentLayer.verts[i] = pos;
			targetGroup.currentLayer.normals[i] = normal;
		}
	}

	/// <summary>
	/// Builds the upward quad of one sub-block at height deltaPos, using the sprite for the cube's
	/// top texture. With unified texturing, u and v pick the cell: a sprite 0.25 wide with dim 4
	/// and u 2 starts 0.125 further right and is 0.0625 wide. The corner order, together with
	/// AddFace's fixed index pattern, sets the triangle winding.
	/// </summary>
	private void AddTopFace(
		Vector3 offset, 
		Vector3 offsetSubBlock, float deltaPos,
		ushort cube, ushort lValue,
		int u, int v,
		float paintCol) 
	{
		Color32 topLeftColor, topRightColor, botLeftColor, botRightColor;
		topLeftColor = topRightColor = botLeftColor = botRightColor = WHITE;

		int topTexture = TerrainData.GetTopTexture(cube, lValue);
		Rect texSprite = segmentUVCoord.GetSprite(topTexture);
		
		float spriteX = texSprite.x / currentMaterialWidth;
		float spriteY = texSprite.y / currentMaterialHeight;
		float spriteWidth = texSprite.width / currentMaterialWidth;
		float spriteHeight = texSprite.height / currentMaterialHeight;

		if (doUnifiedTexture) {
			spriteX += (spriteWidth * u * deltaPos);
			spriteY += (spriteHeight * v * deltaPos);

			spriteWidth *= deltaPos;
			spriteHeight *= deltaPos;
		}

		float spriteRight = spriteX + spriteWidth;
		float spriteBot = spriteY + spriteHeight;

		AddFace(
			offset, offsetSubBlock,
			new Vector3(0, deltaPos, 0), new Vector2(spriteX, spriteY),
			new Vector3(deltaPos, deltaPos, 0), new Vector2(spriteRight, spriteY),
			new Vector3(0, deltaPos, deltaPos), new Vector2(spriteX, spriteBot),
			new Vector3(deltaPos, deltaPos, deltaPos), new Vector2(spriteRight, spriteBot),
			topLeftColor, topRightColor, botLeftColor, botRightColor,
			Vector3.up,
			paintCol);
	}

	/// <summary>
	/// Uses the same UV scheme as AddTopFace, at height 0 with the bottom texture. The second and
	/// third corners swap roles, which reverses the winding relative to the top quad.
	/// </summary>
	private void AddBottomFace(
		Vector3 offset, 
		Vector3 offsetSubBlock, float deltaPos,
		ushort cube, ushort lValue,
		int u, int v,
		float paintCol) 
	{
		Color32 topLeftColor, topRightColor, botLeftColor, botRightColor;
		topLeftColor = topRightColor = botLeftColor = botRightColor = WHITE;

		int botTexture = TerrainData.GetBottomTexture(cube, lValue);
		Rect texSprite = segmentUVCoord.GetSprite(botTexture);

		float spriteX = texSprite.x / currentMaterialWidth;
		float spriteY = texSprite.y / currentMaterialHeight;
		float spriteWidth = texSprite.width / currentMaterialWidth;
		float spriteHeight = texSprite.height / currentMaterialHeight;

		if (doUnifiedTexture) {
			spriteX += (spriteWidth * u * deltaPos);
			spriteY += (spriteHeight * v * deltaPos);

			spriteWidth *= deltaPos;
			spriteHeight *= deltaPos;
		}

		float spriteRight = spriteX + spriteWidth;
		float spriteBot = spriteY + spriteHeight;

		AddFace(
			offset, offsetSubBlock,
			new Vector3(0, 0, 0), new Vector2(spriteX, spriteY),
			new Vector3(0, 0, deltaPos), new Vector2(spriteX, spriteBot),
			new Vector3(deltaPos, 0, 0), new Vector2(spriteRight, spriteY),
			new Vector3(deltaPos, 0, deltaPos), new Vector2(spriteRight, spriteBot),
			topLeftColor, topRightColor, botLeftColor, botRightColor,
			Vector3.down,
			paintCol);
	}

	/// <summary>
	/// Side quad in the plane z = deltaPos using the side texture. The two upper corners take
	/// spriteY and the two lower corners take spriteBot.
	/// </summary>
	private void AddNorthFace(
		Vector3 offset,
		Vector3 offsetSubBlock, float deltaPos,
		ushort cube, ushort lValue,
		int u, int v,
		float paintCol) 
	{
		Color32 topLeftColor, topRightColor, botLeftColor, botRightColor;
		topLeftColor = topRightColor = botLeftColor = botRightColor = WHITE;
		int topTexture = TerrainData.GetSideTexture(cube, lValue);
		Rect texSprite = segmentUVCoord.GetSprite(topTexture);
		
		float spriteX = texSprite.x / currentMaterialWidth;
		float spriteY = texSprite.y / currentMaterialHeight;
		float spriteWidth = texSprite.width / currentMaterialWidth;
		float spriteHeight = texSprite.height / currentMaterialHeight;

		if (doUnifiedTexture) {
			spriteX += (spriteWidth * u * deltaPos);
			spriteY += (spriteHeight * v * deltaPos);

			spriteWidth *= deltaPos;
			spriteHeight *= deltaPos;
		}

		float spriteRight = spriteX + spriteWidth;
		float spriteBot = spriteY + spriteHeight;

		AddFace(
			offset, offsetSubBlock,
			new Vector3(0, deltaPos, deltaPos), new Vector2(spriteX, spriteY),
			new Vector3(deltaPos, deltaPos, deltaPos), new Vector2(spriteRight, spriteY),
			new Vector3(0, 0, deltaPos), new Vector2(spriteX, spriteBot),
			new Vector3(deltaPos, 0, deltaPos), new Vector2(spriteRight, spriteBot),
			topLeftColor, topRightColor, botLeftColor, botRightColor,
			Vector3.forward,
			paintCol);
	}

	/// <summary>
	/// Side quad in the plane z = 0 using the side texture, with corners ordered so its winding is
	/// opposite to the north quad.
	/// </summary>
	private void AddSouthFace(
		Vector3 offset,
		Vector3 offsetSubBlock, float deltaPos,
		ushort cube, ushort lValue,
		int u, int v,
		float paintCol) 
	{
		Color32 topLeftColor, topRightColor, botLeftColor, botRightColor;
		topLeftColor = topRightColor = botLeftColor = botRightColor = WHITE;
		int topTexture = TerrainData.GetSideTexture(cube, lValue);
		Rect texSprite = segmentUVCoord.GetSprite(topTexture);

		float spriteX = texSprite.x / currentMaterialWidth;
		float spriteY = texSprite.y / currentMaterialHeight;
		float spriteWidth = texSprite.width / currentMaterialWidth;
		float spriteHeight = texSprite.height / currentMaterialHeight;

		if (doUnifiedTexture) {
			spriteX += (spriteWidth * u * deltaPos);
			spriteY += (spriteHeight * v * deltaPos);

			spriteWidth *= deltaPos;
			spriteHeight *= deltaPos;
		}

		float spriteRight = spriteX + spriteWidth;
		float spriteBot = spriteY + spriteHeight;
		
		AddFace(
			offset, offsetSubBlock,
			new Vector3(0, deltaPos, 0), new Vector2(spriteX, spriteY),
			new Vector3(0, 0, 0), new Vector2(spriteX, spriteBot),
			new Vector3(deltaPos, deltaPos, 0), new Vector2(spriteRight, spriteY),
			new Vector3(deltaPos, 0, 0), new Vector2(spriteRight, spriteBot),
			topLeftColor, topRightColor, botLeftColor, botRightColor,
			Vector3.back,
			paintCol);
	}

	/// <summary>
	/// Side quad in the plane x = deltaPos with a +x normal; u runs along z, and v runs from the
	/// top row down.
	/// </summary>
	private void AddWestFace(
		Vector3 offset,
		Vector3 offsetSubBlock, float deltaPos,
		ushort cube, ushort lValue,
		int u, int v,
		float paintCol) 
	{
		Color32 topLeftColor, topRightColor, botLeftColor, botRightColor;
		topLeftColor = topRightColor = botLeftColor = botRightColor = WHITE;
		int topTexture = TerrainData.GetSideTexture(cube, lValue);
		Rect texSprite = segmentUVCoord.GetSprite(topTexture);

		float spriteX = texSprite.x / currentMaterialWidth;
		float spriteY = texSprite.y / currentMaterialHeight;
		float spriteWidth = texSprite.width / currentMaterialWidth;
		float spriteHeight = texSprite.height / currentMaterialHeight;

		if (doUnifiedTexture) {
			spriteX += (spriteWidth * u * deltaPos);
			spriteY += (spriteHeight * v * deltaPos);

			spriteWidth *= deltaPos;
			spriteHeight *= deltaPos;
		}

		float spriteRight = spriteX + spriteWidth;
		float spriteBot = spriteY + spriteHeight;

		AddFace(
			offset, offsetSubBlock,
			new Vector3(deltaPos, deltaPos, 0), new Vector2(spriteX, spriteY),
			new Vector3(deltaPos, 0, 0), new Vector2(spriteX, spriteBot),
			new Vector3(deltaPos, deltaPos, deltaPos), new Vector2(spriteRight, spriteY),
			new Vector3(deltaPos, 0, deltaPos), new Vector2(spriteRight, spriteBot),
			topLeftColor, topRightColor, botLeftColor, botRightColor,
			Vector3.right,
			paintCol);
	}

	/// <summary>
	/// Side quad in the plane x = 0 with a -x normal, wound opposite to the west quad.
	/// </summary>
	private void AddEastFace(
		Vector3 offset,
		Vector3 offsetSubBlock, float deltaPos,
		ushort cube, ushort lValue,
		int u, int v,
		float paintCol) 
	{
		Color32 topLeftColor, topRightColor, botLeftColor, botRightColor;
		topLeftColor = topRightColor = botLeftColor = botRightColor = WHITE;
		int topTexture = TerrainData.GetSideTexture(cube, lValue);
		Rect texSprite = segmentUVCoord.GetSprite(topTexture);

		float spriteX = texSprite.x / currentMaterialWidth;
		float spriteY = texSprite.y / currentMaterialHeight;
		float spriteWidth = texSprite.width / currentMaterialWidth;
		float spriteHeight = texSprite.height / currentMaterialHeight;

		if (doUnifiedTexture) {
			spriteX += (spriteWidth * u * deltaPos);
			spriteY += (spriteHeight * v * deltaPos);

			spriteWidth *= deltaPos;
			spriteHeight *= deltaPos;
		}

		float spriteRight = spriteX + spriteWidth;
		float spriteBot = spriteY + spriteHeight;
		
		AddFace(
			offset, offsetSubBlock,
			new Vector3(0, deltaPos, 0), new Vector2(spriteX, spriteY),
			new Vector3(0, deltaPos, deltaPos), new Vector2(spriteRight, spriteY),
			new Vector3(0, 0, 0), new Vector2(spriteX, spriteBot),
			new Vector3(0, 0, deltaPos), new Vector2(spriteRight, spriteBot),
			topLeftColor, topRightColor, botLeftColor, botRightColor,
			Vector3.left,
			paintCol);
	}

    public static Vector3 mCubeCenter;

	/// <summary>
	/// Emits one quad into the current layer: four vertices, UVs, colours, normals and uv2s, plus
	/// six indices. Positions are moved by the sub-block offset, rotated about mCubeCenter, then
	/// moved by the world offset. Adding the world offset before rotating would pivot around the
	/// wrong point.
	/// </summary>
	public void AddFace(Vector3 offset, Vector3 offsetSubBlock, 
		Vector3 topLeftPos, Vector2 topLeftTex, 
		Vector3 topRightPos, Vector2 topRightTex, 
		Vector3 botLeftPos, Vector2 botLeftTex, 
		Vector3 botRightPos, Vector2 botRightTex, 
		Color32 topLeftColor, Color32 topRightColor, Color32 botLeftColor, Color32 botRightColor, 
		Vector3 normal, 
		float paintCol) 
	{
		// Once the layer holds 64997 or more vertices, a new layer is started and the base index
		// is reread, so the new indices count from that layer's start.
		int indexCount = targetGroup.currentLayer.verts.Count;
		if (indexCount >= 64997) {
			targetGroup.BumpLayer();
			indexCount = targetGroup.currentLayer.verts.Count;
		}


		topLeftPos += offsetSubBlock;
		topRightPos += offsetSubBlock;
		botLeftPos += offsetSubBlock;
		botRightPos += offsetSubBlock;

        // torque the cube face (which is also the cube) and normals
        RotateVertex(ref topLeftPos, customRotation);
        RotateVertex(ref topRightPos, customRotation);
        RotateVertex(ref botLeftPos, customRotation);
        RotateVertex(ref botRightPos, customRotation);
        // Normals are directions, so they get only the rotation and not the centre shift.
        normal = (customRotation) * normal;

		topLeftPos += offset;
		topRightPos += offset;
		botLeftPos += offset;
		botRightPos += offset;

		targetGroup.currentLayer.verts.Add(topLeftPos);
		targetGroup.currentLayer.verts.Add(topRightPos);
		targetGroup.currentLayer.verts.Add(botLeftPos);
		targetGroup.currentLayer.verts.Add(botRightPos);
		targetGroup.currentLayer.uvs.Add(topLeftTex);
		targetGroup.currentLayer.uvs.Add(topRightTex);
		targetGroup.currentLayer.uvs.Add(botLeftTex);
		targetGroup.currentLayer.uvs.Add(botRightTex);;

		// Colours arrive on a 0..15 scale and are widened here: 15 becomes 255 and 8 becomes 136.
		TransformColorRange(ref topLeftColor);
		TransformColorRange(ref topRightColor);
		TransformColorRange(ref botLeftColor);
		TransformColorRange(ref botRightColor);
		targetGroup.currentLayer.colours.Add(topLeftColor);
		targetGroup.currentLayer.colours.Add(topRightColor);
		targetGroup.currentLayer.colours.Add(botLeftColor);
		targetGroup.currentLayer.colours.Add(botRightColor);

		targetGroup.currentLayer.normals.Add(normal);
		targetGroup.currentLayer.normals.Add(normal);
		targetGroup.currentLayer.normals.Add(normal);
		targetGroup.currentLayer.normals.Add(normal);

		// Two triangles share the diagonal from corner 0 to corner 3: (0, 2, 3) is top-left,
		// bottom-left, bottom-right, and (3, 1, 0) is bottom-right, top-right, top-left.
		targetGroup.currentLayer.indices.Add(indexCount);
		targetGroup.currentLayer.indices.Add(indexCount + 2);
		targetGroup.currentLayer.indices.Add(indexCount + 3);
		targetGroup.currentLayer.indices.Add(indexCount + 3);
		targetGroup.currentLayer.indices.Add(indexCount + 1);
		targetGroup.currentLayer.indices.Add(indexCount);

		// Only x carries data, and the same value goes to all four vertices, so it is constant
		// across the quad.
		Vector2 paintIndexer = new Vector2(paintCol, 0);
		targetGroup.currentLayer.uv2s.Add(paintIndexer);
		targetGroup.currentLayer.uv2s.Add(paintIndexer);
		targetGroup.currentLayer.uv2s.Add(paintIndexer);
		targetGroup.currentLayer.uv2s.Add(paintIndexer);
	}

	private float packFloat(int r, int g, int b) {
		return ((r <<  8) + (g << 4) + (b)) / 4096f;
	}

	/// <summary>
	/// Integer arithmetic multiplies before dividing, so 15 maps exactly to 255. Inputs must stay
	/// within 0..15: 16 would give 272, which the byte cast wraps to 16. Alpha is left as is.
	/// </summary>
	private void TransformColorRange(ref Color32 col) {
		col.r = (byte)(col.r * 255 / 15);
		col.g = (byte)(col.g * 255 / 15);
		col.b = (byte)(col.b * 255 / 15);
	}

	private delegate void TransformPositionDelegate(ref int x, ref int y, ref int z, int dim);
	private delegate void TransformFlagsFaceDelegate(ref byte flags, int orientation);
	private delegate void TransformFlagsOrientationDelegate(ref byte flags);
	private delegate void TransformOrientationFix(ref int orientation);

	/// <summary>
	/// Rotates a point about mCubeCenter by shifting it to the origin, rotating, and shifting it
	/// back; the normal is rotated about the origin.
	/// </summary>
	public static void RotateVertex(ref Vector3 position, ref Vector3 normal, Quaternion q) {
		// translate to quaternion origin
		position = position - mCubeCenter;
		// rotate around the origin
		position = q * position;
		// retranslate
		position = position + mCubeCenter;
		// rotate the cube face's normal as well
		normal = q * normal;
	}


	/// <summary>
	/// Position-only form used by AddFace, where the normal is rotated separately.
	/// </summary>
	public static void RotateVertex(ref Vector3 position, Quaternion q) {
		// translate to quaternion origin
		position = position - mCubeCenter;
		// rotate around the origin
		position = q * position;
		// retranslate
		position = position + mCubeCenter;
	}

	/// <summary>
	/// Fixed rotations built by InitQuaternions: six for the face bits and four turns about
	/// Vector3.up for the orientation.
	/// </summary>
	public static Quaternion mqTop, mqBot, mqNorth, mqSouth, mqEast, mqWest, mqForward, mqLeft, mqBackward, mqRight;
	/// <summary>
	/// Indexed directly by a single face bit value (1, 2, 4, 8, 16 or 32); the other slots keep the
	/// default Quaternion value.
	/// </summary>
	private static Quaternion[] mFaceRotation;
	/// <summary>
	/// Indexed by the two-bit orientation, 0..3.
	/// </summary>
	private static Quaternion[] mOrientationRotation;

	/// <summary>
	/// An instance method that assigns static fields, so each constructor call recomputes them with
	/// the same values.
	/// </summary>
	private void InitQuaternions() {
		mqTop = Quaternion.identity;
		mqBot = Quaternion.AngleAxis(180, Vector3.forward);
		mqNorth = Quaternion.AngleAxis(90, Vector3.right);
		mqSouth = Quaternion.AngleAxis(270, Vector3.right);
		mqEast = Quaternion.AngleAxis(270, Vector3.forward);
		mqWest = Quaternion.AngleAxis(90, Vector3.forward);
		mqForward = Quaternion.identity;
		mqLeft = Quaternion.AngleAxis(270, Vector3.up);
		mqBackward = Quaternion.AngleAxis(180, Vector3.up);
		mqRight = Quaternion.AngleAxis(90, Vector3.up);

		// Length 33 lets the largest face bit, 32, be used as an index without remapping.
		mFaceRotation = new Quaternion[33];
		mFaceRotation[1] = mqTop;
		mFaceRotation[2] = mqBot;
		mFaceRotation[4] = mqNorth;
		mFaceRotation[8] = mqSouth;
		mFaceRotation[16] = mqEast;
		mFaceRotation[32] = mqWest;

		mOrientationRotation = new Quaternion[4];
		mOrientationRotation[0] = mqForward;
		mOrientationRotation[1] = mqLeft;
		mOrientationRotation[2] = mqBackward;
		mOrientationRotation[3] = mqRight;
	}


	/// <summary>
	/// Masks off the orientation bits; values of 33 or more read slot 0 instead of indexing past
	/// the array.
	/// </summary>
	private static Quaternion GetFaceQuaternion(byte flags) {
		int faceFlags =	flags & 0x3F;

		if (faceFlags >= mFaceRotation.Length)
			return mFaceRotation[0];

		return mFaceRotation[faceFlags];
	}

	private static Quaternion GetOrientationQuaternion(byte flags) {
		// The top two bits select the orientation: 0xC0 gives 3 and 0x40 gives 1.
		int ori = (flags & 0xC0) >> 6;
		return mOrientationRotation[ori];
	}

	public static Quaternion GetRotationQuaternion(byte flags) {
		// Unity applies the right operand first, so the orientation turn about up happens before
		// the face rotation. For example, flags 0x84 is orientation 2 with face 4, giving mqNorth
		// * mqBackward.
		return GetFaceQuaternion(flags) * GetOrientationQuaternion(flags);
	}

	/// <summary>
	/// Indexed by single face bits or by orientation 0..3. Slots not set in InitTransforms stay
	/// null, so the face bits passed to TransformPosition or TransformFlags must be exactly one of
	/// 1, 2, 4, 8, 16 or 32.
	/// </summary>
	private static TransformPositionDelegate[] TransformPositionFace;
	private static TransformPositionDelegate[] TransformPositionOrientation;
	private static TransformFlagsFaceDelegate[] TransformFlagsFace;
	private static TransformFlagsOrientationDelegate[] TransformFlagsOrientation;
	private static TransformOrientationFix[] TransformOrientation;
	private static TransformOrientationFix[] TransformOrientationReverse;

	//This builds basic delegates functions to transform positional and flags rotation information according to the
	//rotation flags
	private void InitTransforms() {
		//Functions for rotating the orientation
		TransformPositionOrientation = new TransformPositionDelegate[4];
		// Filled by an instance method, so TransformPosition and TransformFlags need an instance
		// to have been constructed first. Index 1 uses the right-to-front remap and index 3 the
		// left-to-front remap.
		TransformPositionOrientation[0] = TPfromFrontToFront;
		TransformPositionOrientation[1] = TPfromRightToFront;
		TransformPositionOrientation[2] = TPfromBackToFront;
		TransformPositionOrientation[3] = TPfromLeftToFront;
		
		//Functions for rotating the face
		TransformPositionFace = new TransformPositionDelegate[33];
		TransformPositionFace[1] = TPfromTopToTop;
		TransformPositionFace[2] = TPfromBotToTop;
		TransformPositionFace[4] = TPfromNorthToTop;
		TransformPositionFace[8] = TPfromSouthToTop;
		TransformPositionFace[16] = TPfromEastToTop;
		TransformPositionFace[32] = TPfromWestToTop;

		//Functions for rotating structural flags based on orientation
		TransformFlagsOrientation = new TransformFlagsOrientationDelegate[4];
		TransformFlagsOrientation[0] = TFfromFrontToFront;
		TransformFlagsOrientation[1] = TFfromFrontToLeft;
		TransformFlagsOrientation[2] = TFfromFrontToBack;
		TransformFlagsOrientation[3] = TFfromFrontToRight;
		
		//Functions for rotating structural flags based on face
		TransformFlagsFace = new TransformFlagsFaceDelegate[33];
		TransformFlagsFace[1] = TFfromTopToTop;
		TransformFlagsFace[2] = TFfromTopToBot;
		TransformFlagsFace[4] = TFfromTopToNorth;
		TransformFlagsFace[8] = TFfromTopToSouth;
		TransformFlagsFace[16] = TFfromTopToEast;
		TransformFlagsFace[32] = TFfromTopToWest;

		//Only used when inset or on a border
		TransformOrientation = new TransformOrientationFix[33];
		// Adjusts the orientation index before positions are remapped: north adds 2, east adds 1,
		// west adds 3, and the other faces leave it unchanged.
		TransformOrientation[1] = TransformOrientationTop;
		TransformOrientation[2] = TransformOrientationBot;
		TransformOrientation[4] = TransformOrientationNorth;
		TransformOrientation[8] = TransformOrientationSouth;
		TransformOrientation[16] = TransformOrientationEast;
		TransformOrientation[32] = TransformOrientationWest;

		//Only used when inset or on a border
		TransformOrientationReverse = new TransformOrientationFix[33];
		TransformOrientationReverse[1] = TransformOrientationTop;
		TransformOrientationReverse[2] = TransformOrientationBot;
		TransformOrientationReverse[4] = TransformOrientationSouth;
		TransformOrientationReverse[8] = TransformOrientationNorth;
		TransformOrientationReverse[16] = TransformOrientationWest;
		TransformOrientationReverse[32] = TransformOrientationEast;

	}

	/// <summary>
	/// Remaps a grid coordinate in three steps: correct the orientation for the face, apply the
	/// face remap, then apply the orientation remap. With flags 0x50 (orientation 1, face 16), the
	/// orientation becomes 2, then TPfromEastToTop runs, then TPfromBackToFront. Coordinates must
	/// lie in 0..dim-1, and each step keeps them there.
	/// </summary>
	public static void TransformPosition(ref int x, ref int y, ref int z, byte flags, int dim) {
		int ori = (flags & 0xC0) >> 6;
		int face = flags & 0x3F;
		TransformOrientation[face](ref ori);
		TransformPositionFace[face](ref x, ref y, ref z, dim);
		TransformPositionOrientation[ori](ref x, ref y, ref z, dim);
	}

	/// <summary>
	/// Applies the orientation remap first, then the face remap. Unlike TransformPosition, the
	/// orientation is not corrected for the face. Bits 6 and 7 of cubeFlags are cleared by any step
	/// other than the two identity handlers.
	/// </summary>
	public static void TransformFlags(ref byte cubeFlags, byte rotationFlags) {
		int ori = (rotationFlags & 0xC0) >> 6;
		int face = rotationFlags & 0x3F;
		TransformFlagsOrientation[ori](ref cubeFlags);
		TransformFlagsFace[face](ref cubeFlags, ori);
	}

	//Fuctions to rotate and flip whole cubes, used by rotation tool
	public static byte RotateCW(byte flags) {
		// Rewrites a rotation byte for one quarter turn. The top and bottom bits are kept and
		// shift the orientation by 3 or by 1. A side bit moves 0x04 to 0x10, 0x10 to 0x08, 0x08 to
		// 0x20 and 0x20 to 0x04. Every test reads the input, so a bit moved by one branch is not
		// moved again. The step (ori + 2*(ori & 1)) % 4 swaps 1 and 3 and leaves 0 and 2. For
		// example, 0x04 with orientation 0 gives 0x50.
		byte oriOut = (byte)((flags & 0xc0) >> 6);
		byte flagsOut = (byte)((flags & 0x01) + (flags & 0x02));

		if ((flags & 0x01) > 0) {
			oriOut = (byte)((oriOut + 3) % 4);
		}

		if((flags & 0x02) > 0) {
			oriOut = (byte)((oriOut + 1) % 4);
		}

		if ((flags & 0x04) > 0) {
			flagsOut += 0x10;
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
			oriOut = (byte)((oriOut + 1) % 4);
		}

		if ((flags & 0x10) > 0) {
			flagsOut += 0x08;
			oriOut = (byte)((oriOut + 1) % 4);
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
		}

		if ((flags & 0x08) > 0) {
			flagsOut += 0x20;
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
			oriOut = (byte)((oriOut + 1) % 4);
		}

		if ((flags & 0x20) > 0) {
			flagsOut += 0x04;
			oriOut = (byte)((oriOut + 1) % 4);
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
		}

		flagsOut += (byte)(oriOut << 6);

		return flagsOut;
	}

	/// <summary>
	/// Mirrors across x: 0x10 and 0x20 swap and add 2 to the orientation. For each of the other
	/// four face bits that is set, orientations 1 and 3 swap. For example, 0x50 (face 0x10,
	/// orientation 1) becomes face 0x20 with orientation 3, which is 0xE0.
	/// </summary>
	public static byte FlipX(byte flags) {
		byte oriOut = (byte)((flags & 0xc0) >> 6);
		byte flagsOut = (byte)((flags & 0x01) + (flags & 0x02) + (flags & 0x04) + (flags & 0x08));

		if ((flags & 0x10) > 0) {
			flagsOut += 0x20;
			oriOut = (byte)((oriOut + 2) % 4);
		}

		if ((flags & 0x20) > 0) {
			flagsOut += 0x10;
			oriOut = (byte)((oriOut + 2) % 4);
		}

		if ((flags & 0x01) > 0) {
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
		}

		if ((flags & 0x02) > 0) {
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
		}

		if ((flags & 0x04) > 0) {
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
		}

		if ((flags & 0x08) > 0) {
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
		}

		flagsOut += (byte)(oriOut << 6);

		return flagsOut;
	}

	/// <summary>
	/// Mirrors across z: 0x04 and 0x08 swap with orientation +2. For the other face bits, 2*(1 -
	/// (ori &amp; 1)) adds 2 only to even orientations, swapping 0 and 2 and leaving 1 and 3.
	/// </summary>
	public static byte FlipZ(byte flags) {
		byte oriOut = (byte)((flags & 0xc0) >> 6);
		byte flagsOut = (byte)((flags & 0x01) + (flags & 0x02) + (flags & 0x10) + (flags & 0x20));

		if ((flags & 0x04) > 0) {
			flagsOut += 0x08;
			oriOut = (byte)((oriOut + 2) % 4);
		}

		if ((flags & 0x08) > 0) {
			flagsOut += 0x04;
			oriOut = (byte)((oriOut + 2) % 4);
		}

		if ((flags & 0x01) > 0) {
			oriOut = (byte)((oriOut + 2 * (1 - (oriOut & 0x01))) % 4);
		}

		if ((flags & 0x02) > 0) {
			oriOut = (byte)((oriOut + 2 * (1 - (oriOut & 0x01))) % 4);
		}

		if ((flags & 0x10) > 0) {
			oriOut = (byte)((oriOut + 2 * (1 - (oriOut & 0x01))) % 4);
		}

		if ((flags & 0x20) > 0) {
			oriOut = (byte)((oriOut + 2 * (1 - (oriOut & 0x01))) % 4);
		}

		flagsOut += (byte)(oriOut << 6);

		return flagsOut;
	}

	/// <summary>
	/// Mirrors across y: 0x01 and 0x02 swap with orientation +2. The bits 0x04 and 0x08 swap even
	/// orientations (0 and 2), and 0x10 and 0x20 swap odd ones (1 and 3).
	/// </summary>
	public static byte FlipY(byte flags) {
		byte oriOut = (byte)((flags & 0xc0) >> 6);
		byte flagsOut = (byte)((flags & 0x04) + (flags & 0x08) + (flags & 0x10) + (flags & 0x20));

		if ((flags & 0x01) > 0) {
			flagsOut += 0x02;
			oriOut = (byte)((oriOut + 2) % 4);
		}

		if ((flags & 0x02) > 0) {
			flagsOut += 0x01;
			oriOut = (byte)((oriOut + 2) % 4);
		}

		if ((flags & 0x04) > 0) {
			oriOut = (byte)((oriOut + 2 * (1 - (oriOut & 0x01))) % 4);
		}

		if ((flags & 0x08) > 0) {
			oriOut = (byte)((oriOut + 2 * (1 - (oriOut & 0x01))) % 4);
		}

		if ((flags & 0x10) > 0) {
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
		}

		if ((flags & 0x20) > 0) {
			oriOut = (byte)((oriOut + 2 * (oriOut & 0x01)) % 4);
		}

		flagsOut += (byte)(oriOut << 6);

		return flagsOut;
	}

	private static void TPfromFrontToFront(ref int x, ref int y, ref int z, int dim) {

	}

	/// <summary>
	/// Half turn about y: with dim 4, (1, y, 0) becomes (2, y, 3).
	/// </summary>
	private static void TPfromBackToFront(ref int x, ref int y, ref int z, int dim) {
		x = dim - 1 - x;
		z = dim - 1 - z;
	}

	/// <summary>
	/// Quarter turn where new x = dim-1-z and new z = old x; with dim 4, (0, y, 1) becomes (2, y,
	/// 0).
	/// </summary>
	private static void TPfromLeftToFront(ref int x, ref int y, ref int z, int dim) {
		int temp = x;
		x = dim - 1 - z;
		z = temp;
	}

	/// <summary>
	/// Opposite quarter turn to TPfromLeftToFront: with dim 4, (0, y, 1) becomes (1, y, 3), and
	/// applying both returns the input.
	/// </summary>
	private static void TPfromRightToFront(ref int x, ref int y, ref int z, int dim) {
		int temp = x;
		x = z;
		z = dim - temp - 1;
	}
		
	private static void TPfromTopToTop(ref int x, ref int y, ref int z, int dim) {
		
	}

	/// <summary>
	/// Both x and y mirror, so with dim 4, (0, 0, z) becomes (3, 3, z).
	/// </summary>
	private static void TPfromBotToTop(ref int x, ref int y, ref int z, int dim) {
		x = dim - 1 - x;
		y = dim - 1 - y;
	}

	/// <summary>
	/// New z = old y and new y = dim-1-old z; with dim 4, (x, 1, 0) becomes (x, 3, 1).
	/// </summary>
	private static void TPfromSouthToTop(ref int x, ref int y, ref int z, int dim) {
		int temp = z;
		z = y;
		y = dim - 1 - temp;
	}

	/// <summary>
	/// Inverse of TPfromSouthToTop: with dim 4, (x, 3, 1) becomes (x, 1, 0).
	/// </summary>
	private static void TPfromNorthToTop(ref int x, ref int y, ref int z, int dim) {
		int temp = z;
		z = dim - 1 - y;
		y = temp;
	}

	/// <summary>
	/// Unlike its neighbours this is an instance method, so its delegate is bound to the instance
	/// that ran InitTransforms. With dim 4, (1, 0, z) becomes (0, 2, z).
	/// </summary>
	private void TPfromWestToTop(ref int x, ref int y, ref int z, int dim) {
		int temp = x;
		x = y;
		y = dim - 1 - temp;
	}	

	/// <summary>
	/// Inverse of TPfromWestToTop: with dim 4, (0, 2, z) becomes (1, 0, z).
	/// </summary>
	private static void TPfromEastToTop(ref int x, ref int y, ref int z, int dim) {
		int temp = x;
		x = dim - 1 - y;
		y = temp;
	}

	private static void TFfromFrontToFront(ref byte flags) {
	}

	//Flip vertical for every structural flags 
	private static void TFfromFrontToBack(ref byte flags) {
		// Bits 0 and 1 are copied, 2 and 3 swap, and 4 and 5 swap. Bits 6 and 7 are dropped
		// because temp starts at zero and TransformBit only sets bits. Reading from flags rather
		// than temp keeps a swap from seeing its own result.
		byte temp = 0x00;
		temp |= (byte)(flags & 0x01);
		temp |= (byte)(flags & 0x02);
		TransformBit(flags, ref temp, 2, 3);
		TransformBit(flags, ref temp, 3, 2);
		TransformBit(flags, ref temp, 5, 4);
		TransformBit(flags, ref temp, 4, 5);
		flags = temp;
	}

	//Rotate + for every structural flags
	private static void TFfromFrontToLeft(ref byte flags) {
		// Keeps bits 0 and 1 and cycles the side bits 2→4→3→5→2, so 0x04 becomes 0x10.
		byte temp = 0x00;
		temp |= (byte)(flags & 0x01);
		temp |= (byte)(flags & 0x02);
		TransformBit(flags, ref temp, 2, 4);
		TransformBit(flags, ref temp, 3, 5);
		TransformBit(flags, ref temp, 5, 2);
		TransformBit(flags, ref temp, 4, 3);
		flags = temp;
	}

	// Rotate - for every structural flags
	private static void TFfromFrontToRight(ref byte flags) {
		// Runs the reverse cycle 2→5→3→4→2, undoing TFfromFrontToLeft: 0x10 becomes 0x04.
		byte temp = 0x00;
		temp |= (byte)(flags & 0x01);
		temp |= (byte)(flags & 0x02);
		TransformBit(flags, ref temp, 2, 5);
		TransformBit(flags, ref temp, 3, 4);
		TransformBit(flags, ref temp, 5, 3);
		TransformBit(flags, ref temp, 4, 2);
		flags = temp;
	}

	// No orientation and flip needed
	private static void TFfromTopToTop(ref byte flags, int orientation) { }

	// Flip vertical for every structural flags, reverse X and Y
	private static void TFfromTopToBot(ref byte flags, int orientation) {
		// Keeps bits 2 and 3, swaps 0 with 1, and swaps 4 with 5.
		byte temp = 0x00;
		temp |= (byte)(flags & 0x04);
		temp |= (byte)(flags & 0x08);
		TransformBit(flags, ref temp, 0, 1);
		TransformBit(flags, ref temp, 1, 0);
		TransformBit(flags, ref temp, 5, 4);
		TransformBit(flags, ref temp, 4, 5);
		flags = temp;
	}

	//Rotate + for every structural flags, revert X and Y
	private static void TFfromTopToSouth(ref byte flags, int orientation) {
		// Keeps bits 4 and 5 and sends 0→2, 1→3, 2→1, 3→0, so 0x01 becomes 0x04 and 0x04 becomes
		// 0x02.
		byte temp = 0x00;
		temp |= (byte)(flags & 0x10);
		temp |= (byte)(flags & 0x20);
		TransformBit(flags, ref temp, 0, 2);
		TransformBit(flags, ref temp, 1, 3);
		TransformBit(flags, ref temp, 2, 1);
		TransformBit(flags, ref temp, 3, 0);
		flags = temp;
	}

	//Rotate - for every structural flags, swap X and Y, union 4 and 5
	private static void TFfromTopToNorth(ref byte flags, int orientation) {
		// Nothing is kept: 4 and 5 swap, and 0→3, 1→2, 2→1, 3→0, so 0x01 becomes 0x08.
		byte temp = 0x00;
		TransformBit(flags, ref temp, 4, 5);
		TransformBit(flags, ref temp, 5, 4);
		TransformBit(flags, ref temp, 1, 2);
		TransformBit(flags, ref temp, 0, 3);
		TransformBit(flags, ref temp, 2, 1);
		TransformBit(flags, ref temp, 3, 0);
		flags = temp;
	}

	//Rotate + for every structural flags, union 4 and 5
	private static void TFfromTopToWest(ref byte flags, int orientation) {
		// Every bit moves: 0→5, 1→4, 2→1, 3→0, 4→2, 5→3, so 0x01 becomes 0x20.
		byte temp = 0x00;
		TransformBit(flags, ref temp, 5, 3);
		TransformBit(flags, ref temp, 4, 2);
		TransformBit(flags, ref temp, 2, 1);
		TransformBit(flags, ref temp, 3, 0);
		TransformBit(flags, ref temp, 0, 5);
		TransformBit(flags, ref temp, 1, 4);
		flags = temp;
	}

	/// <summary>
	/// Every bit moves: 0→4, 1→5, 2→1, 3→0, 4→3, 5→2, so 0x01 becomes 0x10.
	/// </summary>
	private static void TFfromTopToEast(ref byte flags, int orientation) {
		byte temp = 0x00;
		TransformBit(flags, ref temp, 4, 3);
		TransformBit(flags, ref temp, 5, 2);
		TransformBit(flags, ref temp, 2, 1);
		TransformBit(flags, ref temp, 3, 0);
		TransformBit(flags, ref temp, 1, 5);
		TransformBit(flags, ref temp, 0, 4);
		flags = temp;
	}

	//No orientation needed
	private static void TransformOrientationTop(ref int orientation) {
	}

	//No orientation needed
	private static  void TransformOrientationBot(ref int orientation) {
	}

	//Flip vertical
	private static void TransformOrientationNorth(ref int orientation) {
		// Half turn of the orientation index: 3 becomes 1 and 1 becomes 3.
		orientation = (orientation + 2) % 4;
	}

	//No orientation needed
	private static void TransformOrientationSouth(ref int orientation) {
	}

	//Rotate +
	private static void TransformOrientationEast(ref int orientation) {
		// A quarter step forward, where 3 wraps to 0.
		orientation = (orientation + 1) % 4;
	}

	//Rotate -
	private static void TransformOrientationWest(ref int orientation) {
		// Adding 3 is subtracting 1 modulo 4, so 0 becomes 3 without a negative remainder.
		orientation = (orientation + 3) % 4;
	}

	/// <summary>
	/// ORs bit bitIn of source into bit bitOut of output. It never clears bits, so output must
	/// start at zero. For example, source 0x04 with bitIn 2 and bitOut 4 sets 0x10.
	/// </summary>
	private static void TransformBit(byte source, ref byte output, int bitIn, int bitOut) {
		int bit = (source & (1 << bitIn)) >> bitIn;
		output = (byte)(output | (byte)(bit << bitOut));
	}

}
