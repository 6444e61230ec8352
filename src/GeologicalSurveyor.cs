/*
 * Powered machine that surveys the ground beneath it layer by layer, tallying ore, coal, crystal
 * and other cubes. Each LowFrequencyUpdate spends 8 power and walks up to 64 layers, reading a 10
 * by 10 square per layer through GetCube, which adds to per-layer temporary counters. A layer's
 * counts are added to the running totals, and Depth is advanced, only once all 100 of its cubes
 * have been read. UnityUpdate only finds the Animation component once the game object exists.
 */
using UnityEngine;

public class GeologicalSurveyor : MachineEntity, PowerConsumerInterface
{
    private int mnDepthScanned;
    private bool mbLinkedToGO;
    private Animation mAnimation;
    private float mrScanDelay;
    private ushort mLastCube;



    /// <summary>
    /// Number of layers already surveyed; the next layer read is at mnY - Depth, so the first is
    /// the machine's own level.
    /// </summary>
    public int Depth;
    public int mnTotalOreCubes;
    public int mnNonOreCubes;
    public int mnTotalOreFound;
    public int mnTotalCoalFound;
    
    /// <summary>
    /// Per-layer counts, zeroed at the start of each layer and merged into the totals above once
    /// the layer is complete.
    /// </summary>
    public int mnTempTotalOreCubes;
    public int mnTempNonOreCubes;
    public int mnTempTotalOreFound;
    public int mnTempCoalFound;
    public int mnTempCrystalsFound;

    public int mnCrystalsFound;

    public float mrCurrentPower;
    public float mrMaxPower = 100;
    public float mrMaxTransferRate = 100;

    public GeologicalSurveyor(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) : base(eSegmentEntity.GeologicalSurveyor, SpawnableObjectEnum.GeologicalSurveyor, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
    }

    

    public override void DropGameObject()
    {
        base.DropGameObject();
        mbLinkedToGO = false;
    }

    public override void UnityUpdate()
    {
        if (!mbLinkedToGO)
        {
            if (mWrapper == null || !mWrapper.mbHasGameObject)
                return;

            if (mWrapper.mGameObjectList == null)
            {
                Debug.LogError("RA missing game object #0?");
            }
            if (mWrapper.mGameObjectList[0].gameObject == null)
            {
                Debug.LogError("RA missing game object #0 (GO)?");
            }

            mAnimation = mWrapper.mGameObjectList[0].GetComponentInChildren<Animation>();

            mbLinkedToGO = true;
        }
    }

    public override void LowFrequencyUpdate()
    {
        // While a delay is pending it is counted down and the whole tick is skipped, including
        // power use.
        if (mrScanDelay > 0)
        {
            mrScanDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
            return;
        }

        // The cost is a flat 8 per tick, however many layers get scanned, and it is kept even if
        // the first layer fails; with 20 stored, one tick leaves 12.
        if (mrCurrentPower < 8)
            return;

        mrCurrentPower -= 8;

        //check a chunk of the ground each update
        for (int k = 0; k < 64; k++)
        {
            mnTempTotalOreCubes = 0;
            mnTempNonOreCubes = 0;
            mnTempTotalOreFound = 0;
            mnTempCoalFound = 0;
            mnTempCrystalsFound = 0;

            for (int i = 0; i < 10; i++)
            {
                for (int j = 0; j < 10; j++)
                {
                    // Offsets i - 5 and j - 5 run from -5 to 4, so a machine at x 100 covers x 95
                    // to 104.
                    long checkX = mnX + (i - 5);
                    long checkZ = mnZ + (j - 5);
                    long checkY = mnY - Depth;
                    // A missing segment stops the tick without advancing Depth, so the same layer
                    // is rescanned next time.
                    if (!GetCube(checkX, checkY, checkZ))
                        return;
                }
            }
            Depth += 1;

            mnTotalOreCubes += mnTempTotalOreCubes;
            mnNonOreCubes += mnTempNonOreCubes;
            mnTotalOreFound += mnTempTotalOreFound;
            mnTotalCoalFound += mnTempCoalFound;
            mnCrystalsFound += mnTempCrystalsFound;
        }
    }

    /// <summary>
    /// Reads one cube and sorts it into the per-layer counters, returning false when the segment
    /// cannot be read. With a frustum it uses AttemptGetSegment; without one it reads the world
    /// directly, also refuses a segment that is ungenerated or destroyed, and sets a one-second
    /// mrScanDelay.
    /// </summary>
    private bool GetCube(long checkX, long checkY, long checkZ)
    {
        mLastCube = 0;
        Segment checkSegment = null;
        if (mFrustrum != null)
        {
            checkSegment = AttemptGetSegment(checkX, checkY, checkZ);
            if (checkSegment == null)
            {
                return false;
            }
        }
        else
        {
            checkSegment = WorldScript.instance.GetSegment(checkX, checkY, checkZ);
            if (checkSegment == null || !checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
            {
                mrScanDelay = 1;
                return false;
            }
        }


        ushort cube = checkSegment.GetCube(checkX, checkY, checkZ);
        mLastCube = cube;
        // Ingottable ore adds one cube and its mValue amount, coal adds its mValue to the coal
        // count, and an ore that is neither is counted nowhere. Crystals count one each, and every
        // other cube, air included, counts as non-ore.
        if (CubeHelper.IsOre(cube))
        {
            CubeData cd = checkSegment.GetCubeData(checkX, checkY, checkZ);
            if(CubeHelper.IsIngottableOre(cube))
            {
                mnTempTotalOreCubes++;
                mnTempTotalOreFound += cd.mValue;
            }
            if(cube == eCubeTypes.Coal)
            {
                mnTempCoalFound += cd.mValue;
            }
        }
        else if(cube == eCubeTypes.Crystal)
        {
            mnTempCrystalsFound++;
            return true;
        }
        else
        {
            mnTempNonOreCubes++;
        }
        return true;
    }





    #region power

    public float GetRemainingPowerCapacity()
    {
        return mrMaxPower - mrCurrentPower;
    }
    public float GetMaximumDeliveryRate()
    {
        return mrMaxTransferRate;
    }
    public float GetMaxPower()
    {
        return mrMaxPower;
    }
    /// <summary>
    /// All or nothing: an amount larger than the free capacity (mrMaxPower of 100 minus what is
    /// stored) is refused outright.
    /// </summary>
    public bool DeliverPower(float amount)
    {
        if (amount > GetRemainingPowerCapacity())
            return false;
        mrCurrentPower += amount;
        MarkDirtyDelayed();
        return true;
    }
    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        return true;
    }
    #endregion
}
