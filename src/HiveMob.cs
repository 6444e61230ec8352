/*
 * Server-side logic for a mob that sits on a conveyor, takes whatever the conveyor carries and
 * adds it to a HiveEntity. On each low-frequency tick MobUpdate refreshes player-distance data,
 * counts down mrSleep and ensures a hive has been found by SearchForMaster. It then checks the
 * block beneath it, along -mUp, and moves any carried cube or item into the hive before clearing
 * the conveyor and sleeping again. Health, set per difficulty in Init, doubles as a kill switch:
 * failure paths set it negative, and the next tick destroys the mob. mQueuedDirectionToMind and
 * mState are read by HiveMob_Unity to play effects.
 */
using System;
using UnityEngine;

public class HiveMob : MobEntity
{
    public float idleTime = 0;

    public enum State
    {
        Alive,
        Dead
    }

    System.Random rand;
    
    /// <summary>
    /// Each instance owns its own Random, which is used for drop rolls and for the 1-in-36 hive
    /// re-search.
    /// </summary>
    public HiveMob() : base(MobType.HiveConveyorMynock, SpawnableObjectEnum.HiveMob)
    {
        rand = new System.Random();
        
        SetNewState(State.Alive);
    }

    /// <summary>
    /// A drop is rolled only on the server and only while the mob survives the hit. The chance is
    /// lnDamage × 2.5 out of 400: 40 damage gives 100/400, or 25%, and 160 or more always drops.
    /// </summary>
    public override int TakeDamage(int lnDamage)
    {
        base.TakeDamage(lnDamage);
        if (mnHealth < 0)
            return mnHealth;
        if (WorldScript.mbIsServer)
        {
            if (rand.Next(0, 400) < (int)((float)lnDamage * 2.5f))
            {
                Drop(GetDropType(), 1);
            }
        }
        return mnHealth;
    }
    /// <summary>
    /// Scans every segment in the update list for entities in slot 62 and keeps the one with the
    /// smallest mDistanceToPlayer below 9999. Segments whose initial generation is incomplete are
    /// skipped and not counted. If mHive is still null after the scan, health is set to -1, so the
    /// next MobUpdate destroys the mob. The stopwatch only feeds the log line.
    /// </summary>
    private void SearchForMaster()
    {
        int lSegmentEntityType = 62;
        int lnSegmentsSearched = 0;
        float lrClosestDistance = 9999;

        System.Diagnostics.Stopwatch lWatch = new System.Diagnostics.Stopwatch();
        lWatch.Start();

        for (int i = 0; i < WorldScript.instance.mSegmentUpdater.updateList.Count; i++)
        {
            Segment lSegment = WorldScript.instance.mSegmentUpdater.updateList[i];
            if (lSegment == null)
                continue;
            if (lSegment.mbInitialGenerationComplete == false)
                continue;
            lnSegmentsSearched++;
            if (lSegment.mEntities == null)
                continue;
            if (lSegment.mEntities[lSegmentEntityType] == null)
                continue;
            int lnHiveCount = lSegment.mEntities[lSegmentEntityType].Count;
            if(lnHiveCount > 0)
            {
                for(int h = 0; h < lnHiveCount; h++)
                {
                    if (lSegment.mEntities[lSegmentEntityType][h] == null)
                        continue;
                    if(lSegment.mEntities[lSegmentEntityType][h].mDistanceToPlayer < lrClosestDistance)
                    {
                        mHive = lSegment.mEntities[lSegmentEntityType][h] as HiveEntity;
                        lrClosestDistance = lSegment.mEntities[lSegmentEntityType][h].mDistanceToPlayer;
                    }
                }
            }
        }
        if (mHive == null)
        {
            mnHealth = -1;
            return;
        }
        Debug.LogWarning("Conveyor Mynock found a hivemind after searching " + lnSegmentsSearched + " segments, taking " + lWatch.Elapsed.TotalMilliseconds.ToString("F2") + "ms");
    }
   
    /// <summary>
    /// Sets health to 150 normally, 1 on Easy and 500 on Hard. mnStartHealth records 150 before the
    /// difficulty override. SetSleep(false) then sets the sleep to the difficulty value without
    /// searching.
    /// </summary>
    public override void Init()
    {
        base.Init();
        mnHealth = 150;
        mnStartHealth = mnHealth;
        mrSleep = 30;
        if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Easy)
            mnHealth = 1;
        if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Hard)
            mnHealth = 500;
        SetSleep(false);
    }

    public Vector3 mMoveDelta = new Vector3();

    long mnSourceX;
    long mnSourceY;
    long mnSourceZ;
    Vector3 mSourceOffset;
    public int mnItemsStolen;

    float mMoveTime = 0;
    public State mState;

    int deltaX, deltaZ, deltaY;

    public Vector3 mUp;
    public int mnStartHealth;

    HiveEntity mHive;

    public float mrSleep;

    int mnHiveSearch;

    /// <summary>
    /// When lbSearch is true, there is a 1-in-36 chance of re-running SearchForMaster. The sleep is
    /// then reset to 5 seconds, or 360 on Easy and 0 on Hard.
    /// </summary>
    private void SetSleep(bool lbSearch)
    {
        if(lbSearch)
        {
            int lnR = rand.Next(0, 36);
            if(lnR == 0)
            {
                SearchForMaster();
            }
        }
        mrSleep = 5;
        if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Easy)
            mrSleep = 360;
        if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Hard)
            mrSleep = 0;
    }

    /// <summary>
    /// Spawns item 4003 and drops it at the mob's block position with zero velocity.
    /// </summary>
    private void Drop(ushort lType, int lCount)
    {
        var item = ItemManager.SpawnItem(4003);
        
        ItemManager.instance.DropItem(item, mnX, mnY, mnZ, Vector3.zero);
    }
    /// <summary>
    /// An x of -999.9 means nothing is queued. The Unity side plays the steal effect along this
    /// vector and then writes the sentinel back.
    /// </summary>
    public Vector3 mQueuedDirectionToMind = new Vector3(-999.9f, 0, 0);

    /// <summary>
    /// Distance data and the sleep countdown update on every peer; everything after the server
    /// check runs only on the server.
    /// </summary>
    public override void MobUpdate()
    {
        UpdatePlayerDistanceInfo();
        mrSleep -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (WorldScript.mbIsServer == false)
            return;
        if(mState == State.Dead)
        {
            return;
        }
        // Health of exactly 0 also counts as dead here. Setting State.Dead makes every later call
        // return early, so DestroyMob runs once.
        if(mnHealth <= 0)
        {

            MobManager.instance.DestroyMob(this);
            SetNewState(State.Dead);
            return;
        }
        if (mrSleep > 0)
        {
            
            return;
        }
        

        // Each tick without a hive counts toward a limit of 50. A search that finds nothing also
        // sets health to -1 by itself.
        if (mHive == null)
        {
            mnHiveSearch++;
            if (mnHiveSearch > 50)
            {
                Debug.LogWarning("HiveMind destroyed! STAR WARS DEUS EX MACHINA IN EFFECT!");
                mnHealth = -1;
                return;
            }
            SearchForMaster();
            return;
        }
        else
        {
            if (mHive.mbMurdered)
            {
                Debug.LogWarning("HiveMind destroyed! STAR WARS DEUS EX MACHINA IN EFFECT!");
                mnHealth = -1;
                return;
            }
        }

        if (mnX < 100000) Debug.LogError("Error, either you travelled 500 light years, or the mob is lost!");
        if (mnY < 100000) Debug.LogError("Error, either you travelled 500 light years, or the mob is lost!");
        if (mnZ < 100000) Debug.LogError("Error, either you travelled 500 light years, or the mob is lost!");

        // The block checked lies one mUp step behind the mob, with each axis cast to int; for
        // example, mUp (0,1,0) checks the block directly below.
        Segment lSegment = WorldScript.instance.GetSegment(mnX - (int)mUp.x, mnY - (int)mUp.y, mnZ - (int)mUp.z);

        if (lSegment == null)
            return;
        if (lSegment.mbInitialGenerationComplete == false)
            return;
        if (lSegment.mbDestroyed)
            return;
        ushort lCheck = lSegment.GetCube(mnX - (int)mUp.x, mnY - (int)mUp.y, mnZ - (int)mUp.z);
        // Any cube other than 513 under the mob makes it self-destruct with health -9999. A
        // matching cube whose conveyor entity is not yet available just waits for a later tick.
        if (lCheck == 513)
        {
            ConveyorEntity lConveyor = lSegment.FetchEntity(eSegmentEntity.Conveyor, mnX - (int)mUp.x, mnY - (int)mUp.y, mnZ - (int)mUp.z) as ConveyorEntity;
            if (lConveyor == null)
            {
                Debug.LogWarning("Warning! Mynock waiting for conveyor!");
                return;
            }
            // Only conveyors with mValue 0 or 11 are accepted; any other value makes the mob
            // self-destruct.
            if (lConveyor.mValue != 0 && lConveyor.mValue != 11)
            {
                Debug.LogWarning("Warning, Mynock attached onto the WRONG TYPE of conveyor! EXPLODING!");
                mnHealth = -9999;
                return;
            }
            // These conveyor fields are refreshed on every tick the mob sits there, whether or not
            // anything is carried.
            lConveyor.mrMynockCounter = 5;
            lConveyor.mbMynockNeeded = false;
            // A cube and an item are handled separately. Each one counts as stolen, restarts the
            // sleep and queues the mob-to-hive vector in blocks.
            if (lConveyor.mCarriedCube != 0)
            {

                mnItemsStolen++;
                
                mHive.AddCube(lConveyor.mCarriedCube,lConveyor.mValue);
                lConveyor.ClearConveyor();
                SetSleep(true);
                mQueuedDirectionToMind = new Vector3(mHive.mnX - mnX, mHive.mnY - mnY, mHive.mnZ - mnZ);
            }
            if (lConveyor.mCarriedItem != null)
            {
                mnItemsStolen++;
                mHive.AddItem(lConveyor.mCarriedItem);
                lConveyor.ClearConveyor();
                SetSleep(true);
                mQueuedDirectionToMind = new Vector3(mHive.mnX - mnX, mHive.mnY - mnY, mHive.mnZ - mnZ);
            }
        }
        else
        {
            Debug.LogWarning("Warning! Mynock no longer placed on top of conveyor! EXPLODING! " + TerrainData.GetNameForCube(lCheck));
            mnHealth = -9999;
            return;
        }

    }


	ushort GetDropType()
    {
		return 7;
    }

    /// <summary>
    /// Returns 0 when the segment is missing, not fully generated or destroyed, so callers cannot
    /// tell that result from a real cube of type 0.
    /// </summary>
    public ushort GetCube(long lTestX, long lTestY, long lTestZ)
    {
        if (lTestX < 100000) Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! X is " + lTestX);
        if (lTestY < 100000) Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Y is " + lTestY);
        if (lTestZ < 100000) Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Z is " + lTestZ);
        long lSegX, lSegY, lSegZ;
        WorldHelper.GetSegmentCoords(lTestX,lTestY,lTestZ, out lSegX,out lSegY,out lSegZ);

        Segment lSegment = WorldScript.instance.GetSegment(lSegX, lSegY, lSegZ);

        if (lSegment == null)
            return 0;
        if (lSegment.mbInitialGenerationComplete == false)
            return 0;
        if (lSegment.mbDestroyed)
            return 0;
        return lSegment.GetCube(lTestX, lTestY, lTestZ);
    }
    /// <summary>
    /// Uses the same lookup and the same 0 fallbacks as GetCube, but returns the cube data's
    /// mValue.
    /// </summary>
    public ushort GetValue(long lTestX, long lTestY, long lTestZ)
    {
        if (lTestX < 100000) Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! X is " + lTestX);
        if (lTestY < 100000) Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Y is " + lTestY);
        if (lTestZ < 100000) Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Z is " + lTestZ);
        long lSegX, lSegY, lSegZ;
        WorldHelper.GetSegmentCoords(lTestX, lTestY, lTestZ, out lSegX, out lSegY, out lSegZ);

        Segment lSegment = WorldScript.instance.GetSegment(lSegX, lSegY, lSegZ);

        if (lSegment == null)
            return 0;
        if (lSegment.mbInitialGenerationComplete == false)
            return 0;
        if (lSegment.mbDestroyed)
            return 0;
        return lSegment.GetCubeData(lTestX, lTestY, lTestZ).mValue;
    }
    private void SetNewState(State leState)
    {
        mState = leState;
    }
}
