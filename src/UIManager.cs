/*
 * Drives the in-game HUD and menus. Start finds, caches and mostly hides the UI panels and fills
 * the table of network interface handlers; Update then runs every frame to handle pause, help, the
 * block picker, the paint gun and the workshop overlay, and then polls the block the local player
 * is looking at to build its popup text. Any panel that needs the mouse pushes a named entry onto
 * a shared rule stack with AddUIRules and pops it with RemoveUIRules. RecalculateUIRules folds
 * that stack into static flags such as AllowMovement, CursorShown and HudShown, which the rest of
 * the class checks before it acts on input. Popups hand their text to SetInfoText, where the
 * longest remaining time wins, and UpdateSIPPanel then slides the info panel in or out.
 * UI_UpdateRate and ForceNGUIUpdate decide, through UpdateNGUISpeeds, on which frames panels may
 * refresh.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Singleton MonoBehaviour: Start stores itself in instance, and most static helpers reach panels
/// through that field. Almost all of its state lives in static fields, so rule changes made before
/// Start still update the flags.
/// </summary>
public class UIManager : MonoBehaviour {
    public const float HELD_BUTTON_SYNC_PERIOD = 1.0F;
    public const String UNKNOWN_SPRITE = "Unknown";
    public const String NO_SPRITE = "NoIcon";
    /// <summary>
    /// Lifetime in seconds that every machine popup passes to SetInfoText. UpdateSIPPanel counts
    /// mrSIPTime down each frame, so a popup that refreshes every frame keeps the panel up, and the
    /// panel stays this long after the player looks away. SetInfoText also uses this value as the
    /// ForceNGUIUpdate window when the panel first appears.
    /// </summary>
    public const float DEFAULT_MACHINE_POPUP_TIME = 0.75F;

    /// <summary>
    /// Set in Start. RecalculateUIRules checks it for null and skips all panel work until it
    /// exists, so rules added before Start only change the static flags.
    /// </summary>
    public static UIManager instance = null;

    public UICamera mUICamera;
    private GameObject Crosshair_Panel;
    public GameObject BlockSelectPanel;
    private GameObject PausePanel;
    private GameObject SettingsPanel;
    public GameObject SkinsPanel1;
    private GameObject SkinsPanel2;
    public GameObject SkinsPanel3;
    private GameObject HotbarPanel;
    public GameObject WorkshopDetailPanel;
    public GameObject WorkshopBehaviourPanel;
    private GameObject WorkshopOverviewPanel;
    /// <summary>
    /// True while a WorkshopOverviewFade rule entry is on the stack, so Update pushes that entry at
    /// most once per fade and pops it when the fade ends.
    /// </summary>
    private bool mnWorkshopOverviewFading;
    private GameObject SignEditPanel;
    private GameObject SignEditPrompt;
    /// <summary>
    /// Seconds the survival info panel has left on screen. SetInfoText only ever raises it to a
    /// longer value, and UpdateSIPPanel lowers it by the frame time each frame.
    /// </summary>
    [HideInInspector]
    public float mrSIPTime;
    /// <summary>
    /// Horizontal offset of the info panel. 0 is fully in view, and -512 or less counts as fully
    /// hidden. UpdateSIPPanel eases it toward 0 while time remains and slides it left otherwise.
    /// </summary>
    private float mrSIPPos;
    public GameObject Survival_Info_Panel;
    public UILabel Survival_Info_Panel_Label;
    private GameObject Hazard_Panel;
    private GameObject Power_Panel;
    private GameObject CopyPasteOpen_Panel;
    private GameObject SuperBuildOpen_Panel;
    private GameObject SuperBuild_Panel;
    private GameObject CopyPaste_Panel;
    private GameObject Light_Edit_Panel;
    private GameObject Light_Edit_Popup_Panel;
    private GameObject Central_Power_Hub_Panel;
    private GameObject Central_Power_Hub_Popup_Panel;
    private GameObject Crafting_Popup_Panel;
    private GameObject Press_E_Panel;
    private GameObject Press_Q_Panel;
    /// <summary>
    /// None of these panel scripts and objects are looked up in Start; they are used directly, so
    /// they have to be assigned on the component in the scene.
    /// </summary>
    public HandbookPanelScript mHelpPanel;
    public InventoryPanelScript mInventoryPanel;
    public CraftingPanelLabel mCraftingPanel;
    public ResearchPanelScript mResearchPanel;
    public GenericMachinePanelScript mGenericMachinePanel;
    public IntroPanelScript mIntroPanel;
    public ExitPanelScript mExitPanel;
    public ChatPanelScript mChatPanel;
    public DeathPanelScript mDeathPanel;
    public ItemSplitPanelScript mSplitPanel;
    public ConfirmationPanelScript mConfirmationPanel;
    public GameObject mConversionPanel;
    public MultiplayerNonHostPanelScript mMultiplayerNonHostPanel;
    public MultiplayerHostPanelScript mMultiplayerHostPanel;
    public MultiplayerClientPanelScript mMultiplayerClientPanel;
    public GameObject mDLC_Panel;
    public GameObject Waypoint_Label_Panel;
    public GameObject Waypoint_Name_Label;
    /// <summary>
    /// Captured from the waypoint label's local scale when Start runs.
    /// </summary>
    public static Vector3 Waypoint_Scale;
    private GameObject PaintGunPanel;


    private static float mrWorkshopFader = 0.0F;

    /// <summary>
    /// The Allow flags, OverrideAllowInteractingForInventory, CursorShown, HotBarShown and
    /// CrossHairShown are all results of RecalculateUIRules and are overwritten on every
    /// recalculation. Change them by adding or removing rule entries, not by assigning them.
    /// </summary>
    public static bool AllowMovement = true;
    public static bool AllowLooking = true;
    public static bool AllowBuilding = true;
    public static bool AllowInteracting = true;
    /// <summary>
    /// True when the newest entry naming inventory asked for AllowInventory. UpdateInventoryPanel
    /// then opens the inventory even while AllowInteracting is false, which is how the Machine
    /// rules keep the inventory usable.
    /// </summary>
    public static bool OverrideAllowInteractingForInventory = false;

    public static bool CursorShown = false;

    public static bool SteadyCamActive = false;

    /// <summary>
    /// The HUD state that was last applied. RecalculateUIRules toggles the hazard panel, the power
    /// panel and the UI camera only when the newly computed value differs from this one.
    /// </summary>
    public static bool HudShown = true;
    public static bool HotBarShown = true;
    /// <summary>
    /// Set by PauseGame and cleared by UnpauseGame. Escape and the Pause button both check it to
    /// choose between pausing and unpausing.
    /// </summary>
    public static bool GamePaused = false;

    public static bool UsingUIUpdateRate = false;
    /// <summary>
    /// Follows the crosshair panel. Only ShowCrossHair and HideCrossHair change it, and both are
    /// called from RecalculateUIRules.
    /// </summary>
    public static bool CrossHairShown = false;

    /// <summary>
    /// Seconds during which building is held back. UnpauseGame and the sign popup set it to 0.5,
    /// and Update subtracts the frame time every frame, so the value keeps sinking below zero when
    /// nothing resets it.
    /// </summary>
    public static float DisallowBuildingTimer = 0.0f;
    /// <summary>
    /// While true, Update returns right after its text field check, so hotkeys, machine popups and
    /// the info panel slide all stop until editing ends.
    /// </summary>
    public static bool mbEditingTextField = false;
    /// <summary>
    /// The text box being edited, or null. With a box set, Update ends editing once the box loses
    /// selection; with null, editing lasts until TextFieldSubmit runs or the sign popup clears it.
    /// </summary>
    public static UIInput mEditTextBox = null;

    /// <summary>
    /// Set from outside this class and consumed by Update, which calls HandleResearchUpdated once
    /// and then clears the flag.
    /// </summary>
    public static bool mbResearchUpdated = false;

    /// <summary>
    /// Frames counted by Update. It drives the panel refresh divisor, the crash check on every 10th
    /// frame and the blinking and rotating hint lines in several popups.
    /// </summary>
    private int mnUpdates = 0;

    /// <summary>
    /// Countdown in seconds that runs only while the game is unpaused. When it reaches zero,
    /// ShownFirstHelpScreen is cleared, so the next Help press opens the welcome page.
    /// </summary>
    public static float mrHandbookDisplayDelay = 0.0f;

    /// <summary>
    /// The drag icon and background net are passed to the DragAndDropManager that Start creates.
    /// </summary>
    public UISprite mDragIcon;
    public GameObject mDragBackgroundNet;
    public DragAndDropManager mDragAndDropManager;

    /// <summary>
    /// Ordered stack of named rule sets. Later entries override earlier ones setting by setting.
    /// Every read and write goes through mUiRulesLock.
    /// </summary>
    private static List<UIRulesWithId> mUiRulesList = new List<UIRulesWithId>();
    private static readonly object mUiRulesLock = new object();

    /// <summary>
    /// Both fields are replaced in Start by the particle systems found by object name, whatever was
    /// assigned in the inspector.
    /// </summary>
    public ParticleSystem EnergyDrainParticles, EnergyAddParticles;

    /// <summary>
    /// Maps an interface name to its handler. Filled by InitNetworkCommandFunctions in Start and
    /// read by HandleClientInterfaceCommand.
    /// </summary>
    public static Dictionary<String, HandleNetworkCommand> NetworkCommandFunctions;

    /// <summary>
    /// Divisor for panel refreshes. 1 (UI rate) lets panels update every frame, and 30 (game rate)
    /// lets them update only on frames whose count is a multiple of 30. UpdateNGUISpeeds applies
    /// it.
    /// </summary>
    public static int UI_UpdateRate = 1;
    /// <summary>
    /// Recomputed every frame by UpdateNGUISpeeds. It is true on frames where panels may refresh.
    /// </summary>
    public static bool PanelsAllowedToUpdate = true;
    /// <summary>
    /// False means the next Help press shows the welcome page before anything else, and the press
    /// then sets it back to true.
    /// </summary>
    public static bool ShownFirstHelpScreen = true;

    /// <summary>
    /// True while the world conversion confirmation panel is up. This lets Update open that panel
    /// once and close it the first frame conversion is no longer the load state.
    /// </summary>
    private bool mbWorldConversionPopupShown = false;
    private float mrWorldConversionPreviousProgress = 0f;

    /// <summary>
    /// When true, Update ramps up the Gaussian blur on the main camera; when false, the blur decays
    /// and the component is switched off.
    /// </summary>
    public bool mbMenuBlurEnabled;

    /// <summary>
    /// Seconds during which panels update every frame whatever UI_UpdateRate says. UpdateNGUISpeeds
    /// counts it down, and any code can raise it to get smooth animation for a short time.
    /// </summary>
    public static float ForceNGUIUpdate = 0.0f;

    /// <summary>
    /// Elapsed seconds of world conversion and the smoothed estimate of its total length, both
    /// shown on the conversion panel.
    /// </summary>
    private float mrConversionTime;
    private float mrEstimatedConversionTime;
    /// <summary>
    /// Set once the startup hardware warnings have been checked, so they run once per session.
    /// </summary>
    private bool mbShownStartupMessage;

    /// <summary>
    /// Hold timers and step sizes for the repeating lift range changes in UpdateLiftPopup. A fresh
    /// press resets each pair to 0 and 1.
    /// </summary>
    private float mrExtendMultiplierTimer;
    private float mrContractMultiplierTimer;
    private float mRetakeDebounce;
    private int mnExtendMultiplier = 1;
    private int mnContractMultiplier = 1;


    /// <summary>
    /// Runs once. Crash detection and the network handler table are set up first, then every panel
    /// is found, cached and mostly deactivated, so play starts with only HUD elements showing.
    /// GameObject.Find only returns active objects, so the panels and effects looked up that way
    /// must be active in the scene when this runs.
    /// </summary>
    void Start() {
        // Instantiates the crash detection now.
        CrashDetectionManager.Instantiate();

        InitNetworkCommandFunctions();

        // Times the panel lookups for the log line near the end of the method.
        Stopwatch lTimer = new Stopwatch();
        lTimer.Start();
        // From here on the static rule methods can reach this object and apply crosshair and HUD
        // changes.
        instance = this;

        EnergyDrainParticles = GameObject.Find("EnergyDrainEffect").GetComponent<ParticleSystem>();
        EnergyAddParticles = GameObject.Find("EnergyAddEffect").GetComponent<ParticleSystem>();

        Crosshair_Panel = GameObject.Find("Crosshair_Panel");
        Crosshair_Panel.SetActive(false);
        // The three skin panels are switched together everywhere in this class, and SkinsPanel1
        // alone is tested as the state of the whole skin menu.
        SkinsPanel1 = transform.Search("Skin_Select_Graphics_Panel").gameObject;
        SkinsPanel2 = transform.Search("Skin_Select_Background_Panel").gameObject;
        SkinsPanel3 = transform.Search("Skin_Select_Label_Panel").gameObject;
        SkinsPanel1.SetActive(false);
        SkinsPanel2.SetActive(false);
        SkinsPanel3.SetActive(false);

        BlockSelectPanel = transform.Search("BlockSelect_Panel").gameObject;
        if (BlockSelectPanel == null) {
            Debug.LogError("Missing BlockSelect_Panel from hierarchy?? (disabled??)");
        }
        BlockSelectPanel.SetActive(false);

        PausePanel = transform.Search("Pause_Panel").gameObject;
        if (PausePanel == null) {
            Debug.LogError("Missing Pause_Panel from hierarchy?? (disabled??)");
        }
        PausePanel.SetActive(false);

        SettingsPanel = transform.Search("Settings_Panel").gameObject;
        if (SettingsPanel == null) {
            Debug.LogError("Missing Settings_Panel from hierarchy?? ");
        }
        SettingsPanel.SetActive(false);

        HotbarPanel = GameObject.Find("Hotbar_Bottom_Panel");
        if (HotbarPanel == null) {
            Debug.LogError("Missing Hotbar_Bottom_Panel from hierarchy?? (disabled??)");
        }
        // The hot bar is the one panel that is forced active rather than hidden.
        HotbarPanel.SetActive(true);

        Central_Power_Hub_Panel = transform.Search("Central_Power_Hub_Panel").gameObject;
        if (Central_Power_Hub_Panel == null) {
            Debug.LogError("Missing Central_Power_Hub_Panel from hierarchy?? (disabled??)");
        }
        Central_Power_Hub_Panel.SetActive(false);

        Central_Power_Hub_Popup_Panel = transform.Search("Power_Hub_Popup_Panel").gameObject;
        if (Central_Power_Hub_Popup_Panel == null) {
            Debug.LogError("Missing Power_Hub_Popup_Panel from hierarchy?? (disabled??)");
        }
        Central_Power_Hub_Popup_Panel.SetActive(false);

        WorkshopDetailPanel = transform.Search("Workshop_Detail_Panel").gameObject;
        if (WorkshopDetailPanel == null) {
            Debug.LogError("Missing Workshop_Detail_Panel from hierarchy?? (disabled??)");
        }
        // Alpha is set to zero before deactivation, so each workshop panel starts fully
        // transparent when it is later activated and faded in.
        WorkshopDetailPanel.GetComponent<UIPanel>().alpha = 0.0f;
        WorkshopDetailPanel.SetActive(false);

        WorkshopBehaviourPanel = transform.Search("Workshop_Behaviour_Panel").gameObject;
        if (WorkshopBehaviourPanel == null) {
            Debug.LogError("Missing Workshop_Behaviour_Panel from hierarchy?? (disabled??)");
        }
        WorkshopBehaviourPanel.GetComponent<UIPanel>().alpha = 0.0f;
        WorkshopBehaviourPanel.SetActive(false);

        WorkshopOverviewPanel = transform.Search("Workshop_Panel").gameObject;
        if (WorkshopOverviewPanel == null) {
            Debug.LogError("Missing Workshop_Panel from hierarchy?? (disabled??)");
        }
        WorkshopOverviewPanel.GetComponent<UIPanel>().alpha = 0.0f;
        WorkshopOverviewPanel.SetActive(false);

        SignEditPanel = transform.Search("Sign_Edit_Panel").gameObject;
        if (SignEditPanel == null) {
            Debug.LogError("Missing Sign_Edit_Panel from hierarchy?? (disabled??)");
        }
        SignEditPanel.SetActive(false);

        SignEditPrompt = GameObject.Find("Sign_Edit_Popup_Panel");
        if (SignEditPrompt == null) {
            Debug.LogError("Missing Sign_Edit_Popup_Panel from hierarchy?? (disabled??)");
        }
        SignEditPrompt.SetActive(false);

        Press_E_Panel = GameObject.Find("Press_E_Panel");
        Press_Q_Panel = GameObject.Find("Press_Q_Panel");

        Hazard_Panel = GameObject.Find("Hazard_Panel");
        // In creative mode the hazard panel starts hidden. RecalculateUIRules can still turn it
        // back on whenever the HUD state flips.
        if (WorldScript.meGameMode == eGameMode.eCreative) {
            Hazard_Panel.SetActive(false);
        }
        Power_Panel = GameObject.Find("Power_Panel");

        // The creative copy-paste and super-build open buttons start hidden.
        // ChangeWeaponRelatedDisplays shows them only for the laser drill in creative mode.
        CopyPasteOpen_Panel = GameObject.Find("CopyPaste_Open_Button");
        CopyPasteOpen_Panel.SetActive(false);

        SuperBuildOpen_Panel = GameObject.Find("SuperBuild_Open_Button");
        SuperBuildOpen_Panel.SetActive(false);

        SuperBuild_Panel = transform.Search("SuperBuild_Panel").gameObject;
        SuperBuild_Panel.SetActive(false);

        CopyPaste_Panel = GameObject.Find("CopyPaste_Panel");
        CopyPaste_Panel.SetActive(false);


        Light_Edit_Panel = transform.Search("Light_Edit_Panel").gameObject;
        if (Light_Edit_Panel == null) {
            Debug.LogError("Light_Edit_Panel missing!");
        }
        Light_Edit_Panel.SetActive(false);

        Light_Edit_Popup_Panel = transform.Search("Light_Edit_Popup_Panel").gameObject;
        Light_Edit_Popup_Panel.SetActive(false);

        PaintGunPanel = transform.Search("Paint_Gun_Panel").gameObject;
        if (PaintGunPanel == null) {
            Debug.LogError("Missing Paint_Gun_Panel from hierarchy?? (disabled??)");
        }
        PaintGunPanel.SetActive(false);

        Crafting_Popup_Panel = transform.Search("Crafting_Popup_Panel").gameObject;
        Crafting_Popup_Panel.SetActive(false);

        mDLC_Panel.SetActive(false);

        // This manager owns the drag-and-drop state, and Update advances it each frame through
        // UnityUpdate.
        mDragAndDropManager = new DragAndDropManager(mDragIcon, mDragBackgroundNet);

        Waypoint_Scale = Waypoint_Name_Label.transform.localScale;

        lTimer.Stop();
        Debug.Log("UI took " + lTimer.Elapsed.TotalMilliseconds.ToString() + " to initialise");

        // The handler is registered as a delegate, so it reads panel and selection state when the
        // handbook calls it, not when it is registered.
        HandbookManager.RegisterContextHandler(new HandbookContextHandler(ContextualHelpHandler));

        // The conversion panel starts visible and stays up until HideLoadingBackground deactivates
        // it.
        mConversionPanel.SetActive(true);
    }


    /// <summary>
    /// Builds the handbook's context list from the current state. An open power hub panel adds a
    /// machine entry. In survival, the selected block adds a material entry when it is researched
    /// or an unknown-materials guide when it is not, followed by welcome, first night and controls
    /// guides. Other modes get only welcome and finding-survival guides. The numeric arguments are
    /// passed through as they are.
    /// </summary>
    List<HandbookContextEntry> ContextualHelpHandler() {
        List<HandbookContextEntry> ret = new List<HandbookContextEntry>();

        if (Central_Power_Hub_Panel.activeSelf) {
            ret.Add(HandbookContextEntry.Material(750, 502, 0, "Selected Machine"));
        }

        if (WorldScript.meGameMode == eGameMode.eSurvival) {
            // Each link in the player chain is checked for null first, so when no player or picker
            // exists yet the list holds just the fixed guides.
            if ((WorldScript.instance != null) && (WorldScript.instance.localPlayerInstance != null) && (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker != null)) {

                if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.Conveyor) {
                    ConveyorEntity conv = (ConveyorEntity)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
                    // Only a selected conveyor whose counter is above zero adds the Mynocks guide.
                    if ((conv != null) && (conv.mrMynockCounter > 0f)) {
                        ret.Add(HandbookContextEntry.Guide(599, "Mynocks"));
                    }
                }

                if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType != 0) {
                    // Runs before type and value are read, so the entry uses whatever type and
                    // value remain after the builder's multiblock override.
                    WorldScript.instance.localPlayerInstance.mBuilder.OverrideBlockTypeAndValueForMultiblocks();

                    ushort type = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType;
                    ushort value = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockValue;

                    if (WorldScript.mLocalPlayer.mResearch.IsKnown(type, value)) {
                        TerrainDataEntry info = TerrainData.mEntries[type];
                        if (info != null) {
                            TerrainDataValueEntry valueEntry = info.GetValue(value);
                            // When the selected value has no entry of its own, the type's default
                            // value is used for the handbook entry.
                            if (valueEntry == null) {
                                value = TerrainData.GetDefaultValue(type);
                            }

                            ret.Add(HandbookContextEntry.Material(550, type, value, "Selected Block"));
                        }
                    } else {
                        ret.Add(HandbookContextEntry.Guide(550, "unknown materials"));
                    }
                }
            }

            ret.Add(HandbookContextEntry.Guide(220, "welcome"));
            ret.Add(HandbookContextEntry.Guide(219, "first night"));
            ret.Add(HandbookContextEntry.Guide(218, "controls"));
        } else {
            ret.Add(HandbookContextEntry.Guide(220, "welcome"));
            ret.Add(HandbookContextEntry.Guide(219, "findingSurvival"));
        }

        return ret;
    }

    /// <summary>
    /// Private; called only from RecalculateUIRules, so the flag and the panel always follow the
    /// rule stack.
    /// </summary>
    private void ShowCrossHair() {
        CrossHairShown = true;
        this.Crosshair_Panel.SetActive(true);
    }

    private void HideCrossHair() {
        CrossHairShown = false;
        this.Crosshair_Panel.SetActive(false);
    }

    /// <summary>
    /// Opening and closing the super-build and copy-paste panels only changes their active state;
    /// no rule entries are pushed here.
    /// </summary>
    public void OpenSuperBuildPanel() {
        this.SuperBuild_Panel.SetActive(true);
    }

    public void CloseSuperBuildPanel() {
        this.SuperBuild_Panel.SetActive(false);
    }

    public void OpenCopyPastePanel() {
        this.CopyPaste_Panel.SetActive(true);
    }

    public void CloseCopyPastePanel() {
        this.CopyPaste_Panel.SetActive(false);
    }

    /// <summary>
    /// Settings replaces the pause menu, and CloseSettingsPanel swaps them back, so the Pause rule
    /// entry stays in force throughout.
    /// </summary>
    public void OpenSettingsPanel() {
        this.PausePanel.SetActive(false);
        this.SettingsPanel.SetActive(true);
    }

    public void CloseSettingsPanel() {
        this.PausePanel.SetActive(true);
        this.SettingsPanel.SetActive(false);
    }

    /// <summary>
    /// The skin menu replaces the pause menu and turns on the menu blur that Update ramps in;
    /// CloseSkinPanel reverses all three steps.
    /// </summary>
    public void OpenSkinPanel() {
        this.PausePanel.SetActive(false);
        this.SkinsPanel1.SetActive(true);
        this.SkinsPanel2.SetActive(true);
        this.SkinsPanel3.SetActive(true);
        this.mbMenuBlurEnabled = true;
    }

    public void CloseSkinPanel() {
        this.PausePanel.SetActive(true);
        this.SkinsPanel1.SetActive(false);
        this.SkinsPanel2.SetActive(false);
        this.SkinsPanel3.SetActive(false);
        this.mbMenuBlurEnabled = false;
    }

    /// <summary>
    /// Uses the active state of SkinsPanel1 as the state of all three skin panels.
    /// </summary>
    public void ToggleSkinPanel() {
        if (this.SkinsPanel1.activeSelf) {
            CloseSkinPanel();
        } else {
            OpenSkinPanel();
        }
    }

    /// <summary>
    /// Adds UI rules to stack of UI rules
    /// </summary>
    public static void AddUIRules(String id, UIRules rules) {
        // No check is made for an existing entry with this id, so adding an id twice leaves two
        // entries, and a single RemoveUIRules later removes both. The flags are recalculated while
        // the lock is still held.
        lock (mUiRulesLock) {
            mUiRulesList.Add(new UIRulesWithId(id, rules));
            RecalculateUIRules();
        }
    }

    /// <summary>
    /// Updates UI rules in list of UI rules
    /// </summary>
    public static void UpdateUIRules(String id, UIRules rules) {
        // Changes every entry with this id whose rules differ. An id that is not on the stack is
        // ignored rather than added, and nothing is recalculated when no entry actually changed.
        lock (mUiRulesLock) {
            bool madeChanges = false;

            for (int i = 0; i < mUiRulesList.Count; i++) {
                if ((mUiRulesList[i].Id == id) && (mUiRulesList[i].Rules != rules)) {
                    mUiRulesList[i].Rules = rules;
                    madeChanges = true;
                }
            }

            if (madeChanges) {
                RecalculateUIRules();
            }
        }
    }

    /// <summary>
    /// Removes any UI rules that match id
    /// </summary>
    public static void RemoveUIRules(String id) {
        // After RemoveAt the index steps back, so the entry that slid into slot i is also checked.
        // Every entry with the id is removed, and an id that is absent leaves the flags untouched.
        lock (mUiRulesLock) {
            bool madeChanges = false;

            for (int i = 0; i < mUiRulesList.Count; i++) {
                if (mUiRulesList[i].Id == id) {
                    mUiRulesList.RemoveAt(i);
                    i--;
                    madeChanges = true;
                }
            }

            if (madeChanges) {
                RecalculateUIRules();
            }
        }
    }


    /// <summary>
    /// Calculates settings using UI rules that are on stack
    /// </summary>
    private static void RecalculateUIRules() {
        // Callers hold mUiRulesLock. The starting values are what an empty stack produces:
        // everything allowed, cursor and crosshair hidden, HUD and hot bar shown, and the game
        // update rate.
        bool allowMovement = true;
        bool allowLooking = true;
        bool allowBuilding = true;
        bool allowInteracting = true;
        bool overrideInteracting = false;

        bool cursor = false;

        bool hud = true;
        bool hotBar = true;

        bool crosshairShown = false;

        bool useUIUpdateRate = false;

        // Change relevant required bools when state changes
        for (int i = 0; i < mUiRulesList.Count; i++) {
            // Entries are read from oldest to newest, so a later entry overrides earlier ones for
            // each setting it names, and settings it does not name keep their value. Within one
            // entry the Restrict test follows the Allow test, so an entry that carries both ends
            // up restricted. Example: Intro (HideCursor, HideHud) followed by Pause (ShowCursor,
            // ShowHud) ends with cursor and HUD shown.
            if ((mUiRulesList[i].Rules & UIRules.AllowMovement) == UIRules.AllowMovement) {
                allowMovement = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.RestrictMovement) == UIRules.RestrictMovement) {
                allowMovement = false;
            }

            if ((mUiRulesList[i].Rules & UIRules.AllowLooking) == UIRules.AllowLooking) {
                allowLooking = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.RestrictLooking) == UIRules.RestrictLooking) {
                allowLooking = false;
            }

            if ((mUiRulesList[i].Rules & UIRules.AllowBuilding) == UIRules.AllowBuilding) {
                allowBuilding = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.RestrictBuilding) == UIRules.RestrictBuilding) {
                allowBuilding = false;
            }

            if ((mUiRulesList[i].Rules & UIRules.AllowInteracting) == UIRules.AllowInteracting) {
                allowInteracting = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.RestrictInteracting) == UIRules.RestrictInteracting) {
                allowInteracting = false;
            }

            // AllowInventory and RestrictInventory only drive
            // OverrideAllowInteractingForInventory; they never change AllowInteracting.
            if ((mUiRulesList[i].Rules & UIRules.AllowInventory) == UIRules.AllowInventory) {
                overrideInteracting = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.RestrictInventory) == UIRules.RestrictInventory) {
                overrideInteracting = false;
            }

            if ((mUiRulesList[i].Rules & UIRules.ShowCursor) == UIRules.ShowCursor) {
                cursor = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.HideCursor) == UIRules.HideCursor) {
                cursor = false;
            }

            if ((mUiRulesList[i].Rules & UIRules.ShowHud) == UIRules.ShowHud) {
                hud = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.HideHud) == UIRules.HideHud) {
                hud = false;
            }

            if ((mUiRulesList[i].Rules & UIRules.ShowHotBar) == UIRules.ShowHotBar) {
                hotBar = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.HideHotBar) == UIRules.HideHotBar) {
                hotBar = false;
            }

            if ((mUiRulesList[i].Rules & UIRules.ShowCrossHair) == UIRules.ShowCrossHair) {
                crosshairShown = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.HideCrossHair) == UIRules.HideCrossHair) {
                crosshairShown = false;
            }

            // Whichever of SetUIUpdateRate or SetGameUpdateRate comes later wins. When no entry
            // names either, the game rate applies.
            if ((mUiRulesList[i].Rules & UIRules.SetUIUpdateRate) == UIRules.SetUIUpdateRate) {
                useUIUpdateRate = true;
            }
            if ((mUiRulesList[i].Rules & UIRules.SetGameUpdateRate) == UIRules.SetGameUpdateRate) {
                useUIUpdateRate = false;
            }
        }


        // Change bools if i need
        AllowMovement = allowMovement;
        AllowInteracting = allowInteracting;
        AllowLooking = allowLooking;
        AllowBuilding = allowBuilding;
        OverrideAllowInteractingForInventory = overrideInteracting;
        // Cursor and hot bar count as shown only while the HUD is shown, but the cursor lock
        // follows the cursor setting alone. Example: ShowCursor together with HideHud unlocks the
        // cursor while leaving CursorShown false, so SetInfoText keeps showing popups.
        CursorShown = (cursor) && hud;
        Screen.lockCursor = !cursor;
        HotBarShown = (hotBar) && hud;

        // A headless server always gets a free cursor and no player control, whatever the stack
        // holds.
        if (PersistentSettings.mbHeadlessServer) {
            Screen.lockCursor = false;
            CursorShown = true;
            AllowMovement = false;
            AllowInteracting = false;
            AllowLooking = false;
            AllowBuilding = false;
        }

        if (useUIUpdateRate) {
            SetUIUpdateRate();
        } else {
            SetGameUpdateRate();
        }

        // Panel work needs the singleton. Before Start only the static flags change, and HudShown
        // keeps its old value, so the first HUD change after Start is still applied to the panels.
        if (instance != null) {
            if (crosshairShown && hud) {
                instance.ShowCrossHair();
            } else {
                instance.HideCrossHair();
            }
            // The UI camera is looked up by name each time the HUD state flips; turning it off
            // hides everything that camera renders, not just the two panels toggled here.
            if (HudShown != hud) {
                instance.Hazard_Panel.SetActive(hud);
                instance.Power_Panel.SetActive(hud);
                GameObject lUICamera = GameObject.Find("UI Camera");
                lUICamera.GetComponent<Camera>().enabled = hud;
                HudShown = hud;
            }
        }
    }

    /// <summary>
    /// Logs UI rules to the visible console
    /// </summary>
    public void LogUIRules() {
        // Prints ids newest first, which is the order of precedence.
        lock (mUiRulesLock) {
            for (int i = mUiRulesList.Count - 1; i >= 0; i--) {
                Console.LogTargetFunction(mUiRulesList[i].Id, ConsoleMessageType.Log);
            }
        }
    }


    /// <summary>
    /// Requires Start to have set instance, because the field is used without a check.
    /// </summary>
    public static bool IsInventoryShown() {
        return instance.mInventoryPanel.gameObject.activeSelf;
    }

    /// <summary>
    /// The Intro entry freezes the player and hides cursor, HUD and hot bar until EndIntroSequence
    /// removes it. The weapon is cleared first, so weapon-specific panels and their rule entries
    /// are closed.
    /// </summary>
    public void ShowIntroPanel() {
        AddUIRules("Intro", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.HideCursor | UIRules.HideHud | UIRules.HideHotBar);

        WeaponSelectScript.meNextWeapon = eWeaponType.eNone;
        ChangeWeaponRelatedDisplays(eWeaponType.eNone);

        mIntroPanel.Show();
    }

    /// <summary>
    /// Turns gravity back on for the local player, pops the Intro rules, shows the pet and hands
    /// the laser drill back. Through ChangeWeaponRelatedDisplays this also shows the creative build
    /// buttons.
    /// </summary>
    public void EndIntroSequence() {
        Debug.LogWarning("Enabling Player now!");
        WorldScript.instance.localPlayerInstance.mbGravity = true;

        RemoveUIRules("Intro");
        ARTHERPetSurvival.instance.gameObject.SetActive(true);

        WeaponSelectScript.meNextWeapon = eWeaponType.eLaserDrill;
        ChangeWeaponRelatedDisplays(eWeaponType.eLaserDrill);
    }

    /// <summary>
    /// Hides the pause menu but leaves the Pause rule entry on the stack, so the cursor stays free
    /// while the handbook is open.
    /// </summary>
    public void OpenHandbook() { //need this for a menu button
        instance.PausePanel.SetActive(false);
        HandbookPanelScript.instance.Show();
    }

    /// <summary>
    /// Clients, servers that are not hosting and hosting servers each get their own panel, and the
    /// pause menu is hidden in every case.
    /// </summary>
    public void OpenMultiplayerPanel() {
        if (!WorldScript.mbIsServer) {
            mMultiplayerClientPanel.Show();
        } else if (!NetworkManager.mbHostingServer) {
            mMultiplayerNonHostPanel.Show();
        } else {
            mMultiplayerHostPanel.Show();
        }

        PausePanel.SetActive(false);
    }

    /// <summary>
    /// Closes the first multiplayer panel it finds open. When showPauseMenu is false, the Pause
    /// rules are also removed, which PauseGame relies on before it pushes them again. Returns
    /// whether a panel was closed.
    /// </summary>
    public bool CloseMultiplayerPanel(bool showPauseMenu) {
        bool didClose = false;
        if (mMultiplayerClientPanel.gameObject.activeSelf) {
            mMultiplayerClientPanel.Hide();
            didClose = true;
        } else if (mMultiplayerNonHostPanel.gameObject.activeSelf) {
            mMultiplayerNonHostPanel.Hide();
            didClose = true;
        } else if (mMultiplayerHostPanel.gameObject.activeSelf) {
            mMultiplayerHostPanel.Hide();
            didClose = true;
        }

        if (showPauseMenu) {
            PausePanel.SetActive(true);
        } else {
            RemoveUIRules("Pause");
        }

        return didClose;
    }

    /// <summary>
    /// Counterpart to the paint gun toggle in Update: the panel and its Paint rules are removed
    /// together.
    /// </summary>
    public void ClosePaintPanel() {
        PaintGunPanel.SetActive(false);
        UIManager.RemoveUIRules("Paint");
    }

    /// <summary>
    /// Closes every major window before the death panel appears. Help is closed first, so any
    /// windows it had hidden are reshown and then closed again by the checks that follow. Inventory
    /// and machine panels also cancel a drag in progress and switch off the drag background, as
    /// they do everywhere those panels close.
    /// </summary>
    public void ShowDeathPanel(string reason) {
        bool hadMajorWindow = false;
        if (mSplitPanel.gameObject.activeSelf) {
            mSplitPanel.Hide();
            hadMajorWindow = true;
        }
        if (mHelpPanel.gameObject.activeSelf) {
            mHelpPanel.Hide();
            ReshowWindowsHiddenByHelp();
            hadMajorWindow = true;
        }
        if (mResearchPanel.mbActive) {
            mResearchPanel.Hide();
            hadMajorWindow = true;
        }
        if (mCraftingPanel.gameObject.activeSelf) {
            mCraftingPanel.Hide();
            hadMajorWindow = true;
        }
        if (mInventoryPanel.gameObject.activeSelf) {
            mInventoryPanel.Hide();
            DragAndDropManager.instance.CancelDrag();
            DragAndDropManager.instance.DisableDragBackground();
            hadMajorWindow = true;
        }
        if (mGenericMachinePanel.gameObject.activeSelf) {
            mGenericMachinePanel.Hide();
            DragAndDropManager.instance.CancelDrag();
            DragAndDropManager.instance.DisableDragBackground();
            hadMajorWindow = true;
        }

        PausePanel.SetActive(false);

        if (Central_Power_Hub_Panel.activeSelf) {
            Central_Power_Hub_Panel.SetActive(false);
            UIManager.RemoveUIRules("CPH");
            hadMajorWindow = true;
        }

        mDeathPanel.Show(reason);
    }


    /// <summary>
    /// Escape removes windows one layer per press: the split panel first, then help, then every
    /// other window at once, and it returns without pausing whenever something was closed.
    /// forcePause, used by the Pause button and focus changes, closes all layers and pauses in the
    /// same call. Example: Escape with the inventory open only closes it, and a second Escape
    /// brings up the pause menu.
    /// </summary>
    public void PauseGame(bool forcePause) {
        if (PausePanel.activeSelf) {
            Debug.Log("Attempting to pause but pause menu already active?");
        }

        bool hadMajorWindow = false;
        if (mSplitPanel.gameObject.activeSelf) {
            mSplitPanel.Hide();
            hadMajorWindow = true;
        }

        // Help is only considered when no split panel was closed, unless the pause is forced.
        if ((!hadMajorWindow) || forcePause) {
            if (mHelpPanel.gameObject.activeSelf) {
                mHelpPanel.Hide();
                ReshowWindowsHiddenByHelp();
                hadMajorWindow = true;
            }

            // The remaining windows are closed together, only when neither the split panel nor
            // help was closed in this call, or when forced.
            if ((!hadMajorWindow) || forcePause) {
                if (SkinsPanel1.activeSelf) {
                    SkinsPanel1.SetActive(false);
                    SkinsPanel2.SetActive(false);
                    SkinsPanel3.SetActive(false);
                    hadMajorWindow = true;
                }

                if (SettingsPanel.activeSelf) {
                    SettingsPanel.SetActive(false);
                    hadMajorWindow = true;
                }

                if (mResearchPanel.mbActive) {
                    mResearchPanel.Hide();
                    hadMajorWindow = true;
                }
                if (mCraftingPanel.gameObject.activeSelf) {
                    mCraftingPanel.Hide();
                    hadMajorWindow = true;
                }
                if (mInventoryPanel.gameObject.activeSelf) {
                    mInventoryPanel.Hide();
                    DragAndDropManager.instance.CancelDrag();
                    DragAndDropManager.instance.DisableDragBackground();
                    hadMajorWindow = true;
                }
                if (mGenericMachinePanel.gameObject.activeSelf) {
                    mGenericMachinePanel.Hide();
                    DragAndDropManager.instance.CancelDrag();
                    DragAndDropManager.instance.DisableDragBackground();
                    hadMajorWindow = true;
                }
                if (Central_Power_Hub_Panel.activeSelf) {
                    UIManager.RemoveUIRules("CPH");
                    Central_Power_Hub_Panel.SetActive(false);
                    hadMajorWindow = true;
                }
                // Called with false, so no pause menu appears here, and any Pause entry is dropped
                // before the entry pushed further down.
                if (CloseMultiplayerPanel(false)) {
                    hadMajorWindow = true;
                }

                if (BlockSelectPanel.activeSelf) {
                    UIManager.RemoveUIRules("BlockPicker");
                    BlockSelectPanel.SetActive(false);
                    hadMajorWindow = true;
                }

                // Only the workshop details flag is cleared; no panel or rule entry is touched.
                if ((WorldScript.meGameMode == eGameMode.eCreative) && (WorkshopPanel.instance != null) && WorkshopPanel.instance.mbDetailsShown) {
                    WorkshopPanel.instance.mbDetailsShown = false;
                    hadMajorWindow = true;
                }
            }
        }

        // If a window was closed and the pause was not forced, the game stays unpaused, and a dead
        // player's death panel is shown again.
        if (hadMajorWindow && !forcePause) {
            if (WorldScript.mLocalPlayer.meState == PlayState.Dead) {
                mDeathPanel.ReShow();
            }
            return;
        }

        // The death panel steps aside while paused, and UnpauseGame shows it again if the player
        // is still dead.
        if (mDeathPanel.gameObject.activeSelf) {
            mDeathPanel.HideOnPause();
        }

        this.PausePanel.SetActive(true);
        GamePaused = true;

        // Passing eNone hides weapon-specific panels and their rule entries, such as the block
        // picker and the paint panel.
        ChangeWeaponRelatedDisplays(eWeaponType.eNone);

        // The Pause entry freezes the player, shows cursor and HUD, hides the hot bar and switches
        // panels to every-frame refreshes.
        UIManager.AddUIRules("Pause", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.ShowHud | UIRules.HideHotBar | UIRules.SetUIUpdateRate);

        Debug.Log("Paused game; showing cursor");
    }


    /// <summary>
    /// Closes every menu the pause screen can open, shows the death panel again for a dead player
    /// and pops the Pause rules. For a living player it also restores the displays for the active
    /// weapon and holds back building for half a second.
    /// </summary>
    public void UnpauseGame() {
        if (mHelpPanel.gameObject.activeSelf) {
            mHelpPanel.Hide();
        }

        if (SettingsPanel.activeSelf) {
            SettingsPanel.SetActive(false);
        }

        if (SkinsPanel1.activeSelf) {
            SkinsPanel1.SetActive(false);
            SkinsPanel2.SetActive(false);
            SkinsPanel3.SetActive(false);
            mbMenuBlurEnabled = false;
        }

        if (mMultiplayerClientPanel.gameObject.activeSelf) {
            mMultiplayerClientPanel.Hide();
        } else if (mMultiplayerNonHostPanel.gameObject.activeSelf) {
            mMultiplayerNonHostPanel.Hide();
        } else if (mMultiplayerHostPanel.gameObject.activeSelf) {
            mMultiplayerHostPanel.Hide();
        }

        if (WorldScript.mLocalPlayer.meState == PlayState.Dead) {
            mDeathPanel.ReShow();
        }

        RemoveUIRules("Pause");

        if (!PausePanel.activeSelf) {
            Debug.Log("Attempting to unpause but pause menu already active?");
        }

        PausePanel.SetActive(false);
        GamePaused = false;

        if ((WorldScript.mLocalPlayer != null) && (WorldScript.mLocalPlayer.meState != PlayState.Dead)) {
            Debug.LogWarning("Unpaused game; hiding cursor");
            ChangeWeaponRelatedDisplays(WeaponSelectScript.meActiveWeapon);

            DisallowBuildingTimer = 0.5f;
        }
    }

    /// <summary>
    /// Game rate: panels refresh on every 30th frame, unless UpdateNGUISpeeds lowers the divisor.
    /// </summary>
    private static void SetGameUpdateRate() {
        UI_UpdateRate = 30;
    }

    /// <summary>
    /// UI rate: panels refresh every frame.
    /// </summary>
    private static void SetUIUpdateRate() {
        UI_UpdateRate = 1;
    }

    /// <summary>
    /// While ForceNGUIUpdate is positive, panels update every frame and the countdown shrinks by
    /// the frame time. Otherwise a refresh happens only on frames whose count is a multiple of the
    /// divisor. At 60 fps, a rate of 30 gives 2 refreshes a second, capped at 5 it gives 12, and a
    /// rate of 1 gives 60.
    /// </summary>
    private void UpdateNGUISpeeds() {
        if (ForceNGUIUpdate > 0.0f) {
            PanelsAllowedToUpdate = true;
            ForceNGUIUpdate -= Time.deltaTime;
            return;
        }
        int lnUpdateRate = UI_UpdateRate;
        // With frame-rate balancing on and the frame rate not low, the divisor is at most 5.
        if (PersistentSettings.AutoBalanceFrameRate && !CamDetail.mbFrameRateLow) {
            lnUpdateRate = Mathf.Min(UI_UpdateRate, 5);
        }
        if ((mnUpdates % lnUpdateRate) == 0) {
            PanelsAllowedToUpdate = true;
        } else {
            PanelsAllowedToUpdate = false;
        }
    }

    /// <summary>
    /// Any answer simply closes the panel and pops its Confirmation rules.
    /// </summary>
    private void ConfirmationPanelClosed(bool ok) {
        HideConfirmationPanel();
	}

    /// <summary>
    /// The order of steps matters, because several of them return early and skip everything after:
    /// the startup check while the CPU count is unknown, world conversion, text editing and an open
    /// console. Popups run only once a local player exists, and the info panel slide runs last so
    /// it sees every SetInfoText call made this frame.
    /// </summary>
    void Update() {

        // F10 flips the main camera between deferred lighting and deferred shading and reports the
        // path actually in use in local chat.
        if (Input.GetKeyDown(KeyCode.F10)) {
            if (Camera.main != null) {
                if (Camera.main.renderingPath == RenderingPath.DeferredLighting) {
                    Camera.main.renderingPath = RenderingPath.DeferredShading;
                } else {
                    Camera.main.renderingPath = RenderingPath.DeferredLighting;
                }
                GameManager.DoLocalChat("Using Rendering Path : " + Camera.main.actualRenderingPath); 
            }

        }
        // F11 toggles the threaded visibility setting and reports the new value in local chat.
        if (Input.GetKeyDown(KeyCode.F11)){
            PersistentSettings.ManyThreadedComputer = !PersistentSettings.ManyThreadedComputer;
            GameManager.DoLocalChat("Visibity Threads : " + PersistentSettings.ManyThreadedComputer);
        }

        // Blur strength grows by 10 per second until it reaches at least 10. When the blur is
        // turned off, strength drops by a tenth each frame and the component is disabled below
        // 0.5. Starting from 10 that takes 29 frames, since 10 × 0.9^29 is about 0.47.
        if (GameState.PlayerSpawned && Camera.main != null) {
            if(mbMenuBlurEnabled){
                CameraFilterPack_Blur_GaussianBlur MyCameraBlur = Camera.main.GetComponent<CameraFilterPack_Blur_GaussianBlur>();
                MyCameraBlur.enabled = true;
                if (CameraFilterPack_Blur_GaussianBlur.ChangeSize < 10) {
                    CameraFilterPack_Blur_GaussianBlur.ChangeSize += Time.deltaTime*10;
                }
            }else{
                CameraFilterPack_Blur_GaussianBlur MyCameraBlur = Camera.main.GetComponent<CameraFilterPack_Blur_GaussianBlur>();
                if(MyCameraBlur.enabled){
                    CameraFilterPack_Blur_GaussianBlur.ChangeSize *= 0.9f;
                    if (CameraFilterPack_Blur_GaussianBlur.ChangeSize < 0.5f) {
                        MyCameraBlur.enabled = false;
                    }
                }
            }
        }

        // Counted before the checks below, so their modulo tests see this frame's value.
        mnUpdates++;

        // Runs once, after the player has spawned and has had updates.
        if (!mbShownStartupMessage && (WorldScript.instance != null) && (GameState.PlayerSpawnedAndHadUpdates)) {
            // While the CPU count is still unknown (-1), the rest of Update is skipped each frame.
            if (CamDetail.NumCPUs == -1) {
                return;
            }

            // Only a count of 1 or 2 shows the low-end warning; 0 or a negative count does not.
            if ((CamDetail.NumCPUs > 0) && (CamDetail.NumCPUs <= 2)) {
                instance.ShowConfirmationPanel("Low-end computer detected!", "Only 2 Logical/Physical CPUs detected. Your PC does not meet the minimum requirements for FortressCraft, and you may experience a number of visual or performance issues. Threaded visibility has been disabled.", "I Understand", null, ConfirmationPanelClosed);
            }

            // Both warnings can fire in the same frame. Each call pushes its own Confirmation
            // entry, and HideConfirmationPanel later removes all of them at once.
            if (SystemInfo.graphicsDeviceName.Contains("ntel")){
                instance.ShowConfirmationPanel("INTEL VIDEO CARD DETECTED!", "FortressCraft has detected that you're running on an " + SystemInfo.graphicsDeviceName + " - if you are using a gaming laptop, then please use the high-performance card! If this is your only video card, then you are likely to experience a number of visual or performance issues.", "I Understand", null, ConfirmationPanelClosed);
            }

            mbShownStartupMessage = true;
        }

        if (mnUpdates % 10 == 0) { // checks for crashed threads
            CrashDetectionManager.instance.CheckThreadCrashes();
        }

        // The disk thread raises this flag. It is cleared here after the message is shown, so the
        // message appears once per validation.
        if (WorldScript.mbIsServer && (WorldScript.instance.mDiskThread != null) && WorldScript.instance.mDiskThread.mReportValidationResults) {
            instance.ShowConfirmationPanel("World Validation", "World Validation is Complete", "OK", null, ConfirmationPanelClosed);
            WorldScript.instance.mDiskThread.mReportValidationResults = false;
        }

        // Applies text stored by SetInfoTextCached since the last frame, then marks it used by
        // zeroing the time.
        if (mrCachedTime > 0f) {
            SetInfoText(mCachedStr, mrCachedTime);
            mrCachedTime = 0f;
        }

        if (WorldScript.instance.mDiskThread != null) {
            // During conversion the panel text is rebuilt every frame, and the rest of Update is
            // skipped.
            if (WorldLoadState.State == WorldLoadStateEnum.WorldConversion) {
                float progress = WorldScript.instance.mDiskThread.mrWorldConversionPercentage;
                mrConversionTime += Time.deltaTime;
                float _estimatedConversionTime = mrConversionTime;
                // The estimated total is elapsed time divided by the completed fraction; 60 s at
                // 25% gives 240 s. With zero progress the elapsed time is used as it is. The shown
                // estimate moves toward that figure by the frame time's fraction each frame, which
                // smooths out jumps.
                if(progress > 0f){
                    _estimatedConversionTime /= progress/100f;
                }
                mrEstimatedConversionTime += (_estimatedConversionTime - mrEstimatedConversionTime) * Time.deltaTime;
                TimeSpan timeSpan = TimeSpan.FromSeconds(mrConversionTime);
                TimeSpan timeSpanEstimation = TimeSpan.FromSeconds(mrEstimatedConversionTime);

                string text = "Your world is being converted to a new format, please wait.\nCurrent Progress: " + progress.ToString("0.00") + "%";
                text += "\n" + DiskArchiver.processedWork + " completed of " + DiskArchiver.totalWork + "!";
                text += "\n" + DiskArchiver.conversionString;
                text +="\nConversion Time " + timeSpan.Hours.ToString("D2") + "h:" + timeSpan.Minutes.ToString("D2") + "m:" + timeSpan.Seconds.ToString("D2") + "s of estimated " + timeSpanEstimation.Hours.ToString("D2") + "h:" + timeSpanEstimation.Minutes.ToString("D2") + "m:" + timeSpanEstimation.Seconds.ToString("D2") + "s";
                // On the first conversion frame the panel opens with no buttons or callback, the
                // ARTHER graphic is removed from the conversion panel, and panel updates are
                // forced for one second.
                if (!mbWorldConversionPopupShown) {
                    ShowConfirmationPanel("World Conversion", text, null, null, null);
                    GameObject Conv_Arther = Extensions.Search(mConversionPanel.transform,"CONVERSION ARTHER").gameObject;
                    Destroy(Conv_Arther);
                    mbWorldConversionPopupShown = true;
                    ForceNGUIUpdate = 1f;
                }
                UpdateConfirmationPanelText(text);

                mrWorldConversionPreviousProgress = progress;
                return;
            } else if (mbWorldConversionPopupShown) {
                // Conversion has ended, so the panel opened above is closed along with its
                // Confirmation rules.
                HideConfirmationPanel();
                mbWorldConversionPopupShown = false;
            }
        }

        UpdateNGUISpeeds();

        DisallowBuildingTimer -= Time.deltaTime;

        if (mbResearchUpdated) {
            HandleResearchUpdated();
            mbResearchUpdated = false;
        }

        // Editing ends when the tracked box loses selection; while editing continues, nothing
        // after this block runs.
        if (mbEditingTextField) {
            // Check if we left the text field
            if ((mEditTextBox != null) && !mEditTextBox.selected) {
                mEditTextBox = null;
                mbEditingTextField = false;
                RemoveUIRules("Text");
            }
            return;
        }

        // While the console is open, hotkeys, popups and the info panel slide are all skipped for
        // the frame.
        if (Console.IsOpen) {
            return;
        }

        // Escape removes windows one layer at a time, while the Pause button forces a full pause.
        // Both unpause when the game is already paused.
        if (Input.GetKeyDown(KeyCode.Escape)) {
            if (GamePaused) {
                UnpauseGame();
            } else {
                PauseGame(false);
            }
        } else if (Input.GetButtonDown("Pause")) {
            if (GamePaused) {
                UnpauseGame();
            } else {
                PauseGame(true);
            }
        }

        // While the player has a workshop, the overview panel is activated with a UI-rate rule.
        // Its alpha rises by the frame time but snaps to 0 while paused or while help is open, and
        // the rule is dropped once alpha reaches 1.
        if (GameState.PlayerSpawned && (WorldScript.mLocalPlayer.mWorkshop != null)) {
            if (!WorkshopOverviewPanel.activeSelf) {
                AddUIRules("WorkshopOverviewFade", UIRules.SetUIUpdateRate);
                mnWorkshopOverviewFading = true;
                WorkshopOverviewPanel.SetActive(true);
            }
            if (!GamePaused && !mHelpPanel.gameObject.activeSelf) {
                WorkshopOverviewPanel.GetComponent<FadePanel>().Alpha += Time.deltaTime;
            } else {
                WorkshopOverviewPanel.GetComponent<FadePanel>().Alpha = 0.0f;
            }
            if (WorkshopOverviewPanel.GetComponent<FadePanel>().Alpha >= 1.0f) {
                mnWorkshopOverviewFading = false;
                RemoveUIRules("WorkshopOverviewFade");
            }
        } else if (WorkshopOverviewPanel.activeSelf) {
            // Once the workshop is gone, the panel keeps its UI-rate rule until its alpha is at or
            // below 0.1 and is then deactivated. This block never lowers the alpha itself.
            if (!mnWorkshopOverviewFading) {
                AddUIRules("WorkshopOverviewFade", UIRules.SetUIUpdateRate);
                mnWorkshopOverviewFading = true;
            }
            if (WorkshopOverviewPanel.GetComponent<FadePanel>().Alpha <= 0.1f) {
                mnWorkshopOverviewFading = false;
                RemoveUIRules("WorkshopOverviewFade");
                WorkshopOverviewPanel.SetActive(false);
            }
        }

        // Block Select toggles the picker only while the laser drill is active. Opening also needs
        // interaction allowed and the HUD shown; closing does not.
        if ((WeaponSelectScript.meActiveWeapon == eWeaponType.eLaserDrill) && Input.GetButtonDown("Block Select")) {
            if (BlockSelectPanel.activeSelf) {
                BlockSelectPanel.SetActive(false);
                RemoveUIRules("BlockPicker");
            } else if (AllowInteracting && HudShown) {
                BlockSelectPanel.SetActive(true);
                AddUIRules("BlockPicker", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.HideHotBar | UIRules.SetUIUpdateRate);
            }
        }

        // Secondary fire toggles the paint panel. When the current build type is paintable, the
        // panel starts on the current build value as its colour.
        if ((WeaponSelectScript.meActiveWeapon == eWeaponType.ePaintGun) && Input.GetButtonDown("Fire2")) {
            if (PaintGunPanel.activeSelf) {
                PaintGunPanel.SetActive(false);
                RemoveUIRules("Paint");
            } else {
                PaintGunPanel.SetActive(true);

                if (CubeHelper.IsPaintable(WorldScript.mLocalPlayer.mBuildType)) {
                    PaintGunPanel.GetComponent<PaintPanel>().SetCurrentColor(WorldScript.mLocalPlayer.mBuildValue);
                }

                AddUIRules("Paint", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
            }
        }

        // The handbook delay only counts down during unpaused time.
        if (!GamePaused && mrHandbookDisplayDelay > 0) {
            mrHandbookDisplayDelay -= Time.deltaTime;
            if (mrHandbookDisplayDelay <= 0) {
                ShownFirstHelpScreen = false;
            }
        }

        mDragAndDropManager.UnityUpdate();

        UpdateHelp();


        // The behaviour and detail panels close together once the behaviour panel has faded to
        // zero alpha, and both of their rate rules are dropped.
        if (WorkshopBehaviourPanel.activeSelf && (WorkshopBehaviourPanel.GetComponent<UIPanel>().alpha <= 0.0f)) {
            WorkshopBehaviourPanel.SetActive(false);
            WorkshopDetailPanel.SetActive(false);
            RemoveUIRules("WorkshopBehavioursRate");
            RemoveUIRules("WorkshopDetailsRate");
        }

        // Everything below needs the local player. SetInfoText keeps the first of two equal times,
        // so when two popups fire in one frame the one called earlier in this sequence wins.
        if (WorldScript.instance.localPlayerInstance != null)
        {
            UpdateGenericMachineWindow();
            CraftingManager.instance.UnityUpdate();

            // An entity's own popup text is applied first. Because the first SetInfoText call of a
            // frame wins among equal times, this text takes precedence over the type-specific
            // popups below.
            SegmentEntity lSelectedEntityForDetails = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (lSelectedEntityForDetails != null) {
                string popupText = lSelectedEntityForDetails.GetPopupText();
                if (popupText != null) {
                    SetInfoText(popupText, DEFAULT_MACHINE_POPUP_TIME, false);
                }
            }

            UpdateSignPopup();
            UpdateCentralPowerHubPopup();
            UpdateOreExtractorPopup();
            UpdatePSBPopup();
            UpdateStorageCratePopup();
            UpdateMassStorageCratePopup();
            UpdateMassStorageInputPortPopup();
            UpdateMassStorageOutputPortPopup();
            UpdateStorageHopperBlockPopup();
            UpdatePyrothermicGeneratorPopup();
            UpdateAIMoverPopup();
            UpdateSmelterPopup();
            UpdateSolarPopup();
            UpdateSolarMK2Popup();
            UpdateSpiderBotbasePopup();
            UpdateMultiBlockBattery();
            UpdateCraftingPopup();
            UpdateMatterMoverPopup();
            UpdateLaserPowerPopup();
            UpdateBFL9000Popup();
            UpdateConveyorPopup();
            UpdateZipperMergePopup();
            UpdateResearchPanel();
            UpdateInventoryPanel();
            UpdateRefineryPopup();
            UpdateJetTurbinePopup();
            UpdateLiftPopup();
            UpdateRobotArmPopup();
            UpdateMaceratorPopup();
            UpdateAutoExcavatorPopup();
            UpdateGeologicalSurveyPopup();
            UpdateMobSpawnPopup();
            UpdateThreatScannerPopup();
            UpdateOrbitalStrikePopup();
            UpdateServerMonitorPopup();
            UpdatePopupTurretPopup();
            UpdateMissileTurretPopup();
            UpdateElectricLightPopup();
            UpdateWarningLightPopup();
            UpdateLaunchPadPopup();
            UpdateQuarryPopup();
            UpdateChargeableExplosive();
            UpdateTeleporter();
            UpdateLaboratory();
            UpdateOrbitalPowerTransmitter();
            UpdateResearchAssembler();
            UpdateGenericCrafter();
            UpdateARTHERRechargePopup();
            UpdateARTHERTurretPopup();
            UpdateAutoBuilderPopup();
            UpdateAutoUpgraderPopup();
            UpdateFALCORBeacon();
            UpdateFALCORBase();
            UpdateMineCartControl();
            UpdateTrackGate();
            UpdateFusionPowerMonitor();
            UpdateGeothermalGenerator();
            UpdateChatPanel();
            UpdateConfigurableLight();
            UpdateSegmentBoundaryCube();
            // Above 10, the movement-paused message is shown for 10 seconds, longer than any
            // machine popup, so it stays in front of them.
            if (WorldScript.instance.localPlayerInstance.AbandonCounter > 10) {
                SetInfoText("Your movement has been paused!\n\nYou may have moved outside of the loaded world.\nPlease wait a short while for your disk or network connection to catch up.\nIf this happens often in single player please check your anti-virus software is not interfering.\n\nCount is now " + WorldScript.instance.localPlayerInstance.AbandonCounter, 10f);
            }

        }

        UpdateSIPPanel();
    }

    /// <summary>
    /// Marks as dirty only the panels that are open and show research data; closed panels are left
    /// alone.
    /// </summary>
    private void HandleResearchUpdated() {
        if (mHelpPanel.gameObject.activeSelf) {
            mHelpPanel.mbDirty = true;
        }
        if (mResearchPanel.mbActive) {
            mResearchPanel.mbDirty = true;
        }
        if (mGenericMachinePanel.gameObject.activeSelf && (mGenericMachinePanel.currentWindow is LaboratoryWindow)) {
            mGenericMachinePanel.mbDirty = true;
        }
    }

    /// <summary>
    /// Pending text and time for SetInfoTextCached. Update applies them the next time it runs.
    /// </summary>
    String mCachedStr = "";
    float mrCachedTime = 0.0f;
    /// <summary>
    /// Puts off a message until the next Update instead of showing it now. A second call before
    /// then replaces the first, and the default of not showing while the cursor is up applies.
    /// </summary>
    public void SetInfoTextCached(String lStr, float mrRemainTime) {
        mCachedStr = lStr;
        mrCachedTime = mrRemainTime;
    }

    /// <summary>
    /// Shows lStr only when its time is longer than what the panel has left, so shorter messages
    /// never cut a longer one short. Example: a 10 s message replaces a 0.75 s popup, and popups
    /// that call every frame cannot take over until less than 0.75 s remains. Nothing is shown
    /// while an intro manager exists or while the cursor is shown, unless the caller passes true.
    /// </summary>
    public void SetInfoText(String lStr, float mrRemainTime, bool lbShowRegardlessOfCursor = false) {

        if (GameManager.instance.mIntroManager != null) {
            return;
        }
        if (CursorShown && !lbShowRegardlessOfCursor) {
            return;
        }

        if (mrRemainTime > mrSIPTime) {
            // The panel was hidden, so panels are forced to refresh every frame while it slides
            // in.
            if (mrSIPTime <= 0.0F) {
                ForceNGUIUpdate = DEFAULT_MACHINE_POPUP_TIME;
            }
            mrSIPTime = mrRemainTime;
            Survival_Info_Panel_Label.text = lStr;
        }
    }

    /// <summary>
    /// Does nothing on a headless server; otherwise it opens the welcome page and marks it as seen.
    /// </summary>
    public void ShowFirstHelpScreen() {
        if (PersistentSettings.mbHeadlessServer) {
            return;
        }
        mHelpPanel.SetWelcome();
        mHelpPanel.Show();
        ShownFirstHelpScreen = true;
    }

    /// <summary>
    /// Every confirmation pushes a Confirmation entry that freezes the player and shows the cursor,
    /// and HideConfirmationPanel pops all such entries together.
    /// </summary>
    public void ShowConfirmationPanel(string title, string message, string confirmString, string cancelString, ConfirmationPanelScript.WindowClosed callback) {
        mConfirmationPanel.Show(title, message, confirmString, cancelString, callback);
        AddUIRules("Confirmation", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.ShowHud | UIRules.HideHotBar);
    }

    public void UpdateConfirmationPanelText(string message) {
        mConfirmationPanel.UpdateText(message);
    }

    /// <summary>
    /// The rules are removed even when the panel was already hidden.
    /// </summary>
    public void HideConfirmationPanel() {
        if (mConfirmationPanel.gameObject.activeSelf) {
            mConfirmationPanel.Hide();
        }
        RemoveUIRules("Confirmation");
    }

    /// <summary>
    /// Help toggles the handbook while the HUD is shown. Opening cancels any pending welcome delay,
    /// shows the welcome page once if it has not been seen, and hides the other windows. Closing
    /// reshows what was hidden and, for a dead player, the death panel.
    /// </summary>
    private void UpdateHelp() {
        if (Input.GetButtonDown("Help") && HudShown) {
            if (!mHelpPanel.gameObject.activeSelf) {
                mrHandbookDisplayDelay = 0f;
                if (!ShownFirstHelpScreen) {
                    mHelpPanel.SetWelcome();
                }
                ShownFirstHelpScreen = true;
                mHelpPanel.Show();
                HideNonHelpWindows();
            } else {
                mHelpPanel.Hide();
                ReshowWindowsHiddenByHelp();
                if (WorldScript.mLocalPlayer.meState == PlayState.Dead) {
                    mDeathPanel.ReShow();
                }
            }
        }
    }

    /// <summary>
    /// Which windows were open when help last opened. ReshowWindowsHiddenByHelp reads these flags,
    /// so HideNonHelpWindows must run before it.
    /// </summary>
    private bool mbResearchHiddenForHelp = false;
    private bool mbCraftingHiddenForHelp = false;
    private bool mbInventoryHiddenForHelp = false;
    private bool mbMachineHiddenForHelp = false;
    private bool mbCPHHiddenForHelp = false;
    private bool mbBlockPickerHiddenForHelp = false;

    /// <summary>
    /// The power hub and the block picker are only deactivated here, so their CPH and BlockPicker
    /// rule entries stay on the stack while help is open, and the panels come back with rules
    /// already in place.
    /// </summary>
    public void HideNonHelpWindows() {
        mbResearchHiddenForHelp = mResearchPanel.mbActive;
        mbCraftingHiddenForHelp = mCraftingPanel.gameObject.activeSelf;
        mbInventoryHiddenForHelp = mInventoryPanel.gameObject.activeSelf;
        mbMachineHiddenForHelp = mGenericMachinePanel.gameObject.activeSelf;
        mbCPHHiddenForHelp = Central_Power_Hub_Panel.activeSelf;
        mbBlockPickerHiddenForHelp = BlockSelectPanel.activeSelf;

        if (mResearchPanel.mbActive) {
            mResearchPanel.HideOnHelp();
        }
        if (mCraftingPanel.gameObject.activeSelf) {
            mCraftingPanel.HideOnHelp();
        }
        if (mInventoryPanel.gameObject.activeSelf) {
            mInventoryPanel.HideOnHelp();
            DragAndDropManager.instance.CancelDrag();
            DragAndDropManager.instance.DisableDragBackground();
        }
        if (mGenericMachinePanel.gameObject.activeSelf) {
            mGenericMachinePanel.HideOnHelp();
            DragAndDropManager.instance.CancelDrag();
            DragAndDropManager.instance.DisableDragBackground();
        }

        if (Central_Power_Hub_Panel.activeSelf) {
            Central_Power_Hub_Panel.SetActive(false);
        }

        if (BlockSelectPanel.activeSelf) {
            BlockSelectPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Reopens windows according to the flags recorded by HideNonHelpWindows. The flags are not
    /// cleared here, so they keep their values until the next HideNonHelpWindows.
    /// </summary>
    public void ReshowWindowsHiddenByHelp() {
        if (mbResearchHiddenForHelp) {
            mResearchPanel.Reshow();
        }
        if (mbCraftingHiddenForHelp) {
            mCraftingPanel.Reshow();
        }
        if (mbInventoryHiddenForHelp) {
            mInventoryPanel.Reshow();
        }
        if (mbMachineHiddenForHelp) {
            mGenericMachinePanel.Reshow();
        }
        if (mbCPHHiddenForHelp) {
            Central_Power_Hub_Panel.SetActive(true);
        }
        if (mbBlockPickerHiddenForHelp) {
            BlockSelectPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Opens the machine panel when Interact is pressed at a selected entity that the panel agrees
    /// to show, pushing Machine rules that still allow the inventory. An open panel closes when the
    /// selection changes or when Interact is pressed again.
    /// </summary>
    void UpdateGenericMachineWindow() {

        if (!mGenericMachinePanel.gameObject.activeSelf) {
            SegmentEntity selectedEntity = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (selectedEntity != null) {
                if (Input.GetButtonDown("Interact") && AllowInteracting && HudShown) {
                    if (mGenericMachinePanel.TryShow(selectedEntity)) {
                        AddUIRules("Machine", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.AllowInventory | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
                        DragAndDropManager.instance.EnableDragBackground();
                    }
                }
            }
        } else {
            SegmentEntity selectedEntity = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;

            if ((selectedEntity != mGenericMachinePanel.targetEntity) || Input.GetButtonDown("Interact")) {
                mGenericMachinePanel.Hide();
                DragAndDropManager.instance.CancelDrag();
                DragAndDropManager.instance.DisableDragBackground();
            }
        }
    }

    /// <summary>
    /// Looking at a configurable light activates its prompt at zero alpha, then fades it in by the
    /// frame time each frame, and releasing Interact toggles the edit panel with its Light rules.
    /// Looking away fades the prompt out by 0.1 per frame, so it is gone within 10 frames.
    /// </summary>
    void UpdateConfigurableLight() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ConfigurableLight) {
            if (!Light_Edit_Popup_Panel.activeSelf) {
                Debug.Log("Enabling panel");
                Light_Edit_Popup_Panel.GetComponent<UIPanel>().alpha = 0.0f;
                Light_Edit_Popup_Panel.SetActive(true);
            } else {
                if (Light_Edit_Panel.activeSelf) {
                    // Closing needs only the button release, while opening also needs interaction
                    // to be allowed.
                    if (Input.GetButtonUp("Interact")) {
                        Light_Edit_Panel.SetActive(false);
                        RemoveUIRules("Light");
                    }
                } else if (Input.GetButtonUp("Interact") && AllowInteracting) {
                    Light_Edit_Panel.SetActive(true);
                    AddUIRules("Light", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
                }
                Light_Edit_Popup_Panel.GetComponent<UIPanel>().alpha += Time.deltaTime;
            }
        } else {
            if (Light_Edit_Popup_Panel.activeSelf) {
                Light_Edit_Popup_Panel.GetComponent<UIPanel>().alpha -= (0.1f);
                if (Light_Edit_Popup_Panel.GetComponent<UIPanel>().alpha <= 0f) {
                    Light_Edit_Popup_Panel.SetActive(false);
                }
            }
        }
    }


    /// <summary>
    /// Slides the info panel. While time remains, the offset is multiplied by 0.5925 each frame,
    /// easing from -512 toward 0 (-512, -303, -180 and so on) and stopping once it is above -0.1.
    /// When time runs out, the panel moves left at 1240 units a second, about 0.41 s from fully
    /// shown, until it passes -512, and panel refreshes are forced meanwhile.
    /// </summary>
    private void UpdateSIPPanel() {
        // Preparing a screenshot drains 10 seconds a frame, so the panel starts hiding at once.
        if (CamDetail.mbPrepareForScreenshot) {
            mrSIPTime -= 10.0F;
        }
        if (mrSIPTime > 0.0F) {
            mrSIPTime -= Time.deltaTime;
            if (mrSIPPos < -0.1f) {
                mrSIPPos *= 0.5925f;
                Survival_Info_Panel.transform.localPosition = new Vector3(mrSIPPos - 1.75f, -0.7f, 0f);
            }
        } else {
            if (mrSIPPos > (-512)) {
                ForceNGUIUpdate = 0.5f;
                mrSIPPos -= (1240.0f) * Time.deltaTime;
                Survival_Info_Panel.transform.localPosition = new Vector3(mrSIPPos - 1.75f, -0.7f, 0f);
            }
        }
    }

    /// <summary>
    /// Ore extractor popup: shows power, ore progress or a stuck drill head, drill rate, cutter
    /// durability and efficiency figures. Q resets the work and idle counters. Extract with Left
    /// Control drops the stored ore to the player and unlocks an achievement when that succeeds.
    /// </summary>
    private void UpdateOreExtractorPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.OreExtractor) {
            OreExtractor extractor = (OreExtractor)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (extractor != null) {
                String lsText = "Ore Extractor";
                lsText += ".Power " + (extractor.mrCurrentPower).ToString("F0") + "/" + extractor.mrMaxPower.ToString("F0");

                string oreName = TerrainData.GetNameForValue(extractor.mnOreType, 0);
                // Ore that has not been researched is never named.
                if (!WorldScript.mLocalPlayer.mResearch.IsKnown(extractor.mnOreType, 0)) {
                    oreName = "Unknown Material";
                }
                string cutterHeadName = extractor.GetCutterHeadName();
                if (extractor.meState == OreExtractor.eState.eDrillStuck) {
                    lsText += "\nDrill stuck. " + cutterHeadName + " can't dig\n" + oreName + ". Fit a better drill head!";
                } else {
                    if (extractor.mnOreType == 0) {
                        lsText += "\nOre Extractor searching for Ore...";
                    } else {
                        lsText += "\nNext " + oreName + " in " + (extractor.mrTimeUntilNextOre).ToString("F0");
                    }
                    lsText += ". Total stored: " + extractor.mnStoredOre;
                }

                float drillRate = extractor.mnDrillRate;
                // The drill rate is formatted with P0, so a rate of 1 reads as 100%.
                lsText += string.Format("\n{0}. Drill Rate: {1:P0}", extractor.GetDrillMotorName(), drillRate);

                // Durability is stored out of 10000, so 7500 reads as 75%.
                float durability = extractor.mnCutterDurability / 10000f;
                lsText += string.Format("\n{0} with {1:P0} durability", cutterHeadName, durability);

                lsText += "\nEfficiency : " + extractor.mrEfficiency.ToString("P0");
                // Ore per minute is the drill rate times 60/30, so a rate of 3 gives 6.
                int lnOreRateAtMaxEfficiency = (int)(extractor.mnDrillRate * 60f / 30f);

                float lrMaxPowerUsage = extractor.mrPowerUsage * DifficultySettings.mrResourcesFactor;

                lsText += "\n" + lnOreRateAtMaxEfficiency + " ore per minute. Power Demand " + lrMaxPowerUsage.ToString("F2") + "/sec";
                lsText += "\nCurrent PPS : " + extractor.mrAveragePPS.ToString("F2");

                // Work efficiency is work time over work plus idle time; 30 s of work in 40 s
                // reads 75.00%.
                float lrMaxTotalCycleTime = extractor.mrWorkTime + extractor.mrIdleTime;
                float lrEfficiency = extractor.mrWorkTime / lrMaxTotalCycleTime;
                lsText += "\nWork Efficiency : " + lrEfficiency.ToString("P2") + " - (Q to Reset)";

                // Q is read with GetKey, so the counters are zeroed on every frame it is held.
                if (Input.GetKey(KeyCode.Q)) {
                    extractor.mrWorkTime = 0f;
                    extractor.mrIdleTime = 0f;
                }

                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);

                if (Input.GetButton("Extract") && Input.GetKey(KeyCode.LeftControl)) {
                    if (ExtractorMachineWindow.DropStoredOre(WorldScript.mLocalPlayer, extractor)) {
                        AudioHUDManager.instance.Pick();
                        Achievements.instance.UnlockAchievement(Achievements.eAchievements.eExtractedOre, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Handles three lift block types. The manual control and compressor modules only report their
    /// status; the lift itself also takes range input and reports pressure and speed.
    /// </summary>
    private void UpdateLiftPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.Lift_ManualControl) {
            LiftManualControlEntity entity = (LiftManualControlEntity)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (entity != null) {
                string strInfo = "Lift Manual Override module";
                if (entity.mbAttachedToLift) {
                    strInfo += "\nAttached to Lift";
                }
                SetInfoText(strInfo, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.Lift_Compressor) {
            LiftCompressorEntity entity = (LiftCompressorEntity)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (entity != null) {
                string strInfo = "Lift Compression Module";
                if (entity.mbAttachedToLift) {
                    strInfo += "\nAttached to Lift";
                }
                if (entity.mbCompressorActive) {
                    strInfo += "\nCompressor Active!";
                } else {
                    strInfo += "\nCompressor Idle.";
                }
                strInfo += "\nPower " + (entity.mrCurrentPower).ToString("F0") + "/" + entity.mrMaxPower.ToString("F0");
                SetInfoText(strInfo, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.T1_Lift) {
            T1_LiftEntity entity = (T1_LiftEntity)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (entity != null) {
                // Button Updaters
                if (Input.GetButtonDown("Extend Lift Range") && AllowInteracting) {
                    // A single press extends the range by 1, or by 10 with Left Shift, and resets
                    // the hold timer and step.
                    int lnRange = entity.mnExtendRange + 1;
                    if (Input.GetKey(KeyCode.LeftShift)) {
                        lnRange = entity.mnExtendRange + 10;
                    }
                    T1LiftWindow.SetRange(WorldScript.mLocalPlayer, entity, lnRange);
                    mrExtendMultiplierTimer = 0f;
                    mnExtendMultiplier = 1;
                } else if (Input.GetButton("Extend Lift Range")) {
                    // While the button is held, each full half second raises the step by one, up
                    // to 16, and extends by that step; Left Shift jumps straight to 16. Example
                    // after 1.2 s held: at 0.5 s the step becomes 2, at 1.0 s it becomes 3, and
                    // 0.2 s carries over.
                    mrExtendMultiplierTimer += Time.deltaTime;
                    if (Input.GetKey(KeyCode.LeftShift)) {
                        mnExtendMultiplier = 16;
                    }
                    while (mrExtendMultiplierTimer > 0.5f) {
                        mrExtendMultiplierTimer -= 0.5f;
                        mnExtendMultiplier++;
                        if (mnExtendMultiplier > 16) {
                            mnExtendMultiplier = 16;
                        }
                        T1LiftWindow.SetRange(WorldScript.mLocalPlayer, entity, entity.mnExtendRange+mnExtendMultiplier);
                    }
                }
                if (Input.GetButtonDown("Extract") && AllowInteracting) {
                    // Contracting mirrors extending, but a single press never goes below 0. The
                    // held path passes the reduced range straight to SetRange.
                    int lnRange = entity.mnExtendRange - 1;
                    if (Input.GetKey(KeyCode.LeftShift)) {
                        lnRange = entity.mnExtendRange - 10;
                    }
                    if (lnRange < 0) {
                        lnRange = 0;
                    }
                    T1LiftWindow.SetRange(WorldScript.mLocalPlayer, entity, lnRange);
                    mrContractMultiplierTimer = 0f;
                    mnContractMultiplier = 1;
                } else if (Input.GetButton("Extract")) {
                    mrContractMultiplierTimer += Time.deltaTime;
                    if (Input.GetKey(KeyCode.LeftShift)) {
                        mnContractMultiplier = 16;
                    }
                    while (mrContractMultiplierTimer > 0.5f) {
                        mrContractMultiplierTimer -= 0.5f;
                        mnContractMultiplier++;
                        if (mnContractMultiplier > 16) {
                            mnContractMultiplier = 16;
                        }
                        T1LiftWindow.SetRange(WorldScript.mLocalPlayer, entity, entity.mnExtendRange - mnContractMultiplier);
                    }
                } 


                // INFO TEXT
                string strInfo = "Tier 1 Vertically-Extending Central Piston Lift";
                strInfo += "\nCurrent Range: " + entity.mnExtendRange;
                strInfo += "\nAdjust range by holding (Q) or (E).";
                if (!entity.mbHasPoweredCompressor) {
                    strInfo += "\nPowered compressor required beyond " + entity.mnMaxExtendWithoutCompressor + "m";
                }
                // Clients are told about the 64 m limit once the range goes past 64.
                if (!WorldScript.mbIsServer && entity.mnExtendRange > 64) {
                    strInfo += "\nLifts limited to 64m for network clients. Sorry!";
                }
                // Pressure and speed are only shown while a lift object is linked.
                if (entity.mbLinkedToGO && (entity.mLiftEntity != null)) {
                    strInfo += "\nCurrent Pressure : " + (entity.mrCurrentGas).ToString("F2") + "/" + (entity.mrMaxGas).ToString("F2") + "psi";
                    if (entity.mbManualControlAttached) {
                        strInfo += "\nLift is under Manual Control";
                    }else{
                        strInfo += "\nStored Pressure : " + (entity.mrStoredGas) + "psi";
                    }
                    strInfo += "\nCurrent Speed : " + (entity.mrSpeed) + "m/s";
                }
                SetInfoText(strInfo, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Shows power, scan or clear progress and the number of blocks destroyed. Once work is
    /// complete, the progress line is replaced by the completion note.
    /// </summary>
    private void UpdateAutoExcavatorPopup(){
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.AutoExcavator) {
            AutoExcavator extractor = (AutoExcavator)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (extractor != null) {

                String lsText = "AutoExcavator";
                lsText += "\nPower : " + (extractor.mrCurrentPower).ToString("F2") + "/" + extractor.mrMaxPower;
                if (extractor.mbWorkComplete) {
                    lsText += "\nWork complete. No blocks to shoot";
                } else {
                    if (!extractor.mbLocatedBlock) {
                        lsText += "\nScanning for targets - ";
                    }
                    if (extractor.mbLocatedBlock) {
                        lsText += "\nClearing area - ";
                    }
                    lsText += extractor.PercentScanned.ToString("P2") + " complete";
                }
                lsText += "\nDestroyed " + extractor.mnBlocksDestroyed + " blocks";
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// Interact undocks ARTHER when it is docked; otherwise it mounts ARTHER on this turret at the
    /// station's world position and rotation. Shot power is divided by 10 and shown as a
    /// percentage, so 5 reads 50.00%.
    /// </summary>
    private void UpdateARTHERTurretPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ARTHERTurret) {
            ARTHERTurretStation station = (ARTHERTurretStation)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (station != null) {
                float lrPower = station.mrShotPower / 10f;
                string lstrText = "ARTHER Turret\nPower : " + lrPower.ToString("P2");
                lstrText += "Shots : " + station.mnShots + " - Kills " + station.mnKills;

                if (ARTHERPetSurvival.mbDocked) {
                    lstrText += "\nPress E to undock ARTHER";
                    if (Input.GetButtonDown("Interact") && AllowInteracting) {
                        ARTHERPetSurvival.instance.ReleaseFromDock();
                    }
                } else {
                    lstrText += "\n(E) to have ARTHER mount! ";
                    if (Input.GetButtonDown("Interact") && AllowInteracting) {
                        Vector3 lxPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(station.mnX, station.mnY, station.mnZ);
                        ARTHERPetSurvival.instance.SetTurret(lxPos, SegmentCustomRenderer.GetRotationQuaternion(station.mFlags), station);
                    }
                }

                SetInfoText(lstrText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// Works like the turret popup, but docks ARTHER for charging through SetDock.
    /// </summary>
    private void UpdateARTHERRechargePopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ARTHERRechargeStation) {
            ARTHERRechargeStation station = (ARTHERRechargeStation)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (station != null) {
                string lstrText = "ARTHER Recharge Station\nPower : " + station.mrCurrentPower.ToString("F0") + "/" + station.mrMaxPower.ToString("F0");

                if (ARTHERPetSurvival.mbDocked) {
                    lstrText += "\nPress E to undock ARTHER";
                    if (Input.GetButtonDown("Interact") && AllowInteracting) {
                        ARTHERPetSurvival.instance.ReleaseFromDock();
                    }
                } else {
                    lstrText += "\nPress E to charge ARTHER";
                    if (Input.GetButtonDown("Interact") && AllowInteracting) {
                        Vector3 lxPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(station.mnX, station.mnY, station.mnZ);
                        ARTHERPetSurvival.instance.SetDock(lxPos, SegmentCustomRenderer.GetRotationQuaternion(station.mFlags), station);
                    }
                }

                SetInfoText(lstrText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// Reports the held item and whether a FALCOR is on its way, which IsLocked decides. Power
    /// below 1 and a blocked sky each add their own warning.
    /// </summary>
    private void UpdateFALCORBeacon() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.FALCOR_Beacon) {
            FALCOR_Beacon station = (FALCOR_Beacon)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (station != null) {
                string lstrText = "FALCOR Beacon";
                if (station.mCarriedItem == null) {
                    lstrText += "\nScanning for items...";
                } else {
                    lstrText += "\nHolding [" + station.mCarriedItem + "]";
                    if (station.IsLocked()) {
                        lstrText += "\nFalcor en-route!";
                    } else {
                        lstrText += "\nNo free FALCOR to collect!";
                    }
                }
                if (station.mrCurrentPower < 1f) {
                    lstrText += "\nBeacons require power to digiport items!";
                }
                if (station.mbSolarBlocked) {
                    lstrText += "\nBeacons require skyclearance; please clear above the beacon!";
                }
                SetInfoText(lstrText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// One line per travel state. In the offload state, the hopper counts tell "no hoppers at all"
    /// apart from "hoppers present but all locked or full".
    /// </summary>
    private void UpdateFALCORBase() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.FALCOR) {
            FALCOR station = (FALCOR)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (station != null) {
                string lstrText = "FALCOR";
                if (station.mState == FALCOR.eState.eCalculatingRoute) {
                    lstrText += "\nCalculating route to Beacon.";
                }
                if (station.mState == FALCOR.eState.eTravellingToItem) {
                    lstrText += "\nTravelling to Beacon.";
                }
                if (station.mState == FALCOR.eState.eReturningWithItem) {
                    lstrText += "\nDropping off item.";
                }
                if (station.mState == FALCOR.eState.eCollectingItem) {
                    lstrText += "\nCollecting item...";
                }
                if (station.mState == FALCOR.eState.eLookingToOffloadCargo) {
                    if ((station.mnNumValidAttachedHoppers == 0) && (station.mnNumInvalidAttachedHoppers == 0)) {
                        lstrText += "\nNo hoppers found. FALCOR cannot offload";
                    }
                    if ((station.mnNumValidAttachedHoppers == 0) && (station.mnNumInvalidAttachedHoppers > 0)) {
                        lstrText += "\nAll hoppers locked or full! FALCOR cannot offload";
                    }
                }
                
                SetInfoText(lstrText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Q is read with GetKey, so the upgrader is reset on every frame it is held. A finished or
    /// wrongly facing upgrader with a search distance of 1 or less is told to face a conveyor;
    /// otherwise the number of upgraded conveyors is reported.
    /// </summary>
    private void UpdateAutoUpgraderPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.AutoUpgrader) {
            AutoUpgrader station = (AutoUpgrader)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (station != null) {
                string lstrText = "AutoUpgrader";
                lstrText += "\nPress Q to Reset ";
                if (Input.GetKey(KeyCode.Q)) {
                    station.Reset();
                }
                if (station.mbUpgradeComplete || station.mbNotFacingConveyor) {
                    if (station.mnSearchDistance <= 1) {
                        lstrText += "\nPlease place facing a Conveyor!";
                    }else{
                        lstrText += "\nUpgrade complete - " + station.mnConversions + " conveyors upgraded";
                    }
                }
                if (station.mrCurrentPower < station.mrPowerPerUpgrade) {
                    lstrText += "\nLow Power!";
                }
                if (station.mnNumValidAttachedHoppers == 0) {
                    if (station.mnNumInvalidAttachedHoppers == 0) {
                        lstrText += "\nNeed Attached Hopper!";
                    } else {
                        lstrText += "\nUnable to locate conveyors to upgrade with!";
                    }
                }
                lstrText += "\nSearch Distance " + station.mnSearchDistance;
                lstrText += "\nConversions " + station.mnConversions;
                SetInfoText(lstrText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// At maximum search distance the builder is either blocked or finished. Below that, the popup
    /// lists any power shortfall, the hopper state and what it is building with, plus a blocked
    /// warning.
    /// </summary>
    private void UpdateAutoBuilderPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.AutoBuilder) {
            AutoBuilder station = (AutoBuilder)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (station != null) {
                string lstrText = "AutoBuilder";
                if (station.mnSearchDistance == station.mnMaxSearchDistance) {
                    if (station.Blocked) {
                        lstrText += "\nBlocked! Please check and clear!";
                    } else {
                        lstrText += "\nBuild complete! ";
                    }
                }else{
                    lstrText += "\nPower : " + station.mrCurrentPower.ToString("F0") + "/" + station.mrMaxPower.ToString("F0");
                    if (station.mrCurrentPower < station.PowerPerBuild) {
                        // The shortfall is build cost minus current power: 40 stored against 100
                        // needed shows 60.
                        float _lrPowerRemaining = station.PowerPerBuild - station.mrCurrentPower;
                        lstrText += "\nNeeds "+_lrPowerRemaining.ToString("F0")+" more power";
                    }

                    if (!station.mbHasHopper) {
                        lstrText += "\nLooking for valid attached Storage Hopper!";
                    } else if ((station.meCarriedObject == AutoBuilder.eCarriedObject.eNone) && (station.mnTimeSinceBuild > 6)) {
                        // Cycles through the four "Looking for" messages by frame count, 60
                        // frames each.
                        if (mnUpdates % 240 < 60) {
                            lstrText += "\nLooking for Basic Conveyors...";
                        } else if (mnUpdates % 240 < 120) {
                            lstrText += "\nLooking for Conveyors...";
                        } else if (mnUpdates % 240 < 180) {
                            lstrText += "\nLooking for Transport Pipes...";
                        } else {
                            lstrText += "\nLooking for Minecart Tracks...";
                        }
                        lstrText += "\nBuild Distance is " + station.mnSearchDistance;
                    } else {
                        lstrText += "\nBuild Distance is " + station.mnSearchDistance + " using ";
                        if (station.mePreviousCarriedObject == AutoBuilder.eCarriedObject.ebBasicConveyor) {
                            lstrText += "Basic Conveyors";
                        }
                        if (station.mePreviousCarriedObject == AutoBuilder.eCarriedObject.eConveyor) {
                            lstrText += "Conveyors";
                        }
                        if (station.mePreviousCarriedObject == AutoBuilder.eCarriedObject.eTransportPipe) {
                            lstrText += "Transport Pipes";
                        }
                        if (station.mePreviousCarriedObject == AutoBuilder.eCarriedObject.eMinecartTrack) {
                            lstrText += "Minecart Tracks";
                        }
                    }

                    if (station.Blocked) {
                        lstrText += "\nBlocked! Please check and clear!";
                    }
                }
                SetInfoText(lstrText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// Any part of the multiblock resolves to its centre, and a part with no centre shows nothing.
    /// Bot power and docking state come from static SpiderBody fields, so every bay shows the same
    /// values.
    /// </summary>
    private void UpdateSpiderBotbasePopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.SpiderBotBase) {
            SpiderBotBase station = (SpiderBotBase)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (station != null) {
                if (!station.mbIsCenter) {
                    station = station.mLinkedCenter;
                }

                if (station == null) {
                    return;
                }

                string lstrText = "SpiderBot Recharge and Docking Bay";
                lstrText += "\nSpiderBot Power : " + SpiderBody.mrCurrentPower.ToString("F0") + "/" + SpiderBody.mrMaxPower.ToString("F0");

                if (station.mProferredItem != null) {
                    lstrText += "\nHolding [" + station.mProferredItem + "] ready for SpiderBot!";
                }
                if (SpiderBody.mbDockingAtBase) {
                    lstrText += "\nSpiderBot is Docking";
                }
                if (SpiderBody.mbDockedAtBase) {
                    lstrText += "\nSpiderBot is Docked and awaiting resources!";
                }
                if (SpiderBody.mbDefendingBase) {
                    lstrText += "\nSpiderBot is Defending!";
                }

                // Below 1000 bot power a hint about power cores is added.
                if (SpiderBody.mrCurrentPower < 1000f) {
                    lstrText += "\nHint : Connect Hoppers with charged SpiderBot Power Cores to power SpiderBot";
                }
                SetInfoText(lstrText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// Multiblock parts resolve to the centre. Illegal placement, the sky check, a blocked sky and
    /// the sun angle decide the status line, checked in that order.
    /// </summary>
    private void UpdateSolarMK2Popup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.SolarPanel_MK2) {
            Solar_MK2 entity = (Solar_MK2)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (entity != null) {
                if (!entity.mbIsCenter) {
                    entity = entity.mLinkedCenter;
                }

                if (entity == null) {
                    Debug.LogWarning("Error, illegal multiblock pick detected/Multiblock has no centre (MK2Solar)!");
                    return;
                }

                String lsText = "MK2 Solar";
                lsText += "\nInternal Power: " + entity.mrCurrentPower.ToString("N0") + " / " + entity.mrMaxPower.ToString("N0");

                if(entity.mbPlacedIllegally){
                    lsText += "Illegal placement!\nMK2 Solar Arrays must be placed on:";
                    lsText += "\nLaboratory";
                    lsText += "\nMK4 Batteries";
                    lsText += "\nMK5 Batteries";
                    lsText += "\nRefineries";
                } else if (!entity.mbCheckedSolar) {
                    // Sky check progress is out of 127 steps, so 64 reads as 50%.
                    float lrChecked = (entity.mnSolarCheckLength / 127f) * 100;
                    lsText += "\nInitialising..." + lrChecked.ToString("F0").ToString() + "%";
                } else if (entity.mbSolarBlocked) {
                    lsText += "\nNot collecting! Cannot see the sun!";
                } else if (SurvivalWeatherManager.mrSunAngle > 0f) {
                    lsText += "\nCollecting at rate of " + entity.mrCurrentPPS.ToString("F0") + " power per second";
                } else {
                    lsText += "\nNot collecting! Sun is below horizon!";
                }

                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// Covers MK4 and MK5 batteries and the T4 conduit. Each one is resolved to its multiblock
    /// centre before its power is read.
    /// </summary>
    private void UpdateMultiBlockBattery() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.PowerStorageBlock_T4) {
            T4_Battery entity = (T4_Battery)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (entity != null) {
                if (!entity.mbIsCenter) {
                    entity = entity.mLinkedCenter;
                }
                
                if (entity == null) {
                    Debug.LogWarning("Error, illegal multiblock pick detected/Multiblock has no centre! (T4B)");
                    return;
                }

                String lsText = "MK4 Power Storage";
                lsText += "\nPower: " + entity.mrCurrentPower.ToString("N0") + " / " + entity.mrMaxPower.ToString("N0");
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.PowerStorageBlock_T5) {
            T5_Battery entity = (T5_Battery)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (entity != null) {
                if (!entity.mbIsCenter) {
                    entity = entity.mLinkedCenter;
                }
                
                if (entity == null) {
                    Debug.LogWarning("Error, illegal multiblock pick detected/Multiblock has no centre! (T5B)");
                    return;
                }

                String lsText = "MK5 Power Storage";
                lsText += "\nPower: " + entity.mrCurrentPower.ToString("N0") + " / " + entity.mrMaxPower.ToString("N0");
                lsText += "\nPower In: " + entity.mrPowerInLastTick.ToString("F0") + "(Avg: " + entity.mrPowerInAverage.ToString("F0") + ")";
                lsText += "\nPower Out: " + entity.mrPowerOutLastTick.ToString("F0") + "(Avg: " + entity.mrPowerOutAverage.ToString("F0") + ")";
                lsText += "\nLocated " + entity.mnNumAttachedPCI + " attached Power Consumers";
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.T4_Conduit) {
            T4_Conduit entity = (T4_Conduit)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (entity != null) {
                if (!entity.mbIsCenter) {
                    entity = entity.mLinkedCenter;
                }
                
                if (entity == null) {
                    return;
                }

                String lsText = "T4 Conduit";
                lsText += "\nPower: " + entity.mrCurrentPower.ToString("N0") + " / " + entity.mrMaxPower.ToString("N0");
                lsText += "\nState : " + entity.mState;
                lsText += "\n" + entity.mrVisualTimeSinceTransmission;
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// The title depends on the panel's value (plain or organic). Being upright, the sky check, a
    /// blocked sky and the sun angle then pick the status line. At night an organic panel reports
    /// moonlight at the negated sun angle times 10 percent, so -0.3 reads 3%.
    /// </summary>
    private void UpdateSolarPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.SolarPanel) {
            SolarPanel entity = (SolarPanel)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (entity != null) {
                String lsText = string.Empty;
                if(entity.mValue == 0){
                    lsText = "Solar Panel";
                }
                if(entity.mValue == SolarPanel.ORGANIC_SOLAR_VALUE){
                    lsText = "Organic Solar Panel";
                }
                if (!entity.mbUpright) {
                    SetInfoText(lsText + "\nMust be built upright!", DEFAULT_MACHINE_POPUP_TIME);
                } else if (!entity.mbCheckedSolar) {
                    float lrChecked = (entity.mnSolarCheckLength / 127f) * 100;
                    SetInfoText(lsText + "\nInitialising..." + lrChecked.ToString("F0").ToString() + "%", DEFAULT_MACHINE_POPUP_TIME);
                } else if (entity.mbSolarBlocked) {
                    SetInfoText(lsText + "\nNot collecting! Cannot see the sun!", DEFAULT_MACHINE_POPUP_TIME);
                } else if (SurvivalWeatherManager.mrSunAngle > 0f) {
                    float angle = SurvivalWeatherManager.mrSunAngle * 100;
                    SetInfoText(lsText + "\nCollecting at rate of " + angle.ToString("F0") + "%\nCurrent Rate is " + entity.mrLastPowerGain.ToString("F1") + "pps.", DEFAULT_MACHINE_POPUP_TIME);
                } else if(entity.mValue == SolarPanel.ORGANIC_SOLAR_VALUE){
                    float lrAngle = SurvivalWeatherManager.mrSunAngle * -10;
                    SetInfoText("Organic Solar Panel\nCollecting Moonlight at reduced rate of " + lrAngle.ToString("F0") + "%\nCurrent Rate is " + entity.mrLastPowerGain.ToString("F1") + "pps.", DEFAULT_MACHINE_POPUP_TIME);
                }  else {
                    // Time until sunrise from the hour counter: hours above 5 wrap back by 24, and
                    // the result is 12 minus (hour + 4). Hour 22 gives 22 - 24 + 4 = 2, so 10;
                    // hour 3 gives 7, so 5.
                    int lnNextSunTime = (int)(UniStormWeatherSystem_C.instance.hourCounter);
                    if (lnNextSunTime > 5) {
                        lnNextSunTime -= 24;
                    }
                    lnNextSunTime += 4;
                    lnNextSunTime = 12 - lnNextSunTime;
                    SetInfoText("Solar Panel\nNot collecting! Sun is below horizon!\nSun rises in " + lnNextSunTime + " minutes.", DEFAULT_MACHINE_POPUP_TIME);
                }
            }
        }
    }

    /// <summary>
    /// A forced induction block is resolved to its attached smelter, while a smelter is used
    /// directly. The text is chosen by state, then power and efficiency lines are appended.
    /// </summary>
    private void UpdateSmelterPopup() {
        OreSmelter entity = null;
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ForcedInduction) {
            ForcedInduction lxForcedInduction = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ForcedInduction;
            if (lxForcedInduction != null) {
                entity = lxForcedInduction.AttachedSmelter;
            }
        }
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.OreSmelter) {
            entity = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as OreSmelter;
        }
        if (entity != null) {
            int oreCount = entity.mnOreCount;
            string lsText = String.Empty;
            if (entity.meState == OreSmelter.eState.eWaitingOnMatTrigger) {
                lsText = "Ore Smelter\nPress E to put materials into the smelter!\nOr place a Hopper next to it.";
                lsText += "\n" + entity.SmelterError;
            }
            if (entity.meState == OreSmelter.eState.Idle) {
                lsText = "Ore Smelter\nNeed more " + TerrainData.GetNameForValue(entity.mOreType, 0) + "!\nPress E to put MORE materials into the smelter!\n" + oreCount + " ore ready for smelting!";
                if (entity.SmelterError != string.Empty) {
                    lsText += "\n" + entity.SmelterError;
                }
            }
            if (entity.meState == OreSmelter.eState.eHeating) {
                lsText = "Ore Smelter\nSmelter heating: " + entity.mrTemperature.ToString("F0") + "/" + entity.mrTargetTemp.ToString("F0") + "Â°C";
                lsText += "\n" + oreCount + " raw " + TerrainData.GetNameForValue(entity.mOreType, 0) + " ready for smelting!";
            }
            if (entity.meState == OreSmelter.eState.eSmelting) {
                // Progress is 1 minus remaining time over total time, as a percentage: 3 s left of
                // 12 gives 75%.
                float task = (entity.mrRemainingSmeltTime / entity.mrSmeltTime);
                task = 1f - task;
                task *= 100f;

                // The smelting line is only built when an output hopper exists; otherwise the text
                // stays empty before the power line.
                if (entity.mOutputHopper != null) {
                    ItemEntry itemEntry = ItemEntry.mEntries[entity.mOutputHopper.mnItemID];
                    string itemType = itemEntry.Name;
                    lsText = "Ore Smelter\nSmelting " + itemType + ". " + task.ToString("F0") + "% complete.\n" + oreCount + " more ore ready for smelting!";
                }
            }

            lsText += "\nPower " + (entity.mrNormalisedPower * 100).ToString("F0") + "%(" + entity.mrAveragePPS.ToString("F1") + " PPS)";
            // Retrieving is offered only outside heating and smelting, with ore present and
            // movement allowed. A client also forwards the take through an interface command.
            if (AllowMovement) {
                if ((entity.meState != OreSmelter.eState.eHeating) && (entity.meState != OreSmelter.eState.eSmelting) && (entity.mnOreCount > 0)) {
                    lsText += "\nPress (Q) to retrieve materials";
                    if (Input.GetButton("Extract")) {
                        if (SmelterMachineWindow.TakeOres(WorldScript.mLocalPlayer, entity)) {
                            AudioHUDManager.instance.OrePickup();

                            if (!WorldScript.mbIsServer) {
                                NetworkManager.instance.SendInterfaceCommand("SmelterMachineWindow", "TakeOres", null, null, entity, 0f);
                            }
                        }
                    }
                }
            }

            // Efficiency is work time over work plus idle time, as in the extractor popup, and Q
            // resets both counters every frame it is held.
            float lrMaxTotalCycleTime = entity.mrWorkTime + entity.mrIdleTime;
            float lrEfficiency = entity.mrWorkTime / lrMaxTotalCycleTime;
            lsText += "\nEfficiency : " + lrEfficiency.ToString("P2") + " - (Q to Reset)";

            if (Input.GetKey(KeyCode.Q)) {
                entity.mrWorkTime = 0f;
                entity.mrIdleTime = 0f;
            }

            SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
        }
    }

    /// <summary>
    /// Looking at a mover sets its search count to 16384 every frame; no text is shown.
    /// </summary>
    private void UpdateAIMoverPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.AIMover) {
            AIMover mover = (AIMover)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (mover != null) {
                mover.mnSearchCount = 16384;
            }
        }
    }

    /// <summary>
    /// A vat shows whether it is linked to a controller. A controller shows its vats, recipe,
    /// power, stored output and progress; Interact cycles the recipe and Extract takes the output.
    /// The header is shown even when the picked entity is not of the expected type.
    /// </summary>
    private void UpdateRefineryPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.RefineryReactorVat) {
            RefineryReactorVat vat = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as RefineryReactorVat;
            string lsText = "Refinery Reactor Vat";
            if (vat != null) {
                if (vat.mVatState == RefineryReactorVat.VatState.ReacquiringLink) {
                    lsText += "\nVat not formed after loading. Bug!";
                }
                if (vat.mControllerState == RefineryReactorVat.ControllerState.Connected) {
                    lsText += "\nConnected to Controller";
                    if ((vat.mConnectedController != null) && (vat.mConnectedController.mOperatingState == RefineryController.OperatingState.Processing)) {
                        lsText += "\nProcessing " + vat.mConnectedController.mCurrentRecipe.CraftedName;
                    }
                } else {
                    lsText += "\nNot connected to Controller";
                }
            }
            SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
        }
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.RefineryController) {
            RefineryController controller = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as RefineryController;
            string lsText = "Refinery Controller";
            if (controller != null) {
                if (controller.mVatState == RefineryController.VatState.Connected) {
                    lsText += "\nConnected to " + controller.mConnectedVats.Count + " reactor vat";
                    // "vat" is made plural for any count other than one.
                    if (controller.mConnectedVats.Count != 1) {
                        lsText += "s";
                    }
                    lsText += "\nSelected Recipe (E): " + controller.mSelectedRecipe.CraftedName;
                    lsText += "\nPower: " + controller.mrCurrentPower.ToString("N0") + " / " + controller.mrMaxPower.ToString("N0");
                    if (controller.mOutputHopper != null) {
                        lsText += "\nStored (Q): " + ItemManager.GetCurrentStackSize(controller.mOutputHopper) + " " + ItemManager.GetItemName(controller.mOutputHopper);
                    }
                    if (controller.mOperatingState == RefineryController.OperatingState.Processing) {
                        lsText += "\nProcessing " + controller.mCurrentRecipe.CraftedName + ". " + controller.GetPercentage().ToString("P0") + " complete";
                    }
                    if (controller.mOperatingState == RefineryController.OperatingState.Idle) {
                        lsText += "\n" + controller.mText;
                    }
                } else if (controller.mVatState == RefineryController.VatState.Unconnected) {
                    lsText += "\nNot connected to a reactor vat.\nMust be connected in order to operate.";
                }

                if (Input.GetButtonDown("Interact") && AllowInteracting) {
                    RefineryControlWindow.ToggleRecipe(WorldScript.mLocalPlayer, controller);
                    AudioHUDManager.instance.HUDClick();
                }
                if (Input.GetButtonDown("Extract") && AllowInteracting && (controller.mOutputHopper != null)) {
                    if (RefineryControlWindow.ExtractItems(WorldScript.mLocalPlayer, controller)) {
                        AudioHUDManager.instance.OrePickup();
                    }
                }
            }
            SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
        }
    }

    /// <summary>
    /// RPM is stored divided by 25. Fuel is burn time over 120 s, plus one full unit when the next
    /// fuel is queued, so 60 s with fuel queued reads 150.00%.
    /// </summary>
    private void UpdateJetTurbinePopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.JetTurbineGenerator) {
            JetTurbineGenerator turbine = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as JetTurbineGenerator;
            string lsText = "Jet Turbine Generator";
            if ((turbine != null) && (turbine.mLinkedCenter != null)) {
                float lrRPM = turbine.mLinkedCenter.mrRPM * 25f;
                lsText += "\nRPM: " + lrRPM.ToString("N0");
                float lrFuelLevel = turbine.mLinkedCenter.mrBurnTime / 120f;
                if (turbine.mLinkedCenter.mbNextFuelQueued) {
                    lrFuelLevel++;
                }
                lsText += "\nFuel Level: " + lrFuelLevel.ToString("P2");
                lsText += "\nCurrent Power/Second: " + turbine.mLinkedCenter.mrCurrentPPS.ToString("F2");
                lsText += "\nInternal Power : " + turbine.mLinkedCenter.mrCurrentPower.ToString("F0") + "/" + turbine.mLinkedCenter.mrMaxPower.ToString("F0");
            }
            SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
        }
    }

    /// <summary>
    /// Interact cycles what the arm collects, and when the change takes it plays a click and forces
    /// a short panel refresh.
    /// </summary>
    private void UpdateRobotArmPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.MK1RobotArm) {
            MK1RobotArmEntity arm = (MK1RobotArmEntity)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (arm == null) {
                return;
            }
            if (Input.GetButtonDown("Interact") && AllowInteracting) {
                if (RobotArmWindow.ToggleRecipe(WorldScript.mLocalPlayer, arm)) {
                    AudioHUDManager.instance.HUDClick();
                    ForceNGUIUpdate = 0.1f;
                }
            }
            string lsCollecting = "Not Collecting. (E) to Toggle";
            if (arm.mOreCollectionType != 0) {
                lsCollecting = TerrainData.GetNameForValue(arm.mOreCollectionType, 10000) + "(E) to Toggle";
            }
            SetInfoText("MK1 Robot Arm\nStatus : " + arm.mStatus + "\n" + lsCollecting, DEFAULT_MACHINE_POPUP_TIME);
        }
    }

    /// <summary>
    /// Q resets the burn and idle counters before the text is built. Below a generation scalar of
    /// 0.2, the whole text is replaced by the depth warning.
    /// </summary>
    private void UpdatePyrothermicGeneratorPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.PyrothermicGenerator) {
            PyrothermicGenerator generator = (PyrothermicGenerator)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (generator == null) {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Q)) {
                generator.mrBurnTime = 0f;
                generator.mrIdleTime = 0f;
            }
            float lrTotalTime = generator.mrBurnTime + generator.mrIdleTime;
            string lsText = "Pyrothermic Generator";
            float lrEfficiency = generator.mrEfficiency;
            lsText += "\nCurrentPower " + generator.mrCurrentPower.ToString("F0") + "/" + generator.mrMaxPower.ToString("F0")
                + "\nBurn Time " + generator.mrTimeToConsumeMaterial.ToString("F2")
                + "s\nActive " + generator.mrBurnTime.ToString("F0") + "s of the last " + lrTotalTime.ToString("F0")
                + "s\nGenerating " + generator.mrCurrentPPS.ToString("F0") + " power per second\nEfficency: " + lrEfficiency.ToString("P0");
            if (generator.mrPowerGenerationScalar < 0.2f) {
                lsText = "PTG is starved of oxygen!\nPTG cannot function this deep!";
            }
            SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
        }
    }

    /// <summary>
    /// Describes the hopper and handles Q to take, E to toggle the lock, Shift+E to toggle the
    /// vacuum and T to store the current hot bar item. The retake debounce falls each frame and is
    /// cleared when looking away, so the first take happens at once but further takes only every
    /// 0.5 s while Extract stays held.
    /// </summary>
    private void UpdateStorageHopperBlockPopup() {
        mRetakeDebounce -= Time.deltaTime;
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.StorageHopper) {
            StorageHopper hopper = (StorageHopper)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (hopper != null) {
                string lsText = string.Empty;
                if (hopper.mValue == 0) {
                    lsText = "Storage Hopper";
                }
                if (hopper.mValue == 1) {
                    lsText = "Mini Hopper (Small and Very Slow)";
                }
                if (hopper.mValue == 2) {
                    lsText = "Logistics Hopper (Tiny and Somewhat Slow)";
                }
                if (hopper.mValue == StorageHopper.CRYO_HOPPER) {
                    lsText = "Cryo Hopper";
                }
                if (hopper.mLastItemAdded != null) {
                    lsText += "\nLast Item : " + hopper.mLastItemAdded;
                }
                lsText += "\nUsed:" + hopper.mnStorageUsed + ". Free:" + hopper.mnStorageFree + "\n(E)Toggle Lock Status : " + hopper.mPermissions;

                if (hopper.mValue == StorageHopper.CRYO_HOPPER) {
                    lsText += "\nInternal Temp : " + hopper.mrCurrentTemperature.ToString("F2") + "C. Power : " + hopper.mrCurrentPower.ToString("F0");
                    lsText += "\nUsing " + hopper.mrPPS.ToString("F2") + " PPS.";
                    if (hopper.mrCurrentTemperature > StorageHopper.SAFE_COLD_TEMP) {
                        if (hopper.mrCurrentPower < 25f) {
                            lsText += "\nOverheating! NEEDS MORE POWER!";
                        } else {
                            lsText += "\nOverheating! Contents Spoiling!";
                        }
                    } else {
                        lsText += "\nCryoStorage Active!";
                    }
                } else {
                    lsText += "\n(Shift+E)Toggle Vacuum Status : " + (hopper.mbHooverOn ? "On" : "Off");
                }

                // Uses the last known stack count when there is one. An item is ignored when its
                // count is zero, or when it is neither a cube stack nor an item with a real ID.
                int lnAvailable = 0;
                ItemBase lItem = GetCurrentHotBarItemOrCubeAsItem(out lnAvailable, true);
                if (lnAvailable == 0) {
                    lItem = null;
                }
                if ((lItem != null) && (lItem.mType != ItemType.ItemCubeStack) && (lItem.mnItemID == -1)) {
                    lItem = null;
                }

                if (lItem != null) {
                    // Amount to store: everything available, capped at 10 with Left Shift and at 1
                    // with Left Control, then at the free space and at the item's maximum stack.
                    // Example: 37 available, Shift held and 6 free gives 6.
                    int lnToStore = lnAvailable;
                    int lnFree = hopper.mnStorageFree;
                    if (Input.GetKey(KeyCode.LeftShift) && lnToStore > 10) {
                        lnToStore = 10;
                    }
                    if (Input.GetKey(KeyCode.LeftControl) && lnToStore > 1) {
                        lnToStore = 1;
                    }
                    if (lnToStore > lnFree) {
                        lnToStore = lnFree;
                    }
                    int lnMaxStack = ItemManager.GetMaxStackSize(lItem);
                    if (lnToStore > lnMaxStack) {
                        lnToStore = lnMaxStack;
                    }
                    // The spawned item's count is set to that amount, and StoreItems later
                    // receives the item with that count.
                    ItemManager.SetItemCount(lItem, lnToStore);
                    if (lnToStore != 0) {
                        lsText += "\n(T) to store " + lItem.GetDisplayString();
                        lsText += "\n(Try Shift and Ctrl)";
                    } else {
                        lsText += "\nHopper full!";
                    }
                }

                // Any contents make the Q prompt fade in by a tenth each frame.
                if (hopper.mnStorageUsed > 0) {
                    lsText += "\n(Q) to retrieve contents!";
                    Press_Q_Panel.GetComponent<FadePanel>().Alpha += 0.1f;
                }

                if (NetworkManager.mbClientRunning) {
                    lsText += "\nNetworkSync : " + hopper.mrNetworkSyncTimer.ToString("F2");
                }

                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);

                if (AllowMovement) {
                    if (Input.GetButton("Extract") && (mRetakeDebounce <= 0f)) {
                        if (StorageHopperWindow.TakeItems(WorldScript.mLocalPlayer, hopper)) {
                            ForceNGUIUpdate = 0.1f;
                            AudioHUDManager.instance.OrePickup();
                            if ((WorldScript.meGameMode == eGameMode.eSurvival) && (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.RemoveCoalFromHopper)) {
                                SurvivalPlayerScript.TutorialSectionComplete();
                            }
                            mRetakeDebounce = 0.5f;
                        }
                    }
                    // Left Shift decides whether the same button toggles the lock or the vacuum.
                    if (Input.GetButtonDown("Interact") && !Input.GetKey(KeyCode.LeftShift) && AllowInteracting) {
                        if (StorageHopperWindow.TogglePermissions(WorldScript.mLocalPlayer, hopper)) {
                            ForceNGUIUpdate = 0.1f;
                            AudioHUDManager.instance.HUDIn();
                            AudioSpeechManager.instance.UpdateStorageHopper(hopper.mPermissions);
                        }
                    }
                    if (Input.GetButtonDown("Interact") && Input.GetKey(KeyCode.LeftShift) && AllowInteracting) {
                        if (StorageHopperWindow.ToggleHoover(WorldScript.mLocalPlayer, hopper)) {
                            ForceNGUIUpdate = 0.1f;
                            AudioHUDManager.instance.HUDIn();
                        }
                    }
                    if (Input.GetButtonDown("Store") && AllowInteracting && (hopper.mnStorageFree > 0) && (lItem != null)) {
                        if (StorageHopperWindow.StoreItems(WorldScript.mLocalPlayer, hopper, lItem)) {
                            Debug.Log("Inserted " + lItem);
                            ForceNGUIUpdate = 0.1f;
                            AudioHUDManager.instance.HUDOut();
                            SurvivalHotBarManager.MarkAsDirty();
                            SurvivalHotBarManager.MarkContentDirty();
                        } else {
                            Debug.Log("Failed to insert " + lItem);
                        }
                    }
                }
            }
        } else {
            mRetakeDebounce = 0f;
        }
    }

    /// <summary>
    /// A lone centre reports its own storage. Otherwise stack size and storage come from the
    /// centre, whose connected crates plus the centre itself make up the stack.
    /// </summary>
    private void UpdateMassStorageCratePopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.MassStorageCrate) {
            MassStorageCrate crate = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as MassStorageCrate;
            if (crate != null) {
                string lsText = "Mass Storage Crate";
                if (crate.mState == MassStorageCrate.State.Connected) {
                    if (crate.mbIsCenter && (crate.mConnectedCrates.Count == 0)) {
                        lsText += "\nSolo Storage; Connect more crates!";
                        lsText += "\nStorage " + crate.TotalUsedStorage + "/" + crate.TotalAvailableStorage;
                    } else if (crate.GetCenter() == null) {
                        lsText = "Crate has no centre!";
                    } else if (crate.GetCenter().mConnectedCrates == null) {
                        lsText = "Crate has no connected crates!";
                    } else {
                        lsText += string.Format("\nStack: {0} Crates", crate.GetCenter().mConnectedCrates.Count + 1);
                        lsText += "\nStorage " + crate.GetCenter().TotalUsedStorage + "/" + crate.GetCenter().TotalAvailableStorage;
                    }
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            } else {
                Debug.Log("No massstoragecrate here?");
            }
        }
    }

    /// <summary>
    /// Shows the port's state and timer as they are.
    /// </summary>
    private void UpdateMassStorageInputPortPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.MassStorageInputPort) {
            MassStorageInputPort port = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as MassStorageInputPort;
            if (port != null) {
                string lsText = "Mass Storage Input Port";
                lsText += "\n" + port.meState;
                lsText += "\n" + port.mrStateTimer;
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Overload that reads the current count rather than the last stack count.
    /// </summary>
    private ItemBase GetCurrentHotBarItemOrCubeAsItem(out int lnAvailable) {
        return GetCurrentHotBarItemOrCubeAsItem(out lnAvailable, false);
    }

    /// <summary>
    /// Returns a new single item for the selected hot bar entry: a cube stack of one when the entry
    /// holds a cube, otherwise an item of the entry's type. lnAvailable is filled in even when an
    /// empty entry returns null, so callers check both.
    /// </summary>
    private ItemBase GetCurrentHotBarItemOrCubeAsItem(out int lnAvailable, bool lastStackCount) {
        if (SurvivalHotBarManager.instance == null) {
            Debug.LogWarning("SurvivalHotBarManager.instance is null??");
            lnAvailable = 0;
            return null;
        }

        SurvivalHotBarManager.HotBarEntry entry = SurvivalHotBarManager.instance.GetCurrentHotBarEntry();
        if (entry == null) {
            lnAvailable = 0;
            return null;
        }

        // With lastStackCount set, the entry's last known count is preferred when it is positive.
        if (lastStackCount && (entry.lastStackCount > 0)) {
            lnAvailable = entry.lastStackCount;
        } else {
            lnAvailable = entry.count;
        }

        if (entry.state == SurvivalHotBarManager.HotBarEntryState.Empty) {
            return null;
        }

        if (entry.cubeType != 0) {
            ItemCubeStack cubeStack = ItemManager.SpawnCubeStack(entry.cubeType, entry.cubeValue, 1);
            return cubeStack;
        }

        if (entry.itemType >= 0) {
            ItemBase item = ItemManager.SpawnItem(entry.itemType);
            return item;
        }

        Debug.LogError("No cube and no item in hotbar?");
        return null;
    }

    /// <summary>
    /// Shows the exemplar, naming it only if it has been researched, and offers to set it from the
    /// hot bar item or to clear it when nothing is selected. Interact is read with GetButton, so
    /// SetExemplar is called on every frame it is held.
    /// </summary>
    private void UpdateMassStorageOutputPortPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.MassStorageOutputPort) {
            MassStorageOutputPort port = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as MassStorageOutputPort;
            if (port != null) {
                string lsText = "Mass Storage Output Port";
                lsText += "\n" + port.meState;

                int lnAvailable = 0;
                ItemBase lItem = GetCurrentHotBarItemOrCubeAsItem(out lnAvailable);
                if ((lItem != null) && (lItem.mnItemID == -1) && (lItem.mType != ItemType.ItemCubeStack)) {
                    Debug.LogWarning("Error, ItemID was " + lItem.mnItemID);
                    lItem = null;
                }

                if (port.Exemplar != null) {
                    if (WorldScript.mLocalPlayer.mResearch.IsKnown(port.Exemplar)) {
                        lsText += "\nCurrently outputting : " + ItemManager.GetItemName(port.Exemplar);
                    } else {
                        lsText += "\nCurrently outputting : Unknown Material";
                    }
                }

                if (lItem == null) {
                    if (port.Exemplar == null) {
                        lsText += "\nSelect an item in your Hotbar to use as an Exemplar";
                    } else {
                        lsText += "\nPress E to clear Output Port";
                    }
                } else if (WorldScript.mLocalPlayer.mResearch.IsKnown(lItem)) {
                    lsText += "\nPress E to set Output to " + ItemManager.GetItemName(lItem);
                } else {
                    lsText += "\nPress E to set Output to Unknown Material";
                }

                if (Input.GetButton("Interact")) {
                    if (MassStorageOutputPortWindow.SetExemplar(WorldScript.mLocalPlayer, port, lItem)) {
                        if (lItem == null) {
                            AudioHUDManager.instance.HUDOut();
                            Debug.Log("Output Port exemplar cleared");
                        } else {
                            AudioHUDManager.instance.HUDIn();
                            Debug.LogWarning("Set OutputPort to " + ItemManager.GetItemName(lItem));
                        }
                    }
                }

                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Total storage is reported as 2 per crate, so a stack of 3 shows 6.
    /// </summary>
    private void UpdateStorageCratePopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.StorageCrate) {
            StorageCrate crate = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as StorageCrate;
            if (crate != null) {
                string lsText = "Storage Crate";
                if (crate.mState == StorageCrate.State.Connected) {
                    if (crate.GetCenter() == null) {
                        lsText += "\nERROR - No centre?";
                    } else if (crate.mbIsCenter && (crate.mConnectedCrates.Count == 0)) {
                        lsText += "\nStack: 1 Crate";
                    } else {
                        int lnCrates = crate.GetCenter().mConnectedCrates.Count + 1;
                        lsText += string.Format("\nStack: {0} Crates", lnCrates);
                        lsText += "\nTotal Storage : " + 2 * lnCrates;
                    }
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// While looking at a power storage block, holding Interact or Store feeds HoldInteract and
    /// holding Extract feeds HoldExtract; otherwise the matching remainder is sent that frame.
    /// Looking elsewhere sends both remainders every frame. The E and Q prompts fade in by a tenth
    /// each frame while looking.
    /// </summary>
    private void UpdatePSBPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.PowerStorageBlock) {
            PowerStorageBlock storage = (PowerStorageBlock)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (storage != null) {
                string lsText = "Power Storage\nPower : " + storage.mrCurrentPower.ToString("F0") + "/" + storage.mrMaxPower.ToString("F0");
                lsText += "\nPower Delta : " + storage.mrPowerDeltaPPS.ToString("F2");
                lsText += "\nT to Store power";
                lsText += "\nQ to Retrieve power";
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                storage.mrForceVisualUpdateTime = 1f;
            }

            Press_Q_Panel.GetComponent<FadePanel>().Alpha += 0.1f;
            Press_E_Panel.GetComponent<FadePanel>().Alpha += 0.1f;

            bool lbInteracting = true;
            if (!AllowInteracting) {
                lbInteracting = false;
            }
            if (!Input.GetButton("Interact") && !Input.GetButton("Store")) {
                lbInteracting = false;
            }

            if (lbInteracting) {
                PowerStorageBlockWindow.HoldInteract(storage);
            } else {
                PowerStorageBlockWindow.SendInteractRemainder();
            }

            if (Input.GetButton("Extract") && AllowInteracting) {
                PowerStorageBlockWindow.HoldExtract(storage);
            } else {
                PowerStorageBlockWindow.SendExtractRemainder();
            }
        } else {
            PowerStorageBlockWindow.SendInteractRemainder();
            PowerStorageBlockWindow.SendExtractRemainder();
        }
    }

    private void UpdateZipperMergePopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ZipperMerge) {
            string lsText = "Automated Zipper Merge\n(Patent Pending)";
            SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
        }
    }

    /// <summary>
    /// The name comes from the object type first and then from the value, so a value match
    /// overrides the object type. Filters (values 1 and 3) show their request type and cycle it on
    /// Interact. Value 0 handles freezing and the carried item, and value 12 is an exemplar filter
    /// set from the hot bar.
    /// </summary>
    private void UpdateConveyorPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.Conveyor) {
            ConveyorEntity conveyor = (ConveyorEntity)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (conveyor != null) {
                string lsText = "Conveyor Belt";
                if (conveyor.mObjectType == SpawnableObjectEnum.Extruder_T1) {
                    lsText = "Extruder Plant";
                }
                if (conveyor.mObjectType == SpawnableObjectEnum.PipeExtruder_T1) {
                    lsText = "Pipe Extrusion Plant";
                }
                if (conveyor.mObjectType == SpawnableObjectEnum.Stamper_T1) {
                    lsText = "Stamper Plant";
                }
                if (conveyor.mObjectType == SpawnableObjectEnum.Coiler_T1) {
                    lsText = "Coiler Plant";
                }
                if (conveyor.mValue == 8) {
                    lsText = "Pipe Extruder Plant\nConverts Bars into Tubes";
                }
                if (conveyor.mValue == 5) {
                    lsText = "Extruder Plant\nConverts Bars into Wires";
                }
                if (conveyor.mValue == 7) {
                    lsText = "Bender Plant\nBends";
                }
                if (conveyor.mValue == 4) {
                    lsText = "Stamper Plant\nConverts Bars into Plates";
                }
                if (conveyor.mValue == 6) {
                    lsText = "Coiler Plant\nWires into Coils";
                }
                if (conveyor.mValue == 9) {
                    lsText = "PCB Assembler\nConverts Coils into PCBs";
                }
                if (conveyor.mValue == 10) {
                    lsText = "Conveyor Turntable\nEvenly splits resources.";
                }
                if (conveyor.mValue == 11) {
                    lsText = "Basic Conveyor\nUpgrade as soon as you can!";
                }
                if (conveyor.mValue == 12) {
                    lsText = "Advanced Conveyor Filter";
                }
                if (conveyor.mValue == 2) {
                    lsText = "Transport Pipe\nRapid Armoured transportation.";
                }
                if (conveyor.mValue == 1) {
                    lsText = "Conveyor Belt Filter";
                }
                if (conveyor.mValue == 3) {
                    lsText = "Transport Pipe Filter";
                }
                if (conveyor.mValue == 15) {
                    lsText = "Motorised Conveyor\nUltra-fast Storage Hopper connector.";
                }
                lsText += "\n([) and (]) to Rotate";

                int lnItemsPerMinute = conveyor.mnItemsPerMinute;
                // When the per-minute count is zero, the running count for the current minute is
                // shown instead.
                if (lnItemsPerMinute == 0) {
                    lnItemsPerMinute = conveyor.mnItemsThisMinute;
                }
                lsText += "\nItems transported:" + conveyor.mConveyedItems + " at " + lnItemsPerMinute + "/min";

                if (conveyor.mbConveyorBlocked) {
                    lsText += "\nConveyor Blocked!";
                }

                if ((conveyor.mValue == 1) || (conveyor.mValue == 3)) {
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eAny) {
                        lsText += "\nTransporting ALL types";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eGarbage) {
                        lsText += "\nTransporting GARBAGE";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eHighCalorieOnly) {
                        lsText += "\nTransporting COMBUSTIBLE types";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eOreOnly) {
                        lsText += "\nTransporting ORE";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eNone) {
                        lsText += "\nTransporting NOTHING";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eCrystals) {
                        lsText += "\nTransporting CRYSTALS";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eGems) {
                        lsText += "\nTransporting GEMS";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eBioMass) {
                        lsText += "\nTransporting BIOMASS";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eBarsOnly) {
                        lsText += "\nTransporting BARS ONLY";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eOrganic) {
                        lsText += "\nTransporting ORGANIC ITEMS";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eAnyCraftedItem) {
                        lsText += "\nTransporting CRAFTED ITEMS";
                    }
                    if (conveyor.meRequestType == StorageHopper.eRequestType.eSmeltable) {
                        lsText += "\nTransporting SMELTABLE";
                    }
                    lsText += "\n(E) Toggle Filter";
                    if (Input.GetButtonDown("Interact") && AllowInteracting) {
                        ConveyorFilterWindow.SwitchFilterType(conveyor);
                    }
                }

                if (conveyor.mValue == 0) {
                    // Interact clears the freeze recommendation and penalty and plays an ice burst
                    // at the block's centre.
                    if (conveyor.mbConveyorFrozen) {
                        if (conveyor.mbRecommendPlayerUnfreeze) {
                            lsText += "\nPress E to smash the ice!";
                        }
                        if (Input.GetButtonDown("Interact") && AllowInteracting) {
                            conveyor.mbRecommendPlayerUnfreeze = false;
                            conveyor.mnCurrentPenaltyFactor = 0;
                            SurvivalParticleManager.instance.IceShatterParticles.transform.position = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos + new Vector3(0.5f, 0.5f, 0.5f);
                            SurvivalParticleManager.instance.IceShatterParticles.Emit(250);
                        }
                        // The frozen warning blinks, visible for 30 of every 60 frames.
                        if (mnUpdates % 60 < 30) {
                            lsText += "\nWARNING - FROZEN!";
                        }
                    }
                    ItemBase carriedItem = conveyor.mCarriedItem;
                    if (carriedItem != null) {
                        lsText += "\nTransporting " + WorldScript.mLocalPlayer.GetItemName(carriedItem);
                    }
                }

                if (conveyor.mValue == 12) {
                    int lnAvailable = 0;
                    ItemBase lItem = GetCurrentHotBarItemOrCubeAsItem(out lnAvailable);
                    if (conveyor.mbInvertExemplar) {
                        lsText += "\nFilter set to everything EXCEPT: [" + conveyor.ExemplarString + "]";
                    } else {
                        lsText += "\nFilter set to : [" + conveyor.ExemplarString + "]";
                    }
                    // Store flips the inversion and keeps the current exemplar.
                    if (Input.GetButtonDown("Store") && AllowInteracting) {
                        ConveyorFilterWindow.SetExemplar(conveyor, conveyor.ExemplarItemID, conveyor.ExemplarBlockID, conveyor.ExemplarBlockValue, !conveyor.mbInvertExemplar);
                    }
                    lsText += "\nPress T to invert filter.";
                    if (lItem == null) {
                        if ((conveyor.ExemplarItemID == -1) && (conveyor.ExemplarBlockID == 0)) {
                            lsText += "\nSelect an item in your Hotbar to use as an Exemplar";
                        }
                    } else if (WorldScript.mLocalPlayer.mResearch.IsKnown(lItem)) {
                        lsText += "\nPress E to set Output to " + ItemManager.GetItemName(lItem);
                    } else {
                        lsText += "\nPress E to set Output to Unknown Material";
                    }

                    // Interact sets the exemplar from the hot bar item, using an item ID or, for
                    // cube stacks, a cube type and value; Left Shift makes the new filter
                    // inverted. With nothing selected, only a sound plays.
                    if (Input.GetButtonDown("Interact") && AllowInteracting) {
                        if (lItem == null) {
                            AudioHUDManager.instance.HUDOut();
                        } else {
                            int lnItemID = -1;
                            ushort lnCubeType = 0;
                            ushort lnCubeValue = 0;
                            if (lItem.mnItemID != -1) {
                                lnItemID = lItem.mnItemID;
                            } else if (lItem.mType == ItemType.ItemCubeStack) {
                                lnCubeType = (lItem as ItemCubeStack).mCubeType;
                                lnCubeValue = (lItem as ItemCubeStack).mCubeValue;
                            } else {
                                lsText = "Error, Conveyor filter can't deal with [" + ItemManager.GetItemName(lItem) + "]";
                                Debug.LogError(lsText);
                            }
                            bool lbInvert = false;
                            if (Input.GetKey(KeyCode.LeftShift)) {
                                lbInvert = true;
                            }
                            ConveyorFilterWindow.SetExemplar(conveyor, lnItemID, lnCubeType, lnCubeValue, lbInvert);
                            AudioHUDManager.instance.HUDIn();
                            Debug.LogWarning("Set Conveyor to " + ItemManager.GetItemName(lItem));
                        }
                    }
                }

                if (conveyor.mrMynockCounter > 0f) {
                    lsText += "\nWARNING - INFESTED! - See Handbook (H)";
                }
                // Clients also see the conveyor's network carry debt.
                if (!WorldScript.mbIsServer) {
                    lsText += "\nNCD : " + conveyor.mnCarryNetworkDebt;
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Shows raw power, shot cost and the success and fail counts.
    /// </summary>
    private void UpdateBFL9000Popup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.BFL9000) {
            BFL9000 laser = (BFL9000)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (laser != null) {
                string lsText = "BFL-9000";
                lsText += "\nCurrent Power" + laser.mrCurrentPower;
                lsText += "\nPower to fire" + laser.mrPowerPacketSize;
                lsText += "\nSuccess/Fail:" + laser.ShotSuccesses + "/" + laser.ShotFails;
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// The mark comes from values 0 to 2. Once linked, the average transfer is total power over
    /// snapshot time, so 3000 over 60 s reads 50.00 pps, and Q zeroes both. The other states
    /// replace the whole text with a realignment or search message.
    /// </summary>
    private void UpdateLaserPowerPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.LaserPowerTransmitter) {
            LaserPowerTransmitter laser = (LaserPowerTransmitter)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (laser != null) {
                string lsText = "Laser Power Transmitter";
                if (laser.mValue == 0) {
                    lsText += " MK1";
                }
                if (laser.mValue == 1) {
                    lsText += " MK2";
                }
                if (laser.mValue == 2) {
                    lsText += " MK3";
                }
                if (laser.meState == LaserPowerTransmitter.eState.FoundEntity) {
                    lsText += "\nPower " + laser.mrCurrentPower.ToString("F0") + "/" + laser.mrMaxPower.ToString("F0");
                    lsText += "\nMode: " + laser.GetModeLabel();
                    lsText += "\nPress (E) to open interface";
                    float lrTransmittedPPS = laser.TotalPowerTransmitted / laser.PowerTransmissionSnapshotTime;
                    lsText += "\nPower Transmitted : " + laser.TotalPowerTransmitted.ToString() + " over " + laser.PowerTransmissionSnapshotTime.ToString("F0") + "s (" + lrTransmittedPPS.ToString("F2") + "pps)";
                    lsText += "\nConnected to [" + laser.mConnectedEntityName + "] at dist of " + laser.mConnectedEntityDist;
                    lsText += "\nPress Q to Reset!";
                    if (Input.GetKeyDown(KeyCode.Q)) {
                        laser.TotalPowerTransmitted = 0;
                        laser.PowerTransmissionSnapshotTime = 0f;
                    }
                } else {
                    if (laser.meState == LaserPowerTransmitter.eState.ImpactedWall) {
                        lsText = "Laser has impacted wall - please re-align!";
                    }
                    if (laser.meState == LaserPowerTransmitter.eState.NothingFound) {
                        lsText = "Laser has found nothing - please re-align!";
                    }
                    if (laser.meState == LaserPowerTransmitter.eState.SearchingForEntity) {
                        lsText = "Laser searching for Power Interface Consumer..." + laser.mnBeamStrokeLength + "/" + laser.mnBeamMax;
                    }
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Each failure flag adds its own hint, and an empty hopper is reported in place of being
    /// unattached.
    /// </summary>
    private void UpdateMatterMoverPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.MatterMover) {
            MatterMover mover = (MatterMover)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (mover != null) {
                string lsText = "Matter Mover\nPower : " + mover.mrCurrentPower.ToString("N0") + "/" + mover.mrMaxPower.ToString("N0");
                if (mover.mrCurrentPower < 5f) {
                    lsText += "\nAdd Power to begin MatterMitting";
                }
                if (mover.mbCannotFindStorageHopper) {
                    lsText += "\nAim at a Storage Hopper less than 64m away!";
                }
                if (mover.mbUnableToFindResources) {
                    lsText += "\nAttached Storage Hopper is empty!";
                } else if (mover.mbNotAttachedToStorageHopper) {
                    lsText += "\nPlace next to a Storage Hopper!";
                }
                if (mover.mbPlayerIsANumpty) {
                    lsText += "\nMin. transmission distance is 1m; aim in another direction!";
                }
                if (mover.mbTargetHopperIsFull) {
                    lsText += "\nTarget Hopper is full!";
                }
                lsText += "\nMatterMitted " + mover.mnItemsTransported + " items, using up " + mover.mrTotalPowerUsed.ToString("F0") + " power";
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Releasing Interact while holding Left Shift lights the fuse.
    /// </summary>
    private void UpdateChargeableExplosive() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.DeployedExplosive) {
            ChargeExplosive explosive = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ChargeExplosive;
            if (explosive != null) {
                string lsText = "Chargeable Explosive\nCurrent Power Charge: " + explosive.mrCurrentPower.ToString("N0");
                lsText += "\nCharge level: " + explosive.mrChargeLevel;
                if (explosive.mbPrimed) {
                    lsText += "\nExplosive will detonate in: " + explosive.mrFuse.ToString("N0") + " seconds";
                } else {
                    lsText += "\nKeeps charge when picked up\nPress 'Shift+E' to light fuse";
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);

                if (Input.GetButtonUp("Interact") && Input.GetKey(KeyCode.LeftShift) && AllowInteracting) {
                    ChargeExplosiveWindow.LightFuse(explosive);
                }
            }
        }
    }

    /// <summary>
    /// A marker X of 0 counts as no marked location. Charge is power over teleport cost, and at 1
    /// or more the jump hint appears.
    /// </summary>
    private void UpdateTeleporter() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.Teleporter) {
            Teleporter teleporter = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as Teleporter;
            if (teleporter != null) {
                string lsText = "Teleporter";
                lsText += "\nPress (E) to open interface";
                if (teleporter.mTargetMarker == null) {
                    lsText += "\nNo Location Marker installed";
                } else if (teleporter.mTargetMarker.mLocX == 0) {
                    lsText += "\nLocation Marker does not contain a marked location";
                } else {
                    float lrDistance = teleporter.GetTeleportDistance();
                    lsText += "\nTarget is " + lrDistance.ToString("N1") + "m away";
                    float lrCharge = teleporter.mrCurrentPower / teleporter.mrTeleportCost;
                    lsText += "\nCurrent Power: " + lrCharge.ToString("P0");
                    if (lrCharge >= 1f) {
                        lsText += "\nStand on teleporter and press jump to activate";
                    }
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// A flight time of -3 or more means a countdown (negative, shown as T-minus) or a flight in
    /// progress. Q aborts by requesting cleanup and setting -99, which leaves that branch. Before a
    /// scan, F1 to F3 tune the simulation values.
    /// </summary>
    private void UpdateLaunchPadPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.LaunchPad) {
            LaunchPad pad = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as LaunchPad;
            if (pad != null) {
                string lsText = "Launch Pad";
                if (RocketSim.FlightTime >= -3f) {
                    if (RocketSim.FlightTime < 0f) {
                        lsText += "\nT-Minus " + -RocketSim.FlightTime;
                    } else {
                        lsText += "\nFlightTime: " + RocketSim.FlightTime;
                        lsText += "\nPress Q to self destruct.";
                        if (Input.GetButtonDown("Extract") && AllowInteracting) {
                            RocketManager.CrashReason = "USER ABORT";
                            RocketManager.CleanupRequested = true;
                            Debug.LogWarning("User has requesed rocket cleanup");
                            RocketSim.FlightTime = -99f;
                        }
                    }
                } else if (pad.LaunchInProgress) {
                    lsText += "\nLaunch in progres...";
                } else {
                    if (!pad.ScanComplete) {
                        if (pad.ScanRequested) {
                            lsText += "\nScanning...";
                        } else {
                            lsText += "\nPress Q to scan construction";
                            if (Input.GetButtonDown("Extract") && AllowInteracting) {
                                pad.ScanRequested = true;
                            }
                            lsText += "\nFuel Efficiency : " + RocketSim.Fuel_Efficiency.ToString("P0") + "(F1)";
                            lsText += "\nEngine Smoothness : " + RocketSim.Engine_Smoothness.ToString("P0") + "(F2)";
                            lsText += "\nEngine Power : " + RocketManager.EnginePowerScalar.ToString("P0") + "(F3)";
                            if (Input.GetKeyDown(KeyCode.F1)) {
                                RocketSim.Fuel_Efficiency += 0.1f;
                            }
                            if (Input.GetKeyDown(KeyCode.F2)) {
                                RocketSim.Engine_Smoothness += 0.1f;
                            }
                            // Smoothness wraps around, so 1.05 becomes 0.15.
                            if (RocketSim.Engine_Smoothness > 1f) {
                                RocketSim.Engine_Smoothness -= 0.9f;
                            }
                            if (Input.GetKeyDown(KeyCode.F3)) {
                                RocketManager.EnginePowerScalar += 0.1f;
                            }
                        }
                    }
                    if (pad.ScanComplete) {
                        lsText += "\nRocket has " + pad.lnNumRocketComponents + " and is " + pad.mnRocketHeight + "m tall";
                        lsText += "\nRocket weighs " + pad.mrMass.ToString("F0") + " and has " + pad.mrThrust.ToString("F0") + " thrust.";
                        lsText += "\nDelta/V:" + RocketManager.DeltaV.ToString("F2");
                        lsText += "\nDry mass " + RocketManager.DryMass.ToString("F2") + ". Fuel Mass " + RocketManager.FuelMass.ToString("F2");
                        // The rocket is launch-capable when thrust exceeds mass times 9.81, so a
                        // mass of 100 needs more than 981.
                        float lrRequiredThrust = pad.mrMass * 9.81f;
                        if (lrRequiredThrust < pad.mrThrust) {
                            lsText += "\nRocket is launch-capable.";
                        } else {
                            lsText += "\nNEEDS " + lrRequiredThrust + " THRUST!";
                        }
                        lsText += "\nPress E to launch your rocket ship";
                        if (Input.GetButtonDown("Interact") && AllowInteracting) {
                            pad.LaunchRequested = true;
                        }
                    }
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            } else {
                SetInfoText("LP had no Entity?", DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Interact cycles the light mode.
    /// </summary>
    private void UpdateElectricLightPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ElectricLight) {
            ElectricLightEntity light = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ElectricLightEntity;
            if (light != null) {
                string lsText = "Electric Light";
                lsText += "\nPower " + light.mrCurrentPower.ToString("F2");
                lsText += "\nLightMode " + light.meLightMode.ToString();
                lsText += "\n(E) to cycle LightMode";
                if (Input.GetButtonDown("Interact") && AllowInteracting) {
                    light.CycleLightMode();
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// One of four lines is chosen from whether the attached machine is empty and whether the light
    /// turns on when empty.
    /// </summary>
    private void UpdateWarningLightPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.WarningLight) {
            WarningLightEntity light = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as WarningLightEntity;
            if (light != null) {
                string lsText = light.mName;
                if (light.mbAttached) {
                    if (light.mbAttachedIsEmpty) {
                        if (light.mbOnWhenEmpty) {
                            lsText += "\nAttached is empty - active!";
                        } else {
                            lsText += "\nAttached is empty - enabled!";
                        }
                    } else if (light.mbOnWhenEmpty) {
                        lsText += "\nAttached is full - disabled!";
                    } else {
                        lsText += "\nAttached is full - active!";
                    }
                } else {
                    lsText += "\nLooking for machine...";
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// The name is picked by value 0 to 4, and any other value keeps the error text. Ammo lines
    /// appear only once reloading is done. The status line is reload, low power (under 10%),
    /// searching, or attacking, where negative target health means still aiming.
    /// </summary>
    private void UpdateMissileTurretPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.MissileTurret) {
            MissileTurretEntity turret = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as MissileTurretEntity;
            if (turret != null) {
                string lsText = "Error value of " + turret.mValue;
                if (turret.mValue == 0) {
                    lsText = "Basic Missile Turret\n";
                }
                if (turret.mValue == 1) {
                    lsText = "Dualshot Turret\n";
                }
                if (turret.mValue == 2) {
                    lsText = "Tri-shot Turret\n";
                }
                if (turret.mValue == 3) {
                    lsText = "Quad-launcher\n";
                }
                if (turret.mValue == 4) {
                    lsText = "The Itano\n";
                }

                if (turret.mrLoadTimer <= 0f) {
                    if (turret.mnLoadedMissileCount == 0) {
                        lsText += "\nNo missiles loaded!";
                        if (turret.mnNumInvalidAttachedHoppers == 0) {
                            lsText += "\nNo attached Hoppers found!";
                        } else if (turret.mnNumValidAttachedHoppers == 0) {
                            lsText += "\nCan't find Missiles in attached Hopper!";
                        }
                    } else {
                        lsText += "\n" + turret.mnLoadedMissileCount + " missiles loaded!";
                        lsText += "\nNext shot's damage is " + turret.mnNextMissileDamage;
                    }
                }

                if (turret.mrLoadTimer > 0f) {
                    lsText += "\nReloading for " + turret.mrLoadTimer.ToString("F2") + "s";
                } else if (turret.mrCurrentPower < turret.mrMaxPower * 0.1f) {
                    lsText += "\nLow Power!";
                } else if (turret.Target == null) {
                    lsText += "\nSearching for Large Targets...";
                } else if (turret.Target != null) {
                    if (turret.mnTargetHealthLeft < 0) {
                        lsText += "\nAiming...";
                    } else {
                        lsText += "\nAttacking ! [" + turret.mnTargetHealthLeft + " HP left!]";
                    }
                }

                if (NetworkManager.mbClientRunning && !NetworkManager.mbHostingServer) {
                    lsText += "\nClient Delay : " + turret.mrClientShotDelayTimer.ToString("F2");
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// The range display timer rises at twice real time up to 1 while the turret is looked at, and
    /// holding Interact sets it to 15.
    /// </summary>
    private void UpdatePopupTurretPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.PopupTurret) {
            PopupTurretEntity turret = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as PopupTurretEntity;
            if (turret != null) {
                if (turret.mrDisplayRangeTimer < 1f) {
                    turret.mrDisplayRangeTimer += Time.deltaTime * 2f;
                }
                if (Input.GetButton("Interact") && AllowInteracting) {
                    turret.mrDisplayRangeTimer = 15f;
                }

                string lsText = "Turret ";
                if (turret.mValue == 0) {
                    lsText += " MK1";
                }
                if (turret.mValue == 1) {
                    lsText += " MK2";
                }
                if (turret.mValue == 2) {
                    lsText += " MK3";
                }
                lsText += "\nRange : " + turret.mrRange;

                if (turret.Target == null) {
                    lsText += "\nSearching... (Considered " + turret.TargetsConsidered + " targets!)";
                } else if (turret.Target != null) {
                    if (turret.mnTargetHealthLeft < 0) {
                        lsText += "\nAiming...";
                    } else {
                        lsText += "\nAttacking ! [" + turret.mnTargetHealthLeft + " HP left!]";
                    }
                }

                if (turret.mrCurrentPower < turret.mrMaxPower * 0.1f) {
                    lsText += "\nPower : LOW";
                } else {
                    lsText += "\nPower : " + turret.mrCurrentPower.ToString("F0") + "/" + turret.mrMaxPower.ToString("F0");
                }
                lsText += "\nShots" + turret.mnShots + ".Kills:" + turret.mnKills + ". Damage:" + turret.mnDamageDone;
                lsText += "\nPress E to show turret range";
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Value 0 is a depot, and 3 and 4 are unload and load stations. Each branch returns after
    /// setting its text.
    /// </summary>
    private void UpdateMineCartControl() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.MinecartControl) {
            if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockValue == 0) {
                MinecartFactory factory = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as MinecartFactory;
                if (factory != null) {
                    string lsText = "Minecart Depot";
                    if (factory.mrSpawnDelay > 0f) {
                        lsText += "\nPlease wait, processing...";
                    } else if (factory.mnTotalHoppers == 0) {
                        lsText += "\nPlease attach a Hopper";
                    } else if (factory.mnNumAttachedValidHoppers == 0) {
                        lsText += "\nPlease place a Minecart into the Hopper!";
                    } else if (factory.mbCannotFindResource) {
                        lsText += "\nPlease place a Minecart into the Hopper!";
                    }
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }
            }
            if ((WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockValue == 3) || (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockValue == 4)) {
                MinecartStation station = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as MinecartStation;
                if (station != null) {
                    string lsText = "Minecart Station";
                    if (station.mValue == 3) {
                        lsText += "(Unload)";
                    }
                    if (station.mValue == 4) {
                        lsText += "(Load)";
                    }
                    if (station.mnTotalHoppers == 0) {
                        lsText += "\nNO ADJACENT HOPPERS FOUND";
                    } else if (station.mnNumAttachedValidHoppers == 0) {
                        lsText += "\nNO VALID HOPPERS FOUND";
                    }

                    if (station.mrCartOnUs > 0f) {
                        lsText += "\nCart here with " + station.mnLastCartQuantity + " items, " + station.mrLastCartLeavTimer.ToString("F0") + "s";
                        if (station.mnTotalHoppers == 0) {
                            lsText += "\nCannot find any hoppers!";
                        } else if (station.mnNumAttachedValidHoppers == 0) {
                            lsText += "\nUnable to find resources in attached hoppers!";
                        }
                    } else {
                        lsText += "\nAwaiting Cart...";
                    }

                    if (station.mProferredItem != null) {
                        lsText += "\nHolding " + ItemManager.GetItemName(station.mProferredItem);
                    } else {
                        lsText += "\nStation empty.";
                    }
                    lsText += "\nStation has dealt with " + station.mnCartsSeen + " carts";
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }
            }
        }
    }

    private void UpdateMaceratorPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.Macerator) {
            Macerator mac = (Macerator)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (mac != null) {
                String lsText = "Macerator\nPower : " + mac.mrCurrentPower.ToString("F2") + "/" + mac.mrMaxPower + "\nTime left:" + mac.mrMaceratingTimeLeft.ToString("F2");
                lsText += "\nItems Added : " + mac.mnItemsCrushed + ". Items found " + mac.mnItemsMade;
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Keeps the monitor's view time at 1 while it is looked at; no text is shown.
    /// </summary>
    private void UpdateServerMonitorPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ServerMonitor) {
            ServerMonitor monitorEntity = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ServerMonitor;
            if (monitorEntity != null) {
                monitorEntity.mrViewTime = 1f;
            }
        }
    }

    /// <summary>
    /// Interact sets the activation request whether or not a transmitter is ready. Once set, the
    /// text switches to the impact countdown.
    /// </summary>
    private void UpdateOrbitalStrikePopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.OrbitalStrikeController) {
            OrbitalStrikeController strike = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as OrbitalStrikeController;
            if (strike != null) {
                String lsText = "Orbital Strike Controller";

                if (strike.mbActivateRequested) {
                    lsText += "\nOrbital Bombardment requested. Estimated impact in " + strike.mrSignalling.ToString("F0") + "s. You should probably run away now. There's an achievement if you if don't look at the strike!";
                } else {
                    if (!OrbitalEnergyTransmitter.mbReadyToFire) {
                        lsText += "\nNo charged Orbital Transmitter located.";
                    } else {
                        lsText += "\nPress E to blow up everything within a very big range of here";
                    }
                    if (Input.GetButtonDown("Interact") && AllowInteracting) {
                        strike.mbActivateRequested = true;
                    }
                }
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Clients build an estimate from the scanner's threat: expected heavies and bosses are mob
    /// count times chance times 5, with bosses capped at 50, so 20 mobs at a 0.1 heavy chance show
    /// 10 heavies. The server reads global spawn manager state instead.
    /// </summary>
    private void UpdateThreatScannerPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ThreatScanner) {
            ThreatScanner scan = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ThreatScanner;
            if (scan != null) {
                if (!WorldScript.mbIsServer) {
                    String lsText = "Threat Scanner (Client)";
                    lsText += "\nKills :" + scan.mnNumKills;
                    lsText += "\nAttack :" + scan.mbAttackActive;
                    lsText += "\nThreat :" + scan.mrCurrentThreat.ToString("P0");

                    int lnMobCount = MobSpawnManager.GetMobCount(scan.mrCurrentThreat);
                    float lrHeavies = lnMobCount * MobSpawnManager.GetHeavyChance(scan.mrCurrentThreat);
                    float lrBosses = lnMobCount * MobSpawnManager.GetBossChance(scan.mrCurrentThreat);
                    lrHeavies *= 5;
                    lrBosses *= 5;
                    if (lrBosses > 50f) {
                        lrBosses = 50f; 
                    }
                    if (lrHeavies == 0f) {
                        lsText += "\n Heavy Chance : 0%";
                    } else {
                        lsText += "\n Heavies expected : " + lrHeavies.ToString("F0") + " (approx)";
                    }
                    if (lrBosses == 0f) {
                        lsText += "\n Boss Chance : 0%";
                    } else {
                        lsText += "\n Bosses expected : " + lrBosses.ToString("F0") + " (approx)";
                    }
                    if (scan.mrCurrentThreat < 1f) {
                        lsText += "\nNo threats detected...";
                    } else {
                        lsText += "\nNext Attack :" + scan.mrNextAttackTime + "s";
                    }
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }
                // The return value is discarded; the call runs before the smoothed and peak values
                // are read.
                MobSpawnManager.GetBaseThreat();

                String strText = "Threat Scanner";
                strText += ". Power " + (scan.mrCurrentPower / scan.mrMaxPower * 100).ToString("F2") + "%";
                strText += "\nBase Threat approx " + MobSpawnManager.mrSmoothedBaseThreat.ToString("P1");
                strText += "(Highest " + MobSpawnManager.mrPeakBaseThreat.ToString("P1") + ")";

                if (SegmentUpdater.mnNumWaspAgitators > 0) {
                    strText += "\n(Agitator Threat +" + MobSpawnManager.mrBonusThreat.ToString("P0") + ")";
                    // Each agitator is listed as 5 extra mobs, and each calmer as 50%.
                    strText += "+" + (SegmentUpdater.mnNumWaspAgitators * 5) + " mob bonus";
                }

                if (SegmentUpdater.mnNumWaspCalmers > 0) {
                    strText += "\nCalmer reducing threat by " + (SegmentUpdater.mnNumWaspCalmers * 50) + "%";
                } else if (OrbitalEnergyTransmitter.mrGlobalPower > 0f) {
                    strText += "\nCalmers offline due to Orbital Energy Transmitter charging!";
                }

                if ((MobSpawnManager.ActiveTDMobs > 0) || (MobSpawnManager.ActiveTDHeavyMobs > 0) || (MobSpawnManager.ActiveTDBosses > 0)) {
                    strText += "\nMobs" + MobSpawnManager.ActiveTDMobs
                        + ".Heavies:" + MobSpawnManager.ActiveTDHeavyMobs
                        + ".Bosses:" + MobSpawnManager.ActiveTDBosses;
                }

                if (MobSpawnManager.mbMobsAreSpawning) {
                    strText += "\nAttack underway, " + MobSpawnManager.KillsThisAttack + " killed!";

                    if (MobSpawnManager.mrSubWaveGap > 0f) {
                        strText += "\nWave " + MobSpawnManager.mnSubWaveLevel + "/" + MobSpawnManager.mnSubWaveMax;
                        strText += "\nNext spawns in " + MobSpawnManager.mrSubWaveGap.ToString("F0");
                    } else {
                        // With no gap, the wave in progress is shown as one more than the stored
                        // level.
                        strText += "\nWave " + ((MobSpawnManager.mnSubWaveLevel) + 1) + "/" + MobSpawnManager.mnSubWaveMax;
                        if (MobSpawnManager.mnSubWaveMobCount != 0) {
                            strText += "\n" + MobSpawnManager.mnSubWaveMobCount + " left to spawn!"; 
                        }
                    }
                } else {
                    strText += "\nYou've killed " + MobSpawnManager.TotalKills + " mobs in " + MobSpawnManager.TotalWavesSeen + " waves, and lost " + MobSpawnManager.TotalWavesLosses + " times";
                    if (MobSpawnManager.mbBaseIsUnthreatening) {
                        strText += "\nNo threats detected...";
                    } else {
                        if (MobSpawnManager.mrTDCountDown < 60f) {
                            strText += "\nATTACK IMMINENT!";
                        } else {
                            // 30 s is added before dividing, so minutes round to the nearest
                            // whole: 150 s shows 3 and 89 s shows 1.
                            int lnTDEst = (int)((MobSpawnManager.mrTDCountDown + 30f) / 60f);
                            strText += "\nAttack estimated in " + lnTDEst + " minutes";
                        }

                        if (MobSpawnManager.PowerUsedThisAttack > 0) {
                            strText += "\nLast Attack. Kills:" + MobSpawnManager.KillsThisAttack + ". Power Used:" + MobSpawnManager.PowerUsedThisAttack.ToString("F0");
                        }
                    }
                }
                SetInfoText(strText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// F1 to F5 (held) pick the mob type. Interact requests a spawn, with an amount of 128 when
    /// Left Shift is held.
    /// </summary>
    private void UpdateMobSpawnPopup(){
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.MobSpawner) {
            MobSpawner spawner = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as MobSpawner;
            if (spawner != null) {
                String lstrTxt = "Mob Spawner";
                lstrTxt += "\nType : " + spawner.mType.ToString();

                if (Input.GetKey(KeyCode.F1)) {
                    spawner.mType = MobType.TD_Wasp_Fast;
                }
                if (Input.GetKey(KeyCode.F2)) {
                    spawner.mType = MobType.TD_Wasp;
                }
                if (Input.GetKey(KeyCode.F3)) {
                    spawner.mType = MobType.TD_Wasp_Heavy;
                }
                if (Input.GetKey(KeyCode.F4)) {
                    spawner.mType = MobType.TD_Wasp_Boss;
                }
                if (Input.GetKey(KeyCode.F5)) {
                    spawner.mType = MobType.WormBoss;
                }
                lstrTxt += "\nPress E to spawn a Robot Wasp";

                if (Input.GetButtonDown("Interact") && AllowInteracting) {
                    spawner.mbRequestSpawn = true;
                    if(Input.GetKey(KeyCode.LeftShift)){
                        spawner.mnSpawnAmount = 128;
                    }
                }
                SetInfoText(lstrTxt, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Power percentage is current over maximum times 100, and counts use thousands separators.
    /// </summary>
    private void UpdateGeologicalSurveyPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.GeologicalSurveyor) {
            GeologicalSurveyor scan = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as GeologicalSurveyor;
            if (scan != null) {
                string lsText = "Geological Surveyor";
                lsText += "\nPower " + (scan.mrCurrentPower / scan.mrMaxPower * 100).ToString("F2") + "%";
                lsText += "\nAt Depth " + scan.Depth + "m";
                lsText += "\nFound " + string.Format("{0:n0}", scan.mnTotalOreFound) + " smeltable ore.";
                lsText += "\nFound " + string.Format("{0:n0}", scan.mnTotalCoalFound) + " coal.";
                if (scan.mnCrystalsFound > 0) {
                    lsText += "\nFound " + string.Format("{0:n0}", scan.mnCrystalsFound) + " crystals" + "\t";
                }
                lsText += "\nFound " + string.Format("{0:n0}", scan.mnNonOreCubes) + " non-ore.";
                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Setup problems are checked in priority order, and each shows only its own message: built too
    /// low, no input hopper, no chevrons, edge warning still being built, no output hopper, outputs
    /// full, then waiting for confirmation. Only a running quarry shows its figures, and Interact
    /// then resets its timers.
    /// </summary>
    private void UpdateQuarryPopup() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.Quarry) {
            Quarry scan = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as Quarry;
            if (scan != null) {
                string lsText = "Quarry";

                if (scan.mbBuiltTooLow) {
                    lsText = "Quarry is unable to draw sufficient O2 for cooling!";
                    lsText += "\nPlease move the Quarry close to the surface.";
                    lsText += "\nThank you!";
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }
                if (scan.mbMissingInputHopper) {
                    lsText = "Quarry cannot locate Input Hopper";
                    lsText += "\nPlease attach a Storage Hopper";
                    lsText += "\nThis should contain Red and White Chevrons";
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }
                if (scan.mbMissingChevrons) {
                    lsText = "Quarry cannot locate Health and Safety Resources!";
                    lsText += "\nQuarry needs more Red and White Chevrons";
                    lsText += "\nPlace these in an attached Storage Hopper";
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }
                if (!scan.mbHealthAndSafetyChecksPassed) {
                    lsText = "Quarry currently constructing Edge Warning";
                    lsText += "\nSAFETY FIRST!";
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }

                if (scan.mbMissingOutputHopper) {
                    lsText = "Quarry cannot find Output Hopper";
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }
                if (scan.mbOutputHoppersLockedOrFull) {
                    lsText = "All output hoppers full or locked!";
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }


                if (!scan.mbUserHasConfirmedQuarry) {
                    lsText = "Press E to confirm Quarry position";
                    if (Input.GetButtonDown("Interact") && AllowInteracting) {
                        QuarryWindow.Confirm(scan);
                    }
                    SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                    return;
                }


                // Low power replaces the title with the amount needed and the amount available.
                if (scan.mrCurrentPower < scan.mrCurrentDigCost) {
                    lsText = "Power Low (" + scan.mrCurrentDigCost.ToString("F0") + " needed to dig, " + scan.mrCurrentPower.ToString("F0") + " available)";
                } else {
                    lsText += "\nPower " + scan.mrCurrentPower.ToString("F0") + "/" + scan.mrMaxPower.ToString("F0");
                }

                lsText += "\nAt Depth " + scan.Depth + "m";
                lsText += "\nFound " + string.Format("{0:n0}", scan.mnTotalOreFound) + " in " + string.Format("{0:n0}", scan.mnTotalOreCubes) + " ore blocks";
                lsText += "\nFound " + string.Format("{0:n0}", scan.mnTotalNonOreCubes) + " non-ore blocks";

                // Work ratio is work time over total time, and idle time is the sum of the
                // storage, power and search waits.
                float lrWorkTime = scan.mrWorkTime / scan.mrTotalTime;
                float lrIdleTime = scan.mrStorageWaitTime + scan.mrPowerWaitTime + scan.mrSearchWaitTime;
                lsText += "\nWork Ratio " + lrWorkTime.ToString("P1");
                lsText += "\nTotal Idle Time : " + lrIdleTime.ToString("F0");
                lsText += "(E to reset)";

                if (Input.GetButtonDown("Interact") && AllowInteracting) {
                    scan.mrPowerWaitTime = 0f;
                    scan.mrStorageWaitTime = 0f;
                    scan.mrWorkTime = 0f;
                    scan.mrTotalTime = 0f;
                }

                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

	/// <summary>
	/// Interact and Extract rotate the gate. The text uses 5.75 s, so it stays up that long and the
	/// 0.75 s popups cannot replace it until less than 0.75 s remains.
	/// </summary>
	private void UpdateTrackGate() {
		if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.TrackGate) {
			TrackGate gate = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as TrackGate;
			if (gate != null) {
				if(Input.GetButtonDown("Interact") && AllowInteracting){
					gate.RotateClockWise();
				}
				if(Input.GetButtonDown("Extract") && AllowInteracting){
					gate.RotateCounterClockWise();
				}

				string text = "TrackGate";
				text += "\nState: " + gate.mState;

				if ((gate.mForwardConnection == null) && (gate.mBackwardConnection == null)) {
					text += "\nNot Connected";
				} else if (gate.mBackwardConnection == null) {
					text += "\nForward Connected";
				} else if (gate.mForwardConnection == null) {
					text += "\nBackward Connected";
				} else {
					text += "\nFully Connected";
				}
				text += "\nTimer: " + gate.mrIdleTimer;
				SetInfoText(text, 5.75F);
			}
		}
	}

    /// <summary>
    /// The old station type only gets a fixed notice. The new type reports crafting, resource
    /// search or drop-off problems, plus a low power warning below 10%.
    /// </summary>
    private void UpdateGenericCrafter() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.GenericCraftingStation) {
            string text = "You have an old and bugged machine in your world" + "\n. I recommend you macerate this one, then make a brand new one, with my apologies - LordaFen";
            SetInfoText(text, DEFAULT_MACHINE_POPUP_TIME);
        }
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.GenericCraftingStationNEW) {
            GenericAutoCrafterNew machine = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as GenericAutoCrafterNew;
            if (machine != null) {
                string text = "-" + machine.mFriendlyName + "-";

                if (machine.meState == GenericAutoCrafterNew.eState.eCrafting) {
                    text += "\n" + machine.mMachine.CraftingString + " " + machine.mRecipe.CraftedName + " (" + machine.mrCraftingTimer.ToString("F1") + "s left)";
                    text += "\nDesires " + machine.mrPowerPerSecond + " PPS. Current PPS : " + machine.mrPPS.ToString("F1");
                    text += string.Format("\nPower : {0:N0} / {1:N0}", machine.mrCurrentPower, machine.mrMaxPower);
                } else if (machine.meState == GenericAutoCrafterNew.eState.eLookingForResources) {
                    text += "\n" + machine.mUIString;
                } else if (machine.meState == GenericAutoCrafterNew.eState.eLookingToDropOffItem) {
                    if ((machine.mnNumValidAttachedHoppers == 0) && (machine.mnNumInvalidAttachedHoppers == 0)) {
                        text += "\nNo attached Hoppers found!";
                    } else if (machine.mnNumInvalidAttachedHoppers != 0) {
                        text += "\nNo valid Hoppers found (Locked or Full?)";
                    }
                } else {
                    text += "\n" + machine.mUIString;
                }

                if (machine.mrCurrentPower < machine.mrMaxPower * (0.1f)) {
                    text += "\nPower Low!";
                }

                SetInfoText(text, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    private void UpdateResearchAssembler(){
                if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ResearchAssembler) {
            ResearchAssembler machine = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ResearchAssembler;
            if (machine != null) {
                string text = "Research Pod Assembler";

                // Power percentage is current over maximum times 100.
                text += "\nPower " + (machine.mrCurrentPower / machine.mrMaxPower * 100).ToString("F2") + "%";

                if (machine.meState == ResearchAssembler.eState.eCrafting) {
                    text += "\nCrafting : " + machine.mrCraftingTimer.ToString("F1") + "s";
                } else if (machine.meState == ResearchAssembler.eState.eLookingForResources) {
                    text += "\nLooking for Plates and PCBs...";
                } else {
                    text += "\n" + machine.meState;
                }

                text += "\nCombines 6xPlates and 2xPCBs into Research Pods";
                // Cycles the pod hints every 600 frames through seven entries.
                int lnIndex = mnUpdates % (7 * 600);
                // Index 1300 of the 4200-frame cycle falls in the third slot (1200 to 1799).
                if((lnIndex >= 0) && (lnIndex < 600)){
                    text += "\nBasic Pods need Copper Plates and Basic PCBs";
                }
                if ((lnIndex >= 600) && (lnIndex < 600*2)) {
                    text += "\nSimplified Pods need Tin Plates and Primary PCBs";
                }
                if ((lnIndex >= 600*2) && (lnIndex < 600*3)) {
                    text += "\nIntermediate Pods need Iron Plates and Hardened PCBs";
                }
                if ((lnIndex >= 600*3) && (lnIndex < 600*4)) {
                    text += "\nComplex Pods need Lithium Plates and Charged PCBs";
                }
                if ((lnIndex >= 600*4) && (lnIndex < 600*5)) {
                    text += "\nAdvanced Pods need Gold Plates and Conductive PCBs";
                }
                if ((lnIndex >= 600*5) && (lnIndex < 600*6)) {
                    text += "\nXL Pods need Nickel Plates and Fortified PCBs";
                }
                if ((lnIndex >= 600*6) && (lnIndex < 600*7)) {
                    text += "\nUltimate Pods need Titanium Plates and Lightweight PCBs";
                }

                SetInfoText(text, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// Resolves to the linked centre. The maximum power is shared, so the charge is current power
    /// over that static maximum, shown to three decimal places of a percent.
    /// </summary>
    private void UpdateOrbitalPowerTransmitter(){
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.OrbitalEnergyTransmitter) {
            OrbitalEnergyTransmitter trans = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as OrbitalEnergyTransmitter;
            if (trans != null) {
                if(trans.mLinkedCenter != null){
                    trans = trans.mLinkedCenter;
                }
                
                string text = "Orbital Power Transmitter";
                text += "\nPower:" + trans.mrCurrentPower.ToString("F0") + "/" + OrbitalEnergyTransmitter.mrMaxPower.ToString("F0");
                float lrChargePercent = trans.mrCurrentPower / OrbitalEnergyTransmitter.mrMaxPower;
                text += "\n" + lrChargePercent.ToString("P3") + " charged";

                text += "\n Charge Rate " + trans.mrPowerDeltaPPS.ToString("F2") +"/sec.";

                SetInfoText(text, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// In project mode, overall project progress is printed first, and the decomposition line then
    /// uses the current requirement's progress instead.
    /// </summary>
    private void UpdateLaboratory() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.Laboratory) {
            Laboratory trans = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as Laboratory;
            if (trans != null) {
                if (trans.mLinkedCenter != null) {
                    trans = trans.mLinkedCenter;
                }

                string text = "Laboratory";
                text += "\nPress (E) to interact";
                if (trans.mLabState != Laboratory.LabState.Linked) {
                    text += "\nUnlinked multiblock";
                } else {
                    text += "\nMode: " + trans.mMode;
                    text += " State: " + trans.mState;

                    float lrProgress = trans.mrProgress;
                    if (trans.mMode == Laboratory.OperationalMode.Project && trans.mCurrentProject != null) {
                        text += "\nProject: " + trans.mCurrentProject.Name;
                        text += "\nProgress: " + lrProgress.ToString("P0");
                        lrProgress = trans.mrCurrentRequirementProgress;
                    }

                    if (trans.mCurrentProcessingItem != null) {
                        text += "\nCurrent Item: " + ItemManager.GetItemName(trans.mCurrentProcessingItem);
                        text += "\nDecomposition Progress: " + lrProgress.ToString("P1");
                    }

                    if (trans.mnBankedRP > 0) {
                        text += "\nBanked Research Points:" + trans.mnBankedRP;
                    }
                }
                
                SetInfoText(text, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }

    /// <summary>
    /// Depth is the shaft end Y minus the world's default offset.
    /// </summary>
    private void UpdateGeothermalGenerator() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.GeothermalGenerator) {
            GeothermalGenerator generator = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as GeothermalGenerator;

            if (generator != null) {
                if (generator.mLinkedCenter != null) {
                    generator = generator.mLinkedCenter;
                }

                string text = "Geothermal Generator";
                if (generator.mMBMState != MachineEntity.MBMState.Linked) {
                    text += "\nUnlinked multiblock";
                } else {
                    text += "\nState: " + generator.mDigState;
                    text += "\nDepth: " + (generator.mShaftEndY - WorldScript.mDefaultOffset);
                    text += "\nGenerator Temperature: " + generator.mrTemperatureAtCenter.ToString("N2") + " Â°C";
                    text += "\nPipe Temperature: " + generator.mrTemperatureAtShaftEnd.ToString("N2") + " Â°C";
                    text += "\nPower per second: " + generator.mrCurrentPPS.ToString("N0");
                    text += "\nPower: " + generator.mrCurrentPower.ToString("N0") + " / " + generator.mrMaxPower.ToString("N0");
                }
                
                SetInfoText(text, DEFAULT_MACHINE_POPUP_TIME);
                
            }
        }
    }

    /// <summary>
    /// For a plant or one of its modules, the prompt fades in, releasing Interact opens the plant
    /// panel, and releasing it again closes the panel; a module resolves to its plant. Elsewhere
    /// the prompt fades out, a plant-mode crafting panel closes, and in survival Self Crafting
    /// toggles self-crafting, hiding the inventory.
    /// </summary>
    private void UpdateCraftingPopup() {
        if ((WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ManufacturingPlant)
            || (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ManufacturingPlantModule)) {
            if (!Crafting_Popup_Panel.activeSelf) {
                Debug.Log("Activating popup");
                Crafting_Popup_Panel.GetComponent<UIPanel>().alpha = 0.0f;
                Crafting_Popup_Panel.SetActive(true);
            }
            if (mCraftingPanel.gameObject.activeSelf) {
                if (Input.GetButtonUp("Interact")) {
                    mCraftingPanel.Hide();
                }
                Crafting_Popup_Panel.GetComponent<UIPanel>().alpha -= Time.deltaTime;
            } else {
                ManufacturingPlant plant = null;
                if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.ManufacturingPlant) {
                    plant = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ManufacturingPlant;
                } else {
                    ManufacturingPlantModule module = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ManufacturingPlantModule;
                    if (module != null) {
                        plant = module.mPlant;
                    }
                }

                if (plant == null) {
                    return;
                }

                String lsText = "Manufacturing Plant";

                if (plant.mSelectedRecipe != null) {
                    lsText += "\nSelected recipe: " + plant.mSelectedRecipe.CraftedName;
                }

                if (plant.mState == ManufacturingPlant.State.OutputFull) {
                    lsText += "\nOutput full, can't continue";
                } else if(plant.mState == ManufacturingPlant.State.SearchingIngredients){
                    lsText += "\n" + plant.mErrorString;
                }

                if (plant.mCurrentRecipe != null) {
                    // Progress is clamped at 1, so a timer of 2 out of 8 s gives 75%.
                    float progress = 1 - (plant.mProgressTimer / plant.mCurrentRecipe.CraftTime);
                    if (progress > 1f) {
                        progress = 1f;
                    }

                    if (plant.mState == ManufacturingPlant.State.Crafting) {
                        lsText += "\nCurrently crafting " + plant.mCurrentRecipe.CraftedName;
                        lsText += "\nProgress: " + progress.ToString("P0");
                    }
                }
                if (plant.mState == ManufacturingPlant.State.OutOfPower) {
                    lsText += "\nOut of power!";
                } else {
                    lsText += "\nPower : " + plant.mrCurrentPower.ToString("F2") + " / " + plant.mrMaxPower.ToString("F2");
                }

                lsText += string.Format("\n{0} modules attached", plant.modules.Count);

                SetInfoText(lsText, DEFAULT_MACHINE_POPUP_TIME);
                Crafting_Popup_Panel.GetComponent<UIPanel>().alpha += Time.deltaTime;
                if (Input.GetButtonUp("Interact") && AllowInteracting && HudShown) {
                    mCraftingPanel.ShowManufacturingPlant(plant);
                }
            }
        } else {
            if (Crafting_Popup_Panel.activeSelf) {
                Crafting_Popup_Panel.GetComponent<UIPanel>().alpha -= Time.deltaTime;
                if (Crafting_Popup_Panel.GetComponent<UIPanel>().alpha <= 0f) {
                    Crafting_Popup_Panel.SetActive(false);
                }
            }

            if ((mCraftingPanel.mUseMode == CraftingPanelLabel.UseMode.Plant) && mCraftingPanel.gameObject.activeSelf) {
                mCraftingPanel.Hide();
            }

            if (WorldScript.meGameMode == eGameMode.eSurvival && Input.GetButtonUp("Self Crafting")) {
                if (!mCraftingPanel.gameObject.activeSelf) {
                    if (!GamePaused && HudShown && AllowInteracting) {
                        mCraftingPanel.ShowSelfCrafting();
                        mInventoryPanel.Hide();
                    }
                } else {
                    mCraftingPanel.Hide();
                }
            }
        }
    }

    /// <summary>
    /// The prompt fades in at five times the frame time and fades out while the hub panel is open.
    /// Releasing Interact opens the panel for the hub's centre with CPH rules that leave movement
    /// allowed, and a second release closes it. Looking away fades the prompt and closes the panel
    /// together with its rules.
    /// </summary>
    private void UpdateCentralPowerHubPopup() {

        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.CentralPowerHub) {
            if (!Central_Power_Hub_Popup_Panel.activeSelf) {
                Central_Power_Hub_Popup_Panel.GetComponent<UIPanel>().alpha = 0.0f;
                Central_Power_Hub_Popup_Panel.SetActive(true);
            }
            if (Central_Power_Hub_Panel.activeSelf) {
                if (Input.GetButtonUp("Interact")) {
                    Central_Power_Hub_Panel.SetActive(false);
                    RemoveUIRules("CPH");
                }
                Central_Power_Hub_Popup_Panel.GetComponent<UIPanel>().alpha -= Time.deltaTime;
            } else {
                Central_Power_Hub_Popup_Panel.GetComponent<UIPanel>().alpha += Time.deltaTime*5;
                if (Input.GetButtonUp("Interact") && AllowInteracting && HudShown) {
                    CentralPowerHub entity = (CentralPowerHub)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
                    if (entity == null) {
                        Debug.LogError("Error, no longer have Hub selected?");
                    }
                    if (entity != null && !entity.mbIsCenter) {
                        entity = entity.mLinkedCenter;
                    }
                    if (entity != null) {
                        Central_Power_Hub_Panel.GetComponent<CentralPowerHubPanelScript>().mSelectedHub = entity;
                        Debug.Log("Set Hub Panel to look at active hub " + entity);

                        Central_Power_Hub_Panel.SetActive(true);
                        AddUIRules("CPH", UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
                    }
                }
            }
            CentralPowerHub lPowerHub = (CentralPowerHub)WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity;
            if (lPowerHub != null) {
                if (!lPowerHub.mbIsCenter) {
                    lPowerHub = lPowerHub.mLinkedCenter;
                }
                if (lPowerHub != null) {
                    String lCPHLabelText = "Central Power Hub";
                    lCPHLabelText += "\nPower: " + lPowerHub.mrCurrentPower.ToString("F2") + "/" + lPowerHub.mrMaxPower.ToString("F2");
                    // Burn efficiency is work time over work plus idle time; 45 s of work in 60 s
                    // reads 75.00%.
                    float lrBurnEfficiency = lPowerHub.mrWorkTime / (lPowerHub.mrWorkTime + lPowerHub.mrIdleTime);
                    lCPHLabelText += "\nCoal Burn Efficiency: " + lrBurnEfficiency.ToString("P2");
                    lCPHLabelText += "\nPress E to configure";
                    // Damage is 100 minus the shared hub health, rounded.
                    lCPHLabelText += "\n" + Math.Round(100-CentralPowerHub.Health, 0) + "% damaged";
                    lCPHLabelText += "\nDefensive Missiles Fired : " + CentralPowerHub.mnMissilesFired;
                    lCPHLabelText += "\nTime of Day : " + lPowerHub.mrStoredTimeOfDay.ToString("F4") + "(" + UniStormWeatherSystem_C.instance.currentTimeOfDay.ToString("F4") + ")";
                    SetInfoText(lCPHLabelText, DEFAULT_MACHINE_POPUP_TIME);
                }
            }
        } else {
            if (Central_Power_Hub_Popup_Panel.activeSelf) {
                Central_Power_Hub_Popup_Panel.GetComponent<UIPanel>().alpha -= Time.deltaTime;
                if (Central_Power_Hub_Popup_Panel.GetComponent<UIPanel>().alpha <= 0f) {
                    Central_Power_Hub_Popup_Panel.SetActive(false);
                }
            }
            if (Central_Power_Hub_Panel.activeSelf) {
                UIManager.RemoveUIRules("CPH");
                Central_Power_Hub_Panel.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Closes the research panel when looking elsewhere. While a station is looked at, it shows an
    /// open or close hint and toggles the panel on Interact release.
    /// </summary>
    private void UpdateResearchPanel() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType != eCubeTypes.ResearchStation) {
            if (mResearchPanel.mbActive) {
                mResearchPanel.Hide();
            }
            return;
        }

        ResearchStation entity = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ResearchStation;
        if (entity == null) {
            Debug.LogWarning("Error, no longer have Plant selected?");
            return;
        }

        if (!mResearchPanel.mbActive) {
            SetInfoText("Research Station\nProcess scans and research new technologies.\nPower: " + entity.mrCurrentPower.ToString("N0") + "/" + entity.mrMaxPower.ToString("N0") + "\nPress E to open\n", DEFAULT_MACHINE_POPUP_TIME);
        } else {
            SetInfoText("Research Station\nPress E to close\n", DEFAULT_MACHINE_POPUP_TIME);
        }

        if (mResearchPanel.mbActive) {
            if (Input.GetButtonUp("Interact")) {
                mResearchPanel.Hide();
            }
        } else if (Input.GetButtonUp("Interact") && AllowInteracting && HudShown) {
            mResearchPanel.Show(entity);
        }
    }

    /// <summary>
    /// In monitoring mode the popup reports the linked core. In the other modes, Interact, Extract
    /// and Store change the offset and the mode.
    /// </summary>
    private void UpdateFusionPowerMonitor() {
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.FusionPowerMonitor) {
            FusionPowerMonitor entity = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as FusionPowerMonitor;
            if (entity != null) {
                string text = "Fusion Power Monitor";

                // when a potential plasma container is selected
                if (entity.mOperatingState == FusionPowerMonitor.OperatingState.Monitoring) {
                    // when the monitor is linked
                    if (entity.mLinkState == MachineEntity.MBMState.Linked) {
                        text += "\nCore status:";
                        if (entity.mCore != null) {
                            text += " " + entity.mCore.mOperatingState;
                            // if the core is not linked
                            if (entity.mCore.mLinkState != MachineEntity.MBMState.Linked) {
                                text += "\nLink state: " + entity.mCore.mLinkState;
                            }

                            text += "\nFuel: " + (entity.mCore.mrFuel / entity.mCore.mrMaxFuel).ToString("P0");

                            text += string.Format("\nPower: {0:N0}/{1:N0}", entity.mCore.mrCurrentPower, entity.mCore.mrMaxPower);

                            if (entity.mCore.mOperatingState == FusionPowerCore.OperatingState.Operating) {
                                text += string.Format("\nGenerating: {0:N0} PPS", entity.mCore.mrPowerIncrease);
                            }

                            if (entity.mCore.mOperatingState == FusionPowerCore.OperatingState.CoolingDown) {
                                text += string.Format("\nCooldown period: {0:N1}s", entity.mCore.mrCooldown);
                            }

                            if (entity.mCore.mOperatingState == FusionPowerCore.OperatingState.WaitingForIgnition) {
                                text += string.Format("\nRequired Charge level for ignition: {0:N0}", FusionPowerCore.GetRequiredChargeLevel(entity.mCore.mSize));
                            }
                        }
                    } else {
                        // not linked
                        text += "\nLink state: " + entity.mLinkState;
                    }
                } else { // when a machine is selected
                    if (Input.GetButtonDown("Interact") && AllowInteracting) {
                        FusionPowerMonitorWindow.IncreaseOffset(WorldScript.mLocalPlayer, entity);
                    }

                    if (Input.GetButtonDown("Extract") && AllowInteracting) {
                        FusionPowerMonitorWindow.DecreaseOffset(WorldScript.mLocalPlayer, entity);
                    }

                    if (Input.GetButtonDown("Store") && AllowInteracting) {
                        FusionPowerMonitorWindow.ChangeMode(WorldScript.mLocalPlayer, entity);
                    }

                    text += string.Format("\nCore diameter: {0} (T)", entity.GetCoreDiameter());
                    text += "\nPylon size: " + entity.GetPylonSize();

                    text += string.Format("\nOffset: {0} (Q - E)", entity.offset);
                }
                
                SetInfoText(text, DEFAULT_MACHINE_POPUP_TIME);
            }
        }
    }
    
    /// <summary>
    /// Closes help, crafting, research and the hub panel first, tells the inventory whether a
    /// machine panel is open, and shows the inventory side of the machine panel.
    /// </summary>
    public void ShowInventoryPanel() {
        mHelpPanel.Hide();
        mCraftingPanel.Hide();
        mResearchPanel.Hide();
        if (Central_Power_Hub_Panel.activeSelf) {
            UIManager.RemoveUIRules("CPH");
            Central_Power_Hub_Panel.SetActive(false);
        }
        mInventoryPanel.Show(mGenericMachinePanel.gameObject.activeSelf);
        DragAndDropManager.instance.EnableDragBackground();
        GenericMachinePanelScript.instance.ShowInventory();
    }

    /// <summary>
    /// Survival only. Opening needs interaction allowed or the inventory override from a rule such
    /// as Machine. Closing keeps the drag background while a machine panel is still open.
    /// </summary>
    public void UpdateInventoryPanel() {
        if (WorldScript.meGameMode != eGameMode.eSurvival) {
            return;
        }

        if (Input.GetButtonDown("Inventory") && !GamePaused) {
            if (!mInventoryPanel.gameObject.activeSelf) {
                if (AllowInteracting || OverrideAllowInteractingForInventory) {
                    ShowInventoryPanel();
                }
            } else {
                mInventoryPanel.Hide();
                DragAndDropManager.instance.CancelDrag();
                GenericMachinePanelScript.instance.HideInventory();
                if (!mGenericMachinePanel.gameObject.activeSelf) {
                    DragAndDropManager.instance.DisableDragBackground();
                }
            }
        }
    }

    /// <summary>
    /// The laser drill in creative mode shows the copy-paste and super-build buttons. Any other
    /// weapon hides them, closes the block picker with its rules and hides both creative managers.
    /// The paint panel stays only for the paint gun.
    /// </summary>
    public void ChangeWeaponRelatedDisplays(eWeaponType newWeapon) {
        if (newWeapon == eWeaponType.eLaserDrill) {
            if (WorldScript.meGameMode == eGameMode.eCreative) {
                CopyPasteOpen_Panel.SetActive(true);
                SuperBuildOpen_Panel.SetActive(true);
            }
        } else {
            CopyPasteOpen_Panel.SetActive(false);
            SuperBuildOpen_Panel.SetActive(false);
            if (BlockSelectPanel.activeSelf) {
                RemoveUIRules("BlockPicker");
                BlockSelectPanel.SetActive(false);
            }
            CopyPasteManager.instance.Hide();
            CreativeManager.instance.Hide();
        }

        if (newWeapon == eWeaponType.ePaintGun) {
            WorldScript.instance.localPlayerInstance.mPainter.UpdatePaintGun();
        } else {
            if (PaintGunPanel.activeSelf) {
                RemoveUIRules("Paint");
                PaintGunPanel.SetActive(false);
            }
        }
    }

    /// <summary>
    /// The prompt fades in while a sign is looked at. Releasing Interact opens the edit panel with
    /// Sign rules and marks text editing, which makes Update return early from then on. When
    /// movement and building are both blocked but the edit panel is closed, the Sign and Text rules
    /// are dropped and building is held back for 0.5 s.
    /// </summary>
    private void UpdateSignPopup() {
        if (WorldScript.instance.localPlayerInstance != null) {
            if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockType == eCubeTypes.Sign) {
                if (!SignEditPrompt.activeSelf) {
                    SignEditPrompt.GetComponent<UIPanel>().alpha = 0.0f;
                    SignEditPrompt.SetActive(true);
                } else {
                    SignEditPrompt.GetComponent<UIPanel>().alpha += Time.deltaTime;
                    if (Input.GetButtonUp("Interact") && AllowInteracting && HudShown) {
                        SignEditPanel.SetActive(true);
                        UIManager.AddUIRules("Sign", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
                        mbEditingTextField = true;
                    } else if (!AllowMovement && !AllowBuilding && !SignEditPanel.activeSelf) {
                        UIManager.RemoveUIRules("Sign");
                        UIManager.RemoveUIRules("Text");
                        mbEditingTextField = false;
                        UIManager.DisallowBuildingTimer = 0.5f;
                    }
                }
            } else {
                if (SignEditPrompt.activeSelf) {
                    SignEditPrompt.GetComponent<UIPanel>().alpha -= (0.1f);
                    if (SignEditPrompt.GetComponent<UIPanel>().alpha <= 0f) {
                        SignEditPrompt.SetActive(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Return opens chat only if interaction is allowed, the HUD is shown, no text is being edited
    /// and the workshop detail panel is closed.
    /// </summary>
    private void UpdateChatPanel(){
        if (WorkshopDetailPanel.activeSelf) {
            return;
        }
        if (Input.GetKeyUp(KeyCode.Return) && AllowInteracting && HudShown && !mbEditingTextField) {
            if (mChatPanel.ShouldShow()) {
                mChatPanel.ShowUI();
            }
        }
    }

    /// <summary>
    /// F9 toggles the segment boundary cube while the creative manager is not enabled.
    /// </summary>
    private void UpdateSegmentBoundaryCube() {
        if (!CreativeManager.instance.mbEnabled && Input.GetKeyUp(KeyCode.F9)) {
            PrefabHolder.instance.SegmentBoundaryCube.SetActive(!PrefabHolder.instance.SegmentBoundaryCube.activeSelf);
        }
    }

    /// <summary>
    /// Releases the cursor lock when the application quits.
    /// </summary>
    void OnApplicationQuit() {
        Screen.lockCursor = false;
    }

    /// <summary>
    /// The Text rule is pushed only when editing starts, so repeated calls leave a single entry.
    /// Without a box, editing lasts until TextFieldSubmit.
    /// </summary>
    public static void EditingTextField() {
        if (!mbEditingTextField) {
            AddUIRules("Text", UIRules.RestrictMovement | UIRules.RestrictInteracting | UIRules.SetUIUpdateRate);
        }
        mbEditingTextField = true;
        mEditTextBox = null;
    }

    /// <summary>
    /// With a box given, Update ends editing once that box is no longer selected.
    /// </summary>
    public static void EditingTextField(UIInput input) {
        if (!mbEditingTextField) {
            AddUIRules("Text", UIRules.RestrictMovement | UIRules.RestrictInteracting | UIRules.SetUIUpdateRate);
        }
        mbEditingTextField = true;
        mEditTextBox = input;
    }

    /// <summary>
    /// Ends editing and pops the Text rules.
    /// </summary>
    public static void TextFieldSubmit() {
        RemoveUIRules("Text");
        mbEditingTextField = false;
    }

    /// <summary>
    /// Both losing and gaining focus force a pause while the game is running with the cursor
    /// hidden.
    /// </summary>
    void OnApplicationFocus(bool focusStatus) {
        if (!focusStatus) {
            if (!GamePaused && !CursorShown) {
                PauseGame(true);
            }
        } else {
            if (!GamePaused && !CursorShown) {
                PauseGame(true);
            }
        }
    }

    /// <summary>
    /// Rules is a plain field, so UpdateUIRules can change an entry in place without reordering the
    /// stack.
    /// </summary>
    private class UIRulesWithId {
        public String Id;
        public UIRules Rules;

        public UIRulesWithId(String id, UIRules rules) {
            Id = id;
            Rules = rules;
        }
    }

    /// <summary>
    /// The signature every registered network handler shares.
    /// </summary>
    public delegate NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic);

    /// <summary>
    /// Builds a new table on each call. Dictionary.Add throws on a repeated key, so every interface
    /// name registered here must be unique.
    /// </summary>
    private void InitNetworkCommandFunctions() {
        NetworkCommandFunctions = new Dictionary<string, HandleNetworkCommand>();
        NetworkCommandFunctions.Add("SignEditPanel", SignEditPanelScript.HandleNetworkCommand);
        NetworkCommandFunctions.Add("LightPanel", LightPanelScript.HandleNetworkCommand);
        NetworkCommandFunctions.Add("WorkshopPanel", WorkshopPanel.HandleNetworkCommand);
        NetworkCommandFunctions.Add("SmelterMachineWindow", SmelterMachineWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("ExtractorMachineWindow", ExtractorMachineWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("CentralPowerHubPanel", CentralPowerHubPanelScript.HandleNetworkCommand);
        NetworkCommandFunctions.Add("EnergyTransmitterWindow", EnergyTransmitterWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("PyroThermicGeneratorWindow", PyroThermicGeneratorWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("PlayerResearch", PlayerResearch.HandleNetworkCommand);
        NetworkCommandFunctions.Add("ResearchPanel", ResearchPanelScript.HandleNetworkCommand);
        NetworkCommandFunctions.Add("LaboratoryWindow", LaboratoryWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("PowerStorageBlockWindow", PowerStorageBlockWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("StorageCrateWindow", StorageCrateWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("StorageHopperWindow", StorageHopperWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("ConveyorFilterWindow", ConveyorFilterWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("ChargeExplosiveWindow", ChargeExplosiveWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("RefineryControlWindow", RefineryControlWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("CraftingPanelLabel", CraftingPanelLabel.HandleNetworkCommand);
        NetworkCommandFunctions.Add("RobotArmWindow", RobotArmWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("T1_Lift", T1LiftWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("FusionPowerMonitorWindow", FusionPowerMonitorWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("QuarryWindow", QuarryWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add("MobCollision", GenericMobCollisionDetection.HandleNetworkCommand);
        NetworkCommandFunctions.Add("PlayerBuilder", PlayerBuilder.HandleNetworkCommand);
        NetworkCommandFunctions.Add(CargoLiftControllerWindow.InterfaceName, CargoLiftControllerWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add(MassStorageOutputPortWindow.InterfaceName, MassStorageOutputPortWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add(MBExtractorMachineWindow.InterfaceName, MBExtractorMachineWindow.HandleNetworkCommand);
        NetworkCommandFunctions.Add(TeleporterWindow.InterfaceName, TeleporterWindow.HandleNetworkCommand);

        Debug.Log("Registered " + NetworkCommandFunctions.Count + " Network Command Functions");
    }

    /// <summary>
    /// Records the command fields in ConnectionInfoMessage, then dispatches by interface name.
    /// Unknown names log a warning and return null. Start must have built the table first.
    /// </summary>
    public static NetworkInterfaceResponse HandleClientInterfaceCommand(Player player, NetworkInterfaceCommand nic) {
        NetworkManager.ConnectionInfoMessage = nic.command + "." + nic.dragSlot + "." + nic.payload + "." + nic.interfaceName + ".";
        HandleNetworkCommand networkCommandFunction;
        if (NetworkCommandFunctions.TryGetValue(nic.interfaceName, out networkCommandFunction)) {
            return networkCommandFunction(player, nic);
        }

        Debug.LogWarning("Client sent NIC for unknown interface: " + nic.interfaceName);
        return null;
    }


    /// <summary>
    /// Hides the conversion panel that Start left visible, and does nothing if it is already
    /// hidden.
    /// </summary>
    public void HideLoadingBackground() {
        if (mConversionPanel.activeSelf) {
            mConversionPanel.SetActive(false);
        }
    }
}
