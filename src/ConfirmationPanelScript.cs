/*
 * A modal yes/no dialog. Start caches the child labels and buttons by name and hides the panel.
 * Show fills in the text, hides any button whose caption is empty, stores a callback and sets the
 * MainMenuCamScript modal flag. ButtonClick is reached from the child buttons or from keys; it
 * hides the panel and reports the choice to the stored callback once.
 */
using UnityEngine;

public class ConfirmationPanelScript : MonoBehaviour 
{
	public delegate void WindowClosed(bool yesClicked);
	/// <summary>
	/// Held only while the panel is open; a second Show before closing replaces it, so only the
	/// last caller is notified.
	/// </summary>
	private ConfirmationPanelScript.WindowClosed callback;

	private UILabel  Confirmation_Title_Label;
	private UILabel  Confirmation_Message_Label;
	private UISprite Confirmation_Left_Button;

	private UILabel  Confirmation_Left_Button_Label;
	private UISprite Confirmation_Right_Button;

	private UILabel  Confirmation_Right_Button_Label;
	
	public ConfirmationPanelScript()
	{

	}
	
	// Use this for initialization
	void Start() 
	{
		Confirmation_Title_Label = FindChildren.FindChild(this.gameObject, "Confirmation_Title_Label").GetComponent<UILabel>();
		Confirmation_Message_Label = FindChildren.FindChild(this.gameObject, "Confirmation_Message_Label").GetComponent<UILabel>();
		Confirmation_Left_Button = FindChildren.FindChild(this.gameObject, "Confirmation_Left_Button").GetComponent<UISprite>();
		Confirmation_Left_Button_Label = FindChildren.FindChild(this.gameObject, "Confirmation_Left_Button_Label").GetComponent<UILabel>();
		Confirmation_Right_Button = FindChildren.FindChild(this.gameObject, "Confirmation_Right_Button").GetComponent<UISprite>();
		Confirmation_Right_Button_Label = FindChildren.FindChild(this.gameObject, "Confirmation_Right_Button_Label").GetComponent<UILabel>();
		// The panel starts hidden, and inactive objects get no Update, so the keyboard shortcuts
		// below act only while it is shown.
		this.gameObject.SetActive(false);
	}

	void Update()
	{
		// Return or Space act as the left (confirm) button, and Escape acts as the right (cancel)
		// button.
		if (Input.GetKeyDown(KeyCode.Return) || 
		    Input.GetKeyDown(KeyCode.Space))
		{
			ButtonClick("Confirmation_Left_Button");
		}
		else if (Input.GetKeyDown(KeyCode.Escape))
		{
			ButtonClick("Confirmation_Right_Button");
		}
	}

	public void Show(string title, string message, string confirmString, string cancelString, ConfirmationPanelScript.WindowClosed callback)
	{
		this.gameObject.SetActive(true);
		Confirmation_Title_Label.text = title;
		Confirmation_Message_Label.text = message;
		this.callback = callback;
		MainMenuCamScript.mbModularWindow = true;

		// A null or empty caption hides both that button and its label; for example, passing null
		// as cancelString leaves a single confirm button.
		if (string.IsNullOrEmpty(confirmString))
		{
			Confirmation_Left_Button.cachedGameObject.SetActive(false);
			Confirmation_Left_Button_Label.cachedGameObject.SetActive(false);
		}
		else
		{
			Confirmation_Left_Button.cachedGameObject.SetActive(true);
			Confirmation_Left_Button_Label.cachedGameObject.SetActive(true);
			Confirmation_Left_Button_Label.text = confirmString;
		}

		if (string.IsNullOrEmpty(cancelString))
		{
			Confirmation_Right_Button.cachedGameObject.SetActive(false);
			Confirmation_Right_Button_Label.cachedGameObject.SetActive(false);
		}
		else
		{
			Confirmation_Right_Button.cachedGameObject.SetActive(true);
			Confirmation_Right_Button_Label.cachedGameObject.SetActive(true);
			Confirmation_Right_Button_Label.text = cancelString;
		}
	}

	public void UpdateText(string message)
	{
		Confirmation_Message_Label.text = message;
	}
	
	public void Hide()
	{
		this.gameObject.SetActive(false);
		MainMenuCamScript.mbModularWindow = false;
	}
	
	public void ButtonClick(string name)
	{
		// Only the left button's exact name counts as yes; the right button's name, or any other
		// string, reports false.
		bool yesClicked = name.Equals("Confirmation_Left_Button");
		// Hide runs before the callback so the callback can open the panel again; the callback is
		// cleared before it runs, so a reopen keeps the new callback.
		Hide();
		ConfirmationPanelScript.WindowClosed closed = callback;
		this.callback = null;
		if (closed != null)
		{
			closed(yesClicked);
		}
	}
}
