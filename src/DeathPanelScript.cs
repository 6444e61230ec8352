/*
 * Runs the death screen, which finds its labels and buttons by child name, starts hidden, and
 * shows the death reason when Show is called. In the SquishCore and HardCore death modes it hides
 * the respawn button, shows time played, and ignores respawn input. In other modes Escape, Return
 * or the respawn button respawns the local player and closes the panel. Show and ReShow register
 * input rules under the key "Death", and both hide paths remove them.
 */
using System;
using UnityEngine;
public class DeathPanelScript:MonoBehaviour
{
	private UILabel Death_Reason_Label;
	private UISprite Death_Main_Menu_Button;
	private UILabel Death_Main_Menu_Label;
	private UISprite Death_Respawn_Button;
	private UILabel Death_Respawn_Label;
	
	// Use this for initialization
	void Start () {
		
		// Every named child must exist, or GetComponent is called on a missing object.
		Death_Reason_Label = FindChildren.FindChild(gameObject,"Death_Reason_Label").GetComponent<UILabel>();
		
		Death_Main_Menu_Label = FindChildren.FindChild(gameObject,"Death_Main_Menu_Label").GetComponent<UILabel>();
		Death_Respawn_Label = FindChildren.FindChild(gameObject,"Death_Respawn_Label").GetComponent<UILabel>();
		
		Death_Main_Menu_Button = FindChildren.FindChild(gameObject,"Death_Main_Menu_Button").GetComponent<UISprite>();
		Death_Respawn_Button = FindChildren.FindChild(gameObject,"Death_Respawn_Button").GetComponent<UISprite>();
		
		
		// The main-menu option is always hidden, so respawn is the only button left.
		Death_Main_Menu_Label.cachedGameObject.SetActive(false);
		
		Death_Main_Menu_Button.cachedGameObject.SetActive(false);
		
		// Starts inactive, so Update does not run until Show or ReShow turns it on.
		gameObject.SetActive(false);
		

	}
	
	// Update is called once per frame
	void Update () {
		
		// No respawn is possible in these two modes, so key presses are ignored.
		if (DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.SquishCore ||
			DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.HardCore){
			return;
		}
		
		if (Input.GetKeyDown(KeyCode.Escape) ||
			Input.GetKeyDown(KeyCode.Return))
		{
			WorldScript.instance.localPlayerInstance.Respawn();
			Hide();
		}
		
		
	}
	
	
	public void Show(string deathReason)
	{
		
		// Blocks movement, looking, building and interacting and shows the cursor while the panel
		// is open.
		UIManager.AddUIRules("Death", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding |
			UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
		gameObject.SetActive(true);
		if (DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.SquishCore ||
			DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.HardCore){
			Death_Respawn_Button.gameObject.SetActive(false);
			// For example, 93784 seconds played formats as 01d:02h:03m:04s.
			TimeSpan time = TimeSpan.FromSeconds(WorldScript.instance.mWorldData.mrWorldTimePlayed);
			string niceTime = string.Format("{0:D2}d:{1:D2}h:{2:D2}m:{3:D2}s",time.Days, time.Hours, time.Minutes, time.Seconds);
			Death_Respawn_Label.text = "You lasted " + niceTime;
			deathReason += ("\nYou selected " + DifficultySettings.meDeathEffect  +" difficulty. I'm afraid you don't get to respawn!");
			CentralPowerHub.Health = -9999;
		}
		Death_Reason_Label.text = deathReason;
	
	}
	/// <summary>
	/// Brings the panel back with the same rules and button state, but leaves the label text as
	/// Show last set it.
	/// </summary>
	public void ReShow()
	{
		
		UIManager.AddUIRules("Death", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding |
			UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
		
		gameObject.SetActive(true);
		if (DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.SquishCore ||
			DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.HardCore){
			Death_Respawn_Button.gameObject.SetActive(false);
			CentralPowerHub.Health = -9999;
		}
	}
	/// <summary>
	/// Unlike Hide, this does not refresh the weapon displays.
	/// </summary>
	public void HideOnPause()
	{
		gameObject.SetActive(false);
		UIManager.RemoveUIRules("Death");
	}
	public void Hide()
	{
		gameObject.SetActive(false);
		UIManager.RemoveUIRules("Death");
		UIManager.instance.ChangeWeaponRelatedDisplays(WeaponSelectScript.meActiveWeapon);
	}
	
	private void ButtonClicked(string name){
		
		// Unpauses before the mode check, so even the no-respawn modes leave the pause state.
		if (UIManager.GamePaused){
			UIManager.instance.UnpauseGame();
		}
		
		if (DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.SquishCore ||
			DifficultySettings.meDeathEffect == DifficultySettings.DeathEffect.HardCore){
			return;
		}
		
		// Only the respawn button acts; any other name does nothing.
		if (name.Equals("Death_Respawn_Button")){
			WorldScript.instance.localPlayerInstance.Respawn();
			Hide();
			
		}
		
	}
}
