/*
 * Drives the host-entry dialog. Show fills the host field and the accept label and records which
 * slot is being edited. A Join click or a submit from the field passes a non-empty host, with that
 * slot, to the server management panel. Every closing path reopens that panel and calls Hide,
 * which clears the modal-window flag that Show set.
 */
using System;
using UnityEngine;

public class NetworkConnectionPanelScript : MonoBehaviour
{
	private UILabel Host_Input_Label;

	private UILabel Host_Connect_JoinButton_Label;

	/// <summary>
	/// Slot index passed to Show and handed back with the entered host, so the management panel
	/// knows which entry to fill.
	/// </summary>
	private int editIndex;

	private void Start()
	{
		Host_Input_Label = FindChildren.FindChild(base.gameObject, "Host_Input_Label").GetComponent<UILabel>();
		Host_Connect_JoinButton_Label = FindChildren.FindChild(base.gameObject, "Host_Connect_JoinButton_Label").GetComponent<UILabel>();
		// Starts hidden once the child labels are cached; Show must activate it.
		base.gameObject.SetActive(false);
	}

	private void Update()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			// Escape goes through the cancel path, which reopens the management panel without
			// passing a host.
			ButtonClick("Host_Connect_CancelButton");
		}
		if (UICamera.selectedObject == Host_Input_Label.cachedGameObject)
		{
			// Keeps the menu's text-editing flag raised each frame while the host field has focus;
			// Hide and both close paths clear it again.
			MainMenuCamScript.mbEditingTextField = true;
		}
	}

	public void Show(string prefilledHost, string acceptLabel, int index)
	{
		editIndex = index;
		base.gameObject.SetActive(true);
		Host_Input_Label.text = prefilledHost;
		Host_Connect_JoinButton_Label.text = acceptLabel;
		MainMenuCamScript.mbModularWindow = true;
	}

	public void Hide()
	{
		MainMenuCamScript.mbEditingTextField = false;
		base.gameObject.SetActive(false);
		MainMenuCamScript.mbModularWindow = false;
	}

	public void ButtonClick(string name)
	{
		string lHost = Host_Input_Label.text;
		bool lbJoinPressed = name.Equals("Host_Connect_JoinButton");
		// Any other button name, or an empty field, skips the hand-off but still closes the
		// dialog.
		if (lbJoinPressed && !string.IsNullOrEmpty(lHost))
		{
			MainMenuCamScript.instance.ServerManagementPanel.HostnameEntered(lHost, editIndex);
		}
		MainMenuCamScript.instance.ServerManagementPanel.Show();
		MainMenuCamScript.mbEditingTextField = false;
		Hide();
	}

	public void OnSubmit(string text)
	{
		MainMenuCamScript.mbEditingTextField = false;
		UICamera.selectedObject = null;
		Host_Input_Label.color = Color.white;
		if (!string.IsNullOrEmpty(text))
		{
			MainMenuCamScript.instance.ServerManagementPanel.HostnameEntered(text, editIndex);
		}
		MainMenuCamScript.instance.ServerManagementPanel.Show();
		MainMenuCamScript.mbEditingTextField = false;
		Hide();
	}
}
