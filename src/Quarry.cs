/*
 * Runs a quarry machine that digs a 9 by 9 shaft beside itself, one cube at a time, and hands each
 * dug cube to a neighbouring storage hopper. The low-frequency thread first builds a ring of
 * chevrons around the dig area from hopper stock, then waits for the user to confirm, for enough
 * stored power, and for the previous cube to be offloaded before digging again. Digging moves a
 * search cursor across each layer and then one layer deeper. The low-frequency side writes target
 * positions into fields that UnityUpdate reads each frame to fly the drone and draw the laser.
 */
using System.IO;
using UnityEngine;

public class Quarry : MachineEntity, PowerConsumerInterface
{
	private int mnDepthScanned;

	private bool mbLinkedToGO;

	private Animation mAnimation;

	/// <summary>
	/// Type of the cube dug but not yet offloaded; 0 means nothing is carried, and AttemptToDig
	/// clears it before each dig, so it must be offloaded first.
	/// </summary>
	private ushort mCarryCube;

	private ushort mCarryValue;

	public float mrCurrentDigCost;

	private Vector3 mForwards;

	public bool mbMissingInputHopper;

	public bool mbMissingChevrons;

	public bool mbMissingOutputHopper;

	public bool mbOutputHoppersLockedOrFull;

	public bool mbBuiltTooLow;

	public float mrTotalTime;

	public float mrWorkTime;

	public float mrPowerWaitTime;

	public float mrStorageWaitTime;

	public float mrSearchWaitTime;

	/// <summary>
	/// Unity-space target the drone flies to; the zero vector means no target has been set yet.
	/// </summary>
	private Vector3 mUnityDronePos;

	/// <summary>
	/// Unity-space point the laser aims at; the zero vector means the laser is idle.
	/// </summary>
	private Vector3 mUnityDrillPos;

	private Vector3 mHoverOffset;

	private GameObject DrillDrone;

	private GameObject LaserHolder;

	private GameObject Laser;

	private GameObject LaserImpact;

	private GameObject LaserSource;

	private ParticleSystem LaserImpactDust;

	private float mrUnityDrillResetTimer;

	private float mrLaserDist;

	public bool mbHealthAndSafetyChecksPassed;

	private float mrDigDelay;

	/// <summary>
	/// Layer being dug, counted downward from the quarry block: the dig row is mnY - Depth, so the
	/// starting -5 is five cubes above the block.
	/// </summary>
	public int Depth;

	public int mnTotalOreCubes;

	public int mnTotalNonOreCubes;

	public int mnTotalOreFound;

	public int mnXSearch;

	public int mnZSearch;

	/// <summary>
	/// Width of the square dig area; mnHalfSize and both shunts are derived from it in the
	/// constructor.
	/// </summary>
	private int mnSize = 9;

	private int mnLFUpdates;

	public bool mbUserHasConfirmedQuarry;

	private ushort mReplaceType = eCubeTypes.Air;

	private int mnBuildShuntX;

	private int mnBuildShuntZ;

	private int mnHalfSize;

	/// <summary>
	/// Number of ring cells already given a chevron; also the ring index the next chevron goes to.
	/// </summary>
	private int mnChevronsPlaced;

	private float mrBaseDigCost = 150f;

	public int HardnessLimit = 250;

	/// <summary>
	/// Filled from index 0 with only the hoppers that passed the last UpdateAttachedHoppers filter;
	/// entries beyond mnNumAttachedHoppers are null.
	/// </summary>
	private StorageHopper[] maAttachedHoppers;

	private int mnNumAttachedHoppers;

	/// <summary>
	/// Counts every adjacent hopper cube, including locked or unusable ones, so offloading can tell
	/// "no hopper" apart from "no usable hopper".
	/// </summary>
	private int mnTotalHoppers;

	public float mrCurrentPower;

	public float mrMaxPower = 4096f;

	public float mrMaxTransferRate = 1024f;

	public Quarry(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.Quarry, SpawnableObjectEnum.Quarry, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
		Depth = -5;
		mForwards = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.forward;
		mForwards.Normalize();
		maAttachedHoppers = new StorageHopper[6];
		// With mnSize 9 this gives 5; the shunt then becomes 6 along the facing axis, e.g.
		// forwards (0,0,1) gives shuntX 0 and shuntZ 6, which places the dig area beside the
		// quarry rather than under it.
		mnHalfSize = (mnSize + 1) / 2;
		mnBuildShuntX = (int)(mForwards.x * (mnHalfSize + 1));
		mnBuildShuntZ = (int)(mForwards.z * (mnHalfSize + 1));
		Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eGoldDigger);
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
		DrillDrone = null;
		LaserHolder = null;
		Laser = null;
		LaserImpact = null;
		LaserImpactDust = null;
		LaserSource = null;
	}

	/// <summary>
	/// Binds the child drone, laser and effect objects once after the game object appears, then
	/// either parks the drone in front of the machine or animates it over the shaft.
	/// </summary>
	public override void UnityUpdate()
	{
		if (!mbLinkedToGO)
		{
			if (mWrapper == null || !mWrapper.mbHasGameObject)
			{
				return;
			}
			if (mWrapper.mGameObjectList == null)
			{
				Debug.LogError("Q missing game object #0?");
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("Q missing game object #0 (GO)?");
			}
			DrillDrone = mWrapper.mGameObjectList[0].transform.Find("DrillDrone").gameObject;
			DrillDrone.transform.position = mWrapper.mGameObjectList[0].transform.position + new Vector3(0f, 50f, 0f);
			LaserHolder = DrillDrone.transform.Find("LaserTransfer").gameObject;
			if (LaserHolder == null)
			{
				Debug.LogError("Can't find LaserHolder!");
			}
			Laser = LaserHolder.transform.Search("Laser").gameObject;
			LaserImpact = DrillDrone.transform.Search("Laser Impact").gameObject;
			LaserImpactDust = LaserImpact.transform.Search("LaserImpactDust").gameObject.GetComponent<ParticleSystem>();
			LaserSource = LaserHolder.transform.Search("Laser Source").gameObject;
			if (Laser == null)
			{
				Debug.LogError("Can't find LaserHolder!");
			}
			mAnimation = mWrapper.mGameObjectList[0].GetComponentInChildren<Animation>();
			mbLinkedToGO = true;
			Laser.SetActive(false);
			LaserImpact.GetComponent<ParticleSystem>().emissionRate = 0f;
			LaserImpact.GetComponent<Light>().enabled = false;
			LaserImpactDust.emissionRate = 0f;
			LaserSource.SetActive(false);
			LaserImpact.GetComponent<MeshRenderer>().enabled = false;
		}
		if (mbUserHasConfirmedQuarry)
		{
			if (mUnityDronePos != Vector3.zero)
			{
				if (Depth < 0)
				{
					mHoverOffset = new Vector3(0f, Depth, 0f);
				}
				// Eases the drone toward its target by 5% of the remaining gap per second.
				DrillDrone.transform.position += (mUnityDronePos + mHoverOffset - DrillDrone.transform.position) * Time.deltaTime * 0.05f;
			}
			Vector3 lookDirection = Vector3.down;
			float turnSpeed = 1f;
			if (mUnityDrillPos != Vector3.zero)
			{
				// A timer of 0 marks the first frame of a new drill target, when the effects are
				// switched on and the laser length is measured once.
				if (mrUnityDrillResetTimer == 0f || !LaserImpact.GetComponent<Light>().enabled)
				{
					LaserImpact.GetComponent<MeshRenderer>().enabled = true;
					LaserImpact.transform.position = mUnityDrillPos + Vector3.up;
					LaserImpact.transform.forward = Vector3.up;
					LaserImpact.GetComponent<ParticleSystem>().emissionRate = 250f;
					LaserImpact.GetComponent<Light>().enabled = true;
					LaserImpactDust.emissionRate = 64f;
					LaserSource.SetActive(true);
					Laser.SetActive(true);
					Vector3 toDrill = mUnityDrillPos - Laser.transform.position;
					mrLaserDist = toDrill.magnitude;
					Laser.transform.localScale = new Vector3(mrLaserDist, 1f, 1f);
				}
				// Random.Range with integers excludes its upper bound, so the laser thickness
				// jitters between 0.5 and 5.49 each frame.
				Laser.transform.localScale = new Vector3(mrLaserDist, Random.Range(50, 550) / 100f, Random.Range(50, 550) / 100f);
				lookDirection = mUnityDrillPos - LaserHolder.transform.position;
				turnSpeed = 15f;
				mrUnityDrillResetTimer += Time.deltaTime;
				// After 1.5 seconds the drill target is cleared and effects go off until the next
				// dig sets a new one; the hover offset's height is scaled up tenfold.
				if (mrUnityDrillResetTimer > 1.5f)
				{
					mUnityDrillPos = Vector3.zero;
					mrUnityDrillResetTimer = 0f;
					mHoverOffset = Random.onUnitSphere;
					mHoverOffset.y /= 0.1f;
					Laser.SetActive(false);
					LaserImpact.GetComponent<ParticleSystem>().emissionRate = 0f;
					LaserImpact.GetComponent<Light>().enabled = true;
					LaserImpactDust.emissionRate = 0f;
					LaserImpact.GetComponent<MeshRenderer>().enabled = false;
					LaserSource.SetActive(false);
				}
			}
			Quaternion targetRotation = Quaternion.LookRotation(lookDirection);
			// Turns toward the drill point at rate 15, or slowly at rate 1 toward straight down
			// when idle.
			LaserHolder.transform.rotation = Quaternion.Slerp(LaserHolder.transform.rotation, targetRotation, turnSpeed * Time.deltaTime);
		}
		else
		{
			Vector3 hoverPos = mWrapper.mGameObjectList[0].transform.position;
			// Before confirmation the drone hovers half the area width (4.5 cubes) ahead of the
			// machine and 8 cubes up.
			hoverPos += mForwards * mnSize / 2f;
			hoverPos.y += 8f;
			DrillDrone.transform.position += (hoverPos - DrillDrone.transform.position) * Time.deltaTime;
		}
	}

	public void ConfirmQuarry()
	{
		mbUserHasConfirmedQuarry = true;
		MarkDirtyDelayed();
		RequestImmediateNetworkUpdate();
	}

	/// <summary>
	/// Each stage that returns early adds the step time to a matching counter (power, storage,
	/// search), so the counters show where time was spent.
	/// </summary>
	public override void LowFrequencyUpdate()
	{
		// Quarries placed more than 25 cubes below the default height never run.
		if (mnY - WorldScript.mDefaultOffset < -25)
		{
			mbBuiltTooLow = true;
			return;
		}
		if (!mbHealthAndSafetyChecksPassed)
		{
			mnLFUpdates++;
			if (!DoHealthAndSafetyCheck())
			{
				mnLFUpdates = 0;
			}
			MarkDirtyDelayed();
			return;
		}
		mbMissingInputHopper = false;
		mbMissingChevrons = false;
		if (!mbUserHasConfirmedQuarry)
		{
			mbMissingInputHopper = false;
			mbMissingChevrons = false;
			return;
		}
		mrTotalTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
		// Cost per dug cube rises with depth once digging is below the block, e.g. Depth 20 costs
		// 150 + 20 = 170 power.
		mrCurrentDigCost = mrBaseDigCost;
		if (Depth > 0)
		{
			mrCurrentDigCost += Depth;
		}
		if (mrCurrentPower < mrCurrentDigCost)
		{
			mrPowerWaitTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
			return;
		}
		mnLFUpdates++;
		if (mrDigDelay > 0f)
		{
			mrDigDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			return;
		}
		// Any cube still carried from the last dig must reach a hopper first, since AttemptToDig
		// overwrites the carried cube.
		if (!AttemptToOffloadCargo())
		{
			mrStorageWaitTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
			return;
		}
		// AttemptToDig returns true only for cells that are already empty, so up to 32 empty cells
		// are skipped per update; the first cell that is dug, refused or not yet loaded ends the
		// update.
		for (int i = 0; i < 32; i++)
		{
			// With mnHalfSize 5 the cursor 0..8 maps to offsets -4..4, centred on the shunt.
			int offsetX = mnXSearch - (mnHalfSize - 1) + mnBuildShuntX;
			int offsetZ = mnZSearch - (mnHalfSize - 1) + mnBuildShuntZ;
			long x = mnX + offsetX;
			long z = mnZ + offsetZ;
			long y = mnY - Depth;
			if (!AttemptToDig(x, y, z))
			{
				// Tries to hand over the newly dug cube at once; if that fails, the next update
				// retries before digging again.
				AttemptToOffloadCargo();
				mUnityDrillPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(x, y, z) + new Vector3(0.5f, 0.5f, 0.5f);
				mrWorkTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
				return;
			}
		}
		mrSearchWaitTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
	}

	/// <summary>
	/// Places at most one chevron per call and returns false until every ring cell has one, so it
	/// is retried each low-frequency update.
	/// </summary>
	private bool DoHealthAndSafetyCheck()
	{
		// A pass that still has a ring cell to place needs a hopper holding a chevron, and takes the
		// chevron only once it is placed.
		mbHealthAndSafetyChecksPassed = false;
		mbMissingInputHopper = true;
		// Passing false selects hoppers the quarry can take items from.
		UpdateAttachedHoppers(false);
		if (mnNumAttachedHoppers == 0)
		{
			mbMissingInputHopper = true;
			return false;
		}
		StorageHopper chevronHopper = null;
		for (int i = 0; i < mnNumAttachedHoppers; i++)
		{
			if (maAttachedHoppers[i].CountHowManyOfType(eCubeTypes.ChevronRedWhite, TerrainData.GetDefaultValue(eCubeTypes.ChevronRedWhite)) <= 0)
			{
				continue;
			}
			chevronHopper = maAttachedHoppers[i];
			break;
		}
		mnBuildShuntX = (int)(mForwards.x * (mnHalfSize + 1));
		mnBuildShuntZ = (int)(mForwards.z * (mnHalfSize + 1));
		int edgeIndex = 0;
		// Scans an 11 by 11 grid one row below the quarry; only its border cells (40 for mnSize 9)
		// count, forming a ring one cube outside the 9 by 9 dig area.
		for (int i = 0; i < mnSize + 2; i++)
		{
			for (int j = 0; j < mnSize + 2; j++)
			{
				long checkX = i + mnX + mnBuildShuntX - mnHalfSize;
				long checkY = mnY - 1;
				long checkZ = j + mnZ + mnBuildShuntZ - mnHalfSize;
				if (i != 0 && j != 0 && i != mnSize + 1 && j != mnSize + 1)
				{
					continue;
				}
				// Border cells are numbered in scan order, and only the one matching
				// mnChevronsPlaced is acted on, so earlier cells are not revisited.
				if (edgeIndex == mnChevronsPlaced)
				{
					if (chevronHopper == null)
					{
						mbMissingInputHopper = false;
						mbMissingChevrons = true;
						return false;
					}
					mbMissingChevrons = false;
					// The chevron is taken from the hopper only after the build succeeds; if the
					// segment is unavailable nothing is consumed and the same cell is retried.
					if (BuildChevron(checkX, checkY, checkZ, 124))
					{
						if (!chevronHopper.RemoveInventoryCube(eCubeTypes.ChevronRedWhite))
						{
							Debug.LogError("Error, storage hopper said it had chevrons, but it didn't seem to!");
						}
						// Cells not on the quarry's own row or column also get type 1 placed one
						// cube above the ring cell.
						if (checkX != mnX && checkZ != mnZ)
						{
							BuildChevron(checkX, checkY + 1, checkZ, 1);
						}
						mbMissingInputHopper = false;
						mnLFUpdates = 0;
						mnChevronsPlaced++;
						return false;
					}
					mnLFUpdates = 0;
					return false;
				}
				edgeIndex++;
			}
		}
		mbHealthAndSafetyChecksPassed = true;
		return true;
	}

	/// <summary>
	/// Returns false without building when the target segment is not available, letting the caller
	/// retry later.
	/// </summary>
	private bool BuildChevron(long checkX, long checkY, long checkZ, ushort lType)
	{
		Segment segment = null;
		if (mFrustrum != null)
		{
			segment = AttemptGetSegment(checkX, checkY, checkZ);
			if (segment == null)
			{
				return false;
			}
		}
		else
		{
			segment = WorldScript.instance.GetSegment(checkX, checkY, checkZ);
			if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
			{
				return false;
			}
		}
		WorldScript.instance.BuildFromEntity(segment, checkX, checkY, checkZ, lType, TerrainData.GetDefaultValue(lType));
		return true;
	}

	/// <summary>
	/// Advances the cursor along X, then Z, then one layer deeper after all 81 cells; the new depth
	/// is saved.
	/// </summary>
	private void MoveToNextCube()
	{
		mnXSearch++;
		if (mnXSearch >= mnSize)
		{
			mnXSearch = 0;
			mnZSearch++;
			if (mnZSearch >= mnSize)
			{
				mnZSearch = 0;
				Depth++;
				MarkDirtyDelayed();
			}
		}
		int offsetX = mnXSearch - (mnHalfSize - 1) + mnBuildShuntX;
		int offsetZ = mnZSearch - (mnHalfSize - 1) + mnBuildShuntZ;
		long x = mnX + offsetX;
		long z = mnZ + offsetZ;
		// The drone target sits 4 cubes above the quarry block over the next cell, whatever the
		// current depth.
		long y = mnY + 4;
		mUnityDronePos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(x, y, z) + new Vector3(0.5f, 0.5f, 0.5f);
	}

	/// <summary>
	/// Returns true when nothing is carried or the cube was handed over, and false with a status
	/// flag when no usable hopper exists.
	/// </summary>
	private bool AttemptToOffloadCargo()
	{
		if (mCarryCube == 0)
		{
			return true;
		}
		// Passing true keeps only hoppers that accept items and have free space, so the first
		// entry is used as the destination.
		UpdateAttachedHoppers(true);
		mbMissingOutputHopper = false;
		mbOutputHoppersLockedOrFull = false;
		if (mnTotalHoppers == 0)
		{
			mbMissingOutputHopper = true;
			mbOutputHoppersLockedOrFull = false;
			return false;
		}
		if (mnNumAttachedHoppers == 0)
		{
			mbOutputHoppersLockedOrFull = true;
			return false;
		}
		if (maAttachedHoppers[0].mnStorageFree <= 0)
		{
			Debug.LogError("Derp, how did a Quarry pick a full hopper to empty into?");
		}
		else
		{
			maAttachedHoppers[0].AddCube(mCarryCube, mCarryValue);
		}
		mCarryCube = 0;
		return true;
	}

	/// <summary>
	/// Returns true only for an empty cell, after moving the cursor; every other outcome returns
	/// false, and a successful dig also leaves the cube in mCarryCube and spends the dig cost.
	/// </summary>
	private bool AttemptToDig(long checkX, long checkY, long checkZ)
	{
		mCarryCube = 0;
		Segment segment = null;
		if (mFrustrum != null)
		{
			segment = AttemptGetSegment(checkX, checkY, checkZ);
			if (segment == null)
			{
				return false;
			}
		}
		else
		{
			segment = WorldScript.instance.GetSegment(checkX, checkY, checkZ);
			if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
			{
				// Without a frustum the world segment is polled directly, and a missing or
				// unfinished segment pauses digging for one second.
				mrDigDelay = 1f;
				return false;
			}
		}
		ushort cube = segment.GetCube(checkX, checkY, checkZ);
		if (cube == mReplaceType)
		{
			MoveToNextCube();
			return true;
		}
		CubeData cubeData = segment.GetCubeData(checkX, checkY, checkZ);
		bool undiggable = false;
		if (cube == eCubeTypes.MagmaFluid)
		{
			undiggable = true;
		}
		if (TerrainData.GetHardness(cube, cubeData.mValue) > 250f)
		{
			undiggable = true;
		}
		// Magma and cubes harder than 250 are skipped by moving the cursor, without carrying
		// anything or spending power.
		if (undiggable)
		{
			MoveToNextCube();
			return false;
		}
		if (CubeHelper.IsOre(cube))
		{
			float hardness = TerrainData.GetHardness(cube, cubeData.mValue);
			if (hardness > HardnessLimit)
			{
				MoveToNextCube();
				return false;
			}
			ushort oreValue = cubeData.mValue;
			// Ore with a value above 10 is reduced by 10 and left in place without moving the
			// cursor, so the same cell yields one cube per dig, e.g. 35 gives 25, 15, 5 and is
			// then removed: four cubes in all.
			if (oreValue > 10)
			{
				oreValue = (ushort)(oreValue - 10);
				// The remainder by 16 gives the cell's position inside its 16-cube segment.
				segment.SetCubeValueNoChecking((int)(checkX % 16), (int)(checkY % 16), (int)(checkZ % 16), oreValue);
				segment.RequestSave();
			}
			else
			{
				// Cells on a segment face are only removed once the neighbouring segment across
				// that face is available; otherwise the dig fails and the cursor stays.
				if (!LoadAdjacentSegmentsIfRequired(segment, checkX, checkY, checkZ))
				{
					return false;
				}
				mnTotalOreCubes++;
				WorldScript.instance.BuildFromEntity(segment, checkX, checkY, checkZ, mReplaceType, TerrainData.GetDefaultValue(mReplaceType));
				MoveToNextCube();
			}
			mnTotalOreFound++;
		}
		else
		{
			if (!LoadAdjacentSegmentsIfRequired(segment, checkX, checkY, checkZ))
			{
				return false;
			}
			WorldScript.instance.BuildFromEntity(segment, checkX, checkY, checkZ, mReplaceType, TerrainData.GetDefaultValue(mReplaceType));
			mnTotalNonOreCubes++;
			MoveToNextCube();
		}
		mCarryCube = cube;
		// Keeps the dug cube's value when it has no terrain entry or its entry recognises that
		// value; otherwise the entry's default value is used.
		TerrainDataEntry terrainDataEntry = TerrainData.mEntries[mCarryCube];
		if (terrainDataEntry == null)
		{
			mCarryValue = cubeData.mValue;
		}
		else if (terrainDataEntry.GetValue(cubeData.mValue) != null)
		{
			mCarryValue = cubeData.mValue;
		}
		else
		{
			mCarryValue = terrainDataEntry.DefaultValue;
		}
		mrCurrentPower -= mrCurrentDigCost;
		return false;
	}

	/// <summary>
	/// Checks each of the six faces only when the cell lies on it (local coordinate 0 or 15),
	/// returning false as soon as a needed neighbour segment cannot be fetched.
	/// </summary>
	private bool LoadAdjacentSegmentsIfRequired(Segment checkSegment, long checkX, long checkY, long checkZ)
	{
		long localX = checkX - checkSegment.baseX;
		long localY = checkY - checkSegment.baseY;
		long localZ = checkZ - checkSegment.baseZ;
		if (localX == 0L && AttemptGetSegment(checkX - 1, checkY, checkZ) == null)
		{
			return false;
		}
		if (localX == 15 && AttemptGetSegment(checkX + 1, checkY, checkZ) == null)
		{
			return false;
		}
		if (localY == 0L && AttemptGetSegment(checkX, checkY - 1, checkZ) == null)
		{
			return false;
		}
		if (localY == 15 && AttemptGetSegment(checkX, checkY + 1, checkZ) == null)
		{
			return false;
		}
		if (localZ == 0L && AttemptGetSegment(checkX, checkY, checkZ - 1) == null)
		{
			return false;
		}
		if (localZ == 15 && AttemptGetSegment(checkX, checkY, checkZ + 1) == null)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Fills maAttachedHoppers from the six axis neighbours: true keeps hoppers that can receive,
	/// false keeps hoppers that can give; locked ones are always excluded.
	/// </summary>
	private void UpdateAttachedHoppers(bool lbInput)
	{
		int count = 0;
		mnTotalHoppers = 0;
		mnNumAttachedHoppers = 0;
		for (int i = 0; i < 6; i++)
		{
			maAttachedHoppers[i] = null;
			long checkX = mnX;
			long checkY = mnY;
			long checkZ = mnZ;
			if (i == 0)
			{
				checkX--;
			}
			if (i == 1)
			{
				checkX++;
			}
			if (i == 2)
			{
				checkY--;
			}
			if (i == 3)
			{
				checkY++;
			}
			if (i == 4)
			{
				checkZ--;
			}
			if (i == 5)
			{
				checkZ++;
			}
			Segment segment = AttemptGetSegment(checkX, checkY, checkZ);
			if (segment == null || segment.GetCube(checkX, checkY, checkZ) != eCubeTypes.StorageHopper)
			{
				continue;
			}
			mnTotalHoppers++;
			StorageHopper storageHopper = segment.FetchEntity(eSegmentEntity.StorageHopper, checkX, checkY, checkZ) as StorageHopper;
			if (storageHopper == null)
			{
				continue;
			}
			if (storageHopper.mPermissions == StorageHopper.ePermissions.Locked)
			{
				continue;
			}
			if (!lbInput && storageHopper.mPermissions == StorageHopper.ePermissions.AddOnly)
			{
				continue;
			}
			if (lbInput && storageHopper.mPermissions == StorageHopper.ePermissions.RemoveOnly)
			{
				continue;
			}
			if (lbInput && storageHopper.mnStorageFree <= 0)
			{
				continue;
			}
			if (!lbInput && storageHopper.mnStorageUsed == 0)
			{
				continue;
			}
			maAttachedHoppers[count] = storageHopper;
			count++;
		}
		mnNumAttachedHoppers = count;
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// Writes four real fields followed by twelve -1 placeholders; Read must consume the same
	/// fields in the same order.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		int value = -1;
		writer.Write(mbHealthAndSafetyChecksPassed);
		writer.Write(mbUserHasConfirmedQuarry);
		writer.Write(Depth);
		writer.Write(mrCurrentPower);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		int unused = -1;
		mbHealthAndSafetyChecksPassed = reader.ReadBoolean();
		mbUserHasConfirmedQuarry = reader.ReadBoolean();
		Depth = reader.ReadInt32();
		mrCurrentPower = reader.ReadSingle();
		// The twelve placeholder ints are read and discarded to keep the stream in step with
		// Write.
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
		unused = reader.ReadInt32();
	}

	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower - mrCurrentPower;
	}

	public float GetMaximumDeliveryRate()
	{
		return mrMaxTransferRate;
	}

	public float GetMaxPower()
	{
		return mrMaxPower;
	}

	/// <summary>
	/// Accepts all or nothing: with 4000 stored and capacity 4096, a delivery of 200 is refused
	/// because only 96 fits.
	/// </summary>
	public bool DeliverPower(float amount)
	{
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
		return true;
	}
}
