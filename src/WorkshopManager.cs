/*
 * Tracks the registered workshops, notices players entering and leaving each workshop's cube
 * volume, and on the server turns the cubes built inside into custom object designs.
 * LowFrequencyUpdate visits every live workshop. The server checks each player frustum in the
 * workshop's segment, and a client checks only its own player. Entering binds the player and picks
 * or keeps a design. Leaving reads the workshop's cubes into shared buffers, then updates the
 * existing design or creates, registers and broadcasts a new one. Selecting a design that is not
 * yet loaded is finished later, when HandleNewDesignsLoaded sets mbDoUpdate and the next server
 * pass re-runs selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Continuously polls for player interaction with the workshops in the world and handles most game logic related to workshops

public class WorkshopManager
{
    /// <summary>
    /// Gap, in cubes, that CheckOverlap keeps on every side between a proposed workshop and
    /// existing ones.
    /// </summary>
    public const int WORKSHOP_MINIMUM_SPACE = 2;

    /// <summary>
    /// Largest edge length; 8 × 8 × 8 = 512 is the size of every cube buffer below.
    /// </summary>
    public const int WORKSHOP_MAX_SIZE = 8;

    public WorkshopConsole mConsole;

    public List<Workshop> mWorkshops;

    /// <summary>
    /// Filled by FetchContent in HandleLeaveWorkshop and read by CopyBuffersToDesign. They are
    /// reused on every call, and each holds one entry per cube at index x*dim*dim + y*dim + z.
    /// </summary>
    private ushort[] cubeTypeBuffer;
    private ushort[] cubeValueBuffer;
    private byte[] cubeFlagsBuffer;
    /// <summary>
    /// Kept apart from the buffers above, so a preview fetch never overwrites data being written
    /// into a design.
    /// </summary>
    private ushort[] cubeTypePreviewBuffer;
    private ushort[] cubeValuePreviewBuffer;
    private byte[] cubeFlagsPreviewBuffer;

    public WorkshopManager()
    {
        mConsole = new WorkshopConsole();
        mWorkshops = new List<Workshop>();
        // 512 entries cover a workshop of at most WORKSHOP_MAX_SIZE per edge; a larger dim would
        // index past the end.
        cubeTypeBuffer = new ushort[512];
        cubeValueBuffer = new ushort[512];
        cubeFlagsBuffer = new byte[512];
        cubeTypePreviewBuffer = new ushort[512];
        cubeValuePreviewBuffer = new ushort[512];
        cubeFlagsPreviewBuffer = new byte[512];
    }

    public void RegisterWorkshop(Workshop workshop)
    {
        mWorkshops.Add(workshop);
    }

    /// <summary>
    /// Removes the entry outright. DeleteWorkshop only sets mbDelete, and LowFrequencyUpdate and
    /// GetWorkshop skip flagged entries, but CheckOverlap and the design-load handlers still visit
    /// them.
    /// </summary>
    public void UnregisterWorkshop(Workshop workshop)
    {
        mWorkshops.Remove(workshop);
    }

    public void LowFrequencyUpdate()
    {
        for (int i = 0; i < mWorkshops.Count; i++)
        {
            Workshop workshop = mWorkshops[i];
            if (workshop == null || workshop.mbDelete)
                continue;

            // Only player frustrums are passed on, so one workshop may be processed once per
            // player in its segment during a single call.
            if (WorldScript.mbIsServer)
            {
                for (int j = 0; j < workshop.mSegment.maFrustrums.Count; j++)
                {
                    WorldFrustrum frustrum = workshop.mSegment.maFrustrums[j] as WorldFrustrum;
                    if (frustrum == null)
                        continue;
                    if (!frustrum.mbIsPlayerFrustrum)
                        continue;
                    ProcessWorkshopFrustrum(workshop, frustrum);
                }
            }
            else
            {
                // A client knows only its own player's frustum.
                ProcessWorkshopFrustrum(workshop, NetworkManager.instance.mClientThread.mPlayer.mFrustrum);
            }
        }
    }

    /// <summary>
    /// Runs the server-side pending update for a workshop, then tests whether this frustum's player
    /// is inside it and switches the player's workshop binding on entry or exit.
    /// </summary>
    private void ProcessWorkshopFrustrum(Workshop workshop, WorldFrustrum frustrum)
    {
        Player player = frustrum.mPlayer;
        if (player == null)
            return;

        if (WorldScript.mbIsServer)
        {
            // A workshop in buildable mode (non-buildable slot -1) whose slot is not a custom cube
            // type is moved to the free buildable slot before anything else reads mSlotID.
            if (workshop.mnNonBuildableSlot == -1 && !CubeHelper.IsCustom(workshop.mSlotID))
            {
                workshop.mSlotID = CustomObjectManager.instance.mnFreeBuildableSlot;
                Debug.Log("Compensating for broken workshop state");
            }

            // mbDoUpdate is set by HandleNewDesignsLoaded and HandleImportDesign and consumed here
            // once. It re-runs selection for whichever kind of slot the workshop is in.
            if (workshop.mbDoUpdate)
            {
                if (workshop.mnNonBuildableSlot != -1)
                    HandleNonBuildableSelect(frustrum, workshop, workshop.mnNonBuildableSlot);
                else
                    HandleSlotSelect(frustrum, workshop, workshop.mSlotID);

                Debug.Log("workshop updated");
                workshop.mbDoUpdate = false;
            }
        }

        bool inside = false;
        // The bounds include a one-cube margin on every side. For example, a workshop at X=10 with
        // dim 4 counts a player at X 9 through 14 as inside.
        if (player.mnWorldX >= workshop.mnX - 1 && player.mnWorldX <= workshop.mnX + workshop.mnDim &&
            player.mnWorldY >= workshop.mnY - 1 && player.mnWorldY <= workshop.mnY + workshop.mnDim &&
            player.mnWorldZ >= workshop.mnZ - 1 && player.mnWorldZ <= workshop.mnZ + workshop.mnDim)
        {
            inside = true;
        }

        // Binds the player only if they are not already in some workshop. The preview flag makes
        // the local preview rebuild for the new workshop.
        if (inside && player.mWorkshop == null)
        {
            if (WorldScript.mbIsServer)
                HandleEnterWorkshop(workshop, player);
            else
                Debug.Log("Client entering workshop");
            player.mWorkshop = workshop;
            LocalPlayerScript.mbWorkshopPreviewDirty = true;
        }

        // Unbinds only when the player's current workshop is this one. Other workshops seeing the
        // same player outside them leave the binding alone.
        if (!inside && player.mWorkshop == workshop)
        {
            player.mWorkshop = null;
            LocalPlayerScript.mbWorkshopPreviewDirty = true;
            if (WorldScript.mbIsServer)
                HandleLeaveWorkshop(workshop, player);
            else
                Debug.Log("Client leaving workshop");
        }
    }

    /// <summary>
    /// Holding a custom cube selects that slot. Otherwise the current design is kept, or a free
    /// slot is claimed and the content cleared.
    /// </summary>
    private void HandleEnterWorkshop(Workshop workshop, Player player)
    {
        if (player.mFrustrum == null)
            throw new AssertException("Player frustrum was null");

        if (CubeHelper.IsCustom(player.mBuildType))
        {
            HandleSlotSelect(player.mFrustrum, workshop, player.mBuildType);
        }
        else
        {
            // A design that is not yet inited is still loading, so it is left untouched and
            // selection is completed elsewhere.
            if (workshop.mCurrentDesign != null && !workshop.mCurrentDesign.mbInited)
                return;

            if (workshop.mCurrentDesign == null)
            {
                ushort freeSlot = CustomObjectManager.instance.GetFirstFreeSlot();
                // 0 means no free slot, and the workshop stays as it is.
                if (freeSlot == 0)
                    return;

                workshop.Reset();
                workshop.mSlotID = freeSlot;
                Debug.Log("LF thread - auto selected slot " + workshop.mSlotID);
                workshop.ClearContent(player.mFrustrum);
                workshop.mBehaviours.Clear();
                workshop.MarkDirtyDelayed();
            }
            Debug.Log("LF thread - editing new design for slot " + workshop.mSlotID);
        }
    }

    /// <summary>
    /// Server-only. It finishes a deferred selection, or saves the workshop's cubes and behaviours
    /// into its design and pushes the change to the design manager, network and previews.
    /// </summary>
    private void HandleLeaveWorkshop(Workshop workshop, Player player)
    {
        // While a load is pending, leaving completes the selection instead of saving cubes. If the
        // design is still uninited it returns, so a half-loaded design is never overwritten.
        if (workshop.mCurrentDesign != null && workshop.mbWaitingOnDesignLoad)
        {
            if (!workshop.mCurrentDesign.mbInited)
                return;

            workshop.mbWaitingOnDesignLoad = false;
            if (workshop.mnNonBuildableSlot == -1)
                HandleSlotSelect(player.mFrustrum, workshop, workshop.mSlotID);
            else
                HandleNonBuildableSelect(player.mFrustrum, workshop, workshop.mnNonBuildableSlot);
            return;
        }

        // An empty workshop with no behaviours returns here, so no empty design is created and an
        // existing design keeps its cubes.
        workshop.FetchContent(player.mFrustrum, cubeTypeBuffer, cubeFlagsBuffer, cubeValueBuffer);
        if (workshop.mbCurrentIsEmpty && workshop.mBehaviours.Count == 0)
            return;

        if (workshop.mnDesignID != -1)
        {
            CustomObjectDesign design = CustomObjectManager.instance.GetDesign(workshop.mnDesignID);
            // Entity type and static flag are captured before any change, so the checks below can
            // detect what the edit altered.
            eSegmentEntity oldEntityType = design.GetEntityType();
            bool wasStatic = design.mbIsStatic;
            bool cubesChanged = false;
            bool detailsChanged = false;

            // CopyBuffersToDesign reports a change when a cube type or value differs; flag-only
            // edits do not count.
            if (CopyBuffersToDesign(design))
                cubesChanged = true;

            // Renaming gives the design a new file name, which the workshop records and saves.
            if (!design.mName.Equals(workshop.mName))
            {
                design.ChangeName(workshop.mName);
                detailsChanged = true;
                workshop.mDesignFileName = design.mNewFileName;
                workshop.MarkDirtyDelayed();
            }

            // Compared before the design's behaviours are cleared and copied over; afterwards the
            // two lists always match.
            detailsChanged = detailsChanged || !CustomObjectBehaviour.CompareBehaviour(workshop.mBehaviours, design.mBehaviours);
            design.mBehaviours.Clear();
            CustomObjectBehaviour.CopyBehaviour(workshop.mBehaviours, design.mBehaviours);
            design.CalcBooleans();

            // Slot 0 means non-buildable mode, which has no cube helper entry to refresh.
            if (workshop.mSlotID != 0)
                CustomObjectManager.UpdateCubeHelperBooleans(design, workshop.mSlotID);

            if (cubesChanged || detailsChanged)
            {
                CustomObjectManager.instance.MarkDesignDirty(design);
                NetworkManager.instance.HandleLoadedCustom(design);
                Debug.Log("LF Thread - Design " + design.mName + " changed!");
            }

            // A static flag change alone still rebuilds the local player's static customs and
            // previews.
            if (wasStatic != design.mbIsStatic || cubesChanged || detailsChanged)
            {
                if (WorldScript.mbHasPlayer)
                {
                    WorldScript.instance.mPlayerFrustrum.RebuildStaticCustoms();
                    HotBarManager.instance.UpdatePreview(design);
                    BlockSelectPanel.instance.UpdatePreview(design);
                    if (workshop.mSlotID == player.mBuildType)
                        LocalPlayerScript.mbBuildPreviewDirty = true;
                }
            }

            // An entity type change triggers a full entity check.
            if (oldEntityType != design.GetEntityType())
                GameManager.instance.mbDoFullEntityCheck = true;
        }
        else
        {
            // No design yet: one is created in the workshop's buildable or non-buildable slot,
            // filled from the buffers, named, saved and announced.
            int designID = -1;
            if (workshop.mnNonBuildableSlot == -1)
            {
                // A workshop without a slot falls back to the manager's free buildable slot.
                if (workshop.mSlotID == 0)
                    workshop.mSlotID = CustomObjectManager.instance.mnFreeBuildableSlot;

                designID = CustomObjectManager.instance.CreateBuildableDesign(workshop.mSlotID, workshop.mnDim);
                if (!CustomObjectManager.instance.HasDesign(workshop.mSlotID))
                    Debug.LogException(new AssertException("design create fail!"));
            }
            else
            {
                designID = CustomObjectManager.instance.CreateNonBuildableDesign(workshop.mnNonBuildableSlot, workshop.mnDim);
            }

            workshop.mnDesignID = designID;
            CustomObjectDesign design = CustomObjectManager.instance.GetDesign(designID);
            CopyBuffersToDesign(design);
            design.mBehaviours.Clear();
            CustomObjectBehaviour.CopyBehaviour(workshop.mBehaviours, design.mBehaviours);
            design.CalcBooleans();

            if (workshop.mnNonBuildableSlot == -1)
                CustomObjectManager.UpdateCubeHelperBooleans(design, workshop.mSlotID);

            design.ChangeName(workshop.mName);
            workshop.mDesignFileName = design.mNewFileName;
            workshop.MarkDirtyDelayed();
            BlockSelectPanel.instance.EntryAdded();
            CustomObjectManager.instance.MarkDesignDirty(design);
            NetworkManager.instance.HandleNewCustom(workshop, design);

            // The slot assignment sent over the network carries the slot kind, and a non-buildable
            // index is narrowed to ushort.
            if (workshop.mnNonBuildableSlot == -1)
                NetworkManager.instance.HandleCustomSlotAssignment(design.mId, workshop.mSlotID, eCustomObjectLoadOrderType.Buildable);
            else
                NetworkManager.instance.HandleCustomSlotAssignment(design.mId, (ushort)workshop.mnNonBuildableSlot, eCustomObjectLoadOrderType.NonBuildable);

            CustomObjectManager.instance.mbSlotsDirty = true;
            Debug.Log("LF thread - Design created");
        }
    }

    /// <summary>
    /// The loop bound is the design's mnDim, not the workshop's. For dim 4, cube (1,2,3) is at
    /// index 1*16 + 2*4 + 3 = 27. Every cube is copied, and the design is marked empty when no
    /// copied cube is solid.
    /// </summary>
    private bool CopyBuffersToDesign(CustomObjectDesign design)
    {
        bool changed = false;
        bool hasSolid = false;
        for (int x = 0; x < design.mnDim; x++)
        {
            for (int y = 0; y < design.mnDim; y++)
            {
                for (int z = 0; z < design.mnDim; z++)
                {
                    int index = x * design.mnDim * design.mnDim + y * design.mnDim + z;
                    if (design.maCubes[index] != cubeTypeBuffer[index] || design.maValues[index] != cubeValueBuffer[index])
                        changed = true;
                    if (CubeHelper.IsCubeSolid(cubeTypeBuffer[index]))
                        hasSolid = true;
                    design.maCubes[index] = cubeTypeBuffer[index];
                    design.maFlags[index] = cubeFlagsBuffer[index];
                    design.maValues[index] = cubeValueBuffer[index];
                }
            }
        }
        design.mbIsEmpty = !hasSolid;
        return changed;
    }

    /// <summary>
    /// If no slot is free (0), HandleSlotSelect instead gives the workshop's current design a free
    /// slot when it has one.
    /// </summary>
    public void StartNewDesign(Player player, Workshop workshop)
    {
        ushort freeSlot = CustomObjectManager.instance.GetFirstFreeSlot();
        ForceChangeDesign(player, workshop, freeSlot);
    }

    public void ForceChangeDesign(Player player, Workshop workshop, ushort customSlot)
    {
        // Leaving first saves the current cubes into their design before selection clears or
        // overwrites the workshop content.
        HandleLeaveWorkshop(workshop, player);
        HandleSlotSelect(player.mFrustrum, workshop, customSlot);
    }

    /// <summary>
    /// Binds the workshop to a buildable slot: it keeps the current binding, starts a blank design,
    /// copies an inited design in, or requests a load.
    /// </summary>
    public void HandleSlotSelect(WorldFrustrum frustrum, Workshop workshop, ushort customSlot)
    {
        if (customSlot == 0 && workshop.mnDesignID != -1)
            customSlot = CustomObjectManager.instance.AssignToFreeSlot(workshop.mnDesignID);

        int designID = CustomObjectManager.instance.GetDesignIDFromCube(customSlot);
        // Already on this design and slot, so only the stored file name is synced, falling back to
        // mNewFileName; a design with neither name throws.
        if (designID == workshop.mnDesignID && workshop.mSlotID == customSlot)
        {
            if (workshop.mCurrentDesign != null)
            {
                string fileName = workshop.mCurrentDesign.mFileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    if (!string.IsNullOrEmpty(workshop.mCurrentDesign.mNewFileName))
                        fileName = workshop.mCurrentDesign.mNewFileName;
                    else
                        throw new Exception("Design exists but has no filename assigned");
                }
                if (!fileName.Equals(workshop.mDesignFileName))
                {
                    workshop.mDesignFileName = fileName;
                    workshop.MarkDirtyDelayed();
                }
            }
            else
            {
                // The ID matches but no design object is attached, so the workshop starts over on
                // the free buildable slot.
                Debug.LogWarning("Well crud, workshop's design id is valid but design no longer exists?");
                workshop.Reset();
                workshop.mSlotID = CustomObjectManager.instance.mnFreeBuildableSlot;
                workshop.ClearContent(frustrum);
                workshop.SetDefaultName();
                workshop.MarkDirtyDelayed();
            }
            return;
        }

        CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube(customSlot);
        // An empty slot starts a fresh design. Its ID is only created later, when the player
        // leaves.
        if (design == null)
        {
            workshop.Reset();
            workshop.ClearContent(frustrum);
            workshop.mBehaviours.Clear();
            workshop.mSlotID = customSlot;
            workshop.SetDefaultName();
            workshop.MarkDirtyDelayed();
        }
        else
        {
            workshop.mCurrentDesign = design;
            workshop.mnDesignID = design.mId;
            workshop.mDesignFileName = design.mFileName;
            workshop.mSlotID = customSlot;
            // -1 switches the workshop back to buildable mode.
            workshop.mnNonBuildableSlot = -1;
            // Uninited designs are loaded first. Cubes are copied only after
            // HandleNewDesignsLoaded or HandleLeaveWorkshop re-runs selection.
            if (!design.mbInited)
            {
                workshop.RequestDesignLoad(design);
            }
            else
            {
                // A design whose size differs from the workshop is refused, and the workshop
                // resets to the free buildable slot.
                if (workshop.mCurrentDesign.mnDim != workshop.mnDim)
                {
                    Debug.LogWarning("LF Thread - Can't select design of wrong size!");
                    workshop.Reset();
                    workshop.mSlotID = CustomObjectManager.instance.mnFreeBuildableSlot;
                    workshop.ClearContent(frustrum);
                    workshop.MarkDirtyDelayed();
                    return;
                }
                workshop.CopyDesign(frustrum, workshop.mCurrentDesign);
                workshop.mName = workshop.mCurrentDesign.mName;
            }
            workshop.MarkDirtyDelayed();
        }
        Debug.Log("LF Thread - selected buildable design " + designID);
    }

    /// <summary>
    /// Mirrors HandleSlotSelect for non-buildable designs. The slot is an index into
    /// mNonBuildableSlots and must lie within that array, and mSlotID is set to 0 to mark this
    /// mode.
    /// </summary>
    public void HandleNonBuildableSelect(WorldFrustrum frustrum, Workshop workshop, int nonBuildableSlot)
    {
        int designID = CustomObjectManager.instance.mNonBuildableSlots[nonBuildableSlot];
        if (designID == workshop.mnDesignID && workshop.mnNonBuildableSlot == nonBuildableSlot)
        {
            if (workshop.mCurrentDesign != null)
            {
                string fileName = workshop.mCurrentDesign.mFileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    if (!string.IsNullOrEmpty(workshop.mCurrentDesign.mNewFileName))
                        fileName = workshop.mCurrentDesign.mNewFileName;
                    else
                        throw new Exception("Design exists but has no filename assigned");
                }
                if (!fileName.Equals(workshop.mDesignFileName))
                {
                    workshop.mDesignFileName = fileName;
                    workshop.MarkDirtyDelayed();
                }
            }
            else
            {
                Debug.LogWarning("Well crud, workshop's design id is valid but design no longer exists?");
                workshop.Reset();
                workshop.mSlotID = CustomObjectManager.instance.mnFreeBuildableSlot;
                workshop.ClearContent(frustrum);
                workshop.SetDefaultName();
                workshop.MarkDirtyDelayed();
            }
            return;
        }

        CustomObjectDesign design = CustomObjectManager.instance.GetDesign(designID);
        if (design == null)
        {
            workshop.Reset();
            workshop.ClearContent(frustrum);
            workshop.mBehaviours.Clear();
            workshop.mnNonBuildableSlot = nonBuildableSlot;
            workshop.SetDefaultName();
            workshop.MarkDirtyDelayed();
        }
        else
        {
            workshop.mCurrentDesign = design;
            workshop.mnDesignID = design.mId;
            workshop.mDesignFileName = design.mFileName;
            workshop.mnNonBuildableSlot = nonBuildableSlot;
            workshop.mSlotID = 0;
            if (!design.mbInited)
            {
                workshop.RequestDesignLoad(design);
            }
            else
            {
                if (workshop.mCurrentDesign.mnDim != workshop.mnDim)
                {
                    Debug.LogWarning("LF Thread - Can't select design of wrong size!");
                    workshop.Reset();
                    workshop.mSlotID = CustomObjectManager.instance.mnFreeBuildableSlot;
                    workshop.ClearContent(frustrum);
                    workshop.MarkDirtyDelayed();
                    return;
                }
                workshop.CopyDesign(frustrum, workshop.mCurrentDesign);
                workshop.mName = workshop.mCurrentDesign.mName;
            }
            workshop.MarkDirtyDelayed();
        }
        Debug.Log("LF Thread - selected non buildable design " + designID);
    }

    /// <summary>
    /// Grows the proposed box by WORKSHOP_MINIMUM_SPACE on each side, then tests strict overlap per
    /// axis. For example, base X=0 and size 4 give -2..6. A workshop at X=6 does not overlap (6
    /// &lt; 6 fails), but one at X=5 does.
    /// </summary>
    public bool CheckOverlap(long lnBaseX, long lnBaseY, long lnBaseZ, int lnWorkshopSize)
    {
        long minX = lnBaseX - WORKSHOP_MINIMUM_SPACE;
        long minY = lnBaseY - WORKSHOP_MINIMUM_SPACE;
        long minZ = lnBaseZ - WORKSHOP_MINIMUM_SPACE;
        long maxX = lnBaseX + lnWorkshopSize + WORKSHOP_MINIMUM_SPACE;
        long maxY = lnBaseY + lnWorkshopSize + WORKSHOP_MINIMUM_SPACE;
        long maxZ = lnBaseZ + lnWorkshopSize + WORKSHOP_MINIMUM_SPACE;

        for (int i = 0; i < mWorkshops.Count; i++)
        {
            Workshop workshop = mWorkshops[i];
            if (workshop.mnX < maxX && workshop.mnX + workshop.mnDim > minX &&
                workshop.mnY < maxY && workshop.mnY + workshop.mnDim > minY &&
                workshop.mnZ < maxZ && workshop.mnZ + workshop.mnDim > minZ)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For each workshop waiting on a load, schedules reselection through mbDoUpdate, or requests
    /// the load again if the design is still uninited.
    /// </summary>
    public void HandleNewDesignsLoaded()
    {
        for (int i = 0; i < mWorkshops.Count; i++)
        {
            Workshop workshop = mWorkshops[i];
            if (!workshop.mbWaitingOnDesignLoad)
                continue;

            // Waiting with no design to wait for, so the workshop is reset and reselected on the
            // next pass.
            if (workshop.mCurrentDesign == null)
            {
                Debug.Log("Workshop id was DESIGN_NOT_LOADED but filename was null!");
                workshop.Reset();
                workshop.MarkDirtyDelayed();
                workshop.mbDoUpdate = true;
            }
            else
            {
                if (!workshop.mCurrentDesign.mbInited)
                {
                    Debug.LogWarning("Design still not loaded after loading pass?");
                    workshop.RequestDesignLoad(workshop.mCurrentDesign);
                    continue;
                }
                workshop.mbDoUpdate = true;
                Debug.Log("Design loaded");
            }
        }

        // Refreshes local previews only once a local player exists and has spawned.
        if (WorldScript.mbHasPlayer && GameState.PlayerSpawned)
        {
            LocalPlayerScript.mbBuildPreviewDirty = true;
            LocalPlayerScript.mbWorkshopPreviewDirty = true;
        }
    }

    /// <summary>
    /// Attaches a design from the network by ID and ends the wait. Unlike HandleNewDesignsLoaded,
    /// it does not set mbDoUpdate.
    /// </summary>
    public void HandleNetworkDesignsReceived()
    {
        for (int i = 0; i < mWorkshops.Count; i++)
        {
            Workshop workshop = mWorkshops[i];
            if (!workshop.mbWaitingOnDesignLoad)
                continue;

            CustomObjectDesign design = CustomObjectManager.instance.GetDesign(workshop.mnDesignID);
            if (design != null)
            {
                workshop.mCurrentDesign = design;
                workshop.mbWaitingOnDesignLoad = false;
            }
        }
    }

    /// <summary>
    /// Linear search that skips null and deleted workshops; it returns null if no workshop matches.
    /// </summary>
    public Workshop GetWorkshop(int id)
    {
        for (int i = 0; i < mWorkshops.Count; i++)
        {
            Workshop workshop = mWorkshops[i];
            if (workshop == null || workshop.mbDelete)
                continue;
            if (workshop.mnID == id)
                return workshop;
        }
        return null;
    }

    /// <summary>
    /// Resets the workshop and sets the imported design ID. The next server pass of
    /// ProcessWorkshopFrustrum re-runs selection with it.
    /// </summary>
    public void HandleImportDesign(int workshopID, CustomObjectDesign design)
    {
        Workshop workshop = GetWorkshop(workshopID);
        if (workshop == null)
        {
            Debug.Log("Could not find workshop for import command. L2code!");
            return;
        }
        if (design == null)
        {
            Debug.Log("Design doesn't exist.");
            return;
        }
        workshop.Reset();
        workshop.mnDesignID = design.mId;
        workshop.mbDoUpdate = true;
    }

    /// <summary>
    /// Flags the workshop instead of removing it, so it stays in mWorkshops until
    /// UnregisterWorkshop is called.
    /// </summary>
    public void DeleteWorkshop(Workshop workshop)
    {
        workshop.mbDelete = true;
        workshop.CleanUp();
    }

    /// <summary>
    /// Renders the workshop's current cubes into the given meshes using the separate preview
    /// buffers. When FetchContent reports nothing, existing meshes are cleared instead.
    /// </summary>
    public void GeneratePreviewMesh(WorldFrustrum frustrum, Workshop workshop, ref Mesh[] meshes, ref Material[] materials)
    {
        if (workshop.FetchContent(frustrum, cubeTypePreviewBuffer, cubeFlagsPreviewBuffer, cubeValuePreviewBuffer))
        {
            // The Unified behaviour is passed to the mesh creator as a flag for the whole preview.
            bool unified = workshop.GetBehaviour(eCustomObjectBehaviours.Unified) != null;
            SegmentMeshCreator.instance.RenderWorkshopPreview(cubeTypePreviewBuffer, cubeFlagsPreviewBuffer, cubeValuePreviewBuffer, workshop.mnDim, unified, ref meshes, ref materials);
        }
        else
        {
            foreach (Mesh mesh in meshes)
            {
                if (mesh != null)
                    mesh.Clear();
            }
        }
    }
}
