/*
 * Drives a fading status panel with a title, subtitle and fill bar, choosing each frame what to
 * show from global game state. Update works through its cases in order: loading, hub initialising,
 * tutorial step, base attack (hub health and kills) or transmitter charge, and an active world
 * conversion then overrides whichever of these was chosen. The chosen text and progress live in
 * static fields, so SetProgress from any caller writes the same values Update reads. When no case
 * claims the panel it fades out slowly; otherwise it fades in quickly while the bar eases toward
 * its target.
 */
using UnityEngine;

public class OrbitalPowerTransmitterChargeScript : MonoBehaviour
{

    UISprite Progress_Bar_Highlight;

    UILabel Progress_Bar_Label;

    UILabel Progress_Bar_Label_Subtitle;

    UIPanel Progress_Panel;

    /// <summary>
    /// Static so SetProgress can write them without an instance; they persist across frames, so a
    /// branch that does not assign one leaves the previous text, subtitle or progress in place.
    /// </summary>
    static float newProgress;
    static string newString = "Orbital Power Transmitter";
    static string newSubtitle = string.Empty;

    bool mbShowingTutorialStuff;
    bool mbDestroyed;
    bool mbHealthReduced;

    void Start()
    {
        // Update uses these three references without null checks, so these named children must
        // exist and carry these components.
        Progress_Bar_Highlight = FindChildren.FindChild(gameObject, "Progress_Bar_Highlight").GetComponent<UISprite>();
        Progress_Bar_Label = FindChildren.FindChild(gameObject, "Progress_Bar_Label").GetComponent<UILabel>();
        Progress_Bar_Label_Subtitle = FindChildren.FindChild(gameObject, "Progress_Bar_Label_Subtitle").GetComponent<UILabel>();
        
        Progress_Panel = GetComponentInChildren<UIPanel>();
        // In creative mode the panel and this object are destroyed, so the status display is not
        // shown there.
        if (WorldScript.meGameMode == eGameMode.eCreative)
        {
            Destroy(Progress_Panel);
            Destroy(gameObject);
        }
    }

    void Update()
    {
        // Starts as fade-out; every case below that has something to show clears it, so the panel
        // fades only when none applies.
        bool lbFadeOut = true;

        // Until the world exists and the player has spawned and updated, none of the other
        // game-state cases are checked.
        if (WorldScript.instance == null || !GameState.PlayerSpawnedAndHadUpdates)
        {
            lbFadeOut = false;
            newString = "Loading...";
        }
        else
        if (CentralPowerHub.mnCPH_X == 0)
        {
            // A hub X coordinate of zero is treated here as the hub not yet being set up.
            lbFadeOut = false;
            newString = "CPH Initialising...";
        }
        else
        {
			// Runs once, on the first frame the tutorial is past its in-progress states after
			// tutorial text was shown; the flag stops it repeating, and since lbFadeOut stays true
			// this closing message shows while the panel fades out.
			if(mbShowingTutorialStuff && SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.NowFuckOff)
			{
				newString = "Tutorial Complete!";
				newSubtitle  = "If you're stuck, Press H for help!";
				mbShowingTutorialStuff = false;
			}
            if(SurvivalPlayerScript.meTutorialState < SurvivalPlayerScript.eTutorialState.NowFuckOff)
            {				
				// Progress is the state's enum value over the final state's value; e.g. if the
				// current state were 3 and the final one 8, the bar would target 0.375.
				newProgress = (float) SurvivalPlayerScript.meTutorialState / (float)SurvivalPlayerScript.eTutorialState.NowFuckOff;
				
                newString = "Tutorial in progress";
				
				// Subtitles and titles are set in two separate passes over the same states; a
				// state matching none keeps the generic title and whatever subtitle was last
				// assigned.
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.PutFuelInCPH)
				{
					newSubtitle = "The Central Power Hub (CPH) is the focus of your base.";
				}
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.GetPowerFromBattery)
				{
					newSubtitle = "Your suit's power keeps you warm.";
				}
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.PutPowerIntoExtractor)
				{
					newSubtitle = "Ore Extractors collect resources automatically.";
				}
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.RemoveCoalFromHopper)
				{
					newSubtitle = "Storage Hoppers automate resource handling";
				}
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.ScanSomething)
				{
					newSubtitle = "Use LMB to Ping Unknown if you can't find anything!";
				}
                if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.ResearchSomething)
				{
					newSubtitle = "Researching Scans gives you Research Points";
				}
                if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.CraftSomething)
				{
					newSubtitle = "There are hundreds of items to craft!";
				}
				// Pretty descriptions
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.PutFuelInCPH)
				{
					newString = "Look at the CPH and press E!";
				}
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.GetPowerFromBattery)
				{
					newString = "Charge your suit from the PSB!";
				}
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.PutPowerIntoExtractor)
				{
					newString = "Power up the Ore Extractor!";
				}
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.RemoveCoalFromHopper)
				{
					newString = "Collect Coal from the Hopper!";
				}
				if(SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.ScanSomething)
				{
					newString = "Use RMB to Scan something!";
				}
                if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.ResearchSomething)
				{
					newString = "Research your new scan!";
				}
                if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.CraftSomething)
				{
					newString = "Craft a Power Core!";
				}
				
                // Records that tutorial text was shown, which the completion message above depends
                // on.
                mbShowingTutorialStuff = true;
                lbFadeOut = false;
            }

            bool lbWarRoom = false;
            // Health below 95 counts as under attack; mbHealthReduced makes the attack speech play
            // once per drop below 95, re-arming only when health is back at 95 or more.
            if (CentralPowerHub.Health < 95f)
            {
                if (!mbHealthReduced)
                {
                    mbHealthReduced = true; 
                    AudioSpeechManager.instance.PlayBaseAttack();
                }
                lbWarRoom = true;
            }
            else
            {
                mbHealthReduced = false;
            }

            // Any kill in the current attack within the last 10 seconds keeps the attack view up
            // even at full health.
            if (MobSpawnManager.KillsThisAttack > 0 && MobSpawnManager.mrTimeSinceKill < 10f)
            {
                lbWarRoom = true;
            }
			
            if (lbWarRoom)
            {
                lbFadeOut = false;
                // Health is read on a 0–100 scale; the extra 0.01 and the clamp give, e.g., 0.51
                // for health 50 and 1.0 for health 99.5.
                newProgress = CentralPowerHub.Health / 100f;
				newProgress += 0.01f;
				if(newProgress > 1f)
				{
					newProgress = 1f;
				}
                

                if(CentralPowerHub.Destroyed)
                {
                    newString = "CPH Rebooting...";
                    // The label still holds last frame's text at this point, so the destroyed
                    // speech plays when this message first replaces a different one.
                    if (Progress_Bar_Label.text != newString)
                    {
                        AudioSpeechManager.instance.PlayBaseDestroyed();
                    }
                   
                    newSubtitle = "Killed : " + MobSpawnManager.KillsThisAttack + " attackers!";
                }
                else
                {
                    // P1 formats the fraction as a percentage with one decimal place, e.g. 0.51
                    // shows as 51.0 percent.
                    newString = "CPH Health : " + newProgress.ToString("P1");
                    newSubtitle = "Killed : " + MobSpawnManager.KillsThisAttack + " attackers!";
                }

                
            }
            else
            if (OrbitalEnergyTransmitter.mrGlobalPower>0f)
            {
                lbFadeOut = false;
                // Charge is a fraction of max power shown with three decimal places of percent;
                // reached only when no attack view applies.
                newProgress = OrbitalEnergyTransmitter.mrGlobalPower / OrbitalEnergyTransmitter.mrMaxPower;
                newString = "OET Charge : " + newProgress.ToString("P3");
            }
        }

        // Checked after all other cases so a running world conversion replaces any message chosen
        // above.
        if (WorldScript.instance != null && WorldScript.instance.mDiskThread != null && WorldLoadState.State == WorldLoadStateEnum.WorldConversion)
        {
            lbFadeOut = false;
            // The conversion percentage is 0–100, scaled to the bar's 0–1 fill range.
            newProgress = WorldScript.instance.mDiskThread.mrWorldConversionPercentage/100f;
            newString = "Converting world, please wait!";
            newSubtitle = DiskArchiver.conversionString;
        }

        if (lbFadeOut)
        {
            // Fades out at 0.1 per second, about ten seconds from full, but in at 1 per second;
            // both directions clamp to 0–1.
            Progress_Panel.alpha -= 0.1f * Time.deltaTime;
            if (Progress_Panel.alpha < 0f)
                Progress_Panel.alpha = 0f;
        }
        else
        {
            Progress_Panel.alpha += 1f * Time.deltaTime;
            if (Progress_Panel.alpha > 1f)
                Progress_Panel.alpha = 1f;
        }

        // Labels are written only while the panel is at least partly visible, and only when the
        // text differs, so unchanged labels are not reassigned every frame.
        if(Progress_Panel.alpha > 0f)
        {
            if (!Progress_Bar_Label.text.Equals(newString))
            {
                Progress_Bar_Label.text = newString;
            }
            
            if (!Progress_Bar_Label_Subtitle.text.Equals(newSubtitle))
            {
                Progress_Bar_Label_Subtitle.text = newSubtitle;
            }
        }
		
		// The bar closes its gap by the gap times deltaTime each frame; e.g. a 0.2 gap at 60 fps
		// moves about 0.0033. Within 0.005 it snaps to the exact target so it does not keep
		// creeping.
		if(Progress_Bar_Highlight.fillAmount != newProgress)
		{
			float lrProgDiff = newProgress - Progress_Bar_Highlight.fillAmount;
			if(lrProgDiff > -0.005f && lrProgDiff < 0.005f)
			{
				Progress_Bar_Highlight.fillAmount = newProgress;
			}
			else
			{
				Progress_Bar_Highlight.fillAmount += lrProgDiff * Time.deltaTime;
				// Set on every frame the bar is still easing, not on the frame it snaps.
				UIManager.ForceNGUIUpdate = 0.1f;
			}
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

    /// <summary>
    /// Writes the shared static text and progress for Update to read; any Update case that assigns
    /// the same field replaces these values.
    /// </summary>
    public static void SetProgress(string text, float progress)
    {
        newString = text;
        newProgress = progress;
    }

}
