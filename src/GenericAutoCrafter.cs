/*
 * Runs a block machine that pulls ingredients from storage hoppers on its six neighbouring faces,
 * spends stored power while a craft timer counts down, then pushes the finished item or cube stack
 * into a neighbouring hopper. The block value (mValue) picks one of three hard-coded recipes,
 * their power figures and the prefab to spawn. LowFrequencyUpdate drives the cycle
 * eLookingForResources to eCrafting to eLookingToDropOffItem and back. UnityUpdate on the render
 * side only mirrors meState into animation clips and particle emission. Power arrives through the
 * PowerConsumerInterface methods, and only the state, stored power and timer are saved.
 */
using UnityEngine;
using System;
using System.IO;
using System.Xml.Serialization;

public class GenericAutoCrafter : MachineEntity, PowerConsumerInterface
{
    /// <summary>
    /// Current step of the crafting cycle; written by the low-frequency update and by Read, and
    /// polled by UnityUpdate to pick animations.
    /// </summary>
    public GenericAutoCrafter.eState meState;
    /// <summary>
    /// Set once UnityUpdate has found the spawned object's animation and particles; cleared by
    /// DropGameObject so the next spawn is linked again.
    /// </summary>
    private bool mbLinkedToGO;
    private UnityEngine.Animation mAnimation;
    /// <summary>
    /// Finished output waiting to be placed in a hopper; set when a craft ends and cleared on a
    /// successful drop-off.
    /// </summary>
    private ItemBase mCreatedItem;
    /// <summary>
    /// Number of recipe slots; ConfigureFromValue sizes exactly one of SourceCubes,
    /// SourceItemID/SourceItemCount or SourceItemOptionalID to it and leaves the others empty.
    /// </summary>
    private int mnSourceItems;
    private ushort[] SourceCubes;
    private int[] SourceItemID;
    private int[] SourceItemCount;
    private int[] SourceItemOptionalID;
    /// <summary>
    /// Total items to take from any mix of the optional IDs; a value above zero selects the
    /// many-to-one mode in UpdateLookingForResources.
    /// </summary>
    private int mnNeededOptionalItems;
    /// <summary>
    /// Write cursor advanced by the Add methods while building the recipe; compared with
    /// mnSourceItems afterwards to catch a slot-count mismatch.
    /// </summary>
    private int mnNextItem;
    /// <summary>
    /// Item ID to spawn when crafting ends; -1 means a cube stack of mnItemType, mnItemValue and
    /// mnItemCount is produced instead.
    /// </summary>
    private int mnCraftedItemID;
    private ushort mnItemType;
    private ushort mnItemValue;
    private int mnItemCount;
    public ParticleSystem mWorkParticles;
    /// <summary>
    /// Emission rate the prefab's particle system came with, kept so it can be restored while
    /// crafting after being zeroed on link.
    /// </summary>
    private float mrWorkParticleRate;
    public string mFriendlyName;
    public string mTargetItemName;
    public string mUIString;
    public float mrCraftingTimer;
    /// <summary>
    /// Last state UnityUpdate reacted to, so cross-fades fire only when meState changes rather than
    /// every frame.
    /// </summary>
    private GenericAutoCrafter.eState mPreviousStateUnity;
    /// <summary>
    /// One slot per face; only the first mnNumAttachedHoppers entries are current, and entries past
    /// that hold hoppers from earlier scans.
    /// </summary>
    private StorageHopper[] maAttachedHoppers;
    private int mnNumAttachedHoppers;
    /// <summary>
    /// Hopper blocks next to the machine that failed the last UpdateAttachedHoppers filter because
    /// of a missing entity, permissions, or being full or empty.
    /// </summary>
    private int mnNumInvalidAttachedHoppers;
    public float mrCurrentPower;
    /// <summary>
    /// These defaults are overwritten for some recipe values in ConfigureFromValue.
    /// </summary>
    public float mrPowerPerSecond = 64f;
    public float mrMaxPower = 128f;
    public float mrMaxTransferRate = 100f;
    
    public enum eTypes
    {
        MissileCreator,
        OrganicReassembler,
        CoalEnricher
    }
    
    public enum eState
    {
        eStartAnimation,
        eLookingForResources,
        eCrafting,
        eLookingToDropOffItem
    }
    
    /// <summary>
    /// Starts in eLookingForResources with no item in hand and six hopper slots. The recipe is
    /// configured here because Read checks mnCraftedItemID and logs mFriendlyName when loading.
    /// </summary>
    public GenericAutoCrafter(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
        : base(eSegmentEntity.ResearchAssembler, SpawnableObjectEnum.Arachnid_Rock, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        this.mValue = lValue;
        this.meState = GenericAutoCrafter.eState.eLookingForResources;
        this.mbNeedsLowFrequencyUpdate = true;
        this.mbNeedsUnityUpdate = true;
        this.mCreatedItem = (ItemBase)null;
        this.maAttachedHoppers = new StorageHopper[6];
        this.ConfigureFromValue();
    }
    
    /// <summary>
    /// Seconds of powered crafting per recipe value: 15 for 0, 600 for 1, 60 for 2; any other value
    /// gets 99999.9 seconds.
    /// </summary>
    private float GetCraftTime()
    {
        if ((int)this.mValue == 0) return 15f;
        if ((int)this.mValue == 1) return 600f;
        if ((int)this.mValue == 2) return 60f;
        return 99999.9f;
    }
    
    /// <summary>
    /// Builds the recipe, output and power figures for mValue 0, 1 or 2. Each branch must call one
    /// Config…Storage method before its Add calls, since the Add methods write at mnNextItem into
    /// the arrays that method allocates. An unrecognised value keeps the placeholder target name.
    /// </summary>
    private void ConfigureFromValue()
    {
        this.mnNextItem = 0;
        this.mnNeededOptionalItems = 0;
        this.mTargetItemName = "ERROR GAC NOT CONFIGURED";
        if ((int)this.mValue == 0)
        {
            this.mrPowerPerSecond = 8f;
            this.mFriendlyName = "Basic Missile Assembler";
            this.ConfigReceipeStorage(3);
            this.AddItem(407, 1);
            this.AddItem(32, 1);
            this.AddItem(154, 4);
            this.mnCraftedItemID = 3500;
            this.mTargetItemName = ItemEntry.GetNameFromID(this.mnCraftedItemID);
        }
        if ((int)this.mValue == 1)
        {
            this.mrPowerPerSecond = 64f;
            this.mrMaxTransferRate = 1024f;
            this.mFriendlyName = "Organic Reassembler";
            this.ConfigOptionalReceipeStorage(5);
            this.AddOptionalItem(4001);
            this.AddOptionalItem(4003);
            this.AddOptionalItem(4005);
            this.AddOptionalItem(4007);
            this.AddOptionalItem(4009);
            this.mnNeededOptionalItems = 10;
            this.mnCraftedItemID = 4101;
            this.mTargetItemName = ItemEntry.GetNameFromID(this.mnCraftedItemID);
            this.mrMaxPower = 640f;
        }
        if ((int)this.mValue == 2)
        {
            this.mrPowerPerSecond = 0.1f;
            this.mrMaxTransferRate = 1024f;
            this.mFriendlyName = "Organic Coal Enricher";
            this.ConfigItemReceipeStorage(1);
            this.AddCube(eCubeTypes.OreCoal, 1);
            this.mrMaxPower = 8f;
            this.mnCraftedItemID = -1;
            this.mnItemType = eCubeTypes.OreEnrichedCoal;
            this.mnItemValue = TerrainData.GetDefaultValue(this.mnItemType);
            this.mnItemCount = 1;
            this.mTargetItemName = TerrainData.GetNameForCube(this.mnItemType);
            if (WorldScript.mbIsServer)
                WorldScript.mLocalPlayer.mResearch.GiveResearch(eCubeTypes.OreEnrichedCoal, (ushort)0);
        }
        // Each Add call advanced mnNextItem by one, so for value 0 this compares three slots with
        // three Add calls and returns quietly.
        if (this.mnNextItem == this.mnSourceItems)
            return;
        Debug.LogError("Error adding receipe to GAC? - expected " + this.mnSourceItems + " but got" + this.mnNextItem);
    }
    
    /// <summary>
    /// Sets up the cube recipe: only SourceCubes gets slots, so the SourceCubes.Length checks in
    /// UpdateLookingForResources choose cube mode.
    /// </summary>
    private void ConfigItemReceipeStorage(int lnExpected)
    {
        this.mnSourceItems = lnExpected;
        this.SourceCubes = new ushort[this.mnSourceItems];
        this.SourceItemID = new int[0];
        this.SourceItemCount = new int[0];
        this.SourceItemOptionalID = new int[0];
    }
    
    /// <summary>
    /// Sets up a fixed recipe of item IDs with per-slot counts; SourceCubes is emptied so the cube
    /// path is not taken.
    /// </summary>
    private void ConfigReceipeStorage(int lnExpected)
    {
        this.mnSourceItems = lnExpected;
        this.SourceItemID = new int[this.mnSourceItems];
        this.SourceItemCount = new int[this.mnSourceItems];
        this.SourceItemOptionalID = new int[0];
        this.SourceCubes = new ushort[0];
    }
    
    /// <summary>
    /// Sets up the many-to-one list; the amount needed comes from mnNeededOptionalItems, not from
    /// per-slot counts.
    /// </summary>
    private void ConfigOptionalReceipeStorage(int lnExpected)
    {
        this.mnSourceItems = lnExpected;
        this.SourceItemID = new int[0];
        this.SourceItemCount = new int[0];
        this.SourceItemOptionalID = new int[this.mnSourceItems];
        this.SourceCubes = new ushort[0];
    }
    
    private void AddOptionalItem(int lnItemID)
    {
        this.SourceItemOptionalID[this.mnNextItem] = lnItemID;
        this.mnNextItem++;
    }
    
    /// <summary>
    /// Only the cube type is stored; cube recipes take a single cube per slot, so counts above one
    /// are logged.
    /// </summary>
    private void AddCube(ushort lCubeType, int lnCount)
    {
        this.SourceCubes[this.mnNextItem] = lCubeType;
        if (lnCount > 1)
            Debug.LogError("This isn't implemented yet!");
        this.mnNextItem++;
    }
    
    /// <summary>
    /// Stores ID and count at the same index so SourceItemID and SourceItemCount stay aligned.
    /// </summary>
    private void AddItem(int lnItemID, int lnCount)
    {
        this.SourceItemID[this.mnNextItem] = lnItemID;
        this.SourceItemCount[this.mnNextItem] = lnCount;
        this.mnNextItem++;
    }
    
    /// <summary>
    /// Chooses the prefab from mValue before the base class spawns it; unrecognised values spawn
    /// the Error object.
    /// </summary>
    public override void SpawnGameObject()
    {
        this.mObjectType = SpawnableObjectEnum.Error;
        if ((int)this.mValue == (int)GenericAutoCrafter.eTypes.MissileCreator)
            this.mObjectType = SpawnableObjectEnum.MissileAssembler;
        if ((int)this.mValue == 1)
            this.mObjectType = SpawnableObjectEnum.OrganicReassembler;
        if ((int)this.mValue == 2)
            this.mObjectType = SpawnableObjectEnum.CoalEnricher;
        base.SpawnGameObject();
    }
    
    public override void DropGameObject()
    {
        // Clearing the link makes the next UnityUpdate search the new object for its animation and
        // particles again.
        base.DropGameObject();
        this.mbLinkedToGO = false;
        this.mWorkParticles = (ParticleSystem)null;
    }
    
    /// <summary>
    /// Until linked, it waits for the wrapper's game object, finds an Animation on the root or a
    /// child and an optional WorkParticles child whose emission is zeroed. Once linked, it
    /// cross-fades a clip on each state change and eases particle emission toward its target.
    /// </summary>
    public override void UnityUpdate()
    {
        if (!this.mbLinkedToGO)
        {
            if (this.mWrapper == null || !(bool)this.mWrapper.mbHasGameObject)
                return;
            if (this.mWrapper.mGameObjectList == null)
                Debug.LogError("GAC missing game object #0?");
            if ((UnityEngine.Object)this.mWrapper.mGameObjectList[0].gameObject == (UnityEngine.Object)null)
                Debug.LogError("GAC missing game object #0 (GO)?");
            this.mAnimation = this.mWrapper.mGameObjectList[0].GetComponent<UnityEngine.Animation>();
            if ((UnityEngine.Object)this.mAnimation == (UnityEngine.Object)null)
                this.mAnimation = this.mWrapper.mGameObjectList[0].GetComponentInChildren<UnityEngine.Animation>();
            if ((UnityEngine.Object)this.mAnimation == (UnityEngine.Object)null)
                Debug.LogWarning("Error, [" + this.mFriendlyName + "] without animation!?");
            if ((UnityEngine.Object)Extensions.Search(this.mWrapper.mGameObjectList[0].gameObject.transform, "WorkParticles") != (UnityEngine.Object)null)
            {
                this.mWorkParticles = Extensions.Search(this.mWrapper.mGameObjectList[0].gameObject.transform, "WorkParticles").GetComponent<ParticleSystem>();
                this.mrWorkParticleRate = this.mWorkParticles.emissionRate;
                this.mWorkParticles.emissionRate = 0.0f;
            }
            // Setting eStartAnimation makes the next frame see a change and play the clip for the
            // current state, unless meState is itself eStartAnimation.
            this.mPreviousStateUnity = GenericAutoCrafter.eState.eStartAnimation;
            this.mbLinkedToGO = true;
        }
        else
        {
            if (this.mPreviousStateUnity != this.meState)
            {
                this.mPreviousStateUnity = this.meState;
                if ((UnityEngine.Object)this.mAnimation != (UnityEngine.Object)null)
                {
                    if (this.meState == GenericAutoCrafter.eState.eCrafting)
                        this.mAnimation.CrossFade("Assembly");
                    if (this.meState == GenericAutoCrafter.eState.eLookingToDropOffItem)
                        this.mAnimation.CrossFade("IdleComplete");
                    if (this.meState == GenericAutoCrafter.eState.eLookingForResources)
                        this.mAnimation.CrossFade("IdleEmpty");
                }
            }
            if (!((UnityEngine.Object)this.mWorkParticles != (UnityEngine.Object)null))
                return;
            float targetEmissionRate = 0.0f;
            if (this.meState == GenericAutoCrafter.eState.eCrafting)
                targetEmissionRate = this.mrWorkParticleRate;
            // Even while crafting, emission targets zero when the player is more than 32 units
            // away or mDotWithPlayerForwards is below -4.
            if ((double)this.mDotWithPlayerForwards < -4.0)
                targetEmissionRate = 0.0f;
            if ((double)this.mDistanceToPlayer > 32.0)
                targetEmissionRate = 0.0f;
            // Moves the rate by a deltaTime fraction of the remaining gap each frame: from 0
            // toward 10 at 0.02 s per frame it rises by 0.2 first, then by ever smaller steps.
            this.mWorkParticles.emissionRate += (targetEmissionRate - this.mWorkParticles.emissionRate) * Time.deltaTime;
        }
    }
    
    private void SetNewState(GenericAutoCrafter.eState leNewState)
    {
        // Entering eCrafting restarts the timer from GetCraftTime; every transition calls
        // MarkDirtyDelayed.
        this.meState = leNewState;
        if (this.meState == GenericAutoCrafter.eState.eCrafting)
            this.mrCraftingTimer = this.GetCraftTime();
        this.MarkDirtyDelayed();
    }
    
    private void SpawnItem()
    {
        // An mnCraftedItemID of -1 selects the cube-stack output configured for the coal recipe.
        if (this.mnCraftedItemID != -1)
            this.mCreatedItem = ItemManager.SpawnItem(this.mnCraftedItemID);
        else
            this.mCreatedItem = ItemManager.SpawnCubeStack(this.mnItemType, this.mnItemValue, this.mnItemCount);
    }
    
    /// <summary>
    /// The states are checked in sequence within one call, so a transition is followed through in
    /// the same update: finding resources starts crafting at once, and a finished craft tries to
    /// drop off at once.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        this.UpdatePlayerDistanceInfo();
        if (this.meState == GenericAutoCrafter.eState.eLookingForResources)
        {
            if (this.mCreatedItem != null)
                Debug.LogError("Error, looking for resources to start new Item, but we're already setup to make one!");
            this.UpdateLookingForResources();
        }
        if (this.meState == GenericAutoCrafter.eState.eCrafting)
        {
            // Power is charged by elapsed time; for example 8 per second over a 0.25 s step costs
            // 2. The timer advances only when stored power exceeds that cost, so an underpowered
            // machine pauses without losing progress.
            float powerCost = this.mrPowerPerSecond * LowFrequencyThread.mrPreviousUpdateTimeStep;
            if ((double)this.mrCurrentPower > (double)powerCost)
            {
                this.mrCurrentPower -= powerCost;
                this.mrCraftingTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
                if ((double)this.mrCraftingTimer <= 0.0)
                {
                    this.SpawnItem();
                    this.mUIString = "Attempting to drop " + this.mTargetItemName + " into hopper!";
                    this.SetNewState(GenericAutoCrafter.eState.eLookingToDropOffItem);
                    PlayerStats instance = PlayerStats.instance;
                    instance.SurvivalItemCrafted = instance.SurvivalItemCrafted + 1;
                    PlayerStats.instance.MarkStatsDirty();
                }
            }
        }
        if (this.meState != GenericAutoCrafter.eState.eLookingToDropOffItem)
            return;
        // Rescans with lbInput true, keeping only hoppers that are not Locked or RemoveOnly and
        // have free space.
        this.UpdateAttachedHoppers(true);
        if (this.mnNumAttachedHoppers <= 0)
            return;
        // Offers the item to each usable hopper in face order and stops at the first that accepts
        // it; if none does, the item is kept and offered again next update.
        for (int index = 0; index < this.mnNumAttachedHoppers; ++index)
        {
            if (this.maAttachedHoppers[index].AddItem(this.mCreatedItem))
            {
                this.mUIString = "Crafted " + this.mTargetItemName;
                this.mCreatedItem = (ItemBase)null;
                this.SetNewState(GenericAutoCrafter.eState.eLookingForResources);
                break;
            }
        }
    }
    
    /// <summary>
    /// Picks a mode by what is configured: cube slots first, then many-to-one when
    /// mnNeededOptionalItems is set, otherwise fixed item counts. Ingredients are removed only
    /// after the counts show the whole recipe is present, and only from hoppers that are neither
    /// Locked nor AddOnly.
    /// </summary>
    private void UpdateLookingForResources()
    {
        this.UpdateAttachedHoppers(false);
        // With no usable hopper the UI text tells apart no hopper blocks at all from hoppers that
        // were filtered out, and in the latter case lists what the recipe needs.
        if (this.mnNumAttachedHoppers == 0)
        {
            if (this.mnNumInvalidAttachedHoppers == 0)
            {
                this.mUIString = "No Valid attached Hoppers!";
            }
            else
            {
                int length = this.SourceCubes.Length;
                if (length > 0)
                {
                    this.mUIString = "Cannot locate 1x " + TerrainData.GetNameForCube(this.SourceCubes[0]);
                }
                else if (this.mnNeededOptionalItems > 0)
                {
                    this.mUIString = "Looking in attached hopper for:";
                    for (int index = 0; index < this.mnSourceItems; ++index)
                        this.mUIString = this.mUIString + "\n-" + ItemEntry.GetNameFromID(this.SourceItemOptionalID[index]) + string.Empty;
                    this.mUIString = this.mUIString + "\nTotal of " + this.mnNeededOptionalItems + " items needed";
                }
                else
                {
                    this.mUIString = "No resources in attached Hopper?";
                    for (int index = 0; index < this.mnSourceItems; ++index)
                        this.mUIString = this.mUIString + "\n" + this.SourceItemCount[index] + "x " + ItemEntry.GetNameFromID(this.SourceItemID[index]) + " needed";
                }
            }
        }
        else if (this.meState == GenericAutoCrafter.eState.eLookingForResources)
        {
            int sourceCubeCount = this.SourceCubes.Length;
            if (sourceCubeCount > 0)
            {
                // All cube slots are checked before any are taken, so a partial recipe never
                // consumes cubes.
                for (int index = 0; index < sourceCubeCount; ++index)
                {
                    if (this.CountCubes(this.SourceCubes[index]) <= 0)
                    {
                        this.mUIString = "Cannot locate 1x " + TerrainData.GetNameForCube(this.SourceCubes[index]);
                        return;
                    }
                }
                for (int index = 0; index < sourceCubeCount; ++index)
                    this.CollectCubesFromAttachedHoppers(this.SourceCubes[index], 1);
                this.SetNewState(GenericAutoCrafter.eState.eCrafting);
            }
            else if (this.mnNeededOptionalItems > 0)
            {
                int foundOptionalItems = 0;
                for (int index = 0; index < this.mnSourceItems; ++index)
                    foundOptionalItems += this.CountItem(this.SourceItemOptionalID[index]);
                // Any mix counts toward the total; for example 7 of one listed ID and 3 of another
                // meet a need of 10.
                if (foundOptionalItems >= this.mnNeededOptionalItems)
                {
                    int mnNeededOptionalItems = this.mnNeededOptionalItems;
                    int passCount = 0;
                    // Each pass takes one of every ID still available until the need is met; with
                    // 7 of 4001, 3 of 4003 and 10 needed, passes one to three take both (6 items)
                    // and passes four to seven take only 4001. The pass limit of 999 bounds the
                    // loop.
                    while (passCount < 999)
                    {
                        for (int index = 0; index < this.mnSourceItems; ++index)
                        {
                            if (this.CountItem(this.SourceItemOptionalID[index]) > 0)
                            {
                                this.CollectFromAttachedHoppers(this.SourceItemOptionalID[index], 1);
                                --mnNeededOptionalItems;
                            }
                            if (mnNeededOptionalItems <= 0)
                                break;
                        }
                        if (mnNeededOptionalItems <= 0)
                            break;
                        ++passCount;
                    }
                    Debug.LogWarning(this.mFriendlyName + " successfully located all Many To One items, starting to craft now!");
                    this.SetNewState(GenericAutoCrafter.eState.eCrafting);
                }
                else
                {
                    this.mUIString = "Looking in attached hopper for:";
                    for (int index = 0; index < this.mnSourceItems; ++index)
                        this.mUIString = this.mUIString + "\n-" + ItemEntry.GetNameFromID(this.SourceItemOptionalID[index]) + string.Empty;
                    this.mUIString = this.mUIString + "\nFound " + foundOptionalItems + " of " + this.mnNeededOptionalItems + " items.";
                }
            }
            else
            {
                // Every ingredient is checked against its full count first, so for value 0 all 4
                // of item 154 must be present before any of the three ingredients is removed.
                for (int index = 0; index < this.mnSourceItems; ++index)
                {
                    if (this.CountItem(this.SourceItemID[index]) < this.SourceItemCount[index])
                    {
                        this.mUIString = "Cannot locate " + this.SourceItemCount[index] + "x " + ItemEntry.GetNameFromID(this.SourceItemID[index]);
                        return;
                    }
                }
                for (int index = 0; index < this.mnSourceItems; ++index)
                    this.CollectFromAttachedHoppers(this.SourceItemID[index], this.SourceItemCount[index]);
                this.SetNewState(GenericAutoCrafter.eState.eCrafting);
            }
        }
    }
    
    /// <summary>
    /// Removes up to lnCount cubes of the type, hopper by hopper in face order, one
    /// RemoveInventoryCube call per cube; callers pass 1, as CountCubes already showed one is
    /// available.
    /// </summary>
    private void CollectCubesFromAttachedHoppers(ushort lnCubeID, int lnCount)
    {
        if (lnCount > 1)
            Debug.LogError("Error, this is a bad idea, none of the rest of the code supports it yet!");
        for (int Index = 0; Index < this.mnNumAttachedHoppers; ++Index)
        {
            if (this.maAttachedHoppers[Index].mPermissions != StorageHopper.ePermissions.Locked && this.maAttachedHoppers[Index].mPermissions != StorageHopper.ePermissions.AddOnly)
            {
                int heldCount = this.maAttachedHoppers[Index].CountHowManyOfType(lnCubeID, ushort.MaxValue);
                if (heldCount != 0)
                {
                    int toRemove = heldCount;
                    if (toRemove > lnCount)
                        toRemove = lnCount;
                    for (int index = 0; index < toRemove; ++index)
                        this.maAttachedHoppers[Index].RemoveInventoryCube(lnCubeID);
                    lnCount -= toRemove;
                    if (lnCount == 0)
                        break;
                    if (lnCount < 0)
                        Debug.LogError("Error, GAC removed too many " + TerrainData.GetNameForCube(lnCubeID) + "!");
                }
            }
        }
    }
    
    /// <summary>
    /// Removes lnMinCount of the item across hoppers in face order, capping each hopper's share at
    /// what it holds; needing 4 with hoppers holding 3 and 5 takes 3, then 1.
    /// </summary>
    private void CollectFromAttachedHoppers(int lnItemID, int lnMinCount)
    {
        for (int Index = 0; Index < this.mnNumAttachedHoppers; ++Index)
        {
            if (this.maAttachedHoppers[Index].mPermissions != StorageHopper.ePermissions.Locked && this.maAttachedHoppers[Index].mPermissions != StorageHopper.ePermissions.AddOnly)
            {
                int heldCount = this.maAttachedHoppers[Index].CountHowManyOfItem(lnItemID);
                if (heldCount != 0)
                {
                    int toRemove = heldCount;
                    if (toRemove > lnMinCount)
                        toRemove = lnMinCount;
                    for (int index = 0; index < toRemove; ++index)
                        this.maAttachedHoppers[Index].RemoveInventoryItem(lnItemID, 1);
                    lnMinCount -= toRemove;
                    if (lnMinCount == 0)
                        break;
                    if (lnMinCount < 0)
                        Debug.LogError("Error, GAC removed too many " + ItemEntry.GetNameFromID(lnItemID) + "!");
                }
            }
        }
    }
    
    /// <summary>
    /// Sums the item across the current hopper list, skipping Locked and AddOnly hoppers so the
    /// count matches what CollectFromAttachedHoppers can remove.
    /// </summary>
    private int CountItem(int lnItemID)
    {
        int itemCount = 0;
        for (int Index = 0; Index < this.mnNumAttachedHoppers; ++Index)
        {
            if (this.maAttachedHoppers[Index].mPermissions != StorageHopper.ePermissions.Locked && this.maAttachedHoppers[Index].mPermissions != StorageHopper.ePermissions.AddOnly)
                itemCount += this.maAttachedHoppers[Index].CountHowManyOfItem(lnItemID);
        }
        return itemCount;
    }
    
    /// <summary>
    /// Cube counterpart of CountItem, using the same permission filter as
    /// CollectCubesFromAttachedHoppers.
    /// </summary>
    private int CountCubes(ushort lCube)
    {
        int cubeCount = 0;
        for (int Index = 0; Index < this.mnNumAttachedHoppers; ++Index)
        {
            if (this.maAttachedHoppers[Index].mPermissions != StorageHopper.ePermissions.Locked && this.maAttachedHoppers[Index].mPermissions != StorageHopper.ePermissions.AddOnly)
                cubeCount += this.maAttachedHoppers[Index].CountHowManyOfType(lCube, ushort.MaxValue);
        }
        return cubeCount;
    }
    
    /// <summary>
    /// Rebuilds maAttachedHoppers from the six neighbours in the order -x, +x, -y, +y, -z, +z. With
    /// lbInput true a hopper qualifies if it is not Locked or RemoveOnly and has free space; with
    /// it false it must not be Locked or AddOnly and must hold something.
    /// </summary>
    private void UpdateAttachedHoppers(bool lbInput)
    {
        int hopperCount = 0;
        this.mnNumInvalidAttachedHoppers = 0;
        for (int face = 0; face < 6; ++face)
        {
            long x = this.mnX;
            long y = this.mnY;
            long z = this.mnZ;
            if (face == 0)
                --x;
            if (face == 1)
                ++x;
            if (face == 2)
                --y;
            if (face == 3)
                ++y;
            if (face == 4)
                --z;
            if (face == 5)
                ++z;
            Segment segment = this.AttemptGetSegment(x, y, z);
            if (segment != null && (int)segment.GetCube(x, y, z) == eCubeTypes.StorageHopper)
            {
                // Every hopper block starts as invalid and is taken back off the count once it
                // qualifies.
                ++this.mnNumInvalidAttachedHoppers;
                StorageHopper attachedHopper = segment.FetchEntity(eSegmentEntity.StorageHopper, x, y, z) as StorageHopper;
                // The assignment inside the condition stores the hopper at the next slot and
                // always evaluates true, so a qualifying hopper is both recorded and counted.
                if (attachedHopper != null && attachedHopper.mPermissions != StorageHopper.ePermissions.Locked && (!lbInput && attachedHopper.mPermissions != StorageHopper.ePermissions.AddOnly || lbInput && attachedHopper.mPermissions != StorageHopper.ePermissions.RemoveOnly) && ((!lbInput || attachedHopper.mnStorageFree > 0) && ((lbInput || attachedHopper.mnStorageUsed != 0) && (this.maAttachedHoppers[hopperCount] = attachedHopper) != null)))
                {
                    --this.mnNumInvalidAttachedHoppers;
                    ++hopperCount;
                }
            }
        }
        // Callers read only this many slots; later slots keep hoppers from earlier scans.
        this.mnNumAttachedHoppers = hopperCount;
    }
    
    public override int GetVersion()
    {
        // Version 1 is the layout written by Write; Read skips version 0 data entirely.
        return 1;
    }
    
    public override bool ShouldSave()
    {
        return true;
    }
    
    /// <summary>
    /// Restores state, stored power and timer, then reads and discards five floats to match Write.
    /// The held item is not saved, so a machine loaded while in eLookingToDropOffItem spawns a
    /// fresh output item.
    /// </summary>
    public override void Read(BinaryReader reader, int entityVersion)
    {
        if (entityVersion == 0)
        {
            Debug.LogWarning("Old " + this.mFriendlyName + "  loading - skipping deserialisation!");
        }
        else
        {
            if (this.mnCraftedItemID == 0)
                Debug.LogError("Error, GAC loading, but don't know what sort of item we should be making!");
            float skippedValue = 0.0f;
            this.meState = (GenericAutoCrafter.eState)reader.ReadInt32();
            this.mrCurrentPower = reader.ReadSingle();
            this.mrCraftingTimer = reader.ReadSingle();
            skippedValue = reader.ReadSingle();
            skippedValue = reader.ReadSingle();
            skippedValue = reader.ReadSingle();
            skippedValue = reader.ReadSingle();
            skippedValue = reader.ReadSingle();
            Debug.LogWarning("OLD GAC Loading " + this.mFriendlyName + " with mrCraftingTimer of " + this.mrCraftingTimer);
            if (this.meState != GenericAutoCrafter.eState.eLookingToDropOffItem)
                return;
            this.SpawnItem();
        }
    }
    
    public override void Write(BinaryWriter writer)
    {
        // Writes the state as an int, stored power, the timer and five zero floats; the order must
        // stay in step with Read.
        float padding = 0.0f;
        writer.Write((int)this.meState);
        writer.Write(this.mrCurrentPower);
        writer.Write(this.mrCraftingTimer);
        writer.Write(padding);
        writer.Write(padding);
        writer.Write(padding);
        writer.Write(padding);
        writer.Write(padding);
    }
    
    public float GetRemainingPowerCapacity()
    {
        // For example, a 128 maximum with 100 stored leaves 28.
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
    
    /// <summary>
    /// Accepts a delivery only if it fits whole: with 28 capacity left, 30 is refused and nothing
    /// is stored, while 28 is accepted. The entity is marked dirty even when a delivery is refused.
    /// </summary>
    public bool DeliverPower(float amount)
    {
        float powerCapacity = this.GetRemainingPowerCapacity();
        this.MarkDirtyDelayed();
        if ((double)amount > (double)powerCapacity)
            return false;
        this.mrCurrentPower += amount;
        return true;
    }
    
    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        // Accepts power from any entity.
        return true;
    }
}
