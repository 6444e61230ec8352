/*
 * Scans the rocket built on this pad and hands it to RocketManager for launch. LowFrequencyUpdate
 * drives everything: it waits until the manager exists and no launch is running, retries any
 * deferred scan, and on a launch request runs AttemptScan. AttemptScan measures the pad footprint
 * and totals mass, thrust and delta-v into RocketManager's static fields. It then records each
 * cell's spawnable type and rotation into arrays that RocketManager.DoLaunch reads. Segment
 * lookups use AttemptGetSegment when mFrustrum is set and WorldScript otherwise. The class also
 * stores delivered power up to a fixed maximum.
 */
using UnityEngine;

using System.Xml.Serialization;

/// <summary>
/// 
/// LaunchPad spawnable
/// 
/// 
/// Scans the rocket stacked on top of the pad and hands it over to the RocketManager for launch.
/// 
/// </summary>

public class LaunchPad : MachineEntity, PowerConsumerInterface
{
	//Our actual scan request, where we need to wait for a few frames to let the server get back to us
	public bool ScanRequested = false;

	//Our "Was that scan actually able to do it all" variable, if any of our segments aren't ready then this is false
	public bool ScanComplete = false;

	//If our launch has been requested or not; handles both scanning and ensures we're all good
	public bool LaunchRequested = false;

    /// <summary>
    /// Indexed [x - lnXNeg, y, z - lnZNeg], so every index starts at zero; cells holding no rocket
    /// part store SpawnableObjectEnum.XXX, which DoLaunch skips.
    /// </summary>
    public SpawnableObjectEnum[ , , ] maRocketArray;

	/// <summary>
	/// Count of matching pad cubes in the positive x direction from the pad block.
	/// </summary>
	private int lnXPos;
	/// <summary>
	/// Negated count of pad cubes in the negative x direction, so it is zero or below; with two
	/// cubes it is -2. RocketManager reads it to shift the collision box and rocket origin.
	/// </summary>
	public int lnXNeg;
	/// <summary>
	/// Negated count in the negative z direction, used the same way as lnXNeg.
	/// </summary>
	public int lnZNeg;
	/// <summary>
	/// Count of matching pad cubes in the positive z direction from the pad block.
	/// </summary>
	private int lnZPos;

	/// <summary>
	/// Rocket cells counted by the last scan.
	/// </summary>
	public int lnNumRocketComponents = 0;
	/// <summary>
	/// Highest scanned layer holding a part, plus one; it sets the y size of both launch arrays.
	/// </summary>
	public int mnRocketHeight = 0;

	/// <summary>
	/// Footprint width in x (lnXPos - lnXNeg + 1), set just before the handover; DoLaunch loops x
	/// up to this value.
	/// </summary>
	public int RocketX = 0;
	/// <summary>
	/// Footprint depth in z, set and used like RocketX.
	/// </summary>
	public int RocketZ = 0;

    /// <summary>
    /// Rotation of each part, parallel to maRocketArray; empty cells keep the default value.
    /// </summary>
    public Quaternion[,,] mCompQuat;

    #region Launch data

    /// <summary>
    /// Sum of part masses plus full tank fuel and SRB propellant, rebuilt on every scan.
    /// </summary>
    public float mrMass;
    /// <summary>
    /// Liquid engine power (scaled by EnginePowerScalar) plus unscaled SRB power.
    /// </summary>
    public float mrThrust;

    /// <summary>
    /// True from the handover until RocketManager.LaunchInProgress goes false; LowFrequencyUpdate
    /// then clears it.
    /// </summary>
    public bool LaunchInProgress = false;

    #endregion

    #region Power Interface Data

    public float mrMaxPower = 100;
	public float mrMaxTransferRate = 100;
	public float mrCurrentPower = 0;

    #endregion

    /// <summary>
    /// The base entity is registered with the PowerStorageBlock_T3 spawnable and no visual offset.
    /// </summary>
    public LaunchPad(
		Segment segment,
		long x,
		long y,
		long z,
		ushort cube,
		byte flags,
		ushort lValue,
		bool loadFromDisk)
		:
		base (eSegmentEntity.LaunchPad, SpawnableObjectEnum.PowerStorageBlock_T3, x,y,z,cube,flags,lValue,Vector3.zero,segment)
	{
		// Scanning and launch checks all run from LowFrequencyUpdate, so no per-frame Unity update
		// is needed.
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = false;
    }

    /// <summary>
    /// Rebuilds the extents and totals. A segment that is not ready makes IsCubeLP clear
    /// ScanComplete, and the scan then returns with ScanRequested set so the next low-frequency
    /// update retries.
    /// </summary>
    private void AttemptScan()
    {
        ScanRequested = false;

        Debug.LogWarning("************ Launchpad Scanning! ************ ");

        // Set before any lookup so that only a failing IsCubeLP call can turn it false.
        ScanComplete = true;

        // GetExtents returns a positive count, so the negative directions are negated to give
        // offsets from mnX and mnZ.
        lnXPos = GetExtents(1, 0);
        lnXNeg = -GetExtents(-1, 0);

        lnZPos = GetExtents(0, 1);
        lnZNeg = -GetExtents(0, -1);

        if (!ScanComplete)
        {
            Debug.LogWarning("Scan failed, deferring to next update...");
            ScanRequested = true;
            return;
        }
        mrMass = 0;
        mrThrust = 0;

        ScanComplete = true;

        // maComponents holds the spawnables from CoreRocket onward, so a type's slot is its enum
        // value minus this base.
        int SpawnableIndex = (int)SpawnableObjectEnum.CoreRocket;
        lnNumRocketComponents = 0;
        mnRocketHeight = 0;

        float lrFuelMass = 0;
        float lrDryMass = 0;
        float lrCargoMass = 0;
        float lrAverageISP = 0;
        int lnNumEngines = 0;
        // Checks 32 layers up from the pad's own y across the whole footprint; a part anywhere in
        // a layer raises the height.
        for (int y = 0; y < 32; y++)
        {
            for (int x = lnXNeg; x <= lnXPos; x++)
            {
                for (int z = lnZNeg; z <= lnZPos; z++)
                {
                    long checkX = mnX + x;
                    long checkY = mnY + y;
                    long checkZ = mnZ + z;

                    //Check
                    if (IsCubeLP(checkX, checkY, checkZ, 163))
                    {
                        // Layers are visited in rising order, so this ends as the top occupied
                        // layer plus one; parts at y 0 to 4 give 5.
                        mnRocketHeight = y + 1;

                        lnNumRocketComponents++;

                        SpawnableObjectEnum SpawnType = GetRocketType(checkX, checkY, checkZ);
                        if (SpawnType == SpawnableObjectEnum.XXX)
                        {
                            Debug.LogError("Error, rocket component not found?");
                            continue;
                        }
                        // Prototype looked up by offset from CoreRocket; it supplies the dry mass.
                        RocketComponent Component = RocketManager.instance.maComponents[((int)SpawnType - SpawnableIndex)];
                        if (Component == null)
                        {
                            Debug.LogError("Error, " + SpawnType + " has no rocketcomponent?");
                            continue;
                        }

                        mrMass += Component.Mass;
                        lrDryMass += Component.Mass;

                        if (SpawnType == SpawnableObjectEnum.BasicRocketFuelTank)
                        {
                            // Tanks are counted as full, so MaxFuel adds to both total and fuel
                            // mass.
                            mrMass += RocketManager.instance.BasicFuelTank.MaxFuel;
                            lrFuelMass += RocketManager.instance.BasicFuelTank.MaxFuel;
                        }
                        if (SpawnType == SpawnableObjectEnum.BasicRocketEngine)
                        {
                            // Engine ISP is summed here and averaged over lnNumEngines after the
                            // loop.
                            mrThrust += RocketManager.instance.BasicRocketEngine.EnginePower * RocketManager.EnginePowerScalar;
                            lrAverageISP += RocketManager.instance.BasicRocketEngine.SpecificImpulse;
                            lnNumEngines++;
                        }
                        if (SpawnType == SpawnableObjectEnum.BasicRocketSRB)
                        {
                            // SRB power is not scaled; its propellant mass from GetMass counts as
                            // fuel.
                            mrThrust += RocketManager.instance.BasicRocketSRB.EnginePower;
                            mrMass += RocketManager.instance.BasicRocketSRB.GetMass();
                            lrFuelMass += RocketManager.instance.BasicRocketSRB.GetMass();
                        }
					}

                    
                    // IsCubeLP can clear ScanComplete partway through, so the scan stops and is
                    // retried next update instead of keeping partial totals.
                    if (!ScanComplete)
                    {
                        Debug.LogWarning("Scan failed, deferring to next update...");
                        ScanRequested = true;
                        return;
                    }
                }
            }
        }

        // With no liquid engines delta-v is forced to 0.
        RocketManager.CargoMass = lrCargoMass;
        RocketManager.DryMass = lrDryMass;
        RocketManager.FuelMass = lrFuelMass;
        if (lnNumEngines == 0)
        {
            RocketManager.DeltaV = 0;
        }
        else
        {
            // Wet-to-dry mass ratio for the rocket equation; dry 100 and fuel 172 give 2.72.
            float n = (lrFuelMass + lrDryMass);
            float d = n / (lrDryMass);
            RocketManager.DeltaV = lrAverageISP * 9.81f * Mathf.Log(d);
            Debug.LogWarning("DeltaV was " + RocketManager.DeltaV);

            // Delta-v = mean ISP x 9.81 x ln(ratio); two engines of ISP 300 with ratio 2.72 give
            // about 300 x 9.81 x 1.0 = 2943 m/s.
            RocketManager.DeltaV = (lrAverageISP / lnNumEngines) * 9.81f * Mathf.Log(d);
            Debug.LogWarning("OR DeltaV was " + RocketManager.DeltaV);
        }

        Debug.LogWarning("Finished scanning rocket. Height is " + mnRocketHeight + " and it contains " + lnNumRocketComponents + " components.");

        ScanComplete = true;
        ScanRequested = false;
    }

    /// <summary>
    /// The checks run in order: manager not ready, this pad's launch running, any launch running,
    /// pending retry scan, then launch request. At most one scan runs per call.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        if (!RocketManager.mbAvailable)
        {
            return;
        }
        if (LaunchInProgress)
        {
            // The manager clears its static flag on cleanup; only then is this pad free again.
            if (!RocketManager.LaunchInProgress)
            {
                LaunchInProgress = false;
            }
            return;
        }
        // A launch from any pad blocks this one, because RocketManager holds a single launch.
        if (RocketManager.LaunchInProgress)
        {
            return;
        }

        // A deferred scan runs by itself here, so a launch request waits for a later update.
        if (ScanRequested)
        {
            AttemptScan();
            return;
        }

        if (LaunchRequested)
        {
            Debug.LogWarning("LaunchPad doing verify scan before launching...");

            //First iteration, just a literal scan
            AttemptScan();

            if (!ScanComplete)
            {
                Debug.LogWarning("Scan failed, cannot launch, rescanning automatically next update");
                return;
            }

            // Offsets -1 to 2 span 4 cells.
            int lnXRange = lnXPos - lnXNeg + 1;
            int lnZRange = lnZPos - lnZNeg + 1;

            Debug.Log("XRange : " + lnXRange);
            Debug.Log("ZRange : " + lnZRange);

            // Sized one larger than the footprint in x and z; DoLaunch only reads the first
            // RocketX by RocketZ cells.
            maRocketArray = new SpawnableObjectEnum[lnXRange + 1, mnRocketHeight, lnZRange + 1];
            mCompQuat = new Quaternion[lnXRange + 1, mnRocketHeight, lnZRange + 1];

            // Reads the world again rather than reusing the scan, so each cell's type matches the
            // rotation read alongside it.
            for (int y = 0; y < mnRocketHeight; y++)
            {
                for (int x = lnXNeg; x <= lnXPos; x++)
                {
                    for (int z = lnZNeg; z <= lnZPos; z++)
                    {
                        long checkX = mnX + x;
                        long checkY = mnY + y;
                        long checkZ = mnZ + z;

                        // Shifts signed offsets to zero-based indexes: with lnXNeg -1, x = -1 maps
                        // to 0.
                        int checkX2 = x - lnXNeg;
                        int checkZ2 = z - lnZNeg;

                        SpawnableObjectEnum LaunchType = GetRocketType(checkX, checkY, checkZ);

                        // Rotation is fetched only where a part exists.
                        if(LaunchType != SpawnableObjectEnum.XXX)
                        {
                            mCompQuat[checkX2, y, checkZ2] = GetQuat(checkX, checkY, checkZ);

                        }

                        maRocketArray[checkX2,y,checkZ2] = LaunchType;
                    }
                }
            }

            RocketX = lnXRange;
            RocketZ = lnZRange;

            // Flags reset before the handover so the next request starts with a fresh scan.
            LaunchInProgress = true;
            LaunchRequested = false;
            ScanRequested = false;
            ScanComplete = false;
            
            // The manager only stores the pad here; the rocket is built in the manager's next
            // Update.
            RocketManager.instance.LaunchRequested(this);

            LaunchInProgress = true;
            Debug.LogWarning("************ LAUNCHING ROCKET! ************ ");
        }
    }

    /// <summary>
    /// Same segment lookup as GetRocketType. It returns Quaternion.identity when the segment is
    /// missing or not ready; otherwise it turns the cube's flags into a rotation.
    /// </summary>
    private Quaternion GetQuat(long checkX, long checkY, long checkZ)
    {
        Segment checkSegment = null;
        if (mFrustrum != null)
        {
            checkSegment = AttemptGetSegment(checkX, checkY, checkZ);
            if (checkSegment == null)
            {
                Debug.LogError("Error, Launchpad's segment check was null");
                return Quaternion.identity;
            }
		}
        else
        {
            checkSegment = WorldScript.instance.GetSegment (checkX, checkY, checkZ);
            if (checkSegment == null)
            {
                Debug.LogError("Error, Launchpad's remote segment check was null");
                return Quaternion.identity;
            }
            if (!checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
            {
                Debug.LogError("Error, Launchpad's segments weren't ready");
                return Quaternion.identity;
            }
        }

        return SegmentCustomRenderer.GetRotationQuaternion(checkSegment.GetCubeData(checkX, checkY, checkZ).meFlags);
    }

    /// <summary>
    /// Returns XXX for an unavailable segment or any cube that is not a RocketComponent. Otherwise
    /// it resolves the spawnable from the cube type and its mValue.
    /// </summary>
    private SpawnableObjectEnum GetRocketType(long checkX, long checkY, long checkZ)
    {
        Segment checkSegment = null;
        if (mFrustrum != null)
        {
            checkSegment = AttemptGetSegment(checkX, checkY, checkZ);
            if (checkSegment == null)
            {
                Debug.LogError("Error, Launchpad's segment check was null");
                return SpawnableObjectEnum.XXX;
            }
        }
        else
        {
            checkSegment = WorldScript.instance.GetSegment(checkX, checkY, checkZ);
            if (checkSegment == null)
            {
                Debug.LogError("Error, Launchpad's remote segment check was null");
                return SpawnableObjectEnum.XXX;
            }
            
            if (!checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
            {
                Debug.LogError("Error, Launchpad's segments weren't ready");
                return SpawnableObjectEnum.XXX;
            }
        }

        ushort lnType = checkSegment.GetCube(checkX, checkY, checkZ);
        if (lnType == eCubeTypes.RocketComponent)
        {
            CubeData checkData = checkSegment.GetCubeData(checkX, checkY, checkZ);
            SpawnableObjectEnum Spawnable = SpawnableObjectManagerScript.instance.GetSpawnableType(lnType, 0, checkData.mValue);
            return Spawnable;
        }

        return SpawnableObjectEnum.XXX;
    }

    /// <summary>
    /// True only when the cube matches lCheckType. A missing or not-ready segment returns false and
    /// clears ScanComplete, which is how AttemptScan learns to defer.
    /// </summary>
    private bool IsCubeLP(long checkX, long checkY, long checkZ, ushort lCheckType)
    {
        Segment checkSegment = null;
        if (mFrustrum != null)
        {
            checkSegment = AttemptGetSegment(checkX, checkY, checkZ);
            if (checkSegment == null)
            {
                ScanComplete = false;
                return false;
            }
		}
		else
        {
            checkSegment = WorldScript.instance.GetSegment (checkX, checkY, checkZ);
            if (checkSegment == null)
            {
                ScanComplete = false;
                return false;
            }
            
            if (!checkSegment.mbInitialGenerationComplete || checkSegment.mbDestroyed)
            {
                ScanComplete = false;
                return false;
            }
        }

        ushort lnType = checkSegment.GetCube(checkX, checkY, checkZ);
        if (lnType == lCheckType)
        {
            return true;
        }
        
        return false;
    }

	/// <summary>
	/// Steps up to 100 cubes from the pad along (x, z) at pad height, counting matching cubes until
	/// the first mismatch. Three matches followed by another type give 3. A not-ready segment also
	/// ends the walk.
	/// </summary>
	private int GetExtents(int x, int z)
	{
		long checkX = mnX;
		long checkZ = mnZ;
		int value = 0;

		for (int j = 0; j < 100; j++)
		{
			checkX += x;
			checkZ += z;

			if (IsCubeLP(checkX, mnY, checkZ, 164))
			{
				value++;
			}
			else
			{
				break;
			}
		}
		return value;
    }

    public float GetRemainingPowerCapacity()
    {
        // Space left: with 100 max and 30 stored, 70.
        return mrMaxPower - mrCurrentPower;
    }

    public float GetMaximumDeliveryRate()
    {
        return mrMaxTransferRate;
    }

    public float GetMaxPower()
    {
        return mrMaxPower;
    }

	/// <summary>
	/// Refuses the whole amount if it would overflow; it never accepts part of it.
	/// </summary>
	public bool DeliverPower(float amount)
    {
        if(amount > GetRemainingPowerCapacity())
        {
            return false;
        }
        mrCurrentPower += amount;
        // Marks the entity for a delayed save.
        MarkDirtyDelayed();
        return true;
    }

    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        // Accepts power from any entity.
        return true;
    }
}
