/*
 * Builds renderable geometry for 16x16x16 voxel segments on a background thread, and, on request,
 * meshes for custom designs and workshop previews. The constructor starts a thread that blocks on
 * an AutoResetEvent until KickRenderThread signals it. On each pass the thread takes the first of
 * two layer groups flagged mbReadyForRender, finds the nearest dirty segment around the player and
 * hands it to RenderSegment. RenderSegment walks every cube, routes customs, embedded meshes,
 * spawned objects and plain cubes to their builders, exports the layers and sets mbReadyForMesh
 * for whatever consumes the group. Plain cube faces get per-vertex light and ambient occlusion
 * from a 3x3x3 cube cache, which CacheNeighbourData fills from a 3x3x3 segment cache around the
 * target segment.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class SegmentMeshRenderer
{
    /// <summary>
    /// Static, so every instance shares it; the render thread sets it back to zero at the start of
    /// each loop pass.
    /// </summary>
    public static float WatchDogTimer;

    /// <summary>
    /// Built in the constructor from the pixel size of the segment material's main texture.
    /// GetSprite returns a pixel rectangle, and each face builder divides it by materialWidth and
    /// materialHeight to get texture coordinates.
    /// </summary>
    public TerrainUVCoord segmentUVCoord;
    /// <summary>
    /// Two groups let one be filled while the other is waiting to be consumed. The render thread
    /// takes the first group whose mbReadyForRender is set, RenderSegment clears that flag, and
    /// when the build finishes RenderSegment sets mbReadyForMesh.
    /// </summary>
    public SegmentLayerGroup[] layerGroups;
    /// <summary>
    /// Chosen at the top of each render-thread pass and null when no group is ready. RenderSegment,
    /// AddFacets, CacheNeighbourSegments and AddFace all write into or read from it, so they only
    /// work while a pass has set it.
    /// </summary>
    private SegmentLayerGroup targetLayerGroup;
    /// <summary>
    /// Used only by RenderCustomDesign and RenderWorkshopPreview, so building a design or preview
    /// never disturbs the two segment layer groups. Each of those methods resets it first.
    /// </summary>
    private SegmentLayerGroup customGroup;
    /// <summary>
    /// Kept apart from mCustomRenderer: this instance serves the design and preview builds, while
    /// mCustomRenderer adds static customs inside segments.
    /// </summary>
    private SegmentCustomRenderer mCustomMeshRenderer;
    private SegmentMeshEmbedder mMeshEmbedder;

    /// <summary>
    /// Supplies the current material size, materials per layer type and the mesh assembly used by
    /// the custom and preview builds.
    /// </summary>
    public SegmentMeshCreator mParent;
    private SegmentCustomRenderer mCustomRenderer;
    /// <summary>
    /// Copied from the parent at the start of each RenderSegment and used as the divisor that turns
    /// pixel rectangles into UVs. For example, a sprite at x 128, width 128 on a 1024-wide material
    /// gives U from 0.125 to 0.25.
    /// </summary>
    public float materialWidth;
    public float materialHeight;

    /// <summary>
    /// Each opaque side neighbour multiplies a vertex's alpha by this value. With 0.5, a corner
    /// with two opaque sides gets 0.5 * 0.5 * 1 * 255 = 63.75, which truncates to 63, and a corner
    /// with one opaque side gets 127.
    /// </summary>
    public float AO_FACTOR = 0.5f;

    /// <summary>
    /// Each value is 63, which is all six face bits tested in AddFacets, with exactly one bit
    /// cleared, and the cleared bit is the opposite face. LOADTOP lacks 2 (bottom), LOADNORTH lacks
    /// 4 (south), LOADSOUTH lacks 8 (north), LOADEAST lacks 16 and LOADWEST lacks 32.
    /// </summary>
    public const int LOADTOP = 61;
    public const int LOADBOTTOM = 62;
    public const int LOADNORTH = 59;
    public const int LOADSOUTH = 55;
    public const int LOADEAST = 47;
    public const int LOADWEST = 31;

    /// <summary>
    /// Holds the 27 cubes around the cube being built, indexed as (dy+1)*9 + (dz+1)*3 + (dx+1), so
    /// slot 13 is the cube itself. CacheNeighbourData refills it before every face or custom build.
    /// </summary>
    private ushort[] cubeCache;
    /// <summary>
    /// Matches cubeCache slot for slot and holds the light levels and flags that the light helpers
    /// read.
    /// </summary>
    private CubeData[] cubeDataCache;
    /// <summary>
    /// Holds the 27 segments around the target segment, in the same y*9 + z*3 + x layout with the
    /// target at slot 13. CacheNeighbourSegments fills it and ClearSegmentCache empties it after
    /// each build or failure.
    /// </summary>
    private Segment[] segmentCache;
    /// <summary>
    /// Holds the keys of the segment's mDynamicCustoms, collected at the start of RenderSegment, so
    /// AddObjectFromDesign skips designs the segment already holds as dynamic objects.
    /// </summary>
    private List<int> mNewDynamicDesignList;
    /// <summary>
    /// AddFace checks this before appending its four vertices. Its own appends therefore leave a
    /// layer with at most 64996 + 4 = 65000 vertices, which fits the 65535 that 16-bit mesh indices
    /// can address.
    /// </summary>
    public const int VERTEX_LIMIT = 64997;
    private Thread mThread;
    /// <summary>
    /// Starts unsignalled, so the new thread waits at its first WaitOne until KickRenderThread or
    /// CleanUp sets it. Because it is an AutoResetEvent, several sets made before the thread waits
    /// wake it only once.
    /// </summary>
    AutoResetEvent ewh;
    /// <summary>
    /// CleanUp sets it before signalling, so the woken thread sees it at the loop test and leaves.
    /// </summary>
    public bool mbQuit;

    /// <summary>
    /// Set when an unexpected exception ends the render loop; after that the thread has ended and
    /// no more segments are processed.
    /// </summary>
    public static Exception ThreadCrashException;
    /// <summary>
    /// Set by ProcessDirtyGraphics when it sees any dirty segment, including one still processing.
    /// While it is true the loop goes straight back to searching instead of waiting on the event.
    /// </summary>
    bool mbFoundWork;
    /// <summary>
    /// The constructor sets it true. In that case static customs are skipped in the first cube pass
    /// and added in a second pass into fresh layers marked as Custom content.
    /// </summary>
    public static bool mbSplitCustoms;
    /// <summary>
    /// These three statics feed only the log lines at the end of RenderSegment: the running total
    /// of static custom parts, the number of segments that had any, and the largest count seen in
    /// one segment.
    /// </summary>
    static int TotalCustomsAdded;
    static int TotalNodesWithCustoms;
    static int PeakCustoms;

    /// <summary>
    /// Counts every RenderSegment call that gets past the empty and null-cube checks, including
    /// builds that later fail and are retried.
    /// </summary>
    public static int mnNumSegmentsGenerated;
    /// <summary>
    /// Runs the constructor work: it creates the three layer groups, builds the UV lookup from the
    /// material's main texture, allocates the 27-slot caches and both custom renderers and the
    /// embedder, then starts the render thread. The thread blocks immediately, which is what lets
    /// Init run before the first kick.
    /// </summary>
    public SegmentMeshRenderer(SegmentMeshCreator parent)
    {
        mParent = parent;
        layerGroups = new SegmentLayerGroup[2];
        layerGroups[0] = new SegmentLayerGroup();
        layerGroups[1] = new SegmentLayerGroup();
        customGroup = new SegmentLayerGroup();

        if (SegmentMeshCreator.instance == null)
        {
            Debug.LogError("SegmentMeshCreator.instance is null!");
        }
        if (SegmentMeshCreator.instance.segmentMaterial == null)
        {
            Debug.LogError("SegmentMeshCreator.instance.segmentMaterial is null!");
        }
        if (SegmentMeshCreator.instance.segmentMaterial.mainTexture == null)
        {
            Debug.LogError("SegmentMeshCreator.instance.segmentMaterial.mainTexture is null!");
        }

        segmentUVCoord = new TerrainUVCoord(SegmentMeshCreator.instance.segmentMaterial.mainTexture.width, SegmentMeshCreator.instance.segmentMaterial.mainTexture.height, 128, 128, 9);

        cubeCache = new ushort[27];
        cubeDataCache = new CubeData[27];
        segmentCache = new Segment[27];
        ClearSegmentCache();
        mCustomRenderer = new SegmentCustomRenderer(this);
        mNewDynamicDesignList = new List<int>();

        mCustomMeshRenderer = new SegmentCustomRenderer(this);
        mMeshEmbedder = new SegmentMeshEmbedder(this);

        mbSplitCustoms = true;
        mbQuit = false;
        ewh = new AutoResetEvent(false);
        mThread = new Thread(internalUpdate);
        // From here on internalUpdate runs concurrently with the main thread, sharing the layer
        // groups and the mbQuit flag.
        mThread.Start();
    }

    /// <summary>
    /// Init must be called on main thread before render thread is kicked the first time.
    /// </summary>
    public void Init()
    {
        // Per the note above, this is the one embedder call made on the main thread; the
        // embedder's AddEmbeddedMesh calls later run on the render thread inside RenderSegment.
        mMeshEmbedder.FetchMeshData();
    }

    /// <summary>
    /// Stops the render thread: it raises mbQuit, wakes the thread and waits for it to leave its
    /// loop.
    /// </summary>
    public void CleanUp()
    {
        mbQuit = true;
        if (ewh == null)
        {
            return;
        }
        if (mThread == null)
        {
            return;
        }
        // Wakes the thread if it is blocked in WaitOne; without this it would never reach the
        // mbQuit test.
        ewh.Set();
        try
        {
            // Join waits up to 10000 ms (10 seconds) and returns false if the thread is still
            // running; only then is it aborted, and the thread logs the abort from its own
            // ThreadAbortException handler.
            if (!mThread.Join(10000))
            {
                mThread.Abort();
                Debug.Log("Failed to close segment render thread, aborting");
            }
        }
        catch (System.Threading.ThreadStateException)
        {
            ;// thread could not be started??
        }

        // With the field cleared, a second CleanUp returns at the null check without signalling or
        // joining again.
        mThread = null;
    }

    /// <summary>
    /// Called to wake the render thread when there may be new work; repeated calls before the
    /// thread waits again collapse into one wake.
    /// </summary>
    public void KickRenderThread()
    {
        ewh.Set();
    }

    /// <summary>
    /// Body of the render thread. It waits for the first kick, then loops until mbQuit, each pass
    /// choosing a free layer group and trying to render one segment into it. Any exception other
    /// than an abort is logged and stored in ThreadCrashException, and the thread then ends.
    /// </summary>
    void internalUpdate()
    {
        try
        {
            Debug.Log("Segment render thread started");
            ewh.WaitOne();

            while (!mbQuit)
            {
                WatchDogTimer = 0f;
                targetLayerGroup = null;
                // Group 0 is always tried first. A group stays unavailable from the moment
                // RenderSegment clears its mbReadyForRender until something sets that flag again.
                for (int i = 0; i < layerGroups.Length; i++)
                {
                    if (layerGroups[i].mbReadyForRender)
                    {
                        targetLayerGroup = layerGroups[i];
                        break;
                    }
                }
                if (targetLayerGroup != null)
                {
                    ProcessDirtyGraphics();
                }

                // The thread waits only when a group was free and the last search saw no dirty
                // segment at all. After a render, or while dirty segments are still busy
                // processing, it loops straight back and searches again.
                if (targetLayerGroup != null && !mbFoundWork)
                {
                    ewh.WaitOne();

                }
            }
            Debug.Log("Segment render thread terminated");
        }
        catch (System.Threading.ThreadAbortException)
        {
            Debug.LogWarning("Segment render thread killed with FIRE.");
        }
        catch (Exception e)
        {
            Debug.LogError("Exception in Segment render thread");
            Debug.LogException(e);
            ThreadCrashException = e;
        }
    }

    /// <summary>
    /// Picks one dirty segment near the player, renders it into targetLayerGroup and returns true
    /// when it did. The player's own segment comes first. Otherwise every segment in the frustum is
    /// scanned, and the one with the smallest squared distance from the player wins, with ties
    /// going to the one most in front of the player. It returns false when the frustum or player is
    /// missing, the centre segment is null, or nothing is ready to build.
    /// </summary>
    private bool ProcessDirtyGraphics()
    {
        WorldFrustrum frustrum = WorldScript.instance.mPlayerFrustrum;

        // Returns before mbFoundWork is reset, so the loop's wait decision uses the value from the
        // previous pass.
        if (frustrum == null || !GameState.PlayerSpawned)
        {
            return false;
        }

        // Search segments spiraling outward from player.
        int hdim = (frustrum.mnLoadDim >> 1);
        int chdim = hdim;

        mbFoundWork = false;

        // prioritize the player's segment.
        Segment seg = frustrum.GetSegmentLocal(chdim, chdim, chdim);

        if (seg == null)
        {
            return false;
        }

        if (seg.mbGraphicsDirty)
        {
            // Counts as work even when the segment is busy processing, so the thread keeps polling
            // instead of waiting for a kick.
            mbFoundWork = true;
            if (!seg.IsProcessing())
            {
                RenderSegment(seg);
                return true;
            }
        }

        // Used only to break ties between candidates at the same distance.
        Vector3 forwards = WorldScript.instance.localPlayerInstance.mForwards;

        int closestx = 0, closesty = 0, closestz = 0;
        int nx, ny, nz;
        // Sentinels: any first candidate has a smaller distance than int.MaxValue and so replaces
        // them.
        float forwardness = float.MinValue;
        int distsq = int.MaxValue;
        // Walks shells of growing Manhattan distance i = |x| + |y| + |z|, from 1 to 3*hdim - 1.
        // The loops never stop early, because a later shell can hold a closer segment by
        // straight-line distance: (1,1,1) is in shell 3 with squared distance 3, while (2,0,0) is
        // in shell 2 with squared distance 4.
        for (int i = 1; i < hdim * 3; i++)
        {
            // Clamps x to the frustum half-size.
            int urdim = i >= hdim ? hdim : i;
            for (int x = -urdim; x <= urdim; x++)
            {
                int absx = Mathf.Abs(x);
                // Limits |y| to what remains of the shell after x, and to hdim. Since |y| <= i -
                // |x|, z below is never negative; negative z is reached by the mirrored lookup
                // further down.
                int urdim2 = i - absx >= hdim ? hdim : i - absx;
                for (int y = -urdim2; y <= urdim2; y++)
                {
                    // Worked example for i = 1: x = -1 and x = 1 give (±1,0,0); x = 0 gives y = ±1
                    // with z = 0, and y = 0 with z = 1, which is also mirrored to z = -1. That
                    // yields the six face neighbours.
                    int z = i - absx - Mathf.Abs(y);
                    // Only z > hdim can fail here, since z is never negative at this point; such
                    // points lie outside the frustum.
                    if (z < -hdim || z > hdim)
                    {
                        continue;
                    }
                    nx = chdim + x;
                    ny = chdim + y;
                    nz = chdim + z;

                    seg = frustrum.GetSegmentLocal(nx, ny, nz);

                    if (seg != null && seg.mbGraphicsDirty)
                    {
                        mbFoundWork = true;
                        if (!seg.IsProcessing())
                        {
                            //render the closest to us in case we arent done generating.
                            float newForwardness = Vector3.Dot(new Vector3(x, y, z), forwards);

                            int distsquare = x * x + y * y + z * z;
                            // On an equal distance, the candidate further in front replaces the
                            // current one; a strictly closer candidate always replaces it.
                            if (distsquare == distsq)
                            {
                                if (newForwardness > forwardness)
                                {
                                    forwardness = newForwardness;
                                    closestx = x;
                                    closesty = y;
                                    closestz = z;
                                }
                            }
                            else if (distsquare < distsq)
                            {
                                distsq = distsquare;
                                forwardness = newForwardness;
                                closestx = x;
                                closesty = y;
                                closestz = z;
                            }
                        }
                    }
                    // Visits the point mirrored through z so that both halves of the shell are
                    // covered; z == 0 is skipped because it would be the same segment again.
                    if (z != 0)
                    {
                        // other side.
                        nz = chdim - z;
                        seg = frustrum.GetSegmentLocal(nx, ny, nz);

                        if (seg != null && seg.mbGraphicsDirty)
                        {
                            mbFoundWork = true;
                            if (!seg.IsProcessing())
                            {
                                //render the closest to us in case we arent done generating.
                                float newForwardness = Vector3.Dot(new Vector3(x, y, -z), forwards);

                                // The squared distance is the same as for +z, so the tie rule is
                                // applied exactly as above. The two separate ifs can never both
                                // fire, because equal and smaller are exclusive.
                                int distsquare = x * x + y * y + z * z;
                                if (distsquare == distsq && newForwardness > forwardness)
                                {
                                    forwardness = newForwardness;
                                    closestx = x;
                                    closesty = y;
                                    closestz = -z;
                                }
                                if (distsquare < distsq)
                                {
                                    distsq = distsquare;
                                    forwardness = newForwardness;
                                    closestx = x;
                                    closesty = y;
                                    closestz = -z;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Offset (0,0,0) doubles as "nothing found": the centre is never a candidate because
        // shells start at i = 1.
        if (closestx == 0 && closesty == 0 && closestz == 0)
        {
            return false;
        }

        nx = chdim + closestx;
        ny = chdim + closesty;
        nz = chdim + closestz;

        // Only the offset was stored, so the segment is fetched again and rechecked before it is
        // built.
        seg = frustrum.GetSegmentLocal(nx, ny, nz);

        if (seg != null && seg.mbGraphicsDirty && !seg.IsProcessing())
        {
            RenderSegment(seg);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fills targetLayerGroup with one segment's geometry, spawns its objects, then exports the
    /// layers and marks the group ready for meshing. It needs targetLayerGroup to be set, as the
    /// render loop does before calling it. An empty dirty segment is simply marked clean, and a
    /// segment with no cube array is left dirty and untouched.
    /// </summary>
    public void RenderSegment(Segment segment)
    {
        if (segment.mbIsEmpty && segment.mbGraphicsDirty)
        {
            segment.mbGraphicsDirty = false;
            return;
        }

        if (segment.maCubes == null)
        {
            return;
        }

        {
            // The segment is marked clean before building, so a later set of mbGraphicsDirty
            // survives and causes another build on a later pass.
            segment.mbGraphicsDirty = false;
            mnNumSegmentsGenerated++;
            // Takes the group out of the free pool, so the next pass uses the other group or does
            // nothing.
            targetLayerGroup.mbReadyForRender = false;
            // Discards whatever the previous build left in the group's layers.
            targetLayerGroup.Reset();

            mNewDynamicDesignList.Clear();

            // Read once per build so that every face in this segment divides by the same material
            // size.
            materialWidth = mParent.currentMaterialWidth;
            materialHeight = mParent.currentMaterialHeight;
            bool foundSomethingToBuild = false;

            targetLayerGroup.mSegment = segment;

            // Must run before any face or custom build, because CacheNeighbourData reads
            // segmentCache to reach cubes across segment borders.
            CacheNeighbourSegments();

            if (segment.mDynamicCustoms != null)
            {
                // Records the designs the segment already holds as dynamic objects, so the Dynamic
                // branch below does not add them a second time.
                Dictionary<int, List<DynamicCustomObject>>.KeyCollection DynamicIDs = segment.mDynamicCustoms.Keys;
                foreach (int ID in DynamicIDs)
                {
                    mNewDynamicDesignList.Add(ID);
                }
            }

            int bakedCount = 0;
            int customfaces = 0;
            int totalblocks = 0;

            try
            {
                // Cubes are stored y-major: index = y*256 + z*16 + x. For example x 3, y 2, z 1
                // gives 512 + 16 + 3 = 531.
                for (int y = 0; y < 16; y++)
                {
                    for (int z = 0; z < 16; z++)
                    {
                        for (int x = 0; x < 16; x++)
                        {
                            int cubeIndex = (y << 8) + (z << 4) + x;
                            ushort cube = segment.maCubes[cubeIndex];
                            CubeData data = segment.maCubeData[cubeIndex];

                            bool done = false;

                            // Custom cubes split by render state. Static is drawn now only when
                            // split customs are off. NoDesign is turned into a WorkshopBlock with
                            // all six face bits, 63, and falls through to AddFacets because done
                            // stays false. Dynamic is handed to the dynamic manager. Anything
                            // else, including Static while splitting is on, is left for the second
                            // pass.
                            if (CubeHelper.IsCustom(cube))
                            {
                                totalblocks++;
                                foundSomethingToBuild = true;
                                SegmentCustomRenderState renderState = SegmentCustomRenderer.GetRenderState(cube);

                                if (renderState == SegmentCustomRenderState.Static && !mbSplitCustoms)
                                {
                                    AddCustomFacets(targetLayerGroup, x, y, z, cube, ref data);

                                    customfaces++;
                                    done = true;
                                }
                                else if (renderState == SegmentCustomRenderState.NoDesign)
                                {
                                    cube = eCubeTypes.WorkshopBlock;
                                    data.meFlags = 63;
                                }
                                else if (renderState == SegmentCustomRenderState.Dynamic)
                                {
                                    CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube(cube);

                                    if (design == null)
                                    {
                                        Debug.LogWarning("Tried to add dynamic object for non existing design?");
                                        // Skips only this cube; it has already counted toward
                                        // totalblocks and foundSomethingToBuild.
                                        continue;
                                    }

                                    AddObjectFromDesign(x, y, z, design, data.meFlags, segment);
                                    done = true;
                                }
                                else
                                {
                                    done = true;
                                }
                            }
                            else if (CubeHelper.HasEmbeddedObject(cube))
                            {
                                AddEmbeddedMesh(targetLayerGroup, x, y, z, cube, ref data);
                                customfaces++;
                                done = true;
                            }
                            else if (CubeHelper.HasObject(cube))
                            {
                                // Converts local cube coordinates to world coordinates for the
                                // entity and object lookups.
                                long X = segment.baseX + x;
                                long Y = segment.baseY + y;
                                long Z = segment.baseZ + z;
                                // Entity cubes only get a game object spawned when the entity
                                // exists and has no wrapper yet. Other object cubes spawn a
                                // wrapper only when none is found at that position, so rebuilding
                                // a segment does not create duplicates.
                                if (CubeHelper.HasEntity(cube))
                                {
                                    SegmentEntity e = segment.SearchEntity(X, Y, Z);
                                    if (e != null){
                                        if (e.mWrapper == null){
                                            e.SpawnGameObject();
                                        }
                                    }

                                }
                                else
                                {
                                    GameObjectWrapper g = segment.SearchObject(X, Y, Z);

                                    if (g == null)
                                    {
                                        g = SpawnableObjectManagerScript.instance.SpawnObject(cube, X, Y, Z, data.meFlags, data.mValue);
                                        segment.AddGameObjectWrapper(g);
                                    }
                                }
                                done = true;
                                foundSomethingToBuild = true;
                            }

                            // Plain cubes are drawn only if at least one face bit is set; meFlags
                            // 0 means no face is visible and nothing is added.
                            if (!done)
                            {
                                if (data.meFlags != 0)
                                {
                                    foundSomethingToBuild = true;
                                    AddFacets(x, y, z, cube, ref data);
                                    bakedCount++;
                                }
                            }
                        }
                    }
                }

                // Second pass, used while splitting is on: BumpAllLayers moves to new layers and
                // SetUsageType tags them as Custom, so static customs are kept apart from the
                // terrain faces written in the first pass.
                if (mbSplitCustoms)
                {
                    targetLayerGroup.BumpAllLayers();
                    targetLayerGroup.SetUsageType(SegmentObjectScript.ContentType.Custom);
                    for (int y = 0; y < 16; y++)
                    {
                        for (int z = 0; z < 16; z++)
                        {
                            for (int x = 0; x < 16; x++)
                            {
                                int cubeIndex = (y << 8) + (z << 4) + x;
                                ushort cube = segment.maCubes[cubeIndex];
                                if (CubeHelper.IsCustom(cube))
                                {
                                    SegmentCustomRenderState renderState = SegmentCustomRenderer.GetRenderState(cube);
                                    if (renderState == SegmentCustomRenderState.Static)
                                    {
                                        CubeData cd = segment.maCubeData[cubeIndex];
                                        AddCustomFacets(targetLayerGroup, x, y, z, cube, ref cd);
                                        customfaces++;
                                    }
                                }
                            }
                        }
                    }
                }

                // Kept inside the try, so a null reference here also rolls the build back for a
                // retry.
                segment.SpawnMobGraphics();
            }
            catch (NullReferenceException)
            {
                // possible that mesh data gets cleared out from under the creator 
                // because of frequently kicked threads.
                ClearSegmentCache();
                // Restoring both flags makes a later pass take this group again and rebuild the
                // segment after Reset clears the half-written layers.
                segment.mbGraphicsDirty = true;
                targetLayerGroup.mbReadyForRender = true;
                return;
            }

            // These statistics are kept only for logging and do not affect the build.
            TotalCustomsAdded += customfaces;
            if (customfaces > 0)
            {
                Debug.Log("Generated Node with " + customfaces + " static Customs");
                TotalNodesWithCustoms++;
                if (customfaces > 100)
                {
                    Debug.Log("Generated Node with " + customfaces + " static Customs");
                    // TotalNodesWithCustoms is at least 1 here because it was incremented just
                    // above. The division is integer division, so 300 customs over 4 segments logs
                    // 75.
                    int average = TotalCustomsAdded / TotalNodesWithCustoms;
                    Debug.Log("Created total of " + TotalNodesWithCustoms + " nodes with " + TotalCustomsAdded + " total Customs giving average of " + average + " customs per node");
                }
                if (customfaces > PeakCustoms)
                {
                    PeakCustoms = customfaces;
                    Debug.Log("Most complicated node has " + PeakCustoms + " static customs");
                }

            }

            // The segment's stored state changes only when its has-faces status flips, and only
            // then is a save requested. Gaining content also clears mbSegmentIsSolid.
            if (segment.mbHasFaces != foundSomethingToBuild)
            {
                if (foundSomethingToBuild)
                {
                    segment.mbSegmentIsSolid = false;
                }
                segment.mbHasFaces = foundSomethingToBuild;
                segment.RequestSave();
            }
            // Exporting comes before mbReadyForMesh is set, so the group is complete by the time
            // it is flagged.
            targetLayerGroup.ExportCurrentLayers();

            // totalblocks counts only custom cubes, so this is true exactly when the first pass
            // met at least one custom cube.
            segment.mbHasCustoms = totalblocks > 0;
            targetLayerGroup.mbReadyForMesh = true;
            // Drops the neighbour references so they are not kept until the next build.
            ClearSegmentCache();
        }
    }

    /// <summary>
    /// Builds a custom design into customGroup with the -0.5 offset on each axis, then turns each
    /// non-empty layer into one mesh and material in the caller's arrays. Calling Object.Destroy on
    /// meshes is a Unity operation, so this method is for the main thread. The arrays are reused:
    /// slots beyond the needed count are destroyed and nulled, and short arrays are grown.
    /// </summary>
    public void RenderCustomDesign(CustomObjectDesign design, ref Mesh[] meshes, ref Material[] materials)
    {
        customGroup.Reset();

        mCustomMeshRenderer.AddCustom(customGroup, -.5f, -.5f, -.5f,
            design.maCubes, design.maFlags, design.maValues, 1, design.mnDim, design.mbUnifiedTexture);

        customGroup.ExportCurrentLayers();

        // The first pass only counts non-empty layers; the fill pass below must visit the five
        // layer lists in the same order (primary, secondary, transparent, water, lava) so that
        // slot numbers match this count.
        int meshCount = 0;
        foreach (SegmentRendererLayer L in customGroup.primaryTerrainLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }

        foreach (SegmentRendererLayer L in customGroup.secondaryTerrainLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.transparentLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.waterLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.lavaLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }

        // Null arrays are allocated at exactly meshCount.
        if (meshes == null)
        {
            meshes = new Mesh[meshCount];
            materials = new Material[meshCount];
        }
        else if (meshes.Length > meshCount)
        {
            for (int i = meshCount; i < meshes.Length; i++)
            {
                if (meshes[i] != null)
                {
                    UnityEngine.Object.Destroy(meshes[i]);
                    meshes[i] = null;
                    materials[i] = null;
                }
            }
        }
        else if (meshes.Length < meshCount)
        {
            Mesh[] newmeshes = new Mesh[meshCount];
            Material[] newmaterials = new Material[meshCount];
            for (int i = 0; i < meshes.Length; i++)
            {
                newmeshes[i] = meshes[i];
                newmaterials[i] = materials[i];
                meshes[i] = null;
                materials[i] = null;
            }
            meshes = newmeshes;
            materials = newmaterials;
        }

        // The counter restarts and now serves as the slot index, so the n-th non-empty layer fills
        // slot n.
        meshCount = 0;
        foreach (SegmentRendererLayer L in customGroup.primaryTerrainLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                // The mesh slot is passed by ref, so AddLayerToMesh can put a new mesh into a null
                // slot as well as update an existing one.
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }

        foreach (SegmentRendererLayer L in customGroup.secondaryTerrainLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.transparentLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.waterLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.lavaLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }

        // Names every mesh that survived; the count itself is not used afterwards.
        int actualkeeper = 0;
        for (int i = 0; i < meshes.Length; i++)
        {
            if (meshes[i] != null)
            {
                meshes[i].name = "Custom " + design.mName;
                actualkeeper++;
            }
        }
    }

    /// <summary>
    /// Does the same work as RenderCustomDesign, but takes raw type, flag and value buffers with an
    /// explicit dimension and unified-texture setting instead of a saved design. It shares the slot
    /// counting, resizing and filling rules shown there, and names meshes by their index.
    /// </summary>
    public void RenderWorkshopPreview(ushort[] cubeTypePreviewBuffer, byte[] cubeFlagsPreviewBuffer, ushort[] cubeValuePreviewBuffer, int dim, bool doUnified, ref Mesh[] meshes, ref Material[] materials)
    {
        customGroup.Reset();

        mCustomMeshRenderer.AddCustom(customGroup, -.5f, -.5f, -.5f,
            cubeTypePreviewBuffer, cubeFlagsPreviewBuffer, cubeValuePreviewBuffer, 1, dim, doUnified);

        customGroup.ExportCurrentLayers();
        int meshCount = 0;
        foreach (SegmentRendererLayer L in customGroup.primaryTerrainLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }

        foreach (SegmentRendererLayer L in customGroup.secondaryTerrainLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.transparentLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.waterLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.lavaLayers)
        {
            if (L.verts.Count > 0)
            {
                meshCount++;
            }
        }

        if (meshes == null)
        {
            meshes = new Mesh[meshCount];
            materials = new Material[meshCount];
        }
        else if (meshes.Length > meshCount)
        {
            for (int i = meshCount; i < meshes.Length; i++)
            {
                if (meshes[i] != null)
                {
                    UnityEngine.Object.Destroy(meshes[i]);
                    meshes[i] = null;
                    materials[i] = null;
                }
            }
        }
        else if (meshes.Length < meshCount)
        {
            Mesh[] newmeshes = new Mesh[meshCount];
            Material[] newmaterials = new Material[meshCount];
            for (int i = 0; i < meshes.Length; i++)
            {
                newmeshes[i] = meshes[i];
                newmaterials[i] = materials[i];
                meshes[i] = null;
                materials[i] = null;
            }
            meshes = newmeshes;
            materials = newmaterials;
        }

        meshCount = 0;
        foreach (SegmentRendererLayer L in customGroup.primaryTerrainLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }

        foreach (SegmentRendererLayer L in customGroup.secondaryTerrainLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.transparentLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.waterLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }
        foreach (SegmentRendererLayer L in customGroup.lavaLayers)
        {
            if (L.verts.Count > 0)
            {
                materials[meshCount] = mParent.GetMaterial(L.layerType);
                mParent.AddLayerToMesh(ref meshes[meshCount], L);
                meshCount++;
            }
        }

        // Numbers only the non-null slots; slots left null by shrinking keep their place in the
        // array but get no name.
        int actualkeeper = 0;
        for (int i = 0; i < meshes.Length; i++)
        {
            if (meshes[i] != null)
            {
                meshes[i].name = "Preview custom mesh " + actualkeeper;
                actualkeeper++;
            }
        }
        Debug.Log("Created " + actualkeeper + " meshes for preview custom");
    }

    /// <summary>
    /// Fills segmentCache with the target segment at slot 13 and the 26 segments around it, fetched
    /// from the frustum at the target base plus or minus 16 world units per axis. For example,
    /// offset x +1, y -1, z 0 lands in slot 0*9 + 1*3 + 2 = 5.
    /// </summary>
    void CacheNeighbourSegments()
    {
        WorldFrustrum frustrum = WorldScript.instance.mPlayerFrustrum;
        for (int y = -1; y < 2; y++)
        {
            for (int z = -1; z < 2; z++)
            {
                for (int x = -1; x < 2; x++)
                {
                    if (x == 0 && y == 0 && z == 0)
                    {
                        segmentCache[(y + 1) * 9 + (z + 1) * 3 + (x + 1)] = targetLayerGroup.mSegment;
                    }
                    else
                    {
                        Segment mapSegment = frustrum.GetSegment(targetLayerGroup.mSegment.baseX + x * 16, targetLayerGroup.mSegment.baseY + y * 16, targetLayerGroup.mSegment.baseZ + z * 16);
                        segmentCache[(y + 1) * 9 + (z + 1) * 3 + (x + 1)] = mapSegment;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Nulls all 27 segment slots.
    /// </summary>
    void ClearSegmentCache()
    {
        for (int i = 0; i < (3 * 3 * 3); i++)
        {
            segmentCache[i] = null;
        }
    }

    /// <summary>
    /// Adds the visible faces of one plain cube. It refreshes the neighbour caches, selects the
    /// layer for this cube type so that AddFace writes to the right place, and works out the paint
    /// value. It then builds each face whose bit is set: 1 top, 2 bottom, 8 north, 4 south, 16
    /// west, 32 east.
    /// </summary>
    void AddFacets(int x, int y, int z, ushort cube, ref CubeData data)
    {
        CacheNeighbourData(x, y, z, cube, ref data);

        targetLayerGroup.SelectLayer(cube);

        // The default paint is 1 - 1/4096 = 4095/4096, about 0.99976. Colorised cubes use mValue /
        // 4096 instead, so mValue 2048 gives 0.5. The value travels in the x of the second UV set.
        float paintCol = 1.0f - (1f / 4096f);
        if (CubeHelper.IsColorised(cube))
        {
            paintCol = data.mValue / 4096f;
        }

        if (CubeHelper.ShouldRenderFacet(ref data, 1))
        {
            AddTopFace(x, y, z, cube, ref data, paintCol);
        }
        if (CubeHelper.ShouldRenderFacet(ref data, 2))
        {
            AddBottomFace(x, y, z, cube, ref data, paintCol);
        }
        if (CubeHelper.ShouldRenderFacet(ref data, 8))
        {
            AddNorthFace(x, y, z, cube, ref data, paintCol);
        }
        if (CubeHelper.ShouldRenderFacet(ref data, 4))
        {
            AddSouthFace(x, y, z, cube, ref data, paintCol);
        }
        if (CubeHelper.ShouldRenderFacet(ref data, 16))
        {
            AddWestFace(x, y, z, cube, ref data, paintCol);
        }
        if (CubeHelper.ShouldRenderFacet(ref data, 32))
        {
            AddEastFace(x, y, z, cube, ref data, paintCol);
        }
    }

    /// <summary>
    /// The parameter shadows the field of the same name; RenderSegment passes the field itself, so
    /// both refer to the same group. The neighbour caches are filled first because the custom
    /// renderer receives them as arguments.
    /// </summary>
    void AddCustomFacets(SegmentLayerGroup targetLayerGroup, int x, int y, int z, ushort cube, ref CubeData data)
    {
        CacheNeighbourData(x, y, z, cube, ref data);

        mCustomRenderer.AddCustomSlot(targetLayerGroup, x, y, z, cube, ref data, cubeCache, cubeDataCache);
    }

    /// <summary>
    /// Fills the neighbour caches, then lets the embedder add this cube's mesh into the given
    /// group.
    /// </summary>
    void AddEmbeddedMesh(SegmentLayerGroup targetLayerGroup, int x, int y, int z, ushort cube, ref CubeData data)
    {
        CacheNeighbourData(x, y, z, cube, ref data);
        mMeshEmbedder.AddEmbeddedMesh(targetLayerGroup, x, y, z, cube, ref data, cubeCache, cubeDataCache);
    }

    /// <summary>
    /// Loads the 27 cubes around (sx, sy, sz), reaching into neighbour segments where an offset
    /// crosses a border. For example, sx 0 with lx -1 becomes x 15 in the segment at slot x 0, the
    /// -x neighbour. A neighbour that is missing, not yet generated or destroyed gives cube 0 with
    /// default data, and an empty segment gives cube 1 with flags 0. The cube and data parameters
    /// are not read.
    /// </summary>
    private void CacheNeighbourData(int sx, int sy, int sz, int cube, ref CubeData data)
    {
        for (int lx = -1; lx < 2; lx++)
        {
            for (int lz = -1; lz < 2; lz++)
            {
                for (int ly = -1; ly < 2; ly++)
                {
                    int x = sx + lx;
                    int z = sz + lz;
                    int y = sy + ly;
                    int seg_x = 1;
                    int seg_z = 1;
                    int seg_y = 1;

                    if (x < 0)
                    {
                        seg_x -= 1;
                        x += 16;
                    }
                    else if (x >= 16)
                    {
                        seg_x += 1;
                        x -= 16;
                    }

                    if (z < 0)
                    {
                        seg_z -= 1;
                        z += 16;
                    }
                    else if (z >= 16)
                    {
                        seg_z += 1;
                        z -= 16;
                    }

                    if (y < 0)
                    {
                        seg_y -= 1;
                        y += 16;
                    }
                    else if (y >= 16)
                    {
                        seg_y += 1;
                        y -= 16;
                    }

                    // seg_y, seg_z and seg_x each end in 0..2, so the index matches the layout
                    // CacheNeighbourSegments writes.
                    Segment seg = segmentCache[seg_y * 9 + seg_z * 3 + seg_x];

                    ushort c;
                    CubeData d;

                    if (seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed)
                    {
                        c = 0;
                        d = new CubeData();
                    }
                    else if (seg.mbIsEmpty)
                    {
                        c = 1;
                        d = new CubeData();
                        d.meFlags = 0;
                    }
                    else
                    {
                        c = seg.GetCubeNoChecking(x, y, z);
                        d = seg.GetCubeDataNoChecking(x, y, z);
                    }

                    // Uses the same dy*9 + dz*3 + dx slot layout as segmentCache, even though the
                    // loops nest in x, z, y order.
                    cubeCache[(ly + 1) * 9 + (lz + 1) * 3 + (lx + 1)] = c;
                    cubeDataCache[(ly + 1) * 9 + (lz + 1) * 3 + (lx + 1)] = d;
                }
            }
        }
    }

    /// <summary>
    /// Fills the 27-slot caches with Air and default data in the usual y*9 + z*3 + x layout, which
    /// gives a cube with no real neighbours.
    /// </summary>
    void CacheFakeNeighbourData()
    {
        for (int x = 0; x < 3; x++)
        {
            for (int z = 0; z < 3; z++)
            {
                for (int y = 0; y < 3; y++)
                {
                    cubeCache[y * 9 + z * 3 + x] = eCubeTypes.Air;
                    cubeDataCache[y * 9 + z * 3 + x] = new CubeData();
                }
            }
        }
    }

    /// <summary>
    /// Reads the light of the cell a face looks into, using cache coordinates 0..2 per axis. Cube
    /// 0, as written for unloaded neighbours, is treated as non-opaque and returns the given
    /// defaults; every face builder passes 15, 0, 0.
    /// </summary>
    void GetMainLightData(int x, int y, int z, out bool isOpaque, out int sunLevel, out int torchLevel, out int lavaLevel, int sunDefault, int torchDefault, int lavaDefault)
    {
        int cube = cubeCache[y * 9 + z * 3 + x];
        if (cube == 0)
        {
            isOpaque = false;
            sunLevel = sunDefault;
            torchLevel = torchDefault;
            lavaLevel = lavaDefault;
            return;
        }
        CubeData data = cubeDataCache[y * 9 + z * 3 + x];
        isOpaque = CubeHelper.IsCubeTransparent(cube) == false;
        sunLevel = data.mSunLightLevel;
        torchLevel = data.mTorchLightLevel;
        lavaLevel = data.mLavaLightLevel;

        return;
    }

    /// <summary>
    /// Reads a cell next to the face's main cell. Unlike GetMainLightData, an opaque cell returns
    /// the defaults instead of its own levels; the face builders pass the main cell's values, so a
    /// solid block does not pull the vertex average down but still counts as opaque for ambient
    /// occlusion.
    /// </summary>
    void GetSideLightData(int x, int y, int z, out bool isOpaque, out int sunLevel, out int torchLevel, out int lavaLevel, int sunDefault, int torchDefault, int lavaDefault)
    {
        int cube = cubeCache[y * 9 + z * 3 + x];

        if (cube == 0)
        {
            isOpaque = false;
            sunLevel = sunDefault;
            torchLevel = torchDefault;
            lavaLevel = lavaDefault;
            return;
        }
        CubeData data = cubeDataCache[y * 9 + z * 3 + x];
        isOpaque = CubeHelper.IsCubeTransparent(cube) == false;
        sunLevel = isOpaque ? sunDefault : data.mSunLightLevel;
        torchLevel = isOpaque ? torchDefault : data.mTorchLightLevel;
        lavaLevel = isOpaque ? lavaDefault : data.mLavaLightLevel;

        return;
    }

    /// <summary>
    /// Builds the +y face from the layer of cells above the cube: main cell (1,2,1), sides N
    /// (1,2,2), S (1,2,0), E (2,2,1), W (0,2,1) and the four diagonals. Each vertex colour averages
    /// four light values and carries its occlusion in alpha. Colours are matched to vertex
    /// positions, so changing the corner order means moving the colours too.
    /// </summary>
    void AddTopFace(float x, float y, float z, int cube, ref CubeData data, float paintCol)
    {
        bool mIO;
        int mI, mT, mL;
        GetMainLightData(1, 2, 1, out mIO, out mI, out mT, out mL, 15, 0, 0);

        bool cNO;
        int cN, cT, cL;
        GetSideLightData(1, 2, 2, out cNO, out cN, out cT, out cL, mI, mT, mL);
        float N_AO = cNO ? AO_FACTOR : 1.0f;

        bool cEO;
        int cE, dT, dL;
        GetSideLightData(2, 2, 1, out cEO, out cE, out dT, out dL, mI, mT, mL);
        float E_AO = cEO ? AO_FACTOR : 1.0f;

        bool cWO;
        int cW, eT, eL;
        GetSideLightData(0, 2, 1, out cWO, out cW, out eT, out eL, mI, mT, mL);
        float W_AO = cWO ? AO_FACTOR : 1.0f;

        bool cSO;
        int cS, fT, fL;
        GetSideLightData(1, 2, 0, out cSO, out cS, out fT, out fL, mI, mT, mL);
        float S_AO = cSO ? AO_FACTOR : 1.0f;

        bool cNEO;
        int cNE, gT, gL;
        GetSideLightData(2, 2, 2, out cNEO, out cNE, out gT, out gL, mI, mT, mL);
        // A diagonal darkens only when both sides next to it are clear; if either side is opaque,
        // that side's own factor already applies.
        float NE_AO = !cNO && !cEO && cNEO ? AO_FACTOR : 1.0f;

        bool cNWO;
        int cNW, hT, hL;
        GetSideLightData(0, 2, 2, out cNWO, out cNW, out hT, out hL, mI, mT, mL);
        float NW_AO = !cNO && !cWO && cNWO ? AO_FACTOR : 1.0f;

        bool cSEO;
        int cSE, iT, iL;
        GetSideLightData(2, 2, 0, out cSEO, out cSE, out iT, out iL, mI, mT, mL);
        float SE_AO = !cSO && !cEO && cSEO ? AO_FACTOR : 1.0f;

        bool cSWO;
        int cSW, jT, jL;
        GetSideLightData(0, 2, 0, out cSWO, out cSW, out jT, out jL, mI, mT, mL);
        float SW_AO = !cSO && !cWO && cSWO ? AO_FACTOR : 1.0f;

        // Averaging by shifting right by 2: for example mI 15, cS 15, cW 15 and cSW 11 give 56 >>
        // 2 = 14. When both sides are opaque the hidden diagonal is replaced by mI. The alpha here
        // multiplies the S, W and SW factors.
        Color32 topLeftColor = new Color32((byte)((mI + cS + cW + ((cWO && cSO) ? mI : cSW)) >> 2),
                                           (byte)((mT + fT + eT + ((cWO && cSO) ? mT : jT)) >> 2),
                                           (byte)((mL + fL + eL + ((cWO && cSO) ? mL : jL)) >> 2),
                                           (byte)(S_AO * W_AO * SW_AO * 255));

        Color32 topRightColor = new Color32((byte)((mI + cS + cE + ((cEO && cSO) ? mI : cSE)) >> 2),
                                            (byte)((mT + fT + dT + ((cEO && cSO) ? mT : iT)) >> 2),
                                            (byte)((mL + fL + dL + ((cEO && cSO) ? mL : iL)) >> 2),
                                            (byte)(S_AO * E_AO * SE_AO * 255));

        Color32 botLeftColor = new Color32((byte)((mI + cN + cW + ((cWO && cNO) ? mI : cNW)) >> 2),
                                           (byte)((mT + cT + eT + ((cWO && cNO) ? mT : hT)) >> 2),
                                           (byte)((mL + cL + eL + ((cWO && cNO) ? mL : hL)) >> 2),
                                           (byte)(N_AO * W_AO * NW_AO * 255));

        Color32 botRightColor = new Color32((byte)((mI + cN + cE + ((cEO && cNO) ? mI : cNE)) >> 2),
                                            (byte)((mT + cT + dT + ((cEO && cNO) ? mT : gT)) >> 2),
                                            (byte)((mL + cL + dL + ((cEO && cNO) ? mL : gL)) >> 2),
                                            (byte)(N_AO * E_AO * NE_AO * 255));

        // The top texture is picked from the cube type and its value, then looked up as a pixel
        // rectangle in the atlas.
        int tex = TerrainData.GetTopTexture(cube, data.mValue);
        Rect texUV = segmentUVCoord.GetSprite(tex);

        float topLeftU = texUV.x / materialWidth;
        float topRightU = (texUV.x / materialWidth) + (texUV.width / materialWidth);
        float topV = texUV.y / materialHeight;
        float botV = (texUV.y / materialHeight) + (texUV.height / materialHeight);
        // The vertices sit at y + 1: top-left (x, z), top-right (x+1, z), bottom-left (x, z+1),
        // bottom-right (x+1, z+1). Each gets the colour built from the sides that meet at that
        // corner.
        AddFace(new Vector3(x, y + 1f, z), new Vector2(topLeftU, topV), new Vector3(x + 1f, y + 1f, z), new Vector2(topRightU, topV), new Vector3(x, y + 1f, z + 1f), new Vector2(topLeftU, botV), new Vector3(x + 1f, y + 1f, z + 1f), new Vector2(topRightU, botV), topLeftColor, topRightColor, botLeftColor, botRightColor, Vector3.up, paintCol);
    }

    /// <summary>
    /// Builds the -y face from the layer below, main cell (1,0,1), using the same side and diagonal
    /// rules as AddTopFace. The vertices are passed in a different order here, so each colour is
    /// chosen by where its vertex sits: topRight at (x, z+1) uses the N and W samples.
    /// </summary>
    void AddBottomFace(float x, float y, float z, int cube, ref CubeData data, float paintCol)
    {
        bool mIO;
        int mI, mT, mL;
        GetMainLightData(1, 0, 1, out mIO, out mI, out mT, out mL, 15, 0, 0);

        bool cNO;
        int cN, cT, cL;
        GetSideLightData(1, 0, 2, out cNO, out cN, out cT, out cL, mI, mT, mL);
        float N_AO = cNO ? AO_FACTOR : 1.0f;

        bool cEO;
        int cE, dT, dL;
        GetSideLightData(2, 0, 1, out cEO, out cE, out dT, out dL, mI, mT, mL);
        float E_AO = cEO ? AO_FACTOR : 1.0f;

        bool cWO;
        int cW, eT, eL;
        GetSideLightData(0, 0, 1, out cWO, out cW, out eT, out eL, mI, mT, mL);
        float W_AO = cWO ? AO_FACTOR : 1.0f;

        bool cSO;
        int cS, fT, fL;
        GetSideLightData(1, 0, 0, out cSO, out cS, out fT, out fL, mI, mT, mL);
        float S_AO = cSO ? AO_FACTOR : 1.0f;

        bool cNEO;
        int cNE, gT, gL;
        GetSideLightData(2, 0, 2, out cNEO, out cNE, out gT, out gL, mI, mT, mL);
        float NE_AO = !cNO && !cEO && cNEO ? AO_FACTOR : 1.0f;

        bool cNWO;
        int cNW, hT, hL;
        GetSideLightData(0, 0, 2, out cNWO, out cNW, out hT, out hL, mI, mT, mL);
        float NW_AO = !cNO && !cWO && cNWO ? AO_FACTOR : 1.0f;

        bool cSEO;
        int cSE, iT, iL;
        GetSideLightData(2, 0, 0, out cSEO, out cSE, out iT, out iL, mI, mT, mL);
        float SE_AO = !cSO && !cEO && cSEO ? AO_FACTOR : 1.0f;

        bool cSWO;
        int cSW, jT, jL;
        GetSideLightData(0, 0, 0, out cSWO, out cSW, out jT, out jL, mI, mT, mL);
        float SW_AO = !cSO && !cWO && cSWO ? AO_FACTOR : 1.0f;

        Color32 topLeftColor = new Color32((byte)((mI + cS + cW + ((cWO && cSO) ? mI : cSW)) >> 2),
                                           (byte)((mT + fT + eT + ((cWO && cSO) ? mT : jT)) >> 2),
                                           (byte)((mL + fL + eL + ((cWO && cSO) ? mL : jL)) >> 2),
                                           (byte)(S_AO * W_AO * SW_AO * 255));

        Color32 topRightColor = new Color32((byte)((mI + cN + cW + ((cWO && cNO) ? mI : cNW)) >> 2),
                                            (byte)((mT + cT + eT + ((cWO && cNO) ? mT : hT)) >> 2),
                                            (byte)((mL + cL + eL + ((cWO && cNO) ? mL : hL)) >> 2),
                                            (byte)(N_AO * W_AO * NW_AO * 255));

        Color32 botLeftColor = new Color32((byte)((mI + cS + cE + ((cEO && cSO) ? mI : cSE)) >> 2),
                                           (byte)((mT + fT + dT + ((cEO && cSO) ? mT : iT)) >> 2),
                                           (byte)((mL + fL + dL + ((cEO && cSO) ? mL : iL)) >> 2),
                                           (byte)(S_AO * E_AO * SE_AO * 255));

        Color32 botRightColor = new Color32((byte)((mI + cN + cE + ((cEO && cNO) ? mI : cNE)) >> 2),
                                            (byte)((mT + cT + dT + ((cEO && cNO) ? mT : gT)) >> 2),
                                            (byte)((mL + cL + dL + ((cEO && cNO) ? mL : gL)) >> 2),
                                            (byte)(N_AO * E_AO * NE_AO * 255));

        int tex = TerrainData.GetBottomTexture(cube, data.mValue);
        Rect texUV = segmentUVCoord.GetSprite(tex);

        float topLeftU = texUV.x / materialWidth;
        float topRightU = (texUV.x / materialWidth) + (texUV.width / materialWidth);
        float topV = texUV.y / materialHeight;
        float botV = (texUV.y / materialHeight) + (texUV.height / materialHeight);

        // The positions are given in an order that reverses the winding relative to the top face;
        // the paired UVs and colours follow their positions.
        AddFace(new Vector3(x, y, z), new Vector2(topLeftU, topV), new Vector3(x, y, z + 1f), new Vector2(topLeftU, botV), new Vector3(x + 1f, y, z), new Vector2(topRightU, topV), new Vector3(x + 1f, y, z + 1f), new Vector2(topRightU, botV), topLeftColor, topRightColor, botLeftColor, botRightColor, Vector3.down, paintCol);
    }

    /// <summary>
    /// Builds the +z face from the cells at z index 2. The main cell is (1,1,2), the N and S roles
    /// become the cells above (1,2,2) and below (1,0,2), and E and W are +x and -x. The upper
    /// vertices take the N samples and the lower ones the S samples.
    /// </summary>
    void AddNorthFace(float x, float y, float z, int cube, ref CubeData data, float paintCol)
    {
        bool mIO;
        int mI, mT, mL;
        GetMainLightData(1, 1, 2, out mIO, out mI, out mT, out mL, 15, 0, 0);

        bool cNO;
        int cN, cT, cL;
        GetSideLightData(1, 2, 2, out cNO, out cN, out cT, out cL, mI, mT, mL);
        float N_AO = cNO ? AO_FACTOR : 1.0f;

        bool cEO;
        int cE, dT, dL;
        GetSideLightData(2, 1, 2, out cEO, out cE, out dT, out dL, mI, mT, mL);
        float E_AO = cEO ? AO_FACTOR : 1.0f;

        bool cWO;
        int cW, eT, eL;
        GetSideLightData(0, 1, 2, out cWO, out cW, out eT, out eL, mI, mT, mL);
        float W_AO = cWO ? AO_FACTOR : 1.0f;

        bool cSO;
        int cS, fT, fL;
        GetSideLightData(1, 0, 2, out cSO, out cS, out fT, out fL, mI, mT, mL);
        float S_AO = cSO ? AO_FACTOR : 1.0f;

        bool cNEO;
        int cNE, gT, gL;
        GetSideLightData(2, 2, 2, out cNEO, out cNE, out gT, out gL, mI, mT, mL);
        float NE_AO = !cNO && !cEO && cNEO ? AO_FACTOR : 1.0f;

        bool cNWO;
        int cNW, hT, hL;
        GetSideLightData(0, 2, 2, out cNWO, out cNW, out hT, out hL, mI, mT, mL);
        float NW_AO = !cNO && !cWO && cNWO ? AO_FACTOR : 1.0f;

        bool cSEO;
        int cSE, iT, iL;
        GetSideLightData(2, 0, 2, out cSEO, out cSE, out iT, out iL, mI, mT, mL);
        float SE_AO = !cSO && !cEO && cSEO ? AO_FACTOR : 1.0f;

        bool cSWO;
        int cSW, jT, jL;
        GetSideLightData(0, 0, 2, out cSWO, out cSW, out jT, out jL, mI, mT, mL);
        float SW_AO = !cSO && !cWO && cSWO ? AO_FACTOR : 1.0f;

        Color32 topLeftColor = new Color32((byte)((mI + cN + cW + ((cWO && cNO) ? mI : cNW)) >> 2),
                                           (byte)((mT + cT + eT + ((cWO && cNO) ? mT : hT)) >> 2),
                                           (byte)((mL + cL + eL + ((cWO && cNO) ? mL : hL)) >> 2),
                                           (byte)(N_AO * W_AO * NW_AO * 255));

        Color32 topRightColor = new Color32((byte)((mI + cN + cE + ((cEO && cNO) ? mI : cNE)) >> 2),
                                            (byte)((mT + cT + dT + ((cEO && cNO) ? mT : gT)) >> 2),
                                            (byte)((mL + cL + dL + ((cEO && cNO) ? mL : gL)) >> 2),
                                            (byte)(N_AO * E_AO * NE_AO * 255));

        Color32 botLeftColor = new Color32((byte)((mI + cS + cW + ((cWO && cSO) ? mI : cSW)) >> 2),
                                           (byte)((mT + fT + eT + ((cWO && cSO) ? mT : jT)) >> 2),
                                           (byte)((mL + fL + eL + ((cWO && cSO) ? mL : jL)) >> 2),
                                           (byte)(S_AO * W_AO * SW_AO * 255));

        Color32 botRightColor = new Color32((byte)((mI + cS + cE + ((cEO && cSO) ? mI : cSE)) >> 2),
                                            (byte)((mT + fT + dT + ((cEO && cSO) ? mT : iT)) >> 2),
                                            (byte)((mL + fL + dL + ((cEO && cSO) ? mL : iL)) >> 2),
                                            (byte)(S_AO * E_AO * SE_AO * 255));

        int tex = TerrainData.GetSideTexture(cube, data.mValue);
        Rect texUV = segmentUVCoord.GetSprite(tex);

        float topLeftU = texUV.x / materialWidth;
        float topRightU = (texUV.x / materialWidth) + (texUV.width / materialWidth);
        float topV = texUV.y / materialHeight;
        float botV = (texUV.y / materialHeight) + (texUV.height / materialHeight);

        AddFace(new Vector3(x, y + 1f, z + 1f), new Vector2(topLeftU, topV), new Vector3(x + 1f, y + 1f, z + 1f), new Vector2(topRightU, topV), new Vector3(x, y, z + 1f), new Vector2(topLeftU, botV), new Vector3(x + 1f, y, z + 1f), new Vector2(topRightU, botV), topLeftColor, topRightColor, botLeftColor, botRightColor, Vector3.forward, paintCol);
    }

    /// <summary>
    /// Builds the -z face from the cells at z index 0, main cell (1,1,0), with the same above and
    /// below roles as AddNorthFace. Its vertices go in a different order, so topRightColor, which
    /// uses the S and W samples, belongs to the lower-left position (x, y, z).
    /// </summary>
    void AddSouthFace(float x, float y, float z, int cube, ref CubeData data, float paintCol)
    {
        bool mIO;
        int mI, mT, mL;
        GetMainLightData(1, 1, 0, out mIO, out mI, out mT, out mL, 15, 0, 0);

        bool cNO;
        int cN, cT, cL;
        GetSideLightData(1, 2, 0, out cNO, out cN, out cT, out cL, mI, mT, mL);
        float N_AO = cNO ? AO_FACTOR : 1.0f;

        bool cEO;
        int cE, dT, dL;
        GetSideLightData(2, 1, 0, out cEO, out cE, out dT, out dL, mI, mT, mL);
        float E_AO = cEO ? AO_FACTOR : 1.0f;

        bool cWO;
        int cW, eT, eL;
        GetSideLightData(0, 1, 0, out cWO, out cW, out eT, out eL, mI, mT, mL);
        float W_AO = cWO ? AO_FACTOR : 1.0f;

        bool cSO;
        int cS, fT, fL;
        GetSideLightData(1, 0, 0, out cSO, out cS, out fT, out fL, mI, mT, mL);
        float S_AO = cSO ? AO_FACTOR : 1.0f;

        bool cNEO;
        int cNE, gT, gL;
        GetSideLightData(2, 2, 0, out cNEO, out cNE, out gT, out gL, mI, mT, mL);
        float NE_AO = !cNO && !cEO && cNEO ? AO_FACTOR : 1.0f;

        bool cNWO;
        int cNW, hT, hL;
        GetSideLightData(0, 2, 0, out cNWO, out cNW, out hT, out hL, mI, mT, mL);
        float NW_AO = !cNO && !cWO && cNWO ? AO_FACTOR : 1.0f;

        bool cSEO;
        int cSE, iT, iL;
        GetSideLightData(2, 0, 0, out cSEO, out cSE, out iT, out iL, mI, mT, mL);
        float SE_AO = !cSO && !cEO && cSEO ? AO_FACTOR : 1.0f;

        bool cSWO;
        int cSW, jT, jL;
        GetSideLightData(0, 0, 0, out cSWO, out cSW, out jT, out jL, mI, mT, mL);
        float SW_AO = !cSO && !cWO && cSWO ? AO_FACTOR : 1.0f;

        Color32 topLeftColor = new Color32((byte)((mI + cN + cW + ((cWO && cNO) ? mI : cNW)) >> 2),
                                           (byte)((mT + cT + eT + ((cWO && cNO) ? mT : hT)) >> 2),
                                           (byte)((mL + cL + eL + ((cWO && cNO) ? mL : hL)) >> 2),
                                           (byte)(N_AO * W_AO * NW_AO * 255));

        Color32 topRightColor = new Color32((byte)((mI + cS + cW + ((cWO && cSO) ? mI : cSW)) >> 2),
                                            (byte)((mT + fT + eT + ((cWO && cSO) ? mT : jT)) >> 2),
                                            (byte)((mL + fL + eL + ((cWO && cSO) ? mL : jL)) >> 2),
                                            (byte)(S_AO * W_AO * SW_AO * 255));

        Color32 botLeftColor = new Color32((byte)((mI + cN + cE + ((cEO && cNO) ? mI : cNE)) >> 2),
                                           (byte)((mT + cT + dT + ((cEO && cNO) ? mT : gT)) >> 2),
                                           (byte)((mL + cL + dL + ((cEO && cNO) ? mL : gL)) >> 2),
                                           (byte)(N_AO * E_AO * NE_AO * 255));

        Color32 botRightColor = new Color32((byte)((mI + cS + cE + ((cEO && cSO) ? mI : cSE)) >> 2),
                                            (byte)((mT + fT + dT + ((cEO && cSO) ? mT : iT)) >> 2),
                                            (byte)((mL + fL + dL + ((cEO && cSO) ? mL : iL)) >> 2),
                                            (byte)(S_AO * E_AO * SE_AO * 255));


        int tex = TerrainData.GetSideTexture(cube, data.mValue);
        Rect texUV = segmentUVCoord.GetSprite(tex);

        float topLeftU = texUV.x / materialWidth;
        float topRightU = (texUV.x / materialWidth) + (texUV.width / materialWidth);
        float topV = texUV.y / materialHeight;
        float botV = (texUV.y / materialHeight) + (texUV.height / materialHeight);

        AddFace(new Vector3(x, y + 1f, z), new Vector2(topLeftU, topV), new Vector3(x, y, z), new Vector2(topLeftU, botV), new Vector3(x + 1f, y + 1f, z), new Vector2(topRightU, topV), new Vector3(x + 1f, y, z), new Vector2(topRightU, botV), topLeftColor, topRightColor, botLeftColor, botRightColor, Vector3.back, paintCol);
    }

    /// <summary>
    /// Despite its name, this builds the face on the +x side: the main cell is (2,1,1), the
    /// vertices sit at x + 1 and the normal is Vector3.right. N and S are above and below in the x
    /// index 2 layer, E is +z and W is -z.
    /// </summary>
    void AddWestFace(float x, float y, float z, int cube, ref CubeData data, float paintCol)
    {
        bool mIO;
        int mI, mT, mL;
        GetMainLightData(2, 1, 1, out mIO, out mI, out mT, out mL, 15, 0, 0);

        bool cNO;
        int cN, cT, cL;
        GetSideLightData(2, 2, 1, out cNO, out cN, out cT, out cL, mI, mT, mL);
        float N_AO = cNO ? AO_FACTOR : 1.0f;

        bool cEO;
        int cE, dT, dL;
        GetSideLightData(2, 1, 2, out cEO, out cE, out dT, out dL, mI, mT, mL);
        float E_AO = cEO ? AO_FACTOR : 1.0f;

        bool cWO;
        int cW, eT, eL;
        GetSideLightData(2, 1, 0, out cWO, out cW, out eT, out eL, mI, mT, mL);
        float W_AO = cWO ? AO_FACTOR : 1.0f;

        bool cSO;
        int cS, fT, fL;
        GetSideLightData(2, 0, 1, out cSO, out cS, out fT, out fL, mI, mT, mL);
        float S_AO = cSO ? AO_FACTOR : 1.0f;

        bool cNEO;
        int cNE, gT, gL;
        GetSideLightData(2, 2, 2, out cNEO, out cNE, out gT, out gL, mI, mT, mL);
        float NE_AO = !cNO && !cEO && cNEO ? AO_FACTOR : 1.0f;

        bool cNWO;
        int cNW, hT, hL;
        GetSideLightData(2, 2, 0, out cNWO, out cNW, out hT, out hL, mI, mT, mL);
        float NW_AO = !cNO && !cWO && cNWO ? AO_FACTOR : 1.0f;

        bool cSEO;
        int cSE, iT, iL;
        GetSideLightData(2, 0, 2, out cSEO, out cSE, out iT, out iL, mI, mT, mL);
        float SE_AO = !cSO && !cEO && cSEO ? AO_FACTOR : 1.0f;

        bool cSWO;
        int cSW, jT, jL;
        GetSideLightData(2, 0, 0, out cSWO, out cSW, out jT, out jL, mI, mT, mL);
        float SW_AO = !cSO && !cWO && cSWO ? AO_FACTOR : 1.0f;

        Color32 topLeftColor = new Color32((byte)((mI + cN + cW + ((cWO && cNO) ? mI : cNW)) >> 2),
                                           (byte)((mT + cT + eT + ((cWO && cNO) ? mT : hT)) >> 2),
                                           (byte)((mL + cL + eL + ((cWO && cNO) ? mL : hL)) >> 2),
                                           (byte)(N_AO * W_AO * NW_AO * 255));

        Color32 topRightColor = new Color32((byte)((mI + cS + cW + ((cWO && cSO) ? mI : cSW)) >> 2),
                                            (byte)((mT + fT + eT + ((cWO && cSO) ? mT : jT)) >> 2),
                                            (byte)((mL + fL + eL + ((cWO && cSO) ? mL : jL)) >> 2),
                                            (byte)(S_AO * W_AO * SW_AO * 255));

        Color32 botLeftColor = new Color32((byte)((mI + cN + cE + ((cEO && cNO) ? mI : cNE)) >> 2),
                                           (byte)((mT + cT + dT + ((cEO && cNO) ? mT : gT)) >> 2),
                                           (byte)((mL + cL + dL + ((cEO && cNO) ? mL : gL)) >> 2),
                                           (byte)(N_AO * E_AO * NE_AO * 255));

        Color32 botRightColor = new Color32((byte)((mI + cS + cE + ((cEO && cSO) ? mI : cSE)) >> 2),
                                            (byte)((mT + fT + dT + ((cEO && cSO) ? mT : iT)) >> 2),
                                            (byte)((mL + fL + dL + ((cEO && cSO) ? mL : iL)) >> 2),
                                            (byte)(S_AO * E_AO * SE_AO * 255));

        int tex = TerrainData.GetSideTexture(cube, data.mValue);
        Rect texUV = segmentUVCoord.GetSprite(tex);

        float topLeftU = texUV.x / materialWidth;
        float topRightU = (texUV.x / materialWidth) + (texUV.width / materialWidth);
        float topV = texUV.y / materialHeight;
        float botV = (texUV.y / materialHeight) + (texUV.height / materialHeight);

        AddFace(new Vector3(x + 1f, y + 1f, z), new Vector2(topLeftU, topV), new Vector3(x + 1f, y, z), new Vector2(topLeftU, botV), new Vector3(x + 1f, y + 1f, z + 1f), new Vector2(topRightU, topV), new Vector3(x + 1f, y, z + 1f), new Vector2(topRightU, botV), topLeftColor, topRightColor, botLeftColor, botRightColor, Vector3.right, paintCol);
    }

    /// <summary>
    /// Builds the face on the -x side: the main cell is (0,1,1), the vertices sit at x and the
    /// normal is Vector3.left. Samples come from the x index 0 layer, with N and S above and below,
    /// E at +z and W at -z.
    /// </summary>
    void AddEastFace(float x, float y, float z, int cube, ref CubeData data, float paintCol)
    {
        bool mIO;
        int mI, mT, mL;
        GetMainLightData(0, 1, 1, out mIO, out mI, out mT, out mL, 15, 0, 0);

        bool cNO;
        int cN, cT, cL;
        GetSideLightData(0, 2, 1, out cNO, out cN, out cT, out cL, mI, mT, mL);
        float N_AO = cNO ? AO_FACTOR : 1.0f;

        bool cEO;
        int cE, dT, dL;
        GetSideLightData(0, 1, 2, out cEO, out cE, out dT, out dL, mI, mT, mL);
        float E_AO = cEO ? AO_FACTOR : 1.0f;

        bool cWO;
        int cW, eT, eL;
        GetSideLightData(0, 1, 0, out cWO, out cW, out eT, out eL, mI, mT, mL);
        float W_AO = cWO ? AO_FACTOR : 1.0f;

        bool cSO;
        int cS, fT, fL;
        GetSideLightData(0, 0, 1, out cSO, out cS, out fT, out fL, mI, mT, mL);
        float S_AO = cSO ? AO_FACTOR : 1.0f;

        bool cNEO;
        int cNE, gT, gL;
        GetSideLightData(0, 2, 2, out cNEO, out cNE, out gT, out gL, mI, mT, mL);
        float NE_AO = !cNO && !cEO && cNEO ? AO_FACTOR : 1.0f;

        bool cNWO;
        int cNW, hT, hL;
        GetSideLightData(0, 2, 0, out cNWO, out cNW, out hT, out hL, mI, mT, mL);
        float NW_AO = !cNO && !cWO && cNWO ? AO_FACTOR : 1.0f;

        bool cSEO;
        int cSE, iT, iL;
        GetSideLightData(0, 0, 2, out cSEO, out cSE, out iT, out iL, mI, mT, mL);
        float SE_AO = !cSO && !cEO && cSEO ? AO_FACTOR : 1.0f;

        bool cSWO;
        int cSW, jT, jL;
        GetSideLightData(0, 0, 0, out cSWO, out cSW, out jT, out jL, mI, mT, mL);
        float SW_AO = !cSO && !cWO && cSWO ? AO_FACTOR : 1.0f;

        Color32 topLeftColor = new Color32((byte)((mI + cN + cW + ((cWO && cNO) ? mI : cNW)) >> 2),
                                           (byte)((mT + cT + eT + ((cWO && cNO) ? mT : hT)) >> 2),
                                           (byte)((mL + cL + eL + ((cWO && cNO) ? mL : hL)) >> 2),
                                           (byte)(N_AO * W_AO * NW_AO * 255));

        Color32 topRightColor = new Color32((byte)((mI + cN + cE + ((cEO && cNO) ? mI : cNE)) >> 2),
                                            (byte)((mT + cT + dT + ((cEO && cNO) ? mT : gT)) >> 2),
                                            (byte)((mL + cL + dL + ((cEO && cNO) ? mL : gL)) >> 2),
                                            (byte)(N_AO * E_AO * NE_AO * 255));

        Color32 botLeftColor = new Color32((byte)((mI + cS + cW + ((cWO && cSO) ? mI : cSW)) >> 2),
                                           (byte)((mT + fT + eT + ((cWO && cSO) ? mT : jT)) >> 2),
                                           (byte)((mL + fL + eL + ((cWO && cSO) ? mL : jL)) >> 2),
                                           (byte)(S_AO * W_AO * SW_AO * 255));

        Color32 botRightColor = new Color32((byte)((mI + cS + cE + ((cEO && cSO) ? mI : cSE)) >> 2),
                                            (byte)((mT + fT + dT + ((cEO && cSO) ? mT : iT)) >> 2),
                                            (byte)((mL + fL + dL + ((cEO && cSO) ? mL : iL)) >> 2),
                                            (byte)(S_AO * E_AO * SE_AO * 255));

        int tex = TerrainData.GetSideTexture(cube, data.mValue);
        Rect texUV = segmentUVCoord.GetSprite(tex);

        float topLeftU = texUV.x / materialWidth;
        float topRightU = (texUV.x / materialWidth) + (texUV.width / materialWidth);
        float topV = texUV.y / materialHeight;
        float botV = (texUV.y / materialHeight) + (texUV.height / materialHeight);

        AddFace(new Vector3(x, y + 1f, z), new Vector2(topLeftU, topV), new Vector3(x, y + 1f, z + 1f), new Vector2(topRightU, topV), new Vector3(x, y, z), new Vector2(topLeftU, botV), new Vector3(x, y, z + 1f), new Vector2(topRightU, botV), topLeftColor, topRightColor, botLeftColor, botRightColor, Vector3.left, paintCol);
    }

    // BY DEFAULT THIS ASSUMES CLOCKWISE ORDERING: [3 1], [2 0]
    public void AddFace(Vector3 topLeftPos, Vector2 topLeftTex, Vector3 topRightPos, Vector2 topRightTex, Vector3 botLeftPos, Vector2 botLeftTex, Vector3 botRightPos, Vector2 botRightTex, Color32 topLeftColor, Color32 topRightColor, Color32 botLeftColor, Color32 botRightColor, Vector3 normal, float paintCol)
    {
        if (targetLayerGroup == null)
        {
            Debug.LogError("writing to null layer group?");
        }

        if (targetLayerGroup.currentLayer == null)
        {
            Debug.LogError("layer is null?");
        }
        if (targetLayerGroup.currentLayer.verts == null)
        {
            Debug.LogError("verts is null!");
        }
        // The vertex count before appending becomes the index base, for example 8, which gives
        // indices 8, 10, 11, 11, 9, 8.
        int startingTriCount = targetLayerGroup.currentLayer.verts.Count;
        if (startingTriCount >= VERTEX_LIMIT)
        {
            // The count is read again because the new current layer may already hold vertices.
            targetLayerGroup.BumpLayer();
            startingTriCount = targetLayerGroup.currentLayer.verts.Count;
        }

        targetLayerGroup.currentLayer.verts.Add(topLeftPos);
        targetLayerGroup.currentLayer.verts.Add(topRightPos);
        targetLayerGroup.currentLayer.verts.Add(botLeftPos);
        targetLayerGroup.currentLayer.verts.Add(botRightPos);

        targetLayerGroup.currentLayer.uvs.Add(topLeftTex);
        targetLayerGroup.currentLayer.uvs.Add(topRightTex);
        targetLayerGroup.currentLayer.uvs.Add(botLeftTex);
        targetLayerGroup.currentLayer.uvs.Add(botRightTex);

        // The RGB channels arrive as light levels 0..15 and are scaled to 0..255; alpha already
        // holds the 0..255 occlusion value.
        TransformColorRange(ref topLeftColor);
        TransformColorRange(ref topRightColor);
        TransformColorRange(ref botLeftColor);
        TransformColorRange(ref botRightColor);

        targetLayerGroup.currentLayer.colours.Add(topLeftColor);
        targetLayerGroup.currentLayer.colours.Add(topRightColor);
        targetLayerGroup.currentLayer.colours.Add(botLeftColor);
        targetLayerGroup.currentLayer.colours.Add(botRightColor);

        targetLayerGroup.currentLayer.normals.Add(normal);
        targetLayerGroup.currentLayer.normals.Add(normal);
        targetLayerGroup.currentLayer.normals.Add(normal);
        targetLayerGroup.currentLayer.normals.Add(normal);

        targetLayerGroup.currentLayer.indices.Add(startingTriCount + 0);
        targetLayerGroup.currentLayer.indices.Add(startingTriCount + 2);
        targetLayerGroup.currentLayer.indices.Add(startingTriCount + 3);
        targetLayerGroup.currentLayer.indices.Add(startingTriCount + 3);
        targetLayerGroup.currentLayer.indices.Add(startingTriCount + 1);
        targetLayerGroup.currentLayer.indices.Add(startingTriCount + 0);

        // Every vertex of the quad carries the same paint value in the x of the second UV set.
        Vector2 paintUV = new Vector2(paintCol, 0f);
        targetLayerGroup.currentLayer.uv2s.Add(paintUV);
        targetLayerGroup.currentLayer.uv2s.Add(paintUV);
        targetLayerGroup.currentLayer.uv2s.Add(paintUV);
        targetLayerGroup.currentLayer.uv2s.Add(paintUV);
    }


    /// <summary>
    /// Packs three 4-bit values into one float in [0, 1): (r &lt;&lt; 8) + (g &lt;&lt; 4) + b over
    /// 4096. For example 15, 15, 15 gives 4095 / 4096, about 0.99976.
    /// </summary>
    float packFloat(int r, int g, int b)
    {
        int combo = (r << 8) + (g << 4) + b;
        return combo / 4096f;
    }

    /// <summary>
    /// Scales 0..15 to 0..255 using integer maths, so 7 becomes 1785 / 15 = 119 and 15 becomes 255.
    /// An input above 15 overflows the byte cast: 16 gives 272, which wraps to 16.
    /// </summary>
    void TransformColorRange(ref Color32 col)
    {
        col.r = (byte)(((int)col.r * 255 / 15));
        col.g = (byte)(((int)col.g * 255 / 15));
        col.b = (byte)(((int)col.b * 255 / 15));
    }

    /// <summary>
    /// Hands a dynamic custom cube to the dynamic manager at its world position, unless its design
    /// is already among the segment's dynamic customs collected at the start of RenderSegment. The
    /// list is not updated here, so a second cube of the same new design in one build is also
    /// passed on.
    /// </summary>
    public void AddObjectFromDesign(int x, int y, int z, CustomObjectDesign design, byte flags, Segment segment)
    {
        if (mNewDynamicDesignList.Contains(design.mId))
        {
            return;
        }

        long X = segment.baseX + x;
        long Y = segment.baseY + y;
        long Z = segment.baseZ + z;

        CustomObjectManager.instance.mDynamicManager.AddObjectFromDesign(X, Y, Z, design, flags, segment);
    }



}
