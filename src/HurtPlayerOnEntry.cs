// Hurts the player when it tries to make contact (for laser cannons)
using UnityEngine;

public class HurtPlayerOnEntry : MonoBehaviour
{
	/// <summary>
	/// eNumAchievements is used as a sentinel for no achievement.
	/// </summary>
	public Achievements.eAchievements AchievementIfThisThisKilledThePlayer = Achievements.eAchievements.eNumAchievements;
	public string DeathReason = "The programmer had no reason for killing you";
	public int Damage = 10;
	
	// This gets called when another object collides with the object this script is attached to
	void OnTriggerEnter(Collider lCol)
	{
		if (lCol.CompareTag ("Player"))
		{
			// Death happens only when the hurt call returns below zero; the damage is applied once
			// per trigger entry.
			if (SurvivalPowerPanel.Hurt (Damage, false) < 0.0f)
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
