/*
 * Fills one server browser row from a ServerBrowserEntry and reports clicks to the panel two
 * levels up, together with the row's zero-based ID taken from the parent's name.
 */
using UnityEngine;

public class ServerBrowserPanelEntryScript : MonoBehaviour
{
	public GameObject Highlight;

	public UILabel NameLabel;

	public UILabel ModeLabel;

	public UILabel DedicatedLabel;

	public UILabel PlayersLabel;

	public UILabel PingLabel;

	public UISprite PingGreen;

	public UISprite PingYellow;

	public UISprite PingOrange;

	public UISprite PingRed;

	public UISprite Secure;

	public int ID;

	public static string StartString = "Server Slot#";

	private void Awake()
	{
		// The parent must be named StartString followed by a one-based number, or int.Parse
		// throws; for example, Server Slot#3 gives ID 2.
		string text = base.transform.parent.gameObject.name.Substring(StartString.Length);
		ID = int.Parse(text) - 1;
	}

	private void Start()
	{
		Secure.gameObject.SetActive(false);
	}

	private void Update()
	{
	}

	public void UpdateContent(ServerBrowserEntry entry)
	{
		// Shows the slot first, so filling in an entry also makes a hidden row visible again.
		Show(true);
		NameLabel.text = entry.mName;
		ModeLabel.text = entry.mMap;
		PlayersLabel.text = string.Format("{0}/{1}", entry.mnPlayers, entry.mnMaxPlayers);
		if (entry.mbSecure)
		{
			Secure.gameObject.SetActive(true);
		}
		else
		{
			Secure.gameObject.SetActive(false);
		}
	}

	private void OnClick()
	{
		base.transform.parent.parent.SendMessage("EntryClicked", ID);
	}

	public void SetHighlight(bool highlight)
	{
		Highlight.SetActive(highlight);
	}

	public void Show(bool show)
	{
		// Toggles the parent object, so the whole slot appears or disappears, not just this
		// object.
		base.transform.parent.gameObject.SetActive(show);
	}
}
