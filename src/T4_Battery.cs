/*
 * Implements a 3x3x3 multi-block power storage machine that stores charge and pushes it to
 * neighbouring power consumers. CheckForCompletedMachine scans placement blocks around the last
 * one placed and, if exactly one 3x3x3 arrangement fits, BuildMultiBlockMachine replaces them with
 * battery cubes whose centre gets value 1. The centre entity owns the charge, the low-frequency
 * updates, the visuals and the save data, and it links the 26 outer entities to itself. Outer
 * blocks forward every power-interface call to the centre. Deleting any linked block makes the
 * centre turn the whole machine back into placement blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class T4_Battery : MachineEntity, PowerConsumerInterface
{
	public const ushort PLACEMENT_VALUE = 6;

	public const ushort COMPONENT_VALUE = 0;

	public const ushort CENTER_VALUE = 1;

	public const string SHORT_NAME = "T4_PSB";

	public const ushort CUBE_TYPE = eCubeTypes.PowerStorageBlock_T4;

	public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.PowerStorageBlock_MK4;

	public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.PowerStorageBlock_T4;

	/// <summary>
	/// True only for the entity built with lValue 1; only this entity stores power, runs
	/// LowFrequencyUpdate and spawns a visible object.
	/// </summary>
	public bool mbIsCenter;

	public string FriendlyState = "Unknown state!";

	/// <summary>
	/// Consumers found around the outer faces, fed in turn from LowFrequencyUpdate; nulls and
	/// deleted entities are pruned before each use.
	/// </summary>
	public List<PowerConsumerInterface> mAttachedPCI = new List<PowerConsumerInterface>();

	/// <summary>
	/// Set only by AttachToCentreBlock on outer blocks; the power methods use it to decide whether
	/// to forward a call or answer locally.
	/// </summary>
	public T4_Battery mLinkedCenter;

	/// <summary>
	/// Drives the link/unlink state machine: ReacquiringLink and Delinking make the centre's
	/// LowFrequencyUpdate retry LinkMultiBlockMachine or DeconstructMachineFromCentre.
	/// </summary>
	public MBMState mMBMState;

	/// <summary>
	/// Centre coordinates saved with each block; AttachToCentreBlock compares the X value to decide
	/// whether graphics must be regenerated.
	/// </summary>
	public long mLinkX;

	public long mLinkY;

	public long mLinkZ;

	/// <summary>
	/// Face (0 to 5) and cell index on that face that RoundRobinSide visits next when LookForPCI
	/// probes for a neighbour.
	/// </summary>
	public int mnCurrentSide;

	public int mnCurrentSideIndex;

	/// <summary>
	/// Index of the next consumer FetchRoundRobinInventory returns; it persists between updates and
	/// wraps to 0 once it passes the list end.
	/// </summary>
	private int mnInventoryRoundRobinPosition;

	public float mrCurrentPower;

	public float mrMaxPower = 270000f;

	public float mrMaxTransferRate = 10000f;

	private bool mbLinkedToGO;

	private GameObject[] maPowerBars;

	private RotateConstantlyScript mRotCont;

	private float mrNormalisedPower;

	/// <summary>
	/// Smoothed copy of the normalised charge used for the bar scale and the audio pitch, so the
	/// display eases rather than jumps.
	/// </summary>
	private float mrPowerBarLerp;

	/// <summary>
	/// Counter for periodic network updates; it is seeded from the position so that batteries
	/// spread their updates across ticks.
	/// </summary>
	private int mnUpdates;

	public T4_Battery(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.PowerStorageBlock_T4, SpawnableObjectEnum.PowerStorageBlock_MK4, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mMBMState = MBMState.WaitingForLink;
		if (lValue == 1)
		{
			mbIsCenter = true;
			mMBMState = MBMState.ReacquiringLink;
			RequestLowFrequencyUpdates();
			mbNeedsUnityUpdate = true;
			Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eBiggerBattery);
		}
		// With x=130 and z=70 the seed is 2+6=8, so the first network update comes after 17
		// low-frequency updates. C# % keeps the sign, so negative coordinates give a negative seed
		// and a longer first wait.
		mnUpdates = (int)(x % 64) + (int)(z % 64);
	}

	private static int MB_X = 3;

	private static int MB_Y = 3;

	private static int MB_Z = 3;

	/// <summary>
	/// Integer division gives MIN -1 and MAX 1 on each axis, so offsets -1..1 cover the 3-wide cube
	/// around the centre.
	/// </summary>
	private static int MB_MIN_X = -(MB_X / 2);

	private static int MB_MIN_Y = -(MB_Y / 2);

	private static int MB_MIN_Z = -(MB_Z / 2);

	private static int MB_MAX_X = -MB_MIN_X;

	private static int MB_MAX_Y = -MB_MIN_Y;

	private static int MB_MAX_Z = -MB_MIN_Z;

	/// <summary>
	/// OUTER is 2: the largest offset from the last placed block that a 3x3x3 machine containing it
	/// can reach.
	/// </summary>
	private static int MB_OUTER_X = MB_MAX_X * 2;

	private static int MB_OUTER_Y = MB_MAX_Y * 2;

	private static int MB_OUTER_Z = MB_MAX_Z * 2;

	/// <summary>
	/// Turns each battery cell other than the centre and the deleted block back into a placement
	/// block. If any segment is missing or not ready it stops and sets Delinking, and
	/// LowFrequencyUpdate calls again with null. Cells already converted are no longer battery
	/// cubes and are skipped, so the retry only redoes what is left. The centre converts itself
	/// last unless it is the block being deleted.
	/// </summary>
	private void DeconstructMachineFromCentre(T4_Battery deletedBlock)
	{
		Debug.LogWarning("Deconstructing T4_PSB into placement blocks");
		for (int offsetY = MB_MIN_Y; offsetY <= MB_MAX_Y; offsetY++)
		{
			for (int offsetZ = MB_MIN_Z; offsetZ <= MB_MAX_Z; offsetZ++)
			{
				for (int offsetX = MB_MIN_X; offsetX <= MB_MAX_X; offsetX++)
				{
					long blockX = mnX + offsetX;
					long blockY = mnY + offsetY;
					long blockZ = mnZ + offsetZ;
					if (offsetX == 0 && offsetY == 0 && offsetZ == 0)
					{
						continue;
					}
					if (deletedBlock != null && blockX == deletedBlock.mnX && blockY == deletedBlock.mnY && blockZ == deletedBlock.mnZ)
					{
						continue;
					}
					Segment segment = WorldScript.instance.GetSegment(blockX, blockY, blockZ);
					if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
					{
						mMBMState = MBMState.Delinking;
						RequestLowFrequencyUpdates();
						return;
					}
					ushort cube = segment.GetCube(blockX, blockY, blockZ);
					if (cube != eCubeTypes.PowerStorageBlock_T4)
					{
						continue;
					}
					T4_Battery t4_Battery = segment.FetchEntity(eSegmentEntity.PowerStorageBlock_T4, blockX, blockY, blockZ) as T4_Battery;
					if (t4_Battery == null)
					{
						Debug.LogWarning("Failed to refind a T4_PSB entity? wut?");
					}
					else
					{
						t4_Battery.DeconstructSingleBlock();
					}
				}
			}
		}
		if (this != deletedBlock)
		{
			DeconstructSingleBlock();
		}
	}

	private void DeconstructSingleBlock()
	{
		// Set before rebuilding so that, if OnDelete then runs for this entity, it neither starts
		// another deconstruction nor logs an unexpected state.
		mMBMState = MBMState.Delinked;
		WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, 600, 6);
	}

	/// <summary>
	/// Walks the 26 outer cells and links each battery entity to this centre. A segment or entity
	/// that is not available yet returns early and leaves the state as ReacquiringLink, so the next
	/// LowFrequencyUpdate tries again. Cells already linked here are skipped, so retries are cheap.
	/// Only a full pass marks the machine constructed.
	/// </summary>
	private void LinkMultiBlockMachine()
	{
		for (int offsetY = MB_MIN_Y; offsetY <= MB_MAX_Y; offsetY++)
		{
			for (int offsetZ = MB_MIN_Z; offsetZ <= MB_MAX_Z; offsetZ++)
			{
				for (int offsetX = MB_MIN_X; offsetX <= MB_MAX_X; offsetX++)
				{
					long blockX = mnX + offsetX;
					long blockY = mnY + offsetY;
					long blockZ = mnZ + offsetZ;
					if (offsetX == 0 && offsetY == 0 && offsetZ == 0)
					{
						continue;
					}
					Segment segment = AttemptGetSegment(blockX, blockY, blockZ);
					if (segment == null)
					{
						return;
					}
					ushort cube = segment.GetCube(blockX, blockY, blockZ);
					if (cube != eCubeTypes.PowerStorageBlock_T4)
					{
						Debug.LogWarning("Found badly formed T4_PSB?");
						continue;
					}
					T4_Battery t4_Battery = segment.FetchEntity(eSegmentEntity.PowerStorageBlock_T4, blockX, blockY, blockZ) as T4_Battery;
					if (t4_Battery == null)
					{
						return;
					}
					if (t4_Battery.mMBMState == MBMState.Linked && t4_Battery.mLinkedCenter == this)
					{
						continue;
					}
					t4_Battery.mMBMState = MBMState.Linked;
					t4_Battery.AttachToCentreBlock(this);
				}
			}
		}
		ContructionFinished();
		DropExtraSegments(null);
	}

	private void ContructionFinished()
	{
		FriendlyState = "T4_PSB Constructed!";
		mMBMState = MBMState.Linked;
		mSegment.RequestRegenerateGraphics();
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Only a change in the X coordinate triggers a save mark and graphics rebuild; the link fields
	/// are then always overwritten.
	/// </summary>
	private void AttachToCentreBlock(T4_Battery centerBlock)
	{
		if (centerBlock == null)
		{
			Debug.LogError("Error, can't set side - requested centre is null!");
		}
		mMBMState = MBMState.Linked;
		if (mLinkX != centerBlock.mnX)
		{
			MarkDirtyDelayed();
			mSegment.RequestRegenerateGraphics();
		}
		mLinkedCenter = centerBlock;
		mLinkX = centerBlock.mnX;
		mLinkY = centerBlock.mnY;
		mLinkZ = centerBlock.mnZ;
	}

	/// <summary>
	/// Counts consecutive placement blocks stepping from the given position along one unit
	/// direction, stopping at the first other cell or after 100 steps. The starting cell is not
	/// counted.
	/// </summary>
	private static int GetExtents(int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum)
	{
		long checkX = lastX;
		long checkY = lastY;
		long checkZ = lastZ;
		int runLength = 0;
		for (int i = 0; i < 100; i++)
		{
			checkX += x;
			checkY += y;
			checkZ += z;
			if (IsCubeThisMachine(checkX, checkY, checkZ, frustrum))
			{
				runLength++;
				continue;
			}
			break;
		}
		return runLength;
	}

	/// <summary>
	/// A cell belongs to this machine's placement only if its segment is loaded and generated, the
	/// cube is a placement block and its value is 6 (PLACEMENT_VALUE).
	/// </summary>
	private static bool IsCubeThisMachine(long checkX, long checkY, long checkZ, WorldFrustrum frustrum)
	{
		Segment segment = frustrum.GetSegment(checkX, checkY, checkZ);
		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return false;
		}
		ushort cube = segment.GetCube(checkX, checkY, checkZ);
		if (cube != eCubeTypes.MachinePlacementBlock)
		{
			return false;
		}
		ushort mValue = segment.GetCubeData(checkX, checkY, checkZ).mValue;
		if (mValue != 6)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Tries to complete a machine after a placement block is placed at the given position. It
	/// first requires a run of at least 3 placement blocks through that position on each axis. It
	/// then starts with all 27 possible centres near the block as candidates and rules out any
	/// whose 3x3x3 would contain a cell within 2 that is not a placement block. Building happens
	/// only if exactly one candidate remains; any unloaded segment in the 5x5x5 area aborts the
	/// check.
	/// </summary>
	public static void CheckForCompletedMachine(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
	{
		if (-MB_MIN_X + MB_MAX_X + 1 != MB_X)
		{
			Debug.LogError("Error, X is configured wrongly");
		}
		if (-MB_MIN_Y + MB_MAX_Y + 1 != MB_Y)
		{
			Debug.LogError("Error, Y is configured wrongly");
		}
		if (-MB_MIN_Z + MB_MAX_Z + 1 != MB_Z)
		{
			Debug.LogError("Error, Z is configured wrongly");
		}
		int extentsX = GetExtents(-1, 0, 0, lastX, lastY, lastZ, frustrum);
		extentsX += GetExtents(1, 0, 0, lastX, lastY, lastZ, frustrum);
		extentsX++;
		if (MB_X > extentsX)
		{
			Debug.LogWarning("T4_PSB isn't big enough along X(" + extentsX + ")");
			return;
		}
		int extentsY = GetExtents(0, -1, 0, lastX, lastY, lastZ, frustrum);
		extentsY += GetExtents(0, 1, 0, lastX, lastY, lastZ, frustrum);
		extentsY++;
		if (MB_Y > extentsY)
		{
			Debug.LogWarning("T4_PSB isn't big enough along Y(" + extentsY + ")");
			return;
		}
		int extentsZ = GetExtents(0, 0, -1, lastX, lastY, lastZ, frustrum);
		extentsZ += GetExtents(0, 0, 1, lastX, lastY, lastZ, frustrum);
		extentsZ++;
		if (MB_Z > extentsZ)
		{
			Debug.LogWarning("T4_PSB isn't big enough along Z(" + extentsZ + ")");
			return;
		}
		Debug.LogWarning("T4_PSB is detecting test span of " + extentsX + ":" + extentsY + ":" + extentsZ);
		// Indexed by candidate centre offset plus MB_MAX, so offsets -1..1 map to array indices
		// 0..2.
		bool[,,] validCenters = new bool[MB_X, MB_Y, MB_Z];
		for (int i = MB_MIN_Y; i <= MB_MAX_Y; i++)
		{
			for (int j = MB_MIN_Z; j <= MB_MAX_Z; j++)
			{
				for (int k = MB_MIN_X; k <= MB_MAX_X; k++)
				{
					validCenters[k + MB_MAX_X, i + MB_MAX_Y, j + MB_MAX_Z] = true;
				}
			}
		}
		for (int l = -MB_OUTER_Y; l <= MB_OUTER_Y; l++)
		{
			for (int m = -MB_OUTER_Z; m <= MB_OUTER_Z; m++)
			{
				for (int n = -MB_OUTER_X; n <= MB_OUTER_X; n++)
				{
					if (n == 0 && l == 0 && m == 0)
					{
						continue;
					}
					// The block at offset (0,0,0) is skipped because it is the block just placed.
					Segment segment = frustrum.GetSegment(lastX + n, lastY + l, lastZ + m);
					if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
					{
						return;
					}
					ushort cube = segment.GetCube(lastX + n, lastY + l, lastZ + m);
					bool isPlacementBlock = false;
					if (cube == eCubeTypes.MachinePlacementBlock)
					{
						ushort mValue = segment.GetCubeData(lastX + n, lastY + l, lastZ + m).mValue;
						if (mValue == 6)
						{
							isPlacementBlock = true;
						}
					}
					if (isPlacementBlock)
					{
						continue;
					}
					// A bad cell at offset n lies inside the cube of every centre n-1..n+1. For
					// example a bad cell at n=2 removes every candidate with centre X offset 1,
					// leaving only offsets -1 and 0 on that axis.
					for (int spanY = MB_MIN_Y; spanY <= MB_MAX_Y; spanY++)
					{
						for (int spanZ = MB_MIN_Z; spanZ <= MB_MAX_Z; spanZ++)
						{
							for (int spanX = MB_MIN_X; spanX <= MB_MAX_X; spanX++)
							{
								int centerX = n + spanX;
								int centerY = l + spanY;
								int centerZ = m + spanZ;
								if (centerX >= MB_MIN_X && centerX <= MB_MAX_X && centerY >= MB_MIN_Y && centerY <= MB_MAX_Y && centerZ >= MB_MIN_Z && centerZ <= MB_MAX_Z)
								{
									validCenters[centerX + MB_MAX_X, centerY + MB_MAX_Y, centerZ + MB_MAX_Z] = false;
								}
							}
						}
					}
				}
			}
		}
		int validCenterCount = 0;
		for (int centerY = MB_MIN_Y; centerY <= MB_MAX_Y; centerY++)
		{
			for (int centerZ = MB_MIN_Z; centerZ <= MB_MAX_Z; centerZ++)
			{
				for (int centerX = MB_MIN_X; centerX <= MB_MAX_X; centerX++)
				{
					if (validCenters[centerX + MB_MAX_X, centerY + MB_MAX_Y, centerZ + MB_MAX_Z])
					{
						validCenterCount++;
					}
				}
			}
		}
		// More than one surviving centre means the placement is ambiguous, for example a larger
		// block of placement cubes, so nothing is built.
		if (validCenterCount > 1)
		{
			Debug.LogWarning("Warning, OE has too many valid positions (" + validCenterCount + ")");
			return;
		}
		if (validCenterCount == 0)
		{
			return;
		}
		for (int centerY = MB_MIN_Y; centerY <= MB_MAX_Y; centerY++)
		{
			for (int centerZ = MB_MIN_Z; centerZ <= MB_MAX_Z; centerZ++)
			{
				for (int centerX = MB_MIN_X; centerX <= MB_MAX_X; centerX++)
				{
					if (validCenters[centerX + MB_MAX_X, centerY + MB_MAX_Y, centerZ + MB_MAX_Z])
					{
						if (BuildMultiBlockMachine(frustrum, lastX + centerX, lastY + centerY, lastZ + centerZ))
						{
							return;
						}
						Debug.LogError("Error, failed to build T4_PSB due to bad segment?");
					}
				}
			}
		}
		if (validCenterCount != 0)
		{
			Debug.LogError("Error, thought we found a valid position, but failed to build the T4_PSB?");
		}
	}

	/// <summary>
	/// Replaces the 27 cells around the centre with battery cubes, value 1 for the centre and 0
	/// elsewhere, matching what the constructor treats as a centre. Each distinct segment gets
	/// BeginProcessing once, and the finally block ends processing for all of them even if a build
	/// throws. A missing segment marks the result false but the rest of the cube is still built.
	/// </summary>
	public static bool BuildMultiBlockMachine(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
	{
		HashSet<Segment> hashSet = new HashSet<Segment>();
		bool result = true;
		try
		{
			WorldScript.mLocalPlayer.mResearch.GiveResearch(eCubeTypes.PowerStorageBlock_T4, 0);
			for (int i = MB_MIN_Y; i <= MB_MAX_Y; i++)
			{
				for (int j = MB_MIN_Z; j <= MB_MAX_Z; j++)
				{
					for (int k = MB_MIN_X; k <= MB_MAX_X; k++)
					{
						Segment segment = frustrum.GetSegment(centerX + k, centerY + i, centerZ + j);
						if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
						{
							result = false;
							continue;
						}
						if (!hashSet.Contains(segment))
						{
							hashSet.Add(segment);
							segment.BeginProcessing();
						}
						if (k == 0 && i == 0 && j == 0)
						{
							frustrum.Build(segment, centerX + k, centerY + i, centerZ + j, 546, 1);
						}
						else
						{
							frustrum.Build(segment, centerX + k, centerY + i, centerZ + j, 546, 0);
						}
					}
				}
			}
		}
		finally
		{
			foreach (Segment item in hashSet)
			{
				item.EndProcessing();
			}
			WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
		}
		if (!result)
		{
			Debug.LogError("Error, failed to build T4_PSB as one of it's segments wasn't valid!");
		}
		return result;
	}

	/// <summary>
	/// Deleting any linked cell tears down the whole machine through the centre. On the server it
	/// drops one item with the same cube and value that DeconstructSingleBlock builds into the
	/// other cells.
	/// </summary>
	public override void OnDelete()
	{
		base.OnDelete();
		if (mMBMState == MBMState.Linked)
		{
			if (WorldScript.mbIsServer)
			{
				ItemManager.DropNewCubeStack(600, 6, 1, mnX, mnY, mnZ, Vector3.zero);
			}
			mMBMState = MBMState.Delinking;
			if (mbIsCenter)
			{
				DeconstructMachineFromCentre(this);
			}
			else if (mLinkedCenter == null)
			{
				Debug.LogWarning("Error, T4_PSB had no linked centre, so cannot destroy linked centre?");
			}
			else
			{
				mLinkedCenter.DeconstructMachineFromCentre(this);
			}
		}
		else if (mMBMState != MBMState.Delinked)
		{
			Debug.LogWarning("Deleted T4_PSB while in state " + mMBMState);
		}
	}

	/// <summary>
	/// Only the centre shows the machine model; outer blocks keep no game object of their own.
	/// </summary>
	public override void SpawnGameObject()
	{
		mObjectType = SpawnableObjectEnum.PowerStorageBlock_MK4;
		if (mbIsCenter)
		{
			base.SpawnGameObject();
		}
	}

	/// <summary>
	/// Clearing the cached references makes UnityUpdate bind again to the next spawned object.
	/// </summary>
	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
		mRotCont = null;
		maPowerBars = null;
	}

	/// <summary>
	/// Only the centre animates. On the first frame with a game object it caches the rotator and
	/// power bars and sets the bars to zero width. Within 32 units the hum plays while charge is at
	/// least 1%; its pitch eases towards twice the smoothed bar value, and its volume ramps from 0
	/// to 1 as charge goes from 0 to 10%. Farther away it fades by 10% per frame and stops under
	/// 0.1. The audio uses the previous frame's normalised power, since that value is updated
	/// afterwards.
	/// </summary>
	public override void UnityUpdate()
	{
		if (!mbIsCenter)
		{
			return;
		}
		if (!mbLinkedToGO)
		{
			if (mWrapper == null || !mWrapper.mbHasGameObject)
			{
				return;
			}
			if (mWrapper.mGameObjectList == null)
			{
				Debug.LogError("PSB missing game object #0?");
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("PSB missing game object #0 (GO)?");
			}
			GameObject gameObject = mWrapper.mGameObjectList[0].transform.Search("_SphereHolder").gameObject;
			mRotCont = gameObject.GetComponent<RotateConstantlyScript>();
			if (mRotCont == null)
			{
				Debug.LogError("Battery has missing rotator?");
			}
			PowerStorageBar[] componentsInChildren = mWrapper.mGameObjectList[0].gameObject.GetComponentsInChildren<PowerStorageBar>();
			maPowerBars = new GameObject[componentsInChildren.Length];
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				maPowerBars[i] = componentsInChildren[i].gameObject;
				maPowerBars[i].transform.localScale = new Vector3(0f, 1f, 1f);
			}
			mbLinkedToGO = true;
		}
		AudioSource component = mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>();
		if (mDistanceToPlayer < 32f)
		{
			component.priority = (int)(mDistanceToPlayer * 8f);
			if (mrNormalisedPower < 0.01f)
			{
				if (component.isPlaying)
				{
					component.Stop();
				}
			}
			else
			{
				float targetPitch = mrPowerBarLerp * 2f;
				if (!component.isPlaying)
				{
					component.Play();
					component.pitch = targetPitch;
					component.volume = 0f;
				}
				component.pitch += (targetPitch - component.pitch) * Time.deltaTime;
				if (mrNormalisedPower < 0.1f)
				{
					component.volume = mrNormalisedPower * 10f;
				}
				else
				{
					component.volume = 1f;
				}
			}
		}
		else if (component.isPlaying)
		{
			component.volume *= 0.9f;
			if (component.volume < 0.1f)
			{
				component.Stop();
			}
		}
		mrNormalisedPower = mrCurrentPower / mrMaxPower;
		if (mDistanceToPlayer < 4f)
		{
			// Within 4 units the bar value follows the charge quickly, halving the gap each frame.
			// Farther away it closes 1/16 of the gap each frame.
			mrPowerBarLerp += (mrNormalisedPower - mrPowerBarLerp) / 2f;
		}
		else
		{
			mrPowerBarLerp += (mrNormalisedPower - mrPowerBarLerp) / 16f;
		}
		for (int j = 0; j < maPowerBars.Length; j++)
		{
			maPowerBars[j].transform.localScale = new Vector3(mrPowerBarLerp, 1f, 1f);
		}
		// Spin speed is proportional to charge; at full charge the rates are 1.125, 2.325 and 3.3
		// on X, Y and Z.
		mRotCont.XRot = 15f * mrNormalisedPower * 0.075f;
		mRotCont.YRot = 31f * mrNormalisedPower * 0.075f;
		mRotCont.ZRot = 44f * mrNormalisedPower * 0.075f;
	}

	/// <summary>
	/// Runs only on the centre, since only the centre requests low-frequency updates. Each call
	/// first advances linking or unlinking, then probes one neighbouring cell for a consumer. If
	/// there is charge it offers power once to each attached consumer in round-robin order.
	/// </summary>
	public override void LowFrequencyUpdate()
	{
		UpdatePlayerDistanceInfo();
		mnUpdates++;
		if (mnUpdates >= 25)
		{
			mnUpdates = 0;
			RequestImmediateNetworkUpdate();
		}
		if (mbIsCenter)
		{
			if (mMBMState == MBMState.ReacquiringLink)
			{
				LinkMultiBlockMachine();
			}
			if (mMBMState == MBMState.Delinking)
			{
				DeconstructMachineFromCentre(null);
			}
		}
		else
		{
			Debug.LogError("Errror, non centre T4B had LFU!");
		}
		// Deleted consumers are pruned first so that the calls below never reach an entity that
		// has gone.
		ReleaseExistingPCIs();
		if (mrCurrentPower > 0f)
		{
			LookForPCI();
			int count = mAttachedPCI.Count;
			if (count <= 0)
			{
				return;
			}
			// Calling FetchRoundRobinInventory count times visits each attached consumer once
			// while the list is unchanged, starting where the last update stopped.
			for (int i = 0; i < count; i++)
			{
				PowerConsumerInterface powerConsumerInterface = FetchRoundRobinInventory();
				if (powerConsumerInterface == null || !powerConsumerInterface.WantsPowerFromEntity(this))
				{
					continue;
				}
				float transferAmount = mrCurrentPower;
				float maximumDeliveryRate = powerConsumerInterface.GetMaximumDeliveryRate();
				float freeCapacity = powerConsumerInterface.GetRemainingPowerCapacity();
				SegmentEntity segmentEntity = powerConsumerInterface as SegmentEntity;
				// Another T4 or T5 storage block is fed only if it holds no more than this one. It
				// is then offered 1/25 of our charge, so linked batteries level out slowly; for
				// example 270000 stored gives 10800, which is then capped to the 10000 transfer
				// rate.
				if (segmentEntity.mType == eSegmentEntity.PowerStorageBlock_T4 || segmentEntity.mType == eSegmentEntity.PowerStorageBlock_T5)
				{
					float targetStoredPower = powerConsumerInterface.GetMaxPower() - powerConsumerInterface.GetRemainingPowerCapacity();
					if (targetStoredPower > mrCurrentPower)
					{
						continue;
					}
					transferAmount /= 25f;
				}
				// The amount is capped in turn by the consumer's delivery rate, our own transfer
				// rate and the consumer's free space. Charge is deducted only when DeliverPower
				// accepts it.
				if (transferAmount > maximumDeliveryRate)
				{
					transferAmount = maximumDeliveryRate;
				}
				if (transferAmount > mrMaxTransferRate)
				{
					transferAmount = mrMaxTransferRate;
				}
				if (transferAmount > freeCapacity)
				{
					transferAmount = freeCapacity;
				}
				if (transferAmount > 0f && powerConsumerInterface.DeliverPower(transferAmount))
				{
					mrCurrentPower -= transferAmount;
					MarkDirtyDelayed();
				}
			}
			return;
		}
	}

	/// <summary>
	/// Returns the next cell just outside the 3x3x3 cube, relative to the centre, and advances the
	/// cursor. Sides 0 to 5 are the -X, +X, +Z, -Z, -Y and +Y faces, 9 cells each, so a full sweep
	/// takes 54 calls. For example side 0 with index 4 gives y=0, z=0 and x=-2, the cell directly
	/// beside the centre. The local copy of the index is reused to hold the face's cell count for
	/// the wrap check.
	/// </summary>
	private void RoundRobinSide(out int y, out int x, out int z)
	{
		int mnCurrentSideIndex = this.mnCurrentSideIndex;
		if (mnCurrentSide == 0)
		{
			y = mnCurrentSideIndex / MB_Z + MB_MIN_Y;
			x = MB_MIN_X - 1;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			mnCurrentSideIndex = MB_Y * MB_Z;
		}
		else if (mnCurrentSide == 1)
		{
			y = mnCurrentSideIndex / MB_Z + MB_MIN_Y;
			x = MB_MAX_X + 1;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			mnCurrentSideIndex = MB_Y * MB_Z;
		}
		else if (mnCurrentSide == 2)
		{
			y = mnCurrentSideIndex / MB_X + MB_MIN_Y;
			x = mnCurrentSideIndex % MB_X + MB_MIN_X;
			z = MB_MAX_Z + 1;
			mnCurrentSideIndex = MB_Y * MB_X;
		}
		else if (mnCurrentSide == 3)
		{
			y = mnCurrentSideIndex / MB_X + MB_MIN_Y;
			x = mnCurrentSideIndex % MB_X + MB_MIN_X;
			z = MB_MIN_Z - 1;
			mnCurrentSideIndex = MB_Y * MB_X;
		}
		else if (mnCurrentSide == 4)
		{
			y = MB_MIN_Y - 1;
			x = mnCurrentSideIndex / MB_Z + MB_MIN_X;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			mnCurrentSideIndex = MB_X * MB_Z;
		}
		else
		{
			y = MB_MAX_Y + 1;
			x = mnCurrentSideIndex / MB_Z + MB_MIN_X;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			mnCurrentSideIndex = MB_X * MB_Z;
		}
		this.mnCurrentSideIndex++;
		if (this.mnCurrentSideIndex == mnCurrentSideIndex)
		{
			this.mnCurrentSideIndex = 0;
			mnCurrentSide = (mnCurrentSide + 1) % 6;
		}
	}

	/// <summary>
	/// Stepping i back after RemoveAt keeps the element that moved into slot i from being skipped.
	/// </summary>
	private void ReleaseExistingPCIs()
	{
		for (int i = 0; i < mAttachedPCI.Count; i++)
		{
			PowerConsumerInterface powerConsumerInterface = mAttachedPCI[i];
			if (powerConsumerInterface != null)
			{
				if ((powerConsumerInterface as SegmentEntity).mbDelete)
				{
					mAttachedPCI.RemoveAt(i);
					i--;
				}
				continue;
			}
			mAttachedPCI.RemoveAt(i);
			i--;
		}
	}

	/// <summary>
	/// Checks one neighbouring cell per call and adds any power consumer found there, unless it is
	/// already attached. Deleted entries met during the duplicate scan are pruned as well.
	/// </summary>
	private void LookForPCI()
	{
		int y;
		int x;
		int z;
		RoundRobinSide(out y, out x, out z);
		long checkX = x + mnX;
		long checkY = y + mnY;
		long checkZ = z + mnZ;
		Segment segment = AttemptGetSegment(checkX, checkY, checkZ);
		if (segment == null)
		{
			return;
		}
		ushort cube = segment.GetCube(checkX, checkY, checkZ);
		if (!CubeHelper.HasEntity(cube))
		{
			return;
		}
		SegmentEntity segmentEntity = segment.SearchEntity(checkX, checkY, checkZ);
		PowerConsumerInterface powerConsumerInterface = segmentEntity as PowerConsumerInterface;
		for (int i = 0; i < mAttachedPCI.Count; i++)
		{
			PowerConsumerInterface powerConsumerInterface2 = mAttachedPCI[i];
			if (powerConsumerInterface2 != null)
			{
				if ((powerConsumerInterface2 as SegmentEntity).mbDelete)
				{
					mAttachedPCI.RemoveAt(i);
					i--;
				}
				else if (powerConsumerInterface2 == powerConsumerInterface)
				{
					powerConsumerInterface = null;
				}
			}
		}
		if (powerConsumerInterface != null)
		{
			mAttachedPCI.Add(powerConsumerInterface);
		}
	}

	private PowerConsumerInterface FetchRoundRobinInventory()
	{
		if (mAttachedPCI.Count == 0)
		{
			return null;
		}
		if (mnInventoryRoundRobinPosition >= mAttachedPCI.Count)
		{
			mnInventoryRoundRobinPosition = 0;
		}
		return mAttachedPCI[mnInventoryRoundRobinPosition++];
	}

	/// <summary>
	/// Flags both the entity and its segment, and queues the segment with the updater only if it is
	/// not already queued.
	/// </summary>
	private void RequestLowFrequencyUpdates()
	{
		if (!mbNeedsLowFrequencyUpdate)
		{
			mbNeedsLowFrequencyUpdate = true;
			mSegment.mbNeedsLowFrequencyUpdate = true;
			if (!mSegment.mbIsQueuedForUpdate)
			{
				WorldScript.instance.mSegmentUpdater.AddSegment(mSegment);
			}
		}
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// Save format: centre flag and the three link coordinates, then the stored power only for the
	/// centre. Read must follow the same order.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		writer.Write(mbIsCenter);
		writer.Write(mLinkX);
		writer.Write(mLinkY);
		writer.Write(mLinkZ);
		if (mbIsCenter)
		{
			writer.Write(mrCurrentPower);
		}
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		mbIsCenter = reader.ReadBoolean();
		mLinkX = reader.ReadInt64();
		mLinkY = reader.ReadInt64();
		mLinkZ = reader.ReadInt64();
		// Every loaded block starts unlinked; only the centre requests updates, so it relinks the
		// outer blocks on its next LowFrequencyUpdate.
		mMBMState = MBMState.ReacquiringLink;
		if (mbIsCenter)
		{
			mrCurrentPower = reader.ReadSingle();
			// Loaded charge is clamped to 0..mrMaxPower.
			if (mrCurrentPower < 0f)
			{
				mrCurrentPower = 0f;
			}
			if (mrCurrentPower > mrMaxPower)
			{
				mrCurrentPower = mrMaxPower;
			}
			RequestLowFrequencyUpdates();
		}
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	/// <summary>
	/// The four power methods forward to the linked centre when there is one, so a consumer
	/// touching any outer face sees the whole machine's capacity.
	/// </summary>
	public float GetRemainingPowerCapacity()
	{
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.GetRemainingPowerCapacity();
		}
		return mrMaxPower - mrCurrentPower;
	}

	public float GetMaximumDeliveryRate()
	{
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.GetMaximumDeliveryRate();
		}
		return mrMaxTransferRate;
	}

	public float GetMaxPower()
	{
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.GetMaxPower();
		}
		return mrMaxPower;
	}

	public bool DeliverPower(float amount)
	{
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.DeliverPower(amount);
		}
		if (!mbIsCenter)
		{
			Debug.Log("t4b derp");
		}
		// An amount larger than the free space is rejected whole, not partly stored; callers cap
		// the amount to GetRemainingPowerCapacity first.
		if (amount > GetRemainingPowerCapacity())
		{
			return false;
		}
		mrCurrentPower += amount;
		MarkDirtyDelayed();
		return true;
	}

	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		// The centre always accepts power; an outer block accepts only through a linked centre.
		return mbIsCenter || (mLinkedCenter != null && mLinkedCenter.WantsPowerFromEntity(entity));
	}

	/// <summary>
	/// Only the centre gets a holobase entity, scaled by 3 to cover the full 3x3x3 machine.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters parameters = new HolobaseEntityCreationParameters(this);
		if (mbIsCenter)
		{
			HolobaseVisualisationParameters holobaseVisualisationParameters = parameters.AddVisualisation(holobase.PowerStorage);
			holobaseVisualisationParameters.Scale = new Vector3(3f, 3f, 3f);
			holobaseVisualisationParameters.Color = new Color(1f, 0.7f, 0.1f);
		}
		else
		{
			return null;
		}
		return holobase.CreateHolobaseEntity(parameters);
	}
}
