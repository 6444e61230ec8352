/*
 * Builds and runs a paged mod-selection menu. Show scans the mod folder for author.mod folders
 * whose numbered version subfolders each hold a mod.config. It merges them with the player's saved
 * activations (ModSettings) and, when given, the mods a server runs (ModServerSettings), then
 * sorts the rows by name. Twelve reusable UI slots, located once in Start, display one page of
 * modEntries at a time, and UpdateCurrentPage and UpdateEntry redraw them from each row's state.
 * ButtonClicked turns slot and page clicks into edits of row state, and on Back writes the chosen
 * mods into ModSettings before handing control to the server or world panel.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.IO;
using Assets.Scripts.Utils;
using UnityEngine;

public class ModManagementPanelScript : MonoBehaviour
{
    /// <summary>
    /// Number of row slots per page; slot UI objects are looked up for numbers 1 to 12, and rows
    /// are paged in blocks of this size.
    /// </summary>
    public const int ENTRY_COUNT = 12;
    /// <summary>
    /// Prefix of every per-slot click name; GetIndex strips it to recover the slot number.
    /// </summary>
    public const string SERVER_SLOT_START = "Mod_Slot#";
    public const string SERVER_SLOT_END = "_Background";

    /// <summary>
    /// Every row of the menu, sorted by name at the end of Show; a page shows rows from currentPage
    /// * ENTRY_COUNT up to the next ENTRY_COUNT.
    /// </summary>
    private List<ModMenuEntry> modEntries;
    /// <summary>
    /// Same rows keyed by mod id, ignoring case, so server mods can be matched to local folders.
    /// </summary>
    private Dictionary<string, ModMenuEntry> modEntriesById;
    /// <summary>
    /// Fixed UI slots reused for every page; slot i shows row currentPage * ENTRY_COUNT + i.
    /// </summary>
    private ModEntryScriptLink[] displayEntries;

    private int currentPage;
    /// <summary>
    /// -1 means no slot is highlighted.
    /// </summary>
    private int currentHighlight = -1;
    /// <summary>
    /// Always at least 1, so an empty menu reads as page 1 / 1.
    /// </summary>
    private int maxPages = 1;

    /// <summary>
    /// Player's saved activations by id, ignoring case. Show refills it, and the first entry for a
    /// repeated id wins. Back consults it again to keep saved entries for server-pinned mods.
    /// </summary>
    private Dictionary<string, ActivatedMod> mActivatedModsById = new Dictionary<string, ActivatedMod>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Mods the server runs, by id; empty when Show got no server settings.
    /// </summary>
    private Dictionary<string, ServerMod> mServerModsById = new Dictionary<string, ServerMod>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Set only by Load.
    /// </summary>
    private bool mbLoadedEntries;
    /// <summary>
    /// Set while some visible row still has mDirty; Update keeps calling UpdateDirtyEntries until
    /// it clears.
    /// </summary>
    private bool mbHasDirtyEntries;
    /// <summary>
    /// Raised by UpdateDirtyEntries once no visible row is dirty; Update then calls Save, which
    /// clears it.
    /// </summary>
    private bool mbFileDirty;

    private UISprite Mod_Management_Page_Left_Arrow;
    private UISprite Mod_Management_Page_Right_Arrow;
    private UILabel Mod_Management_Page_Label;
    private UISprite Mod_Management_Back_Button;
    private ModSettings mModSettings;
    /// <summary>
    /// Selects the server-browser status texts in UpdateEntry, the version filter in Show and which
    /// panel Back returns to.
    /// </summary>
    private bool mbIsServerBrowser;
    private ModServerSettings mServerModSettings;

    // Use this for initialization
    void Start()
    {
        // Slot links are located by name once here. Show, the page redraws and click handling rely
        // on these slots and the lists below, so Start must have run before them.
        displayEntries = new ModEntryScriptLink[ENTRY_COUNT];
        for (int entryIndex = 0; entryIndex < ENTRY_COUNT; entryIndex++)
        {
            displayEntries[entryIndex] = new ModEntryScriptLink();
            this.FindEntry(this.gameObject, displayEntries[entryIndex], entryIndex);
        }

        modEntries = new List<ModMenuEntry>();
        modEntriesById=new Dictionary<string, ModMenuEntry>(StringComparer.InvariantCultureIgnoreCase);
        Mod_Management_Page_Left_Arrow = FindChildren.FindChild(gameObject, "Mod_Management_Page_Left_Arrow").GetComponent<UISprite>();
        Mod_Management_Page_Right_Arrow = FindChildren.FindChild(gameObject, "Mod_Management_Page_Right_Arrow").GetComponent<UISprite>();
        Mod_Management_Page_Label = FindChildren.FindChild(gameObject, "Mod_Management_Page#_Label").GetComponent<UILabel>();
        Mod_Management_Back_Button = FindChildren.FindChild(gameObject, "Mod_Management_Back_Button").GetComponent<UISprite>();

        // The panel starts hidden; Show re-activates it.
        this.Hide();
    }

    // Update is called once per frame
    void Update ()
    {
        // Escape behaves exactly like the Back button, so it also writes the selection and
        // switches panels. Unity calls Update only while the panel is active.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ButtonClicked("Mod_Management_Back_Button");
        }

        if (mbHasDirtyEntries)
        {
            this.UpdateDirtyEntries();
        }

        // Checked after the dirty refresh, so a refresh that finishes this frame is saved in the
        // same frame.
        if (mbFileDirty)
        {
            this.Save();
        }
    }

    /// <summary>
    /// Redraws visible rows whose mDirty is false and leaves rows still marked dirty for a later
    /// frame. Only the current page is checked. When none of its rows are dirty, mbHasDirtyEntries
    /// clears and mbFileDirty is raised.
    /// </summary>
    private void UpdateDirtyEntries()
    {
        int startIndex = currentPage * ENTRY_COUNT;
        bool stillDirty = false;

        for (int entryIndex = 0; entryIndex < ENTRY_COUNT; entryIndex++)
        {
            // Stops at the end of the list on a partly filled page; for example, 25 rows on page
            // index 2 check only slot 0.
            if (entryIndex + startIndex >= modEntries.Count)
            {
                break;
            }
            ModEntryScriptLink display = displayEntries[entryIndex];
            ModMenuEntry entry = modEntries[startIndex + entryIndex];
            if (!entry.mDirty)
            {
                this.UpdateEntry(display, entry);
            }
            else
            {
                stillDirty = true;
            }
        }

        mbHasDirtyEntries = stillDirty;
        if (!mbHasDirtyEntries)
        {
            mbFileDirty = true;
        }
    }

    /// <summary>
    /// Writes a row's state into one slot: it picks the status text and colour, fills name and
    /// version, and shows or hides the checkboxes and version arrows. It also changes the row
    /// itself, setting Status and, for inactive rows outside the server browser, clearing Locked.
    /// </summary>
    private void UpdateEntry(ModEntryScriptLink entry, ModMenuEntry modEntry)
    {
        // In the server browser, a server-run mod is reported green when it is server-only or the
        // server's version exists locally. Otherwise it is red and names the version to install.
        if (mbIsServerBrowser && modEntry.RunningOnServer)
        {
            if (modEntry.IsServerOnlyMod)
            {
                modEntry.Status = "This server-side mod is running";
                entry.CurrentStatus_Label.color = Color.green;
            }
            else if (modEntry.ServerVersionAvailableLocally)
            {
                modEntry.Status = "This mod is required on this server";
                entry.CurrentStatus_Label.color = Color.green;
            }
            else
            {
                modEntry.Status = "Install mod at version " + modEntry.Version + " to connect";
                entry.CurrentStatus_Label.color = Color.red;
            }
        }
        else if (mbIsServerBrowser && !modEntry.RunningOnServer)
        {
            if (modEntry.HasLocalClientVersions)
            {
                modEntry.Status = "This mod is optional on this server";
                entry.CurrentStatus_Label.color = Color.green;
            }
            else
            {
                modEntry.Status = "This mod cannot be run on this server";
                entry.CurrentStatus_Label.color = Color.gray;
            }
        }
        else
        {
            // Outside the server browser, the status text takes the name label's colour.
            entry.CurrentStatus_Label.color = entry.Name_Label.color;

            if (modEntry.Active)
            {
                if (modEntry.Locked)
                {
                    modEntry.Status = "Locked to version " + modEntry.Version;
                }
                else
                {
                    modEntry.Status = string.Empty;
                }
            }
            else
            {
                // Deactivating a row drops its lock, so reactivating starts unlocked.
                modEntry.Status = string.Empty;
                modEntry.Locked = false;
            }
        }

        entry.Name_Label.text = modEntry.Name;

        // A row with no offered version gets no version text and no active checkbox.
        if (modEntry.AvailableVersions.Count > 0)
        {
            entry.Version_Label.text = modEntry.Version.ToString();
            entry.ActiveCheckbox.cachedGameObject.SetActive(true);
            entry.ActiveCheckboxHighlight.cachedGameObject.SetActive(true);
        }
        else
        {
            entry.Version_Label.text = string.Empty;
            entry.ActiveCheckbox.cachedGameObject.SetActive(false);
            entry.ActiveCheckboxHighlight.cachedGameObject.SetActive(false);
        }

        entry.CurrentStatus_Label.text = modEntry.Status.ToString();

        // The highlight sprite's fill shows the tick: 1 for checked, 0 for empty. The lock
        // checkbox below works the same way.
        entry.ActiveCheckboxHighlight.fillAmount = modEntry.Active ? 1 : 0;

        // Only editable, active rows get arrows and a lock box; Show makes server-pinned rows
        // non-editable.
        if (modEntry.CanEdit)
        {
            // Each direction shows either its On or its Off arrow. At index 0 of versions [1,2,3],
            // left is Off and right is On; at index 2 this is reversed. With a single version,
            // both are Off.
            bool firstVersion = modEntry.CurrentVersionIndex == 0;
            bool lastVersion = modEntry.CurrentVersionIndex == modEntry.AvailableVersions.Count - 1;

            if (modEntry.Active)
            {
                entry.LeftArrowOn.cachedGameObject.SetActive(!firstVersion);
                entry.LeftArrowOff.cachedGameObject.SetActive(firstVersion);
                entry.RightArrowOn.cachedGameObject.SetActive(!lastVersion);
                entry.RightArrowOff.cachedGameObject.SetActive(lastVersion);
                entry.LockCheckbox.cachedGameObject.SetActive(true);
                entry.LockCheckboxHighlight.cachedGameObject.SetActive(true);
                entry.LockCheckboxHighlight.fillAmount = modEntry.Locked ? 1 : 0;
            }
            else
            {
                entry.LeftArrowOn.cachedGameObject.SetActive(false);
                entry.LeftArrowOff.cachedGameObject.SetActive(false);
                entry.RightArrowOn.cachedGameObject.SetActive(false);
                entry.RightArrowOff.cachedGameObject.SetActive(false);
                entry.LockCheckbox.cachedGameObject.SetActive(false);
                entry.LockCheckboxHighlight.cachedGameObject.SetActive(false);
            }
        }
        else
        {
            entry.LeftArrowOn.cachedGameObject.SetActive(false);
            entry.LeftArrowOff.cachedGameObject.SetActive(false);
            entry.RightArrowOn.cachedGameObject.SetActive(false);
            entry.RightArrowOff.cachedGameObject.SetActive(false);
            entry.LockCheckbox.cachedGameObject.SetActive(false);
            entry.LockCheckboxHighlight.cachedGameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Fills one slot link by name from the slot's root object. Slot numbers in names are 1-based,
    /// so index 0 looks under Mod Slot#1 for Mod_Slot#1_ children. GetIndex undoes the +1 when a
    /// click name comes back.
    /// </summary>
    public void FindEntry(GameObject source, ModEntryScriptLink link, int index)
    {
        Debug.Log("Indexing entry :" + (index + 1));

        // we recursively call FindChild since heirarchies can get very large in this game
        // and we wouldn't want to iterate all 1000 children just to find an object.
        GameObject current = FindChildren.FindChild(source, string.Format("Mod Slot#{0}", index + 1));
        link.Highlight = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_Highlight", index + 1)).GetComponent<UISprite>();
        link.ActiveCheckbox = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_ActiveCheckbox", index + 1)).GetComponent<UISprite>();
        link.ActiveCheckboxHighlight = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_ActiveCheckboxHighlight", index + 1)).GetComponent<UISprite>();

        link.LockCheckbox = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_LockCheckbox", index + 1)).GetComponent<UISprite>();
        link.LockCheckboxHighlight = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_LockCheckboxHighlight", index + 1)).GetComponent<UISprite>();

        link.RightArrowOn = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_RightArrowOn", index + 1)).GetComponent<UISprite>();
        link.RightArrowOff = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_RightArrowOff", index + 1)).GetComponent<UISprite>();
        link.LeftArrowOn = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_LeftArrowOn", index + 1)).GetComponent<UISprite>();
        link.LeftArrowOff = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_LeftArrowOff", index + 1)).GetComponent<UISprite>();

        link.Name_Label = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_Name_Label", index + 1)).GetComponent<UILabel>();
        link.Version_Label = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_CurrentStatus_Label", index + 1)).GetComponent<UILabel>();
        link.CurrentStatus_Label = FindChildren.FindChild(current, string.Format("Mod_Slot#{0}_Ping_Label", index + 1)).GetComponent<UILabel>();
    }
    
    /// <summary>
    /// Opens the menu without server data, so no row is pinned to a server version.
    /// </summary>
    public void Show(bool isServerBrowser, ModSettings modSettings)
    {
        this.Show(isServerBrowser, null, modSettings);
    }

    /// <summary>
    /// Rebuilds every row from disk and the given settings, then draws page currentPage with no
    /// highlight. It can remove activations from modSettings.Mods whose saved version can no longer
    /// be offered.
    /// </summary>
    public void Show(bool isServerBrowser, ModServerSettings serverModSettings, ModSettings modSettings)
    {
        mbIsServerBrowser = isServerBrowser;
        mServerModSettings = serverModSettings;
        mModSettings = modSettings;

        // Lookup maps are rebuilt on each call; a repeated id keeps its first entry rather than
        // throwing.
        mActivatedModsById.Clear();
        foreach (ActivatedMod mod in mModSettings.Mods)
        {
            if (!mActivatedModsById.ContainsKey(mod.Id))
            {
                mActivatedModsById.Add(mod.Id,mod);
            }
        }
        mServerModsById.Clear();
        if (mServerModSettings != null)
        {
            foreach (ServerMod serverMod in mServerModSettings.Mods)
            {
                if (!mServerModsById.ContainsKey(serverMod.Id))
                {
                    mServerModsById.Add(serverMod.Id, serverMod);
                }
            }    
        }
        
        
        this.gameObject.SetActive(true);

        string path = ModManager.GetModPath();
        // Each subfolder of the mod path is one mod, and its folder name is the mod id, such as
        // Author.ModName.
        string[] mods = Directory.GetDirectories(path);

        modEntries.Clear();
        modEntriesById.Clear();

        foreach (string modPath in mods)
        {
            ModMenuEntry entry = new ModMenuEntry();
            entry.Id = Path.GetFileName(modPath);
            
            // Ids without a period are rejected before any versions are read.
            if (!entry.Id.Contains("."))
            {
                Debug.LogError("[Modding] Mod folders must start with your unique Author id, followed by a period (.), followed by the rest of the mod id. " + modPath);
                continue;
            }

            if (entry.Id.StartsWith("Example.", StringComparison.InvariantCultureIgnoreCase))
            {
                Debug.LogError("[Modding] You need to pick a unique author id. 'Example' is banned to prevent mods being released with conflicting ids as a result of copy-paste from the guide. " + modPath);
                continue;
            }

            // Each version subfolder needs a positive integer name and a mod.config whose Version
            // equals that number. Any other folder is logged and skipped, while the mod's other
            // versions still load.
            string[] versions = Directory.GetDirectories(modPath);
            foreach (string versionPath in versions)
            {
                string id = Path.GetFileName(versionPath);
                int versionInteger;
                if (int.TryParse(id, out versionInteger) && versionInteger > 0)
                {
                    string configPath = Path.Combine(versionPath, "mod.config");
                    if (File.Exists(configPath))
                    {
                        try
                        {
                            string configText = File.ReadAllText(configPath);
                            ModConfiguration config = (ModConfiguration)XMLParser.DeserializeObject(configText, typeof(ModConfiguration));

                            // This continue is inside the version loop, so only this version is
                            // skipped.
                            if (config.Version != versionInteger)
                            {
                                Debug.LogError("[Modding] Mod Version folder does not match version in mod configuration file. " + configPath);
                                continue;
                            }

                            entry.ModConfigurations.Add(config);
                        }
                        catch (Exception e)
                        {
                            // A failed read or parse logs and drops only this version.
                            Debug.LogError("[Modding] Error loading mod configuration file " + configPath + "." + e.Message);
                        }
                    }
                    else
                    {
                        Debug.LogError("[Modding] Mod folder missing configuration file " + versionPath);
                    }
                }
                else
                {
                    Debug.LogError("[Modding] Invalid version folder name, could not convert to an integer above 0.");
                }
            }

            // A mod with no loadable version gets no row at all.
            if (entry.ModConfigurations.Count == 0)
            {
                Debug.LogError("[Modding] No valid mod version folders found for mod " + entry.Id + ". format should be 'Mods\\AuthorId.ModName\\Version'. Versions should be a integer.");
                continue;
            }

            // Sorted ascending by version, so the last configuration is the newest and supplies
            // the displayed name.
            entry.ModConfigurations.Sort(ModVersionSorter);

            entry.Name = entry.ModConfigurations[entry.ModConfigurations.Count - 1].Name;

            // Mod server mismatches.  Display existing mods that cannot be used on the server as "optional", and do not allow selection unless user
            // is actually going to use version on the server list.
            for (int i = 0; i < entry.ModConfigurations.Count; i++)
            {
                // In the server browser, a mod the server does not run offers only versions that
                // are local and not server-only. For example, config 1 (local) and config 2
                // (server-only) leave AvailableVersions = [1]. Otherwise every loaded version is
                // offered. The test depends only on the mod id, not on i.
                if (mbIsServerBrowser && !mServerModsById.ContainsKey(entry.Id))
                {
                    if (entry.ModConfigurations[i].IsLocalMod && !entry.ModConfigurations[i].IsServerOnlyMod)
                    {
                        entry.HasLocalClientVersions = true;
                        entry.AvailableVersions.Add(entry.ModConfigurations[i].Version);
                    }
                }
                else
                {
                    entry.AvailableVersions.Add(entry.ModConfigurations[i].Version);
                }
            }


            // With at least one version, the row defaults to the newest and becomes editable;
            // otherwise it stays uneditable at Version 0.
            if (entry.AvailableVersions.Count > 0)
            {
                entry.MinimumVersion = entry.AvailableVersions[0];
                entry.MaximumVersion = entry.AvailableVersions[entry.AvailableVersions.Count - 1];
                entry.Version = entry.AvailableVersions[entry.AvailableVersions.Count - 1];
                entry.CurrentVersionIndex = entry.AvailableVersions.Count - 1;
                entry.CanEdit = true;
            }
            entry.Status = string.Empty;

            ActivatedMod activatedMod;
            // Restores the saved activation: unlocked saves follow the newest offered version, and
            // locked saves keep their exact version. A saved mod whose version cannot be offered
            // is removed from both the lookup and the settings list, so Back will not write it
            // again.
            if (mActivatedModsById.TryGetValue(entry.Id, out activatedMod))
            {
                if (!activatedMod.Locked)
                {
                    if (entry.AvailableVersions.Count > 0)
                    {
                        entry.Active = true;
                        entry.Version = entry.AvailableVersions[entry.AvailableVersions.Count - 1];
                        entry.CurrentVersionIndex = entry.AvailableVersions.Count - 1;
                    }
                    else
                    {
                        mActivatedModsById.Remove(activatedMod.Id);
                        mModSettings.Mods.Remove(activatedMod);
                    }
                }
                else
                {
                    // For example, a save locked at 2 with AvailableVersions [1,2,3] selects index
                    // 1, while a save locked at 4 is dropped.
                    if (entry.AvailableVersions.Contains(activatedMod.Version))
                    {
                        entry.Active = true;
                        entry.Version = activatedMod.Version;
                        entry.Locked = true;
                        for (int versionIndex = 0; versionIndex < entry.AvailableVersions.Count;versionIndex++ )
                        {
                            if (entry.AvailableVersions[versionIndex] == entry.Version)
                            {
                                entry.CurrentVersionIndex = versionIndex;
                            }
                        }
                        
                    }
                    else
                    {
                        mActivatedModsById.Remove(activatedMod.Id);
                        mModSettings.Mods.Remove(activatedMod);
                    }

                    
                }
            }

            modEntries.Add(entry);
            modEntriesById.Add(entry.Id,entry);
        }

        // Server mods override local rows: each is pinned to the server's version, active, locked
        // and non-editable. ServerVersionAvailableLocally must be computed before
        // AvailableVersions is cleared, since it tests the versions found locally.
        if (mServerModSettings != null)
        {
            foreach (ServerMod serverMod in mServerModSettings.Mods)
            {
                ModMenuEntry existingEntry;
                if (modEntriesById.TryGetValue(serverMod.Id, out existingEntry))
                {
                    existingEntry.ServerVersionAvailableLocally = existingEntry.AvailableVersions.Contains(serverMod.Version);
                    existingEntry.ModConfigurations.Clear();
                    existingEntry.AvailableVersions.Clear();
                    existingEntry.AvailableVersions.Add(serverMod.Version);
                    existingEntry.MinimumVersion = serverMod.Version;
                    existingEntry.MaximumVersion = serverMod.Version;
                    existingEntry.CanEdit = false;
                    existingEntry.CurrentVersionIndex = 0;
                    existingEntry.Active = true;
                    existingEntry.RunningOnServer = true;
                    existingEntry.IsServerOnlyMod = serverMod.IsServerOnlyMod;
                    existingEntry.Locked = true;
                    existingEntry.Version = serverMod.Version;
                }
                else
                {
                    // A server mod with no local folder gets a new row named by the server.
                    // ServerVersionAvailableLocally stays false, so in the server browser
                    // UpdateEntry shows it in red unless it is server-only.
                    existingEntry = new ModMenuEntry();
                    existingEntry.Id = serverMod.Id;
                    existingEntry.Name = serverMod.Name;
                    existingEntry.AvailableVersions.Add(serverMod.Version);
                    existingEntry.MinimumVersion = serverMod.Version;
                    existingEntry.MaximumVersion = serverMod.Version;
                    existingEntry.CanEdit = false;
                    existingEntry.CurrentVersionIndex = 0;
                    existingEntry.Active = true;
                    existingEntry.RunningOnServer = true;
                    existingEntry.IsServerOnlyMod = serverMod.IsServerOnlyMod;
                    existingEntry.Locked = true;
                    existingEntry.Version = serverMod.Version;

                    modEntries.Add(existingEntry);
                    modEntriesById.Add(existingEntry.Id,existingEntry);
                }
            }
        }

        // Rows are sorted by name only after the server rows are added, so paging follows the
        // final list.
        modEntries.Sort(ModNameSorter);

        SetHighlight(-1);
        UpdatePageControls();
        UpdateCurrentPage();
    }

    /// <summary>
    /// Orders configurations by ascending version number.
    /// </summary>
    private int ModVersionSorter(ModConfiguration config1, ModConfiguration config2)
    {
        return config1.Version.CompareTo(config2.Version);
    }

    /// <summary>
    /// Null names compare as empty strings, so unnamed rows sort first.
    /// </summary>
    private int ModNameSorter(ModMenuEntry config1, ModMenuEntry config2)
    {
        return (config1.Name ?? string.Empty).CompareTo(config2.Name ?? string.Empty);
    }

    /// <summary>
    /// Deactivating the object stops Update, so Escape and pending saves are not handled while the
    /// panel is hidden.
    /// </summary>
    public void Hide()
    {
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Routes a clicked object's name. Names with the slot prefix edit the row shown in that slot
    /// and carry a 1-based slot number between prefix and suffix. Other names are Back and the two
    /// page arrows.
    /// </summary>
    private void ButtonClicked(string name)
    {
        Debug.Log("clicked on: " + name);
        if (name.StartsWith(SERVER_SLOT_START))
        {
            if (name.EndsWith("_LeftArrowOn"))
            {
                int index = GetIndex(name, SERVER_SLOT_START, "_LeftArrowOn");
                ModMenuEntry entry = this.GetEntry(index);
                if (entry != null)
                {
                    // Already at the oldest version, so nothing changes.
                    if (entry.CurrentVersionIndex <= 0)
                    {
                        return;
                    }
                    // Stepping down locks the row, so Back saves the older choice as a locked
                    // version.
                    entry.Locked = true;
                    entry.CurrentVersionIndex--;

                    entry.Version = entry.AvailableVersions[entry.CurrentVersionIndex];

                    this.UpdateEntry(displayEntries[index], entry);
                }
            }

            if (name.EndsWith("_RightArrowOn"))
            {
                int index = GetIndex(name, SERVER_SLOT_START, "_RightArrowOn");
                ModMenuEntry entry = this.GetEntry(index);
                if (entry != null)
                {
                    // The index is clamped to the last version, so a click at the newest leaves
                    // Version unchanged.
                    entry.CurrentVersionIndex++;
                    if (entry.CurrentVersionIndex >= entry.AvailableVersions.Count)
                    {
                        entry.CurrentVersionIndex = entry.AvailableVersions.Count - 1;
                    }
                    entry.Version = entry.AvailableVersions[entry.CurrentVersionIndex];

                    this.UpdateEntry(displayEntries[index], entry);
                }
            }

            if (name.EndsWith("_ActiveCheckboxHighlight"))
            {
                int index = GetIndex(name, SERVER_SLOT_START, "_ActiveCheckboxHighlight");
                ModMenuEntry entry = this.GetEntry(index);
                // Non-editable rows, including server-pinned ones, ignore checkbox clicks.
                if (entry != null && entry.CanEdit)
                {
                    entry.Active = !entry.Active;
                    this.UpdateEntry(displayEntries[index], entry);
                }
            }

            if (name.EndsWith("_LockCheckboxHighlight"))
            {
                int index = GetIndex(name, SERVER_SLOT_START, "_LockCheckboxHighlight");
                ModMenuEntry entry = this.GetEntry(index);
                if (entry != null && entry.CanEdit)
                {
                    entry.Locked = !entry.Locked;
                    this.UpdateEntry(displayEntries[index], entry);
                }
            }

        }
        else
        {
            // back button clicked.
            if (name.Equals("Mod_Management_Back_Button"))
            {
                // The saved list is fully rebuilt from the menu. Server-pinned mods keep the
                // player's own saved entry, if any, so joining a server does not change the
                // player's own choices.
                mModSettings.Mods.Clear();
                
                // Inactive local rows are not written, so unticking a mod removes it from the
                // saved list. A server-pinned row with no saved entry is also not written.
                foreach (ModMenuEntry entry in modEntries)
                {
                    ActivatedMod savedMod;
                    if (entry.Active && !entry.RunningOnServer)
                    {
                        ActivatedMod activatedMod = new ActivatedMod();
                        activatedMod.Id = entry.Id;
                        activatedMod.Version = entry.Version;
                        activatedMod.Locked = entry.Locked;
                        mModSettings.Mods.Add(activatedMod);
                    }
                    else if (entry.RunningOnServer && mActivatedModsById.TryGetValue(entry.Id, out savedMod))
                    {
                        mModSettings.Mods.Add(savedMod);
                    }
                }
                
                this.Hide();
                // The panel to return to depends on how Show was called, and that panel is told
                // the settings changed.
                if (mbIsServerBrowser)
                {
                    MainMenuCamScript.instance.ServerManagementPanel.Show();
                    MainMenuCamScript.instance.ServerManagementPanel.ModSettingsUpdated();
                }
                else
                {
                    MainMenuCamScript.instance.WorldSelectPanel.Show();
                    MainMenuCamScript.instance.WorldSelectPanel.ModSettingsUpdated();
                }
            }
            else if (name.Equals("Mod_Management_Page_Left_Arrow"))
            {
                // currentPage is not bounded here; it relies on UpdatePageControls hiding each
                // arrow when no page lies in that direction.
                currentPage--;
                this.UpdatePageControls();
                this.UpdateCurrentPage();
                this.SetHighlight(-1);
            }
            else if (name.Equals("Mod_Management_Page_Right_Arrow"))
            {
                currentPage++;
                this.UpdatePageControls();
                this.UpdateCurrentPage();
                this.SetHighlight(-1);
            }
        }
    }

    /// <summary>
    /// Recomputes the page count by rounding up. For example, 25 rows give 25 / 12 = 2 plus 1 for
    /// the remainder, so 3 pages, and the first page is labelled 1 / 3. Zero rows still give one
    /// page. Each arrow is shown only when a page exists in its direction.
    /// </summary>
    void UpdatePageControls()
    {
        maxPages = modEntries.Count / ENTRY_COUNT;
        if (modEntries.Count % ENTRY_COUNT > 0)
            maxPages++;
        if (maxPages == 0)
            maxPages = 1;
        Mod_Management_Page_Label.text = string.Format("{0} / {1}", currentPage + 1, maxPages);
        Mod_Management_Page_Left_Arrow.cachedGameObject.SetActive(currentPage > 0);
        Mod_Management_Page_Right_Arrow.cachedGameObject.SetActive(currentPage + 1 < maxPages);
    }

    /// <summary>
    /// Draws the current page's rows into slots from 0, and the second loop blanks the slots past
    /// the end. With 25 rows on page index 2, slot 0 shows row 24 and slots 1 to 11 are cleared.
    /// </summary>
    private void UpdateCurrentPage()
    {
        int startIndex = currentPage * ENTRY_COUNT;

        int entryIndex = 0;
        for (; entryIndex < ENTRY_COUNT; entryIndex++)
        {
            if (entryIndex + startIndex >= modEntries.Count)
            {
                break;
            }

            ModEntryScriptLink display = displayEntries[entryIndex];
            ModMenuEntry entry = modEntries[startIndex + entryIndex];

            this.UpdateEntry(display, entry);

        }

        // Starts where the first loop stopped, so only unused slots are cleared; their highlight
        // is left as it is.
        for (; entryIndex < ENTRY_COUNT; entryIndex++)
        {
            ModEntryScriptLink display = displayEntries[entryIndex];
            display.Name_Label.text = string.Empty;
            display.Version_Label.text = string.Empty;
            display.CurrentStatus_Label.text = string.Empty;

            display.ActiveCheckbox.cachedGameObject.SetActive(false);
            display.ActiveCheckboxHighlight.cachedGameObject.SetActive(false);

            display.LockCheckbox.cachedGameObject.SetActive(false);
            display.LockCheckboxHighlight.cachedGameObject.SetActive(false);

            display.LeftArrowOn.cachedGameObject.SetActive(false);
            display.LeftArrowOff.cachedGameObject.SetActive(false);
            display.RightArrowOn.cachedGameObject.SetActive(false);
            display.RightArrowOff.cachedGameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Maps a slot number to its row on the current page, or returns null when that slot has no
    /// row.
    /// </summary>
    private ModMenuEntry GetEntry(int displayIndex)
    {
        int index = currentPage * ENTRY_COUNT + displayIndex;
        if (index < 0 || index >= modEntries.Count)
            return null;

        return modEntries[index];
    }

    /// <summary>
    /// Shows the highlight on one slot and hides it on the rest. An index past the end of the list
    /// becomes -1, and -1 hides all of them.
    /// </summary>
    private void SetHighlight(int index)
    {
        if (currentPage * ENTRY_COUNT + index >= modEntries.Count)
        {
            index = -1;
        }
        currentHighlight = index;
        for (int i = 0; i < ENTRY_COUNT; i++)
        {
            ModEntryScriptLink display = displayEntries[i];

            display.Highlight.cachedGameObject.SetActive(i == index);
        }
    }

    /// <summary>
    /// Reads the number between prefix and suffix and makes it 0-based. Mod_Slot#3_LeftArrowOn,
    /// with a prefix of length 9 and the 12-character suffix _LeftArrowOn, gives Substring(9, 1) =
    /// 3 and returns 2. int.Parse throws if the middle part is not a number.
    /// </summary>
    public static int GetIndex(string name, string start, string end)
    {
        return int.Parse(name.Substring(start.Length, name.Length - start.Length - end.Length)) - 1;
    }
  
    /// <summary>
    /// Replaces the rows with one fixed entry named Test that offers versions 1 and 2, with 2
    /// selected, active and unlocked; no file is read. It then marks entries as loaded and clears
    /// the save flag.
    /// </summary>
    public void Load()
    {
        modEntries.Clear();


        try
        {
            ModMenuEntry entry = new ModMenuEntry();
            entry.Name = "Test";
            entry.Version = 2;
            entry.AvailableVersions.Add(1);
            entry.AvailableVersions.Add(2);
            entry.CurrentVersionIndex = 1;
            entry.CanEdit = true;
            entry.Status = "Some status";
            entry.Active = true;
            entry.Locked = false;
            modEntries.Add(entry);
        }
        catch (Exception)
        {
        }

        mbLoadedEntries = true;
        mbFileDirty = false;
    }

    /// <summary>
    /// Only clears mbFileDirty, so Update stops calling it until UpdateDirtyEntries raises the flag
    /// again.
    /// </summary>
    public void Save()
    {
        mbFileDirty = false;
    }
}

/// <summary>
/// State of one menu row. Version equals AvailableVersions[CurrentVersionIndex]; Show and the arrow
/// clicks keep the two in step.
/// </summary>
public class ModMenuEntry
{
    public string Id;
    public string Name;
    /// <summary>
    /// Lowest and highest offered versions, taken from the ends of the sorted AvailableVersions.
    /// </summary>
    public int MinimumVersion;
    public int MaximumVersion;
    /// <summary>
    /// When false, the row has no arrows or lock box and ignores checkbox clicks.
    /// </summary>
    public bool CanEdit;
    public bool IsServerOnlyMod;
    public int Version;
    public int CurrentVersionIndex;
    public string Status;
    public bool Active;
    public bool Locked;
    /// <summary>
    /// While set, UpdateDirtyEntries skips this row and keeps the panel's dirty flag raised.
    /// </summary>
    public bool mDirty;
    public bool RunningOnServer;
    /// <summary>
    /// Records whether the server's version was among the locally offered versions before the row
    /// was pinned.
    /// </summary>
    public bool ServerVersionAvailableLocally;
    /// <summary>
    /// Set only in the server browser, for mods the server does not run that have a local client
    /// version.
    /// </summary>
    public bool HasLocalClientVersions;
    public List<int> AvailableVersions = new List<int>();
    /// <summary>
    /// Loaded configurations in ascending version order; emptied when a server pins the row.
    /// </summary>
    public List<ModConfiguration> ModConfigurations = new List<ModConfiguration>();
}

/// <summary>
/// UI widgets of one slot, located by FindEntry and reused across pages.
/// </summary>
public class ModEntryScriptLink
{
    public UISprite Highlight;
    public UISprite ActiveCheckbox;
    public UISprite ActiveCheckboxHighlight;
    public UISprite LockCheckbox;
    public UISprite LockCheckboxHighlight;
    /// <summary>
    /// On and Off arrows form pairs, and UpdateEntry shows at most one arrow of each pair.
    /// </summary>
    public UISprite RightArrowOn;
    public UISprite RightArrowOff;
    public UISprite LeftArrowOn;
    public UISprite LeftArrowOff;
    public UILabel Name_Label;
    public UILabel Version_Label;
    public UILabel CurrentStatus_Label;
}
