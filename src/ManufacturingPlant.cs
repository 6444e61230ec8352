using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

/*
 * "Manufacturing Plant"
 *  Crafting building which can create items automatically, given 
 *  it is attached to containers which contain the required ingredients.
 *  
 *  It will consume power while crafting. Starved of power, it will 
 *  pause until it is powered again.
 * 
 */
public class ManufacturingPlant : MachineEntity, PowerConsumerInterface
{

    #region GENERAL ATTRIBUTES
    // Manufacturing data
    public List<ushort> modules;
    public State mState;

    // Base power consumption when crafting.
    public const float mrCraftingPowerCost = 32.0f;

    // Power cells
    public float mrMaxPower = 100.0f;
    public float mrCurrentPower;

    // Delay between ingredient searches while waiting for ingredients.
    public float mrIdleTimer = 0.0f;
    public const float IdlePeriod = 3.0f;
    #endregion

    #region CRAFTING ATTRIBUTES
    // Recipe management
    public CraftData mSelectedRecipe;
    public CraftData mCurrentRecipe;
    public float mProgressTimer;
    public int mnRequestedAmount;
    public List<bool> mSelectedRecipeCostAvailable;

    // Output management
    public ItemBase mOutputHopper;
    #endregion

    public string mErrorString;

    public ManufacturingPlant(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) :
        base(eSegmentEntity.ManufacturingPlant, SpawnableObjectEnum.ManufacturingPlantCore, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        modules = new List<ushort>();
        mSelectedRecipeCostAvailable = new List<bool>();

        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
        mState = State.Idle;

        mErrorString = "No Error";
    }

    public override void OnDelete()
    {
        // Neighbouring modules are told to reconfigure before the plant is gone, so they can drop
        // their link to it.
        ModuleNeighboursChanged();

        // Only the server drops the output item, so clients do not spawn duplicates. The slot is
        // cleared before dropping so the item is held in one place only.
        if (WorldScript.mbIsServer)
        {
            if (mOutputHopper != null)
            {
                ItemBase lDroppedItem = mOutputHopper;
                mOutputHopper = null;
                ItemManager.instance.DropItem(lDroppedItem, mnX, mnY, mnZ, Vector3.zero);
            }
        }
    }

    #region MODULES Management
    // Need to force all plant modules to reconfigure when a plant is deleted.
    private void ModuleNeighboursChanged()
    {
        ModuleNeighbourChanged(mnX + 1, mnY, mnZ);
        ModuleNeighbourChanged(mnX - 1, mnY, mnZ);
        ModuleNeighbourChanged(mnX, mnY + 1, mnZ);
        ModuleNeighbourChanged(mnX, mnY - 1, mnZ);
        ModuleNeighbourChanged(mnX, mnY, mnZ + 1);
        ModuleNeighbourChanged(mnX, mnY, mnZ - 1);
    }
    private void ModuleNeighbourChanged(long x, long y, long z)
    {
        Segment lSegment = WorldScript.instance.GetSegment(x, y, z);
        if (lSegment != null && lSegment.mbInitialGenerationComplete)
        {
            ushort lCube = lSegment.GetCube(x, y, z);

            if (lCube == eCubeTypes.ManufacturingPlantModule) // Plant module ID
            {
                SegmentEntity lEntity = lSegment.FetchEntity(eSegmentEntity.ManufacturingPlantModule, x, y, z);
                ManufacturingPlantModule lManufacturingPlantModule = lEntity as ManufacturingPlantModule;
                if (lManufacturingPlantModule != null)
                {
                    lManufacturingPlantModule.PlantConfigurationChanged();
                }
            }
        }

    }
    // Module Management
    public void RegisterModule(ushort module)
    {
        modules.Add(module);
        MarkDirtyDelayed();
        Debug.Log("Activating module: " + module);
    }

    // Search outwards!
    public void RetraceModules()
    {
        // Rebuilds the module list by a breadth-first walk out from the plant through adjacent
        // module blocks that point back to this plant.
        modules.Clear();

        List<ManufacturingPlantModule> lVisited = new List<ManufacturingPlantModule>();
        Queue<ManufacturingPlantModule> lQueued = new Queue<ManufacturingPlantModule>();

        ModuleQueueNeighbours(lVisited, lQueued, mnX, mnY, mnZ);

        while (lQueued.Count > 0)
        {
            ManufacturingPlantModule lModule = lQueued.Dequeue();
            RegisterModule(lModule.mValue);
            lVisited.Add(lModule);
            ModuleQueueNeighbours(lVisited, lQueued, lModule.mnX, lModule.mnY, lModule.mnZ);
        }

        if (mCurrentRecipe != null || mSelectedRecipe != null)
        {
            // Check that our recipes are still valid.
            CheckRecipesValid();
        }

        MarkDirtyDelayed();
        Debug.Log("Retraced to " + modules.Count + " modules");
    }
    private void ModuleQueueNeighbours(List<ManufacturingPlantModule> visitedModules, Queue<ManufacturingPlantModule> queuedModules, long x, long y, long z)
    {
        // Check for assembly nodes in neighbour cells and add them to queue!
        ModuleQueueBlock(visitedModules, queuedModules, x + 1, y, z);
        ModuleQueueBlock(visitedModules, queuedModules, x - 1, y, z);
        ModuleQueueBlock(visitedModules, queuedModules, x, y + 1, z);
        ModuleQueueBlock(visitedModules, queuedModules, x, y - 1, z);
        ModuleQueueBlock(visitedModules, queuedModules, x, y, z + 1);
        ModuleQueueBlock(visitedModules, queuedModules, x, y, z - 1);
    }
    private void ModuleQueueBlock(List<ManufacturingPlantModule> visitedModules, Queue<ManufacturingPlantModule> queuedModules, long x, long y, long z)
    {
        Segment lSegment = WorldScript.instance.GetSegment(x, y, z);
        if (lSegment != null && lSegment.mbInitialGenerationComplete)
        {
            ushort lCube = lSegment.GetCube(x, y, z);

            if (lCube == eCubeTypes.ManufacturingPlantModule) // Plant module ID
            {
                SegmentEntity lEntity = lSegment.FetchEntity(eSegmentEntity.ManufacturingPlantModule, x, y, z);
                ManufacturingPlantModule lManufacturingPlantModule = lEntity as ManufacturingPlantModule;
                if (lManufacturingPlantModule != null)
                {
                    // Skipping visited and queued modules keeps each module registered once, even
                    // when the modules form loops.
                    if (lManufacturingPlantModule.mPlant == this && !visitedModules.Contains(lManufacturingPlantModule) && !queuedModules.Contains(lManufacturingPlantModule))
                    {
                        queuedModules.Enqueue(lManufacturingPlantModule);
                    }
                }
            }
        }
    }
    private void CheckRecipesValid()
    {
        if (mSelectedRecipe != null)
        {
        }
        if (mCurrentRecipe != null)
        {
        }
    }
    #endregion

    #region RECIPE Management

    // Filters a list of avaialble recipes to those valid with our module setup. 
    // Used to control crafting panel.
    public List<CraftData> FilterAvailableRecipes(List<CraftData> sourceList)
    {
        // No filtering necessary.
        List<CraftData> lValidRecipes = new List<CraftData>();
        lValidRecipes.AddRange(sourceList);
        return lValidRecipes;
    }

    // Public methods for crafting menu.
    public void SetSelectedRecipe(CraftData recipe, int amount)
    {
        Debug.Log("Manufacturing Plant now making " + amount + " " + recipe.CraftedName);
        mSelectedRecipe = recipe;
        mnRequestedAmount = amount;
        InitCostAvailable();

        // Resetting the delay makes a new selection search at once instead of waiting out a
        // previous failed-search delay.
        mrIdleTimer = 0.0f;
        MarkDirtyDelayed();
    }

    public void ClearSelectedRecipe()
    {
        mSelectedRecipe = null;
        // Clearing resets the request to 1 and the idle delay to 0, so a new selection is searched
        // for on the next tick.
        mnRequestedAmount = 1;
        mrIdleTimer = 0.0f;
        MarkDirtyDelayed();
    }
    #endregion

    private bool mbLinkedToGO = false;
    public override void DropGameObject()
    {
        base.DropGameObject();
        mbLinkedToGO = false;

        if (TutorialEffect != null)
        {
            GameObject.Destroy(TutorialEffect);
            TutorialEffect = null;
        }
        
    }

    #region UNITY UPDATE

    private GameObject TutorialEffect = null;

    private float mrAnimSpeed;
    public override void UnityUpdate()
    {
        // Updates need the wrapper's game object; until it exists nothing is drawn or animated.
        if (!mbLinkedToGO)
        {


            if (mWrapper == null || !mWrapper.mbHasGameObject)
                return;

            mbLinkedToGO = true;

        }

        // The animation speeds up by 0.5 per second while crafting, capped at 1.5, and decays by
        // 5% per frame otherwise, so it eases in and out instead of snapping.
        if (mWrapper.mGameObjectList[0].gameObject != null)
        {
            if (mCurrentRecipe == null)
            {
                // Not crafting, stop animation.
                mWrapper.mGameObjectList[0].gameObject.GetComponent<Animation>().Stop();
            }
            else
            {
                if (mState == State.Crafting)
                {
                    mrAnimSpeed += Time.deltaTime * 0.5f;
                    if (mrAnimSpeed > 1.5f)
                        mrAnimSpeed = 1.5f;
                }
                else
                {
                    mrAnimSpeed *= 0.95f;
                }
                mWrapper.mGameObjectList[0].gameObject.GetComponent<Animation>()["ManufacturingPlantAnimation"].speed = mrAnimSpeed;
                mWrapper.mGameObjectList[0].gameObject.GetComponent<Animation>().Play("ManufacturingPlantAnimation");
            }
        }

        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.CraftSomething)
            {
                if (TutorialEffect == null)
                {
                    // The tutorial marker is placed two units above the plant and removed when the
                    // tutorial moves past the crafting step or the object is dropped.
                    TutorialEffect = (GameObject)GameObject.Instantiate(SurvivalSpawns.instance.CraftSomething, mWrapper.mGameObjectList[0].gameObject.transform.position + Vector3.up + Vector3.up, Quaternion.identity);
                    TutorialEffect.SetActive(true);
                }
            }
            else
            {
                if (TutorialEffect != null)
                {
                    GameObject.Destroy(TutorialEffect);
                    TutorialEffect = null;
                }
            }
        }


    }
    #endregion

    #region LOW FREQUENCY UPDATE

    // State Update Control
    public override void LowFrequencyUpdate()
    {
        // Idle runs first and may move the plant straight into OutputFull or SearchingIngredients,
        // and that new state is then processed in the same tick by the chain below.
        if (mState == State.Idle)
        {
            UpdateIdle();
        }

        // Only process states if we don't need to move to idle...
        if (mState == State.OutputFull)
        {
            // This state is basically idle but won't let you switch recipes.
            UpdateOutputFull();
        }
        else if (mState == State.SearchingIngredients)
        {
            UpdateSearchingIngredients();
        }
        else if (mState == State.OutOfPower)
        {
            UpdateOutOfPower();
        }
        else if (mState == State.Crafting)
        {
            UpdateCrafting();
        }
    }


    // Only idle in this frame (Idle overrides not committed to recipes).
    private void UpdateIdle()
    {
        // There are two general cases for recipe lock:
        //      We're committed to a recipe. Ignore recipe changes.
        //      We're not committed to a recipe. Allow recipe changes.
        
        if (mCurrentRecipe == null)
        {
            // We're not committed to a recipe, so we may start crafting.
            if (mSelectedRecipe != null)
            {
                // We've been instructed to craft an object.

                // Check we can MAKE the recipe.
                if (!CanFit(mSelectedRecipe))
                {
                    // We can't fit a fully crafted item in the output hopper, so we just idle and output full.
                    mState = State.OutputFull;
                    CraftingPanelLabel.instance.MarkDirty(this);
                }
                else
                {
                    // Start searching for the ingredients.
                    InitCostAvailable();
                    mState = State.SearchingIngredients;
                    CraftingPanelLabel.instance.MarkDirty(this);
                }
            }
        }
        else
        {
            // Make the assumption crafting is committed, so players can't break something.
            if (mCurrentRecipe != mSelectedRecipe)
            {
                mCurrentRecipe = null;
                return;
            }

            // Committed to crafting.
            // Check it can fit into the output hopper.
            if (!CanFit(mCurrentRecipe))
            {
                // We can't fit a fully crafted item in the output hopper, so we just idle and output full.
                mState = State.OutputFull;
                CraftingPanelLabel.instance.MarkDirty(this);
            }
            else
            {
                // Finished waiting, start searching for ingredients!
                InitCostAvailable();

                mState = State.SearchingIngredients;
                CraftingPanelLabel.instance.MarkDirty(this);
            }
        }
    }

    private void InitCostAvailable()
    {
        // One flag per cost of the selected recipe, all false until a search marks what was found;
        // empty when there is no selected recipe or it has no costs.
        mSelectedRecipeCostAvailable.Clear();

        if (mSelectedRecipe == null || mSelectedRecipe.Costs == null)
        {
            return;
        }
        for(int i = 0; i < mSelectedRecipe.Costs.Count; i++){
            mSelectedRecipeCostAvailable.Add(false);
        }
    }

    // Only idle in this frame.
    private void UpdateOutputFull()
    {
        // Check we can still MAKE the recipe. (No switching recipes)
        if (mSelectedRecipe != mCurrentRecipe || mSelectedRecipe == null)
        {
            mCurrentRecipe = null;
            mState = State.Idle;
            CraftingPanelLabel.instance.MarkDirty(this);
            return;
        }

        // If recipe is the same, check if it'll fit.
        if (CanFit(mSelectedRecipe))
        {
            InitCostAvailable();
            mState = State.Idle;
            CraftingPanelLabel.instance.MarkDirty(this);
        }
    }


    // Run frame to frame until it hits a state change.
    private void UpdateSearchingIngredients()
    {
        // mrIdleTimer is set to IdlePeriod (3 s) after a failed search, so a plant waiting on
        // ingredients scans its neighbours at most once every 3 seconds instead of every tick.
        if (mrIdleTimer > 0.0f)
        {
            mrIdleTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        }
        else
        {
            SearchForIngredients();
        }
    }


    // Run until powered up again.
    private void UpdateOutOfPower()
    {
        // Resumes only once the stored power covers a whole tick; e.g. a 0.5 s step needs 32 * 0.5
        // = 16 power.
        float lCost = mrCraftingPowerCost * LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (mrCurrentPower >= lCost)
        {
            mState = State.Crafting;
            CraftingPanelLabel.instance.MarkDirty(this);
            return;
        }

    }
    // Run frame to frame until it hits a state change.
    private void UpdateCrafting()
    {
        // First check we have enough power to do this crafting step,
        // and adjust power levels appropriately.
        float lCost = mrCraftingPowerCost * LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (mrCurrentPower >= lCost)
        {
            mrCurrentPower -= lCost;
        }
        else
        {
            // Progress is not advanced on a starved tick; the remaining time is kept and crafting
            // resumes from it in OutOfPower.
            mState = State.OutOfPower;
            CraftingPanelLabel.instance.MarkDirty(this);
            return;
        }


        // Subtract this frame length from progress timer.
        mProgressTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;

        // Crafting finished?
        if (mProgressTimer <= 0.0f)
        {
            // Complete Craft
            AddProduct();

            // Select next item to craft? (i.e. it's still waiting for our input)
            if (mSelectedRecipe == mCurrentRecipe)
            {
                // Check if we're done! Reducing by one and check if zero is an elegance-save.
                if (mnRequestedAmount == 0)
                {
                    mState = State.Idle;
                }
                else
                {
                    // e.g. a request of 3 crafts three items: 3 -> 2 -> 1 -> 0, and on reaching 0
                    // both the selection and the commitment are cleared.
                    mnRequestedAmount -= 1;

                    // If we're all done, stop keeping track of the current recipe.
                    if (mnRequestedAmount == 0)
                    {
                        // We completed an action selected from the craft panel, so deselect the panel option too.
                        if(mSelectedRecipe==mCurrentRecipe)
                        {
                            mSelectedRecipe = null;
                        }

                        mCurrentRecipe = null;
                    }
                    mState = State.Idle;
                }
            }
            else
            {
                mCurrentRecipe = null;
                mState = State.Idle;
            }
            CraftingPanelLabel.instance.MarkDirty(this);
        }
        MarkDirtyDelayed();
    }

    private void StartCraft()
    {
        // Commits to the selected recipe; later selection changes are noticed by comparing
        // mSelectedRecipe against this reference.
        mCurrentRecipe = mSelectedRecipe;
        mProgressTimer = mCurrentRecipe.CraftTime;
        mState = State.Crafting;
    }

    // Is there room in the output hopper for our recipe?
    private bool CanFit(CraftData mSelectedRecipe)
    {
        if (mOutputHopper == null)
        {
            return true;
        }
        // A non-negative CraftableItemType means an item product; otherwise the product is a cube
        // identified by type and value.
        if (mSelectedRecipe.CraftableItemType >= 0)
        {
            if (mSelectedRecipe.CraftableItemType != mOutputHopper.mnItemID)
            {
                // Output hopper contains another item and won't stack.
                return false;
            }
            else
            {
                ItemStack lStack = mOutputHopper as ItemStack;
                if (lStack != null)
                {
                    // Must fit a whole CraftedAmount; e.g. 95 in a stack of max 100 with a recipe
                    // making 10 cannot fit, so the plant waits in OutputFull.
                    return (lStack.mnAmount + mSelectedRecipe.CraftedAmount) <= ItemManager.GetMaxStackSize(lStack);
                }
                else
                {
                    return false;
                }
            }
        }
        else
        {
            ItemCubeStack lStack = mOutputHopper as ItemCubeStack;
            if (lStack != null)
            {
                if (lStack.mCubeType != mSelectedRecipe.CraftableCubeType || lStack.mCubeValue != mSelectedRecipe.CraftableCubeValue)
                {
                    // Output hopper contains another item and won't stack.
                    return false;
                }
                return (lStack.mnAmount + mSelectedRecipe.CraftedAmount) <= ItemManager.GetMaxStackSize(lStack);
            }
            else
            {
                return false;
            }
        }
    }

    #endregion

    #region STATE TRANSITIONS
    private void SetNewState(State lNewState)
    {
        mState = lNewState;
    }
    #endregion

    #region INGREDIENT MANAGEMENT
    // Performed frame to frame, doesn't guarantee to find the ingredients.
    private void SearchForIngredients()
    {
        // Check our selected recipe matches our committed craft recipe.
        if (mCurrentRecipe != null && mCurrentRecipe != mSelectedRecipe)
        {
            mCurrentRecipe = null;
            mState = State.Idle;
            return;
        }

        if (mSelectedRecipe == null)
        {
            // This shouldn't happen as a manual plant command in game, only when 
            // the game is loaded off disk with a bad .sgo
            Debug.Log("Crafting station loaded off disk, and is in state search, but has no selected receipe?");
            mState = State.Idle;
            return;
        }

        // A recipe with no costs skips the neighbour search entirely and starts crafting at once.
        if (mSelectedRecipe.Costs == null || mSelectedRecipe.Costs.Count == 0)
        {
            // This shouldn't happen either as a manual plant command, only when
            // a recipe is invalid for automation (e.g. a recipe offered is the 
            // "EconomyLevel required" recipe which the player then pays nothing
            // for - allowing them to spawn whatever requires that level)
            Debug.Log("Cheaty recipe with no costs in automation recipe!");
            StartCraft();
            return;
        }

        // Init search with costs
        int[] ingredientCounts = new int[mSelectedRecipe.Costs.Count];
        for (int i = 0; i < ingredientCounts.Length; i++)
        {
            ingredientCounts[i] = (int)mSelectedRecipe.Costs[i].Amount;
        }

        // Check each neighbour until we run out of things we need.
        if (!CheckNeighbourInventory(mnX + 1, mnY, mnZ, ingredientCounts))
            return;
        if (!CheckNeighbourInventory(mnX - 1, mnY, mnZ, ingredientCounts))
            return;
        if (!CheckNeighbourInventory(mnX, mnY + 1, mnZ, ingredientCounts))
            return;
        if (!CheckNeighbourInventory(mnX, mnY - 1, mnZ, ingredientCounts))
            return;
        if (!CheckNeighbourInventory(mnX, mnY, mnZ + 1, ingredientCounts))
            return;
        if (!CheckNeighbourInventory(mnX, mnY, mnZ - 1, ingredientCounts))
            return;

        // If any non-zero requirements are left, we don't have enough ingredients
        bool bSuccess = true;
        for (int i = 0; i < ingredientCounts.Length; i++)
        {
            if (ingredientCounts[i] > 0)
            {
                bSuccess = false;
                // Only the last missing cost's message survives, since each shortfall overwrites
                // mErrorString; e.g. "Need 3 Plates" when 3 remain.
                mErrorString = "Need " + ingredientCounts[i] + " " + mSelectedRecipe.Costs[i].Name;
                if (ingredientCounts[i] > 1)
                    mErrorString += "s";

                mSelectedRecipeCostAvailable[i] = false;
            } else {

                mSelectedRecipeCostAvailable[i] = true;

            }
        }

        // If we have enough ingredients, deduct them from the storage hoppers
        // and start crafting.
        if (bSuccess)
        {
            // Counting and deducting are separate passes over the same six faces in the same
            // order, so the deduction takes from the hoppers the count just saw.
            DeductIngredients();
            StartCraft();
            MarkDirtyDelayed();


        }
        else
        {
            // No ingredients, so we take a custom delay making the next search 
            // lower priority.
            mrIdleTimer = IdlePeriod;
        }
        CraftingPanelLabel.instance.MarkDirty(this);
    }

    private bool CheckNeighbourInventory(long x, long y, long z, int[] ingredientCounts)
    {
        // Once every ingredient is covered, later neighbours are skipped, including unloaded
        // segments, which then cannot fail the search.
        bool bIngredientCheckRequired = false;
        for (int i = 0; i < ingredientCounts.Length; i++)
        {
            int lAmount = ingredientCounts[i];
            if (lAmount > 0)
            {
                bIngredientCheckRequired = true;
                break;
            }
        }
        if (!bIngredientCheckRequired)
        {
            return true; // Finished, short circuit
        }


        Segment lSegment = AttemptGetSegment(x, y, z);
        if (lSegment == null)
        {
            // Segment not loaded yet, try again later.
            return false;
        }

        ushort lCube = lSegment.GetCube(x, y, z);

        if (lCube == eCubeTypes.StorageHopper) // Hopper ID
        {
            StorageHopper lHopper = lSegment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;

            // A hopper block whose entity is not yet available is treated like an unloaded
            // segment: the search stops and is retried.
            if (lHopper == null)
            {
                return false;
            }

            // Permissions can allow us to bypass some hoppers.
            if (lHopper.mPermissions == StorageHopper.ePermissions.Locked || lHopper.mPermissions == StorageHopper.ePermissions.AddOnly)
            {
                return true; // No matches found, inaccessible hoppers.
            }

            // Search the inventory for ingredients we need.
            for (int i = 0; i < ingredientCounts.Length; i++)
            {
                int lAmount = ingredientCounts[i];
                if (lAmount <= 0)
                {
                    continue;
                }

                CraftCost lCraftCost = mSelectedRecipe.Costs[i];

                int lAvailable = 0;
                // Count what is available; the remainder is left for the next inventory.
                if (lCraftCost.ItemType >= 0)
                {
                    lAvailable = lHopper.CountHowManyOfItem(lCraftCost.ItemType);
                }
                else
                {
                    lAvailable = lHopper.CountHowManyOfType(lCraftCost.CubeType, lCraftCost.CubeValue);
                }
                // Counts can go negative when a hopper holds more than needed; later hoppers and
                // the success check only look for values above zero.
                ingredientCounts[i] -= lAvailable;
            }
        }
        return true;
    }

    // Same as above, but deduct ingredients!
    private void DeductIngredients()
    {
        // Init search with costs
        int[] ingredientCounts = new int[mSelectedRecipe.Costs.Count];
        for (int i = 0; i < ingredientCounts.Length; i++)
        {
            ingredientCounts[i] = (int)mSelectedRecipe.Costs[i].Amount;
        }

        // Check each neighbour until we run out of things we need.

        DeductNeighbourInventory(mnX + 1, mnY, mnZ, ingredientCounts);
        DeductNeighbourInventory(mnX - 1, mnY, mnZ, ingredientCounts);
        DeductNeighbourInventory(mnX, mnY + 1, mnZ, ingredientCounts);
        DeductNeighbourInventory(mnX, mnY - 1, mnZ, ingredientCounts);
        DeductNeighbourInventory(mnX, mnY, mnZ + 1, ingredientCounts);
        DeductNeighbourInventory(mnX, mnY, mnZ - 1, ingredientCounts);
        
        // If any non-zero requirements are left, we failed to remove ingredients
        for (int i = 0; i < ingredientCounts.Length; i++)
        {
            if (ingredientCounts[i] > 0)
            {
                Debug.Log("Failed to deduct all ingredient costs. manual tampering?");
                break;
            }
        }
    }

    private void DeductNeighbourInventory(long x, long y, long z, int[] ingredientCounts)
    {
        bool bIngredientCheckRequired = false;
        for (int i = 0; i < ingredientCounts.Length; i++)
        {
            int lAmount = ingredientCounts[i];
            if (lAmount > 0)
            {
                bIngredientCheckRequired = true;
                break;
            }
        }
        if (!bIngredientCheckRequired)
        {
            return; // Finished, short circuit
        }

        Segment lSegment = AttemptGetSegment(x, y, z);
        if (lSegment == null)
        {
            Debug.Log("Failed to find neighbouring segment during DeductInventory");
            return;

        }
        ushort lCube = lSegment.GetCube(x, y, z);

        if (lCube == eCubeTypes.StorageHopper) // Hopper ID
        {
            StorageHopper lHopper = lSegment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;

            if (lHopper == null)
            {
                Debug.LogWarning("Failed to find inited hopper during DeductInventory!");
                return;
            }

            // Permissions can allow us to bypass some hoppers.
            if (lHopper.mPermissions == StorageHopper.ePermissions.Locked || lHopper.mPermissions == StorageHopper.ePermissions.AddOnly)
            {
                return;
            }

            // Remove the required amount of each ingredient.
            for (int i = 0; i < ingredientCounts.Length; i++)
            {
                int lAmount = ingredientCounts[i];
                if (lAmount <= 0)
                {
                    continue;
                }

                CraftCost lCraftCost = mSelectedRecipe.Costs[i];
                if (lCraftCost.ItemType >= 0)
                {
                    lAmount = lHopper.RemoveInventoryItem(lCraftCost.ItemType, lAmount);
                }
                else
                {
                    lAmount = lHopper.RemoveInventoryCube(lCraftCost.CubeType, lCraftCost.CubeValue, lAmount);
                }

                // We just subtract the difference between ingredients needed and amount removed.
                ingredientCounts[i] -= lAmount;
            }
            RequestImmediateNetworkUpdate();
            lHopper.RequestImmediateNetworkUpdate();
        }
    }
    #endregion

    #region PRODUCT MANAGEMENT
    private void AddProduct()
    {
        if (mCurrentRecipe == null)
        {
            Debug.LogWarning("Plant fail mCurrentRecipe is null in MF AddProduct?");
            return;
        }


        if (PlayerStats.mbCreated)
        {
            PlayerStats.instance.SurvivalItemAutoCrafted += 1;
            PlayerStats.instance.MarkStatsDirty();
        }

        // The recipe's CraftedAmount is set on a newly spawned item stack; a spawned item that is
        // not a stack keeps its own amount.
        if (mOutputHopper == null)
        {
            // An item isn't already in the output hopper, just create it.
            if (mCurrentRecipe.CraftableItemType >= 0)
            {
                mOutputHopper = ItemManager.SpawnItem(mCurrentRecipe.CraftableItemType);
                if (mOutputHopper == null)
                {
                    Debug.LogError("Plant fail, failed to spawn hopper? " + mCurrentRecipe.CraftableItemType);
                    return;
                }
                ItemStack lOutputStack = mOutputHopper as ItemStack;
                if (lOutputStack != null)
                {
                    lOutputStack.mnAmount = mCurrentRecipe.CraftedAmount;
                }
            }
            else
            {
                mOutputHopper = ItemManager.SpawnCubeStack(mCurrentRecipe.CraftableCubeType, mCurrentRecipe.CraftableCubeValue, mCurrentRecipe.CraftedAmount);
            }

        }
        else
        {
            // Stack this onto an existing item's stack.

            // First double check that we aren't trying to stack into a different item.
            if (mCurrentRecipe.CraftableItemType >= 0)
            {
                if (mOutputHopper.mnItemID != mCurrentRecipe.CraftableItemType)
                {
                    Debug.LogWarning("Plant fail, could not stack product with output hopper");
                    return;
                }
                ItemStack lOutputStack = mOutputHopper as ItemStack;
                if (lOutputStack != null)
                {
                    // No stack size check here; the limit is only enforced by CanFit before
                    // ingredients were taken.
                    lOutputStack.mnAmount += mCurrentRecipe.CraftedAmount;
                }
                else
                {
                    Debug.LogWarning("Plant fail, could not stack product with output hopper");
                }
            }
            else
            {
                ItemCubeStack lOutputStack = mOutputHopper as ItemCubeStack;
                if ((lOutputStack != null) &&
                    (lOutputStack.mCubeType == mCurrentRecipe.CraftableCubeType) &&
                    (lOutputStack.mCubeValue == mCurrentRecipe.CraftableCubeValue))
                {
                    lOutputStack.mnAmount += mCurrentRecipe.CraftedAmount;
                }
                else
                {
                    Debug.LogWarning("Plant fail, could not stack product with output hopper");
                }
            }
        }
    }

    #region OUTPUT HOPPER MANAGEMENT
    public void ClearOutputHopper()
    {
        ItemBase lItem = mOutputHopper;
        mOutputHopper = null;
        if (lItem != null)
        {
            MarkDirtyDelayed();
        }
    }

    public ItemBase GetWholeInventory()
    {
        ItemBase lItem = mOutputHopper;
        mOutputHopper = null;
        if (lItem != null)
        {
            MarkDirtyDelayed();
            CraftingPanelLabel.instance.MarkDirty(this);
        }

        return lItem;
    }

    public ItemBase GetPartialInventory(int amount)
    {
        ItemBase lItem = mOutputHopper;
        if (lItem == null)
        {
            return null;
        }
        // Asking for zero returns nothing and leaves the slot unchanged.
        if (amount == 0)
            return null;
        // Asking for the whole stack or more hands over the stored item itself and empties the
        // slot.
        if (ItemManager.GetCurrentStackSize(lItem) <= amount)
        {
            // We just serve the whole inventory, since otherwise we need to
            // clone the stack, which makes it awkward to reduce the stack of
            // a dynamically typed base.
            return GetWholeInventory();
        }
        // Splits by cloning: the clone gets the requested amount and the stored stack keeps the
        // rest, e.g. taking 4 from 10 leaves 6.
        ItemBase lSplitItem = ItemManager.CloneItem(lItem);
        if (lSplitItem.mType == ItemType.ItemCubeStack)
        {
            (lItem as ItemCubeStack).mnAmount -= amount;
            (lSplitItem as ItemCubeStack).mnAmount = amount;
        }
        else if (lSplitItem.mType == ItemType.ItemStack)
        {
            (lItem as ItemStack).mnAmount -= amount;
            (lSplitItem as ItemStack).mnAmount = amount;
        }
        MarkDirtyDelayed();
        CraftingPanelLabel.instance.MarkDirty(this);
        return lSplitItem;
    }
    #endregion

    #endregion



    #region READ WRITE

    public override void Read(BinaryReader reader, int entityVersion)
    {
        int lCount = reader.ReadInt32();
        modules.Clear();
        for(int i = 0; i < lCount; i++){
            ushort lModule = reader.ReadUInt16();
            modules.Add(lModule);
        }

        // Fields after the module list exist only from entity version 2; older saves load modules
        // only and keep the constructor defaults (Idle, no recipes, zero power, empty output).
        if (entityVersion >= 2)
        {
            mState = (State)reader.ReadInt32();

            // Read order must mirror Write exactly: module count and ids, state, current key,
            // selected key, requested amount, progress timer, power, then the serialised output
            // item.
            string mCurrentRecipeString = reader.ReadString();
            string mSelectedRecipeString = reader.ReadString();

            mnRequestedAmount = reader.ReadInt32();
            mProgressTimer = reader.ReadSingle();
            mrCurrentPower = reader.ReadSingle();

            mOutputHopper = ItemFile.DeserialiseItem(reader);

            // Recipes are stored by key and looked up after the stream is read, so a key that no
            // longer matches any recipe comes back as whatever SearchForCraftData returns for it.
            mCurrentRecipe = CraftData.SearchForCraftData(mCurrentRecipeString, CraftData.maCraftData);
            mSelectedRecipe = CraftData.SearchForCraftData(mSelectedRecipeString, CraftData.maCraftData);

            if (mCurrentRecipeString != String.Empty || mSelectedRecipeString != String.Empty)
            {
                Debug.Log("Loaded Manufacturing Plant, set to use receipes [" + mCurrentRecipeString + "]/[" + mSelectedRecipeString + "]");
            }

            // Rebuilds the per-cost availability flags from the loaded selected recipe, since
            // those flags are not saved; the list must have one entry per cost before
            // SearchForIngredients indexes it.
            InitCostAvailable();

        }

        Debug.Log("Plant loaded with " + modules.Count + " modules attached");
    }

    public override void Write(BinaryWriter writer)
    {
        writer.Write(modules.Count);
        for(int i = 0; i < modules.Count; i++){
            writer.Write(modules[i]);    
        }

        // Written unconditionally, while Read only reads it when entityVersion >= 2; GetVersion
        // returns 2 so current saves always carry these fields.
        writer.Write((int)mState);

        // A null recipe is saved as an empty key so the reader can always read two strings in a
        // fixed order.
        if (mCurrentRecipe != null)
        {
            writer.Write(mCurrentRecipe.Key);
        }
        else
        {
            writer.Write(string.Empty);
        }

        if (mSelectedRecipe != null)
        {
            writer.Write(mSelectedRecipe.Key);
        }
        else
        {
            writer.Write(string.Empty);
        }

        writer.Write(mnRequestedAmount);
        writer.Write(mProgressTimer);
        writer.Write(mrCurrentPower);

        ItemFile.SerialiseItem(mOutputHopper, writer);
    }

    // Should we save this machinery
    public override bool ShouldSave()
    {
        return true;
    }

    // The version at which we began to save specific data.
    public override int GetVersion()
    {
        return 2;
    }
    #endregion
    #region NETWORKING
    public override bool ShouldNetworkUpdate()
    {
        return true;
    }
    #endregion


    public enum State
    {
        Idle,
        OutputFull,
        SearchingIngredients,
        Crafting,
        OutOfPower,
    }

    #region POWER CONSUMER INTERFACE
    public float GetRemainingPowerCapacity()
    {
        return mrMaxPower - mrCurrentPower;
    }

    public float GetMaximumDeliveryRate()
    {
        return 64f;
    }

    public float GetMaxPower()
    {
        return mrMaxPower;
    }

    public bool DeliverPower(float amount)
    {
        // Delivery is all or nothing: an amount above the free capacity is refused whole rather
        // than partly accepted, e.g. 30 offered with 20 free is rejected.
        if (amount > GetRemainingPowerCapacity())
        {
            return false;
        }

        this.mrCurrentPower += amount;

        MarkDirtyDelayed();

        // Add power to the automaton
        return true;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        return true;
    }
    #endregion POWER CONSUMER INTERFACE

    #region HOLOGRAM BEHAVIOUR
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        var creationParams = new HolobaseEntityCreationParameters(this);
        var visualisationParams = creationParams.AddVisualisation(holobase.mPreviewCube);
        visualisationParams.Color = Color.white;

        return holobase.CreateHolobaseEntity(creationParams);
    }
    #endregion
}
