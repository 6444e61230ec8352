/*
 * A dropped item that flies off with a random velocity, falls under gravity until the world cube
 * under it is solid, puffs dust once, bounces with damping and then settles. Update calls Init
 * lazily until the game has started and a player frustum exists; Init stores the frustum origin so
 * the floored local position plus that origin gives world cube coordinates for
 * WorldScript.GetCube. SetType records what the item is, sets its look through
 * SetUVOnCubeToTerrainIndex and removes its Light unless it is an ore or machine. SetUV and the
 * six face writers map atlas tiles onto a 24-UV cube mesh, and xOnGUI draws a debug label.
 */
using UnityEngine;

public class CollectableScript : MonoBehaviour {

	public float mrLife = 300f;
	
	/// <summary>
	/// Frustum origin copied in Init; added to the floored mUnityPosition it gives the world cube
	/// probed in Update.
	/// </summary>
	public long mnOffsetX;
	public long mnOffsetY;
	public long mnOffsetZ;
	
	/// <summary>
	/// Local position integrated by Update each frame and then written to the transform.
	/// </summary>
	public Vector3 mUnityPosition;
	public Vector3 mVel;
	
	public bool mbOnGround = false;
	/// <summary>
	/// Keeps the landing dust to a single burst per object; it is never reset.
	/// </summary>
	bool mbDoneDust = false;
	
	public float mrGravity = -5f;
	/// <summary>
	/// Lowers the probe point so the item settles above the solid cube: at y = 10.1 the probe is
	/// floor(9.975) = 9, the cube below.
	/// </summary>
	public float mrFloorOffset = 0.125f;
	/// <summary>
	/// Scales Init's random integers into a velocity: the x range -10..9 becomes -0.125..0.1125.
	/// </summary>
	public float mrSpeed = 0.0125f;
	/// <summary>
	/// Reset to 1 every airborne frame and counted down only on frames over solid ground, so
	/// landing needs about one second of continuous contact.
	/// </summary>
	float mrSleepTime = 0f;
	
	public float mrAwakeTime = 0f;
	
	public string Info = string.Empty;
	/// <summary>
	/// Half the label width per character in xOnGUI.
	/// </summary>
	float lrNameScale = 4f;
	
	
	public ParticleSystem DustParticles;
	
	public ushort mType;
	public int mnCount;
	public ushort mnValue;
	
	public void SetType(ushort lType, int lnCount, ushort lnValue)
	{
		mType = lType;
		mnCount = lnCount;
		mnValue = lnValue;
		

		// Ores and machines fall into the empty branch and keep their Light; every other type has
		// its Light component destroyed.
		SetUVOnCubeToTerrainIndex.SetUVAndMaterialBlock(lType, lnValue, gameObject);
		
		if (CubeHelper.IsOre(lType) || CubeHelper.IsMachine(lType))
		{
			
		}else{
			Light rLight = GetComponent<Light>();
			if (rLight != null)
			{Destroy(rLight);}
		}
		
	}
	
	/// <summary>
	/// Both early returns leave mbInit false, so Update calls Init again on the next frame.
	/// </summary>
	void Init()
	{	
		mbOnGround = false;
		if (GameState.GameStarted == false)
		{return;}
		
		WorldFrustrum rWorldFrustrum = WorldScript.instance.mPlayerFrustrum;
		if (rWorldFrustrum == null)
		{return;}
		
		mnOffsetX = rWorldFrustrum.mOriginX;
		mnOffsetY = rWorldFrustrum.mOriginY;
		mnOffsetZ = rWorldFrustrum.mOriginZ;
		
		mUnityPosition = transform.position;
		
		// The int overload of Random.Range excludes its maximum, so x and z come from -10..9 and y
		// from 0..24, giving at most 0.3 upward.
		mVel.x = UnityEngine.Random.Range(-10,10) * mrSpeed;
		mVel.y = UnityEngine.Random.Range( 0,25) * mrSpeed;
		mVel.z = UnityEngine.Random.Range(-10,10) * mrSpeed;
		
		// Adds a push of 16 × 0.0125 = 0.2 units per second along the object's facing.
		mVel += transform.forward * 16f * mrSpeed;
		
		mrAwakeTime = 0f;
		
		mbInit = true;
	}
	
	bool mbInit = false;
	
	/// <summary>
	/// Set to one second on landing; when it runs out mbOnGround clears and the cube below is
	/// probed again, and because mrSleepTime is already negative a still-solid cube grounds the
	/// item again at once.
	/// </summary>
	float mrUnderCheckTimer = 0f;
	
	
	/// <summary>
	/// Unity's Mesh.uv returns a copy, so the array is edited and assigned back at the end; the
	/// face writers fill all 24 entries, four each, and divide by the TerrainUV statics rather than
	/// by the lnMatPix argument.
	/// </summary>
	void SetUV(int lnWhich, ushort lValue)
	{
		float lnMatPix = TerrainUV.lnMatPix;
		int lnTotalPix = 146;
		int lnGutter = 0;
		Vector2[] theUVs;
		
		Mesh msh = transform.GetComponent<MeshFilter>().mesh;
		theUVs = msh.uv;
			
		SetFrontUV(lnWhich,lValue,lnMatPix,lnTotalPix,lnGutter,ref theUVs);
		SetBackUV(lnWhich,lValue,lnMatPix,lnTotalPix,lnGutter,ref theUVs);
		
		SetLeftUV(lnWhich,lValue,lnMatPix,lnTotalPix,lnGutter,ref theUVs);
		SetRightUV(lnWhich,lValue,lnMatPix,lnTotalPix,lnGutter,ref theUVs);
				
		SetBotUV(lnWhich,lValue,lnMatPix,lnTotalPix,lnGutter,ref theUVs);
		SetTopUV(lnWhich,lValue,lnMatPix,lnTotalPix,lnGutter,ref theUVs);
		
		msh.uv = theUVs;
	}
	
	/// <summary>
	/// Atlas tiles are 14 per row: tile 17 gives column 3 and row 1, so with 146-pixel tiles and no
	/// gutter the corner is (438, 292), divided by the atlas size and V flipped because V runs
	/// upward. The quad then spans lrUVSizeX by lrUVSizeY. This method writes UVs 0 to 3.
	/// </summary>
	public void SetFrontUV(int lnWhich, ushort lValue, float lnMatPix, int lnTotalPix, int lnGutter, ref Vector2[] theUVs)
	{
		int lnTiles = 14;
		
		int rTileNumber = TerrainData.GetSideTexture(lnWhich, (ushort) lValue);
		int rnX = rTileNumber % lnTiles;
		int rnY = rTileNumber / lnTiles;
		
		int lnPixX = lnTotalPix*rnX;
		int lnPixY = lnTotalPix*rnY;
		
		lnPixX += lnGutter/2;
		lnPixY -= lnGutter/2;
		lnPixY += lnTotalPix;
		
		float lrX = lnPixX / TerrainUV.lnMatPix;
		float lrY = lnPixY / TerrainUV.lnMatPiy;
		lrY = 1f - lrY;
		
		float frX = lrX;
		float fgY = lrY;
		float frWidth = frX + TerrainUV.lrUVSizeX;
		float rightEdge = fgY + TerrainUV.lrUVSizeY;
					
		theUVs[2] = new Vector2(frX,fgY);
		theUVs[3] = new Vector2(frWidth,fgY);
		theUVs[0] = new Vector2(frX,rightEdge);
		theUVs[1] = new Vector2(frWidth,rightEdge);
		
	}
	
	/// <summary>
	/// Same tile math as SetFrontUV for UVs 6, 7, 10 and 11.
	/// </summary>
	public void SetBackUV(int lnWhich, ushort lValue, float lnMatPix, int lnTotalPix, int lnGutter, ref Vector2[] theUVs)
	{
		int lnTiles = 14;
		
		int rTileNumber = TerrainData.GetSideTexture(lnWhich, (ushort) lValue);
		int rnX = rTileNumber % lnTiles;
		int rnY = rTileNumber / lnTiles;
		
		int lnPixX = lnTotalPix*rnX;
		int lnPixY = lnTotalPix*rnY;
		
		lnPixX += lnGutter/2;
		lnPixY -= lnGutter/2;
		lnPixY += lnTotalPix;
		
		float lrX = lnPixX / TerrainUV.lnMatPix;
		float lrY = lnPixY / TerrainUV.lnMatPiy;
		lrY = 1f - lrY;
		
		float frX = lrX;
		float fgY = lrY;
		float frWidth = frX + TerrainUV.lrUVSizeX;
		float rightEdge = fgY + TerrainUV.lrUVSizeY;
					
		theUVs[10] = new Vector2(frX,fgY);
		theUVs[11] = new Vector2(frWidth,fgY);
		theUVs[6] = new Vector2(frX,rightEdge);
		theUVs[7] = new Vector2(frWidth,rightEdge);
			
	}
	
	/// <summary>
	/// Same tile math for UVs 16 to 19; the corner order differs per face, and changing it rotates
	/// or mirrors that face's texture.
	/// </summary>
	public void SetLeftUV(int lnWhich, ushort lValue, float lnMatPix, int lnTotalPix, int lnGutter, ref Vector2[] theUVs)
	{
		int lnTiles = 14;
		
		int rTileNumber = TerrainData.GetSideTexture(lnWhich, (ushort) lValue);
		int rnX = rTileNumber % lnTiles;
		int rnY = rTileNumber / lnTiles;
		
		int lnPixX = lnTotalPix*rnX;
		int lnPixY = lnTotalPix*rnY;
		
		lnPixX += lnGutter/2;
		lnPixY -= lnGutter/2;
		lnPixY += lnTotalPix;
		
		float lrX = lnPixX / TerrainUV.lnMatPix;
		float lrY = lnPixY / TerrainUV.lnMatPiy;
		lrY = 1f - lrY;
		
		float frX = lrX;
		float fgY = lrY;
		float frWidth = frX + TerrainUV.lrUVSizeX;
		float rightEdge = fgY + TerrainUV.lrUVSizeY;
		
		theUVs[19] = new Vector2(frX,fgY);
		theUVs[17] = new Vector2(frWidth,fgY);
		theUVs[16] = new Vector2(frX,rightEdge);
		theUVs[18] = new Vector2(frWidth,rightEdge);
		
	}
	
	/// <summary>
	/// Same tile math for UVs 20 to 23.
	/// </summary>
	public void SetRightUV(int lnWhich, ushort lValue, float lnMatPix, int lnTotalPix, int lnGutter, ref Vector2[] theUVs)
	{
		
		int lnTiles = 14;
		
		int rTileNumber = TerrainData.GetSideTexture(lnWhich, (ushort) lValue);
		int rnX = rTileNumber % lnTiles;
		int rnY = rTileNumber / lnTiles;
		
		int lnPixX = lnTotalPix*rnX;
		int lnPixY = lnTotalPix*rnY;
		
		lnPixX += lnGutter/2;
		lnPixY -= lnGutter/2;
		lnPixY += lnTotalPix;
		
		float lrX = lnPixX / TerrainUV.lnMatPix;
		float lrY = lnPixY / TerrainUV.lnMatPiy;
		lrY = 1f - lrY;
		
		float frX = lrX;
		float fgY = lrY;
		float frWidth = frX + TerrainUV.lrUVSizeX;
		float rightEdge = fgY + TerrainUV.lrUVSizeY;
		
		theUVs[23] = new Vector2(frX,fgY);
		theUVs[21] = new Vector2(frWidth,fgY);
		theUVs[20] = new Vector2(frX,rightEdge);
		theUVs[22] = new Vector2(frWidth,rightEdge);
					
	}
	
	/// <summary>
	/// Uses the top texture for UVs 12 to 15.
	/// </summary>
	public void SetTopUV(int lnWhich, ushort lValue, float lnMatPix, int lnTotalPix, int lnGutter, ref Vector2[] theUVs)
	{
		int lnTiles = 14;
		
		int rTileNumber = TerrainData.GetTopTexture(lnWhich, (ushort) lValue);
		int rnX = rTileNumber % lnTiles;
		int rnY = rTileNumber / lnTiles;
		
		int lnPixX = lnTotalPix*rnX;
		int lnPixY = lnTotalPix*rnY;
		
		lnPixX += lnGutter/2;
		lnPixY -= lnGutter/2;
		lnPixY += lnTotalPix;
		
		float lrX = lnPixX / TerrainUV.lnMatPix;
		float lrY = lnPixY / TerrainUV.lnMatPiy;
		lrY = 1f - lrY;
		
		float frX = lrX;
		float fgY = lrY;
		float frWidth = frX + TerrainUV.lrUVSizeX;
		float rightEdge = fgY + TerrainUV.lrUVSizeY;
		
		theUVs[15] = new Vector2(frX,fgY);
		theUVs[13] = new Vector2(frWidth,fgY);
		theUVs[12] = new Vector2(frX,rightEdge);
		theUVs[14] = new Vector2(frWidth,rightEdge);
		
	}
	/// <summary>
	/// Uses the bottom texture for UVs 4, 5, 8 and 9.
	/// </summary>
	public void SetBotUV(int lnWhich, ushort lValue, float lnMatPix, int lnTotalPix, int lnGutter, ref Vector2[] theUVs)
	{
		int lnTiles = 14;
		
		int rTileNumber = TerrainData.GetBottomTexture(lnWhich, (ushort) lValue);
		int rnX = rTileNumber % lnTiles;
		int rnY = rTileNumber / lnTiles;
		
		int lnPixX = lnTotalPix*rnX;
		int lnPixY = lnTotalPix*rnY;
		
		lnPixX += lnGutter/2;
		lnPixY -= lnGutter/2;
		lnPixY += lnTotalPix;
		
		float lrX = lnPixX / TerrainUV.lnMatPix;
		float lrY = lnPixY / TerrainUV.lnMatPiy;
		lrY = 1f - lrY;
		
		float frX = lrX;
		float fgY = lrY;
		float frWidth = frX + TerrainUV.lrUVSizeX;
		float rightEdge = fgY + TerrainUV.lrUVSizeY;
					
		theUVs[4] = new Vector2(frX,fgY);
		theUVs[5] = new Vector2(frWidth,fgY);
		theUVs[8] = new Vector2(frX,rightEdge);
		theUVs[9] = new Vector2(frWidth,rightEdge);
		
	}
	
	/// <summary>
	/// Runs physics even on frames where Init has not yet succeeded.
	/// </summary>
	void Update()
	{
		if (!mbInit){Init();}
		
		mrAwakeTime += Time.deltaTime;
		
		if (mbOnGround)
		{
			mrUnderCheckTimer -= Time.deltaTime;
			if (mrUnderCheckTimer < 0)
			{
				mbOnGround = false;
			}
			
			// mVel is zeroed on landing, so this drift only runs if mVel was changed afterwards;
			// the 0.95 decay applies per frame, not per second.
			if (mVel != Vector3.zero)
			{
				Vector3 rMV = mVel * Time.deltaTime;
				mUnityPosition += rMV;
				transform.position = mUnityPosition;
				
				mVel *= 0.95f;
			}
			
			return;
		}
		
		Vector3 rMoveVector = mVel * Time.deltaTime;
		mUnityPosition += rMoveVector;
		
		// Floor rather than a cast, so negative coordinates round down: -0.5 maps to cube -1.
		long lnCX = (long) Mathf.Floor(mUnityPosition.x);
		long lnCY = (long) Mathf.Floor(mUnityPosition.y - mrFloorOffset);
		long lnCZ = (long) Mathf.Floor(mUnityPosition.z);
		
		long lnX = mnOffsetX + lnCX;
		long lnY = mnOffsetY + lnCY;
		long lnZ = mnOffsetZ + lnCZ;
		
		
		ushort rCube = WorldScript.instance.GetCube(lnX,lnY,lnZ);
		
		// Air, water and NULL all count as passable and get gravity.
		bool lbAir = false;
		if (rCube == eCubeTypes.Air)
		{ lbAir = true; }
		if (rCube == eCubeTypes.Water)
		{ lbAir = true; }
		if (rCube == eCubeTypes.NULL)
		{ lbAir = true; }
		
		if (rCube == eCubeTypes.NULL)
		{
			mVel.y += mrGravity * Time.deltaTime;
			mrSleepTime = 1f;
		}else if (lbAir)
		{
			mVel.y += mrGravity * Time.deltaTime;
			mrSleepTime = 1f;
		}else{
			
			// The position has already moved into the solid cube this frame; flipping y and
			// scaling by 0.25 sends it back up, so a fall at -2 becomes a rise at 0.5.
			if (mbDoneDust == false)
			{
                DustParticles.transform.position = mUnityPosition;
				DustParticles.Emit(25);
				mbDoneDust = true;
			}
			
			mVel.y = -mVel.y;
			mVel *= 0.25f;
			
			mrSleepTime -= Time.deltaTime;
			if (mrSleepTime < 0f)
			{
				mbOnGround = true;
				mVel = Vector3.zero;
				mrUnderCheckTimer = 1f;
			}
		}

        // Uses transform.position before the assignment below, so the angle lags a frame; each
        // unit of height turns the item 90 degrees about Z.
        transform.rotation = Quaternion.AngleAxis((0.5f + transform.position.y) * 90f, Vector3.forward);

		transform.position = mUnityPosition;
	}
	
	/// <summary>
	/// Not named OnGUI, so Unity does not call it; another caller must. The label shows the sleep
	/// timer and is hidden once grounded or when the item is behind the camera.
	/// </summary>
	public void xOnGUI()
	{
		Info = mrSleepTime.ToString("F2");
		
		if (mbOnGround){return;}
		
		
		if (Camera.current == null){return;}
			
		Vector3 rToLook = transform.position;
		Vector3 rScreenPos = Camera.current.WorldToScreenPoint(rToLook);
		if (rScreenPos.z < 0){return;}
		
		// Screen space has its origin at the bottom, GUI space at the top.
		rScreenPos.y = Screen.height - rScreenPos.y;
		
		string rsTXT = Info;
		
		float lrX = rsTXT.Length;
		lrX *= lrNameScale;
		
		// Box width is 8 pixels per character, centred horizontally and drawn 24 pixels above the
		// point: "0.73" gives a 32-pixel box.
		GUI.Box(new Rect(rScreenPos.x - lrX,rScreenPos.y - 24f,lrX*2f,24f),rsTXT);
	}
}
