/*
 * Drives a torch's Light in survival mode and removes itself in other modes. Ten frames after
 * start, Configure checks the cube under the torch and colours the light; a point light not on a
 * BuildBlock turns red and setup is retried. Setup then sets a depth-based intensity scalar, and
 * afterwards each frame fades the light up for its first five seconds, refreshes a day/night flag
 * every few seconds, and on a timer culls or restores the light by distance, facing and height
 * relative to the local player. Check intervals lengthen with distance, and fades step in 0.1
 * increments.
 */
using UnityEngine;
using System;
using Pumpkin.Collections;

public class TorchLightEntity : MonoBehaviour
{
	private MeshRenderer mLightMesh;
	public bool mbOverrideColour = true;
	public float TorchRange = 16.0f;
	public float MaxIntensity = 4.0f;
	public bool mbVerifyBuildBlock = true;
	
	private bool mbUnderground;

	private Color mDefaultColour;
	private float mrUnderGroundScalar;
	
	/// <summary>
	/// Frame counter: -1 means unconfigured, and the frame it reaches 10 runs setup.
	/// </summary>
	private int mnUpdates = -1;
	public int mnMaxLightY = 24;
	
	private int mnFails;

	public Vector3 mVectorToPlayer;
	public float mDotWithPlayerForwards;
	public float mrNormalisedDot;
	private float mrTimeUntilNextCheck;
	
	private float mrDayNightCheckTime;
	public bool mbDimForDayTime;
	
	private float mrAliveTime;
	
	// Use this for initialization
	void Start () 
	{
        // The light starts dark; the five-second ramp in Update brings it up.
        this.gameObject.GetComponent<Light>().intensity = 0.0f;
        if (WorldScript.meGameMode == eGameMode.eFirstPerson)
        {
            Destroy(this);
        }
		mLightMesh = GetComponentInChildren<MeshRenderer>();
		if (mLightMesh == null)
		{
			// Falls back to searching the whole hierarchy from the root.
			mLightMesh = transform.root.GetComponentInChildren<MeshRenderer>();
		}
		mnUpdates = -1;
	}
	
	void Configure()
	{
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            this.gameObject.GetComponent<Light>().intensity = 0.0f;
            this.gameObject.GetComponent<Light>().range = TorchRange;

            if (mbOverrideColour)
            {
                // Orange default, kept in mDefaultColour for ConfigureLightFromValue to restore
                // when the cube value is 0.
                this.gameObject.GetComponent<Light>().color = new Color(1.0f, 0.5f, 0.1f, 1.0f);
                mDefaultColour = this.gameObject.GetComponent<Light>().color;
            }

            if (WorldScript.instance.mPlayerFrustrum == null)
            {

                // No frustum yet: returns without reading the cube under the torch.
                return;
            }

            long lnX = 0;
            long lnY = 0;
            long lnZ = 0;
            WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnityWithRoundingFix(this.transform.position, out lnX, out lnY, out lnZ);

            ushort lCube = WorldScript.instance.GetCube(lnX, lnY, lnZ);
            ushort lValue = WorldScript.instance.GetCubeValue(lnX, lnY, lnZ);

            if (mbVerifyBuildBlock)
            {
                // A point light off a BuildBlock turns red, counts a failure, and resets mnUpdates
                // to -1 so Update bails out now and retries after ten more frames.
                if (this.gameObject.GetComponent<Light>().type == LightType.Point && lCube != eCubeTypes.BuildBlock)
                {
                    this.gameObject.GetComponent<Light>().color = new Color(1.0f, 0.0f, 0.0f, 1.0f);

                    mnFails++;

                    mnUpdates = -1;

                    return;
                }
                else
                {
                    if (lValue != 0)
                    {
                    }
                }
            }
            else
            {
                lValue = 0; //Don't apply a colour at all!
            }

            // Only point lights with verification on take a colour from the cube value.
            if (mbVerifyBuildBlock && this.gameObject.GetComponent<Light>().type == LightType.Point)
            {
                if (lValue != 0)
                {
                    ConfigureLightFromValue(lValue);
                }
                else
                {
                    ConfigureLightFromValue(lValue);
                }

            }
        }
        else
        {
            Destroy(this);
        }
	}
	
	/// <summary>
	/// Value 0 restores the default colour and gives the child mesh a fixed pale tint; any other
	/// value takes both colours from PlayerPainter.FromValue and clears mbOverrideColour, which
	/// also stops the depth tint in Update.
	/// </summary>
	public void ConfigureLightFromValue(ushort lValue)
	{
		if (lValue == 0)
		{
			this.gameObject.GetComponent<Light>().color = mDefaultColour;
			GetComponentInChildren<MeshRenderer>().material.color = new Color32(177, 164, 255, 255);
		}
		else
		{
			mbOverrideColour = false;
			//light override!
			this.gameObject.GetComponent<Light>().color = PlayerPainter.FromValue(lValue);
			
			GetComponentInChildren<MeshRenderer>().material.color = this.gameObject.GetComponent<Light>().color;
		}
	}

	// Update is called once per frame
	void Update () 
	{
        if (WorldScript.meGameMode == eGameMode.eFirstPerson)
        {
            return;
        }

		mnUpdates++;
		
		if (mnUpdates < 10)
		{
			return;
		}
		else if (mnUpdates == 10)
		{
			
			Configure();
			
			// Configure sets -1 when the block check fails.
			if (mnUpdates == -1)
			{
				return;
			}
			
			if (mLightMesh == null)
			{
				Debug.LogError ("Error, light couldn't get lightmesh!");
				return;
			}
			
			// A draw of 0 to 9 brings mnUpdates back to 10 after 10 minus the draw frames,
			// rerunning setup; 10 to 119 means setup never reruns.
			mnUpdates = UnityEngine.Random.Range (0, 120);
			long lnX, lnY, lnZ;
			WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity (this.transform.position, out lnX, out lnY, out lnZ);
			
			float lrDiff = (4611686017890516992L) - lnY; //Check distance-to-bottom for deepness!
			if (lrDiff > 0.0f)
			{
				mrUnderGroundScalar = 0.125f;
			}
			
			// Example: a difference of 16 gives 0.125 + 2 = 2.125; larger results are capped at
			// MaxIntensity.
			mrUnderGroundScalar = 0.125f + (lrDiff / (8.0f));
			
			if (mrUnderGroundScalar > MaxIntensity)
			{
				mrUnderGroundScalar = MaxIntensity;
				// Only the capped case counts as underground and skips the sun-based starting
				// intensity below.
				mbUnderground = true;
			}
			
			if (!mbUnderground)
			{
				if (SurvivalWeatherManager.mrSunAngle > 0.1f)
				{
					this.gameObject.GetComponent<Light>().intensity = mrUnderGroundScalar;
				}
			}

            // Between Y -280 and -200, exclusive, a torch still on its default colour is tinted
            // blue.
            if (mbOverrideColour && lnY < -200L && lnY > -280L)
            {
                this.gameObject.GetComponent<Light>().color = new Color(0.2f, 0.5f, 1.0f, 1.0f);
            }
			
			mbDimForDayTime = false;
			// A negative timer makes the day/night check run on this same frame.
			mrDayNightCheckTime = -1.0f;
		}
		
		// mrAliveTime only advances here; each frame closes deltaTime's fraction of the gap, e.g.
		// intensity 0, max 4, deltaTime 0.02 gives +0.08.
		if (mrAliveTime < 5.0f)
		{
			mrAliveTime += Time.deltaTime;
			float lrToMax = MaxIntensity;
			
			float lrDist = lrToMax - this.GetComponent<Light>().intensity;
			
			lrDist *= Time.deltaTime;
			this.GetComponent<Light>().intensity += lrDist;
		}
		
		if (Time.deltaTime > 0.1f)
		{
		}
		
		mrTimeUntilNextCheck -= Time.deltaTime;
		mrDayNightCheckTime -= Time.deltaTime;
		
		if (mrDayNightCheckTime < 0)
		{
			// The integer overload excludes its upper bound, so the next check comes after 5 to 14
			// whole seconds.
			mrDayNightCheckTime += UnityEngine.Random.Range(5, 15);
			if (SurvivalWeatherManager.mrSunAngle < 0.2f)
			{
				mbDimForDayTime = false;
			}
			else
			{
				// A high sun sets the later fade target to mrUnderGroundScalar instead of
				// MaxIntensity.
				mbDimForDayTime = true;
			}
		}
		
		if (mrTimeUntilNextCheck < 0)
		{
            // Returning before the timer is reset makes the check retry on the next frame.
            if (!GameState.GameStarted)
            {
                return;
            }
            if (!GameState.PlayerSpawned)
            {
                return;
            }
			// Points from the player to the torch.
			mVectorToPlayer = this.transform.position - WorldScript.instance.localPlayerInstance.transform.position;
			float lrMagnitude = mVectorToPlayer.magnitude;
			
			mDotWithPlayerForwards = Vector3.Dot (WorldScript.instance.localPlayerInstance.mForwards, mVectorToPlayer);
			
			mrNormalisedDot = mDotWithPlayerForwards / lrMagnitude; //[-1 to 1]
			
			bool lbDisable = false;
			
			//Evaluate behind
			
			float lrBehindFactor = lrMagnitude;
			
			float lrYFactor = mVectorToPlayer.y;
			
			if (mrNormalisedDot > 0.0f)
			{
				// Torches ahead get up to 32 taken off their distance and their height offset
				// scaled down; at distance 100 straight ahead this gives 68, under the 96 limit,
				// while the same distance behind stays at 100 and is culled.
				lrBehindFactor = lrBehindFactor - (mrNormalisedDot * 32);
				lrYFactor = lrYFactor * (1.0f - mrNormalisedDot);
			}
			
			if (mrNormalisedDot > CamDetail.UserDrawDistance * (0.75f))
			{
				lbDisable = true;
			}
			
			if (lrMagnitude > CamDetail.UserDrawDistance * (0.75f))
			{
				lbDisable = true;
			}
			if (lrBehindFactor > 96)
			{
				lbDisable = true;
			}
			
			if (lrYFactor > mnMaxLightY)
			{
				lbDisable = true;
			}
			if (lrYFactor < -mnMaxLightY)
			{
				lbDisable = true;
			}
			
			if (mDotWithPlayerForwards < 0 && lrMagnitude > 32)
			{
				lbDisable = true;
			}
			
			// The limit tightens with quality: at level 2 a dot below -8 culls.
			if (mDotWithPlayerForwards < -6 - (CamDetail.CurrentQualityLevel))
			{
				lbDisable = true;
			}
			
			
			// Intervals by distance: 0.25 s up to 32, 0.5 s up to 64, 2 s up to 128, 5 s beyond.
			mrTimeUntilNextCheck = 0.25f;
			
			if (lrMagnitude > 32)
			{
				mrTimeUntilNextCheck = 0.5f;
			}
			if (lrMagnitude > 64)
			{
				mrTimeUntilNextCheck = 2.0f;
            }
            if (lrMagnitude > 128)
			{
				mrTimeUntilNextCheck = 5.0f;
			}

            // With the hub destroyed, each check lowers intensity by 0.1; the else-if below keeps
            // it from ramping back up.
            if (CentralPowerHub.Destroyed)
            {
                GetComponent<Light>().intensity -= 0.1f;
                if (GetComponent<Light>().intensity < 0.1f)
                {
                    GetComponent<Light>().intensity = 0;
                    GetComponent<Light>().enabled = false;
                }
            }
			
			if (lbDisable)
			{
				// Fading out retries every 0.1 s, so a light at 4 goes dark in about four seconds.
				GetComponent<Light>().intensity -= 0.1f;
				if (GetComponent<Light>().intensity < 0.1f)
				{
					GetComponent<Light>().intensity = 0;
					GetComponent<Light>().enabled = false;
					mLightMesh.enabled = false;
				}
				else
				{
					mrTimeUntilNextCheck = 0.1f;
				}
			}
			else if (!CentralPowerHub.Destroyed)
			{
				GetComponent<Light>().enabled = true;
				mLightMesh.enabled = true;
				float lrIntensityTarget = MaxIntensity;
				
				if (this.mbDimForDayTime)
				{
					lrIntensityTarget = mrUnderGroundScalar;
				}
				
				float lrDistToMax = lrIntensityTarget - this.GetComponent<Light>().intensity;
				// A gap over 0.1 shortens the next check to 0.1 s so the fade keeps moving.
				if (lrDistToMax < -0.1f || lrDistToMax > 0.1f)
				{
					mrTimeUntilNextCheck = 0.1f;
				}


                // Scales by this frame's deltaTime, not the time since the last check.
                lrDistToMax *= Time.deltaTime * 4;
                GetComponent<Light>().intensity += lrDistToMax;
			}
			
		}
	}
}
