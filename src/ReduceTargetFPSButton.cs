/*
 * Lowers the target frame rate by 5 on each press-down, never below 15. Below 60 vSync is turned
 * off, except at exactly 30, where vSyncCount becomes 2.
 */
using UnityEngine;

public class ReduceTargetFPSButton : MonoBehaviour
{
	private void OnPress(bool isDown)
	{
		if (isDown)
		{
			PersistentSettings.TargetFrameRate -= 5;

			if (PersistentSettings.TargetFrameRate < 15)
			{
				PersistentSettings.TargetFrameRate = 15;
			}
			if (PersistentSettings.TargetFrameRate < 60)
			{
				QualitySettings.vSyncCount = 0;
			}
			if (PersistentSettings.TargetFrameRate == 30)
			{
				QualitySettings.vSyncCount = 2;
			}
			DiskThread.MarkSettingsDirty();
		}
	}
}
