/*
 * Keeps a hotbar of 7 tabs by 10 slots, each holding a cube type and value in static arrays, and
 * draws the current tab's slots on screen. Start fills the arrays from saved player settings or
 * from the terrain table, finds every UI object by name, and needs terrain data to be loaded
 * already. Code that changes slots only marks the arrays dirty, and the next Update redraws the
 * ten slots once, swapping custom-object previews as needed. Selecting a slot hands its cube and
 * value to the local player's builder and shows the block name, which later fades out. Custom
 * previews are polled each frame until their meshes are ready, and design changes queued by
 * UpdatePreview are rerendered one per frame.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

public class HotBarManager : MonoBehaviour
{
    /// <summary>
    /// Both arrays are sized by these constants, but the seven tab objects and ten slot objects are
    /// looked up by hard-coded names, so changing a count also needs matching scene objects and
    /// edits to the unrolled Find lists.
    /// </summary>
    public const int NUM_TABS = 7;
    public const int NUM_SLOTS = 10;

    /// <summary>
    /// Set in Awake and cleared by CleanUp.
    /// </summary>
    public static HotBarManager instance;
    /// <summary>
    /// Becomes true only at the very end of Start, so any exception during setup leaves it false;
    /// CleanUp resets it.
    /// </summary>
    public static bool mbInited = false;

    /// <summary>
    /// After a name is set, the label stays fully opaque for 10 seconds, fades linearly to
    /// transparent by 13.5 seconds, and is then hidden.
    /// </summary>
    public const float BLOCK_TIMER_START_FADE = 10f;
    public const float BLOCK_TIMER_END_FADE = 13.5f;
    public static Color BlockNameColor = Color.white;

    public GameObject HotBar;

    /// <summary>
    /// Slot collider names have the form "Hotbar_Slot" + one-based number + "_Collider"; GetIndex
    /// strips both parts to get the zero-based slot index.
    /// </summary>
    public const string SlotColliderStart = "Hotbar_Slot";
    public const string SlotColliderEnd = "_Collider";

    /// <summary>
    /// CurrentTab and CurrentBlock index the first and second dimensions of maBlocks and
    /// maBlockValues.
    /// </summary>
    public static int CurrentTab = 0;
    public static int CurrentBlock = 0;

    /// <summary>
    /// While true, the current slot's highlight shrinks instead of growing; every slot selection
    /// clears it.
    /// </summary>
    private bool mbBlockSampled;

    GameObject[] maTabObjects;

    UISprite[] maSlotBlock;
    UISprite[] maSlotHighlight;
    UILabel[] maSlotCount;
    UILabel mCurrentBlockNameLabel;


    /// <summary>
    /// Cube type per [tab, slot], where 0 is an empty slot; Update also treats -1 as empty.
    /// maBlockValues holds the matching value for each entry.
    /// </summary>
    public static int[,] maBlocks;
    public static ushort[,] maBlockValues;
    /// <summary>
    /// Set by MarkAsDirty and by tab changes; Update clears it before redrawing the current tab.
    /// </summary>
    static bool mbBlocksDirty;

    /// <summary>
    /// Set when the player edits a slot through SetCurrentSlot or DragEnd; nothing in this class
    /// clears it.
    /// </summary>
    public static bool mbNetworkConfigDirty = false;

    /// <summary>
    /// Seconds since the label was last shown; it only advances while the label is active.
    /// </summary>
    float mBlockNameTimer;

    /// <summary>
    /// These are static so SetCurrentBlockLabel can be called without an instance; Update applies
    /// the text on the next frame.
    /// </summary>
    static string mbCurrentBlockLabelText;
    static bool mbCurrentBlockLabelDirty;

    /// <summary>
    /// True while at least one slot's custom preview is unresolved; each UpdatePendingPreviews call
    /// recomputes it.
    /// </summary>
    public bool mbHasDirtyPreviews;

    /// <summary>
    /// Both arrays are indexed by slot only and describe the current tab; a tab change redraws
    /// them.
    /// </summary>
    public static CustomObjectPreview[] maBlockPreviews;
    public static GameObject[] maBlockPreviewObjects;

    bool mbDesignsChanged;
    /// <summary>
    /// Designs waiting to be rerendered; UpdatePreview adds to it and UpdateChangedDesigns removes
    /// one entry per frame.
    /// </summary>
    ConcurrentQueue<CustomObjectDesign> mChangedDesigns;

    /// <summary>
    /// Defers the redraw to the next Update, so several changes in one frame cost a single redraw.
    /// </summary>
    public static void MarkAsDirty()
    {
        mbBlocksDirty = true;
    }

    public static void SetCurrentBlockLabel(string name)
    {
        mbCurrentBlockLabelText = name;
        mbCurrentBlockLabelDirty = true;
    }

    /// <summary>
    /// Makes the current slot's highlight start shrinking in Update's per-frame loop.
    /// </summary>
    public void UpdateBlockSampled()
    {
        mbBlockSampled = true;
        UIManager.ForceNGUIUpdate = 1f;
    }

    /// <summary>
    /// GameObject.Find only returns active objects, so this turns the previews, label and every tab
    /// object back on before a search by name.
    /// </summary>
    public void SetAllObjectsActiveSoWeCanSearch()
    {
        for (int i = 0; i < NUM_SLOTS; i++)
            maBlockPreviewObjects[i].SetActive(true);
        mCurrentBlockNameLabel.gameObject.SetActive(true);
        maTabObjects[0].SetActive(true);
        maTabObjects[1].SetActive(true);
        maTabObjects[2].SetActive(true);
        maTabObjects[3].SetActive(true);
        maTabObjects[4].SetActive(true);
        maTabObjects[5].SetActive(true);
        maTabObjects[6].SetActive(true);
    }

    /// <summary>
    /// Only the two statics and this component are reset; the static slot arrays and previews keep
    /// their contents until the next Start reallocates them.
    /// </summary>
    public void CleanUp()
    {
        instance = null;
        mbInited = false;
        Destroy(this);

        Debug.Log("Dropped creative hotbar");
    }

    void Awake()
    {
        // Runs before any Start, so instance is already set by the time Start and Update check it.
        instance = this;
    }

    void Start()
    {
        Debug.Log("*** Intialising HotBar ***");

        if (instance == null)
            Debug.LogError("Error, hotbar manager is null!");

        Debug.Log("Game mode is " + WorldScript.meGameMode);

        // Reallocated on each Start, which discards earlier contents.
        maBlocks = new int[NUM_TABS, NUM_SLOTS];
        maBlockValues = new ushort[NUM_TABS, NUM_SLOTS];

        // Construct block previews(ObjectPreview) and previews for them
        if (!TerrainData.mbEntriesLoaded)
            throw new Exception("Script started before terrain loaded. Was the prefab to instantiate enabled?");

        maBlockPreviews = new CustomObjectPreview[NUM_SLOTS];
        maBlockPreviewObjects = new GameObject[NUM_SLOTS];

        // Find the first
        maBlockPreviewObjects[0] = GameObject.Find("Hotbar Detail Block Preview Mesh");
        // The one preview mesh placed in the scene acts as the template for slot 0; the loop below
        // clones it for slots 1 to 9.
        if (maBlockPreviewObjects[0] == null)
            throw new AssertException("Could not find hotbar preview object");

        for(int i = 1; i < NUM_SLOTS; i++)
        {
            float fraction = 0.1535f;	// This is the distance between tabs, expressed as a fraction of the screen
			// We need to multiply this displacement by the number of slots
			int totalSlots = NUM_SLOTS;
			Vector3 translation = Vector3.zero;
			// Since i is always below NUM_SLOTS, the modulo leaves i unchanged, so slot i sits i *
			// 0.1535 to the right of the template; slot 3, for example, is offset by 0.4605.
			translation.x = (i % totalSlots) * fraction;

			maBlockPreviewObjects[i] = (GameObject)Instantiate(maBlockPreviewObjects[0],
                                                    maBlockPreviewObjects[0].transform.position + translation,
                                                    maBlockPreviewObjects[0].transform.rotation);

            // The clone is given the template's parent so it sits in the same UI hierarchy.
            maBlockPreviewObjects[i].transform.parent = maBlockPreviewObjects[0].transform.parent;
        }

        // Do additional setup for each previewObject
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            // The names become the template name plus 1 to 10, the template included; every
            // preview starts hidden and is shown only once a custom mesh is ready.
            maBlockPreviewObjects[i].name += (i + 1).ToString();
            maBlockPreviewObjects[i].transform.localScale = new Vector3(50, 50, 50);
            maBlockPreviewObjects[i].SetActive(false);
        }

        // Branches are tried in order: a server with a local player whose data is loaded uses
        // saved slots, any other server uses defaults, a client with loaded data uses saved slots,
        // and otherwise the arrays stay all zero (empty).
        if (WorldScript.mbIsServer && WorldScript.instance.localPlayerInstance != null && WorldScript.mLocalPlayer.mSettings.mbDataLoaded)
        {
            this.FillSavedBlocks();
        }
        else if (WorldScript.mbIsServer /* Currently dedicated and local servers get this */)
        {
            this.FillDefaultBlocks();
        }
        else if (WorldScript.mLocalPlayer.mSettings.mbDataLoaded)
        {
            this.FillSavedBlocks();
        }
        else
        {
            // Hotbar is a local only system atm, so this is an error
            Debug.LogWarning("Could not load hotbar contents, waiting on data");
        }

        // Create window
        HotBar = GameObject.Find("Hotbar_Bottom_Panel");
        if (HotBar == null)
            Debug.LogError("Can't find Hotbar_Bottom_Panel - is it disabled?");

        mCurrentBlockNameLabel = GameObject.Find("Current_Block_Label").GetComponent<UILabel>();
        // Stays hidden until the first block name is set.
        mCurrentBlockNameLabel.gameObject.SetActive(false);

        // Create tabs

        maTabObjects = new GameObject[NUM_TABS];

        maTabObjects[0] = GameObject.Find("Hotbar_Tab1");
        maTabObjects[1] = GameObject.Find("Hotbar_Tab2");
        maTabObjects[2] = GameObject.Find("Hotbar_Tab3");
        maTabObjects[3] = GameObject.Find("Hotbar_Tab4");
        maTabObjects[4] = GameObject.Find("Hotbar_Tab5");
        maTabObjects[5] = GameObject.Find("Hotbar_Tab6");
        maTabObjects[6] = GameObject.Find("Hotbar_Tab7");

        // Every tab object is hidden, then only the current tab's is shown further down; tab
        // changes keep exactly one of them active.
        maTabObjects[0].SetActive(false);
        maTabObjects[1].SetActive(false);
        maTabObjects[2].SetActive(false);
        maTabObjects[3].SetActive(false);
        maTabObjects[4].SetActive(false);
        maTabObjects[5].SetActive(false);
        maTabObjects[6].SetActive(false);

        // Create slots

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

        for (int i = 0; i < NUM_SLOTS; i++)
        {
            // Count labels start hidden and only ActivateAllReferences turns them back on.
            maSlotCount[i].gameObject.SetActive(false);
        }

        // Set the first slot to be active
        CurrentTab = 0;
        maTabObjects[CurrentTab].SetActive(true);

        // Forces a full redraw on the first Update.
        mbBlocksDirty = true;
        // Created here, so UpdatePreview would fail on a null queue if called before Start.
        mChangedDesigns = new ConcurrentQueue<CustomObjectDesign>();
        // Selects slot 0 of tab 0; if it holds a block, this already goes through the local
        // player's builder.
        this.SelectPlayerSlot(0);
        mbInited = true;

        Debug.Log("*** HotBar Initialised Ok! ***");
    }

    /// <summary>
    /// Turns on the label, every tab and each slot's count, highlight and icon sprite; unlike
    /// SetAllObjectsActiveSoWeCanSearch it leaves the preview mesh objects alone.
    /// </summary>
    public void ActivateAllReferences()
    {
        mCurrentBlockNameLabel.gameObject.SetActive(true);
        maTabObjects[0].SetActive(true);
        maTabObjects[1].SetActive(true);
        maTabObjects[2].SetActive(true);
        maTabObjects[3].SetActive(true);
        maTabObjects[4].SetActive(true);
        maTabObjects[5].SetActive(true);
        maTabObjects[6].SetActive(true);
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            maSlotCount[i].gameObject.SetActive(true);
            maSlotHighlight[i].gameObject.SetActive(true);
            maSlotBlock[i].gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Zero in both arrays marks every slot empty.
    /// </summary>
    private void ClearBlocks()
    {
        for (int tab = 0; tab < NUM_TABS; tab++)
        {
            for (int slot = 0; slot < NUM_SLOTS; slot++)
            {
                maBlocks[tab, slot] = 0;
                maBlockValues[tab, slot] = 0;
            }
        }
    }

    void FillDefaultBlocks()
    {
        // Scanning starts past value 1 and looks at each value in turn: 2, 3, 4 and so on. Hidden
        // or missing entries are skipped without using up a slot, so the loop runs until all 70
        // slots are filled.
        int blockValue = 1; // Value zero is null terrain

        // Fill every tab with terrain
        for (int tab = 0; tab < NUM_TABS; tab++)
        {
            for (int slot = 0; slot < NUM_SLOTS; /* increment in the loop */)
            {
                blockValue++;

                // The first value read is 2, since blockValue is incremented before use, so value
                // 1 never reaches a slot.
                TerrainDataEntry entry = TerrainData.mEntries[blockValue];

                if (entry == null || entry.Hidden)
                    continue;

                maBlocks[tab, slot] = blockValue;
                // Each slot stores the entry's DefaultValue, not a value chosen by the player.
                maBlockValues[tab, slot] = entry.DefaultValue;

                // Next slot
                slot++;
            }
        }
    }

    /// <summary>
    /// Copies the player's saved hotbar into both arrays. If every saved cube type is 0 and the
    /// game is in creative mode, defaults replace it; in other modes an all-empty hotbar stays
    /// empty.
    /// </summary>
    public void FillSavedBlocks()
    {
        bool bAnyItems = false;

        for (int tab = 0; tab < NUM_TABS; tab++)
        {
            for (int slot = 0; slot < NUM_SLOTS; slot++)
            {
                maBlocks[tab, slot] = WorldScript.mLocalPlayer.mSettings.maHotbarConfigCubeTypes[tab, slot];
                maBlockValues[tab, slot] = WorldScript.mLocalPlayer.mSettings.maHotbarConfigCubeValues[tab, slot];

                if (maBlocks[tab, slot] != 0)
                {
                    bAnyItems = true;
                }
            }
        }

        // If the data is unloaded then fill with defaults
        if (!bAnyItems && WorldScript.meGameMode == eGameMode.eCreative)
            FillDefaultBlocks();

        // Needed because the copy bypasses the usual slot setters, so without it the screen would
        // keep the old icons.
        MarkAsDirty();
    }

    /// <summary>
    /// Each frame this syncs the panel with HotBarShown, handles tab keys, applies and fades the
    /// name label, redraws dirty slots and previews, then reads slot input and animates the fills.
    /// UpdateCurrentTab runs before the text-field check, so F1 to F7 and Ctrl+scroll still switch
    /// tabs while typing.
    /// </summary>
    void Update()
    {
        if (instance == null)
            Debug.LogError("Error, hotbar manager is null!");

        if (!UIManager.HotBarShown)
        {
            if (HotBar.activeSelf)
                HotBar.SetActive(false);
        }
        else
        {
            if (!HotBar.activeSelf)
                HotBar.SetActive(true);
        }

        UpdateCurrentTab();

        if (mbCurrentBlockLabelDirty)
        {
            if (String.IsNullOrEmpty(mbCurrentBlockLabelText))
            {
                mCurrentBlockNameLabel.gameObject.SetActive(false);
            }
            else
            {
                mCurrentBlockNameLabel.gameObject.SetActive(true);
                mCurrentBlockNameLabel.text = mbCurrentBlockLabelText;
                mCurrentBlockNameLabel.color = BlockNameColor;
                mBlockNameTimer = 0;
            }

            mbCurrentBlockLabelDirty = false;
        }

        if (mCurrentBlockNameLabel.cachedGameObject.activeSelf)
        {
            if (mBlockNameTimer >= BLOCK_TIMER_START_FADE)
            {
                if (mBlockNameTimer <= BLOCK_TIMER_END_FADE)
                {
                    // Example: at 11.75 seconds, p = (11.75 - 10) / 3.5 = 0.5, so the alpha is
                    // 0.5.
                    float p = (mBlockNameTimer - BLOCK_TIMER_START_FADE) / (BLOCK_TIMER_END_FADE - BLOCK_TIMER_START_FADE);

                    Color c = mCurrentBlockNameLabel.color;
                    c.a = 1 - p;

                    mCurrentBlockNameLabel.color = c;
                }
                else
                {
                    mCurrentBlockNameLabel.cachedGameObject.SetActive(false);
                }
            }

            // The timer advances after the check, and a new label resets it to 0, which restarts
            // the full display time.
            mBlockNameTimer += Time.deltaTime;
        }

        if (mbBlocksDirty)
        {
            // Cleared before the loop, so anything marking dirty during the redraw schedules
            // another pass.
            mbBlocksDirty = false;
        
            for (int slot = 0; slot < NUM_SLOTS; slot++)
            {
                int cube = maBlocks[CurrentTab, slot];
                ushort value = maBlockValues[CurrentTab, slot];

                // A slot holding -1 gets full alpha and is then clamped to 0, so it is drawn as an
                // empty slot.
                if (cube == -1)
                    maSlotBlock[slot].alpha = 1;

                maSlotBlock[slot].fillAmount = 1;

                if (cube < 0)
                    cube = 0;

                // For a custom cube, a new preview is requested only when the slot has none or
                // holds one for a different design; the old one is released first and a
                // placeholder sprite is shown until the mesh is ready.
                if (CubeHelper.IsCustom(cube))
                {
                    CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube((ushort)cube);

                    if (design != null)
                    {
                        CustomObjectPreview preview = maBlockPreviews[slot];
                        if (preview == null || preview.mDesign != design)
                        {
                            if (preview != null)
                                CustomObjectPreviewManager.instance.ClearPreview(preview);

                            preview = CustomObjectPreviewManager.instance.GetPreview(design);
                            maBlockPreviews[slot] = preview;

                            maBlockPreviewObjects[slot].SetActive(false);
                            maSlotBlock[slot].enabled = true;
                            maSlotBlock[slot].spriteName = "Workshop Placement";
                            maSlotBlock[slot].color = Color.white;

                            mbHasDirtyPreviews = true;
                        }
                    }
                    else
                    {
                        // An unknown design keeps any earlier preview and shows the placeholder
                        // tinted red.
                        maSlotBlock[slot].spriteName = "Workshop Placement";
                        maSlotBlock[slot].color = Color.red;
                    }
                }
                else
                {
                    // Standard cubes release any custom preview and hide its mesh object so the
                    // icon sprite shows instead.
                    CustomObjectPreview preview = maBlockPreviews[slot];
                    if (preview != null)
                    {
                        CustomObjectPreviewManager.instance.ClearPreview(preview);
                        maBlockPreviews[slot] = null;
                    }

                    maBlockPreviewObjects[slot].SetActive(false);
                    maSlotBlock[slot].enabled = true;

                    string iconName = TerrainData.GetIconNameForValue((ushort)cube, value);
                    
                    // Slot value 0 overrides the looked-up icon name with "empty".
                    if (cube == 0)
                        iconName = "empty";
                    
                    Util.SetNGUIIcon(maSlotBlock[slot], iconName);

                    Color c = Color.white;

                    // Colourised cube types are tinted by PlayerPainter from the slot's value; all
                    // others stay white.
                    if (CubeHelper.IsColorised(cube))
                    {
                        c = PlayerPainter.FromValue(value);
                    }
                    
                    maSlotBlock[slot].color = c;
                }
            }

            // Reselects the current slot so the builder and label follow the new contents; this is
            // also how SetCurrentSlot reaches the builder.
            SelectPlayerSlot(CurrentBlock);
        }

        if (mbHasDirtyPreviews)
            UpdatePendingPreviews();

        if (mbDesignsChanged)
            UpdateChangedDesigns();

        // While a text field or the console is open, number keys and scrolling don't change slots.
        if (UIManager.mbEditingTextField || Console.IsOpen)
            return;

        // Keys 1 to 9 select slots 0 to 8 and key 0 selects slot 9.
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

        // Scrolling down or the next-item button steps forward; stepping past slot 9 wraps to slot
        // 0 of the next tab, and tab 6 wraps to tab 0. Holding Shift or Ctrl skips this, and
        // Ctrl+scroll is handled as a tab change in UpdateCurrentTab.
        if (Input.GetAxis("Mouse ScrollWheel") < 0f || Input.GetButtonDown("Next Hotbar Item")) // forward
        {
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.LeftControl)) // Don't mess with tooltip zoom
            {
                UIManager.ForceNGUIUpdate = 1f;

                CurrentBlock++;
                if (CurrentBlock >= NUM_SLOTS)
                {
                    CurrentBlock = 0;

                    int nextTab = CurrentTab + 1;
                    if (nextTab >= NUM_TABS)
                        nextTab = 0;

                    // CurrentBlock is already 0 here, and ChangeCurrentTab selects it in the new
                    // tab.
                    ChangeCurrentTab(nextTab);
                }
                else
                {
                    SelectPlayerSlot(CurrentBlock);
                }
            }
        }

        // Mirrors the forward case: stepping before slot 0 goes to slot 9 of the previous tab, and
        // tab 0 wraps to tab 6.
        if (Input.GetAxis("Mouse ScrollWheel") > 0f || Input.GetButtonDown("Previous Hotbar Item"))
        {
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.LeftControl)) // Don't mess with tooltip zoom
            {
                UIManager.ForceNGUIUpdate = 1f;

                CurrentBlock--;
                if (CurrentBlock < 0)
                {
                    CurrentBlock = NUM_SLOTS - 1;

                    int previousTab = CurrentTab - 1;
                    if (previousTab < 0)
                        previousTab = NUM_TABS - 1;

                    ChangeCurrentTab(previousTab);
                }
                else
                {
                    SelectPlayerSlot(CurrentBlock);
                }
            }
        }


        // Icon fills grow back each frame. The current slot's highlight grows 8 times faster
        // unless sampled, while every other highlight shrinks by a quarter per frame, so after 4
        // frames a full one is at about 0.32 and the decay depends on frame rate.
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            maSlotBlock[i].fillAmount += Time.deltaTime;

            if (i == CurrentBlock && !mbBlockSampled)
                maSlotHighlight[i].fillAmount += Time.deltaTime * 8;
            else
                maSlotHighlight[i].fillAmount *= 0.75f;
        }
    }

    void FixedUpdate()
    {
    }

    /// <summary>
    /// Writes into the current tab and slot; the builder is updated only on the next frame, when
    /// the dirty redraw reselects the slot.
    /// </summary>
    public void SetCurrentSlot(ushort lCube, ushort lValue)
    {
        maBlocks[CurrentTab, CurrentBlock] = lCube;
        maBlockValues[CurrentTab, CurrentBlock] = lValue;
        mbNetworkConfigDirty = true;
        MarkAsDirty();
    }

    /// <summary>
    /// Checks each slot's preview and takes one of four paths: a design that isn't inited and has
    /// no file name gets the red placeholder, a transient mesh is shown, the design's own first
    /// mesh is shown, or the slot stays pending. Resolved slots are handled again on every call
    /// while any other slot is still pending.
    /// </summary>
    void UpdatePendingPreviews()
    {
        bool pending = false;

        for (int i = 0; i < NUM_SLOTS; i++)
        {
            CustomObjectPreview preview = maBlockPreviews[i];
            if (preview != null)
            {
                if (!preview.mDesign.mbInited && preview.mDesign.mFileName == null)
                {
                    // It's not a local file so we can't load it
                    maBlockPreviewObjects[i].SetActive(false);
                    maSlotBlock[i].enabled = true;
                    maSlotBlock[i].spriteName = "Workshop Placement";
                    maSlotBlock[i].color = Color.red; // :(

                    // The same slot index is mirrored onto the block select panel's copy of the
                    // hotbar, but only while that panel is enabled.
                    if (BlockSelectPanel.instance.enabled)
                    {
                        BlockSelectPanel.instance.maSlotPreviewObjects[i].SetActive(false);
                        BlockSelectPanel.instance.maSlotBlock[i].enabled = true;
                        BlockSelectPanel.instance.maSlotBlock[i].spriteName = "Workshop Placement";
                        BlockSelectPanel.instance.maSlotBlock[i].color = Color.red; // :(
                    }
                }
                else if (preview.mbHasTransientMesh)
                {
                    GameObject pObject = maBlockPreviewObjects[i];
                    pObject.SetActive(true);
                    maSlotBlock[i].enabled = false;

                    pObject.GetComponent<MeshFilter>().mesh = preview.mTransientMeshes[0];
                    pObject.GetComponent<MeshRenderer>().material = preview.mTransientMaterials[0];

                    if (BlockSelectPanel.instance.enabled)
                    {
                        pObject = BlockSelectPanel.instance.maSlotPreviewObjects[i];
                        pObject.SetActive(true);
                        BlockSelectPanel.instance.maSlotBlock[i].enabled = false;

                        pObject.GetComponent<MeshFilter>().mesh = preview.mTransientMeshes[0];
                        pObject.GetComponent<MeshRenderer>().material = preview.mTransientMaterials[0];
                    }

                    Debug.Log("Preview mesh ready for design " + preview.mDesign.mName + " in slot " + i);
                }
                else if (preview.mDesign.mbHasMesh)
                {
                    GameObject pObject = maBlockPreviewObjects[i];
                    pObject.SetActive(true);
                    maSlotBlock[i].enabled = false;

                    pObject.GetComponent<MeshFilter>().mesh = preview.mDesign.mDynamicMeshes[0];
                    pObject.GetComponent<MeshRenderer>().material = preview.mDesign.mDynamicMaterials[0];

                    if (BlockSelectPanel.instance.enabled)
                    {
                        pObject = BlockSelectPanel.instance.maSlotPreviewObjects[i];
                        pObject.SetActive(true);
                        BlockSelectPanel.instance.maSlotBlock[i].enabled = false;

                        pObject.GetComponent<MeshFilter>().mesh = preview.mDesign.mDynamicMeshes[0];
                        pObject.GetComponent<MeshRenderer>().material = preview.mDesign.mDynamicMaterials[0];
                    }

                    Debug.Log("Preview mesh ready for design " + preview.mDesign.mName + " in slot " + i);
                }
                else
                {
                    pending = true;
                }
            }
        }

        // Only slots whose mesh hasn't arrived keep polling alive.
        mbHasDirtyPreviews = pending;
    }

    

    /// <summary>
    /// Rerenders at most one queued design per frame and stops being called once the queue is
    /// empty.
    /// </summary>
    void UpdateChangedDesigns()
    {
        CustomObjectDesign design;
        if (mChangedDesigns.Count > 0 && mChangedDesigns.TryDequeue(out design))
        {
            this.RerenderPreview(design);
        }
        if (mChangedDesigns.Count == 0)
        {
            mbDesignsChanged = false;
        }
    }

    /// <summary>
    /// For every slot showing this design with a transient mesh, this forces a re-render and
    /// reassigns the first mesh and material, also on the block select panel when it is enabled.
    /// </summary>
    private void RerenderPreview(CustomObjectDesign design)
    {
        if (design == null)
        {
            Debug.LogError("Attempting to rerender null design?");
            return;
        }

        for (int i = 0; i < NUM_SLOTS; i++)
        {
            CustomObjectPreview preview = maBlockPreviews[i];

            // We need to make sure that there has actually been a change.
            if (preview != null && preview.mDesign == design && preview.mbHasTransientMesh)
            {
                CustomObjectPreviewManager.instance.ForceRender(preview);
                GameObject pObject = maBlockPreviewObjects[i];
                pObject.SetActive(true);
                maSlotBlock[i].enabled = false;

                pObject.GetComponent<MeshFilter>().mesh = preview.mTransientMeshes[0];
                pObject.GetComponent<MeshRenderer>().material = preview.mTransientMaterials[0];

                if (BlockSelectPanel.instance.enabled)
                {
                    pObject = BlockSelectPanel.instance.maSlotPreviewObjects[i];
                    pObject.SetActive(true);
                    BlockSelectPanel.instance.maSlotBlock[i].enabled = false;

                    pObject.GetComponent<MeshFilter>().mesh = preview.mTransientMeshes[0];
                    pObject.GetComponent<MeshRenderer>().material = preview.mTransientMaterials[0];
                }
            }
        }
    }

    /// <summary>
    /// Enqueues the design once per matching slot, so a design in three slots is queued three times
    /// and rerendered on three frames, each pass covering all three slots.
    /// </summary>
    public void UpdatePreview(CustomObjectDesign design)
    {
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            CustomObjectPreview preview = maBlockPreviews[i];

            // We need to make sure that there has actually been a change.
            if (preview != null && preview.mDesign == design && preview.mbHasTransientMesh)
            {
                mChangedDesigns.Enqueue(design);
                mbDesignsChanged = true;
            }
        }
    }

    /// <summary>
    /// An empty slot (cube 0) changes neither the builder nor the label, so both keep showing the
    /// previous block. The slot index isn't range-checked here; callers pass 0 to 9 or a parsed
    /// collider number.
    /// </summary>
    void SelectPlayerSlot(int slot)
    {
        UIManager.ForceNGUIUpdate = 1f;
        mbBlockSampled = false;
        CurrentBlock = slot;
        ushort cube = (ushort)maBlocks[CurrentTab, CurrentBlock];
        ushort value = (ushort)maBlockValues[CurrentTab, CurrentBlock];
        // Tells the block select panel to refresh its copy of the hotbar.
        if (BlockSelectPanel.instance.enabled)
            BlockSelectPanel.instance.MarkHotbarCopyDirty();
        if (cube != 0)
        {
			WorldScript.instance.localPlayerInstance.mBuilder.SetBuildBlock(cube, value, -1);

            string name = TerrainData.GetNameForValue(cube, value);
            SetCurrentBlockLabel(name);
        }
    }

    /// <summary>
    /// F1 to F7 pick a tab directly, and Ctrl+scroll steps with wraparound; a later check in the
    /// same frame overrides an earlier one. On a change, the tab objects are swapped, the panel is
    /// told, the slots are marked dirty, and the same slot index is reselected in the new tab.
    /// </summary>
    void UpdateCurrentTab()
    {
        int newTab = CurrentTab;

        if (Input.GetKeyDown(KeyCode.F1))
        {
            newTab = 0;
        }

        if (Input.GetKeyDown(KeyCode.F2))
        {
            newTab = 1;
        }

        if (Input.GetKeyDown(KeyCode.F3))
        {
            newTab = 2;
        }

        if (Input.GetKeyDown(KeyCode.F4))
        {
            newTab = 3;
        }

        if (Input.GetKeyDown(KeyCode.F5))
        {
            newTab = 4;
        }

        if (Input.GetKeyDown(KeyCode.F6))
        {
            newTab = 5;
        }

        if (Input.GetKeyDown(KeyCode.F7))
        {
            newTab = 6;
        }

        if (Input.GetAxis("Mouse ScrollWheel") < 0 && Input.GetKey(KeyCode.LeftControl)) // forward
        {
            ++newTab;

            if (newTab >= NUM_TABS)
                newTab = 0;
        }

        if (Input.GetAxis("Mouse ScrollWheel") > 0 && Input.GetKey(KeyCode.LeftControl))
        {
            --newTab;

            if (newTab < 0)
                newTab = NUM_TABS - 1;
        }

        if (newTab != CurrentTab)
        {
            maTabObjects[newTab].SetActive(true);
            maTabObjects[CurrentTab].SetActive(false);
            CurrentTab = newTab;
            if (BlockSelectPanel.instance.enabled)
                BlockSelectPanel.instance.SetHotBarTab(CurrentTab);
            mbBlocksDirty = true;
            SelectPlayerSlot(CurrentBlock);
        }
    }

    /// <summary>
    /// Does the same tab switch as UpdateCurrentTab for a given tab; it is a no-op if that tab is
    /// already current.
    /// </summary>
    void ChangeCurrentTab(int newTab)
    {
        if (newTab != CurrentTab)
        {
            maTabObjects[newTab].SetActive(true);
            maTabObjects[CurrentTab].SetActive(false);
            CurrentTab = newTab;
            if (BlockSelectPanel.instance.enabled)
                BlockSelectPanel.instance.SetHotBarTab(CurrentTab);
            mbBlocksDirty = true;
            SelectPlayerSlot(CurrentBlock);
        }
    }

    private int GetIndex(string name)
    {
        // Example: "Hotbar_Slot10_Collider" has length 22, so Substring(11, 22 - 11 - 9) yields
        // "10" and the index is 9. Names outside this pattern make Substring or int.Parse throw.
        return int.Parse(name.Substring(SlotColliderStart.Length, name.Length - SlotColliderStart.Length - SlotColliderEnd.Length)) - 1;
    }

    public void ButtonClicked(string name)
    {
        Debug.Log("Hotbar clicked " + name);

        int slot = this.GetIndex(name);
        this.SelectPlayerSlot(slot);
    }

    /// <summary>
    /// A block dropped on a slot fills that slot of the current tab; other items are ignored.
    /// </summary>
    public void DragEnd(string name, ItemBase item)
    {
        ItemCubeStack lStack = item as ItemCubeStack;
        if (lStack == null)
            return;
        // The dirty redraw also reselects the slot on the next frame; the direct call here updates
        // the builder immediately when the dropped-on slot is the current one.
        int lIndex = GetIndex(name);
        maBlocks[CurrentTab, lIndex] = lStack.mCubeType;
        maBlockValues[CurrentTab, lIndex] = lStack.mCubeValue;
        mbNetworkConfigDirty = true;
        MarkAsDirty();
        if (lIndex == CurrentBlock)
            SelectPlayerSlot(CurrentBlock);
    }

    public void RightClicked(string name)
    {
    }

    public void MiddleClicked(string name)
    {
    }

    /// <summary>
    /// Hovering over a non-empty slot shows its name without selecting it; an empty slot leaves the
    /// label unchanged.
    /// </summary>
    public void ButtonEnter(string name)
    {
        int nIndex = GetIndex(name);
        ushort cube = (ushort)maBlocks[CurrentTab, nIndex];
        ushort value = maBlockValues[CurrentTab, nIndex];

        if (cube != 0)
        {
            string blockname = TerrainData.GetNameForValue(cube, value);
            SetCurrentBlockLabel(blockname);
        }
    }
}
