using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Ore smelter (cube 512). Ore arrives from the player, a conveyor or an adjacent hopper; with
/// power the smelter heats up and turns each batch of mnOrePerBar ore into bars, following the
/// "Smelter" recipe set (a recipe's first cost is the ore, its crafted item the bar). Bars collect
/// in mOutputHopper and are pushed into adjacent hoppers that accept items.
/// </summary>
public class OreSmelter : MachineEntity, PowerConsumerInterface
{
	public enum eState
	{
		eWaitingOnMatTrigger,
		eObtainingMats,
		Idle,
		eHeating,
		eSmelting,
	}

	public const string RECIPE_SET = "Smelter";
	public const float AMBIENT_TEMPERATURE = 20f;
	public const float HEAT_PER_SECOND = 100f;
	public const float COOL_PER_SECOND = 10f;
	public const int MAX_OUTPUT = 100;

	/// <summary>
	/// Set when a smelter finds an add-and-remove hopper beside it, which takes its bars and feeds
	/// them back; ARTHER warns about it and clears it.
	/// </summary>
	public static bool SmelterIsAttachedToAddRemoveHopper;

	public eState meState = eState.eWaitingOnMatTrigger;
	public ushort mOreType;
	public int mnOreCount;
	public int mnOrePerBar = 16;
	public ItemBase mOutputHopper;
	public string SmelterError = string.Empty;

	public float mrTemperature = AMBIENT_TEMPERATURE;
	public float mrTargetTemp = 1000f;
	public float mrSmeltTime = 10f;
	public float mrRemainingSmeltTime;

	public float mrCurrentPower;
	public float mrMaxPower = 128;
	public float mrNormalisedPower;
	public float mrAveragePPS;
	/// <summary>
	/// Smelting and heating speed factor; power drawn per second while working; ore taken from a
	/// hopper per update. ForcedInduction raises all three.
	/// </summary>
	public float mrBurnRate = 1;
	public float mrPowerRate = 1;
	public int mnCollectionRate = 1;

	public float mrWorkTime;
	public float mrIdleTime;

	int mnHopperSide;

	public OreSmelter(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		: base(eSegmentEntity.OreSmelter, SpawnableObjectEnum.Num, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
	}

	/// <summary>
	/// The smelter is drawn from its cube, with no model of its own.
	/// </summary>
	public override void SpawnGameObject()
	{
	}

	#region recipes

	static CraftData GetRecipe(ushort oreType)
	{
		List<CraftData> recipes = CraftData.GetRecipesForSet(RECIPE_SET);
		if (recipes == null || oreType == 0)
			return null;
		foreach (CraftData recipe in recipes)
			if (recipe.Costs != null && recipe.Costs.Count > 0 && recipe.Costs[0].CubeType == oreType)
				return recipe;
		return null;
	}

	/// <summary>
	/// The bar item the ore smelts into, or -1 when no smelter recipe takes it.
	/// </summary>
	public static int GetBarIDFromOreType(ushort oreType)
	{
		CraftData recipe = GetRecipe(oreType);
		return recipe == null ? -1 : recipe.CraftableItemType;
	}

	public bool IsValidIngredient(ItemBase item)
	{
		ItemCubeStack stack = item as ItemCubeStack;
		return stack != null && GetRecipe(stack.mCubeType) != null;
	}

	/// <summary>
	/// How much of this ore the input holds at most: a stack's worth in whole batches, 0 for
	/// anything that is not smeltable.
	/// </summary>
	public int GetCapacity(ushort oreType)
	{
		CraftData recipe = GetRecipe(oreType);
		if (recipe == null)
			return 0;
		int perBar = Mathf.Max(1, (int)recipe.Costs[0].Amount);
		return Mathf.Max(1, TerrainData.GetMaxStackSize(oreType) / perBar) * perBar;
	}

	void SelectOre(ushort oreType)
	{
		mOreType = oreType;
		CraftData recipe = GetRecipe(oreType);
		if (recipe != null)
		{
			mnOrePerBar = Mathf.Max(1, (int)recipe.Costs[0].Amount);
			mrSmeltTime = recipe.CraftTime;
		}
	}

	#endregion

	#region input and output

	public int GetInputCount()
	{
		return mnOreCount;
	}

	public ItemCubeStack GetInputHopper()
	{
		if (mOreType == 0 || mnOreCount <= 0)
			return null;
		return ItemManager.SpawnCubeStack(mOreType, TerrainData.GetDefaultValue(mOreType), mnOreCount);
	}

	public void AddCubeTypeOre(ushort oreType, int amount)
	{
		if (mOreType != oreType)
			SelectOre(oreType);
		mnOreCount += amount;
		MarkDirtyDelayed();
		RequestImmediateNetworkUpdate();
	}

	/// <summary>
	/// Takes ore if it is smeltable, matches the ore already inside and fits; used by conveyors.
	/// </summary>
	public bool AcceptOre(ushort oreType, int amount)
	{
		if (mOreType != 0 && mnOreCount > 0 && mOreType != oreType)
			return false;
		if (GetCapacity(oreType) - mnOreCount < amount)
			return false;
		AddCubeTypeOre(oreType, amount);
		return true;
	}

	public void DeductInput(int amount)
	{
		mnOreCount -= amount;
		if (mnOreCount <= 0)
		{
			mnOreCount = 0;
			mOreType = 0;
			if (meState == eState.eSmelting || meState == eState.eHeating)
				meState = eState.eWaitingOnMatTrigger;
		}
		MarkDirtyDelayed();
		RequestImmediateNetworkUpdate();
	}

	public void ClearInput()
	{
		DeductInput(mnOreCount);
	}

	public void ClearOutput()
	{
		mOutputHopper = null;
		MarkDirtyDelayed();
		RequestImmediateNetworkUpdate();
	}

	/// <summary>
	/// Hands out the bars made so far and empties the output; null when there are none.
	/// </summary>
	public ItemBase GetInventory()
	{
		if (mOutputHopper == null || ItemManager.GetCurrentStackSize(mOutputHopper) == 0)
			return null;
		ItemBase bars = mOutputHopper;
		ClearOutput();
		return bars;
	}

	/// <summary>
	/// The player's smeltable ore to offer, preferring the ore already inside; 0 for none.
	/// </summary>
	public ushort FindFeedableOre(Player player)
	{
		if (mOreType != 0 && mnOreCount > 0)
			return mOreType;
		foreach (ItemBase item in player.mInventory)
			if (IsValidIngredient(item))
				return ((ItemCubeStack)item).mCubeType;
		return 0;
	}

	/// <summary>
	/// Moves one batch of the ore from the player's inventory into the smelter.
	/// </summary>
	public bool AttemptFeedOre(ushort oreType, Player player)
	{
		if (oreType == 0 || GetRecipe(oreType) == null)
			return false;
		if (mOreType != 0 && mnOreCount > 0 && mOreType != oreType)
			return false;

		CraftData recipe = GetRecipe(oreType);
		int batch = Mathf.Max(1, (int)recipe.Costs[0].Amount);
		if (GetCapacity(oreType) - mnOreCount < batch)
			return false;

		ushort value = TerrainData.GetDefaultValue(oreType);
		if (!player.mInventory.AttemptToRemove(oreType, value, batch))
			return false;
		AddCubeTypeOre(oreType, batch);
		return true;
	}

	#endregion

	#region power

	public float GetMaxPower()
	{
		return mrMaxPower;
	}

	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower - mrCurrentPower;
	}

	public float GetMaximumDeliveryRate()
	{
		return float.MaxValue;
	}

	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return true;
	}

	public bool DeliverPower(float amount)
	{
		if (amount > GetRemainingPowerCapacity())
			return false;
		mrCurrentPower += amount;
		MarkDirtyDelayed();
		return true;
	}

	/// <summary>
	/// Draws this step's power; false when there is not enough, in which case nothing is drawn.
	/// </summary>
	bool UsePower(float dt)
	{
		float need = mrPowerRate * dt;
		if (mrCurrentPower < need)
			return false;
		mrCurrentPower -= need;
		return true;
	}

	#endregion

	public override void LowFrequencyUpdate()
	{
		float dt = LowFrequencyThread.mrPreviousUpdateTimeStep;
		float powerBefore = mrCurrentPower;

		if (WorldScript.mbIsServer)
		{
			UpdateHoppers();
			UpdateState(dt);
		}

		mrNormalisedPower = mrMaxPower > 0 ? mrCurrentPower / mrMaxPower : 0;
		if (dt > 0)
			mrAveragePPS += ((Mathf.Max(0, powerBefore - mrCurrentPower) / dt) - mrAveragePPS) * 0.1f;

		UpdatePlayerDistanceInfo();
	}

	void UpdateState(float dt)
	{
		eState oldState = meState;
		// Bars of another ore still waiting in the output block it as much as a full output does.
		int outputCount = ItemManager.GetCurrentStackSize(mOutputHopper);
		bool outputFull = outputCount > 0 && (outputCount >= MAX_OUTPUT || (mOreType != 0 && mOutputHopper.mnItemID != GetBarIDFromOreType(mOreType)));

		if (meState != eState.eSmelting)
		{
			if (mnOreCount == 0)
				meState = eState.eWaitingOnMatTrigger;
			else if (mnOreCount < mnOrePerBar && !outputFull && meState == eState.eObtainingMats)
				meState = eState.eObtainingMats;
			else if (mnOreCount < mnOrePerBar || outputFull)
				meState = eState.Idle;
			else if (meState != eState.eHeating)
				meState = eState.eHeating;
		}

		SmelterError = string.Empty;
		if (mOreType != 0 && GetRecipe(mOreType) == null)
			SmelterError = "Can't smelt " + TerrainData.GetNameForValue(mOreType, 0) + "!";
		else if (outputFull)
			SmelterError = "Output full! Remove the bars.";

		bool working = meState == eState.eHeating || meState == eState.eSmelting;
		if (working && !UsePower(dt))
		{
			SmelterError = "Out of power!";
			working = false;
		}

		if (working)
		{
			mrWorkTime += dt;
			mrTemperature = Mathf.Min(mrTargetTemp, mrTemperature + HEAT_PER_SECOND * mrBurnRate * dt);
			if (meState == eState.eHeating && mrTemperature >= mrTargetTemp)
			{
				meState = eState.eSmelting;
				mrRemainingSmeltTime = mrSmeltTime;
			}
			else if (meState == eState.eSmelting)
			{
				mrRemainingSmeltTime -= mrBurnRate * dt;
				if (mrRemainingSmeltTime <= 0f)
					FinishBar();
			}
		}
		else
		{
			mrIdleTime += dt;
			if (meState != eState.eSmelting)
				mrTemperature = Mathf.Max(AMBIENT_TEMPERATURE, mrTemperature - COOL_PER_SECOND * dt);
		}

		if (oldState != meState)
		{
			MarkDirtyDelayed();
			RequestImmediateNetworkUpdate();
		}
	}

	void FinishBar()
	{
		mrRemainingSmeltTime = 0f;
		CraftData recipe = GetRecipe(mOreType);
		meState = eState.Idle;
		if (recipe == null)
			return;

		if (mOutputHopper == null || mOutputHopper.mnItemID != recipe.CraftableItemType)
		{
			mOutputHopper = ItemManager.SpawnItem(recipe.CraftableItemType);
			ItemManager.SetItemCount(mOutputHopper, 0);
		}
		ItemManager.SetItemCount(mOutputHopper, ItemManager.GetCurrentStackSize(mOutputHopper) + recipe.CraftedAmount);
		DeductInput(mnOrePerBar);
	}

	/// <summary>
	/// Looks at one side per update: a hopper there receives the bars if it accepts items and
	/// supplies ore if it gives items out.
	/// </summary>
	void UpdateHoppers()
	{
		mnHopperSide = (mnHopperSide + 1) % 6;
		long x = mnX, y = mnY, z = mnZ;
		switch (mnHopperSide)
		{
			case 0: x--; break;
			case 1: x++; break;
			case 2: y--; break;
			case 3: y++; break;
			case 4: z--; break;
			default: z++; break;
		}
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null || segment.GetCube(x, y, z) != eCubeTypes.StorageHopper)
			return;
		StorageHopper hopper = segment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
		if (hopper == null)
			return;

		if (hopper.mPermissions == StorageHopper.ePermissions.AddAndRemove)
			SmelterIsAttachedToAddRemoveHopper = true;

		bool canAdd = hopper.mPermissions == StorageHopper.ePermissions.AddAndRemove || hopper.mPermissions == StorageHopper.ePermissions.AddOnly;
		bool canRemove = hopper.mPermissions == StorageHopper.ePermissions.AddAndRemove || hopper.mPermissions == StorageHopper.ePermissions.RemoveOnly;

		if (canAdd && mOutputHopper != null && ItemManager.GetCurrentStackSize(mOutputHopper) > 0)
		{
			int stored = Mathf.Min(ItemManager.GetCurrentStackSize(mOutputHopper), hopper.mnStorageFree);
			ItemBase bars = ItemManager.CloneItem(mOutputHopper);
			ItemManager.SetItemCount(bars, stored);
			if (stored > 0 && hopper.AddItem(bars))
			{
				int left = ItemManager.GetCurrentStackSize(mOutputHopper) - stored;
				if (left <= 0)
					mOutputHopper = null;
				else
					ItemManager.SetItemCount(mOutputHopper, left);
				MarkDirtyDelayed();
				RequestImmediateNetworkUpdate();
			}
		}

		if (canRemove && meState != eState.eSmelting && hopper.mnStorageUsed > 0)
		{
			ushort ore = mnOreCount > 0 ? mOreType : (ushort)0;
			ushort choice;
			if (hopper.ContainsOre(ore, false, CraftData.GetRecipesForSet(RECIPE_SET), out choice) <= 0 || choice == 0 || GetRecipe(choice) == null)
				return;
			int room = GetCapacity(choice) - mnOreCount;
			int taken = hopper.RemoveInventoryCube(choice, TerrainData.GetDefaultValue(choice), Mathf.Min(room, mnCollectionRate));
			if (taken > 0)
			{
				if (meState == eState.eWaitingOnMatTrigger)
					meState = eState.eObtainingMats;
				AddCubeTypeOre(choice, taken);
			}
		}
	}

	#region save and network

	public override bool ShouldSave()
	{
		return true;
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public override void Write(BinaryWriter writer)
	{
		writer.Write((int)meState);
		writer.Write(mOreType);
		writer.Write(mnOreCount);
		ItemFile.SerialiseItem(mOutputHopper, writer);
		writer.Write(mrTemperature);
		writer.Write(mrRemainingSmeltTime);
		writer.Write(mrCurrentPower);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		meState = (eState)reader.ReadInt32();
		ushort ore = reader.ReadUInt16();
		mnOreCount = reader.ReadInt32();
		mOutputHopper = ItemFile.DeserialiseItem(reader);
		mrTemperature = reader.ReadSingle();
		mrRemainingSmeltTime = reader.ReadSingle();
		mrCurrentPower = reader.ReadSingle();
		if (ore != 0)
			SelectOre(ore);
		else
			mOreType = 0;
	}

	#endregion
}
