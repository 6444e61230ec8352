/*
 * Runs a refinery block that turns ingredients pulled from adjacent storage hoppers into a single
 * product stack, using power and speed from linked reactor vats. LowFrequencyUpdate drives the
 * logic each tick: it tries to link a vat, steps a four-state machine (Idle, Processing,
 * OutOfStorage, OutOfPower), then applies any pending reorientation. Power arrives through the
 * PowerConsumerInterface methods and is spent per vat while processing. Finished product collects
 * in mOutputHopper, which the inventory getters hand out. UnityUpdate shows the state on the model
 * through flags set on the low-frequency side, and Write and Read persist the state in a fixed
 * field order.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class RefineryController : MachineEntity, PowerConsumerInterface
{
	public enum OperatingState
	{
		Idle,
		Processing,
		OutOfStorage,
		OutOfPower
	}

	public enum VatState
	{
		Unconnected,
		LookingForVat,
		Connected
	}

	public const float ProcessTime = 10f;

	public const float ProcessPowerCost = 1000f;

	public const float PowerPerSecond = 100f;

	public const float PowerStoragePerVat = 3000f;

	public const int MaxOutputHopperSize = 10;

	public const float IdlePeriod = 3f;

	public string mText;

	public float mrCurrentPower;

	/// <summary>
	/// Starts at one vat's storage; RegisterVat and DropVat rescale it to 3000 per linked vat, with
	/// 3000 as the floor when no vats are linked.
	/// </summary>
	public float mrMaxPower = 3000f;

	/// <summary>
	/// Set to 3 seconds after an ingredient search comes up short, and counted down while Idle
	/// before the next search, so hoppers are not scanned every tick.
	/// </summary>
	public float mrIdleTimer;

	private bool mbLinkedToGO;

	private bool mbTogglePipes = true;

	private bool mbTurnToVat;

	/// <summary>
	/// Raised on the first vat link and consumed in LowFrequencyUpdate, so the block turns at most
	/// once per tick however many vats link.
	/// </summary>
	private bool mbReorient;

	/// <summary>
	/// Hands a new rotation from the low-frequency path to UnityUpdate, which applies
	/// mTargetRotation to the model and clears the flag.
	/// </summary>
	private bool mbRotateModel;

	public CraftData mSelectedRecipe;

	public CraftData mCurrentRecipe;

	/// <summary>
	/// Holds one stack of finished product. CanFit caps it at 10 units, and it must match the
	/// selected recipe's output before more can be added.
	/// </summary>
	public ItemBase mOutputHopper;

	public float mProgressTimer;

	public OperatingState mOperatingState;

	public VatState mVatState;

	/// <summary>
	/// Holds the centre block of each linked vat. The count scales power storage, drain rate,
	/// processing speed and delivery rate.
	/// </summary>
	public List<RefineryReactorVat> mConnectedVats;

	private Quaternion mTargetRotation = Quaternion.identity;

	private GameObject Biomass_Vat_Linking_Pipes;

	private GameObject AudioBubbles;

	public RefineryController(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool fromDisk)
		: base(eSegmentEntity.RefineryController, SpawnableObjectEnum.LaserReciever, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
		// A block loaded from disk starts Unconnected, so UpdateVatState skips its neighbour scan.
		// Within this class, only RegisterVat then moves it to Connected.
		mVatState = VatState.LookingForVat;
		if (fromDisk)
		{
			mVatState = VatState.Unconnected;
		}
		mOperatingState = OperatingState.Idle;
		mConnectedVats = new List<RefineryReactorVat>();
		List<CraftData> recipesForSet = CraftData.GetRecipesForSet("Refinery");
		// Indexing the first entry throws if the "Refinery" recipe set is empty.
		mSelectedRecipe = recipesForSet[0];
		Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eFossilFuel);
	}

	public override void SpawnGameObject()
	{
		mObjectType = SpawnableObjectEnum.RefineryController;
		base.SpawnGameObject();
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
	}

	public override void OnDelete()
	{
		// Unlinks every vat so none keeps a reference to this deleted controller.
		if (mConnectedVats.Count > 0)
		{
			for (int i = 0; i < mConnectedVats.Count; i++)
			{
				if (!(mConnectedVats[i] == null))
				{
					mConnectedVats[i].SetController(null);
				}
			}
			mConnectedVats.Clear();
		}
		// Only the server spills the stored product into the world.
		if (WorldScript.mbIsServer && mOutputHopper != null)
		{
			ItemManager.instance.DropItem(mOutputHopper, mnX, mnY, mnZ, Vector3.zero);
		}
	}

	public override void LowFrequencyUpdate()
	{
		UpdatePlayerDistanceInfo();
		// Vat state is updated before the operating state, so a vat linked on this tick lets an
		// Idle refinery start searching at once.
		UpdateVatState();
		UpdateOperatingState();
		if (mbReorient)
		{
			ReorientController();
			mbReorient = false;
		}
	}

	private void UpdateVatState()
	{
		if (mVatState == VatState.LookingForVat)
		{
			RefineryReactorVat neighbourVat = null;
			// The checks run in order +X, -X, +Y, -Y, +Z, -Z. Each one runs only while the earlier
			// ones returned true and found nothing. Any false result (segment not loaded, vat
			// entity missing, or a vat already owned by another controller) ends the scan with the
			// state still LookingForVat, so it is retried next tick. A found vat makes the
			// remaining terms true without further calls.
			if (CheckNeighbourVat(mnX + 1, mnY, mnZ, out neighbourVat) && (!(neighbourVat == null) || CheckNeighbourVat(mnX - 1, mnY, mnZ, out neighbourVat)) && (!(neighbourVat == null) || CheckNeighbourVat(mnX, mnY + 1, mnZ, out neighbourVat)) && (!(neighbourVat == null) || CheckNeighbourVat(mnX, mnY - 1, mnZ, out neighbourVat)) && (!(neighbourVat == null) || CheckNeighbourVat(mnX, mnY, mnZ + 1, out neighbourVat)) && (!(neighbourVat == null) || CheckNeighbourVat(mnX, mnY, mnZ - 1, out neighbourVat)))
			{
				// Reached only when every check that ran returned true. A null here means none of
				// the six neighbours is a usable linked vat.
				if (neighbourVat != null)
				{
					neighbourVat.SetController(this);
					RegisterVat(neighbourVat);
					mVatState = VatState.Connected;
					mbTogglePipes = true;
					mbReorient = true;
				}
				else
				{
					mVatState = VatState.Unconnected;
					mbTogglePipes = true;
				}
			}
		}
	}

	private bool FetchVat(CubeCoord coords, out RefineryReactorVat connectedVat)
	{
		Segment segment = AttemptGetSegment(coords.x, coords.y, coords.z);
		if (segment == null)
		{
			connectedVat = null;
			return false;
		}
		ushort cube = segment.GetCube(coords.x, coords.y, coords.z);
		if (cube == eCubeTypes.RefineryReactorVat)
		{
			RefineryReactorVat refineryReactorVat = segment.FetchEntity(eSegmentEntity.RefineryReactorVat, coords.x, coords.y, coords.z) as RefineryReactorVat;
			if (refineryReactorVat == null)
			{
				connectedVat = null;
				return false;
			}
			if (refineryReactorVat.mVatState == RefineryReactorVat.VatState.Linked)
			{
				connectedVat = refineryReactorVat;
				return true;
			}
		}
		connectedVat = null;
		return true;
	}

	/// <summary>
	/// Returns true with a vat when the neighbour belongs to a linked vat whose centre has no
	/// controller, and true with null when the neighbour holds no usable vat. The vat passed back
	/// is the linked centre, not the neighbouring block.
	/// </summary>
	private bool CheckNeighbourVat(long x, long y, long z, out RefineryReactorVat neighbourVat)
	{
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null)
		{
			neighbourVat = null;
			return false;
		}
		ushort cube = segment.GetCube(x, y, z);
		if (cube == eCubeTypes.RefineryReactorVat)
		{
			RefineryReactorVat refineryReactorVat = segment.FetchEntity(eSegmentEntity.RefineryReactorVat, x, y, z) as RefineryReactorVat;
			if (refineryReactorVat == null)
			{
				neighbourVat = null;
				return false;
			}
			if (refineryReactorVat.mLinkedCenter.mConnectedController != null)
			{
				neighbourVat = null;
				return false;
			}
			if (refineryReactorVat.mVatState == RefineryReactorVat.VatState.Linked)
			{
				neighbourVat = refineryReactorVat.mLinkedCenter;
				return true;
			}
		}
		neighbourVat = null;
		return true;
	}

	private void UpdateOperatingState()
	{
		// Idle waits out mrIdleTimer, then needs a vat link and room in the output before it looks
		// for ingredients.
		if (mOperatingState == OperatingState.Idle)
		{
			if (mrIdleTimer > 0f)
			{
				mrIdleTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			}
			else
			{
				if (mVatState != VatState.Connected)
				{
					return;
				}
				if (CanFit(mSelectedRecipe))
				{
					SearchForIngredients();
				}
				else
				{
					mOperatingState = OperatingState.OutOfStorage;
				}
			}
		}
		else if (mOperatingState == OperatingState.Processing)
		{
			if (mVatState != VatState.Connected)
			{
				return;
			}
			// The drain rate and the progress rate both scale with the vat count, so one cycle
			// costs about 1000 power whatever the count. With 2 vats and a 1 s step, 200 power is
			// spent and the timer drops by 2, so 10 s of work finishes in 5 s.
			mrCurrentPower -= LowFrequencyThread.mrPreviousUpdateTimeStep * PowerPerSecond * (float)mConnectedVats.Count;
			MarkDirtyDelayed();
			// A step that would overdraw clamps power to zero and pauses without advancing
			// progress. The timer keeps its value for the resume.
			if (mrCurrentPower < 0f)
			{
				mrCurrentPower = 0f;
				mOperatingState = OperatingState.OutOfPower;
				return;
			}
			mProgressTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep * (float)mConnectedVats.Count;
			if (mProgressTimer <= 0f)
			{
				AddProduct();
				// The next state is judged on the selected recipe, which may differ from the one
				// just finished if the player cycled recipes meanwhile.
				if (CanFit(mSelectedRecipe))
				{
					mOperatingState = OperatingState.Idle;
				}
				else
				{
					mOperatingState = OperatingState.OutOfStorage;
				}
			}
		}
		else if (mOperatingState == OperatingState.OutOfStorage)
		{
			if (CanFit(mSelectedRecipe))
			{
				mOperatingState = OperatingState.Idle;
			}
		}
		else if (mOperatingState == OperatingState.OutOfPower && mrCurrentPower >= LowFrequencyThread.mrPreviousUpdateTimeStep * PowerPerSecond)
		{
			mOperatingState = OperatingState.Processing;
		}
	}

	/// <summary>
	/// The parameter shadows the field of the same name. A negative item type marks a recipe whose
	/// product is a cube stack. With 8 units stored and a CraftedAmount of 3, 8 + 3 = 11 exceeds
	/// 10, so it does not fit.
	/// </summary>
	private bool CanFit(CraftData mSelectedRecipe)
	{
		if (mOutputHopper == null)
		{
			return true;
		}
		if (mSelectedRecipe.CraftableItemType >= 0)
		{
			if (mSelectedRecipe.CraftableItemType != mOutputHopper.mnItemID)
			{
				return false;
			}
			ItemStack itemStack = mOutputHopper as ItemStack;
			if (itemStack != null)
			{
				return itemStack.mnAmount + mSelectedRecipe.CraftedAmount <= 10;
			}
			return false;
		}
		ItemCubeStack itemCubeStack = mOutputHopper as ItemCubeStack;
		if (itemCubeStack != null)
		{
			if (itemCubeStack.mCubeType != mSelectedRecipe.CraftableCubeType || itemCubeStack.mCubeValue != mSelectedRecipe.CraftableCubeValue)
			{
				return false;
			}
			return itemCubeStack.mnAmount + mSelectedRecipe.CraftedAmount <= 10;
		}
		return false;
	}

	/// <summary>
	/// Produces mCurrentRecipe, the recipe that was started, not the one now selected. A mismatched
	/// hopper is logged and no product is added.
	/// </summary>
	private void AddProduct()
	{
		if (mCurrentRecipe == null)
		{
			Debug.LogWarning("mCurrentRecipe is null in RF AddProduct?");
			return;
		}
		if (mOutputHopper == null)
		{
			if (mCurrentRecipe.CraftableItemType >= 0)
			{
				mOutputHopper = ItemManager.SpawnItem(mCurrentRecipe.CraftableItemType);
				if (mOutputHopper == null)
				{
					Debug.LogError("RF Error, failed to spawn hopper?");
					return;
				}
				ItemStack itemStack = mOutputHopper as ItemStack;
				if (itemStack != null)
				{
					itemStack.mnAmount = mCurrentRecipe.CraftedAmount;
				}
			}
			else
			{
				mOutputHopper = ItemManager.SpawnCubeStack(mCurrentRecipe.CraftableCubeType, mCurrentRecipe.CraftableCubeValue, mCurrentRecipe.CraftedAmount);
			}
			RequestImmediateNetworkUpdate();
		}
		else if (mCurrentRecipe.CraftableItemType >= 0)
		{
			if (mOutputHopper.mnItemID != mCurrentRecipe.CraftableItemType)
			{
				Debug.LogWarning("Refinery fail, could not stack product with output hopper");
				return;
			}
			ItemStack itemStack2 = mOutputHopper as ItemStack;
			if (itemStack2 != null)
			{
				itemStack2.mnAmount += mCurrentRecipe.CraftedAmount;
			}
			else
			{
				Debug.LogWarning("Refinery fail, could not stack product with output hopper");
			}
		}
		else
		{
			ItemCubeStack itemCubeStack = mOutputHopper as ItemCubeStack;
			if (itemCubeStack != null && itemCubeStack.mCubeType == mCurrentRecipe.CraftableCubeType && itemCubeStack.mCubeValue == mCurrentRecipe.CraftableCubeValue)
			{
				itemCubeStack.mnAmount += mCurrentRecipe.CraftedAmount;
			}
			else
			{
				Debug.LogWarning("Refinery fail, could not stack product with output hopper");
			}
		}
		RequestImmediateNetworkUpdate();
	}

	/// <summary>
	/// Recipes with no costs start at once.
	/// </summary>
	private void SearchForIngredients()
	{
		if (mSelectedRecipe.Costs == null)
		{
			mCurrentRecipe = mSelectedRecipe;
			mOperatingState = OperatingState.Processing;
			mProgressTimer = 10f;
			return;
		}
		int[] lIngredientCounts = new int[mSelectedRecipe.Costs.Count];
		for (int i = 0; i < lIngredientCounts.Length; i++)
		{
			// Costs are scaled by the difficulty factor and rounded up. An amount of 3 with a
			// factor of 0.5 gives 1.5, which needs 2.
			lIngredientCounts[i] = (int)Mathf.Ceil((float)mSelectedRecipe.Costs[i].Amount * DifficultySettings.mrResourcesFactor);
		}
		// All six neighbours decrement the same array. A neighbour whose segment or hopper entity
		// is missing aborts the search without setting the idle timer, so it retries on the next
		// tick.
		if (!CheckNeighbourInventory(mnX + 1, mnY, mnZ, lIngredientCounts))
		{
			return;
		}
		if (!CheckNeighbourInventory(mnX - 1, mnY, mnZ, lIngredientCounts))
		{
			return;
		}
		if (!CheckNeighbourInventory(mnX, mnY + 1, mnZ, lIngredientCounts))
		{
			return;
		}
		if (!CheckNeighbourInventory(mnX, mnY - 1, mnZ, lIngredientCounts))
		{
			return;
		}
		if (!CheckNeighbourInventory(mnX, mnY, mnZ + 1, lIngredientCounts))
		{
			return;
		}
		if (!CheckNeighbourInventory(mnX, mnY, mnZ - 1, lIngredientCounts))
		{
			return;
		}
		bool lbHaveAll = true;
		// Only the first still-missing cost is reported in mText.
		for (int j = 0; j < lIngredientCounts.Length; j++)
		{
			if (lIngredientCounts[j] > 0)
			{
				mText = "Missing " + lIngredientCounts[j] + "x " + mSelectedRecipe.Costs[j].Name;
				lbHaveAll = false;
				break;
			}
		}
		if (lbHaveAll)
		{
			mText = string.Empty;
			Debug.Log("Found ingredients for " + mSelectedRecipe.CraftedName + "! starting refining process");
			// Ingredients are removed only after all six neighbours together were counted as
			// enough.
			DeductIngredients();
			mCurrentRecipe = mSelectedRecipe;
			mOperatingState = OperatingState.Processing;
			mProgressTimer = 10f;
			MarkDirtyDelayed();
		}
		else
		{
			mrIdleTimer = 3f;
		}
	}

	/// <summary>
	/// Subtracts what this neighbour's hopper holds from each outstanding count. A count can go
	/// negative when one hopper holds more than is needed. Returns false only when the neighbour
	/// cannot be inspected. A block that is not a hopper, or a locked or add-only hopper, counts as
	/// nothing.
	/// </summary>
	private bool CheckNeighbourInventory(long x, long y, long z, int[] ingredientCounts)
	{
		bool lbAnyOutstanding = false;
		for (int i = 0; i < ingredientCounts.Length; i++)
		{
			int lnOutstanding = ingredientCounts[i];
			if (lnOutstanding > 0)
			{
				lbAnyOutstanding = true;
				break;
			}
		}
		// Once every count is met, the neighbour is not loaded at all.
		if (!lbAnyOutstanding)
		{
			return true;
		}
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null)
		{
			return false;
		}
		ushort cube = segment.GetCube(x, y, z);
		if (cube == eCubeTypes.StorageHopper)
		{
			StorageHopper storageHopper = segment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
			if (storageHopper == null)
			{
				return false;
			}
			if (storageHopper.mPermissions == StorageHopper.ePermissions.Locked || storageHopper.mPermissions == StorageHopper.ePermissions.AddOnly)
			{
				return true;
			}
			for (int j = 0; j < ingredientCounts.Length; j++)
			{
				if (ingredientCounts[j] <= 0)
				{
					continue;
				}
				CraftCost craftCost = mSelectedRecipe.Costs[j];
				int lnHeld = 0;
				lnHeld = ((craftCost.ItemType < 0) ? storageHopper.CountHowManyOfType(craftCost.CubeType, craftCost.CubeValue) : storageHopper.CountHowManyOfItem(craftCost.ItemType));
				ingredientCounts[j] -= lnHeld;
			}
		}
		return true;
	}

	private void DeductIngredients()
	{
		int[] lIngredientCounts = new int[mSelectedRecipe.Costs.Count];
		for (int i = 0; i < lIngredientCounts.Length; i++)
		{
			lIngredientCounts[i] = (int)Mathf.Ceil((float)mSelectedRecipe.Costs[i].Amount * DifficultySettings.mrResourcesFactor);
		}
		DeductNeighbourInventory(mnX + 1, mnY, mnZ, lIngredientCounts);
		DeductNeighbourInventory(mnX - 1, mnY, mnZ, lIngredientCounts);
		DeductNeighbourInventory(mnX, mnY + 1, mnZ, lIngredientCounts);
		DeductNeighbourInventory(mnX, mnY - 1, mnZ, lIngredientCounts);
		DeductNeighbourInventory(mnX, mnY, mnZ + 1, lIngredientCounts);
		DeductNeighbourInventory(mnX, mnY, mnZ - 1, lIngredientCounts);
		// A shortfall here means the hoppers changed between the check and the deduction. It is
		// only logged, and processing starts anyway.
		for (int j = 0; j < lIngredientCounts.Length; j++)
		{
			if (lIngredientCounts[j] > 0)
			{
				Debug.Log("Failed to deduct all ingredient costs. manual tampering?");
				break;
			}
		}
	}

	/// <summary>
	/// Like the check pass, this skips locked and add-only hoppers.
	/// </summary>
	private void DeductNeighbourInventory(long x, long y, long z, int[] ingredientCounts)
	{
		bool lbAnyOutstanding = false;
		for (int i = 0; i < ingredientCounts.Length; i++)
		{
			int lnOutstanding = ingredientCounts[i];
			if (lnOutstanding > 0)
			{
				lbAnyOutstanding = true;
				break;
			}
		}
		if (!lbAnyOutstanding)
		{
			return;
		}
		Segment segment = AttemptGetSegment(x, y, z);
		if (segment == null)
		{
			return;
		}
		ushort cube = segment.GetCube(x, y, z);
		if (cube == eCubeTypes.StorageHopper)
		{
			StorageHopper storageHopper = segment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
			if (storageHopper == null)
			{
				return;
			}
			if (storageHopper.mPermissions == StorageHopper.ePermissions.Locked || storageHopper.mPermissions == StorageHopper.ePermissions.AddOnly)
			{
				return;
			}
			for (int j = 0; j < ingredientCounts.Length; j++)
			{
				// The value returned by the remove call is treated as the amount actually taken
				// and subtracted from the outstanding count.
				int lnTakeAmount = ingredientCounts[j];
				if (lnTakeAmount <= 0)
				{
					continue;
				}
				CraftCost craftCost = mSelectedRecipe.Costs[j];
				if (craftCost.ItemType >= 0)
				{
					lnTakeAmount = storageHopper.RemoveInventoryItem(craftCost.ItemType, lnTakeAmount);
					if (lnTakeAmount > 0)
					{
						storageHopper.RequestImmediateNetworkUpdate();
					}
				}
				else
				{
					lnTakeAmount = storageHopper.RemoveInventoryCube(craftCost.CubeType, craftCost.CubeValue, lnTakeAmount);
					if (lnTakeAmount > 0)
					{
						storageHopper.RequestImmediateNetworkUpdate();
					}
				}
				ingredientCounts[j] -= lnTakeAmount;
				if (lnTakeAmount > 0)
				{
					RequestImmediateNetworkUpdate();
				}
			}
		}
	}

	/// <summary>
	/// Turns toward the nearest vat by straight-line offset. The axis with the largest absolute
	/// offset picks the direction: an offset of (2, 0, -1) gives right. On a tie between the top
	/// axes, such as (1, 1, 0), no branch matches and the direction stays forward.
	/// </summary>
	private void ReorientController()
	{
		if (mConnectedVats.Count == 0)
		{
			return;
		}
		Vector3 lNearestOffset = Vector3.forward;
		float lrNearestDistance = float.MaxValue;
		foreach (RefineryReactorVat mConnectedVat in mConnectedVats)
		{
			Vector3 lVatOffset = new Vector3(mConnectedVat.mnX - mnX, mConnectedVat.mnY - mnY, mConnectedVat.mnZ - mnZ);
			float magnitude = lVatOffset.magnitude;
			if (magnitude < lrNearestDistance)
			{
				lNearestOffset = lVatOffset;
				lrNearestDistance = magnitude;
			}
		}
		Vector3 direction = Vector3.forward;
		float lrAbsX = Mathf.Abs(lNearestOffset.x);
		float lrAbsY = Mathf.Abs(lNearestOffset.y);
		float lrAbsZ = Mathf.Abs(lNearestOffset.z);
		if (lrAbsX > lrAbsY && lrAbsX > lrAbsZ)
		{
			if (lNearestOffset.x < 0f)
			{
				direction = Vector3.left;
			}
			else
			{
				direction = Vector3.right;
			}
		}
		if (lrAbsY > lrAbsX && lrAbsY > lrAbsZ)
		{
			if (lNearestOffset.y < 0f)
			{
				direction = Vector3.down;
			}
			else
			{
				direction = Vector3.up;
			}
		}
		if (lrAbsZ > lrAbsX && lrAbsZ > lrAbsY)
		{
			if (lNearestOffset.z < 0f)
			{
				direction = Vector3.back;
			}
			else
			{
				direction = Vector3.forward;
			}
		}
		RotateControllerTo(direction);
	}

	/// <summary>
	/// Packs the facing into the block flags. The low bit is always set, and the horizontal facing
	/// index 0 to 3 sits in the top two bits. Example: facing -X gives lnFacingIndex 1, so the flags are 1 |
	/// 64 = 65.
	/// </summary>
	private void RotateControllerTo(Vector3 direction)
	{
		byte lFlags = 1;
		if (direction.y > 0.5f)
		{
			lFlags = 132;
		}
		else if (direction.y < -0.5f)
		{
			lFlags = 4;
		}
		else
		{
			int lnFacingIndex = 0;
			if (direction.x < -0.5f)
			{
				lnFacingIndex = 1;
			}
			else if (direction.z < -0.5f)
			{
				lnFacingIndex = 2;
			}
			// This check comes after the others, so a positive x outranks a negative z.
			if (direction.x > 0.5f)
			{
				lnFacingIndex = 3;
			}
			lFlags = (byte)(1 | (lnFacingIndex << 6));
		}
		// An unchanged facing skips the segment write, the save and the model rotation.
		if (lFlags == mFlags)
		{
			return;
		}
		mFlags = lFlags;
		// The flags are written straight into the segment at the coordinates taken mod 16, and the
		// segment is asked to save.
		mSegment.SetFlagsNoChecking((int)(mnX % 16), (int)(mnY % 16), (int)(mnZ % 16), mFlags);
		mSegment.RequestSave();
		if (mWrapper != null && mWrapper.mbHasGameObject)
		{
			mTargetRotation = SegmentCustomRenderer.GetRotationQuaternion(lFlags);
			mbRotateModel = true;
		}
		Debug.Log("Controller rotated");
	}

	public void RegisterVat(RefineryReactorVat centerBlock)
	{
		// A duplicate registration is not added again, but still sets Connected and recomputes the
		// maximum power.
		if (!mConnectedVats.Contains(centerBlock))
		{
			if (mConnectedVats.Count == 0)
			{
				mbTogglePipes = true;
				mbReorient = true;
			}
			mConnectedVats.Add(centerBlock);
		}
		if (mVatState != VatState.Connected)
		{
			mVatState = VatState.Connected;
		}
		// Two vats give 6000 storage.
		mrMaxPower = 3000f * (float)mConnectedVats.Count;
	}

	public void DropVat(RefineryReactorVat centerBlock)
	{
		// Removes only the first match. Dropping a vat that is not in the list changes nothing but
		// the power recalculation.
		for (int i = 0; i < mConnectedVats.Count; i++)
		{
			if (mConnectedVats[i] == centerBlock)
			{
				mConnectedVats.RemoveAt(i);
				break;
			}
		}
		if (mConnectedVats.Count > 0)
		{
			mrMaxPower = 3000f * (float)mConnectedVats.Count;
		}
		else
		{
			mrMaxPower = 3000f;
		}
		// Stored power above the reduced capacity is discarded.
		if (mrCurrentPower > mrMaxPower)
		{
			mrCurrentPower = mrMaxPower;
			MarkDirtyDelayed();
		}
		if (mConnectedVats.Count == 0)
		{
			mVatState = VatState.Unconnected;
			// Losing every vat stops a cycle in progress. mCurrentRecipe and mProgressTimer are
			// left as they are, and the next start resets the timer to 10.
			if (mOperatingState == OperatingState.Processing || mOperatingState == OperatingState.OutOfPower)
			{
				mOperatingState = OperatingState.Idle;
			}
			MarkDirtyDelayed();
			mbTogglePipes = true;
		}
	}

	public float GetPercentage()
	{
		// Gives the fraction complete: a timer of 10 gives 0, and 2.5 gives 0.75.
		return 1f - mProgressTimer / 10f;
	}

	public void CycleRecipe()
	{
		List<CraftData> recipesForSet = CraftData.GetRecipesForSet("Refinery");
		int lnRecipeIndex = 0;
		// If the current recipe is not in the set, lnRecipeIndex ends past the end and wraps to the first
		// recipe.
		while (lnRecipeIndex < recipesForSet.Count && recipesForSet[lnRecipeIndex] != mSelectedRecipe)
		{
			lnRecipeIndex++;
		}
		lnRecipeIndex++;
		if (lnRecipeIndex >= recipesForSet.Count)
		{
			lnRecipeIndex = 0;
		}
		mSelectedRecipe = recipesForSet[lnRecipeIndex];
		FloatingCombatTextManager.instance.QueueText(mnX, mnY, mnZ, 1f, mSelectedRecipe.CraftedName, Color.cyan, 1.5f).mrStartRadiusRand = 0.25f;
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Hands the whole stack to the caller and empties the hopper, so the caller now owns it.
	/// </summary>
	public ItemBase GetWholeInventory()
	{
		ItemBase result = mOutputHopper;
		mOutputHopper = null;
		if (result != null)
		{
			MarkDirtyDelayed();
		}
		return result;
	}

	public ItemBase GetPartialInventory(int amount)
	{
		ItemBase itemBase = mOutputHopper;
		if (itemBase == null || amount == 0)
		{
			return null;
		}
		// A request at least as large as the stack takes all of it. From 7 stored, asking for 3
		// returns a clone holding 3 and leaves 4 behind.
		if (ItemManager.GetCurrentStackSize(itemBase) <= amount)
		{
			return GetWholeInventory();
		}
		ItemBase lSplitItem = ItemManager.CloneItem(itemBase);
		if (lSplitItem.mType == ItemType.ItemCubeStack)
		{
			(itemBase as ItemCubeStack).mnAmount -= amount;
			(lSplitItem as ItemCubeStack).mnAmount = amount;
		}
		else if (lSplitItem.mType == ItemType.ItemStack)
		{
			(itemBase as ItemStack).mnAmount -= amount;
			(lSplitItem as ItemStack).mnAmount = amount;
		}
		MarkDirtyDelayed();
		return lSplitItem;
	}

	public override void UnitySuspended()
	{
		// Drops the object references, so UnityUpdate finds the child objects again when the model
		// next exists.
		mbLinkedToGO = false;
		Biomass_Vat_Linking_Pipes = null;
		AudioBubbles = null;
	}

	public override void UnityUpdate()
	{
		// The child objects are found once after the model appears and are cached until
		// UnitySuspended or DropGameObject clears the link.
		if (!mbLinkedToGO)
		{
			if (mWrapper == null || !mWrapper.mbHasGameObject)
			{
				return;
			}
			if (mWrapper.mGameObjectList == null)
			{
				Debug.LogError("Ore Extractor missing game object #0?");
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("Ore Extractor missing game object #0 (GO)?");
			}
			Biomass_Vat_Linking_Pipes = FindChildren.FindChild(mWrapper.mGameObjectList[0], "Biomass Vat Linking Pipes");
			AudioBubbles = mWrapper.mGameObjectList[0].transform.Search("Audio").gameObject;
			mbLinkedToGO = true;
		}
		if (mbTogglePipes)
		{
			// The linking pipes are shown only while connected to a vat.
			if (mVatState == VatState.Connected)
			{
				Biomass_Vat_Linking_Pipes.SetActive(true);
			}
			else
			{
				Biomass_Vat_Linking_Pipes.SetActive(false);
			}
			mbTogglePipes = true;
		}
		if (mbRotateModel)
		{
			mWrapper.mGameObjectList[0].transform.rotation = mTargetRotation;
			mbRotateModel = false;
		}
		// The bubbling audio object is active only while Processing, and is toggled only when its
		// state differs.
		if (mOperatingState == OperatingState.Processing)
		{
			if (!AudioBubbles.activeSelf)
			{
				AudioBubbles.SetActive(true);
			}
		}
		else if (AudioBubbles.activeSelf)
		{
			AudioBubbles.SetActive(false);
		}
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// Read must consume these fields in exactly this order. An empty string stands for no current
	/// recipe.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		writer.Write((int)mOperatingState);
		if (mCurrentRecipe != null)
		{
			writer.Write(mCurrentRecipe.Key);
		}
		else
		{
			writer.Write(string.Empty);
		}
		writer.Write(mProgressTimer);
		writer.Write(mrCurrentPower);
		writer.Write(mSelectedRecipe.Key);
		ItemFile.SerialiseItem(mOutputHopper, writer);
	}

	/// <summary>
	/// Vat links are not stored, and the constructor's fromDisk path leaves the vat state
	/// Unconnected.
	/// </summary>
	public override void Read(BinaryReader reader, int entityVersion)
	{
		mOperatingState = (OperatingState)reader.ReadInt32();
		string lCurrentRecipeKey = reader.ReadString();
		mProgressTimer = reader.ReadSingle();
		mrCurrentPower = reader.ReadSingle();
		string lSelectedRecipeKey = reader.ReadString();
		mOutputHopper = ItemFile.DeserialiseItem(reader);
		List<CraftData> recipesForSet = CraftData.GetRecipesForSet("Refinery");
		mCurrentRecipe = CraftData.SearchForCraftData(lCurrentRecipeKey, recipesForSet);
		mSelectedRecipe = CraftData.SearchForCraftData(lSelectedRecipeKey, recipesForSet);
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
		// Allows 500 per second per vat, and none with no vats.
		return 100f * (float)mConnectedVats.Count * 5f;
	}

	public float GetMaxPower()
	{
		return mrMaxPower;
	}

	/// <summary>
	/// A delivery larger than the remaining capacity is refused whole, not partly accepted. At 2800
	/// of 3000, delivering 300 returns false and stores nothing.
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
