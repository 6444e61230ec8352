/*
 * Runs the main-menu panel of saved servers. It keeps a paged list, loads and saves it as XML in
 * the persistent data folder, and maps twelve on-screen slots onto the current page. Entries that
 * lack an initial update, or whose refresh icon is clicked, go to a MainMenuNetworkThread. Update
 * then polls their dirty flags, redraws them once they clear, and saves the file. ButtonClicked
 * routes UI names to paging, highlighting, add, edit, delete, join and mod actions, and edits come
 * back through HostnameEntered. Start must run before Show, since Show relies on the slot links
 * and list that Start builds.
 */
using UnityEngine;
using System.Collections.Generic;

using System.IO;

using Ionic.Zip;

public class ServerManagementPanelScript : MonoBehaviour
{

    /// <summary>
    /// Cached widgets for one visible slot, filled once by FindEntry so each redraw avoids
    /// searching the hierarchy.
    /// </summary>
    public class EntryScriptLink
    {
        public UISprite Hourglass;
        public UISprite Highlight;
        public UISprite Refresh;
        
        public UISprite PingGreen;
        public UISprite PingYellow;
        public UISprite PingOrange;
        public UISprite PingRed;

        public UILabel ErrorMessage_Label;
        public UILabel Name_Label;
        public UILabel HostAddress_Label;
        public UILabel CurrentStatus_Label;
        public UILabel Players_Label;
        public UILabel Ping_Label;
        
        
    }

    /// <summary>
    /// Slots per page; a list index is currentPage * ENTRY_COUNT + slot.
    /// </summary>
    public const int ENTRY_COUNT = 12;
    public const string SERVERLIST_FILE = "ServerList.xml";
    /// <summary>
    /// Clicked widget names have the form prefix + one-based slot number + suffix, and GetIndex
    /// strips both ends to recover the slot.
    /// </summary>
    public const string SERVER_SLOT_START = "Server_Slot#";
    public const string SERVER_SLOT_END = "_Background";
    public const string REFRESH_ICON_START = "Browse_Server#";
    public const string REFRESH_ICON_END = "_Refresh";
    /// <summary>
    /// Hex colours wrapped in square brackets at the start of a label, as UpdateEntry and
    /// RefreshServer format them.
    /// </summary>
    public const string FAILURE_COLOR = "FF4444";
    public const string REFRESH_COLOR = "FFFF22";

    /// <summary>
    /// Millisecond bounds for the ping icons: under 50 green, under 200 yellow, under 500 orange,
    /// else red.
    /// </summary>
    public const float PING_LOW = 50.0f;
    public const float PING_MEDIUM = 200.0f;
    public const float PING_HIGH = 500.0f;


    /// <summary>
    /// One link per visible slot, indexed 0..ENTRY_COUNT-1, unlike serverEntries, which holds every
    /// saved server.
    /// </summary>
    private EntryScriptLink[] displayEntries;
    private List<ServerManagementEntry> serverEntries;
    
    /// <summary>
    /// Slot index on the current page, not a list index; -1 means nothing is selected and hides the
    /// entry action buttons.
    /// </summary>
    private int currentHighlight = -1;
    private int currentPage = 0;
    private int maxPages = 1;

    UISprite Server_Management_CheckboxHighlight;
    UISprite Server_Management_Page_Left_Arrow;
    UISprite Server_Management_Page_Right_Arrow;
    UILabel Server_Management_Page_Label;
    UISprite Server_Management_Edit_Button;
    UISprite Server_Management_Delete_Button;
    UISprite Server_Management_Join_Button;
    UISprite Server_Management_Mods_Button;

    /// <summary>
    /// Static so the choice is shared by every panel instance; when false, slots show "-" instead
    /// of the host.
    /// </summary>
    public static bool mbDisplayHostname = true;

    /// <summary>
    /// Makes Show read the file only on its first call, so later shows keep unsaved in-memory
    /// changes.
    /// </summary>
    private bool mbLoadedEntries = false;

    /// <summary>
    /// Raised whenever an entry is queued to the network thread; it makes Update poll the current
    /// page until no shown entry is still dirty.
    /// </summary>
    private bool mbHasDirtyEntries = false;

    /// <summary>
    /// Set after edits and after refreshes settle; Update then saves on the same frame and Save
    /// clears it.
    /// </summary>
    private bool mbFileDirty = false;

    [HideInInspector]
	public MainMenuNetworkThread mNetworkThread;

    /// <summary>
    /// Starts the network thread and caches every widget before hiding the panel, so Show can be
    /// called at any later time.
    /// </summary>
    void Start()
    {
        mNetworkThread = new MainMenuNetworkThread();
        mNetworkThread.Start();
        displayEntries = new EntryScriptLink[ENTRY_COUNT];
        for(int ii=0; ii< ENTRY_COUNT; ii++)
        {

            displayEntries[ii] = new EntryScriptLink();
            FindEntry(gameObject, displayEntries[ii], ii);
        }

        serverEntries = new List<ServerManagementEntry>();

        Server_Management_CheckboxHighlight = FindChildren.FindChild(gameObject, "Server_Management_CheckboxHighlight").GetComponent<UISprite>();

        Server_Management_Page_Left_Arrow = FindChildren.FindChild(gameObject, "Server_Management_Page_Left_Arrow").GetComponent<UISprite>();
        Server_Management_Page_Right_Arrow = FindChildren.FindChild(gameObject, "Server_Management_Page_Right_Arrow").GetComponent<UISprite>();
        Server_Management_Page_Label = FindChildren.FindChild(gameObject, "Server_Management_Page#_Label").GetComponent<UILabel>();

        Server_Management_Edit_Button = FindChildren.FindChild(gameObject, "Server_Management_Edit_Button").GetComponent<UISprite>();
        Server_Management_Delete_Button = FindChildren.FindChild(gameObject, "Server_Management_Delete_Button").GetComponent<UISprite>();
        Server_Management_Join_Button = FindChildren.FindChild(gameObject, "Server_Management_Join_Button").GetComponent<UISprite>();
        Server_Management_Mods_Button = FindChildren.FindChild(gameObject, "Server_Management_Mod_Button").GetComponent<UISprite>();

        // The panel begins hidden, and menu code reveals it through Show.
        Hide();

    }

    void Update()
    {
        // Escape takes the same path as the Back button.
        if (Input.GetKeyDown(KeyCode.Escape))
        {

            ButtonClicked("Server_Management_Back_Button");
            
        }

        // Redrawing runs before the save check, so the frame that finishes the last refresh also
        // writes the file.
        if (mbHasDirtyEntries)
        {
            UpdateDirtyEntries();
        }

        if (mbFileDirty)
        {
            Save();
        }
    }

    /// <summary>
    /// Redraws only entries on the current page whose refresh has finished. An entry still marked
    /// dirty is skipped and keeps the poll alive. Entries queued on other pages are not checked
    /// here.
    /// </summary>
    void UpdateDirtyEntries()
    {
        int startindex = currentPage * ENTRY_COUNT;

        bool newHasDirtyValue = false;
        for (int ii = 0; ii < ENTRY_COUNT; ii++)
        {
            // The last page may be partly filled; with 14 entries, page 1 covers indices 12 and 13
            // only.
            if (ii + startindex >= serverEntries.Count)
            {
                break;
            }
            EntryScriptLink link = displayEntries[ii];
            ServerManagementEntry entry = serverEntries[startindex + ii];
            if (!entry.mDirty)
            {
                UpdateEntry(link, entry);
            }
            else
            {
                newHasDirtyValue = true;
            }
        }
        mbHasDirtyEntries = newHasDirtyValue;
        // Once every shown entry has settled, results are persisted by flagging the file.
        if (!mbHasDirtyEntries)
        {
            mbFileDirty = true;
        }
    }

    /// <summary>
    /// Picks one of three displays. A set failure reason shows the error in red with a refresh
    /// icon. A finished, clean update shows mode, players and ping. Anything else shows a yellow
    /// "Refreshing..." text with no ping icon.
    /// </summary>
    void UpdateEntry(EntryScriptLink entry, ServerManagementEntry serverEntry) {
        
        if (serverEntry.mFailReason != null)
        {
            entry.ErrorMessage_Label.text = string.Format("[{1}]{0}", serverEntry.mFailReason, FAILURE_COLOR);
            entry.Name_Label.text = serverEntry.mName;
            if (mbDisplayHostname)
            {
                entry.HostAddress_Label.text = serverEntry.mHostAddress;
            }
            else {
                entry.HostAddress_Label.text = "-";
            }
            entry.CurrentStatus_Label.text = string.Empty;
            entry.Players_Label.text = string.Empty;
            entry.Ping_Label.text = string.Empty;
            entry.Hourglass.cachedGameObject.SetActive(false);
            entry.Refresh.cachedGameObject.SetActive(true);
			entry.PingGreen.cachedGameObject.SetActive(false);
			entry.PingYellow.cachedGameObject.SetActive(false);
			entry.PingOrange.cachedGameObject.SetActive(false);
			entry.PingRed.cachedGameObject.SetActive(false);
            // Returns early so the shared hourglass and refresh toggles at the end don't override
            // the failure state.
            return;
        } else if (serverEntry.mHadInitialUpdate && !serverEntry.mDirty) {
            entry.ErrorMessage_Label.text = string.Empty;
            entry.Name_Label.text = serverEntry.mName;
            if (mbDisplayHostname)
            {
                entry.HostAddress_Label.text = serverEntry.mHostAddress;
            }
            else
            {
                entry.HostAddress_Label.text = "-";
            }
            // Other game modes leave the status label with whatever text it had before.
            if (serverEntry.mGameMode == eGameMode.eSurvival)
            {
                entry.CurrentStatus_Label.text = "Survival";
            }
            if (serverEntry.mGameMode == eGameMode.eCreative)
            {
                entry.CurrentStatus_Label.text = "Creative";
            }
            entry.Players_Label.text = string.Format("{0} / {1}", serverEntry.mCurrentPlayers, serverEntry.mMaxPlayers);
            // mAverageRoundtripTime is in seconds; 0.12 becomes "120 ms" and lights the yellow
            // icon.
            entry.Ping_Label.text = string.Format("{0:F0} ms", serverEntry.mAverageRoundtripTime * 1000.0f);
            float pingMilliseconds = serverEntry.mAverageRoundtripTime * 1000.0f;
            if (pingMilliseconds < PING_LOW)
            {
                entry.PingGreen.cachedGameObject.SetActive(true);
                entry.PingYellow.cachedGameObject.SetActive(false);
                entry.PingOrange.cachedGameObject.SetActive(false);
                entry.PingRed.cachedGameObject.SetActive(false);
            }
            else if (pingMilliseconds < PING_MEDIUM)
            {
                entry.PingGreen.cachedGameObject.SetActive(false);
                entry.PingYellow.cachedGameObject.SetActive(true);
                entry.PingOrange.cachedGameObject.SetActive(false);
                entry.PingRed.cachedGameObject.SetActive(false);
            }
            else if (pingMilliseconds < PING_HIGH)
            {
                entry.PingGreen.cachedGameObject.SetActive(false);
                entry.PingYellow.cachedGameObject.SetActive(false);
                entry.PingOrange.cachedGameObject.SetActive(true);
                entry.PingRed.cachedGameObject.SetActive(false);
            }
            else
            {
                entry.PingGreen.cachedGameObject.SetActive(false);
                entry.PingYellow.cachedGameObject.SetActive(false);
                entry.PingOrange.cachedGameObject.SetActive(false);
                entry.PingRed.cachedGameObject.SetActive(true);
            }
        } else {
            entry.Name_Label.text = serverEntry.mName;
            if (mbDisplayHostname)
            {
                entry.HostAddress_Label.text = serverEntry.mHostAddress;
            }
            else
            {
                entry.HostAddress_Label.text = "-";
            }
            entry.CurrentStatus_Label.text = string.Empty;
            entry.Players_Label.text = string.Empty;
            entry.Ping_Label.text = string.Empty;
            entry.ErrorMessage_Label.text = string.Format("[{0}]Refreshing...", REFRESH_COLOR);
            entry.PingGreen.cachedGameObject.SetActive(false);
            entry.PingYellow.cachedGameObject.SetActive(false);
            entry.PingOrange.cachedGameObject.SetActive(false);
            entry.PingRed.cachedGameObject.SetActive(false);
        }
        // A dirty entry shows the hourglass, and a settled one shows the refresh icon so it can be
        // clicked again.
        entry.Hourglass.cachedGameObject.SetActive(serverEntry.mDirty );
        entry.Refresh.cachedGameObject.SetActive(!serverEntry.mDirty);

    }

    /// <summary>
    /// Shuts the network thread down when the panel is destroyed; nulling the field keeps a second
    /// call from cleaning up twice.
    /// </summary>
    void OnDestroy() {
        if (mNetworkThread != null) {
            mNetworkThread.CleanUp();
            mNetworkThread = null;
        }
    }

    /// <summary>
    /// Looks up one slot's widgets by name. Scene names count from 1, so index 0 maps to "Server
    /// Slot#1" and its "#1" children.
    /// </summary>
    public void FindEntry(GameObject source, EntryScriptLink link, int index)
    {
        Debug.Log("Indexing entry :" + (index + 1));
        GameObject go = FindChildren.FindChild(source, string.Format("Server Slot#{0}", index + 1));
        link.Highlight = FindChildren.FindChild(go, string.Format("Server_Slot#{0}_Highlight", index + 1)).GetComponent<UISprite>();

        link.Hourglass = FindChildren.FindChild(go, string.Format("Browse_Server#{0}_Hourglass", index + 1)).GetComponent<UISprite>();
        link.Refresh = FindChildren.FindChild(go, string.Format("Browse_Server#{0}_Refresh", index + 1)).GetComponent<UISprite>();
        
        
        link.PingGreen = FindChildren.FindChild(go, string.Format("Browse_Server#{0}_PingGreen", index + 1)).GetComponent<UISprite>();
        link.PingYellow = FindChildren.FindChild(go, string.Format("Browse_Server#{0}_PingYellow", index + 1)).GetComponent<UISprite>();
        link.PingOrange = FindChildren.FindChild(go, string.Format("Browse_Server#{0}_PingOrange", index + 1)).GetComponent<UISprite>();
        link.PingRed = FindChildren.FindChild(go, string.Format("Browse_Server#{0}_PingRed", index + 1)).GetComponent<UISprite>();

        link.ErrorMessage_Label = FindChildren.FindChild(go, string.Format("Browse_Server_Server#{0}_ErrorMessage_Label", index + 1)).GetComponent<UILabel>();
        link.Name_Label = FindChildren.FindChild(go, string.Format("Browse_Server_Server#{0}_Name_Label", index + 1)).GetComponent<UILabel>();
        link.HostAddress_Label = FindChildren.FindChild(go, string.Format("Browse_Server_Server#{0}_HostAddress_Label", index + 1)).GetComponent<UILabel>();
        link.CurrentStatus_Label = FindChildren.FindChild(go, string.Format("Browse_Server_Server#{0}_CurrentStatus_Label", index + 1)).GetComponent<UILabel>();
        link.Players_Label = FindChildren.FindChild(go, string.Format("Browse_Server_Server#{0}_Players_Label", index + 1)).GetComponent<UILabel>();
        link.Ping_Label = FindChildren.FindChild(go, string.Format("Browse_Server_Server#{0}_Ping_Label", index + 1)).GetComponent<UILabel>();
        
    }

    /// <summary>
    /// Clears any selection, loads on first use, then redraws paging and slots. Showing the page
    /// also queues any entry that never had an initial update.
    /// </summary>
    public void Show() {
        this.gameObject.SetActive(true);
        SetHighlight(-1);
        if (!mbLoadedEntries)
        {
            Load();
        }
        UpdatePageControls();
        UpdateCurrentPage();
        // fillAmount 0 leaves the checkbox highlight empty when hostnames are shown, and 1 fills
        // it when they are hidden.
        Server_Management_CheckboxHighlight.fillAmount = mbDisplayHostname ? 0 : 1;
    }

    /// <summary>
    /// Mod settings live on the entries, so any change to them is written out right away.
    /// </summary>
    public void ModSettingsUpdated() {
        Save();
    }

    public void Hide()
    {
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Called back with an address typed into the connection panel. editIndex -1 appends a new
    /// entry, which is queued when the page redraws. Any other value is a list index whose host is
    /// replaced and refreshed.
    /// </summary>
    public void HostnameEntered(string target,  int editIndex)
    {
        if (editIndex == -1)
        {
            ServerManagementEntry newEntry = new ServerManagementEntry();
            newEntry.mHostAddress = target;
            serverEntries.Add(newEntry);

            UpdatePageControls();
            UpdateCurrentPage();
        }
        else {
            ServerManagementEntry existingEntry = serverEntries[editIndex];
            existingEntry.mHostAddress = target;
            // RefreshServer wants a slot on the current page, so the list index is converted; with
            // index 14 on page 1 this gives slot 2.
            RefreshServer(editIndex - currentPage*ENTRY_COUNT);
        }
        mbFileDirty = true;
    }

    /// <summary>
    /// Receives widget names from the UI, plus the Back name from Update on Escape, and chooses an
    /// action by prefix, suffix or exact match.
    /// </summary>
    void ButtonClicked(string name)
    {
        Debug.Log("clicked on: " + name);
        if (name.StartsWith(SERVER_SLOT_START))
        {
            if (name.EndsWith(SERVER_SLOT_END))
            {
                // For "Server_Slot#3_Background", GetIndex returns 2, the third slot.
                int index = GetIndex(name, SERVER_SLOT_START, SERVER_SLOT_END);
                SetHighlight(index);
            }
        }
        else if (name.StartsWith(REFRESH_ICON_START))
        {
            if (name.EndsWith(REFRESH_ICON_END))
            {
                int index = GetIndex(name, REFRESH_ICON_START, REFRESH_ICON_END);
                RefreshServer(index);
            }
        }
        else if (name.Equals("Server_Management_Back_Button"))
        {
            MainMenuCamScript.meNextOption = MainMenuCamScript.eOptions.StartMenu;
            Hide();            
        }
        else if (name.Equals("Server_Management_Page_Left_Arrow"))
        {
            // The arrows exist only where another page lies that way, since UpdatePageControls
            // hides them at either end.
            currentPage--;
            UpdatePageControls();
            UpdateCurrentPage();
            SetHighlight(-1);
        }
        else if (name.Equals("Server_Management_Page_Right_Arrow"))
        {
            currentPage++;
            UpdatePageControls();
            UpdateCurrentPage();
            SetHighlight(-1);
        }
        else if (name.Equals("Server_Management_AddNew_Button"))
        {
            // "ADD" with index -1 makes HostnameEntered append a new entry.
            MainMenuCamScript.instance.NetworkConnectionPanel.Show(string.Empty, "ADD", -1);
        }
        else if (name.Equals("Server_Management_Edit_Button"))
        {
            if (currentHighlight != -1)
            {
                // Turns the highlighted slot into a list index; slot 4 on page 2 is 2 * 12 + 4 =
                // 28.
                int absoluteIndex = currentPage * ENTRY_COUNT + currentHighlight;
                ServerManagementEntry entry = serverEntries[absoluteIndex];
                MainMenuCamScript.instance.NetworkConnectionPanel.Show(entry.mHostAddress, "UPDATE", absoluteIndex);
            }
        }
        else if (name.Equals("Server_Management_Delete_Button"))
        {
            if (currentHighlight != -1)
            {
                int absoluteIndex = currentPage * ENTRY_COUNT + currentHighlight;
                // Later entries shift up one place, so the page is redrawn and the selection
                // cleared.
                serverEntries.RemoveAt(absoluteIndex);
                mbFileDirty = true;
                UpdatePageControls();
                UpdateCurrentPage();
                SetHighlight(-1);
            }
        }
        else if (name.Equals("Server_Management_Join_Button"))
        {
            if (currentHighlight != -1)
            {
                int absoluteIndex = currentPage * ENTRY_COUNT + currentHighlight;
                ServerManagementEntry entry = serverEntries[absoluteIndex];
                string host = entry.mHostAddress;
                // The entry's client mod settings are handed over before the client starts
                // connecting.
                PersistentSettings.ClientModSettings = entry.mClientModSettings; 
                Debug.Log("join host: " + host);
                WorldScript.mbIsServer = false;
                WorldScript.mbHasPlayer = true;
                WorldLoadState.State = WorldLoadStateEnum.ConnectingToServer;
                PersistentSettings.CameFromFrontEnd = true;
                NetworkManager.instance.mServerCommand = host;
                NetworkManager.instance.StartClient();
                // Stores the joined host as the last address and marks settings for saving only
                // when the host differs.
                if (!MainMenuCamScript.LastNetworkAddress.Equals(host))
                {
                    MainMenuCamScript.LastNetworkAddress = host;
                    PersistentSettings.mbSettingsDirty = true;
                }
                MainMenuCamScript.mbShowNetworkInformationPanel = true;
                Hide();
            }
        }
        else if (name.Equals("Server_Management_Mod_Button"))
        {
            if (currentHighlight != -1)
            {
                int absoluteIndex = currentPage * ENTRY_COUNT + currentHighlight;
                ServerManagementEntry entry = serverEntries[absoluteIndex];
                // Makes sure the mod panel has a client settings object it can edit in place on
                // this entry.
                if (entry.mClientModSettings == null) {
                    entry.mClientModSettings = new ModSettings();
                }
                Hide();
                MainMenuCamScript.instance.ModManagementPanel.Show(true, entry.mServerModSettings, entry.mClientModSettings);
            }
        }
        else if (name.Equals("Server_Management_CheckboxHighlight"))
        {
            // Toggles hostname display, marks settings dirty and redraws the page to use the new
            // choice.
            mbDisplayHostname = !mbDisplayHostname;
            PersistentSettings.mbSettingsDirty = true;
            Server_Management_CheckboxHighlight.fillAmount = mbDisplayHostname ? 0 : 1;
            UpdateCurrentPage();
        }
    }

    /// <summary>
    /// Uses ceiling division with a floor of one: 25 entries give 2 full pages plus 1 for the
    /// remainder, making 3, and 0 entries still show "1 / 1".
    /// </summary>
    void UpdatePageControls()
    {
        maxPages = serverEntries.Count / ENTRY_COUNT;
        if (serverEntries.Count % ENTRY_COUNT > 0) {
            maxPages++;
        }
        if (maxPages == 0)
        {
            maxPages = 1;
        }
        Server_Management_Page_Label.text = string.Format("{0} / {1}", currentPage + 1, maxPages);
        Server_Management_Page_Left_Arrow.cachedGameObject.SetActive(currentPage > 0);
        Server_Management_Page_Right_Arrow.cachedGameObject.SetActive(currentPage + 1 < maxPages); 
    }

    /// <summary>
    /// Fills slots from the current page and queues any entry lacking an initial update, then
    /// blanks slots past the end of the list.
    /// </summary>
    void UpdateCurrentPage()
    {
        int startindex = currentPage * ENTRY_COUNT;

        int ii = 0;
        for (; ii < ENTRY_COUNT; ii++)
        {
            if (ii + startindex >= serverEntries.Count) {
                break;
            }
            EntryScriptLink link = displayEntries[ii];
            ServerManagementEntry entry = serverEntries[startindex+ii];
            if (!entry.mHadInitialUpdate)
            {
                mNetworkThread.QueueUpdate(entry);
                mbHasDirtyEntries = true;
            }
            UpdateEntry(link, entry);
        }
        // Clear out remaining slots.
        for (; ii < ENTRY_COUNT; ii++)
        {
            EntryScriptLink link = displayEntries[ii];
            link.ErrorMessage_Label.text = string.Empty;
            link.Name_Label.text = string.Empty;
            link.HostAddress_Label.text = string.Empty;
            link.CurrentStatus_Label.text = string.Empty;
            link.Players_Label.text = string.Empty;
            link.Ping_Label.text = string.Empty;

            link.Hourglass.cachedGameObject.SetActive(false);
            link.Refresh.cachedGameObject.SetActive(false);
			link.PingGreen.cachedGameObject.SetActive(false);
			link.PingYellow.cachedGameObject.SetActive(false);
			link.PingOrange.cachedGameObject.SetActive(false);
			link.PingRed.cachedGameObject.SetActive(false);
		}
    }

    /// <summary>
    /// An index past the list end, as with an empty slot, becomes -1. Only the chosen slot's
    /// highlight stays on, and the edit, delete, join and mod buttons appear only with a selection.
    /// </summary>
    void SetHighlight(int index)
    {
        if (currentPage * ENTRY_COUNT + index >= serverEntries.Count)
        {
            index = -1;
        }
        currentHighlight = index;
        Server_Management_Edit_Button.cachedGameObject.SetActive(currentHighlight != -1);
        Server_Management_Delete_Button.cachedGameObject.SetActive(currentHighlight != -1);
        Server_Management_Join_Button.cachedGameObject.SetActive(currentHighlight != -1);
        Server_Management_Mods_Button.cachedGameObject.SetActive(currentHighlight != -1);
        for (int ii = 0; ii < ENTRY_COUNT; ii++ ) {
            
            EntryScriptLink link = displayEntries[ii];
            link.Highlight.cachedGameObject.SetActive(ii==index);
        }
    }

    /// <summary>
    /// Takes a slot index on the current page, queues its entry for a network update and shows the
    /// hourglass at once. Clicks on empty slots are ignored.
    /// </summary>
    void RefreshServer(int index) {
        if (currentPage * ENTRY_COUNT + index >= serverEntries.Count)
        {
            return;
        }
        ServerManagementEntry serverEntry = serverEntries[currentPage * ENTRY_COUNT + index];
        EntryScriptLink link = displayEntries[index];
        
        mNetworkThread.QueueUpdate(serverEntry);
        mbHasDirtyEntries = true;

        link.Hourglass.cachedGameObject.SetActive(true);
        link.Refresh.cachedGameObject.SetActive(false);
        link.ErrorMessage_Label.text = string.Format("[{0}]Refreshing...",REFRESH_COLOR);
    }

    /// <summary>
    /// Parses the text between prefix and suffix and makes it zero-based. With "Browse_Server#" and
    /// "_Refresh", "Browse_Server#12_Refresh" gives 11. Text that is not a number makes int.Parse
    /// throw.
    /// </summary>
    public static int GetIndex(string name, string start, string end)
    {
        return int.Parse(name.Substring(start.Length, name.Length - start.Length - end.Length))-1;
    }

    /// <summary>
    /// Replaces the in-memory list with the entries in ServerList.xml, copying name, host and
    /// client mod settings into runtime entries. A missing file leaves the list empty.
    /// </summary>
    public void Load()
    {
        string path = Application.persistentDataPath + Path.DirectorySeparatorChar + SERVERLIST_FILE;
        serverEntries.Clear();
        try
        {
            if (File.Exists(path))
            {
                List<ServerManagementEntryDisk> diskEntries = XMLParser.ReadXML(path, typeof(List<ServerManagementEntryDisk>)) as List<ServerManagementEntryDisk>;
                for (int ii = 0; ii < diskEntries.Count; ii++)
                {
                    ServerManagementEntryDisk diskEntry = diskEntries[ii];
                    ServerManagementEntry runtimeEntry = new ServerManagementEntry();
                    runtimeEntry.mName = diskEntry.Name;
                    runtimeEntry.mHostAddress = diskEntry.Host;
                    runtimeEntry.mClientModSettings = diskEntry.ClientModSettings;
                    serverEntries.Add(runtimeEntry);
                }
                Debug.Log("Read " + serverEntries.Count + " ServerList XML entries");
            }
        }
        catch (System.Exception)
        {
            Debug.LogError("Failed to read ServerList.XML!");
            Save();
        }
        // The list now matches disk, so nothing needs saving until the next change.
        mbLoadedEntries = true;
        mbFileDirty = false;
    }

    /// <summary>
    /// Writes name, host and client mod settings for every entry, in list order. Runtime status
    /// such as ping is never saved.
    /// </summary>
    public void Save()
    {
        string path = Application.persistentDataPath + Path.DirectorySeparatorChar + SERVERLIST_FILE;
        List<ServerManagementEntryDisk> serializedEntries = new List<ServerManagementEntryDisk>();
        for (int ii = 0; ii < serverEntries.Count; ii++)
        {

            ServerManagementEntry runtimeEntry = serverEntries[ii];
            
            ServerManagementEntryDisk serializedEntry = new ServerManagementEntryDisk();
            serializedEntry.Name = runtimeEntry.mName;
            serializedEntry.Host = runtimeEntry.mHostAddress;
            serializedEntry.ClientModSettings = runtimeEntry.mClientModSettings;
            serializedEntries.Add(serializedEntry);
        }

        XMLParser.SaveXML(serializedEntries, typeof(List<ServerManagementEntryDisk>), path);
        Debug.Log("Wrote ServerList XML file");
        mbFileDirty = false;
    }
}
