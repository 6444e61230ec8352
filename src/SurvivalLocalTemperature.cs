/*
 * Estimates the temperature at the local player's position and exposes it as a static value for
 * the suit simulation. Torch positions are rescanned every 600 ticks, or when another script
 * raises mbJustBuiltTorch. Every third tick the weather temperature is taken as a base and raised
 * to the warmest nearby torch. It then gets a bump in the magma depth band, and in the cold cavern
 * band it is capped at zero and lowered. GetTemperatureAtDepth applies the same magma and cavern
 * profiles to a given y, using a depth-based weather term instead of torches or player contact.
 */
using UnityEngine;

public class SurvivalLocalTemperature : MonoBehaviour {

    public const float MAGMA_TEMP = 825f;
    public const float COLD_CAVERN_TEMP = -325f;

	/// <summary>
	/// Rewritten only every third tick, so readers see the last computed value in between.
	/// </summary>
	public static float LocalTemperature;
	
	TorchLightEntity[] maTorches;
	
	Vector3[] maTorchPositions;
	
	int mnUpdates;
	
	// Use this for initialization
	void Start () {
	
	}
	
	public static bool mbJustBuiltTorch;

    public static bool lbInColdCavern = false;

	void FixedUpdate () {

		// mnUpdates starts at zero, so the first tick scans. Positions are copied at scan time and
		// not refreshed between scans.
		if(mnUpdates  % 600 == 0 || mbJustBuiltTorch)
		{
			mbJustBuiltTorch = false;
			
			maTorches = (TorchLightEntity[])FindObjectsOfType(typeof(TorchLightEntity));
			
			maTorchPositions = new Vector3[maTorches.Length];
			
            for (int i = 0; i < maTorches.Length; i++)
            {
                maTorchPositions[i] = maTorches[i].transform.position;
            }
		}
		
		// The temperature is recomputed every third tick; lbInColdCavern holds between those ticks.
		if(mnUpdates % 3 == 0)
		{
            lbInColdCavern = false;
            // The bounds are exclusive: only depths strictly between -280 and -200 count as the
            // cold cavern.
            if (SurvivalFogManager.GlobalDepth < -200 && SurvivalFogManager.GlobalDepth > -280)
            {
                lbInColdCavern = true;
            }
			
			LocalTemperature = SurvivalWeatherManager.mrCalculatedTemp;
			// Cache player position
			Vector3 viPlayerPos = WorldScript.instance.localPlayerInstance.transform.position;
			
			// How far a torch reaches, and how much heat it gives off
			float lrMaxLightRadiusSqr = 256f;
			float crLampHeat = 230f;
			
			// Torches have no effect inside the cold cavern.
			if(lbInColdCavern == false) 
			{
				for(int i = 0; i < maTorches.Length; i ++)
				{
					// Destroyed torches compare equal to null in Unity and are skipped.
					if(maTorches[i] == null)
						continue;
					// Distance from player position
					// As we don't need an exact result, check the distance squared with vector subtraction
					
					// Not sqrt - we want distance squared
					float lrDistFromPlayer = (viPlayerPos - maTorchPositions[i]).sqrMagnitude;
					
					if(lrMaxLightRadiusSqr < lrDistFromPlayer)
						continue;	// This torch is not close enough, check next one
					
					// This is the inverse of the squared distance, capped at 1 within one unit.
					// Example: a torch 2 units away gives 4, then 0.25, and 230 × 0.25 - 30 =
					// 27.5°C. At one unit or closer the result is 200, capped at 120. A torch only
					// counts if it is warmer than the current value.
					lrDistFromPlayer = 1 / lrDistFromPlayer;
					
					// This torch is within the correct radius
					if(lrDistFromPlayer > 1)
					{
						lrDistFromPlayer = 1;
					}
					float LocalTorchTemperature = crLampHeat * lrDistFromPlayer - 30;
					
					if(LocalTorchTemperature > 120)
					{
						LocalTorchTemperature = 120;
					}
					if(LocalTorchTemperature > LocalTemperature)
					{
						LocalTemperature = LocalTorchTemperature;
					}
				}
			}

            // A triangular profile across the magma band: zero at both edges, rising over 40 units
            // to the full 825 between -1120 and -1040. Example: depth -1140 gives 2 × 20 / 80 =
            // 0.5 and adds 412.5.
            if (SurvivalFogManager.GlobalDepth < -1000 && SurvivalFogManager.GlobalDepth > -1160)
            {
                float MagmaRadius = 80f;

                float MagmaContribution = MAGMA_TEMP;

                if (SurvivalFogManager.GlobalDepth < (-1160f + MagmaRadius))
                {
                    float div = 2 * (SurvivalFogManager.GlobalDepth - (-1160)) / MagmaRadius;
                    if (div > 1)
                    {
                        div = 1;
                    }
                    MagmaContribution *= div;
                }
                else
                {
                    float div = (-2) * (SurvivalFogManager.GlobalDepth - (-1000)) / MagmaRadius;
                    if (div > 1)
                    {
                        div = 1;
                    }

                    MagmaContribution *= div;
                }

                LocalTemperature += MagmaContribution;


            }
			
			// Feet in magma replace everything computed so far with 1500, but the cold cavern cap
			// below still applies after it.
			if(WorldScript.instance.localPlayerInstance.mbFeetInMagma)
			{
				LocalTemperature = 1500;
			}

            if (lbInColdCavern)
            {
                if (LocalTemperature > 0)
                {
                    LocalTemperature = 0;
                }


                // The same triangular shape over a 40-unit radius gives the full -325 between -260
                // and -220. At -270 the factor is 0.5, and 162.5 is subtracted from a value
                // already capped at zero.
                float CaveRadius = 40f;

                float CaveContribution = -COLD_CAVERN_TEMP;

                float div = 0;

                if (SurvivalFogManager.GlobalDepth < (-280f + CaveRadius))
                {
                    div = 2 * (SurvivalFogManager.GlobalDepth - (-280)) / CaveRadius;
                }
                else
                {
                    div = (-2) * (SurvivalFogManager.GlobalDepth - (-200)) / CaveRadius;
                }

                if (div > 1)
                {
                    div = 1;
                }

                CaveContribution *= div;

                LocalTemperature -= CaveContribution;
            }
		}
		
		mnUpdates++;
	}

    public static float GetTemperatureAtDepth(long y)
    {
        // y is made relative to the world's default offset before any band test.
        y -= WorldScript.mDefaultOffset;

        float sunAngle;
        if (SurvivalWeatherManager.mbDayTime)
        {
            sunAngle = SurvivalWeatherManager.TemperatureBase + SurvivalWeatherManager.TemperatureDayVariance * SurvivalWeatherManager.mrSunAngle;
        }
        else
        {
            sunAngle = SurvivalWeatherManager.TemperatureBase + SurvivalWeatherManager.TemperatureNightVariance * -SurvivalWeatherManager.mrSunAngle;
        }

        // The weather's day and night swing fades out just below zero. At y -16 or above it
        // applies fully, at -32 or below only TemperatureBase remains, and y -24 gives halfway.
        // Here sunAngle holds a temperature.
        float depthCoolingForm = (y / 16f);
        depthCoolingForm += 2;

        sunAngle = Mathf.Lerp(SurvivalWeatherManager.TemperatureBase, sunAngle, Mathf.Clamp01(depthCoolingForm));

        // y is negative here, so subtracting y/50 adds warmth: 1°C per 50 units of depth, for
        // example +10 at -500. Past -4900 each further unit adds another degree, for example +100
        // more at -5000.
        if (y < 0)
        {
            sunAngle -= y / 50f;
        }

        if (y < -4900)
        {
            float div = 4900 + y;

            sunAngle -= div;
        }

        float retVal = sunAngle;

        // These are the same magma and cavern bands as in FixedUpdate, tested on y rather than on
        // the fog manager's depth.
        if (y < -1000 && y > -1160)
        {
            float MagmaRadius = 80f;

            float MagmaContribution = SurvivalLocalTemperature.MAGMA_TEMP;

            if (y < (-1160f + MagmaRadius))
            {
                float div = 2 * (y - (-1160)) / MagmaRadius;
                if (div > 1)
                {
                    div = 1;
                }
                MagmaContribution *= div;
            }
            else
            {
                float div = (-2) * (y - (-1000)) / MagmaRadius;
                if (div > 1)
                {
                    div = 1;
                }

                MagmaContribution *= div;
            }

            retVal += MagmaContribution;


        }

        if (y < -200 && y > -280)
        {
            if (retVal > 0)
            {
                retVal = 0;
            }

            float CaveRadius = 40f;

            float CaveContribution = -SurvivalLocalTemperature.COLD_CAVERN_TEMP;

            float div = 0;

            if (y < (-280f + CaveRadius))
            {
                div = 2 * (y - (-280)) / CaveRadius;
            }
            else
            {
                div = (-2) * (y - (-200)) / CaveRadius;
            }

            if (div > 1)
            {
                div = 1;
            }

            CaveContribution *= div;

            retVal -= CaveContribution;
        }

        return retVal;

    }
}
