/*
 * Raises the target frame rate by 5 on each press-down, adjusts vSyncCount, caps the rate at 120,
 * then marks settings dirty.
 */
using UnityEngine;

public class IncreaseTargetFPSButton :MonoBehaviour
{
	private void OnPress(bool isDown)
	{
		if (isDown)
		{
			PersistentSettings.TargetFrameRate += 5;

			if (PersistentSettings.TargetFrameRate >= 60)
			{
				QualitySettings.vSyncCount = 1;
			}
			if (PersistentSettings.TargetFrameRate == 30)
			{
				QualitySettings.vSyncCount = 2;
			}
			// The cap runs after the vSync checks, so from 120 the rate becomes 125, sets
			// vSyncCount to 1, and then drops back to 120.
			if (PersistentSettings.TargetFrameRate > 120)
			{
				PersistentSettings.TargetFrameRate = 120;
			}
			DiskThread.MarkSettingsDirty();
		}
	}
}
