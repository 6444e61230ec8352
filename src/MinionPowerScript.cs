using UnityEngine;

public class MinionPowerScript {
    /*
    I'm quite a wee battery.

    My battery drains while I work, but the bigger I get the more power I'm able to make while I'm in the attic.
    */
    public float mrSolarEfficiency;
    public float mrBatterySize;
    //The amount of power I am currently holding.
    public float mrBatteryLevel;
    public float mrFusionPlantEfficiency;
    public float mrFuel;
    public float mrCurrentSolarLevel;

    public bool mbIsBatteryFull;
	// Use this for initialization
	public MinionPowerScript () {
        mrCurrentSolarLevel = 1f;
        mrSolarEfficiency = 1f;
        mrBatterySize = 1000f;
        mrBatteryLevel = 0f;
        mbIsBatteryFull = false;
	}

	/// <summary>
	/// Solar and fusion add per step, and fuel tops up 1 unit per call while below size-1. The
	/// level is clamped at mrBatterySize, and only that clamp sets mbIsBatteryFull.
	/// </summary>
	public void Update (float lrStep) {
        mrBatteryLevel += mrCurrentSolarLevel * mrSolarEfficiency * lrStep;
        mrBatteryLevel += mrFusionPlantEfficiency * lrStep;
        if (mrBatteryLevel > mrBatterySize)
        {
            mrBatteryLevel = mrBatterySize;
            mbIsBatteryFull = true;
        }
        else
        {
            if (mrBatteryLevel < mrBatterySize - 1f && mrFuel >= 1f)
            {
                mrBatteryLevel += 1f;
                mrFuel -= 1f;
            }
        }
	}
    /// <summary>
    /// The charge is taken even when it is too large, after logging an error, so the level can go
    /// negative. Callers must check first.
    /// </summary>
    public void UsePower(float lrAmount)
    {
        if (mrBatteryLevel < lrAmount)
        {
            Debug.LogError("Error, minion doesn't have this much power; you're supposed to check first!");
        }
        mrBatteryLevel -= lrAmount;
        mbIsBatteryFull = false;
    }
}
