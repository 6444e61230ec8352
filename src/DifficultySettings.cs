/// <summary>
/// Holds the global difficulty settings as static fields, which SetSettingsFromWorldData fills in
/// one pass from a world's saved levels. Level 0 mostly selects the easy option, and the day level
/// picks constant day (0) or constant night (2). Rush mode is applied last, so its forced values
/// override the levels.
/// </summary>
public abstract class DifficultySettings
{
	public enum DeathEffect
	{
		Easy,
		Clumsy,
		IronMan,
		SquishCore,
		HardCore
	}

	public enum eMobDifficulty
	{
		Easy,
		Normal,
		Hard,
	}

	public static eMobDifficulty MobDifficulty = eMobDifficulty.Normal;
	
	public static bool mbEasyResources;
	
	public static bool mbEasyPower;

	public static bool mbFastConveyors;

	public static bool mbConstantDay;

	public static bool mbConstantNight;

	public static bool mbRushMode;

	public static DeathEffect meDeathEffect;
	
	public static float mrResourcesFactor;

	public static bool mbLoadedFromData;

	public static void SetSettingsFromWorldData( WorldData data )
	{
		UnityEngine.Debug.LogWarning ("SetSettingsFromWorldData!");

		meDeathEffect = data.meDeathEffect;

		// Easy Resources.
		if ( data.mnResourceLevel == 0) {
			SurvivalData.ResourceBurnTime = 60f;
			mrResourcesFactor = 0.25f;
		} else if ( data.mnResourceLevel == 1 ) {
			SurvivalData.ResourceBurnTime = 60f;
			mrResourcesFactor = 0.5f;
		} else if ( data.mnResourceLevel == 2 ) {
			mrResourcesFactor = 1.5625f;
			SurvivalData.ResourceBurnTime = 60f;
		}

		// Static floats start at 0, so a resource level outside 0–2 on the first call lands here
		// and becomes 1. On later calls, such a level keeps the factor from the previous call.
		if( mrResourcesFactor == 0f) {
			UnityEngine.Debug.LogError("Error, illegal mrResourcesFactor of 0 detected - data.mnResourceLevel was " + data.mnResourceLevel);
			mrResourcesFactor = 1f;
		}

		mbEasyResources = (data.mnResourceLevel == 0 );



		// Easy Power.
		mbEasyPower = (data.mnPowerLevel == 0 );
		



		// Fast Conveyors.
		mbFastConveyors = ( data.mnConveyorLevel == 0 );

		mbConstantDay = (data.mnDayLevel == 0);

		mbConstantNight = (data.mnDayLevel == 2);

		// The cast is unchecked: 0 is Easy, 1 is Normal and 2 is Hard.
		MobDifficulty = (eMobDifficulty)data.mnMobLevel;

		mbLoadedFromData = true;

		mbRushMode = data.mbRushMode;

		if (data.mbRushMode) {
			mbEasyPower = mbEasyResources = mbConstantDay = mbFastConveyors = true;
			mrResourcesFactor = 0.125f;
			MobDifficulty = eMobDifficulty.Normal;
			UnityEngine.Debug.LogWarning("*** RUSH MODE ACTIVE! ***");
		}

		UnityEngine.Debug.Log ("Load world data settings, resource factor: " + mrResourcesFactor.ToString ("P0"));
		UnityEngine.Debug.Log ("Easy Power : " + (mbEasyPower ? true: false));


	}
}
