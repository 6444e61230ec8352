/*
 * Forwards its clicks by object name to the research panel's ButtonClicked message, looking up
 * that panel on the first click.
 */
using UnityEngine;

public class ResearchPanelButtonScript : MonoBehaviour {

	GameObject target;

	void Start () {
	
	}

	void OnClick() {
		if (target == null)
		{
			target = UIManager.instance.mResearchPanel.gameObject;
		}

		target.SendMessage("ButtonClicked", gameObject.name);

	}
}
