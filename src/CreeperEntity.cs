/*
 * Sweeps the cells around this spawn block until it finds an ore extractor, then grows tendril
 * blocks toward it. LowFrequencyUpdate runs up to 60 steps per update, calling DoSearch or
 * DoTendril depending on meState. Both read cells through GetCubeType, which can set mrSearchDelay
 * to pause the entity while a segment is not ready. mnSearchX/Y/Z is a shared cursor of offsets
 * from the spawn's own cell: DoSearch walks it across a box, and SetNewState turns the found
 * offset into the tendril target before zeroing it.
 */
using System;
using UnityEngine;

public class CreeperEntity : MachineEntity
{
    /// <summary>
    /// One generator shared by every instance, created by the first constructor that finds it null.
    /// </summary>
    public static System.Random mRand;

    /// <summary>
    /// Half-width of the scan box: DoSearch covers X and Z offsets -8..7 and Y offsets 0..32, four
    /// times this value.
    /// </summary>
    private int mnSearchSize = 8;

    /// <summary>
    /// Set when the block value is non-zero; such spawns return at once from LowFrequencyUpdate and
    /// never get UnityUpdate calls.
    /// </summary>
    bool Inactive = false;
    public enum eState
    {
        SearchingForOreExtractor,
        ExtendingTendril
    }
    /// <summary>
    /// Offset of the found ore extractor from the spawn, copied from the search cursor in
    /// SetNewState; UpdateTendrilSearch steers X and Z toward it.
    /// </summary>
    long mnTargetX, mnTargetY, mnTargetZ;
    /// <summary>
    /// X and Z are clamped to -1..1, while Y keeps the raw found offset and is the height at which
    /// UpdateTendrilSearch restarts a walk from the origin.
    /// </summary>
    long mnTargetVectorX, mnTargetVectorY, mnTargetVectorZ;
    long mnSearchX, mnSearchY, mnSearchZ;

    public eState meState;

    public CreeperEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) :
        base(eSegmentEntity.CreeperSpawn, SpawnableObjectEnum.CreeperSpawn, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mValue = lValue;

        if (lValue !=0)
        {
            Inactive = true;
        }
        if (lValue ==0)
        {
            mbNeedsUnityUpdate = true;
        }

        mnX = x;
        mnY = y;
        mnZ = z;

        if (mRand == null)
        {
            mRand = new System.Random();
        }
    }

    /// <summary>
    /// Entering tendril mode must happen while the cursor still holds the ore extractor's offset,
    /// because that offset becomes the target and vector before the cursor is zeroed. Example: a
    /// hit at (5, 3, -6) gives target (5, 3, -6) and vector (1, 3, -1). Entering the search starts
    /// the sweep at the (-8, 0, -8) corner.
    /// </summary>
    void SetNewState(eState lState)
    {
        meState = lState;

        // Code target resets for this new state:
        if (meState == eState.SearchingForOreExtractor)
        {
            mnSearchX = -mnSearchSize;
            mnSearchY = 0;
            mnSearchZ = -mnSearchSize;
        }
        if (meState == eState.ExtendingTendril)
        {
            mnTargetVectorX = mnSearchX;
            mnTargetVectorY = mnSearchY;
            mnTargetVectorZ = mnSearchZ;

            if (mnTargetVectorX < -1)
            {
                mnTargetVectorX = -1;
            }
            if (mnTargetVectorZ < -1)
            {
                mnTargetVectorZ = -1;
            }
            if (mnTargetVectorX > 1)
            {
                mnTargetVectorX = 1;
            }
            if (mnTargetVectorZ > 1)
            {
                mnTargetVectorZ = 1;
            }

            // The target is kept relative, as UpdateTendrilSearch compares it with the offsets
            // mnSearchX and mnSearchZ.
            mnTargetX = mnSearchX;
            mnTargetY = mnSearchY;
            mnTargetZ = mnSearchZ;

            mnSearchX = 0;
            mnSearchY = 0;
            mnSearchZ = 0;
        }
        Debug.LogWarning("*** Alien Tendril Spawn now in state [" + meState + "] ***");
    }
    /// <summary>
    /// Countdown reduced by the low-frequency time step; while positive LowFrequencyUpdate does
    /// nothing. GetCubeType and DoTendril set it to 1 when a segment is unfinished or destroyed.
    /// </summary>
    float mrSearchDelay = 0.0f;
    public override void LowFrequencyUpdate()
    {
        if (Inactive)
        {
            return;
        }


        if (mrSearchDelay > 0.0f)
        {
            mrSearchDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
            return;
        }

        // Stops early when a hit switches the state, so tendril growth begins on the next update,
        // or when a cell read sets a delay.
        if (meState == eState.SearchingForOreExtractor)
        {
            for (int i = 0; i < 60; i++)
            {
                DoSearch();
                if (meState == eState.ExtendingTendril)
                {
                    return;
                }
                if (mrSearchDelay > 0.0f)
                {
                    return;
                }
            }
        }
        if (meState == eState.ExtendingTendril)
        {
            for (int i = 0; i < 60; i++)
            {
                DoTendril();
                if (mrSearchDelay > 0.0f)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// One tendril step. A cursor at the origin means a new walk, so it first steps away. Unloaded
    /// cells leave the cursor in place to retry, existing creeper cells are walked through, and ore
    /// extractors, obstructions and newly built cells all send the walk back to the origin.
    /// </summary>
    void DoTendril()
    {
        if (mnSearchX == 0 && mnSearchY == 0 && mnSearchZ == 0)
        {
            UpdateTendrilSearch();
        }

        ushort lType = GetCubeType(mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ);
        if (lType == 0)
        {
            //We`ll check again once the chunk loads:
            return;
        }

        // Reaching the ore extractor restarts the walk whether or not its entity is found; a null
        // segment leaves the cursor in place for a retry.
        if (lType == eCubeTypes.OreExtractor)
        {
            Debug.LogWarning("Alien Tendril has successfully snared an OE!");
            Segment lSegment = AttemptGetSegment(mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ);
            if (lSegment ==null)
            {
                Debug.LogWarning("Warning! Tendril failed to lock onto OE for a null checksegment - firing a new tendril!");
                return;
            }
            OreExtractor oeEntity = lSegment.FetchEntity(eSegmentEntity.OreExtractor, mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ) as OreExtractor;
            if (oeEntity != null)
            {
                mnSearchX = 0;
                mnSearchY = 0;
                mnSearchZ = 0;
            } else
            {
                Debug.LogWarning("Warning! Tendril failed to lock onto OE for some reason - firing a new tendril!");
                mnSearchX = 0;
                mnSearchY = 0;
                mnSearchZ = 0;
            }
            return;
        }
        if (lType == eCubeTypes.CreeperSpawn || lType == eCubeTypes.CreeperTendril)
        {
            UpdateTendrilSearch();
            return;
        }

        // Otherwise, we have to keep on going - we check for obstructions, in which case we reroute:
        bool bOccupied = false;
        // Cells with entities or objects and the three reinforced types block the walk, which
        // returns to the origin instead of building there.
        if (TerrainData.hasEntity(lType)) bOccupied = true;
        if (TerrainData.hasObject(lType)) bOccupied = true;
        if (lType == eCubeTypes.ReinforcedCobble) bOccupied = true;
        if (lType == eCubeTypes.ReinforcedWood) bOccupied = true;
        if (lType == eCubeTypes.ReinforcedRock) bOccupied = true;



       if (bOccupied)
        {
            mnSearchX = 0;
            mnSearchY = 0;
            mnSearchZ = 0;
            return;
        }

        Segment lNewSegment = null;
        if (mFrustrum != null)
        {
            lNewSegment = AttemptGetSegment(mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ);
            if (lNewSegment == null)
            {
                return;
            }
        }
        else
        {
            lNewSegment = WorldScript.instance.GetSegment(mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ);
            if (lNewSegment == null || !lNewSegment.mbInitialGenerationComplete || lNewSegment.mbDestroyed)
            {
                mrSearchDelay = 1.0f;
                return;
            }
        }
            // Builds at the tip, then zeroes the cursor so the next walk starts from the spawn and
            // passes through the new block.
            WorldScript.instance.BuildFromEntity(lNewSegment, mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ, 565, 1);
            mnSearchX = 0;
            mnSearchY = 0;
            mnSearchZ = 0;
    }
    /// <summary>
    /// Three times in four the tip climbs one Y; on reaching mnTargetVectorY the cursor returns to
    /// the origin and the method recurses for a fresh step. Otherwise it moves sideways: in 8% of
    /// those cases X and Z each get a random -1, 0 or 1, and when that gives no move it steps
    /// toward the target by sign. Example: tip (0, 1, 0) and target (5, 3, -6) give XAdd 1 and ZAdd
    /// -1, moving to (1, 1, -1).
    /// </summary>
    void UpdateTendrilSearch()
    {
        // Determine whether to fire Vertically this get:
        int chance = mRand.Next(100);
        if (chance < 75)
        {
            mnSearchY++;
            if (mnSearchY >= mnTargetVectorY)
            {
                // We`ve reached the substation; reboot the search method and see if we can hook up to a new node:
                mnSearchX = 0;
                mnSearchY = 0;
                mnSearchZ = 0;
                UpdateTendrilSearch();
            }
        }
        else
        {
            // Randomize the tendril target spawner:
            chance = mRand.Next(100);
            long XAdd = 0;
            long ZAdd = 0;
            if (chance < 8)
            {
                XAdd = mRand.Next(-1, 2);
                ZAdd = mRand.Next(-1, 2);
            }

            // Our chances of a pure random update are low; we`re here to attack and harm the OE. Figure out if we need to fire east or west:
            if (XAdd == 0 && ZAdd == 0)
            {
                // Is Target to the East?
                if (mnSearchX < mnTargetX)
                {
                    XAdd++;
                }
                // Tagret to the West?
                if (mnSearchX > mnTargetX)
                {
                    XAdd--;
                }
                // Or to the North/South?
                if (mnSearchZ < mnTargetZ)
                {
                    ZAdd++;
                }
                if (mnSearchZ > mnTargetZ)
                {
                    ZAdd--;
                }
            }

            mnSearchX += XAdd;
            mnSearchZ += ZAdd;
        }

    }
    /// <summary>
    /// Advances X first, then Z, then Y. Example: from (7, 2, 7) the next cell is (-8, 3, -8). Past
    /// Y 32 the sweep restarts at Y 0. A 0 cell leaves the cursor unmoved so the same cell is
    /// retried.
    /// </summary>
    void DoSearch()
    {
        ushort lType = GetCubeType(mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ);

        if (lType == 0)
        {
            //We`ll check again once the chunk loads:
            return;
        }

        if (lType == eCubeTypes.OreExtractor)
        {
            SetNewState(eState.ExtendingTendril);
            Debug.LogWarning("Alien Tendril located vibrations from Ore Extractor and is seeking it!");
            return;
        }

        mnSearchX += 1;
        if (mnSearchX >= mnSearchSize)
        {
            mnSearchX = -mnSearchSize;
            mnSearchZ += 1;
            if (mnSearchZ >= mnSearchSize)
            {
                mnSearchZ = -mnSearchSize;
                mnSearchY += 1;
                if (mnSearchY > mnSearchSize * 4)
                {
                    mnSearchY = 0;
                    Debug.LogWarning("Alien Tendril failed to find OE, and is starting again at the bottom");
                }
            }
        }
    }
    /// <summary>
    /// Emits one debug particle per frame at the cursor cell, showing the scan position or the
    /// tendril tip.
    /// </summary>
    public override void UnityUpdate()
    {
        Vector3 lCurrentTargetV3 = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ);
        Vector3 lCenterV3 = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mnX, mnY, mnZ);

        if (SurvivalParticleManager.instance == null)
        {
            return;
        }
        if (SurvivalParticleManager.instance.DebugParticles == null)
        {
            return;
        }
        SurvivalParticleManager.instance.DebugParticles.transform.position = lCurrentTargetV3;
        SurvivalParticleManager.instance.DebugParticles.Emit(1);

        lCurrentTargetV3 = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mnTargetX, mnTargetY, mnTargetZ);
    }
    /// <summary>
    /// Returns 0 when the segment is unavailable. With a frustrum a missing segment just returns 0.
    /// Without one, a missing, unfinished or destroyed segment also sets a one-second
    /// mrSearchDelay, which ends the current batch in LowFrequencyUpdate.
    /// </summary>
    ushort GetCubeType(long checkX, long checkY, long checkZ)
    {
        Segment querySegment = null;
        if (mFrustrum != null)
        {
            querySegment = AttemptGetSegment(checkX, checkY, checkZ);
            if (querySegment == null)
            {
                return 0;
            }
        }
        else
        {
            querySegment = WorldScript.instance.GetSegment(checkX, checkY, checkZ);
            if (querySegment == null || !querySegment.mbInitialGenerationComplete || querySegment.mbDestroyed)
            {
                mrSearchDelay = 1.0f;
                return 0;
            }
        }
        return querySegment.GetCube(checkX, checkY, checkZ);
    }
    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters lHolobaseParameters = new HolobaseEntityCreationParameters(this);

        HolobaseVisualisationParameters lHolobaseVisParams =lHolobaseParameters.AddVisualisation(holobase.mPreviewCube);
        lHolobaseVisParams.Color = Color.blue;
        Debug.Log("HB found CreeperSpawn!");
        return holobase.CreateHolobaseEntity(lHolobaseParameters);
    }
}
