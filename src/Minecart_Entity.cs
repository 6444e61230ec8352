/*
 * Simulates a rail cart mob that moves block by block along track cubes, stops at control cubes to
 * load or unload items through a MinecartStation, and is saved and restored with its cargo. Each
 * MobUpdate adjusts mrSpeed for slope, boost and target speed, lets ConfigSpeedTicks split it into
 * sub-steps, and runs UpdateMove once per sub-step. UpdateMove advances mBlockOffset and calls
 * MoveToNewVox whenever the offset passes a whole block. MoveToNewVox reads the cubes below the
 * new block through GetCube, which records the segment it used in mPrevGetSeg, and then steers the
 * cart, claims a station or drops it via RemoveCart. UpdateLoadStatus trades one item per update
 * with the claimed station and calls LeaveStation when it is done.
 */
using UnityEngine;
using System.Collections.Generic;

public class Minecart_Entity : MobEntity
{
    public Minecart_Entity(eMinecartType leType) : base(MobType.Minecart, SpawnableObjectEnum.Minecart_T1)
    {
        // Static counter shared by all carts; it is incremented once per constructed cart and
        // never read here.
        MineCartID++;
        rand = new System.Random();
        // Starting speed before ConfigSpeedTicks runs; 0.17345 * 0.333 truncates to 0, so the cart
        // begins with one sub-step per update.
        mrSpeed = 0.17345f;
        mrSpeedScalar = 1.0f;
        meType = leType;

        // The three checks pick the mob type from the cart tier; SetStatsFromType below must run
        // after meType is set, because it reads it.
        if (meType == eMinecartType.Basic)
        {
            mType = MobType.Minecart;
        }

        if (meType == eMinecartType.Fast)
        {
            mType = MobType.Minecart_T2;
        }
        
        if (meType == eMinecartType.Large)
        {
            mType = MobType.Minecart_T3;
        }

        SetStatsFromType();

        // Random.Next excludes its upper bound, so the factor is 0.95 to 1.04; a Fast cart (scalar
        // 2) gets a target of 1.90 to 2.08.
        mrTargetSpeed = rand.Next(95, 105) / 100.0f * mrSpeedScalar;

        if (WorldScript.meGameMode == eGameMode.eArena)
        {
            mrTargetSpeed = 5.0f;
        }

        ConfigSpeedTicks();
        mnHealth = 1;
        // Fixed at 100 slots so both tiers fit (25 or 50) and Write/Read can always serialise
        // exactly 100 entries; only the first mnMaxStorage slots are ever filled.
        maStoredItems = new ItemBase[100];
        meLoadState = eLoadState.eTravelling;
        mbHostile = false;
        maCartPositions = new ConcurrentQueue<Vector8>();

        DoThreadedRaycastVis = true;
        MaxRayCastVis = 64.0f;

    }

    /// <summary>
    /// Chooses the spawned object from the tier before the base class creates it, so the visual
    /// matches meType rather than the Minecart_T1 passed to the base constructor.
    /// </summary>
    public override void SpawnGameObject()
    {

        if (meType == eMinecartType.Basic)
        {
            mObjectType = SpawnableObjectEnum.Minecart_T1;
        }

        if (meType == eMinecartType.Fast)
        {
            mObjectType = SpawnableObjectEnum.Minecart_T2;
        }

        if (meType == eMinecartType.Large)
        {
            mObjectType = SpawnableObjectEnum.Minecart_T3;
        }

        base.SpawnGameObject();
    }

    /// <summary>
    /// Sets speed scalar and capacity from meType. Basic is 1x speed and 25 slots, Fast 2x and 25,
    /// Large 1x and 50. It is called from both the constructor and Read, so a loaded cart's
    /// capacity comes from its type.
    /// </summary>
    void SetStatsFromType()
    {
        if (meType == eMinecartType.Basic)
        {
            mrSpeedScalar = 1.0f;
            mnMaxStorage = 25;
        }

        if (meType == eMinecartType.Fast)
        {
            mrSpeedScalar = 2.0f;
            mnMaxStorage = 25;
        }

        if (meType == eMinecartType.Large)
        {
            mrSpeedScalar = 1.0f;
            mnMaxStorage = 50;
        }
    }

    public enum eMinecartType
    {
        Basic,
        Fast,
        Large,
    }

    /// <summary>
    /// Splits mrSpeed into sub-steps so that each UpdateMove call advances less than one block.
    /// Example: mrSpeed 5 gives (int)(1.665)=1, plus one is 2 sub-steps of 2.5, each moving 2.5 *
    /// 0.333 = 0.83 of a block. For any positive speed, speed*0.333/(floor(speed*0.333)+1) stays
    /// below 1.
    /// </summary>
    void ConfigSpeedTicks()
    {
        float lWantedTickSpeed = 0.333f;

        mnUpdatesPerTick = (int)(mrSpeed * lWantedTickSpeed);
        mnUpdatesPerTick++;

        // Keeps at least one sub-step if the truncated product is negative.
        if (mnUpdatesPerTick < 1)
        {
            mnUpdatesPerTick = 1;
        }

        mrSpeedPerTick = mrSpeed / (float)mnUpdatesPerTick;
    }

    /// <summary>
    /// Speed that mrSpeed eases toward. A value of 0 means stopped at a station, and LeaveStation
    /// rerolls it.
    /// </summary>
    float mrTargetSpeed;
    public int mnMaxStorage = 25;
    /// <summary>
    /// Count of occupied slots, kept in step with maStoredItems by StoreItem, RetrieveItem and
    /// Read.
    /// </summary>
    public int mnUsedStorage;
    ItemBase[] maStoredItems;
    eMinecartType meType;
    float mrSpeedScalar = 1.0f;
    /// <summary>
    /// Seconds since the cart last moved a block or last took an item. Stations that do not wait
    /// for a full load release the cart once it exceeds 300.
    /// </summary>
    float mrLoadTimer;
    /// <summary>
    /// Station currently claimed for loading or unloading; it is non-null only while meLoadState is
    /// eLoading or eUnloading.
    /// </summary>
    MinecartStation mStation;
    public eLoadState meLoadState;

    public enum eLoadState
    {
        eTravelling,
        eLoading,
        eUnloading,
        eCharging,
    }

    System.Random rand;
    static int MineCartID;

    public float mrSpeed = 1.0f;

    /// <summary>
    /// Set to 1 each time an item is transferred with a station.
    /// </summary>
    public float mrVisualLoadTimer = 0.0f;
    /// <summary>
    /// Each sub-step appends one sample (position, speed and look) for readers outside this class;
    /// the sample is skipped on a headless server or when no player is within 128.
    /// </summary>
    public ConcurrentQueue<Vector8> maCartPositions;

    /// <summary>
    /// Ignores incoming damage and returns -1 without changing health.
    /// </summary>
    public override int TakeDamage(int lnDamage)
    {
        return -1;
    }

    float lrTimer = 0.0f;
    /// <summary>
    /// Sub-step plan from ConfigSpeedTicks. Setting mnUpdatesPerTick to 0 inside a sub-step ends
    /// the loop in MobUpdate early, because the loop compares against it on every pass.
    /// </summary>
    int mnUpdatesPerTick;
    float mrSpeedPerTick;
    int mnUpdates;
    int mnCurrentUpdateTick;
    /// <summary>
    /// Extra target multiplier from boost pieces. It is set to 2 and decays by 1% per update.
    /// </summary>
    float mrSpeedBoost;
    /// <summary>
    /// Adjusts speed, updates loading, then moves in sub-steps. The order matters: UpdateLoadStatus
    /// may set mrTargetSpeed to 0 or reroll it before the easing step reads it.
    /// </summary>
    public override void MobUpdate()
    {
        mnUpdates++;

        UpdatePlayerDistanceInfo();
        lrTimer -= MobUpdateThread.mrPreviousUpdateTimeStep;

        // Climbing halves speed each update down to a floor of half the scalar. For example, with
        // scalar 1, speed 2.0 becomes 1.0, then 0.5, and stays at 0.5.
        if (mLook.y > 0)
        {
            float lrBaseSpeed = 0.5f * mrSpeedScalar;

            if (mrSpeed > lrBaseSpeed)
            {
                mrSpeed *= 0.5f;
                if (mrSpeed < lrBaseSpeed)
                {
                    mrSpeed = lrBaseSpeed;
                }

                ConfigSpeedTicks();
            }
        }

        // Descending adds 1.5 * scalar per second of time step until speed reaches twice the
        // scalar.
        if (mLook.y < 0)
        {
            if (mrSpeed < 2.0f * mrSpeedScalar)
            {
                mrSpeed += MobUpdateThread.mrPreviousUpdateTimeStep * (1.5f * mrSpeedScalar);
                ConfigSpeedTicks();
            }
        }

        UpdateLoadStatus();
        
        // With a boost of 2 the target triples. A boost above 0.5 eases at the full time step
        // instead of a fifth of it. At 0.99 decay per update, 2.0 drops below 0.5 after about 138
        // updates.
        float lrNewSpeedTarget = mrTargetSpeed * (1.0f + mrSpeedBoost);
        float lrSpeedScalar = (MobUpdateThread.mrPreviousUpdateTimeStep / 5.0f);

        if (mrSpeedBoost > 0.5f)
        {
            lrSpeedScalar = MobUpdateThread.mrPreviousUpdateTimeStep;
        }

        // Moves speed part of the way to the target. For example, target 1.0, speed 0.5 and step
        // 0.1 with no boost give 0.5 + 0.5 * 0.02 = 0.51.
        mrSpeed += (lrNewSpeedTarget - mrSpeed) * lrSpeedScalar;

        mrSpeedBoost *= 0.99f;

        // A zero target, which is set when a station is claimed, stops the cart at once instead of
        // easing.
        if (mrTargetSpeed == 0)
        {
            mrSpeed *= 0.0f;
        }

        // Re-plans sub-steps from the final speed so that no sub-step moves a full block.
        ConfigSpeedTicks();

        mnCurrentUpdateTick = 0;
        while (mnCurrentUpdateTick < mnUpdatesPerTick)
        {
            UpdateMove(mrSpeedPerTick);
            mnCurrentUpdateTick++;
        }
    }

    /// <summary>
    /// Advances the load timer and, while a station is claimed, moves one item per update in the
    /// needed direction. It also writes mrCartOnUs, mnLastCartQuantity and mrLastCartLeavTimer to
    /// the station so the station can see the cart's state.
    /// </summary>
    void UpdateLoadStatus()
    {
        mrLoadTimer += MobUpdateThread.mrPreviousUpdateTimeStep;

        if (meLoadState == eLoadState.eUnloading)
        {
            // The station may have been removed since it was claimed; leaving resets the cart to
            // travelling with a new target speed.
            if (mStation == null)
            {
                Debug.LogError("Error, our station went null!");
                LeaveStation();
                return;
            }

            // Zeroing the offset holds the cart at the block centre while it trades.
            mBlockOffset = Vector3.zero;

            if (mStation.mValue != 3)
            {
                Debug.LogError("Attempted to unload into the wrong type of station! (Expected 3, got " + mStation.mValue);
            }

            // The timer is not reset per unloaded item, so this limit counts from arrival or from
            // the cart's last block move.
            if (!mStation.mbWaitForFullLoad)
            {
                if (mrLoadTimer > 300)
                {
                    LeaveStation();
                    return;
                }
            }

            if (mnUsedStorage == 0)
            {
                Debug.Log("Minecart has unloaded all cargo - moving on!");
                LeaveStation();
                return;
            }

            // The station's mProferredItem acts as a single-item slot. An item is handed over only
            // when that slot is empty, so unloading runs at most one item per update.
            if (mStation.mProferredItem == null)
            {
                ItemBase lRetrievedItem = RetrieveItem();
                mStation.mProferredItem = lRetrievedItem;

                Debug.Log("Minecart successfully offloaded " + lRetrievedItem.ToString());

                mrVisualLoadTimer = 1.0f;
            }
            else
            {
                Debug.Log("Minecart waiting for station to be empty before offloading an item");
            }

            // A positive mrCartOnUs marks the station as occupied, and the claim checks in
            // MoveToNewVox refuse stations whose value is above 0.
            mStation.mrCartOnUs = 1.0f;
            mStation.mnLastCartQuantity = mnUsedStorage;
            mStation.mrLastCartLeavTimer = mrLoadTimer;
        }

        if (meLoadState == eLoadState.eLoading)
        {
            if (mStation == null)
            {
                Debug.LogError("Error, our station went null!");
                LeaveStation();
                return;
            }

            mBlockOffset = Vector3.zero;

            if (mStation.mValue != 4)
            {
                Debug.LogError("Attempted to unload into the wrong type of station! (Expected 4, got " + mStation.mValue);
            }

            if (!mStation.mbWaitForFullLoad)
            {
                if (mrLoadTimer > 300)
                {
                    LeaveStation();
                    return;
                }
            }

            mStation.mrCartOnUs = 1.0f;
            mStation.mnLastCartQuantity = mnUsedStorage;
            mStation.mrLastCartLeavTimer = mrLoadTimer;

            // Takes the item the station offers. Success resets mrLoadTimer, so the 300 limit
            // measures time since the last item loaded rather than since arrival.
            if (mStation.mProferredItem != null)
            {
                if (StoreItem(mStation.mProferredItem))
                {
                    mrVisualLoadTimer = 1.0f;
                    mStation.mProferredItem = null;
                    // Leaves as soon as the item just stored fills the last slot.
                    if (mnUsedStorage == mnMaxStorage)
                    {
                        LeaveStation();
                    }

                    mrLoadTimer = 0.0f;
                }
                else
                {
                    Debug.Log("Minecart is full, and leaving station now - ITEM HAS BEEN LEFT BEHIND IN THE STATION!");
                    LeaveStation();
                }
            }
        }
    }

    /// <summary>
    /// Removes and returns the item in the first occupied slot, scanning from slot 0, and
    /// decrements mnUsedStorage. If no slot is occupied it returns null.
    /// </summary>
    ItemBase RetrieveItem()
    {
        MarkDirtyDelayed();
        if (mnUsedStorage == 0)
        {
            Debug.LogError("Error, can't retrieve item from Minecart as it's empty. Tit");
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStoredItems[i] != null)
            {
                mnUsedStorage--;

                ItemBase lRet = maStoredItems[i];
                maStoredItems[i] = null;
                Debug.Log("Minecart returning a " + ItemManager.GetItemName(lRet) + " and has now used " + mnUsedStorage + " storage!");

                return lRet;
            }
        }

        Debug.LogError("Minecart failed to retrieve an item, even tho it allegedly had " + mnUsedStorage + " storage used!");
        return null;
    }

    /// <summary>
    /// Builds a label from the first stored item and counts slots of the same kind. Cube stacks are
    /// keyed by mCubeType and other items by mnItemID. For example, slots holding A, A, B give "2x
    /// " followed by A's name; an empty cart gives "Nothing".
    /// </summary>
    string GetStorageString()
    {
        int lnCount = 0;
        string lString = string.Empty;
        int lnType = -1;

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStoredItems[i] == null)
            {
                continue;
            }

            if (lString == string.Empty)
            {
                lString = ItemManager.GetItemName(maStoredItems[i]);
                if (maStoredItems[i].mType == ItemType.ItemCubeStack)
                {
                    lnType = (maStoredItems[i] as ItemCubeStack).mCubeType;
                }
                else
                {
                    lnType = maStoredItems[i].mnItemID;
                }
            }

            if (maStoredItems[i].mType == ItemType.ItemCubeStack)
            {
                if ((maStoredItems[i] as ItemCubeStack).mCubeType == lnType)
                {
                    lnCount++;
                }
            }
            else
            {
                if (maStoredItems[i].mnItemID == lnType)
                {
                    lnCount++;
                }
            }
        }

        if (lnType == -1)
        {
            return "Nothing";
        }

        return lnCount + "x " + lString;
    }

    /// <summary>
    /// Attempts to store this item in its inventory. If not succeed due to full inventory, return false
    /// </summary>
    /// <param name="lItem"></param>
    /// <returns></returns>
    bool StoreItem(ItemBase lItem)
    {
        MarkDirtyDelayed(); 
        // Recounts occupied slots from the array before adding, so mnUsedStorage is correct even
        // if it had drifted.
        mnUsedStorage = 0;

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStoredItems[i] != null)
            {
                mnUsedStorage++;
            }
        }

        // First-fit placement within mnMaxStorage. It returns false without storing when every one
        // of those slots is occupied.
        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStoredItems[i] == null)
            {
                maStoredItems[i] = lItem;
                mnUsedStorage++;
                Debug.Log("Minecart stored a " + ItemManager.GetItemName(lItem) + " and has now used " + mnUsedStorage + " storage!");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Releases the claimed station, with mrCartOnUs set to -1 so the next cart may claim it. It
    /// then resumes travel at a new random target of 0.95 to 1.04 times the scalar and requests a
    /// network update.
    /// </summary>
    void LeaveStation()
    {
        if (mStation != null)
        {
            mStation.mrCartOnUs = -1.0f;
            mStation = null;
        }

        // The "Loaded" text appears only when a nearby player (within 5) is facing the cart, the
        // cart was loading, holds cargo, and is nearly stopped.
        if(mDotWithPlayerForwards > 0.5f)
        {
            if(mDistanceToPlayer < 5.0f)
            {
                if(meLoadState == eLoadState.eLoading)
                {
                    if (mnUsedStorage > 0)
                    {
                        if(mrSpeed < 0.1f)
                        {
                            FloatingCombatTextManager.instance.QueueText(mnX, mnY + 1, mnZ, 1f, "Loaded " + GetStorageString(), Color.cyan, 1f);
                        }
                    }
                }
            }
        }

        meLoadState = eLoadState.eTravelling;
        mrTargetSpeed = rand.Next(95, 105) / 100.0f * mrSpeedScalar;
        mbNetworkUpdateRequested = true;
    }

    void StoreNewTrackPiece()
    {
    }

    public List<CubeCoord> mVisitedLocations = new List<CubeCoord>();

    /// <summary>
    /// Handles the cart entering a new block. It shifts mBlockOffset back by the move so the offset
    /// stays relative to the new block, checks that the cubes below are loaded, asks MobManager to
    /// move the mob, then reacts to the cube found below: track, control piece, or anything else,
    /// which drops the cart. Every block move resets mrLoadTimer.
    /// </summary>
    void MoveToNewVox (int lnXMove, int lnYMove, int lnZMove)
    {
        mrLoadTimer = 0f;
        mBlockOffset.x -= lnXMove;
        mBlockOffset.y -= lnYMove;
        mBlockOffset.z -= lnZMove;
        
        ushort lValue = 0;
        byte lFlags = 0;
        // Reads the cube one below the target block (the one the cart rides on) and keeps its
        // segment for station lookups below.
        ushort lUpValue = GetCube(mnX + lnXMove, mnY + lnYMove - 1, mnZ + lnZMove, out lValue, out lFlags);

        mUnderSegment = mPrevGetSeg;

        ushort lDownValue = 0;
        byte lDownFlags = 0;
        ushort lDown2Value = GetCube(mnX + lnXMove, mnY + lnYMove - 2, mnZ + lnZMove, out lDownValue, out lDownFlags);

        // GetCube returns 0 for an unloaded segment. Undoing the shift and backing off slightly
        // keeps the cart in its current block; zeroing mnUpdatesPerTick stops the remaining
        // sub-steps. The CentralPowerHub fields record the missing location.
        if (lUpValue == 0 || lDown2Value == 0)
        {
            // Edge of render distance
            mBlockOffset.x += lnXMove;
            mBlockOffset.y += lnYMove;
            mBlockOffset.z += lnZMove;
            mBlockOffset -= mLook * 0.333f * mrSpeedPerTick;
            mnUpdatesPerTick = 0;

            if (lUpValue == 0)
            {
                CentralPowerHub.mnMinecartY = mnY + lnYMove - 1;
            }

            if (lDown2Value == 0)
            {
                CentralPowerHub.mnMinecartY = mnY + lnYMove - 2;
            }

            CentralPowerHub.mnMinecartX = mnX + lnXMove;
            CentralPowerHub.mnMinecartZ = mnZ + lnZMove;
            return;
        }

        // If MobManager refuses the move, the offset is restored and the position is recorded in
        // the same way as for an unloaded cube.
        if (!MobManager.instance.MoveMob(this, mnX + lnXMove, mnY + lnYMove, mnZ + lnZMove, mBlockOffset))
        {
            mBlockOffset.x += lnXMove;
            mBlockOffset.y += lnYMove;
            mBlockOffset.z += lnZMove;

            mBlockOffset -= mLook * 0.2f * mrSpeedPerTick;

            CentralPowerHub.mnMinecartX = mnX + lnXMove;
            CentralPowerHub.mnMinecartY = mnY + lnYMove;
            CentralPowerHub.mnMinecartZ = mnZ + lnZMove;
            Debug.LogWarning("Minecart failed to move -  requesting segment page in!");

            mnUpdatesPerTick = 0;
            return;
        }

        if(mbMovedToNewSegment)
        {
            mbMovedToNewSegment = false;
            CentralPowerHub.mnMinecartX = mnX;
            CentralPowerHub.mnMinecartY = mnY;
            CentralPowerHub.mnMinecartZ = mnZ;
        }

        mbNetworkUpdateRequested = true;
        StoreNewTrackPiece();

        if (lUpValue == 0)
        {
            Debug.LogError("Error, minecart attempted to continue moving into null segment");
        }

        if(mPrevGetSeg == null)
        {
            Debug.LogError("Error, GetCube returned " + TerrainData.GetNameForValue(lUpValue, lValue) + " but the segment was null!");
        }

        bool lbHitUp = false;

        // A value of 1 one block below means nothing to ride on, so the cube two below is used
        // instead. If it is track with value 2 (eSlope's underlying value), lbHitUp notes that the
        // cart met a slope going up where it needed one going down.
        if (lUpValue == 1)
        {
            Segment lOldSeg = mPrevGetSeg;
            // Air block in way?
            lUpValue = lDown2Value;
            lFlags = lDownFlags;
            lValue = lDownValue;

            if(lUpValue == 538 && lValue == 2)
            {
                lbHitUp = true;
            }
            else
            {
                if(lUpValue == 0)
                {
                    Debug.LogError("Error, minecart has null under segment!");
                }

                if(mPrevGetSeg == null)
                {
                    Debug.LogError("Error, prevseg was null!");
                }

                if(lOldSeg == null)
                {
                    Debug.LogError("Error, old was null!");
                }

                if(mPrevGetSeg != lOldSeg)
                {
                    Debug.LogWarning("Minecart is looking for a slope, and has had to check across segment boundaries for this![Old/New" + lOldSeg.GetName() + " -> " + mPrevGetSeg.GetName());
                }

                Debug.LogWarning("Minecart hit air but located no underslope!" + TerrainData.GetNameForValue(lUpValue, lValue));
            }
        }

        #region Tracks
        ushort cValue01 = 538;

        if (lUpValue == cValue01)
        {
            if(meLoadState == eLoadState.eLoading || meLoadState == eLoadState.eUnloading || meLoadState == eLoadState.eCharging)
            {
                LeaveStation();
            }

            meLoadState = eLoadState.eTravelling;

            // Converts the cube's rotation flags into the track's forward axis. Each component is
            // snapped to -1, 0 or 1 so the equality checks below compare whole axis directions.
            Vector3 lNewLook = SegmentCustomRenderer.GetRotationQuaternion(lFlags) * Vector3.forward;
            lNewLook.Normalize();

            if (lNewLook.x < -0.5f) { lNewLook.x = -1.0f;}
            else if (lNewLook.x > 0.5f) { lNewLook.x = 1.0f; }
            else { lNewLook.x = 0.0f; }

            if (lNewLook.y < -0.5f) { lNewLook.y = -1.0f; }
            else if (lNewLook.y > 0.5f) { lNewLook.y = 1.0f; }
            else { lNewLook.y = 0.0f; }

            if (lNewLook.z < -0.5f) { lNewLook.z = -1.0f; }
            else if (lNewLook.z > 0.5f) { lNewLook.z = 1.0f; }
            else { lNewLook.z = 0.0f; }


            // A straight piece keeps the cart's direction if the cart runs along it either way,
            // and otherwise turns the cart onto the track axis. A straight piece that points up or
            // down drops the cart.
            if (lValue == (ushort)eTrackType.eStraight)
            {
                mLook.y = 0;
                mLook.Normalize();

                
                if (lNewLook.y > 0.5f || lNewLook.y < -0.5f)
                {
                    RemoveCart("Track Straight hitting non-straight piece!");
                }
                else
                {
                    if (mLook == lNewLook || mLook == -lNewLook)
                    {

                    }
                    else
                    {
                        mLook = lNewLook;
                    }
                }
            }

            if(lValue == (ushort)eTrackType.eCorner)
            {
                mLook.y = 0;
                mLook.Normalize();

                // Corner turn worked through with track forward (0,0,1): lCheck0 is (-1,0,0). A
                // cart moving (-1,0,0) turns to (0,0,1). A cart moving (0,0,-1), opposite to
                // forward, turns to (1,0,0). Any other approach drops the cart.
                Vector3 lCheck0 = new Vector3(-lNewLook.z, 0, lNewLook.x);
                
                if (mLook == lCheck0)
                {
                    mLook = new Vector3(mLook.z, 0, -mLook.x);
                }
                else
                {
                    if (lNewLook == -mLook)
                    {
                        mLook = new Vector3(-mLook.z, 0, mLook.x);
                    }
                    else
                    {
                        RemoveCart("Minecart headed into invalid corner");
                    }
                }
            }

            // Along a slope's forward axis the cart climbs, with look (1,0,0) becoming about
            // (0.707,0.707,0); against it the cart descends. Before climbing it drops the cart if
            // lbHitUp shows the cart arrived from above.
            if (lValue == (ushort)eTrackType.eSlope)
            {
                Vector3 lLocalLook = lNewLook;

                mLook.y = 0;
                mLook.Normalize();

                if (mLook == lNewLook)
                {
                    if (lbHitUp)
                    {
                        RemoveCart("Minecart needed a downward slope, but found an upwards slope instead!");

                        return;
                    }

                    lLocalLook.y = 1;
                    lLocalLook.Normalize();
                    mLook = lLocalLook;

                    // Starts the climb height at the horizontal progress, matching the slope rule
                    // in UpdateMove.
                    mBlockOffset.y = mBlockOffset.x + mBlockOffset.z;
                }
                else
                {
                    if(mLook == -lNewLook)
                    {
                        mLook.y = -1;
                        mLook.Normalize();
                    }
                    else
                    {
                        Debug.LogWarning("Minecart hit the side of a slope (Look was" + mLook + " but track was " + lNewLook);
                    }
                }
            }
            // Any other lValue, such as eBuffer, leaves direction unchanged.
            return;
        }
        #endregion

        #region Station
        ushort cStationVal0 = 539;

        if (lUpValue == cStationVal0)
        {
            Vector3 lNewLook = SegmentCustomRenderer.GetRotationQuaternion(lFlags) * Vector3.forward;
            
            // Control pieces must be entered along their axis; a sideways entry drops the cart.
            if (mLook == lNewLook || mLook == -lNewLook)
            {
                if (lValue == (ushort)eMinecartControlState.eBoost)
                {
                    mrSpeedBoost = 2.0f;
                }

                if (lValue == (ushort)eMinecartControlState.eUnload)
                {
                    Segment lMinecartStationSeg = mUnderSegment;
                    // The station entity is looked up one block below the cart in the segment
                    // recorded by the first GetCube. It is claimed only if no other cart holds it
                    // (mrCartOnUs of 0 or below).
                    MinecartStation lStation = lMinecartStationSeg.FetchEntity(eSegmentEntity.MinecartControl, mnX, mnY - 1, mnZ) as MinecartStation;
                    if (lStation == null)
                    {
                        LeaveStation();
                    }
                    else
                    {
                        if (lStation.mrCartOnUs <= 0)
                        {
                            mStation = lStation;
                            mrTargetSpeed = 0;
                            meLoadState = eLoadState.eUnloading;
                            Debug.Log("Minecart unloading!");
                            mrLoadTimer = 0;

                            mStation.mnCartsSeen++;

                            if (mnUsedStorage > 0)
                            {
                                if(FloatingCombatTextManager.Initialised)
                                {
                                    FloatingCombatTextManager.instance.QueueText(mnX, mnY + 1, mnZ, 1f, "Unloading " + GetStorageString(), Color.green, 1f);
                                }
                            }
                        }
                    }
                }

                if (lValue == (ushort)eMinecartControlState.eLoad)
                {
                    // A full cart passes load stations without stopping.
                    if(mnUsedStorage != mnMaxStorage)
                    {
                        Segment lMinecartStationSeg = mUnderSegment;
                        MinecartStation lStation = lMinecartStationSeg.FetchEntity(eSegmentEntity.MinecartControl, mnX, mnY - 1, mnZ) as MinecartStation;
                        if (lStation == null)
                        {
                            LeaveStation();
                        }
                        else
                        {
                            if (lStation.mrCartOnUs <= 0)
                            {
                                mStation = lStation;
                                mrTargetSpeed = 0;
                                meLoadState = eLoadState.eLoading;
                                mrLoadTimer = 0;
                                mStation.mnCartsSeen++;
                            }
                        }
                    }
                }
            }
            else
            {
                RemoveCart("MineCart hit sideways control piece! THIS IS UNFORGIVABLE!");
            }
            return;
        }
        #endregion

        // A 0 here means the cube was not loaded. Any other unhandled cube drops the cart, with
        // speed and offset details in the reason.
        if(lUpValue == 0)
        {
            Debug.LogWarning("Minecart hit edge of loaded area?");
        }
        else
        {
            string lName = "Minecart hit " + TerrainData.GetNameForValue(lUpValue, lValue);
            lName += "\nMinecart was on update " + mnCurrentUpdateTick + " of " + mnUpdatesPerTick;
            lName += "\nSpeed was " + mrSpeed + " and offset was " + mBlockOffset;
            lName += "\nSpeed per tick was " + mrSpeedPerTick + " and current look was " + mLook;
            RemoveCart(lName);
        }
    }

    /// <summary>
    /// Advances the cart by 0.333 * lrSpeed blocks along mLook and triggers MoveToNewVox once the
    /// offset reaches ±1 on any axis. It then records a position sample.
    /// </summary>
    void UpdateMove(float lrSpeed)
    {
        int lnXMove = 0;
        int lnYMove = 0;
        int lnZMove = 0;

        // Keeps the cart on one horizontal axis: moving along x clears z drift and moving along z
        // clears x drift.
        if (mLook.x > 0.5f || mLook.x < -0.5f)
        {
            mLook.z = 0;
            mBlockOffset.z = 0;
        }

        if (mLook.z > 0.5f || mLook.z < -0.5f)
        {
            mLook.x = 0;
            mBlockOffset.x = 0;
        }

        Vector3 lPreviousBlockOffset = mBlockOffset;
        mBlockOffset += mLook * 0.333f * lrSpeed;

        // On a descending slope the height follows the horizontal offset downward. For example,
        // moving +x with x = 0.4 gives y = -0.4, so after one block of travel y reaches -1 and a
        // downward move is triggered.
        if (mLook.y < 0)
        {
            if (mBlockOffset.x > 0 && mBlockOffset.z == 0)
            {
                mBlockOffset.y = -mBlockOffset.x;
            }

            if (mBlockOffset.x < 0 && mBlockOffset.z == 0)
            {
                mBlockOffset.y = (mBlockOffset.x);
            }

            if (mBlockOffset.x == 0 && mBlockOffset.z > 0)
            {
                mBlockOffset.y = -mBlockOffset.z;
            }

            if (mBlockOffset.x == 0 && mBlockOffset.z < 0)
            {
                mBlockOffset.y = (mBlockOffset.z);
            }
        }

        // On an ascending slope the height rises with the horizontal offset, so y reaches 1
        // together with x or z.
        if (mLook.y > 0)
        {
            if (mBlockOffset.x > 0 && mBlockOffset.z == 0)
            {
                mBlockOffset.y = (mBlockOffset.x);
            }

            if (mBlockOffset.x < 0 && mBlockOffset.z == 0)
            {
                mBlockOffset.y = -(mBlockOffset.x);
            }

            if (mBlockOffset.x == 0 && mBlockOffset.z > 0)
            {
                mBlockOffset.y = (mBlockOffset.z);
            }

            if (mBlockOffset.x == 0 && mBlockOffset.z < 0)
            {
                mBlockOffset.y = -(mBlockOffset.z);
            }
        }

        // On flat track any leftover height decays by 10% per sub-step.
        if (mLook.y == 0)
        {
            float lrHeightMove = mBlockOffset.y;
            mBlockOffset.y *= 0.9f;
        }

        float plusOrMinus = 1f;
        if (mBlockOffset.x <= -plusOrMinus) lnXMove = -1;
        if (mBlockOffset.x >= plusOrMinus) lnXMove = 1;
        if (mBlockOffset.y <= -plusOrMinus) lnYMove = -1;
        if (mBlockOffset.y >= plusOrMinus) lnYMove = 1;
        if (mBlockOffset.z <= -plusOrMinus) lnZMove = -1;
        if (mBlockOffset.z >= plusOrMinus) lnZMove = 1;

        // After crossing a block along one axis, the other horizontal offset is cleared so the
        // cart enters the new block centred.
        if (lnXMove != 0)
        {
            mBlockOffset.z = 0;
        }

        if (lnZMove != 0)
        {
            mBlockOffset.x = 0;
        }

        bool lbIsNone = lnXMove == 0 && lnYMove == 0 && lnZMove == 0;

        if (!lbIsNone)
        {
            MoveToNewVox(lnXMove, lnYMove, lnZMove);
        }

        StoreCartPosition(mrSpeed);
    }

    /// <summary>
    /// Converts the block position and offset into a Unity position at the cube centre (+0.5 on
    /// each axis). It queues that position with the current speed and look.
    /// </summary>
    void StoreCartPosition(float lrSpeed)
    {
        if (PersistentSettings.mbHeadlessServer)
        {
            return;
        }

        if(mDistanceToPlayer > 128)
        {
            return;
        }

        Vector3 lUnityPosition = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mnX, mnY, mnZ) + mBlockOffset;

        lUnityPosition.x += 0.5f;
        lUnityPosition.y += 0.5f;
        lUnityPosition.z += 0.5f;

        Vector8 lPosition;
        lPosition = new Vector8();
        lPosition.x = lUnityPosition.x;
        lPosition.y = lUnityPosition.y;
        lPosition.z = lUnityPosition.z;
        lPosition.w = lrSpeed;
        lPosition.a = mLook.x;
        lPosition.b = mLook.y;
        lPosition.c = mLook.z;
        maCartPositions.Enqueue(lPosition);
    }

    /// <summary>
    /// Server-only removal. It drops the cart as the item for its tier, scatters every stored item,
    /// destroys the mob, and zeroes mnUpdatesPerTick so the sub-step loop in MobUpdate stops.
    /// </summary>
    void RemoveCart(string lReason)
    {
        if (!WorldScript.mbIsServer)
        {
            return;
        }

        Debug.Log("****** LITTLE JIMMY DROP CARTS ******[" + lReason + "]");

        if (mnUpdates <= 1)
        {
            Debug.LogWarning("Probable issue - minecart decided to drop on or before first update!");
        }

        System.Random rand = new System.Random();
        
        int lnItem = ItemEntries.MineCartT1;

        if (meType == eMinecartType.Basic)
        {
            lnItem = ItemEntries.MineCartT1;
        }
        
        if (meType == eMinecartType.Fast)
        {
            lnItem = ItemEntries.MineCartT2;
        }

        if (meType == eMinecartType.Large)
        {
            lnItem = ItemEntries.MineCartT3;
        }

        ItemBase lItem = ItemManager.SpawnItem(lnItem);
        DroppedItemData lData = ItemManager.instance.DropItem(lItem, mnX, mnY, mnZ, Vector3.up);

        if (lData != null)
        {
            // Gives the dropped cart item a long lifetime before it expires.
            lData.mrLifeRemaining = 36000.0f;
        }

        for (int i = 0; i < mnMaxStorage; i++)
        {
            if (maStoredItems[i] != null)
            {
                // Each item gets a random push, with x and z in [-0.5, 0.5) and y in [-1.5, -0.5),
                // so they spread out and fall.
                Vector3 lVelocity = new Vector3(((float)rand.NextDouble() - 0.5f), ((float)rand.NextDouble() - 1.5f), ((float)rand.NextDouble() - 0.5f));
                ItemManager.instance.DropItem(maStoredItems[i], mnX, mnY, mnZ, lVelocity);
                maStoredItems[i] = null;
            }
        }
        MobManager.instance.DestroyMob(this);
        mnUpdatesPerTick = 0;
    }
    
    Segment mUnderSegment;
    Segment mPrevGetSeg;
    /// <summary>
    /// Returns the cube type at a world position and sets lValue and lFlags from its cube data. For
    /// an unloaded, ungenerated or destroyed segment it returns 0 with both outputs 0 and
    /// mPrevGetSeg null, and records the position in CentralPowerHub. Callers treat 0 as the edge
    /// of the loaded world.
    /// </summary>
    public ushort GetCube(long lTestX, long lTestY, long lTestZ, out ushort lValue, out byte lFlags)
    {
        // These checks only log and do not stop the lookup.
        if (lTestX < 100000)
        {
            Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! X is " + lTestX);
        }

        if (lTestY < 100000)
        {
            Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Y is " + lTestY);
        }

        if (lTestZ < 100000)
        {
            Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Z is " + lTestZ);
        }

        long lSegX, lSegY, lSegZ;
        WorldHelper.GetSegmentCoords(lTestX, lTestY, lTestZ, out lSegX, out lSegY, out lSegZ);
        Segment lSeg = WorldScript.instance.GetSegment(lSegX, lSegY, lSegZ);

        if (lSeg == null || !lSeg.mbInitialGenerationComplete || lSeg.mbDestroyed)
        {
            CentralPowerHub.mnMinecartX = lTestX;
            CentralPowerHub.mnMinecartY = lTestY;
            CentralPowerHub.mnMinecartZ = lTestZ;

            lFlags = 0;
            lValue = 0;
            mPrevGetSeg = null;
            return 0;
        }

        lValue = lSeg.GetCubeData(lTestX, lTestY, lTestZ).mValue;
        lFlags = lSeg.GetCubeData(lTestX, lTestY, lTestZ).meFlags;
        mPrevGetSeg = lSeg;
        return lSeg.GetCube(lTestX, lTestY, lTestZ);
    }

    public override int GetVersion()
    {
        return 1;
    }

    public override bool ShouldSave()
    {
        return true;
    }

    /// <summary>
    /// Layout: int capacity, int tier, four zero ints, float target speed, float speed, then
    /// exactly 100 serialised slots. Read must consume the same sequence in the same order.
    /// </summary>
    public override void Write(System.IO.BinaryWriter writer)
    {
        int lnNew = 0;

        writer.Write(mnMaxStorage);
        writer.Write((int)meType);
        writer.Write(lnNew);
        writer.Write(lnNew);
        writer.Write(lnNew);
        writer.Write(lnNew);
        writer.Write(mrTargetSpeed);
        writer.Write(mrSpeed);

        for (int i = 0; i < 100; i++)
        {
            ItemFile.SerialiseItem(maStoredItems[i], writer);
        }
    }

    public override void Read(System.IO.BinaryReader reader, int version)
    {
        // The stored capacity is read and discarded; SetStatsFromType below derives capacity from
        // the tier instead.
        int lGubbins = reader.ReadInt32();
        meType = (eMinecartType)reader.ReadInt32();
        int lnNew = reader.ReadInt32();
        lnNew = reader.ReadInt32();
        lnNew = reader.ReadInt32();
        lnNew = reader.ReadInt32();
        mrTargetSpeed = reader.ReadSingle();
        mrSpeed = reader.ReadSingle();

        SetStatsFromType();

        // The saved target speed is replaced with a new random one for the tier, so only mrSpeed
        // carries over. This relies on rand having been created in the constructor.
        mrTargetSpeed = rand.Next(95, 105) / 100.0f * mrSpeedScalar;

        int lnCount = 0;

        for (int i = 0; i < 100; i++)
        {
            maStoredItems[i] = ItemFile.DeserialiseItem(reader);
            if(maStoredItems[i] != null)
            {
                lnCount++;
            }
        }

        // Storage count is rebuilt from the slots actually restored.
        mnUsedStorage = lnCount;
    }

    /// <summary>
    /// Track kinds, compared against the cube's value (lValue) in MoveToNewVox. Their order gives
    /// the underlying values 0 to 3 that the code compares against.
    /// </summary>
    public enum eTrackType
    {
        eStraight,
        eCorner,
        eSlope,
        eBuffer,
    }
}
