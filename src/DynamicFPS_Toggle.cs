/*
 * Flips the automatic frame-rate balancing setting on each press-down, then marks settings dirty
 * through DiskThread.
 */
using UnityEngine;

public class DynamicFPS_Toggle : MonoBehaviour
{
	void Start()
	{
	}

	void Update()
	{
	}

	void OnPress( bool isDown )
	{
		if (isDown)
		{
			PersistentSettings.AutoBalanceFrameRate = !PersistentSettings.AutoBalanceFrameRate;
			DiskThread.MarkSettingsDirty();
		}
	}
}
