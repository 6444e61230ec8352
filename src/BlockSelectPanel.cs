/// <summary>
/// Drives a paged block picker: it scans every cube type in the terrain data and custom-design
/// registry, keeps those that are not hidden and carry every ticked tag, and lays one page of up to
/// 50 of them into scene sprites or 3D preview meshes, while mirroring the active hotbar's ten
/// slots. Configure runs once, from Start or OnEnable, to locate and clone the scene objects. Page,
/// tab and result resets mostly raise dirty flags, and Update does the work in order: hotbar
/// refresh, page count, page fill, then pending mesh swaps. A click on a filled slot sends that
/// block to whichever hotbar manager is active.
/// </summary>
public class BlockSelectPanel : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so other scripts can reach the panel once it has woken.
    /// </summary>
    public static BlockSelectPanel instance;
    /// <summary>
    /// One toggle per tag index, 26 in all, created in Configure; a cube is listed only if it
    /// satisfies every toggle that is true, so an all-false array filters nothing.
    /// </summary>
    public bool[] maCheckBoxes;
    private bool mbConfigured;
    public string[] maBlockNames;
    /// <summary>
    /// Cube type shown in each picker slot; 0 marks an empty slot, which BlockClicked ignores.
    /// </summary>
    private int[] maBlockCubeIDs;
    /// <summary>
    /// Cube value paired with the type in the same slot, passed on to the hotbar when the slot is
    /// clicked.
    /// </summary>
    private ushort[] maBlockCubeValues;
    private UISprite[] maBlockSprites;
    private UISprite[] maBlockHighlights;
    /// <summary>
    /// Custom-design previews held per picker slot; a slot that owns one must hand it back through
    /// CustomObjectPreviewManager.ClearPreview before reuse.
    /// </summary>
    private CustomObjectPreview[] maBlockPreviews;
    public UnityEngine.GameObject[] maBlockPreviewObjects;
    public UnityEngine.GameObject[] HotbarTabs;
    private UISprite[] SlotHighlights;
    public UnityEngine.GameObject[] maSlotPreviewObjects;
    /// <summary>
    /// When true, the next Update rebuilds the ten hotbar icons from the active hotbar manager.
    /// </summary>
    private bool mbHotBarDirty;
    /// <summary>
    /// When true, the next Update recounts the pages and then refills the current page.
    /// </summary>
    public bool mbBlocksDirty;
    /// <summary>
    /// When true, the next Update refills the current page without recounting the pages.
    /// </summary>
    public bool mbPagesDirty;
    private UISprite[] maSlotLabel;
    public UISprite[] maSlotBlock;
    private UILabel[] maSlotHighlight;
    private UILabel mBlockName;
    private UILabel mBlockInfo;
    /// <summary>
    /// Number of picker slots filled on the current page; slots at or past this index are shown as
    /// empty.
    /// </summary>
    private int mnFilteredBlocks;
    private UISprite mPrevButton;
    private UISprite mNextButton;
    /// <summary>
    /// Page count from the last CalculatePages; 0 when nothing matches the filter.
    /// </summary>
    private int mnMaxPages;
    private int mnCurrentPage;
    /// <summary>
    /// Set while some slot's custom design has no mesh yet, so Update keeps polling
    /// UpdatePendingPreviews.
    /// </summary>
    private bool mbHasDirtyPreviews;
    private int NumSlots;
    private int NumTabs;
    private int NumHotBarSlots;

    /// <summary>
    /// Fixed sizes: 50 picker slots, 7 hotbar tabs and 10 hotbar slots; the scene-object names
    /// searched in Configure must exist for each index in these ranges.
    /// </summary>
    public BlockSelectPanel()
    {
        this.NumSlots = 50;
        this.NumTabs = 7;
        this.NumHotBarSlots = 10;
    }

    /// <summary>
    /// Configure has to run first because the sprite arrays are created there; every picker sprite
    /// then starts full, and Update drains the ones past the filtered count.
    /// </summary>
    private void OnEnable()
    {
        this.Configure();
        for (int slot = 0; slot < this.NumSlots; slot++)
        {
            this.maBlockSprites[slot].fillAmount = 1f;
        }
    }

    /// <summary>
    /// Guarded by mbConfigured so the lookups and cloning happen once even though both Start and
    /// OnEnable call it.
    /// </summary>
    private void Configure()
    {
        if (this.mbConfigured)
        {
            return;
        }

        this.maBlockSprites = new UISprite[this.NumSlots];
        this.maBlockHighlights = new UISprite[this.NumSlots];
        this.maBlockNames = new string[this.NumSlots];
        this.maBlockCubeIDs = new int[this.NumSlots];
        this.maBlockCubeValues = new ushort[this.NumSlots];
        this.maBlockPreviews = new CustomObjectPreview[this.NumSlots];
        this.maBlockPreviewObjects = new UnityEngine.GameObject[this.NumSlots];
        // The preview mesh found in the scene becomes slot 0's preview object and the template
        // cloned for the other slots.
        this.maBlockPreviewObjects[0] = UnityEngine.GameObject.Find("Block Select Detail Block Preview Mesh");
        if (this.maBlockPreviewObjects[0] == null)
        {
            UnityEngine.Debug.LogError("Missing Block Select Detail Block Preview Mesh!");
        }

        this.maBlockPreviewObjects[0].SetActive(false);
        // Clones are laid out in a 10-column grid offset from the template; for slot 23 the column
        // is 3 and the row is 2, giving an offset of (0.4605, -0.30, 0).
        for (int slot = 1; slot < this.NumSlots; slot++)
        {
            float columnSpacing = 0.1535f;
            float rowSpacing = 0.15f;
            int columns = 10;
            UnityEngine.Vector3 offset = UnityEngine.Vector3.zero;
            offset.x = slot % columns * columnSpacing;
            int row = slot / columns;
            offset.y = -(row * rowSpacing);
            this.maBlockPreviewObjects[slot] =
                (UnityEngine.GameObject)UnityEngine.Object.Instantiate((UnityEngine.Object)this.maBlockPreviewObjects[0],
                    this.maBlockPreviewObjects[0].transform.position + offset, this.maBlockPreviewObjects[0].transform.rotation);
            // Sharing the template's parent keeps the clones in the same hierarchy as the
            // template.
            this.maBlockPreviewObjects[slot].transform.parent = this.maBlockPreviewObjects[0].transform.parent;
        }

        // All preview objects start hidden at one tenth scale; they are only shown once
        // UpdatePendingPreviews has a mesh for them.
        for (int slot = 0; slot < this.NumSlots; slot++)
        {
            this.maBlockPreviewObjects[slot].name = this.maBlockPreviewObjects[slot].name + (slot + 1).ToString();
            this.maBlockPreviewObjects[slot].SetActive(false);
            this.maBlockPreviewObjects[slot].transform.localScale = new UnityEngine.Vector3(0.1f, 0.1f, 0.1f);
            // Scene slot objects are named with 1-based numbers; BlockClicked parses the same name
            // back into a 0-based slot.
            var blockName = "Selector_Slot" + (slot + 1) + "_Block";
            var highlightName = "Selector_Slot" + (slot + 1) + "_Highlight";
            var blockObject = UnityEngine.GameObject.Find(blockName);
            var highlightObject = UnityEngine.GameObject.Find(highlightName);
            if (blockObject == null)
            {
                UnityEngine.Debug.LogError("BlockSelectPanel can\'t find [" + blockName + "]");
            }

            if (highlightObject == null)
            {
                UnityEngine.Debug.LogError("BlockSelectPanel can\'t find [" + highlightName + "]");
            }

            this.maBlockSprites[slot] = blockObject.GetComponent<UISprite>();
            this.maBlockHighlights[slot] = highlightObject.GetComponent<UISprite>();
            // Highlight depth is one above the block sprite so it draws over the icon.
            this.maBlockSprites[slot].depth = 16;
            this.maBlockHighlights[slot].depth = 17;
            // Placeholder names until UpdateFilteredBlocks fills the slots.
            this.maBlockNames[slot] = "Empty slot " + slot;
        }

        this.mBlockName = UnityEngine.GameObject.Find("Block_Title_Label").GetComponent<UILabel>();
        this.mBlockInfo = UnityEngine.GameObject.Find("Block_Text_Label").GetComponent<UILabel>();
        this.HotbarTabs = new UnityEngine.GameObject[this.NumTabs];
        // Tabs are looked up as Hotbar_TopTab1 through Hotbar_TopTab7, stored at indices 0 to 6.
        for (int tab = 0; tab < this.NumTabs; tab++)
        {
            this.HotbarTabs[tab] = UnityEngine.GameObject.Find("Hotbar_TopTab" + (tab + 1).ToString());
            if (this.HotbarTabs[tab] == null)
            {
                UnityEngine.Debug.LogError("Error, missing BlockSelect HotBar Tab " + tab);
            }
        }

        // Needs HotbarTabs filled just above, since SetHotBarTab toggles every entry.
        this.SetHotBarTab(HotBarManager.CurrentTab);
        this.SlotHighlights = new UISprite[this.NumHotBarSlots];
        for (int slot = 0; slot < this.NumHotBarSlots; slot++)
        {
            // Highlight sprites for the ten hotbar slots, whose fill is animated in Update toward
            // the current slot.
            this.SlotHighlights[slot] = UnityEngine.GameObject.Find("BS_Hotbar_Slot" + (slot + 1).ToString() + "_Highlight")
                .GetComponent<UISprite>();
            if (this.SlotHighlights[slot] == null)
            {
                UnityEngine.Debug.LogError("Error, missing BlockSelect Slot Highlight " + slot);
            }
        }

        // Forces the first Update to draw the hotbar icons.
        this.MarkHotbarCopyDirty();
        this.maCheckBoxes = new bool[26];
        this.mbHotBarDirty = true;
        this.maSlotPreviewObjects = new UnityEngine.GameObject[10];
        this.maSlotLabel = new UISprite[10];
        // Label sprites for hotbar slots 1 to 10.
        this.maSlotLabel[0] = UnityEngine.GameObject.Find("BS_Hotbar_Slot1_Label").GetComponent<UISprite>();
        this.maSlotLabel[1] = UnityEngine.GameObject.Find("BS_Hotbar_Slot2_Label").GetComponent<UISprite>();
        this.maSlotLabel[2] = UnityEngine.GameObject.Find("BS_Hotbar_Slot3_Label").GetComponent<UISprite>();
        this.maSlotLabel[3] = UnityEngine.GameObject.Find("BS_Hotbar_Slot4_Label").GetComponent<UISprite>();
        this.maSlotLabel[4] = UnityEngine.GameObject.Find("BS_Hotbar_Slot5_Label").GetComponent<UISprite>();
        this.maSlotLabel[5] = UnityEngine.GameObject.Find("BS_Hotbar_Slot6_Label").GetComponent<UISprite>();
        this.maSlotLabel[6] = UnityEngine.GameObject.Find("BS_Hotbar_Slot7_Label").GetComponent<UISprite>();
        this.maSlotLabel[7] = UnityEngine.GameObject.Find("BS_Hotbar_Slot8_Label").GetComponent<UISprite>();
        this.maSlotLabel[8] = UnityEngine.GameObject.Find("BS_Hotbar_Slot9_Label").GetComponent<UISprite>();
        this.maSlotLabel[9] = UnityEngine.GameObject.Find("BS_Hotbar_Slot10_Label").GetComponent<UISprite>();
        // Block icon sprites for hotbar slots 1 to 10, filled by UpdateHotBarPreview.
        this.maSlotBlock = new UISprite[10];
        this.maSlotBlock[0] = UnityEngine.GameObject.Find("BS_Hotbar_Slot1_Block").GetComponent<UISprite>();
        this.maSlotBlock[1] = UnityEngine.GameObject.Find("BS_Hotbar_Slot2_Block").GetComponent<UISprite>();
        this.maSlotBlock[2] = UnityEngine.GameObject.Find("BS_Hotbar_Slot3_Block").GetComponent<UISprite>();
        this.maSlotBlock[3] = UnityEngine.GameObject.Find("BS_Hotbar_Slot4_Block").GetComponent<UISprite>();
        this.maSlotBlock[4] = UnityEngine.GameObject.Find("BS_Hotbar_Slot5_Block").GetComponent<UISprite>();
        this.maSlotBlock[5] = UnityEngine.GameObject.Find("BS_Hotbar_Slot6_Block").GetComponent<UISprite>();
        this.maSlotBlock[6] = UnityEngine.GameObject.Find("BS_Hotbar_Slot7_Block").GetComponent<UISprite>();
        this.maSlotBlock[7] = UnityEngine.GameObject.Find("BS_Hotbar_Slot8_Block").GetComponent<UISprite>();
        this.maSlotBlock[8] = UnityEngine.GameObject.Find("BS_Hotbar_Slot9_Block").GetComponent<UISprite>();
        this.maSlotBlock[9] = UnityEngine.GameObject.Find("BS_Hotbar_Slot10_Block").GetComponent<UISprite>();
        // UILabel components on the same label objects as maSlotLabel.
        this.maSlotHighlight = new UILabel[10];
        this.maSlotHighlight[0] = UnityEngine.GameObject.Find("BS_Hotbar_Slot1_Label").GetComponent<UILabel>();
        this.maSlotHighlight[1] = UnityEngine.GameObject.Find("BS_Hotbar_Slot2_Label").GetComponent<UILabel>();
        this.maSlotHighlight[2] = UnityEngine.GameObject.Find("BS_Hotbar_Slot3_Label").GetComponent<UILabel>();
        this.maSlotHighlight[3] = UnityEngine.GameObject.Find("BS_Hotbar_Slot4_Label").GetComponent<UILabel>();
        this.maSlotHighlight[4] = UnityEngine.GameObject.Find("BS_Hotbar_Slot5_Label").GetComponent<UILabel>();
        this.maSlotHighlight[5] = UnityEngine.GameObject.Find("BS_Hotbar_Slot6_Label").GetComponent<UILabel>();
        this.maSlotHighlight[6] = UnityEngine.GameObject.Find("BS_Hotbar_Slot7_Label").GetComponent<UILabel>();
        this.maSlotHighlight[7] = UnityEngine.GameObject.Find("BS_Hotbar_Slot8_Label").GetComponent<UILabel>();
        this.maSlotHighlight[8] = UnityEngine.GameObject.Find("BS_Hotbar_Slot9_Label").GetComponent<UILabel>();
        this.maSlotHighlight[9] = UnityEngine.GameObject.Find("BS_Hotbar_Slot10_Label").GetComponent<UILabel>();
        this.maSlotPreviewObjects = new UnityEngine.GameObject[10];
        // A missing hotbar preview template is fatal here, unlike the picker template, which only
        // logs an error.
        this.maSlotPreviewObjects[0] = UnityEngine.GameObject.Find("Hotbar Detail Block Preview Mesh");
        if (this.maSlotPreviewObjects[0] == null)
        {
            throw new System.Exception("could not find hotbar preview object");
        }

        // Hotbar preview objects are spaced along one row with the same column spacing as the
        // picker grid: slot 4 sits 0.614 to the right of the template.
        for (int slot = 0; slot < 10; slot++)
        {
            float columnSpacing = 0.1535f;
            int columns = 10;
            UnityEngine.Vector3 offset = UnityEngine.Vector3.zero;
            offset.x = slot % columns * columnSpacing;
            this.maSlotPreviewObjects[slot] =
                (UnityEngine.GameObject)UnityEngine.Object.Instantiate((UnityEngine.Object)this.maSlotPreviewObjects[0],
                    this.maSlotPreviewObjects[0].transform.position + offset, this.maSlotPreviewObjects[0].transform.rotation);
            this.maSlotPreviewObjects[slot].transform.parent = this.maBlockPreviewObjects[0].transform.parent;
        }

        // Hotbar preview objects get a 1-based name suffix, one tenth scale, and start hidden.
        for (int slot = 0; slot < 10; slot++)
        {
            this.maSlotPreviewObjects[slot].name = this.maSlotPreviewObjects[slot].name + (slot + 1).ToString();
            this.maSlotPreviewObjects[slot].transform.localScale = new UnityEngine.Vector3(0.1f, 0.1f, 0.1f);
            this.maSlotPreviewObjects[slot].SetActive(false);
        }

        // The "On" button sprites are hidden or shown by UpdatePageButtons to mark whether a page
        // step is possible.
        this.mPrevButton = UnityEngine.GameObject.Find("BlockSelect_Previous_Button_On").GetComponent<UISprite>();
        this.mNextButton = UnityEngine.GameObject.Find("BlockSelect_Next_Button_On").GetComponent<UISprite>();
        this.mnCurrentPage = 0;
        // Forces the first Update to count pages and fill page 0.
        this.mbBlocksDirty = true;
        this.mbConfigured = true;
    }

    /// <summary>
    /// Shows only the tab at lnTab, which must be in 0 to 6, and marks the hotbar icons for a
    /// rebuild.
    /// </summary>
    public void SetHotBarTab(int lnTab)
    {
        for (int tab = 0; tab < this.NumTabs; tab++)
        {
            this.HotbarTabs[tab].SetActive(false);
        }

        this.HotbarTabs[lnTab].SetActive(true);
        this.mbHotBarDirty = true;
    }

    public void MarkHotbarCopyDirty()
    {
        this.mbHotBarDirty = true;
    }

    /// <summary>
    /// Returns to the first page and makes the next Update recount and refill, the step needed
    /// after the tag toggles change.
    /// </summary>
    public void ResetResult()
    {
        this.mnCurrentPage = 0;
        this.mbBlocksDirty = true;
    }

    private void Awake()
    {
        BlockSelectPanel.instance = this;
    }

    private void Start()
    {
        this.Configure();
        // Start calls Configure as well as OnEnable; the mbConfigured guard keeps the second call
        // from repeating the work.
        UnityEngine.Debug.LogWarning("BlockSelectPanel now configured");
    }

    /// <summary>
    /// Runs the panel each frame: highlight animation, then the dirty-flag work in a fixed order,
    /// then the slot fill animations.
    /// </summary>
    private void Update()
    {
        // Stays -1 when neither hotbar manager has started, so no hotbar slot is highlighted;
        // HotBarManager wins if both report started.
        var currentBlock = -1;
        if (HotBarManager.mbInited)
        {
            currentBlock = HotBarManager.CurrentBlock;
        }
        else if (SurvivalHotBarManager.mbInited)
        {
            currentBlock = SurvivalHotBarManager.CurrentBlock;
        }

        for (int slot = 0; slot < this.NumHotBarSlots; slot++)
        {
            if (slot == currentBlock)
            {
                // The current slot's highlight grows by six times the frame time; at 60 fps that
                // is about 0.1 per frame, so it fills in roughly ten frames, and the others drain
                // at the same rate.
                this.SlotHighlights[slot].fillAmount = this.SlotHighlights[slot].fillAmount +
                                                       (UnityEngine.Time.deltaTime*6f);
            }
            else
            {
                this.SlotHighlights[slot].fillAmount = this.SlotHighlights[slot].fillAmount -
                                                       (UnityEngine.Time.deltaTime*6f);
            }

            // Clamped to 0 to 1 so repeated frames cannot push the fill outside the sprite's
            // range.
            if (this.SlotHighlights[slot].fillAmount < 0f)
            {
                this.SlotHighlights[slot].fillAmount = 0f;
            }

            if (this.SlotHighlights[slot].fillAmount > 1f)
            {
                this.SlotHighlights[slot].fillAmount = 1f;
            }
        }

        if (this.mbHotBarDirty)
        {
            this.UpdateHotBarPreview();
        }

        // Pages are recounted before the refill so an out-of-range current page is clamped before
        // UpdateFilteredBlocks skips entries for it.
        if (this.mbBlocksDirty)
        {
            this.CalculatePages();
        }

        // CalculatePages always raises mbPagesDirty, so a blocks-dirty frame refills here too;
        // page buttons follow the refill because both read mnCurrentPage and mnMaxPages.
        if (this.mbBlocksDirty || this.mbPagesDirty)
        {
            this.UpdateFilteredBlocks();
            this.UpdatePageButtons();
        }

        // Runs in the same frame as a refill when that refill queued custom-design previews, and
        // keeps running on later frames while meshes are still missing.
        if (this.mbHasDirtyPreviews)
        {
            this.UpdatePendingPreviews();
        }

        // Slots holding a block wipe in by 0.1 per frame while empty slots wipe out, so a new page
        // animates over about ten frames.
        for (int slot = 0; slot < this.NumSlots; slot++)
        {
            if (slot >= this.mnFilteredBlocks)
            {
                this.maBlockSprites[slot].fillAmount = this.maBlockSprites[slot].fillAmount - 0.1f;
            }
            else
            {
                this.maBlockSprites[slot].fillAmount = this.maBlockSprites[slot].fillAmount + 0.1f;
            }
        }

        // Hotbar icons always fill toward full.
        for (int slot = 0; slot < 10; slot++)
        {
            this.maSlotBlock[slot].fillAmount = this.maSlotBlock[slot].fillAmount + 0.1f;
        }
    }

    /// <summary>
    /// Rebuilds the ten hotbar icons from the current tab of whichever hotbar manager has started,
    /// then clears the dirty flag.
    /// </summary>
    private void UpdateHotBarPreview()
    {
        for (int slot = 0; slot < 10; slot++)
        {
            int cubeType = 0;
            ushort cubeValue = 0;
            // Only the survival hotbar supplies an item type; -1 means the slot holds a cube, not
            // an item.
            int itemType = -1;
            if (HotBarManager.mbInited)
            {
                cubeType = HotBarManager.maBlocks[HotBarManager.CurrentTab, slot];
                cubeValue = HotBarManager.maBlockValues[HotBarManager.CurrentTab, slot];
            }
            else if (SurvivalHotBarManager.mbInited)
            {
                SurvivalHotBarManager.HotBarEntry entry = SurvivalHotBarManager.instance.maEntries[SurvivalHotBarManager.CurrentTab, slot];
                cubeType = entry.cubeType;
                cubeValue = entry.cubeValue;
                itemType = entry.itemType;
            }

            // Items take priority and show their item sprite untinted; a cube type of 0 with no
            // item leaves the slot empty.
            if (itemType >= 0)
            {
                var sprite = ItemEntry.mEntries[itemType].Sprite;
                this.maSlotBlock[slot].enabled = true;
                this.maSlotPreviewObjects[slot].SetActive(false);
                Util.SetNGUIIcon(this.maSlotBlock[slot], sprite);
                var color = UnityEngine.Color.white;
                this.maSlotBlock[slot].color = color;
            }
            else if (cubeType != 0)
            {
                if (CubeHelper.IsCustom(cubeType))
                {
                    // Custom cubes read their preview from HotBarManager.maBlockPreviews for this
                    // slot index.
                    var preview = HotBarManager.maBlockPreviews[slot];
                    if (preview != null)
                    {
                        // A design that is started or has a file name can show a mesh: the
                        // preview's transient mesh first, else the design's own mesh, else the
                        // white placeholder sprite.
                        if (preview.mDesign != null && (preview.mDesign.mbInited || preview.mDesign.mFileName != null))
                        {
                            if (preview.mbHasTransientMesh)
                            {
                                var previewObject = this.maSlotPreviewObjects[slot];
                                previewObject.SetActive(true);
                                this.maSlotBlock[slot].enabled = false;
                                previewObject.GetComponent<UnityEngine.MeshFilter>().mesh = preview.mTransientMeshes[0];
                                previewObject.GetComponent<UnityEngine.MeshRenderer>().material = preview.mTransientMaterials[0];
                            }
                            else
                            {
                                if (preview.mDesign.mbHasMesh)
                                {
                                    var previewObject = this.maSlotPreviewObjects[slot];
                                    previewObject.SetActive(true);
                                    this.maSlotBlock[slot].enabled = false;
                                    previewObject.GetComponent<UnityEngine.MeshFilter>().mesh = preview.mDesign.mDynamicMeshes[0];
                                    previewObject.GetComponent<UnityEngine.MeshRenderer>().material = preview.mDesign.mDynamicMaterials[0];
                                }
                                else
                                {
                                    this.maSlotPreviewObjects[slot].SetActive(false);
                                    this.maSlotBlock[slot].enabled = true;
                                    this.maSlotBlock[slot].spriteName = "Workshop Placement";
                                    this.maSlotBlock[slot].color = UnityEngine.Color.white;
                                }
                            }
                        }
                        else
                        {
                            // A design that is neither started nor backed by a file shows the
                            // placeholder in red.
                            this.maSlotPreviewObjects[slot].SetActive(false);
                            this.maSlotBlock[slot].enabled = true;
                            this.maSlotBlock[slot].spriteName = "Workshop Placement";
                            this.maSlotBlock[slot].color = UnityEngine.Color.red;
                        }
                    }
                    else
                    {
                        // With no preview object for the slot, the placeholder sprite is shown in
                        // white.
                        this.maSlotPreviewObjects[slot].SetActive(false);
                        this.maSlotBlock[slot].enabled = true;
                        this.maSlotBlock[slot].spriteName = "Workshop Placement";
                        this.maSlotBlock[slot].color = UnityEngine.Color.white;
                    }
                }
                else
                {
                    // Standard cubes show the terrain icon for their type and value; colourised
                    // cubes are tinted with the colour that PlayerPainter derives from the cube
                    // value.
                    var iconName = TerrainData.GetIconNameForValue((ushort)cubeType, cubeValue);
                    this.maSlotBlock[slot].enabled = true;
                    this.maSlotPreviewObjects[slot].SetActive(false);
                    Util.SetNGUIIcon(this.maSlotBlock[slot], iconName);
                    var color = UnityEngine.Color.white;
                    if (CubeHelper.IsColorised(cubeType))
                    {
                        color = PlayerPainter.FromValue(cubeValue);
                    }

                    this.maSlotBlock[slot].color = color;
                }
            }
            else
            {
                // Empty hotbar slot: both the sprite and the mesh object are hidden.
                this.maSlotBlock[slot].enabled = false;
                this.maSlotPreviewObjects[slot].SetActive(false);
            }
        }

        this.mbHotBarDirty = false;
    }

    /// <summary>
    /// Recounts pages at once; CalculatePages raises mbPagesDirty, so the next Update refills the
    /// page with the new entry.
    /// </summary>
    public void EntryAdded()
    {
        UnityEngine.Debug.Log("BlockSelectPanel Entry added, recalculating pages");
        this.CalculatePages();
    }

    /// <summary>
    /// Swaps in a fresh preview for each picker slot that shows this design through a transient
    /// mesh, renames the slot, and queues UpdatePendingPreviews to pick up the new mesh.
    /// </summary>
    public void UpdatePreview(CustomObjectDesign design)
    {
        for (int slot = 0; slot < this.NumSlots; slot++)
        {
            var preview = this.maBlockPreviews[slot];
            // The cast to object compares references, so only slots holding this exact design
            // instance are touched.
            if (preview != null && (object)preview.mDesign == (object)design && preview.mbHasTransientMesh)
            {
                CustomObjectPreviewManager.instance.ClearPreview(preview);
                this.maBlockPreviews[slot] = CustomObjectPreviewManager.instance.GetPreview(design);
                this.maBlockNames[slot] = design.mName;
                this.mbHasDirtyPreviews = true;
            }
        }
    }

    /// <summary>
    /// Turns a picker slot's object name into a slot index, shows its name and description, and
    /// sends the block to the active hotbar or, in survival with Shift held, to the inventory.
    /// </summary>
    public void BlockClicked(string ClickName)
    {
        UnityEngine.Debug.Log("Player clicked on block [" + ClickName + "]");
        var slotText = ClickName;
        // Strips the name pattern used in Configure: "Selector_Slot12_Block" becomes "12", which
        // is slot 11 after the 1-based adjustment.
        slotText = slotText.Replace("Selector_Slot", string.Empty);
        slotText = slotText.Replace("_Block", string.Empty);
        var slot = int.Parse(slotText);
        slot = slot - 1;
        var cubeType = this.maBlockCubeIDs[slot];
        var cubeValue = this.maBlockCubeValues[slot];
        // Empty slots carry cube type 0 from UpdateFilteredBlocks, so clicking them does nothing.
        if (cubeType == 0)
        {
            return;
        }

        var blockName = this.maBlockNames[slot];
        UnityEngine.Debug.Log("Clicked on Block #" + slot + "[" + blockName + "]");
        this.mBlockInfo.text = "No description";
        if (cubeType >= 0)
        {
            // Custom cubes have no terrain entry, so for them the text stays "No description".
            TerrainDataEntry entry = TerrainData.mEntries[cubeType];
            if (entry != null)
            {
                bool described = false;
                // A description is taken from the entry itself only when it has no values;
                // otherwise the first value whose number matches the slot's cube value and has a
                // description is used.
                if (entry.Values == null || entry.Values.Count == 0)
                {
                    if (!string.IsNullOrEmpty(entry.Description))
                    {
                        this.mBlockInfo.text = entry.Description;
                        described = true;
                    }
                }

                if (!described && entry.Values != null)
                {
                    for (int index = 0; index < entry.Values.Count; index++)
                    {
                        TerrainDataValueEntry valueEntry = entry.Values[index];
                        if (valueEntry.Value == cubeValue && !string.IsNullOrEmpty(valueEntry.Description))
                        {
                            this.mBlockInfo.text = valueEntry.Description;
                            break;
                        }
                    }
                }
            }
        }
        else
        {
            this.mBlockInfo.text = string.Empty;
        }

        this.mBlockName.text = blockName;
        if (slot <= this.mnFilteredBlocks)
        {
            if (HotBarManager.mbInited)
            {
                HotBarManager.instance.SetCurrentSlot((ushort)cubeType, cubeValue);
            }
            else if (SurvivalHotBarManager.mbInited)
            {
                // With Shift held in survival mode, a full stack of the block, sized by
                // TerrainData.GetMaxStackSize, goes to the local player's inventory instead of the
                // hotbar.
                if (UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightShift))
                {
                    ItemBase stack = ItemManager.SpawnCubeStack((ushort)cubeType, cubeValue,
                        TerrainData.GetMaxStackSize((ushort)cubeType));
                    WorldScript.mLocalPlayer.mInventory.AddItem(stack);
                    UnityEngine.Debug.Log("Added " + stack.ToString() + " to inventory");
                }
                else
                {
                    SurvivalHotBarManager.instance.SetCurrentSlot((ushort)cubeType, cubeValue);
                }
            }
            else
            {
                UnityEngine.Debug.Log("Clicked on select panel block, but no hotbar manager is active");
            }

            // The hotbar changed, so its icons are rebuilt on the next Update.
            this.mbHotBarDirty = true;
        }
    }

    /// <summary>
    /// Routes a click by the button object's name; any other name is ignored.
    /// </summary>
    public void PageClicked(string ClickName)
    {
        if (ClickName.Equals("BlockSelect_Next_Button_On"))
        {
            this.NextPage();
        }

        if (ClickName.Equals("BlockSelect_Previous_Button_On"))
        {
            this.PrevPage();
        }
    }

    /// <summary>
    /// Fills the current page's 50 slots by walking cube types in order and skipping every listed
    /// block that belongs to earlier pages, then clears the slots that are left.
    /// </summary>
    private void UpdateFilteredBlocks()
    {
        UnityEngine.Debug.Log("**** Updating Block Filters ****");
        // All three flags are cleared first; the custom-cube branch below sets mbHasDirtyPreviews
        // again when it queues a preview.
        this.mbBlocksDirty = false;
        this.mbPagesDirty = false;
        this.mbHasDirtyPreviews = false;
        var filled = 0;
        var counted = 0;
        // A ushort loop bounded by 65535 visits types 0 to 65534; it also ends early once 50 slots
        // are filled.
        for (ushort cube = 0; cube < 65535; cube++)
        {
            if (cube == eCubeTypes.Air)
            {
                continue;
            }

            if (filled >= this.NumSlots)
            {
                break;
            }

            var matches = true;
            TerrainDataEntry entry = TerrainData.mEntries[(int)cube];
            // Types with no terrain entry are listed only when they are custom cubes with a
            // registered design; hidden entries are never listed.
            if (entry == null)
            {
                if (!CubeHelper.IsCustom(cube))
                {
                    continue;
                }

                if (CustomObjectManager.instance.GetDesignIDFromCube(cube) == -1)
                {
                    continue;
                }
            }
            else if (entry.Hidden)
            {
                continue;
            }

            // Every true toggle must be matched: one missing tag rejects the cube, so ticking more
            // boxes narrows the list.
            for (int tag = 0; tag < 26; tag++)
            {
                if (!this.maCheckBoxes[tag])
                {
                    continue;
                }

                var hasTag = false;
                if (!CubeHelper.IsCustom(cube))
                {
                    for (int index = 0; index < entry.tags.Count; index++)
                    {
                        if ((int)entry.tags[index] == tag)
                        {
                            hasTag = true;
                            break;
                        }
                    }
                }
                else if (tag == 1)
                {
                    hasTag = true;
                }

                // Tag index 21 is also met by any paintable cube, whatever its tag list holds.
                if (tag == 21 && CubeHelper.IsPaintable(cube))
                {
                    hasTag = true;
                }

                if (!hasTag)
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                if (!CubeHelper.IsCustom(cube))
                {
                    // Each value of a standard cube takes its own slot; if no value equals the
                    // entry's default value, or there are no values, the entry itself takes one
                    // more slot using its own name, icon and default value.
                    var hasDefault = false;
                    if (entry.Values != null && entry.Values.Count > 0)
                    {
                        var full = false;
                        for (int index = 0; index < entry.Values.Count; index++)
                        {
                            if (filled >= this.NumSlots)
                            {
                                full = true;
                                break;
                            }

                            TerrainDataValueEntry valueEntry = entry.Values[index];
                            if (valueEntry.Value == entry.DefaultValue)
                            {
                                hasDefault = true;
                            }

                            // counted includes skipped blocks, so on page 2 the first 100 listed
                            // blocks are passed over before filling begins.
                            if (counted++ < this.mnCurrentPage*this.NumSlots)
                            {
                                continue;
                            }

                            // A standard block replaces any custom preview the slot held, so that
                            // preview is handed back first.
                            var oldPreview = this.maBlockPreviews[filled];
                            if (oldPreview != null)
                            {
                                CustomObjectPreviewManager.instance.ClearPreview(oldPreview);
                                this.maBlockPreviews[filled] = null;
                            }

                            this.maBlockPreviewObjects[filled].SetActive(false);
                            this.maBlockSprites[filled].enabled = true;
                            this.maBlockNames[filled] = valueEntry.Name;
                            this.maBlockCubeIDs[filled] = cube;
                            this.maBlockCubeValues[filled] = valueEntry.Value;
                            Util.SetNGUIIcon(this.maBlockSprites[filled], valueEntry.IconName);
                            var color = UnityEngine.Color.white;
                            if (CubeHelper.IsColorised(cube))
                            {
                                color = PlayerPainter.FromValue(valueEntry.Value);
                            }

                            this.maBlockSprites[filled].color = color;
                            filled = filled + 1;
                        }

                        // The page filled inside the value loop, so the cube loop stops too.
                        if (full)
                        {
                            break;
                        }
                    }

                    if (!hasDefault)
                    {
                        // This continue, like the one in the custom branch, moves on to the next
                        // cube type.
                        if (counted++ < this.mnCurrentPage*this.NumSlots)
                        {
                            continue;
                        }

                        if (filled >= this.NumSlots)
                        {
                            break;
                        }

                        var oldPreview = this.maBlockPreviews[filled];
                        if (oldPreview != null)
                        {
                            CustomObjectPreviewManager.instance.ClearPreview(oldPreview);
                            this.maBlockPreviews[filled] = null;
                        }

                        this.maBlockPreviewObjects[filled].SetActive(false);
                        this.maBlockSprites[filled].enabled = true;
                        this.maBlockNames[filled] = entry.Name;
                        this.maBlockCubeIDs[filled] = cube;
                        this.maBlockCubeValues[filled] = entry.DefaultValue;
                        Util.SetNGUIIcon(this.maBlockSprites[filled], entry.IconName);
                        var color = UnityEngine.Color.white;
                        if (CubeHelper.IsColorised(cube))
                        {
                            color = PlayerPainter.FromValue(entry.DefaultValue);
                        }

                        this.maBlockSprites[filled].color = color;
                        filled = filled + 1;
                    }
                }
                else
                {
                    // A custom cube takes a single slot with cube value 0.
                    if (counted++ < this.mnCurrentPage*this.NumSlots)
                    {
                        continue;
                    }

                    var designID = CustomObjectManager.instance.GetDesignIDFromCube(cube);
                    if (designID == -1)
                    {
                        continue;
                    }

                    var preview = this.maBlockPreviews[filled];
                    CustomObjectDesign design = CustomObjectManager.instance.GetDesign(designID);
                    if (design != null)
                    {
                        // A preview already showing this same design is kept; otherwise the old
                        // one is handed back and a new one is requested.
                        if (preview == null || (object)preview.mDesign != (object)design)
                        {
                            if (preview != null)
                            {
                                CustomObjectPreviewManager.instance.ClearPreview(preview);
                            }

                            preview = CustomObjectPreviewManager.instance.GetPreview(design);
                            if (!design.mbInited)
                            {
                                // The name shows "Design Loading" until the design has started.
                                this.maBlockNames[filled] = "Design Loading";
                            }
                            else
                            {
                                this.maBlockNames[filled] = preview.mDesign.mName;
                            }

                            this.maBlockPreviewObjects[filled].SetActive(false);
                            this.maBlockSprites[filled].enabled = true;
                            this.maBlockSprites[filled].spriteName = "Workshop Placement";
                        }
                    }

                    this.maBlockPreviews[filled] = preview;
                    this.maBlockCubeIDs[filled] = cube;
                    this.maBlockCubeValues[filled] = 0;
                    this.maBlockSprites[filled].color = UnityEngine.Color.white;
                    // Custom slots always queue UpdatePendingPreviews, which swaps the placeholder
                    // for the mesh once one exists.
                    this.mbHasDirtyPreviews = true;
                    filled = filled + 1;
                }
            }
        }

        // Slots from here on are empty: cube type 0 makes clicks ignore them and any preview they
        // held is handed back.
        this.mnFilteredBlocks = filled;
        for (int slot = filled; slot < this.NumSlots; slot++)
        {
            this.maBlockNames[slot] = "-----";
            this.maBlockCubeIDs[slot] = 0;
            var preview = this.maBlockPreviews[slot];
            if (preview != null)
            {
                CustomObjectPreviewManager.instance.ClearPreview(preview);
                this.maBlockPreviews[slot] = null;
                this.maBlockPreviewObjects[slot].SetActive(false);
            }
        }
    }

    /// <summary>
    /// Shows meshes for custom-design slots whose mesh has become available, and keeps the flag set
    /// while any design still lacks one.
    /// </summary>
    private void UpdatePendingPreviews()
    {
        var stillDirty = false;
        for (int slot = 0; slot < this.NumSlots; slot++)
        {
            var preview = this.maBlockPreviews[slot];
            if (preview != null)
            {
                // A design that is neither started nor backed by a file shows a red placeholder
                // and is not retried.
                if (!preview.mDesign.mbInited && preview.mDesign.mFileName == null)
                {
                    this.maBlockPreviewObjects[slot].SetActive(false);
                    this.maBlockSprites[slot].enabled = true;
                    this.maBlockSprites[slot].spriteName = "Workshop Placement";
                    this.maBlockSprites[slot].color = UnityEngine.Color.red;
                }
                else if (preview.mbHasTransientMesh)
                {
                    var previewObject = this.maBlockPreviewObjects[slot];
                    previewObject.SetActive(true);
                    this.maBlockSprites[slot].enabled = false;
                    previewObject.GetComponent<UnityEngine.MeshFilter>().mesh = preview.mTransientMeshes[0];
                    previewObject.GetComponent<UnityEngine.MeshRenderer>().material = preview.mTransientMaterials[0];
                }
                else
                {
                    if (preview.mDesign.mbHasMesh)
                    {
                        var previewObject = this.maBlockPreviewObjects[slot];
                        previewObject.SetActive(true);
                        this.maBlockSprites[slot].enabled = false;
                        previewObject.GetComponent<UnityEngine.MeshFilter>().mesh = preview.mDesign.mDynamicMeshes[0];
                        previewObject.GetComponent<UnityEngine.MeshRenderer>().material = preview.mDesign.mDynamicMaterials[0];
                    }
                    else
                    {
                        // No mesh yet: the placeholder stays and the next Update checks again.
                        stillDirty = true;
                    }
                }
            }
        }

        this.mbHasDirtyPreviews = stillDirty;
    }

    /// <summary>
    /// The previous arrow shows on any page after the first; the next arrow hides on the last page,
    /// so with 3 pages it hides on page 2, and with 0 pages it hides on page 0.
    /// </summary>
    private void UpdatePageButtons()
    {
        if (this.mnCurrentPage == 0)
        {
            this.mPrevButton.enabled = false;
        }
        else
        {
            this.mPrevButton.enabled = true;
        }

        if (this.mnCurrentPage + 1 >= this.mnMaxPages)
        {
            this.mNextButton.enabled = false;
        }
        else
        {
            this.mNextButton.enabled = true;
        }
    }

    /// <summary>
    /// Moves forward only if another page exists; the refill happens on the next Update.
    /// </summary>
    public void NextPage()
    {
        if (this.mnCurrentPage + 1 < this.mnMaxPages)
        {
            this.mnCurrentPage = this.mnCurrentPage + 1;
            this.mbPagesDirty = true;
        }
    }

    /// <summary>
    /// Moves back only from page 1 or later; the refill happens on the next Update.
    /// </summary>
    public void PrevPage()
    {
        if (this.mnCurrentPage > 0)
        {
            this.mnCurrentPage = this.mnCurrentPage - 1;
            this.mbPagesDirty = true;
        }
    }

    /// <summary>
    /// Counts the listed blocks with the same skip and tag rules as UpdateFilteredBlocks, turns the
    /// count into pages of 50, and clamps the current page into range.
    /// </summary>
    private void CalculatePages()
    {
        var total = 0;
        for (ushort cube = 0; cube < 65535; cube++)
        {
            if (cube == eCubeTypes.Air)
            {
                continue;
            }

            TerrainDataEntry entry = TerrainData.mEntries[(int)cube];
            if (entry == null)
            {
                if (!CubeHelper.IsCustom(cube))
                {
                    continue;
                }

                if (CustomObjectManager.instance.GetDesignIDFromCube(cube) == -1)
                {
                    continue;
                }
            }
            else if (entry.Hidden)
            {
                continue;
            }

            var matches = true;
            for (int tag = 0; tag < 26; tag++)
            {
                if (!this.maCheckBoxes[tag])
                {
                    continue;
                }

                var hasTag = false;
                if (!CubeHelper.IsCustom(cube))
                {
                    for (int index = 0; index < entry.tags.Count; index++)
                    {
                        if ((int)entry.tags[index] == tag)
                        {
                            hasTag = true;
                            break;
                        }
                    }
                }
                else if (tag == 1)
                {
                    hasTag = true;
                }

                if (tag == 21 && CubeHelper.IsPaintable(cube))
                {
                    hasTag = true;
                }

                if (!hasTag)
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                // An entry with values counts one slot per value, plus one when none of them
                // equals the default value; an entry with no values, or a custom cube with no
                // entry, counts one.
                if (entry != null && entry.Values != null && entry.Values.Count > 0)
                {
                    total = total + entry.Values.Count;
                    var hasDefault = false;
                    for (int index = 0; index < entry.Values.Count; index++)
                    {
                        if (entry.Values[index].Value == entry.DefaultValue)
                        {
                            hasDefault = true;
                            break;
                        }
                    }

                    if (!hasDefault)
                    {
                        total = total + 1;
                    }
                }
                else
                {
                    total = total + 1;
                }
            }
        }

        // Rounds up: 123 blocks give 123 / 50 = 2 with 23 over, so 3 pages.
        this.mnMaxPages = total/this.NumSlots;
        if (total%this.NumSlots > 0)
        {
            this.mnMaxPages = this.mnMaxPages + 1;
        }

        // With 3 pages, a current page of 5 drops to 2; with 0 pages it drops to 0, not -1.
        if (this.mnCurrentPage > this.mnMaxPages - 1)
        {
            this.mnCurrentPage = UnityEngine.Mathf.Max(0, this.mnMaxPages - 1);
        }

        UnityEngine.Debug.Log("Search resulted in " + total + " blocks on " + this.mnMaxPages + " pages");
        // Raised so that, after EntryAdded, the next Update refills the page without another
        // count.
        this.mbPagesDirty = true;
    }
}
