/*
 * Crushes one item at a time using stored power, then rolls a chance to turn it into a single cube
 * stack and pushes that stack into an adjacent storage hopper. Callers check ReadyToMacerate
 * before GiveItemToMacerate, which starts the timer and fixes the item's result, chance and tier
 * up front. LowFrequencyUpdate spends power to count the timer down, then rolls for output and
 * retries offloading on every later update until a hopper accepts it. UnityUpdate only drives
 * visuals from state the low-frequency side sets: the timer, mbOutOfPower and
 * mbDoCompletionAnimation. Power arrives through DeliverPower and is capped at mrMaxPower.
 */
using UnityEngine;

public class Macerator : MachineEntity, PowerConsumerInterface
{
	public float mrCurrentPower;
	public float mrNormalisedPower;
	public float mrMaxPower = 1500f;
	public float mrPowerSpareCapacity;
	public float mrMaceratingTimeLeft;
	public float mrMaceratingTotalTime = 2.5f;
	/// <summary>
	/// Power spent per second of crushing; with the 2.5 second total time, one item costs 25 power.
	/// </summary>
	public float mrPowerRate = 10f;
	/// <summary>
	/// Percent chance, compared against a roll from 0.00 to 99.99, that a crushed item yields
	/// output.
	/// </summary>
	public float mrOreChance;
	/// <summary>
	/// Added to the quality roll, shifting results toward the higher bands of
	/// GetOreFromQualityRoll.
	/// </summary>
	public float mrOreTier;
	/// <summary>
	/// Zero means the output type comes from the quality roll; any other value is used directly.
	/// </summary>
	public ushort mPredeterminedResult;
	/// <summary>
	/// Set by LowFrequencyUpdate when the timer runs out, and cleared by UnityUpdate after it plays
	/// the burst.
	/// </summary>
	public bool mbDoCompletionAnimation;
	private ParticleSystem CompletionParticles;
	private ParticleSystem RockParticles;
	private ParticleSystem DustParticles;
	private RotateConstantlyScript Grinder_L;
	private RotateConstantlyScript Grinder_R;
	public bool mbOutOfPower;
	/// <summary>
	/// Output waiting for a hopper; while it is set, ReadyToMacerate refuses new input.
	/// </summary>
	private ItemBase mGeneratedItem;
	private ItemBase mCarriedItem;
	public int mnItemsCrushed;
	public int mnItemsMade;
	public bool NowhereToPlaceItem;
	private System.Random mRand = new System.Random();
	/// <summary>
	/// False until UnityUpdate has found the particle systems and rollers in the spawned model.
	/// </summary>
	private bool mbLinkedToGO;
	public Macerator(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue)
		: base(eSegmentEntity.Macerator, SpawnableObjectEnum.Macerator, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
	}

	/// <summary>
	/// Idle only with no output pending, no item being crushed and no time left on the timer.
	/// </summary>
	public bool ReadyToMacerate()
	{
		if (mGeneratedItem != null)
		{
			return false;
		}
		if (mCarriedItem != null)
		{
			return false;
		}
		if (mrMaceratingTimeLeft > 0f)
		{
			return false;
		}
		return true;
	}

	public void GiveItemToMacerate(ItemBase lItem)
	{
		if (!ReadyToMacerate())
		{
			Debug.LogError("Error, Macerator was not ready!");
			return;
		}
		// Chance 1 and tier 0 are defaults; SetOreTier overwrites them for most inputs, but a cube
		// stack that is not garbage, ore or a machine keeps them.
		mrMaceratingTimeLeft = mrMaceratingTotalTime;
		mCarriedItem = lItem;
		mrOreChance = 1f;
		mrOreTier = 0f;
		SetPredeterminedResult();
		SetOreTier();
	}

	private void SetOreTier()
	{
		mrOreTier = 0f;
		if (mCarriedItem == null)
		{
			Debug.LogError("Error, no carried item, can't predetermine result?");
		}
		// These checks are separate ifs, so a cube in more than one category takes the last match:
		// machine over ore over garbage.
		if (mCarriedItem.mType == ItemType.ItemCubeStack)
		{
			ItemCubeStack itemCubeStack = mCarriedItem as ItemCubeStack;
			if (CubeHelper.IsGarbage(itemCubeStack.mCubeType))
			{
				mrOreTier = 0f;
				mrOreChance = 5f;
			}
			if (CubeHelper.IsSmeltableOre(itemCubeStack.mCubeType))
			{
				mrOreTier = 75f;
				mrOreChance = 25f;
			}
			if (CubeHelper.IsMachine(itemCubeStack.mCubeType))
			{
				mrOreTier = 105f;
				mrOreChance = 75f;
			}
		}
		else
		{
			mrOreTier = 55f;
			mrOreChance = 15f;
		}
	}

	/// <summary>
	/// Only Wood, Logs and Leaves cube stacks get a fixed result; everything else is left at 0 for
	/// the random roll.
	/// </summary>
	private void SetPredeterminedResult()
	{
		if (mCarriedItem == null)
		{
			Debug.LogError("Error, no carried item, can't predetermine result?");
		}
		if (mCarriedItem.mType == ItemType.ItemCubeStack)
		{
			ItemCubeStack itemCubeStack = mCarriedItem as ItemCubeStack;
			mPredeterminedResult = 0;
			if (itemCubeStack.mCubeType == eCubeTypes.Wood)
			{
				mPredeterminedResult = 153;
			}
			if (itemCubeStack.mCubeType == eCubeTypes.Logs)
			{
				mPredeterminedResult = 153;
			}
			if (itemCubeStack.mCubeType == eCubeTypes.Leaves)
			{
				mPredeterminedResult = 153;
			}
		}
		else
		{
			mPredeterminedResult = 0;
		}
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
	}

	/// <summary>
	/// Clearing the links makes UnityUpdate search the model again once a new game object exists.
	/// </summary>
	public override void UnitySuspended()
	{
		mbLinkedToGO = false;
		RockParticles = null;
		DustParticles = null;
		CompletionParticles = null;
		Grinder_L = null;
		Grinder_R = null;
	}

	public override void LowFrequencyUpdate()
	{
		if (mrMaceratingTimeLeft <= 0f)
		{
			if (mCarriedItem != null)
			{
				mnItemsCrushed++;
				// Next(10000)/100 gives 0.00 to 99.99, so a chance of 25 succeeds for 2500 of the
				// 10000 values.
				float lrOreRoll = (float)mRand.Next(10000) / 100f;
				if (lrOreRoll < mrOreChance)
				{
					ushort lOreType = 0;
					if (mPredeterminedResult == 0)
					{
						// With smeltable ore's tier of 75, the sum lies from 75 to 174.99, so the
						// two lowest bands can never be reached.
						float lrQualityRoll = (float)mRand.Next(10000) / 100f;
						lrQualityRoll += mrOreTier;
						lOreType = GetOreFromQualityRoll(lrQualityRoll);
					}
					else
					{
						lOreType = mPredeterminedResult;
					}
					ItemCubeStack itemCubeStack = ItemManager.SpawnCubeStack(lOreType, TerrainData.GetDefaultValue(lOreType), 1);
					mGeneratedItem = itemCubeStack;
					mnItemsMade++;
				}
				// The input is consumed whether or not the chance roll produced anything.
				mCarriedItem = null;
			}
			if (mGeneratedItem != null)
			{
				if (AttemptToOffloadCargo())
				{
					NowhereToPlaceItem = false;
					mGeneratedItem = null;
				}
				else
				{
					NowhereToPlaceItem = true;
				}
			}
		}
		else
		{
			// If the stored power cannot cover this whole step, the timer does not advance and no
			// power is taken.
			float lrPowerNeeded = mrPowerRate * LowFrequencyThread.mrPreviousUpdateTimeStep;
			if (mrCurrentPower >= lrPowerNeeded)
			{
				mrMaceratingTimeLeft -= LowFrequencyThread.mrPreviousUpdateTimeStep;
				mrCurrentPower -= lrPowerNeeded;
				mbOutOfPower = false;
				if (mrMaceratingTimeLeft <= 0f)
				{
					mbDoCompletionAnimation = true;
				}
			}
			else
			{
				mbOutOfPower = true;
			}
		}
		UpdatePlayerDistanceInfo();
	}

	/// <summary>
	/// Thresholds are tested in ascending order. For example, 130 fails every test below 140 and
	/// returns 86. Sums of 160 or more return the same type as the 100 to 120 band.
	/// </summary>
	private ushort GetOreFromQualityRoll(float lResult)
	{
		if (lResult < 40f)
		{
			return 88;
		}
		if (lResult < 60f)
		{
			return 89;
		}
		if (lResult < 85f)
		{
			return 84;
		}
		if (lResult < 100f)
		{
			return 85;
		}
		if (lResult < 120f)
		{
			return 151;
		}
		if (lResult < 140f)
		{
			return 86;
		}
		if (lResult < 160f)
		{
			return 150;
		}
		return 151;
	}

	/// <summary>
	/// Tries the six face neighbours in the order -x, +x, -y, +y, -z, +z, and the first hopper that
	/// takes the item wins. Neighbours whose segment is not loaded, that are not hoppers, that are
	/// Locked or RemoveOnly, or whose AddItem returns false are skipped.
	/// </summary>
	private bool AttemptToOffloadCargo()
	{
		if (mGeneratedItem == null)
		{
			Debug.LogWarning("Warning, attempting to offload NULL cargo");
			return true;
		}
		for (int i = 0; i < 6; i++)
		{
			long x = mnX;
			long y = mnY;
			long z = mnZ;
			if (i % 6 == 0)
			{
				x--;
			}
			if (i % 6 == 1)
			{
				x++;
			}
			if (i % 6 == 2)
			{
				y--;
			}
			if (i % 6 == 3)
			{
				y++;
			}
			if (i % 6 == 4)
			{
				z--;
			}
			if (i % 6 == 5)
			{
				z++;
			}
			Segment segment = AttemptGetSegment(x, y, z);
			if (segment == null)
			{
				continue;
			}
			ushort cube = segment.GetCube(x, y, z);
			if (cube != eCubeTypes.StorageHopper)
			{
				continue;
			}
			StorageHopper storageHopper = segment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
			if (storageHopper != null && storageHopper.mPermissions != StorageHopper.ePermissions.Locked && storageHopper.mPermissions != StorageHopper.ePermissions.RemoveOnly && storageHopper.AddItem(mGeneratedItem))
			{
				mGeneratedItem = null;
				return true;
			}
		}
		return false;
	}

	public override void UnityUpdate()
	{
		if (!mbLinkedToGO)
		{
			if (mWrapper == null || !mWrapper.mbHasGameObject)
			{
				return;
			}
			// All five lookups need the first game object in the wrapper's list to contain these
			// named children.
			DustParticles = Extensions.Search(mWrapper.mGameObjectList[0].gameObject.transform, "DustParticles").gameObject.GetComponent<ParticleSystem>();
			RockParticles = Extensions.Search(mWrapper.mGameObjectList[0].gameObject.transform, "DrillParticles").gameObject.GetComponent<ParticleSystem>();
			CompletionParticles = Extensions.Search(mWrapper.mGameObjectList[0].gameObject.transform, "CompletionParticles").gameObject.GetComponent<ParticleSystem>();
			Grinder_L = Extensions.Search(mWrapper.mGameObjectList[0].gameObject.transform, "Rock Crusher Roller L").gameObject.GetComponent<RotateConstantlyScript>();
			Grinder_R = Extensions.Search(mWrapper.mGameObjectList[0].gameObject.transform, "Rock Crusher Roller R").gameObject.GetComponent<RotateConstantlyScript>();
			Grinder_L.XRot = 0f;
			Grinder_R.XRot = 0f;
			mbLinkedToGO = true;
		}
		// Animation is skipped when the player is far away, behind the machine, or more than 16
		// units above or below it.
		bool lbAnimate = true;
		if (mDistanceToPlayer > 32f)
		{
			lbAnimate = false;
		}
		if (mDotWithPlayerForwards < -4f)
		{
			lbAnimate = false;
		}
		if (mVectorToPlayer.y < -16f)
		{
			lbAnimate = false;
		}
		if (mVectorToPlayer.y > 16f)
		{
			lbAnimate = false;
		}
		if (lbAnimate)
		{
			if (mrMaceratingTimeLeft > 0f)
			{
				if (mbOutOfPower)
				{
					// Winding down: the rollers lose 2.5% of their speed each frame and snap to
					// zero once slow. The left roller spins negative and the right positive, hence
					// the mirrored tests.
					Grinder_L.XRot *= 0.975f;
					if (Grinder_L.XRot > -0.05f)
					{
						Grinder_L.XRot = 0f;
					}
					Grinder_R.XRot *= 0.975f;
					if (Grinder_R.XRot < 0.05f)
					{
						Grinder_R.XRot = 0f;
					}
					DustParticles.enableEmission = false;
					RockParticles.enableEmission = false;
				}
				else
				{
					// Spinning up: the rollers gain speed by the frame time until they reach ±0.5.
					Grinder_L.XRot -= Time.deltaTime;
					if (Grinder_L.XRot < -0.5f)
					{
						Grinder_L.XRot = -0.5f;
					}
					Grinder_R.XRot += Time.deltaTime;
					if (Grinder_R.XRot > 0.5f)
					{
						Grinder_R.XRot = 0.5f;
					}
					DustParticles.enableEmission = true;
					RockParticles.enableEmission = true;
				}
			}
			else
			{
				Grinder_L.XRot *= 0.975f;
				if (Grinder_L.XRot > -0.015f)
				{
					Grinder_L.XRot = 0f;
				}
				Grinder_R.XRot *= 0.975f;
				if (Grinder_R.XRot < 0.015f)
				{
					Grinder_R.XRot = 0f;
				}
				DustParticles.enableEmission = false;
				RockParticles.enableEmission = false;
			}
		}
		else
		{
			DustParticles.enableEmission = false;
			RockParticles.enableEmission = false;
		}
		// The flag is cleared even when the burst is not shown, so it is not replayed later.
		if (mbDoCompletionAnimation)
		{
			if (lbAnimate)
			{
				CompletionParticles.Emit(50);
			}
			mbDoCompletionAnimation = false;
		}
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower - mrCurrentPower;
	}

	public float GetMaximumDeliveryRate()
	{
		// No limit per delivery; the only limit is the remaining capacity checked in DeliverPower.
		return float.MaxValue;
	}

	public float GetMaxPower()
	{
		return mrMaxPower;
	}

	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return true;
	}

	/// <summary>
	/// All or nothing: an amount larger than the free capacity is refused outright rather than
	/// partly stored.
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

	/// <summary>
	/// The holobase shows this machine as the holobase's preview cube.
	/// </summary>
	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}
}
