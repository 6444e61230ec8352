/*
 * Models a cube of world cubes, mnDim on each side, starting at the entity's position, which can
 * be read into flat arrays, cleared, or overwritten from a custom object design. Each method that
 * touches the world first checks that the segments holding the cube's eight corners are generated
 * and not destroyed. It does nothing when any of them is not ready, using corner data worked out
 * once in the constructor. The design name, slot, name and behaviour list go through matching
 * Write and Read calls that must keep the same field order, and on load the server turns a saved
 * design name into a design and queues its load.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

//Section of the game world where a custom object can be built.
public class Workshop : SegmentEntity
{
    public int mnDim; //Width/Height/Depth of the workshop
    public byte mnRotation; //Facing direction of the workshop
    public string mDesignFileName; //Client design file name
    /// <summary>
    /// Buildable slot number, where 0 means no slot, as Reset and SetDefaultName treat it.
    /// </summary>
    public ushort mSlotID;
    public int mnNonBuildableSlot; //Non buildable slot number, otherwise -1
    public List<CustomObjectBehaviour> mBehaviours; //Behaviours to apply to the copied design

    public string mName;

    /// <summary>
    /// Design id sent after the saved fields in network updates; -1 means no design is selected.
    /// </summary>
    public int mnDesignID;
    /// <summary>
    /// Set by FetchContent and ClearContent: true when no cube in the region has a type other than
    /// 1.
    /// </summary>
    public bool mbCurrentIsEmpty;
    public bool mbCurrentDirty;
    public bool mbDoUpdate;
    /// <summary>
    /// Set by RequestDesignLoad, and by ReadNetworkUpdate when the id it receives has no known
    /// design; cleared by Reset.
    /// </summary>
    public bool mbWaitingOnDesignLoad;
    public bool mbNetworkUpdated;

    public CustomObjectDesign mCurrentDesign;

    //Array of which segments for each of the 8 boundary segments are not further away in the same direction of another boundary segment
    //If the other segment wasn't there it would break our checks
    bool[] maOtherSegment;
    /// <summary>
    /// Corner coordinates filled by CalculateBounds, indexed the same way as maOtherSegment.
    /// </summary>
    long[] maBoundsX;
    long[] maBoundsY;
    long[] maBoundsZ;

    public Workshop(Segment segment, long x, long y, long z, int dimension, byte direction)
        : base(eSegmentEntity.Workshop, x, y, z, Vector3.zero, segment)
    {
        mnDim = dimension;
        mnRotation = direction;
        mDesignFileName = null;
        mnDesignID = -1;
        maOtherSegment = new bool[8];
        maBoundsX = new long[8];
        maBoundsY = new long[8];
        maBoundsZ = new long[8];

        mBehaviours = new List<CustomObjectBehaviour>();

        mbCurrentIsEmpty = true;
        mbCurrentDirty = false;

        mSlotID = 0;
        mnNonBuildableSlot = -1;

        mName = string.Empty;

        // The corners depend on mnDim and the base position, so this must run after both are set.
        CalculateBounds();
    }

    void CalculateBounds()
    {
        // Fills the 8 corner coordinates of the cube, on its last cube on each axis. Index
        // order is x fastest, then z, then y, so index 0 is the origin corner and index 7 is the
        // far corner.
        int count = 0;
        for (int y = 0; y < 2; y++)
        {
            for (int z = 0; z < 2; z++)
            {
                for (int x = 0; x < 2; x++)
                {
                    // Corners sit mnDim - 1 cubes out. With mnX = 30 and mnDim = 4 the corner x
                    // values are 30 and 33, the workshop's first and last columns.
                    long cx = mnX + x * (mnDim - 1);
                    long cy = mnY + y * (mnDim - 1);
                    long cz = mnZ + z * (mnDim - 1);

                    maBoundsX[count] = cx;
                    maBoundsY[count] = cy;
                    maBoundsZ[count] = cz;

                    // A corner is marked for checking only if no earlier corner lies in the same
                    // 16-cube segment. With mnX = 32 and mnDim = 4, x values 32 and 35 both shift
                    // to 2, so corner 1 shares corner 0's segment and is skipped. With mnX = 30,
                    // 30 >> 4 = 1 and 33 >> 4 = 2, so both are checked.
                    bool otherSegment = false;
                    for (int i = 0; i < count; i++)
                    {
                        if (cx >> 4 == maBoundsX[i] >> 4 &&
                            cy >> 4 == maBoundsY[i] >> 4 &&
                            cz >> 4 == maBoundsZ[i] >> 4)
                        {
                            otherSegment = true;
                            break;
                        }
                    }
                    maOtherSegment[count] = !otherSegment;

                    count++;
                }
            }
        }
    }

    /// <summary>
    /// Fetches the segment of each distinct corner once and returns false at the first one that is
    /// missing, not yet generated, or destroyed. Because the region is a cube, the corners are the
    /// extremes of its extent on every axis.
    /// </summary>
    private bool CheckBoundariesAvailable(WorldFrustrum frustrum)
    {
        for (int i = 0; i < 8; i++)
        {
            if (!maOtherSegment[i])
            {
                continue;
            }

            Segment s = frustrum.GetSegment(maBoundsX[i], maBoundsY[i], maBoundsZ[i]);
            if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Copies type, flags and value for every cube of the region into the three caller-supplied
    /// arrays, which must each hold at least mnDim cubed entries. It returns false, leaving the
    /// arrays and mbCurrentIsEmpty untouched, when a corner segment is not ready.
    /// </summary>
    public bool FetchContent(WorldFrustrum frustrum, ushort[] cubeTypes, byte[] flags, ushort[] cubeValues)
    {
        if (!CheckBoundariesAvailable(frustrum))
        {
            return false;
        }

        bool hasContent = false;
        //Read the segment into the array and set the flags
        for (int y = 0; y < mnDim; y++)
        {
            for (int z = 0; z < mnDim; z++)
            {
                for (int x = 0; x < mnDim; x++)
                {
                    ushort type = frustrum.GetCube(mnX + x, mnY + y, mnZ + z);
                    CubeData cd = frustrum.GetCubeData(mnX + x, mnY + y, mnZ + z);
                    // Same y, then z, then x order as the loops, so with mnDim = 4 the cube at x
                    // 1, z 2, y 3 lands at 48 + 8 + 1 = 57.
                    int index = y * mnDim * mnDim + z * mnDim + x;
                    cubeTypes[index] = type;
                    flags[index] = cd.meFlags;
                    cubeValues[index] = cd.mValue;

                    // A single cube of any type other than 1 makes the whole region count as
                    // non-empty.
                    if(type != 1)
                    {
                        hasContent = true;
                    }

                    //Create the face flags
                    if (y == 0)
                    {
                        // Only cubes on the region's outer layer get facets calculated, one call
                        // per outer side they touch, so a corner cube gets three calls and with
                        // mnDim = 1 the single cube gets all six.
                        CubeHelper.CalculateFacet(ref flags[index], 2, type, 1);
                    }
                    if (y == mnDim - 1)
                    {
                        CubeHelper.CalculateFacet(ref flags[index], 1, type, 1);
                    }
                    if (z == 0)
                    {
                        CubeHelper.CalculateFacet(ref flags[index], 4, type, 1);
                    }
                    if (z == mnDim - 1)
                    {
                        CubeHelper.CalculateFacet(ref flags[index], 8, type, 1);
                    }
                    if (x == 0)
                    {
                        CubeHelper.CalculateFacet(ref flags[index], 32, type, 1);
                    }
                    if (x == mnDim - 1)
                    {
                        CubeHelper.CalculateFacet(ref flags[index], 16, type, 1);
                    }
                }
            }
        }

        mbCurrentIsEmpty = !hasContent;
        return true;
    }

    //Clear the grid defined by this workshop of cubes.
    public void ClearContent(WorldFrustrum frustrum)
    {
        // When a corner segment is not ready nothing is built and mbCurrentIsEmpty keeps its old
        // value.
        if (!CheckBoundariesAvailable(frustrum))
        {
            return;
        }

        for (int yy = 0; yy < mnDim; yy++)
        {
            for (int zz = 0; zz < mnDim; zz++)
            {
                for (int xx = 0; xx < mnDim; xx++)
                {
                    Segment s = frustrum.GetSegment(mnX + xx, mnY + yy, mnZ + zz);
                    // Local coordinates inside the 16-cube segment that GetSegment returned for
                    // the same world position.
                    int lx = (int)((mnX + xx) % 16L);
                    int ly = (int)((mnY + yy) % 16L);
                    int lz = (int)((mnZ + zz) % 16L);

                    ushort type = s.GetCubeNoChecking(lx, ly, lz);
                    // Cubes that already have type 1 are skipped, so only cubes that differ cause
                    // a Build call.
                    if (type != 1)
                    {
                        frustrum.Build(s, mnX + xx, mnY + yy, mnZ + zz, 1, 0);
                    }
                }
            }
        }

        mbCurrentIsEmpty = true;
    }

    //Copy the given design to the map.
    //We expect the design to be smaller or equal to the workshop size, otherwise it won't all be copied.
    public void CopyDesign(WorldFrustrum frustrum, CustomObjectDesign design)
    {
        // Writes every cube of the region from the design, indexed by the same local x, y, z
        // offsets, then replaces the behaviour list with a copy of the design's.
        if (!CheckBoundariesAvailable(frustrum))
        {
            return;
        }
        try
        {
            for (int yy = 0; yy < mnDim; yy++)
            {
                for (int zz = 0; zz < mnDim; zz++)
                {
                    for (int xx = 0; xx < mnDim; xx++)
                    {
                        Segment segment = frustrum.GetSegment(mnX + xx, mnY + yy, mnZ + zz);
                        int lx = (int)((mnX + xx) % 16L);
                        int ly = (int)((mnY + yy) % 16L);
                        int lz = (int)((mnZ + zz) % 16L);

                        ushort oldType;
                        CubeData oldData;
                        segment.GetCubeDataNoChecking(lx, ly, lz, out oldType, out oldData);

                        ushort newType;
                        ushort value;
                        byte flags;
                        design.GetCubeData(xx, yy, zz, out newType, out flags, out value);

                        // For orientation-using types the flags are part of the comparison, so a
                        // rotation alone still triggers a rebuild; other types are rebuilt only
                        // when type or value change.
                        if (CubeHelper.UsesOrientation(newType))
                        {
                            if (oldType != newType || oldData.mValue != value || oldData.meFlags != flags)
                            {
                                frustrum.BuildOrientation(segment, mnX + xx, mnY + yy, mnZ + zz, newType, value, flags);
                            }
                        }
                        else
                        {
                            if (oldType != newType || oldData.mValue != value)
                            {
                                frustrum.Build(segment, mnX + xx, mnY + yy, mnZ + zz, newType, value);
                            }
                        }
                    }
                }
            }
        }
        catch (NullReferenceException)
        {
            //Very rarely our segment can go null while we're builting our design
            //This happens for very rare moments when the player moves the segment
            //Probably safest to just abort entirely and stop spewing exceptions 
            Debug.LogWarning("Segment went null while workshop was trying to copy design.");
            return;
        }

        // Reached only when the copy loop finishes; the early returns above leave the previous
        // behaviours in place.
        mBehaviours.Clear();
        CustomObjectBehaviour.CopyBehaviour(design.mBehaviours, mBehaviours);
    }

    public override void CleanUp()
    {
        CustomObjectManager.instance.mWorkshopManager.UnregisterWorkshop(this);
        WorldScript.instance.localPlayerInstance.ClearWorkshop(this);
    }
    public override void Read(BinaryReader reader, int entityVersion)
    {
        // Field order mirrors Write exactly; any change here must be made there too, or saved and
        // networked data will be misread.
        mnDim = reader.ReadInt32();
        mnRotation = reader.ReadByte();
        string design = reader.ReadString();
        // Write stores a null design name as an empty string, so empty is turned back into null
        // here.
        if (design.Equals(string.Empty))
        {
            design = null;
        }
        mDesignFileName = design;
        mSlotID = reader.ReadUInt16();
        mnNonBuildableSlot = reader.ReadInt32();
        mName = reader.ReadString();

        mBehaviours.Clear();
        // Each behaviour is stored as an int enum value followed by size and speed as floats.
        int behaviourCount = reader.ReadInt32();
        for (int i = 0; i < behaviourCount; i++)
        {
            CustomObjectBehaviour cob = new CustomObjectBehaviour();
            cob.mBehaviour = (eCustomObjectBehaviours)reader.ReadInt32();
            cob.mSize = reader.ReadSingle();
            cob.mSpeed = reader.ReadSingle();
            mBehaviours.Add(cob);
        }

        // Only the server resolves the name to a design; a name with no matching design is
        // dropped, so the workshop loads with no design selected.
        if (WorldScript.mbIsServer)
        {
            if (!string.IsNullOrEmpty(mDesignFileName))
            {
                int designID = CustomObjectManager.instance.GetDesignIDFromName(mDesignFileName);
                if (designID == -1)
                {
                    Debug.Log("Loaded workshop which references non existing design " + mDesignFileName);
                    mDesignFileName = null;
                }
                else
                {
                    CustomObjectDesign cod = CustomObjectManager.instance.GetDesign(designID);
                    mnDesignID = cod.mId;
                    mCurrentDesign = cod;
                    // A design that is known but not yet initialised is queued for loading before
                    // use.
                    if (!cod.mbInited)
                    {
                        RequestDesignLoad(cod);
                    }
                }
                Debug.Log("Workshop loaded, editing " + mDesignFileName);
            }
            else
            {
                Debug.Log("Workshop loaded, no design selected");
            }
        }
        else
        {
            Debug.Log("Client-side workshop loaded");
        }
    }

    public override void Write(BinaryWriter writer)
    {
        // The count is written before the behaviours and its stream position kept, so that it can
        // be overwritten in place if the number actually written differs.
        writer.Write(mnDim);
        writer.Write(mnRotation);
        // BinaryWriter cannot write a null string, so a missing design name is stored as empty.
        string design = mDesignFileName;
        if (design == null)
        {
            design = string.Empty;
        }
        writer.Write(design);
        writer.Write(mSlotID);
        writer.Write(mnNonBuildableSlot);
        writer.Write(mName);

        //Writing out the behaviours is more complex as behaviours could be removed without updating the above content counter
        //Potentially results in corrupted save files. Rather than enforce counter update its easier to just write the counter
        //last and update it when required.
        long countPosition = writer.BaseStream.Position;
        int behavioursRegisteredCount = mBehaviours.Count;
        writer.Write(behavioursRegisteredCount);
        int actualBehaviourCount = 0;

        for (int i = 0; i < mBehaviours.Count; i++)
        {
            CustomObjectBehaviour cob = mBehaviours[i];
            writer.Write((int)cob.mBehaviour);
            writer.Write(cob.mSize);
            writer.Write(cob.mSpeed);
            actualBehaviourCount++;
        }

        // Patching the count means seeking back to it, writing, and returning to the end, so later
        // data follows the last behaviour.
        if (actualBehaviourCount != behavioursRegisteredCount)
        {
            long finalPosition = writer.BaseStream.Position;
            writer.BaseStream.Seek(countPosition, SeekOrigin.Begin);
            writer.Write(actualBehaviourCount);
            writer.BaseStream.Seek(finalPosition, SeekOrigin.Begin);
        }
        Debug.Log ("Saved workshop, size " + mnDim);
    }

    public override bool ShouldSave()
    {
        return true;
    }

    /// <summary>
    /// Asks for an immediate network update in addition to the base dirty marking, so edits such as
    /// console changes reach other players.
    /// </summary>
    public override void MarkDirtyDelayed()
    {
        RequestImmediateNetworkUpdate();
        base.MarkDirtyDelayed();
    }

    public override void WriteNetworkUpdate(BinaryWriter writer)
    {
        // The design id follows the saved fields, and ReadNetworkUpdate reads them in the same
        // order.
        Write(writer);
        writer.Write(mnDesignID);
    }

    public override void ReadNetworkUpdate(BinaryReader reader)
    {
        // Read skips design resolution on clients, so the id received after it is what selects the
        // design there.
        Read(reader, GetVersion());
        mnDesignID = reader.ReadInt32();
        if (mnDesignID != -1)
        {
            CustomObjectDesign design = CustomObjectManager.instance.GetDesign(mnDesignID);
            if (design != null)
            {
                mCurrentDesign = design;
                if (!design.mbInited)
                {
                    // A design that is known but not yet initialised is requested from the
                    // network.
                    NetworkManager.instance.RequestCustomDesign(design);
                }
            }
            else
            {
                // The id is kept even though no design matches it yet; this flag records that the
                // workshop is still waiting.
                mbWaitingOnDesignLoad = true;
                Debug.Log("[Network] Workshop references design with id " + mnDesignID + " but this design doesn't exist in our lists. new design yet to be received?");
            }
        }
        else
        {
            Debug.Log("[Network] Received workshop update with empty state");
        }
    }

    /// <summary>
    /// A non-buildable slot number takes precedence; only when it is -1 is the buildable slot
    /// mSlotID used for the load job.
    /// </summary>
    public void RequestDesignLoad(CustomObjectDesign design)
    {
        if (mnNonBuildableSlot == -1)
        {
            CustomObjectManager.instance.QueueDesignLoadJob(design, mSlotID, eCustomObjectLoadOrderType.Buildable);
        }
        else
        {
            CustomObjectManager.instance.QueueDesignLoadJob(design, mnNonBuildableSlot, eCustomObjectLoadOrderType.NonBuildable);
        }
        mbWaitingOnDesignLoad = true;
    }

    /// <summary>
    /// Returns the first behaviour of the given kind, or null when the workshop has none.
    /// </summary>
    public CustomObjectBehaviour GetBehaviour(eCustomObjectBehaviours eBehaviour)
    {
        for (int i = 0; i < mBehaviours.Count; i++)
        {
            if (mBehaviours[i].mBehaviour == eBehaviour)
            {
                return mBehaviours[i];
            }
        }
        return null;
    }

    public void AddBehaviour(CustomObjectBehaviour cob)
    {
        // No duplicate check is made here; callers look up the kind with GetBehaviour first.
        mBehaviours.Add(cob);
    }

    /// <summary>
    /// Removes only the first behaviour of the given kind and does nothing when none is found.
    /// </summary>
    public void RemoveBehaviour(eCustomObjectBehaviours eBehaviour)
    {
        for (int i = 0; i < mBehaviours.Count; i++)
        {
            if (mBehaviours[i].mBehaviour == eBehaviour)
            {
                mBehaviours.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// Unlike the constructor, which leaves the name empty, this sets the default name "Unnamed".
    /// </summary>
    public void Reset()
    {
        mnDesignID = -1;
        mCurrentDesign = null;
        mSlotID = 0;
        mnNonBuildableSlot = -1;
        mDesignFileName = null;
        mName = "Unnamed";

        mbWaitingOnDesignLoad = false;
        mBehaviours.Clear();
    }

    public void SetDefaultName()
    {
        mName = "Unnamed";
        // A non-buildable slot wins over the buildable slot; with neither set the name stays
        // "Unnamed".
        if (mnNonBuildableSlot != -1)
        {
            mName = mName + " " + mnNonBuildableSlot;
        }
        else if (mSlotID != 0)
        {
            // The fixed offset is subtracted from the slot id, so mSlotID = 32515 gives "Unnamed
            // 3".
            mName = mName + " " + (mSlotID - 32512);
        }
    }
}
