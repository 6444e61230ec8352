/*
 * Shows intro generation progress on a UI panel every frame, reading the intro manager's state
 * through GameManager, and offers a button that starts the sequence.
 */
using System;
using UnityEngine;

public class IntroPanelScript : MonoBehaviour
{
	public UISprite Intro_Processing_Bar;
	public UISprite Intro_Ready_Button;
    public UILabel Intro_Large_Label;
    public UILabel Intro_Processing_Label;
	public UILabel Intro_Status_Label;
	public UILabel Intro_Ready_Label;
	
	void Start()
	{
		Intro_Large_Label.text = "Generating terrain for Intro sequence";
	}
	
	void Update()
    {

        if (ARTHERPetSurvival.instance != null)
        {
            ARTHERPetSurvival.instance.gameObject.SetActive(false);
        }

        Intro_Processing_Label.text = GameManager.instance.mIntroManager.mState.ToString();
		// Progress is the state's index divided by Ready's (5): LocatingBase (2) fills 0.4, a
		// waiting client (4) shows 0.8, and Ready shows 1.
		float completed = (int)(GameManager.instance.mIntroManager.mState) / (float)(IntroManager.IntroState.Ready);
		Intro_Processing_Bar.fillAmount = completed;

		string dynamicStatusText = string.Empty;

		// Ready reveals the button; the search states add a status line, with the search distance
		// formatted to whole metres by N0.
		if (GameManager.instance.mIntroManager.mState == IntroManager.IntroState.Ready)
		{
			Intro_Ready_Button.cachedGameObject.SetActive(true);
		}
		else if (GameManager.instance.mIntroManager.mState == IntroManager.IntroState.LocatingImpact)
		{
			dynamicStatusText = string.Format("Locating impact site\n{0:N0}m tracked", GameManager.instance.mIntroManager.mrSearchDistance);
		}
		else if (GameManager.instance.mIntroManager.mState == IntroManager.IntroState.GeneratingImpact)
		{
			dynamicStatusText = "Generating impact site";
		}
		else if (GameManager.instance.mIntroManager.mState == IntroManager.IntroState.LocatingBase)
		{
			dynamicStatusText = string.Format("Locating base deploy site\n{0:N0}m tracked", GameManager.instance.mIntroManager.mrSearchDistance);
		}
		else if (GameManager.instance.mIntroManager.mState == IntroManager.IntroState.GeneratingBase)
		{
			dynamicStatusText = "Generating base deploy site";
		}

		// The segment counters are appended whatever the state.
		dynamicStatusText += string.Format("\nGenerated {0} segments\nLoaded {1} segments", HUDManager.mnSegmentsGenerated, HUDManager.mnSegmentsLoaded);

		Intro_Status_Label.text = dynamicStatusText;
		UIManager.instance.mrSIPTime = 0.0f;
    }
	
	public void Show()
	{
	}
	
	public void Hide()
	{
		gameObject.SetActive (false);
	}

    /// <summary>
    /// Ignored while the game is paused. The ready button starts the sequence and hides this panel.
    /// </summary>
    void ButtonClicked(string name)
    {
        if (UIManager.GamePaused)
        {
            return;
        }

        if (name.Equals("Intro_Ready_Button"))
        {
			GameManager.instance.mIntroManager.StartSequence();

			Hide();
        }
    }
}
