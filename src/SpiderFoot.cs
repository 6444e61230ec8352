/*
 * Drives one leg tip of a walking body, keeping its world position in mFootPos and copying it to
 * the transform late in every frame. Update runs on a countdown that normally waits a second, but
 * the falling, embedded, stepping and unloaded-space cases zero or shorten it so the next frames
 * are processed too. In the planted state the foot probes the cube it occupies and the one beneath
 * to fall, rise or plant, and it feeds an error term that shortens its reach. Calling
 * CalculateError and then MoveToIdealPos starts a step, which glides toward the landing point
 * before returning to the planted state.
 */
using UnityEngine;

public class SpiderFoot : MonoBehaviour
{
	public enum eState
	{
		ePlanted,
		eLookingForNewPlant,
		eMovingFoot
	}

	public bool mbEmbedded;

	public bool mbPlanted;

	public bool mbGrounded;

	/// <summary>
	/// Authoritative foot position; LateUpdate writes it to the transform, so moving the transform
	/// by other means is overwritten each frame.
	/// </summary>
	public Vector3 mFootPos;

	private float mrBaseMod = 0.5f;

	private float MinRelHeight = -8.0f;

	private long mPosX;

	private long mPosY;

	private long mPosZ;

	public SpiderBody mBody;

	/// <summary>
	/// Unit XZ direction from body to foot captured at initialisation, with the vector's y holding
	/// world z, while mrRestDist keeps the original length. Example: an offset of (3, 4) gives rest
	/// distance 5 and direction (0.6, 0.8).
	/// </summary>
	private Vector2 mVecToBody;

	private float mrRelativeHeight;

	private float mrRestDist;

	private float RestHeight = -5.0f;

	private Vector2 mRestPos;

	private Vector3 mLandPos;

	private string mDebugStr = string.Empty;

	public eState meState;

	private bool mbInitialised;

	private string mFootType;

	private string mUnderType;

	private int mnUpdates;

	public static int FootID;

	private int mnUniqueID;

	/// <summary>
	/// Seconds until Update next does work; the states set it to 0 or 0.1 so the following frames
	/// run instead of waiting the default second.
	/// </summary>
	public float mrTimeUntilNextUpdate;

	public bool mbFootInNullSpace;

	/// <summary>
	/// Grows while the foot is ungrounded or too low and loses a quarter per planted tick;
	/// CalcIdealPos subtracts it from the rest distance, which pulls the next step nearer the body.
	/// </summary>
	public float mrErrorDistMod;

	public float mrUngroundedTime;

	public bool mbFootUnableToLand;

	public float mrCurrentError;

	private float mrStateTimer;

	public Vector3 mCurrentIdealPos;

	private void Awake()
	{
		mFootPos = base.transform.position;
		mnUpdates = Random.Range(0, 60);
		mnUniqueID = FootID;
		FootID++;
	}

	private void LateUpdate()
	{
		base.transform.position = mFootPos;
	}

	private void Update()
	{
		if (!SpiderBody.mbPlayerSpawned)
		{
			return;
		}
		mrTimeUntilNextUpdate -= Time.deltaTime;
		mnUpdates++;
		if (mrTimeUntilNextUpdate > 0f)
		{
			return;
		}
		mrTimeUntilNextUpdate = 1f;
		// Initialisation needs mBody, so until it is set each tick returns and retries a second
		// later.
		if (!mbInitialised)
		{
			if (mBody == null)
			{
				return;
			}
			float lrOffsetX = base.transform.position.x - mBody.transform.position.x;
			float lrOffsetZ = base.transform.position.z - mBody.transform.position.z;
			mVecToBody = new Vector2(lrOffsetX, lrOffsetZ);
			mrRestDist = mVecToBody.magnitude;
			mVecToBody.Normalize();
			mbInitialised = true;
		}
		// Gains one frame's delta per processed tick, so it tracks real time only while ticks run
		// every frame, as they do in eMovingFoot.
		mrStateTimer += Time.deltaTime;
		mrRelativeHeight = mFootPos.y - mBody.mPos.y;
		mbFootInNullSpace = false;
		if (meState == eState.ePlanted)
		{
			if (WorldScript.instance == null)
			{
				return;
			}
			if (WorldScript.instance.mPlayerFrustrum == null)
			{
				return;
			}
			if (WorldScript.mLocalPlayer == null)
			{
				return;
			}
			// The probe sits half a unit above the foot, so a foot resting on a surface maps to
			// the cube it stands in rather than to the one below.
			WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(mFootPos + new Vector3(0f, mrBaseMod, 0f), out mPosX, out mPosY, out mPosZ);
			if (mPosX < 0)
			{
				Debug.Log(mPosX);
				Debug.Log("Spider is in bonkers position?");
				return;
			}
			if (mPosY < 0)
			{
				Debug.Log(mPosY);
				Debug.Log("Spider is in bonkers position?");
				return;
			}
			if (mPosZ < 0)
			{
				Debug.Log(mPosZ);
				Debug.Log("Spider is in bonkers position?");
				return;
			}
			Segment lFootSegment = WorldScript.instance.GetLocalSegment(mPosX, mPosY, mPosZ);
			Segment lSegmentBelow;
			// The cube below belongs to another segment when it is the top layer of a 16-high
			// band; otherwise the foot's segment is reused.
			if ((mPosY - 1) % 16 == 15)
			{
				lSegmentBelow = WorldScript.instance.GetLocalSegment(mPosX, mPosY - 1, mPosZ);
			}
			else
			{
				lSegmentBelow = lFootSegment;
			}
			ushort lFootCube = 0;
			ushort lUnderCube = 0;
			if (lFootSegment != null && lFootSegment.IsSegmentInAGoodState())
			{
				lFootCube = lFootSegment.GetCube(mPosX, mPosY, mPosZ);
			}
			if (lSegmentBelow != null && lSegmentBelow.IsSegmentInAGoodState())
			{
				lUnderCube = lSegmentBelow.GetCube(mPosX, mPosY - 1, mPosZ);
			}
			if (lFootCube == eCubeTypes.NULL)
			{
				mbFootInNullSpace = true;
				// Rest target: the original offset from the body, at RestHeight below it, toward
				// which the foot is dragged while in unloaded space.
				float lrRestX = mBody.mPos.x + mVecToBody.x * mrRestDist;
				float lrRestZ = mBody.mPos.z + mVecToBody.y * mrRestDist;
				float lrRestY = mBody.mPos.y + RestHeight;
				Vector3 lRestTarget = new Vector3(lrRestX, lrRestY, lrRestZ);
				int lnRelY = (int)(mPosY - WorldScript.mLocalPlayer.mnWorldY);
				if (CentralPowerHub.mnCPH_X != 0L)
				{
					lnRelY = (int)(mPosY - CentralPowerHub.mnCPH_Y);
					int lnRelX = (int)(mPosX - CentralPowerHub.mnCPH_X);
					int lnRelZ = (int)(mPosZ - CentralPowerHub.mnCPH_Z);
					// Each axis that is more than 16 cubes from the hub nudges the target one unit
					// back toward it.
					if (lnRelX < -16)
					{
						lRestTarget.x += 1f;
					}
					if (lnRelX > 16)
					{
						lRestTarget.x -= 1f;
					}
					if (lnRelZ < -16)
					{
						lRestTarget.z += 1f;
					}
					if (lnRelZ > 16)
					{
						lRestTarget.z -= 1f;
					}
					if (lnRelY < -16)
					{
						lRestTarget.y += 1f;
					}
					if (lnRelY > 16)
					{
						lRestTarget.y -= 1f;
					}
				}
				// Without a hub the vertical nudge is taken against the player.
				else if (lnRelY < -16)
				{
					lRestTarget.y += 1f;
				}
				else if (lnRelY > 16)
				{
					lRestTarget.y -= 1f;
				}
				if (mPosY < 4611686017890516942L)
				{
					mrTimeUntilNextUpdate = 0.1f;
					lRestTarget.y += 10f;
				}
				mrTimeUntilNextUpdate = 0.1f;
				// One fifteenth of the gap closes per tick at ten ticks a second, so a gap of 15
				// shrinks to 14 after the first tick.
				mFootPos += (lRestTarget - mFootPos) / 15f;
				return;
			}
			if (TerrainData.mEntries[lFootCube] != null)
			{
				mFootType = TerrainData.mEntries[lFootCube].Name;
			}
			if (TerrainData.mEntries[lUnderCube] != null)
			{
				mUnderType = TerrainData.mEntries[lUnderCube].Name;
			}
			bool lbFootPassable = CubeHelper.IsTypeConsideredPassable(lFootCube);
			bool lbUnderPassable = CubeHelper.IsTypeConsideredPassable(lUnderCube);
			mbEmbedded = false;
			// The three cases below are exclusive; a solid foot cube over a passable one matches
			// none of them and leaves position and grounding unchanged.
			if (lbFootPassable && lbUnderPassable)
			{
				mFootPos.y -= Time.deltaTime * 4f;
				mbGrounded = false;
				mrUngroundedTime += Time.deltaTime;
				mrErrorDistMod += Time.deltaTime;
				mDebugStr = "In Air";
				mrTimeUntilNextUpdate = 0f;
			}
			if (!lbFootPassable && !lbUnderPassable)
			{
				mFootPos.y += Time.deltaTime * 5f;
				mbGrounded = false;
				mrUngroundedTime += Time.deltaTime;
				mrErrorDistMod += Time.deltaTime;
				mbEmbedded = true;
				mDebugStr = "Embedded";
				mrTimeUntilNextUpdate = 0f;
			}
			if (lbFootPassable && !lbUnderPassable)
			{
				// The footfall sound plays only on the change from ungrounded to grounded.
				if (!mbGrounded)
				{
					mBody.mAudio.FootFall(mFootPos);
				}
				mbGrounded = true;
				mbPlanted = true;
				mDebugStr = "Planted";
				mrUngroundedTime = 0f;
				mrErrorDistMod *= 0.75f;
				mbFootUnableToLand = false;
			}
			// This check comes after the planted case, so a foot more than 8 units below the body
			// is flagged unable to land even on the tick it planted.
			if (mrRelativeHeight < MinRelHeight)
			{
				mFootPos.y += Time.deltaTime * 5f;
				mrErrorDistMod += 1f;
				mbFootUnableToLand = true;
			}
			if (mrErrorDistMod > 3f)
			{
				mbFootUnableToLand = true;
			}
		}
		if (meState == eState.eMovingFoot)
		{
			// While stepping, Update runs every frame: x and z close 2.5 times the frame delta of
			// the remaining gap, and y only rises, leaving the planted state to lower the foot
			// onto ground.
			mrTimeUntilNextUpdate = 0f;
			Vector3 lToLand = mLandPos - mFootPos;
			mFootPos.x += lToLand.x * Time.deltaTime * 2.5f;
			mFootPos.z += lToLand.z * Time.deltaTime * 2.5f;
			mFootPos.y += Time.deltaTime * 2.25f;
			if (mrStateTimer > 1f)
			{
				meState = eState.ePlanted;
				mrStateTimer = 0f;
			}
		}
	}

	/// <summary>
	/// Horizontal Manhattan distance between a freshly computed ideal position and the foot,
	/// ignoring height. Example: ideal (10.5, _, 4.5) and foot (8, _, 5) give 3.
	/// </summary>
	public void CalculateError()
	{
		CalcIdealPos();
		float lrError = 0f;
		lrError += Mathf.Abs(mCurrentIdealPos.x - mFootPos.x);
		lrError += Mathf.Abs(mCurrentIdealPos.z - mFootPos.z);
		mrCurrentError = lrError;
	}

	/// <summary>
	/// Expects mCurrentIdealPos from an earlier CalcIdealPos or CalculateError call. Zeroing the
	/// countdown makes the next Update start stepping at once, and mbPlanted stays false until the
	/// planted state lands the foot again.
	/// </summary>
	public void MoveToIdealPos()
	{
		mbFootUnableToLand = false;
		mLandPos = mCurrentIdealPos;
		meState = eState.eMovingFoot;
		Debug.DrawRay(mLandPos - Vector3.up * 10f, Vector3.up * 20f, Color.cyan, 5f);
		mrStateTimer = 0f;
		mrCurrentError = 0f;
		mrTimeUntilNextUpdate = 0f;
		mbPlanted = false;
	}

	public void CalcIdealPos()
	{
		// Clamping the error keeps the reach from going negative, and the floor of 1 keeps the
		// target off the body's centre. Example: rest distance 5 with error 2 gives a reach of 3;
		// error 4.5 gives 0.5, which is raised to 1.
		if (mrErrorDistMod > mrRestDist)
		{
			mrErrorDistMod = mrRestDist;
		}
		float lrDist = mrRestDist - mrErrorDistMod;
		if (lrDist < 1f)
		{
			lrDist = 1f;
		}
		float lrX = mBody.mPos.x + mVecToBody.x * lrDist;
		float lrZ = mBody.mPos.z + mVecToBody.y * lrDist;
		float lrY = mBody.mPos.y + RestHeight;
		lrX = Mathf.Round(lrX);
		lrY = Mathf.Round(lrY);
		lrZ = Mathf.Round(lrZ);
		Vector3 lIdealPos = new Vector3(lrX, lrY, lrZ);
		// The step is led along the head's facing in proportion to body speed and then snapped to
		// a cube centre. Example: at speed 0, the rounded point (13, 15, 4) becomes (13.5, 15.5,
		// 4.5).
		lIdealPos += mBody.SpiderBotHead.transform.forward * (mBody.mrSpeed * 1f);
		mCurrentIdealPos = lIdealPos;
		mCurrentIdealPos.x = Mathf.Round(mCurrentIdealPos.x) + 0.5f;
		mCurrentIdealPos.y = Mathf.Round(mCurrentIdealPos.y) + 0.5f;
		mCurrentIdealPos.z = Mathf.Round(mCurrentIdealPos.z) + 0.5f;
	}

	private void xOnGUI()
	{
		float lrCharWidth = 4f;
		if (Camera.main == null)
		{
			return;
		}
		Vector3 position = base.transform.position;
		Vector3 lScreenPos = Camera.main.WorldToScreenPoint(position);
		if (lScreenPos.z < 0f)
		{
			return;
		}
		// Screen y counts from the bottom and GUI y from the top, so the value is flipped.
		lScreenPos.y = (float)Screen.height - lScreenPos.y;
		string debugStr = mDebugStr;
		float lrHalfWidth = debugStr.Length;
		lrHalfWidth *= lrCharWidth;
		GUI.Box(new Rect(lScreenPos.x - lrHalfWidth, lScreenPos.y - 24f, lrHalfWidth * 2f, 24f), debugStr);
		GUI.Box(new Rect(lScreenPos.x - lrHalfWidth, lScreenPos.y, lrHalfWidth * 2f, 24f), mrErrorDistMod.ToString("F2"));
	}
}
