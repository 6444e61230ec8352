/*
 * A segment entity that stamps a CopyPasteEntry template of cubes into the world with the
 * template's origin at the anchor fields. The entity itself sits at its segment's base
 * coordinates. InjectionManager queues the entity and calls AttemptInjection. An attempt builds
 * only after checking that every segment the template can reach is generated and not destroyed,
 * and a failed attempt sleeps for INJECTION_SLEEP seconds. Only the type, template index and
 * anchor are saved; Read looks the template up again and repairs entities whose position does not
 * fall in their own segment.
 */
using System.IO;
using Steamworks;
using UnityEngine;

public class InjectionEntity : SegmentEntity
{
    /// <summary>
    /// Index into the type's template list in InjectionManager. It is saved so Read can find the
    /// same template again.
    /// </summary>
    public int mnCPEntryIndex = 0;
    public eInjectionType mInjectionType;
    public CopyPasteEntry mCopyPasteEntry;
    public int mnRadius;
    public long mnAnchorX;
    public long mnAnchorY;
    public long mnAnchorZ;
    /// <summary>
    /// The segment's save count when the entity was created. InjectionManager compares it after a
    /// successful injection to decide whether to request a save.
    /// </summary>
    public int mnSaveCountAtCreation;

    /// <summary>
    /// Seconds left before the next attempt. It is set after a failure and counted down by
    /// AttemptInjection.
    /// </summary>
    public float mSleepTimer = 0;
    public const float INJECTION_SLEEP = 2f;


    public int mnCustomInjectionID = -1;

    public InjectionEntity (Segment segment, long x, long y, long z)
        : base(eSegmentEntity.InjectionEntity, x, y, z, Vector3.zero, segment)
    {
        mnSaveCountAtCreation = segment.mnSaves;
    }

    /// <summary>
    /// Needs mCopyPasteEntry and all three world coordinates set; -1 in any coordinate throws. The
    /// radius is the largest template dimension, with a floor of 16. A 10×40×12 template gives 40,
    /// and an 8×8×8 template gives 16.
    /// </summary>
    public void Prepare()
    {
        if (mCopyPasteEntry == null)
        {
            throw new AssertException("Injection has no CopyPaste attached?");
        }
        if (mnX == -1)
        {
            throw new AssertException("Injection has no World X");
        }
        if (mnY == -1)
        {
            throw new AssertException("Injection has no World Y");
        }
        if (mnZ == -1)
        {
            throw new AssertException("Injection has no World Z");
        }
        mnRadius = mCopyPasteEntry.mnX;
        if (mCopyPasteEntry.mnY > mnRadius)
        {
            mnRadius = mCopyPasteEntry.mnY;
        }
        if (mCopyPasteEntry.mnZ > mnRadius)
        {
            mnRadius = mCopyPasteEntry.mnZ;
        }
        if (mnRadius < 16)
        {
            mnRadius = 16;
        }
    }

    /// <summary>
    /// The entity's own segment always passes. Any other segment must exist, have finished
    /// generation, and not be destroyed.
    /// </summary>
    bool CheckSegment(long x, long y, long z)
    {
        if (mSegment.baseX == x && mSegment.baseY == y && mSegment.baseZ == z)
            return true;

        Segment segment = WorldScript.instance.GetSegment(x, y, z);

        return segment != null
            && segment.mbInitialGenerationComplete
            && !segment.mbDestroyed;
    }

    /// <summary>
    /// While sleeping, each call only subtracts LowFrequencyThread's last step. With 0.5 s steps, a
    /// failure makes the next four calls return false without trying: 2 → 1.5 → 1 → 0.5 → 0.
    /// </summary>
    public bool AttemptInjection()
    {
        if (mSleepTimer > 0f)
        {
            mSleepTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
            return false;
        }

        if (!DoInjection())
        {
            mSleepTimer = INJECTION_SLEEP;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Treats the current position as the anchor, moves the entity to its segment's base, and marks
    /// it dirty so the corrected values are kept.
    /// </summary>
    void FixBrokenAnchor ()
    {
        mnAnchorX = mnX;
        mnAnchorY = mnY;
        mnAnchorZ = mnZ;

        mnX = mSegment.baseX;
        mnY = mSegment.baseY;
        mnZ = mSegment.baseZ;

        MarkDirtyDelayed();
    }

    bool DoInjection()
    {
        // The own segment must be generated, not processing, and not destroyed before anything is
        // checked.
        if (!mSegment.mbInitialGenerationComplete || mSegment.IsProcessing() || mSegment.mbDestroyed)
            return false;

        long tmpX, tmpY, tmpZ;
        // If the entity's coordinates map to a different segment, the coordinates are taken to be
        // the anchor and are repaired.
        WorldHelper.GetSegmentCoords(mnX, mnY, mnZ, out tmpX, out tmpY, out tmpZ);
        if (tmpX != mSegment.baseX || tmpY != mSegment.baseY || tmpZ != mSegment.baseZ)
        {
            FixBrokenAnchor();
        }

        /*  This checks whether all the segments that will be covered are there. */

        int checkedChunks = 0;
        // Segments to check per axis: the template size divided by 16, rounded up, plus one. A
        // 20-wide template gives 1, then 2 for the remainder, then 3. A 16-wide template gives 2.
        int chunkX = mCopyPasteEntry.mnX / 16;
        int chunkY = mCopyPasteEntry.mnY / 16;
        int chunkZ = mCopyPasteEntry.mnZ / 16;

        if (mCopyPasteEntry.mnX % 16 > 0) chunkX++;
        if (mCopyPasteEntry.mnY % 16 > 0) chunkY++;
        if (mCopyPasteEntry.mnZ % 16 > 0) chunkZ++;

        // + 1 because it may stretch a third segment depending on its position
        chunkX++;
        chunkY++;
        chunkZ++;

        for (int u = 0; u < chunkX; ++u)
        {
            for (int v = 0; v < chunkY; ++v)
            {
                for (int w = 0; w < chunkZ; ++w)
                {
                    // Samples one point every 16 blocks from the anchor. For anchor 10 and width
                    // 20, the samples are 10, 26 and 42, so every segment over cells 10..29 is
                    // checked.
                    long testX = mnAnchorX + u * 16;
                    long testY = mnAnchorY + v * 16;
                    long testZ = mnAnchorZ + w * 16;

                    long segX, segY, segZ;
                    WorldHelper.GetSegmentCoords(testX, testY, testZ, out segX, out segY, out segZ);

                    if (!CheckSegment(segX, segY, segZ))
                        return false;

                    ++checkedChunks;
                }
            }
        }

        int cpX = mCopyPasteEntry.mnX;
        int cpY = mCopyPasteEntry.mnY;
        int cpZ = mCopyPasteEntry.mnZ;
        Segment curSeg = mSegment;


        // Second pass: builds cell by cell. curSeg caches the last segment used, so a lookup
        // happens only when a cell falls in a different segment.
        for (int x = 0; x < cpX; ++x)
        {
            for (int y = 0; y < cpY; ++y)
            {
                for (int z = 0; z < cpZ; ++z)
                {
                    long wX = x + mnAnchorX;
                    long wY = y + mnAnchorY;
                    long wZ = z + mnAnchorZ;

                    ushort cube = mCopyPasteEntry.maData[x, y, z];
                    // Air and Leaf cells are skipped, leaving whatever the world already has
                    // there.
                    if (cube == eCubeTypes.Air || cube == eCubeTypes.Leaf)
                        continue;

                    long tX, tY, tZ;
                    WorldHelper.GetSegmentCoords(wX, wY, wZ, out tX, out tY, out tZ);
                    if (curSeg.baseX != tX || curSeg.baseY != tY || curSeg.baseZ != tZ)
                    {
                        Segment s = WorldScript.instance.GetSegment(tX, tY, tZ);

                        // A segment can change between the check and the build. Returning false
                        // here puts the entity to sleep, and the next attempt starts again from
                        // the first cell.
                        if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
                        {
                            UnityEngine.Debug.LogWarning("Warning: Injection failed in progress, resetting entity " + mnID + ". checked " + checkedChunks + " segments beforehand");
                            UnityEngine.Debug.Log(string.Format("Check segment [{0}, {1}, {2}]", tX - WorldScript.mDefaultOffset, tY - WorldScript.mDefaultOffset, tZ - WorldScript.mDefaultOffset));
                            UnityEngine.Debug.Log(string.Format("Check Size: x:{0} y:{1} z:{2}\nInjection size: x:{3} y:{4} z:{5}",
                                chunkX, chunkY, chunkZ, cpX, cpY, cpZ));

                            return false;
                        }

                        curSeg = s;
                    }

                    WorldScript.instance.BuildFromEntity(curSeg, wX, wY, wZ, cube, mCopyPasteEntry.maCubeData[x, y, z].mValue);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Reads in the same order as Write: type, then index, then, for version 1 or later, the three
    /// anchor longs. Version 0 data kept the anchor in the entity position, so it is moved into the
    /// anchor fields.
    /// </summary>
    public override void Read(BinaryReader reader, int entityVersion)
    {
        mInjectionType = (eInjectionType)reader.ReadInt32();
        mnCPEntryIndex = reader.ReadInt32();

        if (entityVersion >= 1)
        {
            mnAnchorX = reader.ReadInt64();
            mnAnchorY = reader.ReadInt64();
            mnAnchorZ = reader.ReadInt64();
        }
        else
        {
            Debug.LogWarning("Old injection entity, fixing coords and anchor!");

            mnAnchorX = mnX;
            mnAnchorY = mnY;
            mnAnchorZ = mnZ;

            mnX = mSegment.baseX;
            mnY = mSegment.baseY;
            mnZ = mSegment.baseZ;
        }

        long tmpX, tmpY, tmpZ;
        WorldHelper.GetSegmentCoords(mnX, mnY, mnZ, out tmpX, out tmpY, out tmpZ);
        // Also repairs version 1 data whose position does not lie in this segment, using the same
        // swap as FixBrokenAnchor.
        if (tmpX != mSegment.baseX || tmpY != mSegment.baseY || tmpZ != mSegment.baseZ)
        {
            Debug.LogError("Entity creation fail: Injection entity compensation broken");

            mnAnchorX = mnX;
            mnAnchorY = mnY;
            mnAnchorZ = mnZ;

            mnX = mSegment.baseX;
            mnY = mSegment.baseY;
            mnZ = mSegment.baseZ;
        }

        // GetCopyPasteEntry wraps an index that is too large and returns null only for an unknown
        // type or an empty list. In that case the entity is flagged for deletion and is never
        // queued.
        mCopyPasteEntry = GameManager.instance.mInjectionManager.GetCopyPasteEntry(mInjectionType, mnCPEntryIndex);
        if (mCopyPasteEntry == null)
        {
            mbDelete = true;
            return;
        }

        Prepare();

        GameManager.instance.mInjectionManager.RegisterLoadedInjectionEntity(this);
    }

    /// <summary>
    /// Field order must match Read. GetVersion returns 1, so Read takes the branch that reads the
    /// anchor.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        writer.Write((int)mInjectionType);
        writer.Write(mnCPEntryIndex);
        writer.Write(mnAnchorX);
        writer.Write(mnAnchorY);
        writer.Write(mnAnchorZ);
    }

    public override bool ShouldSave()
    {
        return true;
    }

    /// <summary>
    /// Takes the entity out of the injection queue.
    /// </summary>
    public override void CleanUp()
    {
        GameManager.instance.mInjectionManager.RemoveEntity(this);
    }

    public override int GetVersion()
    {
        return 1;
    }
}
