/*
 * Base class for a mob: it holds the mob's block position, its sub-block offset and look
 * direction, its health, its network flags and the game object wrapper that shows it.
 * SpawnGameObject and DropGameObject create and clear that wrapper through
 * SpawnableObjectManagerScript. By default the network update payload is the same as the save
 * payload, because it goes through Write and Read. Subclasses call UpdatePlayerDistanceInfo from
 * MobUpdate to refresh the distance and direction to the local player. When DoThreadedRaycastVis
 * is set, UpdateRayCastVis issues two raycasts toward the player and reads their results on a
 * later call to set mbRaycastVisible.
 */
using System.Diagnostics;
using System.IO;
using UnityEngine;

public abstract class MobEntity
{
	public MobType mType;

	public int mnServerID;

	public int mnClientID;

	public GameObjectWrapper mWrapper;

	public bool mbActive;

	public bool mbNetworkUpdateRequested;

	public Segment mSegment;

	public long mnX;

	public long mnY;

	public long mnZ;

	public Vector3 mBlockOffset;

	public Vector3 mLook;

	public byte meFlags;

	public bool mbMovedToNewSegment;

	public int mnHealth;

	public int mnStartHealth;

	public MachineFrustrum mFrustrum;

	public SpawnableObjectEnum mObjectType;

	public bool mbHasBeenNetworkUpdated;

	public bool mbHostile = true;

	public bool mbInPlayerRange;

	public float mDistanceToPlayer;

	public float mDotWithPlayerForwards;

	public Vector3 mVectorToPlayer;

	/// <summary>
	/// Shared by every mob and created lazily on the first UpdatePlayerDistanceInfo call.
	/// </summary>
	public static Stopwatch mUPDI_SW;

	public bool DoThreadedRaycastVis;

	/// <summary>
	/// Pending raycasts toward the player's eye, 1.75 above the player's block offset: F starts two
	/// blocks along mLook and C starts at the mob's own block; null means no request is
	/// outstanding.
	/// </summary>
	private RaycastRequest mRequestF;

	private RaycastRequest mRequestC;

	public bool mbRaycastVisible;

	/// <summary>
	/// Beyond this distance the mob counts as visible without any raycast.
	/// </summary>
	public float MaxRayCastVis = 128f;

	public MobEntity(MobType type, SpawnableObjectEnum objectType)
	{
		mType = type;
		mObjectType = objectType;
		mbActive = true;
	}

	public virtual void Init()
	{
	}

	/// <summary>
	/// Clearing the requests and setting visibility to true means a respawned object starts visible
	/// and sends fresh rays.
	/// </summary>
	public virtual void DropGameObject()
	{
		if (mWrapper != null)
		{
			SpawnableObjectManagerScript.instance.ClearObject(mWrapper);
			mWrapper = null;
			mRequestF = null;
			mRequestC = null;
			mbRaycastVisible = true;
		}
	}

	public virtual void SpawnGameObject()
	{
		// An inactive mob gets no object, and mWrapper keeps its old value.
		if (mbActive)
		{
			mWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.Mob, mObjectType, mnX, mnY, mnZ, meFlags, this);
		}
	}

	public virtual void MobUpdate()
	{
	}

	/// <summary>
	/// Health is not clamped; for example, 1 health taking 3 damage returns -2.
	/// </summary>
	public virtual int TakeDamage(int lnDamage)
	{
		mbNetworkUpdateRequested = true;
		mnHealth -= lnDamage;
		return mnHealth;
	}

	public virtual bool ShouldSave()
	{
		return false;
	}

	public virtual void Write(BinaryWriter writer)
	{
	}

	public virtual void Read(BinaryReader reader, int version)
	{
	}

	public virtual int GetVersion()
	{
		return 0;
	}

	public virtual void MarkDirtyDelayed()
	{
		// Needs mSegment to be set.
		mSegment.RequestDelayedSave();
	}

	public virtual void WriteNetworkUpdate(BinaryWriter writer)
	{
		Write(writer);
	}

	public virtual void NetworkPositionUpdate(long x, long y, long z, Vector3 blockOffset, Vector3 look)
	{
		mnX = x;
		mnY = y;
		mnZ = z;
		mBlockOffset = blockOffset;
		mLook = look;
		// Subclasses read and reset this flag; MoleMachineMob does so in MobUpdate.
		mbHasBeenNetworkUpdated = true;
	}

	public virtual void ReadNetworkUpdate(BinaryReader reader, int version)
	{
		Read(reader, version);
	}

	/// <summary>
	/// The mob is forced visible on single-threaded machines, on headless servers, within 8 blocks
	/// and beyond MaxRayCastVis; if the segment is out of view, the previous value is kept.
	/// </summary>
	private void UpdateRayCastVis()
	{
		if (!PersistentSettings.ManyThreadedComputer)
		{
			mbRaycastVisible = true;
		}
		else if (PersistentSettings.mbHeadlessServer)
		{
			mbRaycastVisible = true;
		}
		else if (mDistanceToPlayer < 8f)
		{
			mbRaycastVisible = true;
		}
		else if (mDistanceToPlayer > MaxRayCastVis)
		{
			mbRaycastVisible = true;
		}
		else if (!mSegment.mbOutOfView && mSegment.mbInLocalFrustrum)
		{
			// Results are read only once both requests have answered; until then mbRaycastVisible
			// keeps its last value.
			if (mRequestF != null && mRequestC != null && mRequestF.mResult != null && mRequestC.mResult != null)
			{
				// The mob is visible if either ray reaches the player unobstructed, but either ray
				// hitting a null segment forces it hidden; for example, F blocked and C clear
				// gives visible, unless C hit a null segment.
				bool lbVisible = false;
				if (!mRequestF.mResult.mbHitSomething)
				{
					lbVisible = true;
				}
				if (!mRequestC.mResult.mbHitSomething)
				{
					lbVisible = true;
				}
				if (mRequestF.mResult.mbHitNullSegment)
				{
					lbVisible = false;
				}
				if (mRequestC.mResult.mbHitNullSegment)
				{
					lbVisible = false;
				}
				mbRaycastVisible = lbVisible;
				mRequestF = null;
				mRequestC = null;
			}
			// A new pair is sent only when none is pending, so each mob has at most one pair in
			// flight.
			if (mRequestF == null && mRequestC == null)
			{
				long lnRayX = mnX;
				long lnRayY = mnY;
				long lnRayZ = mnZ;
				// The look direction is scaled by 2 and truncated toward zero, so a look of (0.7,
				// 0, 0.7) moves the start by (1, 0, 1).
				lnRayX += (long)(mLook.x * 2f);
				lnRayY += (long)(mLook.y * 2f);
				lnRayZ += (long)(mLook.z * 2f);
				mRequestF = RaycastManager.instance.RequestRaycast(lnRayX, lnRayY, lnRayZ, Vector3.zero, WorldScript.mLocalPlayer.mnWorldX, WorldScript.mLocalPlayer.mnWorldY, WorldScript.mLocalPlayer.mnWorldZ, new Vector3(0f, 1.75f, 0f) + WorldScript.mLocalPlayer.mBlockOffset);
				mRequestF.mbTravelThroughTransparency = true;
				mRequestF.mbTravelThroughEntities = true;
				mRequestC = RaycastManager.instance.RequestRaycast(mnX, mnY, mnZ, Vector3.zero, WorldScript.mLocalPlayer.mnWorldX, WorldScript.mLocalPlayer.mnWorldY, WorldScript.mLocalPlayer.mnWorldZ, new Vector3(0f, 1.75f, 0f) + WorldScript.mLocalPlayer.mBlockOffset);
				mRequestC.mbTravelThroughTransparency = true;
				mRequestC.mbTravelThroughEntities = true;
			}
		}
	}

	public void UpdatePlayerDistanceInfo()
	{
		if (mUPDI_SW == null)
		{
			mUPDI_SW = new Stopwatch();
		}
		// 999 stays in place whenever the game or player is not ready, or the segment is outside
		// the local frustum.
		mDistanceToPlayer = 999f;
		if (GameState.GameStarted && GameState.PlayerSpawned && !(WorldScript.mLocalPlayer == null))
		{
			mbInPlayerRange = mSegment.mbInLocalFrustrum;
			if (!mbInPlayerRange)
			{
				mRequestF = null;
				mRequestC = null;
				mbRaycastVisible = true;
				return;
			}
			long lnPlayerX = WorldScript.mLocalPlayer.mnWorldX;
			long lnPlayerY = WorldScript.mLocalPlayer.mnWorldY;
			long lnPlayerZ = WorldScript.mLocalPlayer.mnWorldZ;
			// Mob minus player, in whole blocks only; neither side's block offset is used.
			mVectorToPlayer = new Vector3(mnX - lnPlayerX, mnY - lnPlayerY, mnZ - lnPlayerZ);
			mDistanceToPlayer = mVectorToPlayer.magnitude;
			// Not normalised: positive when the mob is ahead of the player's forward direction,
			// and it grows with distance.
			mDotWithPlayerForwards = Vector3.Dot(WorldScript.instance.localPlayerInstance.mForwards, mVectorToPlayer);
			if (DoThreadedRaycastVis)
			{
				UpdateRayCastVis();
			}
		}
	}
}
