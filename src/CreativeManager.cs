/*
 * Runs a creative-mode "super build" tool that fills or clears a box, sphere or cylinder of blocks
 * around the block face the player has selected. Update is the only entry point, and each frame
 * runs in a fixed order: it checks the gates, then adjusts sizes and the anchor, then moves the
 * preview, then reads the build keys, then drains the order queue. The Build* methods turn the
 * current shape into block positions, and StoreBuildCommand queues an order for each position that
 * differs from the world. Update later applies the queued orders in batches whose size and timing
 * depend on meBuildMode.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class CreativeManager : MonoBehaviour {

    /// <summary>
    /// Shared singleton handle, assigned in Start rather than Awake, so other scripts' Awake
    /// methods may still see it unset.
    /// </summary>
    public GUIStyle mStyle;
    public static CreativeManager instance;
    public GameObject Gizmo;

    public GameObject CubePreview;
    public GameObject SpherePreview;
    public GameObject CylinderPreview;

    /// <summary>
    /// Radius for the sphere and cylinder. It is copied from mnSizeX whenever the X size changes,
    /// so it has no key of its own.
    /// </summary>
    public int mnSize = 5;
    public int mnSizeX = 5;
    public int mnSizeY = 5;
    public int mnSizeZ = 5;
    /// <summary>
    /// Solid fills the whole shape; when false, only the shell is built.
    /// </summary>
    public bool mbSolid = true;
    /// <summary>
    /// When true, TweakBuildSize lifts the shape so its base, rather than its centre, sits on the
    /// selected face.
    /// </summary>
    public bool mbBaseAnchor = true;

    public enum eMode
    {
        eNone,
        ePreviewCube,
        ePreviewSphere,
        ePreviewCylinder
    };

    public enum eBuildMode
    {
        eMinion,
        eMotherShip,
        eDeferred,
        eLazy,
        eInstant
    };

    public eMode meMode;
    public eBuildMode meBuildMode = eBuildMode.eInstant;

    /// <summary>
    /// FIFO of pending block writes. It is created in Start, so nothing can be queued before Start
    /// has run.
    /// </summary>
    public Queue<CreativeBuildOrder> maOrders;
    /// <summary>
    /// Counts positions that StoreBuildCommand skipped because they already held the wanted block.
    /// BuildCylinder and BuildSphere reset it to 0; BuildSphere logs it.
    /// </summary>
    int mnSkip;
    /// <summary>
    /// Counts every frame the tool runs while enabled. It drives the preview texture scroll and the
    /// drain cadence in the non-instant modes.
    /// </summary>
    int mnUpdates;
    /// <summary>
    /// The most orders one drain pass applies. Update overwrites it for the deferred, lazy and
    /// instant modes; the mothership and minion modes keep whatever value it last held.
    /// </summary>
    public int mnOrderRate = 60;

    /// <summary>
    /// Offset added to the build origin and the preview position. TweakBuildSize recomputes it
    /// every frame, and only its y component is ever set.
    /// </summary>
    Vector3 mAnchorMod;

    /// <summary>
    /// Toggled with F8 in Update. When false, nothing past the toggle runs.
    /// </summary>
    public bool mbEnabled;


    // Use this for initialization
    void Start()
    {
        maOrders = new Queue<CreativeBuildOrder>();
        instance = this;
    }

    /// <summary>
    /// Resets the mode to none and hides all three previews. The gizmo is left as it is; callers
    /// handle it themselves.
    /// </summary>
    void FinishPreview()
    {
        meMode = eMode.eNone;
        CubePreview.GetComponent<Renderer>().enabled = false;
        SpherePreview.GetComponent<Renderer>().enabled = false;
        CylinderPreview.GetComponent<Renderer>().enabled = false;
    }

    void EnterModeAndBuildObject()
    {
        // F9 cycles none, then cube, then sphere, then cylinder, then back to cube. So the preview
        // can only return to none through FinishPreview.
        if (Input.GetKeyDown(KeyCode.F9))
        {
            if (meMode == eMode.eNone)
                meMode = eMode.ePreviewCube;
            else if (meMode == eMode.ePreviewCube)
                meMode = eMode.ePreviewSphere;
            else if (meMode == eMode.ePreviewSphere)
                meMode = eMode.ePreviewCylinder;
            else if (meMode == eMode.ePreviewCylinder)
                meMode = eMode.ePreviewCube;
            // All three renderers are hidden first so that exactly one preview, matching the new
            // mode, is visible afterwards.
            CubePreview.GetComponent<Renderer>().enabled = false;
            SpherePreview.GetComponent<Renderer>().enabled = false;
            CylinderPreview.GetComponent<Renderer>().enabled = false;
            if (meMode == eMode.ePreviewCube)
                CubePreview.GetComponent<Renderer>().enabled = true;
            if (meMode == eMode.ePreviewSphere)
                SpherePreview.GetComponent<Renderer>().enabled = true;
            if (meMode == eMode.ePreviewCylinder)
                CylinderPreview.GetComponent<Renderer>().enabled = true;
            AudioHUDManager.instance.Toggle();
        }

        if (meMode != eMode.eNone)
        {
            // Delete clears the shape by passing true to the Build* method; Insert fills it with
            // the held block.
            if (Input.GetKeyDown(KeyCode.Delete))
            {
                if (meMode == eMode.ePreviewCube)
                    BuildBox(true);
                if (meMode == eMode.ePreviewSphere)
                    BuildSphere(true);
                if (meMode == eMode.ePreviewCylinder)
                    BuildCylinder(true);
                // The queue size is only logged for the modes whose StoreBuildCommand branch
                // checks the client segment on non-servers.
                if (meBuildMode == eBuildMode.eDeferred || meBuildMode == eBuildMode.eLazy || meBuildMode == eBuildMode.eInstant)
                {
                    Debug.Log("Now " + maOrders.Count + " orders queued");
                }
            }
            if (Input.GetKeyDown(KeyCode.Insert))
            {
                if (meMode == eMode.ePreviewCube)
                    BuildBox(false);
                if (meMode == eMode.ePreviewSphere)
                    BuildSphere(false);
                if (meMode == eMode.ePreviewCylinder)
                    BuildCylinder(false);
                if (meBuildMode == eBuildMode.eDeferred || meBuildMode == eBuildMode.eLazy || meBuildMode == eBuildMode.eInstant)
                {
                    Debug.Log("Now " + maOrders.Count + " orders queued");
                }
            }
        }
    }

    /// <summary>
    /// Reads the size and anchor keys and clamps the results. It must run before ConfigurePreview
    /// and the Build* methods, because they read the mAnchorMod it computes.
    /// </summary>
    public void TweakBuildSize()
    {
        if (Input.GetKeyDown(KeyCode.F10))
        {
            // Turning solid back on caps X and Z at 32. This keeps a solid fill from using the
            // larger hollow limit.
            mbSolid = !mbSolid;
            Debug.Log("Creative Solid now " + mbSolid);
            if (mbSolid)
            {
                if (mnSizeX > 32)
                    mnSizeX = 32;
                if (mnSizeZ > 32)
                    mnSizeZ = 32;
                AudioHUDManager.instance.Toggle();
            }
            else
            {
                AudioHUDManager.instance.Delete(WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos);
            }
        }
        if (Input.GetKeyDown(KeyCode.End))
        {
            mbBaseAnchor = !mbBaseAnchor;
            Debug.Log("Base Anchor : " + mbBaseAnchor);
        }

        // Plain X adds 1 and Shift+X subtracts 1. Holding LeftAlt adds 15 more to the step, making
        // it 16. The minimum is 1, for example 10 with Shift+Alt goes to 1.
        if (Input.GetKeyDown(KeyCode.X))
        {
            if (Input.GetKey(KeyCode.LeftShift))
            {
                mnSizeX--;
                if (Input.GetKey(KeyCode.LeftAlt))
                    mnSizeX -= 15;
                if (mnSizeX < 1)
                    mnSizeX = 1;
            }
            else
            {
                if (Input.GetKey(KeyCode.LeftAlt))
                    mnSizeX += 15;
                mnSizeX++;
            }
            Debug.Log("Creative size now X:" + mnSizeX + ".Y:" + mnSizeY + ".Z:" + mnSizeZ);
            // The radius follows X before the clamp below. For example, X at 64 with Alt+X becomes
            // 80, so mnSize is 80; the clamps then bring X to 64 and mnSize to 72.
            mnSize = mnSizeX;
            // A radius above 32 forces hollow mode, but only when X changes.
            if (mnSize > 32)
                mbSolid = false;
            Debug.Log("Symmetrical build size now : " + mnSize);
        }
        if (Input.GetKeyDown(KeyCode.Y))
        {
            if (Input.GetKey(KeyCode.LeftShift))
            {
                mnSizeY--;
                if (Input.GetKey(KeyCode.LeftAlt))
                    mnSizeY -= 15;
                if (mnSizeY < 1)
                    mnSizeY = 1;
            }
            else
            {
                if (Input.GetKey(KeyCode.LeftAlt))
                    mnSizeY += 15;
                mnSizeY++;
            }
            Debug.Log("Creative size now X:" + mnSizeX + ".Y:" + mnSizeY + ".Z:" + mnSizeZ);
        }
        if (Input.GetKeyDown(KeyCode.Z))
        {
            if (Input.GetKey(KeyCode.LeftShift))
            {
                mnSizeZ--;
                if (Input.GetKey(KeyCode.LeftAlt))
                    mnSizeZ -= 15;
                if (mnSizeZ < 1)
                    mnSizeZ = 1;
            }
            else
            {
                if (Input.GetKey(KeyCode.LeftAlt))
                    mnSizeZ += 15;
                mnSizeZ++;
            }

            Debug.Log("Creative size now X:" + mnSizeX + ".Y:" + mnSizeY + ".Z:" + mnSizeZ);
        }

        // Upper limits are applied every frame, whatever key was pressed: 64 per axis and 72 for
        // the radius.
        if (mnSizeX > 64)
            mnSizeX = 64;
        if (mnSizeY > 64)
            mnSizeY = 64;
        if (mnSizeZ > 64)
            mnSizeZ = 64;

        if (mnSize > 72)
            mnSize = 72;

        mAnchorMod = Vector3.zero;
        if (mbBaseAnchor)
        {
            // Integer division rounds the offset down. For example, a height of 5 lifts by 2,
            // which places the bottom layer (yy = -2 in BuildBox) on the face.
            if (meMode == eMode.ePreviewCube)
                mAnchorMod.y = mnSizeY / 2;
            // The sphere is lifted by its full radius, since its lowest layer is yy = -mnSize.
            if (meMode == eMode.ePreviewSphere)
                mAnchorMod.y = mnSize;
            if (meMode == eMode.ePreviewCylinder)
                mAnchorMod.y = mnSizeY / 2;
        }

    }

    /// <summary>
    /// Places the gizmo one block above the selected block and fits the active preview to the
    /// current size. If no block segment is selected, it only hides the gizmo.
    /// </summary>
    public void ConfigurePreview()
    {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment != null)
        {
            Gizmo.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos + Vector3.up + new Vector3(.5f, .5f, .5f);
            Gizmo.GetComponent<Renderer>().enabled = true;


            if (meMode == eMode.ePreviewCube)
            {
                // The 0.5 offsets centre the preview mesh on block cells, and mAnchorMod applies
                // the same lift the Build* methods use.
                CubePreview.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFacePos + new Vector3(.5f, .5f, .5f) + mAnchorMod;
                CubePreview.transform.localScale = new Vector3(mnSizeX, mnSizeY, mnSizeZ);
                // The bump map scrolls by one texture unit every 60 tool frames, as mnUpdates
                // grows.
                CubePreview.GetComponent<Renderer>().material.SetTextureOffset("_BumpMap", new Vector2(mnUpdates / 60f, mnUpdates / 60f));
            }
            if (meMode == eMode.ePreviewSphere)
            {
                SpherePreview.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFacePos + new Vector3(.5f, .5f, .5f) + mAnchorMod;
                // The scale is 2*mnSize, the diameter, although the built shape spans 2*mnSize+1
                // cells across.
                SpherePreview.transform.localScale = new Vector3(mnSize * 2, mnSize * 2, mnSize * 2);
                // Spins the preview at 10 degrees per second about the vertical axis.
                SpherePreview.transform.Rotate(new Vector3(0f, Time.deltaTime * 10f, 0f));

                SpherePreview.GetComponent<Renderer>().material.SetTextureOffset("_BumpMap", new Vector2(mnUpdates / 60f, mnUpdates / 60f));
            }

            if (meMode == eMode.ePreviewCylinder)
            {
                CylinderPreview.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFacePos + new Vector3(.5f, .5f, .5f) + mAnchorMod;
                CylinderPreview.transform.localScale = new Vector3(mnSize * 2, mnSize *2, mnSize * 2);
                CylinderPreview.transform.Rotate(new Vector3(0f, Time.deltaTime * 10f, 0f));

                CylinderPreview.GetComponent<Renderer>().material.SetTextureOffset("_BumpMap", new Vector2(mnUpdates / 60f, mnUpdates / 60f));

            }
        }
        else
        {
            Gizmo.GetComponent<Renderer>().enabled = false;
        }
    }

    /// <summary>
    /// Turns the tool off from outside. It returns at once if the tool is already disabled, so
    /// repeated calls do nothing.
    /// </summary>
    public void Hide()
    {
        if (mbEnabled == false)
            return;
        mbEnabled = false;
        UIManager.instance.CloseSuperBuildPanel();
        FinishPreview();
        Gizmo.GetComponent<Renderer>().enabled = false;
    }

    /// <summary>
    /// Each early return leaves the tool idle for that frame, including the queue drain. So pending
    /// orders wait while the game is paused, a console or text field is open, or a weapon other
    /// than the laser drill is held.
    /// </summary>
    void Update()
    {
        if (WorldScript.meGameMode == eGameMode.eSurvival)
            return;

        if (!GameState.PlayerSpawned)
            return;

		if (WeaponSelectScript.meActiveWeapon != eWeaponType.eLaserDrill)
			return;
        
		// Yields to the copy-paste tool when that tool is active and this one is not.
		if (!mbEnabled && CopyPasteManager.instance.mbEnabled)
            return;
        
		if (Console.IsOpen)
			return;
		
		if (UIManager.mbEditingTextField || UIManager.GamePaused)
			return;

        // F8 toggles the tool. Both branches call FinishPreview, so the shape mode always restarts
        // at none.
        if (Input.GetKeyDown(KeyCode.F8))
        {
            mbEnabled = !mbEnabled;

            if (mbEnabled == false)
            {
                UIManager.instance.CloseSuperBuildPanel();
                FinishPreview();
                Gizmo.GetComponent<Renderer>().enabled = false;
            }
            else
            {
                UIManager.instance.OpenSuperBuildPanel();
                FinishPreview();
                Gizmo.GetComponent<Renderer>().enabled = true;
            }
            AudioHUDManager.instance.Toggle();
        }
        if (mbEnabled == false)
            return;


        if (Input.GetKeyDown(KeyCode.F11))
        {
            // Steps to the next build mode and wraps past eInstant to eMotherShip. So once cycled,
            // eMinion is never reached again by this key.
            meBuildMode += 1;
            if (meBuildMode > eBuildMode.eInstant)
                meBuildMode = eBuildMode.eMotherShip;
            AudioHUDManager.instance.Toggle();
        }

        TweakBuildSize();

        ConfigurePreview();
        mnUpdates++;
        EnterModeAndBuildObject();

        if (maOrders.Count > 0)
        {
            // Sets the drain cadence and batch size. Deferred applies up to 4096 orders every 60th
            // frame, lazy applies 8 orders every frame, and instant applies the whole queue at
            // once. The other modes apply mnOrderRate orders every 60th frame.
            int order = 60;
            if (meBuildMode == eBuildMode.eDeferred)
            {
                mnOrderRate = 4096;
                order = 60;
            }
            if (meBuildMode == eBuildMode.eLazy)
            {
                order = 1;
                mnOrderRate = 8;
            }
            if (meBuildMode == eBuildMode.eInstant)
            {
                mnOrderRate = maOrders.Count;
            }

            
            if (meBuildMode == eBuildMode.eInstant || (mnUpdates % order) == 0)
            {


                // Each segment touched in this batch gets BeginProcessing exactly once. The
                // finally block pairs it with EndProcessing even if a build throws partway
                // through.
                HashSet<Segment> lProcessingSegments = new HashSet<Segment>();
                PlayerBuilder lPB = WorldScript.instance.localPlayerInstance.mBuilder;
                try
                {
                    for (int i = 0; i < mnOrderRate; i++)
                    {
                        // The loop may run more times than there are orders, so an empty queue
                        // just ends the useful work early.
                        if (maOrders.Count > 0)
                        {
                            CreativeBuildOrder lOrder = maOrders.Dequeue();
                            Segment s = null;
                            if (WorldScript.mbIsServer)
                            {
                                s = WorldScript.instance.GetSegment(lOrder.mnX, lOrder.mnY, lOrder.mnZ);
                            }
                            else
                            {
                                s = WorldScript.instance.GetClientSegment(lOrder.mnX, lOrder.mnY, lOrder.mnZ);
                            }
                            // The segment is fetched again at drain time. Orders for segments that
                            // are missing, still generating or destroyed are discarded, not
                            // requeued.
                            if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
                            {
                                Debug.Log("Order dropped, segment not ready");
                            }
                            else
                            {                                
                                if (!lProcessingSegments.Contains(s))
                                {
                                    lProcessingSegments.Add(s);
                                    s.BeginProcessing();
                                }                                
                                lPB.BuildIgnoreDuplicates(s, lOrder.mnX, lOrder.mnY, lOrder.mnZ, lOrder.mType, lOrder.mValue);
                            }
                        }
                    }
                }
                finally
                {                    
                    foreach (Segment lSeg in lProcessingSegments)
                    {
                        lSeg.EndProcessing();
                    }
                }


                // Wakes the node worker once per batch, after every segment's processing has
                // ended.
                WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
            }

            if (maOrders.Count == 0)
                Debug.Log("SuperBuild complete!");
        }

        
    }
    /// <summary>
    /// Rejects type 0 (air), types that have an attached object and types that use an orientation.
    /// So only plain blocks can be mass-placed.
    /// </summary>
    public static bool VerifyAllowedBlock(ushort slot)
    {
        if (slot == 0) //air
            return false;
        if (CubeHelper.HasObject(slot))
            return false;
        if (CubeHelper.UsesOrientation(slot))
            return false;
        return true;
    }

    /// <summary>
    /// Queues a vertical cylinder with radius mnSize and height mnSizeY around the selected face.
    /// </summary>
    void BuildCylinder(bool lbDelete)
    {
        if (mnSize == 72 && mnSizeY == 64)
            Achievements.instance.UnlockAchievement(Achievements.eAchievements.eCylinderSuperBuild);
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment == null)
        {
            Debug.Log("Can't build, player has no block selected");
            return;
        }

        mnSkip = 0;

        ushort toBuildType = WorldScript.mLocalPlayer.mBuildType;
        if (!lbDelete && !VerifyAllowedBlock(toBuildType))
        {
            return;
        }
        ushort toBuildValue = WorldScript.mLocalPlayer.mBuildValue;
        if (lbDelete)
        {
            // Type 1 is used to clear blocks; the held block is only checked for a build.
            toBuildType = 1; //set to deleted
            toBuildValue = 0;
            AudioHUDManager.instance.CreativeDelete();
        }
        else
        {
            AudioHUDManager.instance.CreativeBuild();
        }
        PlayerBlockPicker lPBP = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker;

        // The origin is the frustum origin plus the truncated selected face position, then lifted
        // by the anchor offset.
        long lOriginPosX = WorldScript.instance.mPlayerFrustrum.mOriginX;
        long lOriginPosY = WorldScript.instance.mPlayerFrustrum.mOriginY;
        long lOriginPosZ = WorldScript.instance.mPlayerFrustrum.mOriginZ;

        lOriginPosX += (long)(lPBP.selectFacePos.x);
        lOriginPosY += (long)(lPBP.selectFacePos.y);
        lOriginPosZ += (long)(lPBP.selectFacePos.z);

        lOriginPosY += (long)(mAnchorMod.y);

        int lnHalfSize = mnSize;
        int builds = 0;

        // The height splits around zero. For example, a height of 5 gives yy from -2 to 2, and a
        // height of 4 gives -2 to 1.
        int lnYMin = -(mnSizeY / 2);
        int lnYMax = (mnSizeY + 1) / 2;
        for (int yy = lnYMin; yy < lnYMax; yy++)
        {
            for (int xx = -lnHalfSize; xx < lnHalfSize + 1; xx++)
            {
                for (int zz = -lnHalfSize; zz < lnHalfSize + 1; zz++)
                {
                    Vector3 DistanceVector = new Vector3(xx, 0, zz);
                    int lnOuter = lnHalfSize + 1;
                    int lnInner = lnHalfSize - 1;
                    // The distance is truncated to an int, so a column is kept when its truncated
                    // distance is at most the radius. In hollow mode only columns where it equals
                    // the radius remain. For example, with radius 5, (5,1) at 5.09 stays and (6,0)
                    // is dropped.
                    int lnDistance = (int)DistanceVector.magnitude;
                    if (!mbSolid)
                        if (lnDistance <= lnInner)
                            continue;
                    if (lnDistance >= lnOuter)
                        continue;

                    long xx1 = lOriginPosX + xx;
                    long yy1 = lOriginPosY + yy;
                    long zz1 = lOriginPosZ + zz;

                    builds++;
                    StoreBuildCommand(xx1, yy1, zz1, toBuildType, toBuildValue);
                }
            }
        }
        PlayerStats.instance.SuperBuilt(builds);
    }
    /// <summary>
    /// Queues a ball of radius mnSize around the selected face, going through the layers from the
    /// top down. It uses the same truncated-distance test as the cylinder, but with the full 3D
    /// distance.
    /// </summary>
    void BuildSphere(bool lbDelete)
    {
        if (mnSize == 72)
            Achievements.instance.UnlockAchievement(Achievements.eAchievements.eSphereSuperBuild);
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment == null)
        {
            Debug.Log("Can't build, player has no block selected");
            return;
        }
        mnSkip = 0;
        ushort toBuildType = WorldScript.mLocalPlayer.mBuildType;
        if (!lbDelete && !VerifyAllowedBlock(toBuildType))
        {
            return;
        }
        ushort toBuildValue = WorldScript.mLocalPlayer.mBuildValue;
        if (lbDelete)
        {
            toBuildType = 1; //set to deleted
            toBuildValue = 0;
            AudioHUDManager.instance.CreativeDelete();
        }
        else
        {
            AudioHUDManager.instance.CreativeBuild();
        }


        PlayerBlockPicker lPBP = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker;

        // Unlike the cylinder, the origin is read directly from the picker's integer face
        // coordinates.
        long lOriginPosX = lPBP.selectFaceX;
        long lOriginPosY = lPBP.selectFaceY;
        long lOriginPosZ = lPBP.selectFaceZ;

        lOriginPosY += (long)(mAnchorMod.y);

        int lnHalfSize = mnSize;

        int builds = 0;
        
        for (int yy = lnHalfSize; yy > -lnHalfSize-1; yy--)
        {
            for (int xx = -lnHalfSize; xx < lnHalfSize + 1; xx++)
            {
                for (int zz = -lnHalfSize; zz < lnHalfSize + 1; zz++)
                {
                    Vector3 DistanceVector = new Vector3(xx, yy, zz);
                    int lnOuter = lnHalfSize + 1;
                    int lnInner = lnHalfSize - 1;
                    int lnDistance = (int)DistanceVector.magnitude;
                    if (!mbSolid)
                        if (lnDistance <= lnInner)
                            continue;
                    if (lnDistance >= lnOuter)
                        continue;

                    long xx1 = lOriginPosX + xx;
                    long yy1 = lOriginPosY + yy;
                    long zz1 = lOriginPosZ + zz;

                    builds++;
                    StoreBuildCommand(xx1, yy1, zz1, toBuildType, toBuildValue);
                }
            }
        }
        Debug.Log("Sphere built "+builds+" and skipped "+mnSkip);
        PlayerStats.instance.SuperBuilt(builds);
    }


    /// <summary>
    /// Queues an axis-aligned box of mnSizeX by mnSizeY by mnSizeZ cells centred on the selected
    /// face.
    /// </summary>
    void BuildBox(bool lbDelete)
    {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment == null)
        {
            Debug.Log("Can't build, player has no block selected");
            return;
        }
        ushort toBuildType = WorldScript.mLocalPlayer.mBuildType;
        if (!lbDelete && !VerifyAllowedBlock(toBuildType))
        {
            return;
        }
        ushort toBuildValue = WorldScript.mLocalPlayer.mBuildValue;
        if (lbDelete)
        {
            toBuildType = 1; //set to deleted
            toBuildValue = 0;
            AudioHUDManager.instance.CreativeDelete();
        }
        else
        {
            AudioHUDManager.instance.CreativeBuild();
        }


        PlayerBlockPicker lPBP = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker;

        long lOriginPosX = lPBP.selectFaceX;
        long lOriginPosY = lPBP.selectFaceY;
        long lOriginPosZ = lPBP.selectFaceZ;

        lOriginPosY += (long)(mAnchorMod.y);
        if (mnSizeX == 64 && mnSizeY == 64 && mnSizeZ == 64)
            Achievements.instance.UnlockAchievement(Achievements.eAchievements.eCubeSuperBuild);
        // The lower bounds are inclusive and the upper bounds exclusive. For example, a width of 5
        // gives -2 to 2 and a width of 4 gives -2 to 1; an odd size puts its extra cell on the
        // negative side.
        int lnLeftBound = -(mnSizeX / 2);
        int lnBottomBound = -(mnSizeY / 2);
        int lnBackBound = -(mnSizeZ / 2);
        int lnRightBound = (mnSizeX + 1) / 2;
        int lnTopBound = (mnSizeY + 1) / 2;
        int lnFrontBound = (mnSizeZ + 1) / 2;

        //simplest way to create perfect hollow-box
        int builds = 0;
        for (int yy = lnBottomBound; yy < lnTopBound; yy++)
        {
            for (int zz = lnBackBound; zz < lnFrontBound; zz++)
            {
                for (int xx = lnLeftBound; xx < lnRightBound; xx++)
                {
                    if (!mbSolid)
                    {
                        // In hollow mode a cell is built only if it lies on at least one of the
                        // six faces.
                        bool ShouldBuild = false;
                        if (xx == lnLeftBound)
                            ShouldBuild = true;
                        if (yy == lnBottomBound)
                            ShouldBuild = true;
                        if (zz == lnBackBound)
                            ShouldBuild = true;

                        if (xx == (lnRightBound - 1))
                            ShouldBuild = true;
                        if (yy == (lnTopBound - 1))
                            ShouldBuild = true;
                        if (zz == (lnFrontBound - 1))
                            ShouldBuild = true;

                        if (!ShouldBuild)
                        {
                            // Interior cells are counted as if stored, so the total can still
                            // equal lnProper. They are also included in the figure passed to
                            // SuperBuilt.
                            builds++;
                            continue;
                        }
                    }

                    long xx1 = lOriginPosX + xx;
                    long yy1 = lOriginPosY + yy;
                    long zz1 = lOriginPosZ + zz;

                    // Only cells that StoreBuildCommand accepts are counted. It returns false only
                    // when the target segment is not ready.
                    if (StoreBuildCommand(xx1, yy1, zz1, toBuildType, toBuildValue))
                        builds++;

                }
            }
        }
        // The full cell count of the box. For a 5 by 4 by 3 box it is 60, and any shortfall means
        // some cells fell in segments that were not loaded.
        int lnProper = (lnRightBound - lnLeftBound) * (lnFrontBound - lnBackBound) * (lnTopBound - lnBottomBound);
        if (builds < lnProper)
            Debug.LogWarning("Box command did not store all build commands: " + builds + " out of " + lnProper);
        PlayerStats.instance.SuperBuilt(builds);
    }

    /// <summary>
    /// Turns one position into a queued order unless the world already holds that exact type and
    /// value. Returns false only when the segment is missing or not ready. Any mode not handled
    /// below, eMinion, stores nothing and returns true.
    /// </summary>
    bool StoreBuildCommand(long lBuildX, long lBuildY, long lBuildZ, ushort leType, ushort leValue)
    {
        if (meBuildMode == eBuildMode.eMotherShip)
        {
            // The mothership branch always uses GetSegment, whether or not this instance is the
            // server.
            Segment s = WorldScript.instance.GetSegment(lBuildX, lBuildY, lBuildZ);
            
            if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
            {
                Debug.Log("Error, GetSegment returned null?! Player building too far away from loaded area?");
                return false;
            }

            // A position already holding the requested type and value is counted in mnSkip and
            // reported as stored, so no order is queued for it.
            if (s.GetCube(lBuildX, lBuildY, lBuildZ) == leType)
            {
                if (s.GetCubeData(lBuildX, lBuildY, lBuildZ).mValue == leValue)
                {
                    mnSkip++;
                    return true;
                }
            }
            CreativeBuildOrder lOrder;
            lOrder = new CreativeBuildOrder();
            lOrder.mnX = lBuildX;
            lOrder.mnY = lBuildY;
            lOrder.mnZ = lBuildZ;
            lOrder.mType = leType;
            lOrder.mValue = leValue;
            maOrders.Enqueue(lOrder);
            return true;
        }

        if (meBuildMode == eBuildMode.eDeferred || meBuildMode == eBuildMode.eLazy || meBuildMode == eBuildMode.eInstant)
        {
            Segment s = null;
            if (WorldScript.mbIsServer)
            {
                s = WorldScript.instance.GetSegment(lBuildX, lBuildY, lBuildZ);
            }
            else
            {
                s = WorldScript.instance.GetClientSegment(lBuildX, lBuildY, lBuildZ);
            }

            if (s == null || !s.mbInitialGenerationComplete || s.mbDestroyed)
            {
                Debug.LogWarning("Error, GetSegment returned null?! Player building too far away from loaded area? build coords: (" + lBuildX + ", " + lBuildY + ", " + lBuildZ + ")");
                return false;
            }
            
            if (s.GetCube(lBuildX, lBuildY, lBuildZ) == leType)
            {
                if (s.GetCubeData(lBuildX, lBuildY, lBuildZ).mValue == leValue)
                {
                    mnSkip++;
                    return true;
                }
            }
            CreativeBuildOrder lOrder;
            lOrder = new CreativeBuildOrder();
            lOrder.mnX = lBuildX;
            lOrder.mnY = lBuildY;
            lOrder.mnZ = lBuildZ;
            lOrder.mValue = leValue;
            lOrder.mType = leType;
            maOrders.Enqueue(lOrder);
            return true;
        }
        return true;
    }

    public void ManualGUI(float lrBaseY)
    {
    }
}
