/*
 * Turns a pair of circuit boards and six metal plates from neighbouring storage hoppers into an
 * experiment pod, spending stored power while it crafts. LowFrequencyUpdate drives a three-state
 * cycle. Looking for resources scans adjacent hoppers and takes the ingredients; crafting spends
 * power and counts down a timer; dropping off pushes the finished pod into an adjacent hopper with
 * room. The states are tested one after another in the same tick, so a machine can take
 * ingredients and start crafting, or finish and deliver, within one update. Power arrives through
 * DeliverPower and is held in mrCurrentPower up to mrMaxPower.
 */
using UnityEngine;

public class ResearchAssembler : MachineEntity, PowerConsumerInterface
{
	public enum eState
	{
		eLookingForResources,
		eCrafting,
		eLookingToDropOffPod
	}

	/// <summary>
	/// Current stage of the craft cycle; change it through SetNewState so the crafting timer is
	/// reset on entry to crafting.
	/// </summary>
	public ResearchAssembler.eState meState;

	private bool mbLinkedToGO;

	private Animation mAnimation;

	/// <summary>
	/// The pod spawned when ingredients were taken; it stays set through crafting and is cleared
	/// only once a hopper accepts it.
	/// </summary>
	private ItemBase mTargetCreation;

	/// <summary>
	/// Seconds of powered crafting left; it only counts down in ticks where the power cost is paid.
	/// </summary>
	public float mrCraftingTimer;

	/// <summary>
	/// Filled by UpdateAttachedHoppers; only the first mnNumAttachedHoppers entries are current,
	/// and later slots may still hold hoppers from an earlier scan.
	/// </summary>
	private StorageHopper[] maAttachedHoppers;

	private int mnNumAttachedHoppers;

	/// <summary>
	/// With 15 seconds of crafting this costs 960 power per pod, far above mrMaxPower, so the store
	/// must keep being refilled during a craft.
	/// </summary>
	private float mrPowerPerSecond = 64f;

	public float mrCurrentPower;

	public float mrMaxPower = 100f;

	public float mrMaxTransferRate = 100f;

	public ResearchAssembler(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) : base(eSegmentEntity.ResearchAssembler, SpawnableObjectEnum.ExperimentalAssembler, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		this.meState = ResearchAssembler.eState.eLookingForResources;
		this.mbNeedsLowFrequencyUpdate = true;
		this.mbNeedsUnityUpdate = true;
		this.mTargetCreation = null;
		this.maAttachedHoppers = new StorageHopper[6];
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		this.mbLinkedToGO = false;
	}

	public override void UnityUpdate()
	{
		if (!this.mbLinkedToGO)
		{
			if (this.mWrapper == null || !this.mWrapper.mbHasGameObject)
			{
				return;
			}
			if (this.mWrapper.mGameObjectList == null)
			{
				Debug.LogError("RA missing game object #0?");
			}
			if (this.mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("RA missing game object #0 (GO)?");
			}
			this.mAnimation = this.mWrapper.mGameObjectList[0].GetComponentInChildren<Animation>();
		}
	}

	private void SetNewState(ResearchAssembler.eState leNewState)
	{
		this.meState = leNewState;
		if (this.meState == ResearchAssembler.eState.eCrafting)
		{
			// Entering crafting always restarts the countdown at 15 seconds.
			this.mrCraftingTimer = 15f;
		}
	}

	public override void LowFrequencyUpdate()
	{
		if (this.meState == ResearchAssembler.eState.eLookingForResources)
		{
			if (WorldScript.mbIsServer && this.mTargetCreation != null)
			{
				Debug.LogError("Error, looking for resources to start new Experiment Pod, but we're already setup to make one!");
			}
			this.UpdateLookingForResources();
		}
		if (this.meState == ResearchAssembler.eState.eCrafting)
		{
			// Cost scales with the tick length: a 0.2 second step costs 64 * 0.2 = 12.8 power.
			float powerCost = this.mrPowerPerSecond * LowFrequencyThread.mrPreviousUpdateTimeStep;
			// Unless more than the full cost is stored, neither power nor timer moves, so the
			// craft stalls rather than partly progressing.
			if (this.mrCurrentPower > powerCost)
			{
				this.mrCurrentPower -= powerCost;
				this.mrCraftingTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
				if (this.mrCraftingTimer <= 0f)
				{
					base.RequestImmediateNetworkUpdate();
					this.SetNewState(ResearchAssembler.eState.eLookingToDropOffPod);
					PlayerStats.instance.SurvivalItemCrafted++;
					PlayerStats.instance.MarkStatsDirty();
				}
			}
		}
		if (this.meState == ResearchAssembler.eState.eLookingToDropOffPod)
		{
			// Scans in input mode, so only hoppers that accept items and have free space are
			// tried.
			this.UpdateAttachedHoppers(true);
			if (this.mnNumAttachedHoppers > 0)
			{
				for (int i = 0; i < this.mnNumAttachedHoppers; i++)
				{
					// The first hopper to accept the pod wins; if none does, the state stays and
					// the drop-off is retried next tick.
					if (this.maAttachedHoppers[i].AddItem(this.mTargetCreation))
					{
						this.mTargetCreation = null;
						this.SetNewState(ResearchAssembler.eState.eLookingForResources);
						return;
					}
				}
			}
		}
	}

	private void UpdateLookingForResources()
	{
		// Output mode: only hoppers that allow removal and hold at least one item are considered.
		this.UpdateAttachedHoppers(false);
		// Each tier is tried only while still looking, so the first recipe that succeeds, in this
		// order from BasicExperiment upward, wins and the rest are skipped.
		if (this.meState == ResearchAssembler.eState.eLookingForResources)
		{
			this.GetItemsForPod(ItemEntries.BasicPCB, ItemEntries.CopperPlate, ItemEntries.BasicExperiment);
		}
		if (this.meState == ResearchAssembler.eState.eLookingForResources)
		{
			this.GetItemsForPod(ItemEntries.PrimaryPCB, ItemEntries.TinPlate, ItemEntries.SimplifiedExperiment);
		}
		if (this.meState == ResearchAssembler.eState.eLookingForResources)
		{
			this.GetItemsForPod(ItemEntries.HardenedPCB, ItemEntries.IronPlate, ItemEntries.IntermediateExperiment);
		}
		if (this.meState == ResearchAssembler.eState.eLookingForResources)
		{
			this.GetItemsForPod(ItemEntries.ChargedPCB, ItemEntries.LithiumPlate, ItemEntries.ComplexExperiment);
		}
		if (this.meState == ResearchAssembler.eState.eLookingForResources)
		{
			this.GetItemsForPod(ItemEntries.ConductivePCB, ItemEntries.GoldPlate, ItemEntries.AdvancedExperiment);
		}
		if (this.meState == ResearchAssembler.eState.eLookingForResources)
		{
			this.GetItemsForPod(ItemEntries.FortifiedPCB, ItemEntries.NickelPlate, ItemEntries.XL_Experiment);
		}
		if (this.meState == ResearchAssembler.eState.eLookingForResources)
		{
			this.GetItemsForPod(ItemEntries.LightweightPCB, ItemEntries.TitaniumPlate, ItemEntries.UltimateExperiment);
		}
	}

	private void GetItemsForPod(int PCBType, int PlateType, int ExperimentType)
	{
		for (int i = 0; i < this.mnNumAttachedHoppers; i++)
		{
			// Both boards must come from this one hopper: a count above 1 means at least two, and
			// exactly two are removed.
			if (this.maAttachedHoppers[i].CountHowManyOfItem(PCBType) > 1)
			{
				// Plates, unlike boards, are pooled across every attached hopper.
				int plateCount = this.GetPlateCountInAttachedHoppers(PlateType);
				if (plateCount >= 6)
				{
					this.mTargetCreation = ItemManager.SpawnItem(ExperimentType);
					this.maAttachedHoppers[i].RemoveInventoryItem(PCBType, 2);
					int platesLeft = 6;
					// Plates are taken greedily in hopper order; e.g. with 4 in the first hopper
					// and 5 in the second, 4 and then 2 are removed.
					for (int j = 0; j < this.mnNumAttachedHoppers; j++)
					{
						platesLeft -= this.RemovePlatesFromHopper(this.maAttachedHoppers[j], PlateType, platesLeft);
						if (platesLeft < 0)
						{
							Debug.LogError("Error, we removed too many plates!");
						}
						if (platesLeft <= 0)
						{
							break;
						}
					}
					if (platesLeft > 0)
					{
						Debug.LogError("Error, we tried to remove 6 plates, but still need to remove " + platesLeft + "!");
					}
					this.SetNewState(ResearchAssembler.eState.eCrafting);
					// Stops after the first hopper that yields a pod, so one scan makes at most
					// one pod.
					break;
				}
			}
		}
	}

	private void UpdateAttachedHoppers(bool lbInput)
	{
		int hopperCount = 0;
		// Checks the six face neighbours, -X, +X, -Y, +Y, -Z, +Z for i = 0 to 5, which is why the
		// array holds six.
		for (int i = 0; i < 6; i++)
		{
			long checkX = this.mnX;
			long checkY = this.mnY;
			long checkZ = this.mnZ;
			if (i == 0)
			{
				checkX -= 1L;
			}
			if (i == 1)
			{
				checkX += 1L;
			}
			if (i == 2)
			{
				checkY -= 1L;
			}
			if (i == 3)
			{
				checkY += 1L;
			}
			if (i == 4)
			{
				checkZ -= 1L;
			}
			if (i == 5)
			{
				checkZ += 1L;
			}
			Segment segment = this.AttemptGetSegment(checkX, checkY, checkZ);
			if (segment != null)
			{
				ushort cube = segment.GetCube(checkX, checkY, checkZ);
				if (cube == eCubeTypes.StorageHopper)
				{
					StorageHopper storageHopper = segment.FetchEntity(eSegmentEntity.StorageHopper, checkX, checkY, checkZ) as StorageHopper;
					if (storageHopper != null)
					{
						if (storageHopper.mPermissions != StorageHopper.ePermissions.Locked)
						{
							// Locked hoppers are never used; AddOnly hoppers are skipped when
							// taking items, and RemoveOnly ones when delivering.
							if (lbInput || storageHopper.mPermissions != StorageHopper.ePermissions.AddOnly)
							{
								if (!lbInput || storageHopper.mPermissions != StorageHopper.ePermissions.RemoveOnly)
								{
									// Delivering also needs free space, while taking needs at
									// least one stored item.
									if (!lbInput || storageHopper.mnStorageFree > 0)
									{
										if (lbInput || storageHopper.mnStorageUsed != 0)
										{
											this.maAttachedHoppers[hopperCount] = storageHopper;
											hopperCount++;
										}
									}
								}
							}
						}
					}
				}
			}
		}
		this.mnNumAttachedHoppers = hopperCount;
	}

	private int RemovePlatesFromHopper(StorageHopper lHopper, int PlateType, int platesToRemove)
	{
		return lHopper.RemoveInventoryItem(PlateType, platesToRemove);
	}

	private int GetPlateCountInAttachedHoppers(int mnPlateID)
	{
		int plateCount = 0;
		for (int i = 0; i < this.mnNumAttachedHoppers; i++)
		{
			plateCount += this.maAttachedHoppers[i].CountHowManyOfItem(mnPlateID);
		}
		return plateCount;
	}

	public float GetRemainingPowerCapacity()
	{
		return this.mrMaxPower - this.mrCurrentPower;
	}

	public float GetMaximumDeliveryRate()
	{
		return this.mrMaxTransferRate;
	}

	public float GetMaxPower()
	{
		return this.mrMaxPower;
	}

	public bool DeliverPower(float amount)
	{
		// Delivery is all-or-nothing: with 90 of 100 stored, an offer of 20 is refused outright
		// rather than partly accepted.
		if (amount > this.GetRemainingPowerCapacity())
		{
			return false;
		}
		this.mrCurrentPower += amount;
		base.MarkDirtyDelayed();
		return true;
	}

	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		// Accepts power from any source.
		return true;
	}
}
