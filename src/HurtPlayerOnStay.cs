// Hurts the player if it's touching it! (used for the ore extractor drill "damage")
using UnityEngine;

public class HurtPlayerOnStay : MonoBehaviour
{
	/// <summary>
	/// eNumAchievements is used as a sentinel for no achievement.
	/// </summary>
	public Achievements.eAchievements AchievementIfThisThisKilledThePlayer = Achievements.eAchievements.eNumAchievements;
	public string DeathReason = "The programmer had no reason for killing you";
	/// <summary>
	/// Also set each frame by the ore drill script from its wheel speed.
	/// </summary>
	public int DamagePerSecond = 10;
	
	// This gets called while another object stays in contact with the object this script is attached to
	void OnTriggerStay(Collider lCol)
	{
		// Zero or negative damage skips the checks entirely.
		if (DamagePerSecond <= 0)
			return;
		if(WorldScript.mLocalPlayer.meState == PlayState.Dead)
			return;
		if (WorldScript.mLocalPlayer.mbAFK)
			return;

		if (lCol.CompareTag ("Player"))
		{
			// Damage is scaled by the fixed timestep, since stay triggers fire once per physics
			// step; e.g. 10 per second at 0.02 gives 0.2 per step.
			if (SurvivalPowerPanel.Hurt (DamagePerSecond*Time.fixedDeltaTime, false) < 0.0f)
			{
				SurvivalPlayerScript.instance.Die (DeathReason);
				if (AchievementIfThisThisKilledThePlayer != Achievements.eAchievements.eNumAchievements)
				{
					Achievements.UnlockAchievementDelayed (AchievementIfThisThisKilledThePlayer);
				}
			}
		}
	}
}
