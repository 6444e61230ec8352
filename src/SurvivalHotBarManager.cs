/*
 * Keeps a survival hotbar of 7 tabs by 10 slots. Each slot names either an item id or a cube type
 * and value, and the current tab is mirrored into NGUI sprites, count labels and 3D preview
 * objects. Update calls Initialise every frame until it completes. After that, each frame consumes
 * static dirty flags: content-dirty re-reads inventory counts for the current tab, blocks-dirty
 * redraws icons and counts, and the preview flags swap in custom object meshes once they are
 * ready. Number keys, the scroll wheel, F keys and clicks all go through SelectPlayerSlot, which
 * hands the chosen cube or item to the local player's builder and shows its name in a fading
 * label. The same component also types out a readout string one character per frame and eases a
 * power bar toward the pet's power ratio.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class SurvivalHotBarManager : MonoBehaviour
{
    /// <summary>
    /// First dimension of maEntries. Tab indices wrap within 0 to 6 when cycling with the scroll
    /// wheel or slot stepping.
    /// </summary>
    public const int NUM_TABS = 7;
    /// <summary>
    /// Second dimension of maEntries and the length of every per-slot UI array. Number keys 1 to 9
    /// and 0 map to slots 0 to 9.
    /// </summary>
    public const int NUM_SLOTS = 10;

    /// <summary>
    /// Assigned in Awake. SpawnSurvivalHotBar refuses to add a second component while this is
    /// non-null.
    /// </summary>
    public static SurvivalHotBarManager instance;

    /// <summary>
    /// Raised by SetSlot and RightClicked. This class only ever sets it and never reads or clears
    /// it.
    /// </summary>
    public static bool mbNetworkConfigDirty = false;

    /// <summary>
    /// Derived by HotBarEntry.UpdateState. Empty is the value the render loop, SelectPlayerSlot and
    /// AttemptAdd treat as a free slot.
    /// </summary>
    public enum HotBarEntryState
    {
        Empty,
        Normal,
        Craftable,
        OutOfMaterials,
        Unavailable
    }

    /// <summary>
    /// A slot refers to an item when itemType is 0 or more, or to a cube when itemType is -1 and
    /// cubeType is not BlockTypeNull. Most readers test itemType first, while SelectPlayerSlot,
    /// ButtonEnter and the hover part of ContextualHelpHandler test cubeType first.
    /// </summary>
    public class HotBarEntry
    {
        public int itemType;
        public ushort cubeType;
        public ushort cubeValue;
        /// <summary>
        /// Total inventory count of the referenced item or cube; a positive value alone makes the
        /// entry Normal.
        /// </summary>
        public int count;
        /// <summary>
        /// The setters copy count into this. SetSlot for items and UpdateContent then overwrite it
        /// with the keepStacks, excludeActiveTools inventory query.
        /// </summary>
        public int lastStackCount;
        public HotBarEntryState state;

        public HotBarEntry()
        {
            ClearEntry();
        }

        /// <summary>
        /// Puts the entry back to its empty form: itemType -1, no cube, zero counts and Empty
        /// state.
        /// </summary>
        public void ClearEntry()
        {
            itemType = -1;
            cubeType = 0;
            cubeValue = 0;
            count = 0;
            lastStackCount = 0;
            state = HotBarEntryState.Empty;
        }

        /// <summary>
        /// Forces itemType to -1 so the item branch in readers cannot shadow the cube, then derives
        /// state from the given count.
        /// </summary>
        public void SetCubeEntry(ushort cubeType, ushort cubeValue, int count)
        {
            this.itemType = -1;
            this.cubeType = cubeType;
            this.cubeValue = cubeValue;
            this.count = count;
            lastStackCount = count;

            UpdateState();
        }

        /// <summary>
        /// Zeroes the cube fields so the entry is item-only, then derives state from the given
        /// count.
        /// </summary>
        public void SetItemEntry(int itemID, int count)
        {
            this.itemType = itemID;
            cubeType = 0;
            cubeValue = 0;
            this.count = count;
            lastStackCount = count;

            UpdateState();
        }

        /// <summary>
        /// Any positive count gives Normal without looking at craft data. With a count of zero or
        /// less, the entry's recipe decides: none found or not craftable anywhere gives
        /// Unavailable, enough inventory resources gives Craftable, otherwise OutOfMaterials. For
        /// example, an item with count 0 whose recipe can be crafted anywhere and whose ingredients
        /// are held becomes Craftable.
        /// </summary>
        public void UpdateState()
        {
            if (count > 0)
            {
                state = HotBarEntryState.Normal;
            }
            else
            {
                CraftData lData = null;
                if (itemType >= 0)
                {
                    lData = CraftData.GetCraftDataForType(itemType);
                }
                else if (cubeType != BlockType.BlockTypeNull)
                {
                    lData = CraftData.GetCraftDataForType(cubeType, cubeValue);
                }
                else
                {
                    // Neither an item nor a cube is referenced, so no recipe lookup is attempted.
                    state = HotBarEntryState.Empty;
                    return;
                }

                if (lData == null || !lData.CanCraftAnywhere)
                {
                    state = HotBarEntryState.Unavailable;
                }
                else if (CraftingManager.CheckInventoryResources(lData))
                {
                    state = HotBarEntryState.Craftable;
                }
                else
                {
                    state = HotBarEntryState.OutOfMaterials;
                }
            }
        }

    }

    /// <summary>
    /// Indexed as [tab, slot]. It stays null until Initialise gets past its early returns, which
    /// GetCurrentHotBarEntry guards against.
    /// </summary>
    public HotBarEntry[,] maEntries;

    /// <summary>
    /// Shared static selection. UpdateCurrentTab and the slot stepping in Update change it through
    /// ChangeCurrentTab.
    /// </summary>
    public static int CurrentTab = 0;
    /// <summary>
    /// Slot index within CurrentTab, always written through SelectPlayerSlot or the stepping code
    /// in Update.
    /// </summary>
    public static int CurrentBlock = 0;

    /// <summary>
    /// Set by UpdateBlockSampled and cleared by SelectPlayerSlot. While set, the selected slot's
    /// highlight decays like the others.
    /// </summary>
    private bool mbBlockSampled = false;
    private GameObject[] maTabObjects;
    private UISprite[] maSlotBlock;
    private UISprite[] maSlotHighlight;
    private UILabel[] maSlotCount;
    private UILabel mCurrentBlockNameLabel;
    private Vector3 mCurrentBlockNameStartPos;
    /// <summary>
    /// Seconds since the block-name label was last shown. Update fades the label out between 10 and
    /// 13.5 seconds.
    /// </summary>
    private float mBlockNameTimer = 0.0f;

    /// <summary>
    /// Kept static with its dirty flag so the static SetCurrentBlockLabel can be called without an
    /// instance. Update applies the text on the next frame.
    /// </summary>
    private static string mbCurrentBlockLabelText;
    private static bool mbCurrentBlockLabelDirty;

    /// <summary>
    /// Set by MarkAsDirty; makes the next Update redraw slot icons and counts for the current tab.
    /// </summary>
    private static bool mbBlocksDirty;
    /// <summary>
    /// Set by MarkContentDirty, ChangeCurrentTab and RightClicked; makes the next Update re-read
    /// inventory counts through UpdateContent.
    /// </summary>
    private static bool mbContentDirty;

    public UILabel ARTHER_Readout;
    public UISprite ARTHER_Power;
    [HideInInspector]
    public GameObject HotBar;

    /// <summary>
    /// String currently being typed into ARTHER_Readout. mNextString waits here until the old text
    /// has been erased.
    /// </summary>
    public string mARTHERText = "Offline...";
    public string mNextString = "Offline...";
    /// <summary>
    /// Raised when a slot waits for a custom object mesh. UpdatePendingPreviews clears it once no
    /// slot is still pending.
    /// </summary>
    public bool mbHasDirtyPreviews = false;
    public CustomObjectPreview[] maBlockPreviews;
    public GameObject[] maBlockPreviewObjects;
    private bool mbDesignsChanged = false;
    /// <summary>
    /// Filled by UpdatePreview and drained one design per frame by UpdateChangedDesigns.
    /// </summary>
    private ConcurrentQueue<CustomObjectDesign> mChangedDesigns;

    /// <summary>
    /// Collider name of the slot under the pointer, set by ButtonEnter and cleared by ButtonExit.
    /// GetIndex parses it.
    /// </summary>
    public string mHoverButton;
    private bool mbInitialised = false;
    /// <summary>
    /// Set only at the end of a complete Initialise. It gates Update, ContextualHelpHandler and the
    /// label reposition methods.
    /// </summary>
    public static bool mbInited = false;

    /// <summary>
    /// Seconds left for the current readout message. Below zero the text is erased; above 5,
    /// SetARTHERString ignores new messages.
    /// </summary>
    public float mrARTHERTextTimer;
    public bool mbStringDirty;

    /// <summary>
    /// Adds the component to HotBarManager's GameObject. Unity runs Awake inside AddComponent when
    /// that object is active, so instance is normally set by the time the handbook handler is
    /// registered below.
    /// </summary>
    public static void SpawnSurvivalHotBar()
    {
        if (instance != null)
        {
            Debug.LogWarning("Survival HotBar already initialised");
            return;
        }

        if (HotBarManager.instance == null)
        {
            Debug.LogError("Error, missing HotBarManager instance?");
        }

        Debug.Log("SurvivalHotBarManager added to GameObject " + HotBarManager.instance.gameObject.name);
        HotBarManager.instance.gameObject.AddComponent<SurvivalHotBarManager>();

        if (instance != null)
        {
            HandbookManager.RegisterContextHandler(instance.ContextualHelpHandler);
        }
    }

    /// <summary>
    /// Returns at most two entries: priority 350 for the selected slot and 950 for the hovered
    /// slot. Unresearched contents get a generic guide entry. The list is empty before
    /// initialisation or while the hotbar is hidden, and an empty selected slot adds nothing.
    /// </summary>
    List<HandbookContextEntry> ContextualHelpHandler()
    {
        var lEntries = new List<HandbookContextEntry>();
        if (!mbInited || !UIManager.HotBarShown)
        {
            return lEntries;
        }

        var lSelectedEntry = maEntries[CurrentTab, CurrentBlock];
        if (lSelectedEntry.itemType >= 0)
        {
            if (WorldScript.mLocalPlayer.mResearch.IsKnown(lSelectedEntry.itemType))
            {
                lEntries.Add(HandbookContextEntry.Material(350, lSelectedEntry.itemType, "Selected in Hotbar"));
            }
            else
            {
                lEntries.Add(HandbookContextEntry.Guide(350, "unknown materials"));
            }
        }
        else if (lSelectedEntry.cubeType != BlockType.BlockTypeNull)
        {
            if (WorldScript.mLocalPlayer.mResearch.IsKnown(lSelectedEntry.cubeType, lSelectedEntry.cubeValue))
            {
                lEntries.Add(HandbookContextEntry.Material(350, lSelectedEntry.cubeType, lSelectedEntry.cubeValue, "Selected in Hotbar"));
            }
            else
            {
                lEntries.Add(HandbookContextEntry.Guide(350, "unknown materials"));
            }
        }

        // The hovered slot is only reported while this component's object is active. mHoverButton
        // must be in the Hotbar_SlotN_Collider form GetIndex expects.
        if (gameObject.activeSelf && mHoverButton != null)
        {
            var lHoverIndex = GetIndex(mHoverButton);
            var lHoverEntry = maEntries[CurrentTab, lHoverIndex];

            if (lHoverEntry.state != HotBarEntryState.Empty)
            {
                if (lHoverEntry.cubeType != BlockType.BlockTypeNull)
                {
                    if (WorldScript.mLocalPlayer.mResearch.IsKnown(lHoverEntry.cubeType, lHoverEntry.cubeValue))
                    {
                        lEntries.Add(HandbookContextEntry.Material(950, lHoverEntry.cubeType, lHoverEntry.cubeValue, "Highlighted in Hotbar"));
                    }
                    else
                    {
                        lEntries.Add(HandbookContextEntry.Guide(950, "unknown materials"));
                    }
                }
                else
                {
                    if (WorldScript.mLocalPlayer.mResearch.IsKnown(lHoverEntry.itemType))
                    {
                        lEntries.Add(HandbookContextEntry.Material(950, lHoverEntry.itemType, "Highlighted in Hotbar"));
                    }
                    else
                    {
                        lEntries.Add(HandbookContextEntry.Guide(950, "unknown materials"));
                    }
                }
            }
        }

        return lEntries;
    }

    /// <summary>
    /// Makes the next Update redraw icons and also schedules a settings save.
    /// </summary>
    public static void MarkAsDirty()
    {
        mbBlocksDirty = true;

        if (WorldScript.mLocalPlayer != null && WorldScript.mLocalPlayer.mSettings != null)
        {
            // Slightly delayed for any atomic inventory updates (place setblock+additem)
            WorldScript.mLocalPlayer.mSettings.MarkDirtyDelayed(5);
        }
    }

    public static void MarkContentDirty()
    {
        mbContentDirty = true;
    }

    /// <summary>
    /// A null or empty name hides the label on the next Update. Any other name shows it at full
    /// colour and restarts the fade timer.
    /// </summary>
    public static void SetCurrentBlockLabel(string name)
    {
        mbCurrentBlockLabelText = name;
        mbCurrentBlockLabelDirty = true;
    }

    /// <summary>
    /// Restores the position captured in Initialise. Offsets passed to
    /// RepositionCurrentBlockNameLabel are always relative to that start, so repeated calls do not
    /// accumulate.
    /// </summary>
    public void ResetCurrentBlockNameLabelPosition()
    {
        if (mbInited && mCurrentBlockNameLabel != null)
        {
            mCurrentBlockNameLabel.transform.localPosition = mCurrentBlockNameStartPos;
        }
    }

    public void RepositionCurrentBlockNameLabel( Vector3 offset )
    {
        if (mbInited && mCurrentBlockNameLabel != null)
        {
            mCurrentBlockNameLabel.transform.localPosition = mCurrentBlockNameStartPos + offset;
        }
    }

    /// <summary>
    /// Shows the name of the block the block picker selected and suppresses the current slot's
    /// highlight until the next SelectPlayerSlot.
    /// </summary>
    public void UpdateBlockSampled()
    {
        mbBlockSampled = true;
        UIManager.ForceNGUIUpdate = 1.0f;
        string lSampleName = WorldScript.mLocalPlayer.GetCubeName(
            WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType,
            WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockValue);

        SetCurrentBlockLabel(lSampleName);
    }

    void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Update calls this every frame until mbInited is set. In survival mode it returns early while
    /// the tutorial is at an earlier state, and also while an intro manager exists, so the routine
    /// is simply retried later. If the bottom panel is not found it also returns without setting
    /// mbInited, so everything, including reallocating maEntries, runs again next frame.
    /// </summary>
    void Initialise()
    {
        if(WorldScript.meGameMode == eGameMode.eSurvival && SurvivalPlayerScript.meTutorialState < SurvivalPlayerScript.eTutorialState.NowFuckOff)
        {
            return;
        }

        if(GameManager.instance.mIntroManager != null)
        {
            return;
        }

        if (HotBarManager.instance != null)
        {
            Debug.Log("Hot Bar is NOT null - we could use these references?");
            HotBarManager.instance.SetAllObjectsActiveSoWeCanSearch();
        }

        // Every slot gets its own empty entry, so later code can index any [tab, slot] without
        // null checks.
        maEntries = new HotBarEntry[NUM_TABS, NUM_SLOTS];
        for (int j = 0; j < NUM_TABS; j++)
        {
            for (int i = 0; i < NUM_SLOTS; i++)
            {
                maEntries[j, i] = new HotBarEntry();
            }
        }

        // Throwing here aborts this frame's Update; since mbInited stays false, the next frame
        // retries.
        if(!TerrainData.mbEntriesLoaded)
        {
            throw new Exception("Script started before terrain loaded. Was the prefab to instantiate enabled?");
        }

        if (HotBarManager.instance != null)
        {
            HotBarManager.instance.ActivateAllReferences();
        }

        maBlockPreviews = new CustomObjectPreview[NUM_SLOTS];
        maBlockPreviewObjects = HotBarManager.maBlockPreviewObjects;
        // Only slot 0 is checked; the loop further down also touches slots 1 to 9.
        if (maBlockPreviewObjects[0] == null)
        {
            throw new AssertException("Could not find hotbar preview object");
        }

        // On a server, the inventory fills the bar when there is no local player instance or saved
        // settings are not loaded; otherwise the saved layout is used. A client only uses saved
        // settings, and leaves every slot empty when they have not arrived yet.
        if (WorldScript.mbIsServer)
        {
            if (WorldScript.instance.localPlayerInstance == null || !WorldScript.mLocalPlayer.mSettings.mbDataLoaded)
            {
                FillFromInventory();
            }
            else
            {
                FillSavedBlocks();
            }
        }
        else
        {
            if (WorldScript.mLocalPlayer.mSettings.mbDataLoaded)
            {
                FillSavedBlocks();
            }
            else
            {
                Debug.LogWarning("Could not load hotbar contents, waiting on data");
            }
        }

        HotBar = GameObject.Find("Hotbar_Bottom_Panel");
        if (HotBar == null)
        {
            // Hotbar does not exist at all, don't attempt to do anything
            return;
        }

        Debug.Log("*** Intialising Survival HotBar ***");

        // All UI references are found by GameObject name in the scene, so renaming any of these
        // objects breaks initialisation.
        mCurrentBlockNameLabel = GameObject.Find("Current_Block_Label").GetComponent<UILabel>();
        if (mCurrentBlockNameLabel == null)
        {
            Debug.LogError("Error, missing mCurrentBlockNameLabel!");
        }

        // The label stays hidden until the first SetCurrentBlockLabel. Its start position is
        // captured here for the reposition methods.
        mCurrentBlockNameLabel.gameObject.SetActive(false);
        mCurrentBlockNameStartPos = mCurrentBlockNameLabel.transform.localPosition;

        ARTHER_Readout = GameObject.Find("ARTHER_READOUT").GetComponent<UILabel>();
        if (ARTHER_Readout == null)
        {
            Debug.LogError("Error, ARTHER_READOUT is missing?");
        }

        ARTHER_Power = GameObject.Find("Arther_Power").GetComponent<UISprite>();
        if (ARTHER_Power == null)
        {
            Debug.LogError("Error, Arther_Power is missing?");
        }

        // Only the current tab's object is ever active. ChangeCurrentTab swaps the active one.
        maTabObjects = new GameObject[NUM_TABS];
        maTabObjects[0] = GameObject.Find("Hotbar_Tab1");
        maTabObjects[1] = GameObject.Find("Hotbar_Tab2");
        maTabObjects[2] = GameObject.Find("Hotbar_Tab3");
        maTabObjects[3] = GameObject.Find("Hotbar_Tab4");
        maTabObjects[4] = GameObject.Find("Hotbar_Tab5");
        maTabObjects[5] = GameObject.Find("Hotbar_Tab6");
        maTabObjects[6] = GameObject.Find("Hotbar_Tab7");

        maTabObjects[0].SetActive(false);
        maTabObjects[1].SetActive(false);
        maTabObjects[2].SetActive(false);
        maTabObjects[3].SetActive(false);
        maTabObjects[4].SetActive(false);
        maTabObjects[5].SetActive(false);
        maTabObjects[6].SetActive(false);

        // Array index i maps to the object named Slot(i+1), so index 9 is Hotbar_Slot10.
        maSlotBlock = new UISprite[NUM_SLOTS];
        maSlotBlock[0] = GameObject.Find("Hotbar_Slot1_Block").GetComponent<UISprite>();
        maSlotBlock[1] = GameObject.Find("Hotbar_Slot2_Block").GetComponent<UISprite>();
        maSlotBlock[2] = GameObject.Find("Hotbar_Slot3_Block").GetComponent<UISprite>();
        maSlotBlock[3] = GameObject.Find("Hotbar_Slot4_Block").GetComponent<UISprite>();
        maSlotBlock[4] = GameObject.Find("Hotbar_Slot5_Block").GetComponent<UISprite>();
        maSlotBlock[5] = GameObject.Find("Hotbar_Slot6_Block").GetComponent<UISprite>();
        maSlotBlock[6] = GameObject.Find("Hotbar_Slot7_Block").GetComponent<UISprite>();
        maSlotBlock[7] = GameObject.Find("Hotbar_Slot8_Block").GetComponent<UISprite>();
        maSlotBlock[8] = GameObject.Find("Hotbar_Slot9_Block").GetComponent<UISprite>();
        maSlotBlock[9] = GameObject.Find("Hotbar_Slot10_Block").GetComponent<UISprite>();

        maSlotHighlight = new UISprite[NUM_SLOTS];
        maSlotHighlight[0] = GameObject.Find("Hotbar_Slot1_Highlight").GetComponent<UISprite>();
        maSlotHighlight[1] = GameObject.Find("Hotbar_Slot2_Highlight").GetComponent<UISprite>();
        maSlotHighlight[2] = GameObject.Find("Hotbar_Slot3_Highlight").GetComponent<UISprite>();
        maSlotHighlight[3] = GameObject.Find("Hotbar_Slot4_Highlight").GetComponent<UISprite>();
        maSlotHighlight[4] = GameObject.Find("Hotbar_Slot5_Highlight").GetComponent<UISprite>();
        maSlotHighlight[5] = GameObject.Find("Hotbar_Slot6_Highlight").GetComponent<UISprite>();
        maSlotHighlight[6] = GameObject.Find("Hotbar_Slot7_Highlight").GetComponent<UISprite>();
        maSlotHighlight[7] = GameObject.Find("Hotbar_Slot8_Highlight").GetComponent<UISprite>();
        maSlotHighlight[8] = GameObject.Find("Hotbar_Slot9_Highlight").GetComponent<UISprite>();
        maSlotHighlight[9] = GameObject.Find("Hotbar_Slot10_Highlight").GetComponent<UISprite>();

        maSlotCount = new UILabel[NUM_SLOTS];
        maSlotCount[0] = GameObject.Find("Hotbar_Slot1_Count_Label").GetComponent<UILabel>();
        maSlotCount[1] = GameObject.Find("Hotbar_Slot2_Count_Label").GetComponent<UILabel>();
        maSlotCount[2] = GameObject.Find("Hotbar_Slot3_Count_Label").GetComponent<UILabel>();
        maSlotCount[3] = GameObject.Find("Hotbar_Slot4_Count_Label").GetComponent<UILabel>();
        maSlotCount[4] = GameObject.Find("Hotbar_Slot5_Count_Label").GetComponent<UILabel>();
        maSlotCount[5] = GameObject.Find("Hotbar_Slot6_Count_Label").GetComponent<UILabel>();
        maSlotCount[6] = GameObject.Find("Hotbar_Slot7_Count_Label").GetComponent<UILabel>();
        maSlotCount[7] = GameObject.Find("Hotbar_Slot8_Count_Label").GetComponent<UILabel>();
        maSlotCount[8] = GameObject.Find("Hotbar_Slot9_Count_Label").GetComponent<UILabel>();
        maSlotCount[9] = GameObject.Find("Hotbar_Slot10_Count_Label").GetComponent<UILabel>();

        // Preview meshes and count labels start hidden. Icon redraws and UpdatePendingPreviews
        // turn them on per slot.
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            maBlockPreviewObjects[i].SetActive(false);
            maSlotCount[i].gameObject.SetActive(false);
        }

        // CurrentBlock is not reset here; SelectPlayerSlot(0) below sets it.
        CurrentTab = 0;
        maTabObjects[CurrentTab].SetActive(true);

        // Forces a first content pass and icon pass on the first initialised Update.
        MarkAsDirty();
        MarkContentDirty();
        mChangedDesigns = new ConcurrentQueue<CustomObjectDesign>();

        if (HotBarManager.instance != null)
        {
            HotBarManager.instance.CleanUp();
        }

        // Selecting slot 0 before setting mbInited pushes its contents to the builder and label
        // right away.
        SelectPlayerSlot(0);
        mbInited = true;
    }

    // Inventory is the master in Singleplayer / Server
    public void FillFromInventory()
    {
        // Walks the inventory in enumeration order, filling tab 0 slots 0 to 9, then tab 1, and so
        // on, stopping after 70 entries. Slots beyond the last item keep their contents. For
        // example, 23 items fill tabs 0 and 1 and slots 0 to 2 of tab 2. Nothing happens if the
        // inventory is not ready.
        if(!WorldScript.mLocalPlayer.mInventory.mbReady)
        {
            return;
        }

        int i = 0;
        int j = 0;
        int amount = 0;
        foreach (ItemBase item in WorldScript.mLocalPlayer.mInventory)
        {
            var lEntry = maEntries[i, j];
            // Cube stacks become cube entries and item stacks become item entries, both with their
            // amount. Any other item kind counts as 1.
            if (item.mType == ItemType.ItemCubeStack)
            {
                ItemCubeStack stack = item as ItemCubeStack;
                lEntry.SetCubeEntry(stack.mCubeType, stack.mCubeValue, stack.mnAmount);
            }
            else if (item.mType == ItemType.ItemStack)
            {
                var count = (item as ItemStack).mnAmount;
                lEntry.SetItemEntry(item.mnItemID, count);
            }
            else
            {
                lEntry.SetItemEntry(item.mnItemID, 1);
            }

            // Counted only for the log line below.
            amount++;
            j++;
            if (j >= NUM_SLOTS)
            {
                j = 0;
                i++;
                if (i >= NUM_TABS)
                {
                    break;
                }
            }
        }

        if (WorldScript.mLocalPlayer != null && WorldScript.mLocalPlayer.mSettings != null)
        {
            WorldScript.mLocalPlayer.mSettings.MarkDirtyDelayed(5);
        }
        Debug.Log("Filled survival hotbar with " + amount + " items");
    }

    public void FillSavedBlocks()
    {
        // Copies the three saved parallel arrays into each entry. count is not touched, so state
        // comes from craft data until UpdateContent refreshes counts. That only happens for the
        // current tab now; other tabs refresh when switched to.
        for (int j = 0; j < NUM_TABS; j++)
        {
            for (int i = 0; i < NUM_SLOTS; i++)
            {
                var lEntry = maEntries[j, i];
                lEntry.itemType = WorldScript.mLocalPlayer.mSettings.maSurvivalHotbarConfigItemTypes[j, i];
                lEntry.cubeType = WorldScript.mLocalPlayer.mSettings.maSurvivalHotbarConfigCubeTypes[j, i];
                lEntry.cubeValue = WorldScript.mLocalPlayer.mSettings.maSurvivalHotbarConfigCubeValues[j, i];
                lEntry.UpdateState();
            }
        }

        MarkAsDirty();
        MarkContentDirty();
        Debug.Log("Filled survival hotbar from saved state");
    }

    /// <summary>
    /// Puts an item in a slot of the current tab with the inventory total as count and the
    /// stack-aware query as lastStackCount, then flags redraw and network config.
    /// </summary>
    public void SetSlot(int slot, int itemID)
    {
        HotBarEntry lEntry = maEntries[CurrentTab, slot];
        int lCount = WorldScript.mLocalPlayer.mInventory.GetItemCount(itemID);
        int lStackCount = WorldScript.mLocalPlayer.mInventory.GetItemCount(itemID, keepStacks: true, excludeActiveTools: true);
        lEntry.SetItemEntry(itemID, lCount);
        lEntry.lastStackCount = lStackCount;
        MarkAsDirty();
        mbNetworkConfigDirty = true;
    }

    /// <summary>
    /// Cube version of SetSlot. lastStackCount stays equal to the total count, because SetCubeEntry
    /// copies it.
    /// </summary>
    public void SetSlot(int slot, ushort lCube, ushort lValue)
    {
        HotBarEntry lEntry = maEntries[CurrentTab, slot];
        int lCount = WorldScript.mLocalPlayer.mInventory.GetCubeTypeCountValue(lCube, lValue);

        lEntry.SetCubeEntry(lCube, lValue, lCount);

        MarkAsDirty();
        mbNetworkConfigDirty = true;
    }

    /// <summary>
    /// Reselecting after the write makes the builder and name label reflect the new contents
    /// immediately.
    /// </summary>
    public void SetCurrentSlot(int itemID)
    {
        SetSlot(CurrentBlock, itemID);
        SelectPlayerSlot(CurrentBlock);
    }

    public void SetCurrentSlot(ushort lCube, ushort lValue)
    {
        SetSlot(CurrentBlock, lCube, lValue);
        SelectPlayerSlot(CurrentBlock);
    }

    /// <summary>
    /// Prefers the recipe's item output; a recipe with neither an item nor a cube output changes
    /// nothing.
    /// </summary>
    public void SetCurrentSlot(CraftData lData)
    {
        if(lData.CraftableItemType >= 0)
        {
            SetCurrentSlot(lData.CraftableItemType);
        }
        else if(lData.CraftableCubeType != BlockType.BlockTypeNull)
        {
            SetCurrentSlot(lData.CraftableCubeType, lData.CraftableCubeValue);
        }
    }

    /// <summary>
    /// Refreshes counts and states for the current tab only. Empty entries get zero counts and stay
    /// Empty through UpdateState. The trailing MarkAsDirty makes the same Update frame redraw
    /// icons.
    /// </summary>
    void UpdateContent()
    {
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            HotBarEntry lEntry = maEntries[CurrentTab, i];

            int lCount = 0, lStackCount = 0;
            if (lEntry.itemType >= 0)
            {
                lCount = WorldScript.mLocalPlayer.mInventory.GetItemCount(lEntry.itemType);
                lStackCount = WorldScript.mLocalPlayer.mInventory.GetItemCount(lEntry.itemType, keepStacks: true, excludeActiveTools: true);
            }
            else if (lEntry.cubeType != BlockType.BlockTypeNull)
            {
                lCount = WorldScript.mLocalPlayer.mInventory.GetCubeTypeCountValue(lEntry.cubeType, lEntry.cubeValue);
                lStackCount = WorldScript.mLocalPlayer.mInventory.GetCubeTypeCountValue(lEntry.cubeType, lEntry.cubeValue, keepStacks: true, excludeActiveTools: true);
            }

            lEntry.count = lCount;
            lEntry.lastStackCount = lStackCount;
            lEntry.UpdateState();
        }

        MarkAsDirty();
    }

    /// <summary>
    /// UpdatePendingPreviews checks UIManager.HotBarShown itself, so on Show it reattaches ready
    /// meshes and on Hide it deactivates every preview object.
    /// </summary>
    void Show()
    {
        UpdatePendingPreviews();
        HotBar.SetActive(true);
    }

    void Hide()
    {
        UpdatePendingPreviews();
        HotBar.SetActive(false);
    }

    /// <summary>
    /// Drops the message if a change is already pending, or if the current message has more than 5
    /// seconds left. For example, a request with 4 seconds left is accepted and one with 6 seconds
    /// left is ignored. Accepted messages are typed only after the old text has been erased.
    /// </summary>
    public void SetARTHERString( string lString, float lrRemainTime )
    {
        if( mbStringDirty) { return; }
        if (mrARTHERTextTimer > 5.0f) { return; }
        mNextString = lString;
        mrARTHERTextTimer = lrRemainTime;
        mbStringDirty = true;
        AudioHUDManager.instance.Play(AudioHUDManager.instance.ARTHER_Message_New, 1.0f, 1.0f);
    }

    /// <summary>
    /// Runs every frame while the hotbar is shown and moves through three phases: erase the old
    /// text, type the new one, then erase it once the timer runs out.
    /// </summary>
    public void UpdateARTHERString()
    {
        if (!UIManager.HotBarShown)
        {
            return;
        }
        
        // The bar moves by the gap times deltaTime, so it closes a share of the gap each frame.
        // For example, a gap of 0.5 at a deltaTime of 0.02 moves it 0.01. The colour heads to
        // white while the gap exceeds 0.0125 and to grey otherwise.
        float lPercent = ARTHERPetSurvival.instance.mrCurrentPower / ARTHERPetSurvival.instance.mrMaxPower;
        float lDiff = lPercent - ARTHER_Power.fillAmount;
        if(lDiff > 0.0125f || lDiff < -0.0125f)
        {
            UIManager.ForceNGUIUpdate = 0.1f;
            ARTHER_Power.color = Color.LerpUnclamped(ARTHER_Power.color, Color.white, 0.1f);
        }
        else
        {
            ARTHER_Power.color = Color.LerpUnclamped(ARTHER_Power.color, new Color( 0.5f, 0.5f, 0.5f ), 0.1f);
        }

        ARTHER_Power.fillAmount += lDiff * Time.deltaTime;

        if (ARTHER_Readout.isActiveAndEnabled)
        {
            UIManager.ForceNGUIUpdate = 0.1f;
        }

        // While a change is pending, up to 5 characters are removed per frame: 4, then 1 before
        // returning. For example, 12 characters go to 7, then 2, then 1, then 0 over four frames,
        // and on the fifth frame the new string becomes current. It then falls through so typing
        // can start in that same frame.
        if (mbStringDirty)
        {
            if (ARTHER_Readout.text.Length >= 4)
            {
                ARTHER_Readout.text = ARTHER_Readout.text.Remove(ARTHER_Readout.text.Length - 4);
            }

            if (ARTHER_Readout.text.Length >= 1)
            {
                ARTHER_Readout.text = ARTHER_Readout.text.Remove(ARTHER_Readout.text.Length - 1);
                AudioHUDManager.instance.Play(AudioHUDManager.instance.ARTHER_Message_Remove, 0.125f, 1.0f);
                return;
            }
            else
            {
                mARTHERText = mNextString;
                mbStringDirty = false;
                ARTHER_Readout.enabled = true;
            }
        }

        // Once the timer passes zero, one character is removed per frame, and the readout is
        // disabled when the text is empty.
        mrARTHERTextTimer -= Time.deltaTime;
        if(mrARTHERTextTimer < 0.0f)
        {
            if(ARTHER_Readout.text.Length >= 1)
            {
                ARTHER_Readout.text = ARTHER_Readout.text.Remove(ARTHER_Readout.text.Length - 1);
                AudioHUDManager.instance.Play(AudioHUDManager.instance.ARTHER_Message_Remove, 0.125f, 1.0f);
            }
            else
            {
                ARTHER_Readout.enabled = false;
            }
            return;
        }

        // Types one more character per frame as a prefix of mARTHERText, with a sound at a
        // slightly random pitch.
        if(ARTHER_Readout.text.Length < mARTHERText.Length)
        {
            AudioHUDManager.instance.Play(AudioHUDManager.instance.ARTHER_Message_Add, 0.075f, UnityEngine.Random.Range(0.9f, 1.1f));
            ARTHER_Readout.text = mARTHERText.Substring(0, ARTHER_Readout.text.Length + 1);
            return;
        }
    }

    /// <summary>
    /// Until initialisation completes this only retries Initialise. Afterwards the order is:
    /// visibility, readout, tab keys, label, counts, icons, previews, then slot input and highlight
    /// animation.
    /// </summary>
    void Update()
    {
        if(!mbInited)
        {
            Initialise();
            return;
        }

        if(!UIManager.HotBarShown && HotBar.activeSelf)
        {
            Hide();
        }

        if(UIManager.HotBarShown && !HotBar.activeSelf)
        {
            Show();
        }

        UpdateARTHERString();

        UpdateCurrentTab();

        // Block Name
        if (mbCurrentBlockLabelDirty)
        {
            if (string.IsNullOrEmpty(mbCurrentBlockLabelText))
            {
                mCurrentBlockNameLabel.gameObject.SetActive(false);
            }
            else
            {
                mCurrentBlockNameLabel.gameObject.SetActive(true);
                mCurrentBlockNameLabel.text = mbCurrentBlockLabelText;
                mCurrentBlockNameLabel.color = HotBarManager.BlockNameColor;
                mBlockNameTimer = 0.0f;
            }
            mbCurrentBlockLabelDirty = false;
        }

        // The label stays opaque for 10 seconds, fades linearly until 13.5 seconds, then hides.
        // For example, at 11.75 seconds alpha is 1 minus 0.5, which is 0.5.
        if (mCurrentBlockNameLabel.cachedGameObject.activeSelf)
        {
            if (mBlockNameTimer >= 10.0f)
            {
                if (mBlockNameTimer <= 13.5f)
                {
                    float alpha = (mBlockNameTimer - 10.0f) / 3.5f;
                    Color lColour = mCurrentBlockNameLabel.color;
                    lColour.a = 1.0f - alpha;
                    mCurrentBlockNameLabel.color = lColour;
                    UIManager.ForceNGUIUpdate = 0.1f;
                }
                else
                {
                    mCurrentBlockNameLabel.cachedGameObject.SetActive(false);
                }
            }
            mBlockNameTimer += Time.deltaTime;
        }

        //Block Contents
        if (mbContentDirty)
        {
            UpdateContent();
            mbContentDirty = false;
        }

        // Block Icons
        if (mbBlocksDirty)
        {
            // The flag is cleared before the loop; anything that marks it during the loop
            // schedules another redraw.
            mbBlocksDirty = false;
            for (int i = 0; i < NUM_SLOTS; i++)
            {
                HotBarEntry lEntry = maEntries[CurrentTab, i];

                // An empty slot shows the empty sprite and gives its custom preview back to the
                // manager.
                if(lEntry.state == HotBarEntryState.Empty)
                {
                    maSlotBlock[i].spriteName = "empty";
                    maSlotCount[i].text = "0";
                    maBlockPreviewObjects[i].SetActive(false);
                    maSlotBlock[i].enabled = true;

                    CustomObjectPreview lPreview = maBlockPreviews[i];
                    if (lPreview != null)
                    {
                        CustomObjectPreviewManager.instance.ClearPreview(lPreview);
                        maBlockPreviews[i] = null;
                    }
                    continue;
                }

                maSlotBlock[i].fillAmount = 1.0f;

                if(lEntry.itemType >= 0)
                {
                    SetHotBarSlotItem(i, lEntry.itemType);
                }
                else if(lEntry.cubeType != BlockType.BlockTypeNull)
                {
                    // Custom cubes use a rendered design preview; all other cubes use a terrain
                    // icon.
                    if (CubeHelper.IsCustom(lEntry.cubeType))
                    {
                        SetHotBarSlotCustom(i, lEntry.cubeType);
                    }
                    else
                    {
                        SetHotBarSlotCube(i, lEntry.cubeType, lEntry.cubeValue);
                    }
                }

                // Counts below 1000 are shown as they are. Larger counts are shown in thousands
                // with one decimal and a k, capped at 99.0k. For example, 12340 shows 12.3k and
                // 250000 shows 99.0k.
                int validCount = lEntry.count;
                if (validCount > 0)
                {
                    maSlotCount[i].gameObject.SetActive(true);
                    if (validCount < 1000)
                    {
                        maSlotCount[i].text = validCount.ToString();
                    }
                    else
                    {
                        float format = validCount / 1000f;
                        if (format > 99.0f)
                        {
                            format = 99.0f;
                        }

                        maSlotCount[i].text = format.ToString("F1") + "k";
                    }
                }
                else
                {
                    maSlotCount[i].text = "0";
                }
            }
        }

        // Retries slots whose custom mesh was not ready yet.
        if (mbHasDirtyPreviews)
        {
            UpdatePendingPreviews();
        }

        if (mbDesignsChanged)
        {
            // Handles one queued design per frame.
            UpdateChangedDesigns();
        }

        // Typing into a text field or the console blocks hotbar hotkeys. Everything above still
        // runs.
        if (UIManager.mbEditingTextField || Console.IsOpen)
        {
            return;
        }

        // Allow Selection
        if ( UIManager.AllowInteracting || UIManager.IsInventoryShown() || UIManager.instance.BlockSelectPanel.activeSelf)
        {
            if (Input.GetKeyDown(KeyCode.Alpha1))
            {
                SelectPlayerSlot(0);
            }

            if (Input.GetKeyDown(KeyCode.Alpha2))
            {
                SelectPlayerSlot(1);
            }

            if (Input.GetKeyDown(KeyCode.Alpha3))
            {
                SelectPlayerSlot(2);
            }

            if (Input.GetKeyDown(KeyCode.Alpha4))
            {
                SelectPlayerSlot(3);
            }

            if (Input.GetKeyDown(KeyCode.Alpha5))
            {
                SelectPlayerSlot(4);
            }

            if (Input.GetKeyDown(KeyCode.Alpha6))
            {
                SelectPlayerSlot(5);
            }

            if (Input.GetKeyDown(KeyCode.Alpha7))
            {
                SelectPlayerSlot(6);
            }

            if (Input.GetKeyDown(KeyCode.Alpha8))
            {
                SelectPlayerSlot(7);
            }

            if (Input.GetKeyDown(KeyCode.Alpha9))
            {
                SelectPlayerSlot(8);
            }

            if (Input.GetKeyDown(KeyCode.Alpha0))
            {
                SelectPlayerSlot(9);
            }


            // Steps forward without Shift or Ctrl, since Ctrl plus scroll changes tabs in
            // UpdateCurrentTab. Past slot 9 it wraps to slot 0 of the next tab, so tab 6 slot 9
            // becomes tab 0 slot 0. ChangeCurrentTab then reselects the slot.
            if (Input.GetButtonDown("Next Hotbar Item") || Input.GetAxis("Mouse ScrollWheel") < 0.0f)
            {
                if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.LeftControl))
                {
                    UIManager.ForceNGUIUpdate = 1.0f;
                    CurrentBlock++;
                    if (CurrentBlock >= NUM_SLOTS)
                    {
                        CurrentBlock = 0;
                        int lNextTab = CurrentTab + 1;
                        if (lNextTab >= NUM_TABS)
                        {
                            lNextTab = 0;
                        }
                        ChangeCurrentTab(lNextTab);
                    }
                    else
                    {
                        SelectPlayerSlot(CurrentBlock);
                    }
                }
            }

            // Mirror of the forward step: before slot 0 it wraps to slot 9 of the previous tab, so
            // tab 0 slot 0 becomes tab 6 slot 9.
            if (Input.GetButtonDown("Previous Hotbar Item") || Input.GetAxis("Mouse ScrollWheel") > 0.0f)
            {
                if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.LeftControl))
                {
                    UIManager.ForceNGUIUpdate = 1.0f;
                    CurrentBlock--;
                    if (CurrentBlock < 0)
                    {
                        CurrentBlock = NUM_SLOTS - 1;
                        int lPrevTab = CurrentTab - 1;
                        if (lPrevTab < 0)
                        {
                            lPrevTab = NUM_TABS - 1;
                        }
                        ChangeCurrentTab(lPrevTab);
                    }
                    else
                    {
                        SelectPlayerSlot(CurrentBlock);
                    }
                }
            }
        }

        // The selected slot's highlight grows by 8 per second, while the others shrink by a factor
        // of 0.75 per frame, not per second.
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            maSlotBlock[i].fillAmount += Time.deltaTime;

            if (i == CurrentBlock && !mbBlockSampled)
            {
                maSlotHighlight[i].fillAmount += Time.deltaTime * 8.0f;
            }
            else
            {
                maSlotHighlight[i].fillAmount *= 0.75f;
            }
        }
    }

    /// <summary>
    /// Frees any custom preview held by the slot, hides its 3D object and shows the item's sprite.
    /// The sprite falls back to unknown when the item registry has no entry.
    /// </summary>
    private void SetHotBarSlotItem(int i, int itemType)
    {
        CustomObjectPreview lPreview = maBlockPreviews[i];
        if (lPreview != null)
        {
            CustomObjectPreviewManager.instance.ClearPreview(lPreview);
            maBlockPreviews[i] = null;
        }
        if (i > maBlockPreviewObjects.Length)
        {
            Debug.LogError("Error, SetHotBarSlotItem got slot " + i + " but maBlockPreviewObjects was " + maBlockPreviewObjects.Length);
            return;
        }
        if (i > maSlotBlock.Length)
        {
            Debug.LogError("Error, SetHotBarSlotItem got slot " + i + " but maSlotBlock was " + maSlotBlock.Length);
            return;
        }

        maBlockPreviewObjects[i].SetActive(false);
        maSlotBlock[i].enabled = true;

        var lEntry = ItemEntry.mEntries[itemType];
        string lSpriteName = "unknown";
        if (lEntry != null)
        {
            lSpriteName = lEntry.Sprite;
        }
        else
        {
            Debug.LogWarning("Unknown item " + itemType + " in SurvivalHotBarManager!");
        }

        Util.SetNGUIIcon(maSlotBlock[i], lSpriteName);
        maSlotBlock[i].color = Color.white;
    }

    /// <summary>
    /// Requests a new preview only when the slot has none or one for another design, showing a
    /// placeholder sprite until UpdatePendingPreviews swaps in the mesh. An existing preview for
    /// the same design is left untouched. A cube with no design gets the placeholder tinted red.
    /// </summary>
    private void SetHotBarSlotCustom(int i, ushort lCube)
    {
        CustomObjectDesign lDesign = CustomObjectManager.instance.GetDesignFromCube(lCube);
        if (lDesign != null)
        {
            CustomObjectPreview lPreview = maBlockPreviews[i];
            if (lPreview == null || lPreview.mDesign != lDesign)
            {
                if (lPreview != null)
                {
                    CustomObjectPreviewManager.instance.ClearPreview(lPreview);
                }
                lPreview = CustomObjectPreviewManager.instance.GetPreview(lDesign);
                maBlockPreviews[i] = lPreview;

                maBlockPreviewObjects[i].SetActive(false);
                maSlotBlock[i].enabled = true;
                maSlotBlock[i].spriteName = "Workshop Placement";
                maSlotBlock[i].color = Color.white;
                mbHasDirtyPreviews = true;
            }
        }
        else
        {
            maSlotBlock[i].spriteName = "Workshop Placement";
            maSlotBlock[i].color = Color.red;
        }
    }

    /// <summary>
    /// Frees any custom preview and shows the terrain icon. Unresearched cubes show Unknown, and
    /// colourisable cubes are tinted from their value.
    /// </summary>
    private void SetHotBarSlotCube(int i, ushort lCube, ushort lValue)
    {
        CustomObjectPreview lPreview = maBlockPreviews[i];
        if (lPreview != null)
        {
            CustomObjectPreviewManager.instance.ClearPreview(lPreview);
            maBlockPreviews[i] = null;
        }

        maBlockPreviewObjects[i].SetActive(false);
        maSlotBlock[i].enabled = true;
        string lIconName = TerrainData.GetIconNameForValue(lCube, lValue);

        if (!WorldScript.mLocalPlayer.mResearch.IsKnown(lCube, lValue))
        {
            lIconName = "Unknown";
        }
        Util.SetNGUIIcon(maSlotBlock[i], lIconName);

        Color lColour = Color.white;
        if (CubeHelper.IsColorised(lCube))
        {
            lColour = PlayerPainter.FromValue(lValue);
        }

        maSlotBlock[i].color = lColour;
    }

    void FixedUpdate()
    {
    }

    /// <summary>
    /// While the hotbar is hidden, every preview object is deactivated and the pending flag ends up
    /// cleared; Show calls this again. Otherwise each slot is checked in order. A design that is
    /// neither initialised nor backed by a file gets a red placeholder. A transient preview mesh is
    /// used first, then the design's own mesh. A slot with neither keeps the flag set so it is
    /// retried next frame. Each result is mirrored into the block select panel when that panel is
    /// enabled.
    /// </summary>
    void UpdatePendingPreviews()
    {
        bool lbStillPending = false;
        for (int i = 0; i < NUM_SLOTS; ++i)
        {
            if (!UIManager.HotBarShown)
            {
                GameObject lBlockObject = maBlockPreviewObjects[i];
                lBlockObject.SetActive(false);
                continue;
            }

            CustomObjectPreview lPreview = maBlockPreviews[i];
            if (lPreview != null)
            {
                if (!lPreview.mDesign.mbInited && lPreview.mDesign.mFileName == null)
                {
                    // Set Hotbar icon to show as unavailable custom object
                    maBlockPreviewObjects[i].SetActive(false);
                    maSlotBlock[i].enabled = true;
                    maSlotBlock[i].spriteName = "Workshop Placement";
                    maSlotBlock[i].color = Color.red;

                    // Blockpicker icon
                    if (BlockSelectPanel.instance.enabled)
                    {
                        BlockSelectPanel.instance.maSlotPreviewObjects[i].SetActive(false);
                        BlockSelectPanel.instance.maSlotBlock[i].enabled = true;
                        BlockSelectPanel.instance.maSlotBlock[i].spriteName = "Workshop Placement";
                        BlockSelectPanel.instance.maSlotBlock[i].color = Color.red;
                    }
                    continue;
                }

                if (lPreview.mbHasTransientMesh)
                {
                    GameObject lBlockObject = maBlockPreviewObjects[i];
                    lBlockObject.SetActive(true);
                    maSlotBlock[i].enabled = false;
                    lBlockObject.GetComponent<MeshFilter>().mesh = lPreview.mTransientMeshes[0];
                    lBlockObject.GetComponent<MeshRenderer>().material = lPreview.mTransientMaterials[0];

                    // Blockpicker icon
                    if (BlockSelectPanel.instance.enabled)
                    {
                        lBlockObject = BlockSelectPanel.instance.maSlotPreviewObjects[i];
                        lBlockObject.SetActive(true);
                        BlockSelectPanel.instance.maSlotBlock[i].enabled = false;
                        lBlockObject.GetComponent<MeshFilter>().mesh = lPreview.mTransientMeshes[0];
                        lBlockObject.GetComponent<MeshRenderer>().material = lPreview.mTransientMaterials[0];
                    }

                    Debug.Log("Preview mesh ready for design " + lPreview.mDesign.mName + " in slot " + i);
                }
                else if(lPreview.mDesign.mbHasMesh)
                {
                    GameObject lBlockObject = maBlockPreviewObjects[i];
                    lBlockObject.SetActive(true);
                    maSlotBlock[i].enabled = false;
                    lBlockObject.GetComponent<MeshFilter>().mesh = lPreview.mDesign.mDynamicMeshes[0];
                    lBlockObject.GetComponent<MeshRenderer>().material = lPreview.mDesign.mDynamicMaterials[0];

                    // Blockpicker icon
                    if (BlockSelectPanel.instance.enabled)
                    {
                        lBlockObject = BlockSelectPanel.instance.maSlotPreviewObjects[i];
                        lBlockObject.SetActive(true);
                        BlockSelectPanel.instance.maSlotBlock[i].enabled = false;
                        lBlockObject.GetComponent<MeshFilter>().mesh = lPreview.mDesign.mDynamicMeshes[0];
                        lBlockObject.GetComponent<MeshRenderer>().material = lPreview.mDesign.mDynamicMaterials[0];
                    }

                    Debug.Log("Preview mesh ready for design " + lPreview.mDesign.mName + " in slot " + i);
                }
                else
                {
                    lbStillPending = true;
                }
            }
        }

        mbHasDirtyPreviews = lbStillPending;
    }

    /// <summary>
    /// Handles at most one design per call. The flag drops only once the queue is empty.
    /// </summary>
    void UpdateChangedDesigns()
    {
        CustomObjectDesign lDirtyDesign;
        if (mChangedDesigns.Count > 0 && mChangedDesigns.TryDequeue(out lDirtyDesign))
        {
            RerenderPreview(lDirtyDesign);
        }

        if (mChangedDesigns.Count == 0)
        {
            mbDesignsChanged = false;
        }
    }

    /// <summary>
    /// Forces a new render and reassigns the mesh for every slot showing this design through a
    /// transient mesh, mirrored into the block select panel.
    /// </summary>
    private void RerenderPreview(CustomObjectDesign design)
    {
        for (int i = 0; i < NUM_SLOTS; ++i)
        {
            CustomObjectPreview lPreview = maBlockPreviews[i];
            if (lPreview != null && lPreview.mDesign == design && lPreview.mbHasTransientMesh)
            {
                CustomObjectPreviewManager.instance.ForceRender(lPreview);

                GameObject lBlockObject = maBlockPreviewObjects[i];
                lBlockObject.SetActive(true);
                maSlotBlock[i].enabled = false;
                lBlockObject.GetComponent<MeshFilter>().mesh = lPreview.mTransientMeshes[0];
                lBlockObject.GetComponent<MeshRenderer>().material = lPreview.mTransientMaterials[0];

                // Blockpicker icon
                if (BlockSelectPanel.instance.enabled)
                {
                    lBlockObject = BlockSelectPanel.instance.maSlotPreviewObjects[i];
                    lBlockObject.SetActive(true);
                    BlockSelectPanel.instance.maSlotBlock[i].enabled = false;
                    lBlockObject.GetComponent<MeshFilter>().mesh = lPreview.mTransientMeshes[0];
                    lBlockObject.GetComponent<MeshRenderer>().material = lPreview.mTransientMaterials[0];
                }
            }
        }
    }

    /// <summary>
    /// Enqueues the design once per matching slot, so a design in three slots is queued three times
    /// and rerendered on three frames.
    /// </summary>
    public void UpdatePreview(CustomObjectDesign design)
    {
        for (int i = 0; i < NUM_SLOTS; ++i)
        {
            CustomObjectPreview lPreview = maBlockPreviews[i];
            if (lPreview != null && lPreview.mDesign == design && lPreview.mbHasTransientMesh)
            {
                mChangedDesigns.Enqueue(design);
                mbDesignsChanged = true;
            }
        }
    }

    public HotBarEntry GetCurrentHotBarEntry()
    {
        if (maEntries == null) { return null; }
        return maEntries[CurrentTab, CurrentBlock];
    }

    /// <summary>
    /// Selects a slot on the current tab and hands its cube or item to the builder, or a null block
    /// when the slot is empty. It also shows the contents' name. An entry with a non-Empty state
    /// but no contents is cleared, and the resulting empty name hides the label.
    /// </summary>
    void SelectPlayerSlot(int slot)
    {
        UIManager.ForceNGUIUpdate = 1.0f;
        mbBlockSampled = false;
        CurrentBlock = slot;

        var lEntry = maEntries[CurrentTab, CurrentBlock];

        if (BlockSelectPanel.instance.enabled)
        {
            BlockSelectPanel.instance.MarkHotbarCopyDirty();
        }

        if (lEntry.state != HotBarEntryState.Empty)
        {
            string lBlockName = string.Empty;

            if (lEntry.cubeType != BlockType.BlockTypeNull)
            {
                WorldScript.instance.localPlayerInstance.mBuilder.SetBuildBlock(lEntry.cubeType, lEntry.cubeValue);
                lBlockName = WorldScript.mLocalPlayer.GetCubeName(lEntry.cubeType, lEntry.cubeValue);
            }
            else if(lEntry.itemType >= 0)
            {
                lBlockName = ItemManager.GetItemName(lEntry.itemType);
                WorldScript.instance.localPlayerInstance.mBuilder.SetBuildBlock(BlockType.BlockTypeNull, 0, lEntry.itemType);
            }
            else
            {
                Debug.LogWarning("HotBarEntry was empty, but wasn't in empty state!");
                lEntry.ClearEntry();
            }

            SetCurrentBlockLabel(lBlockName);
        }
        else
        {
            WorldScript.instance.localPlayerInstance.mBuilder.SetBuildBlock(BlockType.BlockTypeNull, 0);
        }
    }

    /// <summary>
    /// F1 to F7 jump to a tab, and Ctrl plus scroll cycles with wraparound. If several F keys are
    /// pressed in one frame, the highest one wins. ChangeCurrentTab is called every frame and does
    /// nothing when the tab is unchanged.
    /// </summary>
    void UpdateCurrentTab()
    {
        if ( !UIManager.AllowInteracting && !UIManager.IsInventoryShown() && !UIManager.instance.BlockSelectPanel.activeSelf)
        {
            return;
        }

        int lNextTab = CurrentTab;

        if (Input.GetKeyDown(KeyCode.F1))
        {
            lNextTab = 0;
        }

        if (Input.GetKeyDown(KeyCode.F2))
        {
            lNextTab = 1;
        }

        if (Input.GetKeyDown(KeyCode.F3))
        {
            lNextTab = 2;
        }

        if (Input.GetKeyDown(KeyCode.F4))
        {
            lNextTab = 3;
        }

        if (Input.GetKeyDown(KeyCode.F5))
        {
            lNextTab = 4;
        }

        if (Input.GetKeyDown(KeyCode.F6))
        {
            lNextTab = 5;
        }

        if (Input.GetKeyDown(KeyCode.F7))
        {
            lNextTab = 6;
        }

        if (Input.GetAxis("Mouse ScrollWheel") < 0.0f && Input.GetKey(KeyCode.LeftControl))
        {
            lNextTab++;
            if (lNextTab > NUM_TABS - 1)
            {
                lNextTab = 0;
            }
        }

        if (Input.GetAxis("Mouse ScrollWheel") > 0.0f && Input.GetKey(KeyCode.LeftControl))
        {
            lNextTab--;
            if (lNextTab < 0)
            {
                lNextTab = NUM_TABS - 1;
            }
        }

        ChangeCurrentTab(lNextTab);
    }

    /// <summary>
    /// Swaps the active tab object, tells the block select panel, and schedules a count refresh.
    /// The slot index is kept, and reselecting it sends the new tab's contents to the builder.
    /// </summary>
    void ChangeCurrentTab(int newTab)
    {
        if (newTab != CurrentTab)
        {
            maTabObjects[newTab].SetActive(true);
            maTabObjects[CurrentTab].SetActive(false);
            CurrentTab = newTab;

            if (BlockSelectPanel.instance.enabled)
            {
                BlockSelectPanel.instance.SetHotBarTab(CurrentTab);
            }

            mbContentDirty = true;
            SelectPlayerSlot(CurrentBlock);
        }
    }

    /// <summary>
    /// Only items with an ItemAction are added. The item is skipped if it already sits in any tab,
    /// and otherwise placed in the first Empty slot in tab-then-slot order. The state is set to
    /// Normal directly, without UpdateState. Counts are refreshed only when that tab is current,
    /// and no settings save is scheduled.
    /// </summary>
    public void AttemptAdd(int itemType)
    {
        var lItem = ItemEntry.mEntries[itemType];
        if (lItem.ItemAction == ItemActions.None)
        {
            // Not usable in this kind of hotbar.
            return;
        }

        HotBarEntry lEmptySlot = null;
        int lTabIndex = 0;

        for (int j = 0; j < NUM_TABS; j++)
        {
            for (int i = 0; i < NUM_SLOTS; i++)
            {
                HotBarEntry lEntry = maEntries[j, i];
                if (lEntry.itemType == itemType)
                {
                    // Already on the hotbar
                    return;
                }

                if (lEmptySlot == null && lEntry.state == HotBarEntryState.Empty)
                {
                    lTabIndex = j;
                    lEmptySlot = lEntry;
                }
            }
        }

        if(lEmptySlot == null)
        {
            return;
        }

        lEmptySlot.itemType = itemType;
        lEmptySlot.cubeType = BlockType.BlockTypeNull;
        lEmptySlot.cubeValue = 0;
        lEmptySlot.state = HotBarEntryState.Normal;

        if(lTabIndex == CurrentTab)
        {
            MarkContentDirty();
        }
    }

    /// <summary>
    /// Cube version of AttemptAdd with no action check. Any slot with the same type and value
    /// counts as already present. A full bar only logs.
    /// </summary>
    public void AttemptAdd(ushort lType, ushort lValue)
    {
        HotBarEntry lEmptySlot = null;
        int lTabIndex = 0;

        for (int j = 0; j < NUM_TABS; j++)
        {
            for (int i = 0; i < NUM_SLOTS; i++)
            {
                HotBarEntry lEntry = maEntries[j, i];
                if (lEntry.cubeType == lType && lEntry.cubeValue == lValue)
                {
                    // Already on the hotbar
                    return;
                }

                if (lEmptySlot == null && lEntry.state == HotBarEntryState.Empty)
                {
                    lEmptySlot = lEntry;
                    lTabIndex = j;
                }
            }
        }

        if(lEmptySlot == null)
        {
            Debug.Log("Didn't add to hotbar, full");
            return;
        }

        lEmptySlot.itemType = -1;
        lEmptySlot.cubeType = lType;
        lEmptySlot.cubeValue = lValue;
        lEmptySlot.state = HotBarEntryState.Normal;
        Debug.Log("added " + TerrainData.GetNameForValue(lType, lValue) + " to hotbar");

        if(lTabIndex == CurrentTab)
        {
            MarkContentDirty();
        }
    }

    /// <summary>
    /// Strips the Hotbar_Slot prefix and _Collider suffix, then converts the 1-based number to a
    /// 0-based index. For example, Hotbar_Slot10_Collider gives 10, then 9. Names in any other form
    /// make Substring or int.Parse throw.
    /// </summary>
    int GetIndex(string name)
    {
        return int.Parse(name.Substring("Hotbar_Slot".Length, name.Length - "Hotbar_Slot".Length - "_Collider".Length)) - 1;
    }

    public void ButtonClicked(string name)
    {
        Debug.Log("Hotbar clicked " + name);
        var lIndex = GetIndex(name);
        SelectPlayerSlot(lIndex);

    }

    /// <summary>
    /// Clears the slot on the current tab and reselects it if it is the selected one, so the
    /// builder drops it. It also schedules a settings save and flags the network config.
    /// </summary>
    public void RightClicked(string name)
    {
        var lIndex = GetIndex(name);
        HotBarEntry lEntry = maEntries[CurrentTab, lIndex];
        lEntry.ClearEntry();
        mbContentDirty = true;
        if (lIndex == CurrentBlock)
        {
            SelectPlayerSlot(lIndex);
        }

        if (WorldScript.mLocalPlayer != null && WorldScript.mLocalPlayer.mSettings != null)
        {
            WorldScript.mLocalPlayer.mSettings.MarkDirtyDelayed(5);
        }
        mbNetworkConfigDirty = true;
    }

    public void MiddleClicked(string name)
    {
    }

    /// <summary>
    /// Records the hovered slot for the handbook handler and shows its name. An empty slot leaves
    /// the label unchanged.
    /// </summary>
    public void ButtonEnter(string name)
    {
        mHoverButton = name;
        var lIndex = GetIndex(name);
        HotBarEntry lEntry = maEntries[CurrentTab, lIndex];
        if (lEntry.state != HotBarEntryState.Empty)
        {
            string text;
            if (lEntry.cubeType != BlockType.BlockTypeNull)
            {
                text = WorldScript.mLocalPlayer.GetCubeName(lEntry.cubeType, lEntry.cubeValue);
            }
            else
            {
                text = ItemManager.GetItemName(lEntry.itemType);
            }
            SetCurrentBlockLabel(text);
        }
    }

    public void ButtonExit(string name)
    {
        mHoverButton = null;
    }

    /// <summary>
    /// Cube stacks become cube slots and every other item becomes an item slot, with counts taken
    /// from the inventory. The slot is reselected when it is the current one.
    /// </summary>
    public void DragEnd(string name, ItemBase item)
    {
        int lIndex = GetIndex(name);
        if (item.mType == ItemType.ItemCubeStack)
        {
            var lStack = item as ItemCubeStack;
            SetSlot(lIndex, lStack.mCubeType, lStack.mCubeValue);
        }
        else
        {
            SetSlot(lIndex, item.mnItemID);
        }

        if (lIndex == CurrentBlock)
        {
            SelectPlayerSlot(CurrentBlock);
        }
    }

}
