/*
 * Runs a 3x3x3 multiblock laboratory made of twenty-seven lab blocks. One block becomes the
 * center, which holds the power, work state, saved record and visible model; once linked, the
 * other twenty-six forward their power calls to it. CheckLaboratory looks for a filled 3x3x3 of
 * placement blocks around a given block, and BuildLab converts that area. Each new lab entity runs
 * CheckNeighbouringLabs, and Linklab promotes the chosen center, whose next LowFrequencyUpdate
 * runs AcquireSides to bind every side. After that, each low-frequency update probes one cell for
 * storage hoppers and advances either a decompose job, which consumes items for research points,
 * or a project job, which consumes the items a research entry lists; deleting a linked block
 * starts the teardown through Deconstructlab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Implements PowerConsumerInterface by handing every power call from a linked side to
/// mLinkedCenter, so stored power exists only on the center.
/// </summary>
public class Laboratory : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// LookingForLink marks a freshly placed block not yet in a structure, and ReacquiringLink
	/// marks a center or loaded block whose sides still need binding. Linked is set by AcquireSides
	/// or SetSide, and Delinked is set while the structure is being dismantled so that OnDelete
	/// does nothing for that block.
	/// </summary>
	public enum LabState
	{
		LookingForLink,
		ReacquiringLink,
		Linked,
		Delinked
	}

	/// <summary>
	/// Reverse has the same underlying value as Decompose, so the two names compare equal and save
	/// as the same integer.
	/// </summary>
	public enum OperationalMode
	{
		Decompose,
		Project,
		Reverse = Decompose
	}

	/// <summary>
	/// Finished lasts until RetrieveRP or RetrieveProjectResults resets the state to Idle. While it
	/// holds, UpdateDecompose and UpdateProject only show status and do no work.
	/// </summary>
	public enum OperationalState
	{
		Idle,
		NoInventoriesFound,
		NoItemsFound,
		NotEnoughPower,
		Processing,
		Finished
	}

	/// <summary>
	/// Cube value that CheckLaboratory looks for on placement blocks. It is also passed when a
	/// dismantled lab is rebuilt or dropped.
	/// </summary>
	public const ushort PLACEMENT_VALUE = 4;

	/// <summary>
	/// True only on the block that owns the structure's power, job state, model and full save
	/// record.
	/// </summary>
	public bool mbIsCenter;

	/// <summary>
	/// Only SetSide sets this, so it stays null on the center and on unlinked blocks. The power
	/// methods forward through it when it is set.
	/// </summary>
	public Laboratory mLinkedCenter;

	public Laboratory.LabState mLabState;

	/// <summary>
	/// On a side these hold the center's world coordinates, and SetCenter zeroes them on the center
	/// itself. SetSide compares them with the center's position to decide whether graphics must be
	/// rebuilt.
	/// </summary>
	public long mLinkX;

	public long mLinkY;

	public long mLinkZ;

	/// <summary>
	/// Hoppers found by LookForInventories, each listed once. Entries flagged mbDelete are pruned
	/// during later scans.
	/// </summary>
	public List<StorageHopper> mExtractInventories = new List<StorageHopper>();

	/// <summary>
	/// Records whether UnityUpdate has already found the model's base object. DropGameObject clears
	/// it so the lookup runs again for the next model.
	/// </summary>
	private bool mbLinkedToGO;

	/// <summary>
	/// Together with mnCurrentSideIndex this forms the cursor that RoundRobinSide moves: the side
	/// runs from 0 to 5 and the index from 0 to 8.
	/// </summary>
	public int mnCurrentSide;

	public int mnCurrentSideIndex;

	/// <summary>
	/// Next index into mExtractInventories. After removals it can point past the end of the list,
	/// and FetchRoundRobinInventory wraps it back to zero.
	/// </summary>
	private int mnInventoryRoundRobinPosition;

	public string FriendlyState = "Unknown state!";

	/// <summary>
	/// Stored energy. DeliverPower keeps it at or below mrMaxPower, and Read clamps it into the
	/// range 0 to mrMaxPower.
	/// </summary>
	public float mrCurrentPower;

	public float mrMaxPower = 3000f;

	/// <summary>
	/// Delivery limit reported by GetMaximumDeliveryRate, which is multiplied by four in Decompose
	/// mode.
	/// </summary>
	public float mrMaxTransferRate = 250f;

	/// <summary>
	/// Progress per update is the time step divided by this value, so one decompose item or one
	/// project item needs this much total time step.
	/// </summary>
	public float mrBaseDecomposeTime = 15f;

	/// <summary>
	/// Power cost per unit of time step. Decompose multiplies it by the item's decompose value,
	/// while projects use it unchanged.
	/// </summary>
	public float mrBaseDecomposePower = 1000f;

	public Laboratory.OperationalMode mMode = Laboratory.OperationalMode.Project;

	public Laboratory.OperationalState mState;

	/// <summary>
	/// RP earned by the last finished decompose. While it is nonzero SelectProjectMode refuses to
	/// switch, and RetrieveRP clears it.
	/// </summary>
	public int mnBankedRP;

	/// <summary>
	/// A fraction from 0 to 1. In Decompose mode it is the progress on the current item; in Project
	/// mode it is the share of all project items already completed.
	/// </summary>
	public float mrProgress;

	/// <summary>
	/// One-unit item taken from a hopper, or null when nothing is loaded.
	/// </summary>
	public ItemBase mCurrentProcessingItem;

	public ResearchDataEntry mCurrentProject;

	public bool mbSelectedProject;

	public int mnCurrentRequiredItem;

	public CubeType mnCurrentRequiredCube = CubeType.Invalid;

	/// <summary>
	/// Progress on the current project item, reset to zero after each item.
	/// </summary>
	public float mrCurrentRequirementProgress;

	/// <summary>
	/// Separate copies of the current project's requirements. Amount is counted down as matching
	/// items are taken, and an entry leaves the list when it reaches zero.
	/// </summary>
	public List<ProjectItemRequirement> mRemainingItemRequirements = new List<ProjectItemRequirement>();

	/// <summary>
	/// Sum of all requirement amounts for the current project, used as the divisor when each
	/// finished item adds to mrProgress.
	/// </summary>
	public int mnTotalProjectItemCount;

	/// <summary>
	/// Child object named Laboratory Base on the center's model, whose material receives the power
	/// glow.
	/// </summary>
	private GameObject LaboratoryBase;

	/// <summary>
	/// A newly placed block searches for a structure to join at once. A block loaded from disk
	/// skips that search, because Read restores its center flag and link data.
	/// </summary>
	public Laboratory(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) : base(eSegmentEntity.Laboratory, SpawnableObjectEnum.Laboratory, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		if (!loadFromDisk)
		{
			this.mLabState = Laboratory.LabState.LookingForLink;
			this.CheckNeighbouringLabs();
		}
		else
		{
			this.mLabState = Laboratory.LabState.ReacquiringLink;
		}
		Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eOtherDexter);
	}

	/// <summary>
	/// Finds a center whose 3x3x3 holds only labs still in LookingForLink, by checking the 5x5x5
	/// around this block. This block is skipped because it lies in every candidate. Each candidate
	/// center is an offset of -1 to 1, and every cell that is not such a lab rules out all centers
	/// within one block of it; for example, a non-lab at offset (2,0,0) rules out every center with
	/// x offset 1. An unready segment, or a lab cube with no entity, ends the search and leaves
	/// this block in LookingForLink.
	/// </summary>
	private void CheckNeighbouringLabs()
	{
		bool[,,] validCenters = new bool[3, 3, 3];
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				for (int k = -1; k <= 1; k++)
				{
					validCenters[k + 1, i + 1, j + 1] = true;
				}
			}
		}
		for (int l = -2; l <= 2; l++)
		{
			for (int m = -2; m <= 2; m++)
			{
				for (int n = -2; n <= 2; n++)
				{
					if (n != 0 || l != 0 || m != 0)
					{
						Segment segment = WorldScript.instance.GetSegment(this.mnX + (long)n, this.mnY + (long)l, this.mnZ + (long)m);
						if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
						{
							return;
						}
						ushort cube = segment.GetCube(this.mnX + (long)n, this.mnY + (long)l, this.mnZ + (long)m);
						bool isUnlinkedLab = false;
						if (cube == eCubeTypes.Laboratory)
						{
							Laboratory laboratory = segment.FetchEntity(eSegmentEntity.Laboratory, this.mnX + (long)n, this.mnY + (long)l, this.mnZ + (long)m) as Laboratory;
							if (laboratory == null)
							{
								return;
							}
							if (laboratory.mLabState == Laboratory.LabState.LookingForLink)
							{
								isUnlinkedLab = true;
							}
						}
						// Non-lab cells and labs already in any other state both disqualify nearby
						// centers, so blocks already in a structure are not reused.
						if (!isUnlinkedLab)
						{
							for (int spanY = -1; spanY <= 1; spanY++)
							{
								for (int spanZ = -1; spanZ <= 1; spanZ++)
								{
									for (int spanX = -1; spanX <= 1; spanX++)
									{
										int centerX = n + spanX;
										int centerY = l + spanY;
										int centerZ = m + spanZ;
										// Only centers inside the -1 to 1 candidate range are
										// tracked; offsets that land further out are ignored.
										if (centerX >= -1 && centerX <= 1 && centerY >= -1 && centerY <= 1 && centerZ >= -1 && centerZ <= 1)
										{
											validCenters[centerX + 1, centerY + 1, centerZ + 1] = false;
										}
									}
								}
							}
						}
					}
				}
			}
		}
		int validCenterCount = 0;
		for (int centerY = -1; centerY <= 1; centerY++)
		{
			for (int centerZ = -1; centerZ <= 1; centerZ++)
			{
				for (int centerX = -1; centerX <= 1; centerX++)
				{
					if (validCenters[centerX + 1, centerY + 1, centerZ + 1])
					{
						validCenterCount++;
					}
				}
			}
		}
		// With no valid center the block stays in LookingForLink, and the search run by a later
		// placed block can still include it.
		if (validCenterCount > 0)
		{
			Debug.Log("Found " + validCenterCount + " valid lab link positions");
		}
		else
		{
			return;
		}
		// Takes the first valid center in y, then z, then x order, so the same layout always picks
		// the same center.
		for (int centerY = -1; centerY <= 1; centerY++)
		{
			for (int centerZ = -1; centerZ <= 1; centerZ++)
			{
				for (int centerX = -1; centerX <= 1; centerX++)
				{
					if (validCenters[centerX + 1, centerY + 1, centerZ + 1])
					{
						this.Linklab(this.mnX + (long)centerX, this.mnY + (long)centerY, this.mnZ + (long)centerZ);
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// Records the chosen center on this block and promotes the lab at that position; the sides are
	/// bound later by the center's AcquireSides. Nothing is linked if the center's segment is not
	/// ready or the cell there is not a lab with its entity.
	/// </summary>
	private void Linklab(long centerX, long centerY, long centerZ)
	{
		Laboratory laboratory = null;
		this.mLinkX = centerX;
		this.mLinkY = centerY;
		this.mLinkZ = centerZ;
		if (centerX == this.mnX && centerY == this.mnY && centerZ == this.mnZ)
		{
			laboratory = this;
		}
		else
		{
			Segment segment = WorldScript.instance.GetSegment(centerX, centerY, centerZ);
			if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
			{
				return;
			}
			ushort cube = segment.GetCube(centerX, centerY, centerZ);
			if (cube == eCubeTypes.Laboratory)
			{
				laboratory = (segment.FetchEntity(eSegmentEntity.Laboratory, centerX, centerY, centerZ) as Laboratory);
				if (laboratory == null)
				{
					Debug.LogWarning("Failed to refind center lab entity? wut?");
					return;
				}
			}
			else
			{
				Debug.LogWarning("Failed to refind center lab block? wut hut?");
				return;
			}
		}
		laboratory.SetCenter();
		// Overrides the Linked state that SetCenter just set, so the center's next
		// LowFrequencyUpdate runs AcquireSides. RequestLowFrequencyUpdates makes sure the center
		// is queued for that update.
		laboratory.mLabState = Laboratory.LabState.ReacquiringLink;
		laboratory.RequestLowFrequencyUpdates();
		Debug.Log("Reactor lab linked!");
	}

	/// <summary>
	/// Zeroing the link coordinates marks the center as pointing at no other block. Graphics are
	/// rebuilt because only the center spawns the model.
	/// </summary>
	private void SetCenter()
	{
		this.FriendlyState = "Lab Constructed!";
		this.mbIsCenter = true;
		this.mLabState = Laboratory.LabState.Linked;
		this.mLinkX = 0L;
		this.mLinkY = 0L;
		this.mLinkZ = 0L;
		this.mSegment.RequestRegenerateGraphics();
		this.MarkDirtyDelayed();
	}

	/// <summary>
	/// The dirty flag and graphics are refreshed only when the stored center position changes. The
	/// block that started Linklab already holds the center's position, so it skips this refresh.
	/// </summary>
	private void SetSide(Laboratory centerlab)
	{
		this.mLabState = Laboratory.LabState.Linked;
		if (this.mLinkX != centerlab.mnX || this.mLinkY != centerlab.mnY || this.mLinkZ != centerlab.mnZ)
		{
			this.MarkDirtyDelayed();
			this.mSegment.RequestRegenerateGraphics();
		}
		this.mLinkedCenter = centerlab;
		this.mLinkX = centerlab.mnX;
		this.mLinkY = centerlab.mnY;
		this.mLinkZ = centerlab.mnZ;
	}

	/// <summary>
	/// Runs on the center. It rebuilds each of the 26 surrounding cells except the deleted one
	/// through Deconstruct, then rebuilds the center itself unless the center is the deleted block.
	/// An unready segment ends the loop and leaves the remaining cells as they are.
	/// </summary>
	private void Deconstructlab(Laboratory deletedlabBlock)
	{
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				for (int k = -1; k <= 1; k++)
				{
					long blockX = this.mnX + (long)k;
					long blockY = this.mnY + (long)i;
					long blockZ = this.mnZ + (long)j;
					if (k != 0 || i != 0 || j != 0)
					{
						if (blockX != deletedlabBlock.mnX || blockY != deletedlabBlock.mnY || blockZ != deletedlabBlock.mnZ)
						{
							Segment segment = WorldScript.instance.GetSegment(blockX, blockY, blockZ);
							if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
							{
								return;
							}
							ushort cube = segment.GetCube(blockX, blockY, blockZ);
							if (cube == eCubeTypes.Laboratory)
							{
								Laboratory laboratory = segment.FetchEntity(eSegmentEntity.Laboratory, blockX, blockY, blockZ) as Laboratory;
								if (laboratory == null)
								{
									Debug.LogWarning("Failed to refind a lab entity? wut?");
								}
								else
								{
									laboratory.Deconstruct();
								}
							}
						}
					}
				}
			}
		}
		if (this != deletedlabBlock)
		{
			this.Deconstruct();
		}
	}

	/// <summary>
	/// Only a Linked block starts teardown, and it switches to Delinked before calling
	/// Deconstructlab. Blocks already marked Delinked by Deconstruct fall through silently, so if
	/// their OnDelete runs they drop nothing, and the structure yields one stack. Any other state
	/// is only logged.
	/// </summary>
	public override void OnDelete()
	{
		base.OnDelete();
		if (this.mLabState == Laboratory.LabState.Linked)
		{
			if (WorldScript.mbIsServer)
			{
				ItemManager.DropNewCubeStack(600, Laboratory.PLACEMENT_VALUE, 1, this.mnX, this.mnY, this.mnZ, Vector3.zero);
			}
			this.mLabState = Laboratory.LabState.Delinked;
			if (this.mbIsCenter)
			{
				this.Deconstructlab(this);
			}
			else
			{
				this.mLinkedCenter.Deconstructlab(this);
			}
		}
		else if (this.mLabState != Laboratory.LabState.Delinked)
		{
			Debug.LogWarning("Deleted lab while in state " + this.mLabState);
		}
	}

	/// <summary>
	/// Binds all 26 neighbours of the center to it, leaving sides already Linked to this center
	/// untouched. A missing segment or entity aborts and leaves the center in ReacquiringLink, so
	/// the next LowFrequencyUpdate retries. A non-lab cell is only logged and skipped.
	/// </summary>
	private void AcquireSides()
	{
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				for (int k = -1; k <= 1; k++)
				{
					long blockX = this.mnX + (long)k;
					long blockY = this.mnY + (long)i;
					long blockZ = this.mnZ + (long)j;
					if (k != 0 || i != 0 || j != 0)
					{
						Segment segment = this.AttemptGetSegment(blockX, blockY, blockZ);
						if (segment == null)
						{
							return;
						}
						ushort cube = segment.GetCube(blockX, blockY, blockZ);
						if (cube != eCubeTypes.Laboratory)
						{
							Debug.LogWarning("Found badly formed lab?");
						}
						else
						{
							Laboratory laboratory = segment.FetchEntity(eSegmentEntity.Laboratory, blockX, blockY, blockZ) as Laboratory;
							if (laboratory == null)
							{
								return;
							}
							if (laboratory.mLabState != Laboratory.LabState.Linked || laboratory.mLinkedCenter != this)
							{
								laboratory.mLabState = Laboratory.LabState.Linked;
								laboratory.SetSide(this);
							}
						}
					}
				}
			}
		}
		Debug.Log("Refinery reactor lab linked!");
		// Reached only after every neighbour was visited, which ends the retries.
		this.mLabState = Laboratory.LabState.Linked;
		this.DropExtraSegments(null);
	}

	/// <summary>
	/// Delinked is set before the cell is rebuilt, so this block's OnDelete, if it runs, neither
	/// drops an item nor starts another teardown.
	/// </summary>
	private void Deconstruct()
	{
		this.mLabState = Laboratory.LabState.Delinked;
		WorldScript.instance.BuildFromEntity(this.mSegment, this.mnX, this.mnY, this.mnZ, 600, Laboratory.PLACEMENT_VALUE);
	}

	/// <summary>
	/// Side blocks spawn nothing; the center alone carries the structure's model.
	/// </summary>
	public override void SpawnGameObject()
	{
		this.mObjectType = SpawnableObjectEnum.Laboratory;
		if (this.mbIsCenter)
		{
			base.SpawnGameObject();
		}
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		this.mbLinkedToGO = false;
	}

	/// <summary>
	/// Until the base object is found, each call checks that the wrapper and its first game object
	/// exist and returns early if they do not. Afterwards it sets the glow from stored power as
	/// (fraction - 0.125) * 8, so empty gives -1, 750 of 3000 gives 1 and full gives 7.
	/// </summary>
	public override void UnityUpdate()
	{
		if (this.mbIsCenter && !this.mbLinkedToGO)
		{
			if (this.mWrapper == null)
			{
				return;
			}
			if (this.mWrapper.mGameObjectList == null)
			{
				Debug.Log("Vat has no mGameObjectList list?");
				return;
			}
			if (this.mWrapper.mGameObjectList[0] == null)
			{
				Debug.Log("Vat has no mGameObjectList at [0]?");
				return;
			}
			this.mbLinkedToGO = true;
			this.LaboratoryBase = this.mWrapper.mGameObjectList[0].transform.Search("Laboratory Base").gameObject;
		}
		else
		{
			float powerFraction = this.mrCurrentPower / this.mrMaxPower;
			MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();
			materialPropertyBlock.AddFloat("_GlowMult", (powerFraction - 0.125f) * 8f);
			this.LaboratoryBase.GetComponent<Renderer>().SetPropertyBlock(materialPropertyBlock);
		}
	}

	/// <summary>
	/// The center asks for UnityUpdate calls so its glow stays current. Linking is finished before
	/// the hopper probe and the job step run. Because each call probes one cell, a full sweep of
	/// all 54 cells takes 54 calls.
	/// </summary>
	public override void LowFrequencyUpdate()
	{
		if (this.mbIsCenter)
		{
			this.mbNeedsUnityUpdate = true;
		}
		if (this.mLabState == Laboratory.LabState.ReacquiringLink)
		{
			this.AcquireSides();
		}
		this.LookForInventories();
		if (this.mMode == Laboratory.OperationalMode.Decompose)
		{
			this.UpdateDecompose();
		}
		if (this.mMode == Laboratory.OperationalMode.Project)
		{
			this.UpdateProject();
		}
	}

	/// <summary>
	/// Returns the next cell on the shell two blocks out, covering the 3x3 middle of each face in
	/// the order -X, +X, +Z, -Z, -Y, +Y. For the center these cells lie directly against the
	/// structure's faces. The index gives two coordinates as index/3-1 and index%3-1; for example,
	/// side 0 with index 5 gives y 0, x -2, z 1. After index 8 the cursor moves to the next face,
	/// so 54 calls visit every cell once.
	/// </summary>
	private void RoundRobinSide(out int y, out int x, out int z)
	{
		if (this.mnCurrentSide == 0)
		{
			y = this.mnCurrentSideIndex / 3 - 1;
			x = -2;
			z = this.mnCurrentSideIndex % 3 - 1;
		}
		else if (this.mnCurrentSide == 1)
		{
			y = this.mnCurrentSideIndex / 3 - 1;
			x = 2;
			z = this.mnCurrentSideIndex % 3 - 1;
		}
		else if (this.mnCurrentSide == 2)
		{
			y = this.mnCurrentSideIndex / 3 - 1;
			x = this.mnCurrentSideIndex % 3 - 1;
			z = 2;
		}
		else if (this.mnCurrentSide == 3)
		{
			y = this.mnCurrentSideIndex / 3 - 1;
			x = this.mnCurrentSideIndex % 3 - 1;
			z = -2;
		}
		else if (this.mnCurrentSide == 4)
		{
			y = -2;
			x = this.mnCurrentSideIndex / 3 - 1;
			z = this.mnCurrentSideIndex % 3 - 1;
		}
		else
		{
			y = 2;
			x = this.mnCurrentSideIndex / 3 - 1;
			z = this.mnCurrentSideIndex % 3 - 1;
		}
		this.mnCurrentSideIndex++;
		if (this.mnCurrentSideIndex == 9)
		{
			this.mnCurrentSideIndex = 0;
			this.mnCurrentSide = (this.mnCurrentSide + 1) % 6;
		}
	}

	/// <summary>
	/// Adds a StorageHopper found at the probed cell if it is not already listed. The same pass
	/// removes hoppers flagged mbDelete and steps i back so the element shifted into slot i is not
	/// skipped.
	/// </summary>
	private void LookForInventories()
	{
		int offsetY;
		int offsetX;
		int offsetZ;
		this.RoundRobinSide(out offsetY, out offsetX, out offsetZ);
		long checkX = (long)offsetX + this.mnX;
		long checkY = (long)offsetY + this.mnY;
		long checkZ = (long)offsetZ + this.mnZ;
		Segment segment = this.AttemptGetSegment(checkX, checkY, checkZ);
		if (segment == null)
		{
			return;
		}
		ushort cube = segment.GetCube(checkX, checkY, checkZ);
		// Cells without an entity are skipped before the entity search.
		if (!CubeHelper.HasEntity(cube))
		{
			return;
		}
		SegmentEntity segmentEntity = segment.SearchEntity(checkX, checkY, checkZ);
		StorageHopper storageHopper = segmentEntity as StorageHopper;
		for (int i = 0; i < this.mExtractInventories.Count; i++)
		{
			StorageHopper attachedHopper = this.mExtractInventories[i];
			if (attachedHopper != null)
			{
				if (attachedHopper.mbDelete)
				{
					this.mExtractInventories.RemoveAt(i);
					i--;
				}
				else if (attachedHopper == storageHopper)
				{
					storageHopper = null;
				}
			}
		}
		if (storageHopper != null)
		{
			this.mExtractInventories.Add(storageHopper);
		}
	}

	/// <summary>
	/// Returns null when no hopper is known. Example: with three hoppers and the position at 3, it
	/// resets to 0, returns hopper 0 and leaves the position at 1.
	/// </summary>
	private StorageHopper FetchRoundRobinInventory()
	{
		if (this.mExtractInventories.Count == 0)
		{
			return null;
		}
		if (this.mnInventoryRoundRobinPosition >= this.mExtractInventories.Count)
		{
			this.mnInventoryRoundRobinPosition = 0;
		}
		return this.mExtractInventories[this.mnInventoryRoundRobinPosition++];
	}

	/// <summary>
	/// A new item is sought only when none is loaded and the state is not Finished. Otherwise the
	/// running branch either advances the item or, once Finished, keeps showing the banked RP.
	/// </summary>
	private void UpdateDecompose()
	{
		if (this.mCurrentProcessingItem == null && this.mState != Laboratory.OperationalState.Finished)
		{
			this.UpdateDecomposeNewItem();
		}
		else
		{
			this.UpdateDecomposeRunning();
		}
	}

	/// <summary>
	/// Searches one hopper per call and takes the first slot with a positive decompose value. Items
	/// with an ID of zero or more are looked up in ItemEntry, and negative IDs are cube stacks
	/// looked up in TerrainData. If this hopper holds nothing usable the state becomes
	/// NoItemsFound, and the next call tries the next hopper.
	/// </summary>
	private void UpdateDecomposeNewItem()
	{
		StorageHopper storageHopper = this.FetchRoundRobinInventory();
		if (storageHopper == null)
		{
			this.mState = Laboratory.OperationalState.NoInventoriesFound;
			return;
		}
		ItemBase itemBase = null;
		for (int i = 0; i < storageHopper.maItemInventory.Length; i++)
		{
			ItemBase slotItem = storageHopper.maItemInventory[i];
			if (slotItem != null)
			{
				if (slotItem.mnItemID >= 0)
				{
					ItemEntry itemEntry = ItemEntry.mEntries[slotItem.mnItemID];
					if (itemEntry.DecomposeValue > 0)
					{
						Debug.LogWarning("Lab got object with decompose value of " + itemEntry.DecomposeValue);
						itemBase = slotItem;
						break;
					}
				}
				else
				{
					ItemCubeStack itemCubeStack = slotItem as ItemCubeStack;
					TerrainDataEntry terrainDataEntry = TerrainData.mEntries[(int)itemCubeStack.mCubeType];
					if (terrainDataEntry.DecomposeValue > 0)
					{
						itemBase = itemCubeStack;
						break;
					}
				}
			}
		}
		if (itemBase == null)
		{
			this.FriendlyState = "No items to analyse!";
			this.mState = Laboratory.OperationalState.NoItemsFound;
			return;
		}
		// The lab keeps its own one-unit item made by SpawnItem or SpawnCubeStack, then removes
		// one unit from the hopper.
		if (itemBase.mnItemID >= 0)
		{
			this.mCurrentProcessingItem = ItemManager.SpawnItem(itemBase.mnItemID);
		}
		else
		{
			ItemCubeStack chosenCubeStack = itemBase as ItemCubeStack;
			this.mCurrentProcessingItem = ItemManager.SpawnCubeStack(chosenCubeStack.mCubeType, chosenCubeStack.mCubeValue, 1);
		}
		this.mrProgress = 0f;
		this.mState = Laboratory.OperationalState.Processing;
		this.MarkDirtyDelayed();
		if (itemBase.mnItemID >= 0)
		{
			storageHopper.RemoveInventoryItem(itemBase.mnItemID, 1);
		}
		else
		{
			ItemCubeStack chosenCubeStack = itemBase as ItemCubeStack;
			storageHopper.RemoveInventoryCube(chosenCubeStack.mCubeType, chosenCubeStack.mCubeValue, 1);
		}
	}

	/// <summary>
	/// Uses the same ID split as UpdateDecomposeNewItem and needs mCurrentProcessingItem to be set.
	/// </summary>
	private int GetDecomposeValue()
	{
		if (this.mCurrentProcessingItem.mnItemID >= 0)
		{
			return ItemEntry.mEntries[this.mCurrentProcessingItem.mnItemID].DecomposeValue;
		}
		ItemCubeStack itemCubeStack = this.mCurrentProcessingItem as ItemCubeStack;
		return TerrainData.mEntries[(int)itemCubeStack.mCubeType].DecomposeValue;
	}

	/// <summary>
	/// Each call costs value * mrBaseDecomposePower * time step and adds time step /
	/// mrBaseDecomposeTime to progress. Example: a value of 2 with a time step of 0.5 costs 1000
	/// power and adds about 0.033 per call, so the item finishes after 30 funded calls and 30000
	/// power.
	/// </summary>
	private void UpdateDecomposeRunning()
	{
		if (this.mState == Laboratory.OperationalState.Finished)
		{
			this.FriendlyState = "Analysed for " + this.mnBankedRP + " RP!";
		}
		else
		{
			int decomposeValue = this.GetDecomposeValue();
			// A zero value finishes at once with 0 RP instead of spending power.
			if (decomposeValue == 0)
			{
				this.FinishDecomposing(0);
			}
			else if (this.mrCurrentPower <= 0f)
			{
				this.mState = Laboratory.OperationalState.NotEnoughPower;
			}
			else
			{
				this.mState = Laboratory.OperationalState.Processing;
				this.FriendlyState = "Analysing item";
				float powerCost = (float)decomposeValue * this.mrBaseDecomposePower * LowFrequencyThread.mrPreviousUpdateTimeStep;
				float progressStep = 1f;
				progressStep *= LowFrequencyThread.mrPreviousUpdateTimeStep / this.mrBaseDecomposeTime;
				// When stored power is positive but below the cost, nothing changes and the job
				// waits for more power while still in Processing.
				if (this.mrCurrentPower >= powerCost)
				{
					if (powerCost > this.mrCurrentPower)
					{
						Debug.LogError(string.Concat(new object[]
						{
							"Error, we calculated we need ",
							powerCost,
							" but we only have ",
							this.mrCurrentPower
						}));
					}
					this.mrCurrentPower -= powerCost;
					this.mrProgress += progressStep;
					if (this.mrProgress >= 1f)
					{
						this.FinishDecomposing(decomposeValue);
					}
					this.MarkDirtyDelayed();
				}
			}
		}
	}

	/// <summary>
	/// Stores the RP in mnBankedRP, replacing any unretrieved amount, and clears the item so
	/// UpdateDecompose shows the Finished status. mrProgress is pinned at 1 so RetrieveRP's
	/// progress check passes.
	/// </summary>
	private void FinishDecomposing(int decomposeValue)
	{
		this.FriendlyState = "Analysed for " + decomposeValue + " RP!";
		Debug.LogWarning("Lab has finished decomposing with a value of " + decomposeValue);
		this.mrProgress = 1f;
		this.mState = Laboratory.OperationalState.Finished;
		this.mCurrentProcessingItem = null;
		if (this.mnBankedRP != 0)
		{
			Debug.LogError("Error, we had " + this.mnBankedRP + " Banked RP, but are about to lose it!");
		}
		this.mnBankedRP = decomposeValue;
		this.MarkDirtyDelayed();
		this.RequestImmediateNetworkUpdate();
	}

	/// <summary>
	/// Resets to Idle once Finished; in any other state nothing is retrieved.
	/// </summary>
	public bool RetrieveRP()
	{
		Debug.LogWarning("Retrieving RP; currently in state " + this.mMode);
		if (this.mCurrentProcessingItem != null)
		{
			Debug.LogError("Attempted to retrieve RP but we are processing!");
		}
		if (this.mState != Laboratory.OperationalState.Finished)
		{
			Debug.LogWarning("Attempted to retrieve RP but we are in state " + this.mState + " -button should have been disabled!");
			return false;
		}
		if (this.mrProgress < 1f)
		{
			Debug.LogWarning("Retrieving RP but don't appear to be finished processing! (Progress was only " + this.mrProgress);
		}
		// The banked amount is cleared here, so anything that needs it has to read mnBankedRP
		// before this call.
		this.mnBankedRP = 0;
		this.mCurrentProcessingItem = null;
		this.mrProgress = 0f;
		this.mState = Laboratory.OperationalState.Idle;
		this.MarkDirtyDelayed();
		this.RequestImmediateNetworkUpdate();
		return true;
	}

	/// <summary>
	/// Succeeds only when the state is Finished, the mode is Project and every requirement is used
	/// up. The first check only logs; the combined check decides. Clearing mCurrentProject lets
	/// SetNewProject accept the next project.
	/// </summary>
	public bool RetrieveProjectResults()
	{
		if (this.mState != Laboratory.OperationalState.Finished)
		{
			Debug.LogError("Error, can't retrieve results, we aren't finished!");
		}
		if (this.mState == Laboratory.OperationalState.Finished && this.mMode == Laboratory.OperationalMode.Project && this.mRemainingItemRequirements.Count == 0)
		{
			this.mCurrentProject = null;
			this.mrProgress = 0f;
			this.mState = Laboratory.OperationalState.Idle;
			this.MarkDirtyDelayed();
			this.RequestImmediateNetworkUpdate();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Acts only in Project mode, and refuses while a project has progress or an item is loaded so
	/// that no work is lost. Otherwise it clears all project data before switching.
	/// </summary>
	public bool SelectDecomposeMode()
	{
		if (this.mMode != Laboratory.OperationalMode.Project)
		{
			Debug.LogWarning("Not selecting Decompose mode, as we're in Project mode!");
			return false;
		}
		if (this.mCurrentProject != null && this.mrProgress > 0f)
		{
			return false;
		}
		if (this.mCurrentProcessingItem != null)
		{
			Debug.LogWarning("Warning, Player almost lost progress in Experimenting on item - is what what we wanted?!");
			return false;
		}
		this.mbSelectedProject = false;
		this.mCurrentProject = null;
		this.mRemainingItemRequirements.Clear();
		this.mCurrentProcessingItem = null;
		this.mrProgress = 0f;
		this.mrCurrentRequirementProgress = 0f;
		this.mMode = Laboratory.OperationalMode.Decompose;
		this.MarkDirtyDelayed();
		this.RequestImmediateNetworkUpdate();
		this.FriendlyState = "Set to ANALYSE";
		return true;
	}

	/// <summary>
	/// Acts only in Decompose mode, and refuses while an item is being analysed or RP is still
	/// banked, so RetrieveRP has to run first.
	/// </summary>
	public bool SelectProjectMode()
	{
		if (this.mMode != Laboratory.OperationalMode.Decompose)
		{
			Debug.LogWarning("Not selecting Project mode, as we're in Decompose mode!");
			return false;
		}
		if (this.mCurrentProcessingItem != null || this.mnBankedRP > 0)
		{
			return false;
		}
		this.mCurrentProject = null;
		this.mbSelectedProject = false;
		this.mRemainingItemRequirements.Clear();
		this.mCurrentProcessingItem = null;
		this.mrProgress = 0f;
		this.mrCurrentRequirementProgress = 0f;
		this.mMode = Laboratory.OperationalMode.Project;
		this.MarkDirtyDelayed();
		this.RequestImmediateNetworkUpdate();
		this.FriendlyState = "Choose an experiment!";
		return true;
	}

	/// <summary>
	/// Accepts a project only in Project mode with no current project and a state other than
	/// Finished, so a finished project must be collected with RetrieveProjectResults first.
	/// Requirements are copied into new objects, so counting down Amount in FindProjectItem leaves
	/// entry.ProjectItemRequirements untouched. Example: requirements of 3 and 2 give a total of 5.
	/// </summary>
	public bool SetNewProject(ResearchDataEntry entry)
	{
		if (this.mMode == Laboratory.OperationalMode.Project && this.mCurrentProject == null && this.mState != Laboratory.OperationalState.Finished)
		{
			this.mCurrentProject = entry;
			this.mbSelectedProject = false;
			this.mrProgress = 0f;
			this.mrCurrentRequirementProgress = 0f;
			this.mCurrentProcessingItem = null;
			this.mState = Laboratory.OperationalState.Idle;
			this.mnTotalProjectItemCount = 0;
			this.mRemainingItemRequirements.Clear();
			foreach (ProjectItemRequirement projectItemRequirement in entry.ProjectItemRequirements)
			{
				ProjectItemRequirement requirementCopy = new ProjectItemRequirement();
				requirementCopy.ItemID = projectItemRequirement.ItemID;
				requirementCopy.CubeType = projectItemRequirement.CubeType;
				requirementCopy.CubeValue = projectItemRequirement.CubeValue;
				requirementCopy.Amount = projectItemRequirement.Amount;
				this.mRemainingItemRequirements.Add(requirementCopy);
				if (projectItemRequirement.Key == null)
				{
					Debug.LogError("Error, requirement had a null key");
				}
				Debug.LogWarning(string.Concat(new object[]
				{
					"Requirement is for ",
					projectItemRequirement.Amount,
					"x ",
					projectItemRequirement.Key
				}));
				this.mnTotalProjectItemCount += projectItemRequirement.Amount;
			}
			this.MarkDirtyDelayed();
			this.RequestImmediateNetworkUpdate();
			Debug.Log("Set laboratory project to " + entry.Name);
			this.FriendlyState = "Researching " + entry.Name;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Every item takes mrBaseDecomposeTime of funded updates at mrBaseDecomposePower per time
	/// step, whatever the item. A finished item adds 1/mnTotalProjectItemCount to mrProgress, which
	/// is 0.2 each when the total is 5. The requirement was already counted down when the item was
	/// taken, so an empty list here means the last item is done.
	/// </summary>
	private void UpdateProject()
	{
		if (this.mCurrentProject == null)
		{
			if (this.mbSelectedProject)
			{
				this.FriendlyState = "Selected experiment!";
			}
			else
			{
				this.FriendlyState = "Choose an experiment!";
			}
		}
		else if (this.mState != Laboratory.OperationalState.Finished)
		{
			if (this.mCurrentProcessingItem == null)
			{
				this.FindProjectItem();
			}
			else if (this.mrCurrentPower <= 0f)
			{
				this.mState = Laboratory.OperationalState.NotEnoughPower;
				this.FriendlyState = "Out of power!";
			}
			else
			{
				this.mState = Laboratory.OperationalState.Processing;
				float powerCost = this.mrBaseDecomposePower * LowFrequencyThread.mrPreviousUpdateTimeStep;
				float progressStep = 1f;
				progressStep *= LowFrequencyThread.mrPreviousUpdateTimeStep / this.mrBaseDecomposeTime;
				if (this.mrCurrentPower >= powerCost)
				{
					this.mrCurrentPower -= powerCost;
					this.mrCurrentRequirementProgress += progressStep;
					if (this.mrCurrentRequirementProgress >= 1f)
					{
						this.mCurrentProcessingItem = null;
						this.mrCurrentRequirementProgress = 0f;
						this.FriendlyState = "Experiment complete!";
						this.mrProgress += 1f / (float)this.mnTotalProjectItemCount;
						if (this.mRemainingItemRequirements.Count == 0)
						{
							this.mState = Laboratory.OperationalState.Finished;
							this.FriendlyState = "Research complete!";
						}
					}
					this.MarkDirtyDelayed();
				}
			}
		}
	}

	/// <summary>
	/// Searches one hopper per call for the first slot that matches any remaining requirement. Cube
	/// stacks match only cube requirements (ItemID below zero) by type and value, and other items
	/// match by ItemID. If nothing matches, the status names the first remaining requirement, in
	/// singular or plural form depending on its amount.
	/// </summary>
	private void FindProjectItem()
	{
		StorageHopper storageHopper = this.FetchRoundRobinInventory();
		if (storageHopper == null)
		{
			this.mState = Laboratory.OperationalState.NoInventoriesFound;
			this.FriendlyState = "Look for attached Hoppers!";
		}
		else
		{
			ItemBase itemBase = null;
			for (int i = 0; i < storageHopper.maItemInventory.Length; i++)
			{
				ItemBase slotItem = storageHopper.maItemInventory[i];
				if (slotItem != null)
				{
					using (List<ProjectItemRequirement>.Enumerator enumerator = this.mRemainingItemRequirements.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							ProjectItemRequirement thisreq = enumerator.Current;
							if (slotItem.mType == ItemType.ItemCubeStack)
							{
								if (thisreq.ItemID >= 0)
								{
									continue;
								}
								ItemCubeStack itemCubeStack = slotItem as ItemCubeStack;
								if (itemCubeStack.mCubeType == thisreq.CubeType && itemCubeStack.mCubeValue == thisreq.CubeValue)
								{
									itemBase = slotItem;
									break;
								}
							}
							else if (slotItem.mnItemID == thisreq.ItemID)
							{
								itemBase = slotItem;
								break;
							}
						}
					}
					if (itemBase != null)
					{
						break;
					}
				}
			}
			if (itemBase == null)
			{
				if (this.mRemainingItemRequirements.Count == 0)
				{
					this.FriendlyState = "Error, no requirements left?";
				}
				else if (this.mRemainingItemRequirements[0] == null)
				{
					this.FriendlyState = "Error, first requirement was null???";
				}
				else
				{
					if (this.mRemainingItemRequirements[0].Key == null)
					{
						Debug.LogWarning("Lab found null key");
						this.FriendlyState = "Need " + this.mRemainingItemRequirements[0].Amount + "x Unrecognised material";
					}
					else if (this.mRemainingItemRequirements[0].Amount == 1)
					{
						this.FriendlyState = string.Concat(new object[]
						{
							"Need ",
							this.mRemainingItemRequirements[0].Amount,
							"x ",
							MaterialData.GetNameByKey(this.mRemainingItemRequirements[0].Key)
						});
					}
					else
					{
						this.FriendlyState = string.Concat(new object[]
						{
							"Need ",
							this.mRemainingItemRequirements[0].Amount,
							"x ",
							MaterialData.GetPluralNameByKey(this.mRemainingItemRequirements[0].Key)
						});
					}
					this.mState = Laboratory.OperationalState.NoItemsFound;
				}
			}
			else
			{
				// A non-negative ID is a plain item; anything else is handled as a cube stack and
				// taken by type and value.
				if (itemBase.mnItemID >= 0)
				{
					this.mCurrentProcessingItem = ItemManager.SpawnItem(itemBase.mnItemID);
					storageHopper.RemoveInventoryItem(itemBase.mnItemID, 1);
				}
				else
				{
					ItemCubeStack chosenCubeStack = itemBase as ItemCubeStack;
					this.mCurrentProcessingItem = ItemManager.SpawnCubeStack(chosenCubeStack.mCubeType, chosenCubeStack.mCubeValue, 1);
					storageHopper.RemoveInventoryCube(chosenCubeStack.mCubeType, chosenCubeStack.mCubeValue, 1);
				}
				// Decrements the first matching requirement. RemoveAt is followed immediately by
				// break, so the loop never reads from the shortened list.
				for (int j = 0; j < this.mRemainingItemRequirements.Count; j++)
				{
					ProjectItemRequirement projectItemRequirement = this.mRemainingItemRequirements[j];
					if (projectItemRequirement.ItemID >= 0 && itemBase.mnItemID >= 0 && projectItemRequirement.ItemID == itemBase.mnItemID)
					{
						projectItemRequirement.Amount--;
						if (projectItemRequirement.Amount == 0)
						{
							this.mRemainingItemRequirements.RemoveAt(j);
						}
						break;
					}
					if (projectItemRequirement.ItemID < 0 && itemBase.mnItemID < 0)
					{
						ItemCubeStack chosenCubeStack = itemBase as ItemCubeStack;
						if (projectItemRequirement.CubeType == chosenCubeStack.mCubeType && projectItemRequirement.CubeValue == chosenCubeStack.mCubeValue)
						{
							projectItemRequirement.Amount--;
							if (projectItemRequirement.Amount == 0)
							{
								this.mRemainingItemRequirements.RemoveAt(j);
							}
							break;
						}
					}
				}
				this.FriendlyState = ItemEntry.GetNameFromID(itemBase.mnItemID);
				this.mrCurrentRequirementProgress = 0f;
				this.mState = Laboratory.OperationalState.Processing;
				this.MarkDirtyDelayed();
				this.RequestImmediateNetworkUpdate();
			}
		}
	}

	/// <summary>
	/// Sets the entity and segment flags and adds the segment to the segment updater if it is not
	/// already queued. It does nothing when the entity is already flagged.
	/// </summary>
	private void RequestLowFrequencyUpdates()
	{
		if (!this.mbNeedsLowFrequencyUpdate)
		{
			this.mbNeedsLowFrequencyUpdate = true;
			this.mSegment.mbNeedsLowFrequencyUpdate = true;
			if (!this.mSegment.mbIsQueuedForUpdate)
			{
				WorldScript.instance.mSegmentUpdater.AddSegment(this.mSegment);
			}
		}
	}

	/// <summary>
	/// Every block is saved, because sides need their center flag and link data after loading.
	/// </summary>
	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// Every block writes its center flag and link coordinates, and only the center writes the job
	/// state that follows; Read must consume the fields in exactly this order. The requirement
	/// count is written as a placeholder, then the stream seeks back to overwrite it once the
	/// entries are written and returns to the end, which needs a seekable stream. With no entries
	/// the placeholder zero is already correct, so no seek happens.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		writer.Write(this.mbIsCenter);
		writer.Write(this.mLinkX);
		writer.Write(this.mLinkY);
		writer.Write(this.mLinkZ);
		if (!this.mbIsCenter)
		{
			return;
		}
		writer.Write(this.mrCurrentPower);
		writer.Write((int)this.mMode);
		writer.Write((int)this.mState);
		writer.Write(this.mnBankedRP);
		ItemFile.SerialiseItem(this.mCurrentProcessingItem, writer);
		writer.Write(this.mrProgress);
		if (this.mCurrentProject == null)
		{
			// An empty key means no project, and Read turns it back into null.
			writer.Write(string.Empty);
		}
		else
		{
			writer.Write(this.mCurrentProject.Key);
		}
		writer.Write(this.mnCurrentRequiredItem);
		writer.Write(this.mnCurrentRequiredCube.type);
		writer.Write(this.mnCurrentRequiredCube.value);
		writer.Write(this.mrCurrentRequirementProgress);
		long countPosition = writer.BaseStream.Position;
		int requirementCount = 0;
		writer.Write(requirementCount);
		for (int i = 0; i < this.mRemainingItemRequirements.Count; i++)
		{
			ProjectItemRequirement projectItemRequirement = this.mRemainingItemRequirements[i];
			writer.Write(projectItemRequirement.ItemID);
			writer.Write(projectItemRequirement.CubeType);
			writer.Write(projectItemRequirement.CubeValue);
			writer.Write(projectItemRequirement.Amount);
			requirementCount++;
		}
		if (requirementCount > 0)
		{
			long endPosition = writer.BaseStream.Position;
			writer.BaseStream.Seek(countPosition, SeekOrigin.Begin);
			writer.Write(requirementCount);
			writer.BaseStream.Seek(endPosition, SeekOrigin.Begin);
		}
	}

	/// <summary>
	/// Reads the fields in the order Write wrote them. Every loaded block ends in ReacquiringLink,
	/// but only the center requests low-frequency updates. Its AcquireSides then rebinds the sides
	/// and sets their mLinkedCenter, which is not saved.
	/// </summary>
	public override void Read(BinaryReader reader, int entityVersion)
	{
		this.mbIsCenter = reader.ReadBoolean();
		this.mLinkX = reader.ReadInt64();
		this.mLinkY = reader.ReadInt64();
		this.mLinkZ = reader.ReadInt64();
		if (!this.mbIsCenter)
		{
			this.mLabState = Laboratory.LabState.ReacquiringLink;
		}
		else
		{
			this.mrCurrentPower = reader.ReadSingle();
			if (this.mrCurrentPower < 0f)
			{
				this.mrCurrentPower = 0f;
			}
			if (this.mrCurrentPower > this.mrMaxPower)
			{
				this.mrCurrentPower = this.mrMaxPower;
			}
			// Mode and state are stored as integers, so reordering either enum would change what
			// older saves load as.
			this.mMode = (Laboratory.OperationalMode)reader.ReadInt32();
			this.mState = (Laboratory.OperationalState)reader.ReadInt32();
			this.mnBankedRP = reader.ReadInt32();
			this.mCurrentProcessingItem = ItemFile.DeserialiseItem(reader);
			this.mrProgress = reader.ReadSingle();
			string projectKey = reader.ReadString();
			if (string.IsNullOrEmpty(projectKey))
			{
				this.mCurrentProject = null;
			}
			else
			{
				this.mCurrentProject = ResearchDataEntry.GetResearchDataEntry(projectKey);
			}
			this.mnCurrentRequiredItem = reader.ReadInt32();
			this.mnCurrentRequiredCube = CubeType.Invalid;
			this.mnCurrentRequiredCube.type = reader.ReadUInt16();
			this.mnCurrentRequiredCube.value = reader.ReadInt32();
			this.mrCurrentRequirementProgress = reader.ReadSingle();
			this.mRemainingItemRequirements.Clear();
			int requirementCount = reader.ReadInt32();
			for (int i = 0; i < requirementCount; i++)
			{
				ProjectItemRequirement projectItemRequirement = new ProjectItemRequirement();
				projectItemRequirement.ItemID = reader.ReadInt32();
				projectItemRequirement.CubeType = reader.ReadUInt16();
				projectItemRequirement.CubeValue = reader.ReadUInt16();
				projectItemRequirement.Amount = reader.ReadInt32();
				// Keys are not saved, so each one is rebuilt from the ID, cube type and value.
				projectItemRequirement.Key = MaterialData.GetKey(projectItemRequirement.ItemID, projectItemRequirement.CubeType, projectItemRequirement.CubeValue);
				this.mRemainingItemRequirements.Add(projectItemRequirement);
			}
			this.mLabState = Laboratory.LabState.ReacquiringLink;
			this.RequestLowFrequencyUpdates();
			// The total comes from the project's full requirement list, not the remaining one, so
			// saved progress keeps the same step.
			this.mnTotalProjectItemCount = 0;
			if (this.mCurrentProject != null && this.mCurrentProject.ProjectItemRequirements != null)
			{
				foreach (ProjectItemRequirement fullRequirement in this.mCurrentProject.ProjectItemRequirements)
				{
					this.mnTotalProjectItemCount += fullRequirement.Amount;
				}
			}
		}
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	/// <summary>
	/// Performs the same center search as CheckNeighbouringLabs, but in the given frustrum and
	/// counting only placement blocks whose value is PLACEMENT_VALUE. The block at lastX/Y/Z is not
	/// checked and is treated as one of them. The first valid center in y, z, x order goes to
	/// BuildLab; if there is none, or any segment in the 5x5x5 is unready, nothing is built.
	/// </summary>
	public static void CheckLaboratory(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
	{
		bool[,,] validCenters = new bool[3, 3, 3];
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				for (int k = -1; k <= 1; k++)
				{
					validCenters[k + 1, i + 1, j + 1] = true;
				}
			}
		}
		for (int l = -2; l <= 2; l++)
		{
			for (int m = -2; m <= 2; m++)
			{
				for (int n = -2; n <= 2; n++)
				{
					if (n != 0 || l != 0 || m != 0)
					{
						Segment segment = frustrum.GetSegment(lastX + (long)n, lastY + (long)l, lastZ + (long)m);
						if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
						{
							return;
						}
						ushort cube = segment.GetCube(lastX + (long)n, lastY + (long)l, lastZ + (long)m);
						bool isPlacementBlock = false;
						if (cube == eCubeTypes.MachinePlacementBlock)
						{
							ushort value = segment.GetCubeData(lastX + (long)n, lastY + (long)l, lastZ + (long)m).mValue;
							if (value == Laboratory.PLACEMENT_VALUE)
							{
								isPlacementBlock = true;
							}
						}
						if (!isPlacementBlock)
						{
							for (int spanY = -1; spanY <= 1; spanY++)
							{
								for (int spanZ = -1; spanZ <= 1; spanZ++)
								{
									for (int spanX = -1; spanX <= 1; spanX++)
									{
										int centerX = n + spanX;
										int centerY = l + spanY;
										int centerZ = m + spanZ;
										if (centerX >= -1 && centerX <= 1 && centerY >= -1 && centerY <= 1 && centerZ >= -1 && centerZ <= 1)
										{
											validCenters[centerX + 1, centerY + 1, centerZ + 1] = false;
										}
									}
								}
							}
						}
					}
				}
			}
		}
		int validCenterCount = 0;
		for (int centerY = -1; centerY <= 1; centerY++)
		{
			for (int centerZ = -1; centerZ <= 1; centerZ++)
			{
				for (int centerX = -1; centerX <= 1; centerX++)
				{
					if (validCenters[centerX + 1, centerY + 1, centerZ + 1])
					{
						validCenterCount++;
					}
				}
			}
		}
		Debug.Log("Found " + validCenterCount + " valid lab positions");
		for (int centerY = -1; centerY <= 1; centerY++)
		{
			for (int centerZ = -1; centerZ <= 1; centerZ++)
			{
				for (int centerX = -1; centerX <= 1; centerX++)
				{
					if (validCenters[centerX + 1, centerY + 1, centerZ + 1])
					{
						Laboratory.BuildLab(frustrum, lastX + (long)centerX, lastY + (long)centerY, lastZ + (long)centerZ);
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// Grants the Laboratory research to the local player, then rebuilds all 27 cells around the
	/// center with the cube type passed to frustrum.Build. The set makes sure each segment gets
	/// BeginProcessing once. The finally block ends processing for all of them and kicks the node
	/// worker thread even when an unready segment causes an early return; cells built before that
	/// return stay built.
	/// </summary>
	public static void BuildLab(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
	{
		HashSet<Segment> hashSet = new HashSet<Segment>();
		try
		{
			WorldScript.mLocalPlayer.mResearch.GiveResearch(eCubeTypes.Laboratory, 0);
			for (int i = -1; i <= 1; i++)
			{
				for (int j = -1; j <= 1; j++)
				{
					for (int k = -1; k <= 1; k++)
					{
						Segment segment = frustrum.GetSegment(centerX + (long)k, centerY + (long)i, centerZ + (long)j);
						if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
						{
							return;
						}
						if (!hashSet.Contains(segment))
						{
							hashSet.Add(segment);
							segment.BeginProcessing();
						}
						frustrum.Build(segment, centerX + (long)k, centerY + (long)i, centerZ + (long)j, 535, 0);
					}
				}
			}
		}
		finally
		{
			foreach (Segment processingSegment in hashSet)
			{
				processingSegment.EndProcessing();
			}
			WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
		}
	}

	/// <summary>
	/// A linked side reports the center's figures; any block without a linked center, the center
	/// included, uses its own.
	/// </summary>
	public float GetRemainingPowerCapacity()
	{
		if (this.mLinkedCenter != null)
		{
			return this.mLinkedCenter.GetRemainingPowerCapacity();
		}
		return this.mrMaxPower - this.mrCurrentPower;
	}

	/// <summary>
	/// Example: in Decompose mode the limit is 1000 per delivery (4 x 250), and in Project mode it
	/// is 250.
	/// </summary>
	public float GetMaximumDeliveryRate()
	{
		if (this.mLinkedCenter != null)
		{
			return this.mLinkedCenter.GetMaximumDeliveryRate();
		}
		if (this.mMode == Laboratory.OperationalMode.Decompose)
		{
			return this.mrMaxTransferRate * 4f;
		}
		return this.mrMaxTransferRate;
	}

	public float GetMaxPower()
	{
		if (this.mLinkedCenter != null)
		{
			return this.mLinkedCenter.GetMaxPower();
		}
		return this.mrMaxPower;
	}

	/// <summary>
	/// Delivery is all or nothing: an amount larger than the remaining space is refused whole.
	/// Example: with 2900 of 3000 stored, 250 is refused and 100 is accepted.
	/// </summary>
	public bool DeliverPower(float amount)
	{
		if (this.mLinkedCenter != null)
		{
			return this.mLinkedCenter.DeliverPower(amount);
		}
		if (!this.mbIsCenter)
		{
			Debug.Log("lab derp");
		}
		if (amount > this.GetRemainingPowerCapacity())
		{
			return false;
		}
		this.mrCurrentPower += amount;
		this.MarkDirtyDelayed();
		return true;
	}

	/// <summary>
	/// The center always accepts power; a side accepts only when linked, by asking the center.
	/// </summary>
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return this.mbIsCenter || (this.mLinkedCenter != null && this.mLinkedCenter.WantsPowerFromEntity(entity));
	}

	/// <summary>
	/// Only the center gets a holobase entry, a preview cube scaled to the 3x3x3 size, while sides
	/// return null so the structure appears once.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		if (this.mbIsCenter)
		{
			HolobaseVisualisationParameters holobaseVisualisationParameters = holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
			holobaseVisualisationParameters.Scale = new Vector3(3f, 3f, 3f);
			holobaseVisualisationParameters.Color = Color.yellow;
		}
		else
		{
			return null;
		}
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}
}
