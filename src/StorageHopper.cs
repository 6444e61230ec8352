/*
 * Models a hopper block entity that stores cubes and items, moves them to and from adjacent
 * machines and neighbouring hoppers, and for two variants accepts power. Contents live in two
 * parallel arrays: maStorage holds loose cube types and maItemInventory holds item instances.
 * Every add or remove path ends by calling CountFreeSlots and MarkDirtyDelayed, so mnStorageUsed,
 * mnStorageFree and saving stay in step. LowFrequencyUpdate drives the simulation: logistics
 * debounce, hoovering of dropped items, cryo cooling, spoilage, and a once-per-second poll of one
 * neighbour face that pulls from suppliers, pushes to consumers and balances hoppers. UnityUpdate
 * handles visuals only after LinkToGO has bound the child objects, and Write and Read share a
 * fixed field order sized by mnMaxStorage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The lValue given at construction selects the variant: 0 storage, 1 micro, 2 logistics,
/// CRYO_HOPPER (3) and MOTORISED_HOPPER (4). It decides capacity, logistics debounce, power
/// capacity, the spawned model and which update paths do any work.
/// </summary>
public class StorageHopper : MachineEntity, PowerConsumerInterface
{
    /// <summary>
    /// Field initializers run before this body, so both arrays below are sized with the initial
    /// mnMaxStorage of 100. The variant branches then lower mnMaxStorage, and every loop bounded by
    /// it uses only the front of each array, e.g. 10 of the 100 slots for a micro hopper.
    /// </summary>
    public StorageHopper(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool lbFromDisk)
        : base(eSegmentEntity.StorageHopper, SpawnableObjectEnum.StorageHopper, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
        maStorage = new ushort[mnMaxStorage];

        // CountFreeSlots treats any nonzero entry here as one used unit, so every slot starts at
        // zero to read as empty.
        for (int i = 0; i < mnMaxStorage; i++)
        {
            maStorage[i] = 0;
        }

        maItemInventory = new ItemBase[mnMaxStorage];

        // Only the cryo and motorised branches below give a nonzero power capacity; every other
        // variant reports a maximum of zero from GetMaxPower.
        mrMaxPower = 0.0f;

        // Motorised: two units of capacity, 256 power and no logistics debounce.
        if (lValue == StorageHopper.MOTORISED_HOPPER)
        {
            mnMaxStorage = 2;
            mrLogisticsDebounce = 0.0f;
            mrMaxPower = 256.0f;
        }

        // Cryo: 50 units of capacity, 500 power and no logistics debounce.
        if (lValue == StorageHopper.CRYO_HOPPER)
        {
            mnMaxStorage = 50;
            mrLogisticsDebounce = 0.0f;
            mrMaxPower= 500.0f ;
        }


        // Logistics variant: two units of capacity and a 10 second wait after each
        // LogisticsOperation, cut to 1 second in rush mode.
        if (lValue == 2)
        {
            mnMaxStorage = 2;
            mrLogisticsDebounce = 10.0f;

            if (DifficultySettings.mbRushMode)
            {
                mrLogisticsDebounce = 1.0f;
            }
        }

        // Micro variant: 10 units of capacity and a 30 second debounce, cut to 3 seconds in rush
        // mode.
        if (lValue == 1)
        {
            mnMaxStorage = 10;
            mrLogisticsDebounce = 30.0f;

            if (DifficultySettings.mbRushMode)
            {
                mrLogisticsDebounce = 3.0f;
            }
        }

        // Plain storage keeps the full 100 units with no debounce; an lValue outside 0 to 4 also
        // keeps 100 units and the zero debounce from the field initializer.
        if (lValue == 0)
        {
            mrLogisticsDebounce = 0.0f;
            mnMaxStorage = 100;
        }

        // Sets mnStorageFree to the full capacity before the free coal below, because AddCube
        // refuses to add while mnStorageFree is zero or less, which is its default.
        CountFreeSlots();

        // One cached segment per face, indexed by the same 0 to 5 value that LowFrequencyUpdate
        // uses to choose the neighbour.
        CheckSegments = new Segment[6];

        if (SteamManager.Initialized)
        {
            // Only a freshly placed hopper, not one loaded from disk, gets the coal, and only
            // before the tutorial reaches GetIron. The first AddCube makes a one-cube stack and
            // each later call joins it, so up to five end up in one stack, fewer if the capacity
            // is smaller.
            if (!lbFromDisk)
            {
                if (SurvivalPlayerScript.meTutorialState < SurvivalPlayerScript.eTutorialState.GetIron)
                {
                    AddCube(eCubeTypes.OreCoal, 0);
                    AddCube(eCubeTypes.OreCoal, 0);
                    AddCube(eCubeTypes.OreCoal, 0);
                    AddCube(eCubeTypes.OreCoal, 0);
                    AddCube(eCubeTypes.OreCoal, 0);
                    Debug.LogWarning("Finished adding free coal!");
                }
            }
        }
    }
    /// <summary>
    /// Variant codes compared against mValue and the constructor's lValue; the variants 0, 1 and 2
    /// are tested as bare literals instead.
    /// </summary>
    public static ushort CRYO_HOPPER = 3;
    public static ushort MOTORISED_HOPPER = 4;
    /// <summary>
    /// A cryo hopper colder than this stops spoiling food, and its work light turns cyan instead of
    /// red.
    /// </summary>
    public static float SAFE_COLD_TEMP = -250.0f;

    public static int PowerPerItem = 5;

    /// <summary>
    /// Starts the debounce: LowFrequencyUpdate keeps mbAllowLogistics false until
    /// mrTimeSinceLogistics has counted down to zero or below. With a zero debounce (storage, cryo,
    /// motorised) the flag is left alone here and LowFrequencyUpdate sets it true again.
    /// </summary>
    public void LogisticsOperation() // some structure takes something out of the hopper
    {
        mrTimeSinceLogistics = mrLogisticsDebounce;

        if (mrTimeSinceLogistics > 0.0f)
        {
            mbAllowLogistics = false;
        }
    }

    /// <summary>
    /// The initializer value is overwritten in the constructor: zero for most variants, 256 for
    /// motorised and 500 for cryo.
    /// </summary>
    float mrMaxPower = 1000.0f;
    /// <summary>
    /// Active capacity in units; also the loop bound for both content arrays and the number of
    /// entries Write and Read exchange.
    /// </summary>
    int mnMaxStorage = 100;
    public float mrCurrentPower;
    public float mrExtractionTime = 15.0f;
    public float mrPowerUsage = 0.1f;

    /// <summary>
    /// Seconds until the next spoilage check; UpdateSpoilage resets it to 30 after each check.
    /// </summary>
    float mrSpoilTimer = 30.0f;
    /// <summary>
    /// Item ID spawned in place of each spoiled unit.
    /// </summary>
    public const ushort SPOILED_ORGANICS = 4100;

    public float mrCurrentTemperature = 0.0f;
    /// <summary>
    /// Upper bound on the cubes CheckHoppers may pass to one neighbour in a single call.
    /// </summary>
    int mnHopperLoops = 10;

    /// <summary>
    /// Light cut-off distance, eased each frame toward the camera frame rate and clamped to 2 to 64
    /// in UpdateWorkLight.
    /// </summary>
    float mrMaxLightDistance = 32.0f;


    /// <summary>
    /// Item instances, one per slot; stacks count their amount toward capacity and other items
    /// count one each.
    /// </summary>
    public ItemBase[] maItemInventory;

    public int mnStorageUsed;
    public int mnStorageFree;
    public float mrNormalisedPower;

    long ExtractionX;
    long ExtractionY;
    long ExtractionZ;

    /// <summary>
    /// eNumPermissions serves as a sentinel meaning "nothing shown yet", so SetHoloStatus rewrites
    /// the icon texture whenever this holds it.
    /// </summary>
    private StorageHopper.ePermissions mPreviousPermissions = ePermissions.eNumPermissions;
    /// <summary>
    /// Swaps the spawnable model to match mValue before the base class spawns it; each of the five
    /// variants maps to one model, and other values keep the StorageHopper type set in the
    /// constructor.
    /// </summary>
    public override void SpawnGameObject()
    {
        if (mValue == CRYO_HOPPER)
        {
            mObjectType = SpawnableObjectEnum.CryoHopper;
        }
        if (mValue == MOTORISED_HOPPER)
        {
            mObjectType = SpawnableObjectEnum.MotorisedLogisticsHopper;
        }
        if (mValue == 2)
        {
            mObjectType = SpawnableObjectEnum.LogisticsHopper;
        }
        if (mValue == 1)
        {
            mObjectType = SpawnableObjectEnum.MicroHopper;
        }
        if (mValue == 0)
        {
            mObjectType = SpawnableObjectEnum.StorageHopper;
        }
        base.SpawnGameObject();
    }

    /// <summary>
    /// Version 1 data carries the item section after the fixed header; Read stops after the header
    /// when it is handed version 0.
    /// </summary>
    public override int GetVersion()
    {
        return 1;
    }
    /// <summary>
    /// Clearing mbLinkedToGO makes the next UnityUpdate run LinkToGO again, and the tutorial marker
    /// is destroyed with the object.
    /// </summary>
    public override void DropGameObject()
    {
        base.DropGameObject();
        mbLinkedToGO = false;
        UnityEngine.Object.Destroy(TutorialEffect);
    }
    /// <summary>
    /// All or nothing: returns true only when the whole item went in, either merged by
    /// ItemManager.StackWholeItems into an existing entry of the same ItemType or placed in the
    /// first empty slot. A null item counts as success with nothing stored. Example: with 3 free
    /// units a stack of 4 is refused outright while a stack of 3 goes in.
    /// </summary>
    public bool AddItem(ItemBase lItemToAdd)
    {
        if (lItemToAdd == null)
        {
            return true;
        }

        // Recounts first so the capacity checks below work on current contents rather than a stale
        // mnStorageFree.
        CountFreeSlots();

        if (mnStorageFree <= 0)
        {
            return false;
        }

        if (ItemManager.GetCurrentStackSize(lItemToAdd) > mnStorageFree)
        {
            return false;
        }

        // An ItemStack of zero would take a slot while adding nothing to mnStorageUsed, so it is
        // logged and refused.
        if (lItemToAdd.mType == ItemType.ItemStack)
        {
            if ((lItemToAdd as ItemStack).mnAmount == 0)
            {
                Debug.LogError("Error, attempting to add an ItemStack of ZERO to the SH?![" + ItemManager.GetItemName(lItemToAdd) + "]");
                return false;
            }
        }

        // First pass: each existing entry of the same ItemType is offered the item, and the first
        // that takes it whole ends the call.
        for (int i = 0; i < mnMaxStorage; i++)
        {
            ItemBase item = maItemInventory[i];
            if (item  == null)
            {
                continue;
            }

            if (item.mType != lItemToAdd.mType)
            {
                continue;
            }

            if (ItemManager.StackWholeItems(item,lItemToAdd,false) == true)
            {
                CountFreeSlots();
                MarkDirtyDelayed();

                // The label on the hopper text names the item only once the local player has
                // researched it.
                if (WorldScript.mLocalPlayer.mResearch.IsKnown(lItemToAdd) == true)
                {
                    mLastItemAdded = ItemManager.GetItemName(lItemToAdd);
                }
                else
                {
                    mLastItemAdded = "Unknown Material";
                }

                return true;
            }
        }

        // Second pass: nothing merged, so the item instance itself is stored in the first empty
        // slot. When every slot is taken the call returns false even though capacity remained.
        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maItemInventory[i] == null)
            {
                maItemInventory[i] = lItemToAdd;

                if (WorldScript.mLocalPlayer.mResearch.IsKnown(lItemToAdd) == true)
                {
                    mLastItemAdded = ItemManager.GetItemName(lItemToAdd);
                }
                else
                {
                    mLastItemAdded = "Unknown Material";
                }

                CountFreeSlots();

                MarkDirtyDelayed();

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recomputes mnStorageUsed from scratch and derives mnStorageFree from it. Each nonzero loose
    /// cube counts 1, each ItemStack or ItemCubeStack counts its amount, and any other item counts
    /// 1. Example: capacity 10 holding one loose cube, a cube stack of 4 and a single tool gives 6
    /// used and 4 free.
    /// </summary>
    void CountFreeSlots()
    {
        int nFree = mnStorageFree;
        mnStorageUsed = 0;

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStorage[i] != 0)
            {
                mnStorageUsed++;
            }
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maItemInventory[i] != null)
            {
                ItemBase lItem = maItemInventory[i];

                if (lItem.mType == ItemType.ItemStack)
                {
                    mnStorageUsed += (lItem as ItemStack).mnAmount;
                }
                else if (lItem.mType == ItemType.ItemCubeStack)
                {
                    mnStorageUsed += (lItem as ItemCubeStack).mnAmount;
                }
                else
                {
                    mnStorageUsed++;
                }
            }
        }

        // When used exceeds capacity the server logs it with a stack trace and the last item
        // added. mnStorageFree then turns negative, which the "zero or less" tests in AddItem and
        // AddCube treat as full.
        if (mnStorageUsed > mnMaxStorage)
        {
            if (WorldScript.mbIsServer)
            {
                ServerConsole.DebugLog("Storage hopper has overflowed! " + mnStorageUsed + "/" + mnMaxStorage + "." + Environment.StackTrace + "Last Item was " + mLastItemAdded, ConsoleMessageType.Error);
                Debug.LogError("Storage hopper has overflowed! " + mnStorageUsed + "/" + mnMaxStorage + "." + Environment.StackTrace + "Last Item was " + mLastItemAdded);
            }
        }


        mnStorageFree = mnMaxStorage - mnStorageUsed;

        // A change in the free count flags the floating text for a redraw on the next frame.
        if (nFree != mnStorageFree)
        {
            mbForceTextUpdate = true;
        }
    }

    /// <summary>
    /// Per-tick simulation on the low-frequency thread; every countdown here is decremented by
    /// LowFrequencyThread.mrPreviousUpdateTimeStep.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        // Debounce countdown from LogisticsOperation. Example: a 30 second debounce with 5 second
        // steps keeps mbAllowLogistics false for six updates (30, 25 ... 5 reaching 0), and the
        // seventh sets it true.
        if(mrTimeSinceLogistics > 0.0f)
        {
            mrTimeSinceLogistics -= LowFrequencyThread.mrPreviousUpdateTimeStep;

            mbAllowLogistics = false;
        }
        else
        {
            mbAllowLogistics = true;
        }

        // Distance info is refreshed less often the farther the player is: the interval is
        // distance / 30 seconds, capped at 2, so 45 units gives 1.5 seconds and 90 units gives 2.
        mrTimeUntilPlayerDistanceUpdate -= LowFrequencyThread.mrPreviousUpdateTimeStep;

        if (mrTimeUntilPlayerDistanceUpdate < 0.0f)
        {
            // Kept so UnityUpdate can spot the player crossing the 8 unit ring used by the holo
            // status icon.
            mrPrevDistanceToPlayer = mDistanceToPlayer;
            UpdatePlayerDistanceInfo();

            mrTimeUntilPlayerDistanceUpdate = mDistanceToPlayer / 30.0f;

            if (mrTimeUntilPlayerDistanceUpdate > 2.0f)
            {
                mrTimeUntilPlayerDistanceUpdate = 2.0f;
            }
        }

        mnLowFrequencyUpdates++;

        // UpdateHoover and UpdateSpoilage act only on the server, and UpdatePoweredHopper only for
        // the cryo variant.
        UpdateHoover();

        UpdatePoweredHopper();

        if (WorldScript.mbIsServer)
        {
            UpdateSpoilage();
        }

        // Fraction of power capacity held, 0 to 1 for the powered variants.
        mrNormalisedPower = mrCurrentPower / mrMaxPower;

        mrReadoutTick -= LowFrequencyThread.mrPreviousUpdateTimeStep;

        // One neighbour face is polled per second; mnReadouts picks it, cycling -X, +X, -Y, +Y,
        // -Z, +Z as the remainder goes 0 to 5.
        if (mrReadoutTick < 0.0f)
        {
            mrReadoutTick = 1.0f;

            mnReadouts++;

            long lCheckX = mnX;
            long lCheckY = mnY;
            long lCheckZ = mnZ;

            int m = mnReadouts % 6;

            if (m == 0) { lCheckX--; }
            if (m == 1) { lCheckX++; }
            if (m == 2) { lCheckY--; }
            if (m == 3) { lCheckY++; }
            if (m == 4) { lCheckZ--; }
            if (m == 5) { lCheckZ++; }

            // A face's segment is fetched on one visit and used only on a later visit to that
            // face, so the first round of the six faces moves nothing.
            if (CheckSegments[m] == null)
            {
                CheckSegments[m] = AttemptGetSegment(lCheckX, lCheckY, lCheckZ);
            }
            else
            {
                // A destroyed or not yet generated segment is dropped from the cache, so the next
                // visit to this face fetches it again.
                if (CheckSegments[m].mbDestroyed == true || !CheckSegments[m].mbInitialGenerationComplete)
                {
                    CheckSegments[m] = null;
                    return;
                }
                else
                {
                    ushort lCube = CheckSegments[m].GetCube(lCheckX, lCheckY, lCheckZ);

                    // Only cubes that carry an entity can be machines or hoppers, so plain terrain
                    // ends the poll.
                    if (CubeHelper.HasEntity(lCube) == false)
                    {
                        return;
                    }

                    // Pull only with room to spare and push only with something to give;
                    // CheckHoppers applies its own limits.
                    if (mnStorageFree > 0)
                    {
                        CheckSuppliers(CheckSegments[m], lCube, lCheckX, lCheckY, lCheckZ);
                    }

                    if (mnStorageUsed > 0)
                    {
                        CheckConsumers(CheckSegments[m], lCube, lCheckX, lCheckY, lCheckZ);
                    }

                    CheckHoppers(lCheckX, lCheckY, lCheckZ, CheckSegments[m], lCube);
                }
            }
        }
    }


    /// <summary>
    /// Server-side timer that spoils at most one unit of food every 30 seconds. A cryo hopper
    /// colder than SAFE_COLD_TEMP keeps its timer reset, so nothing spoils while it stays that
    /// cold. When the timer runs out the slots are scanned in order and the first spoilable entry
    /// loses one unit; the timer restarts even when none is found.
    /// </summary>
    void UpdateSpoilage()
    {
        bool lbWillSpoil = true;

        if (mValue == CRYO_HOPPER)
        {
            if(mrCurrentTemperature < SAFE_COLD_TEMP)
            {
                lbWillSpoil = false;
            }
        }

        if (lbWillSpoil)
        {
            mrSpoilTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;

            if (mrSpoilTimer <= 0.0f)
            {
                for (int i = 0; i < mnMaxStorage; i++)
                {
                    if (AttemptToSpoilOrganicItem(i))
                    {
                        mrSpoilTimer = 30.0f;
                        return;
                    }
                }

                mrSpoilTimer = 30.0f;
            }
        }
        else
        {
            mrSpoilTimer = 30.0f;
        }
    }

    /// <summary>
    /// Turns one unit in slot i into SPOILED_ORGANICS when its item ID is odd and lies in 4000 to
    /// 4010. DecrementInventorySlot runs first, freeing the unit of capacity that AddItem's
    /// free-space check needs before the replacement goes in.
    /// </summary>
    bool AttemptToSpoilOrganicItem(int i)
    {
        if (maItemInventory[i] == null)
        {
            return false;
        }

        if (maItemInventory[i].mnItemID >= 4000 && maItemInventory[i].mnItemID <= 4010) // if food
        {
            if (maItemInventory[i].mnItemID % 2 == 1) // if this is a spoilable item (fruit)
            {
                mrSpoilTimer = 30.0f;

                DecrementInventorySlot(i);

                ItemBase lSpoilItem = ItemManager.SpawnItem(SPOILED_ORGANICS);

                AddItem(lSpoilItem);

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Cryo-only thermal model run each low-frequency tick. The temperature first drifts toward an
    /// ambient target, 0 normally or -225 inside one Y band, closing 1/50 of the gap per second. A
    /// refrigerant at -300 then pulls it down by a tenth of the gap times the step, with the pull
    /// limited by stored power, which is drained to pay for it.
    /// </summary>
    void UpdatePoweredHopper()
    {
        if (mValue != CRYO_HOPPER)
        {
            return;
        }

        bool lbSkip = false;

        float lrTargetTemp = 0.0f;

        // The band is tested on mnY minus a fixed offset and is exclusive at both ends, -280 and
        // -200; inside it the power drain below is halved.
        if (mnY - 4611686017890516992L < -200 && mnY - 4611686017890516992L > -280)
        {
            lrTargetTemp = -225.0f;
            lbSkip = true;
        }

        // Example: at 0 degrees with target -225 and a 1 second step the drift is -225 * 1 / 50 =
        // -4.5.
        float lrDelta = lrTargetTemp - mrCurrentTemperature;

        lrDelta *= LowFrequencyThread.mrPreviousUpdateTimeStep;

        lrDelta /= 50.0f;

        mrCurrentTemperature += lrDelta;

        float lrRefridgerantTemp = -300.0f;

        lrDelta = lrRefridgerantTemp - mrCurrentTemperature;

        lrDelta *= LowFrequencyThread.mrPreviousUpdateTimeStep;

        // Magnitude of the pull, clamped to mrCurrentPower so no more is spent than is stored; its
        // sign is restored below for the temperature change.
        float absD = lrDelta;

        if(absD < 0.0f)
        {
            absD = -absD;
        }

        if(absD > mrCurrentPower)
        {
            absD = mrCurrentPower;
        }

        if(lrDelta > 0.0f)
        {
            lrDelta = absD;
        }
        else
        {
            lrDelta = -absD;
        }

        // The halving comes after lrDelta took its value, so in the band the temperature still
        // moves by the full amount while only half the power is drained.
        if(lbSkip)
        {
            absD /= 2.0f;
        }

        // Example: temperature 0, step 1, power 500: the gap is -300, 300 power is drained leaving
        // 200, and the temperature falls by 30. With only 100 power stored, 100 is drained and the
        // fall is 10.
        mrCurrentPower -= absD;

        mrCurrentTemperature += lrDelta * 0.1f;

        // Converted back to a per-second figure and blended into mrPPS by a tenth of the
        // difference each tick, giving a smoothed power-per-second reading.
        absD /= LowFrequencyThread.mrPreviousUpdateTimeStep;

        float lrChange = absD - mrPPS;

        mrPPS += lrChange / 10.0f;
    }

    /// <summary>
    /// Balances contents into an adjacent storage hopper, one cube at a time via GetSpecificCube
    /// and the neighbour's AddCube, up to mnHopperLoops times. Cubes move while this hopper holds
    /// more than two units and the neighbour accepts additions, has more than one free unit and
    /// holds at least two units fewer. Example: 20 here and 5 there moves seven cubes, ending at 13
    /// and 12, because 12 is not below 13 - 1.
    /// </summary>
    void CheckHoppers(long checkX, long checkY, long checkZ, Segment checkSegment, ushort lCube)
    {
        if (mPermissions == ePermissions.AddOnly)
        {
            return;
        }

        if (mPermissions  == ePermissions.Locked)
        {
            return;
        }

        // This hopper must allow removal and keep more than two units; only loose cubes and cube
        // stacks can move, as GetSpecificCube returns nothing else.
        if (mnStorageUsed <= 2)
        {
            return;
        }


        if (lCube == eCubeTypes.StorageHopper)
        {
            StorageHopper lHopper = checkSegment.FetchEntity(eSegmentEntity.StorageHopper, checkX, checkY, checkZ) as StorageHopper;

            if (lHopper != null)
            {
                for (int i = 0; i < mnHopperLoops; i++)
                {
                    if (mnStorageUsed > 2)
                    {
                        if (lHopper.mPermissions == ePermissions.Locked)
                        {
                            return;
                        }

                        if (lHopper.mPermissions == ePermissions.RemoveOnly)
                        {
                            return;
                        }

                        if (lHopper.mnStorageFree > 1)
                        {
                            // Both hoppers' counters are current on every pass because
                            // GetSpecificCube and AddCube recount after each change.
                            if (lHopper.mnStorageUsed < mnStorageUsed - 1)
                            {
                                ushort lGetType, lGetValue;

                                GetSpecificCube(eRequestType.eAny, out lGetType, out lGetValue);

                                if (lGetType != CubeType.None)
                                {
                                    if (lHopper == null)
                                    {
                                        Debug.LogError("Hopper went null? How?");
                                    }
                                    else
                                    {
                                        lHopper.AddCube(lGetType, lGetValue);
                                    }
                                }

                                // Zeroing the tick makes the next low-frequency update poll the
                                // following face without waiting the usual second.
                                mrReadoutTick = 0.0f;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Pulls output from an adjacent ore extractor, refinery, manufacturing plant or plant module,
    /// unless this hopper is Locked or RemoveOnly.
    /// </summary>
    void CheckSuppliers(Segment checkSegment, ushort lCube, long checkX, long checkY, long checkZ)
    {
        if (mPermissions == ePermissions.Locked || mPermissions == ePermissions.RemoveOnly)
        {
            return;
        }

        if (lCube == eCubeTypes.OreExtractor && mnStorageFree > 0)
        {
            OreExtractor lExtractor = checkSegment.FetchEntity(eSegmentEntity.OreExtractor, checkX, checkY, checkZ) as OreExtractor;

            if (lExtractor != null && lExtractor.mnStoredOre > 0)
            {
                // Takes a quarter of the extractor's store, at least 1 and at most mnStorageFree:
                // 10 stored gives 2, 3 stored gives 1, and 100 stored with 5 free gives 5.
                int lnTransferAmount = lExtractor.mnStoredOre / 4;

                if (lnTransferAmount < 1)
                {
                    lnTransferAmount = 1;
                }

                if (lnTransferAmount > mnStorageFree)
                {
                    lnTransferAmount = mnStorageFree;
                }

                for (int i = 0; i < lnTransferAmount; i++)
                {
                    // Each ore arrives as a cube with the default value for its type, and the
                    // extractor's count drops by one per cube.
                    AddCube(lExtractor.mnOreType, TerrainData.GetDefaultValue(lExtractor.mnOreType));
                    lExtractor.mnStoredOre--;

                    if (mnStorageFree == 0)
                    {
                        break;
                    }
                }

                // Zeroing the tick and stepping mnReadouts back makes the next update revisit this
                // same extractor face, so a full store keeps draining on consecutive ticks.
                mrReadoutTick = 0.0f;
                mnReadouts--;
            }
        }

        if (lCube == eCubeTypes.RefineryController && mnStorageFree > 0)
        {
            RefineryController lRefinery = checkSegment.FetchEntity(eSegmentEntity.RefineryController, checkX, checkY, checkZ) as RefineryController;

            if (lRefinery != null)
            {
                if (lRefinery.mOutputHopper != null)
                {
                    int stackSize = ItemManager.GetCurrentStackSize(lRefinery.mOutputHopper);

                    ItemBase lItem;

                    // Takes only what fits when the output stack is larger than the free space,
                    // matching AddItem's rule that an item bigger than mnStorageFree is refused;
                    // otherwise it takes the whole output.
                    if (stackSize > mnStorageFree)
                    {
                        lItem = lRefinery.GetPartialInventory(mnStorageFree);
                    }
                    else
                    {
                        lItem = lRefinery.GetWholeInventory();
                    }

                    AddItem(lItem);
                }
            }
        }

        if (lCube == eCubeTypes.ManufacturingPlant && mnStorageFree > 0)
        {
            ManufacturingPlant mPlant = checkSegment.FetchEntity(eSegmentEntity.ManufacturingPlant, checkX, checkY, checkZ) as ManufacturingPlant;

            if (mPlant != null)
            {
                GetManufacturingPlantOutput(mPlant);
            }
        }

        // A hopper next to a plant module pulls from the plant that module is linked to.
        if (lCube == eCubeTypes.ManufacturingPlantModule && mnStorageFree > 0)
        {
            ManufacturingPlantModule module = checkSegment.FetchEntity(eSegmentEntity.ManufacturingPlantModule, checkX, checkY, checkZ) as ManufacturingPlantModule;
            if (module != null && module.mPlant != null)
            {
                GetManufacturingPlantOutput(module.mPlant);
            }
        }
    }

    /// <summary>
    /// Same split as the refinery: partial inventory when the output exceeds free space, whole
    /// inventory otherwise. Both entities are asked for an immediate network update before AddItem
    /// stores the result.
    /// </summary>
    private void GetManufacturingPlantOutput(ManufacturingPlant plant)
    {
        if (plant.mOutputHopper != null)
        {
            int stackSize = ItemManager.GetCurrentStackSize(plant.mOutputHopper);

            ItemBase lItem;

            if (stackSize > mnStorageFree)
            {
                lItem = plant.GetPartialInventory(mnStorageFree);
            }
            else
            {
                lItem = plant.GetWholeInventory();
            }
            RequestImmediateNetworkUpdate();
            plant.RequestImmediateNetworkUpdate();
            AddItem(lItem);
        }
    }

    /// <summary>
    /// Feeds adjacent consumers one unit per poll, unless this hopper is Locked or AddOnly. Power
    /// hubs and pyrothermic generators are fed only on the server, from loose cubes first and then
    /// cube stacks, with smeltable ores skipped. A spider bot base is instead handed this hopper to
    /// take from.
    /// </summary>
    void CheckConsumers(Segment checkSegment, ushort lCube, long checkX, long checkY, long checkZ)
    {
        if (mPermissions == ePermissions.Locked || mPermissions == ePermissions.AddOnly)
        {
            return;
        }

        if (lCube == eCubeTypes.CentralPowerHub && WorldScript.mbIsServer)
        {
            CentralPowerHub hub = checkSegment.FetchEntity(eSegmentEntity.CentralPowerHub, checkX, checkY, checkZ) as CentralPowerHub;
            if (hub != null)
            {
                // Loose cubes must be researched by the local player, while stack entries must be
                // high-calorie.
                if (hub.WantsToConsumeResources() == true)
                {

                    for (int i = 0; i < mnMaxStorage; i++)
                    {
                        if (maStorage[i] != CubeType.None)
                        {
                            // only take ingots as ingots in the big stockpile.
                            if (CubeHelper.IsSmeltableOre(maStorage[i]) == true)
                            {
                                continue;
                            }

                            if (WorldScript.mLocalPlayer.mResearch.IsKnown(maStorage[i], 0) == false)
                            {
                                continue;
                            }

                            hub.AddResourceToConsume(maStorage[i]);

                            // Clearing the slot is the whole removal for a loose cube, which
                            // counts as one unit.
                            maStorage[i] = 0;

                            CountFreeSlots();

                            MarkDirtyDelayed();

                            return;
                        }
                    }

                    for (int i = 0; i < mnMaxStorage; i++)
                    {
                        if (maItemInventory[i] != null)
                        {
                            if (maItemInventory[i].mType == ItemType.ItemCubeStack)
                            {
                                if ((maItemInventory[i] as ItemCubeStack).mnAmount > 0)
                                {
                                    ushort lType  = (maItemInventory[i] as ItemCubeStack).mCubeType;

                                    if (CubeHelper.IsSmeltableOre(lType) == true)
                                    {
                                        continue;
                                    }

                                    if (!CubeHelper.IsHighCalorie(lType))
                                    {
                                        continue;
                                    }

                                    hub.AddResourceToConsume(lType);
                                    (maItemInventory[i] as ItemCubeStack).mnAmount--;

                                    // An emptied stack is removed so the slot reads as free.
                                    if ((maItemInventory[i] as ItemCubeStack).mnAmount <= 0)
                                    {
                                        maItemInventory[i] = null;
                                    }

                                    CountFreeSlots();

                                    MarkDirtyDelayed();

                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        if (lCube == eCubeTypes.PyrothermicGenerator && WorldScript.mbIsServer)
        {
            PyrothermicGenerator machine = checkSegment.FetchEntity(eSegmentEntity.PyrothermicGenerator, checkX, checkY, checkZ) as PyrothermicGenerator;
            if (machine != null)
            {
                // The same two passes as the hub, except that loose cubes must be high-calorie
                // instead of researched.
                if (machine.mbReadyForResource == true)
                {
                    for (int i = 0; i < mnMaxStorage; i++)
                    {
                        if (maStorage[i] != CubeType.None)
                        {
                            // only take ingots as ingots in the big stockpile.
                            if (CubeHelper.IsSmeltableOre(maStorage[i]) == true)
                            {
                                continue;
                            }

                            if (!CubeHelper.IsHighCalorie(maStorage[i]))
                            {
                                continue;
                            }

                            if (maStorage[i] != CubeType.None)
                            {
                                machine.AddResourceToConsume(maStorage[i]);

                                maStorage[i] = 0;

                                CountFreeSlots();

                                MarkDirtyDelayed();

                                return;
                            }
                        }
                    }

                    for (int i = 0; i < mnMaxStorage; i++)
                    {
                        if (maItemInventory[i] != null)
                        {
                            if (maItemInventory[i].mType == ItemType.ItemCubeStack)
                            {
                                if ((maItemInventory[i] as ItemCubeStack).mnAmount > 0)
                                {
                                    ushort lType = (maItemInventory[i] as ItemCubeStack).mCubeType;

                                    if (CubeHelper.IsSmeltableOre(lType) == true)
                                    {
                                        continue;
                                    }

                                    if (!CubeHelper.IsHighCalorie(lType))
                                    {
                                        continue;
                                    }

                                    machine.AddResourceToConsume(lType);
                                    (maItemInventory[i] as ItemCubeStack).mnAmount--;

                                    if ((maItemInventory[i] as ItemCubeStack).mnAmount <= 0)
                                    {
                                        maItemInventory[i] = null;
                                    }

                                    CountFreeSlots();

                                    MarkDirtyDelayed();

                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        if (lCube == eCubeTypes.SpiderBotBase)
        {
            SpiderBotBase lBase = checkSegment.FetchEntity(eSegmentEntity.SpiderBotBase, checkX, checkY, checkZ) as SpiderBotBase;

            if (lBase != null)
            {
                // A base linked to a center forwards to it, so the center does the taking.
                if (lBase.mLinkedCenter != null)
                {
                    lBase = lBase.mLinkedCenter;
                }

                lBase.CheckHopper(this);
            }
        }


    }

    Segment[] CheckSegments;

    float mrSleep;

    float mrTimeUntilPlayerDistanceUpdate;

    public float mrPPS;

    Segment[,,] HooverSegment;
    int mnUpdates;

    float mrTimeUntilFlash;

    /// <summary>
    /// Server-side collection of dropped items while the hoover is on and space remains. The 3x3x3
    /// block of segments around the hopper, spaced 16 apart, is cached one entry per tick: the
    /// first uncached position is fetched, or the tick ends if it is unavailable, and the tick
    /// returns. Collection therefore starts only once every earlier position is filled, after which
    /// cached segments are swept in order.
    /// </summary>
    void UpdateHoover()
    {
        if (WorldScript.mbIsServer == false)
        {
            return;
        }

        if (mbHooverOn == false)
        {
            return;
        }

        if (HooverSegment == null)
        {
            HooverSegment = new Segment[3,3,3];
        }

        if (mnStorageFree > 0)
        {
            if (mbHooverOn)
            {
                // A shared static counter, incremented once per tick by each hopper that reaches
                // this point.
                SegmentUpdater.mnNumHoovers++;

                for (int i = -1; i <= 1; i++)
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        for (int k = -1; k <= 1; k++)
                        {
                            if (HooverSegment[i + 1, j + 1, k + 1] == null)
                            {
                                long lSegmentX = mnX + (i * 16);
                                long lSegmentY = mnY + (j * 16);
                                long lSegmentZ = mnZ + (k * 16);

                                Segment lSegment = AttemptGetSegment(lSegmentX, lSegmentY, lSegmentZ);

                                if (lSegment == null || lSegment.mbInitialGenerationComplete == false || lSegment.mbDestroyed == true)
                                {
                                    return;
                                }

                                HooverSegment[i + 1, j + 1, k + 1] = lSegment;
                                return;
                            }
                            else
                            {
                                // Collects around the block above the hopper, offset to its
                                // centre, with the free space passed as the limit.
                                DroppedItemData hooverOut = ItemManager.instance.UpdateCollectionSpecificSegment(mnX, mnY + 1, mnZ, new Vector3(0.5f, 0.0f, 0.5f), 12.0f, 1.0f, 2.0f, HooverSegment[i + 1, j + 1, k + 1], mnStorageFree);
                                if (hooverOut != null)
                                {
                                    // A pickup the hopper cannot store is dropped back above it
                                    // and the sweep ends for this tick.
                                    if (AddItem(hooverOut.mItem) == false)
                                    {
                                        ItemManager.instance.DropItem(hooverOut.mItem, mnX, mnY + 1, mnZ, Vector3.up);
                                        return;
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Drops every reference into the unloaded GameObject and clears mbLinkedToGO, so the next
    /// UnityUpdate relinks before touching any visuals.
    /// </summary>
    public override void UnitySuspended()
    {
        mbLinkedToGO = false;
        WorkLight = null;
        mHooverPart = null;
        mTextMesh = null;
        mHopperPart = null;
    }

    UnityEngine.Light WorkLight;
    TextMesh mTextMesh;
    ParticleSystem mHooverPart;
    GameObject mHopperPart;
    GameObject mHoloStatus;

    public string mLastItemAdded;

    public float mrReadoutTick;
    int mnLowFrequencyUpdates;
    int mnReadouts;

    /// <summary>
    /// Current permission, checked by the transfer methods before they move anything and cycled by
    /// TogglePermissions.
    /// </summary>
    public ePermissions mPermissions = ePermissions.AddAndRemove;
    /// <summary>
    /// Declaration order is the cycle order used by TogglePermissions, and eNumPermissions is where
    /// it wraps back to AddAndRemove.
    /// </summary>
    public enum ePermissions : int
    {
        AddAndRemove = 0,
        RemoveOnly,
        AddOnly,
        Locked,
        eNumPermissions,
    }

    /// <summary>
    /// Saved and networked; UpdateHoover collects only while this is true.
    /// </summary>
    public bool mbHooverOn;
    /// <summary>
    /// False while the debounce started by LogisticsOperation is counting down.
    /// </summary>
    public bool mbAllowLogistics;

    float mrLogisticsDebounce = 0.0f;
    float mrTimeSinceLogistics = 0.0f;

    float mrTimeElapsed = 0f;
    /// <summary>
    /// Loose cube types, one per slot, zero when empty. They carry no value, so removal paths hand
    /// back TerrainData.GetDefaultValue for the type.
    /// </summary>
    public ushort[] maStorage;
    GameObject TutorialEffect;
    /// <summary>
    /// Set whenever the free count or settings change. UnityUpdate redraws the text while it is
    /// set, and UpdateMeshText clears it only after a successful redraw.
    /// </summary>
    bool mbForceTextUpdate;
    bool mbForceHoloUpdate;

    /// <summary>
    /// Particle emission rate, moved by one per frame in UpdateHooverEmission and kept between 0
    /// and 11.
    /// </summary>
    private int mnHooverEmissionRate = 0;

    bool mbShowHopper = false;

    float mrPrevDistanceToPlayer = 0.0f;

    MaterialPropertyBlock mHoloMPB;

    /// <summary>
    /// Per-frame visibility. The hopper mesh shows only within 64 units, not well behind the
    /// player, within 32 vertically and with the segment in view, and it is switched only when that
    /// state changes, forcing a holo refresh. The text renderer hides beyond 24 units, when well
    /// behind, or within 8 of the segment draw distance.
    /// </summary>
    void UpdateLOD()
    {
        bool lbState = true;

        if (mDistanceToPlayer > 64.0f)
        {
            lbState = false;
        }

        if (mbWellBehindPlayer == true)
        {
            lbState = false;
        }

        if (Mathf.Abs(mVectorToPlayer.y) > 32.0f)
        {
            lbState = false;
        }

        if (mSegment.mbOutOfView == true)
        {
            lbState = false;
        }

        if(lbState != mbShowHopper)
        {
            mbShowHopper = lbState;

            mbForceHoloUpdate = true;

            if (mbShowHopper)
            {
                if(mHopperPart.activeSelf == false)
                {
                    mHopperPart.SetActive(true);
                    mHopperPart.GetComponent<Renderer>().enabled = true;
                }
            }
            else
            {
                if (mHopperPart.activeSelf == true)
                {
                    mHopperPart.SetActive(false);
                }

                mHopperPart.GetComponent<Renderer>().enabled = false;
            }
        }

        UpdateHooverEmission();

        if (mDistanceToPlayer > 24.0f || mbWellBehindPlayer == true || mDistanceToPlayer > CamDetail.SegmentDrawDistance - 8.0f)
        {
            if (mTextMesh.GetComponent<Renderer>().enabled == true)
            {
                mbForceHoloUpdate = true;
                mTextMesh.GetComponent<Renderer>().enabled = false;
            }
        }
        else
        {
            if(mTextMesh.GetComponent<Renderer>().enabled == false)
            {
                mbForceHoloUpdate = true;
                mTextMesh.GetComponent<Renderer>().enabled = true;
            }
        }
    }

    /// <summary>
    /// Ramps particle emission one step per frame. While visible (within 16 units and the draw
    /// distance, within 24 vertically, not well behind) with the hoover on, the rate climbs while
    /// it is 10 or less, so it settles at 11; otherwise it falls toward 0.
    /// </summary>
    void UpdateHooverEmission()
    {
        bool lbState = true;

        if(mDistanceToPlayer > 16.0f || mbWellBehindPlayer)
        {
            lbState = false;
        }

        if(mDistanceToPlayer > CamDetail.SegmentDrawDistance || Mathf.Abs(mVectorToPlayer.y) > 24.0f || mbWellBehindPlayer)
        {
            lbState = false;
        }

        if(lbState == false)
        {
            if(mnHooverEmissionRate > 0)
            {
                mnHooverEmissionRate--;
                mHooverPart.emissionRate = (float)mnHooverEmissionRate;
            }
        }
        else
        {
            if (mbHooverOn)
            {
                if (mnHooverEmissionRate <= 10)
                {
                    mnHooverEmissionRate++;

                    mHooverPart.emissionRate = (float)mnHooverEmissionRate;
                }
            }
            else
            {
                if (mnHooverEmissionRate > 0)
                {
                    mnHooverEmissionRate--;

                    mHooverPart.emissionRate = (float)mnHooverEmissionRate;
                }
            }
        }
    }

    bool mbHooverEmissionOff;

    /// <summary>
    /// Per-frame status light. It wants to be lit when the hopper is empty, full or a cryo hopper,
    /// unless the player is well behind or farther than mrMaxLightDistance.
    /// </summary>
    void UpdateWorkLight()
    {
        bool lbState = false;

        if(mnStorageUsed == 0)
        {
            lbState = true;
        }

        if(mnStorageFree == 0)
        {
            lbState = true;
        }

        if (mValue == StorageHopper.CRYO_HOPPER)
        {
            lbState = true;
        }

        if (mbWellBehindPlayer == true)
        {
            lbState = false;
        }

        // Eases the cut-off toward the frame rate at a tenth of the frame time per frame, so the
        // light's reach shrinks when frames slow: at a steady 20 FPS it settles near 20 units, and
        // above 64 FPS it sits at the 64 cap.
        mrMaxLightDistance += ((CamDetail.FPS - mrMaxLightDistance) * Time.deltaTime) * 0.1f;

        if(mrMaxLightDistance < 2.0f)
        {
            mrMaxLightDistance = 2.0f;
        }

        if(mrMaxLightDistance > 64.0f)
        {
            mrMaxLightDistance = 64.0f;
        }

        if(mDistanceToPlayer > mrMaxLightDistance)
        {
            lbState = false;
        }

        if (lbState == true)
        {
            // A newly enabled light starts at almost zero range, and the colour branches below
            // grow it by 0.1 per frame.
            if (WorkLight.enabled == false)
            {
                WorkLight.enabled = true;
                WorkLight.range = 0.05f;
            }

            // Cryo colour follows temperature: red while warmer than SAFE_COLD_TEMP, cyan once
            // colder.
            if (mValue == StorageHopper.CRYO_HOPPER)
            {
                if (mrCurrentTemperature > SAFE_COLD_TEMP)
                {
                    WorkLight.color = Color.Lerp(WorkLight.color, Color.red, Time.deltaTime);
                    WorkLight.range += 0.1f;
                }
                else
                {
                    WorkLight.color = Color.Lerp(WorkLight.color, Color.cyan, Time.deltaTime);
                    WorkLight.range += 0.1f;
                }
            }
            else
            {
                if (mnStorageUsed == 0)
                {
                    WorkLight.color = Color.Lerp(WorkLight.color, Color.green, Time.deltaTime);
                    WorkLight.range += 0.1f;
                }
                else
                {
                    if (mnStorageFree == 0)
                    {
                        WorkLight.color = Color.Lerp(WorkLight.color, Color.red, Time.deltaTime);
                        WorkLight.range += 0.1f;
                    }
                    else
                    {

                        WorkLight.color = Color.Lerp(WorkLight.color, Color.cyan, Time.deltaTime);
                        WorkLight.range -= 0.1f;
                    }
                }
            }

            // Range is capped at 1 before the shared decay below.
            if (WorkLight.range > 1.0f)
            {
                WorkLight.range = 1.0f;
            }
        }

        // Runs every frame whether or not the light is wanted: below 0.15 it switches off,
        // otherwise the range shrinks by 5%. While wanted, the range settles at 0.95 (capped to 1,
        // then times 0.95). Once unwanted, it decays from 0.95 and goes out after about three
        // dozen frames.
        if (WorkLight.enabled)
        {
            if(WorkLight.range < 0.15f)
            {
                WorkLight.enabled = false;
            }
            else
            {
            WorkLight.range *= 0.95f;
            }
        }
    }

    /// <summary>
    /// Shows the permission icon within 8 units when not well behind, selecting one quarter of the
    /// texture by offset. The texture is rewritten only when the permission differs from
    /// mPreviousPermissions, and a forced update or reactivation resets that field to the sentinel
    /// so the next pass rewrites it.
    /// </summary>
    void SetHoloStatus()
    {
        if (mHoloStatus == null)
        {
            return;
        }

        if (mbForceHoloUpdate == true)
        {
            mPreviousPermissions = ePermissions.eNumPermissions;
        }

        // The force flag is consumed here even when the icon ends up hidden.
        mbForceHoloUpdate = false;

        if (mDistanceToPlayer > 8.0f || mbWellBehindPlayer == true)
        {
            if (mHoloStatus.activeSelf == true)
            {
                mHoloStatus.SetActive(false);
            }
            return;
        }

        if (mHoloStatus.activeSelf == false)
        {
            mPreviousPermissions = ePermissions.eNumPermissions;
            mHoloStatus.SetActive(true);
        }

        if (mPreviousPermissions != mPermissions)
        {
            mPreviousPermissions = mPermissions;

            if(mPermissions == ePermissions.AddAndRemove)
            {
                mHoloStatus.GetComponent<Renderer>().material.mainTextureOffset = new Vector2(0.0f, 0.5f);
            }
            if(mPermissions == ePermissions.RemoveOnly)
            {
                mHoloStatus.GetComponent<Renderer>().material.mainTextureOffset = new Vector2(0.0f, 0.0f);
            }
            if(mPermissions == ePermissions.Locked)
            {
                mHoloStatus.GetComponent<Renderer>().material.mainTextureOffset = new Vector2(0.5f, 0.0f);
            }
            if(mPermissions == ePermissions.AddOnly)
            {
                mHoloStatus.GetComponent<Renderer>().material.mainTextureOffset = new Vector2(0.5f, 0.5f);
            }
        }
    }

    /// <summary>
    /// Builds the floating label: the permission, then fullness, then either "Processing..." during
    /// the logistics debounce or the last item name. mbForceTextUpdate is cleared only when text
    /// was written, so a pending redraw waits until the renderer is on and the player is within 12
    /// units.
    /// </summary>
    void UpdateMeshText()
    {
        if (mTextMesh.GetComponent<Renderer>().enabled == true)
        {
            if (mDistanceToPlayer < 12.0f)
            {
                string lText = mPermissions.ToString() + "\n";

                if (mnStorageFree == 0)
                {
                    lText += "Storage full\n";
                }
                else
                {
                    if (mnStorageUsed == 0)
                    {
                        lText += "Storage Empty\n";
                    }
                    else
                    {
                        lText += mnStorageFree.ToString() + " free slots\n";
                    }
                }

                if(mrTimeSinceLogistics > 0.0f)
                {
                    lText += "Processing...";
                }
                else
                {
                    lText += "[" + mLastItemAdded + "]";
                }

                mTextMesh.text = lText;

                mbForceTextUpdate = false;
            }
        }
    }

    bool mbLinkedToGO = false;
    /// <summary>
    /// Binds the child light, particle system, text mesh, hopper mesh and holo icon once the
    /// wrapper has a GameObject. It returns early while there is none, so UnityUpdate keeps calling
    /// it each frame. The holo is hidden and the sentinel set before SetHoloStatus runs, and a text
    /// redraw is requested.
    /// </summary>
    void LinkToGO()
    {
        if(mWrapper == null)
        {
            return;
        }

        if (mWrapper.mbHasGameObject == false)
        {
            return;
        }

        // These checks only log; the lookups below still run afterwards.
        if (mWrapper.mGameObjectList == null)
        {
            Debug.LogError("Ore Extractor missing game object #0?");
        }

        if (mWrapper.mGameObjectList[0].gameObject == null)
        {
            Debug.LogError("Ore Extractor missing game object #0 (GO)?");
        }

        WorkLight = mWrapper.mGameObjectList[0].transform.Search("HooverGraphic").GetComponent<Light>();

        if (WorkLight == null)
        {
            Debug.LogError("Storage Hopper has missing light?");
        }

        mHooverPart = mWrapper.mGameObjectList[0].transform.Search("HooverGraphic").GetComponent<ParticleSystem>();
        mHooverPart.emissionRate = 0;

        mTextMesh = mWrapper.mGameObjectList[0].gameObject.transform.Search("Storage Text").GetComponent<TextMesh>();

        mHopperPart = mWrapper.mGameObjectList[0].transform.Find("Hopper").gameObject;

        mHoloStatus = mHopperPart.transform.Find("Holo_Status").gameObject;

        mHoloStatus.SetActive(false);

        mPreviousPermissions = ePermissions.eNumPermissions;
        SetHoloStatus();

        mbForceTextUpdate = true;

        mbLinkedToGO = true;
    }

    private bool mbTutorialComplete = false;
    /// <summary>
    /// In survival, shows a marker two units above the hopper while the tutorial is at
    /// RemoveCoalFromHopper. Once the state moves on, the marker is destroyed and this hopper stops
    /// checking; a hopper that never showed the marker keeps checking each frame.
    /// </summary>
    private void ConfigTutorial()
    {
        if (mbTutorialComplete)
        {
            return;
        }

        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.RemoveCoalFromHopper)
            {
                if (TutorialEffect == null)
                {
                    TutorialEffect = UnityEngine.Object.Instantiate(SurvivalSpawns.instance.EmptySH, mWrapper.mGameObjectList[0].gameObject.transform.position + Vector3.up + Vector3.up, Quaternion.identity) as GameObject;
                    TutorialEffect.SetActive(true);
                }
            }
            else
            {
                if (TutorialEffect != null)
                {
                    UnityEngine.Object.Destroy(TutorialEffect);
                    TutorialEffect = null;
                    mbTutorialComplete = true;
                }
            }
        }
    }

    /// <summary>
    /// Main-thread frame update. Until LinkToGO succeeds, each frame only retries the link.
    /// Afterwards, holo and text refreshes run only when the player is not well behind and the
    /// segment is in view, while LOD and the work light run every frame.
    /// </summary>
    public override void UnityUpdate()
    {
        mrTimeElapsed += Time.deltaTime;
        if(mbLinkedToGO == false)
        {
            LinkToGO();
            return;
        }

        ConfigTutorial();

        if (mbWellBehindPlayer != true && mSegment.mbOutOfView != true)
        {
            // Crossing the 8 unit ring in either direction, judged against the distance saved in
            // LowFrequencyUpdate, forces the holo icon to show or hide.
            if (mDistanceToPlayer <= 8.0f && mrPrevDistanceToPlayer > 8.0f)
            {
                mbForceHoloUpdate = true;
            }
            if (mDistanceToPlayer > 8.0f && mrPrevDistanceToPlayer <= 8.0f)
            {
                mbForceHoloUpdate = true;
            }

            if (mbForceHoloUpdate)
            {

                SetHoloStatus();
            }

            if (mbForceTextUpdate)
            {
                UpdateMeshText();
            }
        }

        mnUpdates++;

        UpdateLOD();

        UpdateWorkLight();
    }

    /// <summary>
    /// Returns the array itself, so writes by a caller change the hopper's contents without a
    /// recount.
    /// </summary>
    public ushort[] GetStorage()
    {
        return maStorage;
    }

    /// <summary>
    /// Adds one cube to a stack of the same type and value. If none matches, a new one-cube stack
    /// goes into the first empty slot. When the hopper reports no free space, nothing is added.
    /// </summary>
    public void AddCube(ushort lType, ushort lValue)
    {
        // A None type is logged but still processed below.
        if (lType == CubeType.None)
        {
            Debug.LogError("Who and why is someone adding NULL to a Storage Hopper?");
        }

        // Relies on mnStorageFree being current, since no recount happens first, unlike in
        // AddItem.
        if (mnStorageFree <= 0)
        {
            Debug.LogError("Error, can't AddCube " + lType + " to hopper, it's full!");
            return;
        }

        // mnMaxStorage here means "no empty slot found yet".
        int nFirstSlot = mnMaxStorage;

        for (int i = 0; i < mnMaxStorage; i++)
        {
            ItemBase lItem = maItemInventory[i];
            if (lItem == null)
            {
                if (i < nFirstSlot)
                {
                    nFirstSlot = i;
                }

                // Each empty slot passed also sets the label to this cube type's name, so the
                // label is set even when the cube then joins a stack in a later slot.
                if (WorldScript.mLocalPlayer.mResearch.IsKnown(lType, 0) == true)
                {
                    mLastItemAdded = TerrainData.mEntries[lType].Name;
                }
                else
                {
                    mLastItemAdded = "Unknown Material";
                }

                continue;

            }
            if (lItem.mType == ItemType.ItemCubeStack)
            {
                ItemCubeStack lStack = lItem as ItemCubeStack;

                if(lStack == null)
                {
                    Debug.LogError("Error, failed to convert item into ItemCubeStack" + lItem.mType +":"+ lItem.mnItemID);
                    return;
                }

                if (lStack.mCubeType == lType)
                {
                    if (lStack.mCubeValue == lValue)
                    {
                        lStack.mnAmount++;

                        if (WorldScript.mLocalPlayer.mResearch.IsKnown(lType, 0) == true)
                        {
                            // Guard for the name lookup: an out-of-range type or a null entry
                            // gives an error label instead of a name.
                            if(lType >= TerrainData.mEntries.Length)
                            {
                                Debug.LogError("Error, AddCube tried to get terrain data entry for" + lType + " but max was only "+ TerrainData.mEntries.Length);
                                mLastItemAdded = "ERROR Unknown cube[" + lType + "] added";
                            }
                            else
                            {

                                TerrainDataEntry lData = TerrainData.mEntries[lType];

                                if (lData == null)
                                {
                                    mLastItemAdded = "ERROR Unknown cube["+lType+"] added";
                                }
                                else
                                {
                                    mLastItemAdded = lData.Name;
                                }

                            }
                        }
                        else
                        {
                            mLastItemAdded = "Unknown Material";
                        }
                        MarkDirtyDelayed();

                        CountFreeSlots();

                        return;
                    }
                }
            }
        }

        if (nFirstSlot == mnMaxStorage)
        {
            Debug.Log("Attempted to add to Storage Hopper and failed miserably!");
            return;
        }

        // No stack of the same type and value exists, so a new stack of one goes into the lowest
        // empty slot.
        maItemInventory[nFirstSlot] = ItemManager.SpawnCubeStack(lType, lValue, 1);

        CountFreeSlots();

        MarkDirtyDelayed();
    }


    //the function signatures for the iterator function
    //prevents us from allocating massive numbers of strings
    public delegate bool IterateItem(ItemBase item);

    //generic iterator that applies an action to ever item present
    //in the hopper
    public void IterateContents(IterateItem itemFunc)
    {
        if(itemFunc == null)
        {
            return;
        }

        // Only occupied slots are passed, in slot order. The callback receives the stored item
        // itself, so any change it makes alters the hopper without a recount.
        for (int i = 0; i < mnMaxStorage; i++)
        {
            ItemBase item = maItemInventory[i];
            
            if (item == null)
            {
                continue;
            }

            //if the iterator functions returns false break
            //out of the loop (Easier way to bin out of loop)
            if(itemFunc(maItemInventory[i]) == false)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Counts every unit of a cube type regardless of value: each loose cube counts 1 and each
    /// matching cube stack adds its amount. Non-ore types are logged but still counted.
    /// </summary>
    public int CountHowManyOfOreType(ushort lType)
    {
        if (CubeHelper.IsOre(lType) == false)
        {
            Debug.LogError("This is only for Ores and other things that we DO NOT CARE ABOUT THE VALUE OF");
        }

        int nCount = 0;

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStorage[i] == lType)
            {
                nCount++;
            }
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maItemInventory[i] != null)
            {
                if (maItemInventory[i].mType == ItemType.ItemCubeStack)
                {
                    ItemCubeStack lStack = maItemInventory[i] as ItemCubeStack;

                    if (lStack.mCubeType == lType)
                    {
                        nCount += lStack.mnAmount;
                    }
                }
            }
        }

        return nCount;
    }

    /// <summary>
    /// Loose cubes match on type alone, since they carry no value. Stacks must match type and
    /// lValue; with lValue of ushort.MaxValue every stack of the type is counted by the first
    /// check, and the second check also adds any stack whose value equals lValue.
    /// </summary>
    public int CountHowManyOfType(ushort lType, ushort lValue)
    {
        int nCount = 0;

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStorage[i] == lType)
            {
                nCount++;
            }
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maItemInventory[i] != null)
            {
                if (maItemInventory[i].mType == ItemType.ItemCubeStack)
                {
                    ItemCubeStack lStack = maItemInventory[i] as ItemCubeStack;

                    if(lValue == ushort.MaxValue)
                    {
                        if(lStack.mCubeType == lType)
                        {
                            nCount += lStack.mnAmount;
                        }
                    }

                    if (lStack.mCubeType == lType)
                    {
                        if (lStack.mCubeValue == lValue)
                        {
                            nCount += lStack.mnAmount;
                        }
                    }
                }
            }
        }

        return nCount;
    }

    /// <summary>
    /// Counts by item ID: entries that cast to ItemStack add their amount, and any other matching
    /// entry counts one. Loose cubes are not included.
    /// </summary>
    public int CountHowManyOfItem(int itemID)
    {
        int nCount = 0;

        for (int i = 0; i < mnMaxStorage; i++)
        {
            ItemBase item = maItemInventory[i];
            if(item == null)
            {
                continue;
            }

            if (item.mnItemID != itemID)
            {
                continue;
            }

            ItemStack lStack = item as ItemStack;

            if(lStack != null)
            {
                nCount += lStack.mnAmount;
            }
            else
            {
                nCount++;
            }
        }

        return nCount;
    }

    
    /// <summary>
    /// With a type given, returns its count and echoes the type as lBestChoice. Otherwise picks the
    /// ingottable ore with the largest total across loose cubes and stacks, optionally limited to
    /// types that are a cost in recipes and to researched types, and returns that total. When
    /// nothing qualifies, lBestChoice stays None and the result is 0.
    /// </summary>
    public int ContainsOre(ushort lSearchType, bool knownOnly, List<CraftData> recipes, out ushort lBestChoice)
    {
        if (lSearchType != CubeType.None)
        {
            lBestChoice = lSearchType;
            return CountHowManyOfOreType(lSearchType);
        }

        int nMostOres = 0;
        lBestChoice = CubeType.None;

        // Only a strictly larger count replaces the choice, so ties keep the type found first.
        // Example: loose type A totalling 3, then a stack of type B totalling 5, picks A first and
        // then B with 5.
        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStorage[i] != CubeType.None)
            {
                if (CubeHelper.IsIngottableOre(maStorage[i]) == true)
                {
                    bool valid = true;

                    if (recipes != null)
                    {
                        valid = false;

                        // A null recipe list accepts every ingottable ore; otherwise the type must
                        // appear as a cost in some recipe.
                        foreach (CraftData ig in recipes)
                        {
                            foreach (CraftCost ig2 in ig.Costs)
                            {
                                if (ig2.CubeType == maStorage[i])
                                {

                                    valid = true;
                                    break;
                                }
                            }

                            if (valid)
                            {
                                break;
                            }
                        }
                    }


                    if (valid)
                    {
                        ushort MinimumTypeValue = TerrainData.GetDefaultValue(maStorage[i]);
                        if (knownOnly == true && WorldScript.mLocalPlayer.mResearch.IsKnown(maStorage[i], MinimumTypeValue) == false)
                        {
                            continue;
                        }

                        int stackCount = CountHowManyOfOreType(maStorage[i]);

                        if (stackCount > nMostOres)
                        {
                            lBestChoice = maStorage[i];
                            nMostOres = stackCount;
                        }
                    }
                }
            }
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maItemInventory[i] != null)
            {
                if (maItemInventory[i].mType == ItemType.ItemCubeStack)
                {
                    if ((maItemInventory[i] as ItemCubeStack).mnAmount > 0)
                    {
                        ItemCubeStack stack = (maItemInventory[i] as ItemCubeStack);
                        if (stack == null)
                        {
                            Debug.LogError("Error stack was null in Contains Ore?");
                        }
                        else
                        {
                            if (WorldScript.mLocalPlayer.mResearch == null)
                            {
                                Debug.LogError("mResearch stack was null in Contains Ore?");
                            }
                            else
                            {
                                if (stack.mnItemID == lBestChoice)
                                {
                                    continue;
                                }

                                if (CubeHelper.IsIngottableOre(stack.mCubeType) == true)
                                {
                                    bool valid = true;

                                    if (recipes != null)
                                    {
                                        valid = false;

                                        foreach (CraftData ig in recipes)
                                        {
                                            foreach (CraftCost ig2 in ig.Costs)
                                            {
                                                if (ig2.CubeType == stack.mCubeType)
                                                {

                                                    valid = true;
                                                    break;
                                                }
                                            }

                                            if (valid)
                                            {
                                                break;
                                            }
                                        }
                                    }


                                    if (valid)
                                    {
                                        if (knownOnly == true && WorldScript.mLocalPlayer.mResearch.IsKnown(stack.mCubeType, 0) == false)
                                        {
                                            continue;
                                        }

                                        int stackCount = CountHowManyOfOreType(stack.mCubeType);

                                        if (stackCount > nMostOres)
                                        {
                                            lBestChoice = stack.mCubeType;
                                            nMostOres = stackCount;
                                        }
                                    }
                                }


                            }
                        }
                    }
                }
            }
        }

        return nMostOres;
    }


    /// <summary>
    /// Removes a single unit of lType, trying loose cubes before cube stacks of any value; returns
    /// false when none is held.
    /// </summary>
    public bool RemoveInventoryCube(ushort lType)
    {
        if (mnStorageUsed == 0)
        {
            return false;
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStorage[i] == lType)
            {
                maStorage[i] = CubeType.None;

                CountFreeSlots();
                MarkDirtyDelayed();

                if (mnStorageUsed == 0)
                {
                    mLastItemAdded = "Empty";
                }

                return true;
            }
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maItemInventory[i] != null)
            {
                if (maItemInventory[i].mType == ItemType.ItemCubeStack)
                {
                    ItemCubeStack lStack = (maItemInventory[i] as ItemCubeStack);

                    if (lStack.mnAmount <= 0)
                    {
                        continue;
                    }

                    if (lStack.mCubeType != lType)
                    {
                        continue;
                    }

                    lStack.mnAmount--;

                    if (lStack.mnAmount <= 0)
                    {
                        maItemInventory[i] = null;
                    }

                    CountFreeSlots();
                    MarkDirtyDelayed();

                    return true;
                }
            }                
        }

         return false;
    }

    /// <summary>
    /// Removes up to amount units and returns how many went. Each slot is checked for a loose cube
    /// of the type (any value), then for a cube stack, marked by item ID -1, of that type and
    /// value. Example: amount 5 with stacks of 3 and 4 empties the first (2 still to remove) and
    /// leaves 2 in the second, returning 5.
    /// </summary>
    public int RemoveInventoryCube(ushort lType, ushort lValue, int amount)
    {
        if (mnStorageUsed == 0)
        {
            return 0;
        }

        int amountToRemove = amount;

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStorage[i] == lType)
            {
                maStorage[i] = CubeType.None;

                amountToRemove--;

                if (amountToRemove == 0)
                {
                    break;
                }
            }

            ItemBase lItem = maItemInventory[i];
            if (lItem != null)
            {
                if (lItem.mnItemID == -1)
                {
                    ItemCubeStack lStack = lItem as ItemCubeStack;

                    if (lStack.mCubeType == lType)
                    {
                        if (lStack.mCubeValue == lValue)
                        {
                            if (lStack.mnAmount <= amountToRemove)
                            {
                                maItemInventory[i] = null;

                                amountToRemove -= lStack.mnAmount;

                                if (amountToRemove == 0)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                lStack.mnAmount -= amountToRemove;

                                amountToRemove = 0;

                                break;
                            }
                        }
                    }
                }
            }
        }

        // Counters and the label are refreshed only when something was removed.
        if (amountToRemove < amount)
        {
            CountFreeSlots();

            MarkDirtyDelayed();

            if (mnStorageUsed == 0)
            {
                mLastItemAdded = "Empty";
            }
        }

        return amount - amountToRemove;
    }
    /// <summary>
    /// Request filters for GetSpecificCube, its round-robin form and the item removal methods; each
    /// method rejects some of these outright.
    /// </summary>
    public enum eRequestType : int 
    {
        eAny  = 0,
        eHighCalorieOnly = 1,
        eGarbage = 2,
        eOreOnly = 3,
        eBarsOnly = 4,
        eAnyCraftedItem = 5,
        eCrystals = 6,
        eBioMass = 7,
        eNone = 8,
        eGems = 9,
        eOrganic = 10,
        eSmeltable = 11,
        eNum = 12,
    }

    /// <summary>
    /// Moves as much of the item as fits into existing stacks of the same type, and what joins no
    /// stack into a free slot, and returns how many units moved.
    /// </summary>
    public int StoreItem(ItemBase itemToUnload)
    {
        // Example: with 10 free and a stack of 15, lTransferAmount is 10. Whatever existing stacks
        // do not absorb is cloned with the leftover count and added, and the source is reduced by
        // that leftover. If that AddItem fails, the leftover is not counted, so the return covers
        // only what the partial stacking took.
        if (mnStorageFree == 0)
        {
            return 0;
        }

        int lItemSize = ItemManager.GetCurrentStackSize(itemToUnload);
        int lTransferAmount = Mathf.Min(lItemSize, mnStorageFree);
        int lAmountRemaining = lTransferAmount;

        for (int i = 0; i < maItemInventory.Length; i++)
        {
            ItemBase item = maItemInventory[i];

            if(item != null && item.mType == itemToUnload.mType)
            {
                // ItemManager.StackPartialItems returns how many units each same-type entry took,
                // bounded by what still remains to move.
                int lPartialCount = ItemManager.StackPartialItems(item, itemToUnload, lAmountRemaining);
                lAmountRemaining -= lPartialCount;

                if(lAmountRemaining == 0)
                {
                    break;
                }
            }
        }

        if (lAmountRemaining > 0)
        {
            ItemBase lNewItem = ItemManager.CloneItem(itemToUnload);
            ItemManager.SetItemCount(lNewItem, lAmountRemaining);
            if (AddItem(lNewItem))
            {
                ItemManager.SetItemCount(itemToUnload, ItemManager.GetCurrentStackSize(itemToUnload) - lAmountRemaining);
                lAmountRemaining = 0;
            }
        }

        CountFreeSlots();

        int lAmountTransferred = lTransferAmount - lAmountRemaining;
        return lAmountTransferred;
    }


    /// <summary>
    /// Shared by both round-robin methods, so a call to either one advances the same position.
    /// </summary>
    int mnRoundRobinOffset = 0;
    /// <summary>
    /// Like GetSpecificCube, except that the scan starts one slot past where the last round-robin
    /// call left off and wraps, and each slot checks its loose cube before its stack. Example:
    /// capacity 10 with offset 7 tries slots 8, 9, 0 and on to 7. eOrganic passes the early checks
    /// but skips every slot, so it returns nothing.
    /// </summary>
    public void GetSpecificCubeRoundRobin(eRequestType lType, out ushort cubeType, out ushort cubeValue)
    {
        if (lType == eRequestType.eNone)
        {
            cubeType = eCubeTypes.NULL;
            cubeValue = 0;
            return;
        }

        if (mnStorageUsed == 0 || lType == eRequestType.eBarsOnly || lType == eRequestType.eAnyCraftedItem)
        {
            cubeType = eCubeTypes.NULL;
            cubeValue = 0;
            return;
        }

        // The offset is stepped before use, so the slot where the previous call ended is tried
        // last this time.
        for (int i = 0; i < mnMaxStorage; i++)
        {
            mnRoundRobinOffset++;
            mnRoundRobinOffset %= mnMaxStorage;

            int j = mnRoundRobinOffset;
            {
                if (maStorage[j] != CubeType.None)
                {
                    if (lType == eRequestType.eOrganic)
                    {

                        continue;
                    }

                    if (lType == eRequestType.eHighCalorieOnly)
                    {
                        if (!CubeHelper.IsHighCalorie(maStorage[j]))
                        {
                            continue;
                        }
                    }
					
                    if (lType == eRequestType.eOreOnly)
                    {
                        if (CubeHelper.IsSmeltableOre(maStorage[j]) == false)
                        {
                            continue;
                        }
                    }

                    if (lType == eRequestType.eGarbage)
                    {
                        if (CubeHelper.IsGarbage(maStorage[j]) == false)
                        {
                            continue;
                        }
                    }

                    if (lType == eRequestType.eCrystals)
                    {
                        if (maStorage[j] != 152)
                        {
                            continue;
                        }
                    }

					if(lType == eRequestType.eGems)
                    {
                        if(maStorage[j] != 162)
                        {
                            continue;
                        }
                    }

                    if (lType == eRequestType.eBioMass)
                    {
                        if (maStorage[j] != 153)
                        {
                            continue;
                        }
                    }

                    if (lType == eRequestType.eSmeltable)
                    {
                        if (!CubeHelper.IsIngottableOre(maStorage[j]))
                        {
                            continue;
                        }
                    }

                    // The type is copied before the removal because RemoveInventoryCube clears the
                    // slot.
                    ushort lCubeType = maStorage[j];

                    RemoveInventoryCube(maStorage[j]);

                    if (mnStorageUsed == 0)
                    {
                        mLastItemAdded = "Empty";
                    }

                    cubeType = lCubeType;
                    cubeValue = TerrainData.GetDefaultValue(lCubeType);
                    return;
                }

				if (maItemInventory[j] == null)
                {
                    continue;
                }

                if (maItemInventory[j].mType != ItemType.ItemCubeStack)
                {
                    continue;
                }

                ItemCubeStack lCubeStack = (maItemInventory[j] as ItemCubeStack);

                if (lType == eRequestType.eOrganic)
                {
                    continue;
                }

                if (lType == eRequestType.eHighCalorieOnly)
                {
                    if (!CubeHelper.IsHighCalorie(lCubeStack.mCubeType))
                    {
                        continue;
                    }
                }

                if (lType == eRequestType.eOreOnly)
                {
                    if (CubeHelper.IsSmeltableOre(lCubeStack.mCubeType) == false)
                    {
                        continue;
                    }
                }

                if (lType == eRequestType.eGarbage)
                {
                    if (CubeHelper.IsGarbage(lCubeStack.mCubeType) == false)
                    {
                        continue;
                    }
                }

                if (lType == eRequestType.eCrystals)
                {
                    if (lCubeStack.mCubeType != eCubeTypes.OreCrystal)
                    {
                        continue;
                    }
                }

                if(lType == eRequestType.eGems)
                {
                    if(lCubeStack.mCubeType != eCubeTypes.Crystal)
                    {
                        continue;
                    }
                }

                if (lType == eRequestType.eBioMass)
                {
                    if (lCubeStack.mCubeType != eCubeTypes.OreBioMass)
                    {
                        continue;
                    }
                }

                if (lType == eRequestType.eSmeltable)
                {
                    if (!CubeHelper.IsIngottableOre(lCubeStack.mCubeType))
                    {
                        continue;
                    }
                }

                // RemoveInventoryCube scans from slot 0, so the unit may come from a loose cube of
                // this type or an earlier matching stack rather than slot j.
                RemoveInventoryCube(lCubeStack.mCubeType, lCubeStack.mCubeValue, 1);

                if (mnStorageUsed == 0)
                {
                    mLastItemAdded = "Empty";
                }

                cubeType = lCubeStack.mCubeType;
                cubeValue = lCubeStack.mCubeValue;

                return;
            }
        }
        cubeType = eCubeTypes.NULL;
        cubeValue = 0;
    }

    /// <summary>
    /// Takes one cube that matches the request, loose cubes first, scanning from slot 0. Loose
    /// cubes come back with the default value for their type. It returns type 0 when the hopper is
    /// empty, the request is eNone, bars, crafted items or organics, or nothing matches.
    /// </summary>
    public void GetSpecificCube(eRequestType lType, out ushort cubeType, out ushort cubeValue)
    {
        if (lType == eRequestType.eNone)
        {
            cubeType = eCubeTypes.NULL;
            cubeValue = 0;
            return;
        }

        if (mnStorageUsed == 0 || lType == eRequestType.eBarsOnly || lType == eRequestType.eAnyCraftedItem || lType == eRequestType.eOrganic)
        {
            cubeType = eCubeTypes.NULL;
            cubeValue = 0;
            return;
        }

        // Loose cubes in every slot are tried before any stack.
        for (int j = 0; j < mnMaxStorage; j++)
        {
            if (maStorage[j] != CubeType.None)
            {
                if (lType == eRequestType.eHighCalorieOnly)
                {
                    if (!CubeHelper.IsHighCalorie(maStorage[j]))
                    {
                        continue;
                    }
                }

                if (lType == eRequestType.eOreOnly)
                {
                    if (CubeHelper.IsSmeltableOre(maStorage[j]) == false)
                    {
                        continue;
                    }
                }

                if (lType == eRequestType.eGarbage)
                {
                    if (CubeHelper.IsGarbage(maStorage[j]) == false)
                    {
                        continue;
                    }
                }

                // eCrystals, eGems and eBioMass each match a single cube type; loose cubes are
                // compared with numeric codes and stacks with named eCubeTypes constants.
                if (lType == eRequestType.eCrystals)
                {
                    if (maStorage[j] != 152)
                    {
                        continue;
                    }
                }

                if(lType == eRequestType.eGems)
                {
                    if(maStorage[j] != 162)
                    {
                        continue;
                    }
                }

                if (lType == eRequestType.eBioMass)
                {
                    if (maStorage[j] != 153)
                    {
                        continue;
                    }
                }

                if (lType == eRequestType.eSmeltable)
                {
                    if (!CubeHelper.IsIngottableOre(maStorage[j]))
                    {
                        continue;
                    }
                }

                ushort lCubeType = maStorage[j];

                // The earliest loose cube of this type is the one RemoveInventoryCube clears,
                // which is slot j itself because earlier slots were already passed over.
                RemoveInventoryCube(maStorage[j]);

                if (mnStorageUsed == 0)
                {
                    mLastItemAdded = "Empty";
                }

                cubeType = lCubeType;
                cubeValue = TerrainData.GetDefaultValue(lCubeType);
                return;
            }
        }

        for (int j = 0; j < mnMaxStorage; j++)
        {
            if (maItemInventory[j] == null)
            {
                continue;
            }


            if (maItemInventory[j].mType != ItemType.ItemCubeStack)
            {
                continue;
            }

            ItemCubeStack lCubeStack = (maItemInventory[j] as ItemCubeStack);

            if (lType == eRequestType.eHighCalorieOnly)
            {
                if (!CubeHelper.IsHighCalorie(lCubeStack.mCubeType))
                {
                    continue;
                }
            }

            if (lType == eRequestType.eOreOnly)
            {
                if (CubeHelper.IsSmeltableOre(lCubeStack.mCubeType) == false)
                {
                    continue;
                }
            }

            if (lType == eRequestType.eGarbage)
            {
                if (CubeHelper.IsGarbage(lCubeStack.mCubeType) == false)
                {
                    continue;
                }
            }

            if (lType == eRequestType.eCrystals)
            {
                if (lCubeStack.mCubeType != eCubeTypes.OreCrystal)
                {
                    continue;
                }
            }

            if(lType == eRequestType.eGems)
            {
                if(lCubeStack.mCubeType != eCubeTypes.Crystal)
                {
                    continue;
                }
            }

            if (lType == eRequestType.eBioMass)
            {
                if (lCubeStack.mCubeType != eCubeTypes.OreBioMass)
                {
                    continue;
                }
            }

            if (lType == eRequestType.eSmeltable)
            {
                if (!CubeHelper.IsIngottableOre(lCubeStack.mCubeType))
                {
                    continue;
                }
            }

            // Removes one unit of this type and value, scanning from slot 0; as loose cubes were
            // all rejected above, it comes from the first matching stack.
            RemoveInventoryCube(lCubeStack.mCubeType, lCubeStack.mCubeValue, 1);

            if (mnStorageUsed == 0)
            {
                mLastItemAdded = "Empty";
            }

            cubeType = lCubeStack.mCubeType;
            cubeValue = lCubeStack.mCubeValue;

            return;
        }

        cubeType = eCubeTypes.NULL;
        cubeValue = 0;
    }

    /// <summary>
    /// Takes one unit from the first cube stack that matches lItem's type and value, or with
    /// lbInvertSearch the first that differs in either. Loose cubes are never taken. Returns null
    /// when the hopper is empty or nothing matches.
    /// </summary>
    public ItemBase RemoveSingleSpecificCubeStack(ItemCubeStack lItem, bool lbInvertSearch = false)
    {
        if (lItem == null)
        {
            Debug.LogError("There's probably a good reason why RemoveSingleSpecificCubeStack is looking for a null Item");
            return null;
        }

        if (mnStorageUsed == 0)
        {
            return null;
        }

        for (int j = 0; j < mnMaxStorage; j++)
        {
            if (maItemInventory[j] == null)
            {
                continue;
            }

            if (maItemInventory[j].mType != ItemType.ItemCubeStack)
            {
                continue;
            }

            ItemCubeStack lCubeStack = (maItemInventory[j] as ItemCubeStack);

            bool lbIsValid = false;
            if (lbInvertSearch == false)
            {
                if (lCubeStack.mCubeType == lItem.mCubeType && lCubeStack.mCubeValue == lItem.mCubeValue)
                {
                    lbIsValid = true;
                }
            }
            else
            {
                if (lCubeStack.mCubeType != lItem.mCubeType)
                {
                    lbIsValid = true;
                }
                if (lCubeStack.mCubeValue != lItem.mCubeValue)
                {
                    lbIsValid = true;
                }
            }

            if (lbIsValid)
            {
                ItemBase item = DecrementInventorySlot(j);
                if (item != null)
                {
                    CountFreeSlots();
                    MarkDirtyDelayed();

                    return item;
                }
            }
        }

        return null;
    }


    /// <summary>
    /// Takes one unit from the first entry with the given item ID, or with lbInvertSearch the first
    /// entry with any other ID. Any entry type can be taken, since only the ID is compared; -1 is
    /// logged and refused.
    /// </summary>
    public ItemBase RemoveSingleSpecificItemByID(int lnItemID, bool lbInvertSearch = false)
    {
        if (lnItemID == -1)
        {
            Debug.LogError("There's probably a good reason why RemoveSingleSpecificItemByID is looking for ItemID -1");
            return null;
        }

        if (mnStorageUsed == 0)
        {
            return null;
        }

        for (int j = 0; j < mnMaxStorage; j++)
        {
            if (maItemInventory[j] == null)
            {
                continue;
            }

            if (lbInvertSearch == true)
            {
                if (maItemInventory[j].mnItemID != lnItemID)
                {
                    ItemBase item = DecrementInventorySlot(j);
                    if (item != null)
                    {
                        CountFreeSlots();
                        MarkDirtyDelayed();

                        return item;
                    }
                }
            }
            else
            {
                if (maItemInventory[j].mnItemID == lnItemID)
                {
                    ItemBase item = DecrementInventorySlot(j);
                    if (item != null)
                    {
                        CountFreeSlots();
                        MarkDirtyDelayed();

                        return item;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Round-robin removal of one unit from any entry type, cube stacks included; loose cubes are
    /// never taken. eNone, eHighCalorieOnly, eOreOnly and eGarbage return null at once. eAny takes
    /// the next occupied slot, and other types go through IsRequestedItem, which accepts nothing
    /// for eCrystals, eGems, eBioMass or eSmeltable.
    /// </summary>
    public ItemBase RemoveSingleSpecificItemOrCubeRoundRobin(eRequestType lType)
    {
        if (lType == eRequestType.eNone)
        {
            return null;
        }

        if (lType == eRequestType.eHighCalorieOnly)
        {
            return null;
        }

        if (lType == eRequestType.eOreOnly)
        {
            return null;
        }

        if (lType == eRequestType.eGarbage)
        {
            return null;
        }

        ItemBase lNewItem = null;
		
        for (int i = 0; i < mnMaxStorage; i++)
        {
            mnRoundRobinOffset++;
            mnRoundRobinOffset %= mnMaxStorage;

            int j = mnRoundRobinOffset;
            {
                if (maItemInventory[j] == null)
                {
                    continue;
                }

                if (lType == eRequestType.eAny || IsRequestedItem(maItemInventory[j], lType))
                {
                    lNewItem = DecrementInventorySlot(j);
                    if (lNewItem != null)
                    {
                        CountFreeSlots();
                        MarkDirtyDelayed();

                        return lNewItem;
                    }
                }
            }
        }
        return lNewItem;
    }

    /// <summary>
    /// The item filters of both removals: eOrganic takes ItemStacks with IDs 4000 to 4101,
    /// eBarsOnly the listed bar IDs, eAnyCraftedItem ItemStacks and resource, durability and charge
    /// items.
    /// </summary>
    bool IsRequestedItem(ItemBase lItem, eRequestType lType)
    {
        int itemId = lItem.mnItemID;

        if (lType == eRequestType.eOrganic)
        {
            return lItem.mType == ItemType.ItemStack && itemId >= 4000 && itemId <= 4101;
        }

        if (lType == eRequestType.eBarsOnly)
        {
            return lItem.mType == ItemType.ItemStack && (itemId == ItemEntries.CopperBar || itemId == ItemEntries.TinBar || itemId == ItemEntries.IronBar || itemId == ItemEntries.LithiumBar || itemId == ItemEntries.GoldBar || itemId == ItemEntries.NickelBar || itemId == ItemEntries.TitaniumBar);
        }

        if (lType == eRequestType.eAnyCraftedItem)
        {
            return lItem.mType == ItemType.ItemStack || lItem.mType == ItemType.ItemSingle || lItem.mType == ItemType.ItemDurability || lItem.mType == ItemType.ItemCharge;
        }

        return false;
    }

    /// <summary>
    /// Takes one unit from the first slot that eAny or the item filters accept.
    /// </summary>
    public ItemBase RemoveSingleSpecificItemOrCube(eRequestType lType)
    {
        // The same four request types are refused as in the round-robin version.
        if (lType == eRequestType.eNone)
        {
            return null;
        }

        if (lType == eRequestType.eHighCalorieOnly)
        {
            return null;
        }

        if (lType == eRequestType.eOreOnly)
        {
            return null;
        }

        if (lType == eRequestType.eGarbage)
        {
            return null;
        }

        ItemBase lNewItem = null;

        for (int j = 0; j < mnMaxStorage; j++)
        {


            if (maItemInventory[j] == null)
            {
                continue;
            }

            if (lType == eRequestType.eAny || IsRequestedItem(maItemInventory[j], lType))
            {
                lNewItem = DecrementInventorySlot(j);
                if (lNewItem != null)
                {
                    CountFreeSlots();
                    MarkDirtyDelayed();

                    return lNewItem;
                }

                // A slot that yields nothing, such as an ItemStack of zero, is passed over and the
                // scan goes on.
                continue;
            }

        }
        return lNewItem;
    }


    /// <summary>
    /// Same as RemoveSingleSpecificItemOrCube but cube stacks are skipped, so eAny returns a unit
    /// of the first non-cube entry.
    /// </summary>
    public ItemBase RemoveSingleSpecificItem(eRequestType lType)
    {
        if (lType == eRequestType.eNone)
        {
            return null;
        }

        if (lType == eRequestType.eHighCalorieOnly)
        {
            return null;
        }

        if (lType == eRequestType.eOreOnly)
        {
            return null;
        }

        if (lType == eRequestType.eGarbage)
        {
            return null;
        }

        ItemBase lNewItem = null;

        for (int j = 0; j < mnMaxStorage; j++)
        {


            if (maItemInventory[j] == null)
            {
                continue;
            }


            if (maItemInventory[j].mType == ItemType.ItemCubeStack)
            {
                continue;
            }

            if (lType == eRequestType.eAny || IsRequestedItem(maItemInventory[j], lType))
            {
                lNewItem = DecrementInventorySlot(j);
                if (lNewItem != null)
                {
                    CountFreeSlots();
                    MarkDirtyDelayed();

                    return lNewItem;
                }

                continue;
            }

        }
        return lNewItem;
    }

    /// <summary>
    /// Takes one unit from slot i, which must be occupied. A cube stack, or an ItemStack above one,
    /// hands back a clone with amount 1 and keeps the rest. An ItemStack of one, or any other item
    /// type, is handed over as the instance itself and the slot is cleared. An ItemStack of zero
    /// returns null and changes nothing.
    /// </summary>
    ItemBase DecrementInventorySlot(int i)
    {
        ItemBase lNewItem = null;

        if (maItemInventory[i].mType == ItemType.ItemCubeStack)
        {
            ItemBase lItemBase = maItemInventory[i];
            ItemCubeStack lCubeStack = lItemBase as ItemCubeStack;
            lNewItem = ItemManager.CloneItem(lItemBase);

            (lNewItem as ItemCubeStack).mnAmount = 1;

            lCubeStack.mnAmount--;

            // A cube stack is cleared at zero so the slot counts as empty.
            if (lCubeStack.mnAmount <= 0)
            {
                maItemInventory[i] = null;
            }

            CountFreeSlots();
            MarkDirtyDelayed();

            return lNewItem;

        }
        else
        {
            ItemStack lStack = maItemInventory[i] as ItemStack;

            if (lStack != null)
            {
                if ((maItemInventory[i] as ItemStack).mnAmount == 0)
                {
                    return null;
                }

                if ((maItemInventory[i] as ItemStack).mnAmount > 1)
                {
                    (maItemInventory[i] as ItemStack).mnAmount--;
                    lNewItem = ItemManager.CloneItem(maItemInventory[i]);
                    (lNewItem as ItemStack).mnAmount = 1;

                    CountFreeSlots();
                    MarkDirtyDelayed();

                    return lNewItem;
                }

                lNewItem = maItemInventory[i];
                maItemInventory[i] = null;
                CountFreeSlots();
                MarkDirtyDelayed();

                return lNewItem;
            }

            lNewItem = maItemInventory[i];
            maItemInventory[i] = null;
            CountFreeSlots();
            MarkDirtyDelayed();

            return lNewItem;
        }
    }

    /// <summary>
    /// Hands over the whole first entry, stack and all, and pushes a network update at once; loose
    /// cubes are not considered.
    /// </summary>
    public ItemBase RemoveFirstInventoryItem()
    {
        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maItemInventory[i] != null)
            {
                ItemBase lItem = maItemInventory[i];
                maItemInventory[i] = null;

                CountFreeSlots();
                MarkDirtyDelayed();

                if (mnStorageUsed == 0)
                {
                    mLastItemAdded = "Empty";
                }

                RequestImmediateNetworkUpdate();

                return lItem;
            }
        }

        return null;
    }

    /// <summary>
    /// Takes one unit from the first item entry, falling back to loose cubes only when no item
    /// entries remain. A loose cube comes back as a one-cube stack with its type's default value.
    /// An empty hopper is only logged; the scans then find nothing and return null.
    /// </summary>
    public ItemBase RemoveFirstInventoryItemOrDecrementStack()
    {
        if (mnStorageUsed == 0)
        {
            Debug.LogError("Attempted to remove item but hopper was empty - are you dumb?");
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maItemInventory[i] != null)
            {
                // The clone is what the caller receives: for stacks its amount is set to 1 and the
                // original loses one, while any other item type is returned as a clone and its
                // slot cleared.
                ItemBase lItem = ItemManager.CloneItem(maItemInventory[i]);

                if (lItem.mType == ItemType.ItemStack)
                {
                    (lItem as ItemStack).mnAmount = 1;

                    (maItemInventory[i] as ItemStack).mnAmount--;

                    if ((maItemInventory[i] as ItemStack).mnAmount <= 0)
                    {
                        maItemInventory[i] = null;
                    }
                }
                else if (lItem.mType == ItemType.ItemCubeStack)
                {
                    (lItem as ItemCubeStack).mnAmount = 1;
                    (maItemInventory[i] as ItemCubeStack).mnAmount--;

                    if ((maItemInventory[i] as ItemCubeStack).mnAmount <= 0)
                    {
                        maItemInventory[i] = null;
                    }
                }
                else
                {
                    maItemInventory[i] = null;
                }

                CountFreeSlots();
                MarkDirtyDelayed();

                if (mnStorageUsed == 0)
                {
                    mLastItemAdded = "Empty";
                }

                return lItem;
            }
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStorage[i] != CubeType.None)
            {
                ItemBase lItem = ItemManager.SpawnCubeStack(maStorage[i], TerrainData.GetDefaultValue(maStorage[i]), 1);
                Debug.LogWarning("SH returning cubestack as item!");

                maStorage[i] = CubeType.None;

                CountFreeSlots();
                MarkDirtyDelayed();

                if (mnStorageUsed == 0)
                {
                    mLastItemAdded = "Empty";
                }

                return lItem;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes up to count units with one item ID, in slot order, and returns the number removed.
    /// An ItemStack gives up its amount and is cleared when fully taken. Every other entry type, a
    /// cube stack included after its logged error, is removed whole and counts as one. Example:
    /// count 5 with stacks of 3 and 4 clears the first and leaves 2 in the second, returning 5.
    /// </summary>
    public int RemoveInventoryItem(int itemID, int count)
    {
        int lRemove = 0;
        for (int i = 0; i < mnMaxStorage; i++)
        {
            ItemBase lItem = maItemInventory[i];
            if (lItem == null)
            {
                continue;
            }

            if (lItem.mnItemID != itemID)
            {
                continue;
            }

            if (lItem.mType == ItemType.ItemCubeStack)
            {
                Debug.LogError("Errror, RemoveInventoryItem does not support cubestacks");
            }

            if (lItem.mType == ItemType.ItemStack)
            {
                ItemStack lStack = lItem as ItemStack;

                if (lStack.mnAmount <= (count - lRemove))
                {
                    lRemove += lStack.mnAmount;
                    lStack.mnAmount = 0;
                    maItemInventory[i] = null;
                }
                else
                {
                    lStack.mnAmount -= (count - lRemove);
                    lRemove = count;
                }
            }
            else // remove the one and whole itemstack
            {
                lRemove++;
                maItemInventory[i] = null;
            }

            if (lRemove >= count)
            {
                break;
            }

        }

        if (lRemove > 0)
        {
            CountFreeSlots();
            MarkDirtyDelayed();

            if (mnStorageUsed == 0)
            {
                mLastItemAdded = "Empty";
            }
        }
        return lRemove;
    }

    /// <summary>
    /// Moves up to amountToExtract units into cargoList via ItemManager.FitCargo, front to back.
    /// Whole entries go as they are and their slot is cleared; the entry that would overshoot is
    /// split, keeping the rest here and sending a clone with the needed count. Example: extracting
    /// 10 from stacks of 4 and 8 sends the 4 whole and a clone of 6, leaves 2, and returns 10.
    /// Loose cubes are not unloaded.
    /// </summary>
    public int UnloadToList(List<ItemBase> cargoList, int amountToExtract)
    {
        int amountRemaining = amountToExtract;

        for (int i = 0; i < maItemInventory.Length; i++)
        {
            ItemBase item = maItemInventory[i];

            // Entries whose stack size is zero or less are passed over.
            int stackAmount = ItemManager.GetCurrentStackSize(item);

            if (stackAmount > 0)
            {
                if (stackAmount > amountRemaining)
                {
                    ItemManager.SetItemCount(item, stackAmount - amountRemaining);

                    ItemBase newItem = ItemManager.CloneItem(item);
                    ItemManager.SetItemCount(newItem, amountRemaining);

                    ItemManager.FitCargo(cargoList, newItem);

                    CountFreeSlots();
                    MarkDirtyDelayed();
                    return amountToExtract;
                }
                else
                {
                    amountRemaining -= stackAmount;

                    ItemManager.FitCargo(cargoList, item);
                    maItemInventory[i] = null;

                    if (amountRemaining == 0)
                    {
                        break;
                    }
                }
            }
        }

        CountFreeSlots();
        MarkDirtyDelayed();
        return amountToExtract - amountRemaining;
    }

    public override bool ShouldSave()
    {
        return true;
    }

    /// <summary>
    /// Layout: mnMaxStorage loose cube types, permissions as int, the hoover flag, three zero
    /// bytes, mnMaxStorage as int, power, temperature, three zero ints, then mnMaxStorage
    /// serialised items. Read consumes exactly this order, so any change must be made in both.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        for (int i = 0; i < mnMaxStorage; i++)
        {
            writer.Write(maStorage[i]);
        }

        writer.Write((int)mPermissions);
        writer.Write(mbHooverOn);

        int lnDoNotUse = 0;
        writer.Write((byte)0);

        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write(mnMaxStorage); // write max storage for future change over/upgraded
        writer.Write(mrCurrentPower);
        writer.Write(mrCurrentTemperature);
        writer.Write(lnDoNotUse);
        writer.Write(lnDoNotUse);
        writer.Write(lnDoNotUse);

        for (int i = 0; i < mnMaxStorage; i++)
        {
            ItemFile.SerialiseItem(maItemInventory[i], writer);
        }
    }

    /// <summary>
    /// Reads the Write layout back. The entry counts come from the mnMaxStorage set by the
    /// constructor's variant, not from the stored value, which is read and discarded; the arrays
    /// hold 100 entries, covering every variant's capacity.
    /// </summary>
    public override void Read(BinaryReader reader, int entityVersion)
    {
        int nLastFoundStorage = -1;
        for (int i = 0; i < mnMaxStorage; i++)
        {
            maStorage[i] = reader.ReadUInt16();
            if (maStorage[i] != CubeType.None)
            {
                nLastFoundStorage = i;
            }
        }

        ePermissions lOldPermissions = mPermissions;

        mPermissions = (ePermissions)reader.ReadInt32();

        // On a live load (not validation only) on a client, a linked hopper within 32 units whose
        // permission changed shows the new value as floating text.
        if (mSegment.mbValidateOnly == false)
        {
            if (NetworkManager.mbClientRunning)
            {
                if (FloatingCombatTextManager.instance != null)
                {
                    if (mbLinkedToGO == true)
                    {
                        if (mPermissions != lOldPermissions)
                        {
                            if (mDistanceToPlayer < 32.0f)
                            {
                                FloatingCombatTextInstance lInstance = FloatingCombatTextManager.instance.QueueText(mnX, mnY + 1, mnZ, 1.0f, mPermissions.ToString(), Color.cyan, 1.5f);
                                lInstance.mrStartRadiusRand = 0.25f;
                            }
                        }
                    }
                }
            }
        }

        mbHooverOn = reader.ReadBoolean();
        reader.ReadByte();
        reader.ReadByte();
        reader.ReadByte();
        reader.ReadInt32();
        mrCurrentPower = reader.ReadSingle();
        mrCurrentTemperature = reader.ReadSingle();
        // Temperature is clamped to -1000 to 1000; NaN fails both comparisons and passes through
        // them, which is why it has its own check.
        if (mrCurrentTemperature > 1000.0f)
        {
            mrCurrentTemperature = 1000.0f;
        }

        if (mrCurrentTemperature < -1000.0f)
        {
            mrCurrentTemperature = -1000.0f;
        }

        if (float.IsNaN(mrCurrentTemperature))
        {
            mrCurrentTemperature = 0.0f;
        }

        if (float.IsInfinity(mrCurrentTemperature))
        {
            mrCurrentTemperature = 0.0f;
        }
        reader.ReadInt32();
        reader.ReadInt32();
        reader.ReadInt32();

        // Counts the loose cubes now, so the version 0 path returns with valid counters.
        CountFreeSlots();

        if(entityVersion == 0)
        {
            return;
        }

        int nLastFoundContent = -1;

        for (int i = 0; i < mnMaxStorage; i++)
        {
            maItemInventory[i] = ItemFile.DeserialiseItem(reader);

            if (maItemInventory[i] != null)
            {
                nLastFoundContent = i;
            }
        }

        CountFreeSlots();

        // The label is rebuilt from the last occupied item slot, or failing that the last loose
        // cube, naming it only if researched.
        if (mSegment.mbValidateOnly == false)
        {
            if (nLastFoundContent >= 0)
            {
                ItemBase lItem = maItemInventory[nLastFoundContent];
                if (WorldScript.mbHasPlayer == true)
                {
                    if (WorldScript.mLocalPlayer.mResearch != null && WorldScript.mLocalPlayer.mResearch.IsKnown(lItem) == true)
                    {
                        mLastItemAdded = ItemManager.GetItemName(lItem);
                    }
                    else
                    {
                        mLastItemAdded = "Unknown Material";
                    }
                }
            }
            else if (nLastFoundStorage >= 0)
            {
                if (WorldScript.mLocalPlayer == null || WorldScript.mLocalPlayer.mResearch == null || WorldScript.mLocalPlayer.mResearch.IsKnown(maStorage[nLastFoundStorage], 0) == true)
                {
                    mLastItemAdded = TerrainData.GetNameForValue(maStorage[nLastFoundStorage], 0);
                }
                else
                {
                    mLastItemAdded = "Unknown Material";
                }
            }
        }

        mbForceHoloUpdate = true;
        mbForceTextUpdate = true;
    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    /// <summary>
    /// Advances to the next permission, wrapping from Locked to AddAndRemove through RemoveOnly and
    /// AddOnly. It then saves, redraws text and holo, pushes a network update and shows the new
    /// name as floating text.
    /// </summary>
    public void TogglePermissions()
    {
        mPermissions = (ePermissions)(mPermissions + 1);
        if (mPermissions == ePermissions.eNumPermissions)
        {
            mPermissions = ePermissions.AddAndRemove;
        }

        MarkDirtyDelayed();
        mbForceTextUpdate = true;
        mbForceHoloUpdate = true;
        RequestImmediateNetworkUpdate();

        FloatingCombatTextInstance lInstance =FloatingCombatTextManager.instance.QueueText(mnX, mnY + 1, mnZ, 1.0f, mPermissions.ToString(), Color.green, 1.5f);
        lInstance.mrStartRadiusRand = 0.25f;
    }

    /// <summary>
    /// Flips the hoover flag, saving it and sending it over the network; the particles follow
    /// through UpdateHooverEmission.
    /// </summary>
    public void ToggleHoover()
    {
        mbHooverOn = !mbHooverOn;
        MarkDirtyDelayed();
        mbForceTextUpdate = true;
        RequestImmediateNetworkUpdate();
    }

    /// <summary>
    /// Server-side drop of the contents where the hopper stood: each loose cube as a one-cube stack
    /// with its type's default value, each item entry as it is. Each drop gets a random velocity
    /// with components from -0.5 up to 0.5. Item slots are cleared while loose cube slots are left
    /// as they are.
    /// </summary>
    public override void OnDelete()
    {
        if (WorldScript.mbIsServer == false)
        {
            return;
        }

        System.Random lRandom = new System.Random();

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if(maStorage[i] != CubeType.None)
            {
                Vector3 lVel = new Vector3(((float)lRandom.NextDouble() - 0.5f), ((float)lRandom.NextDouble() - 0.5f), ((float)lRandom.NextDouble() - 0.5f));

                ItemManager.DropNewCubeStack(maStorage[i], TerrainData.GetDefaultValue(maStorage[i]), 1, mnX, mnY, mnZ, lVel);
            }

            if(maItemInventory[i] != null)
            {
                Vector3 lVel = new Vector3(((float)lRandom.NextDouble() - 0.5f), ((float)lRandom.NextDouble() - 0.5f), ((float)lRandom.NextDouble() - 0.5f));

                if (maItemInventory[i].mType == ItemType.ItemCubeStack)
                {
                    Debug.LogWarning("Dropping " + i + ". Count" + (maItemInventory[i] as ItemCubeStack).mnAmount);
                }

                ItemManager.instance.DropItem(maItemInventory[i], mnX, mnY, mnZ, lVel);
                maItemInventory[i] = null;
            }
        }
    }

    /// <summary>
    /// Power capacity minus stored power, e.g. 500 - 450 = 50 for a cryo hopper holding 450.
    /// </summary>
    public float GetRemainingPowerCapacity()
    {
        return mrMaxPower - mrCurrentPower;
    }

    /// <summary>
    /// Fixed at 500 for every variant.
    /// </summary>
    public float GetMaximumDeliveryRate()
    {
        return 500.0f;
    }

    public float GetMaxPower()
    {
        return mrMaxPower;
    }

    /// <summary>
    /// Accepts any amount but stores at most the remaining capacity, and reports true either way.
    /// Example: a cryo hopper at 450 of 500 offered 100 stores 50.
    /// </summary>
    public bool DeliverPower(float amount)
    {
        // The capacitor has enough space but for some reason the power deliver exceeds the remaining space capacity
        if (amount > GetRemainingPowerCapacity())
        {
            amount = GetRemainingPowerCapacity();
        }

        mrCurrentPower += amount;

        MarkDirtyDelayed();

        return true;
    }

    /// <summary>
    /// Only the cryo and motorised variants ask for power; all others report false.
    /// </summary>
    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        if (mValue == CRYO_HOPPER)
        {
            return true;
        }

        if (mValue == MOTORISED_HOPPER)
        {
            return true;
        }


        return false;
    }

    /// <summary>
    /// The holobase view uses the preview cube and requests per-update callbacks, which land in
    /// HolobaseUpdate.
    /// </summary>
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters creationParameters = new HolobaseEntityCreationParameters(this);
        creationParameters.RequiresUpdates = true;
        creationParameters.AddVisualisation(holobase.mPreviewCube);
        return holobase.CreateHolobaseEntity(creationParameters);
    }

    /// <summary>
    /// Shows white when full and green otherwise.
    /// </summary>
    public override void HolobaseUpdate(Holobase holobase, HoloMachineEntity holoMachineEntity)
    {
        if (mnStorageFree == 0)
        {
            holobase.SetColour(holoMachineEntity.VisualisationObjects[0], Color.white);
        }
        else
        {
            holobase.SetColour(holoMachineEntity.VisualisationObjects[0], Color.green);
        }
    }
}
