/*
 * Builds and runs a 5×3×5 multiblock geothermal generator. CheckForCompletedMachine scans the
 * placement blocks around the last one placed, finds the single centre position whose box is full
 * of them, and BuildMultiBlockMachine rebuilds that box as component blocks plus one centre block.
 * Only the centre entity takes low-frequency updates. In each update it links the components to
 * itself, digs a pipe shaft downward, turns the temperature difference between the shaft end and
 * the centre into stored power, and hands that power to attached consumers in rotation. Deleting
 * any linked block makes the centre turn the whole box back into placement blocks.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class GeothermalGenerator : MachineEntity
{
	/// <summary>
	/// An lValue of 1 marks the centre block. Only the centre requests low-frequency updates, and
	/// it starts in ReacquiringLink so that its first update links the components. The shaft end
	/// starts one block below the centre. The difficulty multipliers stack: easy power plus rush
	/// mode gives 2.5 × 5 = 12.5 times the base output.
	/// </summary>
	public GeothermalGenerator(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) : base(eSegmentEntity.GeothermalGenerator, SpawnableObjectEnum.GeothermalGenerator, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mMBMState = MBMState.WaitingForLink;
		if (lValue == 1)
		{
			mbIsCenter = true;
			mMBMState = MBMState.ReacquiringLink;
			RequestLowFrequencyUpdates();
			mbNeedsUnityUpdate = true;
			mShaftEndY = mnY - 1;
			mrTemperatureAtCenter = SurvivalLocalTemperature.GetTemperatureAtDepth(mnY);
			mrTemperatureAtShaftEnd = SurvivalLocalTemperature.GetTemperatureAtDepth(mShaftEndY);
			mDigState = DigState.Digging;
			if (DifficultySettings.mbEasyPower)
			{
				mrPowerGenerationScalar *= 2.5f;
			}
			if (DifficultySettings.mbRushMode)
			{
				mrPowerGenerationScalar *= 5f;
			}
			mPipeValue = TerrainData.GetDefaultValue(eCubeTypes.HeatConductingPipe);
		}
	}

	/// <summary>
	/// Turns every block of the box except the centre back into placement blocks, then the centre
	/// itself. If any segment is not ready, the method stops part-way, sets Delinking and
	/// re-requests updates, so LowFrequencyUpdate calls it again with null. Blocks already
	/// converted are no longer generator cubes, so the retry skips them.
	/// </summary>
	private void DeconstructMachineFromCentre(GeothermalGenerator deletedBlock)
	{
		Debug.LogWarning("Deconstructing GEOTHERMAL into placement blocks");
		for (int i = MB_MIN_Y; i <= MB_MAX_Y; i++)
		{
			for (int j = MB_MIN_Z; j <= MB_MAX_Z; j++)
			{
				for (int k = MB_MIN_X; k <= MB_MAX_X; k++)
				{
					long blockX = mnX + k;
					long blockY = mnY + i;
					long blockZ = mnZ + j;
					// The centre is skipped here because it converts itself last. The deleted
					// block is skipped because its own deletion is already under way.
					if (k == 0 && i == 0 && j == 0 || (deletedBlock != null && blockX == deletedBlock.mnX && blockY == deletedBlock.mnY && blockZ == deletedBlock.mnZ))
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
					if (segment.GetCube(blockX, blockY, blockZ) == eCubeTypes.GeothermalGenerator)
					{
						GeothermalGenerator geothermalGenerator = segment.FetchEntity(eSegmentEntity.GeothermalGenerator, blockX, blockY, blockZ) as GeothermalGenerator;
						if (geothermalGenerator == null)
						{
							Debug.LogWarning("Failed to refind a GEOTHERMAL entity? wut?");
						}
						else
						{
							geothermalGenerator.DeconstructSingleBlock();
						}
					}
				}
			}
		}
		// Runs only after all components are handled. It is skipped when the centre is itself the
		// deleted block.
		if (this != deletedBlock)
		{
			DeconstructSingleBlock();
		}
	}

	private void DeconstructSingleBlock()
	{
		// The state is set to Delinked before the rebuild, so that if OnDelete runs for this
		// entity it takes neither the Linked branch nor the warning branch.
		mMBMState = MBMState.Delinked;
		// Rebuilds this position with value 11, the same value IsCubeThisMachine and
		// CheckForCompletedMachine accept, so the box can be detected and built again.
		WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, 600, 11);
	}

	/// <summary>
	/// Called by the centre while it is in ReacquiringLink. An unavailable segment, or a component
	/// whose entity does not exist yet, makes it return without changing state, so the next update
	/// retries. Components already linked to this centre are left alone.
	/// </summary>
	private void LinkMultiBlockMachine()
	{
		for (int i = MB_MIN_Y; i <= MB_MAX_Y; i++)
		{
			for (int j = MB_MIN_Z; j <= MB_MAX_Z; j++)
			{
				for (int k = MB_MIN_X; k <= MB_MAX_X; k++)
				{
					long blockX = mnX + k;
					long blockY = mnY + i;
					long blockZ = mnZ + j;
					if (k == 0 && i == 0 && j == 0)
					{
						continue;
					}
					Segment segment = AttemptGetSegment(blockX, blockY, blockZ);
					if (segment == null)
					{
						return;
					}
					if (segment.GetCube(blockX, blockY, blockZ) == eCubeTypes.GeothermalGenerator)
					{
						GeothermalGenerator geothermalGenerator = segment.FetchEntity(eSegmentEntity.GeothermalGenerator, blockX, blockY, blockZ) as GeothermalGenerator;
						if (geothermalGenerator == null)
						{
							return;
						}
						if (geothermalGenerator.mMBMState == MBMState.Linked && geothermalGenerator.mLinkedCenter == this)
						{
							continue;
						}
						geothermalGenerator.mMBMState = MBMState.Linked;
						geothermalGenerator.AttachToCentreBlock(this);
					}
					else
					{
						// A cube of the wrong type only logs a warning; linking still goes on to
						// completion.
						Debug.LogWarning("Found badly formed GEOTHERMAL?");
					}
				}
			}
		}
		Debug.Log("GEOTHERMAL successfully linked to all sides!");
		// Sets the state to Linked, which stops LowFrequencyUpdate from calling this method again.
		ContructionFinished();
		DropExtraSegments(null);
	}

	private void ContructionFinished()
	{
		FriendlyState = "GEOTHERMAL Constructed!";
		mMBMState = MBMState.Linked;
		mSegment.RequestRegenerateGraphics();
		MarkDirtyDelayed();
	}

	private void AttachToCentreBlock(GeothermalGenerator centerBlock)
	{
		if (centerBlock == null)
		{
			Debug.LogError("Error, can't set side - requested centre is null!");
		}
		mMBMState = MBMState.Linked;
		// Only the X coordinate is compared. A component that gets the same centre again after a
		// reload, with mLinkX restored by Read, is not marked dirty or regenerated.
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
	/// Counts the consecutive placement blocks reached by stepping from the last block by (x, y,
	/// z), up to 100 steps. The start block is not counted. For example, with three placement
	/// blocks to the left and a stone after them, a step of (-1, 0, 0) returns 3.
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

	private static bool IsCubeThisMachine(long checkX, long checkY, long checkZ, WorldFrustrum frustrum)
	{
		Segment segment = frustrum.GetSegment(checkX, checkY, checkZ);
		// An unloaded, ungenerated or destroyed segment counts as not part of the machine, which
		// ends the run.
		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return false;
		}
		ushort cube = segment.GetCube(checkX, checkY, checkZ);
		if (cube != eCubeTypes.MachinePlacementBlock)
		{
			return false;
		}
		if (segment.GetCubeData(checkX, checkY, checkZ).mValue != 11)
		{
			return false;
		}
		return true;
	}

	public static void CheckForCompletedMachine(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
	{
		// Checks that the half-extents add back up to the box size. For X: -(-2) + 2 + 1 = 5.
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
		// Adds one for the start block. Two blocks on each side give 2 + 2 + 1 = 5, just enough
		// for X.
		extentsX++;
		if (MB_X > extentsX)
		{
			Debug.LogWarning("GEOTHERMAL isn't big enough along X(" + extentsX + ")");
		}
		else
		{
			int extentsY = GetExtents(0, -1, 0, lastX, lastY, lastZ, frustrum);
			extentsY += GetExtents(0, 1, 0, lastX, lastY, lastZ, frustrum);
			extentsY++;
			if (MB_Y > extentsY)
			{
				Debug.LogWarning("GEOTHERMAL isn't big enough along Y(" + extentsY + ")");
			}
			else
			{
				int extentsZ = GetExtents(0, 0, -1, lastX, lastY, lastZ, frustrum);
				extentsZ += GetExtents(0, 0, 1, lastX, lastY, lastZ, frustrum);
				extentsZ++;
				if (MB_Z > extentsZ)
				{
					Debug.LogWarning("GEOTHERMAL isn't big enough along Z(" + extentsZ + ")");
				}
				else
				{
					Debug.LogWarning("GEOTHERMAL is detecting test span of " + extentsX + ":" + extentsY + ":" + extentsZ);
					// Each cell is one possible centre offset from the last block, indexed by
					// offset plus MB_MAX. An X offset of -2..2 maps to index 0..4. Every candidate
					// starts as valid.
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
					// Scans every cube that could lie in any candidate box, out to ±4, ±2, ±4. Any
					// cube that is not a placement block rules out each centre whose box would
					// contain it. For example, a stone at X offset 3 yields centerX = 3 + spanX =
					// 1..5, so the candidates with X offset 1 and 2 are cleared.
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
									// An unavailable segment ends the check silently, with nothing
									// built.
									return;
								}
								ushort cube = segment.GetCube(lastX + n, lastY + l, lastZ + m);
								bool isPlacementBlock = false;
								if (cube == eCubeTypes.MachinePlacementBlock && segment.GetCubeData(lastX + n, lastY + l, lastZ + m).mValue == 11)
								{
									isPlacementBlock = true;
								}
								if (isPlacementBlock)
								{
									continue;
								}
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
					// More than one surviving candidate means the position is ambiguous, for
					// example with a run of placement blocks six wide, so nothing is built.
					if (validCenterCount > 1)
					{
						Debug.LogWarning("Warning, OE has too many valid positions (" + validCenterCount + ")");
					}
					else
					{
						if (validCenterCount == 0)
						{
							return;
						}
						// Exactly one candidate is left here, and the method returns as soon as it
						// is built.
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
										Debug.LogError("Error, failed to build GEOTHERMAL due to bad segment?");
									}
								}
							}
						}
						// Reached only when building at the single candidate failed.
						if (validCenterCount != 0)
						{
							Debug.LogError("Error, thought we found a valid position, but failed to build the GEOTHERMAL?");
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Rebuilds the 5×3×5 box centred on the given position. The centre gets flag value 1 and every
	/// other block gets 0; the constructor uses that value to set mbIsCenter. Each touched segment
	/// is held in BeginProcessing once, since the box can span several segments, and the finally
	/// block ends processing on every one and kicks the worker thread, even if an exception occurs.
	/// An invalid segment does not stop the loop: its blocks are skipped and false is returned.
	/// </summary>
	public static bool BuildMultiBlockMachine(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
	{
		HashSet<Segment> hashSet = new HashSet<Segment>();
		bool result = true;
		try
		{
			WorldScript.mLocalPlayer.mResearch.GiveResearch(CUBE_TYPE, 0);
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
							frustrum.BuildOrientation(segment, centerX + k, centerY + i, centerZ + j, 590, 1, 65);
						}
						else
						{
							frustrum.BuildOrientation(segment, centerX + k, centerY + i, centerZ + j, 590, 0, 65);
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
			Debug.LogError("Error, failed to build GEOTHERMAL as one of it's segments wasn't valid!");
		}
		return result;
	}

	public override void OnDelete()
	{
		base.OnDelete();
		// Only a linked block drops one item, on the server only, and triggers teardown. Setting
		// Delinking first marks the teardown as under way. Passing this makes the loop skip this
		// block's own position.
		if (mMBMState == MBMState.Linked)
		{
			if (WorldScript.mbIsServer)
			{
				ItemManager.DropNewCubeStack(600, 11, 1, mnX, mnY, mnZ, Vector3.zero);
			}
			mMBMState = MBMState.Delinking;
			if (mbIsCenter)
			{
				DeconstructMachineFromCentre(this);
			}
			else if (mLinkedCenter == null)
			{
				Debug.LogWarning("Error, GEOTHERMAL had no linked centre, so cannot destroy linked centre?");
			}
			else
			{
				mLinkedCenter.DeconstructMachineFromCentre(this);
			}
		}
		else if (mMBMState != MBMState.Delinked)
		{
			Debug.LogWarning("Deleted GEOTHERMAL while in state " + mMBMState);
		}
	}

	public override void SpawnGameObject()
	{
		mObjectType = SpawnableObjectEnum.GeothermalGenerator;
		// Only the centre has a visual object; components spawn nothing.
		if (mbIsCenter)
		{
			base.SpawnGameObject();
		}
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
	}

	public override void LowFrequencyUpdate()
	{
		// Components never request updates. For the centre, linking or teardown runs first. The
		// temperature, neighbour scan, shaft, generation and transfer steps then run in every
		// update, whatever the link state.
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
			mnUpdates++;
			UpdateTemperature();
			LookForMachines();
			UpdateShaft();
			GeneratePower();
			TransferPower();
		}
	}

	/// <summary>
	/// Refreshes both cached temperatures at most once per second; GeneratePower reads the cached
	/// values in between.
	/// </summary>
	private void UpdateTemperature()
	{
		mrTemperatureTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (mrTemperatureTimer <= 0f)
		{
			mrTemperatureAtShaftEnd = SurvivalLocalTemperature.GetTemperatureAtDepth(mShaftEndY);
			mrTemperatureAtCenter = SurvivalLocalTemperature.GetTemperatureAtDepth(mnY);
			mrTemperatureTimer = 1f;
		}
	}

	/// <summary>
	/// Every 3 seconds it probes one block below the shaft end. Digging continues while that block
	/// is hotter than the current end, or below zero. Otherwise the timer is parked at
	/// float.MaxValue. mrShaftTimer is not saved, so a reloaded centre checks again on its first
	/// update.
	/// </summary>
	private void UpdateShaft()
	{
		mrShaftTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (!(mrShaftTimer <= 0f))
		{
			return;
		}
		float temperatureAtDepth = SurvivalLocalTemperature.GetTemperatureAtDepth(mShaftEndY - 1);
		if (temperatureAtDepth > mrTemperatureAtShaftEnd || temperatureAtDepth < 0f)
		{
			if (AttemptDigShaft())
			{
				mrShaftTimer = 3f;
			}
			else
			{
				// A dig that did not complete (no segment, or an existing pipe passed through)
				// retries on the very next update.
				mrShaftTimer = 0f;
			}
		}
		else
		{
			mDigState = DigState.OptimalTemperatureReached;
			mrShaftTimer = float.MaxValue;
		}
	}

	/// <summary>
	/// Walks, one cell per call, the cells that touch the outside of the box: the X faces at ±3 (3
	/// × 5 = 15 cells each), the Y faces at ±2 (5 × 5 = 25 each) and the Z faces at ±3 (15 each). A
	/// full cycle is 110 calls. For example, side 0 at index 7 gives y = 7/5 - 1 = 0, v = 7%5 - 2 =
	/// 0, u = -3.
	/// </summary>
	private void RoundRobinSide(out int y, out int u, out int v)
	{
		bool sideComplete = false;
		if (mnCurrentSide == 0)
		{
			y = mnCurrentSideIndex / 5 - 1;
			u = -3;
			v = mnCurrentSideIndex % 5 - 2;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 15)
			{
				sideComplete = true;
			}
		}
		else if (mnCurrentSide == 1)
		{
			y = mnCurrentSideIndex / 5 - 1;
			u = 3;
			v = mnCurrentSideIndex % 5 - 2;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 15)
			{
				sideComplete = true;
			}
		}
		else if (mnCurrentSide == 2)
		{
			y = -2;
			u = mnCurrentSideIndex / 5 - 2;
			v = mnCurrentSideIndex % 5 - 2;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 25)
			{
				sideComplete = true;
			}
		}
		else if (mnCurrentSide == 3)
		{
			y = 2;
			u = mnCurrentSideIndex / 5 - 2;
			v = mnCurrentSideIndex % 5 - 2;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 25)
			{
				sideComplete = true;
			}
		}
		else if (mnCurrentSide == 4)
		{
			y = mnCurrentSideIndex / 5 - 1;
			u = mnCurrentSideIndex % 5 - 2;
			v = -3;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 15)
			{
				sideComplete = true;
			}
		}
		else
		{
			y = mnCurrentSideIndex / 5 - 1;
			u = mnCurrentSideIndex % 5 - 2;
			v = 3;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 15)
			{
				sideComplete = true;
			}
		}
		if (sideComplete)
		{
			mnCurrentSideIndex = 0;
			// Moves on to the next face and wraps from side 5 back to side 0.
			mnCurrentSide = (mnCurrentSide + 1) % 6;
		}
	}

	/// <summary>
	/// Returns true when the caller should wait a full interval (no pipe, rock too hard, or a pipe
	/// placed) and false to retry at once. mbHavePipe is set before the segment fetch, so a pipe
	/// already taken from a hopper is kept if the fetch fails.
	/// </summary>
	private bool AttemptDigShaft()
	{
		if (!mbHavePipe && !RetrievePipe())
		{
			mDigState = DigState.NeedPipe;
			return true;
		}
		mbHavePipe = true;
		Segment segment = AttemptGetSegment(mnX, mShaftEndY - 1, mnZ);
		if (segment == null)
		{
			return false;
		}
		ushort cube = segment.GetCube(mnX, mShaftEndY - 1, mnZ);
		ushort value = segment.GetCubeData(mnX, mShaftEndY - 1, mnZ).mValue;
		if (TerrainData.GetHardness(cube, value) > 250f)
		{
			mDigState = DigState.Stuck;
			return true;
		}
		// The shaft end moves down before the cube type is checked. An existing heat-conducting
		// pipe is passed through without using the pipe in hand, and the next update digs again.
		mShaftEndY--;
		mrTemperatureAtShaftEnd = SurvivalLocalTemperature.GetTemperatureAtDepth(mShaftEndY);
		mDigState = DigState.Digging;
		if (cube != eCubeTypes.HeatConductingPipe)
		{
			WorldScript.instance.BuildOrientationFromEntity(segment, mnX, mShaftEndY, mnZ, 591, mPipeValue, 65);
			mbHavePipe = false;
		}
		else
		{
			return false;
		}
		MarkDirtyDelayed();
		return true;
	}

	/// <summary>
	/// Tries hoppers in list order, removing deleted ones and skipping null, Locked and AddOnly
	/// ones. It takes one pipe from the first hopper that yields it.
	/// </summary>
	private bool RetrievePipe()
	{
		for (int i = 0; i < mAttachedHoppers.Count; i++)
		{
			StorageHopper storageHopper = mAttachedHoppers[i];
			if (storageHopper == null)
			{
				continue;
			}
			if (storageHopper.mbDelete)
			{
				mAttachedHoppers.RemoveAt(i);
				i--;
			}
			else if (storageHopper.mPermissions != StorageHopper.ePermissions.Locked && storageHopper.mPermissions != StorageHopper.ePermissions.AddOnly && storageHopper.RemoveInventoryCube(eCubeTypes.HeatConductingPipe, mPipeValue, 1) > 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Below 825 degrees of difference the factor rises linearly from 0 to 1. Above it, the factor
	/// climbs to 10 by 1150. For example, a difference of 412.5 gives 0.5, about 91.15 per second;
	/// 987.5 gives 1 + 0.5 × 9 = 5.5, about 1002.6 per second, before mrPowerGenerationScalar is
	/// applied. Stored power is capped at mrMaxPower.
	/// </summary>
	private void GeneratePower()
	{
		float temperatureDifference = Mathf.Abs(mrTemperatureAtShaftEnd - mrTemperatureAtCenter);
		float powerFactor = 0f;
		if (temperatureDifference < 825f)
		{
			powerFactor = temperatureDifference / 825f;
		}
		if (temperatureDifference > 825f)
		{
			float boostFraction = (temperatureDifference - 825f) / 325f;
			powerFactor = 1f + Mathf.Clamp01(boostFraction) * 9f;
		}
		mrCurrentPPS = 182.29167f * powerFactor * mrPowerGenerationScalar;
		mrCurrentPower += mrCurrentPPS * LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (mrCurrentPower > mrMaxPower)
		{
			mrCurrentPower = mrMaxPower;
		}
	}

	/// <summary>
	/// Makes as many offers as there are attached consumers, each going to the next consumer in
	/// rotation. Each offer is the smallest of stored power, the consumer's delivery rate,
	/// mrMaxTransferRate and its remaining capacity. For example, with 5000 stored, a rate of 4000
	/// and capacity of 10000, 3200 is offered. Power is deducted only when DeliverPower returns
	/// true.
	/// </summary>
	private void TransferPower()
	{
		if (mrCurrentPower <= 0f)
		{
			return;
		}
		int count = mAttachedPCI.Count;
		for (int i = 0; i < count; i++)
		{
			PowerConsumerInterface powerConsumerInterface = FetchRoundRobinPCI();
			if (powerConsumerInterface == null)
			{
				break;
			}
			float val = mrCurrentPower;
			float maximumDeliveryRate = powerConsumerInterface.GetMaximumDeliveryRate();
			float remainingPowerCapacity = powerConsumerInterface.GetRemainingPowerCapacity();
			if (val > maximumDeliveryRate)
			{
				val = maximumDeliveryRate;
			}
			if (val > mrMaxTransferRate)
			{
				val = mrMaxTransferRate;
			}
			if (val > remainingPowerCapacity)
			{
				val = remainingPowerCapacity;
			}
			if (val > 0f && powerConsumerInterface.DeliverPower(val))
			{
				mrCurrentPower -= val;
				MarkDirtyDelayed();
			}
		}
	}

	private void LookForMachines()
	{
		// The out parameters u and v of RoundRobinSide become the X and Z offsets here.
		RoundRobinSide(out var y, out var x, out var z);
		long checkX = x + mnX;
		long checkY = y + mnY;
		long checkZ = z + mnZ;
		Segment segment = AttemptGetSegment(checkX, checkY, checkZ);
		if (segment != null)
		{
			ushort cube = segment.GetCube(checkX, checkY, checkZ);
			if (cube == eCubeTypes.StorageHopper)
			{
				AddAttachedHopper(segment, checkX, checkY, checkZ);
			}
			else if (CubeHelper.HasEntity(cube))
			{
				// Any other cube with an entity is passed on; AddAttachedPCI keeps it only if it
				// is a power consumer.
				AddAttachedPCI(segment, checkX, checkY, checkZ);
			}
		}
	}

	/// <summary>
	/// Removes deleted hoppers while it checks for duplicates. A hopper is added only if an entity
	/// was found and it is not already in the list.
	/// </summary>
	private void AddAttachedHopper(Segment checkSegment, long tx, long ty, long tz)
	{
		StorageHopper storageHopper = checkSegment.FetchEntity(eSegmentEntity.StorageHopper, tx, ty, tz) as StorageHopper;
		for (int i = 0; i < mAttachedHoppers.Count; i++)
		{
			StorageHopper attachedHopper = mAttachedHoppers[i];
			if (attachedHopper == null)
			{
				continue;
			}
			if (attachedHopper.mbDelete)
			{
				mAttachedHoppers.RemoveAt(i);
				i--;
			}
			else if (attachedHopper == storageHopper)
			{
				storageHopper = null;
			}
		}
		if (storageHopper != null)
		{
			mAttachedHoppers.Add(storageHopper);
			Debug.Log("Geothermal now has " + mAttachedHoppers.Count + " attached hoppers");
		}
	}

	/// <summary>
	/// Works like AddAttachedHopper. Entities that are not power consumers cast to null and are
	/// never added.
	/// </summary>
	private void AddAttachedPCI(Segment checkSegment, long tx, long ty, long tz)
	{
		SegmentEntity segmentEntity = checkSegment.SearchEntity(tx, ty, tz);
		PowerConsumerInterface powerConsumerInterface = segmentEntity as PowerConsumerInterface;
		for (int i = 0; i < mAttachedPCI.Count; i++)
		{
			PowerConsumerInterface attachedPCI = mAttachedPCI[i];
			if (attachedPCI == null)
			{
				continue;
			}
			if ((attachedPCI as SegmentEntity).mbDelete)
			{
				mAttachedPCI.RemoveAt(i);
				i--;
			}
			else if (attachedPCI == powerConsumerInterface)
			{
				powerConsumerInterface = null;
			}
		}
		if (powerConsumerInterface != null)
		{
			mAttachedPCI.Add(powerConsumerInterface);
			Debug.Log("Geothermal now has " + mAttachedPCI.Count + " attached PCIs");
		}
	}

	private PowerConsumerInterface FetchRoundRobinPCI()
	{
		if (mAttachedPCI.Count == 0)
		{
			return null;
		}
		// Wraps the cursor when it reaches the end, or when removals have shrunk the list below
		// it.
		if (mnPCIRoundRobinPosition >= mAttachedPCI.Count)
		{
			mnPCIRoundRobinPosition = 0;
		}
		return mAttachedPCI[mnPCIRoundRobinPosition++];
	}

	/// <summary>
	/// Flags both the entity and its segment, and queues the segment only if it is not already
	/// queued. Repeated calls do nothing once the flag is set.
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
	/// The layout is the centre flag and the three link coordinates, then, for the centre only,
	/// stored power, shaft end and pipe flag. Read must use the same order.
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
			writer.Write(mShaftEndY);
			writer.Write(mbHavePipe);
		}
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		mbIsCenter = reader.ReadBoolean();
		mLinkX = reader.ReadInt64();
		mLinkY = reader.ReadInt64();
		mLinkZ = reader.ReadInt64();
		// Every loaded block re-links. The centre requests updates so that LinkMultiBlockMachine
		// runs again, and stored power is clamped to the range 0..mrMaxPower.
		mMBMState = MBMState.ReacquiringLink;
		if (mbIsCenter)
		{
			mrCurrentPower = reader.ReadSingle();
			mShaftEndY = reader.ReadInt64();
			mbHavePipe = reader.ReadBoolean();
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
	/// Matches the literal 11 that the placement checks and the teardown use.
	/// </summary>
	public const ushort PLACEMENT_VALUE = 11;

	public const ushort COMPONENT_VALUE = 0;

	/// <summary>
	/// Matches the flag value BuildMultiBlockMachine passes for the centre and the constructor
	/// tests.
	/// </summary>
	public const ushort CENTER_VALUE = 1;

	public const string SHORT_NAME = "GEOTHERMAL";

	public const ushort CUBE_TYPE = eCubeTypes.GeothermalGenerator;

	public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.GeothermalGenerator;

	public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.GeothermalGenerator;

	/// <summary>
	/// Used as the literal 3f in UpdateShaft, 250f in AttemptDigShaft and 182.29167f and 9f in
	/// GeneratePower; changing these constants alone has no effect.
	/// </summary>
	public const float SHAFT_DIG_INTERVAL = 3f;

	public const float DRILL_HARDNESS = 250f;

	public const float MINIMAL_POWER_PER_SECOND = 182.29167f;

	public const float PEAK_POWER_FACTOR_BOOST = 9f;

	public const float TEMPERATURE_UPDATE_INTERVAL = 1f;

	public bool mbIsCenter;

	/// <summary>
	/// Set only by AttachToCentreBlock and not saved; after a load, it is restored when the centre
	/// relinks.
	/// </summary>
	public GeothermalGenerator mLinkedCenter;

	public MBMState mMBMState;

	/// <summary>
	/// The centre coordinates that are saved with every block.
	/// </summary>
	public long mLinkX;

	public long mLinkY;

	public long mLinkZ;

	private int mnHopperRoundRobinPosition;

	private int mnPCIRoundRobinPosition;

	/// <summary>
	/// The cursor for RoundRobinSide: mnCurrentSide is 0..5 and mnCurrentSideIndex is the cell
	/// within that face.
	/// </summary>
	public int mnCurrentSideIndex;

	public int mnCurrentSide;

	public float mrCurrentPower;

	/// <summary>
	/// The lowest Y reached by the shaft; it only ever decreases.
	/// </summary>
	public long mShaftEndY;

	public float mrShaftTimer;

	public bool mbHavePipe;

	private ushort mPipeValue;

	public float mrTemperatureAtCenter;

	public float mrTemperatureAtShaftEnd;

	public float mrCurrentPPS;

	public float mrTemperatureTimer;

	public DigState mDigState;

	public string FriendlyState = "Unknown state!";

	public List<StorageHopper> mAttachedHoppers = new List<StorageHopper>();

	public List<PowerConsumerInterface> mAttachedPCI = new List<PowerConsumerInterface>();

	/// <summary>
	/// Caps stored power in GeneratePower and in Read.
	/// </summary>
	public float mrMaxPower = 15000f;

	/// <summary>
	/// A per-offer limit in TransferPower, not scaled by the time step.
	/// </summary>
	public float mrMaxTransferRate = 3200f;

	public float mrPowerGenerationScalar = 1f;

	private int mnUpdates;

	private static int MB_X = 5;

	private static int MB_Y = 3;

	private static int MB_Z = 5;

	/// <summary>
	/// Half-extents: X and Z run from -2 to 2 and Y from -1 to 1.
	/// </summary>
	private static int MB_MIN_X = -(MB_X / 2);

	private static int MB_MIN_Y = -(MB_Y / 2);

	private static int MB_MIN_Z = -(MB_Z / 2);

	private static int MB_MAX_X = -MB_MIN_X;

	private static int MB_MAX_Y = -MB_MIN_Y;

	private static int MB_MAX_Z = -MB_MIN_Z;

	/// <summary>
	/// Twice the half-extent (±4, ±2, ±4): the farthest any cube of any candidate box can be from
	/// the last block.
	/// </summary>
	private static int MB_OUTER_X = MB_MAX_X * 2;

	private static int MB_OUTER_Y = MB_MAX_Y * 2;

	private static int MB_OUTER_Z = MB_MAX_Z * 2;

	/// <summary>
	/// Set by AttemptDigShaft and UpdateShaft. OptimalTemperatureReached parks the shaft timer.
	/// </summary>
	public enum DigState
	{
		Digging,
		Stuck,
		NeedPipe,
		OptimalTemperatureReached
	}
}
