/*
 * Runs a new world's opening sequence as a state machine, and the order of the enum values also
 * serves as progress. On the server, low-frequency updates move a search point straight down from
 * 256 blocks above the world's default offset until it reaches a non-passable cube, which becomes
 * the impact site. A second search then drops from near the default offset to find the base site,
 * and one shared world frustrum is re-centred on whichever point is being inspected. Clients sit
 * in WaitingOnServer. Once Ready, StartSequence launches a moving cockpit and UnityUpdate calls
 * ImpactComplete as it passes the impact point. Low-frequency updates then wait out the explosion
 * and build the starter base with retries, and UnityUpdate tears everything down in CleanUp.
 */
using System;
using UnityEngine;

public class IntroManager
{
	/// <summary>
	/// Distance the impact search advances per inner step. At 0.2 it takes roughly five steps per
	/// whole block, and mrSearchDistance grows by this amount each step.
	/// </summary>
	public const float stepSize = 0.2f;
	/// <summary>
	/// Used both as the explosion size at impact and as the extent passed to every CheckCenterShift
	/// call on the intro frustrum.
	/// </summary>
	public const int explodeSize = 16;

	/// <summary>
	/// Seconds that ImpactComplete puts in mStateTimer before UpdateWaitForExplosion moves on to
	/// SpawnBase; counted down with the low-frequency thread's time step.
	/// </summary>
	public const float EXPLOSION_WAIT_TIME = 3f;
	/// <summary>
	/// Start of the impact search relative to the world's default offset: 16 blocks toward -X and
	/// 256 blocks up.
	/// </summary>
	public const long mDropShipStartOffsetX = -16L;
	public const long mDropShipStartOffsetY = 256L;
	public const long mDropShipStartOffsetZ = 0L;
	public const long mDropShipDistanceFromPlayer = 0L;
	public const float ImpactCameraTime = 20f;
	public const float ParallelCameraTime = 15f;
	public const float AttachTime = 10f;
	public const float DetachDistance = 16f;

	/// <summary>
	/// Order matters here. The checks against WaitForExplosion in UnityUpdate and UnityLateUpdate
	/// treat every state up to PlayIntro as pre-explosion, and the intro panel divides the index by
	/// Ready (5) for its progress bar, so inserting or reordering members changes both.
	/// </summary>
	public enum IntroState : int
	{
		LocatingImpact,
		GeneratingImpact,
		LocatingBase,
		GeneratingBase,
		/// <summary>
		/// Clients start in this state, and LowFrequencyUpdate does nothing for it.
		/// </summary>
		WaitingOnServer,
		Ready,
		PlayIntro,
		WaitForExplosion,
		SpawnBase,
		CleanUp,
		Completed
	}

	public enum CameraState : int
	{
		Panel,
		WatchFromImpact,
		WatchFromParallel,
		WatchFromShip,
		DetachFromShip,
	}

	/// <summary>
	/// Absolute world block coordinates where the impact search begins; they stay fixed while
	/// mImpactX/Y/Z move.
	/// </summary>
	public long mStartX;
	public long mStartY;
	public long mStartZ;
	public Vector3 mTargetVector;

	/// <summary>
	/// Current impact search cube in absolute block coordinates; once the search ends, this is the
	/// point the explosion and the cockpit's impact check use.
	/// </summary>
	public long mImpactX;
	public long mImpactY;
	public long mImpactZ;
	/// <summary>
	/// Sub-block part of the search position, kept within (-1, 1) on each axis; whole units move
	/// into mImpactX/Y/Z when an axis reaches ±1.
	/// </summary>
	public Vector3 mImpactOffset;
	/// <summary>
	/// Per-step search increment: the normalised downward direction times stepSize, that is (0,
	/// -0.2, 0).
	/// </summary>
	public Vector3 mImpactStep;
	public long mCameraX;
	public long mCameraY;
	public long mCameraZ;

	/// <summary>
	/// Base site. After LocatingBase it is the cube just above the first solid cube under the start
	/// column, or one above the starting cube if that cube is itself solid.
	/// </summary>
	public long mBaseX;
	public long mBaseY;
	public long mBaseZ;

	/// <summary>
	/// Free-fall camera position, split into whole block coordinates plus mDetachOffset, which
	/// UpdateDetachedCameraPosition keeps within [0, 1) on each axis.
	/// </summary>
	public long mDetachX;
	public long mDetachY;
	public long mDetachZ;
	public Vector3 mDetachOffset;
	/// <summary>
	/// Added whole to the offset on each update; ImpactComplete hands it to the player as their
	/// velocity.
	/// </summary>
	public Vector3 mDetachVelocity;

	/// <summary>
	/// One frustrum shared by every search and build step. CheckCenterShift re-centres it as the
	/// point of interest moves, and CleanUp releases it.
	/// </summary>
	public WorldFrustrum mIntroFrustrum;
	/// <summary>
	/// Countdown in seconds used both for WaitForExplosion and for the SpawnBase retry delay.
	/// </summary>
	public float mStateTimer;
	/// <summary>
	/// Search distance shown by the intro panel; reset when the base search begins.
	/// </summary>
	public float mrSearchDistance;
	public DropShipScript mDropShipScript;
	public Transform mDropShipTransform;
	public Transform mDropShipCameraTransform;
	public Transform mLocalPlayerTransform;
	public GameObject _Mobs;
	Camera MainCamera;
	/// <summary>
	/// Number of cubes inspected during the impact search; only written to log messages.
	/// </summary>
	int blocksChecked;
	public IntroState mState;

	public CameraState mCameraState;
	GameObject mIntroCamera;
	GameObject mCockpit;
	/// <summary>
	/// Frame time accumulated in UnityLateUpdate; after 30 seconds the sequence starts on its own
	/// if the state is Ready.
	/// </summary>
	float mrTime;
	/// <summary>
	/// Set once the timeout path has called StartSequence, so that path does not call it again.
	/// </summary>
	bool mbStartedIntro;
	public static Vector3 ParallelCameraOffset = new Vector3(50.0f, 50.0f, 0.0f);

    /// <summary>
    /// The server seeds the start and impact points, requests a frustrum around the impact cell,
    /// hides the "_Mobs" object and the main camera, and begins LocatingImpact. Clients only wait.
    /// </summary>
    public IntroManager()
	{
		mCameraState = CameraState.Panel;
		UIManager.instance.ShowIntroPanel();

		// Tectonic rise stays off for the whole intro; CleanUp turns it back on only in creative
		// mode.
		PersistentSettings.DisableTectonicRise = true;


		if (WorldScript.mbIsServer)
		{
			mState = IntroState.LocatingImpact;

			mCameraX = WorldScript.mLocalPlayer.mnWorldX;
			mCameraY = WorldScript.mLocalPlayer.mnWorldY;
			mCameraZ = WorldScript.mLocalPlayer.mnWorldZ;


			// The chained assignments make the search start and the impact point identical. With
			// default offset O, the impact search starts at (O-16, O+256, O).
			mStartX = (mImpactX = WorldScript.mDefaultOffset + mDropShipStartOffsetX);
			mStartY = (mImpactY = WorldScript.mDefaultOffset + mDropShipStartOffsetY);
			mStartZ = (mImpactZ = WorldScript.mDefaultOffset + mDropShipStartOffsetZ);


			Debug.Log("Intro starting position at: " + (mStartX - WorldScript.mDefaultOffset) + ", " + (mStartY - WorldScript.mDefaultOffset) + ", " + (mStartZ - WorldScript.mDefaultOffset));

			int raddius = 2;
			// Shifting right then left by 4 clears the low four bits, rounding down to a multiple
			// of 16 even for negative values (37 gives 32, -5 gives -16). The result is the origin
			// of the containing 16-block cell.
			long x = mImpactX >> 4 << 4;
			long y = mImpactY >> 4 << 4;
			long z = mImpactZ >> 4 << 4;

			// The origin sits two cells (32 blocks) below the impact cell on each axis, so the
			// impact cell lies in the middle of a frustrum 2 × 2 + 1 = 5 cells across.
			mIntroFrustrum = SegmentManagerThread.instance.RequestWorldFrustrum(raddius * 2 + 1, x - raddius * 16, y - raddius * 16, z - raddius * 16, false, false);
			Debug.Log("Intro frustrum at: " + (mIntroFrustrum.mArrayOffsetX - WorldScript.mDefaultOffset) + ", " + (mIntroFrustrum.mArrayOffsetY - WorldScript.mDefaultOffset) + ", " + (mIntroFrustrum.mArrayOffsetZ - WorldScript.mDefaultOffset));

			Vector3 impactOffsetTemp = new Vector3(0.0f, -256.0f, 0.0f);

			_Mobs = GameObject.Find("_Mobs");
			_Mobs.SetActive(false);

			// Normalising (0, -256, 0) gives (0, -1, 0), so the search walks straight down.
			impactOffsetTemp.Normalize();
			mImpactStep = impactOffsetTemp * stepSize;
			mTargetVector = impactOffsetTemp;
			mrSearchDistance = 0.0f;

			MainCamera = Camera.main;
			// The main camera stays off during generation; UnityUpdate and UnityLateUpdate keep
			// switching it off until WaitForExplosion.
			MainCamera.enabled = false;
		}
		else
		{
			mState = IntroState.WaitingOnServer;
			MainCamera = Camera.main;
		}

		Debug.LogWarning("Intro sequence started");
	}

	/// <summary>
	/// Advances server-side generation and the post-impact steps. Ready, PlayIntro, CleanUp and
	/// Completed have no case here because StartSequence and UnityUpdate move them on.
	/// </summary>
	public void LowFrequencyUpdate()
	{
		IntroState lastState = mState;
		switch (mState)
		{
		case IntroState.LocatingImpact:
			UpdateLocatingImpact();
			break;
		case IntroState.GeneratingImpact:
			UpdateGeneratingImpact();
			break;
		case IntroState.LocatingBase:
			UpdateLocatingBase();
			break;
		case IntroState.GeneratingBase:
			UpdateGeneratingBaseFrustrum();
			break;
		case IntroState.WaitingOnServer:
			break;
		case IntroState.WaitForExplosion:
			UpdateWaitForExplosion();
			break;
		case IntroState.SpawnBase:
			UpdateSpawnBase();
			break;
		}
		if (mState != lastState)
		{
			Debug.LogWarning("Intro sequence changed state from " + lastState + " to " + mState);
		}
	}

	/// <summary>
	/// Walks the impact point down until it reaches a non-passable cube, then sets
	/// GeneratingImpact. It returns early whenever the needed segment isn't usable, and because the
	/// position and fractional offset persist in fields, the next update resumes from the same
	/// spot. x, y and z hold the current 16-aligned cell, so the frustrum is re-centred only when
	/// the walk enters a new cell.
	/// </summary>
	void UpdateLocatingImpact()
	{
		long x = mImpactX >> 4 << 4;
		long y = mImpactY >> 4 << 4;
		long z = mImpactZ >> 4 << 4;

		if (!mIntroFrustrum.mbRequiresLoading && !mIntroFrustrum.mbRequiresGen)
		{
			Debug.LogWarning("Intro manager frustrum fully genned");
		}

		// If the point has left the frustrum, this asks for a re-centre and retries next update
		// instead of reading a segment the frustrum doesn't hold.
		if (!mIntroFrustrum.ContainsCoords(mImpactX, mImpactY, mImpactZ))
		{
			Debug.LogWarning("Intro frustrum doesn't contain impact coords!!!11!. blocks checked: " + blocksChecked);
			Debug.LogWarning("Impact: " + (mImpactX - WorldScript.mDefaultOffset) + ", " + (mImpactY - WorldScript.mDefaultOffset) + ", " + (mImpactZ - WorldScript.mDefaultOffset));
			Debug.LogWarning("Frustrum: " + (mIntroFrustrum.mArrayOffsetX - WorldScript.mDefaultOffset) + ", " + (mIntroFrustrum.mArrayOffsetY - WorldScript.mDefaultOffset) + ", " + (mIntroFrustrum.mArrayOffsetZ - WorldScript.mDefaultOffset));
			Debug.LogWarning("Performing shift to compensate");
			SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mImpactX, mImpactY, mImpactZ, explodeSize);
			return;
		}

		Segment segment = mIntroFrustrum.GetSegment(mImpactX, mImpactY, mImpactZ);

		// The segment is missing, not yet generated or destroyed, so the check waits for a later
		// update.
		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return;
		}

		ushort type = segment.GetCube(mImpactX, mImpactY, mImpactZ);
		blocksChecked++;
		if (!CubeHelper.IsTypeConsideredPassable(type))
		{
			SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mImpactX, mImpactY, mImpactZ, explodeSize);
			// When the starting cube is already solid, the player is placed one block along +X
			// from it; a hit inside the loop below teleports onto the hit cube itself.
			WorldScript.instance.TeleportPlayer(mImpactX + 1L, mImpactY, mImpactZ, WorldScript.mLocalPlayer.mLook);
			mState = IntroState.GeneratingImpact;
			return;
		}

		// The loop only leaves by return: either a solid cube is found or a segment is not ready.
		while (true)
		{
			mImpactOffset += mImpactStep;
			mrSearchDistance += stepSize;

			// Whole units move only when an axis reaches ±1. With the 0.2 step that happens about
			// every fifth iteration, and the cube is re-checked only then.
			if (mImpactOffset.x <= -1.0f || mImpactOffset.x >= 1.0f ||
				mImpactOffset.y <= -1.0f || mImpactOffset.y >= 1.0f ||
				mImpactOffset.z <= -1.0f || mImpactOffset.z >= 1.0f)
			{
				// Casting truncates toward zero, so an offset of -1.0 shifts Y by -1 and leaves 0,
				// keeping the remainder within (-1, 1).
				int xShift = (int)mImpactOffset.x;
				int yShift = (int)mImpactOffset.y;
				int zShift = (int)mImpactOffset.z;

				mImpactX += (long)xShift;
				mImpactY += (long)yShift;
				mImpactZ += (long)zShift;

				mImpactOffset.x -= (float)xShift;
				mImpactOffset.y -= (float)yShift;
				mImpactOffset.z -= (float)zShift;

				long x2 = mImpactX >> 4 << 4;
				long y2 = mImpactY >> 4 << 4;
				long z2 = mImpactZ >> 4 << 4;

				// On crossing a 16-block cell boundary, the frustrum is re-centred and the new
				// segment fetched, because the old segment no longer covers the point.
				if (x2 != x ||
					y2 != y ||
					z2 != z)
				{
					x = x2;
					y = y2;
					z = z2;
					SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mImpactX, mImpactY, mImpactZ, explodeSize);
					segment = mIntroFrustrum.GetSegment(mImpactX, mImpactY, mImpactZ);

					if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
					{
						return;
					}
				}

				type = segment.GetCube(mImpactX, mImpactY, mImpactZ);
				blocksChecked++;
				if (!CubeHelper.IsTypeConsideredPassable(type))
				{
					SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mImpactX, mImpactY, mImpactZ, explodeSize);
					WorldScript.instance.TeleportPlayer(mImpactX, mImpactY, mImpactZ, WorldScript.mLocalPlayer.mLook);
					Debug.LogWarning("IM moving to GeneratingImpact");
					mState = IntroState.GeneratingImpact;
					return;
				}
			}
		}

	}

	/// <summary>
	/// Waits until the frustrum reports nothing left to generate, then starts the base search at
	/// default offset + (8, 0, 0) with the distance counter reset.
	/// </summary>
	void UpdateGeneratingImpact()
	{
		if (mIntroFrustrum.mbRequiresGen)
		{
			return;
		}

		mBaseX = WorldScript.mDefaultOffset + 8L;
		mBaseY = WorldScript.mDefaultOffset;
		mBaseZ = WorldScript.mDefaultOffset;

		mState = IntroState.LocatingBase;
		mrSearchDistance = 0.0f;
		Debug.Log("Intro sequence impact area generated");
	}

	/// <summary>
	/// Searches straight down from mBase one whole block at a time for the first non-passable cube,
	/// then sets GeneratingBase. It resumes the same way as the impact search when a segment isn't
	/// ready.
	/// </summary>
	void UpdateLocatingBase()
	{
		if (!mIntroFrustrum.mbRequiresLoading && !mIntroFrustrum.mbRequiresGen)
		{
			Debug.Log("Intro manager frustrum fully genned");
		}

		if (!mIntroFrustrum.ContainsCoords(mBaseX, mBaseY, mBaseZ))
		{
			Debug.LogWarning("Intro frustrum doesn't contain impact coords!!!11!. blocks checked: " + blocksChecked);
			Debug.LogWarning("Base: " + (mBaseX - WorldScript.mDefaultOffset) + ", " + (mBaseY - WorldScript.mDefaultOffset) + ", " + (mBaseZ - WorldScript.mDefaultOffset));
			Debug.LogWarning("Frustrum: " + (mIntroFrustrum.mArrayOffsetX - WorldScript.mDefaultOffset) + ", " + (mIntroFrustrum.mArrayOffsetY - WorldScript.mDefaultOffset) + ", " + (mIntroFrustrum.mArrayOffsetZ - WorldScript.mDefaultOffset));
			Debug.LogWarning("Performing shift to compensate");
			SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mBaseX, mBaseY, mBaseZ, explodeSize);
			return;
		}

		long x = mBaseX >> 4 << 4;
		long y = mBaseY >> 4 << 4;
		long z = mBaseZ >> 4 << 4;

		Segment segment = mIntroFrustrum.GetSegment(mBaseX, mBaseY, mBaseZ);

		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return;
		}

		ushort type = segment.GetCube(mBaseX, mBaseY, mBaseZ);

		// When the starting cube is solid, the base goes one block above it without searching any
		// further.
		if (!CubeHelper.IsTypeConsideredPassable(type))
		{
			mBaseY++;
			mrSearchDistance += 1.0f;
			SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mBaseX, mBaseY, mBaseZ, explodeSize);
			mState = IntroState.GeneratingBase;
			Debug.Log("Intro sequence base spawn found");
			return;
		}

		while (true)
		{
			// For example, starting at Y = O and meeting solid ground at O-12, the loop ends with
			// mBaseY = O-11.
			mBaseY--;

			long x2 = mBaseX >> 4 << 4;
			long y2 = mBaseY >> 4 << 4;
			long z2 = mBaseZ >> 4 << 4;

			if (x2 != x ||
				y2 != y ||
				z2 != z)
			{
				x = x2;
				y = y2;
				z = z2;
				SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mBaseX, mBaseY, mBaseZ, explodeSize);
				segment = mIntroFrustrum.GetSegment(mBaseX, mBaseY, mBaseZ);

				if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
				{
					return;
				}
			}

			type = segment.GetCube(mBaseX, mBaseY, mBaseZ);
			if (!CubeHelper.IsTypeConsideredPassable(type))
			{
				mBaseY++;
				SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mBaseX, mBaseY, mBaseZ, explodeSize);
				mState = IntroState.GeneratingBase;

				return;
			}
		}
	}

	/// <summary>
	/// Once generation settles, this re-centres the frustrum on the impact point ahead of the
	/// descent and explosion, then sets Ready, which reveals the panel's button.
	/// </summary>
	void UpdateGeneratingBaseFrustrum()
	{
		if (mIntroFrustrum.mbRequiresGen)
		{
			return;
		}

		SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mImpactX, mImpactY, mImpactZ, explodeSize);

		mState = IntroState.Ready;
		Debug.Log("Intro generation complete, ready to start sequence");
	}

	/// <summary>
	/// Counts down EXPLOSION_WAIT_TIME. When it expires, the frustrum is re-centred on the base
	/// site that SpawnBase builds through.
	/// </summary>
	void UpdateWaitForExplosion()
	{
		mStateTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;

		if (mStateTimer <= 0.0f)
		{
			SegmentManagerThread.instance.CheckCenterShift(mIntroFrustrum, mBaseX, mBaseY, mBaseZ, explodeSize);
			mState = IntroState.SpawnBase;
		}
	}

	/// <summary>
	/// Each failed placement sets mStateTimer to 1, so the whole pass, including blocks already
	/// placed, runs again about a second later. Items are granted and the intro marked complete
	/// only after a pass in which every placement succeeded. Arriving from WaitForExplosion, the
	/// timer is already at or below zero, so the first pass runs at once.
	/// </summary>
	void UpdateSpawnBase()
	{
		mStateTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;

		if (mStateTimer <= 0.0f)
		{
			// The centre block goes at (X, Y+1, Z+1). The loop below fills the other 26 cells of
			// the 3×3×3 cube around it, spanning Y to Y+2 and Z to Z+2.
			if (!BuildBaseBlockOrientation(mBaseX, mBaseY + 1L, mBaseZ + 1L, 502, 1, 65))
			{
				mStateTimer = 1f;
			}

			long x = mBaseX;
			long y = mBaseY + 1L;
			long z = mBaseZ + 1L;
			for (long bx = x - 1L; bx <= x + 1L; bx++)
			{
				for (long by = y - 1L; by <= y + 1L; by++)
				{
					for (long bz = z - 1L; bz <= z + 1L; bz++)
					{
						// Skips the centre, which was placed above with a different value.
						if (bx == x && by == y && bz == z)
						{
							continue;
						}
						if (!BuildBaseBlockOrientation(bx, by, bz, 502, 2, 65))
						{
							mStateTimer = 1f;
						}
					}
				}
			}

			if (!BuildBaseBlockOrientation(mBaseX, mBaseY, mBaseZ + 3L, 514, 0, 65))
			{
				mStateTimer = 1f;
			}
			if (!BuildBaseBlockOrientation(mBaseX - 2L, mBaseY, mBaseZ + 1L, 520, 0, 65))
			{
				mStateTimer = 1f;
			}
			if (!BuildBaseBlockOrientation(mBaseX, mBaseY, mBaseZ - 1L, 512, 0, 1))
			{
				mStateTimer = 1f;
			}
			if (DifficultySettings.mbEasyResources)
			{
				long groundx = mBaseX;
				long groundy = mBaseY;
				long groundz = mBaseZ;
				// The easy-resource column sits at (X+7, Y-1+by, Z+2) for by from -8 to 1: ten
				// coal ore blocks from Y-9 up to Y.
				groundx += 7L;
				groundz += 2L;
				groundy += -1L;
				for (int by = -8; by < 2; by++)
				{
					if (!BuildBaseBlock(groundx, groundy + by, groundz, eCubeTypes.OreCoal, (ushort)TerrainData.GetDefaultValue(eCubeTypes.OreCoal)))
					{
						mStateTimer = 1f;
					}
				}


				if (!BuildBaseBlockOrientation(groundx - 1L, groundy + 1L, groundz, 503, 0, 65))
				{
					mStateTimer = 1f;
				}
				if (!BuildBaseBlockOrientation(groundx - 1L, groundy + 1L, groundz - 1L, 505, 0, 193))
				{
					mStateTimer = 1f;
				}
				if (!BuildBaseBlockOrientation(groundx - 1L, groundy + 1L, groundz + 1L, 504, 0, 65))
				{
					mStateTimer = 1f;
				}
				if (!BuildBaseBlockOrientation(groundx - 1L, groundy, groundz, eCubeTypes.ChevronBlackYellow, (ushort)TerrainData.GetDefaultValue(eCubeTypes.ChevronBlackYellow), 65))
				{
					mStateTimer = 1f;
				}
				if (!BuildBaseBlockOrientation(groundx - 1L, groundy, groundz - 1L, eCubeTypes.ChevronBlackYellow, (ushort)TerrainData.GetDefaultValue(eCubeTypes.ChevronBlackYellow), 65))
				{
					mStateTimer = 1f;
				}
				if (!BuildBaseBlockOrientation(groundx - 2L, groundy, groundz, eCubeTypes.ChevronBlackYellow, (ushort)TerrainData.GetDefaultValue(eCubeTypes.ChevronBlackYellow), 65))
				{
					mStateTimer = 1f;
				}


				if (!BuildBaseBlockOrientation(mBaseX - 2L, mBaseY + 1L, mBaseZ + 1L, 521, 50, 65))
				{
					mStateTimer = 1f;
				}
				if (!BuildBaseBlockOrientation(mBaseX + 2L, mBaseY, mBaseZ + 2L, 504, 0, 65))
				{
					mStateTimer = 1f;
				}
			}
			else
			{
				if (!BuildBaseBlockOrientation(mBaseX + 2L, mBaseY, mBaseZ + 1L, 504, 0, 65))
				{
					mStateTimer = 1f;
				}
			}

			// If any placement in this pass failed, the method returns before granting items, so
			// items are given only once.
			if (mStateTimer > 0.0f)
			{
				return;
			}

			WorldScript.mLocalPlayer.mInventory.CollectValue(503, 0, 3);
			WorldScript.mLocalPlayer.mInventory.CollectValue(20, 0, 5);
			WorldScript.mLocalPlayer.mInventory.CollectValue(507, 99, 1);

			if (DifficultySettings.mbEasyResources)
			{
				WorldScript.mLocalPlayer.mInventory.CollectValue(87, 0, 5);
			}
			else
			{
				WorldScript.mLocalPlayer.mInventory.CollectValue(5, 0, 5);
			}
		}

		// While a retry is still waiting, the base is not finished yet.
		if (mStateTimer > 0.0f)
		{
			return;
		}

		// Completion is saved to the world settings before CleanUp runs in UnityUpdate.
		WorldScript.instance.mWorldData.mbIntroCompleted = true;
		WorldScript.instance.SaveWorldSettings();

		Debug.Log("Base Spawned");
		mState = IntroState.CleanUp;
	}

	/// <summary>
	/// Returns false without building when the segment holding the cube is missing, not generated
	/// or destroyed; otherwise it returns the world build call's result. The orientation variant
	/// below behaves the same but also passes flags.
	/// </summary>
	bool BuildBaseBlock(long x, long y, long z, ushort cube, ushort value)
	{
		Segment segment = mIntroFrustrum.GetSegment(x, y, z);

		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return false;
		}

		ushort type = segment.GetCube(x, y, z);

		return WorldScript.instance.BuildFromEntity(segment, x, y, z, cube, value);
	}

	bool BuildBaseBlockOrientation(long x, long y, long z, ushort cube, ushort value, byte flags)
	{
		Segment segment = mIntroFrustrum.GetSegment(x, y, z);

		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return false;
		}

		ushort type = segment.GetCube(x, y, z);

		return WorldScript.instance.BuildOrientationFromEntity(segment, x, y, z, cube, value, flags);
	}

	/// <summary>
	/// Places the cockpit object at the drop ship's pose, turned 180° about its up axis, and gives
	/// it constant motion (speed -50) and spin (4 on Z). It then looks up its "Intro Camera" child
	/// and destroys the drop ship object. From this point UnityUpdate watches the cockpit for
	/// impact.
	/// </summary>
	public void StartSequence()
	{
		GameObject dropShip = PrefabHolder.instance.DropShipPrefab;
		
		dropShip.SetActive(true);
		mDropShipTransform = dropShip.transform;

		mDropShipScript = dropShip.GetComponent<DropShipScript>();
		mDropShipCameraTransform = mDropShipScript.IntroCameraPosition.transform;

		mLocalPlayerTransform = WorldScript.instance.localPlayerInstance.transform;
		mCameraState = CameraState.WatchFromImpact;



		mState = IntroState.PlayIntro;

		Debug.LogWarning("Enabling Drop Ship");

		// Stops the scene's IntroSequence animation here; CleanUp destroys the object itself.
		GameObject.Find("IntroSequence").GetComponent<Animation>().enabled = false;

		GameObject cockpitPrefab = GameObject.Find("cockpit-07_Prefab");
		cockpitPrefab.transform.position = dropShip.transform.position;
		cockpitPrefab.transform.rotation = dropShip.transform.rotation;
		cockpitPrefab.transform.Rotate(cockpitPrefab.transform.up, 180f);
		mIntroCamera = cockpitPrefab.transform.Search("Intro Camera").gameObject;

		MoveForwardsConstantly cockpitSpeed = cockpitPrefab.AddComponent<MoveForwardsConstantly>();
		cockpitSpeed.Speed = -50.0f;

		RotateConstantlyScript rotateConstantScript = cockpitPrefab.AddComponent<RotateConstantlyScript>();
		rotateConstantScript.ZRot = 4.0f;

		mCockpit = cockpitPrefab;

		UnityEngine.Object.Destroy(dropShip);
	}

	/// <summary>
	/// Runs every frame. It finishes CleanUp, detects impact during PlayIntro and advances a
	/// detached camera. Before the explosion it also keeps the main camera off, player gravity off
	/// and no weapon selected.
	/// </summary>
	public void UnityUpdate()
	{
		if (mState == IntroState.CleanUp)
		{
			Debug.LogWarning("IntroManager Cleaning up!");


			mState = IntroState.Completed;

			UnityEngine.Object.Destroy(GameObject.Find("IntroSequence"));

			UIManager.instance.EndIntroSequence();

			// Tectonic rise is turned back on only in creative mode; survival and any other mode
			// keep it off.
			if (WorldScript.meGameMode == eGameMode.eCreative)
			{
				PersistentSettings.DisableTectonicRise = false;
			}
			if (WorldScript.meGameMode == eGameMode.eSurvival)
			{
				PersistentSettings.DisableTectonicRise = true;
			}

			_Mobs.SetActive(true);

			mDropShipScript = null;
			mDropShipTransform = null;
			mDropShipCameraTransform = null;
			mLocalPlayerTransform = null;
			_Mobs = null;
			// Releases the shared frustrum, then clears GameManager's reference to this manager.
			SegmentManagerThread.instance.DropWorldFrustrum(mIntroFrustrum);
			mIntroFrustrum = null;

			GameManager.instance.mIntroManager = null;
		}

		if (mState == IntroState.PlayIntro)
		{

			Vector3 impactPosition = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mImpactX, mImpactY, mImpactZ);

			// The dot product of the cockpit's forward axis with the vector from the impact point
			// to the cockpit is negative once the impact point lies ahead along that axis.
			// ImpactComplete changes mState, so this fires once.
			float dot = Vector3.Dot(mCockpit.transform.forward, mCockpit.transform.position - impactPosition);

			if (dot < 0f)
			{
				ImpactComplete();
			}
		}

		if (mCockpit != null)
		{
			Quaternion rot = mCockpit.transform.rotation;
			rot *= Quaternion.Euler(mCockpit.transform.up * 180f);

		}
		if (mCameraState == CameraState.DetachFromShip)
		{
			UpdateDetachedCameraPosition();
		}

		// Relies on enum order: this covers every state before WaitForExplosion.
		if (mState < IntroState.WaitForExplosion)
		{
			MainCamera.enabled = false;
			WorldScript.instance.localPlayerInstance.mbGravity = false;
			WeaponSelectScript.meNextWeapon = eWeaponType.eNone;
		}
	}

	/// <summary>
	/// Performs one step of free fall. Vertical velocity loses gravity × frame time, the velocity
	/// is added to the fractional offset, and any axis leaving [0, 1) moves the whole-block
	/// position by the floored amount. For example, offset y 0.3 with velocity -0.5 gives -0.2; the
	/// floor is -1, so Y drops one block and the offset becomes 0.8.
	/// </summary>
	void UpdateDetachedCameraPosition()
	{
		// Free fall from gravity. The velocity is per step, as the player's is: it is added whole
		// each step, with gravity scaled by time.
		mDetachVelocity.y -= WorldScript.instance.mWorldData.mrGravity * UnityEngine.Time.deltaTime;

		Vector3 totalOffset = mDetachOffset + mDetachVelocity;

		if (totalOffset.x < 0.0f || totalOffset.x >= 1.0f ||
			totalOffset.y < 0.0f || totalOffset.y >= 1.0f ||
			totalOffset.z < 0.0f || totalOffset.z >= 1.0f)
		{
			long xShift = mDetachX + (int)Mathf.Floor(totalOffset.x);
			long yShift = mDetachY + (int)Mathf.Floor(totalOffset.y);
			long zShift = mDetachZ + (int)Mathf.Floor(totalOffset.z);

			totalOffset.x -= (int)Mathf.Floor(totalOffset.x);
			totalOffset.y -= (int)Mathf.Floor(totalOffset.y);
			totalOffset.z -= (int)Mathf.Floor(totalOffset.z);

			ushort box = WorldScript.mLocalPlayer.mFrustrum.GetCube(xShift, yShift, zShift);

			// A zero cube from the player frustrum is logged as unloaded terrain, and the position
			// and offset stay as they were.
			if (box == 0)
			{
				Debug.LogWarning("Detached into unloaded terrain. Too far out from impact!");
				return;
			}

			// Hitting a non-passable cube cancels horizontal velocity and keeps the previous
			// position; vertical velocity is kept.
			if (!CubeHelper.IsTypeConsideredPassable(box))
			{
				mDetachVelocity.x = 0.0f;
				mDetachVelocity.z = 0.0f;
				return;
			}
			else
			{
				mDetachX = xShift;
				mDetachY = yShift;
				mDetachZ = zShift;
			}
		}

		mDetachOffset = totalOffset;
	}

	/// <summary>
	/// Counts frame time. After 30 seconds, if generation has reached Ready, the sequence starts
	/// once; otherwise it logs and checks again next frame.
	/// </summary>
	public void UnityLateUpdate()
	{
		mrTime += UnityEngine.Time.deltaTime;

		if (!mbStartedIntro && mrTime > 30.0f)
		{
			if (mState == IntroState.Ready)
			{
				Debug.LogWarning("Time is up! Spawning cockpit to appropriate place and beginning final descent!");
				StartSequence();
				mbStartedIntro = true;
			}
			else
			{
				Debug.LogWarning("Intro sequence done, but pausing until Base has spawned!" + "" + mState);
			}
		}

		if (mState < IntroState.WaitForExplosion)
		{
			MainCamera.enabled = false;
		}
	}

	void UpdateCamera()
	{
		DetermineCameraState();

		if (mCameraState == CameraState.WatchFromImpact)
		{
			Camera.main.transform.LookAt(mDropShipTransform);
		}

		if (mCameraState == CameraState.WatchFromParallel)
		{
			Vector3 position = mDropShipTransform.position;
			position += ParallelCameraOffset;
			mLocalPlayerTransform.position = position;

			Camera.main.transform.LookAt(mDropShipTransform);
		}

		if (mCameraState == CameraState.WatchFromShip)
		{
			Vector3 position = mDropShipCameraTransform.position;
			mLocalPlayerTransform.position = position;

			Vector3 impactPosition = WorldScript.mLocalPlayer.mFrustrum.GetCoordsToUnity(mImpactX, mImpactY, mImpactZ) + new Vector3(0.5f, 0.5f, 0.5f);

			Camera.main.transform.rotation = mDropShipCameraTransform.rotation;
		}

		if (mCameraState == CameraState.DetachFromShip)
		{
			Vector3 position = WorldScript.mLocalPlayer.mFrustrum.GetCoordsToUnity(mDetachX, mDetachY, mDetachZ) + mDetachOffset;
			mLocalPlayerTransform.position = position;
			Camera.main.transform.LookAt(mDropShipTransform);
		}
	}

	/// <summary>
	/// Picks the camera state from the drop ship's remaining trip. Nothing changes while the state
	/// is Panel or the ship script is missing or not ready. A remaining distance under 16 switches
	/// to DetachFromShip and starts the free fall on entry; otherwise time under 10 rides the ship
	/// and under 15 watches from the parallel offset. For example, 12 seconds left at 40 blocks
	/// away gives WatchFromParallel.
	/// </summary>
	void DetermineCameraState()
	{
		if (mCameraState == CameraState.Panel || mDropShipScript == null || !mDropShipScript.mbReady)
		{
			return;
		}

		float remaining = mDropShipScript.mrTripTimeLeft;
		Debug.Log("time remaining: " + remaining + ". Camera state: " + mCameraState.ToString());
		if (mDropShipScript.mrTripDistanceLeft < DetachDistance)
		{
			if (mCameraState != CameraState.DetachFromShip)
			{
				DetachCameraFromShip();				
			}
			
			mCameraState = CameraState.DetachFromShip;
		}
		else if (remaining < AttachTime)
		{
			mCameraState = CameraState.WatchFromShip;
		}
		else if (remaining < ParallelCameraTime)
		{
			mCameraState = CameraState.WatchFromParallel;
		}
	}

	/// <summary>
	/// Converts the ship camera's Unity position to whole block coordinates and keeps the
	/// fractional part of that position as the offset, so the fall starts from rest.
	/// </summary>
	void DetachCameraFromShip()
	{
		long xShift, yShift, zShift;
		Vector3 totalOffset = mDropShipCameraTransform.position;

		WorldScript.mLocalPlayer.mFrustrum.GetCoordsFromUnity(totalOffset, out xShift, out yShift, out zShift);

		mDetachX = xShift;
		mDetachY = yShift;
		mDetachZ = zShift;
		mDetachOffset = totalOffset;
		mDetachOffset.x -= Mathf.Floor(totalOffset.x);
		mDetachOffset.y -= Mathf.Floor(totalOffset.y);
		mDetachOffset.z -= Mathf.Floor(totalOffset.z);
		mDetachVelocity = Vector3.zero;
	}

	/// <summary>
	/// The server explodes the impact site. Both server and client then start the 3-second wait,
	/// hand the fall velocity to the player and teleport the player to default offset + (4, 2, 4)
	/// with gravity on. They also save the player's position as the spawn point, select the
	/// handheld scanner and re-enable the main camera.
	/// </summary>
	public void ImpactComplete()
	{
		if (WorldScript.mbIsServer)
		{
			WorldScript.instance.Explode(mImpactX, mImpactY, mImpactZ, explodeSize);
		}

		mStateTimer = EXPLOSION_WAIT_TIME;
		mState = IntroState.WaitForExplosion;
		mCameraState = CameraState.Panel;

		WorldScript.mLocalPlayer.mVelocity = mDetachVelocity;

		mDetachX = WorldScript.mDefaultOffset + 4L;
		mDetachY = WorldScript.mDefaultOffset + 2L;
		mDetachZ = WorldScript.mDefaultOffset + 4L;

		DropShipScript.DropshipSequenceActive = false;
		UIManager.instance.EndIntroSequence();

		WorldScript.instance.localPlayerInstance.Teleport(mDetachX, mDetachY, mDetachZ, mLocalPlayerTransform.forward);
		WorldScript.instance.localPlayerInstance.mbGravity = true;
		WorldScript.instance.localPlayerInstance.RequestLookAtCPH = 1f;


		Player player = WorldScript.mLocalPlayer;
		WorldScript.instance.mWorldData.mSpawnX = player.mnWorldX;
		WorldScript.instance.mWorldData.mSpawnY = player.mnWorldY;
		WorldScript.instance.mWorldData.mSpawnZ = player.mnWorldZ;
		WorldScript.instance.SaveWorldSettings();

		WeaponSelectScript.SetNextWeapon(eWeaponType.eHandheldScanner);

		MainCamera.enabled = true;
		Debug.LogWarning("Dropship impact processed");
	}
}
