/*
 * Mirrors NetworkManager's static connection status and info text onto two labels each frame while
 * active, and reveals the close button once when NetworkManager raises its flag.
 */
using System;
using UnityEngine;

public class NetworkPanelScript : MonoBehaviour
{
	public UILabel TitleLabel;

	public UILabel InfoLabel;

	public GameObject CloseButton;

	private void Start()
	{
		base.gameObject.SetActive(false);
		TitleLabel.text = string.Empty;
		InfoLabel.text = string.Empty;
	}

	private void Update()
	{
		if (!TitleLabel.text.Equals(NetworkManager.ConnectionStatusMessage))
		{
			TitleLabel.text = NetworkManager.ConnectionStatusMessage;
		}
		if (!InfoLabel.text.Equals(NetworkManager.ConnectionInfoMessage))
		{
			InfoLabel.text = NetworkManager.ConnectionInfoMessage;
		}
		if (NetworkManager.ConnectionShowButton)
		{
			CloseButton.SetActive(true);
			// Cleared after use, so the button appears once per request and Show can hide it again
			// without the next frame undoing that.
			NetworkManager.ConnectionShowButton = false;
		}
	}

	public void CloseButtonPressed()
	{
		Hide();
	}

	public void Show()
	{
		base.gameObject.SetActive(true);
		CloseButton.SetActive(false);
	}

	public void Hide()
	{
		base.gameObject.SetActive(false);
		CloseButton.SetActive(false);
	}

	public void ShowButton(bool doShow)
	{
		CloseButton.SetActive(doShow);
	}
}
