/*
 * Turns a 3x7x3 cluster of machine placement blocks into one blast furnace and runs it.
 * CheckForCompletedMachine finds the single centre that fits the placed blocks, and
 * BuildMultiBlockMachine converts them. After that the centre block owns all working state, while
 * component blocks only store its coordinates and forward power and popup calls to it. On each
 * low-frequency update the centre relinks or dismantles the structure as needed, probes one
 * neighbouring cell for hoppers or mass storage crates, traces casting pipes to a basin from time
 * to time, and advances a state machine that gathers ingredients, spends power over a fixed smelt
 * time and deposits the result into the basin. Deleting a linked block dismantles the whole
 * structure back into placement blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Each cell of the structure is its own entity; mbIsCenter separates the one entity that runs the
/// machine from the 62 components that forward to it.
/// </summary>
public class BlastFurnace : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// Cube value that marks a machine placement block as belonging to this machine; only placement
	/// blocks with this value count toward building it, and dismantling and deletion write it back.
	/// </summary>
	public const ushort PLACEMENT_VALUE = 14;
	/// <summary>
	/// Cube values written into the built cells: components get COMPONENT_VALUE and the centre gets
	/// CENTER_VALUE, which the constructor recognises as lValue 1.
	/// </summary>
	public const ushort COMPONENT_VALUE = 0;
	public const ushort CENTER_VALUE = 1;
	public const string SHORT_NAME = "BLAST FURNACE";
	public const ushort CUBE_TYPE = eCubeTypes.BlastFurnace;
	public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.BlastFurnace;
	public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.BlastFurnace;
	/// <summary>
	/// Seconds of powered smelting per recipe; at the default 500 power per second one bar costs
	/// 1500 power.
	/// </summary>
	public const float SMELT_TIME = 3.0f;

	/// <summary>
	/// Seconds between pipe traces that look for a basin.
	/// </summary>
	public const float BASIN_CHECK_INTERVAL = 5.0f;
	/// <summary>
	/// Step budget for FollowPipe: the first traced cell starts at 15, so a basin can be found
	/// behind at most 15 pipe cells.
	/// </summary>
	public const int MAX_BASIN_DISTANCE = 15;

	/// <summary>
	/// NotConnectedToBasin becomes Smelting once a basin is found; Smelting with no recipe drops to
	/// WaitingOnResources, which returns to Smelting when a recipe is covered. Smelting moves to
	/// OutOfPower when power runs short, which goes back to Smelting, or to WaitingOnBasin when the
	/// deposit fails, which goes to WaitingOnResources once the deposit succeeds.
	/// </summary>
	public enum OperatingState
	{
		NotConnectedToBasin,
		WaitingOnResources,
		OutOfPower,
		Smelting,
		WaitingOnBasin,
	}

	/// <summary>
	/// Status text; set to the constructed message once linking completes.
	/// </summary>
	public string FriendlyState = "Unknown state!";

	/// <summary>
	/// Power store cap; Read clamps to it and DeliverPower refuses amounts that would pass it,
	/// while UpdateSmelting keeps the store from going below zero.
	/// </summary>
	public float mrMaxPower = 15000.0f;
	public float mrMaxTransferRate = 15000.0f / 10;

	public bool mbIsCenter;
	/// <summary>
	/// Set on component blocks only; the centre never links to itself, so a null value is what
	/// makes the power and popup methods answer locally.
	/// </summary>
	public BlastFurnace mLinkedCenter;
	public MBMState mMBMState = MBMState.WaitingForLink;
	/// <summary>
	/// Centre coordinates, saved with the block so a reloaded component can be reattached without
	/// refreshing its graphics.
	/// </summary>
	public long mLinkX;
	public long mLinkY;
	public long mLinkZ;

	/// <summary>
	/// Filled by LookForMachines as it scans around the furnace; entries are pruned when found
	/// deleted.
	/// </summary>
	public List<StorageHopper> mAttachedHoppers = new List<StorageHopper>();
	public List<MassStorageCrate> mAttachedMassStorage = new List<MassStorageCrate>();

	public float mrCurrentPower = 0.0f;
	public float mrPowerUsePerSecond = 500.0f;

	/// <summary>
	/// Picks which crate UpdateWaitingForResources reads; it only grows and is reduced with modulo
	/// where it is used.
	/// </summary>
	private int mnMassStorageRoundRobinPosition = 0;

	private int[] mRecipeCounts;
	/// <summary>
	/// Position within the current face, and which of six faces, that RoundRobinSide returns next;
	/// neither is saved.
	/// </summary>
	public int mnCurrentSideIndex;
	public int mnCurrentSide;

	public float mrTemperature;

	public CraftData mCurrentRecipe = null;
	/// <summary>
	/// Index of the last recipe started; the next search begins one after it, so with recipes 0 to
	/// 3 and 0 here the first order tried is 1, 2, 3, 0.
	/// </summary>
	private int mnPreviousRecipeIndex = 0;

	/// <summary>
	/// Counts down from SMELT_TIME only on updates where Smelting had enough power.
	/// </summary>
	public float mrSmeltTimer = 0.0f;
	/// <summary>
	/// Centre of the basin found by the last pipe trace, or null; the state machine only runs while
	/// it is set.
	/// </summary>
	public ContinuousCastingBasin mConnectedBasin = null;
	/// <summary>
	/// Starts at 0 on the centre so the first low-frequency update traces pipes at once.
	/// </summary>
	public float mrBasinConnectionCheckTimer;

	public OperatingState mOperatingState = OperatingState.NotConnectedToBasin;

	/// <summary>
	/// Per recipe, per cost: how much of that cost is still missing in the current scan; zero or
	/// below means covered. Only allocated on the centre, so component blocks must never reach the
	/// resource code.
	/// </summary>
	private int[][] recipeCounters;
	private int mnUpdates;
	public bool mbPlacedIllegally;

	/// <summary>
	/// Only the centre cell (lValue 1) is scheduled for updates and given counters, one slot per
	/// cost of each BlastFurnace recipe, in the order GetRecipesForSet returns, so later lookups by
	/// index line up.
	/// </summary>
	public BlastFurnace(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) :
		base(eSegmentEntity.BlastFurnace, SpawnableObjectEnum.BlastFurnace, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		if(lValue == 1)
		{
			mbIsCenter = true;
			mMBMState = MBMState.ReacquiringLink;
			RequestLowFrequencyUpdates();
			mbNeedsUnityUpdate = true;
			mOperatingState = OperatingState.NotConnectedToBasin;
			mrBasinConnectionCheckTimer = 0.0f;


			List<CraftData> recipes = CraftData.GetRecipesForSet("BlastFurnace");

			recipeCounters = new int[recipes.Count][];
			for(int recipeI = 0; recipeI < recipeCounters.Length; recipeI ++)
			{
				recipeCounters[recipeI] = new int[recipes[recipeI].Costs.Count];
			}
		}
	}

	/// <summary>
	/// Footprint size in cells. The checks at the start of CheckForCompletedMachine log an error
	/// for an even size, since a size of 4 gives bounds -2 to 2, which span 5 cells.
	/// </summary>
	private static int MB_X = 3;
	private static int MB_Y = 7;
	private static int MB_Z = 3;

	private static int MB_MIN_X = -(MB_X/2);	// -1
	private static int MB_MIN_Y = -(MB_Y/2);	// -3
	private static int MB_MIN_Z = -(MB_Z/2);	// -1
	private static int MB_MAX_X = -MB_MIN_X;	//  1
	private static int MB_MAX_Y = -MB_MIN_Y;	//  3
	private static int MB_MAX_Z = -MB_MIN_Z;	//  1

	// Extents needed to check all possible positions for this multiblock
	private static int MB_OUTER_X = MB_MAX_X*2;
	private static int MB_OUTER_Y = MB_MAX_Y*2;
	private static int MB_OUTER_Z = MB_MAX_Z*2;

	

	/// <summary>
	/// Cells, relative to the centre, where a casting pipe may start: one cell outside each side of
	/// the bottom layer and one below it. The direction at the same index in pipeOrientations
	/// points away from the furnace, as MoveTowardsDirection reads it.
	/// </summary>
	public static CubeCoord[] pipeLocations = 
	{
		new CubeCoord(2, -3, 0),
		new CubeCoord(0, -3, 2),
		new CubeCoord(-2, -3, 0),
		new CubeCoord(0, -3, -2),
		new CubeCoord(0, -4, 0)
	};

	public static ushort[] pipeOrientations =
	{
		16, // x+ 1
		8, // z+ 2
		32, // x- 3
		4, // z- 4
		2 // y- 5
	};

	/// <summary>
	/// Rebuilds every footprint cell that is still a furnace cube as a placement block, skipping
	/// the deleted cell whose entity is already going. If a segment is not ready it stops and sets
	/// Delinking, so LowFrequencyUpdate calls this again with null; cells already converted are no
	/// longer CUBE_TYPE and are skipped on that retry.
	/// </summary>
	void DeconstructMachineFromCentre(BlastFurnace deletedBlock)
	{
		Debug.LogWarning("Deconstructing BLAST FURNACE into placement blocks");

		for (int yi = MB_MIN_Y; yi <= MB_MAX_Y; yi++)
		{
			for (int zi = MB_MIN_Z; zi <= MB_MAX_Z; zi++)
			{
				for (int xi = MB_MIN_X; xi <= MB_MAX_X; xi++)
				{
					long bx = mnX + xi;
					long by = mnY + yi;
					long bz = mnZ + zi;

					if (xi == 0 && yi == 0 && zi == 0)
						continue;

					if (deletedBlock != null && bx == deletedBlock.mnX && by == deletedBlock.mnY && bz == deletedBlock.mnZ)
						continue;

					Segment segment = WorldScript.instance.GetSegment(bx, by, bz);

					if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
					{
						mMBMState = MBMState.Delinking;
						RequestLowFrequencyUpdates();
						return;
					}

					ushort cube = segment.GetCube(bx, by, bz);

					if (cube == CUBE_TYPE)
					{
						BlastFurnace mb = segment.FetchEntity(eSegmentEntity.BlastFurnace, bx, by, bz) as BlastFurnace;
						if (mb == null)
						{
							Debug.LogWarning("Failed to refind a BLAST FURNACE entity? wut?");
							continue;
						}

						mb.DeconstructSingleBlock();
					}
				}
			}
		}

		// Delink the centre block
		if (this != deletedBlock)
			DeconstructSingleBlock();
	}
	/// <summary>
	/// Setting Delinked first means that if this entity is then deleted, OnDelete neither drops
	/// another item nor logs a warning.
	/// </summary>
	void DeconstructSingleBlock()
	{
		mMBMState = MBMState.Delinked;

		// Turn me into a normal block
		WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, 600, PLACEMENT_VALUE);
	}

	/// <summary>
	/// Run by the centre until it succeeds: any unloaded segment or missing entity returns early
	/// with the state still ReacquiringLink, so the next low-frequency update retries. Cells
	/// already linked to this centre are skipped; a cell holding some other cube only logs and does
	/// not stop the link.
	/// </summary>
	void LinkMultiBlockMachine()
	{
		for (int yi = MB_MIN_Y; yi <= MB_MAX_Y; yi++)
		{
			for (int zi = MB_MIN_Z; zi <= MB_MAX_Z; zi++)
			{
				for (int xi = MB_MIN_X; xi <= MB_MAX_X; xi++)
				{
					long bx = mnX + xi;
					long by = mnY + yi;
					long bz = mnZ + zi;

					if (xi == 0 && yi == 0 && zi == 0)
						continue;

					Segment segment = AttemptGetSegment(bx, by, bz);
					if (segment == null)
						return;

					ushort cube = segment.GetCube(bx, by, bz);

					if (cube == CUBE_TYPE)
					{
						BlastFurnace mb = segment.FetchEntity(eSegmentEntity.BlastFurnace, bx, by, bz) as BlastFurnace;
						if (mb == null)
						{
							// Not Loaded yet
							return;
						}

						if (mb.mMBMState == MBMState.Linked && mb.mLinkedCenter == this)
						{
							// Already linked
							continue;
						}

						mb.mMBMState = MBMState.Linked;
						mb.AttachToCentreBlock(this);
					}
					else
					{
						Debug.LogWarning("Found badly formed BLAST FURNACE?");
					}
				}
			}
		}

		Debug.Log("BLAST FURNACE successfully linked to all sides!");
		// Reached only after every cell was visited without an early return.
		ContructionFinished();
		DropExtraSegments(null);
	}

	void ContructionFinished()
	{
		FriendlyState = "BLAST FURNACE Constructed!";
		mMBMState = MBMState.Linked;

		// We're constructed, so should render correctly.
		mSegment.RequestRegenerateGraphics();
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Marks and refreshes only when the stored X differs from the centre's; a block reloaded with
	/// its saved link coordinates keeps the same X and skips both.
	/// </summary>
	void AttachToCentreBlock(BlastFurnace centerBlock)
	{
		if (centerBlock == null)
			Debug.LogError("Error, can't set side - requested centre is null!");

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

	// Checks how many blocks are in this direction
	static int GetExtents(int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum)
	{
		// Steps one cell at a time from the last placed block, up to 100 steps, and counts
		// consecutive matching placement blocks; the start cell itself is not counted.
		long _X = lastX;
		long _Y = lastY;
		long _Z = lastZ;

		int Extents = 0;
		for (int i = 0; i < 100; i++)
		{
			_X += x;
			_Y += y;
			_Z += z;

			if (IsCubeThisMachine(_X, _Y, _Z, frustrum))
			{
				Extents++;
			}
			else
			{
				break;
			}
		}

		return Extents;
	}

	/// <summary>
	/// A cell counts only if its segment is ready and it is a machine placement block with
	/// PLACEMENT_VALUE; unready segments count as not matching.
	/// </summary>
	static bool IsCubeThisMachine(long checkX, long checkY, long checkZ, WorldFrustrum frustrum)
	{
		Segment segment = frustrum.GetSegment(checkX, checkY, checkZ);

		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return false;
		}

		ushort cube = segment.GetCube(checkX, checkY, checkZ);
		if (cube != eCubeTypes.MachinePlacementBlock)
			return false;

		ushort value = segment.GetCubeData(checkX, checkY, checkZ).mValue;
		if (value != PLACEMENT_VALUE)
			return false;

		return true;
	}

	/// Attempts to build a multiblock machine from a given centre block
	public static void CheckForCompletedMachine(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
	{

		// Confirms the derived bounds still add up to the footprint size; a mismatch only logs and
		// the check goes on.
		if (((-MB_MIN_X) + MB_MAX_X + 1) != MB_X)
		{
			Debug.LogError("Error, X is configured wrongly");
		}
		if (((-MB_MIN_Y) + MB_MAX_Y + 1) != MB_Y)
		{
			Debug.LogError("Error, Y is configured wrongly");
		}
		if (((-MB_MIN_Z) + MB_MAX_Z + 1) != MB_Z)
		{
			Debug.LogError("Error, Z is configured wrongly");
		}

		// Span along X through the last placed block: cells on each side plus itself. For example
		// 1 block to the left and 1 to the right gives 3, just enough; fewer returns early.
		int extentsXMax = GetExtents(-1, 0, 0, lastX, lastY, lastZ, frustrum);
		extentsXMax += GetExtents(1, 0, 0, lastX, lastY, lastZ, frustrum);
		extentsXMax++; // Add 1 for centre core block

		if (MB_X > extentsXMax)
		{
			Debug.LogWarning("BLAST FURNACE isn't big enough along X(" + extentsXMax + ")");
			return; // We're not big enough yet
		}
		else if (MB_X > extentsXMax)
		{
			return; // We're not valid here
		}


		int extentsYMax = GetExtents(0, -1, 0, lastX, lastY, lastZ, frustrum);
		extentsYMax += GetExtents(0, 1, 0, lastX, lastY, lastZ, frustrum);
		extentsYMax++; // Add 1 for centre core block

		if (MB_Y > extentsYMax)
		{
			Debug.LogWarning("BLAST FURNACE isn't big enough along Y(" + extentsYMax + ")");
			return; // We're not big enough yet
		}
		else if (MB_Y > extentsYMax)
		{
			return; // We're not valid here
		}


		int extentsZMax = GetExtents(0, 0, -1, lastX, lastY, lastZ, frustrum);
		extentsZMax += GetExtents(0, 0, 1, lastX, lastY, lastZ, frustrum);
		extentsZMax++; // Add 1 for centre core block

		if (MB_Z > extentsZMax)
		{
			Debug.LogWarning("BLAST FURNACE isn't big enough along Z(" + extentsZMax + ")");
			return; // We're not big enough yet
		}
		else if (MB_Z > extentsZMax)
		{
			return; // We're not valid here
		}
		Debug.LogWarning("BLAST FURNACE is detecting test span of " + extentsXMax + ":" + extentsYMax + ":" + extentsZMax);

		// Candidate centres as offsets from the last placed block, indexed by offset plus the max
		// bound; a candidate survives only if its whole footprint is placement blocks for this
		// machine.
		bool[,,] centerLocation = new bool[MB_X, MB_Y, MB_Z];

		// Start off detected as being a valid location!
		for (int yi = MB_MIN_Y; yi <= MB_MAX_Y; yi++)
		{
			for (int zi = MB_MIN_Z; zi <= MB_MAX_Z; zi++)
			{
				for (int xi = MB_MIN_X; xi <= MB_MAX_X; xi++)
				{
					centerLocation[xi + MB_MAX_X, yi + MB_MAX_Y, zi + MB_MAX_Z] = true;
				}
			}
		}

		// Check over outer area, to detect the areas that can't be this machine
		for (int yi = -MB_OUTER_Y; yi <= MB_OUTER_Y; yi++)
		{
			// The outer range, twice the half-size on each axis, covers every cell of every
			// candidate footprint: a candidate at x offset 1 reaches up to offset 2.
			for (int zi = -MB_OUTER_Z; zi <= MB_OUTER_Z; zi++)
			{
				for (int xi = -MB_OUTER_X; xi <= MB_OUTER_X; xi++)
				{
					if (xi == 0 && yi == 0 && zi == 0)
						continue;



					// An unready segment anywhere in the outer area abandons the check without
					// building.
					Segment segment = frustrum.GetSegment(lastX + xi, lastY + yi, lastZ + zi);

					if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
					{
						return;
					}

					ushort cube = segment.GetCube(lastX + xi, lastY + yi, lastZ + zi);

					//If there is a valid block (being this BLAST FURNACE)
					bool bIsValidBlock = false;
					if (cube == eCubeTypes.MachinePlacementBlock)
					{
						ushort value = segment.GetCubeData(lastX + xi, lastY + yi, lastZ + zi).mValue;
						if (value == PLACEMENT_VALUE)
						{
							bIsValidBlock = true;
						}
					}

					// It's not a block that can be used to make this machine
					if (!bIsValidBlock)
					{
						// Rules out every candidate whose footprint contains this cell. A cell at
						// offset xi lies in the footprints of centres xi-1 to xi+1, which the xi +
						// xbi loop produces; for example a missing block at x offset 2 clears only
						// candidates at x offset 1, since 0 and -1 never reach it.
						for (int ybi = MB_MIN_Y; ybi <= MB_MAX_Y; ybi++)
						{
							for (int zbi = MB_MIN_Z; zbi <= MB_MAX_Z; zbi++)
							{
								for (int xbi = MB_MIN_X; xbi <= MB_MAX_X; xbi++)
								{
									// This outside block can't be used for this multi-block machine
									int xci = xi + xbi;
									int yci = yi + ybi;
									int zci = zi + zbi;

									// Offsets outside the candidate range are not candidates at
									// all.
									if (xci < MB_MIN_X || xci > MB_MAX_X || yci < MB_MIN_Y || yci > MB_MAX_Y || zci < MB_MIN_Z || zci > MB_MAX_Z)
										continue;

									centerLocation[xci + MB_MAX_X, yci + MB_MAX_Y, zci + MB_MAX_Z] = false;
								}
							}
						}
					}
				}
			}
		}

		int validCenterLocations = 0;
		for (int yi = MB_MIN_Y; yi <= MB_MAX_Y; yi++)
		{
			for (int zi = MB_MIN_Z; zi <= MB_MAX_Z; zi++)
			{
				for (int xi = MB_MIN_X; xi <= MB_MAX_X; xi++)
				{
					if (centerLocation[xi + MB_MAX_X, yi + MB_MAX_Y, zi + MB_MAX_Z])
					{
						validCenterLocations++;
					}
				}
			}
		}

		// Exactly one surviving candidate is required; several means the placed blocks do not pin
		// down one furnace, for example when there are more placement blocks than one footprint.
		if (validCenterLocations > 1)
		{
			// There's too many posibilities - not one special location
			Debug.LogWarning("Warning, OE has too many valid positions (" + validCenterLocations + ")");
			return;
		}
		else if (validCenterLocations == 0)
		{
			// Nothing here, didn't work
			return;
		}

		// It worked!
		for (int yi = MB_MIN_Y; yi <= MB_MAX_Y; yi++)
		{
			for (int zi = MB_MIN_Z; zi <= MB_MAX_Z; zi++)
			{
				for (int xi = MB_MIN_X; xi <= MB_MAX_X; xi++)
				{
					if (centerLocation[xi + MB_MAX_X, yi + MB_MAX_Y, zi + MB_MAX_Z])
					{
						// Stops after the first successful build; a false return logs and the
						// search goes on over any remaining candidates.
						if (BuildMultiBlockMachine(frustrum, lastX + xi, lastY + yi, lastZ + zi))
							return;
						else
							Debug.LogError("Error, failed to build BLAST FURNACE due to bad segment?");
					}
				}
			}
		}

		if (validCenterLocations != 0)
		{
			Debug.LogError("Error, thought we found a valid position, but failed to build the BLAST FURNACE?");
		}
	}

	/// Performs the construction of the machine, by changing the blocks themselves to be the multi-block machine
	// returns true if constructed correctly, false if not
	public static bool BuildMultiBlockMachine(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
	{
		// Each touched segment is held with BeginProcessing exactly once, and the finally block
		// releases every one even if building throws.
		HashSet<Segment> segmentsUsed = new HashSet<Segment>();

		bool worked = true;

		// convert the segments also
		try
		{
			// Research is granted before any cell is checked, so it is given even when the build
			// later reports failure.
			WorldScript.mLocalPlayer.mResearch.GiveResearch(CUBE_TYPE, COMPONENT_VALUE);
			for (int yi = MB_MIN_Y; yi <= MB_MAX_Y; yi++)
			{
				for (int zi = MB_MIN_Z; zi <= MB_MAX_Z; zi++)
				{
					for (int xi = MB_MIN_X; xi <= MB_MAX_X; xi++)
					{
						Segment segment = frustrum.GetSegment(centerX + xi, centerY + yi, centerZ + zi);

						// An unready segment makes the result false but does not stop the loop;
						// cells in ready segments are still built.
						if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
						{
							worked = false;
							continue;
						}

						if (!segmentsUsed.Contains(segment))
						{
							segmentsUsed.Add(segment);
							segment.BeginProcessing();
						}

						// The centre cell gets CENTER_VALUE, which the constructor recognises as
						// the centre; all other cells become components.
						if (xi == 0 && yi == 0 && zi == 0)
						{
							frustrum.BuildOrientation(segment, centerX + xi, centerY + yi, centerZ + zi, CUBE_TYPE, CENTER_VALUE, 65);
						}
						else
						{
							frustrum.BuildOrientation(segment, centerX + xi, centerY + yi, centerZ + zi, CUBE_TYPE, COMPONENT_VALUE, 65);
						}
					}
				}
			}
		}
		finally
		{
			//Make sure we always release the segments
			foreach (Segment segment in segmentsUsed)
			{
				segment.EndProcessing();
			}
			WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
		}

		if (!worked)
		{
			Debug.LogError("Error, failed to build BLAST FURNACE as one of it's segments wasn't valid!");
		}

		return worked;
	}

	/// <summary>
	/// Only a linked block drops a placement item (on the server) and triggers dismantling; passing
	/// this lets the centre skip the cell already being removed. Blocks turned back by
	/// DeconstructSingleBlock are Delinked and pass through silently.
	/// </summary>
	public override void OnDelete()
	{
		base.OnDelete();
		if (mMBMState == MBMState.Linked)
		{
			if (WorldScript.mbIsServer)
			{
				ItemManager.DropNewCubeStack(600, PLACEMENT_VALUE, 1, mnX, mnY, mnZ, Vector3.zero);
			}
			mMBMState = MBMState.Delinking;

			if (mbIsCenter)
			{
				DeconstructMachineFromCentre(this);
			}
			else
			{
				if (mLinkedCenter == null)
				{
					Debug.LogWarning("Error, BLAST FURNACE had no linked centre, so cannot destroy linked centre?");
				}
				else
				{
					mLinkedCenter.DeconstructMachineFromCentre(this);
				}
			}
		}
		else if (mMBMState != MBMState.Delinked)
		{
			Debug.LogWarning("Deleted BLAST FURNACE while in state " + mMBMState);
		}
	}

	/// <summary>
	/// Only the centre spawns a game object; component cells spawn none of their own.
	/// </summary>
	public override void SpawnGameObject()
	{
		mObjectType = SpawnableObjectEnum.BlastFurnace;
		if (mbIsCenter)
			base.SpawnGameObject();
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
	}

	/// <summary>
	/// All work happens on the centre. Relink and dismantle retries come first, then one side cell
	/// is probed for storage, the basin is rechecked when its timer runs out, and the state machine
	/// advances only while a basin is connected.
	/// </summary>
	public override void LowFrequencyUpdate()
	{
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

			LookForMachines();
			UpdateCheckBasin();
			if (mConnectedBasin != null)
			{
				UpdateOperatingState();
			}

			mnUpdates++;
		}
	}

	/// <summary>
	/// With a previous step of 0.5s, a timer at 0.3 drops to -0.2 and triggers a trace. The basin
	/// reference is cleared first, so a furnace whose pipes no longer reach a basin stops running
	/// until one is found again.
	/// </summary>
	private void UpdateCheckBasin()
	{
		// Periodically check if basin is connected
		mrBasinConnectionCheckTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (mrBasinConnectionCheckTimer <= 0)
		{
			mConnectedBasin = null;
			
			// Obviously - we give up looking if we find a workable basin and start the process
			for (int pipeCounter = 0; pipeCounter < pipeLocations.Length; pipeCounter++)
			{
				// Calculate this pipe's position in the world
				CubeCoord checkPipeCoord = pipeLocations[pipeCounter];
				ushort checkDir = pipeOrientations[pipeCounter];

				checkPipeCoord.x += mnX;
				checkPipeCoord.y += mnY;
				checkPipeCoord.z += mnZ;

				// An unready segment on any trace returns before the timer is reset, so the whole
				// trace repeats on the next update.
				if (!FollowPipe(checkPipeCoord.x, checkPipeCoord.y, checkPipeCoord.z, checkDir, MAX_BASIN_DISTANCE))
					return;

				// Have we found a basin?
				if (mConnectedBasin != null)
				{
					// Only the first connection starts the machine; Smelting without a recipe
					// falls through to WaitingOnResources on the next state update. Other states
					// carry over unchanged across reconnection.
					if(mOperatingState == OperatingState.NotConnectedToBasin)
					{
						SetNewOperatingState(OperatingState.Smelting);
					}

					mrBasinConnectionCheckTimer = BASIN_CHECK_INTERVAL;
					return;
				}
			}
			mrBasinConnectionCheckTimer = BASIN_CHECK_INTERVAL;	// Check again later
			return;
		}
	}

	/// Checks if we can reach a basin by following a pipe
	// Returns true is processing was sucessful - it can only stop without finding anything if we step off the main frustrum
	private bool FollowPipe(long x, long y, long z, ushort dir, int distanceLeft)
	{
		// Recursive: each pipe cell is entered travelling in dir and left through its other side.
		// False means a cell's segment could not be loaded; true means the trace ended, with
		// mConnectedBasin set only if it ended at a basin that accepts a furnace arriving in this
		// direction.
		Segment segment = AttemptGetSegment(x, y, z);

		if (segment == null)
			return false;

		ushort cube = segment.GetCube(x, y, z);

		if (cube == eCubeTypes.ContinuousCastingBasin)
		{
			// Pipe leads to a basin? Save a reference to it!
			ContinuousCastingBasin basin = segment.FetchEntity(eSegmentEntity.ContinuousCastingBasin, x, y, z) as ContinuousCastingBasin;

			if (basin != null)
			{
				// The basin decides from the arriving direction whether this cell accepts a
				// furnace; the reference kept is the basin's centre, not the cell that was hit.
				if (basin.CanConnectFurnace(x, y, z, dir))
				{
					basin = basin.GetCenter();
				
					if (basin != null)
					{
						mConnectedBasin = basin;
						return true;
					}
				}
			}
		}
		else if (cube == eCubeTypes.CastingPipe)
		{
			// If there's a pipe, push on down it to find the actual end

			// Get pipe value
			ushort ValueA, ValueB;

			CubeData cd = segment.GetCubeData(x, y, z);
			GetPipeSides(cd.mValue, cd.meFlags, out ValueA, out ValueB);

			bool bContinue = false;
			ushort direction = 0;

			// Moving in dir means entering through the side opposite dir; whichever side matches
			// is the entry and the other is the exit. A pipe facing neither way ends the trace.
			if (CubeHelper.IsOppositeDirection(dir, ValueA))
			{
				bContinue = true;
				direction = ValueB;
			}
			else if (CubeHelper.IsOppositeDirection(dir, ValueB))
			{
				bContinue = true;
				direction = ValueA;
			}

			// Self reference detection
			if (ValueA == ValueB)
			{
				// Being thrown rather than returned, this leaves UpdateCheckBasin and the rest of
				// the current LowFrequencyUpdate.
				throw new AssertException("Can't trace pipe into itself, loop!");
			}

			if (bContinue)
			{
				// Budget example: the first cell arrives with 15, so the 16th cell arrives with 0
				// and, if it is a pipe, stops here with -1.
				distanceLeft--;
				if (distanceLeft >= 0)
				{
					MoveTowardsDirection(direction, ref x, ref y, ref z);
					return FollowPipe(x, y, z, direction, distanceLeft);
				}
			}
			else if (distanceLeft < BlastFurnace.MAX_BASIN_DISTANCE)
			{
				// A trace that stopped after at least one pipe marks the stopping cell with the
				// world test object; a dead end at the very first cell does not.
				Vector3 pos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(x, y, z) + WorldHelper.DefaultBlockOffset;
				WorldScript.instance.SetTestObject(pos);
			}
		}
		else if (distanceLeft < BlastFurnace.MAX_BASIN_DISTANCE)
		{
			Vector3 pos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(x, y, z) + WorldHelper.DefaultBlockOffset;
			WorldScript.instance.SetTestObject(pos);
		}

		return true;
	}

	/// <summary>
	/// Cube value 0 is a straight pipe and 1 a bent one; any other value throws, which escapes
	/// FollowPipe.
	/// </summary>
	private void GetPipeSides(ushort value, byte flags, out ushort sideA, out ushort sideB)
	{
		if (value == 0)
			GetStraightPipeSides(flags, out sideA, out sideB);
		else if (value == 1)
			GetBentPipeSides(flags, out sideA, out sideB);
		else
			throw new ArgumentOutOfRangeException("value");
	}

	/// <summary>
	/// The low six bits hold one face bit; a straight pipe connects that face and its opposite,
	/// pairing 1 with 2, 4 with 8 and 16 with 32. Unknown flags give 1 and 2.
	/// </summary>
	private void GetStraightPipeSides(byte flags, out ushort sideA, out ushort sideB)
	{
		switch (flags & 0x3F)
		{
			case 1: sideA = 1; sideB = 2; break;
			case 2: sideA = 2; sideB = 1; break;
			case 4: sideA = 4; sideB = 8; break;
			case 16: sideA = 16; sideB = 32; break;
			case 8: sideA = 8; sideB = 4; break;
			case 32: sideA = 32; sideB = 16; break;
			default: sideA = 1; sideB = 2; break;
		}
	}
	/// <summary>
	/// The face bit fixes side A and the top two bits pick side B. For example flags 0x84 give face
	/// 4 and inversion 2, so the sides are 4 and 16.
	/// </summary>
	private void GetBentPipeSides(byte flags, out ushort sideA, out ushort sideB)
	{
		// First of all, get the variant - this is stored in the top 2 bits
		ushort inversionValue = (ushort)((flags & 0xC0) >> 6); // Get the top 2 bits, then convert this into an "Inversion value" - basically how many times we've inverted this object around y+

		// Next, get the "rotation" which is where the pipe is
		switch (flags & 0x3F)
		{
			// Face/null side 
			// Draw north as straight ahead
			case 1:
				// x+ face
				sideA = 2;
				switch (inversionValue)
				{
					default:
					case 0: sideB = 32; break;	// Normal
					case 1: sideB = 4; break;	// Mirrored along Z axis
					case 2: sideB = 16; break;	// Mirrored along Y axis
					case 3: sideB = 8; break;	// Mirrored along both axis
				}
				break;
			case 2:
				// x- face
				sideA = 1;
				switch (inversionValue)
				{
					default:
					case 0: sideB = 16; break;	// Normal
					case 1: sideB = 4; break;	// Mirrored along Z axis
					case 2: sideB = 32; break;	// Mirrored along Y axis
					case 3: sideB = 8; break;	// Mirrored along both axis
				}
				break;
			case 4:
				// z+ face
				// UP BY X-
				Debug.Log("north bendy bendy");
				sideA = 4;
				switch (inversionValue)
				{
					default:
					case 0: sideB = 32; break;	// Normal
					case 1: sideB = 1; break;	// Mirrored along Z axis
					case 2: sideB = 16; break;	// Mirrored along Y axis
					case 3: sideB = 2; break;	// Mirrored along both axis
				}
				break;
			case 8:
				// z- face
				// UP BY X-
				sideA = 8;
				switch (inversionValue)
				{
					default:
					case 0: sideB = 32; break;	// Normal
					case 1: sideB = 2; break;	// Mirrored along Z axis
					case 2: sideB = 16; break;	// Mirrored along Y axis
					case 3: sideB = 1; break;	// Mirrored along both axis
				}
				break;
			case 16:
				// y+ face
				sideA = 32;
				switch (inversionValue)
				{
					default:
					case 0: sideB = 1; break;	// Normal
					case 1: sideB = 4; break;	// Mirrored along Z axis
					case 2: sideB = 2; break;	// Mirrored along Y axis
					case 3: sideB = 8; break;	// Mirrored along both axis
				}
				break;
			case 32:
				// y- face
				sideA = 16;
				switch (inversionValue)
				{
					default:
					case 0: sideB = 2; break;	// Normal
					case 1: sideB = 4; break;	// Mirrored along Z axis
					case 2: sideB = 1; break;	// Mirrored along Y axis
					case 3: sideB = 8; break;	// Mirrored along both axis
				}
				break;
			default:
				// Error
				sideA = 1; sideB = 2; break;
		}
	}

	/// <summary>
	/// Steps one cell along a face bit: 1 and 2 move y up and down, 16 and 32 move x up and down, 8
	/// and 4 move z up and down. Any other value leaves the position unchanged, so FollowPipe would
	/// recheck the same cell with a smaller budget.
	/// </summary>
	void MoveTowardsDirection(ushort dir, ref long x, ref long y, ref long z)
	{
		switch (dir)
		{
			case 1: y = y + 1; break;
			case 2: y = y - 1; break;
			case 16: x = x + 1; break;
			case 32: x = x - 1; break;
			case 4: z = z - 1; break;
			case 8: z = z + 1; break;
		}
	}

	private void SetNewOperatingState(OperatingState newState)
	{
		mOperatingState = newState;
	}

	/// <summary>
	/// NotConnectedToBasin has no case, so that state does nothing here.
	/// </summary>
	private void UpdateOperatingState()
	{
		switch (mOperatingState)
		{
			case OperatingState.OutOfPower:
				UpdateOutOfPower();
				break;
			case OperatingState.WaitingOnResources:
				UpdateWaitingForResources();
				break;
			case OperatingState.WaitingOnBasin:
				UpdateWaitingOnBasin();
				break;
			case OperatingState.Smelting:
				UpdateSmelting();
				break;
		}
	}

	/// <summary>
	/// Resumes once stored power covers one update's use; with a 0.5s step that is 250 power. The
	/// recipe and smelt timer are kept, so smelting picks up where it stopped.
	/// </summary>
	void UpdateOutOfPower()
	{
		if (mrCurrentPower >= mrPowerUsePerSecond * LowFrequencyThread.mrPreviousUpdateTimeStep)
		{
			SetNewOperatingState(OperatingState.Smelting);
		}
	}

	/// <summary>
	/// Resets each counter to the full recipe amount, and scans then subtract what they find.
	/// Assumes the recipe list still has the same order and cost counts as when recipeCounters was
	/// built.
	/// </summary>
	void InitCounters()
	{
		List<CraftData> recipes = CraftData.GetRecipesForSet("BlastFurnace");

		for (int recipeI = 0; recipeI < recipeCounters.Length; recipeI ++)
		{
			int[] recipeCounter = recipeCounters[recipeI];

			for(int costI = 0; costI < recipeCounter.Length; costI ++)
			{ 
				recipeCounter[costI] = (int) (recipes[recipeI].Costs[costI].Amount);
			}
		}
	}

	void UpdateWaitingForResources()
	{
		// Counters are reset on every call; every hopper and one crate network are scanned, so a
		// recipe must be covered by what they hold in the same tick.
		InitCounters();

		// Query the hoppers for items.
		for (int hopperI = mAttachedHoppers.Count - 1; hopperI >= 0; hopperI--)
		{
			// Iterating backwards lets RemoveAt drop stale entries without skipping the next one.
			StorageHopper hopper = mAttachedHoppers[hopperI];

			// Stale hoppers are dropped here.
			if (hopper == null || hopper.mbDelete)
			{
				mAttachedHoppers.RemoveAt(hopperI);
			}
			else
			{
				// Only hoppers that allow removal count, matching the hoppers RemoveIngredients
				// takes from.
				if (hopper.mPermissions == StorageHopper.ePermissions.AddAndRemove || hopper.mPermissions == StorageHopper.ePermissions.RemoveOnly)
				{
					hopper.IterateContents(IterateHopperItem);
				}
			}
		}

		// Query the mass storage unit for items, round robin style. Each crate reports its whole
		// network, so summing every attached crate would count a shared network more than once.
		if(mAttachedMassStorage.Count > 0)
		{
			// Position 4 with 3 crates reads crate 1. A stale crate is removed and the position
			// still advances, so no crate is read on that call.
			MassStorageCrate crate = mAttachedMassStorage[mnMassStorageRoundRobinPosition % mAttachedMassStorage.Count];

			if (crate == null || crate.mbDelete)
			{
				mAttachedMassStorage.RemoveAt(mnMassStorageRoundRobinPosition % mAttachedMassStorage.Count);
			}
			else
			{
				crate.IterateNetworkContents(IterateCrateItem);
			}

			mnMassStorageRoundRobinPosition ++;
		}

		// See if we have all the items to make any recipe, looking for the next one each time
		List<CraftData> recipes = CraftData.GetRecipesForSet("BlastFurnace");
		for (int recipeCheckOffset = 0; recipeCheckOffset < recipeCounters.Length; recipeCheckOffset++)
		{
			// With 4 recipes and a previous index of 2 the order tried is 3, 0, 1, 2.
			int recipeIndex = (recipeCheckOffset + mnPreviousRecipeIndex + 1) % recipeCounters.Length;

			int[] recipeCounter = recipeCounters[recipeIndex];

			bool valid = true;
			for (int costI = 0; costI < recipeCounter.Length; costI++)
			{
				if (recipeCounter[costI] > 0)
				{
					valid = false;
					break;
				}
			}

			if(valid)
			{
				// We've got the ingredients for this recipe
				mnPreviousRecipeIndex = recipeIndex;
				// The recipe is fixed and its ingredients are taken before any smelting time
				// passes.
				mCurrentRecipe = recipes[recipeIndex];
				mrSmeltTimer = SMELT_TIME;
				SetNewOperatingState(OperatingState.Smelting);

				RemoveIngredients();

				Debug.Log("Found resources for: " + mCurrentRecipe.CraftedName);
				return;
			}
		}

		// Only logs: for each recipe, the sum of how much of each cost was found in this scan.
		for (int recipeCheckOffset = 0; recipeCheckOffset < recipeCounters.Length; recipeCheckOffset++)
		{
			int[] recipeCounter = recipeCounters[recipeCheckOffset];

			int ingredientsRemaining = 0;
			for (int costI = 0; costI < recipeCounter.Length; costI++)
			{
				ingredientsRemaining += (int)recipes[recipeCheckOffset].Costs[costI].Amount - recipeCounter[costI];
			}

			if (ingredientsRemaining > 0)
			{
				Debug.Log("Found " + ingredientsRemaining + " ingredients for " + recipes[recipeCheckOffset].CraftedName);
			}
		}

	}

	/// Removes the ingredients
	void RemoveIngredients()
	{
		// Works on its own copy of the recipe amounts, so the scan's recipeCounters are untouched.
		// Hoppers are drained first, each asked for whatever of each cost is still missing; crates
		// are asked only for what the hoppers could not supply.
		int[] recipeCounter = new int[mCurrentRecipe.Costs.Count];
		for (int costI = 0; costI < recipeCounter.Length; costI++)
		{
			recipeCounter[costI] = (int)(mCurrentRecipe.Costs[costI].Amount);
		}

		bool done = false;

		// Query the hoppers for items, round robin style.
		if(mAttachedHoppers.Count > 0)
		{
			for (int hopperI = 0; hopperI < mAttachedHoppers.Count; hopperI ++)
			{ 
				StorageHopper hopper = mAttachedHoppers[hopperI];

				if (hopper == null || hopper.mbDelete)
				{
					mAttachedHoppers.RemoveAt(hopperI);
				}
				else if (hopper.mPermissions == StorageHopper.ePermissions.AddAndRemove || hopper.mPermissions == StorageHopper.ePermissions.RemoveOnly)
				{
					for(int costI = 0; costI < mCurrentRecipe.Costs.Count; costI ++)
					{
						if(recipeCounter[costI] <= 0)
							continue;

						done = false;

						CraftCost cost = mCurrentRecipe.Costs[costI];

						// A non-negative ItemType marks an item cost; otherwise the cost is a cube
						// type and value.
						if (cost.ItemType >= 0)
						{
							int removed = hopper.RemoveInventoryItem(cost.ItemType, recipeCounter[costI]);
							recipeCounter[costI] -= removed;
						}
						else
						{
							int removed = hopper.RemoveInventoryCube(cost.CubeType, cost.CubeValue, recipeCounter[costI]);
							recipeCounter[costI] -= removed;
						}
					}
				}
			}
		}

		// Check if we're done
		done = true;
		for (int costI = 0; costI < recipeCounter.Length; costI ++)
		{
			if (recipeCounter[costI] > 0)
			{
				done = false;
			}
		}

		// Everything came from hoppers, so crates are not touched.
		if (done)
			return;

		if(mAttachedMassStorage.Count > 0)
		{
			// Unlike the availability scan, which read one crate's network, removal asks every
			// attached crate in turn.
			for(int crateI = 0; crateI < mAttachedMassStorage.Count; crateI ++)
			{ 
				MassStorageCrate crate = mAttachedMassStorage[crateI];

				if(crate == null || crate.mbDelete)
				{
					mAttachedMassStorage.RemoveAt(crateI);
				}
				else
				{
					for (int costI = 0; costI < mCurrentRecipe.Costs.Count; costI++)
					{
						if(recipeCounter[costI] <= 0)
							continue;

						done = false;

						CraftCost cost = mCurrentRecipe.Costs[costI];

						if (cost.ItemType >= 0)
						{
							int removed = crate.RemoveNetworkItem(cost.ItemType, recipeCounter[costI]);
							recipeCounter[costI] -= removed;
						}
						else
						{
							int removed = crate.RemoveNetworkCube(cost.CubeType, cost.CubeValue, recipeCounter[costI]);
							recipeCounter[costI] -= removed;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Callback for a hopper's contents. For each recipe the item is subtracted from at most the
	/// first cost it matches, and counters may go below zero. Recipes keep separate counters, so
	/// one item can count toward several. Returns false as soon as some recipe has every counter at
	/// or below zero, true otherwise.
	/// </summary>
	bool IterateHopperItem(ItemBase item)
	{
		// This hopper has permission to output
		List<CraftData> recipes = CraftData.GetRecipesForSet("BlastFurnace");

		for (int recipe = 0; recipe < recipeCounters.Length; recipe ++)
		{
			int[] recipeCounter = recipeCounters[recipe];

			bool needed = false;
			bool recipeValid = true;
			for (int costI = 0; costI < recipeCounter.Length; costI ++)
			{
				CraftCost cost = recipes[recipe].Costs[costI];

				if(!needed)
				{ 
					// A cube cost and a cube stack match on both type and value; any other pairing
					// falls back to comparing item IDs.
					if(cost.CubeType != 0 && item.mType == ItemType.ItemCubeStack)
					{ 
						ItemCubeStack cubeStack = item as ItemCubeStack;

						if(cubeStack.mCubeType == cost.CubeType && cubeStack.mCubeValue == cost.CubeValue)
						{
							recipeCounter[costI] -= cubeStack.mnAmount;
							needed = true;
						}
					}
					else if(item.mnItemID == cost.ItemType)
					{
						recipeCounter[costI] -= ItemManager.GetCurrentStackSize(item);
						needed = true;
					}
				}

				
				if(recipeCounter[costI] > 0)
					recipeValid = false;
			}

			if (recipeValid)
				return false;
		}

		return true;
	}

	/// <summary>
	/// Same matching and return rule as IterateHopperItem, applied to the contents of a crate's
	/// network.
	/// </summary>
	bool IterateCrateItem(ItemBase item)
	{
		List<CraftData> recipes = CraftData.GetRecipesForSet("BlastFurnace");

		for (int recipe = 0; recipe < recipeCounters.Length; recipe ++)
		{
			int[] recipeCounter = recipeCounters[recipe];

			bool needed = false;
			bool recipeValid = true;
			for (int costI = 0; costI < recipeCounter.Length; costI ++)
			{
				CraftCost cost = recipes[recipe].Costs[costI];

				if(!needed)
				{ 
					if(cost.CubeType != 0 && item.mType == ItemType.ItemCubeStack)
					{ 
						ItemCubeStack cubeStack = item as ItemCubeStack;

						if(cubeStack.mCubeType == cost.CubeType && cubeStack.mCubeValue == cost.CubeValue)
						{
							recipeCounter[costI] -= cubeStack.mnAmount;
							needed = true;
						}
					}
					else if(item.mnItemID == cost.ItemType)
					{
						recipeCounter[costI] -= ItemManager.GetCurrentStackSize(item);
						needed = true;
					}
				}

				
				if(recipeCounter[costI] > 0)
					recipeValid = false;
			}

			if (recipeValid)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Holds the finished recipe and retries the basin each update; no power is used while waiting.
	/// </summary>
	void UpdateWaitingOnBasin()
	{
		if (mCurrentRecipe == null)
		{
			SetNewOperatingState(OperatingState.WaitingOnResources);
			return;
		}

		if (mConnectedBasin.DepositBar(mCurrentRecipe))
		{
			mCurrentRecipe = null;
			SetNewOperatingState(OperatingState.WaitingOnResources);
			// Continue as normal
		}
	}

	// Handles the actual "smelting"
	void UpdateSmelting()
	{
		// A Smelting state with no recipe, as set when a basin is first found, hands over to the
		// resource search.
		if (mCurrentRecipe == null)
		{
			SetNewOperatingState(OperatingState.WaitingOnResources);
			return;
		}

		// Power is taken before the timer moves: if it runs short the timer keeps its value and
		// that step is lost. With 500 per second, a 3 second smelt costs 1500.
		mrCurrentPower -= mrPowerUsePerSecond * LowFrequencyThread.mrPreviousUpdateTimeStep;

		if (mrCurrentPower < 0)
		{
			// Not enough power
			mrCurrentPower = 0;

			SetNewOperatingState(OperatingState.OutOfPower);
			return;
		}

		mrSmeltTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;

		if (mrSmeltTimer <= 0)
		{
			//Yay, we finished smelting
			// Try to dispense
			if (mConnectedBasin.DepositBar(mCurrentRecipe))
			{
				mCurrentRecipe = null;
				SetNewOperatingState(OperatingState.WaitingOnResources);
				// Success!
			}
			else
			{
				SetNewOperatingState(OperatingState.WaitingOnBasin);
				// Basin is full, hold on to this bar until later
			}
		}
	}

	/// Cycles through the positions around the sides of the furnace, one position per call
	private void RoundRobinSide(out int y, out int u, out int v)
	{
		// Advance Current side index
		bool advanced = false;
		// Faces 0 and 1 are x -2 and +2 and faces 4 and 5 are z -2 and +2, each 7 rows by 3 cells;
		// faces 2 and 3 are y -4 and +4, 3 by 3. A full cycle covers 21+21+9+9+21+21 = 102 cells,
		// one per call, all one cell outside the footprint.
		if (mnCurrentSide == 0)
		{
			// For example, index 7 gives y = 7/3 - 3 = -1 and v = 7%3 - 1 = 0.
			y = mnCurrentSideIndex / 3 - 3;
			u = -2;
			v = mnCurrentSideIndex % 3 - 1;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 21)
			{
				advanced = true;
			}
		}
		else if (mnCurrentSide == 1)
		{
			y = mnCurrentSideIndex / 3 - 3;
			u = 2;
			v = mnCurrentSideIndex % 3 - 1;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 21)
			{
				advanced = true;
			}
		}
		else if (mnCurrentSide == 2)
		{
			y = -4;
			u = mnCurrentSideIndex / 3 - 1;
			v = mnCurrentSideIndex % 3 - 1;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 9)
			{
				advanced = true;
			}
		}
		else if (mnCurrentSide == 3)
		{
			y = 4;
			u = mnCurrentSideIndex / 3 - 1;
			v = mnCurrentSideIndex % 3 - 1;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 9)
			{
				advanced = true;
			}
		}
		else if (mnCurrentSide == 4)
		{
			y = mnCurrentSideIndex / 3 - 3;
			u = mnCurrentSideIndex % 3 - 1;
			v = -2;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 21)
			{
				advanced = true;
			}
		}
		else
		{
			y = mnCurrentSideIndex / 3 - 3;
			u = mnCurrentSideIndex % 3 - 1;
			v = 2;
			mnCurrentSideIndex++;
			if (mnCurrentSideIndex == 21)
			{
				advanced = true;
			}
		}
		if (advanced)
		{
			mnCurrentSideIndex = 0;
			mnCurrentSide = (mnCurrentSide + 1) % 6;
		}
	}

	/// <summary>
	/// u is added to X and v to Z. A cell in an unready segment is skipped until the cycle returns
	/// to it, 102 calls later.
	/// </summary>
	private void LookForMachines()
	{
		int checkY, checkU, checkV;	// Relative positions, in terms of depth, across and up, cycling through all side
		
		RoundRobinSide(out checkY, out checkU, out checkV);

		long checkX = checkU + mnX;
		long checkZ = checkV + mnZ;
		long tx = checkX;
		long ty = checkY + mnY;
		long tz = checkZ;

		Segment checkSegment = AttemptGetSegment(tx, ty, tz);
		if (checkSegment == null)
		{
			return;
		}

		ushort checkCube = checkSegment.GetCube(tx, ty, tz);
		if(checkCube == eCubeTypes.StorageHopper)
		{
			AddAttachedHopper(checkSegment, tx, ty, tz);
		}
		else if (checkCube == eCubeTypes.MassStorageCrate)
		{
			AddAttachedMassStorage(checkSegment, tx, ty, tz);
		}
	}

	/// <summary>
	/// Adds the hopper entity at the cell unless it is null or already listed; the same pass
	/// removes deleted entries, stepping the index back so none is skipped. Null list entries are
	/// left in place.
	/// </summary>
	void AddAttachedHopper(Segment checkSegment, long tx, long ty, long tz)
	{
		StorageHopper linkTo = checkSegment.FetchEntity(eSegmentEntity.StorageHopper, tx, ty, tz) as StorageHopper;

		// Is this a new block?
		for (int i = 0; i < mAttachedHoppers.Count; i++)
		{
			StorageHopper check = mAttachedHoppers[i];
			if(check != null)
			{
				if(check.mbDelete)
				{
					mAttachedHoppers.RemoveAt(i);
					i--;
				}
				else if(check == linkTo)
				{
					linkTo = null;
				}
			}
		}

		if (linkTo != null)
		{
			// Add this hopper
			mAttachedHoppers.Add(linkTo);
			Debug.Log("Trencher Motor now has " + mAttachedHoppers.Count + " attached hoppers");
		}
	}

	/// <summary>
	/// Same rule as AddAttachedHopper, for mass storage crates.
	/// </summary>
	void AddAttachedMassStorage(Segment checkSegment, long tx, long ty, long tz)
	{
		MassStorageCrate linkTo = checkSegment.FetchEntity(
			eSegmentEntity.MassStorageCrate,
			tx, ty, tz
		) as MassStorageCrate;

		// Is this a new block?
		for (int i = 0; i < mAttachedMassStorage.Count; i++)
		{
			MassStorageCrate check = mAttachedMassStorage[i];
			if(check != null)
			{
				if(check.mbDelete)
				{
					mAttachedMassStorage.RemoveAt(i);
					i--;
				}
				else if(check == linkTo)
				{
					linkTo = null;
				}
			}
		}

		if (linkTo != null)
		{
			// Add this mass storage network

			mAttachedMassStorage.Add(linkTo);
			Debug.Log("Trencher Motor now has " + mAttachedMassStorage.Count + " attached Crates");
		}
	}

	/// <summary>
	/// Flags the entity and its segment, and queues the segment with the updater unless it is
	/// already queued; does nothing if the entity is already flagged.
	/// </summary>
	void RequestLowFrequencyUpdates()
	{
		if(!mbNeedsLowFrequencyUpdate)
		{
			mbNeedsLowFrequencyUpdate = true;
			mSegment.mbNeedsLowFrequencyUpdate = true;
			if(!mSegment.mbIsQueuedForUpdate)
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
	/// Layout: centre flag, then link X, Y and Z as 64-bit integers, then the stored power as a
	/// float for the centre only. Read must consume the same fields in the same order.
	/// </summary>
	public override void Write (BinaryWriter writer)
	{
		writer.Write(mbIsCenter);
		writer.Write(mLinkX);
		writer.Write(mLinkY);
		writer.Write(mLinkZ);
		
		if(!mbIsCenter)
			return;
		writer.Write(mrCurrentPower);

	}

	public override void Read (BinaryReader reader, int entityVersion)
	{
		mbIsCenter = reader.ReadBoolean();
		mLinkX = reader.ReadInt64 ();
		mLinkY = reader.ReadInt64 ();
		mLinkZ = reader.ReadInt64 ();
		// Every loaded block starts relinking; LinkMultiBlockMachine on the centre then reattaches
		// components, which are not in the Linked state.
		mMBMState = MBMState.ReacquiringLink;

		if (!mbIsCenter)
			return;

		mrCurrentPower = reader.ReadSingle();

		if (mrCurrentPower < 0)
			mrCurrentPower = 0;
		if (mrCurrentPower > mrMaxPower)
			mrCurrentPower = mrMaxPower;

		RequestLowFrequencyUpdates();
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	/// <summary>
	/// Components forward to their centre; the centre, whose mLinkedCenter is null, answers from
	/// its own store.
	/// </summary>
	public float GetRemainingPowerCapacity()
	{
		if(mLinkedCenter != null)
			return mLinkedCenter.GetRemainingPowerCapacity();

		return mrMaxPower - mrCurrentPower;
	}

	/// <summary>
	/// Fixed and not forwarded, so every cell reports the same rate.
	/// </summary>
	public float GetMaximumDeliveryRate()
	{
		return 1000f; 
	}

	/// <summary>
	/// Forwarded to the centre like GetRemainingPowerCapacity.
	/// </summary>
	public float GetMaxPower()
	{
		if(mLinkedCenter != null)
			return mLinkedCenter.GetMaxPower();

		return mrMaxPower;
	}

	public bool DeliverPower(float amount)
	{
		if(mLinkedCenter != null)
			return mLinkedCenter.DeliverPower(amount);

		// All-or-nothing: with 14800 stored of 15000, 300 is refused and 200 is accepted.
		if(amount > GetRemainingPowerCapacity())
		{
			return false;
		}
		
		mrCurrentPower += amount;

		MarkDirtyDelayed();

		return true;
	}

	/// <summary>
	/// Forwarded to the centre; the centre accepts power from any entity.
	/// </summary>
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		if(mLinkedCenter != null)
			return mLinkedCenter.WantsPowerFromEntity(entity);

		return true;
	}

	/// <summary>
	/// Components show the centre's text. The check timer is shown rounded to whole seconds.
	/// </summary>
	public override string GetPopupText()
	{
		if (mLinkedCenter != null)
		{
			return mLinkedCenter.GetPopupText();
		}

		string text =	"Blast Furnace";
		text += "\nCheck timer: " + mrBasinConnectionCheckTimer.ToString("N0") + "s";

		if (mConnectedBasin == null)
		{
			text += "\nNot connected to Continuous Casting Basin";
		}
		else
		{
			text += "\nState: " + mOperatingState;

			if (mOperatingState == OperatingState.Smelting)
			{
				text += "\nSmelting: " + mCurrentRecipe.CraftedName;
				text += "\nSmelting time: " + mrSmeltTimer.ToString("N1") + "s";
			}
		}
		
		return text;
	}
}
