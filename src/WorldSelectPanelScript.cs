/*
 * Drives the main menu's world-select panel for the currently selected slot. An existing world can
 * be entered, renamed, deleted or given mod settings. An empty slot gets a suggested name, a game
 * mode and survival options before it is created. Menu state lives in static fields here and on
 * MainMenuCamScript and WorldSelectConsole, so choices persist while the panel is hidden. Clicks
 * arrive in ButttonClick, which changes the slot, mode or an option index and then calls
 * SelectSlot, SetGameMode or SetSurvivalOptions to rewrite the labels from those indices.
 * OnSubmit, RenameWorld, DeleteWorld and RecalculateConsoles keep the worlds directory on disk and
 * the console data in step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorldSelectPanelScript : MonoBehaviour {
    /// <summary>
    /// Shows the selected world's directory name, or the suggested name for an empty slot. It is
    /// also the editable text field: Update treats its selection as name editing.
    /// </summary>
    public UILabel World_Name_Label;
    /// <summary>
    /// The UIPanel on this object, found in Start; Update fades the panel through its alpha.
    /// </summary>
    UIPanel World_Room;

    public GameObject CreateButton;
    public GameObject EnterButton;
    public GameObject Reset_World_On_Button;

    /// <summary>
    /// True while the name label is selected, so that Update restores the label only once, on the
    /// frame the selection is lost.
    /// </summary>
    public static bool mbEditingWorldName;

    /// <summary>
    /// Set by SelectSlot: true when the selected slot index is past the last existing world, so the
    /// slot will create a new world.
    /// </summary>
    public static bool NewWorld;
    /// <summary>
    /// The last committed world name. Update puts it back into the label when editing ends, so text
    /// typed without submitting is dropped.
    /// </summary>
    public static string UserWorldName;
    public static eGameMode SelectedGameMode;
    /// <summary>
    /// Indices into the matching option lists built in Awake. Defaults are the first resource,
    /// power, conveyor and death entries, Normal day/night, Normal Mobs, and rush index 2, the
    /// Locked entry.
    /// </summary>
    public static int SurvivalResourceOption = 0;
    public static int SurvivalPowerOption = 0;
    public static int SurvivalConveyorOption = 0;
    public static int SurvivalDayNightOption = 1;
    public static int SurvivalMobOption = 1;
    /// <summary>
    /// 0 is Off, 1 is On and 2 is Locked. It is forced to 2 while PlayerStats.instance.OETCharged
    /// is zero, and otherwise it moves only between 0 and 1.
    /// </summary>
    public static int RushModeOption = 2;
    public static int SurvivalDeathEffect = 0;

    public UILabel Survival_Creative_Label;
    public UILabel Survival_Toggle_Label;

    public GameObject GameModeLeftArrow;
    public GameObject GameModeRightArrow;

    public GameObject World_Configuration_Holder;
    public GameObject Upload_Holder;
    public GameObject Survival_Options_Holder;

    /// <summary>
    /// Found by child name under Survival_Options_Holder in Start; each label shows one entry of
    /// its option list.
    /// </summary>
    private UILabel Resource_Options_Label;
    private UILabel Power_Options_Label;
    private UILabel Conveyor_Options_Label;
    private UILabel DayNight_Options_Label;
    private UILabel Mob_Options_Label;
    private UILabel Rush_Options_Label;
    private UILabel Death_Options_Label; 
    private UILabel Survival_Info_Label;
    
    /// <summary>
    /// Display text for each option, filled in Awake. The order of entries is what the static
    /// indices mean, so reordering a list changes which option each index selects.
    /// </summary>
    public List<string> ResourceOptions;
    public List<string> PowerOptions;
    public List<string> ConveyorOptions;
    public List<string> DayNightOptions;
    public List<string> DeathOptions;
    public List<string> MobOptions;
    public List<string> RushOptions;

    /// <summary>
    /// Default names for empty slots, indexed by a slot's offset from the lowest free index.
    /// PopulateSuggestionNames rebuilds the whole list, so entries removed with
    /// RemoveSuggestionName come back at that point.
    /// </summary>
    public static List<string> mSuggestionNames;
    /// <summary>
    /// Consoles refreshed by RecalculateConsoles after a world is deleted.
    /// </summary>
    public List<WorldSelectConsole> mConsoles;

    /// <summary>
    /// Mod settings for the selected world. They come from WorldSelectConsole.maModSettings for an
    /// existing world, are a new ModSettings for an empty slot, and are null after the back button
    /// or a recalculation.
    /// </summary>
    ModSettings mModSettings;

    /// <summary>
    /// Fills the suggestion names and every option list before Start or any click can index them.
    /// </summary>
    void Awake() {
        PopulateSuggestionNames();

        ResourceOptions = new List<string>();
        ResourceOptions.Add("Plentiful");
        ResourceOptions.Add("Scarce");
        ResourceOptions.Add("Hank");

        PowerOptions = new List<string>();
        PowerOptions.Add("Plentiful");
        PowerOptions.Add("Scarce");

        ConveyorOptions = new List<string>();
        ConveyorOptions.Add("Fast");
        ConveyorOptions.Add("Slow");

        DayNightOptions = new List<string>();
        DayNightOptions.Add("Eternal Day");
        DayNightOptions.Add("Normal");
        DayNightOptions.Add("Eternal Night");

        MobOptions = new List<string>();
        MobOptions.Add("Trivial Mobs");
        MobOptions.Add("Normal Mobs");
        MobOptions.Add("Hard Mobs");

        RushOptions = new List<string>();
        RushOptions.Add("Off");
        RushOptions.Add("On");
        RushOptions.Add("Locked");

        DeathOptions = new List<string>();
        DeathOptions.Add("None");
        DeathOptions.Add("Clumsy");
        DeathOptions.Add("Iron Man");
        DeathOptions.Add("SquishCore");
        DeathOptions.Add("Hardcore");
    }

    /// <summary>
    /// Replaces the list with a fresh one of ten names, which undoes every earlier removal.
    /// </summary>
    public void PopulateSuggestionNames() {
        mSuggestionNames = new List<string>();
        mSuggestionNames.Add("World");
        mSuggestionNames.Add("Happyville");
        mSuggestionNames.Add("Blockland");
        mSuggestionNames.Add("Voxton");
        mSuggestionNames.Add("Cubeford");
        mSuggestionNames.Add("Hexahedronland");
        mSuggestionNames.Add("My First Fortress");
        mSuggestionNames.Add("Coalville");
        mSuggestionNames.Add("DeepTown");
        mSuggestionNames.Add("LackOfSlotsVille");
    }

    /// <summary>
    /// Removing a name shifts later entries down by one, which changes the name
    /// GetDefaultWorldNameFromIndex returns for later slots.
    /// </summary>
    public static void RemoveSuggestionName(string name) {
        mSuggestionNames.Remove(name);
    }

    /// <summary>
    /// Maps a slot to a suggestion by its distance from the first free slot. With the full list,
    /// firstEmpty 3 and index 5 give entry 2, Blockland. An index below firstEmpty, or an offset
    /// past the end of the list, throws ArgumentOutOfRangeException.
    /// </summary>
    public static string GetDefaultWorldNameFromIndex(int firstEmpty, int index) {
        return mSuggestionNames[index - firstEmpty];
    }
	// Use this for initialization
	void Start () {
        // GameObject.Find, used below, only finds active objects, so the info label must be active
        // when this runs.
        World_Room = gameObject.GetComponent<UIPanel>();
        Resource_Options_Label = FindChildren.FindChild(Survival_Options_Holder, "Resource_Options_Label").GetComponent<UILabel>();
        Power_Options_Label = FindChildren.FindChild(Survival_Options_Holder, "Power_Options_Label").GetComponent<UILabel>();
        Conveyor_Options_Label = FindChildren.FindChild(Survival_Options_Holder, "Conveyor_Options_Label").GetComponent<UILabel>();
        DayNight_Options_Label = FindChildren.FindChild(Survival_Options_Holder, "Day/Night_Options_Label").GetComponent<UILabel>();
        Mob_Options_Label = FindChildren.FindChild(Survival_Options_Holder, "Mob_Options_Label").GetComponent<UILabel>();
        Rush_Options_Label = FindChildren.FindChild(Survival_Options_Holder, "RushMode_Options_Label").GetComponent<UILabel>();
        Death_Options_Label = FindChildren.FindChild(Survival_Options_Holder, "Death_Options_Label").GetComponent<UILabel>();

        Survival_Info_Label = GameObject.Find("Survival_Info_Label").GetComponent<UILabel>();
        Survival_Info_Label.text = "Default settings are generally easy for new players! If you want it even EASIER, choose Eternal Day! \nRemember these settings are LOCKED for the duration of your world!";
        // The panel starts hidden once it is set up. Start runs only on the first activation, so
        // later Show calls do not repeat these lookups.
        gameObject.SetActive(false);
        // Unlike the other static options, the death effect returns to entry 0, None, each time
        // this component starts.
        SurvivalDeathEffect = 0;
	}

    public void Show(ModSettings newModSettings) {
        gameObject.SetActive(true);
    }

    public void Show() {
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Deactivating the object also stops Update, so fading resumes only after Show.
    /// </summary>
    public void Hide() {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Rebuilds the panel for MainMenuCamScript.mnCurrentlySelectedWorld. When maWorldData is null,
    /// only SetGameMode runs, using the state left from before.
    /// </summary>
    public void SelectSlot() {
        if (WorldSelectConsole.maWorldData != null) {
            // Slots below maWorldData.Length hold existing worlds. For example, three worlds on
            // disk make slots 0 to 2 show Enter, and slot 3 and above show Create.
            if (MainMenuCamScript.mnCurrentlySelectedWorld < WorldSelectConsole.maWorldData.Length) {
                NewWorld = false;
                // An existing world is named by its folder under the worlds directory; this is the
                // name that OnSubmit compares and RenameWorld moves.
                World_Name_Label.text = WorldSelectConsole.maWorldData[MainMenuCamScript.mnCurrentlySelectedWorld].mPath;
                UserWorldName = World_Name_Label.text;

                CreateButton.SetActive(false);
                EnterButton.SetActive(true);
                Reset_World_On_Button.SetActive(true);

                // An existing world keeps its stored mode, so the mode arrows are hidden.
                SelectedGameMode = WorldSelectConsole.maWorldData[MainMenuCamScript.mnCurrentlySelectedWorld].meGameMode;

                GameModeLeftArrow.SetActive(false);
                GameModeRightArrow.SetActive(false);

                // RecalculateConsoles fills this array with one entry per maWorldData entry, in
                // the same order, so both arrays share the slot index.
                mModSettings = WorldSelectConsole.maModSettings[MainMenuCamScript.mnCurrentlySelectedWorld];
            }
            else {
                NewWorld = true;
                // The suggestion depends on the slot's offset from the lowest free index; the
                // range rule is in GetDefaultWorldNameFromIndex.
                string defaultName = GetDefaultWorldNameFromIndex(WorldSelectConsole.mnLowestFreeIndex, MainMenuCamScript.mnCurrentlySelectedWorld);
                World_Name_Label.text = defaultName;
                UserWorldName = defaultName;

                CreateButton.SetActive(true);
                EnterButton.SetActive(false);
                Reset_World_On_Button.SetActive(false);

                // New worlds start in survival; the mode arrows switch between the two modes.
                SelectedGameMode = eGameMode.eSurvival;

                GameModeLeftArrow.SetActive(true);
                GameModeRightArrow.SetActive(true);

                // An empty slot starts with no mods; ModSettingsUpdated keeps any later choice for
                // the new world.
                mModSettings = new ModSettings();
            }
        }
        // Runs in both branches, and also when no world data is loaded, to refresh the mode label,
        // info text and option holders.
        SetGameMode();
    }

	// Update is called once per frame
	void Update () {
        // Fades in while the main menu's current option is World and out otherwise. Fading out
        // multiplies alpha by 0.9 per frame, so from 1 it falls below 0.05 after 29 frames, and
        // then the panel hides itself.
        if (MainMenuCamScript.meCurrentOption == MainMenuCamScript.eOptions.World) {
            World_Room.alpha += Time.deltaTime;
        }
        else {
            World_Room.alpha *= 0.9f;
            if (World_Room.alpha <  0.05f) {
                Hide();
            }
        }

        // Selecting the name label counts as editing: the main menu is told a text field is active
        // and the cursor is locked. If the selection moves away without OnSubmit, the label is
        // reset to UserWorldName. OnSubmit clears mbEditingWorldName first, so this reset is
        // skipped after a submit.
        if (UICamera.selectedObject == World_Name_Label.cachedGameObject) {
            mbEditingWorldName = true;
            MainMenuCamScript.mbEditingTextField = true;
            Screen.lockCursor = true;
        }
        else if (mbEditingWorldName) {
            mbEditingWorldName = false;
            MainMenuCamScript.mbEditingTextField = false;
            Screen.lockCursor = false;
            World_Name_Label.text = UserWorldName;
            World_Name_Label.color = Color.white;
        }
	}

    /// <summary>
    /// Writes each option label from its list by its static index. Every index must be within its
    /// list's range, or the indexer throws.
    /// </summary>
    private void SetSurvivalOptions()
    {
        Resource_Options_Label.text = ResourceOptions[SurvivalResourceOption];
        Power_Options_Label.text = PowerOptions[SurvivalPowerOption];
        Conveyor_Options_Label.text = ConveyorOptions[SurvivalConveyorOption];
        DayNight_Options_Label.text = DayNightOptions[SurvivalDayNightOption];
        Mob_Options_Label.text = MobOptions[SurvivalMobOption];
        Rush_Options_Label.text = RushOptions[RushModeOption];
        Death_Options_Label.text = DeathOptions[SurvivalDeathEffect];

        // With rush mode On, five labels show fixed rush text instead of the chosen entries; the
        // indices themselves are left unchanged.
        if (RushModeOption == 1)
        {
            Resource_Options_Label.text = "Loads!";
            Power_Options_Label.text = "Tons!";
            Conveyor_Options_Label.text = "SuperFast!";
            DayNight_Options_Label.text = "Day!";
            Mob_Options_Label.text = "Lots!";
        }
    }

    /// <summary>
    /// Sets the mode label, the info text and which option holders are shown. Each flag starts
    /// false, and only a new survival world sets one, so the config and upload holders stay hidden
    /// here.
    /// </summary>
    public void SetGameMode() {
        bool showConfig = false;
        bool showUpload = false;
        bool showSurvival = false;

        if (SelectedGameMode == eGameMode.eCreative) {
            Survival_Creative_Label.text = "Creative";
            if (NewWorld) {
                Survival_Info_Label.text = "Creative Mode gives you an unlimited ability to build anything, high-resolution detail blocks, extensive world editing tools, schematics, blueprints and copy-paste systems";
                showConfig = false;
            }
            else {
                Survival_Info_Label.text = "You've been in this Creative world before! At some point I will show you stats on it!";
                showUpload = false;
            }
        }
        else if (SelectedGameMode == eGameMode.eSurvival) {
            // Leaves the Locked rush value once OETCharged is nonzero, so a charged player starts
            // from Off.
            if ((PlayerStats.instance.OETCharged != 0) && RushModeOption ==2)
            {
                RushModeOption = 0;
            }
            Survival_Creative_Label.text = "Survival";
            if (NewWorld) {
                Survival_Info_Label.text = "Default settings are generally easy for new players! If you want it even EASIER, choose Eternal Day! \nRemember these settings are LOCKED for the duration of your world!";
                showSurvival = true;
                // Survival labels are filled only for a new world; an existing world shows its
                // playtime instead.
                SetSurvivalOptions();
            }
            else {
                UpdateExistingWorldSurvivalText();
                showUpload = false;
            }
        }

        World_Configuration_Holder.gameObject.SetActive(showConfig);
        Survival_Options_Holder.gameObject.SetActive(showSurvival);
        Upload_Holder.gameObject.SetActive(showUpload);
    }

    /// <summary>
    /// Builds the info text from the selected world's playtime and the mod count in mModSettings.
    /// For example, 93,784 seconds reads "1d, 2h, 3m." The mod line is skipped when mModSettings is
    /// null.
    /// </summary>
    void UpdateExistingWorldSurvivalText() {
        WorldData wd = WorldSelectConsole.maWorldData[MainMenuCamScript.mnCurrentlySelectedWorld];
        string text = "You've been in this Survival world before!";

        TimeSpan t = TimeSpan.FromSeconds(wd.mrWorldTimePlayed);
        string gosh = text;
        text = gosh + "\n\nPlaytime : " + t.Days + "d, " + t.Hours + "h, " + t.Minutes + "m.";

        if (mModSettings != null) {
            text += "\n\n";
            // Singular wording is used only for exactly one mod; zero mods reads "0 mods
            // selected."
            if (mModSettings.Mods.Count == 1) {
                text += mModSettings.Mods.Count + " mod selected.";
            }
            else {
                text += mModSettings.Mods.Count + " mods selected.";
            }
        }

        Survival_Info_Label.text = text;
    }

    /// <summary>
    /// Handles a click by the button's name string. One else-if chain covers mode, enter, create,
    /// delete, mods, upload, back, the slot arrows and the resource, power, conveyor and day/night
    /// arrows. The mob and death checks follow as separate ifs, and the rush mode check comes last,
    /// so every click also passes through it.
    /// </summary>
    void ButttonClick(object obj) {
        // Clicks are ignored while MainMenuCamScript.mbModularWindow is set.
        if (MainMenuCamScript.mbModularWindow)
            return;

        // The argument must be a string; any other object throws InvalidCastException here.
        string str = (string)obj;
        Debug.Log("World select panel click: " + str);
        // With only two modes, both arrows flip between creative and survival.
        if (str.Equals("World_Mode_Right_Arrow")) {
            if (SelectedGameMode == eGameMode.eCreative) {
                SelectedGameMode = eGameMode.eSurvival;
            }
            else {
                SelectedGameMode = eGameMode.eCreative;
            }
            SetGameMode();
        }
        else if (str.Equals("World_Mode_Left_Arrow")) {
            if (SelectedGameMode == eGameMode.eCreative) {
                SelectedGameMode = eGameMode.eSurvival;
            }
            else {
                SelectedGameMode = eGameMode.eCreative;
            }
            SetGameMode();
        }
        else if (str.Equals("Enter_World_Button")) {
            // Enter and Create make the same call; which button is visible depends on NewWorld,
            // set in SelectSlot.
            MainMenuCamScript.LoadCurrentlySelectedLevel();

        }
        else if (str.Equals("Create_World_Button")) {
            MainMenuCamScript.LoadCurrentlySelectedLevel();
        }
        else if (str.Equals("Reset_World_On_Button")) {
            // Only existing worlds can be deleted. The panel hides while the confirmation shows,
            // and DeleteWorld, passed as the callback, shows it again.
            if (!NewWorld) {
                Hide();
                MainMenuCamScript.instance.ConfirmationPanel.Show("Delete World", "Are you sure you wish to delete the world \"" + WorldSelectConsole.maWorldData[MainMenuCamScript.mnCurrentlySelectedWorld].mPath + "\"?", "Yes", "No", DeleteWorld);
            }
        }
        else if (str.Equals("OpenMod_Button")) {
            // A settings object is created on demand so the mod panel is never passed null.
            if (mModSettings == null) {
                mModSettings = new ModSettings();
            }
            MainMenuCamScript.instance.ModManagementPanel.Show(false, mModSettings);
            Hide();
        }
        else if (str.Equals("Upload_World_On_Button")) {
            
        }
        else if (str.Equals("World_Back_Button")) {
            // Dropping the settings means the next slot selection starts from that slot's own
            // data.
            mModSettings = null;
            MainMenuCamScript.meNextOption = MainMenuCamScript.eOptions.StartMenu;
        }
        else if (str.Equals("World_Name_Left_Arrow")) {
            // The slot index is clamped to 0..9, giving ten slots; pressing past either end
            // reselects the same slot.
            MainMenuCamScript.mnCurrentlySelectedWorld--;
            if (MainMenuCamScript.mnCurrentlySelectedWorld < 0)
                MainMenuCamScript.mnCurrentlySelectedWorld = 0;

            SelectSlot();
        }
        else if (str.Equals("World_Name_Right_Arrow")) {
            MainMenuCamScript.mnCurrentlySelectedWorld++;
            if (MainMenuCamScript.mnCurrentlySelectedWorld > 9)
                MainMenuCamScript.mnCurrentlySelectedWorld = 9;

            SelectSlot();
        }
        else if (str.Equals("Resource_Level_Left_Arrow"))
        {
            // Option arrows wrap around: left from 0 on the three resource entries goes to 2, and
            // right from 2 goes back to 0. The info text describes the new choice, and then the
            // labels are rewritten.
            SurvivalResourceOption--;
            if (SurvivalResourceOption < 0)
            {
                SurvivalResourceOption = ResourceOptions.Count - 1;
            }
            if (SurvivalResourceOption == 0)
            {
                Survival_Info_Label.text = "Plentiful Resources will leave you swimming in resources, and will massively accelerate your early and late-game progression. Use if you're in a hurry to see it all!";
            }
            if (SurvivalResourceOption == 1)
            {
                Survival_Info_Label.text = "Scarce Resources are well-balanced for most single-player worlds.";
            }
            if (SurvivalResourceOption == 2)
            {
                Survival_Info_Label.text = "Hank-level Resources will massively reduce your rate of progression. This is balanced for 24/7 dedicated multiplayer servers or VERY patient people!";
            }
            SetSurvivalOptions();
        }
        else if(str.Equals("Resource_Level_Right_Arrow"))
        {
            SurvivalResourceOption++;
            if (SurvivalResourceOption >= ResourceOptions.Count)
            {
                SurvivalResourceOption = 0;
            }

            if (SurvivalResourceOption == 0)
            {
                Survival_Info_Label.text = "Plentiful Resources will leave you swimming in resources, and will massively accelerate your early and late-game progression. Use if you're in a hurry to see it all!";
            }
            if (SurvivalResourceOption == 1)
            {
                Survival_Info_Label.text = "Scarce Resources are well-balanced for most single-player worlds.";
            }
            if (SurvivalResourceOption == 2)
            {
                Survival_Info_Label.text = "Hank-level Resources will massively reduce your rate of progression. This is balanced for 24/7 dedicated multiplayer servers or VERY patient people!";
            }
            SetSurvivalOptions();
        }
        else if(str.Equals("Power_Level_Left_Arrow"))
        {
            // Same wrap rule over two entries: left from 0 goes to 1.
            SurvivalPowerOption--;
            if (SurvivalPowerOption < 0)
            {
                SurvivalPowerOption = PowerOptions.Count -1;
            }
            if (SurvivalPowerOption == 0)
            {
                Survival_Info_Label.text = "Plentiful Power gives greatly improved energy collection from all power generators. This will greatly affect the speed of early-game progress.";
            }
            if (SurvivalPowerOption ==1)
            {
                Survival_Info_Label.text = "Scarce Power gives a balanced power generation. This will slow down early-game progression.";
            }
            SetSurvivalOptions();

        }
        else if(str.Equals("Power_Level_Right_Arrow"))
        {
            SurvivalPowerOption++;
            if (SurvivalPowerOption >= PowerOptions.Count)
            {
                SurvivalPowerOption = 0;
            }
            if (SurvivalPowerOption == 0)
            {
                Survival_Info_Label.text = "Plentiful Power gives greatly improved Solar Collection and Pyrothermic rates. End-game machines are not significantly affected. This will greatly affect the speed of early-game progress.";
            }
            if(SurvivalPowerOption == 1)
            {
                Survival_Info_Label.text = "Scarce Power gives a balanced power generation. This will slow down early-game progression.";
            }
            SetSurvivalOptions();
        }
        else if (str.Equals("Conveyor_Speed_Left_Arrow"))
        {
            // Two conveyor entries, so either arrow toggles between 0 and 1.
            SurvivalConveyorOption--;
            if (SurvivalConveyorOption < 0)
            {
                SurvivalConveyorOption = ConveyorOptions.Count - 1;
            }
            if (SurvivalConveyorOption == 0)
            {
                Survival_Info_Label.text = "Fast Conveyors mean less waiting around. They're about twice as fast as normal.";
            }
            if (SurvivalConveyorOption == 1)
            {
                Survival_Info_Label.text = "Slow Conveyors are well-balanced, and emphasise higher-tier conveyance system.";
            }
            SetSurvivalOptions();
        }
        else if(str.Equals("Conveyor_Speed_Right_Arrow"))
        {
            SurvivalConveyorOption++;
            if (SurvivalConveyorOption >= ConveyorOptions.Count)
            {
                SurvivalConveyorOption = 0;
            }
            if (SurvivalConveyorOption == 0)
            {
                Survival_Info_Label.text = "Fast Conveyors mean less waiting around. They're about twice as fast as normal.";
            }
            if (SurvivalConveyorOption == 1)
            {
                Survival_Info_Label.text = "Slow Conveyors are well-balanced, and emphasise higher-tier conveyance system.";
            }
            SetSurvivalOptions();
        }
        else if (str.Equals("Day/Night_Left_Arrow"))
        {
            // Three entries: left from 0, Eternal Day, wraps to 2, Eternal Night.
            SurvivalDayNightOption--;
            if (SurvivalDayNightOption < 0)
            {
                SurvivalDayNightOption = DayNightOptions.Count - 1;
            }
            if (SurvivalDayNightOption == 0)
            {
                Survival_Info_Label.text = "Eternal Day means that your Solar collection systems will work constantly and you do not suffer from a temperature drop at night. Choosing will allow much faster early-game progression";
            }
            if (SurvivalDayNightOption == 1)
            {
                Survival_Info_Label.text = "Slow Day/Night cycle is 24 minutes. For the 12 minutes of darkness you will suffer from extreme temperature drops, increased mob aggression and reduced visibility";
            }
            if (SurvivalDayNightOption == 2)
            {
                Survival_Info_Label.text = "Eternal Night means no respite from the freezing cold during the day, and no access to non-organic solar technology; including your CPH. This will prove to be a significant challenge.";
            }
            SetSurvivalOptions();
        }
        else if (str.Equals("Day/Night_Right_Arrow"))
        {
            SurvivalDayNightOption++;
            if (SurvivalDayNightOption >= DayNightOptions.Count)
            {
                SurvivalDayNightOption = 0;
            }

            if (SurvivalDayNightOption == 0)
            {
                Survival_Info_Label.text = "Eternal Day means that your Solar collection systems will work constantly and you do not suffer from a temperature drop at night. Choosing will allow much faster early-game progression";
            }
            if (SurvivalDayNightOption == 1)
            {
                Survival_Info_Label.text = "Normal Day/Night cycle is 24 minutes. For the 12 minutes of darkness you will suffer from extreme temperature drops, increased mob aggression and reduced visibility";
            }
            if (SurvivalDayNightOption == 2)
            {
                Survival_Info_Label.text = "Eternal Night means no respite from the freezing cold during the day, and no access to non-organic solar technology; including your CPH. This will prove to be a significant challenge.";
            }
            SetSurvivalOptions();

        }
        // This test is outside the chain above, so it and the tests after it run for every click,
        // including clicks already handled there.
        if (str.Equals("Mob_Left_Arrow"))
        {
            SurvivalMobOption--;
            if (SurvivalMobOption < 0)
            {
                SurvivalMobOption = MobOptions.Count - 1;
            }
            if (SurvivalMobOption == 0)
            {
                Survival_Info_Label.text = "Trivial Mobs is not recommended for most players. Mobs still exist to allow full progression, but will pose no challenge, and this is considered opting out of a large part of the gameplay. You will get reduced Base Threat and reduced spawn rates on Hiveminds and other base-interfering mobs";
            }
            if (SurvivalMobOption == 1)
            {
                Survival_Info_Label.text = "Normal Mobs - this is where it's at. Good choice!";
            }
            if(SurvivalMobOption == 2)
            {
                Survival_Info_Label.text = "Hard Mobs - choose this and you will be dealing with much harder, more aggressive mobs. This is ONLY for VERY experienced players!";
            }
            SetSurvivalOptions();
        }
        if (str.Equals("Mob_Right_Arrow"))
        {
            SurvivalMobOption++;
            if (SurvivalMobOption >= MobOptions.Count)
            {
                SurvivalMobOption = 0;
            }
            if (SurvivalMobOption == 0)
            {
                Survival_Info_Label.text = "Trivial Mobs is not recommended for most players. Mobs still exist to allow full progression, but will pose no challenge, and this is considered opting out of a large part of the gameplay. You will get reduced Base Threat and reduced spawn rates on Hiveminds and other base-interfering mobs";
            }
            if (SurvivalMobOption == 1)
            {
                Survival_Info_Label.text = "Normal Mobs - this is where it's at. Good choice!";
            }
            if (SurvivalMobOption == 2)
            {
                Survival_Info_Label.text = "Hard Mobs - choose this and you will be dealing with much harder, more aggressive mobs. This is ONLY for VERY experienced players!";
            }
            SetSurvivalOptions();
        }
        // Five entries, from 0 None to 4 Hardcore; left from 0 wraps to 4, and right from 4 wraps
        // to 0.
        if (str.Equals("Death_Left_Arrow"))
        {
            SurvivalDeathEffect--;
            if (SurvivalDeathEffect < 0)
            {
                SurvivalDeathEffect = DeathOptions.Count-1;
            }
            if (SurvivalDeathEffect == 0)
            {
                Survival_Info_Label.text = "Easy Death is the default mode. There is no penalty for death, barring low health and a long walk.";
            }
            if (SurvivalDeathEffect == 1)
            {
                Survival_Info_Label.text = "Clumsy mode is recommended if you want a reasonable challenge, and a good reason for not dying! You will drop the contents of your inventory on death!";
            }
            if (SurvivalDeathEffect == 2)
            {
                Survival_Info_Label.text = "NOT FOR BEGINNERS!\n\n Iron Man is only for the brave, the stupid and the bold; you permanently LOSE your entire inventory on death!";
            }
            if (SurvivalDeathEffect == 3)
            {
                Survival_Info_Label.text = "NOT RECOMMENDED FOR ANYONE!\n\n SquishCore is simple; you die, you stay dead";
            }
            if (SurvivalDeathEffect == 4)
            {
                Survival_Info_Label.text = "NOT RECOMMENDED FOR ANYONE!\n\n Hardcore is the hardest mode; If you die, or your CPH dies, it's permanent game over! Your CPH also does not heal.";
            }
            SetSurvivalOptions();
        }
        if (str.Equals("Death_Right_Arrow"))
        {
           
            SurvivalDeathEffect++;
            if (SurvivalDeathEffect >= DeathOptions.Count)
            {
                SurvivalDeathEffect = 0;
            }
            if (SurvivalDeathEffect == 0)
            {
                Survival_Info_Label.text = "Easy Death is the default mode. There is no penalty for death, barring low health and a long walk.";
            }
            if (SurvivalDeathEffect == 1)
            {
                Survival_Info_Label.text = "Clumsy mode is recommended if you want a reasonable challenge, and a good reason for not dying! You will drop the contents of your invenyory on death!";
            }
            if (SurvivalDeathEffect == 2)
            {
                Survival_Info_Label.text = "NOT FOR BEGINNERS!\n\n Iron Man is only for the brave, the stupid and the bold; you permanently LOSE your entire inventory on death!";
            }
            if (SurvivalDeathEffect == 3)
            {
                Survival_Info_Label.text = "NOT RECOMMENDED FOR ANYONE!\n\n SquishCore is simple; you die, you stay dead";
            }
            if (SurvivalDeathEffect == 4)
            {
                Survival_Info_Label.text = "NOT RECOMMENDED FOR ANYONE!\n\n Hardcore is the hardest mode; If you die, or your CPH dies, it's permanent game over! Your CPH also does not heal.";
            }
            SetSurvivalOptions();
        }
        // While OETCharged is zero, both rush arrows only keep the Locked value 2 and change no
        // text or labels.
        if (str.Equals("RushMode_Left_Arrow"))
        {
            
            if (PlayerStats.instance.OETCharged == 0)
            {
                RushModeOption = 2;
            }
            else
            {
                // A charged player cycles between 0 Off and 1 On only: left from 0 wraps to 1, and
                // right from 1 wraps to 0.
                RushModeOption--;
                if (RushModeOption < 0)
                {
                    RushModeOption = 1;
                }

                if (RushModeOption == 0)
                {
                    Survival_Info_Label.text = "Rush Mode disabled.";
                }
                if (RushModeOption == 1)
                {
                    Survival_Info_Label.text = "Rush Mode Enabled! This mode pitches you to rebuild another Orbital Power Transmitter and fully charge it in the minimum amount of time! Selecting this mode will scale up the Power Generation by around 10x and Ore Collection and Smelting are 5x faster. Mobs also spawn much faster too...";
                }
                SetSurvivalOptions();
            }
        }
        else if (str.Equals("RushMode_Right_Arrow"))
        {
            
            if (PlayerStats.instance.OETCharged == 0)
            {
                RushModeOption = 2;
            }
            else
            {
                RushModeOption++;
                if (RushModeOption > 1)
                {
                    RushModeOption = 0;
                }

                if (RushModeOption == 0)
                {
                    Survival_Info_Label.text = "Rush Mode disabled.";
                }
                if (RushModeOption == 1)
                {
                    Survival_Info_Label.text = "Rush Mode Enabled! This mode pitches you to rebuild another Orbital Power Transmitter and fully charge it in the minimum amount of time! Selecting this mode will scale up the Power Generation by around 10x and Ore Collection and Smelting are 5x faster. Mobs also spawn much faster too...";
                }
                SetSurvivalOptions();
            }
        }
        else
        {
            // Every other button string reaches this branch. It sets rush mode to 2 when
            // OETCharged is zero and to 0 otherwise, and then rewrites the survival labels.
            if (PlayerStats.instance.OETCharged == 0)
            {
                RushModeOption = 2;
            }
            else
            {
                RushModeOption = 0;
            }
            SetSurvivalOptions();
        }
    }

    /// <summary>
    /// An existing world gets its mod settings written into its folder and its info text redrawn.
    /// For an empty slot, the settings are kept in PersistentSettings.NewWorldModSettings instead.
    /// </summary>
    public void ModSettingsUpdated() {
        if (!NewWorld) {
            // The path is the worlds directory joined with the world's folder name, built the same
            // way in DeleteWorld, OnSubmit and RenameWorld.
            string worldPath = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + WorldSelectConsole.maWorldData[MainMenuCamScript.mnCurrentlySelectedWorld].mPath;
            ModManager.SaveModSettings(mModSettings, worldPath);

            UpdateExistingWorldSurvivalText();
        }
        else {
            PersistentSettings.NewWorldModSettings = mModSettings;
        }
    }

    /// <summary>
    /// Callback from the confirmation panel; the panel is shown again whatever the answer. On yes,
    /// the world's folder is removed and the slot data is rebuilt. If the folder is already gone,
    /// nothing is rebuilt.
    /// </summary>
    void DeleteWorld(bool confirm) {
        Show();
        if (confirm) {
            string worldPath = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + WorldSelectConsole.maWorldData[MainMenuCamScript.mnCurrentlySelectedWorld].mPath;
            if (System.IO.Directory.Exists(worldPath)) {
                // Recursive delete: the folder and everything under it are removed.
                System.IO.Directory.Delete(worldPath, true);
                RecalculateConsoles();
            }
            Debug.Log("Delete world");
        }
    }

    /// <summary>
    /// Restores the full suggestion list, rereads the worlds from disk, and loads each world's mod
    /// settings into an array of the same length and order. It then refreshes every console and
    /// reselects the current slot.
    /// </summary>
    void RecalculateConsoles() {
        mModSettings = null;

        PopulateSuggestionNames();

        // Reset before the consoles update; SelectSlot, called last, reads it when the current
        // slot is empty.
        WorldSelectConsole.mnLowestFreeIndex = Int32.MaxValue;
        WorldSelectConsole.maWorldData = DiskWorld.ReadAvailableWorlds();
        WorldSelectConsole.maModSettings = new ModSettings[WorldSelectConsole.maWorldData.Length];
        for (int i=0; i<WorldSelectConsole.maWorldData.Length; i++) {
            string worldPath = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + WorldSelectConsole.maWorldData[i].mPath;
            WorldSelectConsole.maModSettings[i] = ModManager.LoadModSettings(worldPath);
        }
        foreach (WorldSelectConsole ws in mConsoles) {
            ws.UpdateConsole();
        }

        // The slot index is kept, so after a deletion the same slot may now hold the next world or
        // be empty.
        SelectSlot();
    }

    /// <summary>
    /// Commits the typed name. The name is made disk-safe and editing state is cleared. Then an
    /// existing world is renamed on disk, while an empty slot only keeps the name in UserWorldName.
    /// </summary>
    void OnSubmit(string name) {
        string diskSafeName = Util.MakeDiskSafe(name);
        if (!diskSafeName.Equals(name)) {
            World_Name_Label.text = diskSafeName;
        }
        UserWorldName = diskSafeName;

        if (Input.GetKeyDown(KeyCode.Return)) {
            MainMenuCamScript.mbBlockLoadingWorldUntilEnterReleased = true; //Block the load attempt below - otherwise this gets executed BEFORE button up event :(
        }
        MainMenuCamScript.mbEditingTextField = false;
        mbEditingWorldName = false;
        Screen.lockCursor = false;
        // Clearing the selection after mbEditingWorldName is false keeps Update from resetting the
        // label to the old name.
        UICamera.selectedObject = null;

        Debug.Log("Textfield submit: " + diskSafeName);
        World_Name_Label.color = Color.white;
        // The path is built from the disk-safe name, so the existence check matches the folder a
        // rename would create.
        string path = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + diskSafeName;

        // A name that matches an existing folder is refused. An empty slot returns to its
        // suggested name, and an existing world's label returns to its own folder name.
        // Resubmitting a world's own name also lands here, so no move is attempted.
        if (System.IO.Directory.Exists(path)) {
            if (NewWorld) { //Prevent overwriting an existing world with a new one.
                string defaultName = GetDefaultWorldNameFromIndex(WorldSelectConsole.mnLowestFreeIndex, MainMenuCamScript.mnCurrentlySelectedWorld);
                World_Name_Label.text = defaultName;
                UserWorldName = defaultName;
            }
            else {
                World_Name_Label.text = WorldSelectConsole.maWorldData[MainMenuCamScript.mnCurrentlySelectedWorld].mPath;
            }
            return;
        }

        // An empty slot does not touch the disk here; only UserWorldName changes.
        if (!NewWorld) {
            RenameWorld(WorldSelectConsole.maWorldData[MainMenuCamScript.mnCurrentlySelectedWorld], diskSafeName);
        }
    }

    /// <summary>
    /// Moves the world folder, and updates data.mPath only after the move succeeds. On any
    /// exception, the committed name and the label go back to the old folder name.
    /// </summary>
    private void RenameWorld(WorldData data, string newName) {
        string oldPath = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + data.mPath;
        string newPath = DiskWorld.GetWorldsDir() + System.IO.Path.DirectorySeparatorChar + newName;
        try {
            Debug.Log("Renaming to: " + newPath);
            System.IO.Directory.Move(oldPath, newPath);
            data.mPath = newName;
        }
        catch (Exception) {
            UserWorldName = data.mPath;
            World_Name_Label.text = data.mPath;
        }
    }
}
