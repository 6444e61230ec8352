using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the server browser panel. Buttons report their names through ButtonClicked, which switches
/// the server-type tab, cycles the game mode, access permission and page, or hands off to the
/// connection panel on Join. UpdateLabels redraws the tab highlights and filter labels from the
/// current fields. Awake publishes a static instance.
/// </summary>
public class ServerBrowserPanelScript : MonoBehaviour
{
	public enum eServerType
	{
		Internet,
		LAN,
		Friends,
		Favorites
	}

	public const int ENTRY_COUNT = 15;

	public static ServerBrowserPanelScript instance = null;

	public List<ServerBrowserPanelEntryScript> entries;

	public UISprite previousPageSprite;

	public UISprite nextPageSprite;

	public UILabel pageLabel;

	public UISprite internetButton;

	public UISprite LANButton;

	public UISprite friendsButton;

	public UISprite historyButton;

	public UISprite joinButton;

	public UILabel accessTypeLabel;

	public UILabel gameModeLabel;

	public UILabel serverTypeLabel;

	public UILabel serverInfoLabel;

	/// <summary>
	/// Zero-based current and last page indexes; pageLabel shows each plus one.
	/// </summary>
	private int currentPage;

	private int maxPage;

	private eServerType currentType;

	private eAccessPermission currentPermission;

	private eGameMode currentGameMode;

	/// <summary>
	/// Set by the refresh button and by each tab button, and checked at the end of ButtonClicked.
	/// </summary>
	private bool doSearch;

	/// <summary>
	/// Static, so it outlives this panel's Hide; Join sets it and nothing in this class clears it,
	/// so later clicks are ignored.
	/// </summary>
	public static bool mbInputLocked;

	private void Awake()
	{
		instance = this;
	}

	private void Start()
	{
		if (!SteamManager.Initialized)
		{
			serverInfoLabel.text = "Steam not initialised";
		}
		Hide();
	}

	public void Show()
	{
		Debug.Log("derp?");
		base.gameObject.SetActive(true);
	}

	public void Hide()
	{
		Debug.Log("flerp!");
		base.gameObject.SetActive(false);
	}

	private void UpdateLabels()
	{
		// Each tab sprite is fully filled when its type is selected and empty otherwise.
		UISprite uISprite = internetButton;
		int fillAmount;
		if (currentType == eServerType.Internet)
		{
			fillAmount = 1;
		}
		else
		{
			fillAmount = 0;
		}
		uISprite.fillAmount = fillAmount;
		LANButton.fillAmount = ((currentType == eServerType.LAN) ? 1 : 0);
		friendsButton.fillAmount = ((currentType == eServerType.Friends) ? 1 : 0);
		historyButton.fillAmount = ((currentType == eServerType.Favorites) ? 1 : 0);
		serverTypeLabel.text = currentType.ToString();
		accessTypeLabel.text = currentPermission.ToString();
		gameModeLabel.text = "Unknown game mode!";
		if (currentGameMode == eGameMode.eCreative)
		{
			gameModeLabel.text = "Creative";
		}
		if (currentGameMode == eGameMode.eSurvival)
		{
			gameModeLabel.text = "Survival";
		}
	}

	private void ButtonClicked(object obj)
	{
		if (mbInputLocked)
		{
			return;
		}
		string text = (string)obj;
		Debug.Log("Clicked on button " + text);
		// Not part of the else chain below, so after the back option is set the remaining name
		// checks still run, and none of them match.
		if (text.Equals("Browse_Server_Back_Button"))
		{
			MainMenuCamScript.meNextOption = MainMenuCamScript.eOptions.StartMenu;
		}
		if (text.Equals("Browse_Server_Join_Button"))
		{
			// Index 0 is the edit slot passed back with whatever host the connection panel
			// accepts.
			MainMenuCamScript.instance.NetworkConnectionPanel.Show(MainMenuCamScript.LastNetworkAddress, "JOIN", 0);
			Hide();
			mbInputLocked = true;
		}
		else if (text.Equals("Browse_Server_Refresh_Button"))
		{
			doSearch = true;
		}
		else if (text.Equals("Internet_On_Button"))
		{
			currentType = eServerType.Internet;
			UpdateLabels();
			doSearch = true;
		}
		else if (text.Equals("LAN_On_Button"))
		{
			currentType = eServerType.LAN;
			UpdateLabels();
			doSearch = true;
		}
		else if (text.Equals("Friends_On_Button"))
		{
			currentType = eServerType.Friends;
			UpdateLabels();
			doSearch = true;
		}
		else if (text.Equals("History_On_Button"))
		{
			currentType = eServerType.Favorites;
			UpdateLabels();
			doSearch = true;
		}
		else if (text.Equals("Game_Mode_Left_Arrow") || text.Equals("Game_Mode_Right_Arrow"))
		{
			// Both arrows toggle between the two modes; any mode other than creative becomes
			// creative.
			if (currentGameMode == eGameMode.eCreative)
			{
				currentGameMode = eGameMode.eSurvival;
			}
			else
			{
				currentGameMode = eGameMode.eCreative;
			}
			UpdateLabels();
		}
		else if (text.Equals("Access_Type_Left_Arrow"))
		{
			// Wraps over the values 0 to 4, so from 0 the left arrow goes to 4.
			int permission = (int)currentPermission;
			permission--;
			if (permission < 0)
			{
				permission = 4;
			}
			currentPermission = (eAccessPermission)permission;
			UpdateLabels();
		}
		else if (text.Equals("Access_Type_Right_Arrow"))
		{
			// From 4 the right arrow wraps back to 0.
			int permission = (int)currentPermission;
			permission++;
			if (permission > 4)
			{
				permission = 0;
			}
			currentPermission = (eAccessPermission)permission;
			UpdateLabels();
		}
		else if (text.Equals("Browse_Server_Page_Left_Arrow"))
		{
			// Wraps to the last page; with maxPage 2, stepping left from page 0 gives page 2, and
			// the label reads 3/3.
			currentPage--;
			if (currentPage < 0)
			{
				currentPage = maxPage;
			}
			pageLabel.text = string.Format("{0}/{1}", currentPage + 1, maxPage + 1);
		}
		else if (text.Equals("Browse_Server_Page_Right_Arrow"))
		{
			currentPage++;
			if (currentPage > maxPage)
			{
				currentPage = 0;
			}
			pageLabel.text = string.Format("{0}/{1}", currentPage + 1, maxPage + 1);
		}
		if (doSearch)
		{
			Debug.Log("Do a search here man!");
		}
	}
}
