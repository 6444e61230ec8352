/*
 * Runs a 9 by 13 by 9 multi-block power store. CheckForCompletedMachine scans placement blocks
 * around a newly placed block and finds the single centre whose footprint is fully covered.
 * BuildMultiBlockMachine then writes transmitter blocks over that footprint. The centre block,
 * built with value 1, takes low-frequency updates that link every other block to it, charge and
 * drain power, and tear the machine down; non-centre blocks forward power calls to their linked
 * centre. Static fields share the centre's position, ready and discharge flags and power.
 * UnityUpdate drives the visual effects from that state, and Write and Read persist the link
 * position and, for the centre, its power.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class OrbitalEnergyTransmitter : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// Cube value that marks a placement block as part of this machine; IsCubeThisMachine and
	/// CheckForCompletedMachine compare against the same number 5 as a literal.
	/// </summary>
	public const ushort PLACEMENT_VALUE = 5;

	public const ushort COMPONENT_VALUE = 0;

	/// <summary>
	/// The constructor treats a block with this value as the centre; BuildMultiBlockMachine writes
	/// it for the middle cell and 0 for all others.
	/// </summary>
	public const ushort CENTER_VALUE = 1;

	public const string SHORT_NAME = "OET";

	public const ushort CUBE_TYPE = eCubeTypes.OrbitalEnergyTransmitter;

	public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.OrbitalEnergyTransmitter;

	public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.OrbitalEnergyTransmitter;

	/// <summary>
	/// True only for the block built with value 1; only this block requests low-frequency updates,
	/// stores power and saves power data.
	/// </summary>
	public bool mbIsCenter;

	/// <summary>
	/// Set on non-centre blocks by AttachToCentreBlock and left null on the centre, which is why
	/// the power methods forward only when it is set.
	/// </summary>
	public OrbitalEnergyTransmitter mLinkedCenter;

	public MachineEntity.MBMState mMBMState;

	/// <summary>
	/// Saved centre position, compared in AttachToCentreBlock so that graphics and saves refresh
	/// only when it changes.
	/// </summary>
	public long mLinkX;

	public long mLinkY;

	public long mLinkZ;

	/// <summary>
	/// Position of the most recently constructed centre, written by its constructor and shared by
	/// all instances.
	/// </summary>
	public static long OET_X = WorldScript.mDefaultOffset;

	public static long OET_Y = WorldScript.mDefaultOffset;

	public static long OET_Z = WorldScript.mDefaultOffset;

	/// <summary>
	/// Face (0 to 5) and cell index within that face, used as the cursor for RoundRobinSide's walk
	/// over the cells touching the machine.
	/// </summary>
	public int mnCurrentSide;

	public int mnCurrentSideIndex;

	private int mnInventoryRoundRobinPosition;

	/// <summary>
	/// Static, so every block sees one charge state; set when the centre reaches full power in
	/// survival mode and saved by the centre.
	/// </summary>
	public static bool mbReadyToFire;

	/// <summary>
	/// While set, the centre refuses power and drains 2% per update until its power is below 100,
	/// and then the flag is cleared.
	/// </summary>
	public static bool mbRequestDischarge;

	/// <summary>
	/// Copy of the centre's power, refreshed on each low-frequency update; it stays -1 until the
	/// first update.
	/// </summary>
	public static float mrGlobalPower = -1f;

	public static float mrMaxPower = 100000000f;

	/// <summary>
	/// Hoppers found by LookForInventories; deleted ones are pruned lazily during later scans.
	/// </summary>
	public List<StorageHopper> mExtractInventories = new List<StorageHopper>();

	/// <summary>
	/// False until UnityUpdate finds the child objects of the spawned model; DropGameObject resets
	/// it so they are searched again.
	/// </summary>
	private bool mbLinkedToGO;

	private int mnUpdates;

	private GameObject mMesh;

	private GameObject mCentralPowerBeam;

	private GameObject mPowerParticles;

	private GameObject mChargeParticles;

	private GameObject mChargeEffect;

	/// <summary>
	/// Static, so all instances reuse one material, which is passed back into
	/// AsyncTextureLoader.LoadMaterial.
	/// </summary>
	public static Material mMaterial;

	private GameObject mChargeGlow;

	private GameObject mFailMesh;

	private ParticleSystem mFailParticles;

	/// <summary>
	/// Smoothed glow level that chases the charge fraction; every shader value set in UnityUpdate
	/// is derived from it.
	/// </summary>
	private float mrMainGlow;

	public float mrPowerDelta;

	/// <summary>
	/// Smoothed per-update power change divided by the update time step; a value above 1 counts as
	/// charging.
	/// </summary>
	public float mrPowerDeltaPPS;

	public float mrPreviousPower;

	public string FriendlyState = "Unknown state!";

	public float mrCurrentPower = -1f;

	public float mrMaxTransferRate = 100000f;

	/// <summary>
	/// Machine footprint in cubes. Integer halving gives offsets -4..4 in X and Z and -6..6 in Y
	/// around the centre.
	/// </summary>
	private static int MB_X = 9;

	private static int MB_Y = 13;

	private static int MB_Z = 9;

	private static int MB_MIN_X = -(MB_X / 2);

	private static int MB_MIN_Y = -(MB_Y / 2);

	private static int MB_MIN_Z = -(MB_Z / 2);

	private static int MB_MAX_X = -MB_MIN_X;

	private static int MB_MAX_Y = -MB_MIN_Y;

	private static int MB_MAX_Z = -MB_MIN_Z;

	/// <summary>
	/// Twice the half-size is the furthest a cube can be from a newly placed block and still share
	/// a footprint with it: 8 in X and Z, 12 in Y.
	/// </summary>
	private static int MB_OUTER_X = MB_MAX_X * 2;

	private static int MB_OUTER_Y = MB_MAX_Y * 2;

	private static int MB_OUTER_Z = MB_MAX_Z * 2;

	public OrbitalEnergyTransmitter(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.OrbitalEnergyTransmitter, SpawnableObjectEnum.OrbitalEnergyTransmitter, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		// Every block starts waiting to be linked. Only the centre requests updates, runs Unity
		// updates and publishes its position, and its ReacquiringLink state makes the next update
		// link all other blocks.
		mMBMState = MachineEntity.MBMState.WaitingForLink;
		if (lValue == 1)
		{
			mbIsCenter = true;
			mMBMState = MachineEntity.MBMState.ReacquiringLink;
			RequestLowFrequencyUpdates();
			mbNeedsUnityUpdate = true;
			Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eSplittheSky);
			OET_X = x;
			OET_Y = y;
			OET_Z = z;
		}
	}

	/// <summary>
	/// Converts every other transmitter block in the footprint, skipping deletedBlock because it is
	/// already being removed, then converts the centre unless the centre is that block. If any
	/// segment is missing or not ready, it stops, sets Delinking and requests updates, so
	/// LowFrequencyUpdate retries with a null deletedBlock.
	/// </summary>
	private void DeconstructMachineFromCentre(OrbitalEnergyTransmitter deletedBlock)
	{
		Debug.LogWarning("Deconstructing OET into placement blocks");
		for (int i = MB_MIN_Y; i <= MB_MAX_Y; i++)
		{
			for (int j = MB_MIN_Z; j <= MB_MAX_Z; j++)
			{
				for (int k = MB_MIN_X; k <= MB_MAX_X; k++)
				{
					long cubeX = mnX + k;
					long cubeY = mnY + i;
					long cubeZ = mnZ + j;
					if (k == 0 && i == 0 && j == 0)
					{
						continue;
					}
					if (deletedBlock != null && cubeX == deletedBlock.mnX && cubeY == deletedBlock.mnY && cubeZ == deletedBlock.mnZ)
					{
						continue;
					}
					Segment segment = WorldScript.instance.GetSegment(cubeX, cubeY, cubeZ);
					if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
					{
						mMBMState = MachineEntity.MBMState.Delinking;
						RequestLowFrequencyUpdates();
						return;
					}
					ushort cube = segment.GetCube(cubeX, cubeY, cubeZ);
					if (cube == eCubeTypes.OrbitalEnergyTransmitter)
					{
						OrbitalEnergyTransmitter orbitalEnergyTransmitter = segment.FetchEntity(eSegmentEntity.OrbitalEnergyTransmitter, cubeX, cubeY, cubeZ) as OrbitalEnergyTransmitter;
						if (orbitalEnergyTransmitter == null)
						{
							Debug.LogWarning("Failed to refind a OET entity? wut?");
						}
						else
						{
							orbitalEnergyTransmitter.DeconstructSingleBlock();
						}
					}
				}
			}
		}
		if (this != deletedBlock)
		{
			DeconstructSingleBlock();
		}
	}

	/// <summary>
	/// Sets Delinked first, so that if OnDelete runs for this block it neither starts another
	/// teardown nor logs a warning. It then asks the world to rebuild the cell.
	/// </summary>
	private void DeconstructSingleBlock()
	{
		mMBMState = MachineEntity.MBMState.Delinked;
		WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, 600, 5);
	}

	/// <summary>
	/// Run by the centre while in ReacquiringLink. A missing segment or entity returns early
	/// without changing state, so the next low-frequency update tries again. Blocks already linked
	/// to this centre are skipped. Only a full pass over all 9*13*9 - 1 = 1052 other cells reaches
	/// ContructionFinished, which sets Linked and ends the attempts.
	/// </summary>
	private void LinkMultiBlockMachine()
	{
		for (int i = MB_MIN_Y; i <= MB_MAX_Y; i++)
		{
			for (int j = MB_MIN_Z; j <= MB_MAX_Z; j++)
			{
				for (int k = MB_MIN_X; k <= MB_MAX_X; k++)
				{
					long cubeX = mnX + k;
					long cubeY = mnY + i;
					long cubeZ = mnZ + j;
					if (k == 0 && i == 0 && j == 0)
					{
						continue;
					}
					Segment segment = AttemptGetSegment(cubeX, cubeY, cubeZ);
					if (segment == null)
					{
						return;
					}
					ushort cube = segment.GetCube(cubeX, cubeY, cubeZ);
					if (cube == eCubeTypes.OrbitalEnergyTransmitter)
					{
						OrbitalEnergyTransmitter orbitalEnergyTransmitter = segment.FetchEntity(eSegmentEntity.OrbitalEnergyTransmitter, cubeX, cubeY, cubeZ) as OrbitalEnergyTransmitter;
						if (orbitalEnergyTransmitter == null)
						{
							return;
						}
						if (orbitalEnergyTransmitter.mMBMState == MachineEntity.MBMState.Linked && orbitalEnergyTransmitter.mLinkedCenter == this)
						{
							continue;
						}
						orbitalEnergyTransmitter.mMBMState = MachineEntity.MBMState.Linked;
						orbitalEnergyTransmitter.AttachToCentreBlock(this);
					}
					else
					{
						// A non-transmitter cube inside the footprint is logged, but linking
						// continues.
						Debug.LogWarning("Found badly formed OET?");
					}
				}
			}
		}
		Debug.Log("OET successfully linked to all sides!");
		ContructionFinished();
		DropExtraSegments(null);
	}

	private void ContructionFinished()
	{
		FriendlyState = "OET Constructed!";
		mMBMState = MachineEntity.MBMState.Linked;
		mSegment.RequestRegenerateGraphics();
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Links a non-centre block to the centre and sets Linked, so that OnDelete on this block tears
	/// the machine down through this centre.
	/// </summary>
	private void AttachToCentreBlock(OrbitalEnergyTransmitter centerBlock)
	{
		if (centerBlock == null)
		{
			Debug.LogError("Error, can't set side - requested centre is null!");
		}
		mMBMState = MachineEntity.MBMState.Linked;
		// The graphics and save data are refreshed only when the stored link position changes.
		if (mLinkX != centerBlock.mnX || mLinkY != centerBlock.mnY || mLinkZ != centerBlock.mnZ)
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
	/// Counts the consecutive cubes past the start, stepping by (x, y, z), that are this machine's
	/// placement blocks. It stops at the first other cube or after 100 steps.
	/// </summary>
	private static int GetExtents(int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum)
	{
		long cubeX = lastX;
		long cubeY = lastY;
		long cubeZ = lastZ;
		int extent = 0;
		for (int i = 0; i < 100; i++)
		{
			cubeX += x;
			cubeY += y;
			cubeZ += z;
			if (IsCubeThisMachine(cubeX, cubeY, cubeZ, frustrum))
			{
				extent++;
				continue;
			}
			break;
		}
		return extent;
	}

	/// <summary>
	/// True only for a placement block with value 5 in a ready, undestroyed segment; cubes in
	/// unloaded segments count as not part of the machine.
	/// </summary>
	private static bool IsCubeThisMachine(long checkX, long checkY, long checkZ, WorldFrustrum frustrum)
	{
		Segment segment = frustrum.GetSegment(checkX, checkY, checkZ);
		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return false;
		}
		if (segment.GetCube(checkX, checkY, checkZ) != eCubeTypes.MachinePlacementBlock)
		{
			return false;
		}
		ushort mValue = segment.GetCubeData(checkX, checkY, checkZ).mValue;
		if (mValue != 5)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Called with the position of a newly placed block. It first rejects quickly: the contiguous
	/// run through that block must be at least 9, 13 and 9 long on the three axes. For example, 3
	/// blocks to the left and 5 to the right give 3+5+1 = 9 in X. Then every centre offset within a
	/// footprint around the block starts as a candidate.
	/// </summary>
	public static void CheckForCompletedMachine(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
	{
		// Checks that halving the sizes kept them odd: -(-4) + 4 + 1 = 9 in X.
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
		int spanX = GetExtents(-1, 0, 0, lastX, lastY, lastZ, frustrum);
		spanX += GetExtents(1, 0, 0, lastX, lastY, lastZ, frustrum);
		spanX++;
		if (MB_X > spanX)
		{
			return;
		}
		int spanY = GetExtents(0, -1, 0, lastX, lastY, lastZ, frustrum);
		spanY += GetExtents(0, 1, 0, lastX, lastY, lastZ, frustrum);
		spanY++;
		if (MB_Y > spanY)
		{
			return;
		}
		int spanZ = GetExtents(0, 0, -1, lastX, lastY, lastZ, frustrum);
		spanZ += GetExtents(0, 0, 1, lastX, lastY, lastZ, frustrum);
		spanZ++;
		if (MB_Z > spanZ)
		{
			return;
		}
		Debug.LogWarning("OET is detecting test span of " + spanX + ":" + spanY + ":" + spanZ);
		bool[,,] candidateCentres = new bool[MB_X, MB_Y, MB_Z];
		for (int i = MB_MIN_Y; i <= MB_MAX_Y; i++)
		{
			for (int j = MB_MIN_Z; j <= MB_MAX_Z; j++)
			{
				for (int k = MB_MIN_X; k <= MB_MAX_X; k++)
				{
					candidateCentres[k + MB_MAX_X, i + MB_MAX_Y, j + MB_MAX_Z] = true;
				}
			}
		}
		// Each cube up to 8, 12 and 8 away that is not a placement block rules out every centre
		// whose footprint would contain it. Any unready segment in this 17 by 25 by 17 region
		// aborts the check. The placed block itself is skipped.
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
						if (mValue == 5)
						{
							isPlacementBlock = true;
						}
					}
					if (isPlacementBlock)
					{
						continue;
					}
					// Centre offset = cube offset + footprint offset. For example, a non-placement
					// cube at n = 5 removes the candidate centres with X offsets 1 to 4.
					for (int toCentreY = MB_MIN_Y; toCentreY <= MB_MAX_Y; toCentreY++)
					{
						for (int toCentreZ = MB_MIN_Z; toCentreZ <= MB_MAX_Z; toCentreZ++)
						{
							for (int toCentreX = MB_MIN_X; toCentreX <= MB_MAX_X; toCentreX++)
							{
								int centreX = n + toCentreX;
								int centreY = l + toCentreY;
								int centreZ = m + toCentreZ;
								if (centreX >= MB_MIN_X && centreX <= MB_MAX_X && centreY >= MB_MIN_Y && centreY <= MB_MAX_Y && centreZ >= MB_MIN_Z && centreZ <= MB_MAX_Z)
								{
									candidateCentres[centreX + MB_MAX_X, centreY + MB_MAX_Y, centreZ + MB_MAX_Z] = false;
								}
							}
						}
					}
				}
			}
		}
		int validCentreCount = 0;
		for (int centreY = MB_MIN_Y; centreY <= MB_MAX_Y; centreY++)
		{
			for (int centreZ = MB_MIN_Z; centreZ <= MB_MAX_Z; centreZ++)
			{
				for (int centreX = MB_MIN_X; centreX <= MB_MAX_X; centreX++)
				{
					if (candidateCentres[centreX + MB_MAX_X, centreY + MB_MAX_Y, centreZ + MB_MAX_Z])
					{
						validCentreCount++;
					}
				}
			}
		}
		// More than one surviving centre means the placement blocks could form several machines,
		// so nothing is built; zero surviving centres means the footprint is incomplete.
		if (validCentreCount > 1)
		{
			Debug.LogWarning("Warning, OE has too many valid positions (" + validCentreCount + ")");
			return;
		}
		if (validCentreCount == 0)
		{
			return;
		}
		// Exactly one candidate remains at this point, and the loop returns once that build
		// succeeds.
		for (int centreY = MB_MIN_Y; centreY <= MB_MAX_Y; centreY++)
		{
			for (int centreZ = MB_MIN_Z; centreZ <= MB_MAX_Z; centreZ++)
			{
				for (int centreX = MB_MIN_X; centreX <= MB_MAX_X; centreX++)
				{
					if (candidateCentres[centreX + MB_MAX_X, centreY + MB_MAX_Y, centreZ + MB_MAX_Z])
					{
						if (BuildMultiBlockMachine(frustrum, lastX + centreX, lastY + centreY, lastZ + centreZ))
						{
							return;
						}
						Debug.LogError("Error, failed to build OET due to bad segment?");
					}
				}
			}
		}
		if (validCentreCount != 0)
		{
			Debug.LogError("Error, thought we found a valid position, but failed to build the OET?");
		}
	}

	/// <summary>
	/// Grants the transmitter research, then writes a transmitter cube into every footprint cell,
	/// with value 1 at the centre and 0 elsewhere. Each distinct segment gets BeginProcessing once.
	/// The finally block ends processing on all of them and wakes the node worker even if a build
	/// throws. Unready segments are skipped but make the result false, while the other cells are
	/// still built.
	/// </summary>
	public static bool BuildMultiBlockMachine(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
	{
		HashSet<Segment> hashSet = new HashSet<Segment>();
		bool result = true;
		try
		{
			WorldScript.mLocalPlayer.mResearch.GiveResearch(eCubeTypes.OrbitalEnergyTransmitter, 0);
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
							frustrum.Build(segment, centerX + k, centerY + i, centerZ + j, 544, 1);
						}
						else
						{
							frustrum.Build(segment, centerX + k, centerY + i, centerZ + j, 544, 0);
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
			Debug.LogError("Error, failed to build OET as one of it's segments wasn't valid!");
		}
		return result;
	}

	/// <summary>
	/// Only a linked block starts a teardown. On the server it drops a cube stack first. The centre
	/// then tears the machine down directly, or a non-centre block does so through its linked
	/// centre. Either way the deleted block passes itself, so its own cell is skipped.
	/// </summary>
	public override void OnDelete()
	{
		base.OnDelete();
		if (mMBMState == MachineEntity.MBMState.Linked)
		{
			if (WorldScript.mbIsServer)
			{
				ItemManager.DropNewCubeStack(600, 5, 1, mnX, mnY, mnZ, Vector3.zero);
			}
			mMBMState = MachineEntity.MBMState.Delinking;
			if (mbIsCenter)
			{
				DeconstructMachineFromCentre(this);
				mrCurrentPower = 0f;
			}
			else if (mLinkedCenter == null)
			{
				Debug.LogWarning("Error, OET had no linked centre, so cannot destroy linked centre?");
			}
			else
			{
				mLinkedCenter.DeconstructMachineFromCentre(this);
			}
		}
		else if (mMBMState != MachineEntity.MBMState.Delinked)
		{
			Debug.LogWarning("Deleted OET while in state " + mMBMState);
		}
	}

	/// <summary>
	/// Only the centre spawns the model, so only the centre has visuals to update.
	/// </summary>
	public override void SpawnGameObject()
	{
		mObjectType = SpawnableObjectEnum.OrbitalEnergyTransmitter;
		if (mbIsCenter)
		{
			base.SpawnGameObject();
		}
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
	}

	/// <summary>
	/// The first frame after the model exists only caches its child objects and returns; later
	/// frames animate. While charging, the glow rises by the frame time until it passes the charge
	/// fraction; otherwise it shrinks by 10% per frame while it is above that fraction. For
	/// example, 50,000,000 of 100,000,000 power gives a target of 0.5.
	/// </summary>
	public override void UnityUpdate()
	{
		if (!mbLinkedToGO)
		{
			if (mWrapper == null)
			{
				return;
			}
			if (mWrapper.mGameObjectList == null)
			{
				Debug.Log("Vat has no mGameObjectList list?");
				return;
			}
			if (mWrapper.mGameObjectList[0] == null)
			{
				Debug.Log("Vat has no mGameObjectList at [0]?");
				return;
			}
			mbLinkedToGO = true;
			mMesh = mWrapper.mGameObjectList[0].transform.Search("OET GFX").gameObject;
			mMaterial = AsyncTextureLoader.LoadMaterial(mMesh, "MultiBlockTextures/Energy Transmitter Diffuse", false, mMaterial);
			mChargeEffect = mWrapper.mGameObjectList[0].transform.Search("_ChargeEffect").gameObject;
			mFailMesh = mWrapper.mGameObjectList[0].transform.Search("FailMesh").gameObject;
			mFailMesh.SetActive(value: false);
			mFailParticles = mWrapper.mGameObjectList[0].transform.Search("FailParticles").GetComponent<ParticleSystem>();
			mFailParticles.emissionRate = 0f;
			mCentralPowerBeam = mWrapper.mGameObjectList[0].transform.Search("_Laser").gameObject;
			mChargeGlow = mWrapper.mGameObjectList[0].transform.Search("ChargeGlow").gameObject;
			return;
		}
		float chargeFraction = mrCurrentPower / mrMaxPower;
		if (mrPowerDeltaPPS > 1f)
		{
			if (mrMainGlow < chargeFraction)
			{
				mrMainGlow += Time.deltaTime;
			}
			mChargeEffect.SetActive(value: true);
		}
		else
		{
			if (mrMainGlow > chargeFraction)
			{
				mrMainGlow *= 0.9f;
			}
			mChargeEffect.SetActive(value: false);
		}
		// Once the machine is ready to fire, the glow drains quickly toward 0.25.
		if (mbReadyToFire && mrMainGlow > 0.25f)
		{
			mrMainGlow -= Time.deltaTime * 2f;
		}
		MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();
		materialPropertyBlock.AddFloat("_GlowMult", mrMainGlow * 8f);
		mMesh.GetComponent<Renderer>().SetPropertyBlock(materialPropertyBlock);
		materialPropertyBlock.Clear();
		materialPropertyBlock.AddColor("_Color", new Color(mrMainGlow * 1f, mrMainGlow * 128f, mrMainGlow * 128f, mrMainGlow * mrMainGlow));
		mChargeGlow.GetComponent<Renderer>().SetPropertyBlock(materialPropertyBlock);
		// Failure effects show while the machine is not ready to fire and either the central power
		// hub is destroyed or a discharge is requested. The particle rate climbs by 1 per frame up
		// to 2500 times the glow, for example 1250 at a glow of 0.5.
		if (!mbReadyToFire && (CentralPowerHub.Destroyed || mbRequestDischarge))
		{
			if (mFailParticles.emissionRate < mrMainGlow * 2500f)
			{
				mFailParticles.emissionRate += 1f;
			}
			else
			{
				mFailParticles.emissionRate = mrMainGlow * 2500f;
			}
			materialPropertyBlock.Clear();
			materialPropertyBlock.AddColor("_Color", new Color(mrMainGlow * 64f, mrMainGlow * 64f, mrMainGlow * 64f, mrMainGlow * 4f));
			mFailMesh.SetActive(value: true);
			mFailMesh.GetComponent<Renderer>().SetPropertyBlock(materialPropertyBlock);
		}
		else
		{
			mFailParticles.emissionRate = 0f;
			mFailMesh.SetActive(value: false);
		}
		if (mbReadyToFire)
		{
			mCentralPowerBeam.SetActive(value: true);
		}
		else
		{
			mCentralPowerBeam.SetActive(value: false);
		}
	}

	/// <summary>
	/// Smooths the per-update power change as an exponential average with weight 1/5. Starting from
	/// a delta of 0, a change of 100 moves it to 20, and a second change of 100 moves it to 36.
	/// Non-centre blocks never request these updates, hence the error below.
	/// </summary>
	public override void LowFrequencyUpdate()
	{
		float powerChange = mrCurrentPower - mrPreviousPower;
		mrPowerDelta += (powerChange - mrPowerDelta) / 5f;
		mrPowerDeltaPPS = mrPowerDelta / LowFrequencyThread.mrPreviousUpdateTimeStep;
		mrPreviousPower = mrCurrentPower;
		UpdatePlayerDistanceInfo();
		mnUpdates++;
		if (mbIsCenter)
		{
			if (mMBMState == MachineEntity.MBMState.ReacquiringLink)
			{
				LinkMultiBlockMachine();
			}
			if (mMBMState == MachineEntity.MBMState.Delinking)
			{
				DeconstructMachineFromCentre(null);
			}
			// Full charge in survival mode sets the static ready flag; nothing here clears it.
			if (mrCurrentPower >= mrMaxPower && !mbRequestDischarge && WorldScript.meGameMode == eGameMode.eSurvival)
			{
				PlayerStats.instance.ChargedOET();
				mbReadyToFire = true;
				MarkDirtyDelayed();
			}
			// After more than 120 updates, a linked centre that is not ready to fire, or has a
			// discharge request, drains 2% per update once the hub is destroyed or a discharge is
			// requested; for example, 1000 becomes 980. Below 100 the request clears, but the
			// power keeps decaying while the hub stays destroyed.
			if ((!mbReadyToFire || mbRequestDischarge) && mnUpdates > 120 && mMBMState == MachineEntity.MBMState.Linked && CentralPowerHub.mnCPH_X != 0L && (CentralPowerHub.Destroyed || mbRequestDischarge))
			{
				if (mrCurrentPower < 100f)
				{
					mbRequestDischarge = false;
				}
				mrCurrentPower *= 0.98f;
			}
			mrGlobalPower = mrCurrentPower;
		}
		else
		{
			Debug.LogError("Errror, non centre OET had LFU!");
		}
	}

	/// <summary>
	/// Returns the next cell just outside one face of the footprint, relative to the centre, and
	/// advances the cursor. Faces 0 and 1 lie at X -5 and 5, faces 2 and 3 at Z 5 and -5, each with
	/// 117 cells. Faces 4 and 5 lie at Y -7 and 7, with 81 cells each. Index 10 on face 0 gives y =
	/// 10/9 - 6 = -5 and z = 10%9 - 4 = -3.
	/// </summary>
	private void RoundRobinSide(out int y, out int x, out int z)
	{
		int sideCellCount = 9;
		if (mnCurrentSide == 0)
		{
			y = mnCurrentSideIndex / MB_Z + MB_MIN_Y;
			x = MB_MIN_X - 1;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			sideCellCount = MB_Y * MB_Z;
		}
		else if (mnCurrentSide == 1)
		{
			y = mnCurrentSideIndex / MB_Z + MB_MIN_Y;
			x = MB_MAX_X + 1;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			sideCellCount = MB_Y * MB_Z;
		}
		else if (mnCurrentSide == 2)
		{
			y = mnCurrentSideIndex / MB_X + MB_MIN_Y;
			x = mnCurrentSideIndex % MB_X + MB_MIN_X;
			z = MB_MAX_Z + 1;
			sideCellCount = MB_Y * MB_X;
		}
		else if (mnCurrentSide == 3)
		{
			y = mnCurrentSideIndex / MB_X + MB_MIN_Y;
			x = mnCurrentSideIndex % MB_X + MB_MIN_X;
			z = MB_MIN_Z - 1;
			sideCellCount = MB_Y * MB_X;
		}
		else if (mnCurrentSide == 4)
		{
			y = MB_MIN_Y - 1;
			x = mnCurrentSideIndex / MB_Z + MB_MIN_X;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			sideCellCount = MB_X * MB_Z;
		}
		else
		{
			y = MB_MAX_Y + 1;
			x = mnCurrentSideIndex / MB_Z + MB_MIN_X;
			z = mnCurrentSideIndex % MB_Z + MB_MIN_Z;
			sideCellCount = MB_X * MB_Z;
		}
		mnCurrentSideIndex++;
		if (mnCurrentSideIndex == sideCellCount)
		{
			mnCurrentSideIndex = 0;
			mnCurrentSide = (mnCurrentSide + 1) % 6;
		}
	}

	/// <summary>
	/// Checks one boundary cell per call, so sweeping all six faces takes 630 calls. A storage
	/// hopper found there is added unless it is already listed. Deleted hoppers met in the list are
	/// removed in place, with i stepped back so that no entry is skipped.
	/// </summary>
	private void LookForInventories()
	{
		RoundRobinSide(out var y, out var x, out var z);
		long cubeX = x + mnX;
		long cubeY = y + mnY;
		long cubeZ = z + mnZ;
		Segment segment = AttemptGetSegment(cubeX, cubeY, cubeZ);
		if (segment == null)
		{
			return;
		}
		ushort cube = segment.GetCube(cubeX, cubeY, cubeZ);
		if (!CubeHelper.HasEntity(cube))
		{
			return;
		}
		SegmentEntity segmentEntity = segment.SearchEntity(cubeX, cubeY, cubeZ);
		StorageHopper storageHopper = segmentEntity as StorageHopper;
		for (int i = 0; i < mExtractInventories.Count; i++)
		{
			StorageHopper listedHopper = mExtractInventories[i];
			if (listedHopper != null)
			{
				if (listedHopper.mbDelete)
				{
					mExtractInventories.RemoveAt(i);
					i--;
				}
				else if (listedHopper == storageHopper)
				{
					storageHopper = null;
				}
			}
		}
		if (storageHopper != null)
		{
			mExtractInventories.Add(storageHopper);
		}
	}

	/// <summary>
	/// Hands out the listed hoppers in turn. The position resets when it runs past the end, which
	/// also covers the list shrinking after pruning.
	/// </summary>
	private StorageHopper FetchRoundRobinInventory()
	{
		if (mExtractInventories.Count == 0)
		{
			return null;
		}
		if (mnInventoryRoundRobinPosition >= mExtractInventories.Count)
		{
			mnInventoryRoundRobinPosition = 0;
		}
		return mExtractInventories[mnInventoryRoundRobinPosition++];
	}

	/// <summary>
	/// Flags both the entity and its segment, and queues the segment only if it is not already
	/// queued, so repeated calls do nothing further.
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
	/// Layout: centre flag, the three link coordinates, then, for the centre only, its power and
	/// the static ready flag. Read must consume the same fields in the same order.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		long position = writer.BaseStream.Position;
		writer.Write(mbIsCenter);
		writer.Write(mLinkX);
		writer.Write(mLinkY);
		writer.Write(mLinkZ);
		if (mbIsCenter)
		{
			writer.Write(mrCurrentPower);
			writer.Write(mbReadyToFire);
		}
	}

	public override int GetVersion()
	{
		return 1;
	}

	/// <summary>
	/// Power is clamped to 0..mrMaxPower, and the ready flag is read only for version 1 or later.
	/// Every loaded block restarts in ReacquiringLink, but only the centre requests the updates
	/// that relink the machine.
	/// </summary>
	public override void Read(BinaryReader reader, int entityVersion)
	{
		long position = reader.BaseStream.Position;
		mbIsCenter = reader.ReadBoolean();
		mLinkX = reader.ReadInt64();
		mLinkY = reader.ReadInt64();
		mLinkZ = reader.ReadInt64();
		mMBMState = MachineEntity.MBMState.ReacquiringLink;
		if (mbIsCenter)
		{
			mrCurrentPower = reader.ReadSingle();
			if (mrCurrentPower < 0f)
			{
				mrCurrentPower = 0f;
			}
			if (mrCurrentPower > mrMaxPower)
			{
				mrCurrentPower = mrMaxPower;
			}
			if (entityVersion >= 1)
			{
				mbReadyToFire = reader.ReadBoolean();
			}
			RequestLowFrequencyUpdates();
		}
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	/// <summary>
	/// Non-centre blocks answer with their centre's values; a block with no linked centre answers
	/// from its own fields.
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

	/// <summary>
	/// Delivery is all or nothing. With 99,950,000 stored of 100,000,000, an amount of 60,000
	/// exceeds the 50,000 left and is refused without adding anything.
	/// </summary>
	public bool DeliverPower(float amount)
	{
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.DeliverPower(amount);
		}
		if (!mbIsCenter)
		{
			Debug.Log("oet derp");
		}
		if (amount > GetRemainingPowerCapacity())
		{
			return false;
		}
		mrCurrentPower += amount;
		MarkDirtyDelayed();
		return true;
	}

	/// <summary>
	/// The centre refuses power once it is ready to fire, after the power hub is destroyed, or
	/// while a discharge is requested; unlinked non-centre blocks refuse as well.
	/// </summary>
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		if (mbIsCenter)
		{
			if (mbReadyToFire)
			{
				return false;
			}
			if (!mbReadyToFire && CentralPowerHub.Destroyed)
			{
				return false;
			}
			if (mbRequestDischarge)
			{
				return false;
			}
			return true;
		}
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.WantsPowerFromEntity(entity);
		}
		return false;
	}

	/// <summary>
	/// Only the centre appears in the holobase, as one preview cube scaled to the whole 9 by 13 by
	/// 9 footprint; other blocks return null.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		if (mbIsCenter)
		{
			HolobaseVisualisationParameters holobaseVisualisationParameters = holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
			holobaseVisualisationParameters.Scale = new Vector3(9f, 13f, 9f);
			holobaseVisualisationParameters.Color = holobase.ColTeal;
		}
		else
		{
			return null;
		}
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}
}
