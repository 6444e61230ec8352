/*
 * Panel shown before hosting, where a player sets a maximum player count and starts a server.
 * Start finds the input component, seeds the count with 16 and hides the panel. Update shows the
 * port each frame and marks text editing while the input is selected. The host button either
 * starts the server and swaps to the host panel, or closes the multiplayer panel. It closes the
 * panel when this instance is not the world server or a server thread already exists.
 */
using UnityEngine;

public class MultiplayerNonHostPanelScript : MonoBehaviour
{
	public UISprite NonHost_Access_Dynamic_Left;
	public UISprite NonHost_Access_Dynamic_Right;
	public UISprite NonHost_Default_Dynamic_Left;
	public UISprite NonHost_Default_Dynamic_Right;
	public UISprite NonHost_Host_Button;
	public UISprite NonHost_Permission_Filter_Checkbox;
	public UILabel NonHost_AccessPermissions_Label;
	public UILabel NonHost_DefaultPermission_Label;
	public UILabel NonHost_MaxPlayers_Label;
	public UIInput NonHost_MaxPlayers_LabelInput;
	public UILabel NonHost_Port_Label;

	void Start()
	{
		NonHost_MaxPlayers_LabelInput = (NonHost_MaxPlayers_Label.GetComponent<UIInput>());
		NonHost_MaxPlayers_Label.text = "16";
		gameObject.SetActive(false);
	}

	// Update is called once per frame
	void Update()
	{
		{
			// Shows the user override port rather than the fixed game port used by the host panel.
			NonHost_Port_Label.text = NetworkServerThread.UserOverridePort.ToString();
		}


		if(NonHost_MaxPlayers_LabelInput.selected == true)
		{
			UIManager.EditingTextField();
		}
	}

	public void Show()
	{
		gameObject.SetActive(true);
	}

	public void Hide()
	{
		gameObject.SetActive(false);
	}

	void ButtonClicked(string name)
	{
		Debug.Log("clicked on " + name);

		if(name.Equals(NonHost_Host_Button.cachedGameObject.name))
		{
			// Any pending text edit is submitted before the count is read.
			UIManager.TextFieldSubmit();
			if(WorldScript.mbIsServer && NetworkManager.instance.mServerThread == null)
			{
				// In survival mode, hosting is refused until the tutorial reaches the state
				// checked here; a confirmation panel explains this and this panel hides.
				if(WorldScript.meGameMode == eGameMode.eSurvival && SurvivalPlayerScript.meTutorialState != SurvivalPlayerScript.eTutorialState.NowFuckOff)
				{
					UIManager.instance.ShowConfirmationPanel("Tutorial not complete!", "You need to complete the tutorial before hosting a multiplayer game.", "Good plan!", null, DisconnectedPanelClosed);
					Hide();
					return;
				}

				int maxplayers;
				// Text that is not an integer falls back to 16 players.
				if(!int.TryParse(NonHost_MaxPlayers_Label.text, out maxplayers))
				{
					maxplayers = 16;
				}
				NetworkManager.instance.StartServer(false, maxplayers);
				Hide();
				UIManager.instance.mMultiplayerHostPanel.Show();
			}
			else
			{
				UIManager.instance.CloseMultiplayerPanel(true);
			}
		}
	}

	void DisconnectedPanelClosed(bool ok)
	{
		UIManager.instance.HideConfirmationPanel();
	}

	void OnSubmitMaxPlayers()
	{
		UIManager.TextFieldSubmit();
	}
}
