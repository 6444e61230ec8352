/*
 * Host-side multiplayer panel with pages for server settings, connected players, the ban list and
 * the whitelist, plus a permissions tab that only toggles its button sprite. Start looks up every
 * label and highlight sprite by child name once, then hides the pages and the panel. Show and
 * ShowTab choose which page is active. Each frame, Update refreshes only the current page from
 * NetworkManager state, paging through lists ten or eight rows at a time. Clicks arrive by name in
 * ButtonClicked, which handles tab switches and then passes the name to the current tab's handler.
 * Those handlers act on the row stored by the highlight setters plus the current page offset.
 */
using UnityEngine;
using System;

public class MultiplayerHostPanelScript : MonoBehaviour
{
	public enum Tabs
	{
		Settings,
		Players,
		Blacklist,
		Whitelist,
		/// <summary>
		/// Permissions has no page holder, so selecting it only shows its button sprite and leaves
		/// every page hidden.
		/// </summary>
		Permissions
	}

	/// <summary>
	/// Page roots, one per tab except Permissions; ShowTab keeps at most one of them active.
	/// </summary>
	public GameObject Hosting_Settings_Elements_Holder;
	public GameObject Hosting_Players_Elements_Holder;
	public GameObject Hosting_Blacklist_Elements_Holder;
	public GameObject Hosting_Whitelist_Elements_Holder;

	/// <summary>
	/// Button sprites that ShowTab shows only while their own tab is current.
	/// </summary>
	public UISprite Multiplayer_Hosting_Settings_Button;
	public UISprite Multiplayer_Hosting_Players_Button;
	public UISprite Multiplayer_Hosting_Blacklist_Button;
	public UISprite Multiplayer_Hosting_Whitelist_Button;
	public UISprite Multiplayer_Hosting_BuildPermission_Button;

	//settings
	UILabel Hosting_Settings_CurrentIP_Label;
	UILabel Hosting_Settings_Port_Label;
	UILabel Hosting_Settings_MaxPlayers_Label;
	UILabel Hosting_Settings_ServerStats_Top_Label;
	UILabel Hosting_Settings_ServerStats_Label;

	//players
	public const int PLAYER_LINE_COUNT = 10;
	/// <summary>
	/// Start fills these by building child names from the row count, so the scene needs children
	/// numbered 1 through PLAYER_LINE_COUNT.
	/// </summary>
	UILabel[] Hosting_Players_Playernames;
	UISprite[] Hosting_Players_Highlights;
	UILabel[] Hosting_Players_PlayerPings;
	/// <summary>
	/// Zero-based page on the players tab; row 0 of page 0 always shows the local host.
	/// </summary>
	int currentPlayerPage;
	/// <summary>
	/// -1 means no row selected; otherwise a row on the current page, 0 to 9.
	/// </summary>
	int currentPlayerHighlight = -1;

	//blacklist
	public const int BLACKLIST_LINE_COUNT = 10;
	UILabel[] Hosting_Blacklist_Playernames;
	UISprite[] Hosting_Blacklist_Highlights;
	int currentBlacklistPage;
	int currentBlacklistHighlight = -1;

	//whitelist
	public const int WHITELIST_LINE_COUNT = 8;
	/// <summary>
	/// Text input for adding a single-access name; its placeholder text is restored after each
	/// submit.
	/// </summary>
	UILabel Hosting_Whitelist_AddPlayerLabel;
	UILabel[] Hosting_Whitelist_Playernames;
	UISprite[] Hosting_Whitelist_Highlights;
	int currentWhitelistPage;
	int currentWhitelistHighlight = -1;

	/// <summary>
	/// Kept while the panel is hidden, so Show reopens the last tab used.
	/// </summary>
	public Tabs mCurrentTab;

	/// <summary>
	/// Each page holder is switched on while its children are looked up and switched off
	/// afterwards, so every page starts hidden.
	/// </summary>
	void Start()
	{
		mCurrentTab = Tabs.Settings;

		Hosting_Settings_Elements_Holder.SetActive(true);
		{
			Hosting_Settings_CurrentIP_Label = (FindChildren.FindChild(Hosting_Settings_Elements_Holder, "Hosting_Settings_CurrentIP_Label").GetComponent<UILabel>());
			Hosting_Settings_Port_Label = (FindChildren.FindChild(Hosting_Settings_Elements_Holder, "Hosting_Settings_Port_Label").GetComponent<UILabel>());
			Hosting_Settings_MaxPlayers_Label = (FindChildren.FindChild(Hosting_Settings_Elements_Holder, "Hosting_Settings_MaxPlayers_Label").GetComponent<UILabel>());

			Hosting_Settings_ServerStats_Top_Label = (FindChildren.FindChild(Hosting_Settings_Elements_Holder, "Hosting_Settings_ServerStats_Top_Label").GetComponent<UILabel>());
			Hosting_Settings_ServerStats_Label = (FindChildren.FindChild(Hosting_Settings_Elements_Holder, "Hosting_Settings_ServerStats_Label").GetComponent<UILabel>());
		}
		Hosting_Settings_Elements_Holder.SetActive(false);

		Hosting_Players_Elements_Holder.SetActive(true);
		{
			Hosting_Players_Playernames = new UILabel[PLAYER_LINE_COUNT];
			Hosting_Players_Highlights = new UISprite[PLAYER_LINE_COUNT];
			Hosting_Players_PlayerPings = new UILabel[PLAYER_LINE_COUNT];
			for(int i = 0; i < PLAYER_LINE_COUNT; ++i)
			{
				// Child names are 1-based: row i is found as Hosting_Players_Playername(i+1), so
				// row 0 maps to Hosting_Players_Playername1.
				Hosting_Players_Playernames[i] = (FindChildren.FindChild(Hosting_Players_Elements_Holder, "Hosting_Players_Playername" + (i + 1)).GetComponent<UILabel>());
				Hosting_Players_Highlights[i] = (FindChildren.FindChild(Hosting_Players_Elements_Holder, "Hosting_Players_Highlight" + (i + 1)).GetComponent<UISprite>());
				Hosting_Players_PlayerPings[i] = (FindChildren.FindChild(Hosting_Players_Elements_Holder, "Hosting_Players_PlayerPing" + (i + 1)).GetComponent<UILabel>());
			}
		}
		Hosting_Players_Elements_Holder.SetActive(false);

		Hosting_Blacklist_Elements_Holder.SetActive(true);
		{
			Hosting_Blacklist_Playernames = new UILabel[BLACKLIST_LINE_COUNT];
			Hosting_Blacklist_Highlights = new UISprite[BLACKLIST_LINE_COUNT];
			for(int i = 0; i < BLACKLIST_LINE_COUNT; ++i)
			{
				Hosting_Blacklist_Playernames[i] = (FindChildren.FindChild(Hosting_Blacklist_Elements_Holder, "Hosting_Blacklist_Playername" + (i + 1)).GetComponent<UILabel>());
				Hosting_Blacklist_Highlights[i] = (FindChildren.FindChild(Hosting_Blacklist_Elements_Holder, "Hosting_Blacklist_Highlight" + (i + 1)).GetComponent<UISprite>());
			}
		}
		Hosting_Blacklist_Elements_Holder.SetActive(false);

		Hosting_Whitelist_Elements_Holder.SetActive(true);
		{
			Hosting_Whitelist_AddPlayerLabel = (FindChildren.FindChild(Hosting_Whitelist_Elements_Holder, "Hosting_Whitelist_AddPlayerLabel").GetComponent<UILabel>());
			{
				Hosting_Whitelist_AddPlayerLabel.text = "Enter steam display name here";
			}

			Hosting_Whitelist_Playernames = new UILabel[WHITELIST_LINE_COUNT];
			Hosting_Whitelist_Highlights = new UISprite[WHITELIST_LINE_COUNT];
			for(int i = 0; i < WHITELIST_LINE_COUNT; ++i)
			{
				Hosting_Whitelist_Playernames[i] = (FindChildren.FindChild(Hosting_Whitelist_Elements_Holder, "Hosting_Whitelist_Playername" + (i + 1)).GetComponent<UILabel>());
				Hosting_Whitelist_Highlights[i] = (FindChildren.FindChild(Hosting_Whitelist_Elements_Holder, "Hosting_Whitelist_Highlight" + (i + 1)).GetComponent<UISprite>());
			}
		}
		Hosting_Whitelist_Elements_Holder.SetActive(false);

		// The panel itself stays hidden until Show is called.
		gameObject.SetActive(false);
	}

	void Update()
	{
		// Permissions has no case, so nothing is refreshed while it is the current tab.
		switch(mCurrentTab)
		{
		case Tabs.Settings:
			UpdateSettings();
			break;
		case Tabs.Players:
			UpdatePlayers();
			break;
		case Tabs.Blacklist:
			UpdateBlacklist();
			break;
		case Tabs.Whitelist:
			UpdateWhitelist();
			break;
		}
	}

	/// <summary>
	/// Returns early until a server thread exists; the other labels are rewritten only when their
	/// text differs from the value to show.
	/// </summary>
	void UpdateSettings()
	{
		if(NetworkManager.instance.mServerThread == null)
			return;
		{
			Hosting_Settings_CurrentIP_Label.text = PersistentSettings.IPAddress;
			if(!Hosting_Settings_CurrentIP_Label.text.Equals(PersistentSettings.IPAddress))
				Hosting_Settings_CurrentIP_Label.text = PersistentSettings.IPAddress;
		}
		{
			// The port shown is the GAME_PORT constant, not a per-session value.
			var port = NetworkServerThread.GAME_PORT.ToString();
			if(!Hosting_Settings_Port_Label.text.Equals(port))
				Hosting_Settings_Port_Label.text = port;
		}
		{
			var maxplayers = NetworkManager.instance.mServerThread.mnMaxPlayerCount.ToString();
			if(!Hosting_Settings_MaxPlayers_Label.text.Equals(maxplayers))
				Hosting_Settings_MaxPlayers_Label.text = maxplayers;
		}
		if(!Hosting_Settings_ServerStats_Top_Label.text.Equals(NetworkManager.ConnectionStatusMessage))
			Hosting_Settings_ServerStats_Top_Label.text = NetworkManager.ConnectionStatusMessage;
		if(!Hosting_Settings_ServerStats_Label.text.Equals(NetworkManager.ConnectionInfoMessage))
			Hosting_Settings_ServerStats_Label.text = NetworkManager.ConnectionInfoMessage;
	}

	/// <summary>
	/// Fills the ten player rows for the current page and clears the rest. On page 0 the local
	/// player takes row 0 with a fixed ping, and connections fill from row 1. Connections lacking
	/// either a player or a network connection are skipped and not counted.
	/// </summary>
	void UpdatePlayers()
	{
		var startIndex = PLAYER_LINE_COUNT * currentPlayerPage;
		var playerCount = 0;
		var playerIndex = 0;
		//	0 can't be shown, so if we're on the first page, always show us
		if(currentPlayerPage == 0)
		{
			Hosting_Players_Playernames[(0)].text = WorldScript.mLocalPlayer.mUserName;
			Hosting_Players_PlayerPings[(0)].text = "0 ms";

			++playerCount;
			++playerIndex;
		}
		var connections = NetworkManager.instance.mServerThread.GetConnections();
		try
		{
			for(var i = 0; i < connections.Count; ++i)
			{
				var connection = connections[i];
				if(connection.mPlayer != null && connection.mConnection != null)
				{
					++playerCount;
					if(playerCount < startIndex)
						continue;
					Hosting_Players_Playernames[(playerIndex)].text = connection.mPlayer.mUserName;
					// The round-trip time is scaled by 1000 and printed without decimals, so
					// 0.0423 becomes "42 ms".
					Hosting_Players_PlayerPings[(playerIndex)].text = string.Format("{0:F0} ms", connection.mConnection.AverageRoundtripTime * 1000f);
					++playerIndex;
					if(playerIndex >= PLAYER_LINE_COUNT)
					{
						//	we've got a full page of players
						break;
					}
				}
			}
		}
		catch(Exception e)
		{
			// Any exception while reading connections ends the loop and is only logged; rows not
			// yet filled are still cleared below.
			Debug.LogWarning("Exception during player display, ignoring: " + e.Message);
		}
		if(playerIndex < PLAYER_LINE_COUNT)
		{
			for(;playerIndex < PLAYER_LINE_COUNT; ++playerIndex)
			{
				Hosting_Players_Playernames[(playerIndex)].text = string.Empty;
				Hosting_Players_PlayerPings[(playerIndex)].text = string.Empty;
			}
		}
	}

	/// <summary>
	/// Shows ban entries from index page*10 onward, ten at most, and blanks the remaining rows.
	/// With 13 bans, page 1 shows entries 10 to 12 in rows 0 to 2 and clears rows 3 to 9.
	/// </summary>
	void UpdateBlacklist()
	{
		var startIndex = BLACKLIST_LINE_COUNT * currentBlacklistPage;
		var index = 0;
		for(int i = 0; i < NetworkManager.instance.mBanListManager.mBanList.Count; ++i)
		{
			var banEntry = NetworkManager.instance.mBanListManager.mBanList[(i)];
			if(i < startIndex)
				continue;
			Hosting_Blacklist_Playernames[(index)].text = banEntry.UserName;
			++index;
			if(index >= BLACKLIST_LINE_COUNT)
				break;
		}
		if(index < BLACKLIST_LINE_COUNT)
		{
			for(;index < BLACKLIST_LINE_COUNT; ++index)
				Hosting_Blacklist_Playernames[(index)].text = string.Empty;
		}
	}

	/// <summary>
	/// Treats the whitelist followed by the single-access list as one combined list and shows eight
	/// entries from page*8 onward. With 5 whitelist entries on page 1 (start 8), every whitelist
	/// entry is skipped; single-access entries 0 to 2 are also skipped, since 5+i is below 8, and
	/// entry 3 lands in row 0.
	/// </summary>
	void UpdateWhitelist()
	{
		if(UICamera.selectedObject == Hosting_Whitelist_AddPlayerLabel.cachedGameObject)
		{
			MainMenuCamScript.mbEditingTextField = true;
		}
		var startIndex = WHITELIST_LINE_COUNT * currentWhitelistPage;
		var index = 0;
		for(int i = 0; i < NetworkManager.instance.mWhiteListManager.mWhiteList.Count; ++i)
		{
			var entry = NetworkManager.instance.mWhiteListManager.mWhiteList[(i)];
			if(i < startIndex)
				continue;
			Hosting_Whitelist_Playernames[(index)].text = entry.UserName;
			++index;
			if(index >= WHITELIST_LINE_COUNT)
				break;
		}
		var playerCount = NetworkManager.instance.mWhiteListManager.mWhiteList.Count;
		// The loop also stops straight away if whitelist entries have already filled all eight
		// rows.
		for(int i = 0; i < NetworkManager.instance.mWhiteListManager.mSingleAccessList.Count && index < WHITELIST_LINE_COUNT; ++i)
		{
			var entry = NetworkManager.instance.mWhiteListManager.mSingleAccessList[(i)];
			if(playerCount + i < startIndex)
				continue;
			Hosting_Whitelist_Playernames[(index)].text = entry;
			++index;
			if(index >= WHITELIST_LINE_COUNT)
				break;
		}
		if(index < WHITELIST_LINE_COUNT)
		{
			for(;index < WHITELIST_LINE_COUNT; ++index)
				Hosting_Whitelist_Playernames[(index)].text = string.Empty;
		}
	}

	/// <summary>
	/// Ends text editing, clears the UI selection and the Text rule that was added when the label
	/// was clicked, and restores the placeholder. Empty or null text adds nothing.
	/// </summary>
	public void OnSubmitWhitelist(string text)
	{
		Debug.Log("whitelist submit: " + text);
		UIManager.mbEditingTextField = false;
		UICamera.selectedObject = null;
		UIManager.RemoveUIRules("Text");

		Hosting_Whitelist_AddPlayerLabel.color = Color.white;
		Hosting_Whitelist_AddPlayerLabel.text = "Enter steam display name here";

		if(!string.IsNullOrEmpty(text))
			NetworkManager.instance.mWhiteListManager.SingleAccess(text);
	}

	/// <summary>
	/// Sets each holder and button sprite active only when it matches the new tab, so one page
	/// shows at a time, or none for Permissions.
	/// </summary>
	public void ShowTab(Tabs newTab)
	{
		mCurrentTab = newTab;

		Hosting_Settings_Elements_Holder.gameObject.SetActive(newTab == Tabs.Settings);
		Hosting_Players_Elements_Holder.gameObject.SetActive(newTab == Tabs.Players);
		Hosting_Blacklist_Elements_Holder.gameObject.SetActive(newTab == Tabs.Blacklist);
		Hosting_Whitelist_Elements_Holder.gameObject.SetActive(newTab == Tabs.Whitelist);

		Multiplayer_Hosting_Settings_Button.cachedGameObject.SetActive(newTab == Tabs.Settings);
		Multiplayer_Hosting_Players_Button.cachedGameObject.SetActive(newTab == Tabs.Players);
		Multiplayer_Hosting_Blacklist_Button.cachedGameObject.SetActive(newTab == Tabs.Blacklist);
		Multiplayer_Hosting_Whitelist_Button.cachedGameObject.SetActive(newTab == Tabs.Whitelist);
		Multiplayer_Hosting_BuildPermission_Button.cachedGameObject.SetActive(newTab == Tabs.Permissions);
	}

	/// <summary>
	/// Reactivates the panel on whichever tab was current when it was hidden.
	/// </summary>
	public void Show()
	{
		gameObject.SetActive(true);
		ShowTab(mCurrentTab);
	}

	public void Hide()
	{
		gameObject.SetActive(false);
	}

	/// <summary>
	/// A tab-button name switches tabs first. The same name then also goes to the new tab's
	/// handler, which ignores names it does not recognise. Settings and Permissions have no
	/// handler.
	/// </summary>
	void ButtonClicked(string name)
	{
		Debug.Log("clicked on " + name);

		if(name.Equals("Multiplayer_Hosting_Settings_Button_Off"))
		{
			ShowTab(Tabs.Settings);
		}
		else if(name.Equals("Multiplayer_Hosting_Players_Button_Off"))
		{
			ShowTab(Tabs.Players);
		}
		else if(name.Equals("Multiplayer_Hosting_Blacklist_Button_Off"))
		{
			ShowTab(Tabs.Blacklist);
		}
		else if(name.Equals("Multiplayer_Hosting_Whitelist_Button_Off"))
		{
			ShowTab(Tabs.Whitelist);
		}
		else if(name.Equals("Multiplayer_Hosting_BuildPermission_Button_Off"))
		{
			ShowTab(Tabs.Permissions);
		}

		switch(mCurrentTab)
		{
		case Tabs.Settings:
			break;
		case Tabs.Players:
			ButtonClickedPlayers(name);
			break;
		case Tabs.Blacklist:
			ButtonClickedBlacklist(name);
			break;
		case Tabs.Whitelist:
			ButtonClickedWhitelist(name);
			break;
		}
	}

	void ButtonClickedPlayers(string name)
	{
		var playerConnections = NetworkManager.instance.mServerThread.GetConnections();
		if(name.StartsWith("Hosting_Players_Highlight"))
		{
			// The row comes from the name's numeric suffix: Hosting_Players_Highlight3 selects row
			// 2.
			var highlightRow = int.Parse( name.Substring("Hosting_Players_Highlight".Length)) - 1;
			SetPlayerHighlight(highlightRow);		
		}
		if(name.Equals("Hosting_Players_PageUp_Button"))
		{
			if(currentPlayerPage > 0)
				currentPlayerPage--;
			// Changing page clears the selection, since the same row would point at a different
			// player.
			SetPlayerHighlight(-1);
		}
		if(name.Equals("Hosting_Players_PageDown_Button"))
		{
			var playerCount = 1;//start at 1 to count host player
			for(var i = 0; i < playerConnections.Count; ++i)
			{
				var connection = playerConnections[i];
				if(connection.mPlayer != null)
					++playerCount;
			}
			// Ceiling of players per page: 11 players gives 2 pages.
			var pageCount = playerCount /PLAYER_LINE_COUNT;
			if(playerCount % PLAYER_LINE_COUNT > 0)
				++pageCount;
			// With 10 players including the host there is one page, so page down does nothing on
			// page 0; an 11th player allows moving to page 1.
			if(currentPlayerPage < pageCount - 1)
				currentPlayerPage++;
			SetPlayerHighlight(-1);
		}
		if(name.Equals("Hosting_Ban_Button"))
		{
			// Position in the whole player list across pages: highlight 2 on page 1 gives 12.
			// Position 0 is the local host and cannot be banned. The search below counts only
			// connections that have a player, starting at 1.
			var selectedPlayer = currentPlayerHighlight + currentPlayerPage * PLAYER_LINE_COUNT;
			if(currentPlayerHighlight >= 0 && selectedPlayer > 0)
			{
				var findPlayer = 1;
				Player playerToBan = null;
				for(var i = 0; i < playerConnections.Count; ++i)
				{
					var connection = playerConnections[i];
					if(connection.mPlayer != null)
					{
						if(findPlayer == selectedPlayer)
						{
							playerToBan = connection.mPlayer;
							break;
						}
						++findPlayer;
					}
				}
				if(playerToBan != null)
				{
					NetworkManager.instance.mBanListManager.BanPlayer(playerToBan);
					// The player's own connection is kicked after the ban is stored.
					NetworkManager.instance.mServerThread.KickPlayer(playerToBan.mConnection, "Banned");
					SetPlayerHighlight(-1);
				}
			}
		}
		else if(name.Equals("Hosting_Kick_Button"))
		{
			var selectedPlayer = currentPlayerHighlight + currentPlayerPage * PLAYER_LINE_COUNT;
			// Same position rule as banning: the host at position 0 is never kicked.
			if(currentPlayerHighlight >= 0 && selectedPlayer > 0)
			{
				var findPlayer = 1;
				Player playerToKick = null;
				for(var i = 0; i < playerConnections.Count; ++i)
				{
					var connection = playerConnections[i];
					if(connection.mPlayer != null)
					{
						if(findPlayer == selectedPlayer)
						{
							playerToKick = connection.mPlayer;
							break;
						}
						++findPlayer;
					}
				}
				if(playerToKick != null)
				{
					NetworkManager.instance.mServerThread.KickPlayer(playerToKick.mConnection, "Kicked");
					SetPlayerHighlight(-1);
				}
			}
		}
	}

	void ButtonClickedBlacklist(string name)
	{
		if(name.StartsWith("Hosting_Blacklist_Highlight"))
		{
			var highlightRow = int.Parse( name.Substring("Hosting_Blacklist_Highlight".Length)) - 1;
			SetBlacklistHighlight(highlightRow);		
		}
		if(name.Equals("Hosting_Blacklist_PageUp_Button"))
		{
			if(currentBlacklistPage > 0)
				currentBlacklistPage--;
			SetBlacklistHighlight(-1);
		}
		if(name.Equals("Hosting_Blacklist_PageDown_Button"))
		{
			var count = NetworkManager.instance.mBanListManager.mBanList.Count;
			var pageCount = count / BLACKLIST_LINE_COUNT;
			if(count % BLACKLIST_LINE_COUNT > 0)
				++pageCount;
			if(currentBlacklistPage < pageCount - 1)
				currentBlacklistPage++;
			SetBlacklistHighlight(-1);
		}
		if(name.Equals("Hosting_LiftBan_Button"))
		{
			var selectedBan = currentBlacklistHighlight + currentBlacklistPage * BLACKLIST_LINE_COUNT;
			// Highlight plus page offset indexes the ban list directly; a blank row past the end
			// of the list does nothing.
			if(currentBlacklistHighlight >= 0 && selectedBan < NetworkManager.instance.mBanListManager.mBanList.Count)
			{
				var banEntryToDelete = NetworkManager.instance.mBanListManager.mBanList[(selectedBan)];
				// The entry is removed by its user ID, not by the name shown in the row.
				NetworkManager.instance.mBanListManager.UnbanPlayer(banEntryToDelete.UserID);
				SetBlacklistHighlight(-1);
			}
		}
	}

	void ButtonClickedWhitelist(string name)
	{
		if(name.StartsWith("Hosting_Whitelist_Highlight"))
		{
			var highlightRow = int.Parse( name.Substring("Hosting_Whitelist_Highlight".Length)) - 1;
			SetWhitelistHighlight(highlightRow);		
		}
		if(name.Equals("Hosting_Whitelist_PageUp_Button"))
		{
			if(currentWhitelistPage > 0)
				currentWhitelistPage--;
			SetWhitelistHighlight(-1);
		}
		if(name.Equals("Hosting_Whitelist_PageDown_Button"))
		{
			// Page count uses the combined length of both lists, matching how UpdateWhitelist lays
			// the rows out.
			var count = NetworkManager.instance.mWhiteListManager.mWhiteList.Count + NetworkManager.instance.mWhiteListManager.mSingleAccessList.Count;
			var pageCount = count / WHITELIST_LINE_COUNT;
			if(count % WHITELIST_LINE_COUNT > 0)
				++pageCount;
			if(currentWhitelistPage < pageCount - 1)
				currentWhitelistPage++;
			SetWhitelistHighlight(-1);
		}
		if(name.Equals("Hosting_Whitelist_AddPlayerLabel"))
		{
			// Clicking the add-name label starts text editing and adds the Text UI rule that
			// OnSubmitWhitelist later removes.
			UIManager.mbEditingTextField = true;
			UIManager.AddUIRules("Text", UIRules.HideCursor);
		}
		if(name.Equals("Hosting_Remove_Button"))
		{
			// Index into the combined list. Positions below the whitelist count remove a whitelist
			// entry by user ID. Higher positions are shifted down by that count and remove a
			// single-access name; with 5 whitelist entries, combined index 7 removes single-access
			// entry 2.
			var selectedEntry = currentWhitelistHighlight + currentWhitelistPage * WHITELIST_LINE_COUNT;
			if(currentWhitelistHighlight >= 0)
			{
				if(selectedEntry < NetworkManager.instance.mWhiteListManager.mWhiteList.Count)
				{
					var entry = NetworkManager.instance.mWhiteListManager.mWhiteList[(selectedEntry)];
					NetworkManager.instance.mWhiteListManager.RemoveWhiteList(entry.UserID);
					SetWhitelistHighlight(-1);
				}
				else 
				{
					selectedEntry -= NetworkManager.instance.mWhiteListManager.mWhiteList.Count;
					if(selectedEntry < NetworkManager.instance.mWhiteListManager.mSingleAccessList.Count)
					{
						var entry = NetworkManager.instance.mWhiteListManager.mSingleAccessList[(selectedEntry)];
						NetworkManager.instance.mWhiteListManager.RemoveSingleAccess(entry);
						SetWhitelistHighlight(-1);
					}
				}
			}
		}
	}

	/// <summary>
	/// Stores the selected row and fills only that row's highlight sprite; -1 clears every
	/// highlight. The blacklist and whitelist setters work the same way.
	/// </summary>
	void SetPlayerHighlight(int index)
	{
		currentPlayerHighlight = index;
		for(int i = 0; i < PLAYER_LINE_COUNT; ++i)
			Hosting_Players_Highlights[(i)].fillAmount = ((i == index) ? 1 : 0);
	}

	void SetBlacklistHighlight(int index)
	{
		currentBlacklistHighlight = index;
		for(int i = 0; i < BLACKLIST_LINE_COUNT; ++i)
			Hosting_Blacklist_Highlights[(i)].fillAmount = ((i == index) ? 1 : 0);
	}

	void SetWhitelistHighlight(int index)
	{
		currentWhitelistHighlight = index;
		for(int i = 0; i < WHITELIST_LINE_COUNT; ++i)
			Hosting_Whitelist_Highlights[(i)].fillAmount = ((i == index) ? 1 : 0);
	}
}
